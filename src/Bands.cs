using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;

using Obvitix.Kit;


namespace Obvitix.Tools.Rhino
{
    /// <summary>The small pictures beside the Quick tools.</summary>
    /// <remarks>
    /// Each one draws its command as a pair of panels, before and after. Where a command has
    /// settings, the after panel reads them, so it shows what the next run would do.
    /// </remarks>
    internal static partial class Bands
    {
        /// <summary>Page type to draw — what the registry passes to a band drawer.</summary>
        private static Dictionary<string, Action<Graphics, RectangleF, Palette>> map;

        static Dictionary<string, Action<Graphics, RectangleF, Palette>> Map
        {
            get
            {
                // Built once on first use and kept. Parts are merged in order, so a key repeated
                // in a later part replaces the earlier drawer. A null drawer is skipped, so that
                // page gets no entry rather than a null one.
                if (map is not null)
                    return map;
                var m = new Dictionary<string, Action<Graphics, RectangleF, Palette>>(System.StringComparer.Ordinal);
                foreach (var part in new[] { PartA, PartB, PartC })
                    foreach (var (k, v) in part)
                        if (v is not null)
                            m[k] = v;
                // The cache is filled only once the map has been built in full.
                return map = m;
            }
        }

        /// <summary>Picture for a page type, or null if it draws none.</summary>
        public static Action<Graphics, RectangleF, Palette>? For(string? pageType)
        {
            // Any failure while building the map or looking it up gives null, so the page shows no
            // picture instead of throwing into the layout.
            try { return pageType is not null && Map.TryGetValue(pageType, out var f) ? f : null; }
            catch { return null; }
        }

        /// <summary>Which page types have a picture — for the layout check, no drawing involved.</summary>
        public static IEnumerable<string> Pages => Map.Keys;

        /// <summary>A caption in the language the sheet is being read in. What the Kit says,
        /// for the same reason the page says it.</summary>
        private static string T(string ja, string en) => Kit.Lang.T(ja, en);

        // ---- canvas ------------------------------------------------------------------------

        /// <summary>Point at fraction (u,v) inside a rect.</summary>
        private static PointF Pt(RectangleF r, float u, float v) => new(r.X + u * r.Width, r.Y + v * r.Height);
        private static Color Ink(Palette p) => Ck.Ctx(p);
        private static Color Fa(Palette p) => Ck.Faint(p);
        private static Color Ac => Ck.Accent;

        /// <summary>A line in the context colour — the pictures carry no colour of their own.</summary>
        private static void L(Graphics g, Palette p, PointF a, PointF b) => Ck.Line(g, Ck.Ctx(p), 1.3f, a, b);

        /// <summary>A line in the accent — the act being described, or the new thing it produces.</summary>
        private static void La(Graphics g, PointF a, PointF b, bool dashed = false)
            => Ck.Line(g, Ck.Accent, 1.3f, a, b, dashed);

        /// <summary>The crosshair a picked point is drawn as in Rhino — a small cross, not a dot
        /// that reads as a grid intersection.</summary>
        private static void Click(Graphics g, PointF c, float s = 5f)
        {
            Ck.Line(g, Ck.Accent, 1.3f, c.X - s, c.Y, c.X + s, c.Y);
            Ck.Line(g, Ck.Accent, 1.3f, c.X, c.Y - s, c.X, c.Y + s);
        }

        /// <summary>Square inside a rectangle, for iconic objects.</summary>
        private static RectangleF Sq(RectangleF r, float k = 1f)
        {
            float s = Math.Min(r.Width, r.Height) * k;
            // The square is centred in r with side k times the shorter edge.
            return new RectangleF(r.X + (r.Width - s) / 2, r.Y + (r.Height - s) / 2, s, s);
        }

        /// <summary>A gentle S as a freehand mark — reads as a free-form curve.</summary>
        private static List<PointF> Wiggle(RectangleF a) => Ck.Smooth(new[]
        {
            Pt(a, 0.00f, 0.7f), Pt(a, 0.3f, 0.35f), Pt(a, 0.65f, 0.65f), Pt(a, 1.00f, 0.3f)
        });

