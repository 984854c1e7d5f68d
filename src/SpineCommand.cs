/*
 * Turns closed planar curves picked in Rhino into centre-line polylines on a dedicated layer.
 * RunCommand gathers the curves and groups those lying in one plane. It maps each group to world
 * XY, samples it into point loops, hands them to Axis, and maps the returned chains back into the
 * group's plane. Axis triangulates all loop points, keeps the triangles inside the loops and links
 * midpoints of their shared edges into a graph. It then trims short side branches and splits the
 * graph into chains with Branches. Prune and Detail come from SpineSettings.Current and are saved
 * back before any geometry is built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino;

// Spine = 閉じた平面曲線の中心軸 (medial axis) をポリラインとして出力するコマンド。
// 同一平面上の閉じた曲線は一つの輪にまとめ、Delaunay 三角分割から骨格を作り、
// prune 未満の短い枝を剪枝する。

[System.Runtime.InteropServices.Guid("5e8b1d3a-7c42-4f96-9a0e-d2b6c4f81a37")]
public sealed class SpineCommand : Command
{
    private const string LayerName = "○Spine";
    private static readonly Color LayerColor = Color.FromArgb(200, 60, 160);

    public override string EnglishName => "Spine";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Returns Cancel before any prompt when Trial.Allow refuses.
        if (!Trial.Allow(doc)) return Result.Cancel;

        var s = SpineSettings.Current;
        var tol = doc.ModelAbsoluteTolerance;
        // Prune 0 means automatic (twice the sample step, see below); Detail sets the sample step
        // as total ring length divided by Detail.
        var pruneOpt = new OptionDouble(s.Prune, 0.0, double.MaxValue);
        var detailOpt = new OptionInteger(s.Detail, 100, 20000);

        var gc = new GetObject();
        gc.SetCommandPrompt(Obvitix.Kit.Lang.T("閉じた平面曲線を選択 (Prune 0 = 自動)", "Closed planar curves (Prune 0 = Auto)"));
        gc.GeometryFilter = global::Rhino.DocObjects.ObjectType.Curve;
        gc.GeometryAttributeFilter = GeometryAttributeFilter.ClosedCurve;
        gc.EnablePreSelect(true, true);
        gc.SubObjectSelect = false;
        Picks.Keep(gc);
        GetResult gr;
        while (true)
        {
            // Options are cleared and re-added each pass so that, after the settings option is
            // picked, the prompt shows values reloaded from s.
            gc.ClearCommandOptions();
            gc.AddOptionDouble("Prune", ref pruneOpt);
            gc.AddOptionInteger("Detail", ref detailOpt);
            SettingsOption.Add(gc);
            // Accepts one or more objects with no upper limit; an option click returns Option and
            // loops back to the prompt.
            gr = gc.GetMultiple(1, 0);
            if (gr != GetResult.Option) break;
            if (SettingsOption.Picked(gc, EnglishName, mode)) { pruneOpt.CurrentValue = s.Prune; detailOpt.CurrentValue = s.Detail; }
            Picks.Option(gc);
        }
        if (gr != GetResult.Object)
        {
            Picks.Release(gc);
            return Result.Cancel;
        }

        var objs = gc.Objects().Select(o => o.Object()).Where(o => o != null)
            .Distinct().ToArray();
        Picks.Release(gc);
        // Settings are stored only after a successful pick, so cancelling leaves them unchanged.
        s.Prune = pruneOpt.CurrentValue;
        s.Detail = detailOpt.CurrentValue;
        s.Clean(); s.Save();

        // 輪 = (基準平面, [閉じた平面曲線...]) をリストで保持し、
        // 同一平面上の閉じたカーブは同じ輪にマージする。
        var rings = new List<(Plane plan, List<Curve> curves)>();
        int skipped = 0;
        foreach (var o in objs)
        {
            if (!(o.Geometry is Curve cv) || !cv.IsClosed || !cv.TryGetPlane(out Plane pl, tol))
            {
                // 曲線でないもの・開いた曲線・非平面はスキップとして数える
                skipped++;
                continue;
            }
            // A curve joins the first ring whose normal is parallel or antiparallel within 1
            // degree and whose plane passes within 10×tolerance of the curve's plane origin
            // (tolerance 0.01 gives 0.1); it is tested only against the plane of the ring's first
            // curve.
            bool merged = false;
            foreach (var r in rings)
            {
                var cp = r.plan;
                if (cp.Normal.IsParallelTo(pl.Normal, RhinoMath.ToRadians(1.0)) != 0
                    && Math.Abs(cp.DistanceTo(pl.Origin)) <= tol * 10)
                { r.curves.Add(cv); merged = true; break; }
            }
            if (!merged) rings.Add((pl, new List<Curve> { cv }));
        }
        // Empty only when every picked object was skipped.
        if (rings.Count == 0)
        {
            RhinoApp.WriteLine(Obvitix.Kit.Lang.T("Spine: 閉じた平面曲線がない","Spine: no closed planar curves"));
            return Result.Nothing;
        }

        var newIds = new List<Guid>();
        int layer = -1;
        foreach (var (planOrig, ringCurves) in rings)
        {
            // 輪ごとに独立計算し、各輪は自前の基準平面で作業する
            var plan = planOrig;
            // Flips a downward normal upward, so rings facing opposite ways map into XY with the
            // same orientation; vertical planes (Z of 0) are left as they are.
            if (plan.ZAxis.Z < 0) plan.Flip();
            var toXY = Transform.PlaneToPlane(plan, Plane.WorldXY);
            var fromXY = Transform.PlaneToPlane(Plane.WorldXY, plan);

            // XY 空間に下ろしたカーブ (この輪の全カーブ)
            var curves = ringCurves.Select(c => { var cc = c.DuplicateCurve(); cc.Transform(toXY); return cc; }).ToList();
            double span = curves.Sum(c => c.GetLength());
            // Example: curves of total length 200 with Detail 1000 give step 0.2; the 4×tolerance
            // floor keeps tiny rings from sampling below tolerance.
            double step = Math.Max(span / s.Detail, tol * 4);

            // 入力カーブを直接サンプリング
            var lines = new List<List<Point2d>>();
            foreach (var cv in curves)
            {
                var pts = Sample(cv, step);
                // Loops with fewer than 3 points enclose no area and are dropped.
                if (pts.Count >= 3) lines.Add(pts);
            }

            // prune<=0 (自動) は 2×step。
            double prune = s.Prune > 0 ? s.Prune : 2 * step;
            List<List<Point2d>> bones = lines.Count > 0 ? Axis(lines, prune, step) : new List<List<Point2d>>();

            // 空間を戻して出力
            foreach (var bnode in bones)
            {
                var polyOut = new Polyline(bnode.Select(p => new Point3d(p.X, p.Y, 0)));
                // Merges nearly collinear graph nodes within 5% of a step, removing the zigzag
                // from edge midpoints.
                polyOut.ReduceSegments(step * 0.05);
                if (polyOut.Count < 2 || polyOut.Length <= tol) continue;
                var pc = new PolylineCurve(polyOut);
                pc.Transform(fromXY);
                // The layer is looked up or created only when the first polyline is about to be
                // added, so a run with no output leaves layers untouched.
                if (layer < 0) layer = QuickOut.LayerIndex(doc, LayerName, LayerColor);
                var id = doc.Objects.AddCurve(pc, QuickOut.Attr(doc, layer));
                if (id != Guid.Empty) newIds.Add(id);
            }
        }

        string tail = skipped > 0 ? string.Format(Obvitix.Kit.Lang.T(" (非平面・開いた曲線 {0} 本をスキップ)", " ({0} non-planar or open curves skipped)"), skipped) : "";
        RhinoApp.WriteLine(string.Format(Obvitix.Kit.Lang.T("Spine: ポリライン {0} 本 -> {1}{2}", "Spine: {0} polylines on {1}{2}"), newIds.Count, LayerName, tail));
        return newIds.Count > 0 ? SolidKit.Done(doc, newIds) : Result.Nothing;
    }

    // 弧長一様サンプリング。不連続点も必ず点にし、近接した重複点を落とす。
    private static List<Point2d> Sample(Curve c, double step)
    {
        var pts = new List<Point2d>();
        // At least 8 segments, so even very short curves give a usable loop.
        int segs = Math.Max(8, (int)Math.Ceiling(c.GetLength() / step));
        var divPt = c.DivideByCount(segs, true);
        if (divPt == null) return pts;
        var t = new SortedSet<double>(divPt);
        double from = c.Domain.Min;
        // Adds every C1 break (corners) so sharp vertices become exact sample points rather than
        // being cut off between uniform samples.
        while (c.GetNextDiscontinuity(Continuity.C1_locus_continuous, from, c.Domain.Max, out double d))
        {
            t.Add(d);
            from = d;
        }
        const double epsDup = 0.001;
        foreach (var v in t)
        {
            var q = c.PointAt(v);
            var pt = new Point2d(q.X, q.Y);
            // The sorted parameter set can place points almost on top of each other (a corner next
            // to a division point); points within 0.1% of a step of the previous one are skipped.
            if (pts.Count > 0 && pts[pts.Count - 1].DistanceTo(pt) < step * epsDup) continue;
            pts.Add(pt);
        }
        // Removes a trailing point that repeats the start, since EvenOdd already closes each loop
        // from its last point back to its first.
        while (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) < step * epsDup)
            pts.RemoveAt(pts.Count - 1);
        return pts;
    }

    // ---- 中心軸 (medial axis) -------------------------------------------------

    private static List<List<Point2d>> Axis(List<List<Point2d>> rings, double prune, double step)
    {
        // 全リングの点を一つの点集合にまとめて三角分割する。
        var pts = new List<Point2d>();
        foreach (var r in rings) pts.AddRange(r);
        // Triangle indices refer to pts, the concatenation of all loops in order.
        var tris = Delaunay(pts);
        // 重心が偶奇規則で内側にある三角形だけを使う (輪の向きに依存しない)。
        var eo = new EvenOdd(rings);
        // Holes and outer loops are handled alike: a centroid inside two nested loops counts as
        // outside.
        var tri = tris.Where(t => eo.Inside(new Point2d(
            (pts[t.A].X + pts[t.B].X + pts[t.C].X) / 3.0,
            (pts[t.A].Y + pts[t.B].Y + pts[t.C].Y) / 3.0))).ToList();

        // 内部の隣接三角形が共有する辺の中点 = 中心軸ノード。共有辺3つ = 分岐点。
        var edgeUse = new Dictionary<long, int>(PairKey.Eq);
        // Counts how many kept triangles use each edge: 2 means an interior edge that carries a
        // graph node, 1 means a boundary edge.
        foreach (var q in tri) foreach (var e in q.Edges())
        { edgeUse.TryGetValue(e, out int c); edgeUse[e] = c + 1; }

        var nodeOf = new Dictionary<long, int>(PairKey.Eq);
        var nodes = new List<Point2d>();
        var adj = new List<HashSet<int>>();
        // Creates one node per interior edge at its midpoint, reusing it for the second triangle
        // that shares the edge; the key holds the smaller index in its high 32 bits.
        int NodeFor(long k)
        {
            if (nodeOf.TryGetValue(k, out int i)) return i;
            int a = (int)(k >> 32), b = (int)(k & 0xFFFFFFFF);
            nodes.Add(new Point2d((pts[a].X + pts[b].X) / 2, (pts[a].Y + pts[b].Y) / 2));
            return nodeOf[k] = nodes.Count - 1;
        }
        // Grows adj to cover nodes created by NodeFor, since its arguments are evaluated before
        // the call; self-links are ignored.
        void Link(int a, int b)
        {
            while (adj.Count < nodes.Count) adj.Add(new HashSet<int>());
            if (a == b) return;
            adj[a].Add(b); adj[b].Add(a);
        }
        foreach (var q in tri)
        {
            // Triangles with one interior edge are dead ends and those with none are isolated;
            // neither adds links, so the single edge node becomes a branch tip.
            var link = q.Edges().Where(k => edgeUse[k] == 2).ToList();
            if (link.Count == 2) Link(NodeFor(link[0]), NodeFor(link[1]));
            else if (link.Count == 3)
            {
                // 分岐点は三角形の重心に置き、3辺の中点ノードと結ぶ。
                nodes.Add(new Point2d(
                    (pts[q.A].X + pts[q.B].X + pts[q.C].X) / 3.0,
                    (pts[q.A].Y + pts[q.B].Y + pts[q.C].Y) / 3.0));
                int n = nodes.Count - 1;
                foreach (var k in link) Link(n, NodeFor(k));
            }
        }
        while (adj.Count < nodes.Count) adj.Add(new HashSet<int>());

        // ---- 剪枝: 端点 (次数1) から分岐点 (次数3以上) への枝が prune 未満なら、
        //      分岐点ごとに最短の枝を除去する。変化がなくなるまで繰り返す。
        for (int pass = 0; pass < 500; pass++)
        {
            var pruned = new Dictionary<int, (List<int> br, double len)>();
            foreach (var br in Branches(adj))
            {
                int ep = br[0], ec = br[br.Count - 1];
                int degEp = adj[ep].Count, degEc = adj[ec].Count;
                // Only tip-to-junction branches qualify, keyed by the junction; chains between two
                // tips or two junctions are never pruned.
                int endPt = degEp == 1 && degEc >= 3 ? ec : degEc == 1 && degEp >= 3 ? ep : -1;
                if (endPt < 0) continue;
                double len = Len(nodes, br);
                if (len >= prune) continue;
                // Example: a junction with spurs of 0.1 and 0.3 and prune 0.4 loses only the 0.1
                // spur this pass, and the junction drops to degree 2, so the 0.3 spur then becomes
                // part of a longer chain.
                if (!pruned.TryGetValue(endPt, out var cur) || len < cur.len)
                    pruned[endPt] = (br, len);
            }
            if (pruned.Count == 0) break;
            foreach (var bv in pruned.Values)
            {
                var br = bv.br;
                // Only edges are removed; the spur's nodes stay with empty adjacency, and Branches
                // ignores them.
                for (int i = 0; i + 1 < br.Count; i++)
                {
                    adj[br[i]].Remove(br[i + 1]);
                    adj[br[i + 1]].Remove(br[i]);
                }
            }
        }

        var result = new List<List<Point2d>>();
        foreach (var br in Branches(adj))
        {
            if (br.Count < 2) continue;
            result.Add(br.Select(i => nodes[i]).ToList());
        }
        return result;
    }
    
    private static double Len(List<Point2d> nodes, List<int> br)
    {
        // Sums straight distances between consecutive nodes of the chain.
        double L = 0;
        for (int i = 0; i + 1 < br.Count; i++) L += nodes[br[i]].DistanceTo(nodes[br[i + 1]]);
        return L;
    }
    
    // 次数2以外のノードを枝の端とし、分岐のない枝ごとのノード列を返す。
    private static List<List<int>> Branches(List<HashSet<int>> adj)
    {
        // Packs an undirected edge into one key, same layout as Tri.Key, so each edge is walked at
        // most once.
        long Key(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
        var result = new List<List<int>>();
        var used = new HashSet<long>(PairKey.Eq);
        void Walk(int s, int n)
        {
            var bv = new List<int> { s };
            int prev = s, cur = n;
            used.Add(Key(s, n));
            while (true)
            {
                bv.Add(cur);
                // Stops at a tip or junction, or on returning to the start node of a closed loop.
                if (adj[cur].Count != 2 || cur == s) break; // 端点に到達、または輪が閉じた
                int nx = adj[cur].First(x => x != prev);
                // Stops when the next edge was already taken, which ends a cycle entered from its
                // other side.
                if (!used.Add(Key(cur, nx))) break;         // 完了した輪
                prev = cur; cur = nx;
            }
            result.Add(bv);
        }
        for (int i = 0; i < adj.Count; i++)
        {
            // Walks start only at tips and junctions; degree-0 nodes are pruned leftovers.
            if (adj[i].Count == 2) continue; // 枝の途中
            if (adj[i].Count == 0) continue;
            foreach (int n in adj[i])
                if (!used.Contains(Key(i, n))) Walk(i, n);
        }
        // 残りは純粋な輪 (全てのノードが次数2)。任意のノードから辿る。
        for (int i = 0; i < adj.Count; i++)
        {
            // Picks up cycles made only of degree-2 nodes, such as a ring between an outer loop
            // and a hole; their chain starts and ends on the same node.
            if (adj[i].Count != 2) continue;
            foreach (int n in adj[i])
                if (!used.Contains(Key(i, n))) Walk(i, n);
        }
        return result;
    }

    // ---- Bowyer-Watson Delaunay 三角分割 --------------------------------------

    private static Tri Make(List<Point2d> p, int a, int b, int c)
    {
        double ax = p[a].X, ay = p[a].Y, bx = p[b].X, by = p[b].Y, cx = p[c].X, cy = p[c].Y;
        // Twice the signed area term of the circumcentre formula; near zero means the three points
        // are collinear.
        double d = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
        var t = new Tri { A = a, B = b, C = c };
        // For collinear points the circle is centred on a with maximal radius, so any later point
        // in normalized coordinates tests inside and the triangle is replaced at the next
        // insertion.
        if (Math.Abs(d) < 1e-300) { t.X = ax; t.Y = ay; t.R2 = double.MaxValue; return t; }
        double a2 = ax * ax + ay * ay, b2 = bx * bx + by * by, c2 = cx * cx + cy * cy;
        // Standard circumcentre from squared vertex norms; R2 is the squared distance from the
        // centre to a.
        t.X = (a2 * (by - cy) + b2 * (cy - ay) + c2 * (ay - by)) / d;
        t.Y = (a2 * (cx - bx) + b2 * (ax - cx) + c2 * (bx - ax)) / d;
        t.R2 = (ax - t.X) * (ax - t.X) + (ay - t.Y) * (ay - t.Y);
        return t;
    }

    // Delaunay 三角分割。座標を正規化してスーパー三角形で囲み、X 順に点を挿入する。
    // 外接円が掃引線より左に抜けた三角形は確定させる。
    private static List<Tri> Delaunay(List<Point2d> input)
    {
        int n = input.Count;
        double minx = input.Min(q => q.X), miny = input.Min(q => q.Y);
        double maxx = input.Max(q => q.X), maxy = input.Max(q => q.Y);
        double cx = (minx + maxx) / 2, cy = (miny + maxy) / 2;
        // The small addend keeps the division finite when all points coincide; points then fit in
        // roughly ±0.5.
        double span = Math.Max(maxx - minx, maxy - miny) + 1e-9;
        var p = input.Select(q => new Point2d((q.X - cx) / span, (q.Y - cy) / span)).ToList();
        // Super-triangle vertices get indices n, n+1 and n+2, far enough out to enclose every
        // normalized point.
        p.Add(new Point2d(-20, -10)); p.Add(new Point2d(20, -10)); p.Add(new Point2d(0, 20));

        var tri = new List<Tri> { Make(p, n, n + 1, n + 2) };
        var final = new List<Tri>();
        int seq = 1;
        // Points are inserted in X order, then Y, which the sweep-based finalization below relies
        // on.
        foreach (int i in Enumerable.Range(0, n).OrderBy(i => p[i].X).ThenBy(i => p[i].Y))
        {
            double px = p[i].X, py = p[i].Y;
            var edges = new Dictionary<long, (int A, int B, int C)>(PairKey.Eq);
            int keep = 0;
            for (int k = 0; k < tri.Count; k++)
            {
                var t = tri[k];
                double dx = px - t.X, dy = py - t.Y;
                if (dx * dx + dy * dy >= t.R2)
                {
                    // If the point lies right of the circle's centre by at least the radius, the
                    // circle sits wholly left of the sweep line; no later point can fall inside,
                    // so the triangle is finalized and no longer tested.
                    if (dx > 0 && dx * dx >= t.R2) final.Add(t); else tri[keep++] = t;
                    continue;
                }
                // Triangles whose circumcircle contains the point are removed; their edges are
                // counted, and edges seen once form the boundary of the cavity.
                AddEdge(edges, t.A, t.B); AddEdge(edges, t.B, t.C); AddEdge(edges, t.C, t.A);
            }
            // Surviving triangles were compacted to the front by keep; the rest are dropped.
            tri.RemoveRange(keep, tri.Count - keep);
            foreach (var e in edges.Values)
                if (e.C == 1) { var nt = Make(p, e.A, e.B, i); nt.Seq = seq++; tri.Add(nt); }
        }
        final.AddRange(tri);
        final.Sort((s, t) => s.Seq.CompareTo(t.Seq)); // ノードIDを決定論的に
        // Drops every triangle that touches a super-triangle vertex.
        final.RemoveAll(t => t.A >= n || t.B >= n || t.C >= n);
        return final;
    }

    /// <summary>
    /// Keeps the first orientation seen for an edge; the third tuple field is a use count, not a
    /// vertex.
    /// </summary>
    private static void AddEdge(Dictionary<long, (int A, int B, int C)> edges, int a, int b)
    {
        long k = Tri.Key(a, b);
        if (edges.TryGetValue(k, out var e)) edges[k] = (e.A, e.B, e.C + 1);
        else edges[k] = (a, b, 1);
    }

    private struct Tri
    {
        /// <summary>
        /// A, B and C index the normalized point list; X, Y and R2 are the circumcentre and squared
        /// radius.
        /// </summary>
        public int A, B, C, Seq;
        public double X, Y, R2;
        public IEnumerable<long> Edges()
        { yield return Key(A, B); yield return Key(B, C); yield return Key(C, A); }
        public static long Key(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
    }

    // ---- 偶奇規則による点の包含判定 --------------------------------------------
    // 辺を Y 方向のバケットに振り分け、点から +X 方向へのレイが横切る辺の数を数える。

    private sealed class EvenOdd
    {
        /// <summary>
        /// Each bucket lists the loop edges whose Y range overlaps one horizontal slab of height h.
        /// </summary>
        private readonly List<(Point2d A, Point2d B)>[] bucket;
        private readonly double y0, h;
        private readonly int nb;
        public EvenOdd(List<List<Point2d>> rings)
        {
            double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
            int n = 0;
            foreach (var r in rings) foreach (var v in r) { lo = Math.Min(lo, v.Y); hi = Math.Max(hi, v.Y); n++; }
            y0 = lo;
            // One bucket per two vertices, from 1 up to 65536; 400 points give 200 buckets.
            nb = Math.Max(1, Math.Min(65536, n / 2));
            h = (hi - lo) / nb;
            // With zero height (all points at one Y) nb is 0 and Inside always returns false.
            if (!(h > 0)) { nb = 0; return; }
            bucket = new List<(Point2d, Point2d)>[nb];
            foreach (var r in rings)
            {
                int m = r.Count;
                int j = m - 1;
                // j trails i, so the closing edge from the last point to the first is included.
                for (int i = 0; i < m; j = i++)
                {
                    var p = r[i]; var q = r[j];
                    // Horizontal edges never cross a horizontal ray and are skipped.
                    if (p.Y == q.Y) continue;
                    int b1 = Idx(Math.Min(p.Y, q.Y)), b2 = Idx(Math.Max(p.Y, q.Y));
                    for (int b = b1; b <= b2; b++) (bucket[b] ??= new()).Add((p, q));
                }
            }
        }
        /// <summary>
        /// Clamps to 0..nb-1; the !(t &gt; 0) form also sends NaN to bucket 0.
        /// </summary>
        private int Idx(double y) { double t = (y - y0) / h; return !(t > 0) ? 0 : t >= nb ? nb - 1 : (int)t; }
        public bool Inside(Point2d p)
        {
            if (nb == 0) return false;
            var edges = bucket[Idx(p.Y)];
            if (edges is null) return false;
            bool io = false;
            foreach (var (a, b) in edges)
                if (a.Y > p.Y != b.Y > p.Y && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) io = !io;
            return io;
        }
    }

    // long キー用の比較器 (乗算ハッシュの上位ビットを使う)。
    private sealed class PairKey : IEqualityComparer<long>
    {
        public static readonly PairKey Eq = new();
        public bool Equals(long a, long b) => a == b;
        /// <summary>
        /// The multiply wraps unchecked; keeping bits 32 to 63 of the product lets both packed
        /// indices affect the hash.
        /// </summary>
        public int GetHashCode(long k) => (int)((k * unchecked((long)0x9E3779B97F4A7C15)) >> 32);
    }
}
