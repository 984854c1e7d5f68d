/*
 * Draws small two-panel illustrations of what several commands do, each driven by the live
 * settings object for that command. Most methods run their drawing inside a delegate passed to Zt,
 * get two labelled rectangles a and b from Ck.Halves, then draw the input in a and the result in
 * b. Sizes in settings are turned into panel pixels through ZUpm, so the picture follows the
 * values the user enters. ZShuffle instead hands the whole area to Shuffle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    // --- The illustrations: one per recipe band. Small on purpose -- each says what the command
    //     does, at a glance. ---
    internal static partial class Bands
    {
        /// <summary>
        /// Both halves build the same scatter around the same hub, so the right half differs from
        /// the left only in the ring and the colouring of the dots.
        /// </summary>
        internal static void ZSelNear(Graphics g, RectangleF r, Palette p)
        {
            Zt(delegate
            {
                SelNearSettings s = SelNearSettings.Current;
                RectangleF a, b;
                Ck.Halves(g, r, p, T("基準のオブジェクト", "the picked object"), T("距離内を選択", "all within the distance"),
                    out a, out b);
                for (int h = 0; h < 2; h++)
                {
                    RectangleF z = h == 0 ? a : b;
                    PointF hub = Pt(z, 0.40f, 0.5f);
                    var others = Scatter(Pt(z, 0.5f, 0.5f), z.Width * 0.47f, z.Height * 0.44f, 14, 5)
                                     .Where(q => DistB(q, hub) > 9f).ToList();
                    // The distance is clamped at zero and scaled so that six ZUpm units span the
                    // panel width; a distance of 3 ZUpm units in a 120-pixel panel gives 3*120/6 =
                    // 60 pixels.
                    double rMm = Math.Max(0, s.Distance) * z.Width / (6.0 * ZUpm());
                    Ck.Box(g, Ac, 1.3f, new RectangleF(hub.X - 5, hub.Y - 5, 10, 10));
                    // The ring is left out once its radius reaches three panel widths.
                    if (h == 1 && rMm < z.Width * 3)
                        Ck.Ring(g, Fa(p), 1.3f, hub, (float)rMm + 5, -1, true);
                    foreach (PointF o in others)
                    {
                        // A dot counts as selected when its nearest edge (dot radius 2.5) lies
                        // inside the ring, whose radius already includes the 5-pixel half-size of
                        // the hub box.
                        bool wanted = h == 1 && DistB(o, hub) - 2.5f <= rMm + 5;
                        Ck.Ring(g, wanted ? Ac : Ink(p), 1.3f, o, 2.5f);
                    }
                }
            });
        }

        /// <summary>
        /// ZShuffle adds nothing of its own and forwards its arguments to Shuffle.
        /// </summary>
        internal static void ZShuffle(Graphics g, RectangleF r, Palette p)
        {
            Zt(delegate
            {
                Shuffle(g, r, p);
            });
        }

        internal static void ZString(Graphics g, RectangleF r, Palette p)
        {
            Zt(delegate
            {
                StringSettings s = StringSettings.Current;
                RectangleF a, b;
                Ck.Halves(g, r, p, T("オブジェクトと線", "objects and a curve"), T("線の上に等間隔で並べる", "spaced evenly along it"),
                    out a, out b);
                // Five fixed starting spots near the top of each half, one per piece.
                var spots = new[] { (0.12f, 0.22f), (0.35f, 0.30f), (0.55f, 0.18f), (0.75f, 0.28f), (0.92f, 0.20f) };
                // 'mm' spacing steps along the curve and drops what will not fit
                var at = new List<float>();
                // The curve is treated as 5 ZUpm units long; with Step = 2 units the positions are
                // 0, 0.4 and 0.8, the next step of 6 overshoots, and pieces 3 and 4 get no slot. A
                // Step of zero or less falls back to one unit, giving 0, 0.2, 0.4, 0.6 and 0.8.
                if (s.Spacing == 1)
                {
                    double curve = 5.0 * ZUpm();
                    double step = s.Step > 0 ? s.Step : ZUpm();
                    for (int k = 0; k < 5 && k * step <= curve * (1 + 1e-9); k++) at.Add((float)(k * step / curve));
                }
                else
                    for (int k = 0; k < 5; k++) at.Add(k / 4f);
                // With any other Spacing value the five pieces sit at quarter fractions 0, 0.25,
                // 0.5, 0.75 and 1 of the curve.
                for (int h = 0; h < 2; h++)
                {
                    RectangleF z = h == 0 ? a : b;
                    var path = Ck.Smooth(new[] { Pt(z, 0.04f, 0.75f), Pt(z, 0.35f, 0.55f),
                                                 Pt(z, 0.65f, 0.85f), Pt(z, 0.96f, 0.60f) });
                    Ck.Poly(g, Ink(p), 1.3f, path, false);
                    for (int k = 0; k < 5; k++)
                    {
                        var o = Pt(z, spots[k].Item1, spots[k].Item2);
                        // pieces that did not fit on the curve stay where they were, faded
                        if (h == 0 || at.Count <= k) { Piece(g, h == 0 ? Ink(p) : Fa(p), o, 6, 0); continue; }
                        var q = Along(path, at[k]);
                        // The tangent comes from points 0.01 before and after the spot, clamped to
                        // the curve ends so the first and last pieces still get a direction.
                        var before = Along(path, Math.Max(0, at[k] - 0.01f));
                        var after = Along(path, Math.Min(1, at[k] + 0.01f));
                        double turn = s.Turn ? Math.Atan2(after.Y - before.Y, after.X - before.X) : 0;
                        // When Anchor is 0 the piece is pushed 3.6 pixels along the normal (sin,
                        // -cos), so it rests on the curve instead of being centred on it; with
                        // Turn off that push is straight up.
                        float drop = s.Anchor == 0 ? 3.6f : 0;
                        Piece(g, Ac, new PointF(q.X + (float)Math.Sin(turn) * drop, q.Y - (float)Math.Cos(turn) * drop), 6, turn);
                    }
                }
            });
        }

        internal static void ZPuff(Graphics g, RectangleF r, Palette p)
        {
            Zt(delegate
            {
                PuffSettings s = PuffSettings.Current;
                RectangleF a, b;
                Ck.Halves(g, r, p, T("閉じた曲線", "a closed curve"), T("膜を張って膨らます", "a film, inflated"),
                    out a, out b);
                // The outline is an ellipse with radii 1 and 0.75; the dome height H is 0.85 times
                // Pressure clamped to [0, 1], so a Pressure of 2 still gives 0.85.
                double ra = 1.0, rb = 0.75, H = 0.85 * Math.Max(0, Math.Min(1, s.Pressure));
                // 49 points over 48 steps make the last point repeat the first and close the ring.
                var baseRing = Enumerable.Range(0, 49).Select(k => new Point3d(ra * Math.Cos(Math.PI * 2 * k / 48),
                                                                rb * Math.Sin(Math.PI * 2 * k / 48), 0)).ToList();
                int nMeshes = Math.Max(2, Math.Min(9, s.Density / 4)); // the intermediate curve stations
                for (int h = 0; h < 2; h++)
                {
                    RectangleF z = h == 0 ? a : b;
                    var sp = VIsoB(z, -1.05, -0.8, 0, 1.05, 0.8, 0.85, 4);
                    Ck.Poly3(g, sp, Ink(p), baseRing, true, false);
                    if (h == 0) continue; // the flat figure
                    // sections: y = rb*m with half-width ra*sqrt(1-m^2), and x = ra*m with half-height rb*sqrt(1-m^2)
                    for (int k = 0; k < nMeshes; k++)
                    {
                        // The stations sit strictly inside (-1, 1); three meshes give m = -0.5, 0
                        // and 0.5. Density 20 gives 5 meshes, and Density below 8 still gives 2.
                        double m = -1 + 2.0 * (k + 1) / (nMeshes + 1);
                        // Max(0, ...) keeps rounding from producing a square root of a negative
                        // number near m = ±1.
                        double y = m * rb, xm = ra * Math.Sqrt(Math.Max(0, 1 - m * m));
                        Ck.Poly(g, Ac, 1.3f, Enumerable.Range(0, 25).Select(i => sp.P(
                            -xm + 2 * xm * i / 24, y, H)).ToList(), false);
                        double x2 = m * ra, ym = rb * Math.Sqrt(Math.Max(0, 1 - m * m));
                        Ck.Poly(g, Ac, 1.3f, Enumerable.Range(0, 25).Select(i => sp.P(
                            x2, -ym + 2 * ym * i / 24, H)).ToList(), false);
                    }
                }
            });
        }

        internal static void ZWeave(Graphics g, RectangleF r, Palette p)
        {
            Zt(delegate
            {
                WeaveSettings s = WeaveSettings.Current;
                RectangleF a, b;
                Ck.Halves(g, r, p, T("交差する 2 組の線", "two crossing sets"), T("編まれた帯", "woven strands"),
                    out a, out b);
                // The left half is a plain grid of five vertical and five horizontal lines.
                for (int k = 0; k < 5; k++)
                {
                    Ck.Line(g, Ink(p), 1.3f, Pt(a, 0.1f + 0.2f * k, 0.08f), Pt(a, 0.1f + 0.2f * k, 0.92f));
                    Ck.Line(g, Ink(p), 1.3f, Pt(a, 0.02f, 0.2f + 0.2f * k), Pt(a, 0.98f, 0.2f + 0.2f * k));
                }
                // the woven band: seven rings with a wave threaded through them
                float x0 = b.X + b.Width * 0.06f, sp = b.Width * 0.88f / 6, yc = b.Y + b.Height * 0.55f;
                // One wavelength of 0.3 ZUpm units is mapped onto one ring spacing sp, so half of
                // s.Height becomes the amplitude, kept between 0.5 pixels and 30% of the panel
                // height.
                double wavelength = 0.3 * ZUpm();
                float amp = (float)ZClamp(s.Height / 2.0 * sp / wavelength, 0.5, b.Height * 0.3);
                // A Radius of zero draws one centre line; otherwise the two offset strands are
                // spread apart by the scaled radius, clamped to between 0.8 pixels and 12% of the
                // height.
                float sep = s.Radius > 0 ? (float)ZClamp(s.Radius * sp / wavelength, 0.8, b.Height * 0.12) : 0;
                for (int i = 0; i < 7; i++)
                    Ck.Ring(g, Ink(p), 1.3f, new PointF(x0 + i * sp, yc), Math.Max(2, sp * 0.12f));
                // a smooth wave, or a zigzag through the crests
                var mid = s.Output == 1
                    ? Enumerable.Range(0, 73).Select(i => { float u = i / 12.0f;
                          return new PointF(x0 + u * sp, yc - amp * (float)Math.Cos(Math.PI * u)); }).ToList()
                    : Enumerable.Range(0, 7).Select(i => new PointF(x0 + i * sp, yc + (i % 2 == 0 ? -amp : amp))).ToList();
                // This return leaves only the delegate; the centre line is drawn alone when there
                // is no separation.
                if (sep <= 0) { Ck.Poly(g, Ac, 1.3f, mid, false); return; }
                foreach (int side in new[] { -1, 1 })
                {
                    var off = new List<PointF>();
                    for (int i = 0; i < mid.Count; i++)
                    {
                        // The direction is a central difference, one-sided at the two ends; each
                        // strand is moved sep pixels along the perpendicular, to the left and then
                        // to the right.
                        var pA = mid[Math.Max(0, i - 1)]; var pB = mid[Math.Min(mid.Count - 1, i + 1)];
                        float dx = pB.X - pA.X, dy = pB.Y - pA.Y, d = (float)Math.Sqrt(dx * dx + dy * dy);
                        off.Add(new PointF(mid[i].X - dy / d * sep * side, mid[i].Y + dx / d * sep * side));
                    }
                    Ck.Poly(g, Ac, 1.3f, off, false);
                }
            });
        }

        internal static void ZRelief(Graphics g, RectangleF r, Palette p)
        {
            Zt(delegate
            {
                ReliefSettings s = ReliefSettings.Current;
                RectangleF a, b;
                Ck.Halves(g, r, p, T("平らな面", "a flat surface"), T("起伏のメッシュ", "a relief mesh"), out a, out b);
                double unit = ZUpm();
                double scale = s.Height > 0 ? Math.Min(4, s.Height / unit) : 1;
                var noise = LiveArt.Scaled(s.Noise);
                // The field is sampled against a single input point at (2.5, 2) units.
                var inputs = new List<GeometryBase> { new global::Rhino.Geometry.Point(new Point3d(2.5 * unit, 2 * unit, 0)) };
                // 375 = 25 columns by 15 rows, stored row-major at j*25+i, covering 10 by 6 units.
                var d = new double[375];
                string src = s.SourceName();
                for (int j = 0; j <= 14; j++)
                    for (int i = 0; i <= 24; i++)
                        d[j * 25 + i] = Field.Raw(src, new Point3d(i * 10.0 / 24 * unit, j * 6.0 / 14 * unit, 0), inputs, noise);
                // The raw samples are passed through Field.Shaped with the settings, and the
                // results t are drawn as heights.
                double[] t = Field.Shaped(s, d);
                for (int h = 0; h < 2; h++)
                {
                    RectangleF z = h == 0 ? a : b;
                    var pr = Ob(z, 0, 0, 0, 10, 6, 2.5, 4);
                    Ground(g, pr, p, 0, 0, 10, 6);
                    if (h == 0)
                        Ck.Poly(g, Ink(p), 1.3f, new[] { pr.P(0, 0, 0), pr.P(10, 0, 0), pr.P(10, 6, 0), pr.P(0, 6, 0) }, true);
                    else
                    {
                        // Only every second row and column is drawn (8 rows, 13 columns) so the
                        // mesh stays readable at this size.
                        for (int j = 0; j <= 14; j += 2)
                            Ck.Poly(g, Ac, 1.3f, Enumerable.Range(0, 25).Select(i =>
                                pr.P(i * 10.0 / 24, j * 6.0 / 14, t[j * 25 + i])).ToList(), false);
                        for (int i = 0; i <= 24; i += 2)
                            Ck.Poly(g, Ac, 1.3f, Enumerable.Range(0, 15).Select(j =>
                                pr.P(i * 10.0 / 24, j * 6.0 / 14, t[j * 25 + i])).ToList(), false);
                    }
                }
            });
        }
    }
}