        // ---- space -------------------------------------------------------------------------
        // Helpers for the 3D pictures: a view, a solid seen through it, and a ground.

        private static void Box3(Graphics g, Ck.View v, Color c,
            double x0, double y0, double z0, double x1, double y1, double z1, float w = 1.3f)
            => Ck.Solid(g, v, c, x0, y0, z0, x1, y1, z1);

        private static void Ground(Graphics g, Ck.View v, Palette p,
            double x0, double y0, double x1, double y1, double z = 0)
            => Ck.Poly(g, Fa(p), 1.3f, new[] { v.P(x0, y0, z), v.P(x1, y0, z), v.P(x1, y1, z), v.P(x0, y1, z) });

        /// <summary>An oblique seen down, framing a box — the standard shot for anything with
        /// height and a level to be lifted to.</summary>
        private static Ck.View Ob(RectangleF r, double x0, double y0, double z0, double x1, double y1, double z1, float m = 4f)
            => Ck.View.Oblique().Fit(r, Ck.Corners(x0, y0, z0, x1, y1, z1), m);

        /// <summary>The picture is a plan — what these are about is on the ground.</summary>
        private static Ck.View Plan(RectangleF r, double x0, double y0, double x1, double y1, float m = 4f)
            => new Ck.View(false).Fit(r, Ck.Corners(x0, y0, 0, x1, y1, 0), m);

        /// <summary>An irregular blob of n points around c, seeded so it looks hand-made and
        /// comes out the same each time.</summary>
        private static List<PointF> Blob(PointF c, float rx, float ry, int seed = 3, int n = 7)
        {
            // A fixed seed gives the same outline on every redraw, so the panels don't flicker
            // between repaints.
            var r = new Random(seed);
            var pts = new List<PointF>();
            for (int i = 0; i < n; i++)
            {
                // Points are spread evenly in angle around a full turn of 2π.
                double a = 6.283185307179586 * i / n;
                // Each radius is scaled by 0.8 to 1.15, which is what makes the shape irregular.
                float k = 0.8f + 0.35f * (float)r.NextDouble();
                pts.Add(new PointF(c.X + rx * k * (float)Math.Cos(a),
                                   c.Y + ry * k * (float)Math.Sin(a)));
            }
            return pts;
        }

        // ---- 持ち上げる ---------------------------------------------------------------------

        private static void Lift(Graphics g, RectangleF r, Palette p)
        {
            Ck.Halves(g, r, p, T("オブジェクトと高さ", "an object and a level"), T("天端を高さに合わせる", "its top set to the level"), out var a, out var b);
            bool bottom = false;
            // If the settings can't be read, the picture falls back to setting the top to the
            // level.
            try { bottom = LiftSettings.Current.StartBottom; } catch { }
            double lvl = bottom ? 0.9 : 1.4;    // where the level is, before and after
            foreach (var h in new[] { a, b })
            {
                var v = Ob(h, -0.5, 0, -0.1, 2.0, 0.8, 1.6);
                Ground(g, v, p, -0.5, 0, 2.0, 0.8);
                var l0 = v.P(-0.5, 0, lvl); var l1 = v.P(2.0, 0, lvl);
                Ck.Line(g, h == a ? Ink(p) : Fa(p), 1.3f, l0, l1, true);
                // A small mark at the level's far end, pointing down onto it.
                Ck.Line(g, h == a ? Ink(p) : Fa(p), 1.3f, l1.X - 4, l1.Y - 4, l1.X, l1.Y);
                Ck.Line(g, h == a ? Ink(p) : Fa(p), 1.3f, l1.X + 4, l1.Y - 4, l1.X, l1.Y);
                if (h == a)
                {
                    // Before: a box resting on the ground.
                    Box3(g, v, Ink(p), 0.4, 0.1, 0, 1.2, 0.7, 0.6);
                }
                else
                {
                    // After: the same box raised so its top — or its bottom, when that is the
                    // setting — sits on the level.
                    double bot = bottom ? lvl : lvl - 0.6;
                    Box3(g, v, Fa(p), 0.4, 0.1, 0, 1.2, 0.7, 0.6);
                    Box3(g, v, Ac, 0.4, 0.1, bot, 1.2, 0.7, bot + 0.6);
                    Ck.Arrow(g, Ac, 1.3f, v.P(1.45, 0.4, 0.35), v.P(1.45, 0.4, bot + 0.3));
                }
            }
        }

