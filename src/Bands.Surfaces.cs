/*
 * Draws small before-and-after illustration panels on an Eto Graphics for surface, curve,
 * grouping, colour and image tools. Each panel splits its rectangle with Ck.Halves, draws the
 * starting state in the left half and the result in the right, and mostly uses the fainter Fa
 * colour and the accent Ac on the right. Shared helpers supply a fixed parametric surface (SPB)
 * and its normal (SNB), patch outlines on that surface (PatchB), a marching-squares level curve
 * (IsoB) and a patterned dashed polyline (ChainB). Panels that depend on a tool read that tool's
 * current settings inside try blocks, so a failure while reading leaves hard-coded defaults in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;

namespace Obvitix.Tools.Rhino
{
    // How a tool changes something, as a tiny fixed scene: what it starts from
    // on the left, what it makes on the right.
    internal static partial class Bands
    {
        // A level curve of f, traced cell by cell.
        static void IsoB(Graphics g, Color c, float w, RectangleF r,
            System.Func<float, float, float> f, float iso, float step)
        {
            // Cell counts round up, so the sampled grid covers the whole rectangle and may run up
            // to one step past its right and bottom edges; e.g. width 100 at step 2.5 gives nx =
            // 40, and width 101 gives 41.
            int nx = (int)System.Math.Ceiling(r.Width / step);
            int ny = (int)System.Math.Ceiling(r.Height / step);
            // Holds (nx+1) by (ny+1) corner samples with iso already subtracted, so the curve lies
            // wherever a stored value changes sign.
            var v = new float[nx + 1, ny + 1];
            for (int i = 0; i <= nx; i++)
            {
                for (int j = 0; j <= ny; j++)
                {
                    v[i, j] = f(r.X + i * step, r.Y + j * step) - iso;
                }
            }
            using (var ink = Ck.Stroke(c, w, false))
            {
                for (int i = 0; i < nx; i++)
                {
                    for (int j = 0; j < ny; j++)
                    {
                        float x = r.X + i * step, y = r.Y + j * step;
                        // Corners are listed in order around the cell, so each pair k and (k+1)%4
                        // is one edge of it.
                        var quad = new[]
                        {
                            (x, y, v[i, j]),
                            (x + step, y, v[i + 1, j]),
                            (x + step, y + step, v[i + 1, j + 1]),
                            (x, y + step, v[i, j + 1]),
                        };
                        var cut = new List<PointF>();
                        for (int k = 0; k < 4; k++)
                        {
                            var a = quad[k];
                            var b = quad[(k + 1) % 4];
                            // An edge is crossed when exactly one end is negative; a value of
                            // exactly zero counts as non-negative.
                            if (a.Item3 < 0f != b.Item3 < 0f)
                            {
                                // The denominator cannot be zero because the two signs differ.
                                // Linear interpolation places the zero; e.g. a = -1 and b = 3 give
                                // t = 0.25, a quarter of the way from a.
                                float t = a.Item3 / (a.Item3 - b.Item3);
                                cut.Add(new PointF(
                                    a.Item1 + t * (b.Item1 - a.Item1),
                                    a.Item2 + t * (b.Item2 - a.Item2)));
                            }
                        }
                        // Sign changes around a closed loop come in even numbers, so a cell has 0,
                        // 2 or 4 crossings. Four is a saddle, and it is drawn as the first
                        // crossing joined to the second and the third joined to the fourth, in
                        // edge order.
                        if (cut.Count >= 2)
                        {
                            g.DrawLine(ink, cut[0], cut[1]);
                        }
                        if (cut.Count == 4)
                        {
                            g.DrawLine(ink, cut[2], cut[3]);
                        }
                    }
                }
            }
        }

        // A polyline with a fixed pattern of gaps along it.
        static void ChainB(Graphics g, Color c, float w, IList<PointF> pl, float unit = 1.6f)
        {
            // Dash, gap, dot, gap, scaled by unit; the default 1.6 gives 12.8, 3.2, 2.4 and 3.2.
            float[] pat = { 8 * unit, 2 * unit, 1.5f * unit, 2 * unit };
            int n = 0;
            // next is what is left of the current pattern entry. It carries over from one leg to
            // the next, so the pattern runs on unbroken around corners.
            float next = pat[0];
            bool on = true;
            using (var ink = Ck.Stroke(c, w, false))
            {
                for (int i = 0; i + 1 < pl.Count; i++)
                {
                    PointF a = pl[i], b = pl[i + 1];
                    // A zero-length leg skips the while loop, so the divisions by leg below are
                    // never reached for it.
                    float leg = DistB(a, b);
                    float t0 = 0f;
                    while (t0 < leg)
                    {
                        // Each piece is the rest of the current entry or the rest of the leg,
                        // whichever is shorter.
                        float seg = System.Math.Min(next, leg - t0);
                        if (on)
                        {
                            var p = new PointF(a.X + (b.X - a.X) * t0 / leg,
                                a.Y + (b.Y - a.Y) * t0 / leg);
                            var q = new PointF(a.X + (b.X - a.X) * (t0 + seg) / leg,
                                a.Y + (b.Y - a.Y) * (t0 + seg) / leg);
                            g.DrawLine(ink, p, q);
                        }
                        t0 += seg;
                        next -= seg;
                        // The tolerance absorbs float rounding so the entry advances instead of
                        // leaving a sliver. Even entries (dash and dot) are drawn, and odd entries
                        // are gaps.
                        if (next <= 0.001f)
                        {
                            n = (n + 1) % 4;
                            next = pat[n];
                            on = n % 2 == 0;
                        }
                    }
                }
            }
        }

        // The one curved surface the surface panels share, numerically.
        static global::Rhino.Geometry.Point3d SPB(double u, double v)
            => new global::Rhino.Geometry.Point3d(2 * u, v,
                0.3 + 0.16 * System.Math.Sin(4.4 * u) + 0.1 * System.Math.Cos(2.6 * v));

        /// <summary>
        /// Upward unit normal of SPB, built as (-dz/dx, -dz/dy, 1). Because x = 2u, dz/dx = 0.16 *
        /// 4.4 / 2 * cos(4.4u) = 0.352 cos(4.4u) = 0.32 * 1.1 cos(4.4u). The z term of 1 keeps the
        /// length above zero.
        /// </summary>
        static global::Rhino.Geometry.Vector3d SNB(double u, double v)
        {
            var n = new global::Rhino.Geometry.Vector3d(
                -0.32 * 1.1 * System.Math.Cos(4.4 * u),
                0.26 * System.Math.Sin(2.6 * v), 1);
            return n / System.Math.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
        }

        // A unit square of the surface, one corner at (u0,v0), by world offset.
        static List<global::Rhino.Geometry.Point3d> PatchB(
            double u0, double u1, double v0, double v1, global::Rhino.Geometry.Vector3d off)
        {
            var pl = new List<global::Rhino.Geometry.Point3d>();
            // Each side takes m = 8 samples, from its start corner up to but not including its end
            // corner. This gives 32 points around (u0,v0), (u1,v0), (u1,v1), (u0,v1) with no
            // repeated corners, and the closing edge back to the first point is left to whoever
            // draws it.
            const int m = 8;
            for (int k = 0; k < m; k++)
            {
                // The offset is added to every surface point, so the whole patch moves rigidly in
                // world space.
                pl.Add(SPB(u0 + (u1 - u0) * k / m, v0) + off);
            }
            for (int k = 0; k < m; k++)
            {
                pl.Add(SPB(u1, v0 + (v1 - v0) * k / m) + off);
            }
            for (int k = 0; k < m; k++)
            {
                pl.Add(SPB(u1 - (u1 - u0) * k / m, v1) + off);
            }
            for (int k = 0; k < m; k++)
            {
                pl.Add(SPB(u0, v1 - (v1 - v0) * k / m) + off);
            }
            return pl;
        }

        // ---- each panel -----------------------------------------------------

        // A view fitted to BOTH renderings at one scale — the before and after of
        // a change use the same camera, so what differs is only what changed.
        static Ck.View VIsoB(RectangleF r,
            double x0, double y0, double z0, double x1, double y1, double z1,
            float m = 4f)
            => new Ck.View(true).Fit(r, Ck.Corners(x0, y0, z0, x1, y1, z1), m);

        // One surface, drawn as one surface: its U and V lines, then its edge.
        static void SurfB(Graphics g, Ck.View v, Color c, Color iso)
        {
            // Interior iso lines at 1/4, 2/4 and 3/4 in each direction, each sampled at 17 points
            // i/16 across [0,1]. The edge drawn after them is the full unit parameter square.
            for (int k = 1; k < 4; k++)
            {
                Ck.Poly(g, iso, 1.3f,
                    System.Linq.Enumerable.Range(0, 17)
                        .Select(i => v.P(SPB(i / 16.0, k / 4.0))).ToList(), false);
                Ck.Poly(g, iso, 1.3f,
                    System.Linq.Enumerable.Range(0, 17)
                        .Select(i => v.P(SPB(k / 4.0, i / 16.0))).ToList(), false);
            }
            Ck.Poly3(g, v, c, PatchB(0, 1, 0, 1, global::Rhino.Geometry.Vector3d.Zero),
                true, false);
        }

        static void BStrip(Graphics g, RectangleF r, Palette p)
        {
            RectangleF fi, fr;
            // Halves labels both halves and hands back their rectangles through fi and fr.
            Ck.Halves(g, r, p, T("1 枚のサーフェス", "a surface"), T("U×V の断片に切る", "cut into U x V pieces"), out fi, out fr);
            // Both views fit the same world box, so the right half differs from the left only by
            // the tiles and their spread.
            var vi = VIsoB(fi, -0.2, -0.15, 0.10, 2.2, 1.15, 0.50);
            var vf = VIsoB(fr, -0.2, -0.15, 0.10, 2.2, 1.15, 0.50);
            Color ln = Ink(p), iso = Fa(p);
            SurfB(g, vi, ln, iso);
            // Four tiles along u and three along v, twelve in all, each outlined in the accent
            // colour.
            const int nu = 4, nv = 3;
            for (int i = 0; i < nu; i++)
            {
                for (int j = 0; j < nv; j++)
                {
                    // e.g. i = 1 gives u0 = 0.25 and u1 = 0.5. That tile's centre of 0.375 gives a
                    // world x shift of (0.375 - 0.5) * 0.35 = -0.04375.
                    double u0 = (double)i / nu, u1 = (i + 1.0) / nu;
                    double v0 = (double)j / nv, v1 = (j + 1.0) / nv;
                    // Each tile moves a touch out from the middle, so the cut
                    // is seen.
                    var off = new global::Rhino.Geometry.Vector3d(
                        ((u0 + u1) / 2 - 0.5) * 0.35, ((v0 + v1) / 2 - 0.5) * 0.30, 0);
                    Ck.Poly3(g, vf, Ac, PatchB(u0, u1, v0, v1, off), true, false);
                }
            }
        }

        static void BBar(Graphics g, RectangleF r, Palette p)
        {
            RectangleF fi, fr;
            Ck.Halves(g, r, p, T("曲線", "curves"), T("角材を沿わせる", "a square bar along each"), out fi, out fr);
            Color ln = Ink(p);
            // Defaults that apply when the settings cannot be read.
            double width = 0.1, height = 0.1; int align = 0;
            // Any exception while reading the settings is swallowed, which keeps the defaults.
            try
            {
                var s = BarSettings.Current;
                double upm = NoiseArt.UnitsPerMeter();
                // Setting values are divided by UnitsPerMeter. A non-positive width falls back to
                // 0.1, and a non-positive height falls back to the width, which gives a square
                // bar.
                width = s.Width > 0 ? s.Width / upm : 0.1;
                height = s.Height > 0 ? s.Height / upm : width;
                align = s.Align;
            }
            catch { }
            // Half the drawn band width in pixels: 3.5 px per 0.1, clamped to 1..9. e.g. width 0.2
            // gives 7, and width 1 would give 35, which is clamped to 9.
            float half = (float)System.Math.Max(1.0, System.Math.Min(9.0, width / 0.1 * 3.5));
            double mx = System.Math.Max(width, height);
            // The cross-section box is 16 px along its longer side and keeps the bar's
            // proportions; e.g. width 0.1 and height 0.05 give 16 by 8.
            float cw = (float)(16.0 * width / mx), ch = (float)(16.0 * height / mx);
            var foot = Pt(fr, 0.97f, 0.74f);
            // gy is the top of the box. Align 2 puts the box's bottom on the foot point, align 1
            // puts its top there, and any other value centres it vertically on the foot.
            float gy = align == 2 ? foot.Y - ch : (align == 1 ? foot.Y : foot.Y - ch / 2f);
            Ck.Box(g, Ac, 1.3f, new RectangleF(foot.X - cw / 2f, gy, cw, ch), false);
            Ck.Dot(g, ln, foot, 2.0f);
            // Both halves get the same three curves from the same fractional points, so the left
            // shows the bare curve and the right shows the bar along it.
            foreach (var half2 in new[] { fi, fr })
            {
                foreach (var pl in new[]
                {
                    Ck.Smooth(new[] { Pt(half2, .05f, .22f), Pt(half2, .35f, .08f),
                        Pt(half2, .65f, .30f), Pt(half2, .95f, .12f) }),
                    Ck.Smooth(new[] { Pt(half2, .05f, .58f), Pt(half2, .40f, .45f),
                        Pt(half2, .70f, .66f), Pt(half2, .95f, .50f) }),
                    Ck.Smooth(new[] { Pt(half2, .12f, .95f), Pt(half2, .45f, .78f),
                        Pt(half2, .88f, .92f) }),
                })
                {
                    if (half2 == fi)
                    {
                        Ck.Poly(g, ln, 1.3f, pl, false);
                    }
                    else
                    {
                        Ck.Poly(g, Fa(p), 1.3f, pl, false, true);
                        // Offsetting each curve by plus and minus half gives the two long sides of
                        // the band. The two lines after this join their ends so each bar reads as
                        // a closed outline.
                        var a = OffB(pl, half);
                        var b = OffB(pl, -half);
                        Ck.Poly(g, Ac, 1.3f, a, false);
                        Ck.Poly(g, Ac, 1.3f, b, false);
                        Ck.Line(g, Ac, 1.3f, a[0], b[0], false);
                        Ck.Line(g, Ac, 1.3f, a[a.Count - 1], b[b.Count - 1], false);
                    }
                }
            }
        }

        static void BTransect(Graphics g, RectangleF r, Palette p)
        {
            RectangleF fi, fr;
            Ck.Halves(g, r, p, T("オブジェクトとレール", "objects and a rail"), T("レールに直角な断面", "sections square to the rail"), out fi, out fr);
            foreach (var half2 in new[] { fi, fr })
            {
                var pl = Ck.Smooth(new[] { Pt(half2, .04f, .65f), Pt(half2, .35f, .30f),
                    Pt(half2, .65f, .70f), Pt(half2, .96f, .35f) });
                // The band runs 13 px to either side of the rail in both halves.
                var a = OffB(pl, 13);
                var b = OffB(pl, -13);
                Color ink = half2 == fi ? Ink(p) : Fa(p);
                Ck.Poly(g, ink, 1.3f, a, false);
                Ck.Poly(g, ink, 1.3f, b, false);
                Ck.Line(g, ink, 1.3f, a[0], b[0]);
                Ck.Line(g, ink, 1.3f, a[a.Count - 1], b[b.Count - 1]);
                Ck.Poly(g, half2 == fi ? Ink(p) : Fa(p), 1.3f, pl, false, true);
                // The left half stops here, with the objects and rail only.
                if (half2 == fi)
                {
                    continue;
                }
                // Seven sections at 1/8 through 7/8 along the rail. The direction is turned a
                // quarter turn, (x,y) becoming (-y,x), and scaled by 13, the same distance as the
                // band offset.
                for (int k = 1; k <= 7; k++)
                {
                    var c = AtB(pl, k / 8f, out var dir);
                    var nev = new PointF(-dir.Y * 13, dir.X * 13);
                    Ck.Line(g, Ac, 1.3f, c.X - nev.X, c.Y - nev.Y, c.X + nev.X, c.Y + nev.Y);
                }
            }
        }

        static void BBristle(Graphics g, RectangleF r, Palette p)
        {
            RectangleF fi, fr;
            Ck.Halves(g, r, p, T("1 枚のサーフェス", "a surface"), T("U×V の法線を立てる", "normals on a U x V grid"), out fi, out fr);
            // The box reaches z = 0.90, well above the surface, which leaves room for normals
            // standing up from it.
            var vi = VIsoB(fi, 0, 0, 0.10, 2.0, 1.0, 0.90);
            var vf = VIsoB(fr, 0, 0, 0.10, 2.0, 1.0, 0.90);
            Color ln = Ink(p), iso = Fa(p);
            SurfB(g, vi, ln, iso);
            // The right surface is drawn entirely in the faint colour so the normals stand out
            // against it.
            SurfB(g, vf, iso, iso);
            int nu = 10, nv = 10, side = 0;
            double len = 0.3;
            try
            {
                var s = BristleSettings.Current;
                nu = s.U;
                nv = s.V;
                side = s.Side;
                if (s.Length > 0)
                {
                    // The length is divided by UnitsPerMeter, halved, and clamped to 0.04..0.9;
                    // e.g. a value of one metre gives 0.5.
                    len = System.Math.Max(0.04,
                        System.Math.Min(0.9, s.Length / NoiseArt.UnitsPerMeter() * 0.5));
                }
            }
            catch { }
            // The grid is clamped to 1..14 by 1..8 points so the panel stays legible, and zero or
            // negative counts from the settings become 1.
            nu = System.Math.Max(1, System.Math.Min(14, nu));
            nv = System.Math.Max(1, System.Math.Min(8, nv));
            for (int i = 0; i < nu; i++)
            {
                for (int j = 0; j < nv; j++)
                {
                    // Samples sit at cell centres; e.g. nu = 4 gives u = 0.125, 0.375, 0.625 and
                    // 0.875.
                    double u = (i + 0.5) / nu, v = (j + 0.5) / nv;
                    var q = SPB(u, v);
                    global::Rhino.Geometry.Vector3d nrm = SNB(u, v);
                    // A surface's normal has no fixed sign: the side setting
                    // draws it one way, the other, or both.
                    if (side != 1)
                    {
                        // Side 0 draws only the +normal, side 1 draws only the -normal, and any
                        // other value draws both.
                        Ck.Line(g, Ac, 1.3f, vf.P(q), vf.P(q.X + nrm.X * len, q.Y + nrm.Y * len, q.Z + nrm.Z * len));
                    }
                    if (side != 0)
                    {
                        Ck.Line(g, Ac, 1.3f, vf.P(q), vf.P(q.X - nrm.X * len, q.Y - nrm.Y * len, q.Z - nrm.Z * len));
                    }
                    Ck.Dot(g, Ac, vf.P(q), 1.4f);
                }
            }
        }

        static void BPlot(Graphics g, RectangleF r, Palette p)
        {
            RectangleF fi, fr;
            Ck.Halves(g, r, p, T("式", "a formula"), T("曲線のグラフ", "its graph as a curve"), out fi, out fr);
            Color ink = Ink(p), acc = Ac;
            // A formula has no position of its own, so the left half shows its
            // text.
            var f = SystemFonts.Default();
            var msg = "y = sin(x) · x / 4";
            var ms = g.MeasureString(f, msg);
            g.DrawText(f, ink, fi.X + (fi.Width - ms.Width) / 2, fi.Y + (fi.Height - ms.Height) / 2, msg);
            // The horizontal axis runs through the vertical middle of the right half.
            float axOrigin = fr.Y + fr.Height * 0.5f;
            Ck.Arrow(g, Fa(p), 1.3f, new PointF(fr.X + 2, axOrigin), new PointF(fr.Right - 2, axOrigin), 4f);
            // The vertical axis sits 10 px in from the left, the same x at which the curve starts.
            Ck.Arrow(g, Fa(p), 1.3f, new PointF(fr.X + 10, fr.Bottom - 2), new PointF(fr.X + 10, fr.Y + 2), 4f);
            var pl = new List<PointF>();
            // 121 samples cover x from 0 to 4π.
            for (int k = 0; k <= 120; k++)
            {
                double x = k / 120.0 * 4 * System.Math.PI;
                double y = System.Math.Sin(x) * x / 4.0;
                // Because |sin(x) x/4| ≤ x/4 ≤ π, y/π stays within ±1, so the curve stays within
                // 0.46 of the half's height from the axis. x spans the width less 16 px from the
                // axis.
                pl.Add(new PointF(fr.X + 10 + (float)(x / (4 * System.Math.PI)) * (fr.Width - 16), axOrigin - (float)(y / System.Math.PI) * fr.Height * 0.46f));
            }
            Ck.Poly(g, acc, 1.3f, pl, false);
        }

        static void BDye(Graphics g, RectangleF r, Palette p)
        {
            RectangleF fi, fr;
            Ck.Halves(g, r, p, T("オブジェクト", "objects"), T("ランダムな色", "random colours"), out fi, out fr);
            // Where each object sits, then which shape it is.
            var objs = new[] { (0.10f, 0.30f, 0), (0.30f, 0.70f, 1), (0.47f, 0.28f, 2), (0.64f, 0.70f, 3), (0.80f, 0.30f, 1), (0.93f, 0.72f, 0) };
            // Each shape is sized at 16% of the left half's shorter side.
            float size = System.Math.Min(fi.Height, fi.Width) * 0.16f;
            var settings = DyeSettings.Current;
            // Six colours are requested, one per object, and a seed of 0 is replaced with 11 for
            // this preview.
            System.Collections.Generic.List<System.Drawing.Color> swatches = RandomLayerColorsCommand.Sample(settings.Dealer(), objs.Length, settings.Seed == 0 ? 11 : settings.Seed, 75150205600330UL);
            for (int i = 0; i < objs.Length; i++)
            {
                // Shapes sit at the same fractional spots in both halves: outlined on the left,
                // filled on the right.
                var cl = ShapeB(objs[i].Item3, Pt(fi, objs[i].Item1, objs[i].Item2), size);
                var cr = ShapeB(objs[i].Item3, Pt(fr, objs[i].Item1, objs[i].Item2), size);
                Ck.Poly(g, Ink(p), 1.3f, cl, true);
                // The colours the tool deals, one per object or one per shape.
                System.Drawing.Color s = swatches[(settings.By == 0 ? i : objs[i].Item3) % swatches.Count];
                // By 0 takes colour i for object i. Any other value takes the colour indexed by
                // the shape kind, so objects 1 and 4, both shape 1, get the same colour. The
                // colour is made fully opaque.
                Ck.Fill(g, Color.FromArgb(s.R, s.G, s.B, 255), cr);
            }
        }

        static void BOutward(Graphics g, RectangleF r, Palette p)
        {
            RectangleF fi, fr;
            Ck.Halves(g, r, p, T("ばらばらの法線", "mixed normals"), T("中心から外向きに", "all turned outward"), out fi, out fr);
            foreach (var half2 in new[] { fi, fr })
            {
                var c = Pt(half2, .5f, .5f);
                // The radius is 30% of the half's height, and x is stretched by 1.5 below, giving
                // a wide octagon.
                float rr = half2.Height * 0.30f;
                var pl = new List<PointF>();
                for (int k = 0; k < 8; k++)
                {
                    // Starting at π/8 puts vertices at 22.5° plus multiples of 45°, so the octagon
                    // has flat sides at left, right, top and bottom.
                    double ang = System.Math.PI / 8 + 2 * System.Math.PI * k / 8.0;
                    pl.Add(new PointF(c.X + rr * 1.5f * (float)System.Math.Cos(ang), c.Y + rr * (float)System.Math.Sin(ang)));
                }
                Ck.Poly(g, Ink(p), 1.3f, pl, true);
                // A small cross marks the centre the outward test is taken from.
                Ck.Line(g, Fa(p), 1.3f, c.X - 4, c.Y, c.X + 4, c.Y);
                Ck.Line(g, Fa(p), 1.3f, c.X, c.Y - 4, c.X, c.Y + 4);
                for (int k = 0; k < 8; k++)
                {
                    var a = pl[k];
                    var b = pl[(k + 1) % 8];
                    var mid = new PointF((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                    // The direction from the centre to each edge's midpoint, normalised, is that
                    // face's outward direction.
                    float dx = mid.X - c.X, dy = mid.Y - c.Y;
                    float len = (float)System.Math.Sqrt(dx * dx + dy * dy);
                    dx /= len; dy /= len;
                    // In the left half, a third of the faces point the wrong way,
                    // in the right half none do — shown, not just asserted.
                    float wrong = (half2 == fr || k % 3 != 1) ? 11f : -11f;
                    // In the left half, k = 1, 4 and 7 get -11, so three of the eight arrows point
                    // inward. In the right half, all eight point outward.
                    Ck.Arrow(g, half2 == fi ? Ink(p) : Ac, half2 == fi ? 1.3f : 1.3f, mid, new PointF(mid.X + dx * wrong, mid.Y + dy * wrong), 4f);
                }
            }
        }

        static void BClump(Graphics g, RectangleF r, Palette p)
        {
            RectangleF fi, fr;
            Ck.Halves(g, r, p, T("散らばったオブジェクト", "scattered objects"), T("近いオブジェクト同士をグループに", "near ones grouped"), out fi, out fr);
            Color ink = Ink(p), acc = Ac;
            // Four clusters of 3, 4, 2 and 1 objects, given as fractions of a half and reused in
            // both halves.
            var cents = new[]
            {
                new[] { (0.08f, 0.2f), (0.2f, 0.32f), (0.1f, 0.48f) },
                new[] { (0.5f, 0.12f), (0.62f, 0.2f), (0.55f, 0.36f), (0.7f, 0.34f) },
                new[] { (0.3f, 0.8f), (0.44f, 0.86f) },
                new[] { (0.9f, 0.82f) },
            };
            // Half the side of each object's square, so each square is 9 px across.
            float sq = 4.5f;
            foreach (var cl in cents)
            {
                foreach (var t in System.Linq.Enumerable.Select(cl, q => Pt(fi, q.Item1, q.Item2)))
                {
                    Ck.Box(g, ink, 1.3f, new RectangleF(t.X - sq, t.Y - sq, 2 * sq, 2 * sq), false);
                }
            }
            // Union-find over the centres, then each group's box. Distance and
            // minimum come from the tool's settings.
            double dist = 100.0; int minimum = 2;
            try
            {
                var s = ClumpSettings.Current;
                dist = s.Distance;
                minimum = s.Min;
            }
            catch { }
            // The distance is divided by UnitsPerMeter and then scaled so that 1 maps to the whole
            // right-half width; e.g. 0.1 in a 200 px half gives 20 px.
            float km = (float)(dist / NoiseArt.UnitsPerMeter() * fr.Width);
            var all = System.Linq.Enumerable.ToList(System.Linq.Enumerable.SelectMany(cents, cl => System.Linq.Enumerable.Select(cl, q => Pt(fr, q.Item1, q.Item2))));
            // Union-find parents: each object starts as its own root.
            var id = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(0, all.Count));
            Func<int, int> root = null!;
            // Finds the root and sets each node visited on the way straight to it. The
            // null-forgiving assignment lets the lambda call itself.
            root = i => id[i] == i ? i : (id[i] = root(id[i]));
            for (int i = 0; i < all.Count; i++)
            {
                for (int j = i + 1; j < all.Count; j++)
                {
                    // The larger of the x and y centre gaps, minus the two half-sides, is the
                    // edge-to-edge gap between squares, and it is negative when they overlap. e.g.
                    // centres 30 px apart in x and 5 in y give 21, which joins the two if km is at
                    // least 21.
                    if (System.Math.Max(System.Math.Abs(all[i].X - all[j].X), System.Math.Abs(all[i].Y - all[j].Y)) - 2 * sq <= km)
                    {
                        // Joins i's tree under j's root.
                        id[root(i)] = root(j);
                    }
                }
            }
            foreach (var t in all)
            {
                Ck.Box(g, ink, 1.3f, new RectangleF(t.X - sq, t.Y - sq, 2 * sq, 2 * sq), false);
            }
            // Objects are grouped by their final root, so each group is one connected set.
            foreach (var grp in System.Linq.Enumerable.GroupBy(System.Linq.Enumerable.Range(0, all.Count), root))
            {
                var cl = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(grp, i => all[i]));
                // With a minimum of 1, a lone object is its own group, so the
                // box is drawn around it too.
                if (cl.Count < System.Math.Max(1, minimum) || (cl.Count < 2 && minimum > 1))
                {
                    continue;
                }
                // Each group's box reaches 4 px beyond the outer edges of its squares.
                float x0 = System.Linq.Enumerable.Min(cl, q => q.X) - sq - 4, y0 = System.Linq.Enumerable.Min(cl, q => q.Y) - sq - 4;
                float x1 = System.Linq.Enumerable.Max(cl, q => q.X) + sq + 4, y1 = System.Linq.Enumerable.Max(cl, q => q.Y) + sq + 4;
                Ck.Box(g, acc, 1.3f, new RectangleF(x0, y0, x1 - x0, y1 - y0), true);
            }
        }

        // An intensity image of two soft lobes.
        static float LobeB(RectangleF h, float x, float y)
        {
            // The point is mapped into the unit square of h.
            float u = (x - h.X) / h.Width, v = (y - h.Y) / h.Height;
            // Squared distance to a lobe centre, scaled by radii s and t, so each lobe is an
            // ellipse.
            float dist2(float cu, float cv, float s, float t)
            {
                float a = (u - cu) / s, b = (v - cv) / t;
                return a * a + b * b;
            }
            // The sum of the inverse squared distances. The 0.001 floor caps each term at 1000 at
            // a lobe's centre. Readings fall off with distance, and BTrace treats values above 1.2
            // as inside.
            return 1f / System.Math.Max(0.001f, dist2(0.38f, 0.55f, 0.2f, 0.32f)) + 1f / System.Math.Max(0.001f, dist2(0.64f, 0.35f, 0.14f, 0.25f));
        }

        static void BTrace(Graphics g, RectangleF r, Palette p)
        {
            RectangleF fi, fr;
            Ck.Halves(g, r, p, T("1 枚の画像", "an image"), T("輪郭をなぞる", "traced into outlines"), out fi, out fr);
            float lobe(RectangleF h, float x, float y) => LobeB(h, x, y);
            foreach (var half in new[] { fi, fr })
            {
                // The image takes the middle 80% of the half's width and its full height.
                var img = new RectangleF(half.X + half.Width * 0.1f, half.Y, half.Width * 0.8f, half.Height);
                Ck.Box(g, half == fi ? Ink(p) : Fa(p), 1.3f, img, false);
                float cell = 5;
                // The 0.1 px slack keeps the last cell when the cells end exactly on the image
                // edge.
                for (float x = img.X; x + cell <= img.Right + 0.1f; x += cell)
                {
                    for (float y = img.Y; y + cell <= img.Bottom + 0.1f; y += cell)
                    {
                        float lo = lobe(img, x + cell / 2, y + cell / 2);
                        // Cells whose centre reads above 1.2 are filled, at alpha 150 on the left
                        // and a fainter 90 on the right.
                        if (lo > 1.2f)
                        {
                            Color c = half == fi ? Ink(p) : Fa(p);
                            g.FillRectangle(Color.FromArgb(c.Rb, c.Gb, c.Bb, half == fi ? 150 : 90), x + .5f, y + .5f, cell - 1f, cell - 1f);
                        }
                    }
                }
                if (half == fr)
                {
                    // The contour is taken at the same 1.2 level on a finer 2.5 px grid, so it
                    // outlines roughly the filled cells beneath it.
                    IsoB(g, Ac, 1.3f, img, (x, y) => lobe(img, x, y), 1.2f, 2.5f);
                }
            }
        }

        static void BPixel(Graphics g, RectangleF r, Palette p)
        {
            RectangleF fi, fr;
            Ck.Halves(g, r, p, T("1 枚の画像", "an image"), T("網点で描く", "a halftone of dots"), out fi, out fr);
            const float cell = 7f;
            foreach (var half in new[] { fi, fr })
            {
                var img = new RectangleF(half.X + half.Width * 0.1f, half.Y, half.Width * 0.8f, half.Height);
                Ck.Box(g, half == fi ? Ink(p) : Fa(p), 1.3f, img, false);
                // Only whole cells are used, and the leftover width and height are split evenly as
                // margins.
                int nx = (int)(img.Width / cell), ny = (int)(img.Height / cell);
                float ox = img.X + (img.Width - nx * cell) / 2, oy = img.Y + (img.Height - ny * cell) / 2;
                for (int ix = 0; ix < nx; ix++)
                {
                    for (int iy = 0; iy < ny; iy++)
                    {
                        float u = (ix + 0.5f) / nx, v = (iy + 0.5f) / ny;
                        // Brightness falls off radially from (0.35, 0.45), with u weighted by 2.2,
                        // and a sine ripple along u is added before clamping to 0..1. e.g. at the
                        // centre, 1.1 + 0.15 sin(3.15) ≈ 1.099, which is clamped to 1.
                        float lo = (float)System.Math.Max(0, System.Math.Min(1, 1.1 - System.Math.Sqrt((u - 0.35) * (u - 0.35) * 2.2 + (v - 0.45) * (v - 0.45)) * 1.6 + 0.15 * System.Math.Sin(u * 9)));
                        float cx = ox + (ix + .5f) * cell, cy = oy + (iy + .5f) * cell;
                        if (half == fi)
                        {
                            Color c = Ink(p);
                            // The left half shows the image as square cells at alpha lo * 200.
                            g.FillRectangle(Color.FromArgb(c.Rb, c.Gb, c.Bb, (int)(lo * 200)), ox + ix * cell, oy + iy * cell, cell, cell);
                        }
                        else if (lo > 0.06f)
                        {
                            // The right half draws a dot per cell, sized from 0.5 up to 4 with
                            // brightness. Cells at 0.06 or below get no dot.
                            Ck.Dot(g, Ac, new PointF(cx, cy), 0.5f + lo * cell * 0.5f);
                        }
                    }
                }
            }
        }
    }
}
