/*
 * Draws paired before-and-after illustrations for a command list, one private method per command.
 * Most methods call Ck.Halves to get two panels, A and B, each with a caption from T, then draw
 * the same base scene in both and add the result only in B. Several methods read the current
 * options from FoldSettings, LegendSettings, GapSettings or KinkSettings inside a try/catch; if
 * the read throws, they keep a default, so the picture follows the options when it can. The random
 * scatters use fixed seeds, so every redraw and both panels show the same points and only their
 * colouring differs.
 */
using System.Linq;

namespace Obvitix.Tools.Rhino
{
    // Illustrations for the command list.
    internal static partial class Bands
    {
        // ---- Construct ---------------------------------------------------------------

        // Fold — flat on a line, then folded over it.
        private static void CFold(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            Eto.Drawing.RectangleF A, B;
            Ck.Halves(g, r, p, T("板と折り線", "a sheet and a fold line"), T("線で折り曲げる", "folded along the line"), out A, out B);
            // The sheet runs 3 units along x and w along y, with the fold line at x0. The moving
            // strip from x0 to 3 is 1.2 long, which matches l, so the folded flap keeps its
            // length.
            double x0 = 1.8, w = 1.2, l = 1.2;
            // Default fold of 90 degrees, in radians, used when the settings can't be read.
            double angle = System.Math.PI / 2;
            bool copy = false;
            // The angle is clamped to -180..180 degrees before conversion. For example, 250
            // becomes 180, which is π. Any exception leaves both the angle and copy at their
            // defaults.
            try { var o = FoldSettings.Current; angle = System.Math.Max(-180, System.Math.Min(180, o.Angle)) * System.Math.PI / 180; copy = o.Copy; }
            catch { }
            foreach (var A2 in new[] { A, B })
            {
                var v = Ob(A2, 0, -0.1, 0, 3.1, 1.3, 1.15);
                // The dashed fold line runs from y -0.1 to 1.3, so it overhangs both edges of the
                // 1.2-wide sheet.
                Ck.Line(g, Ink(p), 1.3f, v.P(x0, -0.1, 0), v.P(x0, 1.3, 0), dashed: true);
                if (A2 == A)
                {
                    // Panel A shows the whole 3 × w sheet lying flat.
                    Ck.Poly3(g, v, Ink(p), new[] { new global::Rhino.Geometry.Point3d(0, 0, 0),
                        new global::Rhino.Geometry.Point3d(3, 0, 0), new global::Rhino.Geometry.Point3d(3, w, 0), new global::Rhino.Geometry.Point3d(0, w, 0) }, true, false);
                }
                else
                {
                    // The strip beyond the fold stays in ink when copy is set, as a kept original;
                    // otherwise it is drawn faded as the face that moved.
                    if (copy) Ck.Poly(g, Ink(p), 1.3f, new[] { v.P(x0, 0, 0), v.P(3, 0, 0), v.P(3, w, 0), v.P(x0, w, 0) }, false, false);
                    else Ck.Poly(g, Fa(p), 1.3f, new[] { v.P(x0, 0, 0), v.P(3, 0, 0), v.P(3, w, 0), v.P(x0, w, 0) }, false, true); // the old face showing through
                    // The part from 0 to x0 stays flat in the after state.
                    Ck.Poly3(g, v, Ink(p), new[] { new global::Rhino.Geometry.Point3d(x0, 0, 0),
                        new global::Rhino.Geometry.Point3d(0, 0, 0), new global::Rhino.Geometry.Point3d(0, w, 0), new global::Rhino.Geometry.Point3d(x0, w, 0) }, false, false);
                    // The flap's far edge. With the default π/2, cos is 0 and sin is 1, so dx =
                    // 1.8 and dz = 1.2 and the flap stands straight up. A negative angle gives a
                    // negative dz, which folds it below the sheet.
                    double dx = x0 + l * System.Math.Cos(angle), dz = l * System.Math.Sin(angle);
                    Ck.Poly(g, Ac, 1.3f, new[] { v.P(x0, 0, 0), v.P(dx, 0, dz), v.P(dx, w, dz), v.P(x0, w, 0) }, true);
                }
            }
        }

        // ---- Select ------------------------------------------------------------------

