// Stand-in for RhinoCommon (Rhino 8): Rhino.Geometry.SweepOneRail. Plain, in-memory; only the members the plug-in calls.
// The shape is carried along the rail's polyline form: frames follow the rail tangent with the world Z kept up (road-like) or
// turned from station to station, mitered at corners; consecutive shapes (the last back to the first on a closed sweep) are joined
// by quads and the piece handed back as a brep.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public partial class SweepOneRail
    {
        public SweepOneRail() { }
        public double SweepTolerance { get; set; }
        public double AngleToleranceRadians { get; set; }
        public int MiterType { get; set; }
        public bool ClosedSweep { get; set; }
        bool roadlikeTop;
        public void SetToRoadlikeTop() => roadlikeTop = true;

        public Rhino.Geometry.Brep[] PerformSweep(Rhino.Geometry.Curve rail, Rhino.Geometry.Curve crossSection)
        {
            if (rail == null || crossSection == null) return Array.Empty<Brep>();
            var stations = GeometryKit.Sample(rail, out _, 16);
            // a closed sweep joins its last section back to the first: the repeated end station goes and the stations wrap round
            bool ring = ClosedSweep && rail.IsClosed;
            if (ring) stations.RemoveAt(stations.Count - 1);
            if (stations.Count < 2) return Array.Empty<Brep>();
            var shape = GeometryKit.Sample(crossSection, out _, 16);
            Vector3d Dir(int i, int j)
            {
                int c = stations.Count;
                var d = ring ? stations[(j + c) % c] - stations[(i + c) % c] : stations[Math.Clamp(j, 0, c - 1)] - stations[Math.Clamp(i, 0, c - 1)];
                d.Unitize();
                return d;
            }
            Plane Frame(int i, Vector3d prevX)
            {
                // the tangent halves the turn at a station, so a section at a corner lies in its miter plane
                var t = Dir(i - 1, i) + Dir(i, i + 1); t.Unitize();
                Vector3d x;
                if (roadlikeTop && Math.Abs(t * Vector3d.ZAxis) < 0.999) x = Vector3d.CrossProduct(Vector3d.ZAxis, t);
                else if (prevX.IsValid) x = prevX - (prevX * t) * t;
                else x = new Plane(stations[i], t).XAxis;
                x.Unitize();
                return new Plane(stations[i], x, Vector3d.CrossProduct(t, x));
            }
            var frames = new List<Plane>();
            for (int i = 0; i < stations.Count; i++) frames.Add(Frame(i, i > 0 ? frames[i - 1].XAxis : Vector3d.Unset));
            // the shape is taken as drawn at the rail start, square to the rail's first piece: its points are measured in that frame
            Vector3d t0 = Dir(0, 1), x0 = frames[0].XAxis - (frames[0].XAxis * t0) * t0; x0.Unitize();
            var start = new Plane(stations[0], x0, Vector3d.CrossProduct(t0, x0));
            var local = shape.Select(p => { start.RemapToPlaneSpace(p, out Point3d q); return q; }).ToList();
            var m = new Mesh();
            int n = local.Count;
            for (int i = 0; i < frames.Count; i++)
            {
                // a mitered section is stretched across the turn by 1 / cos(half the turn), so the pieces on both sides keep their size
                Vector3d a = Dir(i - 1, i), b = Dir(i, i + 1), d = b - a;
                double k = MiterType != 0 && d.Unitize() ? 1 / Math.Max(frames[i].ZAxis * a, frames[i].ZAxis * b) - 1 : 0;
                foreach (var q in local) { var p = frames[i].PointAt(q.X, q.Y, q.Z); m.Vertices.Add(p + d * ((p - stations[i]) * d * k)); }
            }
            for (int i = 0; i < (ring ? frames.Count : frames.Count - 1); i++)
                for (int k = 0; k + 1 < n; k++) { int a = i * n + k, b = (i + 1) % frames.Count * n + k; m.Faces.AddFace(a, a + 1, b + 1, b); }
            var br = GeometryKit.MeshToBrep(m, Math.Max(SweepTolerance, 1e-9));
            return br == null ? Array.Empty<Brep>() : new[] { br };
        }
    }
}
