/*
 * Settings page for axis marks. Own builds a three-way dash picker with thumbnails, plus Extend
 * and Unit number fields. FillOwn loads MarkAxisSettings.Current into those controls, and
 * ChangedOwn writes them back to that same shared object, which MarkAxisCommand reads on its next
 * prompt and preview. The picker order Solid, Chain, Dashed matches MarkAxisSettings.Dashes and
 * the rows of the command's Patterns, so the selected index is stored as is.
 */
using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
    // ---- add-on Page -------------------------------------------------------
    public sealed class MarkAxisPage : MarkPage
    {
        /// <summary>通り芯の見出し図</summary>
        public override void Concept(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            Bands.ZMarkAxis(g, r, p);
        }

        private RadioGrid dash;
        private NumberPick extend, unit;

        public override string Title { get { return string.Format(T("{0} 設定", "{0} Settings"), "MarkAxis"); } }
        protected override MarkSettings S { get { return MarkAxisSettings.Current; } }
        protected override string Remark { get { return T("選んだ曲線を通り芯・中心線にします (既定は赤の一点鎖線)", "the picked curves become axis / centre lines (red chain line by default)"); } }

        protected override void Own(TableLayout t)
        {
            dash = Pick(new[] { "Solid", "Chain", "Dashed" },
                new[] { T("切れ目なし", "one continuous line"), T("長・短の一点鎖線", "long-short chain line"), T("等間隔の破線", "even dashes") }, 0);
            dash.Pictures(Thumbs.AxisDash);
            // A value of 0 makes the command derive its own figures: Extend becomes 1/20 of each
            // open curve's length, and Unit becomes 1/80 of the longest curve.
            extend = Number(new double[1], new[] { "Auto" }, 0, 1e12, false, 70);
            unit = Number(new double[1], new[] { "Auto" }, 0, 1e12, false, 70);
            t.Rows.Add(new TableRow(Caption(T("線種", "Dash")), dash));
            t.Rows.Add(new TableRow(Caption(T("端の延長", "Extend"), true), extend));
            t.Rows.Add(new TableRow(Caption(T("破線の単位", "Unit"), true), unit));
        }

        protected override void FillOwn()
        {
            var set = MarkAxisSettings.Current;
            dash.SelectedIndex = set.Dash;
            extend.Value = set.Extend;
            unit.Value = set.Unit;
        }

        protected override void ChangedOwn()
        {
            var set = MarkAxisSettings.Current;
            // A negative index is clamped to 0, which means Solid.
            set.Dash = System.Math.Max(0, dash.SelectedIndex);
            set.Extend = extend.Value;
            set.Unit = unit.Value;
        }
    }
}
