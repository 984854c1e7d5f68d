/*
 * Renames the picked Rhino objects with sequential labels from NumberSettings.Label, in one of
 * four orders, and can also place a text dot at the top center of each object on a dedicated
 * layer. RunCommand repeats the object prompt while the user changes options, saving the settings
 * after each change, and stops once objects are picked. Dots from earlier runs are recognised by a
 * User Text key that holds their source object's Id. Such dots are left out of the numbering, and
 * the old dots of re-numbered objects are deleted before new ones are added. NumberPage edits the
 * same NumberSettings.Current from a settings panel, and OutwardSettings is a separately persisted
 * pair of clamped indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// 選んだオブジェクトに順番どおりの名前を付け、必要なら天端中央に番号ドットを置く。
    /// </summary>
    [System.Runtime.InteropServices.Guid("30e5acef-881d-4532-b2cc-3356e9e6dfe5")]
    public sealed class NumberCommand : global::Rhino.Commands.Command
    {
        public override string EnglishName { get { return "Number"; } }

        static readonly System.Drawing.Color LayerColor = System.Drawing.Color.FromArgb(230, 120, 60);
        const string LayerName = "○Number";
        // 番号ドットが元のオブジェクトを指す User Text のキー。
        public const string OfKey = "quick.number.of";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;

            // ループの外で一度だけ読む
            NumberSettings s = NumberSettings.Current;

            // The toggle is created once, outside the loop, so its value carries across option
            // passes, while start and digit are rebuilt from s on every pass.
            OptionToggle dots = new OptionToggle(s.Dots, "No", "Yes");

            GetObject go = new GetObject();
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.DeselectAllBeforePostSelect = false;
            Picks.Keep(go);
            List<RhinoObject> objs;
            HashSet<Guid> picked;
            Dictionary<Guid, BoundingBox> boxes;
            List<RhinoObject> order;
            List<Guid> marks;
            int counter, dot;
            List<Guid> renamed;
            OptionInteger start, digit;
            int option, prefix;
            GetResult res;

            for (;;)
            {
                // Rebuilding these each pass makes the prompt show the values as they stand after
                // s.Clean, so any clamping is visible.
                start = new OptionInteger(s.Start, -999999, 999999);
                digit = new OptionInteger(s.Digits, 0, 6);
                go.SetCommandPrompt(string.Format(
                    Lang.T("番号を付けるオブジェクトを選択 (\"{0}\", \"{1}\", ...)", "Objects to number (\"{0}\", \"{1}\", ...)"),
                    s.Label(s.Start), s.Label(s.Start + 1)));
                go.ClearCommandOptions();
                option = go.AddOptionList("Order", NumberSettings.Orders, s.Order);
                go.AddOptionInteger("Start", ref start);
                // 値域の整形ロジックがないので 0 の意味は説明で補う
                go.AddOptionInteger("Digits", ref digit, Lang.T("桁数 (0 = ゼロ埋めなし)", "Digits (0 = no padding)"));
                prefix = go.AddOption("Prefix", string.IsNullOrEmpty(s.Prefix) ? "None" : Safe(s.Prefix));
                go.AddOptionToggle("Dots", ref dots);
                SettingsOption.Add(go);
                // At least one object is required, and a maximum of 0 places no upper limit.
                res = go.GetMultiple(1, 0);

                // The settings option may change s, and the toggle is not rebuilt at the top of
                // the loop, so it is reloaded here.
                if (res == GetResult.Option && SettingsOption.Picked(go, EnglishName, mode))
                {
                    dots.CurrentValue = s.Dots;
                    Picks.Option(go);
                    continue;
                }
                if (res != GetResult.Option) break;

                // Only the Order list and the Prefix option need handling here; Start, Digits and
                // Dots update through their ref option objects and fall through to the write-back
                // below.
                int index = go.OptionIndex();
                if (index == option)
                    s.Order = go.Option().CurrentListOptionIndex;
                else if (index == prefix)
                {
                    GetString line = new GetString();
                    line.SetCommandPrompt(Lang.T("接頭辞 (Enter = なし)", "Prefix (Enter = none)"));
                    line.SetDefaultString(s.Prefix);
                    line.AcceptNothing(true);
                    GetResult r = line.Get();
                    // Cancelling the prefix prompt cancels the whole command, not just the prefix
                    // edit.
                    if (r == GetResult.Cancel) { Picks.Release(go); return Result.Cancel; }
                    // Enter で接頭辞なしにする
                    s.Prefix = r == GetResult.Nothing ? "" : (line.StringResult() ?? "").Trim();
                }
                // Every option pass writes all values back and saves, so choices persist even if
                // the object pick is later cancelled.
                s.Start = start.CurrentValue;
                s.Digits = digit.CurrentValue;
                s.Dots = dots.CurrentValue;
                s.Clean();
                s.Save();
                Picks.Option(go);
            }

            if (res != GetResult.Object) { Picks.Release(go); return Result.Cancel; }
            s.Start = start.CurrentValue;
            s.Digits = digit.CurrentValue;
            Picks.Release(go);
            s.Dots = dots.CurrentValue;
            s.Clean();
            s.Save();

            // 既存の番号ドットは名づけの基準にも並べ替え相手にも入れない。
            objs = new List<RhinoObject>();
            // The set removes duplicate picks by Id, and is used again later to find the old dots
            // that belong to these objects.
            picked = new HashSet<Guid>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                RhinoObject o = go.Object(i).Object();
                // A non-empty OfKey value marks the object as a dot placed by an earlier run.
                if (o != null && string.IsNullOrEmpty(o.Attributes.GetUserString(OfKey)) && picked.Add(o.Id)) objs.Add(o);
            }
            if (objs.Count == 0)
            {
                RhinoApp.WriteLine(Lang.T("Number: 番号ドットしか選ばれていない", "Number: only number dots were picked"));
                return Result.Nothing;
            }

            // Boxes are computed once and reused for sorting and dot placement; an invalid box is
            // kept and handled by each user.
            boxes = objs.ToDictionary(o => o.Id, o => o.Geometry.GetBoundingBox(true));
            order = Sort(objs, boxes, s.Order);

            // 再実行した古いドットは全域検索せず、このレイヤーに限って消す。
            marks = new List<Guid>();
            if (s.Dots)
            {
                // A result of -1 means the layer does not exist, so there can be no old dots to
                // remove.
                int li = doc.Layers.FindByFullPath(LayerName, -1);
                if (li >= 0)
                    foreach (RhinoObject existing in doc.Objects.FindByLayer(doc.Layers[li]) ?? new RhinoObject[0])
                    {
                        Guid src;
                        // Only dots whose stored Id parses and belongs to this pick are replaced;
                        // dots for objects not picked this time stay.
                        if (Guid.TryParse(existing.Attributes.GetUserString(OfKey) ?? "", out src) && picked.Contains(src))
                            marks.Add(existing.Id);
                    }
            }

            // Redraw is switched off for the batch, and the finally block turns it back on even if
            // an exception is thrown.
            doc.Views.RedrawEnabled = false;
            counter = 0;
            dot = 0;
            renamed = new List<Guid>();
            try
            {
                // Old dots are deleted before new ones are added, so each renamed object ends up
                // with a single dot.
                foreach (Guid g in marks) doc.Objects.Delete(g, true);
                int layer = s.Dots ? QuickOut.LayerIndex(doc, LayerName, LayerColor) : -1;
                // k advances for every object in sort order, even when renaming fails, so each
                // label matches its sorted position; with Start 101 the labels come from 101, 102,
                // 103 and so on.
                int k = s.Start;
                foreach (RhinoObject o in order)
                {
                    string text = s.Label(k++);
                    // 触るのは ObjectAttributes だけでジオメトリは触らない。
                    ObjectAttributes a = o.Attributes.Duplicate();
                    a.Name = text;
                    // counter and renamed include only objects whose attributes were actually
                    // changed; renamed drives the reselection below.
                    if (doc.Objects.ModifyAttributes(o, a, true)) { counter++; renamed.Add(o.Id); }

                    if (s.Dots)
                    {
                        BoundingBox b = boxes[o.Id];
                        // An object with an invalid box gets its name but no dot, and its label
                        // number is still used up.
                        if (!b.IsValid) continue;
                        ObjectAttributes da = QuickOut.Attr(doc, layer);
                        da.SetUserString(OfKey, o.Id.ToString());
                        // The dot sits at the X and Y of the box center and at the box's top Z,
                        // and dot counts only additions that returned a real Id.
                        if (doc.Objects.AddTextDot(new TextDot(text, new Point3d(b.Center.X, b.Center.Y, b.Max.Z)), da) != Guid.Empty) dot++;
                    }
                }
            }
            finally
            {
                // いま命名した物だけを選択状態に残す
                doc.Objects.UnselectAll();
                doc.Objects.Select(renamed);
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }
            // The reported range uses order.Count, not counter, so it shows the planned labels
            // even if some renames failed; with Start 1 and five objects it reports Label(1) to
            // Label(5).
            RhinoApp.WriteLine(string.Format(
                Lang.T("Number: {0} 個に \"{1}\" から \"{2}\" まで {3} 順で命名{4}", "Number: {0} named \"{1}\" to \"{2}\" by {3}{4}"),
                counter, s.Label(s.Start), s.Label(s.Start + Math.Max(0, order.Count - 1)), NumberSettings.Orders[s.Order].ToLowerInvariant(),
                s.Dots ? string.Format(Lang.T("、{1} にドット {0} 個{2}", ", {0} dot(s) on {1}{2}"),
                    dot, LayerName, marks.Count > 0 ? string.Format(Lang.T(" (古いもの {0} 個を置換)", " ({0} old replaced)"), marks.Count) : "") : ""));
            return Result.Success;
        }

        /// <summary>
        /// Keeps only letters, digits and underscores so the prefix can be shown as the option's
        /// value, and falls back to "Set" when nothing is left; "A-1" becomes "A1" and "-" becomes
        /// "Set".
        /// </summary>
        static string Safe(string s) { string r = new string(s.Where(ch => char.IsLetterOrDigit(ch) || ch == '_').ToArray()); return r.Length > 0 ? r : "Set"; }

        /// 名前をつける順番。0 = 行、1 = 左から右、2 = 下から上、3 = 選んだ順。
        static List<RhinoObject> Sort(List<RhinoObject> objs, Dictionary<Guid, BoundingBox> boxes, int order)
        {
            // Objects with an invalid box sort as if centered at the origin.
            Func<RhinoObject, Point3d> c = o => boxes[o.Id].IsValid ? boxes[o.Id].Center : Point3d.Origin;
            switch (order)
            {
                // Sorts by X ascending; ties go to the higher Y first.
                case 1: return objs.OrderBy(o => c(o).X).ThenByDescending(o => c(o).Y).ToList();
                case 2: return objs.OrderBy(o => c(o).Y).ThenBy(o => c(o).X).ToList();
                // Returns the input list unchanged, which is the pick order.
                case 3: return objs;
                default:
                    // 行は上から。行の中では左から。
                    List<RhinoObject> rows = objs.OrderByDescending(o => c(o).Y).ThenBy(o => c(o).X).ToList();
                    List<RhinoObject> r = new List<RhinoObject>();
                    int i = 0;
                    while (i < rows.Count)
                    {
                        // Each row starts with the highest remaining center and takes in following
                        // objects whose center Y is no lower than that object's box bottom. For a
                        // first box spanning Y 10 to 20, a center at 12 joins the row and a center
                        // at 9 starts a new one.
                        BoundingBox b = boxes[rows[i].Id];
                        double top = b.IsValid ? b.Min.Y : c(rows[i]).Y;
                        // The tolerance is relative and tiny, so it only absorbs rounding at the
                        // box edge.
                        double tol = 1e-9 * Math.Max(1, Math.Abs(top));
                        List<RhinoObject> row = new List<RhinoObject> { rows[i++] };
                        while (i < rows.Count && c(rows[i]).Y >= top - tol) row.Add(rows[i++]);
                        r.AddRange(row.OrderBy(o => c(o).X));
                    }
                    return r;
            }
        }
    }

    /// <summary>
    /// Settings panel bound to NumberSettings.Current: Create builds the controls, Fill loads them
    /// from the settings, and Changed writes them back, clamps and saves.
    /// </summary>
    public sealed class NumberPage : SettingsPage
    {
        public override string Title { get { return T("Number 設定", "Number Settings"); } }

        RadioGrid order;
        NumberPick start, digits;
        TextBox prefix;
        readonly CheckBox dots = new CheckBox();

        protected override Control Create()
        {
            // The four choices are in the same order as the Sort cases 0 to 3, because the
            // selected index is stored directly as s.Order.
            order = Pick(new[] { "Rows", "X", "Y", "Picked" },
                new[] { T("上の行から、行の中は左から (読む順)", "rows from the top, left to right in a row (reading order)"),
                    T("左から右へ", "left to right"), T("下から上へ", "bottom to top"), T("選んだ順のまま", "in the order picked") });
            start = Number(new double[] { 0, 1, 101 }, null, -999999, 999999, true, 70);
            // 0 は「ゼロ埋めなし」。値だけでは分からないので注記する
            digits = Number(new double[] { 0, 2, 3, 4 }, null, 0, 6, true, 70);
            prefix = Text(120);

            TableLayout t = Body();
            t.Rows.Add(new TableRow(Caption(T("順番", "Order")), order));
            t.Rows.Add(new TableRow(Caption(T("開始番号", "Start")), start));
            t.Rows.Add(new TableRow(Caption(T("桁数", "Digits")), digits));
            t.Rows.Add(new TableRow(null, Note(T("0 は桁をそろえない、3 なら 001", "0 = no padding, 3 gives 001"))));
            t.Rows.Add(new TableRow(Caption(T("頭につける文字", "Prefix")), prefix));
            t.Rows.Add(new TableRow(null, Check(dots, T("番号のドットも置く (○Number)", "also place number dots (○Number)"))));
            return t;
        }

        protected override void Fill()
        {
            NumberSettings s = NumberSettings.Current;
            order.SelectedIndex = s.Order;
            start.Value = s.Start; digits.Value = s.Digits;
            prefix.Text = s.Prefix; dots.Checked = s.Dots;
        }

        protected override void Changed()
        {
            NumberSettings s = NumberSettings.Current;
            // SelectedIndex can be -1 when nothing is selected, and this maps that to 0, the row
            // order.
            s.Order = Math.Max(0, order.SelectedIndex);
            s.Start = start.IntValue; s.Digits = digits.IntValue;
            // Checked is a nullable bool, so an indeterminate state counts as off.
            s.Prefix = (prefix.Text ?? "").Trim(); s.Dots = dots.Checked == true;
            s.Clean();
            s.Save();
        }

        protected override void Reset() { NumberSettings.Current.Reset(); }

        public override void Concept(Graphics g, RectangleF r, Palette p) { Bands.ZNumber(g, r, p); }
    }

    /// <summary>
    /// Lazily loaded, cached settings whose Mode and Center are indices into the Modes and Centers
    /// arrays.
    /// </summary>
    public sealed class OutwardSettings
    {
        public int Mode { get; set; }
        public int Center { get; set; }

        static OutwardSettings current;
        const string File = "outward";

        public static OutwardSettings Current
        {
            get
            {
                // After the first load the cached instance is returned, so the store is never read
                // again.
                if (current != null) return current;
                OutwardSettings s = Store.Load<OutwardSettings>(File);
                s.Clean();
                current = s;
                return s;
            }
        }

        public void Clean()
        {
            // Clamps into the array range; Mode 5 becomes 1 and -2 becomes 0.
            Mode = Math.Max(0, Math.Min(Modes.Length - 1, Mode));
            Center = Math.Max(0, Math.Min(Centers.Length - 1, Center));
        }
        public void Save() { Store.Save(File, this); }
        /// <summary>
        /// Copies the defaults into this same instance instead of replacing it, so the object
        /// returned by Current stays in use, and then saves.
        /// </summary>
        public void Reset() { OutwardSettings d = new OutwardSettings(); Mode = d.Mode; Center = d.Center; Save(); }

        public static readonly string[] Modes = new[] { "Out", "In" };
        public static readonly string[] Centers = new[] { "Own", "Common", "Point", "Up" };
    }
}
