/*
 * Selects the visible objects that lie within a distance of picked reference objects, and can mark
 * each hit with a text dot showing its distance on a dedicated layer. After picking, each usable
 * reference becomes a Shape, and one Scan is built over the other objects. Scan keeps each
 * candidate's shortest distance and its location between calls, and only ever widens its searched
 * radius. In interactive mode, a SelNearWindow calls Live for each distance, which extends the
 * scan and reselects the hits. The final distance is then scanned under a cancellable progress
 * bar. Distance and Mark are cached and saved through Store.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Point = Rhino.Geometry.Point;

namespace Obvitix.Tools.Rhino
{
    /// SelNear の設定。
    /// Distance … 距離判定の距離
    /// Mark     … 発見したオブジェクトに距離と同値のドットを付けるか
    public sealed class SelNearSettings {

      /// <summary>
      /// Store key shared by Load and Save.
      /// </summary>
      private const string File = "selnear";
      private static SelNearSettings current;

      /// 距離判定の距離
      public double Distance { get; set; } = 1000;

      /// 発見したオブジェクトに距離と同値のドットを付けるか
      public bool Mark { get; set; } = false;

      /// 保存されている設定（キャッシュ）
      public static SelNearSettings Current {
        get {
          if (current != null) return current;

          var s = Store.Load<SelNearSettings>(File);
          s.Clean();
          current = s;
          return s;
        }
      }

      /// <summary>
      /// Negative distances flip sign: -5 is stored as 5.
      /// </summary>
      public void Clean() { Distance = Math.Abs(Store.Finite(Distance)); }

      public void Save() { Store.Save(File, this); }

      public void Reset() {
        var d = new SelNearSettings();
        Distance = d.Distance;
        Mark = d.Mark;
        Save();
      }
    }

    /// 選んだオブジェクトから一定距離内のオブジェクトを選択する。
    [Guid("e14a7c39-2b85-4d0f-96e2-8a5c1f3b7d42")]
    public sealed class SelNearCommand : Command {
      /// <summary>
      /// Dots go on this layer, and dots already on it are left out of the candidates.
      /// </summary>
      const string LayerName = "○Near";
      static readonly Color LayerColor = Color.FromArgb(40, 150, 220);

      public override string EnglishName { get { return "SelNear"; } }

      protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
        if (!Trial.Allow(doc)) return Result.Cancel;

        var s = SelNearSettings.Current;
        var absTol = doc.ModelAbsoluteTolerance;

        // 設定（距離・Mark）
        var optDist = new OptionDouble(s.Distance, 0, double.MaxValue);
        var optMark = new OptionToggle(s.Mark, "No", "Yes");

        // Captured before picking, so a cancelled dialog can restore the selection that Live
        // replaces.
        var preSel = doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).ToList();

        var go = new GetObject {
          SubObjectSelect = false,   // オブジェクト終始
          GroupSelect = true,
        };
        go.SetCommandPrompt(Obvitix.Kit.Lang.T("基準オブジェクトを選択", "Reference objects"));
        go.EnablePreSelect(true, true);
        Picks.Keep(go);
        GetResult gr;
        while (true) {
          // オプション位置を保つ: 設定ダイアログを閉じたら値をモデルから読み直して、
          // 再レイアウトされたオプション行を再構築する。
          go.ClearCommandOptions();
          go.AddOptionDouble("Distance", ref optDist);
          go.AddOptionToggle("Mark", ref optMark);
          SettingsOption.Add(go);
          gr = go.GetMultiple(1, 0);
          if (gr != GetResult.Option) break;
          // optDist and optMark are created once outside the loop, so they are refreshed from the
          // settings only when Picked reports true.
          if (SettingsOption.Picked(go, EnglishName, mode)) {   // リセットで読み直し
            optDist.CurrentValue = s.Distance;
            optMark.CurrentValue = s.Mark;
          }
          Picks.Option(go);
        }
        // Any result other than picked objects ends the command.
        if (gr != GetResult.Object) { Picks.Release(go); return Result.Cancel; }

        // 基準オブジェクト
        var refs = go.Objects().Select(o => o.Object())
          .Where(o => o != null).Distinct().ToArray();   // 同じオブジェクトを2回以上指定しない

        Picks.Release(go);

        // 設定を保存
        s.Distance = optDist.CurrentValue;
        s.Mark = optMark.CurrentValue;
        s.Clean(); s.Save();
        var dist = s.Distance;

        // === ねらい ===
        // 基準との距離が dist 以下のオブジェクト（ドットは別）を選ぶ。
        // ドットを付けるモードでは付けたドットを次回から数えない。
        var nearLayer = doc.Layers.FindByFullPath(LayerName, -1);
        // References without sample points are dropped; with none left, the command stops before
        // any scan.
        var refShapes = refs.Select(o => new Shape(o.Geometry)).Where(x => x.Ok).ToList();
        if (refShapes.Count == 0) return Result.Nothing;

        // 一度の走査を使い回す。走査はドラッグ中に距離を上げたとき、追いかけるように進む。
        var scan = new Scan(doc, refs, refShapes, nearLayer, absTol);

        // === 距離を対話で入力（Enter で確定）===
        if (mode == RunMode.Interactive) {
          var ext = doc.Objects.BoundingBox;
          // A quarter of the bounding diagonal, e.g. 100 for a diagonal of 400; with an invalid
          // box it falls back to twice the distance but at least 1, so a distance of 0.3 gives 1.
          var range = ext.IsValid ? ext.Diagonal.Length / 4 : 0;
          if (range <= 0) range = Math.Max(1, dist * 2);

          // 確定直後に値を即プレビュー（ドラッグ中も同じ走査を使い回す）
          var shown = new SelNearPreview(doc, refs, absTol);
          bool picked;
          try {
            Live(doc, scan, dist);
            shown.Set(dist);
            shown.Enabled = true;
            doc.Views.Redraw();

            // Display precision is clamped to the range 0 to 6 for the dialog.
            int dprec = Math.Max(0, Math.Min(6, doc.ModelDistanceDisplayPrecision));
            // Called with each new distance; it extends the shared scan and reselects, so later
            // drags reuse earlier measurements.
            var dialog = new SelNearWindow(dist, range, dprec, d => {
              Live(doc, scan, d);
              shown.Set(d);
              doc.Views.Redraw();
            });
            picked = dialog.Run();
            dist = dialog.Distance;
          } finally {
            shown.Enabled = false;
            doc.Views.Redraw();
          }
          // Live changed the selection, so cancelling restores the objects that were selected
          // before the command.
          if (!picked) {
            doc.Objects.UnselectAll();
            foreach (var id in preSel) doc.Objects.Select(id, true, true);
            doc.Views.Redraw();
            return Result.Cancel;
          }
          s.Distance = dist;
          s.Clean(); s.Save();
        }

        // === 残りの走査は中止できる ===
        var cancelled = false;
        // One tick per candidate; a cancel stops Ensure and leaves cap unchanged. If the dialog
        // already scanned this far, Ensure returns at once without ticking.
        using (var prog = Progress.Start("SelNear", scan.Count, true)) {
        cancelled = !scan.Ensure(dist, () => { prog.Step(1); return !prog.Cancelled; });
        }
        if (cancelled) return Progress.CancelResult("SelNear");

        // 距離以内にあるオブジェクトとその距離（最短の辺・縁の間の距離）と場所
        var hit = scan.Within(dist);

        // === 選択 ===
        doc.Objects.UnselectAll();

        // Old dots on the layer are deleted only when Mark is on; other objects on that layer are
        // kept.
        if (s.Mark) {
          // 前回の印をはずしてから付ける
          if (nearLayer >= 0) {
            var old = doc.Objects.FindByLayer(doc.Layers[nearLayer]) ?? new RhinoObject[0];
            foreach (var ro in old) {
              if (ro.Geometry is TextDot) doc.Objects.Delete(ro, true);
            }
          }
          if (hit.Count > 0) {
            var li = QuickOut.LayerIndex(doc, LayerName, LayerColor);
            var dattr = QuickOut.Attr(doc, li);
            // Clamped to the range 0 to 12 and formatted with the invariant culture, so 3.14159 at
            // precision 2 reads 3.14 in every locale.
            int prec = Math.Max(0, Math.Min(12, doc.ModelDistanceDisplayPrecision));
            foreach (var h in hit) {
              // Each dot sits at the midpoint of the closest pair found for that hit.
              doc.Objects.AddTextDot(h.d.ToString("F" + prec, System.Globalization.CultureInfo.InvariantCulture), h.at, dattr);
            }
          }
        }
        foreach (var h in hit) h.obj.Select(true);   // 距離が同じでも全部選ぶ
        doc.Views.Redraw();
        RhinoApp.WriteLine(string.Format(
          Obvitix.Kit.Lang.T("SelNear: 基準 {2} 個から {1} 以内の {0} 個を選択{3}", "SelNear: {0} object(s) within {1} of {2} reference(s) selected{3}"),
          hit.Count, dist, refShapes.Count,
          s.Mark && hit.Count > 0 ? string.Format(Obvitix.Kit.Lang.T("、ドット -> {0}", ", dots on {0}"), LayerName) : ""));
        return Result.Success;
      }

      /// ドラッグ中の即プレビュー: 距離より近い分だけ伸ばし、表示を合わせる。
      static void Live(RhinoDoc doc, Scan scan, double d) {
        if (!scan.Ensure(d, null)) return;
        doc.Objects.UnselectAll();
        foreach (var h in scan.Within(d)) h.obj.Select(true);
      }

      // === 内部 ===

      /// 基準と候補を 1 回だけ走査して、候補ごとに基準の最短距離を覚えておく。
      /// ドラッグの即プレビューも、この結果を使い回す。
      sealed class Scan {
        readonly List<Shape> refShapes;
        readonly List<RhinoObject> all = new List<RhinoObject>();
        /// <summary>
        /// Built lazily for each candidate on first need and reused across Ensure calls.
        /// </summary>
        readonly Shape[] shapes;
        /// <summary>
        /// Shortest distance for each candidate; it stays infinite until some reference lies within
        /// the searched radius.
        /// </summary>
        readonly double[] best;
        /// <summary>
        /// Location paired with best: the midpoint of the closest pair, or the candidate's box
        /// centre.
        /// </summary>
        readonly Point3d[] at;
        readonly double tol;
        /// <summary>
        /// -1 means nothing has been searched yet; after a completed Ensure, every candidate within
        /// cap of a reference has its exact best.
        /// </summary>
        double cap = -1;   // 最近傍をこの距離まで狭めた（可否と位置の安定）

        /// <summary>
        /// Candidates are the visible objects other than the references, earlier dots on the near
        /// layer, and objects with an invalid bounding box.
        /// </summary>
        public Scan(RhinoDoc doc, RhinoObject[] refs, List<Shape> refShapes, int nearLayer, double tol) {
          this.refShapes = refShapes;
          this.tol = tol;
          var refIds = new HashSet<Guid>(refs.Select(o => o.Id));

          foreach (var obj in QuickOut.AllVisible(doc, ObjectType.AnyObject)) {
            if (refIds.Contains(obj.Id)) continue;
            if (nearLayer >= 0 && obj.Attributes.LayerIndex == nearLayer
                && obj.Geometry is TextDot) continue;   // 前回の印は次回から数えない
            if (!obj.Geometry.GetBoundingBox(true).IsValid) continue;
            all.Add(obj);
          }
          shapes = new Shape[all.Count];
          best = all.Select(_ => double.PositiveInfinity).ToArray();
          at = new Point3d[all.Count];
        }

        /// 数える候補の数（進捗ダイアログに出す）。
        public int Count { get { return all.Count; } }

        /// 距離 d 以内のものは、真の距離と最短の縁の位置がわかるまで狭める。
        /// tick が止めを求めたら false（覚えた分は残っている）。
        public bool Ensure(double d, Func<bool> tick) {
          if (d <= cap) return true;       // すでに調べた範囲はやり直さない

          var prev = cap;
          // The radius at least doubles: starting from cap -1, d 5 gives 5; then d 7 gives 10, and
          // a later d 8 returns at once.
          var range = Math.Max(d, cap > 0 ? cap * 2 : d);
          // Reference boxes are inflated by the radius plus tol, so any candidate within range of
          // a reference overlaps that reference's box.
          var index = new RTree();
          for (int i = 0; i < refShapes.Count; i++) {
            var b = refShapes[i].Box;
            b.Inflate(range + tol);
            index.Insert(b, i);
          }
          for (int i = 0; i < all.Count; i++) {
            if (tick != null && !tick()) return false;   // これまでの分は覚えてある
            // Such a candidate is already exact, because any reference it missed earlier was
            // farther than prev plus tol by its box. On the first call prev is -1, so nothing is
            // skipped.
            if (best[i] <= prev + tol) continue;         // 調べた範囲で近いと決まっている
            var bb = all[i].Geometry.GetBoundingBox(true);
            var cand = new List<int>();
            index.Search(bb, (sender, e) => cand.Add(e.Id));
            if (cand.Count == 0) continue;
            var sh = shapes[i] ?? (shapes[i] = new Shape(all[i].Geometry));
            if (!sh.Ok) continue;
            var bestI = double.PositiveInfinity;
            // The box centre stays as the location if every measured distance is infinite.
            var pt = bb.Center;
            foreach (var j in cand) {
              Point3d p;
              var di = Shape.Distance(sh, refShapes[j], out p);
              if (di < bestI) { bestI = di; pt = p; }
              // Touching within tolerance counts as closest, so the remaining references are not
              // measured.
              if (bestI <= tol) break;
            }
            best[i] = bestI;
            at[i] = pt;                                    // 距離=同値のドットの場所
          }
          // Set only after a full pass, so a cancelled pass is redone by the next call.
          cap = range;
          return true;
        }

        public List<(RhinoObject obj, double d, Point3d at)> Within(double d) {
          var list = new List<(RhinoObject, double, Point3d)>();
          for (int i = 0; i < all.Count; i++) {
            // Accepts anything within d plus tol: with d 10 and tol 0.01, 10.005 passes, and
            // unmeasured infinite entries never pass.
            if (best[i] <= d + tol) list.Add((all[i], best[i], at[i]));
          }
          return list;
        }
      }

      /// 距離を取れる形にした基準／候補。
      /// 曲線・Brep・Mesh はそれ自体で測り、点・点群などは標本点で近似する。
      sealed class Shape {
        public readonly Curve Curve;
        public readonly Brep Brep;
        public readonly Mesh Mesh;
        public readonly Point3d[] Samples;   // 形の上にある点
        public readonly BoundingBox Box;

        /// <summary>
        /// Shapes without samples are dropped as references and skipped as candidates.
        /// </summary>
        public bool Ok { get { return Samples != null && Samples.Length > 0; } }

        public Shape(GeometryBase g) {
          Box = g.GetBoundingBox(true);
          Mesh subdMesh = null;
          switch (g) {
            case Point pt:
              Samples = new[] { pt.Location };
              break;
            case PointCloud pc:
              Samples = Thin(pc.GetPoints(), 4000);
              break;
            case Curve c:
              Curve = c;
              Samples = CurveSamples(c);
              break;
            case Mesh m:
              Mesh = m;
              Samples = Thin(m.Vertices.ToPoint3dArray(), 4000);
              break;
            // SubD is meshed at density 1; if that fails, the guard is false and control falls to
            // default.
            case SubD sd when (subdMesh = Mesh.CreateFromSubD(sd, 1)) != null:
              Mesh = subdMesh;
              Samples = Thin(Mesh.Vertices.ToPoint3dArray(), 4000);
              break;
            default:
              var brep = SolidKit.Of(g) ?? (g as Surface)?.ToBrep();   // 曲面には縁も含める
              if (brep != null) {
                Brep = brep;
                // 表面と縁の頂点を網羅する。
                // 標本はメッシュの頂点と各縁の等分点。
                var pts = new List<Point3d>();
                var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                if (meshes != null) foreach (var m in meshes) pts.AddRange(m.Vertices.ToPoint3dArray());
                foreach (var e in brep.Edges) pts.AddRange(CurveSamples(e));
                Samples = Thin(pts.ToArray(), 4000);
              } else if (Box.IsValid) {
                // Brep にできない（頂点だけ）はフォールバック
                Brep = Box.Diagonal.Length > 0 ? Brep.CreateFromBox(Box) : null;
                Samples = Box.GetCorners().Concat(new[] { Box.Center }).ToArray();
              }
              break;
          }
        }

        static Point3d[] CurveSamples(Curve c) {
          // Divided into 64 segments with the end point appended; if division fails, only the
          // start and end are used.
          var ts = c.DivideByCount(64, true);
          return ts == null
            ? new[] { c.PointAtStart, c.PointAtEnd }
            : ts.Select(t => c.PointAt(t)).Concat(new[] { c.PointAtEnd }).ToArray();
        }

        static Point3d[] Thin(Point3d[] pts, int max) {
          if (pts == null || pts.Length <= max) return pts;
          // Keeps every step-th point: 10000 points with max 4000 gives step 3 and 3334 points.
          var step = (int)Math.Ceiling((double)pts.Length / max);
          return pts.Where((p, i) => i % step == 0).ToArray();
        }

        /// <summary>
        /// Exact projection onto the curve, brep or mesh when one is present; otherwise the nearest
        /// sample point.
        /// </summary>
        public Point3d Closest(Point3d p) {
          if (Curve != null && Curve.ClosestPoint(p, out double t)) return Curve.PointAt(t);
          if (Brep != null) return Brep.ClosestPoint(p);
          if (Mesh != null) return Mesh.ClosestPoint(p);
          var best = Samples[0];
          var bd = double.MaxValue;
          foreach (var s in Samples) {
            var d = s.DistanceToSquared(p);
            if (d < bd) { bd = d; best = s; }
          }
          return best;
        }

        /// 最短の距離（辺・縁の間の距離）と、その場所。
        /// 曲線が絡む組み合わせは Rhino に測らせ、それ以外は標本点から網羅する。
        public static double Distance(Shape a, Shape b, out Point3d at) {
          at = Point3d.Unset;
          // When a is a curve and b has exact geometry, Curve.ClosestPoints gives the distance,
          // and the midpoint of the pair gives the location.
          if (a.Curve != null && b.Target != null
            && (b.Curve != null
              ? a.Curve.ClosestPoints(b.Curve, out var r, out var s)
              : a.Curve.ClosestPoints(new[] { b.Target }, out r, out s, out var _))) {
            at = 0.5 * (r + s);
            return r.DistanceTo(s);
          }
          // Mirror case for when only b is a curve; point-only shapes have no Target and fall
          // through to sampling.
          if (b.Curve != null && a.Target != null && a.Curve == null
            && b.Curve.ClosestPoints(new[] { a.Target }, out var r2, out var s2, out var _)) {
            at = 0.5 * (r2 + s2);
            return r2.DistanceTo(s2);
          }

          var d = double.PositiveInfinity;
          // The samples of each shape are projected onto the other, in both directions, keeping
          // the smallest gap.
          foreach (var h in new[] { (from: a, to: b), (from: b, to: a) }) {
            foreach (var p in h.from.Samples) {
              // 相手の箱までの距離は下限（これ以上は必ず着かない）
              if (h.to.Box.ClosestPoint(p).DistanceTo(p) >= d) continue;
              var q = h.to.Closest(p);
              var e = q.DistanceTo(p);
              if (e < d) { d = e; at = 0.5 * (q + p); }
            }
          }
          return d;
        }

        /// <summary>
        /// First non-null of Curve, Brep and Mesh; null for points and point clouds.
        /// </summary>
        GeometryBase Target { get { return (GeometryBase)Curve ?? (GeometryBase)Brep ?? Mesh; } }
      }
    }
}   // namespace Obvitix.Tools.Rhino