        // ---- 動かす ---------------------------------------------------------------------

        private static void Move(Graphics g, RectangleF r, Palette p)
        {
            Ck.Halves(g, r, p, T("選んだオブジェクト", "the selection"), T("クリックした所へ", "moved to the click"), out var a, out var b);
            var o = Ob(a, -0.2, -0.2, 0, 3, 1.6, 0.9);
            var n = Ob(b, -0.2, -0.2, 0, 3, 1.6, 0.9);
            Ground(g, o, p, -0.2, -0.2, 3, 1.6); Ground(g, n, p, -0.2, -0.2, 3, 1.6);
            // Before: the selection, and where it was picked up.
            Box3(g, o, Ink(p), 0.1, 0.3, 0, 0.9, 1.0, 0.7);
            Ck.Pin(g, o.P(0.5, 0.65, 0));     // the point the drag holds
            // After: the same objects at the clicked place.
            Box3(g, n, Fa(p), 0.1, 0.3, 0, 0.9, 1.0, 0.7);           // where they were
            Box3(g, n, Ac, 1.9, 0.6, 0, 2.7, 1.3, 0.7);              // where they are now
            Click(g, n.P(2.3, 0.95, 0), 5);                          // the clicked point
            Ck.Line(g, Ac, 1.3f, n.P(0.5, 0.65, 0), n.P(2.3, 0.95, 0), true);
        }

        // ---- 複製する ---------------------------------------------------------------------

        private static void Clone(Graphics g, RectangleF r, Palette p)
        {
            Ck.Halves(g, r, p, T("1 つのオブジェクト", "one object"), T("その場に N 個コピー", "N copies in place"), out var a, out var b);
            var oa = Ob(a, -0.3, 0, 0, 1.4, 0.8, 0.9);
            var ob = Ob(b, -0.3, 0, 0, 1.4, 0.8, 0.9);
            Box3(g, oa, Ink(p), 0, 0, 0, 1.0, 0.8, 0.7);
            // The copies fan out behind it, one step each; the count shown is the setting's.
            int n = 9; try { n = Math.Max(1, CloneSettings.Current.Count); } catch { }
            int shown = Math.Min(n, 6);           // six boxes say "several" without losing the page
            // Copies are drawn farthest first so nearer ones overlap them. Index 0 is left for the
            // accent box drawn last.
            for (int i = shown - 1; i >= 1; i--)
            {
                var off = new PointF(-4f * i, 4f * i);
                // The offset is applied in pixels after projection, so the copies step 4 px
                // down-left each whatever the view.
                g.SaveTransform();
                g.TranslateTransform(off.X, off.Y);
                Box3(g, ob, Fa(p), 0, 0, 0, 1.0, 0.8, 0.7);
                g.RestoreTransform();
            }
            Box3(g, ob, Ac, 0, 0, 0, 1.0, 0.8, 0.7);
            // The caption gives the real count, even when fewer boxes are drawn.
            Ck.Caption(g, Ac, "× " + n, ob.P(1.15, 0.4, 0.75));
        }

        // ---- 向きを揃える -------------------------------------------------------------------

        /// <summary>A point in the picture's space, without the ceremony.</summary>
        private static PointF P2(float x, float y) => new(x, y);

        /// <summary>A little square standing tilted — the same object turned, which is all the
        /// orientation commands below are about, so one form of it serves them all.</summary>
        private static PointF[] RotSq(PointF c, float s, double ang, float sy = -1)
        {
            // A negative sy means square, so the half-height equals the half-width.
            if (sy < 0) sy = s;             // an elongated shape, for the objects that are not square
            float cs = (float)Math.Cos(ang), sn = (float)Math.Sin(ang);
            return new[] { P2(-s, -sy), P2(s, -sy), P2(s, sy), P2(-s, sy) }
                .Select(p => P2(c.X + p.X * cs - p.Y * sn, c.Y + p.X * sn + p.Y * cs))
                .ToArray();
        }

