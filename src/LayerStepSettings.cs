/*
 * Keeps one flag, SkipEmpty, in a lazily loaded shared settings object that both the page and the
 * command read and save. The command walks the layers in tree order, soloing and making current
 * one layer per Next or Prev. It records every layer it had to unlock. Enter keeps the last solo
 * state and relocks the recorded layers except the current one. Any other non-option result
 * restores the snapshot taken at the start and relocks them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    // Whether stepping passes over layers that hold no objects.
    public sealed class LayerStepSettings
    {
        public bool SkipEmpty { get; set; } = true;

        private const string File = "layerstep";
        private static LayerStepSettings current;

        public static LayerStepSettings Current
        {
            // The first access loads from the store and later reads return the same instance, so
            // edits made on the page are seen by the command.
            get { return current ?? (current = Store.Load<LayerStepSettings>(File)); }
        }

        public void Save()
        {
            Store.Save(File, this);
        }

        public void Reset()
        {
            // Defaults come from a fresh instance's initializers, so Reset follows the property
            // default (true).
            var d = new LayerStepSettings();
            SkipEmpty = d.SkipEmpty;
            Save();
        }
    }

    public sealed class LayerStepPage : SettingsPage
    {
        private readonly Eto.Forms.CheckBox skip = new Eto.Forms.CheckBox();

        public override string Title { get { return T("LayerStep 設定", "LayerStep Settings"); } }

        protected override Eto.Forms.Control Create()
        {
            var l = Body();
            l.Rows.Add(new Eto.Forms.TableRow(null, Check(skip, T("オブジェクトのないレイヤは飛ばす", "skip layers with no objects"))));
            return l;
        }

        protected override void Fill()
        {
            skip.Checked = LayerStepSettings.Current.SkipEmpty;
        }

        protected override void Changed()
        {
            var l = LayerStepSettings.Current;
            // Checked is a nullable bool, so an indeterminate box counts as false.
            l.SkipEmpty = skip.Checked == true;
            l.Save();
        }

        protected override void Reset()
        {
            LayerStepSettings.Current.Reset();
        }
    }

    [System.Runtime.InteropServices.Guid("d9bbf0ae-2693-4615-84af-e458991158f5")]
    public sealed class LayerStepCommand : Command
    {
        public override string EnglishName { get { return "LayerStep"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;
            var settings = LayerStepSettings.Current;

            // Taken before any layer is touched, so a cancel can put the layer state back.
            var start = LayerTree.Snapshot.Take(doc);
            var cur = doc.Layers.CurrentLayer.Id;
            var steps = Steps(doc, settings.SkipEmpty);
            if (steps.Count == 0)
            {
                RhinoApp.WriteLine(Lang.T("LayerStep: 順に見るレイヤがない", "LayerStep: no layer to step through"));
                return Result.Nothing;
            }

            int at = steps.FindIndex(l => l.Id == cur);
            // The current layer may be missing from the list, for example when it is empty and
            // skipped; stepping then starts at the first entry.
            if (at < 0) at = 0;

            // Holds the indices of layers that Show unlocked, so they can be locked again when the
            // command ends.
            var unlocked = new HashSet<int>();
            Show(doc, steps[at], unlocked);

            var skip = new OptionToggle(settings.SkipEmpty, "No", "Yes");
            while (true)
            {
                var go = new GetOption();
                go.SetCommandPrompt("LayerStep  " + steps[at].FullPath + "  (" + (at + 1) + "/" + steps.Count + ")");
                go.AcceptNothing(true);
                int next = go.AddOption("Next");
                int prev = go.AddOption("Prev");
                go.AddOptionToggle("SkipEmpty", ref skip);
                SettingsOption.Add(go);

                var res = go.Get();
                if (res == GetResult.Nothing) break;
                if (res != GetResult.Option)
                {
                    doc.Views.RedrawEnabled = false;
                    try
                    {
                        start.Restore(doc);
                        // An except value of -1 matches no index, so only the current layer is
                        // left unlocked.
                        Relock(doc, unlocked, -1);
                    }
                    finally
                    {
                        doc.Views.RedrawEnabled = true;
                        doc.Views.Redraw();
                    }
                    return Result.Cancel;
                }
                if (res == GetResult.Option)
                {
                    int i = go.Option().Index;
                    // Wraps around both ways: with 5 steps, Next from 4 gives 0, and Prev from 0
                    // gives (0 - 1 + 5) % 5 = 4.
                    if (i == next) at = (at + 1) % steps.Count;
                    else if (i == prev) at = (at - 1 + steps.Count) % steps.Count;
                    else
                    {
                        // When Picked reports true, the toggle is reloaded from the stored setting
                        // before being written back.
                        if (SettingsOption.Picked(go, EnglishName, mode)) skip.CurrentValue = settings.SkipEmpty;
                        settings.SkipEmpty = skip.CurrentValue;
                        settings.Save();
                        var was = steps[at].Id;
                        var rebuilt = Steps(doc, settings.SkipEmpty);
                        // If the new filter leaves no layers, the old list and position are kept
                        // and nothing is redrawn.
                        if (rebuilt.Count == 0) continue;
                        steps = rebuilt;
                        // A layer dropped by the new filter is not found, and stepping restarts at
                        // 0.
                        at = Math.Max(0, steps.FindIndex(l => l.Id == was));
                    }
                    Show(doc, steps[at], unlocked);
                }
            }

            // The start snapshot is stored only when none is saved yet, so an earlier saved state
            // is not overwritten.
            if (LayerTree.Snapshot.Saved(doc) == null) start.Save(doc);
            Relock(doc, unlocked, doc.Layers.CurrentLayerIndex);
            LayerTree.UndoCurrent(doc, cur);
            RhinoApp.WriteLine(Lang.T("LayerStep: \"{0}\" を単独表示のまま (LayerSolo, Enter: 元に戻す)", "LayerStep: \"{0}\" kept solo (LayerSolo, Enter: restore)"),
                steps[at].FullPath);
            return Result.Success;
        }

        private static List<global::Rhino.DocObjects.Layer> Steps(RhinoDoc doc, bool skipEmpty)
        {
            var all = LayerTree.TreeOrder(doc);
            if (!skipEmpty) return all;
            var counts = LayerTree.ObjectCounts(doc);
            // Layers with no entry in the count map are treated as empty and dropped.
            return all.Where(l => counts.ContainsKey(l.Index)).ToList();
        }

        // Put back the lock on everything this stepping unlocked, except the
        // given layer and the current layer.
        private static void Relock(RhinoDoc doc, HashSet<int> unlocked, int except)
        {
            foreach (var i in unlocked)
            {
                if (i == except || i == doc.Layers.CurrentLayerIndex) continue;
                var l = doc.Layers[i];
                l.IsLocked = true;
                l.CommitChanges();
            }
        }

        private static void Show(RhinoDoc doc, global::Rhino.DocObjects.Layer l, HashSet<int> unlocked)
        {
            doc.Views.RedrawEnabled = false;
            try
            {
                // The layer is read from the table by index, so the lock test sees changes
                // committed after the list was built.
                var fresh = doc.Layers[l.Index];
                if (fresh.IsLocked)
                {
                    fresh.IsLocked = false;
                    fresh.CommitChanges();
                    // Only layers this call actually unlocked are recorded; the set keeps repeat
                    // visits from adding an index twice.
                    unlocked.Add(l.Index);
                }
                doc.Layers.ForceLayerVisible(l.Id);
                doc.Layers.SetCurrentLayerIndex(l.Index, true);
                LayerTree.Solo(doc, new[] { l.Index }, l.Index);
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }
        }
    }
}
