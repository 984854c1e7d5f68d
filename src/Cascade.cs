using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Obvitix.Kit;
using Command = Rhino.Commands.Command;

namespace Obvitix.Tools.Rhino
{
#if CASCADE_SETTINGS_COPY // the fuller CascadeSettings is CascadeSettings.cs
    // Settings for Cascade.
    //   Count: number of copies stepped along and piled.
    //   Angle: degrees turned at each step about the construction-plane Z through the base point.
    //   Scale: per cent of the size kept at each step, about the same base point (100 keeps the size).
    public sealed class CascadeSettings
    {
        private const string File = "cascade";
        private static CascadeSettings current;
        public int Count { get; set; }
        public double Angle { get; set; }
        public double Scale { get; set; }
        public static CascadeSettings Current
        {
            get
            {
                if (current != null) return current;
                var s = Store.Load<CascadeSettings>(File);
                s.Clean();
                return current = s;
            }
        }
        public void Clean()
        {
            Count = Math.Max(1, Count);
            if (!double.IsFinite(Angle)) Angle = 0;
            if (!double.IsFinite(Scale) || Scale <= 0) Scale = 100;
        }
        public void Save() => Store.Save(File, this);
        public void Reset()
        {
            var f = new CascadeSettings();
            Count = f.Count; Angle = f.Angle; Scale = f.Scale;
            Save();
        }
    }
#endif