        /// <summary>An object with a front — a flat box turned to an angle, with a line out of it
        /// showing which way it faces when <paramref name="front"/> is set.</summary>
        private static void Piece(Graphics g, Color c, PointF ctr, float s, double ang, bool front = true)
        {
            // The body is 0.6 as tall as it is wide, so its turn stays visible.
            Ck.Poly(g, c, 1.3f, RotSq(ctr, s, ang, s * 0.6f), true);
            if (!front) return;
            float cs = (float)Math.Cos(ang), sn = (float)Math.Sin(ang);
            Ck.Line(g, c, 1.3f, ctr, P2(ctr.X + cs * s * 1.7f, ctr.Y + sn * s * 1.7f));
        }

        /// <summary>Scattered points, kept apart — how several objects read as placed rather than
        /// aligned.</summary>
        private static List<PointF> Scatter(PointF c, float rx, float ry, int n, int seed)
        {
            var r = new Random(seed); var pts = new List<PointF>();
            while (pts.Count < n)
            {
                float u = (float)r.NextDouble() * 2 - 1, v = (float)r.NextDouble() * 2 - 1;
                // Points are rejected outside the unit disc, so the scatter fills an ellipse
                // rather than a box.
                if (u * u + v * v > 1) continue;
                var q = new PointF(c.X + u * rx, c.Y + v * ry);
                // Points must be more than 7 px apart in Manhattan distance. The loop only ends
                // once n points fit, so n has to be small for the given rx and ry.
                if (pts.All(t => Math.Abs(t.X - q.X) + Math.Abs(t.Y - q.Y) > 7)) pts.Add(q);
            }
            return pts;
        }

        /// <summary>The point a fraction t of the way from a to b.</summary>
        private static PointF Lerp(PointF a, PointF b, float t) => P2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

        /// <summary>The point a fraction t of the way along a polyline, measured by length.</summary>
        private static PointF Along(IList<PointF> pl, float t)
        {
            var len = new List<float> { 0f };
            for (int i = 1; i < pl.Count; i++)
                len.Add(len[i - 1] + (float)Math.Sqrt(Math.Pow(pl[i].X - pl[i - 1].X, 2) + Math.Pow(pl[i].Y - pl[i - 1].Y, 2)));
            // t is a share of the total length; with t=0.5 on segments of 3 and 1, the point falls
            // 2 along the first.
            float at = len[len.Count - 1] * t;
            for (int i = 1; i < pl.Count; i++)
                if (len[i] >= at)
                    return Lerp(pl[i - 1], pl[i], (at - len[i - 1]) / Math.Max(0.0001f, len[i] - len[i - 1]));
            return pl[pl.Count - 1];
        }

        /// <summary>The stretch of a polyline between t0 and t1, as n + 1 points.</summary>
        private static List<PointF> Sub(IList<PointF> pl, float t0, float t1, int n = 24)
            => Enumerable.Range(0, n + 1).Select(i => Along(pl, t0 + (t1 - t0) * i / n)).ToList();

        // ---- 大きさを揃える -------------------------------------------------------------------

