/*
 * Settings page for the legend command: it shows the stored swatch size and column count, writes
 * each change back to LegendSettings, and saves it at once, so the next Legend run uses it.
 */
using Eto.Forms;

namespace Obvitix.Tools.Rhino;

/// <summary>Legend の設定: 色見本の大きさ (四角の一辺。レイヤ名の文字高さはその 0.6 倍)、列数。</summary>
public sealed class LegendPage : SettingsPage
{
    public override string Title => T("Legend 設定", "Legend Settings");

    private NumberPick size, cols;

    protected override Control Create()
    {
        // Size offers presets of 100, 300 and 1000 within 0.001 to 1e12; columns offer 1 to 3
        // within 1 to 50, the same range as the command's option.
        size = Number(new[] { 100.0, 300, 1000 }, new[] { "100", "300", "1000" }, 0.001, 1e12, false, 70);
        cols = Number(new[] { 1.0, 2, 3 }, new[] { "1", "2", "3" }, 1, 50, true, 70);
        var b = Body();
        b.Rows.Add(new TableRow(Caption(T("色見本の大きさ", "Size"), true), size));
        b.Rows.Add(new TableRow(Caption(T("列数", "Columns")), cols));
        b.Rows.Add(new TableRow(null, Note(T("クリックした点が左上。色見本 (塗り) とレイヤー名を ○Legend にまとめてグループ化",
                                             "the click is the top-left; swatch (solid hatch) and layer name per row on ○Legend, grouped"))));
        return b;
    }

    protected override void Fill()
    {
        var s = LegendSettings.Current;
        size.Value = s.Size; cols.Value = s.Columns;
    }

    protected override void Changed()
    {
        var s = LegendSettings.Current;
        // Columns are read as an integer, then cleaned and saved, as the command does after its
        // options.
        s.Size = size.Value; s.Columns = cols.IntValue;
        s.Clean(); s.Save();
    }

    protected override void Reset() => LegendSettings.Current.Reset();
}