        private static void CSelNear(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            Eto.Drawing.RectangleF A, B;
            Ck.Halves(g, r, p, T("基準のオブジェクト", "the picked object"), T("距離内を選択", "all within the distance"), out A, out B);
            // Seed 7 gives the same 22 points on every draw, and both panels share them.
            var rnd = new System.Random(7);
            var pts = System.Linq.Enumerable.Range(0, 22).Select(_ => ((float)rnd.NextDouble(), (float)rnd.NextDouble())).ToList();
            foreach (var C in new[] { A, B })
            {
                // The picked object sits at the same spot in both panels, and the radius is 42% of
                // the panel height.
                var c = Pt(C, 0.45f, 0.5f);
                float radius = C.Height * 0.42f;
                CSq(g, Ink(p), 1.3f, c, 10, false);
                if (C == B) Ck.Ring(g, Ac, 1.3f, c, radius, radius, true);
                foreach (var (a, b) in pts)
                {
                    // Each fraction is pulled into an inner margin: x covers 0.04 to 0.96 and y
                    // covers 0.06 to 0.94 of the panel.
                    var q = Pt(C, 0.04f + 0.92f * a, 0.06f + 0.88f * b);
                    float d = (float)System.Math.Sqrt((q.X - c.X) * (q.X - c.X) + (q.Y - c.Y) * (q.Y - c.Y));
                    // Points within 9 of the centre are skipped, so they don't sit on the 10-wide
                    // square.
                    if (d < 9) continue;
                    // Panel A draws every point in ink. In B a point is accented only if it lies
                    // more than 3 inside the circle; otherwise it is faded. For example, with a
                    // height of 100 the radius is 42, so a point 40 away is faded.
                    if (C == A) Ck.Ring(g, Ink(p), 1.3f, q, 2.5f);
                    else if (d < radius - 3) Ck.Ring(g, Ac, 1.3f, q, 2.5f);
                    else Ck.Ring(g, Fa(p), 1.3f, q, 2.5f);
                }
            }
        }

        /// <summary>
        /// Sixteen scattered marks, with even indexes drawn as rings and odd ones as squares; index
        /// 0 is the picked object.
        /// </summary>
        private static void CSelSimilar(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            Eto.Drawing.RectangleF A, B;
            Ck.Halves(g, r, p, T("基準のオブジェクト", "the picked object"), T("似たものを全部選択", "all similar ones selected"), out A, out B);
            var rnd = new System.Random(11);
            // Seed 11 fixes the scatter. The third value is true for even i, giving 8 rings and 8
            // squares, and i = 0 is always a ring.
            var pts = System.Linq.Enumerable.Range(0, 16).Select(i => ((float)rnd.NextDouble(), (float)rnd.NextDouble(), i % 2 == 0)).ToList();
            foreach (var C in new[] { A, B })
                for (int i = 0; i < pts.Count; i++)
                {
                    var (a, b, lit) = pts[i];
                    var q = Pt(C, 0.08f + 0.84f * a, 0.12f + 0.76f * b);
                    bool picked = i == 0;
                    var on = lit && (picked || C == B) ? Ac : (picked ? Ac : Fa(p));
                    if (C == A && !picked) on = Ink(p);
                    if (lit) Ck.Ring(g, on, picked ? 1.3f : 1.3f, q, 4);
                    else CSq(g, C == B ? Fa(p) : Ink(p), 1.3f, q, 7, false);
                }
        }

        // ---- Arrange -----------------------------------------------------------------

