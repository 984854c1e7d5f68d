/*
 * Draws small before-and-after pictures, one per command. Each method gets a left and a right
 * rectangle from Ck.Halves with a Japanese and an English caption, then runs the same loop over
 * both panels. The loop draws a shared base scene and adds accent marks only when the panel is the
 * right one. Where a picture follows the user's options, the method reads CenterPointSettings,
 * FlareSettings, GatherSettings or HomeSettings inside a try/catch, so a failed read keeps the
 * built-in defaults and the picture is still drawn. No state is kept between calls, so the methods
 * can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;

namespace Obvitix.Tools.Rhino
{
    // One vignette per tab, pointed at what each command works on.
    internal static partial class Bands
    {
        // "1. One object"
        private static void BPin(Graphics g, RectangleF r, Palette p)
        {
            RectangleF left, right;
            Ck.Halves(g, r, p, T("選択したオブジェクト", "the selection"), T("中心に点を置く", "a point at the centre"), out left, out right);
            // The halves are told apart only by comparing each panel with left or right using ==.
            // Every other step is drawn the same on both.
            foreach (var part in new RectangleF[] { left, right })
            {
                Ck.View view = Ob(part, -0.1, -0.1, 0, 3.0, 1.0, 1.1, 4);
                Eto.Drawing.Color col = (part == left) ? Ink(p) : Fa(p);
                Ground(g, view, p, -0.1, -0.1, 3.0, 1.0, 0);
                // The three boxes use the same corner pairs (min x, y, z then max x, y, z) that
                // the marks below copy. If a box moves here, its tuple on the right must move with
                // it.
                Ck.Solid(g, view, col, 0.1, 0.1, 0, 0.8, 0.7, 0.6, false);
                Ck.Solid(g, view, col, 1.2, 0.3, 0, 1.8, 0.9, 1.0, false);
                Ck.Solid(g, view, col, 2.2, 0.0, 0, 2.9, 0.6, 0.4, false);
                if (part == right)
                {
                    int at = 0; bool each = false;
                    // If the settings cannot be read, at stays 0 and each stays false, so the
                    // picture shows one mark at the centre of the whole selection.
                    try { var s = CenterPointSettings.Current; at = s.At; each = s.Each; } catch { }
                    // With each set, every box gets its own mark. Otherwise one box spans all
                    // three: x 0.1 to 2.9, y 0 to 0.9, z 0 to 1.0, which are the smallest and
                    // largest corners of the three boxes.
                    var marks = each
                        ? new (double, double, double, double, double, double)[] { (0.1, 0.1, 0, 0.8, 0.7, 0.6), (1.2, 0.3, 0, 1.8, 0.9, 1.0), (2.2, 0.0, 0, 2.9, 0.6, 0.4) }
                        : new (double, double, double, double, double, double)[] { (0.1, 0, 0, 2.9, 0.9, 1.0) };
                    foreach (var m in marks)
                    {
                        // at == 1 puts the mark on the bottom face instead of at mid-height. For
                        // the combined box the mark is at (1.5, 0.45, 0.5) by default and at (1.5,
                        // 0.45, 0) with at == 1.
                        var pin = view.P((m.Item1 + m.Item4) / 2, (m.Item2 + m.Item5) / 2, at == 1 ? m.Item3 : (m.Item3 + m.Item6) / 2);
                        Ck.Ring(g, Ac, 1.3f, pin, 5f);
                        Ck.Pin(g, pin);
                    }
                }
            }
        }

        // Stacked control points.
        private static void BDoubles(Graphics g, RectangleF r, Palette p)
        {
            RectangleF left, right;
            Ck.Halves(g, r, p, T("制御点のあるオブジェクト", "curves and surfaces"), T("重なった制御点", "stacked control points"), out left, out right);
            foreach (var part in new RectangleF[] { left, right })
            {
                // pts[2] and pts[3] are the same point. That repeated control point is the stack
                // the right panel circles and labels.
                PointF[] pts = new PointF[] { Pt(part, 0.05F, 0.80F), Pt(part, 0.22F, 0.15F), Pt(part, 0.45F, 0.55F), Pt(part, 0.45F, 0.55F), Pt(part, 0.70F, 0.10F), Pt(part, 0.95F, 0.70F) };
                Ck.Poly(g, Fa(p), 1.30F, pts, false, true);
                // The spline passes through the first, third and last control points, with two
                // extra points in between. Only the polyline above shows all six.
                Ck.Spline(g, Ink(p), 1.30F, new PointF[] { pts[0], Pt(part, 0.20F, 0.42F), pts[2], Pt(part, 0.70F, 0.35F), pts[5] });
                foreach (var q in pts) Ck.Dot(g, (part == left) ? Ink(p) : Fa(p), q, 2);
                if (part == right)
                {
                    Ck.Ring(g, Ac, 1.3f, pts[2], 6f);
                    Ck.Pin(g, pts[2]);
                    // The count is written 9 units right of and 2 units below the stacked point,
                    // so it clears the ring.
                    Ck.Caption(g, Ac, "× 2", new PointF(pts[2].X + 9, pts[2].Y + 2));
                }
            }
        }

        // Only what is in view — §2
        private static void BOnscreen(Graphics g, RectangleF r, Palette p)
        {
            RectangleF left, right;
            Ck.Halves(g, r, p, T("選択したオブジェクト", "the selection"), T("画面内だけ残す", "only what is in view"), out left, out right);
            // Each tuple is x fraction, y fraction, shape index, and whether the dot counts as in
            // view. The flag is set by hand and not worked out from the frame, so moving a dot or
            // the frame means checking its flag.
            var dotsB = new (float, float, int, bool)[] { (0.30F, 0.30F, 0, true), (0.50F, 0.65F, 1, true), (0.68F, 0.30F, 2, true), (0.06F, 0.75F, 1, false), (0.92F, 0.20F, 0, false), (0.90F, 0.80F, 3, false) };
            foreach (var part in new RectangleF[] { left, right })
            {
                // The frame covers 17% to 81% of the panel's width and 8% to 92% of its height.
                var field = new RectangleF(part.X + part.Width * 0.17F, part.Y + part.Height * 0.08F, part.Width * 0.64F, part.Height * 0.84F);
                Ck.Box(g, Fa(p), 1.30F, field);
                // Each corner carries the x and y signs that point into the frame. For the
                // top-right corner (-1, 1), the two 7-unit ticks run left and down.
                foreach (var cn in new (float, float, int, int)[] { (field.Left, field.Top, 1, 1), (field.Right, field.Top, -1, 1), (field.Left, field.Bottom, 1, -1), (field.Right, field.Bottom, -1, -1) })
                {
                    Ck.Line(g, Fa(p), 1.30F, cn.Item1, cn.Item2, cn.Item1 + 7 * cn.Item3, cn.Item2);
                    Ck.Line(g, Fa(p), 1.30F, cn.Item1, cn.Item2, cn.Item1, cn.Item2 + 7 * cn.Item4);
                }
                // Shape size follows the panel height, at 11%, so the picture scales with the tab.
                float unitsB = part.Height * 0.11F;
                foreach (var dd in dotsB)
                {
                    // On the right only flagged dots take the accent; dots outside the frame fade.
                    var col = (part == left) ? Ink(p) : (dd.Item4 ? Ac : Fa(p));
                    Ck.Poly(g, col, 1.30F, ShapeB(dd.Item3, Pt(part, dd.Item1, dd.Item2), unitsB), true);
                }
            }
        }

        // "The design, not the background" — §3
        private static void BSelInk(Graphics g, RectangleF r, Palette p)
        {
            // A click marked where the pointer is and picked one thing out of the lot,
            // so on this tab the click is what the eye has to be led to.
            RectangleF left, right;
            Ck.Halves(g, r, p, T("1 つクリック", "click one"), T("同じ印刷色を選ぶ", "same print colour selected"), out left, out right);
            var ink3 = Eto.Drawing.Color.FromArgb(220, 70, 60, 255);
            var accI = Eto.Drawing.Color.FromArgb(60, 160, 90, 255);
            var ink4 = Eto.Drawing.Color.FromArgb(215, 160, 40, 255);
            // Three of the six shapes use ink3. These are the ones the right panel boxes as
            // sharing the clicked shape's print colour.
            var dotsC = new (float, float, int, Eto.Drawing.Color)[] { (0.10F, 0.30F, 0, ink3), (0.30F, 0.72F, 1, accI), (0.45F, 0.25F, 2, ink3), (0.62F, 0.68F, 3, ink4), (0.78F, 0.28F, 1, accI), (0.92F, 0.72F, 0, ink3) };
            // The size comes from the left panel alone and is used for both halves.
            float unitsC = left.Height * 0.12F;
            foreach (var part in new RectangleF[] { left, right })
            {
                foreach (var dd in dotsC)
                {
                    var at = Pt(part, dd.Item1, dd.Item2);
                    // On the right, every shape whose colour is not ink3 is faded. Colours are
                    // compared by value, so another colour with the same components would count as
                    // a match.
                    Ck.Poly(g, (part == right && dd.Item4 != ink3) ? Fa(p) : dd.Item4, 1.30F, ShapeB(dd.Item3, at, unitsC), true);
                    // The highlight box pads the shape by 5 units on each side. With unitsC = 12
                    // it is 34 units square, centred on the dot.
                    if (part == right && dd.Item4 == ink3)
                        Ck.Box(g, Ac, 1.30F, new RectangleF(at.X - unitsC - 5, at.Y - unitsC - 5, 2 * unitsC + 10, 2 * unitsC + 10), true);
                }
            }
            // The click is drawn once, on the left, at (0.45, 0.25). Those are the coordinates of
            // the third dot, an ink3 shape, so the click lands on a member of the colour group.
            Click(g, Pt(left, 0.45F, 0.25F), 5);
        }

        // "A band of faces" — §4
        private static void BSides(Graphics g, RectangleF r, Palette p)
        {
            RectangleF left, right;
            Ck.Halves(g, r, p, T("面の集まり", "faces"), T("辺の数で選ぶ", "picked by edge count"), out left, out right);
            // The mesh is 5 cells across and 3 down, so there are 6 vertical and 4 horizontal grid
            // lines.
            int colsD = 5;
            int rowsD = 3;
            foreach (var part in new RectangleF[] { left, right })
            {
                var sq = new RectangleF(part.X + part.Width * 0.08F, part.Y + 2, part.Width * 0.84F, part.Height - 4);
                // QC turns a grid corner index into a point in sq. cx runs 0 to colsD and cy runs
                // 0 to rowsD, and the sums are done in float so no cell width is rounded.
                PointF QC(int cx, int cy) { return new PointF(sq.X + sq.Width * cx / colsD, sq.Y + sq.Height * cy / rowsD); }
                var tris = new List<PointF[]>();
                // Cells (1, 0) and (3, 2) are each cut into two triangles along the diagonal from
                // (cx, cy) to (cx+1, cy+1). These are the three-sided faces the right panel picks.
                foreach (var tp in new (int, int)[] { (1, 0), (3, 2) })
                {
                    int cx = tp.Item1; int cy = tp.Item2;
                    tris.Add(new PointF[] { QC(cx, cy), QC(cx + 1, cy), QC(cx + 1, cy + 1) });
                    tris.Add(new PointF[] { QC(cx, cy), QC(cx + 1, cy + 1), QC(cx, cy + 1) });
                }
                var on = (part == left) ? Ink(p) : Fa(p);
                // Vertical edges come first, one segment per row, so the grid is built from unit
                // segments and not from long lines.
                for (int cx2 = 0; cx2 <= colsD; cx2++)
                    for (int cy2 = 0; cy2 < rowsD; cy2++)
                        Ck.Line(g, on, 1.30F, QC(cx2, cy2), QC(cx2, cy2 + 1));
                for (int cy3 = 0; cy3 <= rowsD; cy3++)
                    for (int cx3 = 0; cx3 < colsD; cx3++)
                        Ck.Line(g, on, 1.30F, QC(cx3, cy3), QC(cx3 + 1, cy3));
                // The left panel adds only a line from each triangle's first corner to its last.
                // The right hatches and outlines every triangle in the accent colour.
                foreach (var tri in tris)
                    if (part == left) Ck.Line(g, on, 1.30F, tri[0], tri[2]);
                    else
                    {
                        Ck.Hatch(g, Ac, tri, 3.5f);
                        Ck.Poly(g, Ac, 1.30F, tri, true);
                    }
            }
        }

        // "Everything else" — §5
        private static void BOthers(Graphics g, RectangleF r, Palette p)
        {
            RectangleF left, right;
            Ck.Halves(g, r, p, T("1 つ選択", "one selected"), T("そのレイヤーの残り", "the rest of its layer"), out left, out right);
            float unitsE = left.Height * 0.11F;
            foreach (var part in new RectangleF[] { left, right })
            {
                // A dashed rule at 52% of the height divides the top row of shapes from the bottom
                // row.
                float sy = part.Y + part.Height * 0.52F;
                Ck.Line(g, Fa(p), 1.30F, part.X, sy, part.Right, sy, true);
                for (int k = 0; k < 4; k++)
                {
                    var top = Pt(part, 0.14F + 0.24F * k, 0.25F);
                    var bot = Pt(part, 0.14F + 0.24F * k, 0.78F);
                    // The top row shares one shape. Left accents only the first (the one
                    // selected), and right reverses that, accenting the other three and fading the
                    // first.
                    var ct = (part == left) ? (k == 0 ? Ac : Ink(p)) : (k == 0 ? Fa(p) : Ac);
                    Ck.Poly(g, ct, 1.30F, ShapeB(0, top, unitsE), true);
                    // The bottom row uses a different shape at 80% size. It is never accented,
                    // which shows that only the top shape's group is chosen.
                    Ck.Poly(g, (part == left) ? Ink(p) : Fa(p), 1.30F, ShapeB(1, bot, unitsE * 0.8F), true);
                }
            }
        }

        // "Join the seam" — §6
        private static void BSeam(Graphics g, RectangleF r, Palette p)
        {
            // The rising sheet.
            Func<double, double, global::Rhino.Geometry.Point3d> Rise = (z, y) => new global::Rhino.Geometry.Point3d(1.8 + 0.5 * z, y, z);
            // Rise leans the second sheet so x = 1.8 + 0.5z. It reaches the ground plane at x =
            // 1.8, and at z = 0.4 and 1 it sits at x = 2.0 and 2.3.
            RectangleF left, right;
            Ck.Halves(g, r, p, T("トリムされた 2 面", "two trimmed surfaces"), T("出会う線", "where they would meet"), out left, out right);
            foreach (var part in new RectangleF[] { left, right })
            {
                var view = Ob(part, 0, 0, 0, 2.6, 1.6, 1.0, 4);
                Ck.Poly3(g, view, Ink(p), new[] { new global::Rhino.Geometry.Point3d(0, 0, 0), new global::Rhino.Geometry.Point3d(1.1, 0, 0), new global::Rhino.Geometry.Point3d(1.1, 1.6, 0), new global::Rhino.Geometry.Point3d(0, 1.6, 0) }, true);
                Ck.Poly3(g, view, Ink(p), new[] { Rise(0.4, 0), Rise(1, 0), Rise(1, 1.6), Rise(0.4, 1.6) }, true);
                if (part != left)
                {   // The half-open joint: both sheets carried on, dashed, to the line where they would meet.
                    foreach (var y in new[] { 0.0, 1.6 })
                    {
                        // The flat sheet stops at x = 1.1 and is carried on, dashed, to x = 1.8.
                        // The rising sheet is carried from z = 0.4 down to z = 0, which is also x
                        // = 1.8. Both extensions end on the accent line drawn next.
                        Ck.Poly3(g, view, Fa(p), new[] { new global::Rhino.Geometry.Point3d(1.1, y, 0), new global::Rhino.Geometry.Point3d(1.8, y, 0) }, false, true);
                        Ck.Poly3(g, view, Fa(p), new[] { Rise(0.4, y), Rise(0, y) }, false, true);
                    }
                    Ck.Line(g, Ac, 1.30F, view.P(1.8, 0, 0), view.P(1.8, 1.6, 0));
                    Ck.Pin(g, view.P(1.8, 0, 0));
                    Ck.Pin(g, view.P(1.8, 1.6, 0));
                }
            }
        }

        // "The spreading stroke" — §8
        private static void BFlare(Graphics g, RectangleF r, Palette p)
        {
            RectangleF left, right;
            Ck.Halves(g, r, p, T("1 本の曲線", "a curve"), T("だんだん広がるオフセット", "an offset that widens"), out left, out right);
            foreach (var part in new RectangleF[] { left, right })
            {
                // wn is the number of smoothed points. The offset profile is indexed by the same
                // count, so each offset point pairs with one curve point.
                var wv = Ck.Smooth(new PointF[] { Pt(part, 0.04F, 0.72F), Pt(part, 0.35F, 0.50F), Pt(part, 0.65F, 0.62F), Pt(part, 0.96F, 0.30F) }, 10);
                Ck.Poly(g, Ink(p), 1.30F, wv);
                if (part == left) continue;
                int wn = wv.Count;
                double k = 1.0; double st = 0; bool smooth = false, both = false, flip = false;
                try
                {
                    var s = FlareSettings.Current;
                    // A width of 0 leaves k at 1. Any other width is divided by
                    // NoiseArt.UnitsPerMeter() first.
                    if (s.Width != 0) k = s.Width / Obvitix.Tools.Rhino.NoiseArt.UnitsPerMeter();
                    // Start is clamped to 0–100 and turned into a fraction, so 25 becomes 0.25.
                    st = Math.Max(0, Math.Min(100, s.Start)) / 100.0;
                    smooth = s.Ease == "smooth"; both = s.Both; flip = s.Flip;
                }
                catch { }
                // The final offset is 24 times k, held within ±30 and negated by flip. For example
                // k = 2 gives 48, which is cut to 30.
                float widen = (float)Math.Max(-30.0, Math.Min(30.0, 24.0 * k)) * (flip ? -1 : 1);
                // prof runs t from 0 at the first point to 1 at the last, smooths it with 3t² −
                // 2t³ when the ease is smooth, and scales from st·widen up to widen. With st =
                // 0.25 and widen = 24, linear gives 6, 15 and 24 at the start, middle and end.
                Func<int, float> prof = (i) =>
                {
                    var t = (double)i / (wn - 1);
                    if (smooth) t = t * t * (3 - 2 * t);
                    return (float)(widen * (st + (1 - st) * t));
                };
                // both adds a mirrored copy with the profile negated.
                foreach (var s2 in both ? new float[] { 1, -1 } : new float[] { 1 })
                {
                    var off = OffB(wv, (i) => s2 * prof(i));
                    Ck.Poly(g, Ac, 1.30F, off);
                    // The end ticks join the curve to its offset at both ends, so the widening
                    // reads at the ends.
                    Ck.Line(g, Fa(p), 1.30F, wv[wn - 1], off[wn - 1]);
                    Ck.Line(g, Fa(p), 1.30F, wv[0], off[0]);
                }
            }
        }

        // Pulled toward the centre — §7
        private static void BGather(Graphics g, RectangleF r, Palette p)
        {
            RectangleF left, right;
            Ck.Halves(g, r, p, T("散らばったオブジェクト", "scattered objects"), T("中心の方へ寄せる", "pulled toward the centre"), out left, out right);
            var scat = new (float, float)[] { (0.08F, 0.15F), (0.45F, 0.06F), (0.90F, 0.18F), (0.94F, 0.85F), (0.50F, 0.94F), (0.06F, 0.82F) };
            float half = 5f;
            float amt = 0.5f; bool atPt = false; bool outw = false;
            try
            {
                var gs = GatherSettings.Current;
                // Amount is clamped to 0–100 and becomes 0 to 1. The default 0.5 moves each box
                // halfway.
                amt = Math.Max(0, Math.Min(100, gs.Amount)) / 100f;
                atPt = gs.Center == "point";
                outw = gs.Direction == "Out";
            }
            catch { }
            foreach (var part in new RectangleF[] { left, right })
            {
                // The centre leaves the middle only on the right panel and only when gathering
                // toward a picked point.
                var C = (part == right && atPt) ? Pt(part, 0.3F, 0.62F) : Pt(part, 0.5F, 0.5F);
                Ck.Line(g, Fa(p), 1.30F, C.X - 4, C.Y, C.X + 4, C.Y);   // the centre
                Ck.Line(g, Fa(p), 1.30F, C.X, C.Y - 4, C.X, C.Y + 4);
                if (part == right && atPt) Ck.Pin(g, C);
                foreach (var sc in scat)
                {
                    var from = Pt(part, sc.Item1, sc.Item2);
                    // When pushing outward, the right panel first draws each box pulled in to C +
                    // (from − C)/(1 + amt). Then the outward move of amt lands the moved box back
                    // on the original spot. With amt = 0.5, a box 30 units from C is drawn at 20
                    // and moved to 30.
                    var to = (part == right && outw) ? new PointF(C.X + (from.X - C.X) / (1 + amt), C.Y + (from.Y - C.Y) / (1 + amt)) : from;
                    Ck.Box(g, (part == left) ? Ink(p) : Fa(p), 1.30F, new RectangleF(to.X - half, to.Y - half, 2 * half, 2 * half));
                    if (part == left) continue;
                    var to2 = outw ? -amt : amt;
                    // Amounts under 0.02 draw no arrow and no moved copy.
                    if (Math.Abs(to2) < 0.02f) continue;
                    var from2 = new PointF(to.X + (C.X - to.X) * to2, to.Y + (C.Y - to.Y) * to2);
                    // The arrow runs from the drawn box 70% of the way to the moved copy, so its
                    // head stops short of the accent box.
                    Ck.Arrow(g, Ac, 1.30F, to, new PointF(from2.X + (to.X - from2.X) * 0.3F, from2.Y + (to.Y - from2.Y) * 0.3F));
                    Ck.Box(g, Ac, 1.30F, new RectangleF(from2.X - half, from2.Y - half, 2 * half, 2 * half));
                }
            }
        }

        // "Blowing it up" — §9
        private static void BPuff(Graphics g, RectangleF r, Palette p)
        {
            // The film, and the dome it blows up.
            RectangleF left, right;
            Ck.Halves(g, r, p, T("閉じた曲線", "a closed curve"), T("膜を張って膨らます", "a film, inflated"), out left, out right);
            // The ring is an ellipse with semi-axes ra and rb. H is the dome's height scale.
            double ra = 1.0;
            double rb = 0.75;
            double H = 0.8;
            Func<int, global::Rhino.Geometry.Point3d> RingPoint = (i) =>
            {
                double t = i * 2 * Math.PI / 48;
                return new global::Rhino.Geometry.Point3d(ra * Math.Cos(t), rb * Math.Sin(t), 0);
            };
            // Taking 49 samples makes point 48 equal point 0 at angle 2π, so the ring closes.
            var ring2 = Enumerable.Range(0, 49).Select(RingPoint).ToList();
            foreach (var part in new RectangleF[] { left, right })
            {
                var view = VIsoB(part, -1.05, -0.80, 0, 1.05, 0.80, 0.85, 4);
                Ck.Poly3(g, view, Ink(p), ring2, true);
                if (part == left) continue;
                // Meridian sweeps phi from −π/2 to π/2 as i goes 0 to 24, and tilts the arc by a =
                // sy·π/6. With sy = 0, a is 0, so the arc lies in the x = 0 plane with y = ra·cos
                // φ and z = H·ra·sin φ.
                Func<double, int, PointF> Meridian = (sy, i) =>
                {
                    double a = (sy / 3) * Math.PI / 2;
                    var phi = (i / 24.0) * Math.PI - Math.PI / 2;
                    return view.P(H * Math.Sin(a), sy + (ra * Math.Cos(phi) - sy) * Math.Cos(a), H * Math.Cos(a) * ra * Math.Sin(phi));
                };
                // i from −2 to 2 gives five offsets in each direction: ±2rb/3, ±rb/3 and 0 across,
                // and the same in steps of ra/3 along.
                for (int i = -2; i <= 2; i++)
                {   // Meridians on the dome, across and along, so the shape reads.
                    var ym = i * rb / 3;
                    var xm = ra * Math.Sqrt(1 - (ym * ym) / (rb * rb));
                    Ck.Poly(g, Ac, 1.30F, Enumerable.Range(0, 25).Select(j => Meridian(ym, j)).ToList());
                    var x2 = i * ra / 3;
                    var ym2 = rb * Math.Sqrt(1 - (x2 * x2) / (ra * ra));
                    Ck.Poly(g, Ac, 1.30F, Enumerable.Range(0, 25).Select(j => Meridian(x2, j)).ToList());
                }
            }
        }

        // "Back to the world" — §10
        private static void BHome(Graphics g, RectangleF r, Palette p)
        {
            RectangleF left, right;
            Ck.Halves(g, r, p, T("遠くにあるオブジェクト", "objects far away"), T("原点に戻す", "back at the origin"), out left, out right);
            foreach (var part in new RectangleF[] { left, right })
            {
                var view = Ob(part, -0.6, -0.4, 0, 3.0, 1.3, 1.0, 4);
                Ck.Arrow(g, Fa(p), 1.30F, view.P(0, 0, 0), view.P(0.9, 0, 0));
                Ck.Arrow(g, Fa(p), 1.30F, view.P(0, 0, 0), view.P(0, 0.8, 0));
                Ck.Arrow(g, Fa(p), 1.30F, view.P(0, 0, 0), view.P(0, 0, 0.8));
                // The far box spans (1.9, 0.5, 0.25) to (2.7, 1.1, 0.85), so its bottom centre is
                // (2.3, 0.8, 0.25).
                Ck.Solid(g, view, (part == left) ? Ink(p) : Fa(p), 1.9, 0.5, 0.25, 2.7, 1.1, 0.85, false);
                if (part == left) continue;
                // Three pivots to bring to the origin: the bottom centre (the default), the
                // centre, or the lower corner.
                int pivot = 0; try { pivot = HomeSettings.Current.Pivot; } catch { }
                // The pivot picks which point of the moved copy sits on the origin. With 0 the
                // bottom centre does, so the box spans −0.4..0.4 by −0.3..0.3 and rests on z = 0.
                // With 1 the centre does, so z runs −0.3 to 0.3. With 2 the lower corner does, so
                // the box starts at the origin.
                double gx = pivot == 2 ? 0 : -0.4, gy = pivot == 2 ? 0 : -0.3, gz = pivot == 1 ? -0.3 : 0.0;
                Ck.Solid(g, view, Ac, gx, gy, gz, gx + 0.8, gy + 0.6, gz + 0.6, false);
                // here is the same pivot taken on the far box, and the dashed line shows how far
                // it moves to reach the origin.
                var here = pivot == 2 ? view.P(1.9, 0.5, 0.25) : (pivot == 1 ? view.P(2.3, 0.8, 0.55) : view.P(2.3, 0.8, 0.25));
                Ck.Dot(g, Ac, here, 2);
                Ck.Line(g, Ac, 1.30F, here, view.P(0, 0, 0), true);
                Ck.Pin(g, view.P(0, 0, 0));
            }
        }

        // "Every one counted" — §11
        private static void BNumber(Graphics g, RectangleF r, Palette p)
        {
            RectangleF left, right;
            Ck.Halves(g, r, p, T("選択したオブジェクト", "the selection"), T("位置の順に番号", "numbered by position"), out left, out right);
            // The order of this array is the numbering order: the top row left to right, then the
            // bottom row. Moving a box changes its number only if the array is reordered.
            var seven = new (float, float)[] { (0.10F, 0.25F), (0.40F, 0.20F), (0.70F, 0.28F), (0.92F, 0.22F), (0.20F, 0.75F), (0.55F, 0.78F), (0.85F, 0.72F) };
            float halfN = 7f;
            foreach (var part in new RectangleF[] { left, right })
            {
                for (int n = 0; n < seven.Length; n++)
                {
                    var at = Pt(part, seven[n].Item1, seven[n].Item2);
                    Ck.Box(g, Ink(p), 1.30F, new RectangleF(at.X - halfN, at.Y - halfN, 2 * halfN, 2 * halfN));
                    if (part == right)
                        Ck.Caption(g, Ac, (n + 1).ToString(), new PointF(at.X, at.Y - 7), 0.5F);
                }
            }
        }

        // "A number, as a dot"
        private static void BDotBox(Graphics g, RectangleF r, Palette p)
        {
            RectangleF left, right;
            Ck.Halves(g, r, p, T("1 つのオブジェクト", "one object"), T("幅×奥行×高さ のドット", "W x D x H as a dot"), out left, out right);
            foreach (var part in new RectangleF[] { left, right })
            {
                var view = Ob(part, -0.4, 0, 0, 2.6, 0.8, 1.0, 4);
                // The box is 1.2 by 0.8 by 0.7, which matches the fixed 1200×800×700 label shown
                // on the right.
                Ck.Solid(g, view, Ink(p), 0, 0, 0, 1.2, 0.8, 0.7, false);
                if (part == left) continue;
                // The leader starts at the centre of the top face and ends 30 units left of the
                // dot's anchor, so it does not run under the label.
                var face = view.P(0.6, 0.4, 0.7);
                var to = view.P(1.9, 0.4, 1.0);
                Ck.Line(g, Ac, 1.30F, face, new PointF(to.X - 30, to.Y));
                Ck.Pin(g, face);
                DotB(g, p, "1200×800×700", to);
            }
        }

        // "The length of a curve" — §6
        private static void BDotLength(Graphics g, RectangleF r, Palette p)
        {
            RectangleF left, right;
            Ck.Halves(g, r, p, T("曲線", "curves"), T("長さのドット", "each length as a dot"), out left, out right);
            foreach (var part in new RectangleF[] { left, right })
            {
                var a = Ck.Smooth(new PointF[] { Pt(part, 0.04F, 0.40F), Pt(part, 0.30F, 0.12F), Pt(part, 0.60F, 0.35F), Pt(part, 0.96F, 0.10F) }, 10);
                var b = new List<PointF> { Pt(part, 0.10F, 0.92F), Pt(part, 0.85F, 0.70F) };
                Ck.Poly(g, Ink(p), 1.30F, a);
                Ck.Poly(g, Ink(p), 1.30F, b);
                if (part == left) continue;
                PointF mid;
                // The values are fixed labels, not measured. Each is placed at the point AtB
                // returns for 0.5 along its curve, and the out value is not used.
                DotB(g, p, "2450", AtB(a, 0.5f, out mid));
                DotB(g, p, "1600", AtB(b, 0.5f, out mid));
            }
        }

        // "The distance between two points" — §6
        private static void BDotDistance(Graphics g, RectangleF r, Palette p)
        {
            RectangleF left, right;
            Ck.Halves(g, r, p, T("2 つの点", "two points"), T("距離のドット", "their distance as a dot"), out left, out right);
            foreach (var part in new RectangleF[] { left, right })
            {
                var a = Pt(part, 0.12F, 0.75F);
                var b = Pt(part, 0.88F, 0.25F);
                Ck.Dot(g, Ink(p), a, 3);
                Ck.Dot(g, Ink(p), b, 3);
                if (part == left) continue;
                Ck.Line(g, Ac, 1.30F, a, b, true);
                // The label sits at the midpoint of the two points.
                DotB(g, p, "3200", new PointF((a.X + b.X) / 2, (a.Y + b.Y) / 2));
            }
        }

        // "The angle between two lines" — §6
        private static void BDotAngle(Graphics g, RectangleF r, Palette p)
        {
            RectangleF left, right;
            Ck.Halves(g, r, p, T("2 本の直線", "two lines"), T("角度のドット", "the angle as a dot"), out left, out right);
            foreach (var part in new RectangleF[] { left, right })
            {
                var v = Pt(part, 0.20F, 0.88F);
                float len = part.Height * 0.85F;
                // The level leg is 1.5 times as long as the raised leg.
                var pa = new PointF(v.X + len * 1.5F, v.Y);             // level ground
                // 0.8726646259971648 is 50° in radians.
                var pb = new PointF(v.X + len * (float)Math.Cos(0.8726646259971648), v.Y - len * (float)Math.Sin(0.8726646259971648)); // 50 degrees up
                Ck.Line(g, Ink(p), 1.30F, v, pa);
                Ck.Line(g, Ink(p), 1.30F, v, pb);
                if (part == left) continue;
                float al = len * 0.45F;
                // The arc has 21 points from 0 to 50° at 45% of the leg length.
                var arc = Enumerable.Range(0, 21).Select(i =>
                {
                    double a = 0 + (0.8726646259971648 - 0) * i / 20;
                    return new PointF(v.X + al * (float)Math.Cos(a), v.Y - al * (float)Math.Sin(a));
                }).ToList();
                Ck.Poly(g, Ac, 1.30F, arc);
                double mid = (0 + 0.8726646259971648) / 2;
                // The label sits on the 25° bisector at 1.75 times the arc radius, outside the
                // arc.
                DotB(g, p, "50°", new PointF(v.X + al * 1.75F * (float)Math.Cos(mid), v.Y - al * 1.75F * (float)Math.Sin(mid)));
            }
        }
    }
}
