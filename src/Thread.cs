/*
 * Joins selected points into one polyline and adds it to a dedicated layer. ThreadSettings keeps
 * the single Closed flag, loaded lazily from Store under "thread" and shared by the command and
 * the settings page. The command gathers points and point-cloud vertices and removes duplicates
 * within model tolerance. It then asks for a start point and has ThreadCore build an order, with a
 * progress bar that lets the user cancel. Finally it draws the curve and reports how much the
 * improvement pass shortened the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvitix.Kit;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.DocObjects;

namespace Obvitix.Tools.Rhino
{
    public sealed class ThreadSettings
    {
        const string File = "thread";
        static ThreadSettings current;
        public bool Closed { get; set; }
        /// <summary>
        /// Loaded on first access and then reused, so the command and ThreadPage edit the same
        /// instance.
        /// </summary>
        public static ThreadSettings Current { get { return current ?? (current = Store.Load<ThreadSettings>(File)); } }
        public void Save() { Store.Save(File, this); }
        /// <summary>
        /// Takes defaults from a fresh instance and saves them at once.
        /// </summary>
        public void Reset() { var d = new ThreadSettings(); Closed = d.Closed; Save(); }
    }

    // 点をつなぐ。始点から最近傍をたどり、2-opt で短くする。点が多いと計算に時間がかかる。
    [System.Runtime.InteropServices.Guid("e8a2c4f6-7b31-4d9e-a0c5-5f3b8d1e6a27")]
    public sealed class ThreadCommand : global::Rhino.Commands.Command
    {
        public override string EnglishName { get { return "Thread"; } }
        const string LayerName = "○Thread";
        /// <summary>
        /// Limit passed to TwoOpt; when the returned pass count reaches it, the report adds
        /// "capped".
        /// </summary>
        const int Cap = 200;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Obvitix.Tools.Rhino.Trial.Allow(doc)) return Result.Cancel;
            var settings = ThreadSettings.Current;
            var closed = new OptionToggle(settings.Closed, "No", "Yes");

            // つなぐ順番を映す線は引かず、答えの線だけ引く
            RhinoObject[] objs;
            {
                var gs = new GetObject();
                gs.SetCommandPrompt(Lang.T("つなぐ点を選択", "Points to thread"));
                gs.GeometryFilter = ObjectType.Point | ObjectType.PointSet;
                gs.EnablePreSelect(true, true);
                gs.SubObjectSelect = false;
                Picks.Keep(gs);
                while (true)
                {
                    gs.ClearCommandOptions();
                    gs.AddOptionToggle("Closed", ref closed);
                    SettingsOption.Add(gs);
                    // At least one object, with no upper limit.
                    var res = gs.GetMultiple(1, 0);
                    if (res == GetResult.Option)
                    { settings.Closed = closed.CurrentValue; settings.Save();
                      if (SettingsOption.Picked(gs, EnglishName, mode)) closed.CurrentValue = settings.Closed;
                      Picks.Option(gs); continue; }
                    // Any result other than objects releases Picks and cancels.
                    if (res != GetResult.Object) { Picks.Release(gs); return Result.Cancel; }
                    break;
                }
                objs = gs.Objects().Select(o => o.Object()).Where(o => o != null).ToArray();
                Picks.Release(gs);
            }
            // Saved again so a toggle that was never clicked still writes its value.
            settings.Closed = closed.CurrentValue; settings.Save();

            var pts = new List<Point3d>();
            foreach (var o in objs)
            {
                if (o.Geometry is global::Rhino.Geometry.Point pr) pts.Add(pr.Location);
                else if (o.Geometry is PointCloud pc) pts.AddRange(pc.GetPoints());
            }
            var tol = doc.ModelAbsoluteTolerance;
            // With three points, two of them closer than tol, two distinct points remain and
            // threading continues.
            var cloud = Point3d.CullDuplicates(pts, tol);
            if (cloud == null || cloud.Length < 2)
            { RhinoApp.WriteLine(Obvitix.Kit.Lang.T("Thread: 異なる点が 2 個以上必要", "Thread: need 2 or more distinct points")); return Result.Nothing; }
            var P = cloud.Select(q => new[] { q.X, q.Y, q.Z }).ToArray();

            // 選択を外してから始点を聞く
            doc.Objects.UnselectAll(); doc.Views.Redraw();

            var start = new GetPoint();
            start.SetCommandPrompt(Lang.T("始点付近 (Enter = x 最小)", "Start near (Enter = lowest x)"));
            // Enter で x 最小の点から始める
            start.AcceptNothing(true);
            while (true)
            {
                start.ClearCommandOptions();
                start.AddOptionToggle("Closed", ref closed);
                SettingsOption.Add(start);
                var res = start.Get();
                if (res == GetResult.Option)
                { settings.Closed = closed.CurrentValue; settings.Save();
                  if (SettingsOption.Picked(start, EnglishName, mode)) closed.CurrentValue = settings.Closed;
                  continue; }
                int si;
                // Pressing Enter gives Nothing, and the prompt starts from the lowest x point.
                if (res == GetResult.Nothing) si = ThreadCore.Extreme(P);
                else if (res == GetResult.Point)
                { var q = start.Point(); si = ThreadCore.Nearest(P, q.X, q.Y, q.Z); }
                else return Result.Cancel;

                // 点が多いと時間がかかるので、進みを出してキャンセルできるようにする
                List<int> order; double nn; int imp; bool cancelled;
                // The bar spans one step per point. Order advances it by 1, while the TwoOpt
                // callback steps by 0 and only polls for cancel.
                using (var prog = Progress.Start("Thread", P.Length, true))
                {
                    order = ThreadCore.Order(P, si, () => { prog.Step(1); return prog.Cancelled; });
                    // `nn` is the length before TwoOpt works on the same order list, and it is the
                    // baseline for the percentage.
                    nn = ThreadCore.Length(P, order, settings.Closed);
                    // Skipped when the user cancelled during Order, and then no pass count is
                    // reported.
                    imp = prog.Cancelled ? 0 : ThreadCore.TwoOpt(P, order, settings.Closed, Cap,
                              () => { prog.Step(0); return prog.Cancelled; });
                    cancelled = prog.Cancelled;
                }
                if (cancelled) return Progress.CancelResult("Thread");

                double length = ThreadCore.Length(P, order, settings.Closed);
                // Room for every point plus the closing vertex.
                var pl = new Polyline(order.Count + 1);
                foreach (var at in order) pl.Add(P[at][0], P[at][1], P[at][2]);
                // Closing needs more than two vertices; with two points the curve would just
                // double back.
                if (settings.Closed && pl.Count > 2) pl.Add(pl[0]);

                int li = QuickOut.LayerIndex(doc, LayerName, LayerColor);
                doc.Objects.AddCurve(new PolylineCurve(pl), QuickOut.Attr(doc, li));
                doc.Views.Redraw();
                RhinoApp.WriteLine(string.Format(Obvitix.Kit.Lang.T("Thread: 点 {0} 個、{1}、長さ {2:0.###} (最近傍より {3:0.#}% 短い、{4} パス{5}) -> {6}", "Thread: {0} point(s), {1}, length {2:0.###} ({3:0.#}% shorter than nearest-neighbour, {4} pass(es){5}) -> {6}"),
                    P.Length, settings.Closed ? Obvitix.Kit.Lang.T("閉", "closed") : Obvitix.Kit.Lang.T("開", "open"), length,
                    nn > 0 ? 100.0 * (nn - length) / nn : 0.0, imp, imp >= Cap ? Obvitix.Kit.Lang.T("、上限で打ち切り", ", capped") : "", LayerName));
                return Result.Success;
            }
        }

        static readonly System.Drawing.Color LayerColor = System.Drawing.Color.FromArgb(0x78, 0xa0, 0xff);
    }

    // --- Thread の設定ダイアログ --------------------------------------
    // 共通の土台は SettingsPage。
    public sealed class ThreadPage : SettingsPage
    {
        public override string Title { get { return T("Thread 設定", "Thread Settings"); } }
        readonly CheckBox closed = new CheckBox();

        protected override Control Create()
        {
            var root = Body();
            root.Rows.Add(new TableRow(null,
                (TableCell)Check(closed, T("最後の点を最初の点につなぐ", "join the last point back to the first"))));
            return root;
        }

        public override void Concept(Graphics g, RectangleF r, Palette p)
        {
            Bands.ZThread(g, r, p);
        }

        protected override void Fill() { closed.Checked = ThreadSettings.Current.Closed; }
        /// <summary>
        /// Checked is nullable, so an indeterminate box is stored as false.
        /// </summary>
        protected override void Changed() { var s = ThreadSettings.Current; s.Closed = closed.Checked == true; s.Save(); }
        protected override void Reset() { ThreadSettings.Current.Reset(); }
    }
}
