/*
 * Edits ClumpSettings.Current. Fill copies the gap, the minimum cluster size and the plan-only
 * flag into the controls. Changed writes them back, clamps them with Clean and saves.
 */
using Eto.Drawing;
using Eto.Forms;

namespace Obvitix.Tools.Rhino;

public sealed class ClumpPage : SettingsPage
{
    private readonly CheckBox keepZ = new CheckBox();
    private NumberPick distance;
    private NumberPick min;

    public override string Title { get { return T("Clump 設定", "Clump Settings"); } }

    protected override Control Create()
    {
        // These ranges match the clamps in Clean: 0 to 1e9 for the gap and 2 to 100000 for the
        // count.
        distance = Number(new[] { 0.0, 10, 100, 1000 }, min: 0, max: 1e9);
        min = Number(new[] { 2.0, 3, 5, 10 }, min: 2, max: 100000, integer: true);
        var t = Body();
        t.Rows.Add(new TableRow(Caption(T("隙間", "Distance")), distance));
        t.Rows.Add(new TableRow(null, Note(T("外形の箱どうしの隙間がこれ以下なら隣 (0 = 接する・重なる)。隣の隣も同じグループ", "boxes this close or closer are neighbours (0 = touching or overlapping); neighbours of neighbours join too"))));
        t.Rows.Add(new TableRow(Caption(T("最少の個数", "Min")), min));
        // The box sets KeepZ, which makes Gap leave out the height difference. Boxes that overlap
        // in plan but stand 50 apart in Z still cluster with a gap of 10.
        t.Rows.Add(new TableRow(null, Check(keepZ, T("平面の距離だけで測る (高さを無視)", "measure in plan only (ignore height)"))));
        t.Rows.Add(new TableRow(null, Note(T("できた塊ごとに新しいグループ。元のグループはそのまま", "each clump becomes a new group; existing groups stay"))));
        return t;
    }

    protected override void Fill()
    {
        var s = ClumpSettings.Current;
        distance.Value = s.Distance;
        min.Value = s.Min;
        keepZ.Checked = s.KeepZ;
    }

    protected override void Changed()
    {
        var s = ClumpSettings.Current;
        s.Distance = distance.Value;
        s.Min = min.IntValue;
        // A null check state counts as unchecked.
        s.KeepZ = keepZ.Checked == true;
        s.Clean();
        s.Save();
    }

    protected override void Reset() { ClumpSettings.Current.Reset(); }
}
