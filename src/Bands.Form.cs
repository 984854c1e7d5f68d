/*
 * Draws small before-and-after illustrations for geometry commands with Eto graphics. Each
 * C-prefixed figure splits its rectangle into two panels with Ck.Halves, draws the input in panel
 * A and the outcome in panel B, and uses Ink for plain lines, Fa for faded ones and Ac for
 * highlighted ones. Several figures read their command's current settings inside a try block. If
 * that read throws, the figure keeps its built-in defaults and still draws. Lengths given in model
 * units are divided by NoiseArt.UnitsPerMeter() to give meters, then clamped so the drawing stays
 * legible.
 */
namespace Obvitix.Tools.Rhino;

using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using RhinoPoint = global::Rhino.Geometry.Point3d;
using Pt = Eto.Drawing.PointF;

/// <summary>
/// Small before-and-after illustrations, each drawn in two halves.
/// </summary>
internal static partial class Bands {
    /// <summary>Sutherland-Hodgman keep one side of a directed line.</summary>
    static List<Pt> CClip(List<Pt> poly, Pt a, Pt b, float s) {
        // Signed side test: the 2D cross product of (b−a) with (q−a), times s. Points with a value
        // of zero or more are kept, so passing s = −1 keeps the other side of the line.
        float Sd(Pt q) => s * ((b.X - a.X) * (q.Y - a.Y) - (b.Y - a.Y) * (q.X - a.X));
        var r = new List<Pt>();
        for (int i = 0; i < poly.Count; i++) {
            // The modulo closes the polygon, so the edge from the last vertex back to the first is
            // also tested.
            var c = poly[i]; var nx = poly[(i + 1) % poly.Count];
            float d0 = Sd(c), d1 = Sd(nx);
            if (d0 >= 0) r.Add(c);
            // Adds an intersection point only when the edge crosses the line. For example, d0 = 2
            // and d1 = −6 give t = 2/8 = 0.25, a quarter of the way along the edge.
            if ((d0 >= 0) != (d1 >= 0)) {
                float t = d0 / (d0 - d1);
                r.Add(new Pt(c.X + t * (nx.X - c.X), c.Y + t * (nx.Y - c.Y)));
            }
        }
        return r;
    }

    /// <summary>Translate (and optionally rotate) a polygon. Screen y points down, so a
    /// positive angle turns the points clockwise on screen.</summary>
    static List<Pt> CMove(IEnumerable<Pt> pts, float dx, float dy, float deg = 0, Pt? about = null) {
        // Rotation is about `about`, or about the origin when it is omitted, and the translation
        // is applied after the rotation.
        var c = about ?? new Pt(0, 0);
        // Example: deg = 90 maps (1,0) to (0,1). With y pointing down, that is a clockwise quarter
        // turn on screen.
        double r = deg * Math.PI / 180, ca = Math.Cos(r), sa = Math.Sin(r);
        return pts.Select(q => {
            float x = q.X - c.X, y = q.Y - c.Y;
            return new Pt((float)(c.X + x * ca - y * sa + dx),
                          (float)(c.Y + x * sa + y * ca + dy));
        }).ToList();
    }

    // ----- small figures ----------------------------------------------------

    /// <summary>A small padlock: a body with an arched shackle above it.</summary>
    static void CLock(Graphics g, Color c, Pt at) {
        // The body is 8 wide and 6 tall, centred on at.X, with its top edge at at.Y.
        Ck.Box(g, c, 1.3f, new RectangleF(at.X - 4, at.Y, 8, 6), false);
        var arc = new List<Pt>();
        // Nine points sweep t from 0 to π. They run from at.X−2.6 on the left, up to at.Y−3.6, and
        // down to at.X+2.6, so the shackle rests on the body's top edge.
        for (int i = 0; i <= 8; i++) {
            double t = Math.PI * i / 8;
            arc.Add(new Pt(at.X - 2.6f * (float)Math.Cos(t), at.Y - 3.6f * (float)Math.Sin(t)));
        }
        Ck.Poly(g, c, 1.3f, arc, false);
    }

