/*
 * Settings page for DotBox, plus the abstract base that holds the settings shared by the dot
 * commands. The page adds Style and Per radio grids in Own, fills them from DotBoxSettings.Current
 * in FillOwn and writes them back in ChangedOwn. The grids are assigned only in Own, so that must
 * run before the other two. DotSettings keeps the shared unit, decimals, prefix and layer values;
 * Clean clamps them into range and CopyShared copies them from another instance.
 */
using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
  public sealed class DotBoxPage : DotPage
  {
    public override string Title => SettingsPage.T("{0} 設定", "{0} Settings").Replace("{0}", "DotBox");
    protected override DotSettings S => DotBoxSettings.Current;
    protected override bool HasSum => false;
    protected override string Remark => SettingsPage.T("オブジェクトにぴったりのワールドの箱を描き、X= Y= Z= の寸法をドットで残します", "draws the tight world box around the objects and leaves X= Y= Z= sizes as dots");

    RadioGrid per, style;

    protected override void Own(TableLayout t)
    {
      // The order of these entries is the order of the Style indexes the command reads: 0 draws
      // the box, 1 places a single top dot.
      style = Pick(DotBoxSettings.Styles, new[] { SettingsPage.T("箱を線で描き、X= Y= Z= のドットを辺に置く", "draw the box as curves, X= Y= Z= dots on its edges"), SettingsPage.T("上に W x D x H のドットを 1 つ", "one W x D x H dot on top") });
      t.Rows.Add(new TableRow(new TableCell(SettingsPage.Caption(SettingsPage.T("表示", "Style"))), new TableCell(style)));
      // Index order matches what the command tests: 0 one per object, 1 per group, 2 the whole
      // pick.
      per = Pick(new[] { "Object", "Group", "All" }, new[] { SettingsPage.T("1 つのオブジェクトに 1 つのドット", "one dot per object"), SettingsPage.T("グループで 1 つ (グループ外のオブジェクトは 1 つずつ)", "one per group (ungrouped objects one each)"), SettingsPage.T("選んだもの全体で 1 つ", "one for the whole pick") });
      t.Rows.Add(new TableRow(new TableCell(SettingsPage.Caption(SettingsPage.T("まとめ方", "Per"))), new TableCell(per)));
    }

    protected override void FillOwn() { per.SelectedIndex = DotBoxSettings.Current.Per; style.SelectedIndex = DotBoxSettings.Current.Style; }
    /// <summary>
    /// Max(0, …) turns a missing selection (-1) into index 0.
    /// </summary>
    protected override void ChangedOwn() { DotBoxSettings.Current.Per = System.Math.Max(0, per.SelectedIndex); DotBoxSettings.Current.Style = System.Math.Max(0, style.SelectedIndex); }
  }

  // 単位・表記・レイヤの DotSize 共通の設定
  public abstract class DotSettings
  {
    public static readonly string[] DecimalNames = { "Auto", "D0", "D1", "D2", "D3" };
    public static readonly string[] Layers = { "Dot", "Current" };

    public int Decimals { get; set; }
    public int Unit { get; set; }
    public string Prefix { get; set; } = "";
    public int Layer { get; set; }
    public bool Sum { get; set; }
    public bool Replace { get; set; }
    public bool ShowUnit { get; set; } = true;
    public bool ColorSync { get; set; } = true;

    public abstract DotKind Kind { get; }
    public abstract void Save();
    public abstract void Reset();
    public virtual void Clean()
    {
      // Indexes are clamped into their name arrays, e.g. Decimals 7 becomes 4 and -1 becomes 0.
      // Unit is clamped by the unit list for this Kind, and a null Prefix becomes an empty string.
      Decimals = System.Math.Max(0, System.Math.Min(DecimalNames.Length - 1, Decimals));
      Unit = System.Math.Max(0, System.Math.Min(DotKit.Units(Kind).Length - 1, Unit));
      Layer = System.Math.Max(0, System.Math.Min(Layers.Length - 1, Layer));
      if (Prefix == null) Prefix = "";
    }
    protected void CopyShared(DotSettings d)
    {
      Decimals = d.Decimals; Unit = d.Unit; Prefix = d.Prefix; Layer = d.Layer;
      Sum = d.Sum; Replace = d.Replace; ShowUnit = d.ShowUnit; ColorSync = d.ColorSync;
    }
  }
}
