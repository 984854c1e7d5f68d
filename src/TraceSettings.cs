/*
 * Holds the trace options, loaded once from the "trace" store and cached for later use. Values are
 * clamped into range on load and again before callers save. Reset puts back the defaults and saves
 * them. Cuts turns the settings into fractional cut levels.
 */
using System;
using System.Linq;

namespace Obvitix.Tools.Rhino
{
    public sealed class TraceSettings
    {
        private const string File = "trace";

        private static TraceSettings current;

        public static TraceSettings Current
        {
            get
            {
                // The first access loads and clamps the values, and every later access returns the
                // same shared instance.
                if (current != null)
                    return current;
                TraceSettings set = Store.Load<TraceSettings>(File);
                set.Clean();
                current = set;
                return set;
            }
        }

        public int Detail { get; set; } = 300;

        public int Levels { get; set; } = 1;

        public int Threshold { get; set; } = 50;

        public double Simplify { get; set; } = 0.7;

        public double Width { get; set; } = 1000;

        public void Clean()
        {
            Detail = Math.Max(16, Math.Min(2000, Detail));
            Levels = Math.Max(1, Math.Min(8, Levels));
            Threshold = Math.Max(1, Math.Min(99, Threshold));
            // Both doubles pass through Store.Finite before they are clamped. Width is kept above
            // zero.
            Simplify = Math.Max(0, Math.Min(10, Store.Finite(Simplify)));
            Width = Math.Max(0.000001, Math.Min(1e9, Store.Finite(Width)));
        }

        public void Save()
        {
            Store.Save(File, this);
        }

        public void Reset()
        {
            // The defaults come from a new instance, so the property initializers remain the only
            // place where the defaults are defined.
            TraceSettings fresh = new TraceSettings();
            Detail = fresh.Detail;
            Levels = fresh.Levels;
            Threshold = fresh.Threshold;
            Simplify = fresh.Simplify;
            Width = fresh.Width;
            Save();
        }

        // the cut level(s) to trace: the Threshold as a fraction, or Levels of them dividing the range evenly
        public double[] Cuts()
        {
            if (Levels == 1)
                return new[] { Threshold / 100.0 };
            // Threshold is ignored here. For example, Levels = 3 gives 0.25, 0.5 and 0.75, while
            // Levels = 1 with Threshold 50 gives 0.5.
            return Enumerable.Range(1, Levels).Select(k => k / (double)(Levels + 1)).ToArray();
        }
    }
}
