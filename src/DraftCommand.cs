/*
 * Turns selected Rhino geometry into a flat 2D line drawing placed beside the model or at the
 * origin. DraftSettings holds one cached, saved set of options that both RunCommand and DraftPage
 * read and write. RunCommand gathers the objects (or every visible one when Enter is pressed) and
 * expands blocks through Collect. It then builds a parallel viewport through Viewport and runs
 * HiddenLineDrawing.Compute on a worker thread while DraftProgress feeds the gauge. Finally it
 * flattens and moves the kept segments, and Add writes them as polylines onto ○Draft layers,
 * grouped and selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Obvitix.Kit;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Command = Rhino.Commands.Command;

namespace Obvitix.Tools.Rhino
{
    /// <summary>永続設定 (<c>Data/draft.cfg</c>)。</summary>
    public sealed class DraftSettings
    {
        /// <summary>
        /// Key passed to both Store.Load and Store.Save.
        /// </summary>
        const string File = "draft";

        /// <summary>
        /// Null until Current is first read; after that the same instance is shared by the command
        /// and DraftPage.
        /// </summary>
        static DraftSettings current;

        /// <summary>投影の向き。0 はアクティブなビュー。</summary>
        public static readonly string[] Views = { "Current", "Top", "Front", "Right", "Back", "Left", "Bottom" };

        /// <summary>描いた線の置き場所。</summary>
        public static readonly string[] Places = { "Beside", "Origin" };

        /// <summary>
        /// Index into Views.
        /// </summary>
        public int View { get; set; } = 1;  // 1 = Top

        /// <summary>隠れ線も描く。</summary>
        public bool Hidden { get; set; }

        /// <summary>モデルの横に置くか、原点に置くか。</summary>
        public int Place { get; set; }

        /// <summary>モデルとの間隔。0 = 線画幅とモデル幅の大きい方の 25%。</summary>
        public double Gap { get; set; }

        /// <summary>設定を 1 回だけ読み、そのあとはメモリを使う。</summary>
        public static DraftSettings Current
        {
            get
            {
                if (current != null) return current;
                // Loaded values go through Clean before caching, so an out-of-range index from the
                // file never reaches Views[...] or the switch in Viewport.
                var s = Store.Load<DraftSettings>(File);
                s.Clean();
                current = s;
                return s;
            }
        }

        /// <summary>範囲外や不正な値を切り詰める。</summary>
        public void Clean()
        {
            // For example, View 9 becomes 6 (Bottom) and -2 becomes 0 (Current); Place is held to
            // 0..1 the same way, and a negative Gap becomes 0, which means automatic spacing.
            View = Math.Max(0, Math.Min(Views.Length - 1, View));
            Place = Math.Max(0, Math.Min(Places.Length - 1, Place));
            Gap = Math.Max(0, Store.Finite(Gap));
        }

        public void Save() => Store.Save(File, this);

        /// <summary>
        /// Copies defaults onto this instance instead of replacing the cached one, so code holding
        /// Current sees the reset values.
        /// </summary>
        public void Reset()
        {
            var def = new DraftSettings();
            View = def.View;
            Hidden = def.Hidden;
            Place = def.Place;
            Gap = def.Gap;
            Save();
        }
    }

    /// <summary>3D モデルを投影した 2D の線画を ○Draft に描く。</summary>
    [System.Runtime.InteropServices.Guid("5f0b8d24-6a39-4e71-9c5b-3d8e2a7f1c46")]
    public sealed class DraftCommand : Command
    {
        public override string EnglishName => "Draft";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Stops with Cancel when Trial.Allow refuses the document.
            if (!Trial.Allow(doc)) return Result.Cancel;

            var keep = DraftSettings.Current;

            // 投影できるジオメトリ (curve / surface / brep / mesh / extrusion / subd) とブロックだけを選ばせる。
            var pick = new GetObject();
            pick.SetCommandPrompt(Lang.T("線画にするオブジェクトを選択 (Enter = 表示中すべて)", "Objects to draw (Enter = all visible)"));
            pick.GeometryFilter = ObjectType.Curve | ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.Extrusion | ObjectType.SubD | ObjectType.InstanceReference;
            pick.GroupSelect = true;
            pick.SubObjectSelect = false;
            // Lets Enter return GetResult.Nothing, which below means every visible object of these
            // types.
            pick.AcceptNothing(true);
            pick.EnablePreSelect(true, true);
            // Paired with Picks.Release on both the cancel path and the normal path after the
            // loop.
            Picks.Keep(pick);

            OptionToggle hidden = null;
            OptionDouble gap = null;
            GetResult res;

            // Options are rebuilt on each pass so the lists show the index just chosen; each
            // option click is saved at once, and any result other than Option leaves the loop.
            while (true)
            {
                pick.ClearCommandOptions();
                int oView = pick.AddOptionList("View", DraftSettings.Views, keep.View);
                hidden = new OptionToggle(keep.Hidden, "No", "Yes");
                pick.AddOptionToggle("Hidden", ref hidden);
                int oPlace = pick.AddOptionList("Place", DraftSettings.Places, keep.Place);
                gap = new OptionDouble(keep.Gap, 0, 1e12);
                pick.AddOptionDouble("Gap", ref gap, Lang.T("モデルとの隙間 (0 = 自動)", "gap to the model (0 = Auto)"));
                SettingsOption.Add(pick);

                // At least one object, no upper limit.
                res = pick.GetMultiple(1, 0);

                // The toggle and number are read before the break, so a value typed just before
                // picking objects or pressing Enter is still kept.
                keep.Hidden = hidden.CurrentValue;
                keep.Gap = gap.CurrentValue;
                if (res != GetResult.Option) break;

                // AddOptionList returns only an index, so the chosen list entry is read from the
                // option that fired.
                if (pick.OptionIndex() == oView)  keep.View = pick.Option().CurrentListOptionIndex;
                if (pick.OptionIndex() == oPlace) keep.Place = pick.Option().CurrentListOptionIndex;
                keep.Clean();
                keep.Save();
                SettingsOption.Picked(pick, EnglishName, mode);
                Picks.Option(pick);
            }

            // Saves once more so toggle and gap edits from the final pass are kept.
            keep.Clean();
            keep.Save();

            RhinoObject[] objs;
            if (res == GetResult.Nothing)
            {
                objs = QuickOut.AllVisible(doc, ObjectType.Curve | ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.Extrusion | ObjectType.SubD | ObjectType.InstanceReference);
            }
            else if (res == GetResult.Object)
            {
                // Distinct drops the same object picked more than once, and Object() results that
                // are null are skipped.
                objs = pick.Objects()
                           .Select(o => o.Object())
                           .Where(o => o != null)
                           .Distinct().ToArray();
            }
            else
            {
                Picks.Release(pick);
                return Result.Cancel;
            }
            Picks.Release(pick);

            if (objs.Length == 0)
            {
                RhinoApp.WriteLine(Lang.T("Draft: 描くものがない", "Draft: nothing to draw"));
                return Result.Nothing;
            }

            // インスタンス定義の中に入っていることが多い。インスタンスはそのまま渡すと線が描けない。
            var geom = new List<GeometryBase>();
            // Starts each top-level object at depth 0 with no transform; block contents arrive
            // already placed in world space.
            foreach (var o in objs) Collect(o, Transform.Identity, geom, 0);

            var bb = BoundingBox.Empty;
            foreach (var g in geom) bb.Union(g.GetBoundingBox(true));
            // When Collect kept nothing the box stays invalid and the command ends without a
            // message.
            if (!bb.IsValid) return Result.Nothing;

            var tol = doc.ModelAbsoluteTolerance;
            // Returns null only for view 0 when no view is active.
            var vp = Viewport(doc, keep.View, bb);
            if (vp == null)
            {
                RhinoApp.WriteLine(Lang.T("Draft: アクティブなビューがない", "Draft: no active view"));
                return Result.Failure;
            }

            var p = new HiddenLineDrawingParameters
            {
                AbsoluteTolerance = tol,
                Flatten = true,
                IncludeTangentEdges = false,    // 接線エッジは 2D には出さないのが図面の習慣
                IncludeTangentSeams = false,
                IncludeHiddenCurves = keep.Hidden,
            };
            p.SetViewport(vp);
            // The geometry is already in world space, so no further transform is passed.
            foreach (var g in geom) p.AddGeometry(g, Transform.Identity, null);

            HiddenLineDrawing res2 = null;
            bool cancelled = false;
            using (var cts = new CancellationTokenSource())
            using (var run = Progress.Start("Draft", 1000, true))
            {
                // 計算は別スレッドで走らせ、その間ゲージを動かす。
                var rep = new DraftProgress();
                var token = cts.Token;
                var task = Task.Run(() => HiddenLineDrawing.Compute(p, true, rep, token));
                // Polls every 30 ms; the gauge runs 0..1000.
                while (!((IAsyncResult)task).AsyncWaitHandle.WaitOne(30))
                {
                    double v = rep.Value;
                    // A report of 45 becomes 0.45 and sets the gauge to 450; a report of exactly 1
                    // is left as a fraction.
                    if (v > 1) v /= 100;  // 百分率で返す実装でも動くように
                    run.Set((int)(Math.Max(0, Math.Min(1, v)) * 1000));
                    // Requests cancellation only once, however many polls see the gauge cancelled.
                    if (run.Cancelled && !cts.IsCancellationRequested) cts.Cancel();
                }
                // Counts as cancelled whenever the gauge was cancelled, even if the task then
                // finished.
                cancelled = run.Cancelled || cts.IsCancellationRequested;
                // A faulted or cancelled task throws AggregateException here, which is treated as
                // a failed pass.
                try { res2 = task.Result; } catch (AggregateException) { res2 = null; }
            }

            if (cancelled)
            {
                // A result that finished anyway is disposed before leaving.
                res2?.Dispose();
                return Progress.CancelResult("Draft");
            }

            if (res2 == null)
            {
                RhinoApp.WriteLine(Lang.T("Draft: 隠線処理に失敗", "Draft: the hidden-line pass failed"));
                return Result.Failure;
            }

            var visible = new List<Curve>();
            var hidden2 = new List<Curve>();
            foreach (var s in res2.Segments)
            {
                // 線の種類で決める。シルエットの種類を持たない線は描かない。
                var src = s?.ParentCurve;
                // Segments whose parent curve has no silhouette type are skipped.
                if (src == null || src.SilhouetteType == SilhouetteType.None) continue;
                var c = s.CurveGeometry?.DuplicateCurve();
                if (c == null) continue;
                // Hidden segments are kept only when the Hidden option is on; segments of any
                // other visibility are dropped.
                if (s.SegmentVisibility == HiddenLineDrawingSegment.Visibility.Visible) visible.Add(c);
                else if (keep.Hidden && s.SegmentVisibility == HiddenLineDrawingSegment.Visibility.Hidden) hidden2.Add(c);
            }

            if (visible.Count == 0 && hidden2.Count == 0)
            {
                RhinoApp.WriteLine(Lang.T("Draft: ビューに線が出ない", "Draft: the view shows no lines"));
                return Result.Nothing;
            }

            // 線を XY 平面へ落とし、その範囲を測る。
            var flat = Transform.PlanarProjection(Plane.WorldXY);
            var ext = BoundingBox.Empty;
            foreach (var c in visible.Concat(hidden2)) { c.Transform(flat); ext.Union(c.GetBoundingBox(true)); }

            // The width is used both for the automatic gap and in the summary line.
            double w = ext.Max.X - ext.Min.X;
            Point3d dest;
            if (keep.Place == 1)
            {
                dest = Point3d.Origin;
            }
            else
            {
                // For example, a drawing 40 wide next to a model 100 wide gives a spacing of 25,
                // so the drawing starts 25 past the model's right edge, level with its lowest Y.
                double spacing = keep.Gap > 0 ? keep.Gap : 0.25 * Math.Max(w, bb.Max.X - bb.Min.X);
                dest = new Point3d(bb.Max.X + spacing, bb.Min.Y, 0);
            }

            // Moves the drawing's lower-left corner onto dest.
            var move = Transform.Translation(dest - new Point3d(ext.Min.X, ext.Min.Y, 0));

            int parent = QuickOut.LayerIndex(doc, "○Draft", System.Drawing.Color.Black);
            // -1 when hidden lines are off; hidden2 is then empty and Add returns before using it.
            int hiddenLayer = keep.Hidden ? HiddenLayer(doc, parent) : -1;

            var made = new List<Guid>();
            int nVis = Add(doc, visible, move, parent, made);
            int nHid = Add(doc, hidden2, move, hiddenLayer, made);

            // When no polyline was added, no empty group is made.
            if (made.Count == 0) return Result.Nothing;

            // 線の集合は投影 1 回分を 1 グループに。
            doc.Groups.Add(made);
            doc.Objects.UnselectAll();
            foreach (var id in made) doc.Objects.Select(id);
            doc.Views.Redraw();

            RhinoApp.WriteLine(string.Format(
                Lang.T("Draft: {0} ビュー、表示 {1} 本 + 隠れ {2} 本のポリラインを ○Draft に ({3:0.###} x {4:0.###})",
                       "Draft: {0} view, {1} visible + {2} hidden polylines on ○Draft ({3:0.###} x {4:0.###})"),
                DraftSettings.Views[keep.View], nVis, nHid, w, ext.Max.Y - ext.Min.Y));
            return Result.Success;
        }

        /// <summary>ブロックは入れ子の定義ごと展開する。インスタンスは入力として使えない。</summary>
        static void Collect(RhinoObject o, Transform x, List<GeometryBase> into, int depth)
        {
            if (o is InstanceObject inst)
            {
                // Deeper nesting and instances without a definition add nothing; depth past 8
                // stops the walk.
                if (depth > 8 || inst.InstanceDefinition == null) return;
                foreach (var child in inst.InstanceDefinition.GetObjects())
                    Collect(child, x * inst.InstanceXform, into, depth + 1);
                return;
            }

            var g = o.Geometry;
            if (g == null) return;

            // SubD は Brep にしてから渡す。
            GeometryBase dup = g is SubD sd ? sd.ToBrep(SubDToBrepOptions.Default) : g.Duplicate();
            if (dup == null) return;
            if (!x.IsIdentity) dup.Transform(x);

            // 寸法 / ハッチ / 注記などは描かない。
            var ok = dup is Brep || dup is Extrusion || dup is Mesh || dup is Curve || dup is Surface;
            if (ok) into.Add(dup);
        }

        static ViewportInfo Viewport(RhinoDoc doc, int view, BoundingBox box)
        {
            // View 0 copies the active viewport as it stands; the box is not used.
            if (view == 0)
            {
                var av = doc.Views.ActiveView;
                return av == null ? null : new ViewportInfo(av.ActiveViewport);
            }

            var dir = view switch
            {
                1 => -Vector3d.ZAxis,  // Top
                2 => Vector3d.YAxis,   // Front
                3 => -Vector3d.XAxis,  // Right
                4 => -Vector3d.YAxis,  // Back
                5 => Vector3d.XAxis,   // Left
                _ => Vector3d.ZAxis,   // Bottom
            };
            // Up is +Y for Top, +Z for the four side views and -Y for Bottom.
            var up = view == 1 ? Vector3d.YAxis : view >= 2 && view <= 5 ? Vector3d.ZAxis : -Vector3d.YAxis;

            var vi = new ViewportInfo();
            vi.ChangeToParallelProjection(true);
            // Puts the camera twice the box diagonal back from its center; the floor of 1 still
            // gives a distance of 2 for a zero-size box.
            double dist = 2.0 * Math.Max(box.Diagonal.Length, 1);
            vi.SetCameraLocation(box.Center - dir * dist);
            vi.SetCameraDirection(dir);
            vi.SetCameraUp(up);
            // Fits the view to the box and sets near/far from it so the whole model lies inside
            // the frustum.
            vi.Extents(0, box);
            vi.SetFrustumNearFar(box);
            return vi;
        }

        /// <summary>○Draft::Hidden (グレー + Hidden 線種) を作る。無ければ。</summary>
        static int HiddenLayer(RhinoDoc doc, int parent)
        {
            // Looking the path up first lets later runs reuse the layer made on the first run.
            int idx = doc.Layers.FindByFullPath("○Draft::Hidden", -1);
            if (idx >= 0) return idx;

            var l = new Layer { Name = "Hidden", Color = System.Drawing.Color.Gray,
                                ParentLayerId = doc.Layers[parent].Id };

            // Hidden 線種があれば使う。
            var lt = doc.Linetypes.FindName("Hidden");
            // Without a "Hidden" linetype the layer keeps its default linetype.
            if (lt != null) l.LinetypeIndex = lt.Index;

            return doc.Layers.Add(l);
        }

        /// <summary>繋がっている線分を 1 本にまとめ、ポリラインにして描く。</summary>
        static int Add(RhinoDoc doc, List<Curve> curves, Transform move, int layer, List<Guid> ids)
        {
            if (curves.Count == 0) return 0;

            var tol = doc.ModelAbsoluteTolerance;
            // When joining returns null, the curves are used unjoined.
            var joined = Curve.JoinCurves(curves, tol) ?? curves.ToArray();

            var attr = QuickOut.Attr(doc, layer);

            int n = 0;
            foreach (var c in joined)
            {
                var poly = QuickOut.Points(c, doc);
                // Curves QuickOut.Points cannot convert are skipped.
                if (poly == null) continue;

                poly.DeleteShortSegments(tol);
                // After short segments are removed, polylines with under two points or shorter
                // than the tolerance are dropped.
                if (poly.Count < 2 || poly.Length < tol) continue;

                var pc = new PolylineCurve(poly);
                pc.Transform(move);
                var id = doc.Objects.AddCurve(pc, attr);
                // Only objects that were actually added are counted and collected for the group.
                if (id != Guid.Empty) { ids.Add(id); n++; }
            }
            return n;
        }
    }

    /// <summary>DraftCommand の設定ページ。</summary>
    public sealed class DraftPage : SettingsPage
    {
        RadioGrid view, place;
        CheckBox hidden;
        NumberPick gap;

        public override string Title => T("Draft 設定", "Draft Settings");

        protected override Control Create()
        {
            view  = Pick(DraftSettings.Views,  null, 4);
            place = Pick(DraftSettings.Places, null, 0);
            hidden = new CheckBox();
            // 「Auto」は 0 の表記。
            gap  = Number(new[] { 0.0 }, new[] { "Auto" }, 0, 1e12, false, 70);

            view.SelectedIndexChanged  += (s, e) => Edited();
            place.SelectedIndexChanged += (s, e) => Edited();
            hidden.CheckedChanged      += (s, e) => Edited();
            gap.ValueChanged           += (s, e) => Edited();

            var t = Body();
            t.Rows.Add(new TableRow(Caption(T("ビュー", "View")), view));
            t.Rows.Add(new TableRow(null, Check(hidden, T("隠れ線も描く (○Draft::Hidden)", "Draw hidden lines too (○Draft::Hidden)"))));
            t.Rows.Add(new TableRow(Caption(T("配置", "Place")), place));
            t.Rows.Add(new TableRow(Caption(T("間隔", "Gap"), true), gap));
            t.Rows.Add(new TableRow(null, Note(T("接線エッジなし・結合・ポリライン化を自動で",
                                                 "No tangent edges, joined, polylines: done for you"))));
            return t;
        }

        /// <summary>
        /// Shows the shared settings instance, so values chosen in the command appear here.
        /// </summary>
        protected override void Fill()
        {
            var s = DraftSettings.Current;
            view.SelectedIndex  = s.View;
            place.SelectedIndex = s.Place;
            hidden.Checked      = s.Hidden;
            gap.Value           = s.Gap;
        }

        protected override void Changed()
        {
            var s = DraftSettings.Current;
            // A SelectedIndex of -1 (nothing selected) is stored as 0.
            s.View   = Math.Max(0, view.SelectedIndex);
            s.Place  = Math.Max(0, place.SelectedIndex);
            // Checked is nullable; the indeterminate state counts as off.
            s.Hidden = hidden.Checked == true;
            s.Gap    = gap.Value;
            s.Clean();
            s.Save();
        }

        /// <summary>
        /// Resets the shared instance in place and saves it.
        /// </summary>
        protected override void Reset() => DraftSettings.Current.Reset();
    }

    /// <summary>HiddenLineDrawing.Compute に渡す IProgress の実装。最新の経過を 1 つだけ持つ。</summary>
    /// <remarks>計算スレッドと描画スレッドで共有するので <see cref="Volatile"/> で読み書きする。</remarks>
    sealed class DraftProgress : IProgress<double>
    {
        /// <summary>
        /// Latest reported value; only one is held, and each report overwrites it.
        /// </summary>
        double v;  // 0..1

        public double Value => Volatile.Read(ref v);
        public void Report(double value)
        {
            // NaN reports are ignored, so the gauge keeps its last value.
            if (!double.IsNaN(value)) Volatile.Write(ref v, value);
        }
    }
}
