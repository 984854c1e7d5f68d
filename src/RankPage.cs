/*
 * A settings page for RankSettings.Current. Create builds the controls and their layout, and Fill
 * copies the current values into them. Changed writes every control back, clamps the values with
 * Clean and saves.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace Obvitix.Tools.Rhino;

public sealed class RankPage : SettingsPage
{
    public override void Concept(Graphics g, RectangleF r, Palette p) => Bands.ZRank(g, r, p);
    public override string Title => T("Rank 設定", "Rank Settings");

    RadioGrid by, order;
    CheckBox dots, name, line;
    TextBox prefix;
    NumberPick gap;

    protected override Control Create()
    {
        by = Pick(new[] { "Volume", "Area", "Length", "Height", "Size", "Z" },
            new[]
            {
                T("閉じたソリッド・メッシュ", "closed solids and meshes"),
                T("面・ソリッド・メッシュ・閉じた平面曲線", "surfaces, solids, meshes, closed planar curves"),
                T("曲線", "curves"),
                T("箱の Z 寸法", "box Z size"), T("箱の対角線", "box diagonal"), T("箱の底の高さ", "box bottom height"),
            }, 3);
        order = Pick(new[] { "Largest first", "Smallest first" });
        dots = new CheckBox();
        name = new CheckBox();
        line = new CheckBox();
        prefix = Text(80);
        // A gap of 0 shows as Auto, matching the size-based gap the command uses for 0.
        gap = Number(new[] { 0d }, new[] { "Auto" }, 0, 1e12);

        var layout = Body();
        layout.Rows.Add(new TableRow(Caption(T("基準", "By")), by));
        layout.Rows.Add(new TableRow(Caption(T("順番", "Order")), order));
        layout.Rows.Add(new TableRow(null, Check(dots, T("順位と値のドット (○Rank)", "Dot with rank and value (○Rank)"))));
        layout.Rows.Add(new TableRow(null, Check(name, T("オブジェクト名を順位にする", "Object name = rank"))));
        layout.Rows.Add(new TableRow(Caption(T("頭文字", "Prefix")), prefix));
        layout.Rows.Add(new TableRow(null, Check(line, T("順位どおり X 方向に並べる", "Line them up along X in rank order"))));
        layout.Rows.Add(new TableRow(Caption(T("並べる隙間", "Gap"), true), gap));
        return layout;
    }

    protected override void Fill()
    {
        var s = RankSettings.Current;
        by.SelectedIndex = s.By;
        order.SelectedIndex = s.Order;
        dots.Checked = s.Dots;
        name.Checked = s.Name;
        line.Checked = s.Line;
        prefix.Text = s.Prefix;
        gap.Value = s.Gap;
    }

    protected override void Changed()
    {
        var s = RankSettings.Current;
        // A negative index, as when nothing is selected, becomes 0.
        s.By = Math.Max(0, by.SelectedIndex);
        s.Order = Math.Max(0, order.SelectedIndex);
        // Checked may be null, and null counts as off.
        s.Dots = dots.Checked == true;
        s.Name = name.Checked == true;
        s.Line = line.Checked == true;
        // A null text is saved as an empty prefix, giving bare numbers as names.
        s.Prefix = prefix.Text ?? "";
        s.Gap = gap.Value;
        s.Clean();
        s.Save();
    }

    /// <summary>
    /// Reset clears the stored values. Refilling the controls is left to the caller.
    /// </summary>
    protected override void Reset() => RankSettings.Current.Reset();
}
