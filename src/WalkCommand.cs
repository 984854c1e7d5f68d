using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    // WALK — standing on the ground and walking round a building.
    // Nothing is added to the document: the body is a display conduit, not an object.
    [System.Runtime.InteropServices.Guid("aac0b442-eea5-4a9c-8f57-1d02c22c8550")]
    public sealed class WalkCommand : Command
    {
        public override string EnglishName => "Walk";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;
            WalkSettings set = WalkSettings.Current;
            // Scale from millimetres to model units; a model in metres gives 0.001, so EyeHeight
            // (in mm) times this is in model units.
            double mm = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);

            // Selection at entry, restored on exit if the session changed it.
            var preSelected = doc.Objects.GetSelectedObjects(false, false)
                .Select(o => o.Id).ToList();
            try
            {
                return Run(doc, set, mm, EnglishName, mode);
            }
            finally
            {
                // Settings are cleaned and saved on every exit, including cancel and exceptions,
                // so option changes made during picking persist.
                set.Clean();
                set.Save();
                try
                {
                    var now = doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id)
                        .ToList();
                    // Ids are unique, so equal counts with no extra id mean the same set; only
                    // then is the user's selection left untouched.
                    bool differs = now.Count != preSelected.Count
                        || now.Except(preSelected).Any();
                    if (differs)
                    {
                        // Objects deleted meanwhile are not found by Find and are simply skipped.
                        doc.Objects.UnselectAll();
                        foreach (var id in preSelected)
                            doc.Objects.Find(id)?.Select(true);
                    }
                    doc.Views.Redraw();
                }
                catch { /* host teardown */ }
            }
        }

        private static Result Run(RhinoDoc doc, WalkSettings set, double mm, string page, RunMode mode)
        {
            var chosen = new List<RhinoObject>();
            GetObject gs;
            GetResult gr;
            bool preSelect = true;
            for (; ; )
            {
                gs = new GetObject();
                gs.SetCommandPrompt(Lang.T("歩く地面を選ぶ (サーフェス・ポリサーフェス・メッシュ・SubD・ブロック)",
                    "Select the ground to walk on (surfaces, polysurfaces, meshes, SubD, blocks)"));
                gs.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Brep
                                  | ObjectType.Extrusion
                                  | ObjectType.Mesh | ObjectType.SubD | ObjectType.InstanceReference;
                gs.SubObjectSelect = false;
                gs.GroupSelect = true;
                gs.EnablePreSelect(preSelect, true);

                gs.DeselectAllBeforePostSelect = false;
                int iMode = gs.AddOptionList("Mode", WalkSettings.Modes, set.Mode);
                var tBody = new OptionToggle(set.Body, "No", "Yes");
                gs.AddOptionToggle("Body", ref tBody);
                SettingsOption.Add(gs);

                // At least one object, with no upper limit.
                gr = gs.GetMultiple(1, 0);

                // Read before the break so a Body change is kept even when the pick ends in
                // cancel.
                set.Body = tBody.CurrentValue;

                // Any option rebuilds the getter on the next pass, so the prompt shows the updated
                // values.
                if (gr != GetResult.Option) break;

                if (gs.OptionIndex() == iMode) set.Mode = gs.Option().CurrentListOptionIndex;
                set.Clean();
                set.Save();
                SettingsOption.Picked(gs, page, mode);
                gs.EnablePreSelect(false, true);
                preSelect = false;
            }
            // Cancel, Escape or an empty pick all end here without a walk.
            if (gr != GetResult.Object) return Result.Cancel;
            for (int i = 0; i < gs.ObjectCount; i++)
            {
                var ro = gs.Object(i).Object();
                if (ro != null) chosen.Add(ro);
            }

            var ground = WalkGround.Build(doc, chosen);
            if (ground.Count == 0)
            {
                RhinoApp.WriteLine(Lang.T("Walk: 地面にできるメッシュがありません",
                    "Walk: the picked objects give no mesh to walk on"));
                return Result.Nothing;
            }

            // StepUp depends on eye height, so the reach used to find the floor grows with a
            // taller viewer.
            double stepUp = WalkRules.ForEye(set.EyeHeight * mm).StepUp;
            var gp = new GetPoint();
            gp.SetCommandPrompt(Lang.T("立つ位置 (Enter = 今のビューから)", "Standing point (Enter = from the current view)"));
            gp.AcceptNothing(true);
            GetResult r = gp.Get();

            Point3d P; double yaw;
            if (r == GetResult.Point)
            {
                Point3d raw = gp.Point();
                var dir = new GetPoint();
                dir.SetCommandPrompt(Lang.T("向く方向", "Direction to look"));
                dir.SetBasePoint(raw, true);
                dir.DrawLineFromPoint(raw, true);
                dir.AcceptNothing(true);
                GetResult dr = dir.Get();

                if (dr == GetResult.Point)
                {
                    Vector3d v = dir.Point() - raw;
                    // A direction point on top of the base point gives no bearing, so the view's
                    // bearing is used instead.
                    yaw = (v.X * v.X + v.Y * v.Y) > 1e-18 ? WalkCore.Yaw(v.X, v.Y)
                        : ViewYaw(doc);
                }
                else if (dr == GetResult.Nothing) yaw = ViewYaw(doc);
                else return Result.Cancel;

                // Looking up to one step above the picked point lets a click on a stair tread or
                // slab edge land on that surface rather than the floor below.
                double z = ground.Floor(raw.X, raw.Y, raw.Z + stepUp);
                // With no floor under the point, the picked height is kept as it stands.
                P = new Point3d(raw.X, raw.Y, double.IsNaN(z) ? raw.Z : z);
            }
            else if (r == GetResult.Nothing)
            {
                // Enter — from the current view: the floor directly below the camera,
                // otherwise the nearest walkable point.
                var vp = doc.Views.ActiveView?.ActiveViewport;
                if (vp == null) return Result.Cancel;
                Point3d loc = vp.CameraLocation;
                yaw = ViewYaw(doc);
                double z = ground.Floor(loc.X, loc.Y, loc.Z);
                if (!double.IsNaN(z)) P = new Point3d(loc.X, loc.Y, z);
                else
                {
                    Point3d c = ground.Closest(loc);
                    // Unset when no part gives a closest point.
                    if (!c.IsValid) return Result.Failure;
                    // The closest point lies on the surface itself; lifting the reach just above
                    // it, by 1e-6 of its height or at least 1e-6, lets the vertical test find that
                    // same surface. At c.Z = 2000 the lift is 0.002.
                    double f = ground.Floor(c.X, c.Y, c.Z + 1e-6 * Math.Max(1d, Math.Abs(c.Z)));
                    P = new Point3d(c.X, c.Y, double.IsNaN(f) ? c.Z : f);
                }
            }
            else return Result.Cancel;

            set.Clean();
            set.Save();

            RhinoView view = doc.Views.ActiveView;
            if (view == null) return Result.Cancel;
            // The walk starts with nothing selected; the outer finally restores the entry
            // selection.
            doc.Objects.UnselectAll();
            using (var session = new WalkSession(doc, view, set, ground, P, yaw, mm))
                session.Run();
            return Result.Success;
        }

        /// <summary>
        /// The bearing the active view looks along; 90 when there is no view or no bearing.
        /// </summary>
        private static double ViewYaw(RhinoDoc doc)
        {
            RhinoViewport vp = doc.Views.ActiveView?.ActiveViewport;
            if (vp == null) return 90;
            Vector3d d = vp.CameraDirection;
            // Looking straight up or down the bearing is in the camera's up vector instead.
            if (d.X * d.X + d.Y * d.Y < 1e-6 * d.SquareLength) d = vp.CameraUp;
            // 90 is also returned when the up vector has no horizontal part either.
            return (d.X != 0 || d.Y != 0) ? WalkCore.Yaw(d.X, d.Y) : 90;
        }
    }

    // ── The floor, from rendered geometry ───────────────────────────────────
    //
    // Any brep, extrusion, surface, mesh or SubD, loose or inside blocks, can be a floor.

    /// <summary>
    /// The walkable world: the meshes of the picked objects.
    /// </summary>
    internal sealed class WalkGround : IWalkWorld
    {
        private readonly List<Part> parts = new();
        private Stopwatch clock;
        /// <summary>
        /// Once this time has passed, parts without render meshes are skipped instead of meshed.
        /// </summary>
        private const double BudgetMs = 5000;   // Stops a pathological file from hanging the command

        public int Count => parts.Count;

        public static WalkGround Build(RhinoDoc doc, IEnumerable<RhinoObject> objs)
        {
            var ground = new WalkGround { clock = Stopwatch.StartNew() };
            try
            {
                var primary = objs.Where(o => o != null).ToList();
                // Fill missing render meshes for the picked objects in one pass; block
                // members are meshed one by one below, within the time budget.
                try
                {
                    // Meshing in one batch is cheaper than meshing each object; any failure falls
                    // through to the per-object path below.
                    RhinoObject.GetRenderMeshes(
                        primary.Where(o => !(o is InstanceObject)), true, false);
                }
                catch { /* older Rhino fallback: per-object lazy build */ }
                foreach (var o in primary) ground.Add(o, Transform.Identity, 0);
            }
            catch (Exception ex) { RhinoApp.WriteLine("Walk ground: " + ex.Message); }
            return ground;
        }

        private void Add(RhinoObject o, Transform xf, int depth)
        {
            if (o == null) return;

            // Blocks, recursively, up to eight levels deep.
            if (o is InstanceObject io)
            {
                // Nesting deeper than eight levels is ignored; this also ends self-referencing
                // definitions.
                if (depth >= 8) return;
                var idf = io.InstanceDefinition;
                if (idf == null) return;
                // The outer transform is applied after the instance's own, so nested members land
                // in world space.
                Transform next = xf * io.InstanceXform;
                foreach (var child in idf.GetObjects()) Add(child, next, depth + 1);
                return;
            }

            GeometryBase geo = o.Geometry;
            if (!(geo is Brep || geo is Extrusion || geo is Mesh || geo is SubD || geo is Surface))
                return;
            var mesh = new Mesh();
            bool solid = false;
            try
            {
                // Only closed geometry gets Closed set; surfaces always count as open.
                solid = geo is Brep b ? b.IsSolid
                      : geo is Extrusion x ? x.IsSolid
                      : geo is Mesh m ? m.IsClosed
                      : geo is SubD d && d.IsSolid;

                // Every path copies, so the transform below never touches a document mesh.
                if (geo is Mesh gm) mesh.Append(gm);
                else
                {
                    // Brep / other geometry: prefer the object's render meshes.
                    var rm = o.GetMeshes(MeshType.Render);
                    if (rm != null && rm.Length > 0)
                    {
                        foreach (var rmesh in rm)
                            if (rmesh != null) mesh.Append(rmesh);
                    }
                    else if (clock.Elapsed.TotalMilliseconds < BudgetMs)
                    {
                        Mesh[] source = null;

                        if (geo is Brep brep)
                            source = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                        else if (geo is Surface sf && sf.ToBrep() is Brep surfBrep)
                            source = Mesh.CreateFromBrep(surfBrep, MeshingParameters.FastRenderMesh);
                        else if (geo is Extrusion ex && ex.ToBrep() is Brep extBrep)
                            source = Mesh.CreateFromBrep(extBrep, MeshingParameters.FastRenderMesh);
                        else if (geo is SubD sd)
                        {
                            // SubD.CreateFromMesh builds a SubD; CreateFromSubD is the
                            // converse (SubD -> Mesh).
                            Mesh sdm = Mesh.CreateFromSubD(sd, 1);
                            if (sdm != null) source = new[] { sdm };
                        }

                        if (source != null)
                            foreach (var sm in source)
                                if (sm != null) mesh.Append(sm);
                    }
                }
                // Parts that give no faces are dropped, so Count can be smaller than the pick.
                if (mesh.Faces.Count == 0) return;
                if (!xf.IsIdentity) mesh.Transform(xf);
                // Face normals are needed by Vertical, which reads their Z.
                mesh.FaceNormals.ComputeFaceNormals();
            }
            catch { return; }

            var box = mesh.GetBoundingBox(true);
            // An invalid box would make every box test below fail, so such a mesh is dropped.
            if (!box.IsValid) return;

            // A closed mesh wound inward has negative volume; Sign turns its normals outward.
            double sign = solid && SignedVolume(mesh) < 0 ? -1 : 1;
            parts.Add(new Part { Box = box, Mesh = mesh, Closed = solid, Sign = sign });
        }

        /// <summary>
        /// Sum of v0·(v1×v2) over the triangles, divided by six: the volume when the mesh
        /// is closed and wound outward, so its sign is the side the faces face.
        /// </summary>
        private static double SignedVolume(Mesh m)
        {
            double v = 0;
            var vs = m.Vertices;
            foreach (var f in m.Faces)
            {
                var a = new Vector3d((Point3d)vs[f.A]);
                var b = new Vector3d((Point3d)vs[f.B]);
                var c = new Vector3d((Point3d)vs[f.C]);
                // a·(b×c) is six times the signed volume of the tetrahedron from the origin to
                // this triangle.
                v += a * Vector3d.CrossProduct(b, c);
                if (f.IsQuad)
                {
                    var d = new Vector3d((Point3d)vs[f.D]);
                    // A quad is split along its a–c diagonal into abc and acd.
                    v += a * Vector3d.CrossProduct(c, d);
                }
            }
            return v / 6;
        }

        /// <summary>Every crossing of the vertical line over (x, y).</summary>
        public void Vertical(double x, double y, List<WalkHit> into)
        {
            for (int i = 0; i < parts.Count; i++)
            {
                Part p = parts[i];
                var bb = p.Box;
                // Parts whose plan bounds miss (x, y) are skipped before any mesh test.
                if (x < bb.Min.X || x > bb.Max.X || y < bb.Min.Y || y > bb.Max.Y) continue;
                // The segment overshoots the box by one unit plus 0.1% of its height, so faces
                // lying on its top or bottom are still crossed; a 3000-high part gives 4.
                double ext = 1 + 0.001 * (bb.Max.Z - bb.Min.Z);
                var seg = new Line(
                    new Point3d(x, y, bb.Min.Z - ext),
                    new Point3d(x, y, bb.Max.Z + ext));
                Point3d[] pts = null;
                int[] ids = null;
                try { pts = global::Rhino.Geometry.Intersect.Intersection.MeshLine(p.Mesh, seg, out ids); }
                catch { continue; }
                if (pts == null) continue;
                // The ray can cross the same surface twice at a shared edge or vertex.
                // Fold coincident heights — keeping the steeper normal.
                double tol = 1e-6 * Math.Max(1, bb.Max.Z - bb.Min.Z);
                // Folding is done only among this part's hits; crossings of different parts at the
                // same height are all kept.
                var kept = into.Count;
                for (int k = 0; k < pts.Length; k++)
                {
                    double nz = 0;
                    if (ids != null && k < ids.Length && ids[k] >= 0 && ids[k] < p.Mesh.FaceNormals.Count)
                        nz = p.Mesh.FaceNormals[ids[k]].Z * p.Sign;
                    double z = pts[k].Z;
                    int prior = -1;
                    for (int j = kept; j < into.Count; j++)
                        if (Math.Abs(into[j].Z - z) <= tol) { prior = j; break; }
                    if (prior < 0) into.Add(new WalkHit(z, nz, i, p.Closed));
                    else if (Math.Abs(nz) > Math.Abs(into[prior].Nz))
                        into[prior] = new WalkHit(into[prior].Z, nz, i, p.Closed);
                }
            }
        }

        /// <summary>Does the segment run into a blocker at this height?</summary>
        public bool Crosses(double x0, double y0, double x1, double y1, double z)
        {
            double lo = Math.Min(x0, x1), hi = Math.Max(x0, x1);
            double lo2 = Math.Min(y0, y1), hi2 = Math.Max(y0, y1);
            var seg = new Line(new Point3d(x0, y0, z), new Point3d(x1, y1, z));
            for (int i = 0; i < parts.Count; i++)
            {
                Part p = parts[i];
                var bb = p.Box;
                // A blocker is only tested at heights inside its bounds, and only when the plan
                // boxes overlap.
                if (z < bb.Min.Z || z > bb.Max.Z) continue;
                if (hi < bb.Min.X || lo > bb.Max.X || hi2 < bb.Min.Y || lo2 > bb.Max.Y) continue;
                Point3d[] pts = null;
                try { pts = global::Rhino.Geometry.Intersect.Intersection.MeshLine(p.Mesh, seg); }
                catch { continue; }
                // Any crossing counts; where along the segment it lies is not used.
                if (pts != null && pts.Length > 0) return true;
            }
            return false;
        }

        /// <summary>The nearest point on any part to p; Unset when there is none.</summary>
        public Point3d Closest(Point3d p)
        {
            var best = Point3d.Unset;
            double bestD = double.MaxValue;
            foreach (var part in parts)
            {
                Point3d q;
                try { q = part.Mesh.ClosestPoint(p); } catch { continue; }
                if (!q.IsValid) continue;
                double d = q.DistanceToSquared(p);
                if (d < bestD) { bestD = d; best = q; }
            }
            return best;
        }

        /// <summary>
        /// The floor over (x, y) for a person whose reach ends at top, as WalkMove.Highest
        /// picks it from the vertical crossings; NaN when there is none.
        /// </summary>
        public double Floor(double x, double y, double top)
        {
            var into = new List<WalkHit>();
            Vertical(x, y, into);
            // Default rules supply the slope limit, so the floor test does not depend on eye
            // height.
            return WalkMove.Highest(into, top, new WalkRules().MinNz);
        }

        /// <summary>One part: its bounds, its mesh, whether it is closed, and the sign
        /// that turns its normals outward.</summary>
        private sealed class Part
        {
            public BoundingBox Box;
            public Mesh Mesh;
            public bool Closed;
            public double Sign;
        }
    }

    // ── The body ────────────────────────────────────────────────────────────

    /// <summary>
    /// The body, drawn only in the walking viewport. An implementation detail of the
    /// walk, not an object of the user's model.
    /// </summary>
    internal sealed class WalkBody : DisplayConduit
    {
        private readonly DisplayMaterial mat = new DisplayMaterial(Color.FromArgb(196, 196, 190), 0);
        private readonly Mesh mesh;

        public Guid ViewportId;         // Which viewport this body belongs to
        public bool Show = true;
        public Transform Place = Transform.Identity;

        /// <param name="scale">Model units per millimetre.</param>
        public WalkBody(double scale) { mesh = Mannequin(scale); }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            // Other viewports never see the body or have their bounds widened by it.
            if (!Show || mesh == null || e.Viewport == null || e.Viewport.Id != ViewportId) return;
            var b = mesh.GetBoundingBox(true);
            b.Transform(Place);
            e.IncludeBoundingBox(b);
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (!Show || mesh == null || e.Viewport == null || e.Viewport.Id != ViewportId) return;
            // Place moves the mannequin to the walker; popping in finally keeps later drawing
            // untransformed even if drawing fails.
            e.Display.PushModelTransform(Place);
            try { e.Display.DrawMeshShaded(mesh, mat); }
            finally { e.Display.PopModelTransform(); }
        }

        /// <summary>
        /// A mannequin: feet, legs, pelvis, torso and two arms, modelled in millimetres
        /// and scaled by s.
        /// </summary>
        private static Mesh Mannequin(double s)
        {
            var m = new Mesh();
            void Box(double x0, double x1, double y0, double y1, double z0, double z1) =>
                m.Append(Mesh.CreateFromBox(new BoundingBox(x0, y0, z0, x1, y1, z1), 1, 1, 1));
            // A rod from a to f.
            void Rod(Point3d a, Point3d f, double r)
            {
                var v = f - a;
                var c = Mesh.CreateFromCylinder(new Cylinder(
                    new Circle(new Plane(a, v), r), v.Length), 1, 16, true, true);
                if (c != null) m.Append(c);
            }
            void Ball(Point3d p, double r) =>
                m.Append(Mesh.CreateFromSphere(new Sphere(p, r), 16, 10));

            for (int side = -1; side <= 1; side += 2)
            {
                // Left and right limbs are mirrored about y = 0, 100 mm apart from the centre.
                double y = side * 100;

                Box(-60, 200, y - 45, y + 45, 0, 70);                       // foot, toe forward
                Rod(new Point3d(0, y, 60), new Point3d(-20, y, 880), 62);   // leg

                Ball(new Point3d(-90, side * 225, 1400), 68);               // shoulder
                Rod(new Point3d(-90, side * 225, 1400),
                    new Point3d(-60, side * 250, 820), 42);                 // arm
                Ball(new Point3d(-60, side * 250, 790), 52);                // wrist
            }
            Box(-190, 30, -165, 165, 860, 1060);                            // pelvis
            Box(-200, 30, -185, 185, 1060, 1440);                           // torso

            m.Normals.ComputeNormals();
            m.Compact();
            // Scaling about the origin keeps the soles at z = 0 and the body centred on the
            // origin, which Place then moves.
            m.Transform(Transform.Scale(Point3d.Origin, s));
            return m;
        }
    }
}
