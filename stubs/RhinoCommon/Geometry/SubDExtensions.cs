// Stand-in for RhinoCommon (Rhino 8): members of Rhino.Geometry.SubD that Rhino3dm lacks. Plain, in-memory; only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Rhino.Geometry
{
    public static class SubDExtensions
    {
        extension(SubD subD)
        {
            // The faceted limit shape as a brep: the control net subdivided once, its points moved onto the limit surface.
            public Rhino.Geometry.Brep ToBrep(Rhino.Geometry.SubDToBrepOptions options)
            {
                var d = (SubD)subD.Duplicate();
                d.Subdivide(1);
                var vs = new List<SubDVertex>();
                for (var v = d.Vertices.First; v != null; v = v.Next) vs.Add(v);
                var limit = vs.Select(v => v.SurfacePoint()).ToArray();
                for (int i = 0; i < vs.Count; i++) vs[i].SetControlNetPoint(limit[i], false);
                return GeometryKit.MeshToBrep(Mesh.CreateFromSubDControlNet(d));
            }
        }
        extension(SubD)
        {
            public static Rhino.Geometry.SubD CreateFromMesh(Rhino.Geometry.Mesh mesh) => SubD.CreateFromMesh(mesh, null);

            // The mesh's welded faces become the control net (with interior creases asked for, edges where faces meet at more than
            // 30° are creases); to interpolate the mesh vertices, the net points are then moved
            // until the limit surface passes through them (each net point shifted by what its limit point misses, repeated).
            public static Rhino.Geometry.SubD CreateFromMesh(Rhino.Geometry.Mesh mesh, Rhino.Geometry.SubDCreationOptions options)
            {
                if (mesh == null || mesh.Faces.Count == 0) return null;
                var m = GeometryKit.Weld(mesh, 1e-9);
                var addFace = typeof(Collections.SubDFaceList).GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Instance);
                if (addFace == null) return null;
                var d = new SubD();
                var vs = m.Vertices.Select(p => d.Vertices.Add(SubDVertexTag.Smooth, p)).ToArray();
                var edges = new Dictionary<(int, int), SubDEdge>();
                m.FaceNormals.ComputeFaceNormals();
                var te = m.TopologyEdges; var tv = m.TopologyVertices;
                var hard = new HashSet<(int, int)>();
                for (int i = 0; options != null && options.InteriorCreaseTest != SubDCreationOptions.InteriorCreaseOption.None && i < te.Count; i++)
                {
                    var fs = te.GetConnectedFaces(i); var ends = te.GetTopologyVertices(i);
                    int a = tv.MeshVertexIndices(ends.I)[0], b = tv.MeshVertexIndices(ends.J)[0];
                    if (fs.Length == 2 && Vector3d.VectorAngle(m.FaceNormals[fs[0]], m.FaceNormals[fs[1]]) > Math.PI / 6) hard.Add((Math.Min(a, b), Math.Max(a, b)));
                }
                foreach (var f in m.Faces)
                {
                    var ids = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
                    var es = new SubDEdge[ids.Length]; var dirs = new bool[ids.Length];
                    for (int k = 0; k < ids.Length; k++)
                    {
                        int a = ids[k], b = ids[(k + 1) % ids.Length];
                        var key = (Math.Min(a, b), Math.Max(a, b));
                        if (!edges.TryGetValue(key, out var e)) edges[key] = e = d.Edges.Add(hard.Contains(key) ? SubDEdgeTag.Crease : SubDEdgeTag.Smooth, vs[key.Item1], vs[key.Item2]);
                        es[k] = e; dirs[k] = a > b;
                    }
                    addFace.Invoke(d.Faces, new object[] { es, dirs });
                }
                d.UpdateAllTagsAndSectorCoefficients();
                for (int pass = 0; options != null && options.InterpolateMeshVertices && pass < 50; pass++)
                {
                    var miss = vs.Select((v, i) => (Point3d)m.Vertices[i] - v.SurfacePoint()).ToArray();
                    for (int i = 0; i < vs.Length; i++) vs[i].SetControlNetPoint(vs[i].ControlNetPoint + miss[i], true);
                    d.ClearEvaluationCache();
                }
                return d.IsValid ? d : null;
            }

            // Joined when they share control-net vertices: all nets welded into one SubD.
            public static Rhino.Geometry.SubD[] JoinSubDs(IEnumerable<Rhino.Geometry.SubD> subdsToJoin, double tolerance, bool joinedEdgesAreCreases, bool preserveSymmetry)
            {
                var list = subdsToJoin?.Where(s => s != null).ToList();
                if (list == null || list.Count == 0) return null;
                var m = GeometryKit.Join(list.Select(s => Mesh.CreateFromSubDControlNet(s)));
                var j = SubD.CreateFromMesh(GeometryKit.Weld(m, Math.Max(tolerance, 1e-9)));
                return j == null ? null : new[] { j };
            }
        }
    }
}
