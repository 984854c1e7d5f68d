/*
 * Keeps one shared CenterPoint settings instance, loaded and clamped on first use, then written
 * back by Save. Reset copies the defaults of a fresh instance and saves them.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    // Settings for CenterPoint.
    //   At is the index into Ats of the spot that gets the point.
    //   Each is stored alongside it.
    public sealed class CenterPointSettings
    {
        private const string File = "centerpoint";
        public static readonly string[] Ats = { "Center", "Bottom", "Base" };
        private static CenterPointSettings current;
        public int At { get; set; }
        public bool Each { get; set; }
        public static CenterPointSettings Current
        {
            get
            {
                if (current != null) return current;
                // The "pin" store is read only when no "centerpoint" store exists and a "pin" one
                // does. Otherwise the command's own file is loaded.
                var s = Store.Load<CenterPointSettings>(Store.Has(File) || !Store.Has("pin") ? File : "pin");
                s.Clean(); current = s; return s;
            }
        }
        /// <summary>
        /// Clamps At to a valid index into Ats, so 5 becomes 2 and -1 becomes 0.
        /// </summary>
        public void Clean() { At = Math.Max(0, Math.Min(Ats.Length - 1, At)); }
        public void Save() => Store.Save(File, this);
        public void Reset()
        {
            var f = new CenterPointSettings();
            At = f.At; Each = f.Each;
            Save();
        }
    }
}
