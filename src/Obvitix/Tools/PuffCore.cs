/*
 * Relaxes a closed triangle mesh step by step under a pressure-driven push along the normal and a
 * tangential smoothing pull. Topology builds each vertex's neighbour set and incident corners
 * once. Relax turns these into flat index recipes, then runs the steps on two flat coordinate
 * buffers, reading every vertex from one and writing the free ones into the other before swapping.
 * Because a step reads only the old buffer, vertices can be processed in any order and in parallel
 * chunks. Fixed vertices, and vertices no triangle uses, keep their input coordinates.
 */
using System;
using System.Linq;

namespace Obvitix.Tools;

/// <summary>
/// Headless math for Puff+: relaxation of a closed triangle mesh.
/// Each vertex moves along the area-weighted face normal of its
/// one-ring, with a tangential smoothing pull toward its neighbours.
/// </summary>
public static class PuffCore
{
    public const double Lambda = 0.5;

    /// <summary>Per-vertex one-ring neighbours and incident triangles
    /// as (triangle, corner) pairs, where t[corner] is the vertex.</summary>
    public static void Topology(int n, System.Collections.Generic.IList<int[]> tris,
        out int[][] nb, out (int tri, int k)[][] inc)
    {
        // SortedSet drops the duplicate neighbours that shared edges produce and keeps each ring
        // in ascending index order.
        var nbs = new System.Collections.Generic.SortedSet<int>[n];
        var inl = new System.Collections.Generic.List<(int, int)>[n];
        for (int i = 0; i < n; i++)
        {
            nbs[i] = new System.Collections.Generic.SortedSet<int>();
            inl[i] = new System.Collections.Generic.List<(int, int)>();
        }
        // Each corner k of a triangle adds the other two corners as neighbours and records
        // (triangle, k); every index must lie in 0..n-1.
        for (int ti = 0; ti < tris.Count; ti++)
        {
            var t = tris[ti];
            for (int k = 0; k < 3; k++)
            {
                int a = t[k];
                nbs[a].Add(t[(k + 1) % 3]);
                nbs[a].Add(t[(k + 2) % 3]);
                inl[a].Add((ti, k));
            }
        }
        nb = nbs.Select(s => s.ToArray()).ToArray();
        inc = inl.Select(l => l.ToArray()).ToArray();
    }