        private static void Fit(Graphics g, RectangleF r, Palette p)
        {
            Ck.Halves(g, r, p, T("選んだオブジェクト", "the selection"), T("入力した寸法に拡縮", "scaled to the typed size"), out var a, out var b);
            // The current mode and anchor; the picture shows what they would do.
            string mode = "each"; string anchor = "bottom";
            try { var f = FitSettings.Current; mode = f.Mode; anchor = f.Anchor; } catch { }

            // Two boxes of different heights, side by side.
            double[] lo = { 0.0, 0.75 };          // where each box starts along x
            double[] lz = { 0.55, 1.2 };          // and where it ends
            double[] hz = { 0.6, 0.3 };           // its height
            // The z range runs from -0.8 to 1.85 so boxes pushed below the ground or above it by
            // the top, center or world0 anchors stay inside the frame. With the top anchor in
            // "each" mode, box 0 goes from 0.75+(0.15−0.75)·2=−0.45 up to 0.75.
            var a2 = Ob(a, -0.6, 0, -0.8, 1.6, 0.6, 1.85, 4);
            var b2 = Ob(b, -0.6, 0, -0.8, 1.6, 0.6, 1.85, 4);
            Ground(g, a2, p, -0.4, 0, 1.4, 0.6); Ground(g, b2, p, -0.4, 0, 1.4, 0.6);
            for (int i = 0; i < 2; i++)
            {
                double bot = 0.15, top = bot + hz[i];
                Box3(g, a2, Ink(p), lo[i], 0, bot, lz[i], 0.6, top);
                Box3(g, b2, Fa(p), lo[i], 0, bot, lz[i], 0.6, top);
                // The span scaled to the typed size: the whole set's, bottom to the taller box's
                // top (group), or each box's own (each).
                double gz = bot, gh = mode == "group" ? 0.75 : top, S = 1.2 / (gh - gz);
                // Where the point held still is: the bottom, the middle, the top, or the origin.
                double bp = anchor == "top" ? gh : anchor == "center" ? (gz + gh) / 2
                          : anchor == "world0" ? 0 : gz;
                // Scaling by S about bp keeps bp fixed. In "each" mode with the bottom anchor, box
                // 0 has gz=0.15, gh=0.75 and S=1.2/0.6=2, so z1=0.15 and z2=0.15+0.6·2=1.35. In
                // "group" mode gh is 0.75 for both boxes, so box 1 (top 0.45) also gets S=2 and
                // ends at 0.15+0.3·2=0.75, keeping its place below box 0.
                double z1 = bp + (bot - bp) * S, z2 = bp + (top - bp) * S;
                Box3(g, b2, Ac, lo[i], 0, z1, lz[i], 0.6, z2);
                if (i == 0) Ck.Dim(g, Ac, b2.P(0, 0, z1), b2.P(0, 0, z2), -10, "H");   // what was typed
            }
        }

        // ---- ばらばらにする -------------------------------------------------------------------

        private static void Shuffle(Graphics g, RectangleF r, Palette p)
        {
            Ck.Halves(g, r, p, T("N 個のオブジェクト", "N objects"), T("場所をランダムに入れ替え", "places traded at random"), out var a, out var b);
            // Which place each goes to — a permutation, drawn once and shown twice, because the
            // point of the command is that nothing is created and nothing is removed.
            int[] perm = { 2, 0, 3, 1 };
            for (int side = 0; side < 2; side++)
            {
                var rr = side == 0 ? a : b;
                // The four slots alternate between two rows so that the shapes don't touch.
                var pts = Enumerable.Range(0, 4).Select(i => Pt(rr, 0.14f + 0.24f * i, i % 2 == 0 ? 0.38f : 0.62f)).ToArray();
                for (int i = 0; i < 4; i++)
                {
                    // Shape i moves to slot perm[i], so the ball lands in slot 2. Every slot is
                    // filled exactly once.
                    var to = pts[side == 0 ? i : perm[i]];
                    Color c = side == 0 ? Ink(p) : Ac;
                    if (i == 0) Ck.Ring(g, c, 1.3f, to, 9);       // a ball
                    else if (i == 1) Ck.Box(g, c, 1.3f, new RectangleF(to.X - 8, to.Y - 8, 16, 16));
                    else if (i == 2) Ck.Poly(g, c, 1.3f, new[] { P2(to.X, to.Y - 10), P2(to.X + 9, to.Y + 7), P2(to.X - 9, to.Y + 7) });
                    else Ck.Poly(g, c, 1.3f, new[] { P2(to.X, to.Y - 10), P2(to.X + 10, to.Y), P2(to.X, to.Y + 10), P2(to.X - 10, to.Y) });
                }
            }
        }

        // ---- ばらまく ------------------------------------------------------------------------

