using System;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// The Snug tool's settings, saved once per user through Store under their own file name.
    /// A value outside the offered entries is clamped back into range when loaded.
    /// </summary>
    public sealed class SnugSettings
    {
        /// <summary>
        /// The file name Store uses, so it must not change or saved values are lost.
        /// </summary>
        private const string File = "snug";

        //
        // The parameters. Output is a fixed menu entry.
        //
        public static readonly string[] Outputs = { "Box", "Frame" };
        public static readonly string[] Layers = { "Current", "Snug" };

        public int Output { get; set; }
        public bool Dot { get; set; }
        public int Layer { get; set; }
        public bool Align { get; set; }

        //
        // The current set.
        //
        private static SnugSettings current;
        public static SnugSettings Current
        {
            get
            {
                // Loaded once, then cached; later writes to the store by other means are not
                // reread.
                if (current != null) return current;
                SnugSettings s = Store.Load<SnugSettings>(File);
                // For example, a saved Output of 5 becomes 1 and -2 becomes 0, so indexing Outputs
                // never goes out of range.
                s.Clean();
                current = s;
                return s;
            }
        }

        /// <summary>A fixed menu entry, so a value outside what the page offers carries none.</summary>
        public void Clean()
        {
            Output = Math.Max(0, Math.Min(Outputs.Length - 1, Output));
            Layer = Math.Max(0, Math.Min(Layers.Length - 1, Layer));
        }

        public void Save() { Store.Save(File, this); }

        /// <summary>A fresh one's defaults, written and brought up; each page resets only its own.</summary>
        public void Reset()
        {
            // Defaults are copied onto this instance rather than replacing it, so anything holding
            // Current sees the reset.
            SnugSettings fresh = new SnugSettings();
            Output = fresh.Output;
            Dot = fresh.Dot;
            Layer = fresh.Layer;
            Align = fresh.Align;
            Save();
        }
    }

    /// <summary>The Slope tool's settings, saved once per user through Store under their own file name.</summary>
    public sealed class SlopeSettings
    {
        private const string File = "slope";

        /// <summary>Whether a level dot is placed at every end point.</summary>
        public bool LevelDot { get; set; } = true;

        private static SlopeSettings current;
        public static SlopeSettings Current
        {
            // Not clamped, since its only value is a bool.
            get { return current ?? (current = Store.Load<SlopeSettings>(File)); }
        }

        public void Save() { Store.Save(File, this); }

        /// <summary>A fresh one's defaults, written and brought up.</summary>
        public void Reset()
        {
            SlopeSettings fresh = new SlopeSettings();
            LevelDot = fresh.LevelDot;
            Save();
        }
    }
}
