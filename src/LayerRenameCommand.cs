// LayerRename: edits the names of layers. Selected objects' layers are the
// targets when there is a selection, every layer otherwise.
using System;
using System.Collections.Generic;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino;

/// <summary>
/// Marks the command class with a fixed Guid, which the host can use to identify it.
/// </summary>
[System.Runtime.InteropServices.Guid("7d8d818c-34e7-433d-8a0f-c1f9ef0f704e")]
public sealed class LayerRenameCommand : Command
{
    public override string EnglishName => "LayerRename";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!Trial.Allow(doc)) return Result.Cancel;
        // Selected objects are taken without grips or lights. Distinct collapses many objects on
        // one layer into a single target.
        var layers = doc.Objects.GetSelectedObjects(false, false).Select(o => o.Attributes.LayerIndex)
            .Distinct().ToList();
        var fromSelection = layers.Count > 0;
        var targets = (fromSelection ? layers.Select(i => doc.Layers[i]) : LayerTree.Live(doc))
            .Where(l => l != null && !l.IsDeleted && !l.IsReference).ToList();
        // Deleted layers stay in the table as placeholders; the filter keeps
        // them and reference layers out of the targets.
        if (targets.Count == 0)
        {
            RhinoApp.WriteLine(Lang.T("LayerRename: 名前を変えるレイヤがない", "LayerRename: no layer to rename"));
            return Result.Nothing;
        }
        // The strip choice starts from the stored setting. Find, replace, prefix and suffix start
        // unset on every run.
        var plan = new LayerRenamePlan { Strip = LayerRenameSettings.Current.Strip };
        if (mode == RunMode.Interactive)
        {
            if (!new LayerRenameWindow(doc, targets, plan, fromSelection).Run()) return Result.Cancel;
        }
        else if (!Scripted(plan, mode)) return Result.Cancel;
        // Evaluated again after the window or prompts, so the plan that is committed always
        // matches the final inputs.
        plan.Evaluate(doc, targets);
        if (plan.Accepted.Count == 0)
        {
            RhinoApp.WriteLine(string.Format(Lang.T("LayerRename: 名前の変更なし{0}", "LayerRename: nothing renamed{0}"),
                               plan.Refused.Count > 0 ? string.Format(Lang.T(" ({0} 個は不可)", " ({0} refused)"), plan.Refused.Count) : ""));
            return Result.Nothing;
        }
        // Each pass renames every layer whose target name is free, so chains
        // (A→B→C) and swaps (A↔B) unwind without ever committing a name that
        // is already taken; a cycle with no free name parks one layer on a
        // temporary name that a later pass lifts to its target. The loop is
        // bounded by the pair count in case a target stays taken.
        int done = Commit(doc, plan.Accepted);
        doc.Views.Redraw();
        RhinoApp.WriteLine(string.Format(Lang.T("LayerRename: レイヤ {0} 個の名前を変更{2}", "LayerRename: {0} layer{1} renamed{2}"), done, done == 1 ? "" : "s",
                           plan.Refused.Count > 0 ? string.Format(Lang.T("、{0} 個は不可 (空・無効・兄弟と同名)", ", {0} refused (empty, invalid or same as a sibling)"), plan.Refused.Count) : ""));
        return Result.Success;
    }

    /// <summary>
    /// Returns how many layers ended up with exactly their accepted name. A layer still parked on a
    /// temporary name when the passes run out is not counted.
    /// </summary>
    static int Commit(RhinoDoc doc, Dictionary<int, string> accepted)
    {
        var left = new Dictionary<int, string>(accepted);
        var done = 0;
        // Pass budget is 2n+4. For example, 3 pending renames allow 10 passes, enough for each
        // layer to take one temporary hop and one final hop, with some slack.
        for (var pass = 2 * left.Count + 4; left.Count > 0 && pass-- > 0;)
        {
            // Leaves are pending renames whose target name is not held by another live sibling at
            // the start of this pass.
            var leaves = left.Where(kv => Free(kv.Key, kv.Value)).Select(kv => kv.Key).ToList();
            if (leaves.Count == 0)
            {
                // A cycle among changed layers: break it with one hop of
                // spare room under a private name, which the next pass turns
                // into the target once its partner has moved on.
                var key = left.Keys.First();
                // The temporary name is built from the layer's own Id. It therefore differs from
                // every other layer's temporary name and from any typed target.
                Set(key, "tmp" + doc.Layers[key].Id.ToString("N"));
                continue;
            }
            foreach (var idx in leaves)
            {
                // Checked again because an earlier rename in this same pass may now hold the name,
                // for example when two pending targets differ only in letter case.
                if (!Free(idx, left[idx])) continue;  // a prior rename in this pass may have taken the name
                Set(idx, left[idx]);
                // Counts the rename only if the host kept the name as given. The entry is removed
                // either way, so a rejected name is never retried.
                if (doc.Layers[idx].Name == left[idx]) done++;
                left.Remove(idx);
            }
        }

        return done;

        bool Free(int idx, string name)
        {
            // A deleted layer keeps its name and parent id, so it is left out
            // of the clash test.
            var me = doc.Layers[idx];
            // The clash test is case-insensitive and only looks among layers with the same parent.
            // Layers in other branches may share the name.
            var clash = doc.Layers.Any(o => o != null && !o.IsDeleted && o.Index != idx &&
                                            o.ParentLayerId == me.ParentLayerId &&
                                            string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
            return !clash;
        }

        void Set(int idx, string name)
        {
            var layer = doc.Layers[idx];
            layer.Name = name;
            layer.CommitChanges();
        }
    }

    static bool Scripted(LayerRenamePlan p, RunMode mode)
    {
        // Toggle labels are ordered false then true, so the initial value maps straight from
        // Strip.
        var strip = new OptionToggle(p.Strip, "No", "Yes");
        while (true)
        {
            var go = new GetOption();
            go.SetCommandPrompt(Lang.T("レイヤ名を変更 (Enter で適用)", "Rename layers (Enter to apply)"));
            go.AcceptNothing(true);
            var oFind = go.AddOption("Find");
            var oRep = go.AddOption("Replace");
            var oPre = go.AddOption("Prefix");
            var oSuf = go.AddOption("Suffix");
            go.AddOptionToggle("StripCopy", ref strip);
            SettingsOption.Add(go);
            var got = go.Get();
            // Enter with no option ends the prompt loop and applies the plan. Escape or any other
            // result cancels the command.
            if (got == GetResult.Nothing) break;
            if (got != GetResult.Option) return false;
            if (SettingsOption.Picked(go, "LayerRename", mode))
            {
                // After the settings option, the toggle is reloaded so it shows a value that may
                // have been changed there.
                strip.CurrentValue = LayerRenameSettings.Current.Strip;
                continue;
            }
            var o = go.Option().Index;
            // Any option other than the four text fields, which here means the strip toggle, only
            // records its value and prompts again.
            if (o != oFind && o != oRep && o != oPre && o != oSuf) { p.Strip = strip.CurrentValue; continue; }
            var line = new GetString();
            line.SetCommandPrompt(o == oFind ? Lang.T("検索", "Find") : o == oRep ? Lang.T("置換後", "Replace with") : o == oPre ? Lang.T("接頭辞", "Prefix") : Lang.T("接尾辞", "Suffix"));
            line.AcceptNothing(true);
            var r = line.GetLiteralString();
            if (r == GetResult.Cancel) return false;
            // Enter on the text prompt clears that field to empty rather than keeping its previous
            // value.
            var t = r == GetResult.String ? line.StringResult() : "";
            if (o == oFind) p.Find = t; else if (o == oRep) p.Replace = t; else if (o == oPre) p.Prefix = t; else p.Suffix = t;
        }

        p.Strip = strip.CurrentValue;
        var settings = LayerRenameSettings.Current;
        // Only the strip choice is stored. The text fields apply to this run only.
        settings.Strip = p.Strip;
        settings.Save();
        return true;
    }
}