        private static void Sprinkle(Graphics g, RectangleF r, Palette p)
        {
            Ck.Halves(g, r, p, T("オブジェクトと境界", "an object and a boundary"), T("境界の中にばらまく", "scattered inside"), out var a, out var b);
            // The region the object is to stay in, the same seeded outline in both panels.
            for (int i = 0; i < 2; i++)
            {
                var rr = i == 0 ? a : b;
                var c = Pt(rr, 0.55f, 0.5f);
                var outline = Ck.Smooth(Blob(c, rr.Width * 0.36f, rr.Height * 0.44f, seed: 5).Concat(
                                 new[] { Blob(c, rr.Width * 0.36f, rr.Height * 0.44f, seed: 5)[0] }).ToList());
                Ck.Poly(g, i == 0 ? Ink(p) : Fa(p), i == 0 ? 1.3f : 1.3f, outline);
            }
            Ck.Ring(g, Ink(p), 1.3f, Pt(a, 0.06f, 0.5f), 4.5f);                   // the object
            // The positions come from the command's own preview, laid over the region; how many
            // follows whether the command copies.
            var s = SprinkleSettings.Current;
            var rep = Blob(Pt(b, 0.55f, 0.5f), b.Width * 0.36f, b.Height * 0.44f, 5, 7);
            double unit = NoiseArt.UnitsPerMeter();
            // With 1000 units per metre and a 200 px panel, sc is 0.02 px per unit.
            double sc = b.Width / (10.0 * unit);              // the panel's width stands for 10 m
            // The outline is moved into the same unit space as the preview, measured from the
            // panel's top-left corner.
            var poly = rep.Select(q => new[] { (q.X - b.X) / sc, (q.Y - b.Y) / sc }).ToList();
            // When copying, the count is clamped to 1–40 so the preview stays legible. Otherwise a
            // fixed 14 points stand for the single object's possible places.
            int n = s.Copy ? Math.Max(1, Math.Min(40, s.Count)) : 14;
            foreach (var q in SprinkleCommand.Preview(s, b.Width / sc, b.Height / sc, unit, n,
                         (x, y) => Kit.Noise.Inside(poly, x, y)))
                Ck.Ring(g, Ac, 1.3f, new PointF(b.X + (float)(q[0] * sc), b.Y + (float)(q[1] * sc)), 3);
        }

        // ---- 寝かせる -------------------------------------------------------------------------

        private static void Root(Graphics g, RectangleF r, Palette p)
        {
            Ck.Halves(g, r, p, T("オブジェクトと地面", "objects and a base"), T("面の法線に立てる", "stood on the normal"), out var a, out var b);
            for (int w = 0; w < 2; w++)
            {
                var rr = w == 0 ? a : b;
                // A run of hills to stand things on — a flat ground would make the normal look
                // like a vertical line.
                Func<float, float> ys = u => rr.Bottom - 6 - rr.Height * 0.55f * (float)Math.Sin(u * Math.PI * 0.9);
                var ground = Enumerable.Range(0, 31).Select(i => P2(rr.X + rr.Width * i / 30f, ys(i / 30f))).ToList();
                Ck.Poly(g, Fa(p), 1.3f, ground, false);
                // Three posts on it.
                float[] xs = { 0.18f, 0.50f, 0.82f };
                for (int i = 0; i < 3; i++)
                {
                    float x = rr.X + rr.Width * xs[i];
                    float y0 = ys(xs[i]);
                    float s = rr.Height * 0.42f;
                    // Before: standing straight, whatever the ground was doing.
                    if (w == 0) { L(g, p, P2(x, y0), P2(x, y0 - s)); Ck.Ring(g, Ink(p), 1.3f, P2(x, y0 - s - 4), 4); }
                    // After: leaning out the way the surface turned, with the old post left behind.
                    else
                    {
                        const double h = 0.01;
                        // This is the slope of the ground by central difference. Dividing by the
                        // width turns the step in u into pixels, so dx is dy/dx on screen.
                        float dx = (ys(xs[i] + (float)h) - ys(xs[i] - (float)h)) / (rr.Width * (float)(2 * h));
                        float len = (float)Math.Sqrt(1 + dx * dx);
                        // The screen normal to y=f(x) is (dx, −1), normalised. The negative y
                        // points it up the screen, away from the ground.
                        float ox = dx / len, oy = -1f / len;
                        Ck.Line(g, Fa(p), 1.3f, P2(x, y0), P2(x, y0 - s), true);
                        La(g, P2(x, y0), P2(x + ox * s, y0 + oy * s));
                        Ck.Ring(g, Ac, 1.3f, P2(x + ox * (s + 4), y0 + oy * (s + 4)), 4);
                    }
                }
            }
        }

