/*
 * Settings page for the Hollow command: Create builds the wall, opening and keep controls, Fill
 * loads them from HollowSettings.Current, Changed writes them back and saves, and Reset restores
 * the defaults.
 */
using System;
using Eto.Forms;
using Rhino.Geometry;

namespace Obvitix.Tools.Rhino
{
  /// <summary>Hollow の設定画面 — 開いた側を絵で選ぶ</summary>
  public sealed class HollowPage : SettingsPage
  {
    public override string Title => SettingsPage.T("Hollow 設定", "Hollow Settings");

    private NumberPick wall;
    private RadioGrid open;
    private readonly CheckBox keep = new CheckBox();

    protected override Control Create()
    {
      // The number field marks 0 as Auto and uses the same 0 to 1e12 range as the command's Wall
      // option.
      wall = Number(new[] { 0.0 }, new[] { "Auto" }, 0, 1e12, false, 70);
      // The order None, Top, Bottom gives the indexes 0, 1 and 2 that Compute tests for open.
      open = Pick(new[] { "None", "Top", "Bottom" }, null, 3, null);
      open.Pictures(Thumbs.Draft.HollowOpen, 0);

      var body = Body();
      body.Rows.Add(new TableRow(Caption(T("肉厚", "Wall"), true), wall));
      body.Rows.Add(new TableRow(null, Note(T("0 (自動) は各ソリッドの箱のいちばん短い辺の 5 %", "0 (Auto) is 5 % of each solid's shortest box side"))));
      body.Rows.Add(new TableRow(Caption(T("開口", "Open")), open));
      body.Rows.Add(new TableRow(null, Note(T("None: 外は閉じたまま中だけ空ける。Top/Bottom: いちばん上(下)の水平な面を取り去る。球のように平らな面がなければ上(下) 15 % を水平に切って口にする", "None: sealed, only the inside is emptied. Top/Bottom: the flat face at the very top (bottom) is removed; with no flat face there (a sphere) the top (bottom) 15 % is cut off level to make the opening"))));
      body.Rows.Add(new TableRow(null, Check(keep, T("元のソリッドも残す", "keep the original solid too"))));
      return body;
    }

    protected override void Fill()
    {
      var s = HollowSettings.Current;
      wall.Value = s.Wall; open.SelectedIndex = s.Open; keep.Checked = s.Keep;
    }

    protected override void Changed()
    {
      var s = HollowSettings.Current;
      // With no selection the index −1 is clamped to 0 (None), and an indeterminate check box
      // counts as false.
      s.Wall = wall.Value; s.Open = System.Math.Max(0, open.SelectedIndex); s.Keep = keep.Checked == true;
      s.Save();
    }

    protected override void Reset() { HollowSettings.Current.Reset(); }
  }
}
