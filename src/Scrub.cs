/*
 * Cleans a set of Rhino objects in three passes: it deletes objects that draw nothing, deletes
 * exact duplicates, and sets colour, linetype and print sources back to ByLayer. ScrubCommand and
 * ScrubPage read and write the same ScrubSettings.Current object, and each cleans and saves it
 * after a change. The passes run in order dust, doubles, bare. A shared set of deleted ids makes
 * each later pass skip what an earlier one removed, and every target that survives is selected at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    /// <summary>Deletes what draws nothing and what is drawn twice, and sets the rest ByLayer. Enter with nothing picked takes the whole model.</summary>
    [System.Runtime.InteropServices.Guid("9d2c5a17-3e84-4f60-b7a1-6c0e8f2d4b93")]
    public sealed class ScrubCommand : Command
    {
        public override string EnglishName => "Scrub";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // When Trial.Allow refuses the document, the command cancels before any prompt
            // appears.
            if (!Trial.Allow(doc)) return Result.Cancel;

            var s = ScrubSettings.Current;
            var pick = new GetObject();
            pick.SetCommandPrompt(Lang.T("掃除するオブジェクトを選択 (Enter = モデル全体)", "Objects to scrub (Enter = whole model)"));
            pick.GroupSelect = true;
            pick.SubObjectSelect = false;
            // Accepting nothing lets Enter return GetResult.Nothing, which later selects every
            // normal object in the model.
            pick.AcceptNothing(true);
            pick.EnablePreSelect(true, true);

            // Every path that leaves the loop below calls Picks.Release on this same getter.
            Picks.Keep(pick);

            GetResult get;
            while (true)
            {
                // The options are rebuilt from s on every pass, so they show the values most
                // recently saved.
                pick.ClearCommandOptions();
                var dust   = new OptionToggle(s.Dust,    "Off", "On");
                var doubles = new OptionToggle(s.Doubles, "Off", "On");
                var bare   = new OptionToggle(s.Bare,    "Off", "On");
                // The allowed range is 0 to 1e12; 0 means Auto and is turned into a length when
                // tiny2 is computed.
                var tiny   = new OptionDouble(s.Tiny, 0, 1e12);
                pick.AddOptionToggle("Dust",    ref dust);
                pick.AddOptionToggle("Doubles", ref doubles);
                pick.AddOptionToggle("Bare",    ref bare);
                pick.AddOptionDouble("Tiny", ref tiny, Lang.T("残す最短の曲線 (0 = 自動)", "shortest curve kept (0 = Auto)"));
                SettingsOption.Add(pick);

                // At least one object is needed, and a minimum of 1 with a maximum of 0 puts no
                // upper limit on the count.
                get = pick.GetMultiple(1, 0);
                // After the settings option, the local toggles are not copied back, so they cannot
                // overwrite s; the next pass rebuilds them from s.
                if (get == GetResult.Option && SettingsOption.Picked(pick, EnglishName, mode))
                {
                    Picks.Option(pick);
                    continue;
                }

                // Every result other than the settings option, including an object pick or Enter,
                // stores the current option values, so the choices persist even when the pick ends
                // the loop.
                s.Dust   = dust.CurrentValue;
                s.Doubles = doubles.CurrentValue;
                s.Bare   = bare.CurrentValue;
                s.Tiny   = tiny.CurrentValue;
                s.Clean();
                s.Save();
                if (get != GetResult.Option) break;
                Picks.Option(pick);
            }

            RhinoObject[] targets;
            // For picks, null objects are dropped and Distinct removes an object reached twice,
            // for example once through its group and once directly.
            if (get == GetResult.Nothing)
            {
                // The whole model means normal objects only; locked, hidden, reference, light and
                // grip objects are skipped.
                var settings = new ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = false, HiddenObjects = false, IncludeLights = false, IncludeGrips = false, ReferenceObjects = false };
                targets = doc.Objects.GetObjectList(settings).ToArray();
            }
            else if (get == GetResult.Object)
                targets = pick.Objects().Select(o => o.Object()).Where(o => o != null).Distinct().ToArray();
            else { Picks.Release(pick); return Result.Cancel; }

            Picks.Release(pick);

            if (targets.Length == 0)
            {
                RhinoApp.WriteLine(Lang.T("Scrub: 掃除するものがない", "Scrub: nothing to clean"));
                return Result.Nothing;
            }
            // With every switch off, the command returns before it changes the document.
            if (!s.Dust && !s.Doubles && !s.Bare)
            {
                RhinoApp.WriteLine(Lang.T("Scrub: スイッチがすべてオフ", "Scrub: every switch is off"));
                return Result.Nothing;
            }

            // Auto uses ten times the model tolerance; for example, a tolerance of 0.001 gives a
            // shortest kept length of 0.01.
            double tiny2 = s.Tiny > 0 ? s.Tiny : 10 * doc.ModelAbsoluteTolerance;
            // Ids are added only after a successful Delete, and the later passes use this set to
            // skip those objects.
            var deleted = new HashSet<Guid>();
            int dust2 = 0, doubled = 0, popped = 0;

            // An object counts as dust only if Delete also succeeds.
            if (s.Dust)
                foreach (var o in targets)
                    if (IsDust(o, tiny2) && doc.Objects.Delete(o, quiet: true)) { deleted.Add(o.Id); dust2++; }

            if (s.Doubles)
            {
                // The floor of 1e-9 keeps the divisions in the key finite when the model tolerance
                // is zero.
                double tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-9);
                // Objects are compared only within the same type, layer and rounded box. For
                // example, with tol 0.01, Min.X values of 1.004 and 1.0049 both round to "100" and
                // share a group.
                var sets = new Dictionary<string, List<RhinoObject>>();
                foreach (var o in targets)
                {
                    if (deleted.Contains(o.Id) || o.Geometry == null) continue;
                    BoundingBox box = o.Geometry.GetBoundingBox(false);
                    if (!box.IsValid) continue;
                    // Grouped to tolerance; GeometryEquals then draws the sharp line.
                    string key = string.Format("{0}|{1}|{2:F0}|{3:F0}|{4:F0}|{5:F0}|{6:F0}|{7:F0}",
                                 o.ObjectType, o.Attributes.LayerIndex,
                                 box.Min.X / tol, box.Min.Y / tol, box.Min.Z / tol,
                                 box.Max.X / tol, box.Max.Y / tol, box.Max.Z / tol);
                    if (!sets.TryGetValue(key, out var set)) sets[key] = set = new List<RhinoObject>();
                    set.Add(o);
                }
                foreach (var set in sets.Values)
                {
                    // A group with a single member has nothing to compare against.
                    if (set.Count < 2) continue;
                    // Sorting by runtime serial number gives a fixed order, so the lowest-numbered
                    // copy is kept and later equal copies are deleted.
                    set.Sort((a, b) => a.RuntimeSerialNumber.CompareTo(b.RuntimeSerialNumber));
                    var kept = new List<RhinoObject>();
                    foreach (var o in set)
                    {
                        // Each object is tested against every copy kept so far. If Delete fails,
                        // the object joins kept and can still match later objects.
                        if (kept.Any(k => GeometryBase.GeometryEquals(k.Geometry, o.Geometry)) && doc.Objects.Delete(o, quiet: true))
                        { deleted.Add(o.Id); doubled++; }
                        else kept.Add(o);
                    }
                }
            }

            if (s.Bare)
                foreach (var o in targets)
                {
                    if (deleted.Contains(o.Id)) continue;
                    ObjectAttributes a = o.Attributes;
                    // Objects whose four sources are already ByLayer are neither modified nor
                    // counted in popped.
                    if (a.ColorSource == ObjectColorSource.ColorFromLayer && a.LinetypeSource == ObjectLinetypeSource.LinetypeFromLayer &&
                        a.PlotColorSource == ObjectPlotColorSource.PlotColorFromLayer && a.PlotWeightSource == ObjectPlotWeightSource.PlotWeightFromLayer)
                        continue;
                    // Only the four source settings change on the duplicate; the stored colour,
                    // linetype and plot values stay as they were.
                    ObjectAttributes c = a.Duplicate();
                    c.ColorSource = ObjectColorSource.ColorFromLayer;
                    c.LinetypeSource = ObjectLinetypeSource.LinetypeFromLayer;
                    c.PlotColorSource = ObjectPlotColorSource.PlotColorFromLayer;
                    c.PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromLayer;
                    if (doc.Objects.ModifyAttributes(o, c, quiet: true)) popped++;
                }

            // Every surviving target is selected, including objects that no pass changed.
            doc.Objects.UnselectAll();
            foreach (var o in targets)
                if (!deleted.Contains(o.Id)) doc.Objects.Select(o.Id);
            doc.Views.Redraw();
            RhinoApp.WriteLine(string.Format(Lang.T("Scrub: ゴミ {0} 個・重複 {1} 個を削除、{2} 個を ByLayer に ({3} 個を検査)", "Scrub: {0} junk deleted, {1} duplicates deleted, {2} set to ByLayer ({3} objects checked)"), dust2, doubled, popped, targets.Length));
            return Result.Success;
        }

        /// <summary>Draws nothing: a tiny curve, an empty text or dot, a tiny hatch, invalid geometry.</summary>
        private static bool IsDust(RhinoObject o, double tiny)
        {
            // Missing geometry counts as dust.
            GeometryBase g = o.Geometry;
            if (g == null) return true;

            // Control-point garbage fails validity without being small.
            if (!g.IsValid) return true;

            // Geometry that is valid and of any type not listed here is kept.
            switch (g)
            {
                case Curve curve:
                    return curve.GetLength() < tiny;
                case TextEntity text:
                    return string.IsNullOrWhiteSpace(text.PlainText);
                case TextDot dot:
                    return string.IsNullOrWhiteSpace(dot.Text);
                case Hatch hatch:
                    // The hatch area comes from its boundary curves and is compared with tiny
                    // squared; for example, tiny 0.01 gives a limit of 0.0001. A failed area
                    // computation counts as dust.
                    var mass = AreaMassProperties.Compute(hatch.Get3dCurves(true));
                    return mass == null || mass.Area < tiny * tiny;
            }
            return false;
        }
    }

    /// <summary>Scrub's page in the kit's settings window — the same switches its dialog shows.</summary>
    public sealed class ScrubPage : SettingsPage
    {
        public override string   Title => T("Scrub 設定", "Scrub Settings");
        CheckBox dust, doubles, bare;
        NumberPick tiny;

        protected override Control Create()
        {
            dust    = new CheckBox();
            doubles = new CheckBox();
            bare    = new CheckBox();
            // As in the command's Tiny option, 0 is labelled Auto and the range is 0 to 1e12.
            tiny    = Number(new[] { 0d }, new[] { "Auto" }, 0, 1e12, false, 70);
            // Every control reports its changes through Edited.
            dust.CheckedChanged    += delegate { Edited(); };
            doubles.CheckedChanged += delegate { Edited(); };
            bare.CheckedChanged    += delegate { Edited(); };
            tiny.ValueChanged      += delegate { Edited(); };

            var table = Body();
            table.Rows.Add(new TableRow(null, Check(dust,    T("ゴミを消す (極短線・空の文字・不正形状)", "Dust: delete junk (tiny curves, empty text, invalid)"))));
            table.Rows.Add(new TableRow(Caption(T("極短線の長さ", "Tiny"), true), tiny));
            table.Rows.Add(new TableRow(null, Check(doubles, T("重複を消す", "Doubles: delete exact duplicates"))));
            table.Rows.Add(new TableRow(null, Check(bare,    T("色・線種・印刷を ByLayer に戻す", "Bare: color, linetype, print back to ByLayer"))));
            table.Rows.Add(new TableRow(null, Note(T("選択なしで Enter = モデル全体", "Enter with nothing selected = whole model"))));
            return table;
        }

        /// <summary>
        /// The controls are loaded from the same settings object the command edits.
        /// </summary>
        protected override void Fill()
        {
            ScrubSettings s = ScrubSettings.Current;
            dust.Checked   = s.Dust;
            doubles.Checked = s.Doubles;
            bare.Checked   = s.Bare;
            tiny.Value     = s.Tiny;
        }

        /// <summary>
        /// Comparing with true makes an unset (null) check state count as off.
        /// </summary>
        protected override void Changed()
        {
            ScrubSettings s = ScrubSettings.Current;
            s.Dust    = dust.Checked == true;
            s.Doubles = doubles.Checked == true;
            s.Bare    = bare.Checked == true;
            s.Tiny    = tiny.Value;
            // As in the command, the values are cleaned before they are saved.
            s.Clean();
            s.Save();
        }

        protected override void Reset() => ScrubSettings.Current.Reset();
    }
}
