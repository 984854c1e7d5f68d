/*
 * Folds selected objects along a straight crease drawn in the active construction plane. The user
 * picks objects and a Copy toggle, then two points for the crease, a click for the side that
 * moves, and a fold angle set by mouse, typed number or Enter. The chosen side becomes a cut plane
 * whose positive side is rotated about the crease. Classify sorts each bounding box against that
 * plane: objects wholly on the fixed side stay, objects wholly on the moving side turn whole, and
 * straddling curves, meshes, breps, extrusions and surfaces are cut by Fold. All geometry is
 * computed before the document is touched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    // 折り / Fold — ひと折りだけ。直線を 1 本引き、片方をその線の軸で回す。
    //
    // 折り目は屈曲線ではなく、その場で引いた直線。
    [System.Runtime.InteropServices.Guid("9d2f6a14-e8b3-4c7d-a159-3b7e0c8f2d61")]
    public sealed class FoldCommand : Command
    {
        public override string EnglishName { get { return "Fold"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // When Trial.Allow returns false, the command ends before any prompt is shown.
            if (!Trial.Allow(doc)) return Result.Cancel;

            FoldSettings s = FoldSettings.Current;
            double tol = doc.ModelAbsoluteTolerance;

            // The toggle starts from the saved Copy setting. It is written back both when the
            // settings option is picked and after selection ends.
            OptionToggle copy = new OptionToggle(s.Copy, "No", "Yes");
            RhinoObject[] objs;
            GetObject go = new GetObject();
            go.SetCommandPrompt(Lang.T("折るオブジェクトを選択", "Objects to fold"));
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            Picks.Keep(go);
            GetResult gr;
            // The loop re-adds the options on each pass because ClearCommandOptions runs first,
            // and it repeats until GetMultiple returns something other than an option.
            for (;;)
            {
                go.ClearCommandOptions();
                go.AddOptionToggle("Copy", ref copy);
                int ixSet = SettingsOption.Add(go);
                // A minimum of 1 and a maximum of 0 means at least one object is required, with no
                // upper limit.
                gr = go.GetMultiple(1, 0);
                if (gr == GetResult.Option && go.OptionIndex() == ixSet)
                {
                    s.Copy = copy.CurrentValue;
                    s.Save();
                    SettingsOption.Picked(go, EnglishName, mode);
                    copy.CurrentValue = s.Copy;     // お気に入りで変わった Copy をこの画面にも映す
                }
                if (gr != GetResult.Option) break;
                Picks.Option(go);
            }
            // Picks.Release follows Picks.Keep on both the cancel path and the normal path.
            if (gr != GetResult.Object) { Picks.Release(go); return Result.Cancel; }
            // Distinct drops an object that was reached twice, for example once through its group
            // and once on its own.
            objs = go.Objects().Select(o => o.Object()).Where(o => o != null).Distinct().ToArray();
            Picks.Release(go);
            s.Copy = copy.CurrentValue;
            s.Save();

            RhinoView rv = doc.Views.ActiveView;
            // Without an active view, the world XY plane is used, so every later point and
            // direction is measured in it.
            Plane cp = rv != null ? rv.ActiveViewport.ConstructionPlane() : Plane.WorldXY;

            GetPoint gp1 = new GetPoint();
            gp1.SetCommandPrompt(Lang.T("折り線の始点", "Start of fold line"));
            gp1.Constrain(cp, false);
            if (gp1.Get() != GetResult.Point) return Result.Cancel;
            // Projecting onto the plane puts the point exactly in the plane, even after the
            // constraint.
            Point3d a = cp.ClosestPoint(gp1.Point());

            GetPoint gp2 = new GetPoint();
            gp2.SetCommandPrompt(Lang.T("折り線の終点", "End of fold line"));
            gp2.SetBasePoint(a, true);
            gp2.DrawLineFromPoint(a, true);
            gp2.Constrain(cp, false);
            if (gp2.Get() != GetResult.Point) return Result.Cancel;
            Point3d b = cp.ClosestPoint(gp2.Point());

            Vector3d dir = b - a;
            // A crease no longer than the model tolerance has no usable direction, so the command
            // fails here before dividing by its length.
            if (dir.Length <= tol)
            {
                RhinoApp.WriteLine(Lang.T("Fold: 線の長さが 0", "Fold: the line has no length"));
                return Result.Failure;
            }
            dir.Unitize();
            Vector3d side = Vector3d.CrossProduct(cp.ZAxis, dir);   // 直線に垂直、図面内
            side.Unitize();

            GetPoint gp3 = new GetPoint();
            gp3.SetCommandPrompt(Lang.T("折れる側をクリック", "Click the side that folds"));
            gp3.Constrain(cp, false);
            // While the side is chosen, the crease is drawn 1e6 units each way so it reads as an
            // infinite line.
            gp3.DynamicDraw += (sender, e) =>
                e.Display.DrawLine(new Line(a - dir * 1.0e6, a + dir * 1.0e6), Color.OrangeRed, 1);
            if (gp3.Get() != GetResult.Point) return Result.Cancel;
            // The sign of the clicked offset along side picks the moving side. A click exactly on
            // the line gives 0, which counts as side.
            Vector3d wanted = (cp.ClosestPoint(gp3.Point()) - a) * side >= 0 ? side : -side;

            // If wanted equals side, axis works out to dir, and otherwise to -dir. Rotating wanted
            // about axis by a positive angle moves it toward the plane's Z axis, so 90 stands the
            // moving side straight up.
            Vector3d axis = Vector3d.CrossProduct(wanted, cp.ZAxis);    // 回転軸 = 折り目の単位方向
            // DistanceTo on this plane is signed. Positive values lie on the moving side, and all
            // later side tests rely on this.
            Plane cut = new Plane(a, wanted);

            // The straddling objects are cut once here, so the angle preview only reapplies a
            // transform on each frame.
            PreviewSet pre = Preview(objs, cut, tol);
            // The hinge is the point on the infinite crease nearest the side click. AngleAt falls
            // back to it when the view ray cannot hit the rotation plane.
            Point3d hinge = new Line(a, b).ClosestPoint(cp.ClosestPoint(gp3.Point()), false);

            // These locals are shared by the MouseMove and DynamicDraw handlers. hasLive keeps
            // anything from being drawn before the first mouse move.
            double live = s.Angle;
            bool shift = false;
            bool hasLive = false;
            Color col = Color.OrangeRed;
            GetPoint gp4 = new GetPoint();
            gp4.SetCommandPrompt(string.Format(Lang.T(
                "角度: マウスで決めてクリック (数値入力可、Enter = {0}°、Shift で 15° 刻み)",
                "Angle: move the mouse and click (or type it; Enter = {0}°, Shift snaps to 15°)"), Num(s.Angle)));
            gp4.AcceptNumber(true, false);
            gp4.AcceptNothing(true);
            gp4.PermitObjectSnap(true);
            gp4.MouseMove += (sender, e) =>
            {
                shift = e.ShiftKeyDown;
                live = AngleAt(e.Viewport, e.Point, a, hinge, wanted, axis, cp.ZAxis, Snap(shift));
                hasLive = true;
            };
            gp4.DynamicDraw += (sender, e) =>
            {
                if (!hasLive) return;
                Transform xf = Transform.Rotation(RhinoMath.ToRadians(live), axis, a);
                e.Display.DrawLine(new Line(a - dir * 1.0e6, a + dir * 1.0e6), col, 1);
                foreach (RhinoObject r in pre.Whole)
                    e.Display.DrawObject(r, xf);
                e.Display.PushModelTransform(xf);
                try
                {
                    foreach (GeometryBase g in pre.Pieces)
                    {
                        Curve crv = g as Curve;
                        if (crv != null) e.Display.DrawCurve(crv, col, 2);
                        else if (g is Brep) e.Display.DrawBrepWires((Brep)g, col, 0);
                        else if (g is Mesh) e.Display.DrawMeshWires((Mesh)g, col);
                    }
                }
                finally { e.Display.PopModelTransform(); }
                Point2d sp = e.Viewport.WorldToClient(e.CurrentPoint);
                e.Display.Draw2dText(Num(live) + "°", col, new Point2d(sp.X + 18, sp.Y - 18), false, 18);
            };

            gr = gp4.Get();
            if (gr == GetResult.Point)
                s.Angle = gp4.View() != null
                    ? AngleAt(gp4.View().ActiveViewport, gp4.Point(), a, hinge, wanted, axis, cp.ZAxis, Snap(shift))
                    : live;
            else if (gr == GetResult.Number) s.Angle = gp4.Number();
            else if (gr != GetResult.Nothing) return Result.Cancel;
            s.Clean();
            s.Save();

            Transform T = Transform.Rotation(RhinoMath.ToRadians(s.Angle), axis, a);

            // The counts are reported at the end: moved objects turned whole, split objects were
            // cut, stayed objects were left alone, and failed covers objects with no result.
            int moved = 0, split = 0, stayed = 0, failed = 0;
            bool copyAll = s.Copy;
            List<Tuple<RhinoObject, List<GeometryBase>>> work = new List<Tuple<RhinoObject, List<GeometryBase>>>();

            bool cancelled = false;
            using (Progress p = Progress.Start("Fold", objs.Length, true))
            {
                foreach (RhinoObject obj in objs)
                {
                    p.Step(1);
                    if (p.Cancelled) { cancelled = true; break; }
                    BoundingBox bb = obj.Geometry.GetBoundingBox(true);
                    int every = Classify(bb, cut, tol);
                    if (every < 0) { stayed++; continue; }

                    // Types that cannot be cut, even when they straddle the plane, stay or turn
                    // whole according to the side of their box centre. Preview makes the same
                    // choice.
                    if (every > 0 || !(obj.Geometry is Curve || obj.Geometry is Brep || obj.Geometry is Extrusion || obj.Geometry is Surface || obj.Geometry is Mesh))
                    {
                        if (every == 0 && cut.DistanceTo(bb.Center) <= 0) stayed++;
                        else work.Add(Tuple.Create(obj, (List<GeometryBase>)null));
                        continue;
                    }

                    GeometryBase g = obj.Geometry.Duplicate();
                    List<GeometryBase> parts;
                    // Fold works on a duplicate, so the original stays intact until the commit
                    // loop. An exception becomes null and is counted as failed, while a false
                    // return from Await stops the loop as cancelled.
                    if (!p.Await(ct => { try { return Fold(g, cut, T, tol); } catch (Exception) { return null; } }, out parts)) { cancelled = true; break; }
                    if (parts == null || parts.Count == 0) { failed++; continue; }
                    work.Add(Tuple.Create(obj, parts));
                }
            }
            // Nothing in the document has been changed yet, so cancelling here leaves it as it
            // was.
            if (cancelled) return Progress.CancelResult("Fold");

            doc.Objects.UnselectAll();
            List<Guid> keep = new List<Guid>();
            // Redraw is turned off while objects are replaced and added, and the finally block
            // turns it back on even if a step throws.
            doc.Views.RedrawEnabled = false;
            try
            {
                foreach (Tuple<RhinoObject, List<GeometryBase>> w in work)
                {
                    RhinoObject obj = w.Item1;
                    List<GeometryBase> parts = w.Item2;
                    if (parts == null)
                    {
                        // A null part list means the whole object is rotated. With Copy off, the
                        // original is deleted, so the object effectively moves.
                        Guid id = doc.Objects.Transform(obj, T, !copyAll);
                        if (id != Guid.Empty) { keep.Add(id); moved++; } else failed++;
                        continue;
                    }
                    ObjectAttributes attr = obj.Attributes.Duplicate();
                    int start = 0;
                    if (!copyAll)
                    {
                        // Without Copy, the first part replaces the original's geometry and keeps
                        // its id. If that fails, the original is deleted and every part, starting
                        // at index 0, is added with the copied attributes.
                        if (Replace(doc, obj.Id, parts[0])) { keep.Add(obj.Id); start = 1; }
                        else doc.Objects.Delete(obj, true);
                    }
                    for (int i = start; i < parts.Count; i++)
                    {
                        Guid id = Add(doc, parts[i], attr);
                        if (id != Guid.Empty) keep.Add(id);
                    }
                    split++;
                }
            }
            finally { doc.Views.RedrawEnabled = true; }

            RhinoApp.WriteLine(string.Format(
                Lang.T("Fold: {0} 個を丸ごと回転、{1} 個を線で切断、{2} 個は固定側{3}", "Fold: {0} turned whole, {1} cut at the line, {2} on the fixed side{3}"),
                moved, split, stayed, failed > 0 ? string.Format(Lang.T("、{0} 個失敗", ", {0} failed"), failed) : ""));
            // When no object was kept, the command only redraws and reports Nothing.
            if (keep.Count == 0) { doc.Views.Redraw(); return Result.Nothing; }
            return SolidKit.Done(doc, keep);
        }

        private static string Num(double v)
        {
            // The fixed format prints at most two decimals with a dot in any culture: 22.5 becomes
            // "22.5" and 30 becomes "30".
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        // 設定で Shift 対義が変えられるので、ここで決める
        private static double Snap(bool shift)
        {
            // With Ortho off, the mouse works in 1° steps and Shift gives 15°. With Ortho on, the
            // two are swapped.
            return shift == ModelAidSettings.Ortho ? 1 : 15;
        }

        // p の受け取られた角度。画面の線を回転面に伸ばし、中心からの角度をそのまま取る
        private static double AngleAt(RhinoViewport vp, Point3d p, Point3d a,
            Point3d hinge, Vector3d side, Vector3d axis, Vector3d z, double step)
        {
            // The cursor's view ray is intersected with the plane through a that is normal to the
            // crease. atan2 then measures the hit from the flat side direction toward Z, so a hit
            // straight above a reads as 90.
            double ang = double.NaN;
            Point2d sp = vp.WorldToClient(p);
            Line fl;
            if (vp.GetFrustumLine(sp.X, sp.Y, out fl))
            {
                Vector3d d = fl.Direction; d.Unitize();
                Plane disc = new Plane(a, axis);
                double t;
                // The intersection is used only when the ray meets the rotation plane at an angle
                // larger than about 17.5°, which is where the dot product exceeds 0.3. Shallower
                // rays give unstable hits.
                if (Math.Abs(d * axis) > 0.3 && Intersection.LinePlane(fl, disc, out t))
                {
                    Vector3d v = fl.PointAt(t) - a;
                    if (v.Length > 1e-9) ang = RhinoMath.ToDegrees(Math.Atan2(v * z, v * side));
                }
            }
            if (double.IsNaN(ang))                          // 画面の線と回転面が平行に近いとき
            {
                Vector3d v = p - hinge;
                // The fallback removes the Z component and measures the cursor's in-plane
                // direction from side toward the crease direction.
                v -= v * z * z;
                ang = v.Length > 1e-9 ? RhinoMath.ToDegrees(Math.Atan2(v * axis, v * side)) : 0;
            }
            // For example, 37.4 with a 15° step rounds to 2 steps, which gives 30.
            return Math.Round(ang / step) * step;
        }

        // 切る (片方だけ画面に出す)
        private sealed class PreviewSet
        {
            /// <summary>
            /// Whole holds objects drawn complete under the live rotation. Pieces holds cut
            /// geometry drawn as wires under the same transform.
            /// </summary>
            public readonly List<RhinoObject> Whole = new List<RhinoObject>();
            public readonly List<GeometryBase> Pieces = new List<GeometryBase>();
        }
        private static PreviewSet Preview(RhinoObject[] objs, Plane cut, double tol)
        {
            PreviewSet s = new PreviewSet();
            // Trim keeps the part behind the cutter's normal, so trimming with the flipped plane
            // keeps the positive, moving half. That half is all the preview needs to show.
            Plane flip = new Plane(cut.Origin, -cut.ZAxis);     // 切る側の向き
            foreach (RhinoObject obj in objs)
            {
                BoundingBox bb = obj.Geometry.GetBoundingBox(true);
                int every = Classify(bb, cut, tol);
                if (every < 0) continue;
                GeometryBase g = obj.Geometry;
                if (every > 0 || !(g is Curve || g is Brep || g is Extrusion || g is Surface || g is Mesh))
                {
                    if (every > 0 || cut.DistanceTo(bb.Center) > 0) s.Whole.Add(obj);
                    continue;
                }
                try
                {
                    Curve crv = g as Curve;
                    if (crv != null)
                    {
                        CurveIntersections ci = Intersection.CurvePlane(crv, cut, tol);
                        // Only point hits become split parameters, so overlap events are ignored.
                        // With no hits, the curve adds nothing to the preview.
                        List<double> t = ci == null ? new List<double>() : ci.Where(h => h.IsPoint).Select(h => h.ParameterA).ToList();
                        Curve[] segs = t.Count > 0 ? crv.Split(t) : null;
                        if (segs != null)
                            foreach (Curve c in segs)
                                if (cut.DistanceTo(c.PointAtNormalizedLength(.5)) > 0) s.Pieces.Add(c);
                        continue;
                    }
                    Mesh m = g as Mesh;
                    if (m != null)
                    {
                        foreach (Mesh x in m.Split(cut) ?? new Mesh[0])
                            if (cut.DistanceTo(x.GetBoundingBox(true).Center) > 0) s.Pieces.Add(x);
                        continue;
                    }
                    Brep b = SolidKit.Of(g) ?? ((g as Surface) != null ? ((Surface)g).ToBrep() : null);
                    Brep[] parts = b != null ? b.Trim(flip, tol) : null;
                    if (parts != null) s.Pieces.AddRange(parts);
                }
                catch (Exception) { }
            }
            return s;
        }

        // 全部が表側なら 1、全部が裏側なら -1、両側にまたがれば 0
        private static int Classify(BoundingBox bb, Plane cut, double tol)
        {
            // The signed distance range over the eight box corners decides the result. For
            // example, with corners from -0.5 to 3 and a tolerance of 0.01, neither test holds, so
            // the result is 0.
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (Point3d c in bb.GetCorners())
            {
                double d = cut.DistanceTo(c);
                lo = Math.Min(lo, d);
                hi = Math.Max(hi, d);
            }
            // A box lying within tolerance of the plane passes this first test, so it counts as
            // the moving side.
            if (lo >= -tol) return 1;
            if (hi <= tol) return -1;
            return 0;
        }

        private static List<GeometryBase> Fold(GeometryBase g, Plane cut, Transform xf, double tol)
        {
            List<GeometryBase> r = new List<GeometryBase>();

            Curve crv = g as Curve;
            if (crv != null)
            {
                CurveIntersections ci = Intersection.CurvePlane(crv, cut, tol);
                // The curve is split at point hits only. With no hits, the curve is kept as one
                // duplicated segment, which is then rotated or left in place by its midpoint.
                List<double> t = ci == null ? new List<double>() : ci.Where(h => h.IsPoint).Select(h => h.ParameterA).ToList();
                Curve[] segs = t.Count > 0 ? crv.Split(t) : null;
                if (segs == null || segs.Length == 0) segs = new[] { crv.DuplicateCurve() };
                foreach (Curve c in segs)
                {
                    Point3d m = c.PointAtNormalizedLength(.5);      // 片方の真ん中。線上には無い
                    if (cut.DistanceTo(m) > 0) c.Transform(xf);
                }

                // Joining at twice the tolerance rejoins segments whose ends still meet after the
                // rotation. If the join returns nothing, the separate segments are returned.
                Curve[] joined = Curve.JoinCurves(segs, tol * 2);
                r.AddRange(joined != null && joined.Length > 0 ? joined : segs);
                return r;
            }

            Mesh me = g as Mesh;
            if (me != null)
            {
                // A mesh that Split cannot divide gives null, which the caller counts as failed.
                Mesh[] segs = me.Split(cut);
                if (segs == null || segs.Length == 0) return null;

                // All pieces, rotated or not, are appended into one mesh. Normals are then
                // recomputed, and Compact runs on the result.
                Mesh all = new Mesh();
                foreach (Mesh x in segs)
                {
                    Mesh part = x.DuplicateMesh();
                    Point3d m = part.GetBoundingBox(true).Center;
                    if (cut.DistanceTo(m) > 0) part.Transform(xf);
                    all.Append(part);
                }
                all.Normals.ComputeNormals();
                all.Compact();
                r.Add(all);
                return r;
            }

            Brep b = SolidKit.Of(g) ?? ((g as Surface) != null ? ((Surface)g).ToBrep() : null);
            if (b == null) return null;
            // The solid flag is read before trimming, because Close caps the cut faces only for
            // solid inputs.
            bool solid = b.IsSolid;
            Plane rightPlane = new Plane(cut.Origin, -cut.ZAxis);
            Brep[] left = b.Trim(rightPlane, tol);
            Brep[] right = b.Trim(cut, tol);
            // If neither trim yields a piece, the brep does not cross the line and goes whole to
            // the side of its point nearest the box centre; it is reported as failed when that
            // point lies on the line. If only one half is missing, the object is reported as failed.
            if ((left == null || left.Length == 0) && (right == null || right.Length == 0))
            {
                Point3d near = b.ClosestPoint(b.GetBoundingBox(true).Center);
                double d = near.IsValid ? cut.DistanceTo(near) : 0;
                if (Math.Abs(d) <= tol) return null;
                left = d > 0 ? new[] { b } : new Brep[0];
                right = d > 0 ? new Brep[0] : new[] { b };
            }
            else if (left == null || left.Length == 0 || right == null || right.Length == 0) return null;

            List<Brep> rh = new List<Brep>();
            // The moving half is closed first and rotated afterwards. The fixed half is closed but
            // never transformed.
            foreach (Brep p in Close(left, solid, tol))
            {
                p.Transform(xf);
                rh.Add(p);
            }
            List<Brep> lh = Close(right, solid, tol);

            // Solid halves stay as separate bodies. Open halves are joined with twice the
            // tolerance and fall back to the unjoined list if joining gives nothing.
            if (solid) { r.AddRange(lh); r.AddRange(rh); return r; }
            List<Brep> two = lh.Concat(rh).ToList();                   // 開いた図形は繋がって 1 枚
            Brep[] join = Brep.JoinBreps(two, tol * 2);
            r.AddRange(join != null && join.Length > 0 ? join : two.ToArray());
            return r;
        }

        // 切り口に新しい面を張り、向きを揃える
        private static List<Brep> Close(Brep[] parts, bool solid, double tol)
        {
            // If joining returns null, the trimmed pieces are used as they are.
            Brep[] joined = Brep.JoinBreps(parts, tol);
            if (joined == null) joined = parts;
            List<Brep> r = new List<Brep>();
            foreach (Brep p0 in joined)
            {
                // Only pieces of a solid input that are not yet closed get planar caps. If capping
                // returns null, the open piece is kept.
                Brep p = p0.IsSolid || !solid ? p0 : (p0.CapPlanarHoles(tol) ?? p0);
                // A closed piece facing inward is flipped so its normals point out.
                if (p.IsSolid && p.SolidOrientation == BrepSolidOrientation.Inward) p.Flip();
                r.Add(p);
            }
            return r;
        }

        /// <summary>
        /// Only curve, brep and mesh are replaced, which are the types Fold can return. Any other
        /// type returns false, and the caller then deletes the original.
        /// </summary>
        private static bool Replace(RhinoDoc doc, Guid id, GeometryBase g)
        {
            if (g is Curve) return doc.Objects.Replace(id, (Curve)g);
            if (g is Brep) return doc.Objects.Replace(id, (Brep)g);
            if (g is Mesh) return doc.Objects.Replace(id, (Mesh)g);
            return false;
        }

        /// <summary>
        /// Geometry of any other type adds nothing and returns an empty id, which the caller skips.
        /// </summary>
        private static Guid Add(RhinoDoc doc, GeometryBase g, ObjectAttributes attr)
        {
            if (g is Curve) return doc.Objects.AddCurve((Curve)g, attr);
            if (g is Brep) return doc.Objects.AddBrep((Brep)g, attr);
            if (g is Mesh) return doc.Objects.AddMesh((Mesh)g, attr);
            return Guid.Empty;
        }
    }
}
