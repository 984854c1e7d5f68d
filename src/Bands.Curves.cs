/*
 * Draws before-and-after pictures for a set of curve and solid tools, each method taking a
 * rectangle, getting a before and an after rectangle from Ck.Halves, and drawing the input in one
 * and the result in the other. Chip, Erase, Chop, Ladder and Cascade read their component's
 * current settings inside a try block and keep built-in defaults if that read throws, then clamp
 * the values so the picture stays readable. Lengths from settings are divided by
 * NoiseArt.UnitsPerMeter to bring them into the picture's own units. The private helpers at the
 * end offset polylines, find points by arc length, set small count labels and build regular
 * shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Obvitix.Tools.Rhino
{
    internal static partial class Bands
    {
        /// <summary>The solid and the same solid with bites knocked out of its edges (down to the size and the number you asked for, and kept if you said so).</summary>
        static void Chip(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            RectangleF before, after;
            Ck.Halves(g, r, p, T("ソリッド", "a solid"), T("角を欠く", "chips knocked out of its edges"), out before, out after);
            // Both halves are framed with identical numbers, so the plain solid and the chipped
            // solid line up for comparison.
            var a = Ob(before, -0.5, 0, 0, 2.5, 1.15, 0.95, 4);
            var b = Ob(after, -0.5, 0, 0, 2.5, 1.15, 0.95, 4);
            Ck.Solid(g, a, Ink(p), 0, 0, 0, 2, 0.8, 0.8, false);

            // The component's numbers.
            double size = 0, off = 50;
            int count = 2, seed = 0;
            bool keep = false;
            // Any exception while reading the settings leaves the defaults above: size 0,
            // variation 50, two chips per edge, seed 0, nothing kept.
            try {
                var s = ChipSettings.Current;
                size = s.Size;
                off = s.Variation;
                count = s.Count;
                seed = s.Seed;
                keep = s.Keep;
            } catch { }
            double upm = NoiseArt.UnitsPerMeter();
            // A size of zero or less falls back to a fixed size of about 0.046; otherwise it is
            // converted, e.g. 50 with 1000 units per meter gives 0.05.
            double baseSize = size > 0 ? size / upm : 0.02 * Math.Sqrt(5.280000000000001);
            // At most 12 chips per edge, so at most 36 over the three edges below.
            count = Math.Max(0, Math.Min(12, count));
            if (keep)
                Ck.Solid(g, b, Fa(p), -0.18, 0.35, 0.12, 1.82, 1.15, 0.92, false);
            // The solid, again, so the edges the chips opened are in front of the fill.
            Ck.Solid(g, b, Ink(p), 0, 0, 0, 2, 0.8, 0.8, false);
            // Each edge is a start point, a unit direction, its length and two unit directions
            // pointing into the faces that meet there; they lie on the 2 by 0.8 by 0.8 extent
            // passed to Ck.Solid.
            var edges = new[] {
                ((0d, 0d, 0.8), (1d, 0d, 0d), 2d, (0d, 0d, -1d), (0d, 1d, 0d)),
                ((2d, 0d, 0d), (0d, 0d, 1d), 0.8, (-1d, 0d, 0d), (0d, 1d, 0d)),
                ((2d, 0d, 0.8), (0d, 1d, 0d), 0.8, (-1d, 0d, 0d), (0d, 0d, -1d))
            };
            // The generator is seeded only from the setting, so the same seed draws the same chips
            // on every redraw.
            var rng = new Random(seed * 7919 + 17);
            foreach (var ed in edges)
                for (int i = 0; i < count; i++)
                {
                    // Variation is a percentage spread around the base size: 50 gives a factor
                    // between 0.5 and 1.5.
                    double sz = baseSize * (1 + off / 100.0 * (2 * rng.NextDouble() - 1));
                    // At least a quarter of the base size, then kept within 0.05 to 0.3; with the
                    // fallback base of about 0.046 and a low draw of 0.023, the result is lifted
                    // to 0.05.
                    sz = Math.Max(0.05, Math.Min(0.3, Math.Max(0.25 * baseSize, sz)));
                    // A chip never covers more than 40 percent of its edge.
                    sz = Math.Min(sz, ed.Item3 * 0.4);
                    // The centre is chosen so that the span from pos - sz/2 to pos + sz/2 stays on
                    // the edge.
                    double pos = sz / 2 + rng.NextDouble() * (ed.Item3 - sz);
                    // at(u, o, k) is the point u along the edge, moved k along direction o.
                    Func<double, (double, double, double), double, PointF> at = (u, o, k) => b.P(
                        ed.Item1.Item1 + ed.Item2.Item1 * u + o.Item1 * k,
                        ed.Item1.Item2 + ed.Item2.Item2 * u + o.Item2 * k,
                        ed.Item1.Item3 + ed.Item2.Item3 * u + o.Item3 * k);
                    // Four points: the two ends of the bite on the edge, with a point 0.7 of the
                    // chip size into each of the two faces between them.
                    var c = new List<PointF> {
                        at(pos - sz / 2, (0,0,0), 0), at(pos, ed.Item4, sz * 0.7), at(pos + sz / 2, (0,0,0), 0), at(pos, ed.Item5, sz * 0.7)
                    };
                    Ck.Poly(g, Ac, 1.3f, c, true, false);
                }
        }
        static void Press(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            RectangleF before, after;
            Ck.Halves(g, r, p, T("立体の線", "a 3D curve"), T("その高さで平らに", "pressed flat at its height"), out before, out after);
            // 41 samples with x running 0 to 3 and a height of 0.5 plus or minus 0.45, so z stays
            // within 0.05 to 0.95.
            var line = Enumerable.Range(0, 41).Select(i => { double u = i / 40.0; return new Point3d(u * 3, 0.9 * Math.Sin(u * 5), 0.5 + 0.45 * Math.Sin(u * 9 + 1)); }).ToList();
            var a = Ob(before, 0, -1, 0, 3, 1, 1, 4);
            var b = Ob(after, 0, -1, 0, 3, 1, 1, 4);
            foreach (var v in new[] { a, b })
                Ground(g, v, p, 0, -1, 3, 1, 0);
            Ck.Poly3(g, a, Ink(p), line, false, false);
            Ck.Poly(g, Fa(p), 1.3f, line.Select(q => b.P(q)).ToList(), false, true);
            // The pressed copy keeps each x and y and puts every point at z 0.5, the middle of
            // that height range.
            Ck.Poly(g, Ac, 1.3f, line.Select(q => b.P(q.X, q.Y, 0.5)).ToList(), false, false);
        }
        static void Erase(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            RectangleF before, after;
            Ck.Halves(g, r, p, T("線の上をなぞる", "drag over the curves"), T("なぞった所が消える", "rubbed out where touched"), out before, out after);
            float bw = 20;
            bool whole = false;
            // Defaults are a 20 pixel brush erasing by parts; a failed settings read keeps them.
            try { var s = EraseSettings.Current; bw = s.Size; whole = s.Whole; } catch { }
            // The brush width is held between 2 pixels and 45 percent of a half's width.
            bw = Math.Max(2, Math.Min(bw, before.Width * 0.45f));
            for (int half = 0; half < 2; half++)
            {
                var r2 = half == 0 ? before : after;
                // The same brush path is used in both halves, drawn as a wide wash on the left and
                // as a thin stroke on the right.
                var brush = Ck.Smooth(new[] { Pt(r2, 0.35f, 0.02f), Pt(r2, 0.5f, 0.45f), Pt(r2, 0.62f, 0.98f) }, 10);
                if (half == 0)
                    using (var pen = new Pen(Ck.Wash(p), bw))
                        g.DrawLines(pen, brush);
                for (int i = 0; i < 4; i++)
                {
                    // Four curves at 0.12, 0.37, 0.62 and 0.87 of the height, each with a 3 pixel
                    // ripple.
                    float v = 0.12f + 0.25f * i;
                    var line = Enumerable.Range(0, 41).Select(j => P2(r2.X + r2.Width * j / 40f, r2.Y + r2.Height * v + 3f * (float)Math.Sin(j * 0.4 + i))).ToList();
                    if (half == 0)
                    {
                        Ck.Poly(g, Ink(p), 1.3f, line, false, false);
                        continue;
                    }
                    // When whole curves are erased, every touched curve is just drawn faint, with
                    // no gap cut.
                    if (whole)
                    {
                        Ck.Poly(g, Fa(p), 1.3f, line, false, true);
                        continue;
                    }
                    // The cut is centred on the x of the brush point whose height is closest to
                    // the curve's middle sample; samples within half the brush width of it are
                    // dropped.
                    float cx = brush.OrderBy(q => Math.Abs(q.Y - line[20].Y)).First().X;
                    var left = line.Where(q => q.X < cx - bw / 2).ToList();
                    var right = line.Where(q => q.X > cx + bw / 2).ToList();
                    // A side needs at least two points to make a line.
                    if (left.Count > 1) Ck.Poly(g, Ink(p), 1.3f, left, false, false);
                    if (right.Count > 1) Ck.Poly(g, Ink(p), 1.3f, right, false, false);
                }
                if (half == 1)
                    Ck.Poly(g, Ac, 1.3f, brush, false, true);
            }
        }
        static void Kin(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            RectangleF before, after;
            Ck.Halves(g, r, p, T("名前つきのオブジェクトを 1 つ選ぶ", "pick a named object"), T("同じ名前を全部選ぶ", "every one of that name"), out before, out after);
            // "A" sits at indices 0, 2 and 4: the before half marks only index 0, the after half
            // marks all three.
            var names = new[] { "A", "B", "A", "C", "A", "B" };
            for (int half = 0; half < 2; half++)
            {
                var r2 = half == 0 ? before : after;
                for (int i = 0; i < 6; i++)
                {
                    // Boxes step across in sixths and alternate between two rows.
                    var c = Pt(r2, 0.1f + 0.16f * i, i % 2 == 0 ? 0.35f : 0.62f);
                    bool mine = names[i] == "A" && (half == 1 || i == 0);
                    var ink = mine ? Ac : (half == 0 ? Ink(p) : Fa(p));
                    Ck.Box(g, ink, mine ? 1.3f : 1.3f, new RectangleF(c.X - 9, c.Y - 9, 18, 18), false);
                    Ck.Caption(g, ink, names[i], P2(c.X, c.Y - 7), 0.5f);
                }
            }
        }
        static void Alike(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            RectangleF before, after;
            Ck.Halves(g, r, p, T("線を 1 本選ぶ", "pick a curve"), T("同じ長さの線を全部選ぶ", "every curve of that length"), out before, out after);
            // The 0.5 length appears at indices 0, 2 and 4; the comparison below matches them
            // exactly because the same float literal is stored.
            var lengths = new[] { 0.5f, 0.3f, 0.5f, 0.75f, 0.5f };
            var angles = new[] { 0.2, -0.5, 1.1, 0, -0.15 };
            for (int half = 0; half < 2; half++)
            {
                var r2 = half == 0 ? before : after;
                for (int i = 0; i < 5; i++)
                {
                    var c = Pt(r2, 0.12f + 0.19f * i, 0.5f);
                    // len is a half-length: each line runs len on each side of its centre, so a
                    // 0.5 entry spans 0.9 of the half's height.
                    float len = r2.Height * lengths[i] * 0.9f;
                    // 1.3 radians is added to every angle so the lines lean near upright.
                    float dx = (float)Math.Cos(angles[i] + 1.3), dy = (float)Math.Sin(angles[i] + 1.3);
                    var a = P2(c.X - dx * len, c.Y - dy * len);
                    var b = P2(c.X + dx * len, c.Y + dy * len);
                    bool mine = lengths[i] == 0.5f && (half == 1 || i == 0);
                    var ink = mine ? Ac : (half == 0 ? Ink(p) : Fa(p));
                    if (mine) La(g, a, b, false); else Ck.Line(g, ink, 1.3f, a, b, false);
                }
            }
        }
        static void Chop(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            RectangleF before, after;
            Ck.Halves(g, r, p, T("線", "a curve"), T("N 等分に切る", "cut into N equal pieces"), out before, out after);
            Ck.Poly(g, Ink(p), 1.3f, Wiggle(new RectangleF(before.X, before.Y + 6, before.Width, before.Height - 12)), false, false);
            var line = Wiggle(new RectangleF(after.X, after.Y + 6, after.Width, after.Height - 12));
            // The component: this many pieces, or this length each. One stretch
            // left out between pieces so the cuts read as cuts.
            var marks = new List<float>();
            try {
                var s = ChopSettings.Current;
                if (s.By == 1) {
                    // By length, the picture treats the curve as 5 units long; a 1.5 piece gives
                    // cuts at 0.3, 0.6 and 0.9, and at most 60 marks.
                    double piece = s.Length > 0 ? s.Length / NoiseArt.UnitsPerMeter() : 1;
                    for (int i = 1; i * piece < 4.999999999 && marks.Count < 60; i++)
                        marks.Add((float)(i * piece / 5));
                } else {
                    // By count, n pieces need n - 1 cuts, with n held to 1..60.
                    int n = Math.Max(1, Math.Min(60, s.Count));
                    for (int i = 1; i < n; i++)
                        marks.Add((float)i / n);
                }
            } catch {
                // Without settings the curve is cut into quarters.
                marks.Clear();
                for (int i = 1; i < 4; i++) marks.Add(i / 4f);
            }
            var parts = new List<float> { 0 };
            parts.AddRange(marks);
            parts.Add(1);
            // The gap shrinks as pieces grow in number, e.g. 0.25/31 is about 0.008 for 30 pieces,
            // so that small pieces are not swallowed.
            float gap = Math.Min(0.008f, 0.25f / parts.Count);
            for (int i = 0; i + 1 < parts.Count; i++)
            {
                // The curve's two outer ends are not trimmed, only the ends that meet a cut.
                var seg = Sub(line, parts[i] + (i > 0 ? gap : 0), parts[i + 1] - (i + 2 < parts.Count ? gap : 0), 24);
                // Pieces alternate in colour so neighbours can be told apart.
                Ck.Poly(g, i % 2 == 0 ? Ac : Ink(p), i % 2 == 0 ? 1.3f : 1.3f, seg, false, false);
                // Pins at the cuts are dropped once there are 30 or more entries, where they would
                // crowd the curve.
                if (i > 0 && parts.Count < 30) Ck.Pin(g, Along(line, parts[i]));
            }
        }
        static void StringA(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            RectangleF before, after;
            Ck.Halves(g, r, p, T("オブジェクトと線", "objects and a curve"), T("線の上に等間隔で並べる", "spaced evenly along it"), out before, out after);
            var line = Wiggle(new RectangleF(before.X, before.Y + 10, before.Width, before.Height - 14));
            var line2 = Wiggle(new RectangleF(after.X, after.Y + 10, after.Width, after.Height - 14));
            Ck.Poly(g, Ink(p), 1.3f, line, false, false);
            Ck.Poly(g, Fa(p), 1.3f, line2, false, false);
            // Five rings placed at random-looking fixed spots on the before half.
            foreach (var c in new[] { Pt(before, .1f, .2f), Pt(before, .45f, .95f), Pt(before, .55f, .15f), Pt(before, .8f, .85f), Pt(before, .95f, .75f) })
                Ck.Ring(g, Ink(p), 1.3f, c, 5);
            // Shares 0, 0.25, 0.5, 0.75 and 1 put the first and last ring on the curve's ends.
            for (int i = 0; i < 5; i++)
                Ck.Ring(g, Ac, 1.3f, Along(line2, i / 4f), 5);
        }
        static void Ladder(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            RectangleF before, after;
            Ck.Halves(g, r, p, T("2 本の線", "two curves"), T("間に横木を渡す", "rungs between them"), out before, out after);
            for (int half = 0; half < 2; half++)
            {
                var r2 = half == 0 ? before : after;
                var a = Ck.Smooth(new[] { Pt(r2, .02f, .15f), Pt(r2, .5f, .02f), Pt(r2, .98f, .2f) }, 10);
                var b = Ck.Smooth(new[] { Pt(r2, .06f, .95f), Pt(r2, .45f, .7f), Pt(r2, .94f, .9f) }, 10);
                Ck.Poly(g, Ink(p), 1.3f, a, false, false);
                Ck.Poly(g, Ink(p), 1.3f, b, false, false);
                // Rungs are drawn only on the after half, each joining the points at the same
                // share of both curves.
                if (half == 1)
                    foreach (float t in LadderShares())
                        La(g, Along(a, t), Along(b, t), false);
            }
        }
        /// <summary>Where the Ladder draws its rungs, from its own settings.</summary>
        static List<float> LadderShares()
        {
            var t = new List<float>();
            try
            {
                var s = LadderSettings.Current;
                if (s.By == 1)
                {
                    // By step, the picture treats the curves as 3 units long and falls back to a
                    // 0.3 step when the setting is zero or less.
                    double step = s.Step > 0 ? s.Step / NoiseArt.UnitsPerMeter() : 0.3;
                    // A 0.3 step gives n = 10; n is kept between 1 and 120.
                    int n = (int)Math.Max(1, Math.Min(120, Math.Round(3.0 / step)));
                    // With ends this yields shares 0 to 1 in tenths, 11 rungs; without them the 9
                    // interior ones.
                    for (int i = s.Ends ? 0 : 1; i <= (s.Ends ? n : n - 1); i++)
                        t.Add((float)i / n);
                }
                else
                {
                    int n = Math.Max(1, Math.Min(120, s.Count));
                    // By count with ends, n rungs span 0 to 1 inclusive, and a single rung goes to
                    // the middle; without ends they sit at i/(n+1), so 3 gives 0.25, 0.5 and 0.75.
                    if (s.Ends) for (int i = 0; i < n; i++) t.Add(n == 1 ? .5f : (float)i / (n - 1));
                    else for (int i = 1; i <= n; i++) t.Add((float)i / (n + 1));
                }
            }
            catch
            {
                // Without settings, 8 rungs at sevenths including both ends.
                for (int i = 0; i <= 7; i++) t.Add(i / 7f);
            }
            return t;
        }
        static void Cascade(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            RectangleF before, after;
            Ck.Halves(g, r, p, T("1 つのオブジェクト", "one object"), T("少しずつ動き・回り・縮むコピー", "copies that move, turn and shrink"), out before, out after);
            Piece(g, Ink(p), Pt(before, .2f, .55f), 14, 0, false);
            // The chain is each copy carried in the local axes of the one before.
            int iterations = 10; double angle = 15, scale = .9;
            // Defaults are 10 copies, 15 degrees and 90 percent; the scale setting is a
            // percentage.
            try { var s = CascadeSettings.Current; iterations = s.Count; angle = s.Angle; scale = s.Scale / 100.0; } catch { }
            iterations = Math.Max(0, Math.Min(40, iterations));
            scale = Math.Max(.05, Math.Min(4, scale));
            // The angle is negated as it is turned into radians.
            double turn = -angle * Math.PI / 180;
            var chain = new List<(double x, double y, double k, double rot)> { (0, 0, 1, 0) };
            // (tx, ty) is the current copy's position, (fx, fy) the step to the next and k the
            // accumulated scale; the first step is 1.6 along x.
            double tx = 0, ty = 0, fx = 1.6, fy = 0, k = 1;
            for (int i = 1; i <= iterations; i++)
            {
                // Each copy moves by the current step, then the step is turned and scaled for the
                // next one: by default copy 1 sits at (1.6, 0) with k 0.9 and the next step is
                // 1.44 long.
                tx += fx; ty += fy; k *= scale;
                double nx = scale * (fx * Math.Cos(turn) - fy * Math.Sin(turn));
                double ny = scale * (fx * Math.Sin(turn) + fy * Math.Cos(turn));
                fx = nx; fy = ny;
                // Growth with scales up to 4 can run far off; the chain stops once a coordinate
                // passes a million.
                if (Math.Abs(tx) > 1e6 || Math.Abs(ty) > 1e6) break;
                chain.Add((tx, ty, k, turn * i));
            }
            // Fit the chain, so a long one does not run off the part.
            double minX = chain.Min(q => q.x - q.k), maxX = chain.Max(q => q.x + q.k);
            double minY = chain.Min(q => q.y - q.k), maxY = chain.Max(q => q.y + q.k);
            // Capped at 14 pixels per unit so that short chains stay at the base piece's size; the
            // 1e-9 floor avoids dividing by a zero span.
            double unit = Math.Min(14, Math.Min(before.Width * .92 / Math.Max(1e-9, maxX - minX),
                                                before.Height * .92 / Math.Max(1e-9, maxY - minY)));
            float ox = (float)(before.X + before.Width / 2 - unit * (minX + maxX) / 2);
            float oy = (float)(before.Y + before.Height / 2 - unit * (minY + maxY) / 2);
            for (int i = 0; i < chain.Count; i++)
            {
                var q = chain[i];
                float s = (float)(q.k * unit);
                // Copies shrunk below 0.8 pixels are skipped.
                if (s < .8f) continue;
                Piece(g, i == 0 ? Ink(p) : Ac, P2(ox + (float)(unit * q.x), oy + (float)(unit * q.y)), s, q.rot, false);
            }
        }
        static void Voxel(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            RectangleF before, after;
            Ck.Halves(g, r, p, T("閉じた形", "a closed body"), T("同じ立方体で組み直す", "rebuilt from equal cubes"), out before, out after);
            var c = Pt(before, .5f, .5f);
            var c2 = Pt(after, .5f, .5f);
            // The cube edge is an eighth of the height, so the 12 by 8 grid below spans 1.5
            // heights by one height around the centre.
            float w = before.Height * .62f, h = before.Height * .44f, cs = before.Height / 8;
            // The body, then the same body laid out as cubes.
            Ck.Ring(g, Ink(p), 1.3f, c, w, h);
            Ck.Ring(g, Fa(p), 1.3f, c2, w, h, true);
            for (int i = -6; i < 6; i++)
                for (int j = -4; j < 4; j++)
                {
                    float x = c2.X + (i + .5f) * cs, y = c2.Y + (j + .5f) * cs;
                    // A cell is drawn when its centre lies inside the ellipse with semi-axes w and
                    // h.
                    if (((x - c2.X) / w) * ((x - c2.X) / w) + ((y - c2.Y) / h) * ((y - c2.Y) / h) <= 1)
                        Ck.Box(g, Ac, 1.3f, new RectangleF(x - cs / 2, y - cs / 2, cs, cs), false);
                }
        }

        /// <summary>A polyline offset to its left at distance d(i), the normal taken across the points on either side.</summary>
        static List<PointF> OffB(IList<PointF> pl, Func<int, float> d)
        {
            var o = new List<PointF>();
            for (int i = 0; i < pl.Count; i++)
            {
                // The direction is taken from the neighbours on both sides, or from the point
                // itself and its one neighbour at the ends.
                var a = pl[Math.Max(0, i - 1)]; var b = pl[Math.Min(pl.Count - 1, i + 1)];
                float dx = b.X - a.X, dy = b.Y - a.Y, l = (float)Math.Sqrt(dx * dx + dy * dy);
                // A zero-length span uses 1 as its length, so the direction stays near zero and
                // the point barely moves instead of dividing by zero.
                if (l < 1e-4f) l = 1;
                float dd = d(i);
                // (-dy, dx)/l is the unit normal, scaled by this point's distance.
                o.Add(new PointF(pl[i].X - dy / l * dd, pl[i].Y + dx / l * dd));
            }
            return o;
        }
        /// <summary>
        /// The same offset at one distance for every point.
        /// </summary>
        static List<PointF> OffB(IList<PointF> pl, float d) { return OffB(pl, (i) => d); }

        static float DistB(PointF a, PointF b) { return (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)); }

        /// <summary>The point at share t along the polyline's arc length, with the unit tangent there.</summary>
        static PointF AtB(IList<PointF> pl, float t, out PointF tan)
        {
            float total = 0;
            for (int i = 0; i + 1 < pl.Count; i++) total += DistB(pl[i], pl[i + 1]);
            // t is clamped to 0..1 before being turned into a length along the polyline.
            float want = Math.Max(0, Math.Min(1, t)) * total;
            for (int i = 0; i + 1 < pl.Count; i++)
            {
                float l = DistB(pl[i], pl[i + 1]);
                // The last segment takes whatever length is left, so rounding in the total cannot
                // run past the end.
                if (want <= l || i + 2 == pl.Count)
                {
                    // Segments shorter than 1e-4 give their start point and a tangent of (1, 0).
                    float u = l > 1e-4f ? Math.Min(1, want / l) : 0;
                    tan = l > 1e-4f ? new PointF((pl[i+1].X-pl[i].X)/l, (pl[i+1].Y-pl[i].Y)/l) : new PointF(1,0);
                    return new PointF(pl[i].X + u * (pl[i+1].X - pl[i].X), pl[i].Y + u * (pl[i+1].Y - pl[i].Y));
                }
                want -= l;
            }
            // Reached only when there are fewer than two points; with one point that point is
            // returned.
            tan = new PointF(1, 0); return pl[0];
        }

        /// <summary>A count set at a point, as the component's dots on a curve are.</summary>
        static void DotB(Graphics g, Palette p, string text, PointF at)
        {
            var s = g.MeasureString(Ck.Small, text);
            // The box is 18 percent wider than the text plus 6 pixels, and 2 pixels taller.
            float w = s.Width * 1.18f + 6f;
            var r = new RectangleF(at.X - w / 2f, at.Y - s.Height / 2f - 1f, w, s.Height + 2f);
            // Filling with the paper colour first hides whatever curve runs under the label.
            g.FillRectangle(p.Paper, r);
            Ck.Box(g, Ac, 1.3f, r, false);
            Ck.Caption(g, Ac, text, new PointF(at.X, r.Y + 1f), 0.5f);
        }

        /// <summary>A shape on the paper, kind from 0: circle, square, triangle, else a hexagon; s is a half-size.</summary>
        static List<PointF> ShapeB(int kind, PointF c, float s)
        {
            // A circle is drawn as 24 sides; kinds other than 0, 1 and 2 fall to a hexagon.
            int n = kind == 2 ? 3 : kind == 1 ? 4 : kind == 0 ? 24 : 6;
            // Starting at -π/2 puts a triangle's tip straight up on the y-down canvas; π/4 keeps
            // the square's sides level.
            double phase = kind == 2 ? -Math.PI / 2 : kind == 1 ? Math.PI / 4 : 0;
            // Triangle and square get a larger radius; the square's half-side comes to about 0.88
            // of s.
            float R = kind == 2 ? s * 1.2f : kind == 1 ? s * 1.25f : s;
            var o = new List<PointF>();
            for (int i = 0; i < n; i++)
            {
                double a = phase + 2 * Math.PI * i / n;
                o.Add(new PointF(c.X + R * (float)Math.Cos(a), c.Y + R * (float)Math.Sin(a)));
            }
            return o;
        }
    }
}