    // Cascade - copies the selection with each copy moved, turned and (optionally) scaled about the
    // same base point: pick the objects, give the base point and where the next copy goes, then set
    // the count, the angle turned per step (about the construction plane's Z through the base point)
    // and the size kept per step; the copies are previewed with each change until Enter. The moves,
    // turns and size changes all compound over the copies, unlike an array which puts every copy at
    // a fixed offset from the original.
    [System.Runtime.InteropServices.Guid("3f6a2c1e-8d4b-4a97-b1e5-7c20d9a4f611")]
    public sealed class CascadeCommand : Command
    {
        public override string EnglishName { get { return "Cascade"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The settings object is the shared Current instance, so option and slider edits below
            // change what later runs start from.
            if (!Trial.Allow(doc)) return Result.Cancel;
            var set = CascadeSettings.Current;

            var go = new GetObject();
            go.SetCommandPrompt(Lang.T("複製するオブジェクトを選択", "Objects to cascade"));
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            // Keep the pick while the options below are chosen.
            Picks.Keep(go);
            GetResult pres;
            while (true)
            {
                // The option bounds are rebuilt from the saved values on each pass, so a value
                // changed on the settings page through the Settings option shows up here.
                var count = new OptionInteger(set.Count, 1, CascadeSettings.MaxCount);
                var angle = new OptionDouble(set.Angle, -360, 360);
                var scale = new OptionDouble(set.Scale, 1, 1000);
                go.ClearCommandOptions();
                go.AddOptionInteger("Count", ref count, Lang.T("コピーの数", "Number of copies"));
                go.AddOptionDouble("Angle", ref angle, Lang.T("1 回ごとの回転 (度)", "Turn per step (degrees)"));
                go.AddOptionDouble("Scale", ref scale, Lang.T("1 回ごとの倍率 (%)", "Scale per step (%)"));
                Obvitix.Tools.Rhino.SettingsOption.Add(go);
                // At least one object is needed, and zero as the maximum lets any number be
                // picked.
                pres = go.GetMultiple(1, 0);

                // The values are stored on every pass, including Enter or Esc, so a setting
                // changed while picking stays saved even if the command is cancelled.
                set.Count = count.CurrentValue; set.Angle = angle.CurrentValue; set.Scale = scale.CurrentValue;
                set.Clean(); set.Save();
                if (pres != GetResult.Option) break;
                Obvitix.Tools.Rhino.SettingsOption.Picked(go, EnglishName, mode);
                Picks.Option(go);
            }
            // Esc or any other non-object result ends the command. The kept pick is released first
            // so it does not linger into the next command.
            if (pres != GetResult.Object) { Picks.Release(go); return Result.Cancel; }
            var src = new List<Guid>();
            // Only the ids are kept. The copies are made later from the document objects, not from
            // this selection.
            foreach (var o in go.Objects()) if (o.ObjectId != Guid.Empty) src.Add(o.ObjectId);
            Picks.Release(go);

            var bp = new GetPoint();
            bp.SetCommandPrompt(Lang.T("基点", "Base point"));
            if (bp.Get() != GetResult.Point) return Result.Cancel;
            var b = bp.Point();

            var gv = new GetPoint();
            gv.SetCommandPrompt(Lang.T("1 つ目のコピーの基点の行き先 (Enter = 動かさない)", "Where the base point goes in the first copy (Enter = no move)"));
            gv.SetBasePoint(b, true);
            gv.DrawLineFromPoint(b, true);
            gv.AcceptNothing(true);
            var gr = gv.Get();
            Vector3d v;
            // With Enter the copies stay in place and only turn and scale, so a 0 angle and 100 %
            // scale would stack every copy on the original.
            if (gr == GetResult.Point) v = gv.Point() - b;
            else if (gr == GetResult.Nothing) v = Vector3d.Zero;
            else return Result.Cancel;

            // If there is no active view, world Z is used as the turn axis.
            var axis = doc.Views.ActiveView?.ActiveViewport.ConstructionPlane().ZAxis ?? Vector3d.ZAxis;
            // The source geometry is duplicated once; the preview builds the copies from it while
            // the sliders are tuned.
            var srcs = src.Select(id => doc.Objects.FindId(id)?.Geometry?.Duplicate()).Where(g => g != null).ToArray();
            if (!LiveTune.Run(doc, mode, "Cascade", set,
                k => k
                    .Slider(Lang.T("コピーの数", "Count"), 1, 500, true, () => set.Count,
                        x => set.Count = (int)Math.Round(x), x => ((int)Math.Round(x)).ToString())
                    .Slider(Lang.T("1 回ごとの回転 (度)", "Angle per step (°)"), -180, 180, false, () => set.Angle,
                        x => set.Angle = x, x => x.ToString("0.#") + "°")
                    .Slider(Lang.T("1 回ごとの倍率 (%)", "Scale per step (%)"), 10, 200, false, () => set.Scale,
                        x => set.Scale = x, x => x.ToString("0.#") + "%"),
                () =>
                {
                    // The preview works on a snapshot of the settings, so a slider moved mid-build
                    // does not change the job already running.
                    var s = LiveTune.Copy(set); s.Clean();
                    return new LiveJob(ct =>
                    {
                        var res = new List<GeometryBase>();
                        var step = Step(b, v, axis, s.Angle, s.Scale / 100.0);   // one copy on from the last
                        var tr = Transform.Identity;
                        // The preview stops at 20000 pieces, checked once per step, so a large
                        // count times many objects stays responsive. For example, 500 steps of 50
                        // objects stops after step 400.
                        for (int i = 1; i <= s.Count && !ct.IsCancellationRequested && res.Count < 20000; i++)
                        {
                            // The step is multiplied on the left, so copy i gets step^i. With a
                            // 10° turn and 90 % scale, copy 3 is turned 30° and kept at 72.9 %
                            // size.
                            tr = step * tr;   // each copy applies every earlier step too
                            foreach (var g0 in srcs)
                            {
                                // Each copy duplicates the snapshot, because Transform changes the
                                // geometry in place.
                                var g = g0.Duplicate();
                                if (g.Transform(tr)) res.Add(g);
                            }
                        }
                        return res;
                    });
                },
                null))
                return Result.Cancel;
            // The preview may have left out-of-range values through the sliders, so they are
            // cleaned before they are saved and used.
            set.Clean(); set.Save();

            // One copy's move/turn/scale in front of the last one, so the steps stack instead of
            // all piling on the original.
            var one = Step(b, v, axis, set.Angle, set.Scale / 100.0);
            var ids = new List<Guid>();
            bool cancelled = false;
            // Redraw is off while many objects are added, and the finally block turns it back on.
            doc.Views.RedrawEnabled = false;
            try
            {
                var tr = Transform.Identity;
                using (var prog = Progress.Start("Cascade", set.Count))
                {
                    for (int i = 1; i <= set.Count; i++)
                    {
                        // Stepping before the cancel check means Esc can stop the loop before any
                        // copy of the current step is made.
                        prog.Step();
                        if (prog.Cancelled) { cancelled = true; break; }
                        tr = one * tr;   // each copy applies every earlier step too
                        foreach (var id in src)
                        {
                            var nid = doc.Objects.Transform(id, tr, false);   // false keeps the original
                            if (nid != Guid.Empty) ids.Add(nid);
                        }
                    }
                }
                // On cancel every copy made so far is removed, so a cancelled run leaves nothing
                // behind.
                if (cancelled) { doc.Objects.Delete(ids, true); ids.Clear(); }
            }
            finally
            {
                // Always leave the copies selected with redraw enabled, success or any error.
                doc.Objects.UnselectAll();
                doc.Objects.Select(ids);
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }
            if (cancelled) return Progress.CancelResult("Cascade");
            RhinoApp.WriteLine(string.Format(Lang.T("Cascade: コピー {0} 回、オブジェクト {1} 個", "Cascade: {0} step(s), {1} object(s)"), set.Count, ids.Count));
            // Nothing, not success, is returned when no copy could be made.
            return ids.Count > 0 ? Result.Success : Result.Nothing;
        }

        // What one copy does relative to the last: scale, then turn, then move, all about the base point.
        public static Transform Step(Point3d b, Vector3d v, Vector3d axis, double angleDeg, double factor)
        {
            // RhinoCommon applies the rightmost factor first, so the scale happens before the turn
            // and the move. The move is therefore never scaled or turned.
            return Transform.Translation(v)
                * Transform.Rotation(RhinoMath.ToRadians(angleDeg), axis, b)
                * Transform.Scale(b, factor);
        }
    }

