/*
 * Finds a plane whose axes give the geometry a small-volume box. Points are gathered from Brep
 * vertices, their fast render-mesh vertices, mesh vertices and the box corners of any other
 * geometry. Face normals are merged by direction, treating a normal and its reverse as one, and
 * weighted by face area. The three heaviest normals and world Z each become a candidate Z axis.
 * For each candidate, MinRectPlane projects the points and turns X/Y to the least-area rectangle,
 * and Score measures the box in that plane. World XY is scored first and is kept unless a
 * candidate clearly beats it.
 */
namespace Obvitix.Tools.Rhino;
using System;
using System.Collections.Generic;
using System.Linq;
using global::Rhino.Geometry;

/// <summary>平面向き探索＋回転キャリパー。結果は world 座標系への平面（原点は回転中心）。</summary>
static class MinBox
{
    /// <summary>
    /// The returned plane sits at the world origin. The box comes from GetBoundingBox(plane, ...),
    /// so it is in that plane's coordinates.
    /// </summary>
    public static Plane Best(IList<GeometryBase> geoms, double tol, out BoundingBox box) {
        // 法線候補: 全頂点＋平坦面からの面積集計
        var pts = new List<Point3d>();
        // Unit normal and its summed face area. Cells maps a quantized direction to indices into
        // this list.
        var normals = new List<(Vector3d n, double w)>();
        var cells = new Dictionary<long, List<int>>();
        foreach (var g in geoms) {
            switch (g) {
            case Brep b:
                pts.AddRange(b.Vertices.Select(v => v.Location));
                // Mesh vertices let curved faces reach the hull, not only the Brep's corner
                // vertices.
                var ms = Mesh.CreateFromBrep(b, MeshingParameters.FastRenderMesh);
                if (ms != null) foreach (var m in ms) pts.AddRange(m.Vertices.Select(v => (Point3d)v));
                foreach (var f in b.Faces) {
                    // Only faces planar within tol give a normal, weighted by the face's area.
                    if (f.TryGetPlane(out var pl, tol)) {
                        var amp = AreaMassProperties.Compute(f.DuplicateFace(false), true, false, false, false);
                        if (amp != null) { var n = pl.ZAxis; n.Unitize(); Add(n, amp.Area); }
                    }
                }
                break;
            case Mesh mesh:
                pts.AddRange(mesh.Vertices.Select(v => (Point3d)v));
                for (int i = 0; i < mesh.Faces.Count; i++) {
                    var face = mesh.Faces[i];
                    var p0 = (Point3d)mesh.Vertices[face.A];
                    // The cross product's length is twice the triangle's area. For a quad,
                    // triangles ABC and ACD are summed. For a unit square, each gives (0,0,1), so
                    // the length is 2 and the area is 1.
                    var n = Vector3d.CrossProduct((Point3d)mesh.Vertices[face.B] - p0, (Point3d)mesh.Vertices[face.C] - p0);
                    if (face.IsQuad) n += Vector3d.CrossProduct((Point3d)mesh.Vertices[face.C] - p0, (Point3d)mesh.Vertices[face.D] - p0);
                    double a = n.Length * 0.5;
                    // Degenerate faces have zero length and are skipped.
                    if (a > 0 && n.Unitize()) Add(n, a);
                }
                break;
            default: // 点・曲線・種キューブ等: 角を点群へ
                if (g != null) {
                    var c = g.GetBoundingBox(true);
                    if (c.IsValid) pts.AddRange(c.GetCorners());
                }
                break;
            }
        }

        // World Z is added so there is a candidate even when no faces gave a normal.
        var cand = normals.OrderByDescending(x => x.w).Take(3).Select(x => x.n).ToList();
        cand.Add(Vector3d.ZAxis);

        var best = Plane.WorldXY;
        // Setting box from world XY first means it is filled even if no candidate wins. An invalid
        // box scores double.MaxValue.
        double bestScore = Score(geoms, best, out box);
        foreach (var n in cand) {
            var pl = MinRectPlane(pts, n);
            if (!pl.IsValid) continue;
            double s = Score(geoms, pl, out var bb);
            // A candidate must win by a relative margin. With bestScore 1000 it needs s below 1000
            // - 1e-6, so on near-ties the earlier plane stays.
            if (s < bestScore - 1e-9 * Math.Max(1, bestScore)) { best = pl; bestScore = s; box = bb; }
        }
        return best;

        // Two normals merge when |dot| > 1 - 1e-6, so reversed normals add to one entry.
        void Add(Vector3d n, double w) {
            // 向きで丸めて集計（±反転を同一視）
            long key(int x, int y, int z) => ((long)(x + 128) << 16) | ((long)(y + 128) << 8) | (long)(z + 128);
            // A component in [-1, 1] divided by 0.01 floors to -100..100. A neighbour offset plus
            // 128 gives 27..229, which fits the 8 bits that key gives each axis.
            const double q = 0.01;
            int Find(Vector3d v, double sign) {
                // 近傍セル走査（境界で別キーに割れる問題を避ける）
                int best = -1;
                // The 27 neighbouring cells are searched so that near-parallel normals split
                // across a cell border still match. With sign -1 the search looks for the reversed
                // direction.
                int ix = (int)Math.Floor(sign * v.X / q), iy = (int)Math.Floor(sign * v.Y / q), iz = (int)Math.Floor(sign * v.Z / q);
                for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) for (int dz = -1; dz <= 1; dz++)
                    if (cells.TryGetValue(key(ix + dx, iy + dy, iz + dz), out var list)) foreach (var i in list) {
                        // Each list holds indices in rising order. Once i reaches the best found
                        // so far, nothing later in that list can be lower.
                        if (best >= 0 && i >= best) break;
                        if (Math.Abs(normals[i].n * v) > 1 - 1e-6) { best = i; break; }
                    }
                return best;
            }
            var hit = Find(n, 1); var hit2 = Find(n, -1);
            // The lower of the two hits wins, so the earliest stored direction takes the area.
            if (hit2 >= 0 && (hit < 0 || hit2 < hit)) hit = hit2;
            if (hit >= 0) { normals[hit] = (normals[hit].n, normals[hit].w + w); return; }
            // A new normal is filed under the cell of its own direction. Its reverse is found
            // later through the sign -1 search.
            long k0 = key((int)Math.Floor(n.X / q), (int)Math.Floor(n.Y / q), (int)Math.Floor(n.Z / q));
            if (!cells.TryGetValue(k0, out var li)) cells[k0] = li = new List<int>();
            li.Add(normals.Count); normals.Add((n, w));
        }
    }

    /// <summary>
    /// Gives the box's three extents, longest first.
    /// </summary>
    public static double[] Sides(BoundingBox bb) =>
        new[] { bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y, bb.Max.Z - bb.Min.Z }.OrderByDescending(x => x).ToArray();

    static double Score(IList<GeometryBase> geoms, Plane pl, out BoundingBox bb) {
        bb = BoundingBox.Empty;
        foreach (var g in geoms) if (g != null) bb.Union(g.GetBoundingBox(pl, out Box _));
        if (!bb.IsValid) return double.MaxValue;
        var d = bb.Diagonal;
        // Volume plus 1e-6 × half the surface area. Flat geometry has zero volume, so the tiebreak
        // prefers the smaller area. A 2×3 sheet scores 6e-6.
        return d.X * d.Y * d.Z + 1e-6 * (d.X * d.Y + d.Y * d.Z + d.Z * d.X);
    }

    /// <summary>法線 n を Z とした平面で、XY の最小面積矩形</summary>
    static Plane MinRectPlane(List<Point3d> pts, Vector3d n) {
        // Points become (u, v) in the Plane constructor's own X/Y for normal n.
        var basePl = new Plane(Point3d.Origin, n);
        var q = pts.Select(p => { basePl.ClosestParameter(p, out var u, out var v); return new Point2d(u, v); }).ToList();
        var hull = Hull2D(q);
        // With fewer than three hull points (collinear or coincident input), there is no rotation
        // to choose.
        if (hull.Count < 3) return basePl;
        double best = double.MaxValue; double bestA = 0;
        // A least-area enclosing rectangle has one side along some hull edge, so only the hull's
        // edge directions are tried.
        for (int i = 0; i < hull.Count; i++) {
            var p = hull[i]; var r = hull[(i + 1) % hull.Count];
            double ang = Math.Atan2(r.Y - p.Y, r.X - p.X);
            double c = Math.Cos(ang), s = Math.Sin(ang);
            double xmin = double.MaxValue, xmax = double.MinValue, ymin = double.MaxValue, ymax = double.MinValue;
            // Rotating by -ang makes the edge parallel to x. The axis-aligned extents then give
            // that rectangle.
            foreach (var u in hull) { double x = u.X * c + u.Y * s, y = -u.X * s + u.Y * c; xmin = Math.Min(xmin, x); xmax = Math.Max(xmax, x); ymin = Math.Min(ymin, y); ymax = Math.Max(ymax, y); }
            double a = (xmax - xmin) * (ymax - ymin);
            if (a < best) { best = a; bestA = ang; }
        }
        // Base X is turned by the best angle inside the plane, and n × xa completes a right-handed
        // frame.
        var xa = basePl.XAxis * Math.Cos(bestA) + basePl.YAxis * Math.Sin(bestA);
        var ya = Vector3d.CrossProduct(n, xa);
        return new Plane(Point3d.Origin, xa, ya);
    }

    /// <summary>
    /// Monotone chain hull, counter-clockwise. Collinear points are dropped because &lt;= 0 pops
    /// them.
    /// </summary>
    static List<Point2d> Hull2D(List<Point2d> pts) {
        var p = pts.OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
        if (p.Count < 3) return p;
        double Cross(Point2d o, Point2d a, Point2d b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        var h = new Point2d[2 * p.Count]; int k = 0;
        for (int i = 0; i < p.Count; i++) { while (k >= 2 && Cross(h[k - 2], h[k - 1], p[i]) <= 0) k--; h[k++] = p[i]; }
        // t keeps the upper pass from popping into the finished lower chain.
        int t = k + 1;
        for (int i = p.Count - 2; i >= 0; i--) { while (k >= t && Cross(h[k - 2], h[k - 1], p[i]) <= 0) k--; h[k++] = p[i]; }
        // The last point pushed repeats the first, so it is cut.
        return h.Take(k - 1).ToList();
    }
}
