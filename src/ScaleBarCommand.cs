/*
 * Places graphic scale bars on the construction plane of the active view. Each bar is made from a
 * start pick and then an end pick or a typed length, with a live ghost shown while the end is
 * chosen. RunCommand runs the picks in a loop, while AddOptions and Read carry command-line option
 * edits into the shared ScaleBarSettings. Make turns the two points into a ScaleBarCore drawing:
 * preview curves for the ghost, or hatches, curves and text on one layer, grouped. The static
 * option fields pass values from AddOptions, which creates them, to Read, which reads them after
 * an option pick on the same getter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    // ScaleBar - a plan-level scale indicator, the architect's graphic scale. The pure
    // math (style names, nice lengths, ratios, the layouts to draw) is ScaleBarCore.
    [Guid("b8e04d27-6f1a-4c39-9d5b-0a7c3e2f8b14")]
    public sealed class ScaleBarCommand : Command
    {
        public override string EnglishName { get { return "ScaleBar"; } }

        /// <summary>
        /// The layer that every placed object goes on; it is passed to QuickOut.LayerIndex together
        /// with LayerColor.
        /// </summary>
        private const string LayerName = "○ScaleBar";
        private static readonly System.Drawing.Color LayerColor =
            System.Drawing.Color.FromArgb(40, 40, 40);

        /// <summary>
        /// Each of these is replaced by its builder below every time AddOptions runs, so Read must
        /// read it after a pick on the getter that was just built.
        /// </summary>
        static OptionInteger divOpt;
        static OptionInteger minOpt;
        static OptionDouble sizeOpt;
        static OptionDouble floatOpt;
        static OptionToggle niceOpt;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // A refusal cancels before the popup opens or any prompt is shown.
            if (!Trial.Allow(doc)) return Result.Cancel;
            ScaleBarSettings set = ScaleBarSettings.Current;
            double tol = doc.ModelAbsoluteTolerance;

            RhinoView view = doc.Views.ActiveView;
            // Without an active view the bars lie in world XY; the view is also kept because Ratio
            // needs a page view.
            Plane cp = view != null ? view.ActiveViewport.ConstructionPlane() : Plane.WorldXY;

            // The ids of all bars placed in this run; it switches the prompt after the first bar
            // and decides Cancel or success at the end.
            var made = new List<Guid>();

            // The settings popup stays open while the start and end picks run.
            var popup = MarkPopup.Open(mode, new ScaleBarPage(), "ScaleBar", delegate { doc.Views.Redraw(); });
            // The finally block closes the popup and cleans and saves the settings even when a
            // pick throws.
            try
            {
                // The bar: its start and its length by a second pick. Enter or Esc at the
                // end drops that start and asks for a new one; at the start they end the command.
                while (!MarkPopup.Ended(popup))
                {
                    Point3d a;
                    var gp = new GetPoint();
                    gp.SetCommandPrompt(made.Count == 0
                        ? Lang.T("スケールバーの始点", "Start of the scale bar")
                        : Lang.T("次のスケールバーの始点 (Enter = 完了)", "Start of the next scale bar (Enter = done)"));
                    gp.Constrain(cp, false);
                    // Enter returns Nothing, which falls to the break below and ends the command.
                    gp.AcceptNothing(true);
                    // Option indexes belong to this getter only; Every is added only for one
                    // Labels mode, so the indexes are rebuilt for each new GetPoint.
                    int[] o = AddOptions(gp, set);
                    GetResult r = gp.Get();
                    if (r == GetResult.Option)
                    {
                        // After an option edit the loop restarts with a fresh getter, so the
                        // prompt and options show the new settings.
                        Read(gp, o, set, mode);
                        if (popup != null) popup.Reload();
                        continue;
                    }
                    if (r != GetResult.Point) break;
                    // The pick is projected onto the construction plane so that the start and
                    // every later point share one plane.
                    a = cp.ClosestPoint(gp.Point());

                    // exact is set only for a typed length, which Make then keeps unrounded even
                    // when Nice is on.
                    bool haveEnd = false;
                    bool exact = false;
                    Point3d pb = a;
                    while (!MarkPopup.Ended(popup))
                    {
                        var gp2 = new GetPoint();
                        gp2.SetCommandPrompt(set.Nice
                            ? Lang.T("終点 (長さはきりの良い数に切り下げ)", "End (the length is rounded down to a round number)")
                            : Lang.T("終点", "End"));
                        gp2.Constrain(cp, false);
                        gp2.SetBasePoint(a, true);
                        gp2.DrawLineFromPoint(a, true);
                        gp2.AcceptNothing(true);
                        // Numbers are accepted as a length; zero is refused by the getter, and a
                        // negative number falls through to the break.
                        gp2.AcceptNumber(true, false);
                        int[] o2 = AddOptions(gp2, set);

                        // cur starts one unit along the plane's x axis, so a length of 5 typed
                        // before the mouse moves gives a bar from a to a + 5·X.
                        Point3d cur = a + cp.XAxis;
                        gp2.MouseMove += delegate(object _, GetPointMouseEventArgs ev)
                        {
                            cur = cp.ClosestPoint(ev.Point);
                        };
                        // A typed number wins over the pointing, so the ghost shows the
                        // typed length along the rubber band's direction, just as the bar
                        // will be drawn.
                        MarkKit.Preview(gp2, delegate(Point3d q)
                        {
                            List<Curve> cs = new List<Curve>();
                            q = cp.ClosestPoint(q);
                            double n;
                            // NumberPreview reports the number still being typed, so the ghost
                            // follows the keyboard as soon as a positive value appears.
                            if (gp2.NumberPreview(out n) && n > 0.0)
                                Make(doc, a, Along(a, q, cp, n), cp, set, view, cs, true);
                            else
                                Make(doc, a, q, cp, set, view, cs, false);
                            return cs;
                        }, delegate
                        {
                            // ByLayer ghosts are drawn dark red, others in the chosen color.
                            return set.ByLayer ? Color.DarkRed : Color.FromArgb(255, Color.FromArgb(set.Color));
                        });
                        // An end pick with Enter or Esc leaves haveEnd false, so the outer loop
                        // asks for a new start instead of ending.
                        GetResult r2 = gp2.Get();
                        if (r2 == GetResult.Option)
                        {
                            Read(gp2, o2, set, mode);
                            if (popup != null) popup.Reload();
                            continue;
                        }
                        if (r2 == GetResult.Point)
                        {
                            pb = cp.ClosestPoint(gp2.Point());
                            haveEnd = true;
                        }
                        else if (r2 == GetResult.Number && gp2.Number() > 0.0)
                        {
                            // A typed length is the length, the bar starts on the pick
                            // and is measured there along the crosshair's direction.
                            pb = Along(a, cur, cp, gp2.Number());
                            haveEnd = exact = true;
                        }
                        // Any other result, such as Enter, Esc or a non-positive number, ends the
                        // end pick. Only haveEnd decides whether a bar is drawn.
                        break;
                    }
                    if (haveEnd)
                    {
                        List<Guid> ids = Make(doc, a, pb, cp, set, view, null, exact);
                        // Make returns null when the bar is too short, which adds nothing.
                        if (ids != null) made.AddRange(ids);
                        doc.Views.Redraw();
                    }
                }
            }
            finally { if (popup != null) popup.Done(); set.Clean(); set.Save(); }

            // A run that placed no bar reports Cancel.
            if (made.Count == 0) return Result.Cancel;
            return SolidKit.Done(doc, made);
        }

        // The point len from a toward q; along the construction plane's x when q is on a.
        static Point3d Along(Point3d a, Point3d q, Plane cp, double len)
        {
            // Example: a = (0,0), q = (3,4), len = 10 gives d = (0.6,0.8) and the point (6,8).
            Vector3d d = q - a;
            // Unitize fails on a zero vector, that is, when q is a, so the plane's x axis gives
            // the direction.
            if (!d.Unitize())
                d = cp.XAxis;
            return a + d * len;
        }

        // Draws between two plan points; with preview set it only feeds the ghost and
        // returns null. exact keeps a typed length as typed, unrounded.
        static List<Guid> Make(RhinoDoc doc, Point3d a, Point3d b, Plane cp,
            ScaleBarSettings set, RhinoView view, List<Curve> preview, bool exact = false)
        {
            // In preview mode nothing is added to the document or printed, because the ghost calls
            // this on every mouse move.
            bool pv = preview != null;
            double tol = doc.ModelAbsoluteTolerance;

            Vector3d v = b - a;
            double L = v.Length;
            if (L <= tol)
            {
                if (!pv) RhinoApp.WriteLine(Lang.T("ScaleBar: 長さがない", "ScaleBar: no length"));
                return null;
            }
            v.Unitize();

            int u = set.UnitIndex;
            // perM turns model units into the chosen unit; index 0 keeps document units at 1, and
            // otherwise UnitScale gives metres per model unit (0.001 for millimetres), which is
            // divided by ScaleBarCore.Meters(u).
            double perM = u == 0 ? 1.0
                : RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters) / ScaleBarCore.Meters(u);
            // Zero, negative, NaN and infinite factors fall back to 1, which leaves lengths in
            // model units.
            if (!(perM > 0) || double.IsInfinity(perM)) perM = 1.0;
            string unit = u == 0 ? doc.GetUnitSystemName(true, false, false, true) : ScaleBarCore.UnitLabels[u];

            double Lu = L * perM;
            // Rounding is done in the chosen unit and L is rebuilt from it, so the drawn length
            // matches the rounded label.
            if (set.Nice && !exact)
            {
                Lu = ScaleBarCore.NiceDown(Lu);
                L = Lu / perM;
            }
            if (L <= tol)
            {
                // A nice length rounded down to nothing draws nothing.
                if (!pv) RhinoApp.WriteLine(Lang.T("ScaleBar: 短すぎる", "ScaleBar: too short"));
                return null;
            }
            // The bar's height in its work plane; 0 takes a twenty-fifth of the length.
            double h = set.Size > 0 ? set.Size : L / 25;
            double th = h * 0.6;   // label height

            // The bar's plane: along the pick on the construction plane, lifted by Float.
            Vector3d up = Vector3d.CrossProduct(cp.ZAxis, v);
            up.Unitize();
            Plane pl = new Plane(a + MarkKit.Lift(doc, set.Float, cp.ZAxis), v, up);

            // n is at least 1, so ustep and the label values never divide by zero.
            int n = Math.Max(1, set.Divisions);
            double[] ticks = ScaleBarCore.Labels(set.Labels, n, set.Every);
            double ustep = Lu / n;
            // Ratio adds the printed scale, known only inside a parallel detail of a layout.
            string ratio = null;
            if (set.Ratio)
            {
                ratio = ScaleBarCore.Ratio(ModelPerPage(doc, view));
                if (ratio == null && !pv)
                    RhinoApp.WriteLine(Lang.T(
                        "ScaleBar: 縮尺が分からないので Ratio は省略 (レイアウトの平行投影の詳細の中で描くと付く)",
                        "ScaleBar: no known scale, Ratio left out (draw inside a parallel detail of a layout to get it)"));
            }
            // Each label's value is Lu·at/n in the chosen unit; for example Lu = 10 with n = 5
            // labels position 2 as 4.
            ScaleBarCore.Drawing d = ScaleBarCore.Build(set.StyleIndex, L, n, set.Minor,
                h, th, ticks, delegate(double at) { return ScaleBarCore.Format(Lu * at / n, ustep); },
                unit, ratio);

            if (pv)
            {
                // Collect the same layout into in-plane curves: rectangles as closed
                // polylines, marks and the axis as two-point lines.
                foreach (double[][] q in d.Fills) preview.Add(Poly(pl, q));
                foreach (double[][] q in d.Lines) preview.Add(Poly(pl, q));
                return null;
            }

            // Text takes the current dimension style, with its height overridden in Text.
            DimensionStyle style = doc.DimStyles.Current;
            int layerI = QuickOut.LayerIndex(doc, LayerName, LayerColor);
            ObjectAttributes at = QuickOut.Attr(doc, layerI);
            // With ByLayer off, the chosen color is set on the objects themselves.
            if (!set.ByLayer)
            {
                at.ColorSource = ObjectColorSource.ColorFromObject;
                at.ObjectColor = Color.FromArgb(set.Color);
            }
            var ids = new List<Guid>();

            // Paint the black cells first, strokes and numbers on top.
            int solidPattern = d.Fills.Count > 0 ? SolidPattern(doc) : -1;
            foreach (double[][] q in d.Fills)
            {
                if (solidPattern < 0) break;
                Hatch[] hs = null;
                // A hatch that fails to build leaves that cell unfilled and does not stop the bar.
                try { hs = Hatch.Create(new Curve[] { Poly(pl, q) }, solidPattern, 0, 1, tol); }
                catch (Exception) { hs = null; }
                if (hs != null) foreach (Hatch hh in hs) ids.Add(doc.Objects.AddHatch(hh, at));
            }
            foreach (double[][] q in d.Lines)
                ids.Add(doc.Objects.AddCurve(Poly(pl, q), at));
            foreach (ScaleBarCore.Text t in d.Texts)
                ids.Add(Text(doc, t.S, new Plane(pl.PointAt(t.X, t.Y), pl.XAxis, pl.YAxis), th,
                    t.A == ScaleBarCore.Align.MiddleLeft ? TextJustification.MiddleLeft :
                    t.A == ScaleBarCore.Align.TopCenter ? TextJustification.TopCenter :
                    TextJustification.BottomCenter, style, at));
            // Empty ids come from text that could not be created or objects the document did not
            // add.
            ids.RemoveAll(delegate(Guid g) { return g == Guid.Empty; });
            // The group keeps one bar's pieces together; a single object needs none.
            if (ids.Count > 1) doc.Groups.Add(ids);

            RhinoApp.WriteLine(string.Format(
                Lang.T("ScaleBar: {0} {1}、{2} 分割 -> {3}", "ScaleBar: {0} {1} in {2} divisions on {3}"),
                ScaleBarCore.Format(Lu, ustep), unit, n, LayerName));
            return ids;
        }

        // Style, Divisions, Minor, Size, Unit, Nice, Labels, Every, Ratio, Float and Color;
        // their option indexes in that order, with -1 where Every was not added.
        static int[] AddOptions(GetPoint gp, ScaleBarSettings set)
        {
            // Slots follow the option order, and Read compares the picked index against them.
            var o = new int[11];
            o[0] = gp.AddOptionList("Style", ScaleBarCore.Styles, set.StyleIndex);
            o[1] = gp.AddOptionInteger("Divisions", ref Div(set));
            o[2] = gp.AddOptionInteger("Minor", ref Min(set));
            o[3] = gp.AddOptionDouble("Size", ref Siz(set));
            o[4] = gp.AddOptionList("Unit", ScaleBarCore.Units, set.UnitIndex);
            o[5] = gp.AddOptionToggle("Nice", ref Nic(set));
            o[6] = gp.AddOptionList("Labels", ScaleBarCore.LabelModes, set.Labels);
            // Every exists only for Labels mode 3; the -1 never matches an option index in Read.
            o[7] = set.Labels == 3 ? gp.AddOptionInteger("Every", ref Evr(set)) : -1;
            o[8] = gp.AddOptionToggle("Ratio", ref Rat(set));
            o[9] = gp.AddOptionDouble("Float", ref Flt(set));
            o[10] = gp.AddOptionList("Color", ScaleBarSettings.ColorNames, set.ColorIndex);
            SettingsOption.Add(gp);
            return o;
        }
        static OptionInteger everyOpt;
        static OptionToggle ratioOpt;
        /// <summary>
        /// Each builder seeds a fresh option from the settings and its bounds, and returns a ref to
        /// the static field so the getter binds to it and Read can read CurrentValue later.
        /// </summary>
        static ref OptionInteger Min(ScaleBarSettings s)
        { minOpt = new OptionInteger(s.Minor, 0, 20); return ref minOpt; }
        static ref OptionToggle Rat(ScaleBarSettings s)
        { ratioOpt = new OptionToggle(s.Ratio, "No", "Yes"); return ref ratioOpt; }
        static ref OptionInteger Evr(ScaleBarSettings s)
        { everyOpt = new OptionInteger(s.Every, 1, 100); return ref everyOpt; }
        static ref OptionDouble Siz(ScaleBarSettings s)
        { sizeOpt = new OptionDouble(s.Size, 0, double.MaxValue); return ref sizeOpt; }
        // Float is edited scaled by MarkKit.Mm, from 0 up.
        static ref OptionDouble Flt(ScaleBarSettings s)
        {
            // Float is shown multiplied by MarkKit.Mm and is divided by it again in Read, so the
            // stored value keeps its own scale.
            floatOpt = new OptionDouble(s.Float * MarkKit.Mm(RhinoDoc.ActiveDoc), 0, 1e12);
            return ref floatOpt;
        }
        static ref OptionInteger Div(ScaleBarSettings s)
        { divOpt = new OptionInteger(s.Divisions, 1, 100); return ref divOpt; }
        static ref OptionToggle Nic(ScaleBarSettings s)
        { niceOpt = new OptionToggle(s.Nice, "No", "Yes"); return ref niceOpt; }

        static void Read(GetPoint gp, int[] o, ScaleBarSettings set, RunMode mode)
        {
            // Outside an option result nothing changes, but the settings are still cleaned and
            // saved.
            if (gp.Result() == GetResult.Option)
            {
                int idx = gp.OptionIndex();
                // Options handled by SettingsOption are left to it and skip the command's own
                // options.
                if (!SettingsOption.Picked(gp, "ScaleBar", mode))
                {
                    // In the color list, entry 0 is ByLayer, entries 1 to ColorValues.Length map
                    // to ColorValues[ci − 1] (ci = 1 gives the first), and any later entry opens a
                    // color dialog, only when interactive.
                    if (idx == o[10])
                    {
                        int ci = gp.Option().CurrentListOptionIndex;
                        if (ci == 0) set.ByLayer = true;
                        else if (ci - 1 < MarkSettings.ColorValues.Length)
                        { set.ByLayer = false; set.Color = MarkSettings.ColorValues[ci - 1]; }
                        else
                        {
                            Color c = Color.FromArgb(set.Color);
                            // A cancelled dialog leaves both ByLayer and the color unchanged.
                            if (mode == RunMode.Interactive && global::Rhino.UI.Dialogs.ShowColorDialog(ref c))
                            { set.ByLayer = false; set.Color = c.ToArgb(); }
                        }
                    }
                    else if (idx == o[0]) set.StyleIndex = gp.Option().CurrentListOptionIndex;
                    else if (idx == o[1]) set.Divisions = divOpt.CurrentValue;
                    else if (idx == o[2]) set.Minor = minOpt.CurrentValue;
                    else if (idx == o[3]) set.Size = sizeOpt.CurrentValue;
                    else if (idx == o[4]) set.UnitIndex = gp.Option().CurrentListOptionIndex;
                    else if (idx == o[5]) set.Nice = niceOpt.CurrentValue;
                    else if (idx == o[6]) set.Labels = gp.Option().CurrentListOptionIndex;
                    else if (o[7] >= 0 && idx == o[7]) set.Every = everyOpt.CurrentValue;
                    else if (idx == o[8]) set.Ratio = ratioOpt.CurrentValue;
                    else if (idx == o[9]) set.Float = floatOpt.CurrentValue / MarkKit.Mm(RhinoDoc.ActiveDoc);
                }
            }
            set.Clean();
            set.Save();
        }

        static Curve Poly(Plane pl, double[][] p)  // plan xy -> 3d in the plane
        {
            // Two points make a single line; three or more make a polyline through them in order.
            if (p.Length == 2)
                return new LineCurve(pl.PointAt(p[0][0], p[0][1]), pl.PointAt(p[1][0], p[1][1]));
            return new PolylineCurve(Array.ConvertAll(p, delegate(double[] q)
                { return pl.PointAt(q[0], q[1]); }));
        }

        // Model units per page millimetre under a parallel detail of a layout, 0 elsewhere.
        static double ModelPerPage(RhinoDoc doc, RhinoView view)
        {
            try
            {
                DetailViewObject d = (view as RhinoPageView)?.ActiveDetail;
                // Perspective details and views without an active detail give 0, as there is no
                // fixed scale.
                if (d == null || !d.Viewport.IsParallelProjection) return 0;
                double real = d.DetailGeometry.PageToModelRatio;
                double mm = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters);
                double pmm = RhinoMath.UnitScale(doc.PageUnitSystem, UnitSystem.Millimeters);
                // mm and pmm convert model and page units to millimetres; with a model in metres,
                // a page in millimetres and a ratio of 10, this gives 1000 / (10 × 1) = 100.
                return real > 0 && pmm > 0 ? mm / (real * pmm) : 0;
            }
            catch (Exception) { return 0; }
        }
        static Guid Text(RhinoDoc doc, string s, Plane at, double height,
            TextJustification just, DimensionStyle style, ObjectAttributes attr)
        {
            var te = TextEntity.Create(s, at, style, false, 0, 0);
            if (te == null) return Guid.Empty;
            te.TextHeight = height;
            // DimensionScale 1.0 keeps the text at the given height whatever scale the style
            // carries.
            te.DimensionScale = 1.0;
            te.Justification = just;
            return doc.Objects.AddText(te, attr);
        }
        static int SolidPattern(RhinoDoc doc)
        {
            HatchPattern s = HatchPattern.Defaults.Solid;
            // An existing pattern with the solid pattern's name is reused, so repeated bars do not
            // add copies of the pattern.
            HatchPattern f = doc.HatchPatterns.FindName(s.Name);
            return f != null ? f.Index : doc.HatchPatterns.Add(s);
        }
    }
}
