using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvitix.Tools
{
    // How a distance range maps onto field values. The index of a name in Curves is the curve number Shape takes.
    public static class FieldCore
    {
        public static readonly string[] Curves =
        {
            "Linear",
            "Smooth", // smoothstep
            "Slow",   // quadratic
            "Fast"    // square root
        };

        public static double Clamp01(double t) => t > 0 ? (t > 1 ? 1 : t) : 0;

        // Rescales the whole set between its own nearest and furthest.
        public static double[] Spread(IList<double> v)
        {
            var t = new double[v.Count];
            if (v.Count == 0) return t;
            // With every value equal, or with NaN in the set, the range is not positive and every
            // result stays 0.
            var min = v[0];
            var max = v[0];
            foreach (var d in v)
            {
                if (d < min) min = d;
                if (d > max) max = d;
            }
            var range = max - min;
            if (!(range > 0)) return t;
            for (var i = 0; i < t.Length; i++) t[i] = Clamp01((v[i] - min) / range);
            return t;
        }

        // Spread out evenly by rank, so unevenly spaced points still change equally.
        public static double[] Even(IList<double> v)
        {
            var t = new double[v.Count];
            // Duplicates are dropped first, so equal inputs share one rank and the ranks stay
            // even.
            var sorted = v.Distinct().OrderBy(x => x).ToArray();
            if (sorted.Length < 2) return t;
            var last = (double)(sorted.Length - 1);
            // Each value is in sorted, so the search returns its rank. For {5, 1, 5, 9} the ranks
            // are 1, 0, 1, 2, giving 0.5, 0, 0.5, 1.
            for (var i = 0; i < t.Length; i++) t[i] = Array.BinarySearch(sorted, v[i]) / last;
            return t;
        }

        // An explicit distance: reaches 1.0 at that distance and holds there.
        public static double[] Reach(IList<double> d, double range)
        {
            // A range that is zero, negative or NaN falls back to the set's own spread.
            if (!(range > 0)) return Spread(d);
            var t = new double[d.Count];
            for (var i = 0; i < t.Length; i++) t[i] = Clamp01(d[i] / range);
            return t;
        }

        /// <summary>
        /// The curve number is an index into Curves. Any other number falls through to linear.
        /// </summary>
        public static double Shape(double t, int curve)
        {
            t = Clamp01(t);
            switch (curve)
            {
                case 1: return t * t * (3 - 2 * t);
                case 2: return t * t;
                case 3: return Math.Sqrt(t);
                default: return t;
            }
        }

        public static double Lerp(double a, double b, double t) => a + (b - a) * t;

        // Whole channel values. Floor(x + 0.5) rather than Round, for the reason in Stamp.cs.
        public static int Channel(double a, double b, double t) => (int)Math.Floor(a + (b - a) * t + 0.5);

        // Bounds of cell (i, j) when the box is split nu by nv.
        public static double[] Cell(int i, int j, int nu, int nv, double u0, double u1, double v0, double v1)
            => new[]
            {
                u0 + (u1 - u0) * i / nu, u0 + (u1 - u0) * (i + 1) / nu,
                v0 + (v1 - v0) * j / nv, v0 + (v1 - v0) * (j + 1) / nv
            };

        /// <summary>
        /// Each axis is scaled to 0..1 within the box. A flat axis gives 0, so nothing is divided
        /// by zero.
        /// </summary>
        public static double[] Local(double[] p, double[] lo, double[] size)
        {
            var s = new double[3];
            for (var i = 0; i < 3; i++) s[i] = size[i] > 0 ? (p[i] - lo[i]) / size[i] : 0;
            return s;
        }
    }
}
