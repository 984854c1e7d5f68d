/*
 * Flattens a set of 3D points onto a plane: either a level one at a given height, or a best-fit
 * one. FitPlane takes the points' centroid and scatter matrix, diagonalises the matrix with
 * Jacobi, and uses the eigenvector of the smallest eigenvalue as the normal. Project then drops
 * each point onto that plane along the normal. MeanZ and Level give the level variant: average the
 * heights, then overwrite every z with that value. Points are read at indices 0 to 2, and each
 * result is a newly built array.
 */
using System;

namespace Obvitix.Tools;

/// <summary>
/// Headless math for Press+: plane fit and orthogonal projection so
/// selected points become coplanar. No RhinoCommon dependency so the
/// plugin tests can exercise it directly.
/// </summary>
public static class PressCore
{
    /// <summary>
    /// Upper bound on Jacobi sweeps; the loop stops earlier once the off-diagonal test passes.
    /// </summary>
    private const int Sweeps = 32;
    /// <summary>
    /// Relative tolerance: iteration stops once the squared off-diagonal entries sum to no more
    /// than this share of the squared diagonal entries.
    /// </summary>
    private const double Eps = 1.0e-32;

    public static double MeanZ(System.Collections.Generic.IList<double[]> pts)
    {
        double z = 0;
        foreach (var p in pts) z += p[2];
        // An empty list gives 0 / 0, which in double arithmetic is NaN, not an exception.
        return z / pts.Count;
    }

    /// <summary>Best-fit plane through the points. Centroid origin
    /// (x, y, z, then the unit normal); unit +z when all points
    /// coincide.</summary>
    public static double[] FitPlane(System.Collections.Generic.IList<double[]> pts)
    {
        double cx = 0, cy = 0, cz = 0;
        foreach (var p in pts) { cx += p[0]; cy += p[1]; cz += p[2]; }
        int n = pts.Count;
        cx /= n; cy /= n; cz /= n;
        double sxx = 0, sxy = 0, sxz = 0, syy = 0, syz = 0, szz = 0;
        foreach (var p in pts)
        {
            double u = p[0] - cx, v = p[1] - cy, w = p[2] - cz;
            sxx += u * u; sxy += u * v; sxz += u * w;
            syy += v * v; syz += v * w; szz += w * w;
        }
        // Zero scatter means every point equals the centroid, as with a single point, so any plane
        // fits and +z is returned.
        if (sxx == 0 && syy == 0 && szz == 0)
            return new[] { cx, cy, cz, 0.0, 0.0, 1.0 };
        var m = new[] { new[] { sxx, sxy, sxz }, new[] { sxy, syy, syz }, new[] { sxz, syz, szz } };
        // Jacobi rotates m in place until it is nearly diagonal, so afterwards m[i][i] holds the
        // eigenvalues and column i of vecs holds the matching eigenvector.
        var vecs = Jacobi(m);
        // The smallest eigenvalue marks the direction in which the points spread least, which is
        // the plane's normal.
        int k = 0;
        if (m[1][1] < m[k][k]) k = 1;
        if (m[2][2] < m[k][k]) k = 2;
        double nx = vecs[0][k], ny = vecs[1][k], nz = vecs[2][k];
        double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        nx /= len; ny /= len; nz /= len;
        // Eigenvector signs are arbitrary, so the normal is turned to point up, with ties broken
        // by y and then x; for example (0, -1, 0) becomes (0, 1, 0), so the same points always
        // give the same normal.
        if (nz < 0.0 || (nz == 0.0 && (ny < 0.0 || (ny == 0.0 && nx < 0.0))))
        {
            nx = -nx; ny = -ny; nz = -nz;
        }
        return new[] { cx, cy, cz, nx, ny, nz };
    }

    /// <summary>Cyclic Jacobi on a symmetric 3x3; eigenvectors are the
    /// columns of the returned matrix, signs per column arbitrary.</summary>
    private static double[][] Jacobi(double[][] a)
    {
        var vm = new[] { new[] { 1.0, 0.0, 0.0 }, new[] { 0.0, 1.0, 0.0 }, new[] { 0.0, 0.0, 1.0 } };
        (int, int)[] pairs = { (0, 1), (0, 2), (1, 2) };
        for (int sweep = 0; sweep < Sweeps; sweep++)
        {
            double off = a[0][1] * a[0][1] + a[0][2] * a[0][2] + a[1][2] * a[1][2];
            double diag = a[0][0] * a[0][0] + a[1][1] * a[1][1] + a[2][2] * a[2][2];
            if (off <= Eps * diag)
                break;
            foreach (var (p, q) in pairs)
            {
                if (a[p][q] == 0.0)
                    continue;
                // t is the cotangent of twice the rotation angle. tn is the smaller root of tn² +
                // 2·t·tn − 1 = 0, which is the tangent of the angle, written this way to avoid
                // cancellation. s and ss are the angle's cosine and sine.
                double t = (a[q][q] - a[p][p]) / (2.0 * a[p][q]);
                double tn = 1.0 / (Math.Abs(t) + Math.Sqrt(t * t + 1.0));
                if (t < 0) tn = -tn;
                double s = 1.0 / Math.Sqrt(tn * tn + 1.0);
                double ss = tn * s;
                // The column pass followed by the row pass forms Rᵀ·A·R in the p,q plane, which
                // zeroes a[p][q] in exact arithmetic.
                for (int i = 0; i < 3; i++)
                {
                    double ap = a[i][p], aq = a[i][q];
                    a[i][p] = s * ap - ss * aq;
                    a[i][q] = ss * ap + s * aq;
                }
                for (int i = 0; i < 3; i++)
                {
                    double ap = a[p][i], aq = a[q][i];
                    a[p][i] = s * ap - ss * aq;
                    a[q][i] = ss * ap + s * aq;
                }
                // The annihilated pair is set to exactly zero so that rounding residue does not
                // feed the next off-diagonal sum.
                a[p][q] = 0.0;
                a[q][p] = 0.0;
                // Applying the same rotations to vm, which starts as the identity, accumulates the
                // eigenvector columns.
                for (int i = 0; i < 3; i++)
                {
                    double vp = vm[i][p], vq = vm[i][q];
                    vm[i][p] = s * vp - ss * vq;
                    vm[i][q] = ss * vp + s * vq;
                }
            }
        }
        return vm;
    }

    /// <summary>
    /// Keeps x and y and sets every z to the given height, for example the value from MeanZ.
    /// </summary>
    public static double[][] Level(System.Collections.Generic.IList<double[]> pts, double z)
    {
        var r = new double[pts.Count][];
        for (int i = 0; i < r.Length; i++)
            r[i] = new[] { pts[i][0], pts[i][1], z };
        return r;
    }

    /// <summary>
    /// plane must be laid out as FitPlane returns it, with a unit normal, for d to be the true
    /// signed distance. For example, centroid (0,0,0) and normal (0,0,1) send (1,2,3) to (1,2,0)
    /// with d = 3.
    /// </summary>
    public static double[][] Project(System.Collections.Generic.IList<double[]> pts, double[] plane)
    {
        double cx = plane[0], cy = plane[1], cz = plane[2];
        double nx = plane[3], ny = plane[4], nz = plane[5];
        var r = new double[pts.Count][];
        for (int i = 0; i < r.Length; i++)
        {
            var p = pts[i];
            double d = (p[0] - cx) * nx + (p[1] - cy) * ny + (p[2] - cz) * nz;
            r[i] = new[] { p[0] - d * nx, p[1] - d * ny, p[2] - d * nz };
        }
        return r;
    }
}