        private static void CWeave(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            Eto.Drawing.RectangleF A, B;
            Ck.Halves(g, r, p, T("交差する 2 組の線", "two crossing sets"), T("編まれた帯", "woven strands"), out A, out B);
            foreach (var A2 in new[] { A, B })
            {
                // The strands fill the middle 56% of the panel width, inset 2 at the top and
                // bottom.
                var b = new Eto.Drawing.RectangleF(A2.X + A2.Width * 0.22f, A2.Y + 2, A2.Width * 0.56f, A2.Height - 4);
                // Four rows sit at 14%, 38%, 62% and 86% of the height, and five columns at 10% to
                // 90% of the width in steps of 20%.
                var rows = System.Linq.Enumerable.Range(0, 4).Select(i => b.Y + b.Height * (0.14f + 0.24f * i)).ToArray();
                var cols = System.Linq.Enumerable.Range(0, 5).Select(j => b.X + b.Width * (0.1f + 0.2f * j)).ToArray();
                if (A2 == A)
                {
                    // Panel A draws the plain crossing grid with no gaps.
                    foreach (var y in rows) L(g, p, new Eto.Drawing.PointF(b.X, y), new Eto.Drawing.PointF(b.Right, y));
                    foreach (var x in cols) L(g, p, new Eto.Drawing.PointF(x, b.Y), new Eto.Drawing.PointF(x, b.Bottom));
                }
                else
                {
                    // Under and over where two strands cross.
                    for (int i = 0; i < rows.Length; i++)
                    {
                        // Each row is drawn as separate segments, and x0 tracks where the next
                        // segment starts.
                        float x0 = b.X;
                        for (int j = 0; j < cols.Length; j++)
                        {
                            if ((i + j) % 2 != 1) continue;   // the row's strand runs over the column here
                            // At a crossing where i + j is odd, the row stops 4 short of the
                            // column and resumes 4 past it. For example, row 0 breaks at columns 1
                            // and 3.
                            La(g, new Eto.Drawing.PointF(x0, rows[i]), new Eto.Drawing.PointF(cols[j] - 4, rows[i]), false);
                            x0 = cols[j] + 4;
                        }
                        // The final segment runs to the right edge; a row with no breaks is one
                        // full line.
                        La(g, new Eto.Drawing.PointF(x0, rows[i]), new Eto.Drawing.PointF(b.Right, rows[i]), false);
                    }
                    // Columns break where i + j is even, which is exactly where rows are unbroken,
                    // so each crossing has one strand whole and one broken. Column 0, for example,
                    // breaks at rows 0 and 2.
                    for (int j = 0; j < cols.Length; j++)
                    {
                        float y0 = b.Y;
                        for (int i = 0; i < rows.Length; i++)
                        {
                            if ((i + j) % 2 != 0) continue;   // the column's strand runs over the row here
                            La(g, new Eto.Drawing.PointF(cols[j], y0), new Eto.Drawing.PointF(cols[j], rows[i] - 4), false);
                            y0 = rows[i] + 4;
                        }
                        La(g, new Eto.Drawing.PointF(cols[j], y0), new Eto.Drawing.PointF(cols[j], b.Bottom), false);
                    }
                }
            }
        }

        private static void CLegend(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            Eto.Drawing.RectangleF A, B;
            Ck.Halves(g, r, p, T("色分けされたレイヤー", "coloured layers"), T("色見本と名前の表", "swatch + name table"), out A, out B);
            // Panel A shows one shape in each of the four colours CSwatch[0..3], and the table in
            // B uses the same four.
            Ck.Poly(g, CSwatch[0], 1.3f, CUV(A, 0.1f, 0.15f, 0.45f, 0.15f, 0.45f, 0.85f, 0.1f, 0.85f), true);
            Ck.Ring(g, CSwatch[1], 1.3f, Pt(A, 0.7f, 0.3f), 10);
            Ck.Spline(g, CSwatch[2], 1.3f, CUV(A, 0.55f, 0.9f, 0.7f, 0.6f, 0.95f, 0.75f));
            Ck.Line(g, CSwatch[3], 1.3f, Pt(A, 0.05f, 0.5f), Pt(A, 0.95f, 0.5f));
            // The default is one column; the clamp below holds the value to 1..4.
            int cols = 1;
            try { cols = LegendSettings.Current.Columns; } catch { }
            cols = System.Math.Max(1, System.Math.Min(4, cols));
            // Ceiling of 4 / cols. One column gives 4 rows, 3 columns give 2 rows, and 4 columns
            // give 1 row.
            int rows = (4 + cols - 1) / cols;
            // Row height is B's height / 4.6, capped at 16.
            float rh = System.Math.Min(16, B.Height / 4.6f);
            // Column width is 94% of B split across the columns, but never more than 60% of B.
            // With one column the 60% cap wins.
            float cw = System.Math.Min(B.Width * 0.6f, B.Width * 0.94f / cols);
            // Swatch width is the smaller of 1.3 × the row height and 30% of the column width.
            float sw = System.Math.Min(rh * 1.3f, cw * 0.3f);
            // The grid is centred in B on both axes.
            var grid = new Eto.Drawing.RectangleF(B.X + (B.Width - cw * cols) / 2, B.Y + (B.Height - rh * rows) / 2, cw * cols, rh * rows);
            Ck.Box(g, Ac, 1.3f, grid);
            for (int i = 0; i < 4; i++)
            {
                // Entries fill down and then across. With cols = 3, rows = 2, entries 0 and 1 go
                // in column 0, entries 2 and 3 in column 1, and column 2 stays empty.
                int col = i / rows, row = i % rows;
                float x = grid.X + col * cw, y = grid.Y + row * rh;
                // Each cell below the top one draws the rule above it, so the box supplies the top
                // and bottom edges.
                if (row > 0) Ck.Line(g, Ac, 1.3f, x, y, x + cw, y);
                g.FillRectangle(CSwatch[i], new Eto.Drawing.RectangleF(x + 4, y + 3, sw, rh - 6));
                // A text line stands for the layer name. Its length is 60%, 70% or 80% of the
                // column by i % 3, so entries 0 and 3 match.
                Ck.Line(g, Ink(p), 1.3f, x + sw + 10, y + rh / 2, x + cw * (0.6f + 0.1f * (i % 3)), y + rh / 2);
                // The divider between swatch and name runs the full grid height, drawn once per
                // column from its top cell.
                if (row == 0) Ck.Line(g, Ac, 1.3f, x + sw + 7, grid.Y, x + sw + 7, grid.Bottom);
                // A separator line goes at the left of every column after the first.
                if (col > 0 && row == 0) Ck.Line(g, Ac, 1.3f, x, grid.Y, x, grid.Bottom);
            }
        }

