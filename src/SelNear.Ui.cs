/*
 * Previews and edits the search distance for SelNear. SelNearPreview is built once from the
 * reference objects and collects anchor points and curves. Each call to its Set clamps the radius,
 * rebuilds the box the view must include and refreshes the offset curves, and DrawForeground draws
 * circles, offsets and a labelled radius line from that state. SelNearWindow pairs a slider with a
 * numeric box, keeps the two in step and reports each new distance through its callback.
 * SelNearPage copies the stored distance and mark flag to and from SelNearSettings.Current.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Point = Rhino.Geometry.Point;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Anchor data is fixed at construction; only d, the box and the offsets change afterwards, and
    /// only through Set.
    /// </summary>
    internal sealed class SelNearPreview : DisplayConduit
    {
        private static readonly Color Hue = Color.FromArgb (40, 150, 220);

        private readonly RhinoDoc doc;
        private readonly double tol;
        private readonly Plane cplane;
        /// <summary>
        /// Each anchor gets a circle of radius d, and centers[0] also carries the radius line, so
        /// the first usable reference decides where the label sits.
        /// </summary>
        private readonly List<Point3d> centers = new List<Point3d> ();
        private readonly List<Curve> curves = new List<Curve> ();
        private readonly List<Curve> offsets = new List<Curve> ();
        private bool offsetsOff;
        private double d = double.NaN;
        /// <summary>
        /// Distance the current offsets were built for; it starts as NaN so the first Set never
        /// matches it.
        /// </summary>
        private double offsetD = double.NaN;
        private BoundingBox box = BoundingBox.Empty;

        public SelNearPreview (RhinoDoc doc, RhinoObject[] refs, double tol)
        {
            this.doc = doc;
            this.tol = tol;
            // Circles, offsets and the radius line all lie in this plane, taken once from the
            // active view, or world XY when no view is active.
            cplane = doc.Views.ActiveView != null ? doc.Views.ActiveView.ActiveViewport.ConstructionPlane () : Plane.WorldXY;
            foreach (var r in refs) {
                var g = r.Geometry;
                var bb = g.GetBoundingBox (true);
                // Point geometry is tested first, then block instances by object type, then
                // curves; other geometry with a valid box adds its centre, and geometry with an
                // invalid box adds nothing.
                var pt = g as Point;
                if (pt != null) {
                    centers.Add (pt.Location);
                } else if (r is InstanceObject inst) {
                    centers.Add (inst.InsertionPoint);
                } else if (g is Curve crv) {
                    curves.Add (crv);
                    centers.Add (crv.PointAtStart);
                    // A closed curve's end equals its start, so it is not added twice.
                    if (!crv.IsClosed) centers.Add (crv.PointAtEnd);
                    if (bb.IsValid) centers.Add (bb.Center);
                } else if (bb.IsValid) {
                    centers.Add (bb.Center);
                }
            }
        }

        public void Set (double distance)
        {
            // Negative input becomes 0, so Set(-5) still draws the points and radius line but no
            // circles.
            d = Math.Max (0.0, distance);
            // The box is the union of every anchor and every curve box, each inflated by d; with d
            // = 10, an anchor at the origin spans -10..10 on each axis, and CalculateBoundingBox
            // hands the box to the view so the preview is not clipped.
            box = BoundingBox.Empty;
            foreach (var c in centers) {
                var b = new BoundingBox (c, c);
                b.Inflate (d);
                box.Union (b);
            }
            foreach (var c in curves) {
                var b = c.GetBoundingBox (true);
                b.Inflate (d);
                box.Union (b);
            }
            Offsets ();
        }

        //  曲線を内外へ d だけずらした線を目印につける。150 ms を超えたら以後は出さない。
        private void Offsets ()
        {
            // Offsets are rebuilt only when d changes, so repeated Set calls with the same value
            // do not offset again.
            if (offsetsOff || curves.Count == 0 || d == offsetD) return;
            offsets.Clear ();
            // offsetD is recorded before the size checks, so a radius at or below tolerance, or
            // more than 40 curves, leaves the list empty with no retry until d changes.
            offsetD = d;
            if (!(d > tol) || curves.Count > 40) return;
            var sw = System.Diagnostics.Stopwatch.StartNew ();
            foreach (var c in curves) {
                // Each curve is offset to both sides in the construction plane; one side can yield
                // several pieces or none, and null pieces are dropped.
                foreach (double s in new[] { d, -d }) {
                    try {
                        var r = c.Offset (cplane, s, tol, CurveOffsetCornerStyle.Sharp);
                        if (r != null) offsets.AddRange (Array.FindAll (r, x => x != null));
                    } catch {
                        //  組めないとき点の円だけを目印に残す
                    }
                    // The time limit is checked only between offset calls, so a single slow call
                    // can run well past 150 ms before the preview gives up.
                    if (sw.ElapsedMilliseconds > 150) { offsetsOff = true; offsets.Clear (); return; }
                }
            }
        }

        protected override void CalculateBoundingBox (CalculateBoundingBoxEventArgs e)
        {
            // An empty box, as before the first Set, adds nothing to the view's extents.
            if (box.IsValid) e.IncludeBoundingBox (box);
        }

        protected override void DrawForeground (DrawEventArgs e)
        {
            // Before the first Set, d is NaN and nothing is drawn.
            if (double.IsNaN (d) || centers.Count == 0) return;
            var pipe = e.Display;
            //  半径 0 のときも点と線は出す。
            if (d > 0) {
                foreach (var c in centers) {
                    // Plane is a struct, so moving this copy's origin leaves cplane untouched.
                    var pl = cplane;
                    pl.Origin = c;
                    pipe.DrawCircle (new Circle (pl, d), Hue, 1);
                }
            }
            foreach (var oc in offsets) pipe.DrawCurve (oc, Hue, 1);
            //  半径を引いた線。
            var a = centers [0];
            // The radius line runs from the first anchor along the plane's X axis; with d = 0 both
            // ends coincide.
            var b = a + cplane.XAxis * d;
            pipe.DrawLine (a, b, Hue, 2);
            pipe.DrawPoint (a, PointStyle.RoundSimple, 4, Hue);
            pipe.DrawPoint (b, PointStyle.RoundSimple, 4, Hue);
            // Model display precision is held to 0..6 decimals, so precision 3 and d = 12.5 show R
            // = 12.500.
            int acc = Math.Max (0, Math.Min (6, doc.ModelDistanceDisplayPrecision));
            pipe.Draw2dText ("R = " + d.ToString ("F" + acc.ToString (), CultureInfo.InvariantCulture),
                Hue, (a + b) / 2, true, 14);
        }
    }

    /// <summary>
    /// The slider covers 0..max in Steps increments, while the stepper accepts values up to 1e12.
    /// </summary>
    public sealed class SelNearWindow : Popup
    {
        private const int Steps = 1000;
        private readonly Slider slider = new Slider { MinValue = 0, MaxValue = Steps, Width = 154 };
        private readonly NumericStepper box = new NumericStepper { MinValue = 0, MaxValue = 1e12, Width = 80 };
        private readonly Action<double> onChange;
        private readonly double max;
        /// <summary>
        /// Set while Take writes to the controls, so the ValueChanged events that those writes
        /// raise return at once instead of feeding back.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Last accepted distance, never negative; onChange fires only when it changes.
        /// </summary>
        public double Distance { get; private set; }

        public SelNearWindow (double distance, double max, int decimals, Action<double> onChange)
        {
            this.onChange = onChange;
            this.max = max;
            box.DecimalPlaces = decimals;
            Distance = Math.Max (0.0, distance);
            // The controls are filled before the handlers are attached, so building the window
            // fires no onChange.
            slider.Value = ToStep (Distance);
            box.Value = Distance;

            // A slider step maps linearly back to distance: with max = 500, step 250 gives 125, so
            // slider distances move in steps of max/1000.
            slider.ValueChanged += (s, e) => Guard (() => Take (slider.Value * max / Steps, false));
            // typed = true keeps Take from writing the value back into the box being edited.
            box.ValueChanged += (s, e) => Guard (() => Take (box.Value, true));

            var ok = PanelKit.Button ("OK");
            ok.Click += (s, e) => Guard (() => Close (true));

            var row = new TableLayout { Spacing = new Eto.Drawing.Size (6, 0) };
            row.Rows.Add (new TableRow (new TableCell (slider, true), box));
            var panel = new TableLayout ();
            panel.Rows.Add (new TableRow (Caption (T ("基準からの距離", "Distance from the references"))));
            panel.Rows.Add (new TableRow (row));
            panel.Rows.Add (new TableRow (Note (T ("動かすと選ばれるものがその場で変わる。数値は範囲を超えて打ち込める", "the selection follows the slider; a typed value may go past its end"), 240)));

            Build ("SelNear", panel, ok, slider);
        }

        private int ToStep (double v)
        {
            // A zero, negative or NaN max pins the slider at 0.
            if (!(max > 0)) return 0;
            // The ratio is clamped to [0, 1]: with max = 500, v = 800 gives step 1000, so the
            // slider rests at its end while the box shows 800.
            return (int) Math.Round (Math.Max (0.0, Math.Min (1.0, v / max)) * Steps);
        }

        private void Take (double v, bool typed)
        {
            if (busy) return;
            // NaN and infinity are ignored, not clamped.
            if (double.IsNaN (v) || double.IsInfinity (v)) return;
            v = Math.Max (0.0, v);
            busy = true;
            try {
                if (slider.Value != ToStep (v)) slider.Value = ToStep (v);
                if (!typed && Math.Abs (box.Value - v) > 1e-12) box.Value = v;
            } finally {
                busy = false;
            }
            // Echoed events and repeated values stop here, so onChange runs once for each real
            // change.
            if (v == Distance) return;
            Distance = v;
            onChange?.Invoke (v);
        }
    }

    public sealed class SelNearPage : SettingsPage
    {
        private NumberPick dist;
        private CheckBox mark;

        public override string Title { get => T ("SelNear 設定", "SelNear Settings"); }
        public override void Concept (Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p) { Bands.ZSelNear (g, r, p); }
        protected override Control Create ()
        {
            dist = Number (new double[] { 100, 1000, 5000 }, new[] { "100", "1000", "5000" }, 0, 1e12, false, 70);
            mark = new CheckBox ();
            var layout = Body ();
            layout.Rows.Add (new TableRow (Caption (T ("距離", "Distance"), true), dist));
            layout.Rows.Add (new TableRow (null, Check (mark, T ("距離のドットを ○Near に置く", "put a distance dot on ○Near (Mark)"))));
            layout.Rows.Add (new TableRow (null, Note (T ("基準のオブジェクトから距離以内にある見えているオブジェクトをすべて選択 (基準自身は除く)", "selects every visible object within Distance of the references (not the references)"))));
            return layout;
        }

        protected override void Fill ()
        {
            var set = SelNearSettings.Current;
            dist.Value = set.Distance;
            mark.Checked = set.Mark;
        }

        protected override void Changed ()
        {
            var set = SelNearSettings.Current;
            set.Distance = dist.Value;
            // Checked is a nullable bool, and only a true tick stores true.
            set.Mark = mark.Checked == true;
            set.Clean ();
            set.Save ();
        }

        protected override void Reset () { SelNearSettings.Current.Reset (); }
    }
}
