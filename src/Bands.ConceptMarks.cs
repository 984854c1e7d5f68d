/*
 * Draws the before and after halves of each command's preview sketch from that command's current
 * settings. Each public Z method reads its settings object, clamps counts and sizes into ranges a
 * small panel can draw, gets before and after rectangles from Ck.Halves, and does all of its
 * drawing inside the delegate it passes to Zt. Lengths given in world units are divided by ZUpm()
 * to turn them into sketch units. ZObjBoxes, ZUnion, ZGrow and ZOff are shared by the frame, cloud
 * and symbol sketches, and ZSymbol draws the marker shapes. Nothing is kept between calls except
 * what the settings objects hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using GUnitSystem = Rhino.UnitSystem;
using GPoint3d = Rhino.Geometry.Point3d;

namespace Obvitix.Tools.Rhino
{
    // Per-command preview bands: a small before/after sketch of what each command does.
    internal static partial class Bands
    {
        // ---- Solid and object ---------------------------------------------------------------

        // A curving surface, and after it a module raised over every cell of the U x V grid,
        // its height taken from the settings.
        internal static void ZTile(Graphics g, RectangleF r, Palette p)
        {
            Zt(delegate
            {
                // The settings are read once per draw, so the sketch follows whatever the current
                // settings hold at the moment the panel repaints.
                var s = TileSettings.Current;
                // U and V are clamped to 1..20 so the cell loops below draw at least one cell and
                // at most 400. For example, U = 0 becomes 1 and U = 35 becomes 20.
                int uv = Math.Max(1, Math.Min(20, s.U));
                int vv = Math.Max(1, Math.Min(20, s.V));
                RectangleF before, after;
                Ck.Halves(g, r, p, T("面とモジュール", "a surface and a module"),
                    T("全セルに曲げて配置", "bent into every cell"), out before, out after);
                // A curving surface.
                double[] corners = { 0, 0, 2, 0, 2, 1, 0, 1 };
                // Pass 0 draws the bare surface in the before half. Pass 1 redraws the same
                // surface in the after half and adds the modules on top of it.
                for (int i = 0; i < 2; i++)
                {
                    RectangleF box = i == 0 ? before : after;
                    Ck.View v = Ob(box, 0, 0, 0, 2.0, 1.0, 0.55, 4);
                    var bz = new List<PointF>();
                    for (int e = 0; e < 4; e++)
                        for (int j = 0; j < 8; j++)
                        {
                            // The corners array holds the (a, b) pairs of the 2 x 1 parameter
                            // rectangle in order, and the modulo 4 wraps the last edge back to the
                            // first corner.
                            double a0 = corners[e * 2], b0 = corners[e * 2 + 1];
                            double a1 = corners[((e + 1) % 4) * 2], b1 = corners[((e + 1) % 4) * 2 + 1];
                            // Each edge is sampled at j/8 for j = 0..7, so the corner that ends
                            // one edge is taken only once, as the start of the next edge. This
                            // gives 32 border points, each lifted by WavyHeight.
                            double a = a0 + (a1 - a0) * j / 8, b = b0 + (b1 - b0) * j / 8;
                            bz.Add(v.P(a, b, WavyHeight(a, b)));
                        }
                    Ck.Poly(g, Ink(p), 1.3f, bz, true, false);
                    // Modules: a pyramid over each cell, its height from the settings.
                    if (i != 0)
                    {
                        // Cell sizes split the 2 x 1 domain evenly. With U = 4 and V = 2, du = 0.5
                        // and dv = 0.5.
                        double du = 2.0 / uv, dv = 1.0 / vv;
                        // A positive Height is scaled by ZUpm() and capped at 0.8 so a tall module
                        // cannot leave the view. Otherwise the apex height is 0.6 of the smaller
                        // cell side, which is 0.3 in the U = 4, V = 2 example.
                        double zt = s.Height > 0 ? Math.Min(0.8, s.Height / ZUpm()) : Math.Min(du, dv) * 0.6;
                        for (int a = 0; a < uv; a++)
                            for (int b = 0; b < vv; b++)
                            {
                                double x0 = a * du, y0 = b * dv, x1 = x0 + du, y1 = y0 + dv;
                                double cu = (x0 + x1) / 2, cv = (y0 + y1) / 2;
                                // The apex sits above the cell centre at the surface height there
                                // plus zt, so the modules follow the curve of the surface.
                                PointF top = v.P(cu, cv, WavyHeight(cu, cv) + zt);
                                var foot = new[] { v.P(x0, y0, WavyHeight(x0, y0)), v.P(x1, y0, WavyHeight(x1, y0)),
                                    v.P(x1, y1, WavyHeight(x1, y1)), v.P(x0, y1, WavyHeight(x0, y1)) };
                                Ck.Poly(g, Fa(p), 1.3f, foot, true, false);
                                // Joining each foot corner to the apex draws the four slanted
                                // edges of the pyramid.
                                foreach (PointF q in foot)
                                    Ck.Line(g, Ac, 1.3f, q, top, false);
                            }
                    }
                }
            });
        }

        // A solid split by cut planes into shards, each drawn pushed out from the centre by
        // the spread.
        internal static void ZShatter(Graphics g, RectangleF r, Palette p)
        {
            Zt(delegate
            {
                var s = ShatterSettings.Current;
                RectangleF before, after;
                Ck.Halves(g, r, p, T("1 つのソリッド", "a solid"), T("平面で割った破片", "flat-cut closed shards"), out before, out after);
                Ck.Box(g, Ink(p), 1.3f, Sq(before), false);
                RectangleF bb = Sq(after);
                var shards = new List<List<PointF>> { new List<PointF> {
                    new PointF(bb.Left, bb.Top), new PointF(bb.Right, bb.Top),
                    new PointF(bb.Right, bb.Bottom), new PointF(bb.Left, bb.Bottom) } };
                // The generator is seeded from the settings, so the same seed always splits the
                // box the same way on every repaint.
                var rng = new Random(s.Seed);
                // The piece count is clamped to 2..40. The loop below also stops after 200
                // attempts, because a split that leaves a side with fewer than 3 points is thrown
                // away but still uses up an attempt.
                int n = Math.Max(2, Math.Min(40, s.Pieces));
                bool near = s.Cuts == 1;
                for (int g2 = 0; shards.Count < n && g2 < 200; g2++)
                {
                    // Always cutting the largest shard, as measured by ZArea, keeps the pieces
                    // close to one another in size.
                    List<PointF> pick = shards.OrderByDescending(ZArea).First();
                    PointF c = ZMid(pick);
                    // The cut point is jittered by up to 2 pixels each way from the shard's
                    // midpoint, so the cuts do not all pass through the same spot.
                    c = new PointF(c.X + (float)(rng.NextDouble() - 0.5) * 4, c.Y + (float)(rng.NextDouble() - 0.5) * 4);
                    // With Cuts = 1 the angle stays within 0.25 rad of a quarter turn, which keeps
                    // the cuts nearly parallel. Otherwise the angle is uniform over half a turn,
                    // which covers every line direction.
                    double a = near ? Math.PI / 2 + (rng.NextDouble() - 0.5) * 0.5 : rng.NextDouble() * Math.PI;
                    List<PointF> x, y;
                    ZSplit(pick, c, Math.Cos(a), Math.Sin(a), out x, out y);
                    // The shard is replaced only when both halves are real polygons. A failed
                    // split leaves the shard list unchanged.
                    if (x.Count >= 3 && y.Count >= 3) { shards.Remove(pick); shards.Add(x); shards.Add(y); }
                }
                PointF ctr = new PointF(bb.X + bb.Width / 2, bb.Y + bb.Height / 2);
                // The push distance is the spread scaled to the box width and clamped to 0..10
                // pixels.
                float drift = ZClamp(s.Spread * bb.Width / ZUpm(), 0, 10);
                // With Keep set, the original outline is drawn faintly under the shards.
                if (s.Keep)
                    Ck.Box(g, Fa(p), 1.3f, bb, true);
                foreach (List<PointF> sh in shards)
                {
                    PointF m = ZMid(sh);
                    float dx = m.X - ctr.X, dy = m.Y - ctr.Y;
                    float len = (float)Math.Sqrt(dx * dx + dy * dy);
                    // Each shard moves along the unit vector from the box centre to its own
                    // midpoint. A shard whose midpoint lies within 0.001 of the centre stays in
                    // place, which avoids dividing by zero.
                    float ox = len > 0.001f ? dx / len * drift : 0, oy = len > 0.001f ? dy / len * drift : 0;
                    Ck.Poly(g, Ac, 1.3f, sh.Select(t => new PointF(t.X + ox, t.Y + oy)).ToList(), true, false);
                }
            });
        }

        // A box and the sun direction before, and after it the outline of the box's shadow
        // on the ground, hatched when the settings ask for it.
        internal static void ZShadow(Graphics g, RectangleF r, Palette p)
        {
            Zt(delegate
            {
                ShadowSettings s = ShadowSettings.Current;
                RectangleF before, after;
                Ck.Halves(g, r, p, T("オブジェクトと日の向き", "objects and the sun"),
                    T("地面に影の輪郭", "the shadow outline"), out before, out after);
                // The altitude is clamped to 3..90 degrees before it is converted to radians, so
                // the tangent below never reaches zero.
                double alt = Math.Max(3, Math.Min(90, s.Altitude)) * Math.PI / 180;
                double az = s.Azimuth * Math.PI / 180;
                double sx = Math.Sin(az), sy = Math.Cos(az);  // sun direction: plan x right, y up
                GPoint3d[] box = { new GPoint3d(-0.5, -0.5, 0), new GPoint3d(0.5, -0.5, 0), new GPoint3d(0.5, 0.5, 0), new GPoint3d(-0.5, 0.5, 0) };
                // The shadow length is h / tan(alt), capped at 2.8 to stay inside the ±3.4 plan
                // view. At 45° it is 1.2. At 3° it would be about 22.9, so the cap applies.
                double h = 1.2, len = Math.Min(2.8, h / Math.Tan(alt));
                for (int i = 0; i < 2; i++)
                {
                    RectangleF box2 = i == 0 ? before : after;
                    Ck.View v = Plan(box2, -3.4, -3.4, 3.4, 3.4, 4);
                    var orb = box.Select(q => v.P(q)).ToList();
                    if (i == 0)
                    {
                        Ck.Poly(g, Ink(p), 1.3f, orb, true, false);
                        // The arrow runs from radius 3 in toward radius 1.2 along the sun
                        // direction, and the ring marks the sun at radius 3.
                        Ck.Arrow(g, Ink(p), 1.3f, v.P(sx * 3, sy * 3, 0), v.P(sx * 1.2, sy * 1.2, 0), 5);
                        Ck.Ring(g, Ink(p), 1.3f, v.P(sx * 3, sy * 3, 0), 3, -1f, false);
                    }
                    else
                    {
                        // The corner offsets are subtracted, so the shadow falls away from the
                        // sun. The hull of the base corners together with the shifted corners
                        // outlines the area the box sweeps across the ground.
                        List<PointF> hull = ZHull(orb.Concat(box.Select(q => v.P(q.X - sx * len, q.Y - sy * len, 0))));
                        if (s.Hatch) Ck.Hatch(g, Ac, hull, 4);
                        Ck.Poly(g, Ac, 1.3f, hull, true, false);
                        // The box outline is drawn last so it stays visible over the shadow and
                        // its hatching.
                        Ck.Poly(g, Ink(p), 1.3f, orb, true, false);
                    }
                }
            });
        }

        // A slab clicked at three points before, and after it a round or square hole at each
        // click, cut to the set depth.
        internal static void ZPunch(Graphics g, RectangleF r, Palette p)
        {
            Zt(delegate
            {
                PunchSettings s = PunchSettings.Current;
                // Shape 1 selects square holes. Any other value draws round ones.
                bool sq = s.Shape == 1;
                RectangleF before, after;
                Ck.Halves(g, r, p, T("ソリッドをクリック", "clicks on a solid"),
                    sq ? T("角穴をあける", "square holes punched") : T("丸穴をあける", "round holes punched"),
                    out before, out after);
                const double ww = 2.0, dd = 1.2, tt = 0.3;
                double up = ZUpm();
                // rr is the hole's full width. A set diameter is scaled and capped at 0.6.
                // Otherwise it defaults to 5% of the slab's diagonal: sqrt(4 + 1.44 + 0.09) ≈
                // 2.35, which gives about 0.118.
                double rr = s.Diameter > 0 ? Math.Min(0.6, s.Diameter / up)
                    : 0.05 * Math.Sqrt(ww * ww + dd * dd + tt * tt);
                // Depth is capped at the slab thickness, so the lower ring at tt - hd never goes
                // below the slab's bottom face at z = 0.
                double hd = s.Depth > 0 ? Math.Min(tt, s.Depth / up) : tt;
                double[,] clicks = { { 0.45, 0.40 }, { 1.0, 0.80 }, { 1.55, 0.45 } };
                for (int i = 0; i < 2; i++)
                {
                    RectangleF box = i == 0 ? before : after;
                    Ck.View v = Ob(box, 0, 0, 0, ww, dd, tt, 4);
                    Ck.Solid(g, v, Ink(p), 0, 0, 0, ww, dd, tt, false);
                    for (int j = 0; j < clicks.GetLength(0); j++)
                    {
                        double x = clicks[j, 0], y = clicks[j, 1];
                        // The before view only marks the three click points on the top face.
                        if (i == 0) { Click(g, v.P(x, y, tt), 5); continue; }
                        double h2 = rr / 2;
                        // h2 is the half side of a square or the radius of a circle. A round hole
                        // is a 24-gon stepping π/12 (15°) per vertex.
                        double[][] ring = sq
                            ? new[] { new[] { x - h2, y - h2 }, new[] { x + h2, y - h2 }, new[] { x + h2, y + h2 }, new[] { x - h2, y + h2 } }
                            : Enumerable.Range(0, 24).Select(a => new[] { x + h2 * Math.Cos(a * Math.PI / 12), y + h2 * Math.Sin(a * Math.PI / 12) }).ToArray();
                        Ck.Poly(g, Ac, 1.3f, ring.Select(t2 => v.P(t2[0], t2[1], tt)).ToList(), true, false);
                        // The same outline is drawn again at the hole's bottom depth, shifted down
                        // by hd.
                        Ck.Poly(g, Ac, 1.3f, ring.Select(t2 => v.P(t2[0], t2[1], tt - hd)).ToList(), true, true);
                    }
                }
            });
        }

        // ---- Objects ------------------------------------------------------------------------

        // Four objects (boxes) scattered before, and after them piled in the chosen order,
        // with the set gap, alignment and number of plies.
        internal static void ZStack(Graphics g, RectangleF r, Palette p)
        {
            Zt(delegate
            {
                StackSettings s = StackSettings.Current;
                RectangleF before, after;
                Ck.Halves(g, r, p, T("ばらばらのオブジェクト", "scattered objects"),
                    T("上へ積み重ねる", "piled one on another"), out before, out after);
                // (width, height, x-center)
                var parts = new[] { (0.55, 0.12, 0.30), (0.95, 0.16, 1.05), (0.35, 0.30, 0.55), (0.75, 0.10, 1.55) };
                // Both views are side elevations in x and height, with the ground line drawn at
                // height 0.
                Ck.View vb = new Ck.View(false).Fit(before, Ck.Corners(-0.1, 0, 0, 2.1, 1.2, 0), 4);
                Ck.Line(g, Fa(p), 1.3f, vb.P(-0.1, 0, 0), vb.P(2.1, 0, 0), false);
                IEnumerable<int> seq = Enumerable.Range(0, parts.Length);
                // Order 0 stacks the widest part first and Order 2 the tallest first. Any other
                // value keeps the array order.
                if (s.Order == 0) seq = seq.OrderByDescending(k => parts[k].Item1);
                else if (s.Order == 2) seq = seq.OrderByDescending(k => parts[k].Item2);
                List<int> order = seq.ToList();
                // In the before view each part sits on the ground at its own x-centre.
                foreach (var (w, h, x) in parts)
                {
                    Ck.Box(g, Ink(p), 1.3f, ZRect(vb.P(x - w / 2, h, 0), vb.P(x + w / 2, 0, 0)), false);
                }
                // The gap is scaled to sketch units, floored at 0 and capped at 0.15, so a
                // negative Gap draws touching parts.
                double gap = Math.Min(0.15, Math.Max(0, s.Gap) / ZUpm());
                int plies = Math.Max(1, Math.Min(6, s.Plies));
                // tot is the height of one ply including a gap after each part. With no gap it is
                // 0.12 + 0.16 + 0.30 + 0.10 = 0.68, so two plies (1.36) already stretch the after
                // view past its 1.2 default.
                double tot = order.Sum(k => parts[k].Item2 + gap);
                Ck.View va = new Ck.View(false).Fit(after, Ck.Corners(-0.1, 0, 0, 2.1, Math.Max(1.2, tot * plies), 0), 4);
                Ck.Line(g, Fa(p), 1.3f, va.P(-0.1, 0, 0), va.P(2.1, 0, 0), false);
                // at is not reset between plies, so each ply starts on top of the previous one.
                double at = 0;
                for (int ply = 0; ply < plies; ply++)
                {
                    foreach (int k in order)
                    {
                        var (w, h, x) = parts[k];
                        // Align 0 centres every part on x = 1, the middle of the -0.1..2.1 span.
                        // Otherwise each part keeps its own x-centre.
                        double cxp = s.Align == 0 ? 1 : x;
                        // Only the first ply uses the accent colour. The repeated plies are drawn
                        // faintly.
                        Ck.Box(g, ply == 0 ? Ac : Fa(p), 1.3f,
                            ZRect(va.P(cxp - w / 2, at + h, 0), va.P(cxp + w / 2, at, 0)), false);
                        at += h + gap;
                    }
                }
            });
        }

        // Objects of several sizes, and after them the same objects numbered by size, the
        // numbers set on leader lines or as dots when the settings ask for it.
        internal static void ZRank(Graphics g, RectangleF r, Palette p)
        {
            Zt(delegate
            {
                RankSettings s = RankSettings.Current;
                RectangleF before, after;
                Ck.Halves(g, r, p, T("大きさの違うオブジェクト", "objects of many sizes"),
                    T("大きい順に番号", "ordered 1st, 2nd, 3rd"), out before, out after);
                // Each tuple holds the x and y fractions of the box, then the radius as a fraction
                // of the box height.
                var objs = new[] { (0.12f, 0.62f, 0.13f), (0.36f, 0.58f, 0.30f), (0.60f, 0.64f, 0.09f), (0.84f, 0.60f, 0.20f) };
                IEnumerable<int> idx = Enumerable.Range(0, objs.Length);
                // Ranking sorts on the radius. Order 1 numbers the smallest first, and otherwise
                // the largest comes first: with radii 0.13, 0.30, 0.09 and 0.20 that gives indices
                // 1, 3, 0, 2.
                var ranked = (s.Order == 1 ? idx.OrderBy(k => objs[k].Item3) : idx.OrderByDescending(k => objs[k].Item3)).ToList();
                foreach (RectangleF box in new[] { before, after })
                    foreach (var o in objs)
                        Ck.Ring(g, Ink(p), 1.3f, Pt(box, o.Item1, o.Item2), o.Item3 * box.Height, -1f, false);
                for (int rank = 0; rank < ranked.Count; rank++)
                {
                    var o = objs[ranked[rank]];
                    PointF pt = Pt(after, o.Item1, o.Item2);
                    // The label is the prefix followed by the one-based rank, so prefix "R" yields
                    // R1 to R4.
                    string name = s.Prefix + (rank + 1);
                    // With Line set, the label moves to the top of the after box above its object,
                    // and a leader runs from the circle's top edge to just below the label.
                    PointF at = s.Line ? new PointF(pt.X, after.Y + 8) : pt;
                    if (s.Line)
                        Ck.Line(g, Ac, 1.3f, new PointF(pt.X, pt.Y - o.Item3 * after.Height), new PointF(at.X, at.Y + 5), false);
                    // When dots are asked for, DotB draws the label. Otherwise it is a caption
                    // lifted 6 pixels above the anchor.
                    if (s.Dots) DotB(g, p, name, at);
                    else Ck.Caption(g, Ac, name, new PointF(at.X, at.Y - 6), 0.5f, null);
                }
            });
        }

        // A segment between two key points before, and after it a bar divided into steps,
        // labelled with its length and unit.
        internal static void ZScaleBar(Graphics g, RectangleF r, Palette p)
        {
            Zt(delegate
            {
                ScaleBarSettings s = ScaleBarSettings.Current;
                RectangleF before, after;
                Ck.Halves(g, r, p, T("2 つの基準点", "two key points"),
                    T("段を打った棒尺", "a drafted bar with steps"), out before, out after);
                // Divisions are clamped to 1..10, and that count sets both the number of ticks (k
                // + 1) and the width of the view.
                int k = Math.Max(1, Math.Min(10, s.Divisions));
                // In the before half, Minor 0 draws the reference segment with a dash length of 4,
                // and any other value passes 0.
                Ck.Dash(g, Ac, 1.3f, new PointF(before.X + 8, before.Y + 4), new PointF(before.Right - 8, before.Y + 4),
                    s.Minor == 0 ? 4f : 0f);
                // The view spans -0.08..k + 0.15 across and 0..0.25 up, leaving a small margin
                // around the k-unit bar.
                Ck.View v = new Ck.View(false).Fit(after, Ck.Corners(-0.08, 0, 0, k + 0.15, 0.25, 0), 5);
                float h = 12, y = after.Y + 7 + h;
                double oh = 0.05;
                float unit = UnitTickHeight(s.Unit);
                // Tick positions are spaced k/(k+1) apart and shifted by 1/(k+1) when Endpoints is
                // 0 or 1 (labels on all ticks, or on the ends); with k = 4 they fall at 0.2, 1.0, 1.8, 2.6, 3.4.
                var every = Enumerable.Range(0, k + 1).Select(i2 => (double)k / (k + 1) * i2 +
                    (s.Labels == 0 ? 1.0 / (k + 1) : (s.Labels == 1 ? 1.0 / (k + 1) : 0))).ToList();
                foreach (double a in every)
                {
                    // Tick height grows with position up to a = 1 and then stays at unit + oh. For
                    // example, a tick at 0.2 reaches 0.2 × unit + 0.05.
                    Ck.Line(g, Fa(p), 1.3f, v.P(a, 0, 0), v.P(a, unit * Math.Min(1, a) + oh, 0), false);
                    Ck.Line(g, Fa(p), 1.3f, v.P(a, 0, 0), v.P(a, unit * Math.Min(1, a) + oh, 0), false);
                    // Style 1 adds a short crossing tick through the bar at each position, ±0.03
                    // deep when Minor is 0 and ±0.05 otherwise.
                    if (s.Style == 1)
                    {
                        double tick = s.Minor == 0 ? 0.03 : 0.05;
                        Ck.Line(g, Fa(p), 1.3f, v.P(a, 0, tick), v.P(a, 0, -tick), false);
                        Ck.Line(g, Fa(p), 1.3f, v.P(Math.Min(k, a), 0, 0), v.P(Math.Min(k, a), 0, 0), false);
                    }
                }
                // The first unit is drawn as a line at the full tick height, solid when Nice is
                // set and dashed at 3.5 otherwise.
                Ck.Dash(g, Ink(p), 1.3f, v.P(0, unit + oh, 0), v.P(1, unit + oh, 0), s.Nice ? 0 : 3.5f);
                GmarkB(g, Ac, after.X, y - 6, s, 1.3f); GmarkB(g, Ac, after.X + h, y - 6, s, 1.3f);
                // A positive size is printed with up to two decimals, so 2.5 prints "2.5" and 3
                // prints "3". Zero or less prints "Auto". The unit label is looked up by
                // UnitIndex.
                Ck.Caption(g, Ac, (s.Size > 0 ? s.Size.ToString("0.##") : "Auto") + " " + ScaleBarCore.UnitLabels[s.UnitIndex],
                    new PointF(after.X + h / 2, y - 6), 0.3f, null);
            });
        }

        // ---- Bounding boxes, frames and clouds ----------------------------------------------

        // The screen box around each of the three sample objects.
        private static RectangleF[] ZObjBoxes(RectangleF h)
        {
            // Each box is a square 2.2 × 0.14 of the panel height on a side, centred on one of
            // three fixed points given as fractions of the panel.
            float s = h.Height * 0.14f;
            return new[] { Pt(h, 0.33f, 0.35f), Pt(h, 0.55f, 0.65f), Pt(h, 0.68f, 0.33f) }
                .Select(c => new RectangleF(c.X - s * 1.1f, c.Y - s * 1.1f, s * 2.2f, s * 2.2f)).ToArray();
        }

        /// <summary>
        /// Returns the smallest rectangle covering every input rectangle. The sequence must hold at
        /// least one rectangle, because Min and Max throw on an empty sequence.
        /// </summary>
        private static RectangleF ZUnion(IEnumerable<RectangleF> rs)
        {
            List<RectangleF> L = rs.ToList();
            float l = L.Min(q => q.Left), t = L.Min(q => q.Top), rr = L.Max(q => q.Right), b = L.Max(q => q.Bottom);
            return new RectangleF(l, t, rr - l, b - t);
        }

        /// <summary>
        /// Moves every side outward by d, so the size grows by 2d in each direction. A negative d
        /// shrinks the rectangle.
        /// </summary>
        private static RectangleF ZGrow(RectangleF q, float d)
        {
            return new RectangleF(q.X - d, q.Y - d, q.Width + 2 * d, q.Height + 2 * d);
        }

        // A world-unit offset as screen points, or the automatic value when none is set.
        private static float ZOff(double v, float objPx, float auto)
        {
            // The negated test sends zero, negative and NaN values to the automatic value.
            if (!(v > 0)) return auto;
            // The value is scaled so that a length of half of ZUpm() maps to objPx, the on-screen
            // size of a sample object, and the result is clamped to 1..16 pixels.
            return ZClamp(v * objPx / (0.5 * ZUpm()), 1, 16);
        }

        internal static void ZMarkFrame(Graphics g, RectangleF r, Palette p)
        {
            Zt(delegate
            {
                MarkFrameSettings s = MarkFrameSettings.Current;
                RectangleF before, after;
                Ck.Halves(g, r, p, T("選択したオブジェクト", "the selection"),
                    T("囲む枠", "a frame around them"), out before, out after);
                PlanObjsB(g, before, Ink(p));
                PlanObjsB(g, after, Ink(p));
                RectangleF[] boxes = ZObjBoxes(after);
                // The padding scales with the first sample box's width, and falls back to 3 pixels
                // when no offset is set.
                float pad = ZOff(s.Offset, boxes[0].Width, 3f);
                int shape = s.Shape;
                // With Each set, every object gets its own frame. Otherwise a single frame
                // surrounds the union of all three.
                foreach (RectangleF e in s.Each ? boxes : new[] { ZUnion(boxes) })
                {
                    RectangleF f = ZGrow(e, pad);
                    // Shape 1 draws an ellipse whose radii are 1.3 times the frame's half sizes.
                    // Shape 2 draws corner brackets, and any other shape draws a plain box.
                    if (shape == 1)
                        Ck.Ring(g, Ac, 1.3f, new PointF(f.X + f.Width / 2, f.Y + f.Height / 2), f.Width / 2 * 1.3f, f.Height / 2 * 1.3f, false);
                    else if (shape == 2)
                    {
                        // Each bracket arm is a quarter of the frame's width or height.
                        float cl = f.Width * 0.25f, cu = f.Height * 0.25f;
                        // Each tuple gives a corner and the signs that point both of its arms into
                        // the frame, for example (+1, +1) at the top left.
                        foreach (var cn in new[] { (f.Left, f.Top, 1, 1), (f.Right, f.Top, -1, 1),
                            (f.Right, f.Bottom, -1, -1), (f.Left, f.Bottom, 1, -1) })
                            Ck.Poly(g, Ac, 1.3f, new[] { new PointF(cn.Item1 + cn.Item3 * cl, cn.Item2),
                                new PointF(cn.Item1, cn.Item2), new PointF(cn.Item1, cn.Item2 + cn.Item4 * cu) }, false, false);
                    }
                    else
                        Ck.Box(g, Ac, 1.3f, f, false);
                }
            });
        }

        internal static void ZMarkCloud(Graphics g, RectangleF r, Palette p)
        {
            Zt(delegate
            {
                MarkCloudSettings s = MarkCloudSettings.Current;
                RectangleF before, after;
                Ck.Halves(g, r, p, T("選択したオブジェクト", "the selection"),
                    T("雲マークで囲む", "a revision cloud"), out before, out after);
                PlanObjsB(g, before, Ink(p));
                PlanObjsB(g, after, Ink(p));
                RectangleF[] boxes = ZObjBoxes(after);
                // The cloud surrounds the union of the three boxes, padded by the offset or by 4
                // pixels when no offset is set.
                RectangleF e = ZGrow(ZUnion(boxes), ZOff(s.Offset, boxes[0].Width, 4f));
                PointF c = new PointF(e.X + e.Width / 2, e.Y + e.Height / 2);
                var border = new List<PointF>();
                // Shape 1 samples an ellipse at 96 points, 3.75° apart, with radii 0.66 of the
                // padded box's width and height. Any other shape samples the box sides.
                if (s.Shape == 1)
                    for (int a = 0; a < 96; a++)
                        border.Add(new PointF(c.X + e.Width * 0.66f * (float)Math.Cos(a * Math.PI / 48), c.Y + e.Height * 0.66f * (float)Math.Sin(a * Math.PI / 48)));
                else
                {
                    // The sides run top-right, bottom-right, bottom-left, top-left, each sampled
                    // 24 times without its end corner, so no point repeats.
                    var cr = new[] { new PointF(e.Right, e.Top), new PointF(e.Right, e.Bottom), new PointF(e.Left, e.Bottom), new PointF(e.Left, e.Top) };
                    for (int cside = 0; cside < 4; cside++) for (int j = 0; j < 24; j++) border.Add(Lerp(cr[cside], cr[(cside + 1) % 4], j / 24f));
                }
                // Repeating the first point closes the loop, so the perimeter sum below includes
                // the last side.
                border.Add(border[0]);
                float blen = 0;
                for (int a = 1; a < border.Count; a++) blen += DistB(border[a - 1], border[a]);
                // A set Bump is scaled like ZOff and then clamped between 3 pixels and a sixth of
                // the perimeter. With no bump set, each arc spans a twentieth of the perimeter.
                float depth = s.Bump > 0 ? ZClamp(s.Bump * boxes[0].Width / (0.5 * ZUpm()), 3, blen / 6) : blen / 20;
                // The arc count is the perimeter divided by the bump size, rounded and clamped to
                // 6..120. With the default depth this gives 20 arcs.
                int n = Math.Max(6, Math.Min(120, (int)Math.Round(blen / depth)));
                var bends = new List<PointF>();
                for (int a = 0; a < n; a++)
                {
                    // Each arc spans an equal share of the closed border, from fraction a/n to (a
                    // + 1)/n.
                    PointF p1 = Along(border, (float)a / n), p2 = Along(border, (float)(a + 1) / n);
                    PointF m = new PointF((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
                    float rr = DistB(p1, p2) / 2;
                    // start is the direction of the chord from p1 to p2.
                    double start = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
                    for (int ba = 0; ba <= 8; ba++)
                    {
                        // The angles run from start + π to start + 2π in nine steps. The first
                        // point lands on p1 and the last on p2, so neighbouring half circles join
                        // end to end.
                        double a2 = start + Math.PI + Math.PI * ba / 8;
                        bends.Add(new PointF(m.X + rr * (float)Math.Cos(a2), m.Y + rr * (float)Math.Sin(a2)));
                    }
                }
                Ck.Poly(g, Ac, 1.3f, bends, true, false);
            });
        }

        // ---- Marks: leaders, grid letters and symbols ---------------------------------------

        internal static void ZMarkArrow(Graphics g, RectangleF r, Palette p)
        {
            Zt(delegate
            {
                MarkArrowSettings s = MarkArrowSettings.Current;
                RectangleF before, after; string[] items; int n;
                Ck.Halves(g, r, p, T("1 つの点", "a point"), T("番号つきの注記へ", "leaders to labeled notes"), out before, out after);
                // Any exception while reading the entries falls back to the three default labels,
                // and the next line does the same for a null or empty result.
                try { items = (string[])Require(CsvEntries(T("出口,詳細,注記", "Exit,Detail,Note"))); } catch
                {
                    items = T("出口,詳細,注記", "Exit,Detail,Note").Split(',');
                }
                if (items == null || items.Length == 0) items = T("出口,詳細,注記", "Exit,Detail,Note").Split(',');
                // One leader per label, 1..6 of them.
                n = Math.Max(1, Math.Min(6, items.Length));
                // The settings hold no linking, line-sharing or placement choice: the notes are
                // drawn unlinked, one line each, fanned (place 0).
                bool link = false;
                float landX = after.Right - 6;
                Ck.Line(g, Fa(p), 1.3f, Pt(after, 0.05f, 0.75f), Pt(after, 0.85f, 0.45f), false);
                bool one = false; const int place = 0;
                LeaderSegment c1 = (q0, q1, hd) => Leader(g, s, q0, q1, hd);
                Func<int, float> side = a =>
                {
                    // k runs from -1 to 1 across the leaders. With three leaders, side gives 0.05,
                    // 0.35 and 0.65 of the width.
                    float k = -1 + 2 * a / (n - 1.0f);
                    return place == 0 ? 0.35f + 0.3f * k :
                        (place == 3 ? k < 0 ? 0.35f : 0.65f : place == 1 ? 0.3f : 0.7f);
                };
                // A single leader lands at the right edge minus 6. Otherwise landing x steps
                // evenly with a/(n - 1).
                Func<int, float> px = a => n == 1 ? before.Right - 6 : landX +
                    (before.Right - landX) * (place == 2 ? (a + 0.5f) / n : a / (n - 1.0f));
                for (int a = 0; a < n; a++)
                {
                    // With three leaders the rows fall at 0.1, 0.4 and 0.7 of the height. A single
                    // leader sits at 0.3.
                    float py = before.Y + before.Height * (n == 1 ? 0.3f : 0.1f + 0.6f * a / (n - 1));
                    float ly = before.Y + before.Height * (n == 1 ? 0.3f : 0.1f + 0.6f * a / (n - 1));
                    float top = Math.Min(py, ly), bot = Math.Max(py, ly);
                    float px2 = one ? before.Right - 6 : px(a);
                    if (place == 0 || place == 3 || n == 1)
                    {
                        float tx = before.X + before.Width * (one ? 0.3f : side(a));
                        if (place == 3 && !one)
                        {
                            float mid = n == 1 ? 0.5f : a / (n - 1.0f);
                            float by = before.Y + before.Height * (0.1f + 0.6f * mid);
                            Ck.Line(g, Ac, 1.3f, new PointF(before.X + 6, by), new PointF(tx, py), false);
                            c1(new PointF(tx, py), new PointF(px2, by), true);
                        }
                        else
                        {
                            Ck.Line(g, Ac, 1.3f, new PointF(before.X + 6, top), new PointF(tx, top), false);
                            Ck.Line(g, Ac, 1.3f, new PointF(before.X + 6, bot), new PointF(tx, bot), false);
                            c1(new PointF(tx, ly), new PointF(px2, ly), true);
                        }
                    }
                    else
                    {
                        float mid = n == 1 ? 0.5f : a / (n - 1.0f);
                        float by = before.Y + before.Height * (0.1f + 0.6f * mid);
                        float mx = landX + (before.Right - landX) / 2;
                        Ck.Line(g, Ac, 1.3f, new PointF(before.Right - 6, top), new PointF(mx, top), false);
                        Ck.Line(g, Ac, 1.3f, new PointF(before.Right - 6, bot), new PointF(mx, bot), false);
                        Ck.Line(g, Ac, 1.3f, new PointF(mx, top), new PointF(mx, bot), false);
                        Ck.Line(g, Ac, 1.3f, new PointF(mx, by), new PointF(px2, by), false);
                        c1(new PointF(mx, Middle(top, bot)), new PointF(px2, by), true);
                    }
                    PointF at = link ? new PointF(px2, after.Y + 8) : new PointF(px2, ly);
                    if (link) Ck.Line(g, Ac, 1.3f, new PointF(px2, ly), new PointF(px2, after.Y + 18), false);
                    // When there are more leaders than labels, the last label repeats.
                    TagB(g, Ac, one ? items[0] : items[Math.Min(a, items.Length - 1)], at,
                        0.5f, false, n > 1);
                }
            });
        }

        internal static void ZMarkAxis(Graphics g, RectangleF r, Palette p)
        {
            Zt(delegate
            {
                MarkAxisSettings s = MarkAxisSettings.Current;
                // The settings hold no lists, limit, label rule, zone or range: the drawer's own
                // A-C / 1-3 grid, labels kept as they are, row balloons up the side.
                const int limit = 0, rule = 1, zone = 0, range = 0; const string text = "";
                RectangleF before, after; int cols, rows; float h2, step;
                Ck.Halves(g, r, p, T("3 つの列と 3 つの行", "three columns and three rows"), T("記号と番号をつけた項目", "a graded grid"), out before, out after);
                // Columns default to A..C and rows to 1..3.
                List<string> cs = CsvOrDefaults(null, T("A,B,C", "A,B,C").Split(',').ToList());
                List<string> rw = CsvOrDefaults(null, T("1,2,3", "1,2,3").Split(',').ToList());
                cs = (limit > 0 ? cs.Take(limit) : cs).ToList();
                rw = (limit > 0 ? rw.Take(limit) : rw).ToList();
                // Columns are capped at 10 and rows at 6. An empty list falls back to 3.
                cols = Math.Max(1, Math.Min(10, cs.Count > 0 ? cs.Count : 3));
                rows = Math.Max(1, Math.Min(6, rw.Count > 0 ? rw.Count : 3));
                h2 = before.Height * 0.45f / cols; step = before.Width * 0.8f / Math.Max(rows, 1);
                // The four label rules are: pad with v until there are rows entries, keep the list
                // as it is, prefix each entry with v, or append v. rule 1 keeps the list
                // unchanged.
                Func<string, List<string>, List<string>>[] xf = {
                    (v, defs) => { var w = defs.ToList(); while (w.Count < rows) w.Add(v); return w; },
                    (v, defs) => defs.ToList(),
                    (v, defs) => defs.Select(z => v + z).ToList(),
                    (v, defs) => defs.Append(v).ToList() };
                // The label pool is columns, then rows, then letters up to the larger count, so
                // the defaults give A, B, C, 1, 2, 3, A, B, C.
                var labels = xf[rule](text,
                    cs.Concat(rw).Concat(Enumerable.Range(1, Math.Max(cols, rows))
                        .Select(i2 => ((char)('A' + i2 - 1)).ToString())).ToList());
                int k = 0;
                // next hands out labels in pool order and returns "?" once the pool runs out.
                Func<string> next = () => k < labels.Count ? labels[k++] : "?";
                // The plan grid.
                for (int c2 = 0; c2 < cols; c2++)
                    for (int rw2 = 0; rw2 < rows; rw2++)
                    {
                        // With three columns and three rows the grid uses nine labels, which the
                        // default pool covers exactly.
                        PointF pt = Pt(before, 0.1f + h2 * (c2 + 0.5f), 0.9f - step * (rw2 + 0.5f));
                        Ck.Ring(g, Ac, 1.3f, pt, before.Height * 0.038f, -1f, false);
                        Ck.Caption(g, Ac, next(), pt, 0.5f, null);
                    }
                PointF a0 = Pt(after, 0.05f, 0.85f), a1 = Pt(after, 0.55f, 0.85f), b0 = Pt(after, 0.85f, 0.1f), b1 = Pt(after, 0.85f, 0.76f);
                if (zone == 2)
                {
                    // Radial spokes: column c sits at angle -pi/2 + 2*pi*c/C, its label just
                    // past the end of the spoke.
                    PointF origin = Pt(after, 0.1f, 0.45f), rend = Pt(after, 0.95f, 0.45f);
                    float rmax = Math.Max(1f, after.Width * 0.88f);
                    var rseq = range == 1 ? Enumerable.Range(rows, rows) : Enumerable.Range(1, rows);
                    for (int col = 0; col < cols; col++)
                    {
                        double a = -Math.PI / 2 + 2 * Math.PI * col / cols;
                        PointF dir = new PointF((float)(rend.X - origin.X) * (float)Math.Max(Math.Abs(Math.Cos(a)), 0.25f),
                            (float)(rend.Y - origin.Y) * (float)Math.Max(Math.Abs(Math.Sin(a)), 0.25f));
                        float dm = (float)Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
                        if (dm > 0) dir = new PointF(dir.X / dm * rmax, dir.Y / dm * rmax);
                        Ck.Line(g, Ac, 1.3f, new PointF(origin.X + dir.X * 0.08f, origin.Y + dir.Y * 0.08f), new PointF(origin.X + dir.X, origin.Y + dir.Y), false);
                        Ck.Caption(g, Ac, next(), new PointF(origin.X + dir.X * 1.09f, origin.Y + dir.Y * 1.09f), 0.5f, null);
                    }
                    foreach (int row in rseq)
                    {
                        double q = 0.2 + (row - rseq.First()) / (double)Math.Max(rows - 1, 1) * (rows - 1.2) * 0.62 * rmax;
                        Ck.Ring(g, Ac, 1.3f, new PointF((float)(origin.X + Math.Cos(-Math.PI / 2) * q), (float)(origin.Y + Math.Sin(-Math.PI / 2) * q)), after.Height * 0.03f, -1f, false);
                    }
                }
                else if (zone == 1)
                {
                    Ck.Line(g, Ac, 1.3f, a0 - new SizeF(3, 0), a1, false);
                    foreach (int i in Enumerable.Range(1, cols)) Ck.Ring(g, Ac, 1.3f, Pt(after, 0.1f + 0.45f * (i - 0.5f) / cols, 0.85f), after.Height * 0.03f, -1f, false);
                    Ck.Caption(g, Ac, text, Pt(after, 0.55f, 0.93f), 0.5f, null);
                }
                else
                {
                    // The axis is drawn in the chosen line type: solid, chain or dashed.
                    PointF e0 = Pt(after, 0.1f, 0.1f) - new SizeF(0, 3);
                    // Dash 1 draws a chain line and Dash 2 a dashed line. Other values draw a
                    // solid line.
                    if (s.Dash == 1) ChainB(g, Ac, 1.3f, new[] { e0, b0 }, 1.6f);
                    else Ck.Line(g, Ac, 1.3f, e0, b0, s.Dash == 2);
                    var rs = range == 1 ? Enumerable.Range(rows, rows) : Enumerable.Range(1, rows);
                    // With range 0 the row balloons sit at 0.1, 0.4 and 0.7 of the height for
                    // three rows. Math.Max keeps a single row from dividing by zero.
                    foreach (int i in rs) Ck.Ring(g, Ac, 1.3f, Pt(after, 0.82f, 0.1f + 0.6f * (i + (range == 1 ? 0 : -1)) / Math.Max(rows - 1, 1)), after.Height * 0.03f, -1f, false);
                    Ck.Caption(g, Ac, text, new PointF(after.X + after.Width * 0.85f + 6, after.Y + after.Height * 0.44f), 0, null);
                }
            });
        }

        internal static void ZMarkSymbol(Graphics g, RectangleF r, Palette p)
        {
            Zt(delegate
            {
                MarkSymbolSettings s = MarkSymbolSettings.Current;
                RectangleF before, after;
                Ck.Halves(g, r, p, T("点", "points"), T("記号を置く", "a symbol at each"), out before, out after);
                // Each tuple gives the endpoints (x0, y0, x1, y1) of one sample segment as
                // fractions of the box.
                var pair = new[] { (0.06f, 0.30f, 0.30f, 0.20f), (0.12f, 0.75f, 0.42f, 0.70f),
                    (0.55f, 0.25f, 0.92f, 0.38f), (0.58f, 0.78f, 0.90f, 0.68f) };
                // The symbol size uses ZOff with 30% of the panel height as the object size, and
                // falls back to 5 pixels when no size is set.
                float s2 = ZOff(s.Size, before.Height * 0.30f, 5);
                for (int i2 = 0; i2 < 2; i2++)
                {
                    RectangleF box = i2 == 0 ? before : after;
                    foreach (var d in pair)
                    {
                        PointF a = Pt(box, d.Item1, d.Item2), b2 = Pt(box, d.Item3, d.Item4);
                        Ck.Line(g, i2 == 0 ? Ink(p) : Fa(p), 1.3f, a, b2, false);
                        if (i2 == 0) continue;
                        // At 1 places a symbol at both ends of each segment. Otherwise one symbol
                        // goes at the segment's midpoint.
                        foreach (PointF q in s.At == 1 ? new[] { a, b2 } : new[] { Lerp(a, b2, 0.5f) })
                            ZSymbol(g, s.Shape, q, s2, s.Fill);
                    }
                }
            });
        }

        /// <summary>
        /// Shapes 0 to 5 build a polygon that is then filled if asked and outlined. Shapes 6 and 7,
        /// and any other value, draw a plus or an X from two lines and return early, so they are
        /// never filled.
        /// </summary>
        private static void ZSymbol(Graphics g, int shape, PointF c, float s, bool fill)
        {
            List<PointF> pts;
            // Shape 0 uses 20 vertices to stand in for a circle. The star in shape 5 alternates
            // radii of 1.2s and 0.5s over 10 points, starting at -π/2.
            if (shape == 0) pts = ZNgon(c, s, 20, 0);
            else if (shape == 1) pts = ZNgon(c, s * 1.2f, 4, Math.PI / 4);
            else if (shape == 2) pts = ZNgon(c, s * 1.2f, 4, 0);
            else if (shape == 3) pts = ZNgon(new PointF(c.X, c.Y + s * 0.2f), s * 1.2f, 3, -Math.PI / 2);
            else if (shape == 4) pts = ZNgon(c, s * 1.2f, 3, 0);
            else if (shape == 5) pts = Enumerable.Range(0, 10).Select(i => { double a = -Math.PI / 2 + Math.PI * i / 5; float rr = (i % 2 == 0 ? s * 1.2f : s * 0.5f); return new PointF(c.X + rr * (float)Math.Cos(a), c.Y + rr * (float)Math.Sin(a)); }).ToList();
            else if (shape == 6) { Ck.Line(g, Ac, 1.3f, c.X - s, c.Y, c.X + s, c.Y, false); Ck.Line(g, Ac, 1.3f, c.X, c.Y - s, c.X, c.Y + s, false); return; }
            else { Ck.Line(g, Ac, 1.3f, c.X - s, c.Y - s, c.X + s, c.Y + s, false); Ck.Line(g, Ac, 1.3f, c.X - s, c.Y + s, c.X + s, c.Y - s, false); return; }
            // The fill is drawn first so the outline stays on top of it.
            if (fill) Ck.Fill(g, Ac, pts);
            Ck.Poly(g, Ac, 1.3f, pts, true, false);
        }
    }
}
