/*
 * Turns an image into closed polylines by splitting its grey values at one or more thresholds; the
 * image is either a picked picture surface or a file read after pressing Enter. The prompt loop
 * stores every option change in TraceSettings.Current; ImageSource then fixes the image, and
 * LiveTune previews LiveJob results while sliders edit the same settings. After the preview is
 * accepted, the outlines are rebuilt at the final settings and added with progress and
 * cancellation. Contours runs marching squares on the grey grid, Simplify thins each ring, and
 * Area drops tiny ones. TracePage edits the same settings object.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino;

/// <summary>
/// なぞる: ピクチャやファイルの画像を濃淡のしきい値で分け、境を閉じたポリラインにする。間引いて点を減らし、段階ごとに輪郭を作る
/// </summary>
[System.Runtime.InteropServices.Guid("9683582d-4f8c-45e5-aff7-fd71d1698633")]
public sealed class TraceCommand : Command
{
    public override string EnglishName => "Trace";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Stops before any prompt when Trial.Allow refuses this document.
        if (!Trial.Allow(doc)) return Result.Cancel;
        var set = TraceSettings.Current;

        // なぞるピクチャを選ぶ (Enter でファイルから)
        var pick = new GetObject();
        pick.EnablePreSelect(true, true);
        pick.SubObjectSelect = true;
        pick.GeometryFilter = ObjectType.Surface;
        // Accepting nothing makes Enter return GetResult.Nothing, which ImageSource.Get treats as
        // the file route.
        pick.AcceptNothing(true);
        Picks.Keep(pick);

        GetResult gr;
        for (;;)
        {
            // Options are rebuilt from the settings on each pass, so a value changed on the
            // previous pass shows as the new default.
            var detail = new OptionInteger(set.Detail, 16, 2000);
            var levels = new OptionInteger(set.Levels, 1, 8);
            var threshold = new OptionInteger(set.Threshold, 1, 99);
            var simplify = new OptionDouble(set.Simplify, 0, 10);
            var width = new OptionDouble(set.Width, 1e-6, 1e9);

            pick.ClearCommandOptions();
            pick.SetCommandPrompt(Lang.T("なぞる画像 (ピクチャ) を選択 (Enter = ファイルから)", "Picture to trace (Enter = from a file)"));
            pick.AddOptionInteger("Detail", ref detail, Lang.T("長辺の画素数", "Pixels on the long side"));
            pick.AddOptionInteger("Levels", ref levels, Lang.T("段階 (1 = しきい値で 1 本)", "Levels (1 = one outline at Threshold)"));
            pick.AddOptionInteger("Threshold", ref threshold, Lang.T("しきい値 % (これより暗いと内側)", "Threshold % (darker is inside)"));
            pick.AddOptionDouble("Simplify", ref simplify, Lang.T("間引き (画素)", "Simplify (pixels)"));
            pick.AddOptionDouble("Width", ref width, Lang.T("ファイルの画像の幅", "Width of an image from a file"));
            SettingsOption.Add(pick);

            gr = pick.Get();
            // Values are copied back and saved after every Get, whatever it returned, so an option
            // change persists even if the command is then cancelled.
            set.Detail = detail.CurrentValue;
            set.Levels = levels.CurrentValue;
            set.Threshold = threshold.CurrentValue;
            set.Simplify = simplify.CurrentValue;
            set.Width = width.CurrentValue;
            set.Clean();
            set.Save();

            if (gr != GetResult.Option) break;
            SettingsOption.Picked(pick, EnglishName, mode);
            // After an option is chosen, preselection is turned off so the next Get waits for an
            // explicit pick.
            pick.EnablePreSelect(false, true);
            Picks.Option(pick);
        }
        // Only a picked object or Enter continue; Release runs on both paths.
        if (gr != GetResult.Object && gr != GetResult.Nothing) { Picks.Release(pick); return Result.Cancel; }
        Picks.Release(pick);

        // 画像を決める (ピクチャか、ファイルから)
        var src = ImageSource.Get(doc, pick, gr, set.Width);
        if (src == null) return Result.Cancel;

        // 何段にすると何本の線になるかを、窓を開いたまま見ながら決める
        var tol0 = doc.ModelAbsoluteTolerance * 0.01;
        // The lock guards the cached grey image that preview jobs share; cachedAt holds the Detail
        // it was loaded at, and -1 forces the first load.
        var gate = new object();
        int cachedAt = -1; Gray cached = null;
        LiveJob Job()
        {
            // Each job works on its own copy of the settings, so slider moves during a job do not
            // change the values it uses.
            var s = LiveTune.Copy(set);
            s.Clean();
            return new LiveJob(ct =>
            {
                Gray im;
                lock (gate)
                {
                    // The image is reloaded only when Detail differs from the cached one; Levels,
                    // Threshold or Simplify changes reuse it.
                    if (cachedAt != s.Detail) { cached = Gray.Load(src.Path, s.Detail); cachedAt = s.Detail; }
                    im = cached;
                }
                var shapes = new List<GeometryBase>();
                if (im == null) return shapes;

                foreach (var t in s.Cuts())
                    foreach (var ring in Contours(im, t))
                    {
                        // On cancellation the shapes built so far are returned rather than an
                        // error.
                        if (ct.IsCancellationRequested) return shapes;
                        var p = Simplify(ring, s.Simplify);
                        if (p.Count < 3 || Math.Abs(Area(p)) < 2) continue;
                        // 画素の座標を、置いたピクチャの上の点になおす
                        var pl = new Polyline(p.Select(q => src.Map(Clamp(q.X / im.W), Clamp(1.0 - q.Y / im.H))));
                        // Closing the ring with its first point comes before removing short
                        // segments, so the closing segment is checked too.
                        pl.Add(pl[0]); pl.DeleteShortSegments(tol0);
                        // A closed ring needs at least three distinct points plus the repeated
                        // start, hence fewer than 4 is skipped.
                        if (pl.Count < 4 || !pl.IsClosed) continue;
                        shapes.Add(new PolylineCurve(pl));
                    }
                return shapes;
            });
        }
        // Each slider writes straight into set, rounding for integer fields; LiveTune.Run builds
        // jobs from these values through Job.
        Knobs Kn(Knobs k) => k.Slider(Lang.T("段階", "Levels"), 1, 8, false, () => set.Levels, x => set.Levels = (int)Math.Round(x), x => ((int)Math.Round(x)).ToString())
                              .Slider(Lang.T("しきい値 %", "Threshold %"), 1, 99, false, () => set.Threshold, x => set.Threshold = (int)Math.Round(x), x => ((int)Math.Round(x)).ToString())
                              .Slider(Lang.T("細かさ (画素)", "Detail (px)"), 16, 2000, true, () => set.Detail, x => set.Detail = (int)Math.Round(x), x => ((int)Math.Round(x)).ToString())
                              .Slider(Lang.T("間引き (画素)", "Simplify (px)"), 0, 10, false, () => set.Simplify, x => set.Simplify = x, x => x.ToString("0.0"));
        // Returning false from the preview cancels the command without adding geometry.
        if (!LiveTune.Run(doc, mode, "Trace", set, Kn, Job, null)) return Result.Cancel;
        set.Clean();
        set.Save();

        // 決めた値で輪郭を作り直して足す
        var img = Gray.Load(src.Path, set.Detail);
        if (img == null) { RhinoApp.WriteLine(Lang.T("Trace: 画像を読めない", "Trace: cannot read the image")); return Result.Failure; }

        var rings = new List<Polyline>();
        var cuts = set.Cuts();
        bool stopped = false;
        // One progress step per threshold cut; cancellation is checked after each step, before
        // that cut is traced.
        using (var prog = Progress.Start("Trace", cuts.Length, true))
            foreach (var t in cuts)
            {
                prog.Step(1);
                if (prog.Cancelled) { stopped = true; break; }
                foreach (var ring in Contours(img, t))
                {
                    var p = Simplify(ring, set.Simplify);
                    if (p.Count < 3 || Math.Abs(Area(p)) < 2) continue;  // ごく小さい輪は線にしない
                    // 画素の座標を、置いたピクチャの上の点になおす
                    var pl = new Polyline(p.Select(q => src.Map(Clamp(q.X / img.W), Clamp(1.0 - q.Y / img.H))));
                    pl.Add(pl[0]);
                    pl.DeleteShortSegments(doc.ModelAbsoluteTolerance * 0.01);
                    if (pl.Count < 4 || !pl.IsClosed) continue;
                    rings.Add(pl);
                }
            }
        if (stopped) return Progress.CancelResult(EnglishName);
        if (rings.Count == 0) { RhinoApp.WriteLine(Lang.T("Trace: 輪郭が見つからない (しきい値を変えてみる)", "Trace: no outlines (try another Threshold)")); return Result.Nothing; }

        doc.Objects.UnselectAll();
        // Redraw is switched off while many polylines are added; the finally block turns it back
        // on even if adding throws.
        doc.Views.RedrawEnabled = false;
        int n = 0;
        var made = new List<System.Guid>();
        try
        {
            using (var prog = Progress.Start("Trace", rings.Count, true))
                foreach (var pl in rings)
                {
                    prog.Step(1);
                    if (prog.Cancelled) { stopped = true; break; }
                    var id = doc.Objects.AddPolyline(pl);
                    // A failed add is skipped, so n counts only objects actually added and
                    // selected.
                    if (id == System.Guid.Empty) continue;
                    made.Add(id);
                    doc.Objects.Select(id);
                    n++;
                }
            // 止めたときは、ほどけたままの線を残さない
            if (stopped) doc.Objects.Delete(made, true);
        }
        finally { doc.Views.RedrawEnabled = true; doc.Views.Redraw(); }
        if (stopped) return Progress.CancelResult(EnglishName);

        // With one level the report names the threshold percent, otherwise the number of levels.
        var how = set.Levels == 1 ? set.Threshold + "%" : set.Levels + Lang.T(" 段階", " levels");
        RhinoApp.WriteLine(string.Format(Lang.T("Trace: 輪郭 {0} 本 ({1} x {2} 画素、{3})", "Trace: {0} outline(s) ({1} x {2} px, {3})"),
            n, img.W, img.H, how));
        // Reports Nothing when every add failed.
        return n > 0 ? Result.Success : Result.Nothing;
    }

    /// <summary>
    /// Pins a normalised coordinate to 0..1; ring points next to the padded border fall half a
    /// pixel outside the image, for example -0.5 / W.
    /// </summary>
    static double Clamp(double t) => t <= 0 ? 0 : t >= 1 ? 1 : t;

    // ===== 輪郭線 =====
    // 画素の角に色を当てて、境 (しきい値と交わる線) を、繋がった輪にして取り出す
    // 画素の角を縦横 1 ずつ広げて周りに白の 1 画素を足し、端の輪も境になるようにしてから数える
    internal static List<List<Point2d>> Contours(Gray img, double cut)
    {
        // The grid is padded by one corner on every side; the outside value 1 counts as outside
        // for any cut up to 1, so rings touching the image edge still close.
        int W = img.W + 2, H = img.H + 2;
        // 点は id で引く (int の組を 1 つの int にまとめず long にするのは、画像の大きさの加減で id が int に収まらない幅を取れるようにするため)
        var pts = new Dictionary<long, Point2d>();

        // 外を白にした画素で、角の値を縦横 1 ずつずらして置く
        float G(int x, int y) => x < 1 || y < 1 || x > W - 2 || y > H - 2 ? 1f : img[x - 1, y - 1];

        // 値が cut より暗い所を内側とする
        bool In(int x, int y) => G(x, y) < cut;
        // Each grid edge gets a unique id: twice its corner index, plus 1 for a vertical edge, so
        // the low bit gives the direction.
        long Hz(int x, int y) => (y * (long)W + x) * 2;          // 横 x..x+1、高さ y の線
        long Vt(int x, int y) => (y * (long)W + x) * 2 + 1;      // 位置 x、高さ y..y+1 の線

        // 切り口の位置、値が上がっていく向きに数える
        Point2d Cross(long id)
        {
            if (pts.TryGetValue(id, out var v0)) return v0;
            // Undoes the id: k is the corner index, split back into x and y by the padded width.
            long k = id >> 1;
            int x = (int)(k % W), y = (int)(k / W);
            bool horizontal = (id & 1) == 0;     // (x,y) と (x+1,y) を結ぶ線
            double a = G(x, y), b = horizontal ? G(x + 1, y) : G(x, y + 1);
            // Linear interpolation of where cut lies between the two corner values, e.g. a = 0.2,
            // b = 0.8, cut = 0.5 gives s = 0.5; equal values fall back to the midpoint.
            double s = Math.Abs(b - a) < 1e-9 ? 0.5 : Math.Max(0.0, Math.Min(1.0, (cut - a) / (b - a)));
            // Subtracting 0.5 maps padded corner x to pixel x - 1 at its centre, so coordinates
            // run in image pixels with centres at i + 0.5.
            var v = horizontal ? new Point2d(x + s - 0.5, y - 0.5) : new Point2d(x - 0.5, y + s - 0.5);
            pts[id] = v;
            return v;
        }

        var segs = new List<(long a, long b)>();
        for (int y = 0; y < H - 1; y++)
            for (int x = 0; x < W - 1; x++)
            {
                // 四隅のどれが内側かを調べる
                int f = (In(x, y) ? 8 : 0) | (In(x + 1, y) ? 4 : 0) | (In(x + 1, y + 1) ? 2 : 0) | (In(x, y + 1) ? 1 : 0);
                if (f == 0 || f == 15) continue;
                long b = Hz(x, y), r = Vt(x + 1, y), t = Hz(x, y + 1), l = Vt(x, y);
                // For the two saddle cases, the average of the four corners decides which diagonal
                // pair is joined.
                bool c = (G(x, y) + G(x + 1, y) + G(x + 1, y + 1) + G(x, y + 1)) / 4 < cut;
                switch (f)
                {
                    // Each pattern and its complement cross the same two edges, e.g. f = 1 (only
                    // (x,y+1) inside) crosses the left and top edges.
                    case 1: case 14: segs.Add((l, t)); break;
                    case 2: case 13: segs.Add((t, r)); break;
                    case 3: case 12: segs.Add((l, r)); break;
                    case 4: case 11: segs.Add((b, r)); break;
                    case 6: case 9: segs.Add((b, t)); break;
                    case 7: case 8: segs.Add((b, l)); break;
                    // With a dark centre the segments cut off the two outside corners, so the
                    // inside corners stay connected; otherwise the inside corners are cut off.
                    case 5: if (c) { segs.Add((b, l)); segs.Add((t, r)); } else { segs.Add((b, r)); segs.Add((l, t)); } break;
                    case 10: if (c) { segs.Add((b, r)); segs.Add((l, t)); } else { segs.Add((b, l)); segs.Add((t, r)); } break;
                }
            }

        // 線の端を入口にして、隣の端へと辿って輪にする
        var byend = new Dictionary<long, List<int>>();
        for (int i = 0; i < segs.Count; i++)
            foreach (var q in new[] { segs[i].a, segs[i].b })
            {
                // Edges inside the grid are shared by two cells, so each list usually holds two
                // segment indices.
                if (!byend.TryGetValue(q, out var l)) byend[q] = l = new List<int>(2);
                l.Add(i);
            }

        var used = new bool[segs.Count];
        var rings = new List<List<Point2d>>();
        for (int i = 0; i < segs.Count; i++)
        {
            if (used[i]) continue;
            var ring = new List<Point2d>();
            // A ring starts from an unused segment and follows unused segments through shared edge
            // ids until it returns to start.
            long start = segs[i].a, prev = segs[i].b;
            used[i] = true;
            ring.Add(Cross(start));
            while (prev != start)
            {
                ring.Add(Cross(prev));
                int nx = -1;
                foreach (var j in byend[prev]) if (!used[j]) { nx = j; break; }
                // A dead end ends the walk with an open chain; its points are still kept if there
                // are at least three.
                if (nx < 0) break;
                used[nx] = true;
                prev = segs[nx].a == prev ? segs[nx].b : segs[nx].a;
            }
            if (ring.Count >= 3) rings.Add(ring);
        }
        return rings;
    }

    // 輪郭を間引く。始点と、始点から最も遠い点で 2 つに分け、それぞれを Douglas-Peucker で間引く
    internal static List<Point2d> Simplify(List<Point2d> ring, double tol)
    {
        // A zero tolerance, or a ring of three points or fewer, is returned as the same list.
        if (tol <= 0 || ring.Count < 4) return ring;
        // 始点から最も遠い点
        int far = 0; double fd = -1;
        // fd starts below zero, so far is at least 1 and both halves hold two or more points.
        for (int i = 1; i < ring.Count; i++)
        {
            double d = ring[i].DistanceTo(ring[0]);
            if (d > fd) { fd = d; far = i; }
        }
        var ring2 = ring.Take(far + 1).ToList();
        var rest = ring.Skip(far).Concat(new[] { ring[0] }).ToList();   // 戻り点は取り除かない
        // Splitting at the farthest point gives each half distinct ends; a whole ring passed to Dp
        // would start and end at the same point.
        var simp = Dp(ring2, tol);
        var simp2 = Dp(rest, tol);
        // The far point ends the first half and starts the second, so one copy is removed; the
        // second half's closing start point is also left off.
        simp.RemoveAt(simp.Count - 1);
        simp.AddRange(simp2.Take(simp2.Count - 1));
        return simp;
    }

    static List<Point2d> Dp(List<Point2d> p, double tol)
    {
        // Iterative Douglas-Peucker: only the end points start as kept.
        var keep = new bool[p.Count]; keep[0] = keep[p.Count - 1] = true;
        var stack = new Stack<(int, int)>(); stack.Push((0, p.Count - 1));
        while (stack.Count > 0)
        {
            var (a, b) = stack.Pop();
            double dx = p[b].X - p[a].X, dy = p[b].Y - p[a].Y, len = Math.Sqrt(dx * dx + dy * dy);
            // Starting best at tol means only a point strictly farther than tol splits the span;
            // e.g. (0,0),(1,0.3),(2,0) keeps the middle point at tol 0.2 but not at 0.5.
            int idx = -1; double best = tol;
            for (int i = a + 1; i < b; i++)
            {
                // When the span's ends coincide, distance to the end point replaces distance to
                // the line.
                double d = len < 1e-12 ? p[i].DistanceTo(p[a]) : Math.Abs((p[i].X - p[a].X) * dy - (p[i].Y - p[a].Y) * dx) / len;
                if (d > best) { best = d; idx = i; }
            }
            if (idx >= 0) { keep[idx] = true; stack.Push((a, idx)); stack.Push((idx, b)); }
        }
        return p.Where((q, i) => keep[i]).ToList();
    }

    /// <summary>
    /// Shoelace area in square pixels; its sign follows the winding, which the ring walk does not
    /// fix, so callers use its absolute value, dropping rings under 2 square pixels such as a 1 x 1
    /// square.
    /// </summary>
    internal static double Area(List<Point2d> p)
    {
        double a = 0;
        for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) a += p[j].X * p[i].Y - p[i].X * p[j].Y;
        return a / 2;
    }
}

/// <summary>Trace のページ。絵でどう変わるかを見せる</summary>
public sealed class TracePage : SettingsPage
{
    public override string Title => T("Trace 設定", "Trace Settings");

    /// <summary>
    /// The radio grid offers Levels 1 to 4, though the command accepts up to 8.
    /// </summary>
    RadioGrid levels;
    NumberPick detail, threshold, simplify, width;

    public override void Concept(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p) =>
        Bands.ZTrace(g, r, p);

    protected override Eto.Forms.Control Create()
    {
        levels = Pick(new[] { "1", "2", "3", "4" },
            new[] { T("しきい値より暗いところの輪郭", "the outline of everything darker than Threshold"),
                    T("濃淡 2 段", "two grey steps"), T("濃淡 3 段", "three grey steps"), T("濃淡 4 段", "four grey steps") }, 0, null)
            .Pictures(Thumbs.TraceLevels, 0);
        detail = Number(new double[] { 100, 300, 600, 1200 }, null, 16, 2000, true, 70);
        threshold = Number(new double[] { 25, 50, 75 }, null, 1, 99, true, 70);
        simplify = Number(new[] { 0, 0.5, 1, 2 }, null, 0, 10, false, 70);
        width = Number(new double[] { 100, 1000, 10000 }, null, 1e-6, 1e9, false, 70);
        var b = Body();
        b.Rows.Add(new Eto.Forms.TableRow(Caption(T("段階", "Levels")), levels));
        b.Rows.Add(new Eto.Forms.TableRow(Caption(T("しきい値 %", "Threshold %")), threshold));
        b.Rows.Add(new Eto.Forms.TableRow(null, Note(T("段階 1 のとき、これより暗いところを囲む", "with Levels 1, everything darker than this is outlined"))));
        b.Rows.Add(new Eto.Forms.TableRow(Caption(T("細かさ (画素)", "Detail (px)")), detail));
        b.Rows.Add(new Eto.Forms.TableRow(Caption(T("間引き (画素)", "Simplify (px)")), simplify));
        b.Rows.Add(new Eto.Forms.TableRow(Caption(T("ファイルの幅", "Width (file)")), width));
        b.Rows.Add(new Eto.Forms.TableRow(null, Note(T("ピクチャを選ぶとその上に、Enter で画像ファイルを選ぶと作業平面に置きます",
            "pick a picture to trace onto it, or press Enter to choose an image file laid on the CPlane"))));
        return b;
    }
    protected override void Fill()
    {
        var t = TraceSettings.Current;
        // Levels above 4 show as the last choice, index 3.
        levels.SelectedIndex = Math.Max(0, Math.Min(3, t.Levels - 1));
        detail.Value = t.Detail; threshold.Value = t.Threshold; simplify.Value = t.Simplify; width.Value = t.Width;
    }
    protected override void Changed()
    {
        var t = TraceSettings.Current;
        // A stored Levels above 4 is kept while the radio still shows 4, so editing another field
        // does not lower it.
        if (levels.SelectedIndex >= 0 && (t.Levels <= 4 || levels.SelectedIndex != 3)) t.Levels = levels.SelectedIndex + 1;
        t.Detail = detail.IntValue;
        t.Threshold = threshold.IntValue;
        t.Simplify = simplify.Value;
        t.Width = width.Value;
        // Each change is cleaned and saved at once, so the command reads it on its next run.
        t.Clean();
        t.Save();
    }
    protected override void Reset() => TraceSettings.Current.Reset();
}
