/*
 * Settings tab that edits the shared StringSettings. Create builds the controls that Fill and
 * Changed use, so it must run first. Fill copies the stored values into the controls, and Changed
 * writes them back, then cleans and saves the settings. The choice indices follow the command's
 * meaning: Spacing 0 is Fit and 1 is Step, and Anchor 0 is Bottom and 1 is Center.
 */
using Eto.Drawing;
using Eto.Forms;
using Obvitix.Kit;
using System;
using Rhino;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// String タブ
    /// </summary>
    public sealed class StringPage : SettingsPage
    {
        RadioGrid spacing, anchor;
        NumberPick step;
        CheckBox turn;
        public override string Title => T("String 設定", "String Settings");
        public override void Concept(Graphics g, RectangleF r, Palette p) { Bands.ZString(g, r, p); }

        protected override Control Create()
        {
            spacing = Pick(new[] { "Fit", "Step" });
            // The preset 0 is labeled Auto, and the 0 to 1e12 range matches the command-line Step
            // option.
            step = Number(new double[] { 0 }, new[] { "Auto" }, 0, 1e12, false, 70);
            anchor = Pick(new[] { "Bottom", "Center" });
            anchor.Pictures(Thumbs.Anchors(Ck.Anchor.Bottom, Ck.Anchor.Center), 0);
            turn = new CheckBox();

            var b = Body();
            b.Rows.Add(new TableRow(Caption(T("並べ方", "Spacing")), spacing));
            b.Rows.Add(new TableRow(Caption(T("間隔", "Step"), true), step));
            b.Rows.Add(new TableRow(Caption(T("曲線に乗せる点", "Anchor")), anchor));
            b.Rows.Add(new TableRow(Caption(T("向き", "Turn")), Check(turn, T("曲線の向きに合わせて Z 軸まわりに回す", "turn about Z with the curve"))));
            b.Rows.Add(new TableRow(null, Note(T("並ぶ順は、いま曲線に沿って並んでいる順のまま。ブロックは挿入点が乗る", "the order is the order they already sit in along the curve; a block sits on its insertion point"))));
            return b;
        }

        protected override void Fill()
        {
            var o = StringSettings.Current;
            spacing.SelectedIndex = o.Spacing;
            step.Value = o.Step;
            anchor.SelectedIndex = o.Anchor;
            turn.Checked = o.Turn;
        }

        protected override void Changed()
        {
            var o = StringSettings.Current;
            // A selected index of -1 (nothing chosen) is stored as 0.
            o.Spacing = Math.Max(0, spacing.SelectedIndex);
            o.Step = step.Value;
            o.Anchor = Math.Max(0, anchor.SelectedIndex);
            // Checked is nullable, and an indeterminate state counts as off.
            o.Turn = turn.Checked == true;
            o.Clean();
            o.Save();
        }

        protected override void Reset() { StringSettings.Current.Reset(); }
    }
}
