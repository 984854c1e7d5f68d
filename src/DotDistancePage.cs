/*
 * Settings page for DotDistance: a Mode radio grid and two check boxes for drawing the line and
 * the end dots. Own builds them, FillOwn loads them from DotDistanceSettings.Current and
 * ChangedOwn writes them back.
 */
using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
  public sealed class DotDistancePage : DotPage
  {
    public override string Title => SettingsPage.T("{0} 設定", "{0} Settings").Replace("{0}", "DotDistance");
    protected override DotSettings S => DotDistanceSettings.Current;
    protected override string Remark => SettingsPage.T("2 点 (または 2 つのオブジェクトの最も近い点) の距離を、中点にドットで残します。Enter まで続けて測れます", "distance between two points (or two objects' closest points) as a dot at the midpoint; pairs repeat until Enter");

    RadioGrid modeG;
    readonly CheckBox line = new CheckBox();
    readonly CheckBox ends = new CheckBox();

    protected override void Own(TableLayout t)
    {
      // Index 0 is clicked points and 1 is closest object points, matching the Mode values the
      // command tests.
      modeG = Pick(new[] { "Points", "Objects" }, new[] { SettingsPage.T("2 点をクリック", "click two points"), SettingsPage.T("2 つのオブジェクトの最も近い点どうし", "the closest points of two objects") });
      t.Rows.Add(new TableRow(new TableCell(SettingsPage.Caption(SettingsPage.T("測り方", "Mode"))), new TableCell(modeG)));
      t.Rows.Add(new TableRow(null, new TableCell(Check(line, SettingsPage.T("測った線も描く", "draw the measured line too")))));
      t.Rows.Add(new TableRow(null, new TableCell(Check(ends, SettingsPage.T("両端に ● のドットも置く", "a ● dot at each end too")))));
    }

    protected override void FillOwn()
    {
      modeG.SelectedIndex = DotDistanceSettings.Current.Mode;
      line.Checked = DotDistanceSettings.Current.Line;
      ends.Checked = DotDistanceSettings.Current.Ends;
    }
    protected override void ChangedOwn()
    {
      DotDistanceSettings.Current.Mode = System.Math.Max(0, modeG.SelectedIndex);
      // Checked is nullable; == true turns an unset box into false.
      DotDistanceSettings.Current.Line = line.Checked == true;
      DotDistanceSettings.Current.Ends = ends.Checked == true;
    }
  }
}
