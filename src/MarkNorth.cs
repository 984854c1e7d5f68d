using System;
using System.Runtime.InteropServices;

using Obvitix.Kit;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

using static Obvitix.Kit.Lang;

namespace Obvitix.Tools.Rhino
{
    // MarkNorth: drops a north arrow flat where you click, in one of the built-in styles; north is world Y or the document's earth anchor.

    /// <summary>MarkNorth prompt: click spots for the same north arrow; Settings or the keyboard pick a style, size, N scale and North.</summary>
    [Guid("8f4d2b6a-5e19-4c73-a2d8-6b1e0c9f7a35")]
    public sealed class MarkNorthCommand : global::Rhino.Commands.Command
    {
        public override string EnglishName => "MarkNorth";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc))
                return Result.Cancel;
            var set = MarkNorthSettings.Current;
            var kit = new MarkKit.Opts(set, mode == RunMode.Scripted, EnglishName);
            var rec = new MarkOut(doc, "MarkNorth", set);
            // The command's own Settings tab, opened from the prompt.
            var popup = MarkPopup.Open(mode, new MarkNorthPage(), "MarkNorth", () => doc.Views.Redraw());
            try
            {
                for (;;)
                {
                    var gp = new GetPoint();
                    gp.SetCommandPrompt(rec.Marks == 0
                        ? T("方位記号を置く位置", "Where the north arrow goes")
                        : T("次の方位記号の位置 (Enter で終了)", "Next north arrow (Enter ends)"));
                    gp.AcceptNothing(true);
                    // These option values are rebuilt on every pass, so each one starts from the
                    // value stored in the settings.
                    var szVal = new OptionDouble(set.Size, 0, 1e12);
                    // The range matches the page's slider, which runs 30..300 in hundredths.
                    var nsVal = new OptionDouble(set.NScale, MarkNorthSettings.NMin, MarkNorthSettings.NMax);
                    var oStyle = gp.AddOptionList("Style", MarkNorthSettings.Styles, set.Style);
                    var oSize = gp.AddOptionDouble("Size", ref szVal);
                    var oNScale = gp.AddOptionDouble("NScale", ref nsVal);
                    var oUp = gp.AddOptionList("Up", MarkNorthSettings.Ups, set.Up);
                    kit.Add(gp);
                    // The preview builds the same shape as a real click does, using the live
                    // settings, so what the user sees is what gets placed.
                    MarkKit.Preview(gp, p => Make(p, North(doc, set), SizeAt(doc, p, set), set).Float(doc, set).All, System.Drawing.Color.DarkRed);

                    var get = gp.Get();
                    if (get == GetResult.Option)
                    {
                        var oi = gp.OptionIndex();
                        if (oi == oStyle)
                            set.Style = gp.Option().CurrentListOptionIndex;
                        else if (oi == oSize)
                            set.Size = szVal.CurrentValue;
                        else if (oi == oNScale)
                            set.NScale = nsVal.CurrentValue;
                        else if (oi == oUp)
                            set.Up = gp.Option().CurrentListOptionIndex;
                        // The shared options are handled after this command's own options, then
                        // the open Settings tab is refreshed to show the new values.
                        kit.Handle(gp);
                        popup?.Reload();
                        if (MarkPopup.Ended(popup))
                            break;
                        // Picking an option places nothing, so the loop asks for a point again.
                        continue;
                    }

                    // Enter, Escape or any other result ends placing.
                    if (get != GetResult.Point)
                        break;
                    var pt = gp.Point();
                    double size = SizeAt(doc, pt, set);
                    rec.Shape(Make(pt, North(doc, set), size, set), size);
                    doc.Views.Redraw();
                    if (MarkPopup.Ended(popup))
                        break;
                }
            }
            finally
            {
                // The finally block closes the popup and syncs the settings even when an exception
                // ends the loop.
                popup?.Done();
                kit.Sync();
            }
            // If nothing was placed, the command reports Cancel.
            return rec.Marks == 0 ? Result.Cancel : rec.Done(T("方位記号", "north arrow(s)"));
        }

        /// <summary>The arrow span in model units: the fixed size, or Auto (0) = 80 screen pixels here.</summary>
        private static double SizeAt(RhinoDoc doc, Point3d p, MarkNorthSettings set) =>
            set.Size > 0 ? set.Size : MarkKit.Pixels(doc, p, 80);

        /// <summary>North in the model: world Y, or with Up = Earth the document's model north flattened onto the ground
        /// (world Y again when that fails or has no horizontal part).</summary>
        private static Vector3d North(RhinoDoc doc, MarkNorthSettings set)
        {
            // Up index 1 is "Earth" in the page's list. Any other value uses world Y.
            if (set.Up == 1)
                try
                {
                    var n = doc.EarthAnchorPoint.ModelNorth;
                    // The Z part is dropped so the arrow lies flat. A north that points straight
                    // up or down has no horizontal part, so Unitize fails and the code falls back
                    // to world Y.
                    n.Z = 0;
                    if (n.Unitize())
                        return n;
                }
                catch { }
            return Vector3d.YAxis;
        }

        /// <summary>The mark as wires, fills and text all on one flat plane with north y and its center at c: the built-in arrows, roses,
        /// needles, crosses and rings, sized to size, with the N letter scaled by NScale.</summary>
        internal static MarkShape Make(Point3d c, Vector3d y, double size, MarkNorthSettings set)
        {
            // Turning y a quarter turn clockwise gives the x axis, so the plane is right-handed
            // with its normal on +Z: north (0,1) gives x = (1,0). The Z part of y is ignored, so y
            // is expected to be flat.
            var x = new Vector3d(y.Y, -y.X, 0); // perpendicular (cross y z, z=0)
            var pl = new Plane(c, x, y);
            double R = size / 2;
            // P takes coordinates in half-spans, so every shape below is drawn in a box from -1 to
            // 1 and scales with size. For example, size 10 gives R 5, and P(0, 1) lies 5 units
            // north of c.
            Func<double, double, Point3d> P = (u, v) => pl.PointAt(u * R, v * R);
            var s = new MarkShape { Normal = pl.ZAxis };
            // The N sits just past the tip at v = 1, so with bottom-center justification the
            // letter stands clear of the arrow's point.
            var nPlane = new Plane(P(0, 1.12), x, y);
            // A zero or negative NScale falls back to 1, so the letter never collapses to nothing.
            double ns = set.NScale > 0 ? set.NScale : 1; // the N label's own scale, beside the overall Size
            // For example, Size 10 at NScale 1 gives a letter 3.2 units tall, and NScale 2 gives
            // 6.4.
            double w = 0.32 * size * ns;                 // the N letter size (unchanged at NScale 1)

            switch (set.Style)
            {
                case 0: // Arrow: a filled dart with an N above it
                case 1: // Half: the same dart, filled on one half only
                {
                    var arrow = MarkKit.Poly(new[] { P(0, 1), P(.45, -1), P(0, -.55), P(-.45, -1) }, true);
                    s.Lines.Add(arrow);
                    if (set.Style == 0)
                        s.Fills.Add(arrow);
                    else
                        s.Fills.Add(MarkKit.Poly(new[] { P(0, 1), P(0, -.55), P(-.45, -1) }, true)); // one half only: tip down to the waist
                    s.Texts.Add(("N", nPlane, w, TextJustification.BottomCenter));
                    break;
                }
                case 2: // Circle: an N in a circle
                {
                    s.Lines.Add(MarkKit.Circle(pl, R));
                    var tag = MarkKit.Poly(new[] { P(0, 1.45), P(.24, .97), P(-.24, .97) }, true); // a small pointer above the circle
                    s.Lines.Add(tag);
                    s.Fills.Add(tag);
                    // This N is centred on the mark itself instead of sitting on nPlane above it.
                    // At NScale 1 it is 0.4 of size, so it fits inside the circle of radius R.
                    s.Texts.Add(("N", pl, 0.80 * R * ns, TextJustification.MiddleCenter));
                    break;
                }
                case 3: // Rose4: the four cardinal spokes
                case 4: // Rose8: plus the diagonals, odd ones shorter
                {
                    int n = set.Style == 3 ? 4 : 8;
                    const double d = 0.16; // the 8 spokes' shoulder radius, where each wedge widens most
                    for (int k = 0; k < n; k++)
                    {
                        // Spokes start at north (pi/2) and go clockwise. With n = 4 they fall on
                        // N, E, S and W, and with n = 8 the odd k are the diagonals.
                        double ang = System.Math.PI / 2 - 2 * System.Math.PI * k / n;
                        // Only the diagonals of the 8-point rose are shortened, to 0.6 of the
                        // radius. Every spoke of the 4-point rose is full length.
                        double rr = (k % 2 == 1 && n == 8) ? 0.6 : 1.0;
                        // Each shoulder lies half a spoke step to each side of its spoke, so
                        // neighbouring wedges meet at the shoulders with no gaps.
                        double da = System.Math.PI / n;
                        double dd = n == 8 ? d : 0.22; // the 4 spokes are cardinal, so a stouter shoulder fits them
                        Func<double, double, Point3d> V = (a, t) => P(t * System.Math.Cos(a), t * System.Math.Sin(a));
                        var tip = V(ang, rr);
                        var ccw = V(ang + da, dd);
                        var cw = V(ang - da, dd);
                        // Only the counter-clockwise half of each spoke is filled and the
                        // clockwise half is left open, which gives the rose its two-tone look.
                        var spoke = MarkKit.Poly(new[] { pl.Origin, tip, ccw }, true); // a filled wedge per spoke
                        s.Lines.Add(spoke);
                        s.Fills.Add(spoke);
                        s.Lines.Add(MarkKit.Poly(new[] { pl.Origin, tip, cw }, true));
                    }
                    s.Texts.Add(("N", nPlane, w, TextJustification.BottomCenter));
                    break;
                }
                case 6: // Needle: a compass needle, its north half filled and N
                {
                    var b = MarkKit.Poly(new[] { P(0, 1), P(.20, 0), P(-.20, 0) }, true);
                    s.Lines.Add(b);
                    s.Fills.Add(b);
                    s.Lines.Add(MarkKit.Poly(new[] { P(.2, 0), P(0, -1), P(-.2, 0) }, false)); // south half unfilled
                    s.Texts.Add(("N", nPlane, w, TextJustification.BottomCenter));
                    break;
                }
                case 7: // Cross: a circle and cross, arrow on north
                {
                    s.Lines.Add(MarkKit.Circle(pl, 0.70 * R));
                    s.Lines.Add(MarkKit.Poly(new[] { P(0, -1), P(0, 0.62) }, false));
                    s.Lines.Add(MarkKit.Poly(new[] { P(-1, 0), P(1, 0) }, false));
                    var head = MarkKit.Poly(new[] { P(0, 1), P(0.16, 0.62), P(-0.16, 0.62) }, true); // a small dart on the north end
                    s.Lines.Add(head);
                    s.Fills.Add(head);
                    s.Texts.Add(("N", new Plane(P(0, 1.30), x, y), w, TextJustification.BottomCenter));
                    break;
                }
                case 8: // Ring: a half-filled dart inside a circle
                {
                    s.Lines.Add(MarkKit.Circle(pl, R));
                    var ring = MarkKit.Poly(new[] { P(0, .9), P(.38, -.75), P(0, -.45), P(-.38, -.75) }, true);
                    s.Lines.Add(ring);
                    s.Fills.Add(MarkKit.Poly(new[] { P(0, .9), P(0, -.45), P(-.38, -.75) }, true)); // one half only, tip down to the waist
                    s.Texts.Add(("N", nPlane, w, TextJustification.BottomCenter));
                    break;
                }
                // Style 5 (Letter) has no case of its own and reaches this branch, as does any
                // other index not matched above.
                default: // Letter: a minimal N over a thin arrow
                {
                    s.Lines.Add(MarkKit.Poly(new[] { P(0, -1), P(0, 0.2) }, false)); // the thin shaft, tail to head
                    var head = MarkKit.Poly(new[] { P(0, 0.45), P(0.14, 0.15), P(-0.14, 0.15) }, true);
                    s.Lines.Add(head);
                    s.Fills.Add(head);
                    // This style uses a larger letter (0.45 of size) because the N is the main
                    // part of the mark. It sits at v = 0.6, just above the head.
                    s.Texts.Add(("N", new Plane(P(0, .6), x, y), 0.45 * size * ns, TextJustification.BottomCenter));
                    break;
                }
            }
            return s;
        }

    }

    /// <summary>The MarkNorth Settings tab: the drawn style, size, N size and north direction, beside the shared sections, conceptual thumbnails included.</summary>
    public sealed class MarkNorthPage : MarkPage
    {
        private RadioGrid style, up;
        private NumberPick size;
        /// <summary>
        /// The slider works in hundredths, so 30..300 stands for NScale 0.30..3.00.
        /// </summary>
        private readonly Eto.Forms.Slider nscale = new Eto.Forms.Slider { MinValue = 30, MaxValue = 300, Width = 200 }; // 0.30..3.00
        private readonly Eto.Forms.Label nscaleVal = new Eto.Forms.Label { Width = 44 };

        public override void Concept(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p) => Thumbs.NorthConcept(g, r, p);
        public override string Title => string.Format(T("{0} 設定", "{0} Settings"), "MarkNorth");
        protected override MarkSettings S => MarkNorthSettings.Current;
        protected override string Remark => T("クリックした所に方位記号を水平に置きます", "a north arrow lying flat where you click");
        protected override void Own(Eto.Forms.TableLayout t)
        {
            // The order of these names must match the Style case numbers in Make: Letter is 5,
            // Needle is 6, Cross is 7 and Ring is 8.
            style = Pick(new[] { "Arrow", "Half", "Circle", "Rose4", "Rose8", "Letter", "Needle", "Cross", "Ring" },
                new[] { T("塗った矢と N", "a filled dart and N"), T("半分塗った矢と N", "a half-filled dart and N"), T("円の中に N", "N inside a circle"),
                        T("4方位のコンパス", "a 4 point compass rose"), T("8方位のコンパス", "an 8 point compass rose"), T("細い矢と N だけ", "a minimal N over a thin arrow"),
                        T("北半分を塗った方位針", "a compass needle, north half filled"), T("円と十字、北に矢じり", "a circle and cross, a head on north"),
                        T("円の中に半分塗った矢", "a half-filled dart inside a ring") }, 0);
            style.Pictures(Thumbs.North);
            size = Number(new double[1], new[] { "Auto" }, 0, 1e12, false, 70);
            // The order must match North, where index 1 means Earth.
            up = Pick(new[] { "World Y", "Earth" }, new[] { T("ワールドの +Y が北", "world +Y is north"), T("文書の地球アンカーの北 (EarthAnchorPoint)", "the document's model north (EarthAnchorPoint)") }, 0);
            t.Rows.Add(new Eto.Forms.TableRow(Caption(T("形", "Style")), style));
            // Guard wraps the slider handler, so filling the page from code does not count as a
            // user edit.
            nscale.ValueChanged += (sender, ev) => Guard(() => { nscaleVal.Text = "x" + (nscale.Value / 100d).ToString("0.00"); Edited(); });
            t.Rows.Add(new Eto.Forms.TableRow(Caption(T("大きさ", "Size"), true), size));
            t.Rows.Add(new Eto.Forms.TableRow(Caption(T("N の大きさ", "N size")),
                new Eto.Forms.TableLayout(new Eto.Forms.TableRow(new Eto.Forms.TableCell(nscale, true), nscaleVal)) { Spacing = new Eto.Drawing.Size(6, 0) }));
            t.Rows.Add(new Eto.Forms.TableRow(Caption(T("北の向き", "Up")), up));
        }
        protected override void FillOwn()
        {
            var cur = MarkNorthSettings.Current;
            style.SelectedIndex = cur.Style; size.Value = cur.Size;
            nscale.Value = (int)System.Math.Round(cur.NScale * 100d); nscaleVal.Text = "x" + cur.NScale.ToString("0.00");
            up.SelectedIndex = cur.Up;
        }
        protected override void ChangedOwn()
        {
            var cur = MarkNorthSettings.Current;
            // An index of -1 (nothing selected) is stored as 0.
            cur.Style = System.Math.Max(0, style.SelectedIndex);
            cur.Size = size.Value;
            cur.NScale = nscale.Value / 100d;
            cur.Up = System.Math.Max(0, up.SelectedIndex);
        }
    }
}
