using Obvitix.Kit;
using Rhino;
using Rhino.Geometry;
using System.Collections.Generic;

namespace Obvitix.Tools.Rhino
{
    // Built-in [LiveTune] sources — the Range panel's live sample, and Range/Sift's grid.
    static class LiveArt
    {
        // Salts for each setting's live sample.
        internal const ulong SpinSalt = 23167003452787022UL, ScaleSalt = 23167003451933004UL, OffsetSalt = 23167003570161222UL;

        // Sample points 2.5m apart along X.
        internal static double[] Range(RangeSettings set, ulong salt, int n, int k = 0)
        {
            double step = 2.5 * NoiseArt.UnitsPerMeter();
            List<Point3d> row = new List<Point3d>();

            // Points sit at cell centres: with step 2.5m, point 0 is at 1.25m and point 1 at
            // 3.75m.
            for (int i = 0; i < n; i++) row.Add(new Point3d((i + 0.5) * step, 0, 0));

            NoiseSpec noise = Scaled(set.Noise);

            // k = 0 is the panel's own sample, unchanged. A look's extra layers (k > 0) each draw on their own field — offset
            // in the seed — instead of echoing the panel's.
            if (k > 0) noise.Seed = noise.Seed + 7919 * k;

            // The golden-ratio multiplier spreads each layer's salt far apart; k = 0 leaves the
            // panel's salt unchanged.
            return RandomCore.Draw(row, set.Min, set.Max, set.Distribution, noise, salt + 11400714819323198485UL * (ulong)k);
        }

        // The Live grid's Noise scale is meters; the random draw reads raw model units, so the seam converts the tune values only.
        internal static NoiseSpec Scaled(NoiseSpec noise)
        {
            NoiseSpec s = noise.Copy().Clean();
            s.Scale = s.ScaleFor(NoiseArt.UnitsPerMeter());
            return s;
        }

        // `cols` x `rows` samples, row-major.
        internal static double[] RangeGrid(RangeSettings set, int dist, int cols, int rows)
        {
            // Each settings type keeps its own salt, so the grid matches that setting's live
            // sample.
            ulong salt = set as RandomSpinSettings != null ? LiveArt.SpinSalt : set as RandomScaleSettings != null ? LiveArt.ScaleSalt : LiveArt.OffsetSalt;
            double step = 1.25 * NoiseArt.UnitsPerMeter();
            List<Point3d> pts = new List<Point3d>();

            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++) pts.Add(new Point3d(c * step, r * step, 0));

            return RandomCore.Draw(pts, set.Min, set.Max, dist, Scaled(set.Noise), salt);
        }

        // Keep[] for Sift's grid.
        internal static bool[,] Sift(SiftSettings set, int cols, int rows)
        {
            NoiseSpec noise = Scaled(set.Noise);
            NoiseKind kind = noise.Get();
            double step = 1.2 * NoiseArt.UnitsPerMeter();
            // Keep is a percent rounded half up, at least one point unless Keep <= 0, and never
            // more than the grid. With 10 x 10 and Keep 12.5, 12.5 rounds to 13 points.
            int count = cols * rows, keep = set.Keep <= 0 ? 0 : System.Math.Min(count, System.Math.Max(1, (int)System.Math.Floor(count * set.Keep / 100.0 + 0.5 + 1e-9)));
            double[] val = new double[count];

            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++) val[r * cols + c] = Noise.Unit(kind, Noise.Value(kind, noise.SeedBits, noise.Scale, c * step, r * step, 5, 0.5, 2.0));

            int[] ix = new int[count];

            for (int i = 0; i < count; ix[i] = i++) { }

            // Highest noise first; ties go to the lower index, so the kept set stays stable from
            // redraw to redraw.
            System.Array.Sort(ix, (x, y) => val[y] != val[x] ? val[y].CompareTo(val[x]) : x.CompareTo(y));
            bool[,] keepMap = new bool[cols, rows];

            // The index is row-major, so its column is i % cols and its row is i / cols.
            for (int i = 0; i < keep; i++) keepMap[ix[i] % cols, ix[i] / cols] = true;

            return keepMap;
        }
    }
}
