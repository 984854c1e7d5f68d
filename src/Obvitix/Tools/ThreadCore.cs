namespace Obvitix.Tools
{
    using System;
    using System.Collections.Generic;

    // Pure shortest-path math over {x,y,z} point triples, kept free of Rhino so
    // the nearest-neighbour seed, the 2-opt pass and their open >= 3 / closed >= 4
    // guards can be unit-tested. 3-D Euclidean distance, ties by lowest index.
    // Input point arrays are read-only.
    public static class ThreadCore
    {
        const double Rel = 1e-12; // strict-improvement floor: absorbs roundoff plateaus

        #region Nearest-neighbour seed (O(n^2))

        static double D(double[][] p, int a, int b)
        {
            double dx = p[a][0] - p[b][0], dy = p[a][1] - p[b][1], dz = p[a][2] - p[b][2];
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        // Index of the point nearest (x,y,z); -1 only for an empty set.
        public static int Nearest(double[][] p, double x, double y, double z)
        {
            // Squared distance keeps the same order as true distance and needs no square root;
            // strict < keeps the lowest index on ties.
            int best = -1; double bd = double.PositiveInfinity;
            for (int i = 0; i < p.Length; i++)
            {
                double dx = p[i][0] - x, dy = p[i][1] - y, dz = p[i][2] - z;
                double d = dx * dx + dy * dy + dz * dz;
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        // Index of the lexicographically smallest (x,y,z) — a deterministic tie
        // break for equally-extreme coordinates.
        public static int Extreme(double[][] p)
        {
            // An empty array returns 0, which is not a valid index, so callers must pass a
            // non-empty set.
            int best = 0;
            for (int i = 1; i < p.Length; i++)
            {
                double[] c = p[i], b = p[best];
                if (c[0] < b[0] || (c[0] == b[0] && (c[1] < b[1] || (c[1] == b[1] && c[2] < b[2]))))
                    best = i;
            }
            return best;
        }

        // Nearest-neighbour from `start`; returns the visit order (length = count
        // unless stop() cancels, which returns the partial order).
        public static List<int> Order(double[][] p, int start, Func<bool> stop = null)
        {
            int n = p.Length;
            var o = new List<int>(n);
            if (n == 0) return o;
            Flat(p, out double[] xs, out double[] ys, out double[] zs);
            var rem = new int[n]; int r = 0;
            // rem holds the unvisited indices in ascending order, and the shift below keeps them
            // that way, so ties go to the lowest index.
            for (int i = 0; i < n; i++) if (i != start) rem[r++] = i;
            o.Add(start);
            while (r > 0)
            {
                if (stop != null && stop()) return o;
                int last = o[o.Count - 1];
                double lx = xs[last], ly = ys[last], lz = zs[last];
                int bi = -1; int bk = -1; double bd = double.PositiveInfinity;
                for (int k = 0; k < r; k++)
                {
                    int i = rem[k];
                    double dx = lx - xs[i], dy = ly - ys[i], dz = lz - zs[i];
                    double d = dx * dx + dy * dy + dz * dz;
                    if (d < bd) { bd = d; bi = i; bk = k; }
                }
                // Closing the gap costs O(n) per step, which the O(n^2) scan already dominates.
                Array.Copy(rem, bk + 1, rem, bk, r - bk - 1);
                r--;
                o.Add(bi);
            }
            return o;
        }

        static void Flat(double[][] p, out double[] xs, out double[] ys, out double[] zs)
        {
            int n = p.Length; xs = new double[n]; ys = new double[n]; zs = new double[n];
            for (int i = 0; i < n; i++) { xs[i] = p[i][0]; ys[i] = p[i][1]; zs[i] = p[i][2]; }
        }

        static void Rev(List<int> o, int i, int j)
        {
            while (i < j) { int t = o[i]; o[i] = o[j]; o[j] = t; i++; j--; }
        }

        #endregion

        #region 2-opt - capped, guarded

        // 2-opt passes, capped by a pass count and a cancel token (stop() -> true
        // bails even mid-scan; the improved order is written back either way).
        // Strict improvement with the relative epsilon: only a gain > Rel * length
        // counts, so ULP-level edges cannot ping-pong. Open >= 3 / closed >= 4.
        // Returns the passes run.
        public static int TwoOpt(double[][] p, List<int> o, bool closed, int cap, Func<bool> stop = null)
        {
            int n = o.Count; int passes = 0;
            // Below these sizes no pair of non-adjacent edges exists to swap, so the order is
            // returned untouched and zero passes are reported.
            if (closed ? n < 4 : n < 3) return passes;
            Flat(p, out double[] xs, out double[] ys, out double[] zs);
            var ord = o.ToArray();
            var e = new double[n]; var s = new double[n];
            // Edge i runs from ord[i] to ord[(i+1)%n]; for an open path the last entry is the
            // end-to-start chord, which the scan never reads as a gain.
            for (int i = 0; i < n; i++) { s[i] = Sq(xs, ys, zs, ord[i], ord[(i + 1) % n]); e[i] = Math.Sqrt(s[i]); }
            try
            {
                while (passes < cap)
                {
                    passes++;
                    bool improved = false;
                    for (int i = 0; i < n - 1; i++)
                    {
                        if (stop != null && stop()) return passes;
                        for (int j = i + 2; j < n; j++)
                        {
                            // In a cycle the first and last edges share ord[0], so reversing
                            // between them would only rotate the tour.
                            if (closed && i == 0 && j == n - 1) continue;
                            double fd = Sq(xs, ys, zs, ord[i], ord[j]);
                            // With j at the open end there is no edge after ord[j]; reversing
                            // i+1..j just makes ord[j] follow ord[i], so only edge i changes.
                            if (!closed && j == n - 1)
                            {
                                // The squared check skips the square root whenever the new edge
                                // cannot be shorter.
                                if (fd >= s[i]) continue;
                                double before = e[i]; double after = Math.Sqrt(fd);
                                // For example, with before = 10 the new edge must be under 10 -
                                // 1e-11 to count.
                                if (after < before - Rel * before)
                                {
                                    Rev(ord, i + 1, j);
                                    // Reversing a segment reverses the edges inside it as well, so
                                    // the cached lengths for i+1..j-1 swap end to end with it.
                                    Flip(e, s, i + 1, j - 1);
                                    e[i] = after; s[i] = fd;
                                    improved = true;
                                }
                                continue;
                            }
                            // For a closed tour the edge after ord[j] wraps to ord[0].
                            int f = j + 1 == n ? 0 : j + 1;
                            double bb = Sq(xs, ys, zs, ord[i + 1], ord[f]);
                            // A swap can only win if at least one new edge is shorter than the
                            // edge it replaces, so this cheap test drops most pairs before any
                            // square root is taken.
                            if (fd >= s[i] && bb >= s[j]) continue;
                            double bse = e[i] + e[j]; double ase = Math.Sqrt(fd) + Math.Sqrt(bb);
                            // The epsilon scales with the two edges' length so a tie-breaking swap
                            // cannot undo the previous one forever.
                            if (ase < bse - Rel * bse)
                            {
                                Rev(ord, i + 1, j);
                                Flip(e, s, i + 1, j - 1);
                                e[i] = Math.Sqrt(fd); s[i] = fd;
                                e[j] = Math.Sqrt(bb); s[j] = bb;
                                improved = true;
                            }
                        }
                    }
                    if (!improved) break;
                }
                return passes;
            }
            finally
            {
                // Runs on every exit, including a cancel mid-scan, so the caller's list always
                // holds a valid permutation that is no longer than before.
                for (int i = 0; i < n; i++) o[i] = ord[i];
            }
        }

        static double Sq(double[] xs, double[] ys, double[] zs, int a, int b)
        {
            double dx = xs[a] - xs[b], dy = ys[a] - ys[b], dz = zs[a] - zs[b];
            return dx * dx + dy * dy + dz * dz;
        }

        static void Rev(int[] o, int i, int j)
        {
            while (i < j) { int t = o[i]; o[i] = o[j]; o[j] = t; i++; j--; }
        }

        static void Flip(double[] e, double[] s, int i, int j)
        {
            while (i < j)
            {
                double te = e[i]; e[i] = e[j]; e[j] = te;
                double ts = s[i]; s[i] = s[j]; s[j] = ts;
                i++; j--;
            }
        }

        #endregion

        // Open path or closed cycle length (cycle adds the end->start chord).
        public static double Length(double[][] p, List<int> order, bool closed)
        {
            double len = 0;
            for (int i = 0; i < order.Count - 1; i++) len += D(p, order[i], order[i + 1]);
            // Two points give a single segment, so no chord is added for them.
            if (closed && order.Count > 2) len += D(p, order[order.Count - 1], order[0]);
            return len;
        }
    }
}
