/*
 * Snaps geometry in place onto a grid of a chosen step. RoundSettings holds the step and the Z
 * switch in a cached static instance, and Used resolves the step actually applied. RunCommand lets
 * options change while picking, then sends each distinct object through One, which picks a
 * strategy by geometry type and uses Grid to snap coordinates, replacing or translating the object
 * only when a coordinate changed. One's result, 1 moved, 0 already on the grid, -1 left alone or
 * failed, feeds the summary counts, and RoundPage edits the same settings instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Obvitix.Tools.Rhino
{
    // Round's settings, kept by Store under "round"; a zero step means the active
    // viewport's snap spacing
    public sealed class RoundSettings
    {
        private const string File = "round";
        private static RoundSettings current;

        public static RoundSettings Current
        {
            get
            {
                // Loaded once and cached, so the command and the settings page share one instance
                // and see each other's edits.
                if (current != null) { return current; }
                RoundSettings s = Store.Load<RoundSettings>(File);
                // The negated test also catches NaN; a stored step of -2, NaN or infinity becomes
                // 0, meaning auto.
                if (!(s.Step >= 0) || double.IsInfinity(s.Step)) { s.Step = 0; }
                return current = s;
            }
        }

        // 0 = auto
        public double Step { get; set; }
        // round Z too; off leaves every height alone
        public bool Z { get; set; } = true;
        public void Save() { Store.Save(File, this); }

        public void Reset()
        {
            RoundSettings d = new RoundSettings();
            Step = d.Step;
            Z = d.Z;
            Save();
        }

        // what gets used right now: the step, else the active view's snap spacing,
        // else 1 mm
        public double Used(RhinoDoc doc)
        {
            if (Step > 0) { return Step; }
            try
            {
                // Snap spacing of the active viewport's construction plane; no active view, a
                // non-positive or infinite spacing, or an exception falls through to the 1 mm
                // default.
                ConstructionPlane cp = doc.Views.ActiveView != null
                    ? doc.Views.ActiveView.ActiveViewport.GetConstructionPlane() : null;
                double s = cp != null ? cp.SnapSpacing : 0;
                if (s > 0 && !double.IsInfinity(s)) { return s; }
            }
            catch (Exception) { }
            // One millimetre expressed in model units: 1 in millimetres, 0.1 in centimetres, about
            // 0.03937 in inches.
            return RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
        }
    }

    // Round -- snap geometry to a grid step, in place: points, text dots, point clouds,
    // mesh vertices, curves, block insertion points and text origins go to the nearest
    // multiple of the step. Surfaces, polysurfaces, SubD, hatches and the like are left
    // alone.
    [System.Runtime.InteropServices.Guid("2DE7412C-5573-445C-A56D-9FF8BB0F0B7B")]
    public sealed class RoundCommand : Command
    {
        public override string EnglishName { get { return "Round"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) { return Result.Cancel; }
            RoundSettings s = RoundSettings.Current;

            // The Z toggle lives outside the loop so its state survives option rebuilds; the step
            // option is recreated each pass from s.Step, which is saved on every option click.
            OptionToggle zOpt = new OptionToggle(s.Z, "No", "Yes");
            GetObject go = new GetObject();
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.DeselectAllBeforePostSelect = false;
            Picks.Keep(go);
            GetResult pr;
            for (;;)
            {
                // The range 0 to 1e9 keeps negative steps out; 0 stands for auto.
                OptionDouble stepOpt = new OptionDouble(s.Step, 0, 1e9);
                // The prompt shows the resolved step, not the stored one, so with auto it shows
                // the current snap spacing or the 1 mm fallback.
                go.SetCommandPrompt(string.Format(Lang.T("丸めるオブジェクトを選択 (刻み {0})", "Objects to round (step {0})"), Show(s.Used(doc), doc)));
                go.ClearCommandOptions();
                go.AddOptionDouble("Step", ref stepOpt, Lang.T("刻み (0 = 自動: スナップ間隔)", "Step (0 = Auto: snap spacing)"));
                go.AddOptionToggle("Z", ref zOpt);
                SettingsOption.Add(go);
                // At least one object, with no upper limit.
                pr = go.GetMultiple(1, 0);
                // The shared settings option may have changed RoundSettings elsewhere, so the
                // toggle is reloaded from s.Z before asking again.
                if (pr == GetResult.Option && SettingsOption.Picked(go, EnglishName, mode)) { zOpt.CurrentValue = s.Z; Picks.Option(go); continue; }
                if (pr != GetResult.Option) { break; }
                s.Step = Math.Max(0, stepOpt.CurrentValue);
                s.Z = zOpt.CurrentValue;
                s.Save();
                Picks.Option(go);
            }
            // Picks.Release is called on both exits from picking.
            if (pr != GetResult.Object) { Picks.Release(go); return Result.Cancel; }
            Picks.Release(go);
            // Z is saved again from the toggle so the stored value matches what this run uses.
            s.Z = zOpt.CurrentValue;
            s.Save();

            double step = s.Used(doc);
            // The negated test also rejects NaN as well as zero.
            if (!(step > 0))
            {
                RhinoApp.WriteLine(Lang.T("Round: 使える刻みがない", "Round: no usable step"));
                return Result.Nothing;
            }
            Grid g = new Grid(step, s.Z);
            // Distinct drops repeats, so an object reached through more than one reference is
            // rounded once.
            List<RhinoObject> objs = go.Objects().Select(delegate(ObjRef x) { return x.Object(); })
                .Where(delegate(RhinoObject o) { return o != null; }).Distinct().ToList();

            int moved = 0, same = 0, other = 0;
            List<Guid> kept = new List<Guid>();
            // Redrawing stays off while objects are replaced one by one; the finally block turns
            // it back on.
            doc.Views.RedrawEnabled = false;
            try
            {
                using (Progress p = Progress.Start("Round", objs.Count, false))
                foreach (RhinoObject o in objs)
                {
                    p.Step();
                    int r = One(doc, o, g);
                    if (r > 0) { moved++; kept.Add(o.Id); }
                    else if (r == 0) { same++; }
                    else { other++; }
                }
            }
            finally
            {
                // the selection and redrawing are restored whatever happened
                doc.Objects.UnselectAll();
                // Only objects that actually moved end up selected.
                doc.Objects.Select(kept);
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }
            RhinoApp.WriteLine(string.Format(Lang.T("Round: {0} 個を {1} に丸め{2}、{3} 個は既に一致、{4} 個はそのまま (サーフェス・SubD・ハッチ...)", "Round: {0} rounded to {1}{2}, {3} already on it, {4} left alone (surfaces, SubD, hatches...)"), moved, Show(step, doc), s.Z ? "" : Lang.T(" (XYのみ)", " (XY only)"), same, other));
            return Result.Success;
        }

        // the step with up to eight decimals and the document's unit name
        private static string Show(double v, RhinoDoc doc)
        {
            // Up to eight decimals with a dot regardless of culture: 0.1 shows as 0.1, 2.0 as 2,
            // and 1e-9 as 0.
            return v.ToString("0.########", CultureInfo.InvariantCulture)
                + " " + doc.GetUnitSystemName(true, true, true, false);
        }

        /// <summary>
        /// Returns 1 when the object was replaced or transformed, 0 when it already lay on the
        /// grid, -1 when the type is not handled or the document refused the change.
        /// </summary>
        private static int One(RhinoDoc doc, RhinoObject o, Grid g)
        {
            GeometryBase geo = o.Geometry;

            Point pt = geo as Point;
            if (pt != null)
            {
                Point3d at = g.Snap(pt.Location);
                if (g.Same(at, pt.Location)) { return 0; }
                return doc.Objects.Replace(o.Id, at) ? 1 : -1;
            }
            TextDot dot = geo as TextDot;
            if (dot != null)
            {
                Point3d at = g.Snap(dot.Point);
                if (g.Same(at, dot.Point)) { return 0; }
                // A copy is edited so the document's dot is not changed in place; only its point
                // moves, its text stays.
                TextDot d = (TextDot)dot.Duplicate();
                d.Point = at;
                return doc.Objects.Replace(o.Id, d) ? 1 : -1;
            }

            PointCloud pc = geo as PointCloud;
            if (pc != null)
            {
                // Only points off the grid are rewritten; if none changed, the object is left
                // untouched and 0 is returned.
                PointCloud mine = pc.Duplicate() as PointCloud;
                bool any = false;
                for (int i = 0; i < mine.Count; i++)
                {
                    Point3d at = g.Snap(mine[i].Location);
                    if (g.Same(at, mine[i].Location)) { continue; }
                    mine[i].Location = at;
                    any = true;
                }
                if (!any) { return 0; }
                return doc.Objects.Replace(o.Id, mine) ? 1 : -1;
            }

            Mesh mesh = geo as Mesh;
            if (mesh != null)
            {
                // vertices only: the faces are what they are, normals are recomputed
                Mesh mine = mesh.DuplicateMesh();
                bool any = false;
                for (int i = 0; i < mine.Vertices.Count; i++)
                {
                    // at is the vertex read at double precision and to its snapped position;
                    // unchanged vertices are skipped.
                    Point3d at = mine.Vertices.Point3dAt(i), to = g.Snap(at);
                    if (g.Same(at, to)) { continue; }
                    mine.Vertices.SetVertex(i, to);
                    any = true;
                }
                if (!any) { return 0; }
                // Moved vertices change face directions, so both vertex and face normals are
                // rebuilt before replacing.
                mine.Normals.ComputeNormals();
                mine.FaceNormals.ComputeFaceNormals();
                return doc.Objects.Replace(o.Id, mine) ? 1 : -1;
            }

            Curve c = geo as Curve;
            if (c != null)
            {
                // lines and polylines by their points, arcs by their ends (circles by
                // their centre), polycurves piece by piece, anything else by its
                // control points
                bool moved;
                // A null result means a rebuild failed, for example an arc whose snapped points no
                // longer define one, and counts as left alone.
                Curve r = g.Snap(c, out moved);
                if (r == null) { return -1; }
                if (!moved) { return 0; }
                return doc.Objects.Replace(o.Id, r) ? 1 : -1;
            }

            // block placement only: the definition stays put, each insertion point
            // lands on the grid
            if (geo is InstanceReferenceGeometry)
            {
                InstanceObject inst = o as InstanceObject;
                // A block reference whose object is not an InstanceObject counts as left alone.
                return inst != null ? Shift(doc, o, inst.InsertionPoint, g) : -1;
            }

            // text by its plane's origin
            TextEntity te = geo as TextEntity;
            if (te != null) { return Shift(doc, o, te.Plane.Origin, g); }

            // surfaces, SubD, polysurfaces, hatches, dimensions, symbols: left alone
            return -1;
        }

        private static int Shift(RhinoDoc doc, RhinoObject o, Point3d at, Grid g)
        {
            Point3d to = g.Snap(at);
            if (g.Same(to, at)) { return 0; }
            // The object is moved by the difference between the snapped and current point, with
            // the original replaced; an empty id back from Transform means the change failed.
            return doc.Objects.Transform(o.Id, Transform.Translation(to - at), true) == Guid.Empty ? -1 : 1;
        }

        private sealed class Grid
        {
            private readonly double step;
            private readonly bool z;
            private readonly int digits;
            public Grid(double step, bool z)
            {
                this.step = step;
                this.z = z;
                // a few digits below the step's own magnitude, enough to clear the
                // floating-point noise the multiplication leaves
                digits = Math.Max(0, Math.Min(15, 9 - (int)Math.Floor(Math.Log10(step))));
            }
            /// <summary>
            /// Divides by the step, rounds halves away from zero, multiplies back, then trims
            /// noise: 0.35 with step 0.1 gives 3.5, then 4, then 0.4; -0.25 with step 0.5 gives
            /// -0.5, then -1, then -0.5.
            /// </summary>
            public double Snap(double v) { return Math.Round(Math.Round(v / step, MidpointRounding.AwayFromZero) * step, digits); }
            public Point3d Snap(Point3d p)
            {
                // With Z off the height is carried through untouched.
                return new Point3d(Snap(p.X), Snap(p.Y), z ? Snap(p.Z) : p.Z);
            }
            // exact comparison
            public bool Same(Point3d a, Point3d b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }

            // lines and polylines snap their points; a full circle keeps its radius and
            // snaps its centre; an arc snaps its ends and keeps its midpoint; polycurves
            // recurse into their pieces; anything else snaps its NURBS control points
            public Curve Snap(Curve c, out bool moved)
            {
                moved = false;
                LineCurve l = c as LineCurve;
                if (l != null)
                {
                    // Both ends snap; a new LineCurve is returned even when nothing moved, and
                    // moved tells the caller whether to replace.
                    Point3d f = Snap(l.Line.From), t = Snap(l.Line.To);
                    moved = !Same(f, l.Line.From) || !Same(t, l.Line.To);
                    return new LineCurve(f, t);
                }
                Polyline pl;
                // Any curve that yields a polyline is rebuilt as a PolylineCurve from its snapped
                // vertices, so its vertex count stays the same.
                if (c.TryGetPolyline(out pl))
                {
                    Polyline n = new Polyline(pl.Count);
                    foreach (Point3d p in pl)
                    {
                        Point3d s = Snap(p);
                        if (!Same(s, p)) { moved = true; }
                        n.Add(s);
                    }
                    return new PolylineCurve(n);
                }
                ArcCurve a = c as ArcCurve;
                if (a != null)
                {
                    // a full circle keeps its radius; only its centre snaps
                    if (a.IsCompleteCircle)
                    {
                        // The circle is rebuilt from its plane and radius, so moving the centre
                        // keeps its orientation and size.
                        Circle cir = new Circle(a.Arc.Plane, a.Arc.Radius);
                        Point3d s = Snap(cir.Center);
                        moved = !Same(s, cir.Center);
                        cir.Center = s;
                        return new ArcCurve(cir);
                    }
                    // An arc is rebuilt through its snapped ends and its unsnapped midpoint; if
                    // the three points no longer define a valid arc, null is returned and the
                    // object is left alone.
                    Point3d f = Snap(a.PointAtStart), t = Snap(a.PointAtEnd);
                    moved = !Same(f, a.PointAtStart) || !Same(t, a.PointAtEnd);
                    if (!moved) { return a.DuplicateCurve(); }
                    Arc nw = new Arc(f, a.PointAt(a.Domain.Mid), t);
                    return nw.IsValid ? new ArcCurve(nw) : null;
                }
                PolyCurve pc = c as PolyCurve;
                if (pc != null)
                {
                    // Each segment is snapped recursively and appended in order; a null segment or
                    // a failed append makes the whole curve fail.
                    Curve[] pieces = pc.Explode();
                    PolyCurve nw = new PolyCurve();
                    foreach (Curve piece in pieces)
                    {
                        bool m;
                        Curve cp = Snap(piece, out m);
                        if (cp == null) { return null; }
                        if (m) { moved = true; }
                        if (!nw.AppendSegment(cp)) { return null; }
                    }
                    return nw;
                }
                // Fallback for any other curve: each control point snaps and keeps its weight, so
                // the curve's shape follows the snapped control points.
                NurbsCurve nc = c.ToNurbsCurve();
                if (nc == null) { return null; }
                for (int i = 0; i < nc.Points.Count; i++)
                {
                    ControlPoint cp = nc.Points[i];
                    Point3d s = Snap(cp.Location);
                    if (Same(s, cp.Location))
                    {
                        continue;
                    }
                    nc.Points.SetPoint(i, s, cp.Weight);
                    moved = true;
                }
                return nc;
            }
        }
    }

    // Round's settings page: the step and which axes.
    public sealed class RoundPage : SettingsPage
    {
        private NumberPick step;
        private readonly Eto.Forms.CheckBox z = new Eto.Forms.CheckBox();

        public override string Title { get { return T("Round 設定", "Round Settings"); } }

        protected override Eto.Forms.Control Create()
        {
            // Presets in the current model units; 0 is labelled Auto.
            step = Number(new[] { 0.0, 0.001, 0.01, 0.1, 1, 5, 10 },
                new[] { "Auto", null, null, null, null, null, null }, 0, 1e9, false, 70);
            Eto.Forms.TableLayout t = Body();
            t.Rows.Add(new Eto.Forms.TableRow(Caption(T("きざみ", "Step"), true), step));
            t.Rows.Add(new Eto.Forms.TableRow(null, Note(T("自動 = アクティブビューのスナップ間隔 (なければ 1 mm)", "Auto = the active viewport's snap spacing (else 1 mm)"))));
            t.Rows.Add(new Eto.Forms.TableRow(null, Check(z, T("Z (高さ) も丸める", "round Z (height) too"))));
            t.Rows.Add(new Eto.Forms.TableRow(null, Note(T("線・ポリライン・点・メッシュ・ブロック・文字が対象。サーフェスとポリサーフェスはそのまま", "curves, polylines, points, meshes, blocks and text; surfaces and polysurfaces are left alone"))));
            return t;
        }

        protected override void Fill()
        {
            RoundSettings s = RoundSettings.Current;
            step.Value = s.Step;
            z.Checked = s.Z;
        }

        protected override void Changed()
        {
            RoundSettings s = RoundSettings.Current;
            // Negative entries are clamped to 0, which means auto, the same as the command's Step
            // option.
            s.Step = Math.Max(0, step.Value);
            // Checked is nullable; an indeterminate box is stored as false.
            s.Z = z.Checked == true;
            s.Save();
        }

        protected override void Reset() { RoundSettings.Current.Reset(); }
    }
}
