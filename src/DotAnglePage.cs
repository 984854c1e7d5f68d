/*
 * Adds DotAngle's own rows, a Points/Lines mode choice and an arc checkbox, to the shared DotPage
 * layout. FillOwn reads them from DotAngleSettings.Current, and ChangedOwn writes them back.
 */
using System;
using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
    /// <summary>DotAngle 専用の行だけ — 測り方と円弧。数値書式の行は共通。</summary>
    public sealed class DotAnglePage : DotPage
    {
        public override string Title { get { return string.Format(T("{0} 設定", "{0} Settings"), "DotAngle"); } }
        protected override DotSettings S { get { return DotAngleSettings.Current; } }
        protected override bool HasSum { get { return false; } }
        protected override string Remark { get { return T("角度 (度) を、頂点の近く・角の内側にドットで残します。Enter まで続けて測れます", "the angle in degrees as a dot inside it near the vertex; repeats until Enter"); } }

        private readonly CheckBox arc = new CheckBox();
        private RadioGrid modeG;

        protected override void Own(TableLayout t)
        {
            // The index order matters: the selected index is stored as Mode, where 0 is Points and
            // anything else is Lines in the command.
            modeG = Pick(new[] { "Points", "Lines" }, new[]
            {
                T("腕の点・頂点・腕の点をクリック", "click arm point, vertex, arm point"),
                T("2 本の線 (延長した交点が頂点)", "two lines (the vertex is where they meet, extended)")
            }, 0);
            t.Rows.Add(new TableRow(Caption(T("測り方", "Mode")), modeG));
            t.Rows.Add(new TableRow((TableCell)null, Check(arc, T("角の円弧も描く", "draw the angle's arc too")))); // ラベル欄を空けて項目欄に合わせる
        }

        protected override void FillOwn()
        {
            modeG.SelectedIndex = DotAngleSettings.Current.Mode;
            arc.Checked = DotAngleSettings.Current.Arc;
        }

        protected override void ChangedOwn()
        {
            // A SelectedIndex of -1 (nothing chosen) is stored as 0, which is Points.
            DotAngleSettings.Current.Mode = Math.Max(0, modeG.SelectedIndex);
            // An indeterminate (null) Checked counts as off.
            DotAngleSettings.Current.Arc = arc.Checked == true;
        }
    }
}
