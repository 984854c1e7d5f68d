/*
 * Draws before/after illustration panels for solid-modelling operations onto an Eto Graphics
 * surface. Each method splits its rectangle with Ck.Halves, using two captions (Japanese and
 * English) passed through T. It then draws the same scene in both halves, changing only what the
 * operation changes. 3D scenes come from a view built by Ob over a world-space box, and v.P maps
 * world coordinates to screen points. The facet and hang panels read live settings inside
 * try/catch, so drawing still completes with built-in defaults if reading them throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Rhino.Geometry;

namespace Obvitix.Tools.Rhino
{
    internal static partial class Bands
    {
        private static void CShadow(Graphics g, RectangleF r, Palette p)
        {
            RectangleF before, after;
            Ck.Halves(g, r, p, T("オブジェクトと日の向き", "objects and the sun"), T("地面に影の輪郭", "the shadow outline"), out before, out after);
            // Each tuple is one block: footprint corners (x0, y0)–(x1, y1) on the ground, then its
            // height.
            var blocks = new (double, double, double, double, double)[] { (0d, 0d, 0.6, 0.6, 1.1), (0.6, 0.1, 1.4, 0.7, 0.45) };
            foreach (var half in new[] { before, after })
            {
                // Both halves use the same world box, so the blocks land at matching spots left
                // and right.
                Ck.View v = Ob(half, -0.3, -0.2, 0d, 2.3, 1.8, 1.1, 4f);
                Ground(g, v, p, -0.3, -0.2, 2.3, 1.8, 0d);
                foreach (var (x0, y0, x1, y1, h) in blocks)
                    Ck.Solid(g, v, half == before ? Ink(p) : Fa(p), x0, y0, 0d, x1, y1, h, false);
                if (half == before)
                {
                    PointF sun = Pt(half, 0.08f, 0.14f);
                    Ck.Ring(g, Fa(p), 1.3f, sun, 5f, -1f, false);
                    Ck.Arrow(g, Fa(p), 1.3f, new PointF(sun.X + 8f, sun.Y + 5f), new PointF(sun.X + 24f, sun.Y + 16f), 4f);
                }
                else
                {
                    // Each footprint corner is added together with a copy shifted by (0.75h,
                    // 0.85h), which is where the top corner lands when cast along one fixed
                    // direction. For example, corner (0.6, 0.6) of the 1.1-high block gives
                    // (1.425, 1.535). CHull of all points is projected at z = 0 and drawn as one
                    // closed outline.
                    var pts = new List<PointF>();
                    foreach (var (x0, y0, x1, y1, h) in blocks)
                    {
                        foreach (var (cx, cy) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) })
                        {
                            pts.Add(new PointF((float)cx, (float)cy));
                            pts.Add(new PointF((float)(cx + 0.75 * h), (float)(cy + 0.85 * h)));
                        }
                    }
                    Ck.Poly(g, Ac, 1.3f, CHull(pts).Select(q => v.P(q.X, q.Y, 0d)).ToList(), true, false);
                }
            }
        }

        private static void CPunch(Graphics g, RectangleF r, Palette p)
        {
            RectangleF before, after;
            Ck.Halves(g, r, p, T("ソリッドをクリック", "clicks on a solid"), T("丸穴をあける", "round holes punched"), out before, out after);
            // Hole centres on the slab's top face, in world x and y. Rad is the hole radius and
            // thick is the slab's height.
            var spots = new (double, double)[] { (0.6, 0.5), (1.5, 0.95), (2.35, 0.45) };
            double thick = 0.35;
            double rad = 0.2;
            foreach (var half in new[] { before, after })
            {
                Ck.View v = Ob(half, 0d, 0d, 0d, 3d, 1.4, thick, 4f);
                Ck.Solid(g, v, Ink(p), 0d, 0d, 0d, 3d, 1.4, thick, false);
                foreach (var (x, y) in spots)
                {
                    if (half == before)
                    {
                        // The click mark sits on the top face (z = thick), where the hole will
                        // start.
                        Click(g, v.P(x, y, thick), 4f);
                    }
                    else
                    {
                        // The rim is drawn at the top face and again at z = 0, so the hole reads
                        // as going through the slab.
                        Ck.Poly3(g, v, Ac, Rim(x, y, rad, thick), true, false);
                        Ck.Poly(g, Ac, 1.3f, Rim(x, y, rad, 0d).Select(pt => v.P(pt)).ToList(), true, true);
                    }
                }
            }
        }

        private static void CShatter(Graphics g, RectangleF r, Palette p)
        {
            RectangleF before, after;
            Ck.Halves(g, r, p, T("1 つのソリッド", "a solid"), T("平面で割った破片", "flat-cut closed shards"), out before, out after);
            double depth = 0.8;
            Ck.Solid(g, Ob(before, -0.3, 0d, -0.25, 2.3, depth, 1.45, 4f), Ink(p), 0d, 0d, 0d, 2d, depth, 1.2, false);
            Ck.View v = Ob(after, -0.5, 0d, -0.35, 2.5, depth, 1.55, 4f);
            // The solid's front face as a 2D polygon: PointF.X is world x and PointF.Y is world z.
            // Depth along y is added only when drawing.
            var shards = new List<List<PointF>>
            {
                new List<PointF> { new PointF(0f, 0f), new PointF(2f, 0f), new PointF(2f, 1.2f), new PointF(0f, 1.2f) }
            };
            // Two cutting lines, each given by two points in the same x–z plane.
            var cuts = new[]
            {
                (new PointF(0.7f, 0f), new PointF(1.2f, 1.2f)),
                (new PointF(0f, 0.5f), new PointF(2f, 0.8f))
            };
            // Each cut replaces every shard with its pieces on side 1 and side -1 from CClip.
            // Pieces with fewer than three points are dropped. After both cuts there are at most
            // four shards.
            foreach (var (from, to) in cuts)
            {
                var next = new List<List<PointF>>();
                foreach (var shard in shards)
                {
                    foreach (float side in new[] { 1f, -1f })
                    {
                        List<PointF> piece = CClip(shard, from, to, side);
                        if (piece.Count >= 3)
                            next.Add(piece);
                    }
                }
                shards = next;
            }
            foreach (var shard in shards)
            {
                // The vertex average stands in for the centroid. Each shard is pushed away from
                // the face centre (1, 0.6) by 0.45 and 0.5 times that offset. A shard centred at
                // (1.5, 0.9) moves by (0.225, 0.15).
                float cx = shard.Average(t => t.X);
                float cz = shard.Average(t => t.Y);
                float ox = (cx - 1f) * 0.45f;
                float oz = (cz - 0.6f) * 0.5f;
                List<PointF> moved = shard.Select(t => new PointF(t.X + ox, t.Y + oz)).ToList();
                // Shoelace sum, twice the signed area; only its sign is used, to learn the
                // winding.
                float area = 0f;
                for (int k = 0; k < moved.Count; k++)
                {
                    PointF p0 = moved[k];
                    PointF p1 = moved[(k + 1) % moved.Count];
                    area += p0.X * p1.Y - p1.X * p0.Y;
                }
                // Multiplying by the winding sign makes (nx, nz) point outward whichever way the
                // shard winds. For counter-clockwise order, the edge direction (dx, dz) gives the
                // normal (dz, -dx).
                float sign = area >= 0f ? 1 : -1;
                for (int k = 0; k < moved.Count; k++)
                {
                    PointF p0 = moved[k];
                    PointF p1 = moved[(k + 1) % moved.Count];
                    float nx = sign * (p1.Y - p0.Y);
                    float nz = -sign * (p1.X - p0.X);
                    // Edges whose outward normal does not face the viewing direction (0.433, 0.25)
                    // are skipped, so only visible side faces get depth lines.
                    if (nx * 0.433f + nz * 0.25f <= 0.0001f)
                        continue;
                    // A visible edge gets its two depth edges, from y = 0 to y = depth, and its
                    // back edge at y = depth.
                    Ck.Line(g, Ac, 1.3f, v.P(p0.X, 0d, p0.Y), v.P(p0.X, depth, p0.Y), false);
                    Ck.Line(g, Ac, 1.3f, v.P(p1.X, 0d, p1.Y), v.P(p1.X, depth, p1.Y), false);
                    Ck.Line(g, Ac, 1.3f, v.P(p0.X, depth, p0.Y), v.P(p1.X, depth, p1.Y), false);
                }
                // The front face outline is drawn for every shard at y = 0.
                Ck.Poly(g, Ac, 1.3f, moved.Select(t => v.P(t.X, 0d, t.Y)).ToList(), true, false);
            }
        }

        private static void CFacet(Graphics g, RectangleF r, Palette p)
        {
            RectangleF before, after;
            Ck.Halves(g, r, p, T("なめらかなオブジェクト", "a smooth object"), T("平らな面の多面体", "flat facets (low-poly)"), out before, out after);
            PointF c0 = Pt(before, 0.5f, 0.5f);
            float R = before.Height * 0.46f;
            Ck.Ring(g, Ink(p), 1.3f, c0, R, -1f, false);
            Ck.Ring(g, Ink(p), 1.3f, c0, R, R * 0.3f, false);
            PointF c1 = Pt(after, 0.5f, 0.5f);
            Ck.Ring(g, Fa(p), 1.3f, c1, R, -1f, false);
            // Fallback face count used when reading FacetSettings throws.
            int faces = 60;
            try
            {
                faces = FacetSettings.Current.Faces;
            }
            catch
            {
            }
            // Faces below 4 count as 4. The ring count m = round(sqrt(faces) × 0.65) is clamped to
            // 3..18. With 60 faces: sqrt 7.746 × 0.65 = 5.03, so m = 5.
            int m = Math.Max(3, Math.Min(18, (int)Math.Round(Math.Sqrt(Math.Max(4, faces)) * 0.65)));
            // 2m points evenly spaced on the full circle, starting at the top (−π/2).
            List<PointF> outer = Enumerable.Range(0, 2 * m)
                .Select(i => new PointF(
                    c1.X + R * (float)Math.Cos(i * Math.PI / m - Math.PI / 2),
                    c1.Y + R * (float)Math.Sin(i * Math.PI / m - Math.PI / 2)))
                .ToList();
            // m points on a smaller ellipse (0.5R by 0.45R), turned by 0.3 rad so they fall
            // between outer points.
            List<PointF> inner = Enumerable.Range(0, m)
                .Select(i => new PointF(
                    c1.X + 0.5f * R * (float)Math.Cos(i * 2 * Math.PI / m - Math.PI / 2 + 0.3),
                    c1.Y + 0.45f * R * (float)Math.Sin(i * 2 * Math.PI / m - Math.PI / 2 + 0.3)))
                .ToList();
            Ck.Poly(g, Ac, 1.3f, outer, true, false);
            Ck.Poly(g, Ac, 1.3f, inner, true, false);
            // Inner vertex k joins outer 2k and 2k+1, and outer 2k+1 also joins inner k+1. The
            // modulo wraps the last one back to inner 0, closing a ring of triangles.
            for (int k = 0; k < m; k++)
            {
                Ck.Line(g, Ac, 1.3f, outer[2 * k], inner[k], false);
                Ck.Line(g, Ac, 1.3f, outer[2 * k + 1], inner[k], false);
                Ck.Line(g, Ac, 1.3f, outer[2 * k + 1], inner[(k + 1) % m], false);
            }
        }

        private static void CStack(Graphics g, RectangleF r, Palette p)
        {
            RectangleF before, after;
            Ck.Halves(g, r, p, T("ばらばらのオブジェクト", "scattered objects"), T("上へ積み重ねる", "piled one on another"), out before, out after);
            // Two views over one identical box keep both halves at the same scale.
            Ck.View v0 = Ob(before, 0d, 0d, 0d, 3.2, 1.3, 1.25, 4f);
            Ck.View v1 = Ob(after, 0d, 0d, 0d, 3.2, 1.3, 1.25, 4f);
            Ground(g, v0, p, 0d, 0d, 3.2, 1.3, 0d);
            Ground(g, v1, p, 0d, 0d, 3.2, 1.3, 0d);
            Ck.Solid(g, v0, Ink(p), 0.15, 0.2, 0d, 1.15, 1d, 0.4, false);
            Ck.Solid(g, v0, Ink(p), 1.45, 0.15, 0d, 2.05, 0.75, 0.5, false);
            Ck.Solid(g, v0, Ink(p), 2.45, 0.45, 0d, 2.95, 0.95, 0.3, false);
            // The stacked boxes span z 0–0.4, 0.4–0.9 and 0.9–1.2. Each starts where the one below
            // ends, matching the scattered boxes' heights of 0.4, 0.5 and 0.3.
            Ck.Solid(g, v1, Ac, 1.1, 0.2, 0d, 2.1, 1d, 0.4, false);
            Ck.Solid(g, v1, Ac, 1.3, 0.3, 0.4, 1.9, 0.9, 0.9, false);
            Ck.Solid(g, v1, Ac, 1.35, 0.35, 0.9, 1.85, 0.85, 1.2, false);
        }

        private static void CHang(Graphics g, RectangleF r, Palette p)
        {
            RectangleF before, after;
            Ck.Halves(g, r, p, T("上にオブジェクトがある", "something above"), T("触れるまで持ち上げる", "lifted until they hang"), out before, out after);
            foreach (var half in new[] { before, after })
            {
                Ck.View v = Ob(half, 0d, 0d, 0d, 3d, 1d, 1.7, 4f);
                Ground(g, v, p, 0d, 0d, 3d, 1d, 0d);
                // The two overhead slabs have bottoms at z 1.5 and 1.15. These are the ceilings
                // the lifted boxes rise to.
                Ck.Solid(g, v, Fa(p), 0d, 0.2, 1.5, 1.4, 0.8, 1.7, false);
                Ck.Solid(g, v, Fa(p), 1.6, 0.2, 1.15, 3d, 0.8, 1.35, false);
                if (half == before)
                {
                    Ck.Solid(g, v, Ink(p), 0.4, 0.3, 0d, 0.9, 0.7, 0.5, false);
                    Ck.Solid(g, v, Ink(p), 2d, 0.3, 0d, 2.6, 0.7, 0.35, false);
                }
                else
                {
                    // The original resting positions stay visible in Fa as a reference for the
                    // lift.
                    Ck.Solid(g, v, Fa(p), 0.4, 0.3, 0d, 0.9, 0.7, 0.5, false);
                    Ck.Solid(g, v, Fa(p), 2d, 0.3, 0d, 2.6, 0.7, 0.35, false);
                    double gap = 0d;
                    bool cord = false;
                    try
                    {
                        HangSettings s = HangSettings.Current;
                        // The stored gap is divided by NoiseArt.UnitsPerMeter() to bring it into
                        // the drawing's own units. On any exception, gap 0 and no cord are kept.
                        gap = s.Gap / NoiseArt.UnitsPerMeter();
                        cord = s.Cord;
                    }
                    catch
                    {
                    }
                    // Clamped to 0..0.6 so a large or negative setting cannot push boxes through
                    // the slab or the ground.
                    gap = Math.Max(0d, Math.Min(0.6, gap));
                    // Per box: x range, box height, and the bottom of the slab above it.
                    var items = new (double, double, double, double)[] { (0.4, 0.9, 0.5, 1.5), (2d, 2.6, 0.35, 1.15) };
                    foreach (var (x0, x1, height, ceiling) in items)
                    {
                        // A box's top stops gap below its ceiling. With gap 0.1, the first box
                        // spans z 0.9–1.4.
                        double top = ceiling - gap;
                        Ck.Solid(g, v, Ac, x0, 0.3, top - height, x1, 0.7, top, false);
                        Ck.Arrow(g, Ac, 1.3f, v.P(x1 + 0.15, 0.5, height * 0.6), v.P(x1 + 0.15, 0.5, top - height * 0.4), 4f);
                        // The cord is drawn only when enabled and there is a visible gap to span.
                        // It runs from the box's top centre up to the ceiling.
                        if (cord && gap > 0d)
                            Ck.Line(g, Ac, 1.3f, v.P((x0 + x1) / 2d, 0.5, top), v.P((x0 + x1) / 2d, 0.5, ceiling), false);
                    }
                }
            }
        }

        private static void CPack(Graphics g, RectangleF r, Palette p)
        {
            // Axis-aligned rectangle with one corner at the origin, in screen pixels.
            List<PointF> Rc(float w, float h)
            {
                return new List<PointF> { new PointF(0f, 0f), new PointF(w, 0f), new PointF(w, h), new PointF(0f, h) };
            }

            RectangleF before, after;
            Ck.Halves(g, r, p, T("平らな部品", "flat parts"), T("板に詰めて並べる", "nested onto sheets"), out before, out after);
            // Seven part outlines in pixels. The last two repeat the first rectangle and the
            // triangle, so the nesting has duplicates to place.
            var parts = new[]
            {
                Rc(30f, 16f),
                Rc(20f, 20f),
                new List<PointF> { new PointF(0f, 0f), new PointF(28f, 0f), new PointF(0f, 18f) },
                new List<PointF> { new PointF(0f, 0f), new PointF(26f, 0f), new PointF(26f, 8f), new PointF(8f, 8f), new PointF(8f, 20f), new PointF(0f, 20f) },
                Rc(14f, 24f),
                Rc(30f, 16f),
                new List<PointF> { new PointF(0f, 0f), new PointF(28f, 0f), new PointF(0f, 18f) }
            };
            // Index-aligned with parts: fractional position inside the before half and a turn
            // passed to CMove about pivot (10, 8).
            var scatter = new (float u, float v, float turn)[]
            {
                (0.03f, 0.1f, 20f), (0.3f, 0.05f, -15f), (0.62f, 0.12f, 35f), (0.82f, 0.5f, -25f),
                (0.2f, 0.55f, 60f), (0.48f, 0.6f, -8f), (0.75f, 0.02f, 10f)
            };
            for (int k = 0; k < parts.Length; k++)
            {
                PointF at = Pt(before, scatter[k].u, scatter[k].v);
                Ck.Poly(g, Ink(p), 1.3f, CMove(parts[k], at.X, at.Y, scatter[k].turn, new PointF(10f, 8f)), true, false);
            }
            // Two equal sheets fill the after half with a 10-pixel gap between them. Height is
            // capped at 64 and the sheets are centred vertically.
            float sheetW = (after.Width - 10f) / 2f;
            float sheetH = Math.Min(after.Height, 64f);
            var left = new RectangleF(after.X, after.Y + (after.Height - sheetH) / 2f, sheetW, sheetH);
            var right = new RectangleF(left.Right + 10f, left.Y, sheetW, sheetH);
            Ck.Box(g, Fa(p), 1.3f, left, false);
            Ck.Box(g, Fa(p), 1.3f, right, false);
            // Hand-placed pixel offsets from each sheet's corner, index-aligned with parts. CMove
            // gets no turn and a null pivot.
            var places = new (RectangleF sheet, float dx, float dy)[]
            {
                (left, 3f, 3f), (left, 3f, 22f), (left, 34f, 24f), (left, 36f, 3f),
                (left, 66f, 3f), (right, 3f, 3f), (right, 3f, 22f)
            };
            for (int k = 0; k < parts.Length; k++)
            {
                Ck.Poly(g, Ac, 1.3f, CMove(parts[k], places[k].sheet.X + places[k].dx, places[k].sheet.Y + places[k].dy, 0f, null), true, false);
            }
        }

        private static void CRank(Graphics g, RectangleF r, Palette p)
        {
            RectangleF before, after;
            Ck.Halves(g, r, p, T("大きさの違うオブジェクト", "objects of many sizes"), T("大きい順に番号", "ordered 1st, 2nd, 3rd"), out before, out after);
            double[] heights = { 0.7, 1.3, 0.4, 1d };
            Ck.View v0 = Ob(before, 0d, 0d, 0d, 4.3, 0.8, 1.6, 4f);
            Ck.View v1 = Ob(after, 0d, 0d, 0d, 4.3, 0.8, 1.6, 4f);
            for (int i = 0; i < 4; i++)
            {
                double x = 0.1 + i * 1.1;
                Ck.Solid(g, v0, Ink(p), x, 0d, 0d, x + 0.7, 0.8, heights[i], false);
                Ck.Solid(g, v1, Ink(p), x, 0d, 0d, x + 0.7, 0.8, heights[i], false);
                // Rank is one plus the number of strictly taller objects. Heights {0.7, 1.3, 0.4,
                // 1} give 3, 1, 4, 2. Equal heights would share a rank.
                int rank = heights.Count(t => t > heights[i]) + 1;
                // The label is centred over the top face and lifted 14 pixels above it.
                PointF top = v1.P(x + 0.35, 0.4, heights[i]);
                Ck.Caption(g, Ac, rank.ToString(), new PointF(top.X, top.Y - 14f), 0.5f, null);
            }
        }

        private static void CWave(Graphics g, RectangleF r, Palette p)
        {
            RectangleF before, after;
            Ck.Halves(g, r, p, T("まっすぐなオブジェクト", "a straight object"), T("サイン波で変形", "bent by a sine wave"), out before, out after);
            foreach (var half in new[] { before, after })
            {
                // A zero amplitude in the before half lets the same code draw a straight band.
                float A = half == before ? 0f : half.Height * 0.28f;
                float width = half.Height * 0.16f;
                // u·4π gives two full sine periods across u from 0 to 1.
                Func<float, float> mid = u => half.Y + half.Height / 2f + A * (float)Math.Sin(u * 4f * Math.PI);
                Color col = half == before ? Ink(p) : Ac;
                var upper = new List<PointF>();
                var lower = new List<PointF>();
                // 61 samples, k = 0..60, spread over 3%–97% of the half's width.
                for (int k = 0; k <= 60; k++)
                {
                    float u = k / 60f;
                    float x = half.X + half.Width * (0.03f + 0.94f * u);
                    upper.Add(new PointF(x, mid(u) - width / 2f));
                    lower.Add(new PointF(x, mid(u) + width / 2f));
                }
                if (half == after)
                    Ck.Line(g, Fa(p), 1.3f, upper[0].X, half.Y + half.Height / 2f, upper[60].X, half.Y + half.Height / 2f, true);
                Ck.Poly(g, col, half == before ? 1.3f : 1.3f, upper, false, false);
                Ck.Poly(g, col, half == before ? 1.3f : 1.3f, lower, false, false);
                // Cross ticks at every sixth sample give 11 ticks, including both ends.
                for (int k = 0; k <= 60; k += 6)
                    Ck.Line(g, col, 1.3f, upper[k], lower[k], false);
            }
        }

        private static void CShave(Graphics g, RectangleF r, Palette p)
        {
            RectangleF before, after;
            Ck.Halves(g, r, p, T("オブジェクトと切る高さ", "objects and a cut height"), T("上を切り落とす", "everything above cut off"), out before, out after);
            // Each item is an x position and a height. Only heights above cut (1.3 and 1.0) get
            // trimmed.
            var items = new (double, double)[] { (0.1, 1.3), (1.2, 0.6), (2.3, 1d) };
            double cut = 0.85;
            foreach (var half in new[] { before, after })
            {
                Ck.View v = Ob(half, -0.1, 0d, 0d, 3.4, 0.8, 1.35, 4f);
                Ground(g, v, p, -0.1, 0d, 3.4, 0.8, 0d);
                Ck.Line(g, half == before ? Ink(p) : Fa(p), 1.3f, v.P(-0.1, 0d, cut), v.P(3.4, 0d, cut), true);
                foreach (var (x, h) in items)
                {
                    if (half == before)
                    {
                        Ck.Solid(g, v, Ink(p), x, 0.1, 0d, x + 0.7, 0.7, h, false);
                    }
                    else
                    {
                        // The part above the cut is drawn in Fa as removed material, from cut up
                        // to h.
                        if (h > cut)
                            Ck.Solid(g, v, Fa(p), x, 0.1, cut, x + 0.7, 0.7, h, false);
                        // The kept part runs up to min(h, cut). The 0.6-high item stays whole,
                        // while the 1.3-high one ends at 0.85.
                        Ck.Solid(g, v, Ink(p), x, 0.1, 0d, x + 0.7, 0.7, Math.Min(h, cut), false);
                        if (h > cut)
                        {
                            // The new top face left by the cut is outlined in Ac, only for items
                            // that were cut.
                            Ck.Poly3(g, v, Ac, new[]
                            {
                                new Point3d(x, 0.1, cut), new Point3d(x + 0.7, 0.1, cut),
                                new Point3d(x + 0.7, 0.7, cut), new Point3d(x, 0.7, cut)
                            }, true, false);
                        }
                    }
                }
            }
        }

        private static void CSpine(Graphics g, RectangleF r, Palette p)
        {
            RectangleF before, after;
            Ck.Halves(g, r, p, T("閉じた平面形", "closed planar shapes"), T("その中心の線", "the centre line"), out before, out after);
            foreach (var half in new[] { before, after })
            {
                // CUV places four fractional (u, v) points inside the half, and Ck.Smooth turns
                // them into the spine polyline.
                List<PointF> spine = Ck.Smooth(CUV(half, new[] { 0.06f, 0.78f, 0.3f, 0.3f, 0.62f, 0.62f, 0.94f, 0.22f }), 10);
                var left = new List<PointF>();
                var right = new List<PointF>();
                for (int k = 0; k < spine.Count; k++)
                {
                    // Central difference for the tangent. At either end the index is clamped, so
                    // it falls back to a one-sided difference.
                    PointF prev = spine[Math.Max(0, k - 1)];
                    PointF next = spine[Math.Min(spine.Count - 1, k + 1)];
                    float dx = next.X - prev.X;
                    float dy = next.Y - prev.Y;
                    // The tiny addend keeps the division finite if neighbouring points coincide.
                    float len = (float)Math.Sqrt(dx * dx + dy * dy) + 1e-06f;
                    // Half-width grows from 5 at both ends to 10 at the middle following one sine
                    // arch, giving a lens-like outline.
                    float w = 5f + 5f * (float)Math.Sin(Math.PI * k / (spine.Count - 1));
                    // The offsets run along the unit normal (−dy, dx)/len, on opposite sides of
                    // the spine.
                    left.Add(new PointF(spine[k].X - dy / len * w, spine[k].Y + dx / len * w));
                    right.Add(new PointF(spine[k].X + dy / len * w, spine[k].Y - dx / len * w));
                }
                // Reversing the right side lets left followed by right trace one closed loop
                // around the spine.
                right.Reverse();
                Ck.Poly(g, half == before ? Ink(p) : Fa(p), half == before ? 1.3f : 1.3f, left.Concat(right).ToList(), true, false);
                // Only the after half shows the spine itself, drawn as an open polyline.
                if (half == after)
                    Ck.Poly(g, Ac, 1.3f, spine, false, false);
            }
        }
    }
}