    // -------- tiling into a surface

    static void CTile(Graphics g, RectangleF r, Palette p) {
        // Draws one pyramid: a four-corner base plus lines to an apex raised by `rise` in Z above
        // the average of the corners.
        void Pyr(Ck.View v, Color c, RhinoPoint q0, RhinoPoint q1, RhinoPoint q2, RhinoPoint q3, double rise) {
            var apex = new RhinoPoint((q0.X + q1.X + q2.X + q3.X) / 4, (q0.Y + q1.Y + q2.Y + q3.Y) / 4,
                                      (q0.Z + q1.Z + q2.Z + q3.Z) / 4 + rise);
            Ck.Poly3(g, v, c, new[] { q0, q1, q2, q3 }, true, false);
            foreach (var q in new[] { q0, q1, q2, q3 })
                Ck.Line(g, c, 1.3f, v.P(q), v.P(apex), false);
        }
        Ck.Halves(g, r, p, T("面とモジュール", "a surface and a module"), T("全セルに曲げて配置", "bent into every cell"),
                  out var A, out var B);
        var Va = Ob(A, -0.1, 0, -0.05, 4.1, 1.4, .75, 4f);
        CGrid(g, Va, Ink(p), 1.3f, CSurf, 5, 2, 16);
        // The lone module in panel A is a 0.5 by 0.5 square at z = 0 with a 0.4 rise.
        Pyr(Va, Ink(p), new(3.5, .4, 0), new(4, .4, 0), new(4, .9, 0), new(3.5, .9, 0), .4); // the module
        var Vb = Ob(B, -0.1, 0, -0.05, 3.1, 1.4, .8, 4f);
        CGrid(g, Vb, Fa(p), 1.3f, CSurf, 5, 2, 16);
        // Each cell's corners are sampled from CSurf in steps of 1/5 in u and 1/2 in v, giving ten
        // bent pyramids with a lower 0.18 rise.
        for (int i = 0; i < 5; i++)
            for (int j = 0; j < 2; j++)
                Pyr(Vb, Ac, CSurf(i / 5.0, j / 2.0), CSurf((i + 1) / 5.0, j / 2.0),
                    CSurf((i + 1) / 5.0, (j + 1) / 2.0), CSurf(i / 5.0, (j + 1) / 2.0), .18);
    }

    // -------- reach

    static void CReach(Graphics g, RectangleF r, Palette p) {
        Ck.Halves(g, r, p, T("オブジェクトと対象", "objects and targets"), T("最寄り点への線", "lines to the closest point"),
                  out var A, out var B);
        // Both panels draw the same curve and picked points. Only panel B goes on to draw the
        // connecting lines.
        foreach (var P in new[] { A, B }) {
            var poly = Ck.Smooth(CUV(P, .03f, .85f, .35f, .6f, .7f, .9f, .97f, .62f), 10);
            Ck.Poly(g, Ink(p), 1.3f, poly, false);
            var pick = CUV(P, .12f, .18f, .40f, .10f, .64f, .32f, .88f, .12f);
            foreach (var q in pick) {
                Ck.Ring(g, Ink(p), 1.3f, q, 4f, -1f);
                if (P != B) continue; // the line belongs to B, the result
                // CNear finds the point on the smoothed curve that each pick is joined to and
                // pinned at.
                Pt near = CNear(poly, q);
                La(g, q, near, false);
                Ck.Pin(g, near);
            }
        }
    }

    // -------- cling

