/*
 * Treats Rhino's flat layer table as a tree linked by ParentLayerId, skipping deleted layers, and
 * builds path creation, object counts, natural name ordering, sibling-distinct colours, solo and
 * current-layer undo on top of it. Solo widens a keep set to every ancestor, shows those layers
 * root-first and hides the rest leaves-first. Snapshot records visibility and persistent
 * visibility beforehand so Restore can put them back, and Save and Saved carry it in the
 * document's string table. UndoCurrent records an undo event whose handler defers the actual layer
 * switch to Flush, sharing pendingDoc, pendingId and hooked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

namespace Obvitix.Tools.Rhino;

// Tree helpers over the flat layer list, plus Solo
internal static class LayerTree
{
    /// <summary>
    /// Separator between names in a full layer path; EnsurePath splits on it.
    /// </summary>
    public const string Sep = "::";

    /// <summary>
    /// Skips null and deleted entries; the tree helpers here, except Parent, enumerate through
    /// this.
    /// </summary>
    public static IEnumerable<Layer> Live(RhinoDoc doc)
    {
        foreach (var l in doc.Layers)
            if (l is { IsDeleted: false }) yield return l;
    }

    /// <summary>
    /// Root layers (empty parent id) and a null argument give null; the FindId result is not
    /// checked for IsDeleted.
    /// </summary>
    public static Layer Parent(RhinoDoc doc, Layer l)
        => l is null || l.ParentLayerId == Guid.Empty ? null : doc.Layers.FindId(l.ParentLayerId);

    /// <summary>
    /// Guid.Empty as pid lists the root layers; Index breaks ties between equal SortIndex values,
    /// the same order TreeOrder uses.
    /// </summary>
    public static List<Layer> Children(RhinoDoc doc, Guid pid)
        => Live(doc).Where(l => l.ParentLayerId == pid)
                    .OrderBy(l => l.SortIndex).ThenBy(l => l.Index).ToList();

    public static bool HasChildren(RhinoDoc doc, Layer l)
        => Live(doc).Any(c => c.ParentLayerId == l.Id);

    // parents before their children, siblings by sort index
    public static List<Layer> TreeOrder(RhinoDoc doc)
    {
        // Grouping once turns the walk into dictionary lookups; roots fall under the Guid.Empty
        // key, and a live layer whose parent is deleted is never reached from there, so it is left
        // out.
        var kids = Live(doc).GroupBy(l => l.ParentLayerId)
            .ToDictionary(g => g.Key, g => g.OrderBy(l => l.SortIndex).ThenBy(l => l.Index).ToList());

        var list = new List<Layer>();
        void Walk(Guid pid)
        {
            if (!kids.TryGetValue(pid, out var ls)) return;
            // Depth-first preorder, e.g. A, A::B, A::B::C, D.
            foreach (var l in ls) { list.Add(l); Walk(l.Id); }
        }
        Walk(Guid.Empty);
        return list;
    }

    // self and ancestors, root last
    public static IEnumerable<Layer> SelfAndUp(RhinoDoc doc, Layer l)
    {
        // Yields the layer itself first and stops when Parent returns null; a null layer yields
        // nothing.
        for (var x = l; x is not null; x = Parent(doc, x)) yield return x;
    }

    /// <summary>
    /// A root gives 0, a grandchild 2, and a null layer -1.
    /// </summary>
    public static int Depth(RhinoDoc doc, Layer l) => SelfAndUp(doc, l).Count() - 1;

    /// <summary>
    /// Case-insensitive within one parent, so "wall" finds an existing "Wall"; with duplicates the
    /// first in table order wins.
    /// </summary>
    public static Layer FindChild(RhinoDoc doc, Guid pid, string name)
        => Live(doc).FirstOrDefault(l => l.ParentLayerId == pid && string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

    // creates whatever's missing in joined path, returns deepest index
    public static int EnsurePath(RhinoDoc doc, string path)
    {
        // pid is the parent for the next segment, starting at the root.
        var pid = Guid.Empty;
        int idx = -1;
        // Empty segments from "A::::B" are skipped; an empty path never enters the loop and
        // returns -1.
        foreach (var part in path.Split(new[] { Sep }, StringSplitOptions.RemoveEmptyEntries))
        {
            var name = part.Trim();
            // Returning here keeps any layers already created for earlier segments.
            if (!Layer.IsValidName(name)) return -1;

            var existing = FindChild(doc, pid, name);
            if (existing is not null)
                idx = existing.Index;
            else
            {
                // The colour is chosen before Add, so the new layer is not compared against
                // itself.
                var l = new Layer { Name = name, ParentLayerId = pid, Color = DistinctColor(doc, pid) };
                idx = doc.Layers.Add(l);
            }
            if (idx < 0) return -1;
            // Example "A::B": A found at index 3, pid becomes A's id, B is created under it and
            // its index returned.
            pid = doc.Layers[idx].Id;
        }
        return idx;
    }

    public static Dictionary<int, int> ObjectCounts(RhinoDoc doc)
    {
        // Keyed by layer index; layers with no objects have no entry, so a missing key means zero.
        var n = new Dictionary<int, int>();
        void Add(int i) { n[i] = n.TryGetValue(i, out var c) ? c + 1 : 1; }

        var settings = new ObjectEnumeratorSettings
        {
            NormalObjects = true, LockedObjects = true, HiddenObjects = true,
            ReferenceObjects = true, IncludeLights = true, IncludeGrips = false,
            IncludePhantoms = true
        };
        foreach (var o in doc.Objects.GetObjectList(settings))
            Add(o.Attributes.LayerIndex);

        // Geometry inside live block definitions is counted as well, so layers used only by blocks
        // still show a count.
        foreach (var idef in doc.InstanceDefinitions)
            if (idef is not null && !idef.IsDeleted)
                foreach (var o in idef.GetObjects() ?? Array.Empty<RhinoObject>())
                    if (o is not null) Add(o.Attributes.LayerIndex);
        return n;
    }

    /// <summary>
    /// Excludes reference objects and block-definition geometry, so it can return fewer objects
    /// than ObjectCounts gives for the same layer.
    /// </summary>
    public static RhinoObject[] ObjectsOn(RhinoDoc doc, int layer)
    {
        var settings = new ObjectEnumeratorSettings
        {
            NormalObjects = true, LockedObjects = true, HiddenObjects = true,
            ReferenceObjects = false, IncludeLights = true, IncludeGrips = false,
            LayerIndexFilter = layer
        };
        return doc.Objects.GetObjectList(settings).ToArray();
    }

    // "Wall 2" < "Wall 10"; text runs compare ignoring case, ordinal only as the last tie-break
    public static int Natural(string a, string b)
    {
        // Null compares as empty.
        a ??= ""; b ??= "";
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            bool da = char.IsDigit(a[i]), db = char.IsDigit(b[j]);
            int ai = i, bi = j;
            if (da && db)
            {
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;

                // leading zeros don't count
                var an = a[ai..i].TrimStart('0');
                var bn = b[bi..j].TrimStart('0');
                int c = an.Length.CompareTo(bn.Length);
                if (c == 0) c = string.CompareOrdinal(an, bn);
                if (c != 0) return c;
                // Both indexes are already past their digit runs.
                continue;
            }
            while (i < a.Length && char.IsDigit(a[i]) == da) i++;
            while (j < b.Length && char.IsDigit(b[j]) == db) j++;

            // Reached when at least one side is text; a digit run set against a text run is
            // compared as text.
            int d = string.Compare(a[ai..i], b[bi..j], StringComparison.CurrentCultureIgnoreCase);
            if (d != 0) return d;
        }
        // When one side runs out, the one with more left sorts later ("Wall" before "Wall 2");
        // full ties such as "wall 07" and "Wall 7" fall back to ordinal for a stable order.
        int len = (a.Length - i).CompareTo(b.Length - j);
        return len != 0 ? len : string.CompareOrdinal(a, b);
    }

    // the colour farthest from every sibling: sample one hue per step at three
    // saturation/value bands and keep the best worst-case distance
    public static Color DistinctColor(RhinoDoc doc, Guid pid)
    {
        // Only siblings under pid are compared.
        var taken = Live(doc).Where(l => l.ParentLayerId == pid).Select(l => l.Color).ToList();
        if (taken.Count == 0)
            return Hsv((doc.Layers.Count * 0.618034) % 1, 0.65, 0.85);

        // 24 hues times three bands gives 72 candidates.
        const int steps = 24;
        var best = Hsv(0, 0.65, 0.85);
        double bestScore = -1;
        foreach (var (sat, val) in new[] { (0.65, 0.85), (0.45, 0.95), (0.80, 0.60) })
            for (int i = 0; i < steps; i++)
            {
                var c = Hsv(i / (double)steps, sat, val);
                double score = taken.Min(t => Dist(c, t));
                // Strict > keeps the earliest candidate on ties, so hue 0 in the first band wins
                // when all scores are equal.
                if (score > bestScore) { bestScore = score; best = c; }
            }
        return best;
    }

    // redmean approximation of perceived colour distance
    static double Dist(Color a, Color b)
    {
        double red = (a.R + b.R) / 2.0;
        double dR = a.R - b.R, dG = a.G - b.G, dB = a.B - b.B;
        // Green is weighted 4 and the red mean shifts weight between red and blue; pure red
        // against black gives about 403.
        return Math.Sqrt((2 + red / 256) * dR * dR + 4 * dG * dG + (2 + (255 - red) / 256) * dB * dB);
    }

    // hue in turns, wrapped into [0, 1)
    static Color Hsv(double h, double s, double v)
    {
        static int B(double x) => Math.Max(0, Math.Min(255, (int)Math.Round(x * 255)));
        // Negative hues wrap too: -0.25 becomes 0.75, then 4.5 after scaling, sector 4.
        h = ((h % 1) + 1) % 1 * 6;
        int i = (int)Math.Floor(h);
        // i is the hue sector 0 to 5 and f the fraction through it; p, q and t are the falling and
        // rising channel values.
        double f = h - i;
        double p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
        double r, g, b;
        switch (i % 6)
        {
            case 0: r = v; g = t; b = p; break;
            case 1: r = q; g = v; b = p; break;
            case 2: r = p; g = v; b = t; break;
            case 3: r = p; g = q; b = v; break;
            case 4: r = t; g = p; b = v; break;
            default: r = v; g = p; b = q; break;
        }
        // B rounds and clamps each channel to 0..255.
        return Color.FromArgb(B(r), B(g), B(b));
    }

    // writes nothing when the state is already right
    public static void SetVisible(Layer l, bool on)
    {
        if (l is null || l.IsVisible == on) return;
        l.IsVisible = on;
        l.CommitChanges();
    }

    // add a custom undo record so Ctrl+Z steps it back
    public static void UndoCurrent(RhinoDoc doc, Guid before)
    {
        try
        {
            // Must run after the change, with before taken earlier; no change records nothing.
            var after = doc.Layers.CurrentLayer.Id;
            if (after == before) return;
            // The tag holds [before, after]; SwapCurrent reads it back.
            doc.AddCustomUndoEvent("Current layer", SwapCurrent, new[] { before, after });
        }
        catch { }
    }

    // the undo handler re-records the inverse so redo works, and defers the actual
    // switch of the current layer to the end of the next command or the next idle
    private static RhinoDoc pendingDoc;
    /// <summary>
    /// Only the latest request is kept; a second undo before Flush overwrites the first.
    /// </summary>
    private static Guid pendingId;
    /// <summary>
    /// Guards against subscribing the handlers twice.
    /// </summary>
    private static bool hooked;

    static void SwapCurrent(object sender, CustomUndoEventArgs e)
    {
        try
        {
            var s = (Guid[])e.Tag;
            // Recording the swapped pair lets redo switch back to s[1]; s[0] is the layer to make
            // current.
            e.Document.AddCustomUndoEvent("Current layer", SwapCurrent, new[] { s[1], s[0] });

            pendingDoc = e.Document;
            pendingId = s[0];
            if (!hooked)
            {
                hooked = true;
                // Whichever event fires first does the flush.
                Command.EndCommand += OnEndCommand;
                RhinoApp.Idle += OnIdle;
            }
        }
        catch { }
    }

    static void OnEndCommand(object sender, CommandEventArgs e) => Flush();

    static void OnIdle(object sender, EventArgs e) => Flush();

    static void Flush()
    {
        // Unsubscribing first means one pending request is applied once, not again on the other
        // event.
        if (hooked)
        {
            hooked = false;
            Command.EndCommand -= OnEndCommand;
            RhinoApp.Idle -= OnIdle;
        }

        var doc = pendingDoc;
        // Cleared before the work, so an exception cannot leave a stale request behind.
        pendingDoc = null;
        try
        {
            if (doc is null) return;
            var l = doc.Layers.FindId(pendingId);
            // A deleted target or one already current needs no switch.
            if (l is null || l.IsDeleted || doc.Layers.CurrentLayer.Id == l.Id) return;
            doc.Layers.SetCurrentLayerIndex(l.Index, true);
            doc.Views.Redraw();
        }
        catch { }
    }

    // per-layer visibility and persistent visibility, so a solo can be undone
    public sealed class Snapshot
    {
        /// <summary>
        /// Section and entry in the document string table used by Save, Saved and Clear.
        /// </summary>
        const string Section = "obvitix.quick", Entry = "LayerSolo";

        public Guid Current;
        /// <summary>
        /// Keyed by layer id, so it survives index changes; capture is persistent visibility,
        /// recorded as true for root layers.
        /// </summary>
        public readonly Dictionary<Guid, (bool visible, bool capture)> State = new();

        public static Snapshot Take(RhinoDoc doc)
        {
            var s = new Snapshot { Current = doc.Layers.CurrentLayer.Id };
            foreach (var l in LayerTree.Live(doc))
            {
                bool cap = true;
                try { if (l.ParentLayerId != Guid.Empty) cap = l.GetPersistentVisibility(); }
                catch { }
                s.State[l.Id] = (l.IsVisible, cap);
            }
            return s;
        }

        // root-first; the layer current at the start is handled after the current layer is put back
        public void Restore(RhinoDoc doc)
        {
            var order = LayerTree.TreeOrder(doc);
            // Captured before the current layer is switched back, for the second pass.
            int currentIndex = doc.Layers.CurrentLayerIndex;

            foreach (var l in order)
                if (l.Index != currentIndex && State.TryGetValue(l.Id, out var v))
                    LayerTree.SetVisible(l, v.visible);

            var cur = doc.Layers.FindId(Current);
            if (cur is not null && !cur.IsDeleted) doc.Layers.SetCurrentLayerIndex(cur.Index, true);

            foreach (var l in order)
                if (State.TryGetValue(l.Id, out var v))
                {
                    if (l.Index == currentIndex) LayerTree.SetVisible(doc.Layers[currentIndex], v.visible);
                    if (l.ParentLayerId != Guid.Empty)
                        try
                        {
                            // Re-read by index and compared first, so only changed layers are
                            // committed; layers added after Take are not in State and are left
                            // alone.
                            var live = doc.Layers[l.Index];
                            if (live.GetPersistentVisibility() != v.capture)
                            {
                                live.SetPersistentVisibility(v.capture);
                                live.CommitChanges();
                            }
                        }
                        catch { }
                }
        }

        public static Snapshot Saved(RhinoDoc doc)
        {
            string raw;
            try { raw = doc.Strings.GetValue(Section, Entry); }
            catch { return null; }
            // Returns null when nothing is stored, the read fails, or no layer lines parse.
            if (string.IsNullOrEmpty(raw)) return null;

            var s = new Snapshot();
            foreach (var line in raw.Split('\n'))
            {
                var f = line.Trim().Split(',');
                // Fields other than "1" read as false; malformed lines are skipped.
                if (f.Length == 2 && f[0] == "current" && Guid.TryParse(f[1], out var c)) s.Current = c;
                else if (f.Length == 3 && Guid.TryParse(f[0], out var id))
                    s.State[id] = (f[1] == "1", f[2] == "1");
            }
            return s.State.Count > 0 ? s : null;
        }

        public void Save(RhinoDoc doc)
        {
            var sb = new System.Text.StringBuilder();
            // Format: "current,<guid>" then "<guid>,<visible>,<capture>" per layer, with 1 or 0
            // flags.
            sb.Append("current,").Append(Current).Append('\n');
            foreach (var kv in State)
                sb.Append(kv.Key).Append(',').Append(kv.Value.visible ? '1' : '0')
                  .Append(',').Append(kv.Value.capture ? '1' : '0').Append('\n');
            doc.Strings.SetString(Section, Entry, sb.ToString());
        }

        public static void Clear(RhinoDoc doc) { try { doc.Strings.Delete(Section, Entry); } catch { } }
    }

    // hide other layers but keep the whole chain to every layer we keep
    public static void Solo(RhinoDoc doc, IEnumerable<int> keep, int current)
    {
        // Keeping A::B::C also keeps B and A, so the kept layer is not hidden by a hidden parent.
        var keepIds = new HashSet<Guid>();
        foreach (var k in keep)
            foreach (var l in SelfAndUp(doc, doc.Layers[k]))
                keepIds.Add(l.Id);
        // Nothing to keep means nothing changes.
        if (keepIds.Count == 0) return;

        // the current layer can't be hidden, so switch to one that stays
        if (!keepIds.Contains(doc.Layers.CurrentLayer.Id) && current >= 0)
            doc.Layers.SetCurrentLayerIndex(current, true);

        // root first
        var order = TreeOrder(doc);
        // Parents are shown before their children.
        foreach (var l in order)
            if (keepIds.Contains(l.Id)) SetVisible(l, true);

        // leaves first
        for (int i = order.Count - 1; i >= 0; i--)
            if (!keepIds.Contains(order[i].Id) && order[i].Index != doc.Layers.CurrentLayerIndex)
                SetVisible(order[i], false);
    }
}
