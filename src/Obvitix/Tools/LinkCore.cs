using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Obvitix.Tools
{
    // Links between points: each one to its closest `count`, against a grid made once.
    public static class LinkCore
    {
        // One scratch per task: the list of distances and the point indices follow it,
        // so the comparison never has to go through a shared field.
        sealed class Scratch
        {
            public readonly List<double> D2 = new List<double>();
            public readonly List<int> J = new List<int>();
            public int[] Order = new int[64];
        }

        // count <= 0 links every point within reach; reach <= 0 needs a count. null past maxPairs.
        public static List<int[]> Links(
            IList<double[]> pts,
            int count,
            double reach,
            long maxPairs = long.MaxValue,
            Func<bool> cancel = null)
        {
            int n = pts.Count;
            var outL = new List<int[]>();
            if (n < 2) return outL;
            // r2 is only used when reach > 0, so the square of a negative reach does no harm.
            double r2 = reach * reach;
            var g = new Grid(pts);

            var picks = new int[n][];
            // Each pair is counted from both ends, so the raw limit is twice maxPairs. Halving
            // long.MaxValue first keeps 2 * maxPairs from overflowing.
            long raw = 0, rawLimit = maxPairs >= long.MaxValue / 2 ? long.MaxValue : 2 * maxPairs;
            int stop = 0;   // nonzero once cancel fires or maxPairs is blown through
            Parallel.For(0, n, () => new Scratch(), (i, st, sc) =>
            {
                // another task has already stopped the loop
                if (Volatile.Read(ref stop) != 0) { st.Stop(); return sc; }
                // Cancel is only checked on every 64th index, to keep the calls rare.
                if (cancel != null && (i & 63) == 0 && cancel()) { Interlocked.Exchange(ref stop, 1); st.Stop(); return sc; }
                var near = g.Near(i, count, reach, r2, sc);
                picks[i] = near;
                // each directed entry is one undirected pair twice, so this counts roughly twice what the final list will hold - close enough
                if (Interlocked.Add(ref raw, near.Length) > rawLimit) { Interlocked.Exchange(ref stop, 1); st.Stop(); }
                return sc;
            }, _ => { });
            // A stop always returns null. Any partial picks left behind are thrown away.
            if (stop != 0) return null;

            // Pair by pair is tens of millions of iterations once the limit comes off, so the
            // keys are sorted once instead and read off in order.
            var keys = new long[raw];
            long k = 0;
            for (int i = 0; i < n; i++)
                foreach (var j in picks[i])
                    keys[k++] = ((long)Math.Min(i, j) << 32) | (uint)Math.Max(i, j);
            Array.Sort(keys);
            for (long q = 0; q < keys.Length; q++)
                if (q <= 0 || keys[q] != keys[q - 1])
                    outL.Add(new[] { (int)(keys[q] >> 32), (int)(keys[q] & 0xFFFFFFFFL) });
            // The count is checked again on the exact pair count, since raw was only an estimate.
            return outL.Count > maxPairs ? null : outL;
        }

        sealed class Grid
        {
            readonly double[] X, Y, Z;
            readonly double x0, y0, z0, cell;
            readonly int nx, ny, nz;
            readonly int[] start, items;

            public Grid(IList<double[]> p)
            {
                int n = p.Count;
                X = new double[n]; Y = new double[n]; Z = new double[n];
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                x0 = y0 = z0 = double.MaxValue;
                for (int i = 0; i < n; i++)
                {
                    X[i] = p[i][0]; Y[i] = p[i][1]; Z[i] = p[i][2];
                    x0 = Math.Min(x0, X[i]); maxX = Math.Max(maxX, X[i]);
                    y0 = Math.Min(y0, Y[i]); maxY = Math.Max(maxY, Y[i]);
                    z0 = Math.Min(z0, Z[i]); maxZ = Math.Max(maxZ, Z[i]);
                }
                var ext = new[] { maxX - x0, maxY - y0, maxZ - z0 };
                // The extents are sorted from largest to smallest, so each d-dimensional try uses
                // the d widest axes.
                Array.Sort(ext); Array.Reverse(ext);
                // cell sized so a cell holds about two points, over only as many axes as the points really span
                double cell = 0;
                for (int d = 3; d >= 1; d--)
                {
                    double vol = 1;
                    for (int q = 0; q < d; q++) vol *= ext[q];
                    double size = Math.Pow(vol * 2 / n, 1.0 / d);
                    // An axis only counts when its extent is at least one cell, so flat sets fall
                    // back to fewer axes.
                    if (size > 0 && ext[d - 1] >= size) { cell = size; break; }
                }
                if (!(cell > 0) || double.IsInfinity(cell)) cell = Math.Max(ext[0], 1);   // zero extent, or an overflow
                // keep the number of cells bounded by the number of points
                while (true)
                {
                    double fx = Math.Floor((maxX - x0) / cell) + 1;
                    double fy = Math.Floor((maxY - y0) / cell) + 1;
                    double fz = Math.Floor((maxZ - z0) / cell) + 1;
                    // The cell count is kept within about 8n + 64. The product is done in double,
                    // so it cannot overflow int.
                    if (fx * fy * fz <= 8L * n + 64) { nx = (int)fx; ny = (int)fy; nz = (int)fz; break; }
                    cell *= 2;   // fewer, larger cells
                }
                this.cell = cell;
                int m = nx * ny * nz;
                start = new int[m + 1];
                var c = new int[n];
                for (int i = 0; i < n; i++)
                {
                    c[i] = Index(Ix(X[i]), Iy(Y[i]), Iz(Z[i]));
                    start[c[i] + 1]++;
                }
                // This prefix sum turns the per-cell counts into start offsets, so cell k holds
                // items[start[k]..start[k+1]).
                for (int i = 0; i < m; i++) start[i + 1] += start[i];
                items = new int[n];
                var fill = (int[])start.Clone();
                for (int i = 0; i < n; i++) items[fill[c[i]]++] = i;
            }

            /// <summary>
            /// The clamp keeps points on the max edge, and any float overshoot, inside the grid.
            /// </summary>
            int Ix(double v) => Math.Min(nx - 1, Math.Max(0, (int)((v - x0) / cell)));
            int Iy(double v) => Math.Min(ny - 1, Math.Max(0, (int)((v - y0) / cell)));
            int Iz(double v) => Math.Min(nz - 1, Math.Max(0, (int)((v - z0) / cell)));
            int Index(int ix, int iy, int iz) => (iz * ny + iy) * nx + ix;

            public int[] Near(int i, int count, double reach, double r2, Scratch sc)
            {
                double xi = X[i], yi = Y[i], zi = Z[i];
                int ix = Ix(xi), iy = Iy(yi), iz = Iz(zi);
                // A ring number of maxR already covers every cell, so the search always ends.
                int maxR = Math.Max(nx, Math.Max(ny, nz));
                var d2s = sc.D2;
                var js = sc.J;
                d2s.Clear(); js.Clear();
                for (int m = 0; ; m++)
                {
                    int x0 = Math.Max(0, ix - m), x1 = Math.Min(nx - 1, ix + m);
                    int y0 = Math.Max(0, iy - m), y1 = Math.Min(ny - 1, iy + m);
                    int z0 = Math.Max(0, iz - m), z1 = Math.Min(nz - 1, iz + m);
                    for (int z = z0; z <= z1; z++)
                        for (int y = y0; y <= y1; y++)
                        {
                            bool inner = Math.Abs(z - iz) < m && Math.Abs(y - iy) < m;
                            for (int x = x0; x <= x1; x++)
                            {
                                // interior cells were done last ring
                                if (inner && Math.Abs(x - ix) < m) { x = ix + m - 1; continue; }
                                int k = Index(x, y, z);
                                for (int q = start[k]; q < start[k + 1]; q++)
                                {
                                    int j = items[q];
                                    if (j == i) continue;
                                    double dx = X[j] - xi, dy = Y[j] - yi, dz = Z[j] - zi;
                                    double d2 = dx * dx + dy * dy + dz * dz;
                                    // zero apart would put an infinite weight on this point
                                    if (d2 == 0) continue;
                                    if (reach > 0 && d2 > r2) continue;
                                    d2s.Add(d2); js.Add(j);
                                }
                            }
                        }
                    if (m >= maxR) break;
                    // any point out in the next ring is at least this far out
                    double next = m * cell * 0.999999999;
                    if (reach > 0 && next > reach) break;
                    // The search can stop once the count-th nearest point is closer than anything
                    // the next ring could hold.
                    if (count > 0 && js.Count >= count && Kth(sc, count) < next * next) break;
                }
                int take = count > 0 ? Math.Min(count, js.Count) : js.Count;
                // The scratch is sorted again here. Kth may have run before the last ring added
                // more candidates.
                Sort(sc);
                var outL = new int[take];
                for (int q = 0; q < take; q++) outL[q] = js[sc.Order[q]];
                return outL;
            }

            // Distance ties break on index, or the links move between runs.
            static void Sort(Scratch sc)
            {
                int n = sc.J.Count;
                // The order buffer grows at least twice over each time, so it is seldom
                // reallocated.
                if (sc.Order.Length < n) sc.Order = new int[Math.Max(n, 2 * sc.Order.Length)];
                for (int q = 0; q < n; q++) sc.Order[q] = q;
                var d2Snap = sc.D2;
                var jSnap = sc.J;
                Array.Sort(sc.Order, 0, n, Comparer<int>.Create((a, b) =>
                {
                    int c = d2Snap[a].CompareTo(d2Snap[b]);
                    return c != 0 ? c : jSnap[a].CompareTo(jSnap[b]);
                }));
            }

            static double Kth(Scratch sc, int count)
            {
                // Only one order buffer exists per scratch, and it goes stale once points are
                // added. So the sort is always run before reading.
                Sort(sc);
                // Sorted again, or the answer is whatever the last scratch touched.
                return sc.D2[sc.Order[count - 1]];
            }
        }
    }
}