    static void CCling(Graphics g, RectangleF r, Palette p) {
        Ck.Halves(g, r, p, T("浮いたオブジェクトと面", "objects off a surface"),
                  T("最寄り点に吸着", "moved onto the nearest point"), out var A, out var B);
        foreach (var P in new[] { A, B }) {
            var poly = Ck.Smooth(CUV(P, 0f, .9f, .3f, .6f, .62f, .85f, 1f, .5f), 10);
            Ck.Poly(g, Ink(p), 1.3f, poly, false);
            foreach (var q in CUV(P, .14f, .15f, .46f, .22f, .8f, .1f)) {
                if (P == A) CSq(g, Ink(p), 1.3f, q, 9f, false);
                else {
                    // B: the object about to be moved, its line, then the result
                    CSq(g, Fa(p), 1.3f, q, 9f, false);
                    Pt near = CNear(poly, q);
                    Ck.Line(g, Ac, 1.3f, q, near, true);
                    // ghost at the closest point; when oriented, each box turns to the local surface normal
                    bool orient = true; int basePref = 0; double offset = 0;
                    // Defaults, used if the settings read throws: oriented, base preference 0,
                    // zero offset.
                    try { var s = ClingSettings.Current; orient = s.Orient; basePref = s.Base; offset = s.Offset; } catch { }
                    // Finds the polyline vertex nearest to `near` by squared distance. A strict <
                    // keeps the first vertex on ties.
                    int best = 0; float bd = float.MaxValue;
                    for (int k = 0; k < poly.Count; k++) {
                        float ddx = poly[k].X - near.X, ddy = poly[k].Y - near.Y;
                        float dd = ddx * ddx + ddy * ddy;
                        if (dd < bd) { bd = dd; best = k; }
                    }
                    // The tangent is taken from the neighbours on either side, clamped at the ends
                    // so the first and last vertices use themselves as one neighbour.
                    var ta = poly[Math.Max(0, best - 1)]; var tb = poly[Math.Min(poly.Count - 1, best + 1)];
                    float tx = tb.X - ta.X, ty = tb.Y - ta.Y;
                    float len = (float)Math.Sqrt(tx * tx + ty * ty);
                    // If the neighbours coincide, the tangent falls back to horizontal so the
                    // division below never uses a zero length.
                    if (len < 1e-6f) { tx = 1; ty = 0; len = 1; }
                    // Turns the tangent a quarter turn to get the normal. The flip that follows
                    // makes nny ≤ 0, so the normal points up on screen. A tangent of (1,0) gives a
                    // normal of (0,−1).
                    float nxx = ty / len, nny = -tx / len;
                    if (nny > 0) { nxx = -nxx; nny = -nny; } // surface normal, pointing up (screen y flips)
                    // The offset is scaled so that one meter spans half the panel width, then
                    // clamped to ±20 pixels. For example, a one-meter offset on a 100-pixel panel
                    // gives 50, which is clamped to 20.
                    float sign = (float)Math.Max(-20, Math.Min(20, offset / NoiseArt.UnitsPerMeter() * P.Width / 2));
                    // With base preference 0 the ghost is lifted by half its 9-pixel side so its
                    // edge sits on the curve. Otherwise it is centred on the curve.
                    float baseGap = basePref == 0 ? 4.5f : 0f; // half the square's side
                    if (orient) {
                        // The ghost square is centred a distance of baseGap + sign along the
                        // normal and turned to the tangent angle.
                        Ck.Poly(g, Ac, 1.3f, RotSq(new Pt(near.X + nxx * (baseGap + sign), near.Y + nny * (baseGap + sign)), 4.5f, Math.Atan2(ty, tx), -1), true, false);
                    } else {
                        // axis aligned, set straight down onto the surface
                        CSq(g, Ac, 1.3f, new Pt(near.X + nxx * sign, near.Y - baseGap + nny * sign), 9f, false);
                    }
                    Ck.Pin(g, near);
                }
            }
        }
    }

    // -------- a relief

