/*
 * Builds the Cling settings page and keeps its three controls in step with ClingSettings.Current.
 * Fill copies the stored values into the controls. Changed writes them back, passes them through
 * Clean and saves. Reset hands the work over to the settings object.
 */
using Eto.Drawing;
using Eto.Forms;

namespace Obvitix.Tools.Rhino;

public sealed class ClingPage : SettingsPage
{
    private CheckBox orient;
    private RadioGrid basePick;
    private NumberPick offset;

    public override string Title { get { return T("Cling 設定", "Cling Settings"); } }

    protected override Control Create()
    {
        orient = new CheckBox();
        basePick = Pick(new[] { "Bottom", "Center" },
            new[] {
                T("箱の底面中心 (ブロックは挿入点) を面に付ける",
                    "the bottom center of its box (a block: its insertion point) touches"),
                T("箱の中心を面に付ける", "the center of its box touches") }, 0);
        // The pictures are given in the same order as the two choices, Bottom then Center, so
        // index 0 of each means the same base.
        basePick.Pictures(Thumbs.Draft.Pivots(new[] { Ck.Anchor.Bottom, Ck.Anchor.Center }), 0);
        offset = Number(new[] { 0.0 }, min: -1e12, max: 1e12);
        var t = Body();
        t.Rows.Add(new TableRow(Caption(T("向き", "Orient")),
            Check(orient, T("上方向を面の法線に合わせる", "turn the up axis to the normal"))));
        t.Rows.Add(new TableRow(Caption(T("基点", "Base")), basePick));
        t.Rows.Add(new TableRow(Caption(T("オフセット", "Offset"), true), offset));
        t.Rows.Add(new TableRow(null, Note(T("いちばん近い点へ移動 (どの方向でも)。真下へは Drop、傾けるだけなら Root。グループの扱いは Move ページ",
            "moves to the closest point, in any direction. straight down: Drop; tilt only: Root. groups: see the Move page"))));
        return t;
    }

    protected override void Fill()
    {
        var s = ClingSettings.Current;
        orient.Checked = s.Orient;
        basePick.SelectedIndex = s.Base;
        offset.Value = s.Offset;
    }

    protected override void Changed()
    {
        var s = ClingSettings.Current;
        // Checked is a nullable bool, so an undetermined state is stored as false.
        s.Orient = orient.Checked == true;
        // An index of -1, meaning nothing is chosen, is stored as 0, the bottom base.
        s.Base = System.Math.Max(0, basePick.SelectedIndex);
        s.Offset = offset.Value;
        s.Clean();
        s.Save();
    }

    protected override void Reset() { ClingSettings.Current.Reset(); }
}