        // ---- Inspect -----------------------------------------------------------------

        private static void CScaleBar(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            Eto.Drawing.RectangleF A, B;
            Ck.Halves(g, r, p, T("2 点をクリック", "click two points"), T("縮尺のバー", "a scale bar"), out A, out B);
            foreach (var Cc in new[] { A, B })
            {
                // Two faint boxes stand as scene objects, in the same place in both panels.
                Ck.Box(g, Fa(p), 1.3f, new Eto.Drawing.RectangleF(Cc.X + Cc.Width * 0.08f, Cc.Y + Cc.Height * 0.08f, Cc.Width * 0.3f, Cc.Height * 0.4f));
                Ck.Box(g, Fa(p), 1.3f, new Eto.Drawing.RectangleF(Cc.X + Cc.Width * 0.5f, Cc.Y + Cc.Height * 0.04f, Cc.Width * 0.38f, Cc.Height * 0.3f));
                // The two ends sit at 12% and 88% across, 78% down, so the bar in B spans the
                // points clicked in A.
                var x0 = Pt(Cc, 0.12f, 0.78f);
                var x1 = Pt(Cc, 0.88f, 0.78f);
                if (Cc == A)
                {
                    Click(g, x0, 5);
                    Click(g, x1, 5);
                }
                else
                {
                    // The bar is four equal cells, 5 high, sitting above the clicked line.
                    float h = 5, w = (x1.X - x0.X) / 4;
                    for (int i = 0; i < 4; i++)
                    {
                        var cell = new Eto.Drawing.RectangleF(x0.X + i * w, x0.Y - h, w, h);
                        // Cells 0 and 2 are filled; every cell is outlined.
                        if (i % 2 == 0) g.FillRectangle(Ac, cell);
                        Ck.Box(g, Ac, 1.3f, cell);
                    }
                    var lab = new[] { "0", "5", "10", "15", "20 m" };
                    // Only i = 0, 2 and 4 get labels, which puts "0", "10" and "20 m" at the left
                    // end, middle and right end, 14 above the bar.
                    for (int i = 0; i <= 4; i += 2) Ck.Caption(g, Ac, lab[i], new Eto.Drawing.PointF(x0.X + i * w, x0.Y - h - 14), 0.5f);
                }
            }
        }