    static void CRelief(Graphics g, RectangleF r, Palette p) {
        Ck.Halves(g, r, p, T("平らな面", "a flat surface"), T("起伏のメッシュ", "a relief mesh"), out var A, out var B);
        // The flat input is a 3 by 1.6 plane at z = 0, sampled with u and v in 0..1.
        Func<double, double, RhinoPoint> flat = (u, v) => new RhinoPoint(u * 3, v * 1.6, 0);
        Func<double, double, RhinoPoint> bump = (u, v) => {
            // Height is a small ripple of amplitude 0.1, plus a 0.5 Gaussian bump centred at (u,v)
            // = (.35,.55) and a 0.3 bump centred at (.75,.3).
            double a = .1 * Math.Sin(u * 11) * Math.Cos(v * 8);
            double b = .5 * Math.Exp(-(Math.Pow(u - .35, 2) * 18 + Math.Pow(v - .55, 2) * 12));
            double k = .3 * Math.Exp(-(Math.Pow(u - .75, 2) * 25 + Math.Pow(v - .3, 2) * 20));
            return new RhinoPoint(u * 3, v * 1.6, a + b + k);
        };
        // Both views use identical Ob parameters, so the flat surface and the relief are drawn at
        // the same scale and angle.
        var Va = Ob(A, 0, 0, -0.05, 3, 1.6, .6, 4f);
        var Vb = Ob(B, 0, 0, -0.05, 3, 1.6, .6, 4f);
        CGrid(g, Va, Ink(p), 1.3f, flat, 10, 5, 16);
        Ground(g, Vb, p, 0, 0, 3, 1.6, 0); // the result, set on the same datum
        CGrid(g, Vb, Ac, 1.3f, bump, 14, 7, 30);
    }

    // -------- pairing

    static void CPair(Graphics g, RectangleF r, Palette p) {
        Ck.Halves(g, r, p, T("半分の形", "one half"), T("鏡写しで 1 つに", "mirrored and joined"),
                  out var A, out var B);
        // Flat x,y pairs, given as fractions of the panel height and measured from the panel
        // centre. x starts and ends at 0, so the outline meets the mirror axis at both ends.
        float[] half = { 0.0f, -.46f, .16f, -.42f, .30f, -.18f, .14f, .04f, .32f, .30f,
                         .22f, .46f, 0.0f, .46f };
        foreach (var P in new[] { A, B }) {
            float h = P.Height, cx = P.X + P.Width / 2, cy = P.Y + P.Height / 2;
            var a = new List<Pt>(); var m = new List<Pt>();
            for (int i = 0; i < half.Length; i += 2) {
                a.Add(new Pt(cx + half[i] * h, cy + half[i + 1] * h));
                // The mirrored copy negates only x about cx. For example, with h = 100 and cx =
                // 50, the pair (.16, −.42) lands at x = 66 and its mirror at x = 34.
                m.Add(new Pt(cx - half[i] * h, cy + half[i + 1] * h));
            }
            // The dashed mirror axis runs 2 pixels past the panel top and bottom.
            Ck.Line(g, Fa(p), 1.3f, cx, P.Y - 2, cx, P.Bottom + 2, true);
            Ck.Spline(g, Ink(p), 1.3f, a, false);
            if (P == B) Ck.Spline(g, Ac, 1.3f, m, false);
        }
    }

    // -------- draft

