/*
 * Stacks the picked objects on top of each other along Z and can repeat the finished pile upward
 * as copies. StackSettings holds the order, alignment, gap and ply count; it loads them once
 * through Store and clamps them with Clean. StackCommand and StackPage both read and write that
 * same Current instance. The command merges grouped objects into units with one bounding box,
 * sorts the units, moves the first ply into place and copies each moved object for every further
 * ply, leaving the results selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Obvitix.Kit;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Command = Rhino.Commands.Command;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Stack の設定 (Obvitix / Quick)。
    /// </summary>
    public sealed class StackSettings
    {
        private const string File = "stack";
        private static StackSettings current;

        /// <summary>0 = Size (平面で大きいものが下) / 1 = Picked (選んだ順) / 2 = Height (いま低いものから)</summary>
        public int Order { get; set; }
        /// <summary>0 = Center (一番下の中心にそろえる) / 1 = Keep (XY はそのまま、Z だけ動かす)</summary>
        public int Align { get; set; }
        public double Gap { get; set; }
        public int Plies { get; set; } = 1;

        public static readonly string[] Orders = { "Size", "Picked", "Height" };
        public static readonly string[] Aligns = { "Center", "Keep" };

        public static StackSettings Current
        {
            get
            {
                if (current != null) return current;
                // Clean runs right after loading, so out-of-range stored values are clamped before
                // any use; Store.Load returns defaults when neither the file nor its backup can be
                // read.
                var s = Store.Load<StackSettings>(File); s.Clean(); current = s;
                return s;
            }
        }

        public void Clean()
        {
            // Clamps each index into its name array, so Order 5 becomes 2 and -1 becomes 0; Gap
            // turns NaN, infinity or a negative into 0, and Plies is kept in 1 to 1000, the same
            // range the command option allows.
            Order = Math.Max(0, Math.Min(Orders.Length - 1, Order));
            Align = Math.Max(0, Math.Min(Aligns.Length - 1, Align));
            Gap = Math.Max(0.0, Store.Finite(Gap));
            Plies = Math.Max(1, Math.Min(1000, Plies));
        }

        public void Save() => Store.Save(File, this);

        public void Reset()
        {
            // A fresh instance supplies the defaults (Order 0, Align 0, Gap 0, Plies 1); they are
            // copied into this object rather than replacing it, so the cached Current stays the
            // same reference.
            var d = new StackSettings();
            Order = d.Order; Align = d.Align; Gap = d.Gap; Plies = d.Plies;
            Save();
        }
    }

    [System.Runtime.InteropServices.Guid("0aa4e3c1-4f16-423f-ad1e-f63f9e640b72")]
    public sealed class StackCommand : Command
    {
        public override string EnglishName => "Stack";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;

            var s = StackSettings.Current;
            var mv = MoveSettings.Current;

            var go = new GetObject();
            go.SetCommandPrompt(Lang.T("積むオブジェクトを選択", "Objects to stack"));
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            Picks.Keep(go);

            GetResult rg;
            while (true)
            {
                // Options are cleared and re-added on every pass, so each one starts from the
                // latest settings; the indices returned here identify which option was clicked.
                go.ClearCommandOptions();
                int oOrder = go.AddOptionList("Order", StackSettings.Orders, s.Order);
                int oAlign = go.AddOptionList("Align", StackSettings.Aligns, s.Align);
                var oGap = new OptionDouble(s.Gap, 0, 1e12);
                var oPlies = new OptionInteger(s.Plies, 1, 1000);
                go.AddOptionDouble("Gap", ref oGap);
                go.AddOptionInteger("Plies", ref oPlies,
                    Obvitix.Kit.Lang.T("上へ繰り返す段数 (1 = コピーなし)", "the pile repeated upward (1 = no copies)"));
                SettingsOption.Add(go);
                rg = go.GetMultiple(1, 0);
                // Gap and Plies are read after every result, not only after an option click, so a
                // value typed just before picking finishes is kept too.
                s.Gap = oGap.CurrentValue; s.Plies = oPlies.CurrentValue;
                if (rg != GetResult.Option) break;

                int i = go.OptionIndex();
                if (i == oOrder) s.Order = go.Option().CurrentListOptionIndex;
                if (i == oAlign) s.Align = go.Option().CurrentListOptionIndex;
                s.Clean(); s.Save();
                SettingsOption.Picked(go, EnglishName, mode); Picks.Option(go);
            }
            s.Clean(); s.Save();
            if (rg != GetResult.Object) { Picks.Release(go); return Result.Cancel; }

            var objs = go.Objects().Select(o => o.Object()).Where(o => o != null).Distinct().ToArray();
            Picks.Release(go);
            if (mv.Groups) objs = Mover.WithGroups(doc, objs);

            // 1 個ずつではなく、同じ車のボディとキャビンのようにグループでまとまった塊を
            // 1 つの固まりとして扱う。
            var units = new List<(List<RhinoObject> items, BoundingBox box, int order)>();
            var keys = new Dictionary<string, int>();
            var keyOf = Mover.GroupKeys(objs, mv.Groups);
            foreach (var o in objs)
            {
                // Objects sharing a group, also through a nested group, merge into one unit.
                // Without Groups each object is its own unit.
                string key = keyOf(o);

                var bb = o.Geometry.GetBoundingBox(true);
                if (!bb.IsValid) continue;

                if (keys.TryGetValue(key, out int at))
                {
                    // The list element is a value tuple and BoundingBox is a struct, so the copy
                    // taken here must be written back; without that the grown box would be lost,
                    // while the item list, being a reference, would still change.
                    var u = units[at];
                    u.box.Union(bb); u.items.Add(o);
                    units[at] = u;
                }
                else
                {
                    keys[key] = units.Count;
                    units.Add((new List<RhinoObject> { o }, bb, units.Count));
                }
            }
            if (units.Count == 0) return Result.Nothing;

            if (units.Count == 1 && s.Plies == 1)
            {
                RhinoApp.WriteLine(Obvitix.Kit.Lang.T("Stack: 1 個だけで積むものがない (Plies > 1 でコピー)", "Stack: one piece, nothing to stack (Plies > 1 copies it)"));
                return Result.Nothing;
            }

            // Size sorts by XY footprint area, largest first, and Height sorts by current bottom
            // Z, lowest first; Picked (1) keeps the order in which units were first met, which is
            // also the tie-breaker for both sorts.
            switch (s.Order)
            {
                case 0: units = units.OrderByDescending(p =>
                    (p.box.Max.X - p.box.Min.X) * (p.box.Max.Y - p.box.Min.Y)).ThenBy(p => p.order).ToList(); break;
                case 2: units = units.OrderBy(p => p.box.Min.Z).ThenBy(p => p.order).ToList(); break;
            }

            // The first unit after sorting is the base: z starts at its bottom, so it keeps its
            // height, and with Center alignment its offset is zero, which leaves it untouched.
            var body = units[0].box;
            double z = body.Min.Z;
            var kept = new List<Guid>();
            int made = 0;

            doc.Views.RedrawEnabled = false;
            try
            {
                // offsets holds each unit's first-ply move; source maps an original object id to
                // the id of its moved or kept first-ply object, which later plies copy.
                var offsets = new Vector3d[units.Count];
                var source = new Dictionary<Guid, Guid>();
                // Example: the base runs from z 0 to 2, a second unit is 3 high, Gap is 0.5 and
                // Plies is 2. The first ply puts the units at 0 and 2.5, and z ends at 6. The
                // second ply puts them at 6 and 8.5, and z ends at 12.
                for (int pi = 0; pi < s.Plies; pi++)
                {
                    for (int u = 0; u < units.Count; u++)
                    {
                        var (items, box, _) = units[u];
                        var off = new Vector3d(0, 0, z - box.Min.Z);
                        if (s.Align == 0)
                        {
                            off.X = body.Center.X - box.Center.X;
                            off.Y = body.Center.Y - box.Center.Y;
                        }
                        bool first = pi == 0;
                        // Later plies subtract the first-ply offset because they transform the
                        // already moved object, not the original: a unit first moved up 2.5 and
                        // now due 8.5 above its original bottom gets a further 6.
                        if (first) offsets[u] = off; else off -= offsets[u];

                        var xf = Transform.Translation(off);
                        foreach (var o in items)
                        {
                            // 1 周目で動かないものはそのまま残し、上の段のコピー元にする。
                            if (first && off.IsTiny(1e-12))
                            {
                                source[o.Id] = o.Id;
                                kept.Add(o.Id);
                                continue;
                            }

                            // 2 周目以降は 1 周目の指定オブジェクトからのコピー。
                            Guid id = first ? o.Id : (source.TryGetValue(o.Id, out var src) ? src : Guid.Empty);
                            if (id == Guid.Empty) continue;

                            // The last argument deletes the original on the first ply, which moves
                            // the object; on later plies it is false, so a copy is added and the
                            // first-ply object stays.
                            var moved = doc.Objects.Transform(id, xf, first);
                            if (moved == Guid.Empty) continue;

                            if (first) source[o.Id] = moved;
                            kept.Add(moved);
                            if (!first) made++;
                        }
                        // z advances by the unit's height plus Gap even when some of its items
                        // were skipped, so later units keep their places.
                        z += box.Max.Z - box.Min.Z + s.Gap;
                    }
                }
            }
            finally
            {
                // Runs even if a transform throws: the moved, kept and copied objects become the
                // selection, and redrawing, turned off for the whole loop, is restored.
                doc.Objects.UnselectAll();
                doc.Objects.Select(kept);
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }

            // The height is the top of the last unit above the base's bottom, found by removing
            // the final Gap added after it; in the example above this is 12 - 0.5 - 0 = 11.5. The
            // ply note appears only when copies were made.
            RhinoApp.WriteLine(string.Format(Obvitix.Kit.Lang.T("Stack: {0} 個、{1} 順、高さ {2}{3}", "Stack: {0} piece(s) by {1}, {2} high{3}"),
                units.Count, StackSettings.Orders[s.Order].ToLowerInvariant(),
                Math.Round(z - s.Gap - body.Min.Z, 6),
                made > 0 ? string.Format(Obvitix.Kit.Lang.T("、{0} 段 (コピー {1} 個)", ", {0} plies ({1} copies)"), s.Plies, made) : ""));
            return Result.Success;
        }
    }

    /// <summary>Stack ページ (Obvitix / Quick)</summary>
    public sealed class StackPage : SettingsPage
    {
        public override void Concept(Graphics g, RectangleF r, Palette p) => Bands.ZStack(g, r, p);
        public override string Title => T("Stack 設定", "Stack Settings");
        private RadioGrid order, align;
        private NumberPick gap;
        private NumberPick plies;

        protected override Eto.Forms.Control Create()
        {
            // These names and hints must keep the index order of StackSettings.Orders, since the
            // selected index is stored as Order.
            order = Pick(new[] { "Size", "Picked", "Height" }, new[] {
                T("平面で大きいものが下", "biggest footprint at the bottom"),
                T("選んだ順に下から", "in pick order, from the bottom"),
                T("いま低いものが下", "lowest now goes first"),
            }, 0);
            align = Pick(new[] { "Center", "Keep" }, new[] {
                T("一番下の中心にそろえる", "centered over the bottom piece"),
                T("XY はそのまま、Z だけ動かす", "own X and Y kept, only Z moves"),
            }, 0);
            gap = Number(new[] { 0.0 }, null, 0, 1e12, false, 70);
            plies = Number(new[] { 1.0, 2, 5, 10 }, null, 1, 1000, true, 70);

            var t = Body();
            t.Rows.Add(new TableRow(Caption(T("順番", "Order")), order));
            t.Rows.Add(new TableRow(Caption(T("位置", "Align")), align));
            t.Rows.Add(new TableRow(Caption(T("隙間", "Gap"), true), gap));
            t.Rows.Add(new TableRow(Caption(T("重ね数", "Plies")), plies));
            t.Rows.Add(new TableRow(null, Note(T("重ね数: 積んだ山をコピーで上へくり返す (1 = コピーなし)",
                "Plies: the whole pile repeated upward as copies (1 = none)"))));
            return t;
        }

        protected override void Fill()
        {
            var s = StackSettings.Current;
            order.SelectedIndex = s.Order; align.SelectedIndex = s.Align;
            gap.Value = s.Gap;
            plies.Value = s.Plies;
        }

        protected override void Changed()
        {
            var s = StackSettings.Current;
            s.Order = Math.Max(0, order.SelectedIndex);
            s.Align = Math.Max(0, align.SelectedIndex);
            s.Gap = gap.Value;
            s.Plies = plies.IntValue;
            s.Clean(); s.Save();
        }

        protected override void Reset() => StackSettings.Current.Reset();
    }
}
