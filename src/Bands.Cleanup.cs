/*
 * Draws small before-and-after diagrams for cleanup tools onto an Eto Graphics surface. Each
 * drawing routine passes its rectangle and two bilingual captions to Ck.Halves and gets back two
 * sub-rectangles. The left one shows the input in ink, and the right one shows the outcome, mostly
 * in the accent colour. Current tool settings are read inside try/catch or through Zt, so a
 * failing lookup either leaves defaults in place or abandons that drawing rather than throwing.
 * The Z-prefixed helpers supply shared geometry: ray-to-segment distance, a monotone-chain convex
 * hull, shoelace area, convex polygon splitting, a scalar field on 0..1 and boxed labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Rhino.Geometry;
using static Obvitix.Tools.Rhino.Uiu;

namespace Obvitix.Tools.Rhino;

// Clean yourself up — cleaning what the computer did, and building more cleanly.
internal static partial class Bands
{
    // ─── 展開: inflate a mesh into a NURBS face ──────────────────────

    static void CReskin(Graphics g, RectangleF r, Palette p)
    {
        Ck.Halves(g, r, p, T("三角のメッシュ", "a mesh"), T("きれいな NURBS 面", "clean NURBS"), out var a, out var b);

        // va projects 3D points into the left half. The right half is built with the same framing
        // arguments, so both views line up.
        var va = Ob(a, -0.05, 0, -0.05, 3.05, 1.4, 0.75, 4);
        const int nu = 7, nv = 3;
        // A fixed seed makes the jitter, and so the mesh, identical on every redraw.
        var rnd = new Random(5);
        // The grid holds (nu+1)×(nv+1) = 8×4 = 32 vertices sampled from CSurf over the unit
        // parameter square.
        var pts = new Point3d[nu + 1, nv + 1];
        for (int i = 0; i <= nu; i++)
            for (int j = 0; j <= nv; j++)
            {
                var q = CSurf(i / (double)nu, j / (double)nv);
                // Only interior columns (0 < i < nu) get X jitter of up to ±0.04, so the first and
                // last columns stay on the surface's end edges. Every vertex gets Z jitter of up
                // to ±0.03.
                pts[i, j] = new Point3d(q.X + (i > 0 && i < nu ? 0.08 * (rnd.NextDouble() - 0.5) : 0),
                                        q.Y, q.Z + 0.06 * (rnd.NextDouble() - 0.5));
            }
        for (int i = 0; i <= nu; i++)
            for (int j = 0; j <= nv; j++)
            {
                // Each cell draws its two grid edges plus one diagonal, which renders every quad
                // as two triangles. The guards stop at the last row and column so no index runs
                // past the array.
                if (i < nu) Ck.Line(g, Ink(p), 1.3f, va.P(pts[i, j]), va.P(pts[i + 1, j]));
                if (j < nv) Ck.Line(g, Ink(p), 1.3f, va.P(pts[i, j]), va.P(pts[i, j + 1]));
                if (i < nu && j < nv) Ck.Line(g, Ink(p), 1.3f, va.P(pts[i, j]), va.P(pts[i + 1, j + 1]));
            }

        // The right half shows the smooth surface as a 6×3 accent grid with no jitter.
        CGrid(g, Ob(b, -0.05, 0, -0.05, 3.05, 1.4, 0.75, 4), Ac, 1.3f, CSurf, 6, 3);
    }

    // ─── ニット: a stitch across two ends ────────────────────────────

    static void CKnit(Graphics g, RectangleF r, Palette p)
    {
        Ck.Halves(g, r, p, T("端の合わない曲線", "curves with loose ends"),
            T("端をなめらかに結合", "ends merged softly"), out var a, out var b);

        // Both halves start from the same three curves. The left half draws them raw and skips all
        // gap handling.
        foreach (var half in new[] { a, b })
        {
            var loops = new List<PointF>[]
            {
                CUV(half, 0.04f, 0.70f, 0.20f, 0.30f, 0.40f, 0.32f),
                CUV(half, 0.45f, 0.44f, 0.60f, 0.82f, 0.76f, 0.66f),
                CUV(half, 0.72f, 0.56f, 0.85f, 0.30f, 0.97f, 0.22f),
            };
            if (half == a)
            {
                foreach (var lp in loops) Ck.Spline(g, Ink(p), 1.3f, lp);
                continue;
            }
            // A stitchable gap joins smoothly; a real one keeps its opening and is
            // flagged — bridging it would pretend the junction is resolved.
            double tol = 10, flash = 10, flash2 = 300,
                   upm = NoiseArt.UnitsPerMeter();
            int mode = 0;
            // If the settings lookup throws, the defaults stay: tol 10, flash window 10 to 300,
            // mode 0.
            try { var ss = KnitSettings.Current; tol = ss.Distance; flash = ss.FlashMin; flash2 = ss.FlashMax; mode = ss.Mode; } catch { }
            // The two gap sizes are 0.008 m and 0.03 m in model units. With upm 1000 they are 8
            // and 30. Under the defaults the first gap closes (8 ≤ 10) and the second lands in the
            // 10 to 300 window and gets a triangle.
            var lim = new[] { 0.008 * upm, 0.03 * upm };
            var joins = new List<PointF>();
            var floats = new List<PointF>();
            var fillers = new List<(PointF, PointF)>();
            // Each pass looks at the end of curve k and the start of curve k+1, so three curves
            // give exactly two gaps, matching lim's two entries.
            for (int k = 0; k + 1 < loops.Length; k++)
            {
                var ea = loops[k][loops[k].Count - 1];
                var eb = loops[k + 1][0];
                var mid = new PointF((ea.X + eb.X) / 2f, (ea.Y + eb.Y) / 2f);
                if (lim[k] <= tol)              // it closes — one mark, at the stitch
                {
                    // In mode 1 both ends are left where they are and a straight filler segment
                    // bridges them. Any other mode moves both ends onto their midpoint so the
                    // splines meet.
                    if (mode == 1) fillers.Add((ea, eb));
                    else { loops[k][loops[k].Count - 1] = mid; loops[k + 1][0] = mid; }
                    joins.Add(mid);
                }
                else if (lim[k] >= flash && lim[k] <= flash2)   // a deliberate, small opening
                {
                    // A gap above tol but outside the flash range gets no mark and keeps its
                    // opening.
                    floats.Add(mid);
                }
            }
            // The curves are drawn only after the endpoint edits, so merged ends show as joined.
            foreach (var lp in loops) Ck.Spline(g, Ac, 1.3f, lp);
            foreach (var (fa, fb) in fillers) Ck.Line(g, Ac, 1.3f, fa, fb);
            foreach (var j in joins) Ck.Pin(g, j);
            // Gaps within the flash range are marked with a triangle.
            foreach (var j in floats)
                Ck.Poly(g, Ac, 1.3f, new[] { P2(j.X, j.Y - 6), P2(j.X + 5.5f, j.Y + 4), P2(j.X - 5.5f, j.Y + 4) }, true, false);
        }
    }

    // ─── 指継ぎ: let two panels nest ─────────────────────────────────

    static void CFinger(Graphics g, RectangleF r, Palette p)
    {
        Ck.Halves(g, r, p, T("突き合わせた板", "panels butting"), T("指継ぎを刻む", "finger joints cut"), out var a, out var b);

        foreach (var half in new[] { a, b })
        {
            // The panels are inset 8% from the sides and 12% from the top and bottom, and mid is
            // the seam between them.
            float x0 = half.X + half.Width * 0.08f, x1 = half.Right - half.Width * 0.08f;
            float mid = half.X + half.Width / 2f, top = half.Y + half.Height * 0.12f,
                  bot = half.Bottom - half.Height * 0.12f;
            if (half == a)
            {
                // Before the cut, two boxes butt at the seam with a 3-pixel gap.
                Ck.Box(g, Ink(p), 1.3f, new RectangleF(x0, top, mid - 1.5f - x0, bot - top));
                Ck.Box(g, Ink(p), 1.3f, new RectangleF(mid + 1.5f, top, x1 - mid - 1.5f, bot - top));
            }
            else
            {
                // These values are used if the settings lookup throws: 5 strips, 6-pixel finger
                // depth and no clearance offset.
                int fingers = 5;
                float depth = 6;
                float slide = 0;
                try
                {
                    var st = FingerSettings.Current;
                    double upm = NoiseArt.UnitsPerMeter();
                    // Clearance is expressed as a fraction of a 0.6 m board thickness, scaled to
                    // the drawing height and clamped to ±4 px. For example, a clearance of 1% of
                    // th on a 200-pixel-tall panel gives a 2-pixel slide.
                    double th = 0.6 * upm;
                    fingers = st.Fingers(th);
                    slide = (float)Math.Max(-4, Math.Min(4, st.Clearance / th * (bot - top)));
                }
                catch { }
                // The count is clamped to 3..41 and an even result is bumped up. For example, 4
                // becomes 5 and 40 becomes 41; 41 itself is odd, so the cap holds.
                fingers = Math.Max(3, Math.Min(41, fingers));
                if (fingers % 2 == 0) fingers++;        // always an odd number of strips
                var left = new List<PointF>();
                var right = new List<PointF>();
                for (int i = 0; i < fingers; i++)
                {
                    // Strip i spans the i-th equal slice of the panel height.
                    float y0 = top + (bot - top) * i / fingers;
                    float y1 = top + (bot - top) * (i + 1) / fingers;
                    // Even strips sit depth to the right of mid and odd strips sit to the left, so
                    // the shared profile zigzags.
                    float x = i % 2 == 0 ? mid + depth : mid - depth;
                    left.Add(new PointF(x, y0)); left.Add(new PointF(x, y1));

                    // A leftover gap passes into its neighbour as a slot to the outer
                    // edge — which is the clearance, there being no material there.
                    float gl0 = i == 0 ? y0 : (i % 2 == 0 ? y0 - slide : y0 + slide);
                    // The right panel's profile reuses the same x positions but shifts strip ends
                    // by slide, lengthening even strips and shortening odd ones for a positive
                    // slide. The very first and last ends stay pinned to top and bot.
                    float gl1 = i == fingers - 1 ? y1 : (i % 2 == 0 ? y1 + slide : y1 - slide);
                    right.Add(new PointF(x, gl0)); right.Add(new PointF(x, gl1));
                }
                // These close each panel from the profile's end points out to its outer edge.
                Ck.Poly(g, Ink(p), 1.3f, new[] { left[0], new PointF(x0, top), new PointF(x0, bot), left[left.Count - 1] });
                Ck.Poly(g, Ink(p), 1.3f, new[] { right[0], new PointF(x1, top), new PointF(x1, bot), right[right.Count - 1] });
                Ck.Poly(g, Ac, 1.3f, left);
                // The right profile is drawn only when the slide is visible. Below 0.2 px it would
                // lie on top of the left profile.
                if (Math.Abs(slide) > 0.2f) Ck.Poly(g, Ac, 1.3f, right);
            }
        }
    }

    // ─── Overkill: delete curves that are the same one twice ─────────

    static void COverkill(Graphics g, RectangleF r, Palette p)
    {
        // Ink lines are shifted vertically by dy so stacked duplicates show side by side. Accent
        // lines are drawn through La with no shift.
        void D(RectangleF h, float u0, float v0, float u1, float v1, float dy, bool ink)
        {
            var a = Pt(h, u0, v0);
            var b = Pt(h, u1, v1);
            if (ink) L(g, p, new PointF(a.X, a.Y + dy), new PointF(b.X, b.Y + dy));
            else La(g, a, b);
        }
        Ck.Halves(g, r, p, T("重なった線", "overlapping curves"),
            T("重複を削除", "duplicates removed"), out var a, out var b);
        // Each row of the left half pairs a full line with a duplicate or a partial overlap.
        D(a, 0.08f, 0.18f, 0.92f, 0.18f, 0, true);     // whole
        D(a, 0.08f, 0.18f, 0.92f, 0.18f, 2.5f, true);
        D(a, 0.30f, 0.18f, 0.70f, 0.18f, -2.5f, true); // partial
        D(a, 0.08f, 0.50f, 0.60f, 0.50f, 0, true);
        // This piece overlaps the previous one between u = 0.42 and 0.60.
        D(a, 0.42f, 0.50f, 0.92f, 0.50f, 2.5f, true);
        D(a, 0.08f, 0.85f, 0.92f, 0.70f, 0, true);
        D(a, 0.08f, 0.85f, 0.92f, 0.70f, 2.5f, true);
        // This short piece lies on the slanted line above. At u = 0.20 that line is at v ≈ 0.829,
        // and at u = 0.50 it is at v = 0.775.
        D(a, 0.20f, 0.83f, 0.50f, 0.776f, -2.5f, true);
        // Each row of the right half keeps one line spanning the union of the overlapping pieces.
        D(b, 0.08f, 0.18f, 0.92f, 0.18f, 0, false);
        D(b, 0.08f, 0.50f, 0.92f, 0.50f, 0, false);
        D(b, 0.08f, 0.85f, 0.92f, 0.70f, 0, false);
    }


    /// <summary>
    /// Any exception is swallowed, so a drawing that fails partway keeps whatever it already drew.
    /// </summary>
    static void Zt(Action a) { try { a(); } catch { } }
    /// <summary>
    /// NaN maps to lo, and other values are clamped into [lo, hi]. For example, ZClamp(5, 0, 1) =
    /// 1.
    /// </summary>
    static float ZClamp(double v, double lo, double hi) => (float)Math.Max(lo, Math.Min(hi, double.IsNaN(v) ? lo : v));
    /// <summary>
    /// Returns 1000 when the lookup throws.
    /// </summary>
    static double ZUpm() { try { return NoiseArt.UnitsPerMeter(); } catch { return 1000; } }
    /// <summary>
    /// Places n vertices evenly on a circle of radius s. The default start angle of −π/2 puts the
    /// first vertex at (c.X, c.Y − s).
    /// </summary>
    static List<PointF> ZNgon(PointF c, float s, int n, double a0 = -Math.PI / 2) =>
        Enumerable.Range(0, n).Select(i => { double a = a0 + 2 * Math.PI * i / n; return new PointF(c.X + s * (float)Math.Cos(a), c.Y + s * (float)Math.Sin(a)); }).ToList();
    // Forward distance from o along direction (dx,dy) to segment p0-p1.
    static double ZHit(PointF o, double dx, double dy, PointF p0, PointF p1)
    {
        // Solves o + t·d = p0 + u·e with 2D cross products. A near-zero den means the ray and the
        // segment are parallel.
        double ex = p1.X - p0.X, ey = p1.Y - p0.Y, den = dx * ey - dy * ex;
        if (Math.Abs(den) < 1e-9) return double.PositiveInfinity;
        double rx = p0.X - o.X, ry = p0.Y - o.Y, t = (rx * ey - ry * ex) / den, u = (rx * dy - ry * dx) / den;
        // t > 1e-4 ignores hits at the ray origin itself, and u in [0,1] keeps the hit on the
        // segment. t is measured in lengths of (dx,dy), so it is a true distance only for a unit
        // direction.
        return (t > 1e-4 && u >= 0 && u <= 1) ? t : double.PositiveInfinity;
    }
    static List<PointF> ZHull(IEnumerable<PointF> src)
    {
        // Sorting by X then Y with duplicates removed is what the monotone chain needs.
        var pts = src.Distinct().OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
        double cross(PointF o, PointF p, PointF q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        // Fewer than three distinct points are returned sorted, as they are.
        if (pts.Count < 3) return pts;
        var h = new List<PointF>();
        // Pass 0 walks the points left to right and pass 1 walks them right to left, giving the
        // two halves of the hull.
        for (int pass = 0; pass < 2; pass++)
        {
            // start stops the second pass from popping points kept by the first.
            int start = h.Count;
            foreach (var p in pass == 0 ? pts : pts.AsEnumerable().Reverse())
            {
                while (h.Count >= start + 2 && cross(h[h.Count - 2], h[h.Count - 1], p) <= 0) h.RemoveAt(h.Count - 1);
                h.Add(p);
            }
            // Each chain's last point is the next chain's first point, so it is removed to avoid
            // duplicates.
            h.RemoveAt(h.Count - 1);
        }
        return h;
    }
    /// <summary>
    /// Shoelace formula. The absolute value makes the result independent of vertex order; a unit
    /// square gives 1.
    /// </summary>
    static float ZArea(List<PointF> q) { double a = 0; for (int i = 0; i < q.Count; i++) { var p = q[i]; var n = q[(i + 1) % q.Count]; a += p.X * n.Y - n.X * p.Y; } return (float)Math.Abs(a / 2); }
    /// <summary>
    /// Averages the vertices, which is not the area centroid. An empty list makes Average throw.
    /// </summary>
    static PointF ZMid(IList<PointF> q) => new PointF(q.Average(t => t.X), q.Average(t => t.Y));
    // Clip a convex polygon by the line through o with direction (dx,dy).
    static void ZSplit(IList<PointF> poly, PointF o, double dx, double dy, out List<PointF> left, out List<PointF> right)
    {
        left = new List<PointF>(); right = new List<PointF>();
        for (int i = 0; i < poly.Count; i++)
        {
            var p = poly[i]; var q = poly[(i + 1) % poly.Count];
            // The sign of dp tells which side of the line p lies on.
            double dp = (p.X - o.X) * dy - (p.Y - o.Y) * dx;
            double dq = (q.X - o.X) * dy - (q.Y - o.Y) * dx;
            // A vertex exactly on the line (dp = 0) goes into both pieces.
            if (dp >= 0) left.Add(p);
            if (dp <= 0) right.Add(p);
            // Only a strict sign change adds a crossing point, which both pieces share.
            if ((dp > 0 && dq < 0) || (dp < 0 && dq > 0))
            {
                // t is the fraction along p→q where the side value reaches zero. For example, dp =
                // 2 and dq = −6 give t = 0.25.
                float t = (float)(dp / (dp - dq));
                var x = new PointF(p.X + t * (q.X - p.X), p.Y + t * (q.Y - p.Y));
                left.Add(x); right.Add(x);
            }
        }
    }
    static float ZImage(float u, float v)
    {
        // There are two elliptical cones: one centred at (0.32, 0.45) falling to zero at distance
        // 0.42, and one at (0.75, 0.6) falling to zero at 0.3 with weight 0.8. At (0.32, 0.45), a
        // = 0 and b ≈ 0.53, so the field is 1.
        double a = Math.Sqrt((u - 0.32) * (u - 0.32) + (v - 0.45) * (v - 0.45) * 0.6);
        double b = Math.Sqrt((u - 0.75) * (u - 0.75) * 1.4 + (v - 0.6) * (v - 0.6));
        double f = Math.Max(1 - a / 0.42, 0) + 0.8 * Math.Max(1 - b / 0.3, 0);
        return (float)Math.Max(0, Math.Min(1, f));
    }
    static void ZTag(Graphics g, string text, PointF at, Color c, float w)
    {
        var sz = g.MeasureString(Ck.Small, text);
        // The box is centred on at and padded 3 px horizontally and 1 px vertically on each side.
        var box = new RectangleF(at.X - sz.Width / 2 - 3, at.Y - sz.Height / 2 - 1, sz.Width + 6, sz.Height + 2);
        Ck.Box(g, c, w, box, false);
        Ck.Caption(g, c, text, new PointF(at.X, box.Y + 1), 0.5f);
    }
    /// <summary>
    /// Orders the two corners so width and height are never negative.
    /// </summary>
    static RectangleF ZRect(PointF a, PointF b) => new RectangleF(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));


    // ─── Replicater 螺旋: rotate each copy by the same, steady angle ──────

    internal static void ZSpin(Graphics g, RectangleF r, Palette p) => Zt(() =>
    {
        // Converts degrees to radians and passes four equal steps, so every copy turns by the same
        // amount.
        double th = SpinSettings.Current.Angle * Math.PI / 180;
        SpinLike(g, r, p, "同じ角度だけ回す", "each turned by the same angle", new[] { th, th, th, th }, true);
    });

    // ─── Orthogonaliser 木: stand each object on the face it leans against ─

    internal static void ZRoot(Graphics g, RectangleF r, Palette p) => Zt(() =>
    {
        // The percentage is clamped to 0..100, then scaled to 0..1.
        double tilt = Math.Max(0, Math.Min(100, RootSettings.Current.Tilt)) / 100.0;
        Ck.Halves(g, r, p, T("オブジェクトと地面", "objects and a base"),
            T("面の法線に立てる", "stood on the normal"), out var a, out var b);
        for (int half = 0; half < 2; half++)
        {
            var hh = half == 0 ? a : b;
            var l0 = Pt(hh, 0.04f, 0.9f);
            var l1 = Pt(hh, 0.96f, 0.45f);
            Ck.Line(g, Ink(p), 1.3f, l0, l1, false);
            // A unit normal of the line, pointing "up" in screen terms.
            float ddx = l1.X - l0.X, ddy = l1.Y - l0.Y, len = (float)Math.Sqrt(ddx * ddx + ddy * ddy);
            double nx = ddy / len, ny = -ddx / len;
            // 傾き blends from upright (0) to the line's normal (100).
            double bx = half == 0 ? 0 : nx * tilt, by = half == 0 ? -1 : -1 + (ny + 1) * tilt;
            double bl = Math.Sqrt(bx * bx + by * by);
            // Falls back to straight up if the blended vector collapses to zero length.
            if (bl < 1e-6) { bx = 0; by = -1; bl = 1; }
            float bar = hh.Height * 0.5f;
            for (int i = 0; i < 3; i++)
            {
                // The three feet sit at 22%, 50% and 78% along the base line.
                var pt = Lerp(l0, l1, 0.22f + 0.28f * i);
                var tip = new PointF(pt.X + (float)(bx / bl) * bar, pt.Y + (float)(by / bl) * bar);
                // A faint vertical reference is drawn on the right half so the tilt can be
                // compared with upright.
                if (half == 1) Ck.Line(g, Fa(p), 1.3f, pt, new PointF(pt.X, pt.Y - bar), true);
                Ck.Line(g, half == 0 ? Ink(p) : Ac, 1.3f, pt, tip);
                Ck.Dot(g, half == 0 ? Ink(p) : Ac, pt, 1.8f);
            }
        }
    });

    // ─── Ripples: waves that stay in their own lane ───────────────────

    internal static void ZRipple(Graphics g, RectangleF r, Palette p) => Zt(() =>
    {
        Ck.Halves(g, r, p, T("線の長さで等間隔に揺らす", "waves on arc length"),
            T("動径をねじ切る", "two radii twisted apart"), out var a, out var b);

        var l0 = Pt(a, 0.04f, 0.85f); var l1 = Pt(a, 0.96f, 0.6f);
        Ck.Line(g, Ink(p), 1.3f, l0, l1);
        // Eight ticks at equal steps along the line mark the even arc-length spacing.
        for (int k = 0; k <= 7; k++) { var pt = Lerp(l0, l1, k / 7f); Ck.Line(g, Fa(p), 1, pt, new PointF(pt.X, pt.Y - 5)); }
        // The factor min(1, t/0.12) ramps the amplitude in over the first 12% of the run, so the
        // wave starts on the midline.
        Polyline(g, a, 16, t => (0.5f + 0.34f * (float)Math.Sin(2 * Math.PI * t) * Math.Min(1, t / 0.12)) * a.Height, Palette.Accent, 1.6f);

        float cx = b.X + b.Width / 2f, cy = b.Y + b.Height / 2f, R = b.Height * 0.45f;
        for (int i = 0; i < 8; i++) Ck.Line(g, Fa(p), 1, P2(cx + R * 0.55f * (float)Math.Sin(2 * Math.PI * i / 8), cy), P2(cx, cy), true);
        var inner = new List<PointF>(); var outer = new List<PointF>();
        int n = 15;
        for (int i = 0; i <= n; i++)
        {
            // The sweep covers 6/8 of a turn (270°) in 16 samples.
            double t = i / (double)n, th = 2 * Math.PI * t * 6 / 8;
            // The inner radius swings between 0.34R and 0.70R and the outer between 0.62R and
            // 0.94R. Because they share one phase, at any t they stay at least 0.24R apart.
            float ri = R * (0.52f + 0.18f * (float)Math.Sin(2 * Math.PI * t));
            float ro = R * (0.78f + 0.16f * (float)Math.Sin(2 * Math.PI * t));
            // Using sin for x and −cos for y makes angle 0 point up and increase clockwise on
            // screen.
            inner.Add(P2(cx + ri * (float)Math.Sin(th), cy - ri * (float)Math.Cos(th)));
            outer.Add(P2(cx + ro * (float)Math.Sin(th), cy - ro * (float)Math.Cos(th)));
        }
        Ck.Spline(g, Ink(p), 1.3f, inner); Ck.Spline(g, Fa(p), 1.3f, outer);
    });

    // ─── Press flat: lay it down at its own height ────────────────────

    internal static void ZPress(Graphics g, RectangleF r, Palette p) => Zt(() =>
    {
        var st = PressSettings.Current;
        Ck.Halves(g, r, p, T("立体の線", "a 3D curve"), T("その高さで平らに", "pressed flat at its height"), out var a, out var b);
        // 41 samples of a space curve with x from 0 to 2, y oscillating between 0.15 and 0.85, and
        // a rising z.
        var pts = Enumerable.Range(0, 41).Select(i => { double t = i / 40.0; return new Point3d(2 * t, 0.5 + 0.35 * Math.Sin(2 * Math.PI * t), 0.12 + 0.55 * t + 0.12 * Math.Sin(3 * Math.PI * t)); }).ToList();

        // 高さを使わない asks for a best-fit plane instead of a single height;
        // without it the plane is just the mean height.
        var plane = new { c0 = pts.Average(q => q.Z), c1 = 0.0, c2 = 0.0 };
        // Fits z = c0 + c1·x + c2·y by least squares, solving the 3×3 normal equations with
        // Cramer's rule.
        if (st.Fit)
        {
            double n0 = pts.Count, sx = 0, sy = 0, sz = 0, sxx = 0, sxy = 0, syy = 0, sxz = 0, syz = 0;
            foreach (var q in pts) { sx += q.X; sy += q.Y; sz += q.Z; sxx += q.X * q.X; sxy += q.X * q.Y; syy += q.Y * q.Y; sxz += q.X * q.Z; syz += q.Y * q.Z; }
            double det = Det3(n0, sx, sy, sx, sxx, sxy, sy, sxy, syy);
            // A near-singular system keeps the mean-height plane.
            if (Math.Abs(det) > 1e-12)
                plane = new
                {
                    c0 = Det3(sz, sx, sy, sxz, sxx, sxy, syz, sxy, syy) / det,
                    c1 = Det3(n0, sz, sy, sx, sxz, sxy, sy, syz, syy) / det,
                    c2 = Det3(n0, sx, sz, sx, sxx, sxz, sy, sxy, syz) / det,
                };
        }
        foreach (var half in new[] { a, b })
        {
            var v = Ob(half, -0.05, 0, 0, 2.05, 1, 0.95, 4);
            Ground(g, v, p, 0, 0, 2, 1);
            if (half == a) Ck.Poly3(g, v, Ink(p), pts, false, false);
            else
            {
                // With Keep set, the original curve stays in ink; otherwise it is drawn faint.
                if (st.Keep) Ck.Poly3(g, v, Ink(p), pts, false, false);
                else Ck.Poly3(g, v, Fa(p), pts, false, true);                                   // where it was
                // Outlines the plane over x 0..2 and y 0..1, evaluated at the four corners.
                Ck.Poly3(g, v, Fa(p), new[] { new Point3d(0, 0, plane.c0), new Point3d(2, 0, plane.c0 + 2 * plane.c1), new Point3d(2, 1, plane.c0 + 2 * plane.c1 + plane.c2), new Point3d(0, 1, plane.c0 + plane.c2) }, true, true);
                Ck.Poly(g, Ac, 1.3f, pts.Select(v.P).ToList());
            }
        }
    });

    // ─── まとめる: join scattered points without crossing themselves ──

    internal static void ZThread(Graphics g, RectangleF r, Palette p) => Zt(() =>
    {
        bool closed = ThreadSettings.Current.Closed;
        Ck.Halves(g, r, p, T("ばらばらな点", "scattered points"), T("近い順に 1 本の線", "one short polyline"), out var a, out var b);
        var pa = Scatter(Pt(a, 0.5f, 0.5f), a.Width * 0.44f, a.Height * 0.42f, 12, 11);
        var pb = Scatter(Pt(b, 0.5f, 0.5f), b.Width * 0.44f, b.Height * 0.42f, 12, 11);
        foreach (var q in pa) Ck.Dot(g, Ink(p), q, 2);

        // nearest-neighbour chain
        var rest = pb.ToList();
        // The chain starts at the leftmost point.
        var cur = rest.OrderBy(q => q.X).First();
        var order = new List<PointF> { cur }; rest.Remove(cur);
        while (rest.Count > 0)
        {
            var c0 = cur;
            // Greedy step: the closest remaining point by squared distance. OrderBy is stable, so
            // ties go to the earlier point in the list.
            cur = rest.OrderBy(q => (q.X - c0.X) * (q.X - c0.X) + (q.Y - c0.Y) * (q.Y - c0.Y)).First();
            rest.Remove(cur); order.Add(cur);
        }
        // Closed joins the last point back to the first.
        Ck.Poly(g, Ac, 1.3f, order, closed);
        // The dots are drawn after the line so they sit on top of it.
        foreach (var q in pb) Ck.Dot(g, Ink(p), q, 2);
    });


}
