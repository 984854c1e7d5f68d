using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvitix.Tools
{
    // The set of points around a column - what has to stay clear of whatever the column leans on.
    public static class HullCore
    {
        static double Cross(double[] o, double[] a, double[] b)
            => (a[0] - o[0]) * (b[1] - o[1]) - (a[1] - o[1]) * (b[0] - o[0]);

        // Andrew's monotone chain.
        public static List<double[]> Hull(IEnumerable<double[]> pts)
        {
            // The points are read twice, once to build the keys and again by index, so a lazy
            // sequence is materialised first.
            var all = pts as IList<double[]> ?? pts.ToArray();
            var n = all.Count;
            var keys = new Key[n];
            for (var i = 0; i < n; i++)
            {
                var p = all[i];
                // the index breaks ties, so equal points fall in the same order run to run
                keys[i] = new Key(p[0], p[1], i);
            }
            Array.Sort(keys);

            var sorted = new List<double[]>(n);
            foreach (var key in keys) sorted.Add(all[key.I]);
            // With fewer than three points, or when all are one point, only copies next to each
            // other in sort order are dropped. That is enough because equal points sort together.
            if (sorted.Count < 3 || (sorted[0][0] == sorted[n - 1][0] && sorted[0][1] == sorted[n - 1][1]))
            {
                // One point is itself. Several can be one point, and any "around them"
                // drawn through copies of the same point is no shape at all.
                var unique = new List<double[]>();
                foreach (var p in sorted)
                    if (unique.Count == 0 || unique[unique.Count - 1][0] != p[0] || unique[unique.Count - 1][1] != p[1])
                        unique.Add(p);
                return unique;
            }

            var low = new List<double[]>();
            foreach (var p in sorted)
            {
                // Dropping on <= 0 also removes collinear points, so only corners are kept and the
                // ring runs counter-clockwise.
                while (low.Count >= 2 && Cross(low[low.Count - 2], low[low.Count - 1], p) <= 0)
                    low.RemoveAt(low.Count - 1);
                low.Add(p);
            }
            var upp = new List<double[]>();
            for (var i = sorted.Count - 1; i >= 0; i--)
            {
                var p = sorted[i];
                while (upp.Count >= 2 && Cross(upp[upp.Count - 2], upp[upp.Count - 1], p) <= 0)
                    upp.RemoveAt(upp.Count - 1);
                upp.Add(p);
            }
            // The last point of each chain is the first point of the other, so it is dropped
            // before the join.
            low.RemoveAt(low.Count - 1);
            upp.RemoveAt(upp.Count - 1);
            low.AddRange(upp);
            return low;
        }

        readonly struct Key : IComparable<Key>
        {
            public readonly double X, Y;
            public readonly int I;
            public Key(double x, double y, int i) { X = x; Y = y; I = i; }
            public int CompareTo(Key o)
            {
                var c = X.CompareTo(o.X);
                // Sorting on x, then y, then input index gives a total order, so Array.Sort places
                // duplicates the same way every run.
                return c != 0 ? c : (c = Y.CompareTo(o.Y)) != 0 ? c : I.CompareTo(o.I);
            }
        }

        // Largest angle step whose chord stays within `tol` of an arc of radius `margin`, at most a quarter turn.
        public static double ArcStep(double margin, double tol)
        {
            // A tolerance of zero or less, or one at or above the margin, would leave Acos with no
            // useful answer. The step is capped at a quarter turn instead.
            if (tol <= 0 || tol >= margin) return Math.PI / 2;
            // The sagitta of a chord at angle a is margin * (1 - cos(a/2)). For margin 1 and tol
            // 0.01, a is about 0.28 rad.
            var a = 2 * Math.Acos(1 - tol / margin);
            return a < Math.PI / 2 ? a : Math.PI / 2;
        }

        // Pads a ring by `margin`: around every vertex an arc runs from the outward normal of the edge before
        // it to that of the edge after it, cut into equal steps no longer than ArcStep allows. A single point
        // becomes a circle of at least eight points; with no margin the ring comes back as it is.
        public static List<double[]> Offset(List<double[]> ring, double margin, double tol)
        {
            var n = ring.Count;
            if (n == 0 || margin <= 0)
                return n < 3 ? new List<double[]>() : new List<double[]>(ring);
            var step = ArcStep(margin, tol);
            var outer = new List<double[]>();
            if (n == 1)
            {
                var m = (int)Math.Ceiling(2 * Math.PI / step);
                if (m < 8) m = 8;
                var cx = ring[0][0];
                var cy = ring[0][1];
                for (var k = 0; k < m; k++)
                    outer.Add(new[] { cx + margin * Math.Cos(2 * Math.PI * k / m), cy + margin * Math.Sin(2 * Math.PI * k / m) });
                return outer;
            }

            var angle = new double[n];
            for (var i = 0; i < n; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % n];
                // This is the edge direction turned a quarter turn clockwise. It points outward
                // only when the ring runs counter-clockwise, as Hull returns it.
                angle[i] = Math.Atan2(-(b[0] - a[0]), b[1] - a[1]);
            }

            for (var i = 0; i < n; i++)
            {
                var a = angle[(i + n - 1) % n];
                // The span is wrapped into [0, 2π), so a concave vertex sweeps almost a full turn
                // rather than a negative one.
                var span = angle[i] - a;
                while (span < 0) span += 2 * Math.PI;
                while (span >= 2 * Math.PI) span -= 2 * Math.PI;
                var vx = ring[i][0];
                var vy = ring[i][1];

                // equal steps, none longer than `step`
                var m = (int)Math.Ceiling(span / step);
                if (m < 1) m = 1;
                // Both ends of each arc are emitted, including k = m, so consecutive vertices join
                // with no gap.
                for (var k = 0; k <= m; k++)
                {
                    var ang = a + span * k / m;
                    outer.Add(new[] { vx + margin * Math.Cos(ang), vy + margin * Math.Sin(ang) });
                }
            }
            return outer;
        }
    }
}
