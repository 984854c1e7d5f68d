/*
 * Holds the saved Spine options, Prune and Detail. They are loaded once, cached for the process
 * and clamped by Clean after loading. Reset restores the defaults and saves them.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Spine の設定 (保存)
    /// </summary>
    public sealed class SpineSettings
    {
        const string File = "spine";
        /// <summary>
        /// A cached instance that every caller in the process shares.
        /// </summary>
        static SpineSettings current;

        public static SpineSettings Current
        {
            get
            {
                if (current != null) return current;
                var s = Store.Load<SpineSettings>(File);
                s.Clean();
                return current = s;
            }
        }

        public void Clean()
        {
            // Negative values are raised to 0.
            Prune = Store.Finite(Prune);
            if (Prune < 0) Prune = 0;
            // Detail is clamped to 100..20000, so 50 becomes 100 and 30000 becomes 20000.
            if (Detail < 100) Detail = 100;
            if (Detail > 20000) Detail = 20000;
        }

        public void Save()
        {
            Store.Save(File, this);
        }

        public void Reset()
        {
            // A fresh instance gives the defaults: Prune 0 and Detail 1500.
            var d = new SpineSettings();
            Prune = d.Prune;
            Detail = d.Detail;
            Save();
        }

        /// <summary>刈り込みの大きさ (0 以上)</summary>
        public double Prune { get; set; }

        /// <summary>細かさ (100..20000)</summary>
        public int Detail { get; set; } = 1500;
    }
}