        private static void CProbe(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            Eto.Drawing.RectangleF A, B;
            Ck.Halves(g, r, p, T("地形をクリック", "clicks on terrain"), T("高さと勾配を記入", "height and slope noted"), out A, out B);
            // One caption per probed spot, matched by index, so there can be no more spots than
            // captions.
            var heights = new[] { "+12.4  8%", "+9.1  15%" };
            foreach (var Cc in new[] { A, B })
            {
                var pin = Pt(Cc, 0.58f, 0.55f);
                // Four loops grow in size with i around pin, which serves as their shared centre.
                for (int i = 1; i <= 4; i++)
                    Ck.Poly(g, Fa(p), 1.3f, CLoop(pin, Cc.Width * 0.11f * i, Cc.Height * 0.12f * i, 0.08f, 3, i * 0.4f), true);
                var spots = CUV(Cc, 0.50f, 0.42f, 0.20f, 0.78f);
                for (int i = 0; i < spots.Count; i++)
                {
                    var hit = spots[i];
                    // Panel A shows only the click markers.
                    if (Cc == A) { Click(g, hit, 5); continue; }
                    Ck.Pin(g, hit);
                    // The arrow points from the spot directly away from pin, normalised to a
                    // length of 12.
                    float ox = hit.X - pin.X, oy = hit.Y - pin.Y, len = (float)System.Math.Sqrt(ox * ox + oy * oy);
                    Ck.Arrow(g, Ac, 1.3f, hit, new Eto.Drawing.PointF(hit.X + ox / len * 12, hit.Y + oy / len * 12), 3.5f);
                    // The caption sits 4 right of and 15 above the spot.
                    Ck.Caption(g, Ac, heights[i], new Eto.Drawing.PointF(hit.X + 4, hit.Y - 15));
                }
            }
        }

        private static void CGap(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            Eto.Drawing.RectangleF A, B;
            Ck.Halves(g, r, p, T("2 組のオブジェクト", "two sets of objects"), T("最小のすき間", "the clearance"), out A, out B);
            foreach (var Cc in new[] { A, B })
            {
                // The same four objects appear in both panels. The solid square and loop form one
                // group; the dashed rectangle and the ring form the other.
                Ck.Poly(g, Ink(p), 1.3f, CUV(Cc, 0.05f, 0.12f, 0.36f, 0.12f, 0.36f, 0.55f, 0.05f, 0.55f), true);
                Ck.Poly(g, Ink(p), 1.3f, CLoop(Pt(Cc, 0.18f, 0.8f), Cc.Width * 0.09f, Cc.Height * 0.12f, 0.1f, 3, 0f), true);
                Ck.Poly(g, Ink(p), 1.3f, CUV(Cc, 0.58f, 0.32f, 0.92f, 0.32f, 0.92f, 0.9f, 0.58f, 0.9f), true, dashed: true);
                Ck.Ring(g, Ink(p), 1.3f, Pt(Cc, 0.80f, 0.13f), 7, -1, true);
                if (Cc == B)
                {
                    bool all = false;
                    // Distances are given in metres and multiplied by unit for the label. If unit
                    // were 1000, the labels would read 120 and 300.
                    double limit = 0, unit = NoiseArt.UnitsPerMeter();
                    try { var s = GapSettings.Current; all = s.All; limit = s.Limit; } catch { }
                    // Only the nearest pair of objects is marked by default; the options
                    // may mark more, and keep the drawing to ones closer than the limit.
                    Ck.Dim(g, Ac, Pt(Cc, 0.36f, 0.42f), Pt(Cc, 0.58f, 0.42f), -8, text: (0.12 * unit).ToString("0.##"));
                    // The second gap appears only with All on and when the limit is zero or less
                    // (no limit) or at least 0.30 × unit. With unit 1 and a limit of 0.25, it is
                    // hidden.
                    if (all && (limit <= 0 || 0.30 * unit <= limit))
                        Ck.Dim(g, Ac, Pt(Cc, 0.27f, 0.80f), Pt(Cc, 0.58f, 0.80f), -8, text: (0.30 * unit).ToString("0.##"));
                }
            }
        }

