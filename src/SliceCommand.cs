using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Slice -- slice objects with a multi-point line.
    /// <para>
    /// The line is a chain of picks, drawn on screen. Enter cuts. The cutting wall
    /// stands on the line and spans the height of the candidates with some margin.
    /// </para>
    /// <para>
    /// The cut lands on the top piece, or on all the pieces,
    /// <see cref="SliceSettings.Targets"/>. Selecting objects first
    /// makes it the selection, otherwise everything under the line is offered.
    /// </para>
    /// <para>
    /// A solid is only replaced by closed pieces, otherwise it is left whole.
    /// </para>
    /// </summary>
    [System.Runtime.InteropServices.Guid("e0764d01-ab21-4b30-baf3-904413c36f01")]
    public sealed class SliceCommand : Command
    {
        public override string EnglishName => "Slice";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;
            SliceSettings set = SliceSettings.Current;

            double tol = doc.ModelAbsoluteTolerance;
            // Selected objects that cannot be split are dropped. If none are left, the objects
            // under the line are used instead.
            RhinoObject[] preselected = doc.Objects.GetSelectedObjects(false, false)
                .Where(Splittable).ToArray();
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            List<Point3d> pts = Draw(set, preselected.Length != 0, tol, EnglishName, mode);
            if (pts == null) return Result.Cancel;

            RhinoObject[] candidates = preselected.Length != 0
                ? preselected
                : Candidates(doc, pts, tol);
            if (candidates.Length == 0)
            {
                RhinoApp.WriteLine(Lang.T(
                    "Slice: 線の下に何もない",
                    "Slice: nothing under the line"));
                // The line is still kept when asked, and the result is Nothing since nothing was
                // made.
                return Finish(doc, set, pts, new List<Guid>());
            }

            BoundingBox box = Mover.Box(candidates);
            // The margin is a tenth of the candidates' height, but never less than 1000
            // tolerances, so flat objects still get a wall. For example, a box 50 high gives pad
            // 5, while a flat box with tol 0.001 gives pad 1.
            double pad = Math.Max(0.1 * (box.Max.Z - box.Min.Z), 1000 * tol);
            double zlo = box.Min.Z - pad;
            double zhi = box.Max.Z + pad;
            Brep cutter = Curtain(pts, zlo, zhi);
            if (cutter is null)
            {
                RhinoApp.WriteLine(Lang.T(
                    "Slice: この線では切断面を作れない",
                    "Slice: the line makes no cutter"));
                return Result.Failure;
            }
            Mesh cutMesh = CurtainMesh(pts, zlo, zhi);

            RhinoObject[] targets;
            string mode2;
            if (preselected.Length != 0)
            {
                targets = preselected;
                mode2 = Lang.T("事前選択", "preselection");
            }
            else
            {
                // Every object underneath, highest first, one result
                // whether Top or All.
                List<(double Z, RhinoObject O)> order = new List<(double Z, RhinoObject O)>();
                bool dropped = false;

                // The workers read copies, not the document's geometry, so no document object is
                // touched off the main thread.
                GeometryBase[] geos = candidates.Select(o => o.Geometry.Duplicate()).ToArray();
                double?[] tops = new double?[geos.Length];

                // Pure reads, each worker with its own copies, in parallel.
                using (Progress prog = Progress.Start("Slice", candidates.Length, true))
                {
                    // Each worker gets its own cutter and mesh copy, so no intersection call
                    // shares geometry across threads.
                    var copies = GeoPool.Copies(geos.Length,
                        () => (cutter.DuplicateBrep(), cutMesh?.DuplicateMesh())); // per-worker copies
                    if (!prog.Await(ct => GeoPool.For(geos.Length, ct, copies, (i, own) =>
                    {
                        tops[i] = TopHit(geos[i], own.Item1, own.Item2, tol);
                        prog.Bump(1);
                    }), out bool finished) || !finished)
                        dropped = true;
                }
                // A cancelled or unfinished search leaves the document unchanged.
                if (dropped) return Progress.CancelResult("Slice");

                // Candidates whose wall test found nothing, or threw, have a null top and are left
                // out.
                for (int i = 0; i < candidates.Length; i++)
                    if (tops[i] is double t) order.Add((t, candidates[i]));
                if (order.Count == 0)
                {
                    RhinoApp.WriteLine(Lang.T(
                        "Slice: 線の下に何もない",
                        "Slice: nothing under the line"));
                    return Finish(doc, set, pts, new List<Guid>());
                }
                // This sorts descending by the highest hit, so order[0] is the top object.
                order.Sort((a, b) => b.Z.CompareTo(a.Z));
                bool all = set.Target == "all";
                targets = all
                    ? order.Select(h => h.O).ToArray()
                    : new[] { order[0].O };
                mode2 = all ? "all" : string.Format(
                    Lang.T("最上 z={0:0.###}", "top z={0:0.###}"), order[0].Z);
            }

            // slice everything to cut, one object at a time, so one that errors
            // does not throw away the rest, the pieces are added only when all of
            // them have come out, so an error leaves its target untouched
            List<(RhinoObject O, GeometryBase[] Parts)> done = new List<(RhinoObject O, GeometryBase[] Parts)>();
            double angTol = RhinoMath.ToRadians(doc.ModelAngleToleranceDegrees);

            // Cutting per object is independent: pieces for every target first, then Commit.
            bool cancelled = false;
            using (Progress prog = Progress.Start("Slice", targets.Length, true))
            {
                foreach (RhinoObject o in targets)
                {
                    prog.Step(1);
                    if (prog.Cancelled) { cancelled = true; break; }

                    // Pieces works on a copy, so the document object stays unchanged until Commit.
                    GeometryBase dup = o.Geometry.Duplicate();
                    if (!prog.Await(ct => Pieces(dup, cutter, cutMesh, tol, angTol),
                        out var res)) { cancelled = true; break; }

                    // An error is reported, and that object is left as it is.
                    if (res.Error != null)
                        RhinoApp.WriteLine(Lang.T(
                            "Slice: 分割エラー ({0})",
                            "Slice: split error ({0})"), res.Error);
                    else if (res.Parts is { Length: 0 })
                        RhinoApp.WriteLine(Lang.T(
                            "Slice: ソリッドを閉じた部分に切れないため、そのまま",
                            "Slice: a solid could not be cut into closed pieces, left whole"));
                    // Fewer than two parts, or null, means the object was not cut and is not
                    // replaced.
                    if (res.Parts is { Length: >= 2 }) done.Add((o, res.Parts));
                }
            }
            // Cancelling here still adds nothing, because pieces are only added after this loop.
            if (cancelled) return Progress.CancelResult("Slice");

            // nothing is added before every cut is done
            List<Guid> made = new List<Guid>();
            int cut = 0;

            // Redraw is off while pieces are added and objects deleted. The finally block turns it
            // back on even if Commit throws.
            doc.Views.RedrawEnabled = false;
            try
            {
                foreach (var (o, parts) in done)
                {
                    List<Guid> added = Commit(doc, o, parts);
                    // An object counts as cut only when all its pieces were added.
                    if (added.Count > 0) { made.AddRange(added); cut++; }
                }
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
            }

            RhinoApp.WriteLine(string.Format(
                Lang.T(
                    "Slice ({0}): {2} 個中 {1} 個を切断 -> {3} 個",
                    "Slice ({0}): {1} of {2} cut -> {3} pieces"),
                mode2, cut, targets.Length, made.Count));
            return Finish(doc, set, pts, made);
        }

        private static Result Finish(
            RhinoDoc doc, SliceSettings set, List<Point3d> pts, List<Guid> made)
        {
            if (set.KeepLine)
                doc.Objects.AddCurve(new PolylineCurve(pts));
            doc.Objects.UnselectAll();
            if (made.Count > 0) doc.Objects.Select(made);
            doc.Views.Redraw();
            // The result is Success only if pieces were made. A kept line alone gives Nothing.
            return made.Count > 0 ? Result.Success : Result.Nothing;
        }

        private static bool Splittable(RhinoObject o) =>
            o.Geometry is Brep or Extrusion or Mesh or Curve;

        // The line
        private static List<Point3d> Draw(
            SliceSettings set, bool preselected, double tol, string page, RunMode mode)
        {
            List<Point3d> pts = new List<Point3d>();
            OptionToggle keep = new OptionToggle(set.KeepLine, "No", "Yes");
            GetResult gr;
            while (true)
            {
                GetPoint gp = new GetPoint();
                gp.SetCommandPrompt(pts.Count == 0
                    ? Lang.T("分割線の始点", "Start of split line")
                    : Lang.T("次の点 (Enter で切断)", "Next point (Enter to cut)"));
                if (pts.Count > 0)
                {
                    gp.SetBasePoint(pts[pts.Count - 1], true);
                    gp.DrawLineFromPoint(pts[pts.Count - 1], true);
                    gp.AcceptNothing(true); // Enter decides
                    // The handler draws a snapshot of the picks made so far. The live segment to
                    // the cursor comes from DrawLineFromPoint.
                    Point3d[] drawn = pts.ToArray();
                    gp.DynamicDraw += (o, e) =>
                    {
                        if (drawn.Length > 1)
                            e.Display.DrawPolyline(drawn,
                                e.RhinoDoc.Layers.CurrentLayer.Color);
                    };
                }
                // With a preselection there is no Target option. -1 never equals an option index,
                // so that branch cannot run.
                int optTarget = preselected ? -1 : gp.AddOptionList(
                    "Target", new[] { "Top", "All" }, Array.IndexOf(SliceSettings.Targets, set.Target));
                gp.AddOptionToggle("KeepLine", ref keep);
                int optUndo = pts.Count > 0 ? gp.AddOption("Undo") : -1;
                SettingsOption.Add(gp);

                gr = gp.Get();
                if (gr == GetResult.Option)
                {
                    CommandLineOption co = gp.Option();
                    if (co.Index == optTarget)
                        set.Target = SliceSettings.Targets[co.CurrentListOptionIndex];
                    else if (co.Index == optUndo)
                        pts.RemoveAt(pts.Count - 1);
                    // Settings are saved after every option click. The settings page may change
                    // KeepLine, so the toggle is refreshed from it.
                    set.KeepLine = keep.CurrentValue;
                    set.Save();
                    if (SettingsOption.Picked(gp, page, mode))
                        keep.CurrentValue = set.KeepLine;
                    continue;
                }
                if (gr != GetResult.Point) break;
                Point3d p = gp.Point();
                // A pick within tol of the previous one is ignored, so a double click adds no
                // zero-length segment.
                if (pts.Count == 0 || p.DistanceTo(pts[pts.Count - 1]) > tol)
                    pts.Add(p);
            }
            // Only Enter (Nothing) accepts the line. Escape or any other result cancels.
            if (gr != GetResult.Nothing) return null;

            double len = 0;
            for (int i = 1; i < pts.Count; i++)
                len += new Vector3d(
                    pts[i].X - pts[i - 1].X, pts[i].Y - pts[i - 1].Y, 0).Length;
            // Length is measured in plan only, so a line whose picks differ only in height makes
            // no wall and returns null.
            return pts.Count >= 2 && len > tol ? pts : null;
        }

        // The cutting wall

        /// <summary>
        /// Every point at one height, so the wall is exactly vertical even when the
        /// line was drawn on a tilted view.
        /// </summary>
        private static List<Point3d> Flat(
            List<Point3d> pts, double z, double tol)
        {
            List<Point3d> r = new List<Point3d>();
            foreach (Point3d p in pts)
            {
                Point3d q = new Point3d(p.X, p.Y, z);
                if (r.Count == 0 || q.DistanceTo(r[r.Count - 1]) > tol) r.Add(q);
            }
            return r;
        }

        /// <summary>
        /// A wall from the line, from below the lowest candidate up past the highest,
        /// with its kinks split into separate faces.
        /// </summary>
        private static Brep Curtain(List<Point3d> pts, double zlo, double zhi)
        {
            // The tiny tolerance drops only points that coincide in plan. Draw already drops picks
            // closer than tol in 3D, but two picks that differ only in Z become one point here.
            List<Point3d> profile = Flat(pts, zlo, 1.0 / (1UL << 32));
            if (profile.Count < 2) return null;

            var curve = new PolylineCurve(profile);
            var path = new Vector3d(0, 0, zhi - zlo);
            Brep side = Surface.CreateExtrusion(curve, path)?.ToBrep();
            if (side == null) return null;

            // A straight extrusion of a polyline comes out as one kinked face,
            // split it at the kinks.
            side.Faces.SplitKinkyFaces(RhinoMath.ToRadians(1), true);
            return side;
        }

        /// <summary>
        /// One quad strip over the same rectangle the wall covers, for a mesh target.
        /// </summary>
        private static Mesh CurtainMesh(List<Point3d> pts, double zlo, double zhi)
        {
            // This uses the same flattening as Curtain, so the mesh strip follows the same plan
            // points as the Brep wall.
            List<Point3d> line = Flat(pts, zlo, 1.0 / (1UL << 32));
            var m = new Mesh();
            foreach (Point3d p in line)
            {
                m.Vertices.Add(p);
                m.Vertices.Add(p.X, p.Y, zhi);
            }
            // Vertex 2i is the bottom and 2i+1 the top of point i, so segment 0 gives the quad 0,
            // 2, 3, 1.
            for (int i = 0; i + 1 < line.Count; i++)
                m.Faces.AddFace(
                    2 * i, 2 * i + 2, 2 * i + 3, 2 * i + 1);
            m.Normals.ComputeNormals();
            m.Compact();
            return m;
        }

        // The candidates, and how high a piece reaches here

        /// <summary>
        /// Every visible, unlocked, splittable object whose bounding box overlaps
        /// the line's in plan.
        /// </summary>
        private static RhinoObject[] Candidates(
            RhinoDoc doc, List<Point3d> pts, double tol)
        {
            // The line's extents in plan are widened by tol, and any object whose box overlaps
            // them is offered. Height is ignored here.
            double x0 = pts.Min(p => p.X) - tol, x1 = pts.Max(p => p.X) + tol;
            double y0 = pts.Min(p => p.Y) - tol, y1 = pts.Max(p => p.Y) + tol;
            var set = new ObjectEnumeratorSettings
            {
                NormalObjects = true, LockedObjects = false, HiddenObjects = false,
                ReferenceObjects = false, IncludeLights = false, IncludeGrips = false,
            };
            List<RhinoObject> list = new List<RhinoObject>();
            foreach (RhinoObject o in doc.Objects.GetObjectList(set))
            {
                if (!Splittable(o)) continue;
                BoundingBox bb = o.Geometry.GetBoundingBox(false);
                // An object with an invalid bounding box is never a candidate.
                if (!bb.IsValid || bb.Max.X < x0 || bb.Min.X > x1 ||
                    bb.Max.Y < y0 || bb.Min.Y > y1) continue;
                list.Add(o);
            }
            return list.ToArray();
        }

        /// <summary>
        /// A Brep as it is, an Extrusion as a Brep, anything else null.
        /// </summary>
        private static Brep BrepOf(GeometryBase g)
        {
            if (g is Brep b) return b;
            if (g is Extrusion e) return e.ToBrep(true);
            return null;
        }

        private static double? TopHit(
            GeometryBase g, Brep cutter, Mesh cutMesh, double tol)
        {
            double? best = null;
            // Take keeps the largest Z seen. Best stays null when nothing touches the wall.
            void Take(double t) { if (best == null || t > best) best = t; }
            try
            {
                if (g is Mesh m)
                {
                    // A mesh is tested against the mesh strip, not the Brep wall.
                    foreach (Line l in Intersection.MeshMeshFast(m, cutMesh) ?? Array.Empty<Line>())
                    { Take(l.From.Z); Take(l.To.Z); }
                }
                else if (g is Curve c)
                {
                    // crossing points, and overlaps as high as their bounding boxes
                    if (Intersection.CurveBrep(
                        c, cutter, tol, out Curve[] over, out Point3d[] pH))
                    {
                        foreach (var p in pH ?? Array.Empty<Point3d>())
                            Take(p.Z);
                        foreach (Curve x in over ?? Array.Empty<Curve>())
                            Take(x.GetBoundingBox(true).Max.Z);
                    }
                }
                else if (BrepOf(g) is Brep b)
                {
                    // intersection points, and curves as high as their bounding boxes
                    if (Intersection.BrepBrep(b, cutter, tol,
                        out Curve[] over, out Point3d[] pH))
                    {
                        foreach (Point3d p in pH ?? Array.Empty<Point3d>()) Take(p.Z);
                        foreach (Curve x in over ?? Array.Empty<Curve>())
                            Take(x.GetBoundingBox(true).Max.Z);
                    }
                }
            }
            catch (Exception) { return null; }
            return best;
        }

        // Cutting one object

        /// <summary>
        /// A solid is cut by the boolean split first. When that does not give closed
        /// pieces, Brep.Split is used and its open pieces are capped. Null when
        /// nothing was cut, empty when the pieces cannot all be closed.
        /// </summary>
        private static Brep[] SolidSplit(Brep b, Brep cutter, double tol)
        {
            // A result is accepted only if it has more than one piece and every piece is a closed
            // solid.
            Brep[] ok(Brep[] p) => p is { Length: > 1 }
                && p.All(x => x != null && x.IsSolid) ? p : null;

            Brep[] a = null;
            try { a = Brep.CreateBooleanSplit(b, cutter, tol); }
            catch { } // a failed boolean split falls back to Brep.Split
            // If the boolean split gives nothing usable, Brep.Split is tried instead.
            if (ok(a) is Brep[] s1) return s1;

            Brep[] r = b.Split(cutter, tol);
            // Fewer than two pieces from Split means the wall did not cut the solid.
            if (r == null || r.Length < 2) return null;

            // Every piece has to be a solid here too, an open piece
            // is not returned in place of a cut
            return ok(r.Select(x => x.IsSolid ? x : x.CapPlanarHoles(tol)).ToArray())
                ?? Array.Empty<Brep>();
        }

        private static (GeometryBase[] Parts, string Error) Pieces(
            GeometryBase g, Brep cutter, Mesh cutMesh, double tol, double angTol)
        {
            try
            {
                if (g is Mesh m)
                    return (m.Split(cutMesh), null);
                if (g is Curve c)
                {
                    // split the curve where it crosses the wall
                    if (Intersection.CurveBrep(
                        c, cutter, tol, angTol, out double[] ts) &&
                        ts != null && ts.Length > 0)
                        return (c.Split(ts), null);
                    return (null, null);
                }
                if (BrepOf(g) is Brep b)
                    return ((
                        b.IsSolid ? SolidSplit(b, cutter, tol) : b.Split(cutter, tol)), null);
            }
            catch (Exception e) { return (null, e.Message); }
            return (null, null);
        }

        private static List<Guid> Commit(
            RhinoDoc doc, RhinoObject o, GeometryBase[] pieces)
        {
            List<Guid> ids = new List<Guid>();
            foreach (GeometryBase part in pieces)
            {
                // Each piece takes the original object's attributes, such as layer and colour.
                Guid id = doc.Objects.Add(part, o.Attributes);
                if (id != Guid.Empty) { ids.Add(id); continue; }
                // a piece Rhino would not add removes those already added, the object stays whole
                foreach (Guid done in ids) doc.Objects.Delete(done, true);
                return new List<Guid>();
            }
            // The original is deleted only after every piece is in the document.
            doc.Objects.Delete(o, true);
            return ids;
        }
    }
}
