/*
 * Places each selected object, or group of objects that moves together, on one picked curve.
 * RunCommand asks for the objects while letting the user change options, saving the settings after
 * every pass. It then asks for the curve and drops any group that contains that curve. A live
 * preview positions copies of the geometry, and the originals move only once the preview is
 * accepted. Both the preview and the final move get their transforms from Plan, which keeps the
 * order the groups already have along the curve and gives each one a target distance from the
 * curve's start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// String　- Along　= 選んだオブジェクトを、1 つずつ 1 本の曲線の上に乗せて、
    ///   順に並べる
    ///   -- 2 番目に選ぶのは Curve。どこから始まり、どこで終わるかが向きを決める。
    /// </summary>
    [System.Runtime.InteropServices.Guid("0ec94ce4-0df9-455a-adf0-cd351d98636c")]
    public sealed class StringCommand : Command
    {
        public override string EnglishName => "String";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;
            // The shared settings object is read and written by the option loop, the live preview
            // and the final Plan call.
            var set = StringSettings.Current;

            var go = new GetObject();
            go.SetCommandPrompt(Lang.T("曲線に並べるオブジェクトを選択", "Objects to string along a curve"));
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            Picks.Keep(go);

            RhinoObject[] objs;
            GetResult gr;
            for (;;)
            {
                // The options are rebuilt on every pass so that each prompt shows the values
                // changed on the pass before.
                var op1 = new OptionDouble(set.Step, 0, 1e12);
                var op2 = new OptionToggle(set.Turn, "No", "Yes");
                go.ClearCommandOptions();
                int i1 = go.AddOptionList("Spacing", StringSettings.SpacingNames, set.Spacing);
                go.AddOptionDouble("Step", ref op1, Lang.T("間隔 (0 = 自動 1 m)", "Step (0 = Auto 1 m)"));
                int i2 = go.AddOptionList("Anchor", StringSettings.AnchorNames, set.Anchor);
                go.AddOptionToggle("Turn", ref op2);
                SettingsOption.Add(go);

                // At least one object is required and there is no upper limit; clicking an option
                // returns Option, and the loop prompts again.
                gr = go.GetMultiple(1, 0);
                set.Step = op1.CurrentValue;
                set.Turn = op2.CurrentValue;
                // A list option is told apart by the index AddOptionList returned for it, i1 or
                // i2.
                if (gr == GetResult.Option && go.OptionIndex() == i1)
                    set.Spacing = go.Option().CurrentListOptionIndex;
                if (gr == GetResult.Option && go.OptionIndex() == i2)
                    set.Anchor = go.Option().CurrentListOptionIndex;
                // Settings are saved on every pass, so choices made here are kept even if the
                // command is cancelled later.
                set.Clean();
                set.Save();

                if (gr != GetResult.Option) break;
                SettingsOption.Picked(go, EnglishName, mode);
                Picks.Option(go);
            }
            if (gr != GetResult.Object) { Picks.Release(go); return Result.Cancel; }

            objs = go.Objects().Select(x => x.Object()).Where(o => o != null).ToArray();
            Picks.Release(go);

            var cg = new GetObject();
            cg.SetCommandPrompt(Lang.T("並べる先の曲線を選択", "Curve to string them along"));
            cg.GeometryFilter = ObjectType.Curve;
            // Preselected objects are not used here, so the objects already picked cannot be taken
            // as the curve.
            cg.EnablePreSelect(false, true);
            cg.SubObjectSelect = false;
            if (cg.Get() != GetResult.Object) return Result.Cancel;
            // A duplicate is planned on, so measuring and evaluating it never touches the
            // document's curve.
            var rail = cg.Object(0).Curve()?.DuplicateCurve();
            var railId = cg.Object(0).ObjectId;
            cg.Object(0).Object()?.Select(false);
            if (rail == null) return Result.Cancel;

            // A group that includes the curve itself is dropped, so the curve is never moved onto
            // itself.
            var units = RandomCore.Units(doc, objs).Where(u =>
                !u.Objects.Any(o => o.Id == railId)).ToList();
            if (units.Count == 0)
            {
                RhinoApp.WriteLine(Lang.T("String: 並べるものがない", "String: nothing to string"));
                return Result.Nothing;
            }

            // ライブ調整は複製の上で並べる。並び具合はつまみに合わせて描き直すが、
            // 元のオブジェクトはつまみを動かし終わって OK を押した時だけ動く
            var flat = units.SelectMany(u => u.Objects).ToList();
            var geo = units.Select(u => u.Objects.Select(o => o.Geometry).ToList()).ToList();
            // Both anchor kinds are computed up front (0 = pivot, 1 = box center), so switching
            // Anchor in the preview needs no recomputation.
            var anc = new[] { units.Select(u => Anchor(u, 0)).ToList(),
                              units.Select(u => Anchor(u, 1)).ToList() };
            // The floor keeps the slider range valid for a zero-length curve; with len 100 and st0
            // 1 the slider spans 0.5 to 100.
            double len = Math.Max(rail.GetLength(), 1e-6);
            double st0 = set.StepFor(doc);
            if (!LiveTune.Run(doc, mode, EnglishName, set,
                kn => kn.Choice(Lang.T("並べ方", "Spacing"), StringSettings.SpacingNames,
                        () => set.Spacing, i => set.Spacing = i)
                    .Slider(Lang.T("間隔", "Step"), Math.Min(st0, len / 200.0), Math.Max(st0, len), true,
                        () => set.StepFor(doc), x => set.Step = x, x => x.ToString("0.###"))
                    .Choice(Lang.T("曲線に乗せる点", "Anchor"), StringSettings.AnchorNames,
                        () => set.Anchor, i => set.Anchor = i)
                    .Choice(Lang.T("向き", "Turn"), new[] { "Off", "On" },
                        () => set.Turn ? 1 : 0, i => set.Turn = i == 1),
                () =>
                {
                    // A snapshot of the settings and a copy of the curve keep a running job
                    // unaffected by later knob moves.
                    var cur = LiveTune.Copy(set);
                    cur.Clean();
                    double step = cur.StepFor(doc);
                    var rl = rail.DuplicateCurve();
                    return new LiveJob(ct =>
                    {
                        // Spacing index 1 selects Step mode and 0 selects Fit; the count left past
                        // the end is not needed for the preview.
                        var r = Plan(rl, anc[cur.Anchor == 0 ? 0 : 1], cur.Spacing == 1, step, cur.Turn, out _);
                        var outp = new List<GeometryBase>();
                        // The 5000 limit is checked only before each group, so a large last group
                        // can push the output past it.
                        for (int i = 0; i < geo.Count && outp.Count < 5000; i++)
                        {
                            // When cancelled, the job returns whatever pieces were built so far.
                            if (ct.IsCancellationRequested) break;
                            foreach (var g in geo[i])
                            {
                                var d = g.Duplicate();
                                if (d == null) continue;
                                // A group with no transform, one that falls past the curve's end,
                                // is shown where it already is.
                                if (r[i].HasValue) d.Transform(r[i].GetValueOrDefault());
                                outp.Add(d);
                            }
                        }
                        return outp;
                    });
                },
                flat.Select(o => o.Id)))
                return Result.Cancel;
            set.Clean();
            set.Save();

            // Anchor(u, set.Anchor) gives the same points as the preview's anc lists, so the final
            // layout matches what was previewed.
            var moves = Plan(rail, units.Select(u => Anchor(u, set.Anchor)).ToList(),
                set.Spacing == 1, set.StepFor(doc), set.Turn, out int left);
            // Every object in a group gets the same transform, keyed by object id.
            var by = new Dictionary<Guid, Transform>();
            for (int i = 0; i < units.Count; i++)
            {
                var t = moves[i];
                if (!t.HasValue) continue;
                foreach (var o in units[i].Objects) by[o.Id] = t.Value;
            }
            // Objects with no entry get null from the lookup, which Mover.Apply is given for
            // pieces left in place.
            int n = Mover.Apply(doc, units.SelectMany(u => u.Objects),
                o => by.TryGetValue(o.Id, out var x) ? (Transform?)x : null, true);
            // The count shown is the number of planned moves, not the number Mover.Apply reports.
            RhinoApp.WriteLine(string.Format(Lang.T("String: {0} 個を曲線上に並べた{1}", "String: {0} piece(s) strung{1}"),
                moves.Count(x => x.HasValue), left > 0
                    ? string.Format(Lang.T("、{0} 個は曲線の先なので動かさず", ", {0} past the end left in place"), left) : ""));
            return n > 0 ? Result.Success : Result.Nothing;
        }

        static Point3d Anchor(ShuffleCommand.Unit u, int anchor)
        {
            // Any nonzero anchor value means the center of the group's bounding box.
            if (anchor != 0) return Mover.Box(u.Objects).Center;
            return RandomCore.Pivot(u);
        }

        /// <summary>
        /// 物が並ぶ先：曲線の始まりから終わりへ。準備する点の数だけ用意する
        /// (ライブ調整の複製と本物の両方に使う)
        /// </summary>
        public static List<Transform?> Plan(Curve rail, List<Point3d> anchors, bool byStep, double step,
            bool turn, out int left)
        {
            left = 0;
            int n = anchors.Count;
            // A null entry means that group is left where it is.
            var moves = Enumerable.Repeat(default(Transform?), n).ToList();
            double len = rail.GetLength();
            // The negated comparison also returns all nulls when the length is NaN.
            if (n == 0 || !(len > 2.3283064365386963e-10)) return moves;

            var cp = new double[n];      // 置く点がいま乗っている位置(曲線のパラメータ)
            var s0 = new double[n];      // 曲線の始点からの道のり
            for (int i = 0; i < n; i++)
            {
                rail.ClosestPoint(anchors[i], out cp[i]);
                // An anchor whose closest point is the start of the domain gets distance 0 without
                // measuring a length.
                s0[i] = cp[i] - rail.Domain.T0 > 2.3283064365386963e-10 ? rail.GetLength(new Interval(rail.Domain.T0, cp[i])) : 0;
            }
            // The k-th slot on the curve goes to the k-th group by current distance, with ties
            // kept in input order, so the groups keep their existing sequence.
            var order = Enumerable.Range(0, n).OrderBy(i => s0[i]).ThenBy(i => i).ToArray();

            bool closed = rail.IsClosed;
            for (int k = 0; k < n; k++)
            {
                double s;
                if (byStep)
                {
                    // For example, with len 10, step 3 and n 5, the slots are 0, 3, 6, 9 and 12;
                    // the last one is past the end, so left becomes 1 and that group is not moved.
                    s = k * step;
                    if (s > len * (1 + 1e-9)) { left++; continue; }
                    // The small relative tolerance admits a slot that overshoots the end only by
                    // rounding; Min then pins it to the end.
                    s = Math.Min(s, len);
                }
                else if (closed)
                    s = len * k / n;
                else
                    s = n == 1 ? len * 0.5 : len * k / (n - 1);

                if (!rail.LengthParameter(s, out double tp))
                    tp = s >= len ? rail.Domain.T1 : rail.Domain.T0;
                int i = order[k];
                var target = rail.PointAt(tp);
                var t = Transform.Translation(target - anchors[i]);
                if (turn)
                {
                    var tv = rail.TangentAt(cp[i]);
                    var tn = rail.TangentAt(tp);
                    if (Math.Abs(tv.X) + Math.Abs(tv.Y) > 1e-9 && Math.Abs(tn.X) + Math.Abs(tn.Y) > 1e-9)
                        t = Transform.Rotation(Math.Atan2(tn.Y, tn.X) - Math.Atan2(tv.Y, tv.X),
                            Vector3d.ZAxis, target) * t;
                }
                moves[i] = t;
            }
            return moves;
        }
    }
}