        private static void CWeigh(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            Eto.Drawing.RectangleF A, B;
            Ck.Halves(g, r, p, T("閉じたソリッド1つ", "a closed solid"), T("密度から重さ", "mass from density"), out A, out B);
            // A closed solid, and the mass worked out.
            Ck.Solid(g, Ob(A, -0.2, 0, 0, 2.6, 1, 0.9), Ink(p), 0, 0, 0, 1.6, 1, 0.7);
            // Both panels use the same Ob arguments, so the box from the origin to (1.6, 1, 0.7)
            // sits in the same place.
            var s = Ob(B, -0.2, 0, 0, 2.6, 1, 0.9);
            Ck.Solid(g, s, Ink(p), 0, 0, 0, 1.6, 1, 0.7);
            // The pin sits at the box's centre, half of each side: (0.8, 0.5, 0.35).
            var o = s.P(0.8, 0.5, 0.35);
            Ck.Pin(g, o);
            // The leader runs out past the box (x 2.0 > 1.6) so the caption clears it; the mass
            // text is fixed.
            var to = s.P(2.0, 0.5, 0.6);
            Ck.Line(g, Ac, 1.3f, o, to);
            Ck.Caption(g, Ac, "1 240 kg", new Eto.Drawing.PointF(to.X + 2, to.Y - 7));
        }

        private static void CKink(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            Eto.Drawing.RectangleF A, B;
            Ck.Halves(g, r, p, T("曲線とエッジ", "curves and edges"), T("接線の折れを検出", "tangent breaks found"), out A, out B);
            foreach (var Cc in new[] { A, B })
            {
                // Two smoothed pieces meet at (0.40, 0.38), and one straight segment to (0.96,
                // 0.18) follows them.
                var c1 = Ck.Smooth(CUV(Cc, 0.04f, 0.75f, 0.18f, 0.30f, 0.40f, 0.38f), 10);
                var c2 = Ck.Smooth(CUV(Cc, 0.40f, 0.38f, 0.55f, 0.82f, 0.72f, 0.70f), 10);
                // pts is c1, then c2, then the lone end point, so index c1.Count - 1 is c1's last
                // point.
                var pts = System.Linq.Enumerable.Concat(System.Linq.Enumerable.Concat(c1, c2), new[] { Pt(Cc, 0.96f, 0.18f) }).ToList();
                Ck.Poly(g, Ink(p), 1.3f, pts, false);
                if (Cc == A) continue;
                // Default tolerance of 1 degree, with no splitting.
                double tol = 1; bool split = false;
                try { var s = KinkSettings.Current; tol = s.Angle; split = s.Split; } catch { }
                // The angle between the tangents entering and leaving each joint.
                System.Func<Eto.Drawing.PointF, Eto.Drawing.PointF, Eto.Drawing.PointF, double> ang = (a, b, c) =>
                {
                    // ang takes the direction a→b and the direction b→c, measures their difference
                    // in degrees and folds it into 0..180. For example, u = 170° and v = -170°
                    // give 340, which folds to 20.
                    double u = System.Math.Atan2(b.Y - a.Y, b.X - a.X), v = System.Math.Atan2(c.Y - b.Y, c.X - b.X);
                    double dv = System.Math.Abs(v - u) * 180 / System.Math.PI;
                    return dv > 180 ? 360 - dv : dv;
                };
                // Joint indices: both ends, and each of the two joins whose turn is past
                // the tolerance.
                var kk = new[] {
                    (index: c1.Count - 1, angle: ang(c1[c1.Count - 2], c1[c1.Count - 1], c2[1])),
                    (index: pts.Count - 2, angle: ang(c2[c2.Count - 2], c2[c2.Count - 1], pts[pts.Count - 1])) };
                var joints = new System.Collections.Generic.List<int> { 0 };
                foreach (var (index, angle) in kk)
                {
                    // A turn at or below the tolerance is left unmarked.
                    if (angle <= tol) continue;
                    Ck.Ring(g, Ac, 1.3f, pts[index], 6);
                    Ck.Pin(g, pts[index]);
                    joints.Add(index);
                }
                joints.Add(pts.Count - 1);
                // Splitting needs at least one kink. Pieces with odd j are redrawn in accent so
                // they alternate with ink. With both kinks the joints are {0, k1, k2, end} and
                // only k1..k2 is accented. GetRange includes both ends, so neighbouring pieces
                // share the joint point.
                if (split && joints.Count > 2)   // a split curve reads as separate lines
                    for (int j = 0; j + 1 < joints.Count; j++)
                        if (j % 2 == 1) Ck.Poly(g, Ac, 1.3f, pts.GetRange(joints[j], joints[j + 1] - joints[j] + 1), false);
            }
        }