        // ---- ひとつの点に向ける ---------------------------------------------------------------

        private static void FaceTo(Graphics g, RectangleF r, Palette p)
        {
            Ck.Halves(g, r, p, T("オブジェクトと点", "objects and a point"), T("正面を点に向ける", "fronts turned to the point"), out var a, out var b);
            var pts = new[] { (0.12f, 0.25f, 2.2), (0.42f, 0.70f, -0.4), (0.10f, 0.80f, 0.9), (0.45f, 0.18f, 1.6) };   // the objects, and where they point
            float px = 0.82f;
            // Facing away turns each a half turn further.
            double flip = 0;
            try { if (FaceToSettings.Current.Away) flip = Math.PI; } catch { }
            for (int side = 0; side < 2; side++)
            {
                var rr = side == 0 ? a : b;
                var tgt = Pt(rr, px, 0.5f);
                Click(g, tgt);
                foreach (var (fx, fy, ang) in pts)
                {
                    var c = Pt(rr, fx, fy);
                    if (side == 0) Piece(g, Ink(p), c, 9, ang);          // before: each in its own way
                    else Piece(g, Ac, c, 9, Math.Atan2(tgt.Y - c.Y, tgt.X - c.X) + flip);  // after: all aimed at it
                }
            }
        }

        private static void SpinLike(Graphics g, RectangleF r, Palette p, string after, string afterEn, double[] ang, bool label)
        {
            Ck.Halves(g, r, p, T("オブジェクト", "objects"), T(after, afterEn), out var a, out var b);
            for (int i = 0; i < 4; i++)
            {
                var c = Pt(a, 0.14f + 0.24f * i, 0.5f);
                var tgt = Pt(b, 0.14f + 0.24f * i, 0.5f);
                Piece(g, Ink(p), c, 9, 0, false); Piece(g, Fa(p), tgt, 9, 0, false);
                Piece(g, Ac, tgt, 9, ang[i], false);
                Ck.Dot(g, Ac, tgt, 1.6f);
            }
            // When all carry the same angle, it is named once.
            if (label) Ck.Caption(g, Ac, "θ", Pt(b, 0.98f, 0.12f), 1f);
        }

        private static void Spin(Graphics g, RectangleF r, Palette p)
            => SpinLike(g, r, p, "同じ角度だけ回す", "each turned by the same angle", new[] { 0.6, 0.6, 0.6, 0.6 }, true);

        private static void RandomSpin(Graphics g, RectangleF r, Palette p)
        {
            // The angles come from the command's own draw, in degrees, turned to radians and
            // negated for the picture's sense of turning.
            var d = LiveArt.Range(RandomSpinSettings.Current, 23167003452787022ul, 4);
            // Negation flips the turning sense to match the picture's y-down axis.
            SpinLike(g, r, p, "ばらばらな角度で回す", "each turned at random", Array.ConvertAll(d, x => -x * Math.PI / 180), false);
        }

        private static void RandomScale(Graphics g, RectangleF r, Palette p)
        {
            Ck.Halves(g, r, p, T("オブジェクト", "objects"), T("ばらばらな倍率で拡縮", "each scaled at random"), out var a, out var b);
            // Factors from the command's own draw, kept between 0.2 and 2.2 so each stays readable.
            var f = Array.ConvertAll(LiveArt.Range(RandomScaleSettings.Current, 23167003451933004ul, 4),
                v => (float)Math.Max(0.2, Math.Min(2.2, v)));
            for (int i = 0; i < 4; i++)
            {
                var ca = Pt(a, 0.14f + 0.24f * i, 0.5f);
                var cb = Pt(b, 0.14f + 0.24f * i, 0.5f);
                Ck.Ring(g, Ink(p), 1.3f, ca, 10);                // same size before
                Ck.Ring(g, Fa(p), 1.3f, cb, 10);
                Ck.Ring(g, Ac, 1.3f, cb, 10 * f[i]);             // each to its own size after
            }
        }