    // Settings page behind the Settings dialog's Cascade pill.
    public sealed class CascadePage : SettingsPage
    {
        private NumberPick count;
        private NumberPick angle;
        private NumberPick scale;

        public override string Title { get { return T("Cascade 設定", "Cascade Settings"); } }

        protected override Control Create()
        {
            count = Number(new double[] { 5, 10, 20, 50 }, null, 1, CascadeSettings.MaxCount, true, 70);
            angle = Number(new double[] { 0, 10, 15, 30 }, null, -360, 360, false, 70);
            // The picker bounds match the command option bounds, so a value set here is accepted
            // there.
            scale = Number(new double[] { 80, 90, 100 }, null, 1, 1000, false, 70);
            var layout = Body();
            layout.Rows.Add(new TableRow(Caption(T("コピーの数", "Count")), count));
            layout.Rows.Add(new TableRow(Caption(T("1 回ごとの回転 (度)", "Angle per step (°)")), angle));
            layout.Rows.Add(new TableRow(Caption(T("1 回ごとの倍率 (%)", "Scale per step (%)")), scale));
            layout.Rows.Add(new TableRow(null, Note(T("移動・回転・倍率はコピーのたびに重なっていく。回転と縮小を一緒に使うと渦巻きになる", "the move, turn and scale compound with every copy; turn and shrink together make a spiral"))));
            return layout;
        }

        protected override void Fill()
        {
            var s = CascadeSettings.Current;
            count.Value = s.Count;
            angle.Value = s.Angle;
            scale.Value = s.Scale;
        }

        protected override void Changed()
        {
            var s = CascadeSettings.Current;
            // Count is rounded because the picker is numeric. Clean then keeps it at 1 or more.
            s.Count = (int)Math.Round(count.Value);
            s.Angle = angle.Value;
            s.Scale = scale.Value;
            s.Clean(); s.Save();
        }

        protected override void Reset() => CascadeSettings.Current.Reset();
    }
}