    static void CDraft(Graphics g, RectangleF r, Palette p) {
        Ck.Halves(g, r, p, T("3D のオブジェクト", "a 3D object"), T("横に 2D の図面", "a 2D drawing beside it"),
                  out var A, out var B);
        CStep(g, Ob(A, -0.2, 0, 0, 2.2, 1.0, 1.2, 4f), Ink(p), false);
        // The object takes the left 36% of panel B, and the drawing goes to its right.
        var obj = new RectangleF(B.X, B.Y, B.Width * .36f, B.Height);
        CStep(g, Ob(obj, 0, 0, 0, 2, 1, 1.2, 4f), Fa(p), false);
        // Defaults, used if the settings read throws: view 1, hidden lines off, not pinned to a
        // page, a 0.5 m gap. A gap of zero or less keeps the default.
        int view = 1; bool hid = false; bool onPage = false; double gap = 0.5;
        try { var s = DraftSettings.Current; view = s.View; hid = s.Hidden; onPage = s.Place == 1;
              if (s.Gap > 0) gap = s.Gap / NoiseArt.UnitsPerMeter(); } catch { }
        // k is pixels per meter, chosen so that a 1.2 m height fits 60% of the panel height and a
        // 4.5 m width fits 55% of the panel width. The smaller of the two wins.
        float k = Math.Min(B.Height * .6f / 1.2f, B.Width * .55f / 4.5f);
        // The on-screen gap is the model gap times k, kept between 3 pixels and 12% of the panel
        // width.
        float x0 = obj.Right + (float)Math.Max(3, Math.Min(B.Width * .12, gap * k));
        float yb = B.Y + B.Height * .5f + .6f * k;
        // Maps a drawing coordinate (x across, z up) to screen. Subtracting from yb turns z
        // upward.
        Pt E(double x, double z) => new Pt(x0 + (float)x * k, yb - (float)z * k);
        void Rect(double w, double hh) =>
            Ck.Poly(g, Ac, 1.3f, new[] { E(0, 0), E(w, 0), E(w, hh), E(0, hh) }, true, false);
        // Visible edges are solid. Hidden edges are drawn dashed only when hidden lines are
        // enabled, and are skipped otherwise.
        void Mid(double x1, double z1, double x2, double z2, bool hidden) {
            if (!hidden) Ck.Line(g, Ac, 1.3f, E(x1, z1), E(x2, z2), false);
            else if (hid) Ck.Line(g, Ac, 1.3f, E(x1, z1), E(x2, z2), true);
        }
        // Cases 1 and 6 draw a 2 by 1 outline with a central divider, solid or hidden. Cases 3 and
        // 5 draw a 1 by 1.2 outline with a mid-height divider. Cases 2 and 4 draw L-shaped
        // profiles whose high side is swapped. Any other value draws an L plus a 2k by k box
        // placed 12 pixels to its right.
        switch (view) {
            case 1:
                Rect(2, 1); Mid(1, 0, 1, 1, false);
                break;
            case 2:
                Ck.Poly(g, Ac, 1.3f, new[] { E(0, 0), E(2, 0), E(2, .6), E(1, .6), E(1, 1.2), E(0, 1.2) }, true, false);
                break;
            case 4:
                Ck.Poly(g, Ac, 1.3f, new[] { E(0, 0), E(2, 0), E(2, 1.2), E(1, 1.2), E(1, .6), E(0, .6) }, true, false);
                break;
            case 3:
                Rect(1, 1.2); Mid(0, .6, 1, .6, false);
                break;
            case 5:
                Rect(1, 1.2); Mid(0, .6, 1, .6, true);
                break;
            case 6:
                Rect(2, 1); Mid(1, 0, 1, 1, true);
                break;
            default:
                Ck.Poly(g, Ac, 1.3f, new[] { E(0, 0), E(2, 0), E(2, .6), E(1, .6), E(1, 1.2), E(0, 1.2) }, true, false);
                float bx = x0 + 2f * k + 12f, by = yb - 1f * k;
                Ck.Box(g, Ac, 1.3f, new RectangleF(bx, by, 2f * k, k), false);
                Ck.Line(g, Ac, 1.3f, bx + k, by, bx + k, by + k, false);
                break;
        }
        // Pins the drawing's origin corner when placement is on a page.
        if (onPage) Ck.Pin(g, E(0, 0));
    }

    // -------- scrub

