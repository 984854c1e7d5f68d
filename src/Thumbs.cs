/*
 * Builds the small preview pictures shown on option buttons. Most public members return an array
 * of drawing delegates that take a Graphics, a target rectangle and a Palette, with one delegate
 * for each option index. The arrays are usually made by Each, and because the properties are
 * expression-bodied, every access builds a fresh array. Many delegates read a settings object's
 * Current value when they run, so a picture can reflect choices made elsewhere. The concept
 * methods split the rectangle into before and after halves through Ck.Halves. The nested Draft
 * class redraws several pictures around a box whose sizes are kept in BX, BY and BZ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvitix.Kit;
using Eto.Drawing;
using Rhino.Geometry;

namespace Obvitix.Tools.Rhino
{
    /// <summary>Picture button images for the combed commands.</summary>
    internal static class Thumbs
    {
        /// <summary>
        /// Forwards a Japanese and an English string to Lang.T. Only the concept pictures use it,
        /// for their half captions.
        /// </summary>
        private static string T(string ja, string en) => Lang.T(ja, en);

        /// <summary>
        /// Calls f once for each index from 0 to n-1, in order, and keeps the results, so array
        /// slot i holds the picture for option i. An n of 0 gives an empty array. Each lambda
        /// captures its own i, so the delegates do not share an index when they run later.
        /// </summary>
        static Action<Graphics, RectangleF, Palette>[] Each(int n,
            Func<int, Action<Graphics, RectangleF, Palette>> f) =>
            Enumerable.Range(0, n).Select(f).ToArray();

        /// <summary>
        /// Turns fractions of a rectangle into a point, with u measured from the left edge and v
        /// from the top. Values outside 0..1 land outside the rectangle. For example, r = (10, 20,
        /// 100, 50) with u 0.5 and v 0.2 gives (60, 30).
        /// </summary>
        static PointF Pt(RectangleF r, float u, float v)
            => new(r.X + u * r.Width, r.Y + v * r.Height);

        /// <summary>
        /// Shrinks a rectangle by m on every side, so width and height each lose 2m. For example, a
        /// 40 by 30 rectangle at (0, 0) with m 7 becomes (7, 7, 26, 16).
        /// </summary>
        static RectangleF Inset(RectangleF r, float m = 5f)
            => new(r.X + m, r.Y + m, r.Width - 2 * m, r.Height - 2 * m);

        /// <summary>
        /// Makes a north mark at the origin, pointing along +Y with size 10. Only Style is set on a
        /// new settings object, so every other setting takes that object's defaults rather than the
        /// current ones. The North row uses it, and so does NorthConcept with the current style.
        /// </summary>
        static MarkShape NorthShape(int style) =>
            MarkNorthCommand.Make(Point3d.Origin, Vector3d.YAxis, 10,
                new MarkNorthSettings { Style = style });

        /// <summary>
        /// One picture for each entry in MarkNorthSettings.Styles, with the index used as the
        /// style. The shape is rebuilt every time the delegate draws.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] North =>
            Each(MarkNorthSettings.Styles.Length, i => (g, r, p) =>
                Ck.Shape(g, r, NorthShape(i), p, false, Ck.Accent));

        /// <summary>
        /// One picture for each arrow style. Fill is copied from the current settings, so every
        /// button in the row previews the user's present fill choice while only the style changes.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] Arrow =>
            Each(MarkArrowSettings.Styles.Length, i => (g, r, p) =>
            {
                var set = new MarkArrowSettings
                {
                    Style = i, Fill = MarkArrowSettings.Current.Fill,
                };
                // Two fixed points, (0,0) to (10,3.2), give a short rising arrow. The value
                // returned through the out parameter is discarded.
                var shape = MarkArrowCommand.Make(new[]
                    { new Point3d(0, 0, 0), new Point3d(10, 3.2, 0) },
                    Vector3d.ZAxis, set, 1e-3, out _);

                // A null shape leaves the button blank. The call passes null where North passes
                // Ck.Accent, and 6f where most callers pass 4f.
                if (shape != null)
                    Ck.Shape(g, r, shape, p, false, null, null, 6f);
            });

        /// <summary>
        /// Three frame shapes, chosen by setting Shape to the index, around a 4 by 3 by 2.4 box in
        /// the world XY plane.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] Frame =>
            Each(3, i => (g, r, p) =>
            {
                // The frame drawn round a solid, fitted to the solid's corners.
                var shape = MarkFrameCommand.Make(
                    new BoundingBox(0, 0, 0, 4, 3, 2.4), Plane.WorldXY,
                    new MarkFrameSettings { Shape = i }, 1e-3, out _);

                // The six box numbers given to BoundingBox are repeated here for Ck.Corners and
                // Ck.Solid. Change all three together, or the frame and the solid drawn under it
                // will no longer match.
                Ck.Shape(g, r, shape, p, false, Ck.Accent,
                    Ck.Corners(0, 0, 0, 4, 3, 2.4), 4f,
                    v => Ck.Solid(g, v, Ck.Ctx(p), 0, 0, 0, 4, 3, 2.4,
                        false),
                    true);
            });

        /// <summary>
        /// Two cloud variants. The index goes to MarkCloudCommand.Ring as its first argument, and
        /// the result goes through MarkCloudCommand.Cloud.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] Cloud =>
            Each(2, i => (g, r, p) =>
            {
                var f = MarkCloudCommand.Ring(i, 0, 6, 0, 3.6, 0);
                var pts = MarkCloudCommand.Cloud(f, 0, 1e-3, out _);
                // When Cloud returns null the picture draws nothing, and the button stays empty.
                if (pts == null) return;

                // A fresh MarkShape carrying only the closed cloud polyline. It exists so that
                // Ck.Shape has a shape to lay out.
                var g0 = new MarkShape();
                g0.Lines.Add(MarkKit.Poly(pts, true));

                // The callback receives the fitted view v. The note rectangle and the ring are
                // placed through v.P, in the same coordinates as the cloud, so they stay in step
                // with it however the button is sized.
                Ck.Shape(g, r, g0, p, false, Ck.Accent, null, 4f, v =>
                {
                    // The note being clouded, and a ring beside it.
                    Ck.Poly(g, Ck.Ctx(p), 1.3f, new[]
                    {
                        v.P(0.7, 0.6, 0), v.P(3.0, 0.6, 0),
                        v.P(3.0, 2.9, 0), v.P(0.7, 2.9, 0),
                    }, true, false);
                    // The ring's radius is v.Scale times 1, so it grows and shrinks with the fit
                    // instead of staying a fixed number of pixels.
                    var tip = v.P(4.4, 1.9, 0);
                    Ck.Ring(g, Ck.Ctx(p), 1.3f, tip, v.Scale * 1f,
                        -1f, false);
                });
            });

        /// <summary>
        /// One picture for each ScaleBarCore style. The bar's pixel width is passed to Build as its
        /// length, so the coordinates Build returns can be used directly as pixel offsets from x0.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] ScaleBar =>
            Each(ScaleBarCore.Styles.Length, i => (g, r, p) =>
            {
                var s = ScaleBarSettings.Current;
                // Clamps the division count to 2..10. A setting of 25 draws 10 divisions, and a
                // setting of 1 or 0 draws 2.
                int n = Math.Max(2, Math.Min(10, s.Divisions));

                var a = Inset(r, 7f);
                // The bar's baseline sits 55% of the way down the inset area, which leaves room
                // below it for the captions.
                float x0 = a.X, w = a.Width, y = a.Y + a.Height * 0.55f;
                var acc = Ck.Accent;

                // Minor divisions are capped at 4. The label callback returns an empty string, so
                // Build supplies no labels; the two end captions are drawn below instead.
                var dr = ScaleBarCore.Build(i, w, n,
                    Math.Min(4, s.Minor),
                    10, 0, Array.Empty<double>(), at => "", null, null);

                // Fills are issued before lines, so the lines are painted over them. The builder's
                // y is subtracted from the baseline, so a positive y goes up the screen.
                foreach (var f in dr.Fills)
                    Ck.Fill(g, acc, f.Select(q =>
                        new PointF(x0 + (float)q[0], y - (float)q[1])).ToList());
                foreach (var l in dr.Lines)
                    Ck.Poly(g, acc, 1.3f, l.Select(q =>
                        new PointF(x0 + (float)q[0], y - (float)q[1])).ToList(), false);

                // Captions start one pixel below the builder's Bottom value. For example, with y
                // 40 and a Bottom of -6, ty is 47.
                float ty = y - (float)dr.Bottom + 1;
                Ck.Caption(g, p.Faint, "0", new PointF(x0, ty), 0.5f);
                // The right-hand caption shows the clamped division count, not the raw setting.
                Ck.Caption(g, p.Faint, n.ToString(), new PointF(x0 + w, ty), 0.5f);
            });

        /// <summary>
        /// Three line styles: index 0 solid, 1 a long-short dash pattern, 2 an even dash. A
        /// numbered circle sits at the left of each.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] AxisDash =>
            Each(3, i => (g, r, p) =>
            {
                var a = Inset(r, 6f);
                float cy = a.Y + a.Height / 2f;
                // The radius is at most 7 and one pixel less than half the inset height. A height
                // of 20 gives 7, and a height of 10 gives 4.
                float rad = Math.Min(7f, a.Height / 2f - 1f);
                var ctr = new PointF(a.X + rad, cy);
                Ck.Ring(g, Ck.Ink(p), 1.3f, ctr, rad);
                // The "1" is raised by half its measured height in Ck.Small, so its middle sits on
                // the ring's centre line.
                Ck.Caption(g, Ck.Ink(p), "1", new PointF(ctr.X,
                    ctr.Y - g.MeasureString(Ck.Small, "1").Height / 2f), 0.5f);

                // The pen is disposed when the delegate ends. Index 0 keeps it solid because no
                // DashStyle is assigned.
                using var pen = new Pen(Ck.Accent, 1.3f);
                if (i == 1) pen.DashStyle = new DashStyle(0, new[] { 9f, 2f, 1.5f, 2f });
                if (i == 2) pen.DashStyle = new DashStyle(0, new[] { 4f, 3f });
                // The line starts 2 px past the ring's right edge and runs to the inset's right
                // edge.
                g.DrawLine(pen, ctr.X + rad + 2, cy, a.Right, cy);
            });

        // ---------------- Random layer colours ----------------

        internal static RandomLayerColorsSettings Like(int palette = -1, int tone = -1)
        {
            // Copies the current random-colour settings into a new object. A palette or tone of 0
            // or more replaces the current value, and the default -1 keeps it. Only five fields
            // are copied, so anything else, such as Seed, keeps the new object's default.
            var c = RandomLayerColorsSettings.Current;
            return new RandomLayerColorsSettings
            {
                Palette = palette < 0 ? c.Palette : palette,
                Tone = tone < 0 ? c.Tone : tone,
                HueFrom = c.HueFrom, HueTo = c.HueTo, MinGap = c.MinGap,
            };
        }

        /// <summary>
        /// Lays sampled colours out in a grid of cols by rows cells with 3 px gaps. With an inset
        /// width of 60, 5 columns give cells (60 - 12) / 5 = 9.6 px wide.
        /// </summary>
        static void Swatches(Graphics g, RectangleF r, Palette p, RandomLayerColorsSettings s,
            int cols = 5, int rows = 2)
        {
            // Asks for cols times rows colours. The constant 11 sits where LayerConcept passes the
            // stored seed.
            var cs = RandomLayerColorsCommand.Sample(s, cols * rows, 11);
            var a = Inset(r, 6f);
            float gap = 3f;
            float w = (a.Width - gap * (cols - 1)) / cols;
            float h = (a.Height - gap * (rows - 1)) / rows;
            // The loop runs over the colours actually returned. Fewer colours leave cells empty,
            // and more would spill into rows below the grid.
            for (int i = 0; i < cs.Count; i++)
            {
                // Cell i sits in column i % cols and row i / cols. For example, i = 7 with 5
                // columns is column 2, row 1.
                var cr = new RectangleF(a.X + (i % cols) * (w + gap),
                    a.Y + (i / cols) * (h + gap), w, h);
                // Only R, G and B are used, so each swatch is painted opaque whatever alpha the
                // sample carries.
                g.FillRectangle(Color.FromArgb(cs[i].R, cs[i].G, cs[i].B), cr);
            }
        }

        /// <summary>
        /// Four palettes, each drawn with the current tone.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] LayerPalette =>
            Each(4, i => (g, r, p) => Swatches(g, r, p, Like(palette: i)));

        /// <summary>
        /// Four tones, each drawn with the current palette.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] LayerTone =>
            Each(4, i => (g, r, p) => Swatches(g, r, p, Like(tone: i)));

        // ---------------- Geometry placement ----------------

        public static Action<Graphics, RectangleF, Palette>[] Anchors(params Ck.Anchor[] a) =>
            a.Select(x => (Action<Graphics, RectangleF, Palette>)((g, r, p) =>
                Ck.PivotThumb(g, r, p, x))).ToArray();

        // ---------------- Flip inscription ----------------

        public static Action<Graphics, RectangleF, Palette>[] Front =>
            Each(4, i => (g, r, p) =>
            {
                // A square with its two centre lines, and on the chosen side
                // an edge and the arrow pointing away from it.
                var c = Pt(r, 0.5f, 0.5f);
                // d is half the square's side: 26% of the shorter side. For example, a 40 by 30
                // button gives d 7.8 and a 15.6 px square.
                float d = Math.Min(r.Width, r.Height) * 0.26f;
                var rect = new RectangleF(c.X - d, c.Y - d, 2 * d, 2 * d);
                Ck.Box(g, Ck.Ink(p), 1.3f, rect, false);

                // The centre lines stop 4 px short of the sides and 3 px short of the top and
                // bottom. The last argument is true for both.
                Ck.Line(g, Ck.Faint(p), 1.3f, r.X + 4, c.Y, r.Right - 4, c.Y, true);
                Ck.Line(g, Ck.Faint(p), 1.3f, c.X, r.Y + 3, c.X, r.Bottom - 3, true);

                // Outward unit normals in screen space, where y grows downward: index 0 is the
                // bottom side, 1 the top, 2 the left and 3 the right. This table alone decides
                // which option shows which side.
                var n = new[]
                {
                    new PointF(0f, 1f), new PointF(0f, -1f),
                    new PointF(-1f, 0f), new PointF(1f, 0f),
                }[i];

                // u is the midpoint of the chosen side: the centre moved d along the normal.
                var u = new PointF(c.X + n.X * d, c.Y + n.Y * d);
                // The edge runs along the side through u, using the swapped normal components.
                // That swap is perpendicular only for these axis-aligned normals. It is 1.8d long,
                // slightly shorter than the side.
                Ck.Line(g, Ck.Accent, 1.3f,
                    new PointF(u.X - n.Y * d * 0.9f, u.Y - n.X * d * 0.9f),
                    new PointF(u.X + n.Y * d * 0.9f, u.Y + n.X * d * 0.9f));
                // The arrow starts on the side and points outward for 0.75d.
                Ck.Arrow(g, Ck.Accent, 1.3f, u,
                    new PointF(u.X + n.X * d * 0.75f, u.Y + n.Y * d * 0.75f),
                    4);
            });

        public static Action<Graphics, RectangleF, Palette>[] Shave =>
            Each(2, i => (g, r, p) =>
            {
                // A body cut flat, the part that stays drawn darker.
                var a = Inset(r, 5f);
                // The cut sits 45% of the way down the inset area.
                const float cutAt = 0.45f;
                float cut = a.Y + a.Height * cutAt;

                // Closed body outline from six control points. The 8 is passed to Ck.Smooth.
                var sil = Ck.Smooth(new[]
                {
                    Pt(a, 0.12f, 1.0f), Pt(a, 0.05f, 0.5f), Pt(a, 0.3f, 0.05f),
                    Pt(a, 0.7f, 0.1f), Pt(a, 0.95f, 0.55f), Pt(a, 0.85f, 1.0f),
                }, 8);
                // The first control point is appended again so the list ends where it began.
                sil.Add(Pt(a, 0.12f, 1.0f));

                // Filtering keeps point order. For index 0, points at or below the cut on screen
                // (larger y) are kept; index 1 keeps the upper part. A point exactly on the cut
                // falls in both lists.
                var kept = sil.Where(q => i == 0 ? q.Y >= cut : q.Y <= cut).ToList();
                var gone = sil.Where(q => i == 0 ? q.Y <= cut : q.Y >= cut).ToList();

                // The removed part is drawn first in the faint colour, then the kept part in ink,
                // then the accent cut line reaching 2 px past both sides.
                Ck.Poly(g, Ck.Faint(p), 1.3f, gone, false, true);
                Ck.Poly(g, Ck.Ink(p), 1.3f, kept);
                Ck.Line(g, Ck.Accent, 1.3f, a.X - 2, cut, a.Right + 2, cut);
            });

        // ---------------- Scale axis ----------------

        public static Action<Graphics, RectangleF, Palette>[] ScaleAxis =>
            Each(4, i => (g, r, p) =>
            {
                // The view is fitted to corners slightly larger than the 1 by 0.8 by 0.7 box.
                // Arrows drawn at x 1.15 and y 0.95, just outside the box, therefore stay inside
                // the fitted area.
                var v = new Ck.View(true)
                    .Fit(r, Ck.Corners(-0.2, -0.2, -0.1, 1.3, 1.1, 1.0), 4f);
                Ck.IsoBox(g, v, Ck.Ink(p), 1.3f, 0, 0, 0, 1, 0.8, 0.7);

                // A double-headed arrow beside the box for each scaled axis.
                void Axis(Point3d a, Point3d b)
                {
                    // Each axis arrow gets a head at both ends, drawn from a toward b and from b
                    // toward a.
                    var pa = v.P(a);
                    var pb = v.P(b);
                    Ck.Line(g, Ck.Accent, 1.3f, pa, pb);
                    Ck.Head(g, Ck.Accent, 1.3f, pa, pb, 4);
                    Ck.Head(g, Ck.Accent, 1.3f, pb, pa, 4);
                }

                // Index 0 shows the vertical Z arrow, 1 the X arrow behind the box, 2 the Y arrow
                // at the right, and 3 all three. The conditions are independent, so index 3 passes
                // every test.
                if (i == 0 || i == 3) Axis(new Point3d(1.15, 0.8, 0), new Point3d(1.15, 0.8, 0.7));
                if (i == 1 || i == 3) Axis(new Point3d(0, 0.95, 0), new Point3d(1, 0.95, 0));
                if (i == 2 || i == 3) Axis(new Point3d(1.15, 0, 0), new Point3d(1.15, 0.8, 0));
            });

        public static Action<Graphics, RectangleF, Palette>[] ScaleMode =>
            Each(2, i => (g, r, p) =>
            {
                // Two boxes in side view between a roof line and the ground.
                var a = Inset(r, 5f);
                // The ground is the inset bottom, and the roof is 2 px below the inset top.
                float ground = a.Bottom, roof = a.Y + 2;

                Ck.Line(g, Ck.Accent, 1.3f, a.X, roof, a.Right, roof, true);
                Ck.Line(g, Ck.Faint(p), 1.3f, a.X, ground, a.Right, ground);

                // Each box is 20% of the inset width. h is the full clear height between roof and
                // ground.
                float w = a.Width * 0.2f;
                float h = ground - roof;

                // The second box is full height, or cut short in the second mode.
                float hFull = i == 0 ? h : h * 0.55f;
                // The first box always fills roof to ground.
                Ck.Box(g, Ck.Ink(p), 1.3f,
                    new RectangleF(a.X + a.Width * 0.18f, roof, w, h));
                // The second box stands on the ground with height hFull: the full h for index 0,
                // or 55% of h for index 1. For example, h 30 gives a box 16.5 tall.
                Ck.Box(g, Ck.Ink(p), 1.3f,
                    new RectangleF(a.X + a.Width * 0.58f, ground - hFull,
                        w * (i == 0 ? 1f : 1f), hFull));

                // Only the second mode adds a faint enclosing frame, starting 1 px above the roof
                // and running from 12% to 84% of the width.
                if (i == 1)
                    Ck.Box(g, Ck.Faint(p), 1.3f,
                        new RectangleF(a.X + a.Width * 0.12f, roof - 1,
                            a.Width * 0.72f, ground - roof + 1),
                        true);
            });

        // ---------------- Inscribe ----------------

        public static Action<Graphics, RectangleF, Palette>[] InscribeAlign =>
            Each(3, i => (g, r, p) =>
            {
                var a = Inset(r, 5f);
                // The baseline sits 72% of the way down, with a dot at its left end.
                float by = a.Y + a.Height * 0.72f;
                Ck.Line(g, Ck.Faint(p), 1.3f, a.X, by, a.Right, by);
                Ck.Dot(g, Ck.Ctx(p), new PointF(a.X, by), 2.4f);

                var f = SystemFonts.Default(9);
                var size = g.MeasureString(f, "Abc");
                // The text starts at the left edge, is centred, or ends at the right edge. For
                // example, with an inset width of 50 and a text width of 20, the centred text
                // starts 15 px in.
                float tx = i == 0 ? a.X : i == 1 ? a.X + (a.Width - size.Width) / 2f : a.Right - size.Width;
                // The top is at by - height + 1, so the bottom of the measured box sits 1 px below
                // the baseline.
                g.DrawText(f, Ck.Accent, tx, by - size.Height + 1, "Abc");
                // The tick marks the alignment point: the text's left edge, middle or right edge,
                // 3 px above and below the baseline. The same expression appears twice and the two
                // must stay equal.
                Ck.Line(g, Ck.Accent, 1.3f, tx + (i == 0 ? 0 : i == 1 ? size.Width / 2f : size.Width),
                    by - 3, tx + (i == 0 ? 0 : i == 1 ? size.Width / 2f : size.Width), by + 3);
            });

        public static Action<Graphics, RectangleF, Palette>[] InscribeFlip =>
            Each(2, i => (g, r, p) =>
            {
                var a = Inset(r, 5f);
                // The baseline arrow sits 55% of the way down, and the text is centred on it.
                float by = a.Y + a.Height * 0.55f;
                Ck.Arrow(g, Ck.Faint(p), 1.3f, new PointF(a.X, by), new PointF(a.Right, by), 4);

                var f = SystemFonts.Default(9);
                var size = g.MeasureString(f, "Abc");
                float tx = a.X + (a.Width - size.Width) / 2f;

                if (i == 0)
                {
                    // Index 0 draws the text upright, resting on the baseline.
                    g.DrawText(f, Ck.Accent, tx, by - size.Height, "Abc");
                }
                else
                {
                    // The transform is saved and then restored in finally, so later drawing on
                    // this Graphics is not left rotated even if a call in between throws.
                    g.SaveTransform();
                    try
                    {
                        // Text drawn at the origin and turned 180° about (tx + width, by + height)
                        // fills tx..tx+width and by..by+height. It sits upside down just under the
                        // baseline.
                        g.TranslateTransform(tx + size.Width, by + size.Height);
                        g.RotateTransform(180);
                        g.DrawText(f, Ck.Accent, 0, 0, "Abc");
                    }
                    finally
                    {
                        g.RestoreTransform();
                    }
                }
            });

        /// <summary>
        /// Reads Letter[0] as alternating x, y fractions and maps each pair into b. The array must
        /// hold an even number of values, or f[i + 1] reads past its end.
        /// </summary>
        static List<PointF> LetterA(RectangleF b)
        {
            var pts = new List<PointF>();
            var f = Letter[0];
            for (int i = 0; i < f.Length; i += 2)
                pts.Add(new PointF(b.X + f[i] * b.Width, b.Y + f[i + 1] * b.Height));
            return pts;
        }

        public static Action<Graphics, RectangleF, Palette>[] InscribeOutput =>
            Each(3, i => (g, r, p) =>
            {
                // A letter drawn three ways: as an outline, as plain text, or
                // as an outline with a shifted copy joined to it.
                float h = r.Height - 14f;
                // The letter is 14 px shorter than the button, leaving 7 px above and below, and
                // 0.85 times as wide as it is tall. It is centred across the button.
                float w = h * 0.85f;
                var outline = LetterA(new RectangleF(r.X + (r.Width - w) / 2f, r.Y + 7f, w, h));

                if (i == 0)
                    Ck.Poly(g, Ck.Accent, 1.3f, outline, true);
                else if (i == 1)
                {
                    // The bold font size is 80% of the letter height, and the glyph is centred by
                    // its measured size.
                    var f = SystemFonts.Bold(h * 0.8f);
                    var s = g.MeasureString(f, "A");
                    g.DrawText(f, Ck.Accent, r.X + (r.Width - s.Width) / 2f,
                        r.Y + (r.Height - s.Height) / 2f, "A");
                }
                else
                {
                    // The same letter offset and joined to the front one,
                    // which is filled over it.
                    float dx = 5f, dy = -4f;
                    // The back copy is moved 5 px right and 4 px up. Its points stay in the same
                    // order as the front outline, so k pairs corresponding corners.
                    var far = outline.Select(q => new PointF(q.X + dx, q.Y + dy)).ToList();
                    Ck.Poly(g, Ck.Faint(p), 1.3f, far, true);
                    for (int k = 0; k < outline.Count; k++)
                        Ck.Line(g, Ck.Faint(p), 1.3f, outline[k], far[k]);
                    // The front outline is filled with the background after the back copy and the
                    // joining lines are drawn. This hides the parts behind it, and the accent
                    // outline is then drawn on top. Swapping the order would show lines through
                    // the letter.
                    Ck.Fill(g, p.Bg, outline);
                    Ck.Poly(g, Ck.Accent, 1.3f, outline, true);
                }
            });

        // ---------------- Grow ----------------

        static List<PointF> Wiggle(RectangleF a)
            => Ck.Smooth(new[] { Pt(a, 0, 0.7f), Pt(a, 0.3f, 0.35f), Pt(a, 0.65f, 0.65f), Pt(a, 1, 0.3f) }, 10);

        /// <summary>A curve, extended at the chosen end(s) in the chosen
        /// style; ends 3 leaves it as it is.</summary>
        static void GrowPic(Graphics g, RectangleF r, Palette p, int ends, int style, float stroke = 1.3f)
        {
            // The curve uses a central box 56% wide and 70% tall, starting 22% in from the left
            // and 15% down.
            var a = new RectangleF(r.X + r.Width * 0.22f, r.Y + r.Height * 0.15f,
                r.Width * 0.56f, r.Height * 0.7f);
            var pts = Ck.Smooth(new[] { Pt(a, 0, 0.75f), Pt(a, 0.35f, 0.25f), Pt(a, 0.7f, 0.7f), Pt(a, 1, 0.3f) }, 10);
            Ck.Poly(g, Ck.Ink(p), stroke, pts);

            // Each extension is 18% of the button width long.
            float len = r.Width * 0.18f;
            // Ends 0 extends both ends, 1 only the start, 2 only the end, and 3 neither. A value
            // outside 0..3 also extends both.
            var which = new List<int>();
            if (ends != 2 && ends != 3) which.Add(0);
            if (ends != 1 && ends != 3) which.Add(1);

            foreach (int end in which)
            {
                // The direction runs from the fourth sample in from the tip to the tip, then is
                // normalised. The curve needs at least four samples.
                var tip = end == 0 ? pts[0] : pts[pts.Count - 1];
                var past = end == 0 ? pts[3] : pts[pts.Count - 4];
                float dx = tip.X - past.X, dy = tip.Y - past.Y;
                float d = (float)Math.Sqrt(dx * dx + dy * dy);
                dx /= d; dy /= d;

                var ext = new List<PointF> { tip };
                // Style 1 is a straight extension along that direction.
                if (style == 1)
                {
                    ext.Add(new PointF(tip.X + dx * len, tip.Y + dy * len));
                }
                else
                {
                    // Tangent followed, bending a little as it goes.
                    float turn = (end == 0 ? -1 : 1) * (style == 2 ? 0.055f : 0.03f);
                    double ang = Math.Atan2(dy, dx);
                    var prev = tip;
                    for (int k = 0; k < 12; k++)
                    {
                        // Style 2 turns a steady 0.055 rad per step, 0.66 rad over 12 steps. Other
                        // styles turn 0.03 times (12 - k) / 6, which falls from 2 to 1/6, for a
                        // total of 0.03 × 78 / 6 = 0.39 rad.
                        ang += turn * (style == 2 ? 1f : (12 - k) / 6f);
                        prev = new PointF(prev.X + (float)Math.Cos(ang) * len / 12,
                            prev.Y + (float)Math.Sin(ang) * len / 12);
                        ext.Add(prev);
                    }
                }
                // The extension is drawn 0.4 thicker than the curve, and a dot at the old tip
                // shows where the original curve ended.
                Ck.Poly(g, Ck.Accent, stroke + 0.4f, ext);
                Ck.Dot(g, Ck.Ink(p), tip, 1.8f);
            }
        }

        /// <summary>
        /// The index gives the ends (0 to 2) and the style is the current one. Ends 3 appears only
        /// in GrowConcept's plain curve.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] GrowEnds =>
            Each(3, i => (g, r, p) => GrowPic(g, r, p, i, GrowSettings.Current.Style));

        /// <summary>
        /// The index gives the style and the ends come from the current settings.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] GrowStyle =>
            Each(3, i => (g, r, p) => GrowPic(g, r, p, GrowSettings.Current.Ends, i));

        public static Action<Graphics, RectangleF, Palette>[] Flare =>
            Each(2, i => (g, r, p) =>
            {
                var a = Inset(r, 6f);
                float cx = a.X + a.Width / 2f;
                // The half-width grows from 12% of the inset width at the bottom to 42% at the
                // top.
                float bottom = a.Width * 0.12f, top = a.Width * 0.42f;
                foreach (int side in new[] { -1, 1 })
                {
                    var rail = new List<PointF>();
                    for (int k = 0; k <= 16; k++)
                    {
                        float t = k / 16f;
                        // Index 0 widens linearly and index 1 widens with t², so it stays narrow
                        // longer. At t 0.5 the half-width is 0.27 of the width linearly, against
                        // 0.12 + 0.30 × 0.25 = 0.195.
                        float u = i == 0 ? t : t * t;
                        // side -1 and +1 mirror the two rails about cx, and each rail has 17
                        // samples from bottom to top.
                        rail.Add(new PointF(cx + side * (bottom + (top - bottom) * u),
                            a.Bottom - t * a.Height));
                    }
                    Ck.Poly(g, Ck.Accent, 1.3f, rail, false);
                }
                // The narrow bottom opening is faint and the wide top opening is in the accent
                // colour.
                Ck.Line(g, Ck.Faint(p), 1.3f, cx - bottom, a.Bottom, cx + bottom, a.Bottom);
                Ck.Line(g, Ck.Accent, 1.3f, cx - top, a.Y, cx + top, a.Y);
            });

        // ---------------- Ripple ----------------

        static List<PointF> RoundRect(RectangleF b, float rad)
        {
            var pts = new List<PointF>();
            // Clamps the corner radius to between 0 and half the shorter side, so opposite arcs
            // cannot cross.
            rad = Math.Max(0, Math.Min(rad, Math.Min(b.Width, b.Height) / 2f));
            // Arc centres in the order bottom-right, bottom-left, top-left, top-right. With y
            // down, quarter q sweeps from q × 90° to (q + 1) × 90°, which matches that order.
            var centers = new[]
            {
                new PointF(b.Right - rad, b.Bottom - rad),
                new PointF(b.X + rad, b.Bottom - rad),
                new PointF(b.X + rad, b.Y + rad),
                new PointF(b.Right - rad, b.Y + rad),
            };
            // Seven points per quarter, 28 in all. The last point of one arc and the first of the
            // next lie on the same straight side.
            for (int q = 0; q < 4; q++)
                for (int s = 0; s <= 6; s++)
                {
                    double t = (Math.PI / 2) * (q + s / 6.0);
                    pts.Add(new PointF(centers[q].X + rad * (float)Math.Cos(t),
                        centers[q].Y + rad * (float)Math.Sin(t)));
                }
            return pts;
        }

        static void RipplePic(Graphics g, RectangleF r, Palette p, int side, int corner)
        {
            var c = Pt(r, 0.5f, 0.5f);
            float h = r.Height * 0.26f;
            float w = r.Height * 0.2f;
            // The core is 2.6h wide and 2w tall. For a button height of 40, h is 10.4 and w is 8,
            // giving 27.04 by 16.
            var core = new RectangleF(c.X - h * 1.3f, c.Y - w, h * 2.6f, w * 2);
            Ck.Box(g, Ck.Ink(p), 1.3f, core);

            for (int k = 1; k <= 2; k++)
                foreach (int s in new[] { 1, -1 })
                {
                    // Side 0 (Out) draws only the outward rings (s > 0), side 1 (In) only the inward
                    // ones, and side 2 both.
                    if (side == 0 && s < 0) continue;
                    if (side == 1 && s > 0) continue;

                    // Rings sit 4.5 and 9 px out (s 1) or in (s -1) from the core.
                    float du = s * k * 4.5f;
                    var ring = RectangleF.Inflate(core, du, du);
                    // Inward rings that would collapse are skipped. In the height-40 example, the
                    // 9 px inward ring would be 16 - 18 = -2 tall and is dropped, while the 4.5 px
                    // one, 7 tall, is drawn.
                    if (ring.Width <= 1 || ring.Height <= 1) continue;

                    // Outward offsets take the rounded corners; inward ones stay square.
                    if (corner == 1 && s > 0)
                        Ck.Poly(g, Ck.Accent, 1.3f, RoundRect(ring, k * 4.5f), true);
                    else
                        Ck.Box(g, Ck.Accent, 1.3f, ring);
                }
        }

        /// <summary>
        /// The index gives the side and the corners stay square.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] RippleSide =>
            Each(3, i => (g, r, p) => RipplePic(g, r, p, i, 0));

        /// <summary>
        /// Outward rings only, with the index choosing square or rounded corners.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] RippleCorner =>
            Each(2, i => (g, r, p) => RipplePic(g, r, p, 0, i));

        // ---------------- Wave ----------------

        /// <summary>A rectangle with crosswise lines: Rows is across the
        /// X axis, Columns down the Y one.</summary>
        public static Action<Graphics, RectangleF, Palette>[] WaveDir =>
            Each(2, i => (g, r, p) =>
            {
                var a = Inset(r, 5f);
                Ck.Box(g, Ck.Faint(p), 1.3f, a);
                // Four lines at the inner fifths: vertical for index 0, horizontal for index 1.
                for (int k = 1; k <= 4; k++)
                {
                    if (i == 0)
                    {
                        float x = a.X + a.Width * k / 5f;
                        Ck.Line(g, Ck.Accent, 1.3f, x, a.Y, x, a.Bottom);
                    }
                    else
                    {
                        float y = a.Y + a.Height * k / 5f;
                        Ck.Line(g, Ck.Accent, 1.3f, a.X, y, a.Right, y);
                    }
                }
            });

        public static Action<Graphics, RectangleF, Palette>[] WaveAlong =>
            Each(3, i => (g, r, p) =>
            {
                var a = Inset(r, 5f);

                // A base line and a wave along it: rising and falling for the
                // first mode, swaying sideways for the second, and following
                // a bowed line's normal for the third.
                var far = new List<PointF>();
                var near = new List<PointF>();

                // 25 samples across the box. m gives two full sine periods with a 4 px amplitude.
                for (int k = 0; k <= 24; k++)
                {
                    float t = k / 24f;
                    float x = a.X + t * a.Width;
                    float m0 = a.Y + a.Height * 0.6f;
                    float m = (float)Math.Sin(t * Math.PI * 4) * 4;

                    if (i == 1)
                    {
                        float mid = a.X + a.Width * 0.45f;
                        float y = a.Y + t * a.Height;
                        far.Add(new PointF(mid, y));
                        near.Add(new PointF(mid + m, y));
                        continue;
                    }

                    float fy = i == 2 ? a.Y + a.Height * (0.75f - 0.35f * (float)Math.Sin(t * Math.PI)) : m0;
                    far.Add(new PointF(x, fy));

                    if (i == 0)
                    {
                        // The first mode offsets straight up on screen by m.
                        near.Add(new PointF(x, fy - m));
                    }
                    else
                    {
                        // The wave follows the bowed line's own normal.
                        float slope = (float)(-Math.Cos(t * Math.PI) * Math.PI * 0.35 * a.Height / a.Width);
                        float len = (float)Math.Sqrt(1 + slope * slope);
                        // Moving m along (slope, -1) / len keeps the offset perpendicular to the
                        // tangent (1, slope). At t 0.5 the slope is 0 and the offset is straight
                        // up.
                        near.Add(new PointF(x + m * slope / len, fy - m / len));
                    }
                }

                Ck.Poly(g, Ck.Faint(p), 1.3f, far, false, true);
                Ck.Poly(g, Ck.Ink(p), 1.3f, near);

                // far[6] is the sample at t 0.25, where each mode's arrow starts.
                var o = far[6];
                // The arrows run 9 px up, 10 px to the right starting 6 px off the line, or
                // diagonally up-left along the bow.
                if (i == 0)
                    Ck.Arrow(g, Ck.Accent, 1.3f, o, new PointF(o.X, o.Y - 9), 3.5f);
                else if (i == 1)
                    Ck.Arrow(g, Ck.Accent, 1.3f, new PointF(o.X + 6, o.Y),
                        new PointF(o.X + 16, o.Y), 3.5f);
                else
                    Ck.Arrow(g, Ck.Accent, 1.3f, o, new PointF(o.X - 4, o.Y - 8), 3.5f);
            });

        // ---------------- Strand ----------------

        public static Action<Graphics, RectangleF, Palette>[] Strand =>
            Each(2, i => (g, r, p) =>
            {
                // A zigzag between two guide lines, as a polyline or as a spline.
                var a = Inset(r, 6f);
                // Seven points at sixths across the box, alternating between 25% and 75% of its
                // height.
                var pts = new List<PointF>();
                for (int k = 0; k <= 6; k++)
                    pts.Add(Pt(a, k / 6f, k % 2 == 0 ? 0.25f : 0.75f));

                Ck.Line(g, Ck.Faint(p), 1.3f, Pt(a, 0, 0.25f), Pt(a, 1, 0.25f), true);
                Ck.Line(g, Ck.Faint(p), 1.3f, Pt(a, 0, 0.75f), Pt(a, 1, 0.75f), true);
                // The same points go to Ck.Poly for index 0 and to Ck.Spline for index 1. Pins
                // mark every control point in both cases.
                if (i == 0) Ck.Poly(g, Ck.Accent, 1.3f, pts);
                else Ck.Spline(g, Ck.Accent, 1.3f, pts);
                foreach (var q in pts) Ck.Pin(g, q);
            });

        /// <summary>
        /// The same two Strand pictures in reverse order: slot 0 is the spline picture and slot 1
        /// the polyline one.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] SeamOut =>
            new Action<Graphics, RectangleF, Palette>[] { Thumbs.Strand[1], Thumbs.Strand[0] };

        // ---------------- Puff ----------------

        /// <summary>A rounded body outline.</summary>
        static List<PointF> Pillow(RectangleF a)
            => Ck.Smooth(new[]
            {
                Pt(a, 0.1f, 0.5f), Pt(a, 0.2f, 0.12f), Pt(a, 0.55f, 0.05f),
                Pt(a, 0.9f, 0.2f), Pt(a, 0.95f, 0.6f), Pt(a, 0.7f, 0.95f),
                Pt(a, 0.3f, 0.92f), Pt(a, 0.1f, 0.5f),
            }, 10);

        /// <summary>The Pillow shape drawn three ways: as spokes, over a
        /// filled sheet, or with curves across it.</summary>
        static void BodyAs(Graphics g, RectangleF r, Palette p, int kind)
        {
            var a = Inset(r, 5f);
            // The outline is a closed loop, because its first and last control points are the
            // same.
            var sh = Pillow(a);

            // For nine spokes, sample j is taken at j × (Count - 1) / 9 with integer division. For
            // a Count of 71 that gives 0, 7, 15, 23, 31, 38, 46, 54 and 62. The closing point is
            // never picked twice.
            if (kind == 0)
            {
                // Spokes from the middle to nine points on the outline.
                var rays = Enumerable.Range(0, 9)
                    .Select(j => sh[j * (sh.Count - 1) / 9]).ToList();
                // The spokes start from a point slightly right of the middle, and a closed polygon
                // joins their ends.
                var c = Pt(a, 0.52f, 0.5f);
                foreach (var q in rays) Ck.Line(g, Ck.Faint(p), 1.3f, c, q);
                Ck.Poly(g, Ck.Ink(p), 1.3f, rays, true);
            }
            else if (kind == 1)
            {
                // A filled sheet with its corners marked, the outline over it.
                var edge = new[]
                {
                    Pt(a, 0.02f, 0.05f), Pt(a, 0.98f, 0f), Pt(a, 1f, 1f), Pt(a, 0f, 1f),
                };
                // A slightly skewed quadrilateral passed with two true flags, with a dot at each
                // corner. The body outline is drawn after it.
                Ck.Poly(g, Ck.Accent, 1.3f, edge, true, true);
                foreach (var q in edge) Ck.Dot(g, Ck.Accent, q, 1.5f);
                Ck.Poly(g, Ck.Ink(p), 1.3f, sh);
            }
            else
            {
                // Curves running across the outline.
                Ck.Poly(g, Ck.Ink(p), 1.3f, sh);
                for (int k = 1; k <= 3; k++)
                {
                    // Three curves at v 0.25, 0.5 and 0.75. Each runs left to right through three
                    // points, rising toward the middle.
                    float v = k / 4f;
                    Ck.Spline(g, Ck.Faint(p), 1.3f, new[]
                    {
                        Pt(a, 0.15f, 0.2f + 0.6f * v),
                        Pt(a, 0.5f, 0.12f + 0.7f * v),
                        Pt(a, 0.9f, 0.25f + 0.55f * v),
                    }, false);
                }
            }
        }

        /// <summary>
        /// The index goes to BodyAs as the kind.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] PuffOut =>
            Each(3, i => (g, r, p) => BodyAs(g, r, p, i));

        /// <summary>
        /// Draft's box-view pictures are reused, not BodyAs: curves first, then the frame.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] ReskinOut =>
            new[] { Thumbs.Draft.PuffOut[2], Thumbs.Draft.PuffOut[1] };

        // ---------------- Rib ----------------

        /// <summary>A box with slats through it along the chosen axes.</summary>
        public static Action<Graphics, RectangleF, Palette>[] RibAxes =>
            Each(3, i => (g, r, p) =>
            {
                // The slats use a 1 by 0.8 by 0.7 box, the same sizes Draft keeps in BX, BY and
                // BZ.
                var v = Ck.Ob(r);
                const double sx = 1, sy = 0.8, sz = 0.7;
                Ck.Solid(g, v, p, false);

                // Each option leaves out one axis. Index 0 shows X and Y slats, 1 shows X and
                // horizontal, and 2 shows Y and horizontal.
                bool along = i != 2;
                bool across = i != 1;
                bool up = i != 0;

                // Two slats on each chosen axis, at thirds of the box.
                for (int k = 1; k <= 2; k++)
                {
                    // Two slats per axis, at one third and two thirds of the box.
                    double t = k / 3.0;
                    // Along means planes of constant x, across means constant y, and up means
                    // constant z, each a closed four-corner loop.
                    if (along)
                        Ck.Poly(g, Ck.Accent, 1.3f, new[]
                        {
                            v.P(t * sx, 0, 0), v.P(t * sx, sy, 0),
                            v.P(t * sx, sy, sz), v.P(t * sx, 0, sz),
                        }, true);

                    if (across)
                        Ck.Poly(g, Ck.Accent, 1.3f, new[]
                        {
                            v.P(0, t * sy, 0), v.P(sx, t * sy, 0),
                            v.P(sx, t * sy, sz), v.P(0, t * sy, sz),
                        }, true);

                    if (up)
                        Ck.Poly(g, Ck.Accent, 1.3f, new[]
                        {
                            v.P(0, 0, t * sz), v.P(sx, 0, t * sz),
                            v.P(sx, sy, t * sz), v.P(0, sy, t * sz),
                        }, true);
                }
            });

        public static Action<Graphics, RectangleF, Palette>[] RibOut =>
            Each(3, i => (g, r, p) =>
            {
                // The third mode splits the area: the oblique view takes the left half and the
                // flat profiles take the right 45%, starting 55% across. The other modes give the
                // whole area to their one view.
                var a = Inset(r, 4f);

                // Slats in an oblique view, flat profiles, or both side by side.
                var oHalf = new RectangleF(a.X, a.Y, i == 2 ? a.Width * 0.5f : a.Width, a.Height);
                var post = new RectangleF(i == 2 ? a.X + a.Width * 0.55f : a.X, a.Y,
                    i == 2 ? a.Width * 0.45f : a.Width, a.Height);

                // Every mode except the second draws four oblique slats at x 0, 1/3, 2/3 and 1.
                // Each profile's top slopes from 0.6 down to 0.45.
                if (i != 1)
                {
                    var vv = Ck.View.Oblique().Fit(oHalf, Ck.Corners(0, 0, 0, 1, 0.3, 0.6), 2f);
                    foreach (double t in new[] { 0.0, 1 / 3.0, 2 / 3.0, 1.0 })
                        Ck.Poly(g, Ck.Accent, 1.3f, new[]
                        {
                            vv.P(t, 0, 0), vv.P(t, 0.3, 0),
                            vv.P(t, 0.3, 0.6), vv.P(t, 0, 0.45),
                        }, true);
                }

                if (i != 0)
                {
                    // Four profile boxes with 3 px gaps, each (width - 9) / 4 wide. A width of 60
                    // gives 12.75. The top-left corner is lowered by 25% to match the oblique
                    // slope.
                    int n = 4;
                    float w = (post.Width - 3 * (n - 1)) / n;
                    for (int k = 0; k < n; k++)
                    {
                        var b = new RectangleF(post.X + k * (w + 3), post.Y + post.Height * 0.25f,
                            w, post.Height * 0.6f);
                        Ck.Poly(g, Ck.Accent, 1.3f, new[]
                        {
                            new PointF(b.X, b.Bottom), new PointF(b.Right, b.Bottom),
                            new PointF(b.Right, b.Y), new PointF(b.X, b.Y + b.Height * 0.25f),
                        }, true);
                    }
                }
            });

        // ---------------- Hollow ----------------

        /// <summary>A hatched wall in section: closed all round, open at the
        /// top, or open at the bottom.</summary>
        public static Action<Graphics, RectangleF, Palette>[] HollowOpen =>
            Each(3, i => (g, r, p) =>
            {
                // The wall section takes the middle half of the width, leaving 5 px above and
                // below. The wall is 4 px thick.
                var a = new RectangleF(r.X + r.Width * 0.25f, r.Y + 5, r.Width * 0.5f, r.Height - 10);
                float w = 4f;
                var inner = RectangleF.Inflate(a, -w, -w);

                // The opening runs the inside through the top or the bottom.
                if (i == 1) inner = new RectangleF(inner.X, a.Y - 1, inner.Width, inner.Bottom - a.Y + 1);
                if (i == 2) inner = new RectangleF(inner.X, inner.Y, inner.Width, a.Bottom + 1 - inner.Y);

                var outline = new[]
                {
                    new PointF(a.X, a.Y), new PointF(a.Right, a.Y),
                    new PointF(a.Right, a.Bottom), new PointF(a.X, a.Bottom),
                };

                // Order matters. The whole section is hatched first, then the inside is cleared
                // with the background, then both outlines are drawn.
                Ck.Hatch(g, Ck.Faint(p), outline, 3.5f);
                g.FillRectangle(p.Bg, inner);
                Ck.Box(g, Ck.Ink(p), 1.3f, a);
                Ck.Box(g, Ck.Ink(p), 1.3f, inner);
                // A 2 px background strip, inset half a pixel from the inner sides, erases the
                // outer edge across the opening. The accent line then marks the opening.
                if (i == 1) g.FillRectangle(p.Bg, new RectangleF(inner.X + 0.5f, a.Y - 1, inner.Width - 1, 2));
                if (i == 2) g.FillRectangle(p.Bg, new RectangleF(inner.X + 0.5f, a.Bottom - 1, inner.Width - 1, 2));
                if (i == 1) Ck.Line(g, Ck.Accent, 1.3f, inner.X, a.Y, inner.Right, a.Y, true);
                if (i == 2) Ck.Line(g, Ck.Accent, 1.3f, inner.X, a.Bottom, inner.Right, a.Bottom, true);
            });

        // ---------------- Snug ----------------

        /// <summary>A lobe filled over a solid box, or outlined inside the
        /// box's edges.</summary>
        public static Action<Graphics, RectangleF, Palette>[] SnugOut =>
            Each(2, i => (g, r, p) =>
            {
                var v = Ck.Ob(r);
                const double sx = 1, sy = 0.8, sz = 0.7;

                // The lobe runs through four points inside the box, scaled by its sizes, and
                // closes by repeating the first point.
                var lobe = Ck.Smooth(new[]
                {
                    v.P(0.2 * sx, 0.15 * sy, 0.05 * sz), v.P(0.8 * sx, 0.25 * sy, 0.25 * sz),
                    v.P(0.88 * sx, 0.65 * sy, 0.75 * sz), v.P(0.3 * sx, 0.7 * sy, 0.85 * sz),
                    v.P(0.2 * sx, 0.15 * sy, 0.05 * sz),
                }, 10);

                // The last flag is true only for the first mode.
                Ck.Poly(g, Ck.Ctx(p), 1.3f, lobe, false, i == 0);

                // The first mode draws the solid after the lobe and stops there.
                if (i == 0)
                {
                    Ck.Solid(g, v, Ck.Accent, 0, 0, 0, sx, sy, sz, false);
                    return;
                }

                // All twelve edges of the box: corner pairs that differ in
                // exactly one coordinate.
                var cs = Ck.Corners(0, 0, 0, sx, sy, sz).ToList();
                for (int h = 0; h < 8; h++)
                    for (int j = h + 1; j < 8; j++)
                    {
                        int diff = (cs[h].X == cs[j].X ? 0 : 1) + (cs[h].Y == cs[j].Y ? 0 : 1)
                            + (cs[h].Z == cs[j].Z ? 0 : 1);
                        if (diff == 1)
                            Ck.Line(g, Ck.Accent, 1.3f, v.P(cs[h]), v.P(cs[j]));
                    }
            });

        // ---------------- Veil ----------------

        public static Action<Graphics, RectangleF, Palette>[] VeilHoles =>
            Each(2, i => (g, r, p) =>
            {
                var a = Inset(r, 5f);

                // A closed body from six control points, with the first repeated at the end. The 6
                // is passed to Ck.Smooth.
                var body = Ck.Smooth(new[]
                {
                    Pt(a, 0.05f, 0.15f), Pt(a, 0.5f, 0f), Pt(a, 0.95f, 0.2f),
                    Pt(a, 0.9f, 0.9f), Pt(a, 0.45f, 1f), Pt(a, 0.08f, 0.85f),
                    Pt(a, 0.05f, 0.15f),
                }, 6);

                Ck.Fill(g, Ck.Wash(p), body);
                Ck.Poly(g, Ck.Ink(p), 1.3f, body, false, false);

                // An oval hole in the middle of the body.
                var void0 = Pt(a, 0.5f, 0.52f);
                float rx = a.Width * 0.14f, ry = a.Height * 0.2f;

                // The first mode fills the hole with the background over the washed body and rings
                // it in ink. The second mode leaves the body filled and draws an accent ring with
                // the last flag set.
                if (i == 0)
                {
                    // The hole cut out of the body.
                    g.FillEllipse(p.Bg, void0.X - rx, void0.Y - ry, 2 * rx, 2 * ry);
                    Ck.Ring(g, Ck.Ink(p), 1.3f, void0, rx, ry, false);
                }
                else
                {
                    Ck.Ring(g, Ck.Accent, 1.3f, void0, rx, ry, true);
                }
            });

        // ---------------- Surface from curves ----------------

        /// <summary>A grid of curves, smooth or straight, with diagonals in
        /// the second mode.</summary>
        public static Action<Graphics, RectangleF, Palette>[] SurfMesh =>
            Each(2, i => (g, r, p) =>
            {
                var a = Inset(r, 6f);
                // A 4 by 4 grid of cells, so 5 lines each way.
                int n = 4;

                // Pick nudges each grid point by up to 2 px. The x shift depends on the row w and
                // the y shift on the column u, so the lines wobble the same way on every draw.
                PointF Pick(int u, int w) =>
                    new(a.X + a.Width * u / n + (float)Math.Sin(w * 0.9) * 2,
                        a.Y + a.Height * w / n + (float)Math.Sin(u * 1.1) * 2);

                for (int u = 0; u <= n; u++)
                {
                    // rail is column u and foot is row u, so one loop draws both families.
                    var rail = Enumerable.Range(0, n + 1).Select(w => Pick(u, w)).ToList();
                    var foot = Enumerable.Range(0, n + 1).Select(w => Pick(w, u)).ToList();

                    // The border lines (u 0 and 4) are in ink and the inner lines in the accent
                    // colour.
                    var c = (u == 0 || u == n) ? Ck.Ink(p) : Ck.Accent;
                    if (i == 0)
                    {
                        Ck.Spline(g, c, 1.3f, rail, false);
                        Ck.Spline(g, c, 1.3f, foot, false);
                    }
                    else
                    {
                        Ck.Poly(g, c, 1.3f, rail, false);
                        Ck.Poly(g, c, 1.3f, foot, false);
                    }
                }

                // The second mode adds one diagonal per cell, 16 in all, from (u, w) to (u + 1, w
                // + 1).
                if (i == 1)
                    for (int u = 0; u < n; u++)
                        for (int w = 0; w < n; w++)
                            Ck.Line(g, Ck.Accent, 1.3f,
                                Pick(u, w), Pick(u + 1, w + 1));
            });

        // ---------------- Relief ----------------

        /// <summary>A profile with arrows along its normal, or all straight up.</summary>
        public static Action<Graphics, RectangleF, Palette>[] ReliefDir =>
            Each(2, i => (g, r, p) =>
            {
                var a = Inset(r, 5f);

                var prof = new List<PointF>();
                // An arch of 21 samples rising to 55% of the height at its middle.
                for (int k = 0; k <= 20; k++)
                {
                    float t = k / 20f;
                    prof.Add(new PointF(a.X + t * a.Width,
                        a.Bottom - a.Height * 0.55f * (float)Math.Sin(t * Math.PI)));
                }
                Ck.Poly(g, Ck.Ink(p), 1.3f, prof);

                // Samples 3, 10 and 17 are interior, so j - 1 and j + 1 always exist for the
                // tangent.
                foreach (int j in new[] { 3, 10, 17 })
                {
                    var q = prof[j];
                    PointF v;
                    if (i == 1)
                    {
                        v = new PointF(0, -1);
                    }
                    else
                    {
                        // A central difference gives the tangent, and (ty, -tx) / l turns it to
                        // the side that points up the screen. At sample 10 the tangent is level
                        // and the normal is (0, -1).
                        var t = new PointF(prof[j + 1].X - prof[j - 1].X, prof[j + 1].Y - prof[j - 1].Y);
                        double l = Math.Sqrt(t.X * t.X + t.Y * t.Y);
                        v = new PointF((float)(t.Y / l), (float)(-t.X / l));
                    }

                    // Every arrow is 9 px long, whichever direction it takes.
                    Ck.Arrow(g, Ck.Accent, 1.3f, q, new PointF(q.X + v.X * 9, q.Y + v.Y * 9),
                        3.5f);
                }
            });

        // ---------------- Fracture ----------------

        public static Action<Graphics, RectangleF, Palette>[] FacetOut =>
            Each(2, i => (g, r, p) =>
            {
                var v = Ck.Ob(r);
                const double sx = 1, sy = 0.8, sz = 0.7;
                Ck.Solid(g, v, p, false);

                // The first mode outlines the top (z = sz), front (y = 0) and right (x = sx)
                // faces.
                if (i == 0)
                {
                    // The top, front and right faces outlined.
                    Ck.Poly(g, Ck.Accent, 1.3f, new[]
                    {
                        v.P(0, 0, sz), v.P(sx, 0, sz), v.P(sx, sy, sz), v.P(0, sy, sz),
                    }, true);

                    Ck.Poly(g, Ck.Accent, 1.3f, new[]
                    { v.P(0, 0, 0), v.P(sx, 0, 0), v.P(sx, 0, sz), v.P(0, 0, sz) }, true);
                    Ck.Poly(g, Ck.Accent, 1.3f, new[]
                    { v.P(sx, 0, 0), v.P(sx, sy, 0), v.P(sx, sy, sz), v.P(sx, 0, sz) }, true);
                }
                else
                {
                    // One diagonal across each of those faces.
                    foreach (var e in new[]
                    {
                        new[] { v.P(0, 0, sz), v.P(sx, sy, sz) },
                        new[] { v.P(0, 0, 0), v.P(sx, 0, sz) },
                        new[] { v.P(sx, 0, 0), v.P(sx, sy, sz) },
                    })
                        Ck.Line(g, Ck.Accent, 1.3f, e[0], e[1]);
                }
            });

        // ---------------- Sides ----------------

        public static Action<Graphics, RectangleF, Palette>[] SidesCompare =>
            Each(3, i => (g, r, p) =>
            {
                var a = Inset(r, 4f);
                // Each of the three shapes gets a third of the width, so a radius of at most width
                // / 6, less 1 px, keeps them apart.
                float rad = Math.Min(a.Height / 2f, a.Width / 6f) - 1f;
                var ns = new[] { 3, 4, 6 };

                for (int k = 0; k < 3; k++)
                {
                    // The centres sit at 1/6, 3/6 and 5/6 of the width. ns is 3, 4 and 6 sides.
                    var c = new PointF(a.X + a.Width * (k * 2 + 1) / 6f, a.Y + a.Height / 2f);
                    var poly = Enumerable.Range(0, ns[k]).Select(j =>
                    {
                        // Vertices start at -π/2, which is straight up on screen. The square is
                        // turned a further π/4 so it sits on a flat side.
                        double t = -Math.PI / 2 + (Math.PI / ns[k]) * (ns[k] == 4 ? 1 : 0) + 2 * Math.PI * j / ns[k];
                        return new PointF(c.X + rad * (float)Math.Cos(t), c.Y + rad * (float)Math.Sin(t));
                    }).ToList();

                    // The chosen polygon is filled and accented; the others
                    // stay in plain ink.
                    if ((i == 0 && k == 1) || (i == 1 && k == 0) || (i == 2 && k == 2))
                    {
                        Ck.Fill(g, Ck.Wash(p), poly);
                        Ck.Poly(g, Ck.Accent, 1.3f, poly, true, false);
                    }
                    else
                        Ck.Poly(g, k == 1 ? Ck.Ink(p) : Ck.Faint(p), 1.3f, poly, true, false);
                }
            });

        // ---------------- Shatter ----------------

        public static Action<Graphics, RectangleF, Palette>[] ShatterCuts =>
            Each(2, i => (g, r, p) =>
            {
                // The block takes the middle 60% of the width and leaves 5 px above and below.
                var a = new RectangleF(r.X + r.Width * 0.2f, r.Y + 5, r.Width * 0.6f, r.Height - 10);
                Ck.Box(g, Ck.Ink(p), 1.3f, a);

                // The fixed seed gives the same jitter on every draw, so the picture does not
                // change between repaints.
                var rnd = new Random(5);
                for (int k = 0; k < 3; k++)
                {
                    // The cuts sit near 0.2, 0.5 and 0.8 of the width, each moved up to 0.08 to
                    // the right.
                    float t = 0.2f + 0.3f * k + (float)rnd.NextDouble() * 0.08f;
                    // The second mode cuts straight down. The first mode slants each cut
                    // differently: the first leans right going down and the last leans left.
                    if (i == 1)
                        Ck.Line(g, Ck.Accent, 1.3f, Pt(a, t, 0), Pt(a, t, 1));
                    else
                        Ck.Line(g, Ck.Accent, 1.3f, Pt(a, t - 0.18f + k * 0.08f, 0), Pt(a, t + 0.2f - k * 0.15f, 1));
                }
            });

        // ---------------- Finger ----------------

        public static Action<Graphics, RectangleF, Palette>[] FingerBy =>
            Each(2, i => (g, r, p) =>
            {
                // A row of five fingers, marked by pins over the raised ones
                // or by the width of one gap.
                var a = Inset(r, 6f);
                int n = 5;
                // Five equal cells. ax is the top of the low fingers, and w is how much higher the
                // raised ones stand.
                float cell = a.Width / n;
                float ax = a.Y + a.Height * 0.55f;
                float w = a.Height * 0.32f;
                // The outline starts at the bottom-left corner. Each cell adds its two top
                // corners, so the vertical steps come from neighbouring cells sharing an x.
                var sil = new List<PointF> { new PointF(a.X, a.Bottom) };

                for (int k = 0; k < n; k++)
                {
                    // Even cells (0, 2, 4) are raised and odd cells stay low.
                    float up = (k % 2 == 0) ? ax - w : ax;
                    sil.Add(new PointF(a.X + k * cell, up));
                    sil.Add(new PointF(a.X + (k + 1) * cell, up));
                }
                sil.Add(new PointF(a.Right, a.Bottom));
                Ck.Poly(g, Ck.Ink(p), 1.3f, sil);

                // The first mode puts pins 4 px above the raised fingers 0, 2 and 4. The second
                // mode dimensions the span from 2 cells to 3 cells across at the raised height.
                if (i == 0)
                {
                    for (int k = 0; k < n; k += 2)
                        Ck.Pin(g, new PointF(a.X + (k + 0.5f) * cell, ax - w - 4));
                }
                else
                {
                    Ck.Dim(g, Ck.Accent, new PointF(a.X + 2 * cell, ax - w),
                        new PointF(a.X + 3 * cell, ax - w), -4);
                }
            });

        // ---------------- Press ----------------

        public static Action<Graphics, RectangleF, Palette>[] PressPlane =>
            Each(2, i => (g, r, p) =>
            {
                var a = Inset(r, 5f);
                var sil = new List<PointF>();
                for (int k = 0; k <= 20; k++)
                {
                    // 21 samples. The profile climbs 40% of the height from left to right, with
                    // 12% ripples from sin(14t), a little over two cycles.
                    float t = k / 20f;
                    // A rising ridged profile, drawn faint so the cutting
                    // line reads against it.
                    sil.Add(new PointF(a.X + t * a.Width,
                        a.Y + a.Height * (0.75f - 0.4f * t + 0.12f * (float)Math.Sin(t * 14))));
                }
                Ck.Poly(g, Ck.Faint(p), 1.3f, sil, false, true);

                // The cutting plane: level, or slanting.
                if (i == 0)
                    Ck.Line(g, Ck.Accent, 1.3f, a.X, a.Y + a.Height * 0.55f, a.Right, a.Y + a.Height * 0.55f);
                else
                    Ck.Line(g, Ck.Accent, 1.3f, a.X, a.Y + a.Height * 0.75f, a.Right, a.Y + a.Height * 0.35f);
            });

        // ---------------- Punch ----------------

        public static Action<Graphics, RectangleF, Palette>[] PunchDir =>
            Each(3, i => (g, r, p) =>
            {
                // A sloping line and the direction of the push.
                var k = Inset(r, 4f);
                // The sloping line runs from the bottom-left (95% down) to the right at 45% down.
                var a = Pt(k, 0f, 0.95f);
                var b = Pt(k, 1f, 0.45f);
                Ck.Line(g, Ck.Ink(p), 1.3f, a, b);

                var mid = Pt(k, 0.5f, 0.7f);
                PointF n;
                if (i == 0)
                {
                    // The line's normal.
                    float dx = b.X - a.X, dy = b.Y - a.Y;
                    float len = (float)System.Math.Sqrt(dx * dx + dy * dy);
                    n = new PointF(dy / len, -dx / len);
                }
                else if (i == 1)
                {
                    // A fixed direction of about unit length: 0.55² + 0.83² ≈ 0.99.
                    n = new PointF(0.55f, -0.83f);
                }
                else
                {
                    n = new PointF(0, -1);
                }

                // The tip is 22 px along the direction from the line's midpoint. The arrow runs
                // from the tip back to 3 px past the midpoint, so it points at the line.
                var tip = new PointF(mid.X + n.X * 22, mid.Y + n.Y * 22);
                Ck.Arrow(g, Ck.Accent, 1.3f, tip, new PointF(mid.X - n.X * 3, mid.Y - n.Y * 3), 4);

                if (i == 1)
                {
                    // A small ring and dot where the direction is picked.
                    Ck.Ring(g, Ck.Faint(p), 1.3f, tip, 3.2f, 2f, false);
                    Ck.Dot(g, Ck.Faint(p), tip, 1.1f);
                }
            });

        // ---------------- Sprinkle ----------------

        static void Dots(Graphics g, RectangleF r, Palette p,
            Func<Random, RectangleF, PointF?> next, int n = 46)
        {
            var a = Inset(r, 4f);
            // The seed is fixed, so the dot pattern is the same on every draw.
            var rnd = new Random(17);
            // Stops after n accepted dots or 40n tries (1840 for the default 46). A generator that
            // rejects most points therefore ends with fewer dots instead of looping on.
            for (int k = 0, tried = 0; k < n && tried < n * 40; tried++)
            {
                var q = next(rnd, a);
                // Rejects a null result, and any point outside the inset area, without counting
                // it.
                if (q == null || !a.Contains(q.Value)) continue;
                Ck.Dot(g, Ck.Ink(p), q.Value, 1.2f);
                k++;
            }
        }

        /// <summary>
        /// A smooth field in pixel coordinates with values within -1.5 to 1.5. Noise uses it to
        /// choose where dots may land.
        /// </summary>
        static double Field(float x, float y)
            => Math.Sin(x * 0.17) * Math.Cos(y * 0.23) + 0.5 * Math.Sin((x + y) * 0.09);

        static PointF Uniform(Random rnd, RectangleF a)
            => new(a.X + (float)rnd.NextDouble() * a.Width,
                a.Y + (float)rnd.NextDouble() * a.Height);

        static PointF? Noise(Random rnd, RectangleF a)
        {
            var q = Uniform(rnd, a);
            // A uniform point is kept only where the field beats a random threshold between 0.15
            // and 0.55. High-field areas therefore gather more dots.
            return Field(q.X, q.Y) > 0.15 + rnd.NextDouble() * 0.4 ? q : (PointF?)null;
        }

        static PointF Gauss(Random rnd, RectangleF a, PointF c, float s)
        {
            // Box-Muller.
            double u1 = 1.0 - rnd.NextDouble();
            double u2 = rnd.NextDouble();
            double m = Math.Sqrt(-2 * Math.Log(u1));
            // m × cos and m × sin are standard normal values scaled by s. The y spread is 70% of
            // the x spread.
            return new PointF(c.X + (float)(m * Math.Cos(2 * Math.PI * u2)) * s,
                c.Y + (float)(m * Math.Sin(2 * Math.PI * u2)) * s * 0.7f);
        }

        public static Action<Graphics, RectangleF, Palette>[] SprinkleDist =>
            Each(2, i => (g, r, p) =>
            {
                // The second mode is field noise. The first mode is three clusters.
                if (i == 1) { Dots(g, r, p, Noise); return; }

                // The cluster centres are placed on the full rectangle, not the inset.
                var centres = new[]
                {
                    Pt(r, 0.25f, 0.4f), Pt(r, 0.62f, 0.62f), Pt(r, 0.8f, 0.3f),
                };
                // Each dot picks one of the three centres at random, with a 4 px spread.
                Dots(g, r, p, (rnd, a) =>
                    Gauss(rnd, a, centres[rnd.Next(3)], 4f));
            });

        /// <summary>Dots sized by the range grid, nine by six, scaled
        /// between the set minimum and maximum.</summary>
        public static Action<Graphics, RectangleF, Palette>[] RangeDist(Func<RangeSettings> get) =>
            Each(3, i => (g, r, p) =>
            {
                // The settings are fetched when the picture draws, so the dots follow later
                // changes.
                var s = get();
                // The grid is read as row × 9 + col, so it must hold at least 54 values.
                var cells = LiveArt.RangeGrid(s, i, 9, 6);
                // lo is the lower bound and hi the span, so a swapped Min and Max still give a
                // span of 0 or more.
                double lo = Math.Min(s.Min, s.Max), hi = Math.Max(s.Min, s.Max) - lo;
                var a = Inset(r, 4f);
                float cw = a.Width / 9, ch = a.Height / 6;
                // top is half the shorter cell side, the largest size a dot is given.
                float top = Math.Min(cw, ch) * 0.5f;

                for (int row = 0; row < 6; row++)
                    for (int col = 0; col < 9; col++)
                    {
                        // A zero span draws every dot at the middle size 0.5. Other values are
                        // clamped to 0..1. For example, Min 2, Max 10 and a cell of 6 give f 0.5
                        // and d = top × 0.575.
                        double f = hi > 0 ? (cells[row * 9 + col] - lo) / hi : 0.5;
                        float d = top * (0.15f + 0.85f * (float)Math.Max(0, Math.Min(1, f)));
                        Ck.Dot(g, Ck.Accent,
                            new PointF(a.X + (col + 0.5f) * cw, a.Y + (row + 0.5f) * ch), d);
                    }
            });

        public static Action<Graphics, RectangleF, Palette>[] SprinkleLive =>
            Each(2, i => (g, r, p) =>
            {
                // The current settings with the distribution swapped in.
                var s = SprinkleSettings.Current;
                // Only Distribution changes per button. Bias, Noise and MinDistance come from the
                // current settings.
                var set = new SprinkleSettings
                {
                    Distribution = i, Bias = s.Bias,
                    Noise = s.Noise.Copy(), MinDistance = s.MinDistance,
                };

                // Ten metres across the button, in document units.
                var a = Inset(r, 4f);
                double upm = Obvitix.Tools.Rhino.NoiseArt.UnitsPerMeter();
                // m is pixels per document unit, chosen so the inset width covers 10 metres. For
                // example, a 60 px width at 1000 units per metre gives m 0.006.
                double m = a.Width / (10 * upm);

                // The preview region is the inset measured in document units. The predicate
                // accepts every point, and the returned coordinates are scaled back by m.
                foreach (var dr in SprinkleCommand.Preview(set, a.Width / m, a.Height / m,
                    upm, 40, (x, y) => true))
                    Ck.Dot(g, Ck.Accent,
                        new PointF(a.X + (float)(dr[0] * m), a.Y + (float)(dr[1] * m)), 1.2f);
            });

        public static Action<Graphics, RectangleF, Palette>[] RandomDist =>
            Each(3, i => (g, r, p) =>
            {
                // Index 0 is uniform, 1 a single Gaussian cluster at the centre with a spread of
                // 14% of the width, and any other index is field noise.
                switch (i)
                {
                    case 0:
                        Dots(g, r, p, (rnd, a) => Uniform(rnd, a));
                        break;
                    case 1:
                        Dots(g, r, p,
                            (rnd, a) => Gauss(rnd, a, Pt(r, 0.5f, 0.5f), r.Width * 0.14f));
                        break;
                    default:
                        Dots(g, r, p, Noise);
                        break;
                }
            });

        // ---------------- Ladder ----------------

        static void Tick(Graphics g, float x, float y, float h = 5)
            => Ck.Line(g, Ck.Accent, 1.3f, x, y - h, x, y + h);

        public static Action<Graphics, RectangleF, Palette>[] ChopBy =>
            Each(2, i => (g, r, p) =>
            {
                var a = Inset(r, 7f);
                float y = a.Y + a.Height * 0.6f;
                Ck.Line(g, Ck.Ink(p), 1.3f, a.X, y, a.Right, y);

                // The first mode places ticks at even quarters. The second places them every 0.3
                // of the width, with a dimension on the first 0.3 span.
                var xs = i == 0 ? new[] { 0.25f, 0.5f, 0.75f } : new[] { 0.3f, 0.6f, 0.9f };
                foreach (var xv in xs)
                    Tick(g, a.X + xv * a.Width, y);

                if (i == 1)
                    Ck.Dim(g, Ck.Accent, new PointF(a.X, y), new PointF(a.X + 0.3f * a.Width, y), -9);
            });

        static void LadderPic(Graphics g, RectangleF r, Palette p, bool ends, bool step)
        {
            // Five spans give six possible rungs.
            var a = Inset(r, 7f);
            var rungs = 5;

            // Two rails, with rungs between them.
            var top = Ck.Smooth(new[] { Pt(a, 0, 0.15f), Pt(a, 0.5f, 0.3f), Pt(a, 1, 0.12f) }, 10);
            var bot = Ck.Smooth(new[] { Pt(a, 0, 0.85f), Pt(a, 0.5f, 0.95f), Pt(a, 1, 0.8f) }, 10);
            Ck.Poly(g, Ck.Ink(p), 1.3f, top);
            Ck.Poly(g, Ck.Ink(p), 1.3f, bot);

            // Rungs at even fifths; the end rungs only when ends are kept.
            for (int k = 0; k <= rungs; k++)
            {
                // Without ends, rungs 0 and 5 are skipped, leaving four.
                if (!ends && (k == 0 || k == rungs)) continue;
                // A rung picks the nearest rail sample at k / 5 of each rail. For example, rails
                // of 21 samples give indices 0, 4, 8, 12, 16 and 20.
                int i1 = (int)Math.Round(k / (float)rungs * (top.Count - 1));
                int i2 = (int)Math.Round(k / (float)rungs * (bot.Count - 1));
                Ck.Line(g, Ck.Accent, 1.3f, top[i1], bot[i2]);
            }

            if (step)
            {
                // The spacing between two adjacent rungs.
                int i1 = (int)Math.Round(1f / rungs * (bot.Count - 1));
                int i2 = (int)Math.Round(2f / rungs * (bot.Count - 1));
                Ck.Dim(g, Ck.Ink(p), bot[i1], bot[i2], 6);
            }
        }

        /// <summary>
        /// The index picks whether the spacing dimension appears, and ends come from the current
        /// settings.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] LadderBy =>
            Each(2, i => (g, r, p) => LadderPic(g, r, p, LadderSettings.Current.Ends, i == 1));

        /// <summary>
        /// Index 0 keeps the end rungs. The dimension follows the current By setting.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] LadderEnds =>
            Each(2, i => (g, r, p) => LadderPic(g, r, p, i == 0, LadderSettings.Current.By == 1));

        // ---------------- String ----------------

        public static Action<Graphics, RectangleF, Palette>[] StringSpacing =>
            Each(2, i => (g, r, p) =>
            {
                var a = Inset(r, 7f);
                var line = Wiggle(a);
                Ck.Poly(g, Ck.Faint(p), 1.3f, line);

                int n = 5;
                var pins = new List<PointF>();
                for (int k = 0; k < n; k++)
                {
                    // The first mode spreads the five pins from t 0 to 1. The second steps by a
                    // fixed 0.14, ending at 0.56. t counts samples along the curve, not length.
                    float t = i == 0 ? k / (float)(n - 1) : k * 0.14f;
                    pins.Add(line[(int)Math.Round(t * (line.Count - 1))]);
                }
                foreach (var pt in pins)
                    Ck.Box(g, Ck.Accent, 1.3f, new RectangleF(pt.X - 3, pt.Y - 3, 6, 6));

                // The second mode adds a dimension between the first two pins, 8 px off the line.
                if (i == 1)
                    Ck.Dim(g, Ck.Ink(p), pins[0], pins[1], 8);
            });

        // ---------------- Intersection mode ----------------

        public static Action<Graphics, RectangleF, Palette>[] GrowMode =>
            Each(2, i => (g, r, p) =>
            {
                var a = Inset(r, 7f);
                // Two lines end at 35% and 60% of the width.
                var cross = new float[] { 0.35f, 0.6f };
                for (int k = 0; k < 2; k++)
                {
                    float y = a.Y + a.Height * (k == 0 ? 0.3f : 0.7f);
                    float x0 = a.X + cross[k] * a.Width;
                    Ck.Line(g, Ck.Ink(p), 1.3f, a.X, y, x0, y);
                    // The first mode extends each line by a fixed 30% of the width, to 65% and
                    // 90%. The second runs both to a shared boundary 2 px inside the right edge,
                    // shown as a faint vertical line.
                    float x1 = i == 0 ? x0 + 0.3f * a.Width : a.Right - 2;
                    Ck.Line(g, Ck.Accent, 1.3f, x0, y, x1, y);
                }
                if (i == 1)
                    Ck.Line(g, Ck.Faint(p), 1.3f, a.Right - 2, a.Y, a.Right - 2, a.Bottom, true);
            });

        public static Action<Graphics, RectangleF, Palette>[] KnitMode =>
            Each(2, i => (g, r, p) =>
            {
                var a = Inset(r, 7f);
                var p1 = Pt(a, 0.42f, 0.42f);
                var p2 = Pt(a, 0.58f, 0.62f);
                // cross is the midpoint of the gap between p1 and p2.
                var cross = new PointF((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);

                var q0 = Pt(a, 0, 0.4f);
                var q1 = Pt(a, 1, 0.65f);

                if (i == 0)
                {
                    // The two ends shown faint, the joined line rebuilt
                    // through their midpoint.
                    Ck.Line(g, Ck.Faint(p), 1.3f, q0, p1, true);
                    Ck.Line(g, Ck.Faint(p), 1.3f, p2, q1, true);
                    Ck.Line(g, Ck.Ink(p), 1.3f, q0, cross);
                    Ck.Line(g, Ck.Ink(p), 1.3f, cross, q1);
                    Ck.Dot(g, Ck.Accent, cross, 2.4f);
                }
                else
                {
                    // The two lines kept, with a bridge across the gap.
                    Ck.Line(g, Ck.Ink(p), 1.3f, q0, p1);
                    Ck.Line(g, Ck.Ink(p), 1.3f, p2, q1);
                    Ck.Line(g, Ck.Accent, 1.3f, p1, p2);
                }
            });
        // ---------------- New 0.5 thumbs ----------------

        /// <summary>A plan before and after a north mark is placed on it.</summary>
        public static void NorthConcept(Graphics g, RectangleF r, Palette p)
        {
            // Draws the captions and hands back the left and right half rectangles used below.
            Ck.Halves(g, r, p, T("図面でクリック", "click on the plan"),
                T("方位記号を置く", "a north mark placed"),
                out var l, out var rr);

            foreach (var a in new[] { l, rr })
            {
                // A little plot plan: a site outline and two blocks.
                var sq = new[] { Pt(a, 0.05f, 0.1f), Pt(a, 0.7f, 0.04f), Pt(a, 0.78f, 0.95f), Pt(a, 0.1f, 0.92f) };
                Ck.Poly(g, Ck.Faint(p), 1.3f, sq, true, false);
                Ck.Box(g, Ck.Faint(p), 1.3f, new RectangleF(a.X + a.Width * 0.15f, a.Y + a.Height * 0.22f, a.Width * 0.25f, a.Height * 0.32f), false);
                Ck.Box(g, Ck.Faint(p), 1.3f, new RectangleF(a.X + a.Width * 0.45f, a.Y + a.Height * 0.5f, a.Width * 0.2f, a.Height * 0.3f), false);
            }

            // A cross where the click lands, and the mark itself on the right.
            var click = Pt(l, 0.86f, 0.42f);
            Ck.Line(g, Ck.Accent, 1.3f, click.X - 5, click.Y, click.X + 5, click.Y);
            Ck.Line(g, Ck.Accent, 1.3f, click.X, click.Y - 5, click.X, click.Y + 5);

            // The mark's box is the smaller of half the half's height and 22% of its width, so it
            // fits either way.
            float d = Math.Min(rr.Height * 0.5f, rr.Width * 0.22f);
            var mid = Pt(rr, 0.86f, 0.42f);
            var box = new RectangleF(mid.X - d / 2, mid.Y - d / 2, d, d);
            Ck.Shape(g, box, NorthShape(MarkNorthSettings.Current.Style),
                p, false, Ck.Accent, null, 0f);
        }

        /// <summary>Grow: an open curve, and the same curve with the chosen
        /// end(s) extended.</summary>
        public static void GrowConcept(Graphics g, RectangleF r, Palette p)
        {
            var s = GrowSettings.Current;
            // Ends 0 and 1 get their own captions, and any other value uses the end caption.
            string where = s.Ends == 0 ? T("両端を延ばす", "both ends grown")
                : s.Ends == 1 ? T("始点を延ばす", "the start grown")
                : T("終点を延ばす", "the end grown");

            Ck.Halves(g, r, p, T("開いた曲線", "an open curve"), where,
                out var l, out var rr);

            // Ends 3 leaves the left curve unextended, so the style argument there has no effect.
            GrowPic(g, l, p, 3, 0);
            GrowPic(g, rr, p, s.Ends, s.Style);
        }

        /// <summary>Paste-in-Place: the copied box with its base point on the
        /// left, and copies of it standing at three clicks on the right.</summary>
        public static void PlopConcept(Graphics g, RectangleF r, Palette p)
        {
            Ck.Halves(g, r, p, T("コピーしたオブジェクト", "what you copied"),
                T("クリックした所に貼る", "pasted at each click"),
                out var l, out var rr);

            var anchors = new[] { Ck.Anchor.Bottom, Ck.Anchor.Center, Ck.Anchor.Corner };
            // Base is clamped to 0..2, so out-of-range values fall back to the nearest anchor.
            var anchor = anchors[Math.Max(0, Math.Min(2,
                PlopSettings.Current.Base))];

            // The copied object is drawn in the middle 40% of the left half.
            var one = new RectangleF(l.X + l.Width * 0.3f, l.Y, l.Width * 0.4f, l.Height);
            Ck.AnchorThumb(g, one, p, anchor);

            var src = Ck.Corners(0, -0.2, 0, 4, 2.2, 1).ToList();
            // The view is fitted to the ground sheet, 0..4 by -0.2..2.2, with a 2 px margin.
            var v = new Ck.View(true).Fit(rr, src, 2f);
            Ck.Poly(g, Ck.Faint(p), 1.3f, new[]
                { v.P(0, -0.2, 0), v.P(4, -0.2, 0), v.P(4, 2.2, 0), v.P(0, 2.2, 0) },
                true, false);

            foreach (var pt in new[] { new Point3d(0.6, 1.4, 0), new Point3d(2.2, 0.4, 0), new Point3d(3.6, 1.6, 0) })
            {
                // The box as placed at that click, and a cross at the click.
                const double cx = 0.9, cy = 0.7, cz = 0.7;
                // The default placement centres the 0.9 by 0.7 box in plan on the click. For
                // example, a click at (2.2, 0.4) spans x 1.75..2.65 and y 0.05..0.75.
                var (x, y, z) = (pt.X - cx / 2, pt.Y - cy / 2, 0.0);
                // Center sets z to -cz / 2. Corner moves the box's minimum corner onto the click,
                // so it extends in +x and +y.
                switch (anchor)
                {
                    case Ck.Anchor.Bottom:
                        break;
                    case Ck.Anchor.Center:
                        z = -cz / 2;
                        break;
                    default:
                        x = pt.X;
                        y = pt.Y;
                        break;
                }

                // The box's base height is z clamped to 0 or more.
                Ck.IsoBox(g, v, Ck.Ink(p), 1.3f, x, y, Math.Max(0, z), x + cx, y + cy, Math.Max(0, z) + cz);
                var d = v.P(pt);
                Ck.Line(g, Ck.Accent, 1.3f, d.X - 4, d.Y, d.X + 4, d.Y);
                Ck.Line(g, Ck.Accent, 1.3f, d.X, d.Y - 4, d.X, d.Y + 4);
            }
        }

        // ---------------- Addendum thumbs ----------------

        /// <summary>Layer: a list of layers, then the same list with random
        /// colours.</summary>
        public static void LayerConcept(Graphics g, RectangleF r, Palette p)
        {
            Ck.Halves(g, r, p, T("レイヤー", "layers"),
                T("ランダムな色", "random colours"), out var l, out var rr);

            // A stored seed of 0 falls back to 11, the constant Swatches uses. The palette and
            // tone are the current ones, because Like is called with no arguments.
            var cs = RandomLayerColorsCommand.Sample(Like(), 5,
                RandomLayerColorsSettings.Current.Seed == 0 ? 11
                    : RandomLayerColorsSettings.Current.Seed);

            int rows = 5;
            // Five rows, each at most 14 px tall, centred vertically in the half.
            float row = Math.Min(14f, l.Height / rows);
            float y0 = l.Y + (l.Height - row * rows) / 2f;
            for (int k = 0; k < rows; k++)
            {
                foreach (var a in new[] { l, rr })
                {
                    float y = y0 + k * row;
                    // Each swatch sits 20% in and is 4 px smaller than its row. It is filled with
                    // colour k on the right and left as an empty faint box on the left.
                    var sw = new RectangleF(a.X + a.Width * 0.2f, y + 2, row - 4, row - 4);
                    if (a == rr)
                        g.FillRectangle(Color.FromArgb(cs[k].R, cs[k].G, cs[k].B), sw);
                    else
                        Ck.Box(g, Ck.Faint(p), 1.3f, sw, false);

                    // The name line's length cycles through 55%, 63% and 71% of the half. It is
                    // the same in both halves, so the rows line up.
                    Ck.Line(g, a == rr ? Ck.Ink(p) : Ck.Faint(p),
                        1.3f, sw.Right + 6, y + row / 2, a.X + a.Width * (0.55f + 0.08f * (k % 3)), y + row / 2);
                }
            }
        }
        public static Action<Graphics, RectangleF, Palette>[] VoxelOutput =>
            Each(2, i => (g, r, p) =>
            {
                var a = Inset(r, 5f);
                // Square cells, six across the shorter side, with the grid centred in the inset.
                float cell = Math.Min(a.Width, a.Height) / 6f;
                float x0 = a.X + (a.Width - 6 * cell) / 2f;
                float y0 = a.Y + (a.Height - 6 * cell) / 2f;

                for (int rw = 0; rw < 6; rw++)
                    for (int c = 0; c < 6; c++)
                        if (InDisc(c, rw))
                        {
                            float x = x0 + c * cell, y = y0 + rw * cell;
                            if (i == 1)
                            {
                                // Every cell as a box of its own.
                                Ck.Box(g, Ck.Accent, 1.3f,
                                    new RectangleF(x + 1, y + 1, cell - 2, cell - 2));
                                // The second mode draws each cell as its own box, inset 1 px.
                                continue;
                            }

                            // The cells filled as one body, edged only where
                            // there is no neighbour.
                            Ck.Fill(g, Ck.Wash(p), new[]
                                { new PointF(x, y), new PointF(x + cell, y),
                                  new PointF(x + cell, y + cell), new PointF(x, y + cell) });

                            // An edge is drawn only where the neighbour is outside the disc or the
                            // grid, so the filled cells read as one outline.
                            if (!InDisc(c - 1, rw)) Ck.Line(g, Ck.Accent, 1.3f, x, y, x, y + cell);
                            if (!InDisc(c + 1, rw)) Ck.Line(g, Ck.Accent, 1.3f, x + cell, y, x + cell, y + cell);
                            if (!InDisc(c, rw - 1)) Ck.Line(g, Ck.Accent, 1.3f, x, y, x + cell, y);
                            if (!InDisc(c, rw + 1)) Ck.Line(g, Ck.Accent, 1.3f, x, y + cell, x + cell, y + cell);
                        }
            });

        /// <summary>Strip output: separate sheets, or one outline with the
        /// strip lattice inside it.</summary>
        public static Action<Graphics, RectangleF, Palette>[] StripOutput =>
            Each(2, i => (g, r, p) =>
            {
                var a = Inset(r, 6f);
                const int cols = 4, bands = 3;

                // wave lifts the sheet by up to 12% of the height at u 0.5, curving the whole
                // strip the same way.
                PointF wave(float u, float v)
                    => new(a.X + u * a.Width, a.Y + v * a.Height +
                        (float)Math.Sin(u * Math.PI) * a.Height * -0.12f);

                if (i == 0)
                {
                    // One sheet per cell, with a small gap between them.
                    float m = 0.035f;
                    for (int c = 0; c < cols; c++)
                        for (int k = 0; k < bands; k++)
                        {
                            float u0 = c / (float)cols + m, u1 = (c + 1) / (float)cols - m;
                            float v0 = 0.12f + 0.8f * k / bands + m;
                            float v1 = 0.12f + 0.8f * (k + 1) / bands - m;

                            var sheet = new List<PointF>();
                            // Top edge left to right, then bottom edge right to left, so the ten
                            // points form one closed loop per sheet.
                            for (int s = 0; s <= 4; s++) sheet.Add(wave(u0 + (u1 - u0) * s / 4, v0));
                            for (int s = 4; s >= 0; s--) sheet.Add(wave(u0 + (u1 - u0) * s / 4, v1));
                            Ck.Fill(g, Ck.Wash(p), sheet);
                            Ck.Poly(g, Ck.Accent, 1.3f, sheet, true);
                        }
                    return;
                }

                // The outline, with the column and band lines inside it.
                var outline = new List<PointF>();
                // The second mode draws one outline of 21 samples along each long edge.
                for (int s = 0; s <= 20; s++) outline.Add(wave(s / 20f, 0.12f));
                for (int s = 20; s >= 0; s--) outline.Add(wave(s / 20f, 0.92f));
                Ck.Poly(g, Ck.Faint(p), 1.3f, outline, true);

                // Column lines are straight, because wave shifts both ends of a fixed u equally.
                // Band lines follow the curve.
                for (int c = 1; c < cols; c++)
                    Ck.Line(g, Ck.Accent, 1.3f, wave(c / (float)cols, 0.12f), wave(c / (float)cols, 0.92f));
                for (int k = 1; k < bands; k++)
                {
                    var line = new List<PointF>();
                    for (int s = 0; s <= 20; s++) line.Add(wave(s / 20f, 0.12f + 0.8f * k / bands));
                    Ck.Poly(g, Ck.Accent, 1.3f, line);
                }
            });

        /// <summary>A block centred on, above or below the line through its
        /// insertion point.</summary>
        public static Action<Graphics, RectangleF, Palette>[] BarAlign =>
            Each(3, i => (g, r, p) =>
            {
                var a = Inset(r, 6f);
                var c = Pt(a, 0.5f, 0.5f);
                float h = a.Height * 0.44f;
                float w = h * 0.8f;
                // Index 0 centres the block on the line. Index 1 puts its top edge on the line, so
                // it hangs below on screen. Index 2 puts its bottom edge on the line.
                float y = i == 0 ? c.Y - h / 2 : i == 1 ? c.Y : c.Y - h;
                Ck.Line(g, Ck.Faint(p), 1.3f, a.X, c.Y, a.Right, c.Y, true);

                var glyph = new[]
                {
                    new PointF(c.X - w / 2, y), new PointF(c.X + w / 2, y),
                    new PointF(c.X + w / 2, y + h), new PointF(c.X - w / 2, y + h),
                };
                Ck.Fill(g, Ck.Wash(p), glyph);
                Ck.Poly(g, Ck.Accent, 1.3f, glyph, true);
                // The dot marks the insertion point, at the centre on the line.
                Ck.Dot(g, Ck.Ctx(p), c, 2.4f);
            });

        /// <summary>A curve with short cross lines at even fifths along it,
        /// the end ones only when ends are kept, and optionally the spacing
        /// between two of them.</summary>
        static void TransectPic(Graphics g, RectangleF r, Palette p, bool ends, bool step)
        {
            var a = Inset(r, 8f);
            var line = Ck.Smooth(new[] { Pt(a, 0, 0.65f), Pt(a, 0.35f, 0.3f), Pt(a, 0.7f, 0.6f), Pt(a, 1, 0.35f) }, 10);
            Ck.Poly(g, Ck.Ink(p), 1.3f, line);

            int cuts = 5;
            var marks = new List<PointF>();
            for (int k = 0; k <= cuts; k++)
            {
                if (!ends && (k == 0 || k == cuts)) continue;
                // Cuts fall at even fifths of the samples. At the ends the neighbour index is
                // clamped, so the tangent there uses the end sample and its single neighbour.
                int at = (int)Math.Round(k / (float)cuts * (line.Count - 1));
                var next = line[Math.Min(line.Count - 1, at + 1)];
                var prev = line[Math.Max(0, at - 1)];
                float tx = next.X - prev.X, ty = next.Y - prev.Y;
                float len = (float)Math.Sqrt(tx * tx + ty * ty);
                // A cut with an almost zero tangent is skipped and adds no mark.
                if (len < 0.001f) continue;

                // The tangent is turned 90° and scaled to 7, so each cross line is 14 px long.
                var n = new PointF(-ty / len * 7f, tx / len * 7f);
                Ck.Line(g, Ck.Accent, 1.3f, new PointF(line[at].X - n.X, line[at].Y - n.Y),
                    new PointF(line[at].X + n.X, line[at].Y + n.Y));
                marks.Add(line[at]);
            }

            // With ends kept, marks 1 and 2 are used, skipping the end mark. Without ends, marks 0
            // and 1 are the same two cuts, so the dimension spans the same gap either way.
            if (step && marks.Count > 2)
                Ck.Dim(g, Ck.Ink(p), marks[ends ? 1 : 0], marks[ends ? 2 : 1], 9);
        }

        /// <summary>
        /// The index picks the spacing dimension, and ends come from the current settings.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] TransectBy =>
            Each(2, i => (g, r, p) => TransectPic(g, r, p,
                TransectSettings.Current.Ends, i == 1));

        /// <summary>
        /// Index 0 keeps end cuts. The dimension follows the current By setting.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] TransectEnds =>
            Each(2, i => (g, r, p) => TransectPic(g, r, p,
                i == 0, TransectSettings.Current.By == 1));

        /// <summary>Bristles along an arc: outward from it, inward, or
        /// centred on it.</summary>
        public static Action<Graphics, RectangleF, Palette>[] BristleSide =>
            Each(3, i => (g, r, p) =>
            {
                // An arc and short lines along its normal.
                var a = Inset(r, 6f);
                float cx = a.X + a.Width / 2;
                // The circle's centre lies below the inset area, so the visible upper arc is
                // shallow. It sweeps 0.32π to 0.68π from left to right.
                float cy = a.Bottom + a.Height * 0.35f;
                float rad = a.Height * 0.85f;
                var arc = new List<PointF>();
                for (int k = 0; k <= 24; k++)
                {
                    double th = Math.PI * (0.32 + 0.36 * k / 24.0);
                    arc.Add(new PointF(cx - rad * (float)Math.Cos(th), cy - rad * (float)Math.Sin(th)));
                }
                Ck.Poly(g, Ck.Ink(p), 1.3f, arc);

                float len = a.Height * 0.32f;
                // Five bristles at samples 2, 7, 12, 17 and 22.
                for (int k = 2; k <= 22; k += 5)
                {
                    var o = arc[k];
                    // (o - centre) / rad is the outward unit normal. Index 0 runs 0..len outward,
                    // 1 runs -len..0 inward, and 2 is centred on the arc.
                    float nx = (o.X - cx) / rad, ny = (o.Y - cy) / rad;
                    float t0 = i == 0 ? 0 : i == 1 ? -len : -len / 2f;
                    float t1 = t0 + len;
                    Ck.Line(g, Ck.Accent, 1.3f,
                        new PointF(o.X + nx * t0, o.Y + ny * t0),
                        new PointF(o.X + nx * t1, o.Y + ny * t1));
                }
            });

        /// <summary>Gather: points on a ring around a centre, moved inward
        /// or outward.</summary>
        public static Action<Graphics, RectangleF, Palette>[] GatherDirection =>
            Each(2, i => (g, r, p) =>
            {
                var a = Inset(r, 6f);
                var centre = Pt(a, 0.5f, 0.5f);
                Ck.Dot(g, Ck.Ink(p), centre, 2.4f);

                for (int k = 0; k < 6; k++)
                {
                    // Six points, turned 0.3 rad from the axis and stretched 1.5 times in x.
                    double th = Math.PI * 2 * k / 6.0 + 0.3;
                    float ux = (float)Math.Cos(th), uy = (float)Math.Sin(th);
                    float surf = a.Height * 0.32f;
                    // Points start on a ring at 0.32 of the height and move to 0.16 (inward) or
                    // 0.46 (outward). The faint box is the start and the accent box is the result.
                    float free = i == 0 ? a.Height * 0.16f : a.Height * 0.46f;
                    var on = new PointF(centre.X + ux * surf * 1.5f, centre.Y + uy * surf);
                    var off = new PointF(centre.X + ux * free * 1.5f, centre.Y + uy * free);
                    Ck.Box(g, Ck.Faint(p), 1.3f, new RectangleF(on.X - 3, on.Y - 3, 6, 6), true);
                    Ck.Box(g, Ck.Accent, 1.3f, new RectangleF(off.X - 3, off.Y - 3, 6, 6));
                }
            });
        public static Action<Graphics, RectangleF, Palette>[] ExportSplit => Each(2, i => (g, r, p) =>
        {
            var k = Inset(r, 6f);
            // Index 0 shows two sheets with two rings each. Index 1 shows four sheets with one
            // ring each.
            int n = i == 0 ? 2 : 4;
            // Each sheet is width / (1.4n) wide and starts 0.2 of its slot in.
            float w = k.Width / (n * 1.4f), h = k.Height * 0.62f;
            for (int j = 0; j < n; j++)
            {
                float x = k.X + (j + 0.2f) * k.Width / n;
                float y = k.Y + k.Height * 0.2f;
                // Five corners with the top-right cut off by 0.3w.
                var shp = new[] { new PointF(x, y), new PointF(x + w * 0.7f, y),
                    new PointF(x + w, y + w * 0.3f), new PointF(x + w, y + h), new PointF(x, y + h) };
                Ck.Fill(g, Ck.Wash(p), shp);
                Ck.Poly(g, Ck.Ink(p), 1.3f, shp, true);
                int rings = i == 0 ? 2 : 1;
                for (int m = 0; m < rings; m++)
                    Ck.Ring(g, Ck.Accent, 1.3f, new PointF(x + w / 2, y + h * (rings == 1 ? 0.55f : 0.38f + 0.3f * m)), Math.Min(w, h) * 0.18f);
            }
        });

        /// <summary>Swatches for each palette.</summary>
        public static Action<Graphics, RectangleF, Palette>[] DyePalette =>
            Each(4, i => (g, r, p) => Swatches(g, r, p, DyeSettings.Current.Dealer(i)));

        /// <summary>Swatches for each tone.</summary>
        public static Action<Graphics, RectangleF, Palette>[] DyeTone =>
            Each(4, i => (g, r, p) => Swatches(g, r, p, DyeSettings.Current.Dealer(-1, i)));

        /// <summary>Six bars, each with its own colour or in two groups of
        /// three, the groups boxed.</summary>
        public static Action<Graphics, RectangleF, Palette>[] DyeBy =>
            Each(3, i => (g, r, p) =>
            {
                var a = Inset(r, 6f);
                var cs = RandomLayerColorsCommand.Sample(DyeSettings.Current.Dealer(), 6, 11);

                float sw = a.Width / 7;
                float h = a.Height * 0.4f;
                for (int k = 0; k < 6; k++)
                {
                    // The first mode gives each bar its own colour. The others use k / 3, so bars
                    // 0..2 share colour 0 and bars 3..5 share colour 1.
                    int ci = i == 0 ? k : k / 3;
                    // The modulo keeps the index inside the list if Sample returns fewer than six
                    // colours.
                    var c = cs[ci % cs.Count];
                    // Bars are centred in sixths of the width and are one seventh of the width
                    // wide.
                    float x = a.X + (k + 0.5f) * a.Width / 6 - sw / 2;
                    float y = a.Y + a.Height * 0.3f;
                    g.FillRectangle(Color.FromArgb(c.R, c.G, c.B), new RectangleF(x, y, sw, h));
                }

                // Two group boxes for the grouped modes. The last argument separates mode 1 from
                // mode 2.
                if (i > 0)
                    for (int q = 0; q < 2; q++)
                    {
                        var groupBox = new RectangleF(a.X + q * a.Width / 2 + 2, a.Y + a.Height * 0.18f,
                            a.Width / 2 - 4, a.Height * 0.64f);
                        Ck.Box(g, Ck.Ink(p), 1.3f, groupBox, i == 1);
                    }
            });

        /// <summary>An oval with arrows pointing outward from it, or inward.</summary>
        public static Action<Graphics, RectangleF, Palette>[] OutwardMode =>
            Each(2, i => (g, r, p) =>
            {
                var a = Inset(r, 6f);
                var c = Pt(a, 0.5f, 0.5f);
                // The oval is 0.48 of the height across and 0.3 of the height tall.
                float r0 = a.Height * 0.48f;
                float r1 = a.Height * 0.3f;

                Ck.Ring(g, Ck.Ink(p), 1.3f, c, r0, r1, false);
                Ck.Dot(g, Ck.Ctx(p), c, 2.4f);

                for (int k = 0; k < 8; k++)
                {
                    double th = 2 * Math.PI * k / 8.0;
                    var q = new PointF(c.X + r0 * (float)Math.Cos(th), c.Y + r1 * (float)Math.Sin(th));
                    // The arrow direction is the angle's unit vector, not the oval's true normal.
                    // It matches the normal only on the axes.
                    float ux = (float)Math.Cos(th), uy = (float)Math.Sin(th);
                    const float len = 8f;

                    // Mode 0 points 8 px out from the oval. Mode 1 points 7 px in.
                    float s = i == 0 ? len : -7f;
                    Ck.Arrow(g, Ck.Accent, 1.3f, q, new PointF(q.X + ux * s, q.Y + uy * s), 3f);
                }
            });

        /// <summary>The direction each centre mode gives: from each ring's
        /// own centre, from a shared centre, from a point below, or
        /// straight up.</summary>
        public static Action<Graphics, RectangleF, Palette>[] OutwardCenter =>
            Each(4, i => (g, r, p) =>
            {
                var a = Inset(r, 6f);

                // The fourth mode draws four vertical arrows at 0.2..0.8 of the width, each 40% of
                // the height tall.
                if (i == 3)
                {
                    // Straight up from a base line.
                    float by = a.Y + a.Height * 0.65f;
                    Ck.Line(g, Ck.Ink(p), 1.3f, a.X + 6, by, a.Right - 6, by);
                    for (int k = 0; k < 4; k++)
                    {
                        float x = a.X + a.Width * (0.2f + 0.2f * k);
                        Ck.Arrow(g, Ck.Accent, 1.3f, new PointF(x, by), new PointF(x, by - a.Height * 0.4f), 3f);
                    }
                    return;
                }

                var ctr = new[] { Pt(a, 0.3f, 0.5f), Pt(a, 0.7f, 0.5f) };
                float rr = a.Height * 0.26f;
                // The shared centre is the middle for mode 1 and a point low in the button for
                // mode 2.
                PointF ax = i == 2 ? Pt(a, 0.5f, 0.85f) : Pt(a, 0.5f, 0.5f);

                foreach (var q in ctr)
                {
                    Ck.Ring(g, Ck.Ink(p), 1.3f, q, rr, -1);

                    // Each ring's own centre for the first mode, the shared
                    // point otherwise.
                    var cen = i == 0 ? q : ax;

                    if (i == 0)
                        Ck.Pin(g, q);

                    for (int k = 0; k < 6; k++)
                    {
                        double th = 2 * Math.PI * k / 6.0 + 0.5;
                        float ux = (float)Math.Cos(th), uy = (float)Math.Sin(th);
                        var o = new PointF(q.X + rr * ux, q.Y + rr * uy);
                        float ox = o.X - cen.X, oy = o.Y - cen.Y;

                        // Turned the way the point already lies from the centre.
                        float sign = (ox * ux + oy * uy) >= 0 ? 1f : -1f;
                        Ck.Line(g, Ck.Accent, 1.3f, o,
                            new PointF(o.X + ux * 6f * sign, o.Y + uy * 6f * sign));
                    }
                }

                if (i != 0)
                    Ck.Pin(g, ax);
            });

        /// <summary>One to four nested outlines, the innermost accented.</summary>
        public static Action<Graphics, RectangleF, Palette>[] TraceLevels =>
            Each(4, i => (g, r, p) =>
            {
                var a = Inset(r, 6f);
                var c = Pt(a, 0.5f, 0.5f);
                // lev is the number of outlines, from 1 to 4.
                int lev = i + 1;

                for (int k = 0; k < lev; k++)
                {
                    // The scale falls for each level. For four levels it is 1, 0.778, 0.556 and
                    // 0.333, so the innermost is always the smallest.
                    float f = 1f - k / (lev + 0.5f);
                    var outline = new List<PointF>();
                    for (int s = 0; s < 40; s++)
                    {
                        double t = 2 * Math.PI * s / 40.0;
                        // Three lobes wobbling by 18%, with the phase moved 0.4 per level so the
                        // outlines are not plain copies.
                        float rr = 1f + 0.18f * (float)Math.Sin(3 * t + k * 0.4);
                        outline.Add(new PointF(c.X + a.Height * 0.75f * f * rr * (float)Math.Cos(t),
                            c.Y + a.Height * 0.45f * f * rr * (float)Math.Sin(t)));
                    }
                    // The last outline, the innermost, is in the accent colour.
                    Ck.Poly(g, k == lev - 1 ? Ck.Accent : Ck.Ink(p), 1.3f, outline, true, false);
                }
            });

        /// <summary>A dot as a circle, a square or a diamond.</summary>
        static List<PointF> PixelDot(int shape, PointF c, float rad)
        {
            // Shape 1 is a square and shape 2 a diamond. Any other value gives a 16-point circle.
            if (shape == 1)
                return new List<PointF>
                {
                    new(c.X - rad, c.Y - rad), new(c.X + rad, c.Y - rad),
                    new(c.X + rad, c.Y + rad), new(c.X - rad, c.Y + rad),
                };
            if (shape == 2)
                return new List<PointF>
                {
                    new(c.X, c.Y - rad), new(c.X + rad, c.Y),
                    new(c.X, c.Y + rad), new(c.X - rad, c.Y),
                };
            return Enumerable.Range(0, 16).Select(k => new PointF(
                c.X + rad * (float)Math.Cos(Math.PI * k / 8),
                c.Y + rad * (float)Math.Sin(Math.PI * k / 8))).ToList();
        }

        /// <summary>Rows of dots growing from left to right, on a square
        /// grid or staggered.</summary>
        static void PixelPic(Graphics g, RectangleF r, Palette p, int shape, int pattern)
        {
            var a = Inset(r, 6f);
            // Four dot pitches fit the height.
            float pitch = a.Height / 4;
            // The staggered pattern spaces rows by pitch × 0.866 (√3/2) and shifts odd rows by
            // half a pitch for hexagonal packing.
            float step = pattern == 1 ? pitch * 0.866f : pitch;

            for (int row = 0; ; row++)
            {
                float y = a.Y + (row + 0.5f) * step;
                // Rows and columns stop once a dot would pass the edge by more than half a pixel.
                if (y + pitch / 2 > a.Bottom + 0.5f) break;
                float off = pattern == 1 && row % 2 == 1 ? pitch / 2 : 0;

                for (int col = 0; ; col++)
                {
                    float x = a.X + (col + 0.5f) * pitch + off;
                    if (x + pitch / 2 > a.Right + 0.5f) break;

                    float u = (x - a.X) / a.Width;
                    // Radius grows with the square root of the distance across. For example, u
                    // 0.25 gives pitch / 4.
                    float rad = pitch / 2 * (float)Math.Sqrt(u);
                    // Dots under 0.8 px are skipped, so the left end can start empty.
                    if (rad < 0.8f) continue;

                    Ck.Fill(g, Ck.Accent, PixelDot(shape, new PointF(x, y), rad));
                }
            }
        }

        /// <summary>
        /// The index is the shape, and the pattern comes from the current settings.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] PixelShape =>
            Each(3, i => (g, r, p) => PixelPic(g, r, p, i, PixelSettings.Current.Pattern));

        /// <summary>
        /// The index is the pattern, and the shape comes from the current settings.
        /// </summary>
        public static Action<Graphics, RectangleF, Palette>[] PixelPattern =>
            Each(2, i => (g, r, p) => PixelPic(g, r, p, PixelSettings.Current.Shape, i));

        /// <summary>A letter A as x, y pairs in em units, y down.</summary>
        private static readonly float[][] Letter = new[]
        {
            new[] { 0f, 1f, 0.38f, 0f, 0.62f, 0f, 1f, 1f, 0.76f, 1f, 0.66f, 0.72f, 0.34f, 0.72f, 0.24f, 1f },
        };

        /// <summary>The 6x6 cells of the voxel picture, row by row.</summary>
        private static readonly bool[,] VoxelDisc = new bool[,]
        {
            { false, true, true, true, true, false },
            { true, true, true, true, true, true },
            { true, true, true, true, true, true },
            { true, true, true, true, true, true },
            { false, true, true, true, true, true },
            { false, false, true, true, true, false },
        };

        /// <summary>
        /// Bounds are checked before the array is read, so probes at -1 or 6 from VoxelOutput
        /// return false instead of throwing. The array is read row first.
        /// </summary>
        internal static bool InDisc(int c, int row)
            => c >= 0 && row >= 0 && c < 6 && row < 6 && VoxelDisc[row, c];

        /// <summary>Pictures drawn in an oblique view of a box.</summary>
        public static class Draft
        {
            /// <summary>
            /// Builds the same pivot pictures as Anchors, one per anchor given.
            /// </summary>
            public static Action<Graphics, RectangleF, Palette>[] Pivots(params Ck.Anchor[] a) =>
                a.Select(x => (Action<Graphics, RectangleF, Palette>)((g, r, p) =>
                    Ck.PivotThumb(g, r, p, x))).ToArray();

            /// <summary>
            /// Index 0 dimensions Z at the front-left edge, 1 dimensions X below the box, 2
            /// dimensions Y beyond its right side, and 3 shows all three. This follows the flat
            /// ScaleAxis order.
            /// </summary>
            public static Action<Graphics, RectangleF, Palette>[] ScaleAxis =>
                Thumbs.Each(4, i => (g, r, p) =>
                {
                    var v = Ck.Ob(r);
                    Ck.Solid(g, v, p, false);
                    if (i == 0 || i == 3)
                        Ck.Dim3(g, v, Ck.Accent, new Point3d(-0.05, 0, 0), new Point3d(-0.05, 0, BZ));
                    if (i == 1 || i == 3)
                        Ck.Dim3(g, v, Ck.Accent, new Point3d(0, 0, -0.08), new Point3d(BX, 0, -0.08));
                    if (i == 2 || i == 3)
                        Ck.Dim3(g, v, Ck.Accent, new Point3d(BX + 0.05, 0, 0), new Point3d(BX + 0.05, BY, 0));
                });

            /// <summary>The twelve edges of a box, dashed.</summary>
            static void Cavity(Graphics g, Ck.View v, Color c,
                double x0, double y0, double z0, double x1, double y1, double z1)
            {
                // Tests all 28 corner pairs and keeps the 12 that differ in one coordinate. The
                // last argument to Ck.Line is true for each edge.
                var cs = Ck.Corners(x0, y0, z0, x1, y1, z1).ToList();
                for (int h = 0; h < 8; h++)
                    for (int j = h + 1; j < 8; j++)
                    {
                        int diff = (cs[h].X == cs[j].X ? 0 : 1) + (cs[h].Y == cs[j].Y ? 0 : 1)
                            + (cs[h].Z == cs[j].Z ? 0 : 1);
                        if (diff == 1)
                            Ck.Line(g, c, 1.3f, v.P(cs[h]), v.P(cs[j]), true);
                    }
            }

            /// <summary>
            /// Four corners at height z in a consistent loop order. Callers can pass them as a
            /// closed polygon or walk them one by one.
            /// </summary>
            static Point3d[] Rect(double x0, double y0, double x1, double y1, double z) => new[]
            {
                new Point3d(x0, y0, z), new Point3d(x1, y0, z),
                new Point3d(x1, y1, z), new Point3d(x0, y1, z),
            };

            public static Action<Graphics, RectangleF, Palette>[] HollowOpen =>
                Thumbs.Each(3, i => (g, r, p) =>
                {
                    var v = Ck.Ob(r);
                    Ck.Solid(g, v, p, false);
                    if (i == 0)
                    {
                        // A closed cavity inside the box.
                        Cavity(g, v, Ck.Ctx(p), 0.12, 0.12, 0.12, BX - 0.12, BY - 0.12, BZ - 0.12);
                        return;
                    }

                    // The cavity opening through the top or the bottom face.
                    var c = Ck.Accent;
                    bool top = i == 1;
                    // The rim lies on the open face (top BZ or bottom 0), and the floor lies 0.12
                    // inside the opposite face.
                    double open = top ? BZ : 0;
                    double floor = top ? 0.12 : BZ - 0.12;
                    // The rim, the four side edges and the floor together outline the open cavity.
                    // The rim and sides pass !top as the last flag, and the floor always passes
                    // true.
                    Ck.Poly3(g, v, c, Rect(0.12, 0.12, BX - 0.12, BY - 0.12, open), true, !top);
                    foreach (var q in Rect(0.12, 0.12, BX - 0.12, BY - 0.12, 0))
                        Ck.Poly3(g, v, c, new[] { new Point3d(q.X, q.Y, open), new Point3d(q.X, q.Y, floor) }, false, !top);
                    Ck.Poly3(g, v, c, Rect(0.12, 0.12, BX - 0.12, BY - 0.12, floor), true, true);
                });

            static void GrowLine(Graphics g, RectangleF r, Palette p, int ends, int style)
            {
                // The curve uses a box 52% wide and 60% tall, and extensions are 17% of the width.
                var a = new RectangleF(r.X + r.Width * 0.24f, r.Y + r.Height * 0.2f,
                    r.Width * 0.52f, r.Height * 0.6f);
                var pts = Ck.Smooth(new[] { Thumbs.Pt(a, 0, 0.75f), Thumbs.Pt(a, 0.35f, 0.25f), Thumbs.Pt(a, 0.7f, 0.7f), Thumbs.Pt(a, 1, 0.3f) }, 10);
                Ck.Poly(g, Ck.Ctx(p), 1.3f, pts, false, false);

                float len = r.Width * 0.17f;
                foreach (int end in new[] { 0, 1 })
                {
                    // Only ends 1 and 2 drop an end. Any other value, 3 included, extends both.
                    if (ends == 1 && end == 1) continue;
                    if (ends == 2 && end == 0) continue;

                    var tip = end == 0 ? pts[0] : pts[pts.Count - 1];
                    // The direction and bending match GrowPic: from the fourth sample in toward
                    // the tip, with 12 steps when bending.
                    var past = end == 0 ? pts[3] : pts[pts.Count - 4];
                    float dx = tip.X - past.X, dy = tip.Y - past.Y;
                    float d = (float)Math.Sqrt(dx * dx + dy * dy);
                    dx /= d; dy /= d;

                    var ext = new List<PointF> { tip };
                    if (style == 1)
                    {
                        ext.Add(new PointF(tip.X + dx * len, tip.Y + dy * len));
                    }
                    else
                    {
                        float turn = (end == 0 ? -1 : 1) * (style == 2 ? 0.055f : 0.03f);
                        double ang = Math.Atan2(dy, dx);
                        var prev = tip;
                        for (int k = 0; k < 12; k++)
                        {
                            ang += turn * (style == 2 ? 1f : (12 - k) / 6f);
                            prev = new PointF(prev.X + (float)Math.Cos(ang) * len / 12,
                                prev.Y + (float)Math.Sin(ang) * len / 12);
                            ext.Add(prev);
                        }
                    }
                    Ck.Poly(g, Ck.Accent, 1.3f, ext, false, false);
                    Ck.Dot(g, Ck.Ctx(p), tip, 2f);
                }
            }

            public static Action<Graphics, RectangleF, Palette>[] GrowEnds =>
                Thumbs.Each(3, i => (g, r, p) => GrowLine(g, r, p, i, GrowSettings.Current.Style));

            public static Action<Graphics, RectangleF, Palette>[] GrowStyle =>
                Thumbs.Each(3, i => (g, r, p) => GrowLine(g, r, p, GrowSettings.Current.Ends, i));

            /// <summary>
            /// Sine with n periods over t from 0 to 1, two by default. For example, t 0.125 gives
            /// 1, a crest.
            /// </summary>
            static double Sn(double t, double n = 2) => Math.Sin(t * Math.PI * 2 * n);

            public static Action<Graphics, RectangleF, Palette>[] WaveDir =>
                Thumbs.Each(2, i => (g, r, p) =>
                {
                    var v = Ck.Ob(r);
                    var ctx = Ck.Ctx(p);

                    // A wavy sheet over the box, its crest lines running
                    // across X or across Y.
                    Point3d At(double t, double s) => i != 0
                        ? new Point3d(s * BX, t * BY, 0.25 + 0.12 * Sn(t))
                        : new Point3d(t * BX, s * BY, 0.25 + 0.12 * Sn(t));

                    // t 0.125 and 0.625 are crests (Sn = 1) drawn in accent. 0.375 and 0.875 are
                    // troughs drawn in the context colour.
                    foreach (double t in new[] { 0.125, 0.625 })
                        Ck.Poly3(g, v, Ck.Accent, new[] { At(t, 0), At(t, 1) }, false, false);
                    foreach (double t in new[] { 0.375, 0.875 })
                        Ck.Poly3(g, v, ctx, new[] { At(t, 0), At(t, 1) }, false, false);
                    // The two long edges are sampled 41 times to show the wave shape.
                    foreach (double s in new[] { 0.0, 1.0 })
                        Ck.Poly3(g, v, Ck.Accent, Enumerable.Range(0, 41).Select(k => At(k / 40.0, s)), false, false);
                });

            public static Action<Graphics, RectangleF, Palette>[] WaveAlong =>
                Thumbs.Each(3, i => (g, r, p) =>
                {
                    var v = Ck.Ob(r);
                    var ctx = Ck.Ctx(p);
                    var acc = Ck.Accent;

                    // Modes 0 and 1 use a flat strip from y 0.15 to 0.65 on the ground.
                    if (i < 2)
                    {
                        // A flat strip with a wave along it, up and down or sideways.
                        Ck.Poly3(g, v, ctx, Rect(0, 0.15, BX, 0.65, 0), true, false);
                        Ck.Poly3(g, v, acc, Enumerable.Range(0, 49).Select(k =>
                        {
                            double t = k / 48.0;
                            double h = 0.09 * Sn(t);
                            // Mode 0 raises the wave in z by up to 0.09. Mode 1 pushes it sideways
                            // in y by up to 0.09 × 1.6 = 0.144.
                            return i != 0
                                ? new Point3d(t * BX, 0.4 + h * 1.6, 0)
                                : new Point3d(t * BX, 0.4, h);
                        }), false, false);

                        // Both arrows start on the first crest, t 0.125: at z 0.09 rising toward
                        // the top, or at y 0.4 + 0.144 = 0.544 running to the back.
                        if (i == 0)
                            Ck.Arrow3(g, v, acc, new Point3d(0.125 * BX, 0.4, 0.09), new Point3d(0.125 * BX, 0.4, BZ - 0.02));
                        else
                            Ck.Arrow3(g, v, acc, new Point3d(0.125 * BX, 0.544, 0), new Point3d(0.125 * BX, BY, 0));
                        return;
                    }

                    // A bowed strip with the wave following its normal.
                    foreach (double y in new[] { 0.15, 0.65 })
                        Ck.Poly3(g, v, ctx, Enumerable.Range(0, 49).Select(k => Bow(k / 48.0, y, 0)), false, false);
                    Ck.Poly3(g, v, ctx, new[] { Bow(0, 0.15, 0), Bow(0, 0.65, 0) }, false, false);
                    Ck.Poly3(g, v, ctx, new[] { Bow(1, 0.15, 0), Bow(1, 0.65, 0) }, false, false);
                    // The wave lifts along the bow's normal by 0.072 × Sn. The arrows at the
                    // crests run from d 0.072 out to 0.272.
                    Ck.Poly3(g, v, acc, Enumerable.Range(0, 49).Select(k =>
                        Bow(k / 48.0, 0.4, 0.072 * Sn(k / 48.0))), false, false);
                    foreach (double t in new[] { 0.125, 0.625 })
                        Ck.Arrow3(g, v, acc, Bow(t, 0.4, 0.072), Bow(t, 0.4, 0.272));
                });

            public static Action<Graphics, RectangleF, Palette>[] Arrow =>
                Thumbs.Each(MarkArrowSettings.Styles.Length, i => (g, r, p) =>
                {
                    var set = new MarkArrowSettings
                    {
                        Style = i, Fill = MarkArrowSettings.Current.Fill,
                    };
                    // The same arrow as the flat picture, with the current fill, handed to
                    // Ck.Outline with 8f.
                    var shape = MarkArrowCommand.Make(new[]
                        { new Point3d(0, 0, 0), new Point3d(10, 3.2, 0) },
                        Vector3d.ZAxis, set, 1e-3, out _);

                    if (shape != null)
                        Ck.Outline(g, r, shape, Ck.Accent, 8f);
                });

            /// <summary>A point on a half-ellipsoid dome over the box's plan.</summary>
            static Point3d Dome(double a, double b)
                => new(BX / 2 + BX / 2 * a, BY / 2 + BY / 2 * b,
                    0.5 * Math.Sqrt(Math.Max(0, 1 - a * a - b * b)));

            /// <summary>
            /// s is the plan radius as a fraction of the dome's half-size, and th is the angle. s 0
            /// is the apex at height 0.5.
            /// </summary>
            static Point3d Polar(double s, double th) => Dome(s * Math.Cos(th), s * Math.Sin(th));

            /// <summary>The dome's outline on screen: the convex hull of
            /// points sampled over it.</summary>
            static List<PointF> Silhouette(Ck.View v)
            {
                // 13 rings of 36 points, 468 in all, sampled over the dome in screen space.
                var pts = new List<PointF>();
                for (int ring = 0; ring <= 12; ring++)
                    for (int k = 0; k < 36; k++)
                        pts.Add(v.P(Polar(ring / 12.0, k * Math.PI / 18)));
                // Sorting by X then Y is the precondition for the monotone-chain hull.
                pts = pts.OrderBy(q => q.X).ThenBy(q => q.Y).ToList();

                float Cross(PointF o, PointF a, PointF b)
                    => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

                var hull = new List<PointF>();
                for (int pass = 0; pass < 2; pass++)
                {
                    int start = hull.Count;
                    // Two passes build the two halves of the hull, the second over the reversed
                    // order.
                    IEnumerable<PointF> run = pass == 0 ? pts : Enumerable.Reverse(pts);
                    foreach (var q in run)
                    {
                        // Points that fail to make a strict turn are popped. This also drops
                        // points lying on a straight run.
                        while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], q) <= 0)
                            hull.RemoveAt(hull.Count - 1);
                        hull.Add(q);
                    }
                    // Each pass ends with the point the next pass starts from, so it is removed to
                    // avoid a duplicate.
                    hull.RemoveAt(hull.Count - 1);
                }
                return hull;
            }

            public static Action<Graphics, RectangleF, Palette>[] PuffOut =>
                Thumbs.Each(3, i => (g, r, p) =>
                {
                    var v = Ck.Ob(r);
                    var ctx = Ck.Ctx(p);
                    // The base ring lies on the ground, because the dome's height at s 1 is 0. The
                    // hull gives the visible outline above it.
                    Ck.Poly3(g, v, ctx, Enumerable.Range(0, 48).Select(k => Polar(1, k * Math.PI / 24)), true, false);
                    Ck.Poly(g, ctx, 1.3f, Silhouette(v), true, false);
                    var acc = Ck.Accent;

                    if (i == 0)
                    {
                        // Six spokes and a hexagon over the dome.
                        double step = Math.PI / 3;
                        Ck.Poly3(g, v, acc, Enumerable.Range(0, 6).Select(k => Polar(0.55, k * step)), true, false);
                        for (int j = 0; j < 6; j++)
                        {
                            Ck.Poly3(g, v, acc, new[] { Polar(0, 0), Polar(0.55, j * step) }, false, false);
                            Ck.Poly3(g, v, acc, new[] { Polar(1, (j - 0.5) * step), Polar(0.55, j * step), Polar(1, (j + 0.5) * step) }, false, false);
                        }
                        return;
                    }

                    if (i == 1)
                    {
                        // A frame of two squares, one on the ground and one
                        // raised, joined at the corners.
                        double step = Math.PI / 2;
                        var low = Enumerable.Range(0, 4).Select(k =>
                        {
                            var s = Polar(1.12, (k + 0.5) * step);
                            return new Point3d(s.X, s.Y, 0);
                        }).ToList();
                        var high = Enumerable.Range(0, 4).Select(k =>
                        {
                            var t = Polar(0.5, (k + 0.5) * step);
                            return new Point3d(t.X, t.Y, 0.66);
                        }).ToList();
                        Ck.Poly3(g, v, acc, low, true, true);
                        Ck.Poly3(g, v, acc, high, true, true);
                        for (int j = 0; j < 4; j++)
                            Ck.Poly3(g, v, acc, new[] { low[j], high[j] }, false, true);
                        // Pins mark all eight frame corners.
                        foreach (var q in low.Concat(high))
                            Ck.Pin(g, v.P(q));
                        return;
                    }

                    // Two curves each way across the dome.
                    foreach (double u in new[] { -0.4, 0.4 })
                    {
                        // m is the half chord at offset u, so each curve ends on the base ring.
                        // For u ±0.4, m is about 0.917.
                        double m = Math.Sqrt(1 - u * u);
                        Ck.Poly3(g, v, acc, Enumerable.Range(0, 25).Select(k => Dome(u, -m + 2 * m * k / 24.0)), false, false);
                        Ck.Poly3(g, v, acc, Enumerable.Range(0, 25).Select(k => Dome(-m + 2 * m * k / 24.0, u)), false, false);
                    }
                });

            /// <summary>
            /// Box sizes shared by every Draft picture. They match the 1, 0.8 and 0.7 written out
            /// in RibAxes, SnugOut and FacetOut.
            /// </summary>
            private static readonly double BX = 1;
            private static readonly double BY = 0.8;
            private static readonly double BZ = 0.7;

            /// <summary>A point on an arched strip over the box, lifted by d
            /// along the arch's normal.</summary>
            internal static Point3d Bow(double t, double y, double d)
            {
                // The arch sweeps 0.12π to 0.88π around a centre at (BX/2, y, -0.08) with radius
                // 0.6. Adding d moves a point along the arch's radial normal. For example, t 0.5
                // and d 0 give (0.5, y, 0.52).
                double a = Math.PI * (0.12 + 0.76 * t);
                double rad = 0.6 + d;
                return new Point3d(BX / 2 - rad * Math.Cos(a), y, -0.08 + rad * Math.Sin(a));
            }
        }
    }
}
