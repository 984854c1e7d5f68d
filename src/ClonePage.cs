/*
 * Shows the Clone count as a whole-number picker bounded by 1 and CloneSettings.Max. The picker is
 * filled from CloneSettings.Current and saved straight back to it.
 */
using Eto.Drawing;
using Eto.Forms;

namespace Obvitix.Tools.Rhino;

public sealed class ClonePage : SettingsPage
{
    private NumberPick count;

    public override string Title { get { return T("Clone 設定", "Clone Settings"); } }

    protected override Control Create()
    {
        count = Number(new[] { 2.0, 3, 5, 9, 10, 20, 50 }, min: 1,
            max: CloneSettings.Max, integer: true);
        var t = Body();
        t.Rows.Add(new TableRow(Caption(T("個数", "Count")), count));
        t.Rows.Add(new TableRow(null, Note(T("その場にコピーする数。コマンド中の入力の初期値になり、入力した数も覚えます",
            "copies in place; the count the command offers first, and the last one typed is kept"))));
        return t;
    }

    protected override void Fill() { count.Value = CloneSettings.Current.Count; }

    protected override void Changed()
    {
        var s = CloneSettings.Current;
        // The count is taken as a whole number from the picker, whose range Create set to 1 to
        // Max.
        s.Count = count.IntValue;
        s.Save();
    }

    protected override void Reset() { CloneSettings.Current.Reset(); }
}
