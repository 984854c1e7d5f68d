using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Obvitix.Tools
{
    // What you can see from a point, through a set of wall lines. Rays are cast at each wall end and just
    // either side of it, plus an even fill of angles, and each stops at the first wall it meets.
    public static class Isovist
    {
        public const double Eps = 1e-6;

        const long ParallelWork = 400000;

        // evenly spaced rays so that the chord between neighbours at `radius` stays within `tol`;
        // never fewer than the caller's floor, never more than 20000
        public static int FillCount(double radius, double tol, int def)
        {
            // Outside 0 < tol < radius, Acos is undefined or the answer is meaningless, so the
            // caller's count is used.
            if (!(radius > 0 && tol > 0 && tol < radius)) return def;
            var a = 2 * Math.Acos(1 - tol / radius);
            var n = (int)Math.Ceiling(2 * Math.PI / a);
            // For radius 10 and tol 0.01 the angle step is about 0.089, which gives 70 rays.
            return Math.Max(def, Math.Min(n, 20000));
        }

        // Box around the walls and the point, for where there is nothing to see
        public static double[][] BoxSegments(double px, double py, IList<double[]> segs)
        {
            var xMin = px;
            var xMax = px;
            var yMin = py;
            var yMax = py;
            foreach (var s in segs)
                for (var i = 0; i < 4; i += 2)
                {
                    var x = s[i];
                    var y = s[i + 1];
                    if (x < xMin) xMin = x;
                    if (x > xMax) xMax = x;
                    if (y < yMin) yMin = y;
                    if (y > yMax) yMax = y;
                }
            var dx = (xMax - xMin) * 0.1;
            var dy = (yMax - yMin) * 0.1;
            // The margin is 10% of the larger extent and never less than 1, so a single point
            // still gets a box around it.
            var m = dx > dy ? dx : dy;
            if (m < 1) m = 1;
            xMin -= m;
            yMin -= m;
            xMax += m;
            yMax += m;
            return new[]
            {
                new[] { xMin, yMin, xMax, yMin },
                new[] { xMax, yMin, xMax, yMax },
                new[] { xMax, yMax, xMin, yMax },
                new[] { xMin, yMax, xMin, yMin }
            };
        }

        static double Norm(double a)
        {
            if (a > Math.PI) return a - 2 * Math.PI;
            if (a <= -Math.PI) return a + 2 * Math.PI;
            return a;
        }

        // first hit over segments laid out as parallel start/delta arrays, starts relative to the ray's origin
        static double Cast(
            double dx,
            double dy,
            double[] sx,
            double[] sy,
            double[] sex,
            double[] sey,
            double radius
        )
        {
            // With no radius, a ray can miss everything and return infinity. Visible drops those
            // rays.
            var best = radius > 0 ? radius : double.PositiveInfinity;
            for (var k = 0; k < sx.Length; k++)
            {
                var ex = sex[k];
                var ey = sey[k];
                // A zero denominator means the ray runs parallel to the wall and cannot cross it.
                var den = dx * ey - dy * ex;
                if (den == 0)
                    continue;
                var sxk = sx[k];
                var syk = sy[k];
                var t = (sxk * ey - syk * ex) / den;
                // t <= 0 drops hits at or behind the origin. The check against best keeps only the
                // nearest hit found so far.
                if (t <= 0 || t >= best)
                    continue;
                var u = (sxk * dy - syk * dx) / den;
                // u is the position along the wall from start (0) to end (1). The ends are
                // included, within rounding, so a ray aimed at a corner stops on it.
                if (u < -1e-9 || u > 1 + 1e-9)
                    continue;
                best = t;
            }
            return best;
        }

        // polygon outline in model coordinates, no closing vertex
        public static List<double[]> Visible(
            double px,
            double py,
            IList<double[]> obstacles,
            double radius,
            int fill,
            double clean
        )
        {
            var segs = new List<double[]>();
            segs.AddRange(obstacles);
            // with no radius the rays need an enclosure to stop on
            if (radius <= 0)
                segs.AddRange(BoxSegments(px, py, obstacles));

            // The capacity is three angles per end, two ends per wall, plus the fill rays.
            var angles = new List<double>(segs.Count * 6 + fill);
            foreach (var s in segs)
                for (var i = 0; i < 4; i += 2)
                {
                    var x = s[i];
                    var y = s[i + 1];
                    if (x == px && y == py)
                        continue; // an end at the point: direction undefined
                    var a = Math.Atan2(y - py, x - px);
                    // Rays just either side of each wall end can slip past the corner and reach
                    // what lies behind it.
                    angles.Add(Norm(a - Eps));
                    angles.Add(a);
                    angles.Add(Norm(a + Eps));
                }
            for (var k = 0; k < fill; k++)
                angles.Add(Norm(-Math.PI + 2 * Math.PI * k / fill));
            // Sorting by angle puts the hit points in order around the point, so they form the
            // outline.
            angles.Sort();

            var ns = segs.Count;
            var sx = new double[ns];
            var sy = new double[ns];
            var sex = new double[ns];
            var sey = new double[ns];
            for (var k = 0; k < ns; k++)
            {
                var s = segs[k];
                sex[k] = s[2] - s[0];
                sey[k] = s[3] - s[1];
                sx[k] = s[0] - px;
                sy[k] = s[1] - py;
            }
            var n = angles.Count;
            var hx = new double[n];
            var hy = new double[n];
            var hit = new bool[n];
            // each ray only writes its own slot: the obstacle set is read-only here
            // skip Parallel.For on small sets, where construction costs more than firing the rays
            void Ray(int k)
            {
                var a = angles[k];
                var dx = Math.Cos(a);
                var dy = Math.Sin(a);
                var t = Cast(dx, dy, sx, sy, sex, sey, radius);
                if (double.IsPositiveInfinity(t))
                    return;
                hx[k] = px + dx * t;
                hy[k] = py + dy * t;
                hit[k] = true;
            }

            // The threshold is rays times walls, which is the actual number of intersection tests.
            if ((long)n * ns >= ParallelWork)
                Parallel.For(0, n, Ray);
            else
                for (var k = 0; k < n; k++)
                    Ray(k);

            var pts = new List<double[]>(n);
            for (var k = 0; k < n; k++)
                if (hit[k])
                    pts.Add(new[] { hx[k], hy[k] });
            return Simplify(pts, clean);
        }

        // consecutive points within the cleanup distance, and collinear points - a straight wall otherwise
        // comes back as a great many points along it, which are slow to triangulate
        public static List<double[]> Simplify(List<double[]> pts, double clean)
        {
            var kept = new List<double[]>();
            var cleanSq = clean * clean;
            foreach (var p in pts)
            {
                if (kept.Count > 0)
                {
                    var dx = p[0] - kept[kept.Count - 1][0];
                    var dy = p[1] - kept[kept.Count - 1][1];
                    if (dx * dx + dy * dy <= cleanSq)
                        continue;
                }
                kept.Add(p);
            }
            // The outline is closed, so trailing points close to the first one are dropped as
            // well.
            while (kept.Count > 1)
            {
                var dx = kept[0][0] - kept[kept.Count - 1][0];
                var dy = kept[0][1] - kept[kept.Count - 1][1];
                if (dx * dx + dy * dy > cleanSq)
                    break;
                kept.RemoveAt(kept.Count - 1);
            }
            if (kept.Count < 3)
                return kept;
            var outL = new List<double[]>();
            var nK = kept.Count;
            for (var i = 0; i < nK; i++)
            {
                // The test runs against the last point kept, not the raw previous one, so error
                // cannot build up along a long straight run.
                var prev = outL.Count > 0 ? outL[outL.Count - 1] : kept[nK - 1];
                var cur = kept[i];
                var nxt = kept[(i + 1) % nK];
                var bx = nxt[0] - prev[0];
                var by = nxt[1] - prev[1];
                var len = Math.Sqrt(bx * bx + by * by);
                // The distance of cur from the line prev→nxt is |cross| / len. When prev and nxt
                // coincide, len is 0 and the point is kept.
                if (len > 0 && Math.Abs(bx * (cur[1] - prev[1]) - by * (cur[0] - prev[0])) / len <= clean)
                    continue;
                outL.Add(cur);
            }
            return outL;
        }
    }
}
