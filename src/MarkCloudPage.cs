/*
 * Builds the MarkCloud dialog's own rows and keeps them in step with MarkCloudSettings.Current,
 * the same object the command's Shape, Bump and Offset prompt options write to. FillOwn copies the
 * stored values into the controls, and ChangedOwn copies the controls back.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace Obvitix.Tools.Rhino
{
    /// MarkCloud's dialog: the shape, the bump size and the offset.
    public sealed class MarkCloudPage : MarkPage
    {
        public override void Concept(Graphics g, RectangleF r, Palette p) => Bands.ZMarkCloud(g, r, p);

        protected override MarkSettings S => MarkCloudSettings.Current;
        protected override string Remark => SettingsPage.T("選んだオブジェクトの周り、または描いた輪郭に雲マーク。Enter で輪郭を描く", "a revision cloud around the picked objects, or Enter to draw an outline");
        public override string Title => string.Format(SettingsPage.T("{0} 設定", "{0} Settings"), "MarkCloud");

        private RadioGrid shape;
        private NumberPick bump;
        private NumberPick offset;

        protected override void Own(TableLayout t)
        {
            // The order Box, Ring must match the command's Ring method, where index 0 is the
            // rectangle and any other index is the ellipse.
            shape  = Pick(new[] { "Box", "Ring" },
                          new[] { SettingsPage.T("オブジェクトを四角で囲む", "a rectangle around the objects"),
                                  SettingsPage.T("オブジェクトを楕円で囲む", "an ellipse around the objects") },
                          0, null);
            shape.Pictures(Thumbs.Cloud, 0);
            // The 0 preset, labelled Auto, lets the command choose the size: a bump chord of one
            // 24th of the outline's length, or an offset of 5% of the larger side of the bounds.
            // The 0 to 1e12 range matches the prompt's options.
            bump   = Number(new[] { 0.0 }, new[] { "Auto" }, 0, 1e12, false, 70);
            offset = Number(new[] { 0.0 }, new[] { "Auto" }, 0, 1e12, false, 70);

            t.Rows.Add(new TableRow(SettingsPage.Caption(SettingsPage.T("形", "Shape")), shape));
            t.Rows.Add(new TableRow(SettingsPage.Caption(SettingsPage.T("こぶの幅", "Bump"), true), bump));
            t.Rows.Add(new TableRow(SettingsPage.Caption(SettingsPage.T("余白", "Offset"), true), offset));
        }

        protected override void FillOwn()
        {
            var set = MarkCloudSettings.Current;
            shape.SelectedIndex = set.Shape;
            bump.Value = set.Bump;
            offset.Value = set.Offset;
        }

        protected override void ChangedOwn()
        {
            var set = MarkCloudSettings.Current;
            // A negative index becomes 0, the rectangle.
            set.Shape = Math.Max(0, shape.SelectedIndex);
            set.Bump = bump.Value;
            set.Offset = offset.Value;
        }
    }
}
