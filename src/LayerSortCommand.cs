/*
 * Reorders layers by natural name order within each sibling group. The group is every layer, or
 * only the current layer and its siblings, as the stored scope says. The scope is loaded once,
 * checked against the known values and saved each time it is changed at the prompt. The command
 * groups live layers by parent and walks the tree depth-first from the root. It builds one index
 * list for the whole document and counts the groups whose order changed. The list is handed to the
 * layer table only when at least one group changed.
 */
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

#pragma warning disable CS1591

/// <summary>
/// LayerSort's stored settings.
/// </summary>
public sealed class LayerSortSettings
{
    const string File = "layersort";
    static LayerSortSettings? current;
    /// <summary>
    /// Loaded on first use and cached, so the command and every Save share one instance.
    /// </summary>
    public static LayerSortSettings Current => current ??= LoadValid();

    /// <summary>
    /// The loaded scope is checked against the known scopes, so an edited
    /// layersort.json cannot leave a stray value behind.
    /// </summary>
    static LayerSortSettings LoadValid()
    {
        var s = Store.Load<LayerSortSettings>(File)!;
        s.Scope = Store.OneOf(s.Scope, Scopes);
        return s;
    }

    // "all" or "parent", indexed by the option list.
    public static readonly string[] Scopes = { "all", "parent" };

    /// <summary>
    /// The default matches Scopes[0], so the option list opens on "All".
    /// </summary>
    public string Scope { get; set; } = "all";
    public void Save() => Store.Save(File, this);
    /// <summary>
    /// Defaults come from a new instance, so the property initializers stay their only source.
    /// </summary>
    public void Reset() { var d = new LayerSortSettings(); Scope = d.Scope; Save(); }
}

[System.Runtime.InteropServices.Guid("901915a2-9291-496e-8575-52933940645a")]
public sealed class LayerSortCommand : Command
{
    public override string EnglishName => "LayerSort";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!Trial.Allow(doc)) return Result.Cancel;
        var settings = LayerSortSettings.Current;
        while (true)
        {
            var go = new GetOption();
            go.SetCommandPrompt(Lang.T("レイヤを名前順に並べ替え (Enter で並べ替え)", "Sort layers by name (Enter to sort)"));
            go.AcceptNothing(true);
            // The list labels follow the Scopes order, so "All" maps to "all" and "CurrentParent"
            // to "parent".
            go.AddOptionList("Scope", new[] { "All", "CurrentParent" }, Array.IndexOf(LayerSortSettings.Scopes, settings.Scope));
            SettingsOption.Add(go);
            var res = go.Get();
            if (res == GetResult.Nothing) break;
            if (res != GetResult.Option) return Result.Cancel;
            if (SettingsOption.Picked(go, EnglishName, mode)) continue;
            // The chosen list index indexes Scopes directly. Reordering either array would store
            // the wrong scope.
            settings.Scope = LayerSortSettings.Scopes[go.Option().CurrentListOptionIndex];
            settings.Save();
        }

        var all = settings.Scope == "all";
        // With "parent" scope only the group under this id is sorted. For a top-level current
        // layer this is Guid.Empty, the root group.
        var only = doc.Layers.CurrentLayer.ParentLayerId;
        var kids = LayerTree.Live(doc).GroupBy(l => l.ParentLayerId)
            .ToDictionary(g => g.Key, g => g.OrderBy(l => l.SortIndex).ThenBy(l => l.Index).ToList());
        var groups = 0;
        var order = new List<int>();
        void Walk(Guid pid)
        {
            if (!kids.TryGetValue(pid, out var layers)) return;
            if (all || pid == only)
            {
                // OrderBy is stable, so layers whose names compare equal keep their present
                // relative order.
                var sorted = layers.OrderBy(l => l.Name, Comparer<string>.Create(LayerTree.Natural)).ToList();
                // Only groups that actually move are counted. For example, children [B, A] become
                // [A, B] and add 1, while [A, B] adds 0.
                if (!sorted.SequenceEqual(layers)) groups++;
                layers = sorted;
            }

            // Each parent is added before its children, so the list covers every live layer in
            // tree order.
            foreach (var l in layers)
            {
                order.Add(l.Index);
                Walk(l.Id);
            }
        }

        Walk(Guid.Empty);
        if (groups == 0)
        {
            RhinoApp.WriteLine(Lang.T("LayerSort: 既に並んでいる", "LayerSort: already in order"));
            return Result.Nothing;
        }

        // The full list is passed even for "parent" scope. Groups outside that scope appear in it
        // in their present order.
        doc.Layers.Sort(order);
        doc.Views.Redraw();
        RhinoApp.WriteLine(Lang.T("LayerSort: 兄弟グループ {0} 個を並べ替え", "LayerSort: {0} sibling group{1} reordered"), groups, groups == 1 ? "" : "s");
        return Result.Success;
    }
}
#pragma warning restore CS1591