    static void CScrub(Graphics g, RectangleF r, Palette p) {
        // AreaPen keeps the graphics, palette and target area together for the short line calls
        // below.
        var pq = new AreaPen(g, p);
        Ck.Halves(pq.g, r, pq.p, T("取り込んだ図面", "an imported drawing"), T("一度で整理", "cleaned in one pass"),
                  out var A, out var B);
        pq.A = Sq(A, 1f);
        // Widens the square to 1.6 times its width and shifts it left by 0.3 of its width, which
        // keeps the same centre.
        pq.A = new RectangleF(pq.A.X - pq.A.Width * 0.3f, pq.A.Y, pq.A.Width * 1.6f, pq.A.Height);
        // an imported drawing: corners that nearly meet, a doubled line, strays
        pq.L(0.10f, .12f, .55f, .12f); pq.L(.50f, .14f, .90f, .12f);
        pq.L(.90f, .12f, .90f, .60f); pq.L(.91f, .55f, .90f, .88f);
        pq.L(.90f, .88f, .10f, .88f); pq.L(.85f, .88f, .20f, .88f, 2.5f); // a doubled line
        pq.L(.10f, .88f, .10f, .50f); pq.L(.10f, .45f, .10f, .12f);
        pq.L(.50f, .12f, .50f, .62f);
        pq.L(.28f, .45f, .32f, .48f); pq.L(.70f, .70f, .72f, .74f); // strays
        pq.L(.60f, .30f, .64f, .29f);
        foreach (var q in CUV(pq.A, .25f, .7f, .7f, .35f, .97f, .4f, .03f, .3f))
            Ck.Dot(pq.g, Ink(pq.p), q, 1.2f); // stray pieces
        var B2 = Sq(B, 1f);
        B2 = new RectangleF(B2.X - B2.Width * 0.3f, B2.Y, B2.Width * 1.6f, B2.Height);
        // The result rectangle uses the same .1/.9 and .12/.88 values as the outer lines drawn in
        // panel A.
        var sq = CUV(B2, .1f, .12f, .9f, .12f, .9f, .88f, .10f, .88f);
        Ck.Poly(pq.g, Ac, 1.3f, sq, true, false); // the squared result
        // This line repeats the interior line drawn in panel A, at the same x of .5 from .12 down
        // to .62.
        La(pq.g, Pt(B2, .5f, .12f), Pt(B2, .5f, .62f), false);
    }

    // -------- focus

    static void CFocus(Graphics g, RectangleF r, Palette p) {
        Ck.Halves(g, r, p, T("全部のオブジェクト", "every object"), T("選んだオブジェクトだけで作業", "work on the few picked"),
                  out var A, out var B);
        // Each entry is (u, v, w, h), a box given as fractions of the panel.
        var arr = new[] {
            (.06f,.10f,.20f,.30f),(.33f,.06f,.22f,.22f),(.62f,.10f,.14f,.36f),
            (.82f,.06f,.14f,.20f),(.08f,.55f,.14f,.32f),(.30f,.42f,.26f,.20f),
            (.30f,.72f,.18f,.20f),(.60f,.60f,.20f,.30f),(.84f,.45f,.12f,.45f)
        };
        // Defaults, used if the settings read throws: a fade of 70 and zoom on.
        int fade = 70; bool zoom = true;
        try { var s = FocusSettings.Current; fade = s.Fade; zoom = s.Zoom; } catch { }
        foreach (var P in new[] { A, B }) {
            for (int i = 0; i < arr.Length; i++) {
                var (u, v, w, h) = arr[i];
                var rc = new RectangleF(P.X + u * P.Width, P.Y + v * P.Height,
                                        w * P.Width, h * P.Height);
                // Boxes 5 and 7 stand for the picked objects. In panel B the others are faded only
                // when fade is above zero, and stay plain otherwise.
                bool keep = i == 5 || i == 7;
                if (P == A) Ck.Box(g, Ink(p), 1.3f, rc, false);
                else if (keep) Ck.Box(g, Ac, 1.3f, rc, false);
                else if (fade > 0) Ck.Box(g, Fa(p), 1.3f, rc, false);
                else Ck.Box(g, Ink(p), 1.3f, rc, false);
            }
        }
        // The small lock sits in panel B's top-right corner.
        CLock(g, Fa(p), new Pt(B.Right - 4, B.Y + 4));
        if (zoom) {
            // The zoom frame encloses boxes 5 and 7 with a margin of .03 and .04 on each side.
            // Both spans come to 0.56 of the panel: (.80 − .30 + .06) across and (.90 − .42 + .08)
            // down.
            var (u1, v1, w1, h1) = arr[5]; var (u2, v2, w2, h2) = arr[7];
            Ck.Box(g, Ac, 1.3f, new RectangleF(
                B.X + (u1 - .03f) * B.Width, B.Y + (v1 - .04f) * B.Height,
                (u2 + w2 - u1 + .06f) * B.Width,
                (v2 + h2 - v1 + .08f) * B.Height), true);
        }
    }

    // -------- twin

