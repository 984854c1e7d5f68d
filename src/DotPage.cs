/*
 * Builds the Toolbox page shared by the dot measure commands and keeps its controls in step with
 * the settings a derived page returns from S. Create builds the controls and rows, Fill copies S
 * into them, and Changed copies them back, runs Clean and saves. Create must run before Fill or
 * Changed, because the radio grids and the prefix box only exist once it has run. Derived pages
 * can add rows at the top through Own, FillOwn and ChangedOwn, drop the total row by overriding
 * HasSum, and add a closing note through Remark. For the Angle kind the unit grid is never built,
 * so unit stays null and both Fill and Changed test for that.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// The Toolbox page for a DotMeasure command: where the dots go, how the number
    /// reads and which kinds of object there are.
    /// </summary>
    public abstract class DotPage : SettingsPage
    {
        /// <summary>
        /// The check boxes exist from construction, unlike the grids and text box below, which
        /// Create makes.
        /// </summary>
        private readonly CheckBox sum = new CheckBox(), replace = new CheckBox(), showUnit = new CheckBox(),
            colorSync = new CheckBox();
        private RadioGrid decimals, unit, layer;
        private TextBox prefix;

        /// <summary>The command's own settings.</summary>
        protected abstract DotSettings S { get; }

        /// <summary>Whether this command puts a dot with the total as well.</summary>
        protected virtual bool HasSum { get { return true; } }

        /// <summary>A sentence at the foot of the page.</summary>
        protected virtual string Remark { get { return null; } }

        /// <summary>Rows a command puts at the top of the page.</summary>
        protected virtual void Own(TableLayout t) { }

        /// <summary>Fills the rows Own() built.</summary>
        protected virtual void FillOwn() { }

        /// <summary>Copies them back into S.</summary>
        protected virtual void ChangedOwn() { }

        protected override Control Create()
        {
            var kind = S.Kind;
            // The stored Decimals value is the selected index, so 0 means Auto (display
            // precision), and for example 3 shows two decimal places.
            decimals = Pick(new[] { "Auto", "0", "1", "2", "3" },
                new[] { T("ドキュメントの表示精度", "the document's display precision"), null, null, null, null });
            prefix = Text(160);
            // Layer is stored as an index: 0 is the shared ○Dot layer and 1 is the current layer.
            layer = Pick(new[] { "○Dot", "Current" },
                new[] { string.Format(T("計測コマンド共通の {0} レイヤ", "the {0} layer the measure commands share"), "○Dot"),
                    T("現在のレイヤ", "the current layer") });

            var t = Body();
            // Own goes first so that any rows a command adds appear above the shared ones.
            Own(t);
            t.Rows.Add(new TableRow(Caption(T("小数", "Decimals")), decimals));
            // Angle gets neither the unit grid nor the show-unit box, so unit stays null for that
            // kind.
            if (kind != DotKind.Angle)
            {
                unit = Pick(DotKit.UnitLabels(kind, "Document"),
                    new[] { T("ドキュメントの単位のまま", "the document's unit"), null, null });
                t.Rows.Add(new TableRow(Caption(T("単位", "Unit")), unit));
                t.Rows.Add(new TableRow(null, Check(showUnit, T("値の後に単位を付ける", "show the unit after the value"))));
            }
            t.Rows.Add(new TableRow(Caption(T("接頭辞", "Prefix")), prefix));
            t.Rows.Add(new TableRow(Caption(T("レイヤ", "Layer")), layer));
            // Without the sum row the check box still gets filled and read back, so Sum keeps
            // whatever value Fill loaded.
            if (HasSum)
                t.Rows.Add(new TableRow(null, Check(sum, T("合計のドットも置く", "one more dot with the total"))));
            t.Rows.Add(new TableRow(null, Check(replace,
                T("同じオブジェクトの前のドットを置き換える", "replace earlier dots for the same objects"))));
            t.Rows.Add(new TableRow(null, Check(colorSync,
                T("ドットを測ったオブジェクトと同じ色にする", "dots take the colour of the measured object"))));
            if (Remark != null) t.Rows.Add(new TableRow(null, Note(Remark)));
            return t;
        }

        protected override void Fill()
        {
            var s = S;
            // FillOwn runs before the shared fields, and Changed calls ChangedOwn in the same
            // order.
            FillOwn();
            decimals.SelectedIndex = s.Decimals;
            if (unit != null) unit.SelectedIndex = s.Unit;
            // A null prefix shows as an empty box, and Changed then stores an empty string rather
            // than null.
            prefix.Text = s.Prefix ?? "";
            layer.SelectedIndex = s.Layer;
            sum.Checked = s.Sum;
            replace.Checked = s.Replace;
            showUnit.Checked = s.ShowUnit;
            colorSync.Checked = s.ColorSync;
        }

        protected override void Changed()
        {
            var s = S;
            ChangedOwn();
            // A selection index of -1 (nothing chosen) becomes 0, the first option, so the stored
            // index never goes negative.
            s.Decimals = Math.Max(0, decimals.SelectedIndex);
            if (unit != null) s.Unit = Math.Max(0, unit.SelectedIndex);
            // Spaces are trimmed before storing, so a prefix of only blanks is stored as empty.
            s.Prefix = (prefix.Text ?? "").Trim();
            s.Layer = Math.Max(0, layer.SelectedIndex);
            s.Sum = sum.Checked == true;
            s.Replace = replace.Checked == true;
            // ShowUnit is written only when its box was shown, so for Angle the stored value is
            // left untouched.
            if (unit != null) s.ShowUnit = showUnit.Checked == true;
            s.ColorSync = colorSync.Checked == true;
            // Every change is cleaned and saved at once. S is the cached Current, so the command
            // sees the change on its next run.
            s.Clean();
            s.Save();
        }

        protected override void Reset() { S.Reset(); }
    }
}