        private static void RandomZ(Graphics g, RectangleF r, Palette p)
        {
            Ck.Halves(g, r, p, T("オブジェクト", "objects"), T("ばらばらに上下", "each moved up or down at random"), out var left, out var right);
            // The offsets come from the command's own draw — a sideways one when X or Y is on, an
            // up-and-down one when Z is — each as a share of the largest offset allowed.
            var s = RandomOffsetSettings.Current;
            // The 1e-9 floor keeps the division below finite when Min and Max are both zero.
            double amp = Math.Max(1e-9, Math.Max(Math.Abs(s.Min), Math.Abs(s.Max)));
            bool[] reach = RandomCore.Mask(RandomOffsetSettings.AxisNames[s.Axis]);
            // Sideways motion always reads the first drawn value when X or Y is on. It is -1 when
            // neither is, leaving zeros.
            int kx = reach[0] || reach[1] ? 0 : -1;
            // This is the index of the vertical value inside the draw. It counts how many of X and
            // Y come before it, so X+Z gives 1 and Z alone gives 0. A value of -1 means Z is off
            // and the offsets stay zero.
            int ky = reach[2] ? (reach[0] ? 1 : 0) + (reach[1] ? 1 : 0) : -1;
            var lx = kx < 0 ? new double[4] : LiveArt.Range(s, 23167003570161222ul, 4, kx);
            var dz = ky < 0 ? new double[4] : LiveArt.Range(s, 23167003570161222ul, 4, ky);
            var dy = new float[4]; var dx = new float[4];
            // A full-size offset moves a box 0.26 of the panel height vertically and 0.1 of its
            // width sideways.
            for (int i = 0; i < 4; i++) { dy[i] = (float)(dz[i] / amp * 0.26); dx[i] = (float)(lx[i] / amp * 0.1); }
            foreach (var rr in new[] { left, right })                       // the line they stand on
                Ck.Line(g, Fa(p), 1.3f, rr.X, rr.Y + rr.Height * 0.62f, rr.Right, rr.Y + rr.Height * 0.62f, true);
            for (int i = 0; i < 4; i++)
            {
                float cw = left.Width * 0.12f, ch = left.Height * 0.3f;
                var rb = new RectangleF(left.X + left.Width * (0.08f + 0.24f * i), left.Y + left.Height * 0.62f - ch, cw, ch);
                var ra = new RectangleF(right.X + right.Width * (0.08f + 0.24f * i + dx[i]), right.Y + right.Height * (0.62f - dy[i]) - ch, cw, ch);
                Ck.Box(g, Ink(p), 1.3f, rb);                    // before
                Ck.Box(g, Ac, 1.3f, ra);                        // after, lifted or dropped
            }
        }

        private static void Sift(Graphics g, RectangleF r, Palette p)
        {
            Ck.Halves(g, r, p, T("たくさんのオブジェクト", "many objects"), T("ノイズで間引く", "thinned by a noise field"), out var a, out var b);
            // Which ones the command keeps, read out of the same field the command reads.
            var s = SiftSettings.Current;
            var keep = LiveArt.Sift(s, 9, 4);
            for (int i = 0; i < 9; i++)
                for (int j = 0; j < 4; j++)
                {
                    float u = 0.06f + 0.11f * i, v = 0.14f + 0.24f * j;
                    Ck.Ring(g, Ink(p), 1.3f, Pt(a, u, v), 3.5f);                         // before
                    if (keep[i, j]) Ck.Ring(g, Ac, 1.3f, Pt(b, u, v), 3.5f);             // kept
                    else if (s.Output != 1) Ck.Ring(g, Fa(p), 1.3f, Pt(b, u, v), 3.5f);  // the dropped ones, when the output keeps them
                }
        }
    }
}