    static void CTwin(Graphics g, RectangleF r, Palette p) {
        Ck.Halves(g, r, p, T("同じ形のオブジェクト", "objects of one shape"), T("1 つのブロックに", "one block"),
                  out var A, out var B);
        Pt ringAt(RectangleF band) => Pt(band, .85f, .72f);
        // An L outline 24 wide and 22 tall, in pixels, with its corner at o.
        List<Pt> Lsh(Pt o) => new[] { (0f,0f),(24f,0f),(24f,8f),(8f,8f),(8f,22f),(0f,22f) }
            .Select(t => new Pt(o.X + t.Item1, o.Y + t.Item2)).ToList();
        foreach (var P in new[] { A, B }) {
            // Three anchor points per panel. In panel B each L is highlighted and its anchor is
            // collected for the dashed chain and pins.
            var keep = CUV(P, .06f, .12f, .4f, .50f, .70f, .08f);
            var gone = new List<Pt>();
            foreach (var q in keep) {
                if (P == A) Ck.Poly(g, Ink(p), 1.3f, Lsh(q), true, false);
                else { Ck.Poly(g, Ac, 1.3f, Lsh(q), true, false); gone.Add(q); }
            }
            // The ring and box are the differently shaped objects. They are faded in panel B to
            // set them apart from the matching L shapes.
            Ck.Ring(g, P == A ? Ink(p) : Fa(p), 1.3f, ringAt(P), 10f, -1f, false);
            Ck.Box(g, P == A ? Ink(p) : Fa(p), 1.3f,
                   new RectangleF(Pt(P, .12f, .7f).X, Pt(P, .12f, .7f).Y, 26, 14), false);
            // Dashed lines join consecutive collected anchors, so three anchors give two links.
            for (int i = 0; i + 1 < gone.Count; i++)
                Ck.Line(g, Ac, 1.3f, gone[i], gone[i + 1], true);
            foreach (var q in gone) Ck.Pin(g, q);
        }
    }

    // -------- rib

    static void CRib(Graphics g, RectangleF r, Palette p) {
        Ck.Halves(g, r, p, T("1 つのソリッド", "a solid"), T("差し込む板の格子", "slotted plates (a waffle)"), out var A, out var B);
        double w = 3.0, d = 1.6, h = .9;
        // The same w, d and h are used for the view extent and the solid, so the solid fills its
        // view in both panels.
        Ck.Solid(g, Ob(A, 0, 0, 0, w, d, h, 4f), Ink(p), 0, 0, 0, w, d, h, false);
        var Vb = Ob(B, 0, 0, 0, w, d, h, 4f);
        // Two full-height plates run along x at y = 0.4 and y = 1.2.
        foreach (double dy in new[] { .4, 1.2 })
            Ck.Poly3(g, Vb, Ac, new RhinoPoint[] {
                new(0, dy, 0), new(w, dy, 0), new(w, dy, h), new(0, dy, h) }, true, false);
        // Three full-height plates run along y at x = 0.5, 1.5 and 2.5, crossing the first pair.
        foreach (double x in new[] { .5, 1.5, 2.5 })
            Ck.Poly3(g, Vb, Ac, new RhinoPoint[] {
                new(x, 0, 0), new(x, d, 0), new(x, d, h), new(x, 0, h) }, true, false);
    }

    // -------- void

    static void CVoid(Graphics g, RectangleF r, Palette p) {
        Ck.Halves(g, r, p, T("並んだソリッド", "solids side by side"), T("間の空間をソリッドに", "the space between"), out var A, out var B);
        foreach (var P in new[] { A, B }) {
            // The view is sized for a 3 by 1 by 1 row, so unit cubes from x = 0 to 1 and from x =
            // 2 to 3 leave a one-unit gap.
            var Vc = Ob(P, 0, 0, 0, 3, 1, 1, 4f);
            Color c = P == A ? Ink(p) : Fa(p);
            Ck.Solid(g, Vc, c, 0, 0, 0, 1, 1, 1, false);
            Ck.Solid(g, Vc, c, 2, 0, 0, 3, 1, 1, false);
            // In panel B the gap from x = 1 to 2 is filled, drawn from corner to corner.
            if (P == B) Ck.Solid(g, Vc, Ac, 1, 0, 0, 2, 1, 1, false); // the added solid
        }
    }

