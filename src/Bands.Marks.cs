/*
 * Draws the before/after preview pictures for the step cards, plus small geometry helpers for
 * building such pictures. Each B-method takes a Graphics, the card rectangle and a Palette, and
 * gets two rectangles a and b from Ck.Halves. It draws the input in a and the result in b, often
 * by looping over both and using h == a to skip or switch drawing. BLink, BBlobMelt and BFade read
 * the current settings object inside a try with an empty catch, so the picture follows the dialog
 * state when it can and falls back to fixed defaults when it cannot. The helpers at the end (CUV,
 * CNear, CLoop, CSq, CGrid, CSurf, CStep, CHull) build point lists in card or view coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Rhino.Geometry;
using N = Obvitix.Tools.Rhino.NoiseArt;

namespace Obvitix.Tools.Rhino
{
    // Before/after pictures for the step cards: the left half shows the input,
    // the right half the result.
    internal static partial class Bands
    {
        // closed shapes, then each area written as a dot on the right
        static void BDotArea(Graphics g, RectangleF r, Palette p)
        {
            RectangleF a, b;
            Ck.Halves(g, r, p, T("閉じた図形", "closed shapes"), T("面積のドット", "each area as a dot"), out a, out b);
            foreach (var h in new[] { a, b })
            {
                // An L-shaped outline: the six fraction pairs trace a notch cut from the lower
                // right of the rectangle spanning .04 to .50 across.
                var pts = new[] { Pt(h, .04f, .05f), Pt(h, .50f, .05f), Pt(h, .50f, .45f), Pt(h, .28f, .45f), Pt(h, .28f, .95f), Pt(h, .04f, .95f) };
                Ck.Poly(g, Ink(p), 1.3f, pts, true, false);
                var cen = Pt(h, .76f, .55f);
                Ck.Ring(g, Ink(p), 1.3f, cen, h.Height * .38f, -1, false);
                // Both halves get the same outlines; only the right half goes on to the labels.
                if (h == a) continue;
                // The area texts are fixed strings and are not measured from the drawn shapes.
                DotB(g, p, "24.0 m²", Pt(h, .24f, .32f));
                DotB(g, p, "7.1 m²", cen);
            }
        }

        // closed solids, two boxes, then each volume written as a dot on the right
        static void BDotVolume(Graphics g, RectangleF r, Palette p)
        {
            RectangleF a, b;
            Ck.Halves(g, r, p, T("閉じたソリッド群", "closed solids"), T("体積のドット", "each volume as a dot"), out a, out b);
            foreach (var h in new[] { a, b })
            {
                var v = Ob(h, -0.1, 0, 0, 3, 0.8, 1, 4f);
                Ck.Solid(g, v, Ink(p), 0, 0, 0, 1.2, .8, .8, false);
                Ck.Solid(g, v, Ink(p), 1.7, .1, 0, 2.6, .7, .5, false);
                if (h == a) continue;
                // Each dot sits at the midpoint of the two corner triples passed to Ck.Solid for
                // its box, for example (1.7 + 2.6) / 2 = 2.15 for the second box.
                DotB(g, p, "0.77 m³", v.P(.6, .4, .4));
                DotB(g, p, "0.27 m³", v.P(2.15, .4, .25));
            }
        }


        // a plan with three loose objects
        static void PlanObjsB(Graphics g, RectangleF h, Color c)
        {
            // Shape size follows the card height, so the three objects keep their proportions in
            // any card size.
            float s = h.Height * .14f;
            Ck.Poly(g, c, 1.3f, ShapeB(0, Pt(h, .33f, .35f), s), true, false);
            Ck.Poly(g, c, 1.3f, ShapeB(1, Pt(h, .55f, .65f), s), true, false);
            Ck.Poly(g, c, 1.3f, ShapeB(2, Pt(h, .68f, .33f), s), true, false);
        }

        // frame the selection, the bounding box the command computes
        static void BMarkFrame(Graphics g, RectangleF r, Palette p)
        {
            RectangleF a, b;
            Ck.Halves(g, r, p, T("選択したオブジェクト", "the selection"), T("囲む枠", "a frame around them"), out a, out b);
            PlanObjsB(g, a, Ink(p));
            PlanObjsB(g, b, Ink(p));
            // The frame is a fixed rectangle spanning 20% to 80% of the width and 6% to 94% of the
            // height, not one computed from the shapes.
            Ck.Box(g, Ac, 1.3f, new RectangleF(b.X + b.Width * .20f, b.Y + b.Height * .06f, b.Width * .60f, b.Height * .88f), false);
        }


        // frame the selection with a revision cloud, a loop of half-circle arcs
        static void BMarkCloud(Graphics g, RectangleF r, Palette p)
        {
            RectangleF a, b;
            Ck.Halves(g, r, p, T("選択したオブジェクト", "the selection"), T("雲マークで囲む", "a revision cloud"), out a, out b);
            PlanObjsB(g, a, Ink(p));
            PlanObjsB(g, b, Ink(p));
            var c = Pt(b, .50f, .50f);
            // The cloud follows an ellipse with radii of 30% of the width and 40% of the height,
            // cut into 20 chords.
            float rx = b.Width * .30f, ry = b.Height * .40f; int n = 20;
            var pts = new List<PointF>();
            for (int i = 0; i < n; i++)
            {
                // Each chord spans 2π/20, which is 18 degrees of the ellipse.
                double a0 = 2 * Math.PI * i / n, a1 = 2 * Math.PI * (i + 1) / n;
                var q0 = new PointF(c.X + rx * (float)Math.Cos(a0), c.Y + ry * (float)Math.Sin(a0));
                var q1 = new PointF(c.X + rx * (float)Math.Cos(a1), c.Y + ry * (float)Math.Sin(a1));
                var mid = new PointF((q0.X + q1.X) / 2, (q0.Y + q1.Y) / 2);
                // Half the chord length is the arc radius, so each arc is a half circle with the
                // chord as its diameter.
                float off = DistB(q0, q1) / 2;
                double tg = Math.Atan2(q1.Y - q0.Y, q1.X - q0.X);
                // The angle t runs from tg + π to tg + 2π in nine samples, so k = 0 lands on q0
                // and k = 8 lands on q1. The middle sample, tg + 3π/2, points away from the
                // ellipse centre: at i = 0, tg is about π/2 and the bulge points toward +x.
                for (int k = 0; k <= 8; k++) { double t = tg + Math.PI + Math.PI * k / 8; pts.Add(new PointF(mid.X + off * (float)Math.Cos(t), mid.Y + off * (float)Math.Sin(t))); }
            }
            Ck.Poly(g, Ac, 1.3f, pts, true, false);
        }


        // arrow tail → head, the two pins are where to click
        static void BMarkArrow(Graphics g, RectangleF r, Palette p)
        {
            RectangleF a, b;
            Ck.Halves(g, r, p, T("尾、頭の順にクリック", "click tail, then head"), T("矢印を描く", "an arrow"), out a, out b);
            foreach (var h in new[] { a, b })
            {
                // a box to point at, with the two clicks it asks for
                Ck.Box(g, Fa(p), 1.3f, new RectangleF(h.X + h.Width * .55f, h.Y + h.Height * .08f, h.Width * .35f, h.Height * .45f), false);
                var tail = Pt(h, .12f, .82f);
                var head = Pt(h, .55f, .45f);
                // The left half shows only the two numbered click marks, with labels placed 9 px
                // left of and 4 px above each click.
                if (h == a) { Click(g, tail, 5); Click(g, head, 5); Ck.Caption(g, Ink(p), "1", new PointF(tail.X - 9, tail.Y - 4), .5f, null); Ck.Caption(g, Ink(p), "2", new PointF(head.X - 9, head.Y - 4), .5f, null); continue; }
                Ck.Line(g, Ac, 1.3f, tail, head, false);
                Ck.Head(g, Ac, 1.3f, tail, head, 9, true);
            }
        }

        // a centreline, a run of long and short dashes.
        static void BMarkAxis(Graphics g, RectangleF r, Palette p)
        {
            RectangleF a, b;
            Ck.Halves(g, r, p, T("曲線", "curves"), T("一点鎖線の軸線", "chain axis lines"), out a, out b);
            foreach (var h in new[] { a, b })
            {
                // a ring and a straight line
                var c = Pt(h, .30f, .5f);
                float rr = h.Height * .38f;
                // There are 49 samples at steps of π/24, covering 0 to 2π inclusive, so the last
                // point repeats the first and the open polyline closes the ring.
                var ring = Enumerable.Range(0, 49).Select(i => new PointF(c.X + rr * (float)Math.Cos(i * Math.PI / 24), c.Y + rr * (float)Math.Sin(i * Math.PI / 24))).ToList();
                var p1 = Pt(h, .70f, .1f);
                var p2 = Pt(h, .85f, .9f);
                if (h == a) { Ck.Poly(g, Ink(p), 1.3f, ring, false, false); Ck.Line(g, Ink(p), 1.3f, p1, p2, false); continue; }
                Ck.Poly(g, Fa(p), 1.3f, ring, false, false);
                // axis lines through the ring's centre, overrunning it a little
                ChainB(g, Ac, 1.3f, new[] { new PointF(c.X - rr - 8, c.Y), new PointF(c.X + rr + 8, c.Y) }, 1.6f);
                ChainB(g, Ac, 1.3f, new[] { new PointF(c.X, c.Y - rr - 8), new PointF(c.X, c.Y + rr + 8) }, 1.6f);
                // and one along the straight line
                float dx = p2.X - p1.X, dy = p2.Y - p1.Y, dl = DistB(p1, p2), ov = 8;
                // Dividing dx and dy by dl gives the unit direction; scaling it by ov extends both
                // ends of the line by 8 px.
                ChainB(g, Ac, 1.3f, new[] { new PointF(p1.X - dx / dl * ov, p1.Y - dy / dl * ov), new PointF(p2.X + dx / dl * ov, p2.Y + dy / dl * ov) }, 1.6f);
            }
        }

        // a symbol placed at each point
        static void BMarkSymbol(Graphics g, RectangleF r, Palette p)
        {
            RectangleF a, b;
            Ck.Halves(g, r, p, T("点", "points"), T("記号を置く", "a symbol at each"), out a, out b);
            // 6 points, marked with a ring, a square, a diamond, a shape, a star and a cross
            var pts = new (float, float)[] { (.08f, .30f), (.26f, .72f), (.44f, .28f), (.62f, .70f), (.78f, .25f), (.94f, .70f) };
            // This is the half-size of each symbol in pixels.
            float s = 7f;
            for (int i = 0; i < pts.Length; i++)
            {
                Ck.Dot(g, Ink(p), Pt(a, pts[i].Item1, pts[i].Item2), 2.4f);
                var c = Pt(b, pts[i].Item1, pts[i].Item2);
                Ck.Dot(g, Fa(p), c, 1.5f);
                switch (i)
                {
                    case 0: Ck.Ring(g, Ac, 1.3f, c, s, -1, false); break;
                    case 1: Ck.Box(g, Ac, 1.3f, new RectangleF(c.X - s, c.Y - s, 2 * s, 2 * s), false); break;
                    case 2: Ck.Poly(g, Ac, 1.3f, new[] { new PointF(c.X, c.Y - s * 1.2f), new PointF(c.X + s * 1.2f, c.Y), new PointF(c.X, c.Y + s * 1.2f), new PointF(c.X - s * 1.2f, c.Y) }, true, false); break;
                    case 3: Ck.Poly(g, Ac, 1.3f, ShapeB(2, new PointF(c.X, c.Y + 1.5f), s), true, false); break;
                    case 4:
                        var star = new List<PointF>();
                        // Ten vertices alternate between an outer radius of 1.2s and an inner
                        // radius of .5s. Starting at -π/2 puts the first tip straight above the
                        // point, because y grows downward.
                        for (int k = 0; k < 10; k++) { double t = -Math.PI / 2 + Math.PI * k / 5; float rr2 = (k % 2 == 0 ? s * 1.2f : s * .5f); star.Add(new PointF(c.X + rr2 * (float)Math.Cos(t), c.Y + rr2 * (float)Math.Sin(t))); }
                        Ck.Poly(g, Ac, 1.3f, star, true, false); break;
                    default: Ck.Line(g, Ac, 1.3f, c.X - s, c.Y - s, c.X + s, c.Y + s, false); Ck.Line(g, Ac, 1.3f, c.X - s, c.Y + s, c.X + s, c.Y - s, false); break;
                }
            }
        }

        // off-grid vertices, then the same polyline snapped to the grid step
        static void BRound(Graphics g, RectangleF r, Palette p)
        {
            RectangleF a, b;
            Ck.Halves(g, r, p, T("半端な座標", "off-grid vertices"), T("刻みに丸める", "snapped to the step"), out a, out b);
            // This is the grid step in pixels.
            float st = 16;
            var picks = new (int, int)[] { (1, 4), (3, 1), (6, 2), (8, 0), (11, 3) };
            var jit = new (float, float)[] { (4.5f, -5), (-5, 4), (5, 5.5f), (-4, 5), (-5.5f, -4.5f) };
            foreach (var h in new[] { a, b })
            {
                int nx = (int)(h.Width / st), ny = (int)(h.Height / st);
                // The grid is centred, with the leftover split evenly: a width of 100 gives nx = 6
                // and a margin of (100 - 96) / 2 = 2.
                float x0 = h.X + (h.Width - nx * st) / 2, y0 = h.Y + (h.Height - ny * st) / 2;
                for (int i = 0; i <= nx; i++) for (int j = 0; j <= ny; j++) Ck.Dot(g, Fa(p), new PointF(x0 + i * st, y0 + j * st), 1.0f);
                // Picks are grid indices clamped to nx and ny, so a narrow card still keeps every
                // vertex inside. For example, (11, 3) with nx = 6 lands on column 6.
                var on = picks.Select(q => new PointF(x0 + Math.Min(nx, q.Item1) * st, y0 + Math.Min(ny, q.Item2) * st)).ToList();
                // Each jitter component is at most 5.5 px, less than half the 16 px step. Every
                // off-grid vertex therefore still rounds back to its own grid point.
                var off = on.Select((q, k) => new PointF(q.X + jit[k].Item1, q.Y + jit[k].Item2)).ToList();
                Ck.Poly(g, h == a ? Ink(p) : Fa(p), h == a ? 1.3f : 1.3f, off, false, h == b);
                if (h == a)
                {
                    // the off-grid vertices
                    foreach (var o in off) Ck.Dot(g, Ink(p), o, 2);
                }
                else
                {
                    // The snapped polyline is drawn in Ac over the faded original.
                    Ck.Poly(g, Ac, 1.3f, on, false, false);
                    foreach (var o in on) Ck.Pin(g, o);
                }
            }
        }

        // links every point to its nearest neighbours, count and reach as set in the settings
        static void BLink(Graphics g, RectangleF r, Palette p)
        {
            RectangleF a, b;
            Ck.Halves(g, r, p, T("点", "points"), T("近い点同士を線で結ぶ", "lines to the nearest"), out a, out b);
            var src = LinkPtsB.Select(q => Pt(a, q.Item1, q.Item2)).ToList();
            var pb = LinkPtsB.Select(q => Pt(b, q.Item1, q.Item2)).ToList();
            // These are the defaults used when the settings cannot be read: three neighbours and
            // no reach limit.
            int count = 3; double reach = 0;
            try { var s = LinkSettings.Current; count = s.Count; reach = s.Reach; } catch { }
            // Reach is divided by N.UnitsPerMeter() and scaled so one unit spans half the card
            // width. With a reach of 1, a divisor of 1 and a card 200 px wide, lim is 100 px. A
            // reach of zero or less removes the limit.
            float lim = reach > 0 ? (float)(reach / N.UnitsPerMeter() * b.Width / 2) : float.MaxValue;
            var done = new HashSet<(int, int)>();
            for (int i = 0; i < pb.Count; i++)
                foreach (int j in Enumerable.Range(0, pb.Count).Where(j => j != i && DistB(pb[i], pb[j]) <= lim).OrderBy(j => DistB(pb[i], pb[j])).Take(count > 0 ? count : pb.Count))
                    if (done.Add((Math.Min(i, j), Math.Max(i, j)))) Ck.Line(g, Ac, 1.3f, pb[i], pb[j], false);
            // The dots are drawn after the lines so they sit on top.
            foreach (var q in src)
                Ck.Dot(g, Ink(p), q, 2.4f);
            foreach (var q in pb)
                Ck.Dot(g, Ink(p), q, 2.4f);
        }

        // points and circles, then the melted outline around them as a contour of their summed field
        static void BBlobMelt(Graphics g, RectangleF r, Palette p)
        {
            RectangleF a, b;
            Ck.Halves(g, r, p, T("点と円", "points and circles"), T("溶け合った輪郭", "melted outlines"), out a, out b);
            // read the settings, so the after shows this dialog state, not the factory defaults
            double u = 1;
            double blend = 2;
            try
            {
                var s = BlobSettings.Current;
                if (s.Radius > 0) u = s.Radius / N.UnitsPerMeter();
                // Blend is clamped to the range 1.1 to 10.
                blend = Math.Max(1.1, Math.Min(10, s.Blend));
            }
            catch { }
            // The point radius is .08 × u as a fraction of the card height, clamped to .015 to
            // .30. A radius equal to one metre gives .08.
            float sr = (float)Math.Max(.015, Math.Min(.30, .08 * u));
            float bl = (float)BlobCore.Level(blend);
            // Each tuple holds x, y, a radius as a fraction of the card height, and whether it is
            // a circle. The last three are points sized by sr.
            var circs = new[] { (.18f, .45f, .20f, true), (.40f, .55f, .14f, true), (.78f, .40f, .22f, true), (.55f, .30f, sr, false), (.60f, .72f, sr, false), (.94f, .82f, sr, false) };
            foreach (var h in new[] { a, b })
            {
                float sc = h.Height;
                var bs = circs.Select(q => (Pt(h, q.Item1, q.Item2), q.Item3 * sc, q.Item4)).ToList();
                foreach (var q in bs)
                {
                    var col = h == a ? Ink(p) : Fa(p);
                    if (q.Item3) Ck.Ring(g, col, h == a ? 1.3f : 1.3f, q.Item1, q.Item2, -1, false); else Ck.Dot(g, col, q.Item1, 2.2f);
                }
                if (h == b)
                {
                    // The field is sampled over a rectangle 4 px larger than the card on each
                    // side, and the contour is taken at level bl.
                    IsoB(g, Ac, 1.3f, new RectangleF(h.X - 4, h.Y - 4, h.Width + 8, h.Height + 8), (x, y) => bs.Sum(q =>
                    {
                        // Each item reaches blend times its own radius, so larger blend values
                        // merge items from farther apart.
                        float rad = (float)blend * q.Item2;
                        float d2 = (x - q.Item1.X) * (x - q.Item1.X) + (y - q.Item1.Y) * (y - q.Item1.Y);
                        // Beyond that reach an item adds nothing, which keeps the sum local.
                        if (d2 >= rad * rad) return 0f;
                        float v = 1 - d2 / (rad * rad);
                        // The falloff (1 - d²/R²)³ is 1 at the centre and 0 at R. At d = R/2 it
                        // gives (3/4)³ ≈ 0.42.
                        return v * v * v;
                    }), bl, 2);
                }
            }
        }

        // bars by height, outlined, then filled from the Start to the End colour by the chosen source
        static void BFade(Graphics g, RectangleF r, Palette p)
        {
            RectangleF a, b;
            Ck.Halves(g, r, p, T("オブジェクト", "objects"), T("高さで始め→終わりの色", "Start to End colour by height"), out a, out b);
            // bar heights; the lowest, .25, maps to the start colour
            var h = new[] { .35f, .6f, .45f, .9f, .7f, 1f, .25f };
            var c1 = Color.FromArgb(40, 70, 160, 255);
            var c2 = Color.FromArgb(235, 90, 50, 255);
            // Source 3 matches none of the branches below, so by default colour follows height.
            var gCurve = 3;
            try
            {
                var s = FadeSettings.Current;
                int c1i = s.StartColor, c2i = s.EndColor; gCurve = s.Source;
                // The colour integer is packed as red in bits 16 to 23, green in bits 8 to 15 and
                // blue in bits 0 to 7, with full alpha.
                c1 = Color.FromArgb((c1i >> 16) & 0xFF, (c1i >> 8) & 0xFF, c1i & 0xFF, 255);
                c2 = Color.FromArgb((c2i >> 16) & 0xFF, (c2i >> 8) & 0xFF, c2i & 0xFF, 255);
            }
            catch { }
            foreach (var rr in new[] { a, b })
            {
                float baseY = rr.Bottom - 2;
                // The bars share 80% of the width, leaving a 10% margin on each side.
                float bw = rr.Width * .8f / h.Length;
                Ck.Line(g, Fa(p), 1.3f, rr.X, baseY, rr.Right, baseY, false);
                for (int i = 0; i < h.Length; i++)
                {
                    float x = rr.X + rr.Width * .1f + i * bw;
                    // Each bar keeps a 2 px gap on both sides and rises from the baseline by its
                    // fraction of the height minus 4.
                    var box = new RectangleF(x + 2, baseY - h[i] * (rr.Height - 4), bw - 4, h[i] * (rr.Height - 4));
                    if (rr == a) { Ck.Box(g, Ink(p), 1.3f, box, false); continue; }
                    // By default height maps linearly, .25 to 0 and 1 to 1. For example, .6 gives
                    // .35 / .75 ≈ .47.
                    float tNum = (h[i] - .25f) / (1 - .25f);
                    // Other sources override this: 1 uses the bar index, 2 uses a flat middle
                    // value, 0 uses the squared index (bar 3 gives 9/36 = .25), and 7 uses a sine
                    // of the index.
                    if (gCurve == 1) tNum = (float)i / (h.Length - 1);
                    else if (gCurve == 2) tNum = .5f;
                    else if (gCurve == 0) tNum = (float)i * i / (((float)(h.Length - 1)) * (h.Length - 1));
                    else if (gCurve == 7) tNum = (float)(.5 + .5 * Math.Sin(i * 2.4 + 1.3));
                    // With source 0, a pin is placed at the baseline just past the last bar.
                    if (gCurve == 0 && i == h.Length - 1) Ck.Pin(g, P2(box.Right + 6, baseY));
                    // Each byte channel is interpolated between the start and end colours by tNum.
                    using (var br = new SolidBrush(Color.FromArgb((int)(c1.Rb + (c2.Rb - c1.Rb) * tNum), (int)(c1.Gb + (c2.Gb - c1.Gb) * tNum), (int)(c1.Bb + (c2.Bb - c1.Bb) * tNum), 255)))
                        g.FillRectangle(br, box);
                }
            }
        }

        // a list of points in a card from u,v pairs
        static List<PointF> CUV(RectangleF h, params float[] uv)
        {
            // Values are read in pairs; a trailing odd value is ignored.
            var l = new List<PointF>(); for (int i = 0; i + 1 < uv.Length; i += 2) l.Add(Pt(h, uv[i], uv[i + 1])); return l;
        }

        // nearest point on a polyline
        static PointF CNear(IList<PointF> c, PointF q)
        {
            // If there are fewer than two points, the loop never runs and the first point is
            // returned.
            var best = c[0]; float bd = float.MaxValue;
            for (int i = 0; i + 1 < c.Count; i++)
            {
                float a = c[i].X, b = c[i].Y, dx = c[i + 1].X - a, dy = c[i + 1].Y - b;
                // The projection onto the segment is clamped to the range 0 to 1. A segment of
                // near-zero length uses its start point.
                float l2 = dx * dx + dy * dy, t = l2 < 1e-6f ? 0 : Math.Max(0, Math.Min(1, ((q.X - a) * dx + (q.Y - b) * dy) / l2));
                var sp = new PointF(a + t * dx, b + t * dy);
                // Squared distances are enough for the comparison, so no square root is taken.
                float d2 = (sp.X - q.X) * (sp.X - q.X) + (sp.Y - q.Y) * (sp.Y - q.Y);
                if (d2 < bd) { bd = d2; best = sp; }
            }
            return best;
        }

        // a closed loop about a centre with k sine bulges
        static List<PointF> CLoop(PointF c, float rx, float ry, float amp = .10f, int k = 3, float ph = 0, int n = 48)
        {
            var l = new List<PointF>();
            // The radius scale 1 + amp·sin(k·t + ph) gives k bulges. The defaults produce 48
            // points swinging between 0.9 and 1.1, and the first point is not repeated at the end.
            for (int i = 0; i < n; i++) { double t = 2 * Math.PI * i / n; float rr = 1 + amp * (float)Math.Sin(k * t + ph); l.Add(new PointF(c.X + rx * rr * (float)Math.Cos(t), c.Y + ry * rr * (float)Math.Sin(t))); }
            return l;
        }

        // a small square marker centred on a point
        static void CSq(Graphics g, Color c, float w, PointF ctr, float s, bool dashed = false) { Ck.Box(g, c, w, new RectangleF(ctr.X - s / 2, ctr.Y - s / 2, s, s), dashed); }

        // a parametric grid painted as isoparm groups, u-lines then v-lines, the renderable stand-in for a NURBS grid
        static void CGrid(Graphics g, Ck.View v, Color c, float w, Func<double, double, Point3d> f, int nu, int nv, int fine = 16)
        {
            // nu + 1 lines hold the first parameter fixed, each sampled at fine + 1 points and
            // passed through v.P. The second loop does the same for the nv + 1 lines of the other
            // parameter.
            for (int i = 0; i <= nu; i++) { var q = new List<PointF>(); for (int j = 0; j <= fine; j++) q.Add(v.P(f(i / (double)nu, j / (double)fine))); Ck.Poly(g, c, w, q, false, false); }
            for (int j = 0; j <= nv; j++) { var q = new List<PointF>(); for (int i = 0; i <= fine; i++) q.Add(v.P(f(i / (double)fine, j / (double)nv))); Ck.Poly(g, c, w, q, false, false); }
        }

        // the sample surface, a sine arch along u rising with v
        static Point3d CSurf(double u, double v) { return new Point3d(u * 3, v * 1.4, .35 * Math.Sin(u * Math.PI) + .2 * v * v); }

        // a two-step block drawn as runs of edges
        static void CStep(Graphics g, Ck.View v, Color c, bool dashed = false)
        {
            // The array is read as x, y, z triples; an incomplete trailing triple is ignored.
            void poly(double[] pr) { var q = new List<PointF>(); for (int i = 0; i + 2 < pr.Length; i += 3) q.Add(v.P(pr[i], pr[i + 1], pr[i + 2])); Ck.Poly(g, c, 1.3f, q, false, dashed); }
            // This is the front profile at y = 0: a lower step to height .6 across x 0 to 2 and an
            // upper step to 1.2 across x 0 to 1, closed by repeating the first point.
            poly(new[] { 0, 0, 0, 2, 0, 0, 2, 0, .6, 1, 0, .6, 1, 0, 1.2, 0, 0, 1.2, 0, 0, 0 });
            // This run outlines the top of the upper step at height 1.2 across y 0 to 1.
            poly(new[] { 0, 0, 1.2, 0, 1, 1.2, 1, 1, 1.2, 1, 0, 1.2 });
            poly(new[] { 1, 0, .6, 1, 1, .6, 1, 1, 1.2 });
            // This run outlines the top of the lower step at height .6.
            poly(new[] { 1, 1, .6, 2, 1, .6, 2, 0, .6 });
            poly(new[] { 2, 0, 0, 2, 1, 0, 2, 1, .6 });
        }

        // convex hull, Andrew's monotone chain
        static List<PointF> CHull(List<PointF> pts)
        {
            // Sorting by x, then by y, gives the chain its sweep order.
            var p = pts.OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
            // With fewer than three points, the sorted points are returned as they are.
            if (p.Count < 3) return p;
            // The cross product of o→a and o→c. A result of zero or less means no left turn, so
            // collinear points are popped as well.
            float Cr(PointF o, PointF a, PointF c) { return (a.X - o.X) * (c.Y - o.Y) - (a.Y - o.Y) * (c.X - o.X); }
            var h = new List<PointF>();
            // The forward pass builds the lower hull.
            foreach (var q in p) { while (h.Count >= 2 && Cr(h[h.Count - 2], h[h.Count - 1], q) <= 0) h.RemoveAt(h.Count - 1); h.Add(q); }
            // t stops the backward pass from popping points of the finished lower hull.
            int t = h.Count + 1;
            for (int i = p.Count - 2; i >= 0; i--) { var q = p[i]; while (h.Count >= t && Cr(h[h.Count - 2], h[h.Count - 1], q) <= 0) h.RemoveAt(h.Count - 1); h.Add(q); }
            // The backward pass ends on the first point again, so that duplicate is dropped. Four
            // square corners plus a centre point yield just the four corners.
            h.RemoveAt(h.Count - 1);
            return h;
        }
    }
}
