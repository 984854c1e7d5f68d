/*
 * Settings page for the Kink command. Create builds an angle picker and a split checkbox; Fill
 * copies KinkSettings.Current into them, and Changed writes them back, cleans and saves, so an
 * edit here reaches the command's next run. Fill and Changed use the controls that Create builds.
 */
using Eto.Forms;

namespace Obvitix.Tools.Rhino;

// [Settings]: what counts as a kink and whether Kink splits the curve at it.
public sealed class KinkPage : SettingsPage
{
    NumberPick angle;
    CheckBox split;

    public override string Title => T("Kink 設定", "Kink Settings");

    protected override Control Create()
    {
        // The range 0.001 to 179 degrees is the same as the command's Angle option, so either
        // place accepts the same values.
        angle = Number(new double[] { 0.1, 1.0, 5.0 }, new[] { "0.1°", "1°", "5°" }, 0.001, 179.0, false, 70);
        split = new CheckBox();
        TableLayout box = Body();
        box.Rows.Add(new TableRow(Caption(T("これより大きい折れ (度)", "Angle (degrees)")), angle));
        box.Rows.Add(new TableRow(null, Check(split, T("曲線を折れ点で分割する", "Split the curves at their kinks"))));
        box.Rows.Add(new TableRow(null, Note(T("面の縁は調べるだけで分割しない。ドットは ○Kink",
            "edges of surfaces are only checked, never split; dots go on ○Kink"))));
        return box;
    }

    protected override void Fill()
    {
        KinkSettings o = KinkSettings.Current;
        angle.Value = o.Angle;
        split.Checked = o.Split;
    }

    protected override void Changed()
    {
        KinkSettings o = KinkSettings.Current;
        o.Angle = angle.Value;
        // Checked is a nullable bool, so an unset or indeterminate box counts as off.
        o.Split = split.Checked == true;
        o.Clean();
        o.Save();
    }

    protected override void Reset() { KinkSettings.Current.Reset(); }
}
