/*
 * Builds deterministic noise from a seed: continuous fields, one-dimensional sequences and
 * scattered 2D point sets. Each field starts from Hash, which folds lattice coordinates into a
 * seed through Mix; the white, Perlin and Worley fields read those hashes. Field divides positions
 * by the scale and then picks the field for the kind, and the public Value overloads all go
 * through it. Sequence either samples a field along a sloped line or linearly interpolates a
 * process drawn from a SplitMix64 stream. Points either keeps uniform draws with the field's
 * probability or grows a Poisson-disc set. The only mutable state is per call: local arrays, lists
 * and a freshly seeded generator.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Obvitix.Kit
{
    // Fields are pure functions of position and a seed; nothing holds a
    // cache, so the same seed gives the same field anywhere. The queries
    // run at every point independently with no shared state, so a caller
    // may evaluate segments or slices of a field in parallel; Noise
    // itself does no threading.
    public static class Noise
    {
        // The golden-ratio increment and the 53-bit unit scale are fixed
        // values, not tunable ones.
        internal const ulong Gold = 0x9E3779B97F4A7C15UL;
        /// <summary>
        /// The divisor is 2^53, so Inv53 turns a 53-bit integer into a double in [0, 1) without
        /// rounding.
        /// </summary>
        internal const double Inv53 = 1.0 / 9007199254740992.0;

        // Salts keep the sub-streams apart, one per stream, so the white
        // field, the worley feature points, the sequences, the scattered
        // points and the Poisson-disc draws never correlate.
        const ulong SaltWhite = 6288511934476386305UL;
        const ulong SaltWorley = 6291337691994324994UL;
        const ulong SaltSeq = 6000291505212751875UL;
        const ulong SaltPts = 5786924646965379076UL;
        const ulong SaltPoisson = 5786924668423176197UL;

        // The lattice hash multipliers, one per coordinate axis.
        const ulong HX = 0xD6E8FEB86659FD93, HY = 0xA0761D6478BD642F, HZ = 0xE7037ED1A0B428DB;

        // Octave count for the coloured kinds' fields.
        const int ColorOctaves = 6;

        // Poisson-disc grid cells are r * CellK wide, so each holds at
        // most one point; MaxCells caps the grid's memory.
        const double CellK = 0.7071067811865;
        const long MaxCells = 4_000_000;
        /// <summary>
        /// Slant is (sqrt(5) - 1) / 2. Sequence adds i * Slant to y for the field kinds, so
        /// successive samples move along a sloped line rather than a single lattice row.
        /// </summary>
        const double Slant = 0.6180339887498949;

        /// <summary>
        /// Keys and Labels are parallel, with nine entries each; the same index names the same kind
        /// in both.
        /// </summary>
        public static readonly string[] Keys =
            { "white", "pink", "brown", "blue", "violet", "perlin", "fbm", "worley", "poisson" };

        public static readonly string[] Labels =
            { "White", "Pink", "Brown", "Blue", "Violet", "Perlin", "fBm", "Worley", "Poisson" };

        // ---------- one mixer, one hash ----------

        public static ulong Mix(ulong z)
        {
            // Each of the three rounds folds high bits down with an xor-shift and then multiplies
            // by an odd constant. This spreads a one-bit change in z across the whole output,
            // which the nested calls in Hash depend on.
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        // Wrapping int64 arithmetic on purpose: the hash is defined on
        // wrapping products of the lattice coordinates.
        public static ulong Hash(ulong seed, long i, long j, long k) =>
            Mix(Mix(Mix(seed + unchecked((ulong)(i * (long)HX))) + unchecked((ulong)(j * (long)HY)))
                + unchecked((ulong)(k * (long)HZ)));

        /// <summary>
        /// U keeps the top 53 bits (h &gt;&gt; 11) and scales them by 2^-53. For example, h =
        /// ulong.MaxValue gives (2^53 - 1) / 2^53, just under 1, and h = 0 gives 0.
        /// </summary>
        static double U(ulong h) => Inv53 * (double)(h >> 11);

        // One named home for the per-octave seed. A field that keeps its
        // octaves apart must say so in exactly one place; a second
        // spelling of the same sum drifts, and "kept apart" then holds
        // at some octaves and not others.
        public static ulong OctaveSeed(ulong seed, int k) => Mix(seed + (ulong)k * Gold);

        // ---------- Perlin, dim 2 and 3 ----------

        static readonly double[] G2X = { 1, -1, 1, -1, 1, -1, 0, 0 }, G2Y = { 1, 1, -1, -1, 0, 0, 1, -1 };

        /// <summary>
        /// Fade is 6t^5 - 15t^4 + 10t^3. It maps 0 to 0 and 1 to 1 with zero first and second slope
        /// at both ends, so cell seams stay smooth; Fade(0.5) = 0.5.
        /// </summary>
        static double Fade(double t) => t * t * t * (t * ((t * 6) - 15) + 10);
        static double Lerp(double a, double b, double t) => a + (t * (b - a));

        /// <summary>
        /// The low three bits of h pick one of eight gradients: the four diagonals (±1, ±1) and the
        /// four axis directions. The result is that gradient dotted with the offset (x, y). For
        /// example, h &amp; 7 = 6 selects (0, 1) and returns y.
        /// </summary>
        static double Grad2(ulong h, double x, double y)
        {
            int o = (int)(h & 7);
            return (G2X[o] * x) + (G2Y[o] * y);
        }

        /// <summary>
        /// The low four bits pick u and v from x, y and z, and bits 0 and 1 set their signs, giving
        /// sixteen cases. For example, H = 5: u = x because H &lt; 8, and v = z because H &gt;= 4
        /// and H is not 12 or 14. Bit 0 is set, so u is negated, and bit 1 is clear, so the result
        /// is -x + z.
        /// </summary>
        static double Grad3(ulong hash, double x, double y, double z)
        {
            int H = (int)(hash & 15);
            double u = H < 8 ? x : y;
            double v = H < 4 ? y : H == 12 || H == 14 ? x : z;
            return (((H & 1) == 0 ? u : -u) + ((H & 2) == 0 ? v : -v));
        }

        /// <summary>
        /// Floors the point to its cell and hashes the four corners with k fixed at 0. Each
        /// corner's gradient is dotted with its offset to the point, and the four values are
        /// blended with faded weights.
        /// </summary>
        public static double Perlin(ulong seed, double x, double y)
        {
            double x0 = Math.Floor(x), y0 = Math.Floor(y);
            long i = (long)x0, j = (long)y0;
            double tx = x - x0, ty = y - y0;
            double u = Fade(tx), v = Fade(ty);
            // The offset to the i + 1 or j + 1 corner is tx - 1 or ty - 1. At integer x and y, the
            // own-corner offset is zero and u = v = 0, so the result is exactly 0 at every lattice
            // point.
            double n00 = Grad2(Hash(seed, i, j, 0), tx, ty);
            double n10 = Grad2(Hash(seed, i + 1, j, 0), tx - 1.0, ty);
            double n01 = Grad2(Hash(seed, i, j + 1, 0), tx, ty - 1.0);
            double n11 = Grad2(Hash(seed, i + 1, j + 1, 0), tx - 1.0, ty - 1.0);
            return Lerp(Lerp(n00, n10, u), Lerp(n01, n11, u), v);
        }

        /// <summary>
        /// The same scheme in 3D: eight hashed corners, gradients from Grad3, and trilinear
        /// blending with faded weights.
        /// </summary>
        public static double Perlin(ulong seed, double x, double y, double z)
        {
            double x0 = Math.Floor(x), y0 = Math.Floor(y), z0 = Math.Floor(z);
            long i = (long)x0, j = (long)y0, k = (long)z0;
            double tx = x - x0, ty = y - y0, tz = z - z0;
            double u = Fade(tx), v = Fade(ty), w = Fade(tz);
            // The tx - 1 / ty - 1 / tz - 1 twins of tx / ty / tz.
            double tx1 = tx - 1.0, ty1 = ty - 1.0, tz1 = tz - 1.0;
            // In cXYZ, each digit says whether that axis uses the lower (0) or upper (1) corner,
            // and so whether it takes t or t - 1.
            double c000 = Grad3(Hash(seed, i, j, k), tx, ty, tz);
            double c100 = Grad3(Hash(seed, i + 1, j, k), tx1, ty, tz);
            double c010 = Grad3(Hash(seed, i, j + 1, k), tx, ty1, tz);
            double c110 = Grad3(Hash(seed, i + 1, j + 1, k), tx1, ty1, tz);
            double c001 = Grad3(Hash(seed, i, j, k + 1), tx, ty, tz1);
            double c101 = Grad3(Hash(seed, i + 1, j, k + 1), tx1, ty, tz1);
            double c011 = Grad3(Hash(seed, i, j + 1, k + 1), tx, ty1, tz1);
            double c111 = Grad3(Hash(seed, i + 1, j + 1, k + 1), tx1, ty1, tz1);
            // The blend runs along x first (u), then y (v), and finally z (w).
            double x00 = Lerp(c000, c100, u), x10 = Lerp(c010, c110, u);
            double x01 = Lerp(c001, c101, u), x11 = Lerp(c011, c111, u);
            return Lerp(Lerp(x00, x10, v), Lerp(x01, x11, v), w);
        }

        /// <summary>
        /// Returns the amplitude-weighted mean of n Perlin octaves, each sampled at freq times the
        /// point with its own OctaveSeed. For example, n = 3, gain 0.5 and lacunarity 2 give
        /// weights 1, 0.5 and 0.25 (wsum 1.75) at frequencies 1, 2 and 4.
        /// </summary>
        public static double Octaves(ulong seed, double x, double y, double z, int n, double gain,
            double lacunarity, bool dim3)
        {
            double sum = 0, wsum = 0, amp = 1, freq = 1;
            for (int k = 0; k < n; k++)
            {
                ulong s = OctaveSeed(seed, k);
                double h = dim3 ? Perlin(s, x * freq, y * freq, z * freq) : Perlin(s, x * freq, y * freq);
                sum += amp * h;
                wsum += amp;
                amp *= gain;
                freq *= lacunarity;
            }
            // Dividing by wsum keeps the result on the same scale as a single octave. An n of zero
            // or less leaves wsum at 0 and returns 0.
            return wsum > 0 ? sum / wsum : 0.0;
        }

        // ---------- Worley: nearest point among the 3x3 cells ----------

        public static double Worley(ulong seed, double x, double y)
        {
            // Each unit cell holds one feature point at the cell corner plus (U(h), U(Mix(h))).
            // The nearest of the 3x3 neighbours' points is kept. The point in the sample's own
            // cell lies within that same unit square, so the result is in [0, sqrt(2)].
            long xi = (long)Math.Floor(x), yi = (long)Math.Floor(y);
            double best = double.PositiveInfinity;
            for (long dj = -1; dj <= 1; dj++)
            {
                long cj = yi + dj;
                for (long di = -1; di <= 1; di++)
                {
                    long ci = xi + di;
                    ulong h = Hash(seed, ci, cj, 0);
                    // The x and y point draws chain rather than sharing
                    // one base.
                    double dx = ci + U(h) - x, dy = cj + U(Mix(h)) - y;
                    double d2 = (dx * dx) + (dy * dy);
                    if (d2 < best)
                    {
                        best = d2;
                    }
                }
            }
            // Distances are compared squared, so only one square root is taken per call.
            return Math.Sqrt(best);
        }

        public static double Worley(ulong seed, double x, double y, double z)
        {
            // Searches the 27 surrounding cells. The own cell's point again bounds the result,
            // here by sqrt(3).
            long xi = (long)Math.Floor(x), yi = (long)Math.Floor(y), zi = (long)Math.Floor(z);
            double best = double.PositiveInfinity;
            for (long dk = -1; dk <= 1; dk++)
            {
                long ck = zi + dk;
                for (long dj = -1; dj <= 1; dj++)
                {
                    long cj = yi + dj;
                    for (long di = -1; di <= 1; di++)
                    {
                        long ci = xi + di;
                        ulong h = Hash(seed, ci, cj, ck);
                        // The draws chain as in the 2D feature point, one
                        // more link for z.
                        ulong m = Mix(h);
                        double dx = ci + U(h) - x, dy = cj + U(m) - y, dz = ck + U(Mix(m)) - z;
                        double d2 = (dx * dx) + (dy * dy) + (dz * dz);
                        if (d2 < best)
                        {
                            best = d2;
                        }
                    }
                }
            }
            return Math.Sqrt(best);
        }

        /// <summary>
        /// A scale that is zero, negative, NaN or +infinity becomes 1; NaN passes through !(s &gt;
        /// 0.0). For example, Sc(0) = 1 and Sc(2.5) = 2.5.
        /// </summary>
        static double Sc(double s) => !(s > 0.0) || double.IsPositiveInfinity(s) ? 1.0 : s;

        /// <summary>
        /// Sets the per-octave amplitude factor for the kinds that reach the default branch of
        /// Field. Pink gets 1/sqrt(2), Brown gets 0.5, Violet gets 2, and every other kind, Blue
        /// included, gets sqrt(2). A factor above 1 weights finer octaves more: Violet's six
        /// weights are 1, 2, 4, ..., 32, with wsum 63.
        /// </summary>
        static double Gain(NoiseKind k) => k == NoiseKind.Pink ? 0.70710678118654752440
            : k == NoiseKind.Brown ? 0.5 : k == NoiseKind.Violet ? 2.0 : 1.41421356237309504880;

        static double Field(NoiseKind kind, ulong seed, double scale, double x, double y, double z, bool dim3,
            int octaves, double gain, double lacunarity)
        {
            // Dividing by the scale makes the scale the feature size in input units. For example,
            // scale 10 and x = 25 give u = 2.5. In 2D, w is 0.
            double s = Sc(scale), u = x / s, v = y / s, w = dim3 ? z / s : 0.0;
            switch (kind)
            {
                case NoiseKind.White:
                {
                    // Hashes the floored scaled cell, so the value is constant across each cell.
                    // U's [0, 1) is then mapped onto [-1, 1).
                    ulong h = Hash(seed ^ SaltWhite, (long)Math.Floor(u), (long)Math.Floor(v),
                        dim3 ? (long)Math.Floor(w) : 0);
                    return (U(h) * 2.0) - 1.0;
                }
                case NoiseKind.Perlin:
                    // OctaveSeed(seed, 0) is the seed Octaves gives its first octave, so Perlin
                    // matches the first octave of Fbm at the same seed and scale.
                    ulong ps = OctaveSeed(seed, 0);
                    return dim3 ? Perlin(ps, u, v, w) : Perlin(ps, u, v);
                case NoiseKind.Fbm:
                    // Only Fbm uses the caller's octaves, gain and lacunarity; Value defaults them
                    // to 5, 0.5 and 2.
                    return Octaves(seed, u, v, w, octaves, gain, lacunarity, dim3);
                case NoiseKind.Worley:
                    ulong ws = seed ^ SaltWorley;
                    return dim3 ? Worley(ws, u, v, w) : Worley(ws, u, v);
                default:
                    // Pink, Brown, Blue, Violet and any other kind not named above land here: six
                    // octaves, lacunarity 2, gain from Gain.
                    return Octaves(seed, u, v, w, ColorOctaves, Gain(kind), 2.0, dim3);
            }
        }

        public static double Value(NoiseKind kind, ulong seed, double scale, double x, double y, int octaves = 5,
            double gain = 0.5, double lacunarity = 2.0) =>
            Field(kind, seed, scale, x, y, 0, false, octaves, gain, lacunarity);

        public static double Value(NoiseKind kind, ulong seed, double scale, double x, double y, double z,
            int octaves = 5, double gain = 0.5, double lacunarity = 2.0) =>
            Field(kind, seed, scale, x, y, z, true, octaves, gain, lacunarity);

        // A field evaluated through its spec's kind, seed and scale.
        public static double Value(NoiseSpec n, double x, double y) =>
            Value(n.Get(), n.SeedBits, n.Scale, x, y);
        public static double Value(NoiseSpec n, double x, double y, double z) =>
            Value(n.Get(), n.SeedBits, n.Scale, x, y, z);

        // Shape v as a point's selection probability in [0, 1]. Worley, a
        // distance, is capped at 1; the signed fields map [-1, 1] onto
        // [0, 1].
        public static double Unit(NoiseKind kind, double v) =>
            kind == NoiseKind.Worley ? (v < 1.0 ? v : 1.0) : Math.Clamp((v + 1.0) * 0.5, 0.0, 1.0);

        // ---------- sequence kernel ----------

        static double[] Process(NoiseKind kind, SplitMix64 rng, int m)
        {
            // Fills m samples of a one-dimensional process, each built only from rng.Signed()
            // draws in the order taken. The same generator state therefore gives the same samples.
            var s = new double[m];
            switch (kind)
            {
                case NoiseKind.White:
                    for (int i = 0; i < m; i++)
                    {
                        s[i] = rng.Signed();
                    }
                    break;

                // Violet halves the differences of m + 1 white draws. For example, draws 0.2 then
                // 0.6 give 0.5 * 0.4 = 0.2.
                case NoiseKind.Violet:
                    var w = new double[m + 1];
                    for (int i = 0; i <= m; i++)
                    {
                        w[i] = rng.Signed();
                    }
                    for (int i = 0; i < m; i++)
                    {
                        s[i] = 0.5 * (w[i + 1] - w[i]);
                    }
                    break;

                // Brown is a walk with steps of 0.2 * Signed(), reflected at ±1. For example, b =
                // 1.1 becomes 0.9, and b = -1.05 becomes -0.95.
                case NoiseKind.Brown:
                    double b = 0;
                    for (int i = 0; i < m; i++)
                    {
                        b += 0.2 * rng.Signed();
                        if (b > 1)
                        {
                            b = 2 - b;
                        }
                        else if (b < -1)
                        {
                            b = -2 - b;
                        }
                        s[i] = b;
                    }
                    break;

                // Pink keeps twelve rows of held draws plus one fresh draw per step. Blue (and any
                // other kind reaching here) differences the pink series, so it needs m + 1 pink
                // samples.
                default:
                    int ptM = kind == NoiseKind.Pink ? m : m + 1;
                    var st = new double[12];
                    for (int R = 0; R < 12; R++)
                    {
                        st[R] = rng.Signed();
                    }
                    var p = new double[ptM];
                    for (int t = 0; t < ptM; t++)
                    {
                        if (t > 0)
                        {
                            // Each step refreshes the one row given by its
                            // trailing-zero count.
                            int R = BitOperations.TrailingZeroCount(t);
                            if (R < 12)
                            {
                                st[R] = rng.Signed();
                            }
                        }
                        double a = 0;
                        foreach (double row in st)
                        {
                            a += row;
                        }
                        // Dividing the twelve rows plus the fresh draw by 13 makes p[t] their
                        // mean.
                        p[t] = (a + rng.Signed()) / 13.0;
                    }
                    if (kind == NoiseKind.Pink)
                    {
                        return p;
                    }
                    for (int i = 0; i < m; i++)
                    {
                        // Blue is twice the step-to-step difference of the pink series.
                        s[i] = 2.0 * (p[i + 1] - p[i]);
                    }
                    break;
            }
            return s;
        }

        /// <summary>
        /// Returns n samples. The field kinds are read point by point from Value. The process kinds
        /// draw control samples and linearly interpolate between them, so the scale stretches them
        /// along the index.
        /// </summary>
        public static double[] Sequence(NoiseKind kind, ulong seed, double scale, int n)
        {
            if (n <= 0)
            {
                return new double[0];
            }
            var z = new double[n];
            double s = Sc(scale);
            if (kind == NoiseKind.Perlin || kind == NoiseKind.Fbm || kind == NoiseKind.Worley)
            {
                for (int i = 0; i < n; i++)
                {
                    // x is the raw index, and Value divides by s itself. The y offset moves by
                    // Slant per sample and starts half a scale in.
                    z[i] = Value(kind, seed, s, i, (i * Slant) + (0.5 * s));
                }
                return z;
            }
            if (s < 1)
            {
                // With s at least 1, each control step covers at least one output sample. At s =
                // 1, fr is always 0 and z[i] is exactly pr[i].
                s = 1;
            }
            // M is sized so that ix + 1 is always in range. For example, n = 10 and s = 4 give M =
            // (int)(9 / 4) + 2 = 4; the last sample has t = 2.25, so ix = 2 and it reads pr[3].
            int M = (int)((double)(n - 1) / s) + 2;
            // A fresh generator, seeded from the salted seed, starts on every call, so one seed
            // always yields one sequence.
            var pr = Process(kind, new SplitMix64(Mix(seed ^ SaltSeq)), M);
            for (int i = 0; i < n; i++)
            {
                double t = i / s;
                int ix = (int)t;
                double fr = t - ix;
                z[i] = pr[ix] + (fr * (pr[ix + 1] - pr[ix]));
            }
            return z;
        }

        public static double[] Sequence(NoiseSpec n, int count) => Sequence(n.Get(), n.SeedBits, n.Scale, count);

        // ---------- point generators ----------

        public static bool Inside(IList<double[]> poly, double x, double y)
        {
            // Even-odd test: a horizontal ray to the right of the point flips the state at each
            // edge it crosses. Because j starts at the last vertex, the closing edge is included.
            // The division only runs when the edge straddles y, so yi differs from yj. An empty
            // list returns false.
            bool inside = false;
            int n = poly.Count;
            int j = n - 1;
            for (int i = 0; i < n; j = i++)
            {
                double xi = poly[i][0], yi = poly[i][1], xj = poly[j][0], yj = poly[j][1];
                if (yi > y != (yj > y) && x < ((xj - xi) * (y - yi) / (yj - yi)) + xi)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        static double[] BoxOf(IList<double[]> poly)
        {
            // Returns {minX, minY, maxX, maxY}, the same layout the box parameters use. Callers
            // pass only non-empty lists.
            double x0 = double.PositiveInfinity, y0 = double.PositiveInfinity;
            double x1 = double.NegativeInfinity, y1 = double.NegativeInfinity;
            foreach (var P in poly)
            {
                if (P[0] < x0)
                {
                    x0 = P[0];
                }
                if (P[1] < y0)
                {
                    y0 = P[1];
                }
                if (P[0] > x1)
                {
                    x1 = P[0];
                }
                if (P[1] > y1)
                {
                    y1 = P[1];
                }
            }
            return new[] { x0, y0, x1, y1 };
        }

        /// <summary>
        /// Grows a Poisson-disc set in the box, which falls back to the boundary's bounding box
        /// when null. Candidates are tried around random active points until none remain or, when
        /// limit is above 0, limit points exist. An optional polygon also has to contain each
        /// point.
        /// </summary>
        public static List<double[]> Poisson(ulong seed, double r, double[] box, IList<double[]> boundary = null,
            int k = 30, int limit = 0)
        {
            var pts = new List<double[]>();
            if (box == null)
            {
                if (boundary == null || boundary.Count == 0)
                {
                    return pts;
                }
                box = BoxOf(boundary);
            }
            double x0 = box[0], y0 = box[1], x1 = box[2], y1 = box[3];
            double W = x1 - x0, H = y1 - y0;
            // The negated comparisons also reject NaN radius, width and height.
            if (!(r > 0) || !(W > 0) || !(H > 0))
            {
                return pts;
            }
            // A cell of r / sqrt(2) has diagonal r, so two points in one cell would be closer than
            // r. For example, W = 10 and r = 1 give cell ≈ 0.7071 and gw = 15.
            double cell = r * CellK;
            long gw64 = (long)(W / cell) + 1, gh64 = (long)(H / cell) + 1;
            // A negative product catches a multiplication that overflowed.
            if ((gw64 * gh64) > MaxCells || (gw64 * gh64) < 0)
            {
                throw new ArgumentException("poisson: too many cells");
            }
            int gw = (int)gw64, gh = (int)gh64;
            int[] grid = new int[gw * gh];
            for (int i = 0; i < grid.Length; i++)
            {
                grid[i] = -1;
            }

            var rng = new SplitMix64(Mix(seed ^ SaltPoisson));
            var active = new List<int>();
            // Sets the cell's entry to the new index before appending, so the grid, the active
            // list and pts agree. The clamps keep a point on the far edge within the last column
            // or row.
            void Add(double px, double py)
            {
                int gx = (int)((px - x0) / cell);
                int gy = (int)((py - y0) / cell);
                if (gx >= gw)
                {
                    gx = gw - 1;
                }
                if (gy >= gh)
                {
                    gy = gh - 1;
                }
                grid[gx + (gy * gw)] = pts.Count;
                active.Add(pts.Count);
                pts.Add(new[] { px, py });
            }

            // Tries up to 1000 uniform draws for a first point inside the boundary. If none lands
            // inside, nothing is active and an empty list returns.
            for (int seed1 = 0; seed1 < 1000; seed1++)
            {
                double rx = x0 + (W * rng.Uniform()), ry = y0 + (H * rng.Uniform());
                if (boundary == null || Inside(boundary, rx, ry))
                {
                    Add(rx, ry);
                    break;
                }
            }

            // Candidates are drawn in a square of half-side 2r, and only those whose distance lies
            // in [r, 2r] are kept; outer is (2r)^2.
            double r2 = r * r, outer = 4 * r2, outerD = 2 * r;
            while (active.Count > 0 && (limit <= 0 || pts.Count < limit))
            {
                int aix = rng.Below(active.Count);
                var P = pts[active[aix]];
                bool grown = false;
                for (int a = 0; a < k; a++)
                {
                    double ox = ((2 * rng.Uniform()) - 1) * outerD, oy = ((2 * rng.Uniform()) - 1) * outerD;
                    double d2 = (ox * ox) + (oy * oy);
                    if (d2 < r2 || d2 > outer)
                    {
                        continue;
                    }
                    double nx = P[0] + ox, ny = P[1] + oy;
                    // The box is half-open: x1 and y1 themselves are excluded.
                    if (nx < x0 || nx >= x1 || ny < y0 || ny >= y1)
                    {
                        continue;
                    }
                    if (boundary != null && !Inside(boundary, nx, ny))
                    {
                        continue;
                    }
                    int cx = (int)((nx - x0) / cell);
                    int cy = (int)((ny - y0) / cell);
                    if (cx >= gw)
                    {
                        cx = gw - 1;
                    }
                    if (cy >= gh)
                    {
                        cy = gh - 1;
                    }
                    bool ok = true;
                    // Checks a 5x5 block of cells. A point closer than r can sit up to r / cell ≈
                    // 1.41 cells away, so two cells either side are needed. The ok test ends the
                    // outer loop after the inner break.
                    for (int gy = Math.Max(0, cy - 2); ok && gy < Math.Min(gh, cy + 3); gy++)
                    {
                        for (int gx = Math.Max(0, cx - 2); gx < Math.Min(gw, cx + 3); gx++)
                        {
                            int og = grid[gx + (gy * gw)];
                            // The grid holds -1 where no point has
                            // settled.
                            if (og < 0)
                            {
                                continue;
                            }
                            double dx = pts[og][0] - nx, dy = pts[og][1] - ny;
                            if ((dx * dx) + (dy * dy) < r2)
                            {
                                ok = false;
                                break;
                            }
                        }
                    }
                    if (ok)
                    {
                        Add(nx, ny);
                        grown = true;
                        break;
                    }
                }
                // A point that grew nothing in k tries retires by swap and
                // remove, so the active list's order is not preserved.
                if (!grown)
                {
                    active[aix] = active[active.Count - 1];
                    active.RemoveAt(active.Count - 1);
                }
            }
            return pts;
        }

        /// <summary>
        /// For Poisson, the scale serves as the radius and count as the limit. The other kinds draw
        /// uniform points in the box and boundary and keep them by the field's probability.
        /// </summary>
        public static List<double[]> Points(NoiseKind kind, ulong seed, double scale, int count, double[] box,
            IList<double[]> boundary = null)
        {
            if (kind == NoiseKind.Poisson)
            {
                return Poisson(seed, scale, box, boundary, 30, count);
            }
            var pts = new List<double[]>();
            if (box == null)
            {
                if (boundary == null || boundary.Count == 0)
                {
                    return pts;
                }
                box = BoxOf(boundary);
            }
            double x0 = box[0], y0 = box[1], W = box[2] - box[0], H = box[3] - box[1];
            // Unlike Poisson, a zero width or height is allowed here.
            if (count <= 0 || !(W >= 0) || !(H >= 0))
            {
                return pts; // not (>= 0) also catches NaN
            }
            var rng = new SplitMix64(Mix(seed ^ SaltPts));
            // Bounds the draws, so a sparse field may return fewer than count points. For example,
            // count 10 allows 1000 draws and count 100 allows 5000.
            long attempts = Math.Max(50L * count, 1000);
            for (long a = 0; pts.Count < count && a < attempts; a++)
            {
                double x = x0 + (W * rng.Uniform()), y = y0 + (H * rng.Uniform());
                if (boundary == null || Inside(boundary, x, y))
                {
                    // White keeps every point; the other kinds keep a
                    // point with the field's selection probability.
                    if (kind == NoiseKind.White
                        || !(rng.Uniform() >= Unit(kind, Value(kind, seed, scale, x, y))))
                    {
                        // A point is kept when the fresh uniform is below the probability; the
                        // negated test also keeps it if that probability is NaN. Value runs with
                        // its default octaves, gain and lacunarity and the same seed, so kept
                        // points follow the image of that field.
                        pts.Add(new[] { x, y });
                    }
                }
            }
            return pts;
        }

        public static List<double[]> Points(NoiseSpec n, int count, double[] box, IList<double[]> boundary = null) =>
            Points(n.Get(), n.SeedBits, n.Scale, count, box, boundary);
    }
}
