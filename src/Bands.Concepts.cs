/*
 * Draws the concept icons for a set of tools, one static method per tool, and each one pairs the
 * tool's input on the left with its result on the right. Each method wraps its drawing in a Zt
 * call and gets the two rectangles L and Rt from Ck.Halves, along with a Japanese and an English
 * caption. All but ZSelLength then read their tool's current settings object, so the right half
 * follows the values the user has set, such as a radius, a cell size, a formula, a sort order or a
 * comparison. Helpers such as ZUpm, ZHit, ZNgon, ZImage and IsoB turn those settings into
 * icon-sized shapes. The methods keep no fields of their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Eto.Drawing;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Tools' icons. Each icon has two halves: what goes in on the left, what comes out on the right.
    /// </summary>
    static partial class Bands
    {
        // 壁と視点: walls on the left; the area seen from a viewpoint on the right.

        internal static void ZSight(Graphics g, RectangleF r, Palette p)
        {
            Zt(() =>
            {
                SightSettings S = SightSettings.Current;
                Ck.Halves(g, r, p, T("壁と視点", "walls and a viewpoint"), T("見える範囲", "the area seen from it"), out RectangleF L, out RectangleF Rt);
                // Four wall segments as start and end coordinate pairs; the same list is used for
                // both halves so the walls line up left and right.
                var seg = new[] { (.12f, .18f, .45f, .18f), (.62f, .12f, .62f, .55f), (.22f, .72f, .72f, .88f), (.8f, .38f, .95f, .78f) };
                // k 0 draws the left half (walls and eye only); k 1 adds the visible region.
                for (int k = 0; k < 2; k++)
                {
                    RectangleF h = k == 0 ? L : Rt;
                    var wall = seg.Select(w => (Pt(h, w.Item1, w.Item2), Pt(h, w.Item3, w.Item4))).ToList();
                    PointF eye = Pt(h, .42f, .48f);
                    foreach (var w in wall) Ck.Line(g, Ink(p), 1.3f, w.Item1, w.Item2);
                    if (k == 1)
                    {
                        // The half's four borders are added as extra segments so a ray that meets
                        // no wall still stops at the edge of the half.
                        var box = new[] { Pt(h, 0, 0), Pt(h, 1, 0), Pt(h, 1, 1), Pt(h, 0, 1) };
                        var segs = wall.Concat(Enumerable.Range(0, 4).Select(i => (box[i], box[(i + 1) % 4]))).ToList();
                        // A positive Radius is scaled so 10 ZUpm units span the half's width;
                        // Radius 0 or less leaves the reach unlimited. Example: Radius of 5 ZUpm
                        // gives maxR of half the width.
                        double maxR = S.Radius > 0 ? S.Radius * h.Width / (10.0 * ZUpm()) : double.PositiveInfinity;
                        var outline = new List<PointF>();
                        // 144 rays, one every 2.5 degrees; each keeps the smallest distance ZHit
                        // returns over every wall and border, starting from maxR.
                        for (int i = 0; i < 144; i++)
                        {
                            double a = 2 * Math.PI * i / 144, ca = Math.Cos(a), sa = Math.Sin(a);
                            double dist = maxR;
                            foreach (var w in segs) dist = Math.Min(dist, ZHit(eye, ca, sa, w.Item1, w.Item2));
                            // A ray still infinitely long is collapsed onto the eye so the outline
                            // stays finite.
                            if (double.IsInfinity(dist)) dist = 0;
                            outline.Add(new PointF((float)(eye.X + ca * dist), (float)(eye.Y + sa * dist)));
                        }
                        Ck.Poly(g, Ac, 1.3f, outline, true);
                        // The reach ring is drawn only for a finite radius below twice the half's
                        // width.
                        if (!double.IsInfinity(maxR) && maxR < h.Width * 2) Ck.Ring(g, Fa(p), 1.3f, eye, (float)maxR);
                    }
                    Click(g, eye);
                }
            });
        }

        // 閉じた形: an irregular closed outline on the left, and equal cubes following its edge on the right.

        internal static void ZVoxel(Graphics g, RectangleF r, Palette p)
        {
            Zt(() =>
            {
                VoxelSettings S = VoxelSettings.Current;
                Ck.Halves(g, r, p, T("閉じた形", "a closed body"), T("同じ立方体で組み直す", "rebuilt from equal cubes"), out RectangleF L, out RectangleF Rt);
                // rxB and ryB are the blob's horizontal and vertical radii; rxB is capped by both
                // 30% of the width and 60% of the height of the right half.
                float rxB = Math.Min(Rt.Width * .3f, Rt.Height * .6f), ryB = Rt.Height * .42f;
                // 96-point closed outline: an ellipse shifted in phase by .35 radians plus a third
                // harmonic at .38 of each radius, which gives three lobes. The same shape is drawn
                // on the left and over the cells on the right.
                List<PointF> Blob(PointF o)
                {
                    var outline = new List<PointF>();
                    for (int n = 0; n < 96; n++)
                    {
                        double t = 2 * Math.PI * n / 96;
                        outline.Add(new PointF(o.X + (float)(rxB * .95 * Math.Cos(t - .35) + rxB * .38 * Math.Cos(3 * t + .6)),
                            o.Y + (float)(ryB * .95 * Math.Sin(t - .35) + ryB * .38 * Math.Sin(3 * t + .6))));
                    }
                    return outline;
                }
                Ck.Poly(g, Ink(p), 1.3f, Blob(Pt(L, .5f, .5f)), true);
                PointF c = Pt(Rt, .5f, .5f);
                // A positive Size is scaled so 4 ZUpm units span twice rxB; otherwise 20 cells
                // cover that span. Example: Size equal to one ZUpm gives cell = rxB / 2.
                float cell = S.Size > 0 ? (float)(S.Size * 2.0 * rxB / (4.0 * ZUpm())) : 2f * rxB / 20f;
                cell = ZClamp(cell, 3, rxB);
                // Tests the centre of cell (i, j), measured from c, against a polar form of the
                // three-lobed shape with a bound of 1.1 instead of 1, so it approximates the
                // outline rather than matching it point by point.
                bool Inside(int i, int j)
                {
                    float x = (i + .5f) * cell, y = (j + .5f) * cell;
                    double dx = x / (rxB * .95), dy = y / (ryB * .95);
                    return dx * dx + dy * dy <= 1.1 + .38 * Math.Sin(3 * Math.Atan2(y, x) + .6);
                }
                // Index ranges reach one cell past rxB and ryB in each direction, from -ext up to
                // ext - 1.
                int ext = (int)Math.Ceiling(rxB / cell) + 1, exty = (int)Math.Ceiling(ryB / cell) + 1;
                for (int i = -ext; i < ext; i++) for (int j = -exty; j < exty; j++)
                {
                    if (!Inside(i, j)) continue;
                    float x0 = c.X + i * cell, y0 = c.Y + j * cell;
                    // Output 1 draws every inside cell as a box; any other value draws only the
                    // sides facing an outside neighbour, which leaves just the outer boundary of
                    // the cell set.
                    if (S.Output == 1) { Ck.Box(g, Ac, 1.3f, new RectangleF(x0, y0, cell, cell)); continue; }
                    if (!Inside(i, j - 1)) Ck.Line(g, Ac, 1.3f, x0, y0, x0 + cell, y0);
                    if (!Inside(i, j + 1)) Ck.Line(g, Ac, 1.3f, x0, y0 + cell, x0 + cell, y0 + cell);
                    if (!Inside(i - 1, j)) Ck.Line(g, Ac, 1.3f, x0, y0, x0, y0 + cell);
                    if (!Inside(i + 1, j)) Ck.Line(g, Ac, 1.3f, x0 + cell, y0, x0 + cell, y0 + cell);
                }
                // With Keep the original outline is drawn over the cells in ink; otherwise it is
                // drawn in the faint colour with the extra true flag.
                if (S.Keep) Ck.Poly(g, Ink(p), 1.3f, Blob(c), true);
                else Ck.Poly(g, Fa(p), 1.3f, Blob(c), true, true);
            });
        }

        // 式: a formula on the left; its graph as a curve on the right.

        internal static void ZPlot(Graphics g, RectangleF r, Palette p)
        {
            Zt(() =>
            {
                PlotSettings S = PlotSettings.Current;
                Ck.Halves(g, r, p, T("式", "a formula"), T("曲線のグラフ", "its graph as a curve"), out RectangleF L, out RectangleF Rt);
                string src = S.Formula ?? "";
                // Compilation goes through Live.Memo keyed by "ZPlot" and the formula text; a null
                // F from TryCompile marks a formula that did not compile.
                var compiled = Live.Memo("ZPlot", src, () => { string err; var f = PlotFormula.TryCompile(src, out err); return new ZFn { F = f, Err = err }; });
                // Formulas longer than 28 characters are cut to 27 plus "...", so the shown text
                // after "y = " is at most 30 characters.
                string show = "y = " + (src.Length > 28 ? src.Substring(0, 27) + "..." : src);
                Ck.Caption(g, Ink(p), show, new PointF(L.X + L.Width / 2, L.Y + L.Height / 2 - 6));
                // A failed compile or an empty range (From equal to To) shows a question mark
                // instead of a graph.
                if (compiled.F == null || S.To == S.From) { Ck.Caption(g, Fa(p), "?", Pt(Rt, .5f, .4f)); return; }
                // Samples is clamped to 2..400; the loop takes n + 1 points, including both ends
                // of the range.
                int n = Math.Max(2, Math.Min(400, S.Samples));
                // A list of runs starting with one empty run; bad values split the graph into
                // separate curves so no line bridges a gap.
                var pts = new List<List<Point3d>> { new List<Point3d>() };
                for (int i = 0; i <= n; i++)
                {
                    double x = S.From + (S.To - S.From) * i / n;
                    // Any exception from the compiled formula is treated as NaN, that is, a gap.
                    double v; try { v = compiled.F(x); } catch { v = double.NaN; }
                    // NaN, infinity and magnitudes above 1e9 open a new run only if the current
                    // one has points, so a stretch of bad samples yields one empty list, not many.
                    if (double.IsNaN(v) || double.IsInfinity(v) || Math.Abs(v) > 1e9)
                    { if (pts.Last().Count > 0) pts.Add(new List<Point3d>()); continue; }
                    pts.Last().Add(new Point3d(x, v, 0));
                }
                var flat = pts.SelectMany(q => q).ToList();
                // Fewer than two good samples across all runs cannot form a line.
                if (flat.Count < 2) { Ck.Caption(g, Fa(p), "?", Pt(Rt, .5f, .4f)); return; }
                var vw = new Ck.View(false).Fit(Rt, flat, 6f);
                // Example: From -2, To 2 with y = x*x gives ymin 0 and ymax 4, so both the x axis
                // at y 0 and the y axis at x 0 are drawn.
                double ymin = flat.Min(q => q.Y), ymax = flat.Max(q => q.Y);
                // From may exceed To; the axis span uses the ordered pair.
                double x0 = Math.Min(S.From, S.To), x1 = Math.Max(S.From, S.To);
                if (ymin <= 0 && ymax >= 0) Ck.Line(g, Fa(p), 1.3f, vw.P(x0, 0, 0), vw.P(x1, 0, 0));
                if (x0 <= 0 && x1 >= 0) Ck.Line(g, Fa(p), 1.3f, vw.P(0, ymin, 0), vw.P(0, ymax, 0));
                // Runs of a single point are skipped because a polyline needs two points.
                foreach (var curve in pts)
                    if (curve.Count > 1) Ck.Poly(g, Ac, 1.3f, curve.Select(q => vw.P(q)).ToList());
            });
        }

        // 移動: an object moved to the click, whichever of its points is taken as the base.

        internal static void ZMove(Graphics g, RectangleF r, Palette p)
        {
            Zt(() =>
            {
                // A null Anchor falls back to "center"; any value other than "bottom" or "top"
                // also gives a zero offset.
                string anc = MoveSettings.Current.Anchor ?? "center";
                Ck.Halves(g, r, p, T("選んだオブジェクト", "the selection"), T("クリックした所へ", "moved to the click"), out RectangleF L, out RectangleF Rt);
                for (int k = 0; k < 2; k++)
                {
                    RectangleF s = k == 0 ? L : Rt;
                    float w = s.Width * .22f, h = s.Height * .4f;
                    PointF from = Pt(s, .24f, .55f), to = Pt(s, .74f, .5f);
                    // Offset of the base point from the box centre in screen units, where y grows
                    // downward: "bottom" is half the height down, "top" half the height up.
                    float ankOff = anc == "bottom" ? h / 2f : anc == "top" ? -h / 2f : 0f;
                    RectangleF box = new RectangleF(from.X - w / 2, from.Y - h / 2, w, h);
                    // Left half: the original box, its base point as a dot, and the click target.
                    if (k == 0) { Ck.Box(g, Ink(p), 1.3f, box); Ck.Dot(g, Ink(p), new PointF(from.X, from.Y + ankOff), 2.2f); Click(g, to); }
                    else
                    {
                        // Right half: a faint copy of the original box shows where the object was.
                        Ck.Box(g, Fa(p), 1.3f, box, true);
                        var at = new PointF(to.X, to.Y - ankOff); // centre of the moved box, so that its base point lands on the click
                        Ck.Box(g, Ac, 1.3f, new RectangleF(at.X - w / 2, at.Y - h / 2, w, h));
                        // Faint line from the old base point to the click shows the displacement.
                        Ck.Line(g, Fa(p), 1.3f, new PointF(from.X, from.Y + ankOff), to, true);
                        Ck.Pin(g, to);
                    }
                }
            });
        }

        // 輪切り: slice sections on the left, holes at each height on the right.

        internal static void ZSlice(Graphics g, RectangleF r, Palette p) => Zt(() =>
        {
            SliceSettings S = SliceSettings.Current;
            Ck.Halves(g, r, p, T("輪切りの断面", "slice sections"), T("穴を開ける高さで抜く", "holes at each height"), out RectangleF L, out RectangleF Rt);
            // Seven segments forming a closed zigzag; the last one returns to the first point at
            // (.1, .78).
            var seg = new[] { (.1f, .78f, .14f, .2f), (.14f, .2f, .3f, .14f), (.3f, .14f, .4f, .52f), (.4f, .52f, .56f, .82f), (.56f, .82f, .7f, .2f), (.7f, .2f, .92f, .78f), (.92f, .78f, .1f, .78f) };
            // 64 points on an ellipse centred at (.5, .44) in the right half, drawn as the hole
            // and marked at its centre.
            var pring = Ck.ArcPoints(Pt(Rt, .5f, .44f), Rt.Width * .26f, Rt.Height * .2f, 0, Math.PI * 2, 64);
            // The settings hold no start height or step (only Target and KeepLine), so the
            // heights are not drawn one by one: the section and its hole are drawn once.
            foreach (var q in seg) Ck.Line(g, Ink(p), 1.3f, Pt(L, q.Item1, q.Item2), Pt(L, q.Item3, q.Item4));
            // The same outline repeats on the right in the accent colour, lined up with the left.
            foreach (var q in seg) Ck.Line(g, Ac, 1.3f, Pt(Rt, q.Item1, q.Item2), Pt(Rt, q.Item3, q.Item4));
            Ck.Poly(g, Ac, 1.3f, pring);
            Click(g, Pt(Rt, .5f, .44f), 5);
        });

        // 名前が同じもの: tagged shapes above the line and below it, with the ones bearing the picked name marked on the right.

        internal static void ZSelSameName(Graphics g, RectangleF r, Palette p)
        {
            Zt(() =>
            {
                SelSameNameSettings S = SelSameNameSettings.Current;
                Ck.Halves(g, r, p, T("名前つきのオブジェクトを 1 つ選ぶ", "pick a named object"), T("同じ名前を全部選ぶ", "every one of that name"), out RectangleF L, out RectangleF Rt);
                // Names differing in case, spacing, digits and separators, so the marked set shows
                // which ones S.Key maps to the same key.
                string[] tags = { "Tree", "Tree 02", "tree", "Bush", "Tree_3", "TREE" };
                // The first tag plays the picked object; every tag's key is compared with its key.
                string chosen = S.Key(tags[0]) ?? "";
                for (int i = 0; i < tags.Length; i++)
                {
                    // Two rows of three, in columns at .2, .5 and .8; the first three tags go in
                    // the top row.
                    float x = .2f + .3f * (i % 3), y = i < 3 ? .3f : .72f;
                    ZTag(g, tags[i], Pt(L, x, y), i == 0 ? Ac : Ink(p), i == 0 ? 1.3f : 1.3f);
                    // An empty or null key matches nothing, so no tag is marked.
                    bool hit = chosen.Length > 0 && S.Key(tags[i]) == chosen;
                    ZTag(g, tags[i], Pt(Rt, x, y), hit ? Ac : Fa(p), hit ? 1.3f : 1.3f);
                }
            });
        }

        // オブジェクトの長さ順に並べ替え: objects of different lengths on the left, sorted by that length on the right.

        internal static void ZSelLength(Graphics g, RectangleF r, Palette p)
        {
            Zt(() =>
            {
                Ck.Halves(g, r, p, T("長さのつかめる選択", "a scoped selection"), T("長さ順に並べ替える", "sorted by length"), out RectangleF L, out RectangleF Rt);
                // Object q sits at x = .25 + .125q, capped at .86, with f as its vertical
                // position; q 0..4 spans .25 to .75.
                Func<int, float, PointF> pt = (q, f) => Pt(L, Math.Min(.86f, .25f + .125f * q), f);
                // Sample lengths; each object is drawn from len/10 to len/10 + .04 in height, so
                // longer ones sit lower on the screen.
                double[] len = { 6.8, 2.4, 4.6, 1.8, 8.6 };
                for (int q = 0; q < len.Length; q++) ZObj(g, pt(q, (float)(len[q] / 10.0)), pt(q, (float)(len[q] / 10.0 + .04)), Ink(p));
                // Indices sorted by ascending length; for these values the order is 3, 1, 2, 0, 4.
                var ord = Enumerable.Range(0, len.Length).OrderBy(q => len[q]).ToList();
                for (int q = 0; q < ord.Count; q++)
                {
                    int f = ord[q];
                    PointF a = pt(f, (float)(len[f] / 10.0)), b = pt(f, (float)(len[f] / 10.0 + .04));
                    // The object in sorted slot q moves to column q, spaced (r.Right - 28)/12 from
                    // the right half's left edge, and keeps its original heights.
                    float sh = (r.Right - 28) / 12f;
                    ZObj(g, new PointF(Rt.X + q * sh, a.Y), new PointF(Rt.X + q * sh, b.Y), Fa(p));
                }
                PointF org = Pt(Rt, .06f, .86f);
                Ck.Line(g, Fa(p), 1.3f, org, new PointF(Rt.Right - 28, org.Y), true);
            });
        }

        // 1枚の面: a surface on the left, cut into U x V pieces on the right.

        internal static void ZStrip(Graphics g, RectangleF r, Palette p)
        {
            Zt(() =>
            {
                StripSettings S = StripSettings.Current;
                // U and V are clamped to 1..24, so the divisions by U and V below never divide by
                // zero.
                int U = Math.Max(1, Math.Min(24, S.U)), V = Math.Max(1, Math.Min(24, S.V));
                Ck.Halves(g, r, p, T("1 枚のサーフェス", "a surface"), T("U×V の断片に切る", "cut into U x V pieces"), out RectangleF L, out RectangleF Rt);
                for (int k = 0; k < 2; k++)
                {
                    var v = Ob(k == 0 ? L : Rt, 0, 0, 0, 2, 1, .35);
                    // Quad and Seg pass parameter pairs in 0..1 through v.P, so the same patch
                    // coordinates serve both halves.
                    List<PointF> Quad(double u0, double w0, double u1, double w1) => new List<PointF> { v.P(u0, w0), v.P(u1, w0), v.P(u1, w1), v.P(u0, w1) };
                    List<PointF> Seg(double u0, double w0, double u1, double w1) => new List<PointF> { v.P(u0, w0), v.P(u1, w1) };
                    if (k == 0) Ck.Poly(g, Ink(p), 1.3f, Quad(0, 0, 1, 1), true);
                    else
                    {
                        // Output 1 draws the whole surface faintly with a grid over it: U + 1
                        // lines one way and V + 1 lines the other.
                        if (S.Output == 1)
                        {
                            Ck.Poly(g, Fa(p), 1.3f, Quad(0, 0, 1, 1), true);
                            for (int i = 0; i <= U; i++) Ck.Poly(g, Ac, 1.3f, Seg((double)i / U, 0, (double)i / U, 1));
                            for (int j = 0; j <= V; j++) Ck.Poly(g, Ac, 1.3f, Seg(0, (double)j / V, 1, (double)j / V));
                            continue;
                        }
                        // Otherwise each piece is inset by .12 of a cell on every side, leaving
                        // gaps. Example: U = 4 gives cells of .25 and a gap of .03, so piece 0
                        // spans .03 to .22.
                        double gap = .12 / U, gapy = .12 / V;
                        for (int i = 0; i < U; i++) for (int j = 0; j < V; j++)
                                Ck.Poly(g, Ac, 1.3f, Quad((double)i / U + gap, (double)j / V + gapy, (double)(i + 1) / U - gap, (double)(j + 1) / V - gapy), true);
                    }
                }
            });
        }

        // 断面: a rail on the left, and a section square to it at every station on the right.

        internal static void ZTransect(Graphics g, RectangleF r, Palette p)
        {
            Zt(() =>
            {
                TransectSettings S = TransectSettings.Current;
                Ck.Halves(g, r, p, T("オブジェクトとレール", "objects and a rail"), T("レールに直角な断面", "sections square to the rail"), out RectangleF L, out RectangleF Rt);
                var tt = new List<float>();
                // By 1 spaces stations by distance: the rail stands for 10 ZUpm units, and a Step
                // of 0 or less becomes one ZUpm, giving 11 stations at 0, .1, ..., 1.
                if (S.By == 1)
                {
                    double pl = 10.0 * ZUpm(), stp = S.Step > 0 ? S.Step : ZUpm();
                    // The 1e-9 keeps an exact multiple from flooring one short; the cap of 80
                    // limits this to 81 stations.
                    for (int i = 0; i <= (int)Math.Min(80, Math.Floor(pl / stp + 1e-9)); i++) tt.Add((float)(i * stp / pl));
                    // With Ends the last station is forced onto the rail's end when the steps stop
                    // short of it; without Ends, stations at or within .0001 of either end are
                    // dropped.
                    if (S.Ends) { if (tt[tt.Count - 1] < .999f) tt.Add(1); }
                    else tt = tt.Where(q => q > .0001f && q < .9999f).ToList();
                }
                else
                {
                    // By count: Count is clamped to 1..80 and a single station goes at the middle.
                    // Example: Count 3 gives 0, .5, 1 with Ends, and .25, .5, .75 without.
                    int cnt = Math.Max(1, Math.Min(80, S.Count));
                    for (int i = 0; i < cnt; i++)
                        tt.Add(cnt == 1 ? .5f : (S.Ends ? (float)i / (cnt - 1) : (float)(i + 1) / (cnt + 1)));
                }
                for (int k = 0; k < 2; k++)
                {
                    RectangleF s = k == 0 ? L : Rt;
                    var rail = Ck.Smooth(new[] { Pt(s, .04f, .65f), Pt(s, .3f, .35f), Pt(s, .6f, .6f), Pt(s, .96f, .32f) });
                    Ck.Poly(g, k == 0 ? Ink(p) : Fa(p), 1.3f, rail, false);
                    if (k == 0) continue;
                    float halfw = s.Height * .3f;
                    foreach (float t in tt)
                    {
                        // The tangent comes from points .01 either side of t, clamped to 0..1, so
                        // stations at the ends use a one-sided difference.
                        PointF a = Along(rail, t), bb = Along(rail, Math.Max(0, t - .01f)), c = Along(rail, Math.Min(1, t + .01f));
                        float dx = c.X - bb.X, dy = c.Y - bb.Y, l = (float)Math.Sqrt(dx * dx + dy * dy);
                        // Skips a station whose two probe points coincide, since the normalisation
                        // would divide by zero.
                        if (l < .0001f) continue;
                        // Rotating the unit tangent by 90 degrees gives the normal; each section
                        // reaches halfw, 30% of the half's height, on both sides of the rail.
                        float px = -dy / l * halfw, py = dx / l * halfw;
                        Ck.Line(g, Ac, 1.3f, a.X - px, a.Y - py, a.X + px, a.Y + py);
                    }
                }
            });
        }

        // 写真/格子画像: an image on the left, and its halftone of dots on the right.

        internal static void ZPixel(Graphics g, RectangleF r, Palette p)
        {
            Zt(() =>
            {
                PixelSettings S = PixelSettings.Current;
                Ck.Halves(g, r, p, T("1 枚の画像", "an image"), T("網点で描く", "a halftone of dots"), out RectangleF L, out RectangleF Rt);
                // The left half shows the image as three contour levels drawn by IsoB.
                foreach (float lvl in new[] { .2f, .45f, .7f }) IsoB(g, Ink(p), 1.3f, L, (x, y) => ZImage((x - L.X) / L.Width, (y - L.Y) / L.Height), lvl, 3);
                // The right half is split into Cells columns (at least 2), but a cell is never
                // smaller than 3.5 units.
                float cs = Math.Max(3.5f, Rt.Width / Math.Max(2, S.Cells));
                // Pattern 1 staggers rows: the row pitch is .866 of a cell (about the square root
                // of 3 over 2), and odd rows shift half a cell, giving a hexagonal packing.
                bool st = S.Pattern == 1;
                float dy = st ? cs * .866f : cs;
                int ncol = (int)(Rt.Width / cs), nrow = (int)(Rt.Height / dy);
                // Leftover width and height are split evenly so the grid is centred in the half.
                float ox = Rt.X + (Rt.Width - ncol * cs) / 2, oy = Rt.Y + (Rt.Height - nrow * dy) / 2;
                for (int j = 0; j < nrow; j++) for (int i = 0; i < ncol; i++)
                    {
                        float cx = ox + (i + .5f + ((st && j % 2 == 1) ? .5f : 0)) * cs, cy = oy + (j + .5f) * dy;
                        // A shifted odd row can push its last dot past the right edge; those dots
                        // are dropped.
                        if (cx > Rt.Right) continue;
                        float lum = ZImage((cx - Rt.X) / Rt.Width, (cy - Rt.Y) / Rt.Height);
                        if (S.Invert) lum = 1 - lum;
                        // fill is the dot's share of the cell, scaled by Max as a percentage.
                        // Example: lum .5 and Max 80 give fill .4.
                        double fill = lum * S.Max / 100;
                        // Dots under MinDot percent are omitted, and the threshold is never below
                        // .5 percent.
                        if (fill * 100 < Math.Max(.5, S.MinDot)) continue;
                        PointF c = new PointF(cx, cy);
                        List<PointF> shape;
                        // Every radius grows with the square root of fill, so the dot's area
                        // follows the luminance; Shape 1 passes an angle of pi/4 to ZNgon and the
                        // other square passes 0.
                        if (S.Shape == 0) shape = ZNgon(c, cs * (float)Math.Sqrt(fill / Math.PI), 12, 0);
                        else if (S.Shape == 1) shape = ZNgon(c, cs * (float)Math.Sqrt(fill) * .7071f, 4, Math.PI / 4);
                        else shape = ZNgon(c, cs * (float)Math.Sqrt(fill) * .7071f, 4, 0);
                        Ck.Fill(g, Ac, shape);
                    }
            });
        }

        // 輪郭線(ベクタライズ): the image's levels on the left, its outlines at the chosen cuts on the right.

        internal static void ZTrace(Graphics g, RectangleF r, Palette p)
        {
            Zt(() =>
            {
                Ck.Halves(g, r, p, T("1 枚の画像", "an image"), T("輪郭をなぞる", "traced into outlines"), out RectangleF L, out RectangleF Rt);
                // Nine faint levels from .1 to .9 show the image's tones on the left.
                for (int k = 1; k <= 9; k++)
                    IsoB(g, Fa(p), 1.3f, L, (x, y) => ZImage((x - L.X) / L.Width, (y - L.Y) / L.Height), k / 10f, 3);
                TraceSettings S = TraceSettings.Current;
                // Each cut from S.Cuts is drawn at level 1 - cut on the right.
                foreach (double cut in S.Cuts())
                    IsoB(g, Ac, 1.3f, Rt, (x, y) => ZImage((x - Rt.X) / Rt.Width, (y - Rt.Y) / Rt.Height), (float)(1 - cut), 2.5f);
            });
        }

        // 番号テキスト化: marks on the left, numbers on the right in the order the numbers are assigned.

        internal static void ZNumber(Graphics g, RectangleF r, Palette p)
        {
            Zt(() =>
            {
                NumberSettings S = NumberSettings.Current;
                Ck.Halves(g, r, p, T("選択したオブジェクト", "the selection"), T("位置の順に番号", "numbered by position"), out RectangleF L, out RectangleF Rt);
                (float, float)[] at = { (.62f, .25f), (.1f, .75f), (.4f, .2f), (.92f, .22f), (.55f, .78f), (.15f, .28f), (.85f, .72f) };
                var order = Enumerable.Range(0, at.Length);
                // Order 0: the top row (y below .5) before the bottom, each left to right; 1: left
                // to right only; 2: by y, largest first. Any other value keeps the list order.
                switch (S.Order)
                {
                    // For these marks, Order 0 numbers indices 5, 2, 0, 3, then 1, 4, 6.
                    case 0: order = order.OrderBy(i => at[i].Item2 < .5f ? 0 : 1).ThenBy(i => at[i].Item1); break;
                    case 1: order = order.OrderBy(i => at[i].Item1); break;
                    case 2: order = order.OrderByDescending(i => at[i].Item2); break;
                }
                var ord = order.ToList();
                // All boxes are drawn first so the numbers are drawn over them.
                for (int i = 0; i < at.Length; i++)
                {
                    PointF a = Pt(L, at[i].Item1, at[i].Item2), c = Pt(Rt, at[i].Item1, at[i].Item2);
                    Ck.Box(g, Ink(p), 1.3f, new RectangleF(a.X - 7, a.Y - 7, 14, 14));
                    Ck.Box(g, Fa(p), 1.3f, new RectangleF(c.X - 7, c.Y - 7, 14, 14));
                }
                for (int q = 0; q < ord.Count; q++)
                {
                    int i = ord[q];
                    PointF c = Pt(Rt, at[i].Item1, at[i].Item2);
                    // Numbers start at Start and rise by one per place in the order; the addition
                    // is done in long.
                    long v = (long)S.Start + q;
                    // A positive Digits pads with leading zeros up to 12 digits. Example: Prefix
                    // "A", Start 7 and Digits 3 give A007, A008 and so on.
                    string num = S.Prefix + (S.Digits > 0 ? v.ToString(new string('0', Math.Min(12, S.Digits))) : v.ToString());
                    if (S.Dots) DotB(g, p, num, c);
                    else Ck.Caption(g, Ac, num, new PointF(c.X, c.Y - 6));
                }
            });
        }

        // 辺の数で面選択: faces drawn with 3-8 boundary edges on both sides, the matching ones marked on the right.

        internal static void ZSelFaceSides(Graphics g, RectangleF r, Palette p)
        {
            Zt(() =>
            {
                SelFaceSidesSettings S = SelFaceSidesSettings.Current;
                Ck.Halves(g, r, p, T("面の集まり", "faces"), T("辺の数で選ぶ", "picked by edge count"), out RectangleF L, out RectangleF Rt);
                // Edge counts of eight sample faces, with repeats, so one setting can mark several
                // faces.
                int[] sides = { 3, 4, 5, 6, 4, 3, 8, 5 };
                float s = Math.Min(L.Height * .2f, L.Width * .1f);
                for (int i = 0; i < sides.Length; i++)
                {
                    // Two rows of four, in columns at .12, .37, .62 and .87.
                    float x = .12f + .25f * (i % 4), y = i < 4 ? .28f : .72f;
                    int k = sides[i];
                    // Compare 2 marks faces with more sides than Sides, 1 those with fewer, and
                    // any other value exact matches. Example: Sides 4 with Compare 0 marks both
                    // squares.
                    bool hit = S.Compare == 2 ? k > S.Sides : S.Compare == 1 ? k < S.Sides : k == S.Sides;
                    Ck.Poly(g, Ink(p), 1.3f, ZNgon(Pt(L, x, y), s, k, -Math.PI / 2), true);
                    Ck.Poly(g, hit ? Ac : Fa(p), hit ? 1.3f : 1.3f, ZNgon(Pt(Rt, x, y), s, k, -Math.PI / 2), true);
                }
            });
        }

        // 波 / うねる: a straight object on the left, bent into a sine wave on the right.

        internal static void ZWave(Graphics g, RectangleF r, Palette p)
        {
            Zt(() =>
            {
                WaveSettings S = WaveSettings.Current;
                Ck.Halves(g, r, p, T("まっすぐなオブジェクト", "a straight object"), T("サイン波で変形", "bent by a sine wave"), out RectangleF L, out RectangleF Rt);
                // The straight object stands for 4 ZUpm units; k converts model lengths to icon
                // units.
                double len0 = 4 * ZUpm();
                Ck.Line(g, Ink(p), 1.3f, Pt(L, .06f, .5f), Pt(L, .94f, .5f));
                PointF p0 = Pt(Rt, .06f, .5f);
                float len = Rt.Width * .88f;
                double k = len / len0;
                // Amplitude is scaled by k, capped at 42% of the half's height, and keeps its
                // sign, so a negative value flips the wave.
                double amp = Math.Min(Math.Abs(S.Amplitude) * k, Rt.Height * .42) * Math.Sign(S.Amplitude);
                // The scaled wavelength is at least 2 icon units.
                double lam = Math.Max(S.Length * k, 2);
                double ph = S.Phase * Math.PI / 180;
                Ck.Line(g, Fa(p), 1.3f, p0, Pt(Rt, .94f, .5f), true);
                // About 16 samples per wavelength, kept between 60 and 600. Example: len 88 and
                // lam 22 give 4 waves and 64 samples.
                int n = (int)Math.Min(600, Math.Max(60, len / lam * 16));
                Ck.Poly(g, Ac, 1.3f, Enumerable.Range(0, n + 1).Select(i =>
                {
                    double x = len * i / n;
                    // y is subtracted because screen y grows downward, so a positive amplitude
                    // starts the wave upward.
                    return new PointF(p0.X + (float)x, p0.Y - (float)(amp * Math.Sin(2 * Math.PI * x / lam + ph)));
                }).ToList());
            });
        }
    }
}