        private static void CBalance(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            Eto.Drawing.RectangleF A, B;
            Ck.Halves(g, r, p, T("置いたオブジェクト", "objects as placed"), T("重心が足元の上か", "mass centre over footprint"), out A, out B);
            // Two assemblies side by side, each with its feet and its mass centre: one
            // centred over the contact line, one hanging past it.
            float[][] sets = {
                new[] { 0.06f, 0.92f, 0.20f, 0.92f, 0.20f, 0.50f, 0.34f, 0.30f, 0.34f, 0.12f, 0.26f, 0.12f, 0.14f, 0.32f, 0.06f, 0.40f },
                new[] { 0.55f, 0.92f, 0.66f, 0.92f, 0.66f, 0.55f, 0.96f, 0.20f, 0.96f, 0.08f, 0.86f, 0.08f, 0.58f, 0.40f, 0.55f, 0.45f } };
            // Each set is a list of x,y fraction pairs, and its first two points are the feet at y
            // 0.92, on the ground line.
            foreach (var Cc in new[] { A, B })
            {
                Ck.Line(g, Fa(p), 1.3f, Pt(Cc, 0, 0.92f), Pt(Cc, 1, 0.92f));   // the ground
                foreach (var set in sets)
                {
                    var pts = CUV(Cc, set);
                    Ck.Poly(g, Ink(p), 1.3f, pts, true);
                    if (Cc == A) continue;
                    // Area centroid of the profile.
                    float area = 0, cx = 0, cy = 0;
                    // Shoelace sums: area collects twice the signed area, so dividing by 3 × area
                    // gives the centroid. The sign cancels, so either winding works.
                    for (int i = 0; i < pts.Count; i++)
                    { var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                      float cross = a.X * b.Y - b.X * a.Y; area += cross; cx += (a.X + b.X) * cross; cy += (a.Y + b.Y) * cross; }
                    cx /= 3 * area; cy /= 3 * area;
                    // The footprint runs from the first vertex to the second, and the balance test
                    // compares only x.
                    float lo = pts[0].X, hi = pts[1].X, baseY = pts[0].Y;
                    bool inside = cx >= lo && cx <= hi;
                    Ck.Line(g, Ac, 1.3f, lo, baseY + 2, hi, baseY + 2);   // the footprint
                    Ck.Pin(g, new Eto.Drawing.PointF(cx, cy));
                    Ck.Line(g, Ac, 1.3f, cx, cy, cx, baseY, dashed: true);  // the drop to the ground
                    // The mark sits 8 right of the footprint and 12 above the base: a tick when
                    // inside, a cross otherwise.
                    var mk = new Eto.Drawing.PointF(hi + 8, baseY - 12);
                    if (inside) Ck.Poly(g, Ac, 1.3f, new[] { new Eto.Drawing.PointF(mk.X - 4, mk.Y), new Eto.Drawing.PointF(mk.X - 1, mk.Y + 3), new Eto.Drawing.PointF(mk.X + 5, mk.Y - 4) }, false);
                    else { Ck.Line(g, Ac, 1.3f, mk.X - 4, mk.Y - 4, mk.X + 4, mk.Y + 4); Ck.Line(g, Ac, 1.3f, mk.X - 4, mk.Y + 4, mk.X + 4, mk.Y - 4); }
                }
            }
        }

        // ---- Model -------------------------------------------------------------------

        private static void CVeil(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            Eto.Drawing.RectangleF A, B;
            Ck.Halves(g, r, p, T("つぎはぎの地形", "patchwork terrain"), T("1 枚の面で張り直す", "re-skinned as one surface"), out A, out B);
            // Box 3 × 1.6 × 0.5 with its floor at z -0.2.
            var v = Ob(A, 0, 0, -0.2, 3.0, 1.6, 0.5);
            // three patches with their own heights
            var pieces = new[] { (0.00, 1.0, 0.12), (1.0, 2.0, -0.10), (2.0, 3.0, 0.12) };
            foreach (var (x0, x1, dz) in pieces)
                CGrid(g, v, Ink(p), 1.3f, (u, c) => { double x = x0 + (x1 - x0) * u, y = c * 1.6; return new global::Rhino.Geometry.Point3d(x, y, TerrainHeight(x, y) + dz); }, 2, 2, 6);
            var w = Ob(B, 0, 0, -0.2, 3.0, 1.6, 0.5);
            // Panel B shows a faded flat plane at z -0.2 under one accented surface spanning the
            // full x from 0 to 3, with no offsets and finer counts.
            CGrid(g, w, Fa(p), 1.3f, (u, c) => new global::Rhino.Geometry.Point3d(u * 3.0, c * 1.6, -0.2), 1, 1, 2);
            CGrid(g, w, Ac, 1.3f, (u, c) => { double x = u * 3.0, y = c * 1.6; return new global::Rhino.Geometry.Point3d(x, y, TerrainHeight(x, y)); }, 8, 4, 24);
        }