    /// <summary>Relax a closed triangle mesh, pts: model-space vertices,
    /// tris: closed consistently outward, fix[i] true for vertices that
    /// must not move. pressure drives the push along the normal, smooth
    /// weights the tangential pull.</summary>
    public static double[][] Relax(
        System.Collections.Generic.IList<double[]> pts,
        System.Collections.Generic.IList<int[]> tris,
        System.Collections.Generic.IList<bool> fix,
        double pressure, int steps, double smooth,
        System.Func<bool> cancel = null)
    {
        int n = pts.Count;
        Topology(n, tris, out var nbs, out var inl);
        // Coordinates are stored flat as x, y, z per vertex; within a step, P is the buffer being
        // read and Q the one being written.
        var P = new double[3 * n];
        var Q = new double[3 * n];
        for (int i = 0; i < n; i++)
        {
            P[3 * i] = pts[i][0];
            P[3 * i + 1] = pts[i][1];
            P[3 * i + 2] = pts[i][2];
        }
        var free = new System.Collections.Generic.List<int>();
        for (int i = 0; i < n; i++)
            if (!fix[i] && nbs[i].Length > 0) free.Add(i);
        // Per-vertex scatter recipes, flat and in P's current indexing,
        // so the inner loop does no lookups and no allocation.
        var bc = new int[n][];
        foreach (int v in free)
        {
            var b = new int[2 * inl[v].Length];
            for (int ci = 0; ci < inl[v].Length; ci++)
            {
                var (ti, k) = inl[v][ci];
                var t = tris[ti];
                // The other two corners are taken in the triangle's own winding order, so the
                // cross product in Step follows the mesh's orientation; the offsets are already
                // multiplied by 3.
                b[2 * ci] = 3 * t[(k + 1) % 3];
                b[2 * ci + 1] = 3 * t[(k + 2) % 3];
            }
            bc[v] = b;
        }
        var nb3 = new int[n][];
        foreach (int v in free) nb3[v] = nbs[v].Select(j => 3 * j).ToArray();
        var fr = free.ToArray();
        // Step never writes fixed or unused vertices, so both buffers must start with their
        // coordinates. After this copy those entries never change, and the swaps stay consistent.
        Array.Copy(P, Q, P.Length);

        // Free vertices are split into chunks of 256, and parallel work starts only at 512, two
        // full chunks. For example, 600 free vertices give 3 chunks.
        int ch = (fr.Length + 255) / 256;
        bool par = fr.Length >= 512;
        for (int st = 0; st < steps; st++)
        {
            // Cancellation is checked only between steps, and the positions from the last finished
            // step are returned.
            if (cancel != null && cancel())
                break;
            void Step(int i)
            {
                int v = 3 * i;
                double cxx = P[v], cyy = P[v + 1], czz = P[v + 2];
                double gx0 = 0, gy0 = 0, gz0 = 0;
                double ntx = 0, nty = 0, ntz = 0, area = 0;
                var bv = bc[i];
                for (int ci = 0; ci < bv.Length; ci += 2)
                {
                    int u = bv[ci], w = bv[ci + 1];
                    double ax = P[u], ay = P[u + 1], az = P[u + 2];
                    double bx = P[w], by = P[w + 1], bz = P[w + 2];
                    double ex = ax - cxx, ey = ay - cyy, ez = az - czz;
                    double fx = bx - cxx, fy = by - cyy, fz = bz - czz;
                    // r is the cross product of the two edges leaving the vertex: its direction is
                    // the face normal and its length al is twice the face area.
                    double rx = ey * fz - ez * fy;
                    double ry = ez * fx - ex * fz;
                    double rz = ex * fy - ey * fx;
                    double al = Math.Sqrt(rx * rx + ry * ry + rz * rz);
                    if (al == 0) continue;
                    ntx += rx; nty += ry; ntz += rz; area += al;
                    // area gradient: half the unit face normal crossed with the opposite edge
                    double gx = bx - ax, gy = by - ay, gz = bz - az;
                    gx0 += 0.5 * ((ry * gz - rz * gy) / al);
                    gy0 += 0.5 * ((rz * gx - rx * gz) / al);
                    gz0 += 0.5 * ((rx * gy - ry * gx) / al);
                }
                double nl = Math.Sqrt(ntx * ntx + nty * nty + ntz * ntz);
                // If all faces in the ring are degenerate, or their normals cancel, there is no
                // usable direction, so the vertex is copied unchanged.
                if (area == 0 || nl == 0)
                {
                    Q[v] = cxx; Q[v + 1] = cyy; Q[v + 2] = czz;
                    return;
                }
                double nxx = ntx / nl, nyy = nty / nl, nzz = ntz / nl;
                // area summed twice each face's area, so vol2 is one third of the ring's area.
                double vol2 = area / 6.0;
                double rrx = 0, rry = 0, rrz = 0, acc = 0;
                var bn = nb3[i];
                // rr becomes the mean offset to the neighbours, pointing toward their centroid,
                // and ea becomes the mean squared neighbour distance.
                foreach (int j in bn)
                {
                    double dx = P[j] - cxx, dy = P[j + 1] - cyy, dz = P[j + 2] - czz;
                    rrx += dx; rry += dy; rrz += dz;
                    acc += dx * dx + dy * dy + dz * dz;
                }
                double k = bn.Length;
                rrx /= k; rry /= k; rrz /= k;
                double ea = acc / k;
                // For a closed one-ring, the edge cross products sum to the same total as the
                // faces' own vertex cross products. So nt/6 is the gradient of the enclosed
                // volume, and the force is pressure times that gradient minus the area gradient.
                double ax2 = pressure * (ntx / 6) - gx0;
                double ay2 = pressure * (nty / 6) - gy0;
                double az2 = pressure * (ntz / 6) - gz0;
                // Only the normal component of the force is used. It is scaled by half the mean
                // squared edge length over four times vol2, so the step size follows the local
                // edge length.
                double lam = (ax2 * nxx + ay2 * nyy + az2 * nzz) *
                    (0.5 * ea / (4 * vol2));
                // Removing the normal part ns of rr leaves a pull within the tangent plane. With
                // smooth = 0.5, the vertex moves halfway to its neighbours' centroid projected
                // onto that plane.
                double ns = rrx * nxx + rry * nyy + rrz * nzz;
                Q[v] = cxx + lam * nxx + smooth * (rrx - ns * nxx);
                Q[v + 1] = cyy + lam * nyy + smooth * (rry - ns * nyy);
                Q[v + 2] = czz + lam * nzz + smooth * (rrz - ns * nzz);
            }
            // Each chunk reads P and writes only its own vertices' entries in Q, so the chunks
            // need no locking.
            if (par)
                System.Threading.Tasks.Parallel.For(0, ch, c =>
                {
                    for (int i = c * 256, e = Math.Min(fr.Length, i + 256); i < e; i++)
                        Step(fr[i]);
                });
            else
                foreach (int i in fr)
                    Step(i);
            (P, Q) = (Q, P);
        }
        // After the final swap, P holds the newest positions; with zero steps these are the input.
        var res = new double[n][];
        for (int i = 0; i < n; i++)
            res[i] = new[] { P[3 * i], P[3 * i + 1], P[3 * i + 2] };
        return res;
    }
}
