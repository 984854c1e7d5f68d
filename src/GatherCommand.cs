using System;
using System.Collections.Generic;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Gather — every picked object leans a little toward (or away from) their common
    /// center, so the comp packs up, with no change of shape.
    /// </summary>
    // GuidAttribute: a class library won't raise OnRegisterClasses, so Command
    // discovery needs the GUID to fall back to reflection.
    [System.Runtime.InteropServices.Guid("e25a7c03-91d4-4b8f-a6e3-0c5d82f19b7e")]
    public sealed class GatherCommand : Command
    {
        public override string EnglishName => "Gather";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // When Trial.Allow refuses, the command ends before anything is picked or prompted.
            if (!Trial.Allow(doc)) return Result.Cancel;

            // Obvitix Settings give the last values; the options here change and save them.
            var settings = GatherSettings.Current;
            var move = MoveSettings.Current;

            var go = new GetObject();
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.GroupSelect = true;

            // The integer option is bounded to 0..100, the same range the dialog and the settings
            // page use.
            var pct = new OptionInteger(settings.Amount, 0, 100);
            var keepZ = new OptionToggle(settings.KeepZ, "No", "Yes");

            // Picks.Keep is paired with Picks.Release on both exits below, on success and on
            // cancel.
            Picks.Keep(go);
            GetResult getRes;
            while (true)
            {
                // Options are cleared and added again on each pass so the list options open on the
                // value just saved.
                go.ClearCommandOptions();
                go.SetCommandPrompt(Lang.T("集めるオブジェクトを選択", "Objects to gather"));
                go.AddOptionInteger("Amount", ref pct, Lang.T("中心へ寄せる量 %", "Amount % toward the center"));
                // An unknown stored value gives IndexOf -1, so Math.Max makes the list fall back
                // to its first entry.
                int centerOpt = go.AddOptionList("Center", GatherSettings.CenterNames,
                    Math.Max(0, Array.IndexOf(GatherSettings.Centers, settings.Center)));
                go.AddOptionToggle("KeepZ", ref keepZ);
                int dirOpt = go.AddOptionList("Direction", GatherSettings.Directions,
                    Math.Max(0, Array.IndexOf(GatherSettings.Directions, settings.Direction)));
                SettingsOption.Add(go);

                // At least one object is required, with no upper limit.
                getRes = go.GetMultiple(1, 0);
                // Only an option click loops back to re-prompt; an object result or a cancel
                // leaves the loop.
                if (getRes != GetResult.Option) break;
                settings.Amount = pct.CurrentValue;
                settings.KeepZ = keepZ.CurrentValue;
                if (go.Option().Index == centerOpt)
                    settings.Center = GatherSettings.Centers[go.Option().CurrentListOptionIndex];
                if (go.Option().Index == dirOpt)
                    settings.Direction = GatherSettings.Directions[go.Option().CurrentListOptionIndex];
                // The edited values are cleaned and saved at once, so a cancel later still keeps
                // the option changes.
                settings.Clean();
                settings.Save();
                // Obvitix Settings may have changed the amount or the Keep flag in
                // the dialogs; this dialog catches up.
                if (SettingsOption.Picked(go, EnglishName, mode))
                {
                    pct.CurrentValue = settings.Amount;
                    keepZ.CurrentValue = settings.KeepZ;
                }
                // After an option click, objects that were already selected are no longer taken as
                // the pick.
                go.EnablePreSelect(false, true);
                Picks.Option(go);
            }
            if (getRes != GetResult.Object)
            {
                Picks.Release(go);
                return Result.Cancel;
            }
            Picks.Release(go);
            var objs = go.Objects().Select(o => o.Object()).Where(o => o != null).ToArray();
            // Group members are added here, so a partly picked group still moves as a whole.
            if (move.Groups) objs = Mover.WithGroups(doc, objs);

            // Each object's anchor — the point it is measured and moved from. A
            // block's is its insertion point, so it stays put where it sits inside
            // its own geometry; anything else is ruled by its bounding-box center.
            // The whole group is pulled by the same anchor, so nothing inside it
            // moves relative to anything else.
            var byRoot = new Dictionary<string, List<RhinoObject>>();
            var keyOf = Mover.GroupKeys(objs, move.Groups);
            foreach (var o in objs)
            {
                // Grouped objects that share any group are joined under one key, so a nested
                // group and its outer group move as one. The "g" prefix keeps these keys apart
                // from the Guid strings.
                var key = keyOf(o);
                if (!byRoot.TryGetValue(key, out var list)) byRoot[key] = list = new List<RhinoObject>();
                list.Add(o);
            }
            anchors = new List<(List<RhinoObject> Objects, Point3d Anchor)>();
            foreach (var list in byRoot.Values)
            {
                // Only a block standing alone uses its insertion point; a block inside a group
                // shares the group's box center.
                if (list.Count == 1 && list[0] is InstanceObject inst)
                    anchors.Add((list, inst.InsertionPoint));
                else
                {
                    var bbox = BoundingBox.Empty;
                    foreach (var o in list) bbox.Union(o.Geometry.GetBoundingBox(true));
                    // A group with no valid bounding box gets no anchor, so it is not moved.
                    if (bbox.IsValid) anchors.Add((list, bbox.Center));
                }
            }
            // Nothing measurable was picked, so nothing is moved.
            if (anchors.Count == 0) return Result.Nothing;

            if (settings.Center == "point")
            {
                var gp = new GetPoint();
                gp.SetCommandPrompt(Lang.T("集める中心点", "Center to gather toward"));
                if (gp.Get() != GetResult.Point) return Result.Cancel;
                center = gp.Point();
            }
            else
            {
                // Each group counts once in the mean. For example, anchors (0,0,0), (10,0,0) and
                // (2,6,0) give a center of (4,2,0).
                double sx = 0, sy = 0, sz = 0;
                foreach (var a in anchors) { sx += a.Anchor.X; sy += a.Anchor.Y; sz += a.Anchor.Z; }
                center = new Point3d(sx / anchors.Count, sy / anchors.Count, sz / anchors.Count);
            }

            // Any direction other than "Out" pulls inward.
            outward = settings.Direction == "Out";

            // Preview and dialog. The preview shows the leaning bodies, live; run
            // it by script and it is skipped.
            if (mode == RunMode.Interactive)
            {
                var conduit = new GatherPreview(objs, CompsAt);
                int shown = settings.Amount;
                // The finally block turns the preview off even when the dialog is cancelled or
                // throws.
                try
                {
                    conduit.Set(shown);
                    conduit.Enabled = true;
                    doc.Views.Redraw();

                    var window = new GatherWindow(shown, outward,
                        value => { conduit.Set(value); doc.Views.Redraw(); });
                    if (!window.Run()) return Result.Cancel;
                    shown = window.Percent;
                }
                finally
                {
                    conduit.Enabled = false;
                    doc.Views.Redraw();
                }
                // The amount is saved only after OK, so a cancelled dialog keeps the old amount.
                settings.Amount = shown;
                settings.Clean();
                settings.Save();
            }

            by = CompsAt(settings.Amount);
            // ObjectMove reads the field `by`, so `by` must be filled before Translate runs.
            int count = Mover.Translate(doc, objs, ObjectMove, move.SelectMoved);
            RhinoApp.WriteLine(string.Format(outward
                ? Lang.T("Gather: {0} 個を{3}から {2}% 外へ移動", "Gather: {0} object{1} pushed {2}% away from {3}")
                : Lang.T("Gather: {0} 個を{3}へ {2}% 移動", "Gather: {0} object{1} moved {2}% toward {3}"),
                count, count == 1 ? "" : "s", settings.Amount,
                settings.Center == "point" ? Lang.T("その点", "the point") : Lang.T("共通の中心", "their common center")));
            return count > 0 ? Result.Success : Result.Nothing;

            // The lean comp of every picked object at this amount. The amount
            // enters through the vectors, so the direction and centers are done.
            Dictionary<Guid, Vector3d> CompsAt(int pct)
            {
                // Inward, 50% gives a scale of 0.5, so an anchor at (10,0,0) with the center at
                // (0,0,0) moves by (-5,0,0). Outward, 100% gives -1 and a move of (10,0,0), which
                // doubles the distance.
                double scale = (outward ? -1.0 : 1.0) * pct / 100.0;
                var dict = new Dictionary<Guid, Vector3d>();
                foreach (var (list, anchor) in anchors)
                {
                    var move = (center - anchor) * scale;
                    // KeepZ drops only the vertical part, so the move stays in plan.
                    if (settings.KeepZ) move.Z = 0;
                    // A group whose move is tiny gets no entry, so ObjectMove returns null for its
                    // objects.
                    if (move.IsTiny()) continue;
                    // Every object in a group gets the same vector, so the group keeps its shape.
                    foreach (var o in list) dict[o.Id] = move;
                }
                return dict;
            }

            // The comp of an object, by its anchor's.
            Vector3d? ObjectMove(RhinoObject o) =>
                by.TryGetValue(o.Id, out var move) ? move : (Vector3d?)null;
        }

        // The picked objects and their lean comps, for this run.
        private List<(List<RhinoObject> Objects, Point3d Anchor)> anchors;
        /// <summary>
        /// The center, the direction and the computed moves belong to one run and are set again on
        /// every run.
        /// </summary>
        private Point3d center;
        private bool outward;
        private Dictionary<Guid, Vector3d> by;
    }

    /// <summary>Draws the picked objects where the dialog sets them — live preview.</summary>
    internal sealed class GatherPreview : global::Rhino.Display.DisplayConduit
    {
        private readonly RhinoObject[] objs;
        private readonly HashSet<Guid> ids;
        private readonly Func<int, Dictionary<Guid, Vector3d>> movesAt;
        private Dictionary<Guid, Vector3d> moves = new Dictionary<Guid, Vector3d>();
        private BoundingBox box = BoundingBox.Empty;

        public GatherPreview(RhinoObject[] objs, Func<int, Dictionary<Guid, Vector3d>> movesAt)
        {
            this.objs = objs;
            this.movesAt = movesAt;
            ids = new HashSet<Guid>(objs.Select(o => o.Id));
        }

        /// <summary>
        /// The lean comps at this amount. They enter as vectors, so the direction,
        /// the center and "Height" are worked once, in GatherCommand.
        /// </summary>
        public void Set(int pct)
        {
            // The moves come from the command's own function, so the preview and the final move
            // share one computation.
            moves = movesAt(pct);
            box = BoundingBox.Empty;
            foreach (var o in objs)
            {
                var bb = o.Geometry.GetBoundingBox(true);
                if (!bb.IsValid) continue;
                // The box covers both the original and the moved positions, so neither is clipped
                // from the view.
                box.Union(bb);
                if (moves.TryGetValue(o.Id, out var m))
                {
                    bb.Transform(Transform.Translation(m));
                    box.Union(bb);
                }
            }
        }

        protected override void CalculateBoundingBox(global::Rhino.Display.CalculateBoundingBoxEventArgs e)
        {
            if (box.IsValid) e.IncludeBoundingBox(box);
        }

        protected override void ObjectCulling(global::Rhino.Display.CullObjectEventArgs e)
        {
            // The picked objects are hidden in their real place while the preview draws them where
            // they would move.
            if (e.RhinoObject != null && ids.Contains(e.RhinoObject.Id)) e.CullObject = true;
        }

        protected override void PostDrawObjects(global::Rhino.Display.DrawEventArgs e)
        {
            foreach (var o in objs)
            {
                // Objects with no move are drawn unmoved, so they stay visible while culled.
                var xform = moves.TryGetValue(o.Id, out var m) ? Transform.Translation(m) : Transform.Identity;
                try { e.Display.DrawObject(o, xform); } catch { }
            }
        }
    }

    public sealed class GatherPage : SettingsPage
    {
        private NumberPick amount;
        private RadioGrid center;
        private readonly Eto.Forms.CheckBox keepZ = new Eto.Forms.CheckBox();
        private RadioGrid direction;

        public override string Title => T("Gather 設定", "Gather Settings");

        protected override Eto.Forms.Control Create()
        {
            // 0..100, but 25 / 50 / 75 / 100 are where the choice sits most often.
            amount = Number(new double[] { 25, 50, 75, 100 }, null, 0, 100, true, 70);
            // Which center to lean toward.
            string[] centerValues = { "Common", "Point" };
            string[] centerTips = { T("選んだものの中心の平均", "the mean of the picked objects' centers"),
                                    T("クリックした点", "a picked point") };
            center = Pick(centerValues, centerTips, 0);
            string[] directionValues = { "In", "Out" };
            string[] directionTips = { T("中心に向かって集める", "pull toward the center"),
                                       T("中心から押し広げる (分解図)", "push away from the center (an exploded view)") };
            direction = Pick(directionValues, directionTips, 0).Pictures(Thumbs.GatherDirection);

            var layout = Body();
            layout.Rows.Add(new Eto.Forms.TableRow(Caption(T("向き", "Direction")), direction));
            layout.Rows.Add(new Eto.Forms.TableRow(Caption(T("寄せる量 %", "Amount %")), amount));
            layout.Rows.Add(new Eto.Forms.TableRow(null, Note(T("中心までの距離の何 % 動かすか (100 で中心に集まる)", "how far toward the center (100 puts them all on it)"))));
            layout.Rows.Add(new Eto.Forms.TableRow(Caption(T("中心", "Center")), center));
            layout.Rows.Add(new Eto.Forms.TableRow(null, Check(keepZ, T("高さはそのまま (平面だけ寄せる)", "keep heights (pull in plan only)"))));
            layout.Rows.Add(new Eto.Forms.TableRow(null, Note(T("ブロックは挿入点、グループは Move 設定に従って一体で動きます", "blocks move by their insertion point; groups move as one per the Move settings"))));
            return layout;
        }

        protected override void Fill()
        {
            var cur = GatherSettings.Current;
            amount.Value = cur.Amount;
            center.SelectedIndex = Math.Max(0, Array.IndexOf(GatherSettings.Centers, cur.Center));
            keepZ.Checked = cur.KeepZ;
            direction.SelectedIndex = Math.Max(0, Array.IndexOf(GatherSettings.Directions, cur.Direction));
        }

        protected override void Changed()
        {
            var cur = GatherSettings.Current;
            cur.Amount = amount.IntValue;
            // SelectedIndex is -1 when nothing is chosen; Math.Max maps that to the first entry.
            cur.Center = GatherSettings.Centers[Math.Max(0, center.SelectedIndex)];
            cur.KeepZ = keepZ.Checked == true;
            cur.Direction = GatherSettings.Directions[Math.Max(0, direction.SelectedIndex)];
            // Every edit on the page is cleaned and saved at once, with no separate apply step.
            cur.Clean();
            cur.Save();
        }

        protected override void Reset() => GatherSettings.Current.Reset();
    }

    /// <summary>
    /// How far an object is pulled, as a percentage. Slider and box move
    /// together.
    /// </summary>
    public sealed class GatherWindow : Popup
    {
        public int Percent { get; private set; }

        private readonly Eto.Forms.Slider slider =
            new Eto.Forms.Slider { MinValue = 0, MaxValue = 100, Width = 132 };
        private readonly Eto.Forms.NumericStepper box =
            new Eto.Forms.NumericStepper { MinValue = 0, MaxValue = 100, DecimalPlaces = 0, Width = 80 };
        private readonly Action<int> onChange;
        private bool busy;

        public GatherWindow(int percent, bool outward, Action<int> onChange)
        {
            this.onChange = onChange;
            // The incoming percent is clamped, so an out-of-range saved amount still opens within
            // the slider's range.
            Percent = Math.Max(0, Math.Min(100, percent));
            slider.Value = Percent;
            box.Value = Percent;
            slider.ValueChanged += (s, e) => Guard(() => Take(slider.Value));
            box.ValueChanged += (s, e) => Guard(() => Take((int)Math.Round(box.Value)));

            var ok = PanelKit.Button("OK");
            ok.Click += (s, e) => Guard(() => Close(true));

            var row = new Eto.Forms.TableLayout { Spacing = new Eto.Drawing.Size(6, 0) };
            row.Rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(slider, true), box, Caption("%")));
            var inner = new Eto.Forms.TableLayout();
            inner.Rows.Add(new Eto.Forms.TableRow(Caption(outward
                ? Popup.T("中心から外へ広げる量", "How far out from the center")
                : Popup.T("中心へ寄せる量", "How far toward the center"))));
            inner.Rows.Add(new Eto.Forms.TableRow(row));
            inner.Rows.Add(new Eto.Forms.TableRow(Note(outward
                ? Popup.T("0% はそのまま、100% で中心からの距離が 2 倍", "0% leaves them, 100% doubles their distance from the center")
                : Popup.T("0% はそのまま、100% で中心に集まる", "0% leaves them, 100% puts them all on the center"), 240)));
            Build("Gather", inner, ok, slider);
        }

        /// <summary>Keeps the slider, the box and the geometry on the same number.</summary>
        private void Take(int v)
        {
            // Setting the slider or the box fires the other control's ValueChanged. The busy flag
            // stops that echo from coming back in here.
            if (busy) return;
            // Both controls already stop at 0..100; this clamp also covers values passed from
            // outside.
            v = Math.Max(0, Math.Min(100, v));
            busy = true;
            try
            {
                if (slider.Value != v) slider.Value = v;
                if ((int)Math.Round(box.Value) != v) box.Value = v;
            }
            finally { busy = false; }
            // An unchanged value does not call onChange, which avoids a needless preview rebuild
            // and redraw.
            if (v == Percent) return;
            Percent = v;
            onChange?.Invoke(v);
        }
    }
}
