using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino;

/// <summary>Clump settings: the gap things count as near at, and the
/// fewest objects a cluster needs before it is made into a group.</summary>
public sealed class ClumpSettings
{
    private const string File = "clump";
    public double Distance { get; set; } = 100;
    public int Min { get; set; } = 2;
    public bool KeepZ { get; set; }

    private static ClumpSettings current;
    public static ClumpSettings Current
    {
        get
        {
            if (current != null) return current;
            var s = Store.Load<ClumpSettings>(File);
            // Clean also covers a file written with values out of range.
            s.Clean();
            current = s;
            return s;
        }
    }
    public void Clean()
    {
        // Store.Finite handles non-finite values before the clamp to 0..1e9, since Math.Min/Max
        // pass NaN through.
        Distance = Math.Max(0, Math.Min(1e9, Store.Finite(Distance)));
        // At least 2, since a group of one would be pointless.
        Min = Math.Max(2, Math.Min(100000, Min));
    }
    public void Save() { Store.Save(File, this); }
    public void Reset()
    {
        var d = new ClumpSettings();
        Distance = d.Distance;
        Min = d.Min;
        KeepZ = d.KeepZ;
        Save();
    }
}

/// <summary>Clump: groups what is already standing together. Objects belong
/// in the same cluster when their bounding boxes are within a distance of
/// each other, chains of neighbours included. Every cluster of at least Min
/// objects becomes its own new group, and the grouped objects are left
/// selected.</summary>
[System.Runtime.InteropServices.Guid("33413023-2707-47db-8118-a851fd4b2efc")]
public sealed class ClumpCommand : global::Rhino.Commands.Command
{
    public override string EnglishName => "Clump";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!Trial.Allow(doc)) return Result.Cancel;

        var set = ClumpSettings.Current;
        var go = new GetObject();
        go.EnablePreSelect(true, true);
        go.SubObjectSelect = false;
        go.GroupSelect = false;
        Picks.Keep(go);
        GetResult got;
        while (true)
        {
            // The options are rebuilt each time round the loop so they start from the saved
            // values, which the page may have changed.
            var distance = new OptionDouble(set.Distance, 0, 1e9);
            var min = new OptionInteger(set.Min, 2, 100000);
            var keepZ = new OptionToggle(set.KeepZ, "No", "Yes");
            go.ClearCommandOptions();
            go.SetCommandPrompt(Obvitix.Kit.Lang.T("近いもの同士をグループにするオブジェクトを選択", "Objects to group by nearness"));
            go.AddOptionDouble("Distance", ref distance,
                Obvitix.Kit.Lang.T("隣とみなす箱の隙間", "Box gap that counts as near"));
            go.AddOptionInteger("Min", ref min,
                Obvitix.Kit.Lang.T("グループにする最少の個数", "Fewest objects in a group"));
            go.AddOptionToggle("KeepZ", ref keepZ);
            SettingsOption.Add(go);
            got = go.GetMultiple(1, 0);
            set.Distance = distance.CurrentValue;
            set.Min = min.CurrentValue;
            set.KeepZ = keepZ.CurrentValue;
            // Settings are saved after every pass, including a cancel, so option edits are kept
            // even when the command ends without grouping.
            set.Clean();
            set.Save();
            if (got != GetResult.Option) break;
            SettingsOption.Picked(go, EnglishName, mode);
            // After an option has been picked, preselection is turned off so the prompt asks for
            // objects again instead of ending at once.
            go.EnablePreSelect(false, true);
            Picks.Option(go);
        }
        // Picks.Release runs on both paths.
        if (got != GetResult.Object) { Picks.Release(go); return Result.Cancel; }
        Picks.Release(go);

        var objs = go.Objects().Select(o => o.Object()).Where(o => o != null)
            .GroupBy(o => o.Id).Select(g => g.First()).ToList();
        var boxes = objs.Select(o => o.Geometry.GetBoundingBox(true)).ToList();
        // Objects with invalid boxes, such as empty geometry, are left out; indices in keep point
        // back into objs.
        var keep = Enumerable.Range(0, objs.Count).Where(i => boxes[i].IsValid).ToList();
        // At least two boxes are needed to have anything to cluster.
        if (keep.Count < 2) return Result.Nothing;

        // Cluster indices refer to positions in keep, not in objs.
        var clusters = ClumpCommand.Clusters(keep.Select(i => boxes[i]).ToList(), set.Distance, set.KeepZ);
        doc.Objects.UnselectAll();
        int made = 0, grouped = 0;
        foreach (var cluster in clusters.Where(c => c.Count >= set.Min))
        {
            var ids = cluster.Select(k => objs[keep[k]].Id).ToList();
            // A failed group add is skipped, and its objects stay unselected and count as left on
            // their own.
            if (doc.Groups.Add(ids) < 0) continue;
            made++;
            grouped += ids.Count;
            foreach (int k in cluster) objs[keep[k]].Select(true);
        }
        doc.Views.Redraw();
        RhinoApp.WriteLine(string.Format(Obvitix.Kit.Lang.T("Clump: {0} 個を {1} グループに ({2} 個は離れていて単独)",
            "Clump: {0} object(s) in {1} group(s) ({2} left on their own)"), grouped, made, keep.Count - grouped));
        // Nothing is returned when no cluster reached Min.
        return made > 0 ? Result.Success : Result.Nothing;
    }

    /// <summary>The clusters: things linked when their boxes are within gap
    /// of each other, the chains joined up. Walking the boxes in order along X
    /// lets every box stop at the first one that starts more than gap past its
    /// end along X — a box further along can only be farther still.</summary>
    internal static List<List<int>> Clusters(IList<BoundingBox> boxes, double gap, bool plan)
    {
        int n = boxes.Count;
        var parent = Enumerable.Range(0, n).ToArray();
        // Union-find with path halving: each step points a node at its grandparent, so later finds
        // are short.
        int Find(int a) { while (parent[a] != a) { parent[a] = parent[parent[a]]; a = parent[a]; } return a; }
        var order = Enumerable.Range(0, n).OrderBy(i => boxes[i].Min.X).ToArray();
        for (int x = 0; x < n; x++)
        {
            var b = boxes[order[x]];
            for (int y = x + 1; y < n; y++)
            {
                var t = boxes[order[y]];
                // This test uses X only and so is no tighter than Gap, which makes it safe to
                // break. Example: with gap 100, b ending at X 50 and t starting at X 151, t and
                // every later box are skipped.
                if (t.Min.X - b.Max.X > gap) break;
                if (Gap(b, t, plan) > gap) continue;
                int p = Find(order[x]), q = Find(order[y]);
                // Union by linking roots; the order of linking does not change which clusters come
                // out.
                if (p != q) parent[q] = p;
            }
        }
        // Every index is in exactly one cluster; lone boxes come out as clusters of one.
        return Enumerable.Range(0, n).GroupBy(Find).Select(g => g.ToList()).ToList();
    }

    /// <summary>The distance between two boxes — how far apart their faces
    /// stand, and zero when they meet or overlap.</summary>
    internal static double Gap(BoundingBox a, BoundingBox b, bool plan)
    {
        double dx = Math.Max(0, Math.Max(a.Min.X - b.Max.X, b.Min.X - a.Max.X));
        double dy = Math.Max(0, Math.Max(a.Min.Y - b.Max.Y, b.Min.Y - a.Max.Y));
        // In plan mode the Z separation is ignored, so stacked objects count as touching.
        double dz = plan ? 0 : Math.Max(0, Math.Max(a.Min.Z - b.Max.Z, b.Min.Z - a.Max.Z));
        // Example: boxes 3 apart in X and 4 apart in Y, with Z overlapping, give a gap of 5.
        // Diagonal corners count by true distance, not by the larger axis.
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }
}