    // -------- cast

    static void CCast(Graphics g, RectangleF r, Palette p) {
        Ck.Halves(g, r, p, T("1 つのソリッド", "a solid"), T("その型", "its mould"), out var A, out var B);
        // the solid drawn fine, a margin larger all round, and a seam when split
        CStep(g, Ob(A, -0.4, -0.3, -0.3, 2.4, 1.3, 1.5, 4f), Ink(p), false);
        var Vb = Ob(B, -0.4, -0.3, -0.3, 2.4, 1.3, 1.5, 4f);
        CStep(g, Vb, Fa(p), true); // the solid that was cast, for the margin to be measured from
        // Defaults, used if the settings read throws: a 0.2 m margin and no split. A margin of
        // zero or less keeps the default.
        double m = 0.2; bool split = false;
        try { var s = CastSettings.Current; if (s.Margin > 0) m = s.Margin / NoiseArt.UnitsPerMeter(); split = s.Split; } catch { }
        // The margin is clamped to between 0.04 and 0.30 so the mould stays inside the view's
        // extent.
        m = Math.Max(0.04, Math.Min(0.30, m));
        // The mould grows by m on every side of the 2.0 by 1.0 by 1.2 solid.
        Ck.Solid(g, Vb, Ac, -m, -m, -m, 2.0 + m, 1.0 + m, 1.2 + m, false);
        // When split, an open three-point line marks the seam at z = 0.6, half the solid's height.
        if (split) Ck.Poly3(g, Vb, Ac, new RhinoPoint[] {
            new(-m, -m, 0.6), new(2.0 + m, -m, 0.6), new(2.0 + m, 1.0 + m, 0.6) }, false, false);
    }

    // -------- hollow

    static void CHollow(Graphics g, RectangleF r, Palette p) {
        Ck.Halves(g, r, p, T("中の詰まったオブジェクト", "a full solid"), T("同じ厚みで中空に", "hollow, even walls"),
                  out var A, out var B);
        Ck.Solid(g, Ob(A, 0, 0, 0, 2, 1.2, 1, 4f), Ink(p), 0, 0, 0, 2, 1.2, 1, false);
        var Vb = Ob(B, 0, 0, 0, 2, 1.2, 1, 4f);
        Ck.Solid(g, Vb, Ink(p), 0, 0, 0, 2, 1.2, 1, false);
        double t = .05; // the wall, in model meters for the drawing
        // Ring3 reads t at each call, so it uses the value after the settings and the clamp below
        // are applied.
        RhinoPoint[] Ring3(double z) => new RhinoPoint[] {
            new(t, t, z), new(2 - t, t, z), new(2 - t, 1.2 - t, z), new(t, 1.2 - t, z) };
        // Defaults, used if the settings read throws: open preference 1 and a 0.05 wall. A wall of
        // zero or less keeps the default.
        int openPref = 1;
        try { var s = HollowSettings.Current;
              if (s.Wall > 0) t = s.Wall / NoiseArt.UnitsPerMeter();
              openPref = s.Open; } catch { }
        t = Math.Max(0.04, Math.Min(0.45, t));
        // Preference 1 leaves the top open, putting the inner ring at z = 1.0. Otherwise the inner
        // top sits one wall below. Preference 2 opens the bottom at z = 0, and otherwise the inner
        // bottom sits one wall up.
        double top = openPref == 1 ? 1.0 : 1 - t;
        double bot = openPref == 2 ? 0.0 : t;
        Ck.Poly3(g, Vb, Ac, Ring3(top), true, openPref != 1); // dashed unless the top is open
        Ck.Poly3(g, Vb, Ac, Ring3(bot), true, true);
        // Dashed vertical edges join the two inner rings at their four corners, inset by t.
        foreach (var (cx, cz) in new[] { (t, t), (2 - t, t), (2 - t, 1.2 - t), (t, 1.2 - t) })
            Ck.Line(g, Ac, 1.3f, Vb.P(cx, cz, top), Vb.P(cx, cz, bot), true);
    }
}