        private static void CTopple(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            Eto.Drawing.RectangleF A, B;
            Ck.Halves(g, r, p, T("立ったオブジェクトの面をクリック", "a face clicked"), T("その面を下に寝かせる", "laid down on that face"), out A, out B);
            foreach (var C in new[] { A, B })
            {
                // Both panels share the same frame and ground.
                var v = Ob(C, -0.2, 0, 0, 2.2, 0.6, 1.45);
                Ground(g, v, p, -0.2, 0, 2.2, 0.6);
                if (C == A)
                {
                    // A 0.6 × 0.6 × 1.4 column, clicked at the middle of its x = 0.6 face.
                    Ck.Solid(g, v, Ink(p), 0, 0, 0, 0.6, 0.6, 1.4);
                    Click(g, v.P(0.6, 0.3, 0.7), 5);
                }
                else
                {
                    // Leaning over on its y-face: the new base is the old y-face, the column now lies along x.
                    Ck.Solid(g, v, Fa(p), 0, 0, 0, 0.6, 0.6, 1.4);
                    // The lying solid runs from x 0.6 to 2.0, a length of 1.4 that matches the
                    // standing height, and stands 0.6 tall.
                    Ck.Solid(g, v, Ac, 0.6, 0, 0, 2.0, 0.6, 0.6);
                    // The turn through the bottom edge, seen across y.
                    var path = System.Linq.Enumerable.Range(0, 9).Select(i => { double t = System.Math.PI / 2 * i / 8; return v.P(0.6 + 1.25 * System.Math.Sin(t), 0.3, 1.25 * System.Math.Cos(t) + 0.05); }).ToList();
                    // Only the first 8 points are drawn, and the head sits on the segment from 6
                    // to 7, so the arrow ends short of the lying solid.
                    Ck.Poly(g, Ac, 1.3f, path.Take(8).ToList(), false);
                    Ck.Head(g, Ac, 1.3f, path[6], path[7], 4, false);
                }
            }
        }

        private static void CSnug(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            Eto.Drawing.RectangleF A, B;
            Ck.Halves(g, r, p, T("オブジェクトとワールドの箱", "an object, its world box"), T("ぴったりの箱", "the tightest box"), out A, out B);
            var tall = new[] { new Eto.Drawing.PointF(-34, -2), new Eto.Drawing.PointF(-20, -10), new Eto.Drawing.PointF(26, -11),
                new Eto.Drawing.PointF(34, -2), new Eto.Drawing.PointF(22, 10), new Eto.Drawing.PointF(-28, 9) };
            // box is tall's min/max bounds: x -34..34, y -11..10.
            var box = new[] { new Eto.Drawing.PointF(-34, -11), new Eto.Drawing.PointF(34, -11), new Eto.Drawing.PointF(34, 10), new Eto.Drawing.PointF(-34, 10) };
            foreach (var Cc in new[] { A, B })
            {
                var c = Pt(Cc, 0.5f, 0.5f);
                // Both outlines go through CMove with the same arguments, so B's box fits the
                // shape exactly. If CMove turns the points, A's screen-aligned box from the moved
                // points is larger.
                var moved = CMove(tall, c.X, c.Y, -28, null);
                Ck.Poly(g, Ink(p), 1.3f, moved, true);
                if (Cc == A)
                {
                    float l = moved.Min(q => q.X), rr = moved.Max(q => q.X), t = moved.Min(q => q.Y), bb = moved.Max(q => q.Y);
                    Ck.Box(g, Fa(p), 1.3f, new Eto.Drawing.RectangleF(l, t, rr - l, bb - t), dashed: true);
                }
                else Ck.Poly(g, Ac, 1.3f, CMove(box, c.X, c.Y, -28, null), true);
            }
        }
    }
}
