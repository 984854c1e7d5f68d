/*
 * Settings page for the Dye command. Create builds the controls, including palette preview strips
 * and pictured choices. Fill copies DyeSettings.Current into them, and Changed writes every
 * control back, cleans and saves. Reset restores the defaults held by DyeSettings.
 */
using System;
using Obvitix.Kit;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

namespace Obvitix.Tools.Rhino;

public sealed class DyePage : SettingsPage
{
    public override string Title => T("Dye 設定", "Dye Settings");

    private PaletteStrips palette;
    private RadioGrid tone;
    private RadioGrid by;
    private NumberPick hueFrom, hueTo, gap, seed;

    protected override Control Create()
    {
        // Each strip previews 16 colours of palette i with the current tone and hues; with seed 0,
        // which means a new seed each run, the preview uses 11 in its place.
        palette = Strips(new[] { "Any", "Green", "Hue", "Gray" }, new[]
        {
            T("どの色相でも", "any hue"),
            T("緑 95～160 度、3 割はターコイズ 160～190 度", "green 95-160 deg, 30% turquoise 160-190 deg"),
            T("下の色相の範囲 (From > To なら 360 をまたぐ)", "the hue range below (From > To wraps past 360)"),
            T("ほぼ無彩色、明るさだけ変える", "near-neutral, only the lightness varies"),
        }, i => RandomLayerColorsCommand.Sample(DyeSettings.Current.Dealer(palette: i), 16,
            DyeSettings.Current.Seed == 0 ? 11 : DyeSettings.Current.Seed, DyeCommand.Salt));
        tone = Pick(new[] { "Vivid", "Natural", "Pastel", "Dark" }, null).Pictures(Thumbs.DyeTone);
        by = Pick(new[] { "Object", "Group", "Block" }, new[]
        {
            T("オブジェクトごとに別の色", "a colour for each object"),
            T("同じグループは同じ色", "one colour per group"),
            T("同じブロックの配置は同じ色", "every instance of a block alike"),
        }).Pictures(Thumbs.DyeBy);
        hueFrom = Number(new[] { 0d, 60, 120, 200, 300 }, null, 0, 360, false, width: 70);
        hueTo = Number(new[] { 60d, 120, 180, 260, 360 }, null, 0, 360, false, width: 70);
        gap = Number(new[] { 0d, 8, 15, 30 }, null, 0, 180, false, width: 70);
        // Seed 0 is offered as Random, matching the command, where 0 draws a new seed each run.
        seed = Number(new[] { 0d }, new[] { "Random" }, 0, int.MaxValue, true, width: 90);

        var body = Body();
        body.Rows.Add(new TableRow(Caption(T("色の単位", "By")), by));
        body.Rows.Add(new TableRow(Caption(T("パレット", "Palette")), palette));
        body.Rows.Add(new TableRow(Caption(T("トーン", "Tone")), tone));
        body.Rows.Add(new TableRow(null, Note(T("彩度と明るさ。グレーでは使わない",
            "saturation and lightness; not used by Gray"))));
        body.Rows.Add(new TableRow(Caption(T("色相 From (度)", "Hue from (deg)")), hueFrom));
        body.Rows.Add(new TableRow(Caption(T("色相 To (度)", "Hue to (deg)")), hueTo));
        body.Rows.Add(new TableRow(null, Hues(hueFrom, hueTo)));
        body.Rows.Add(new TableRow(Caption(T("色相の最小差 (度)", "Min hue gap (deg)")), gap));
        body.Rows.Add(new TableRow(Caption(T("シード", "Seed")), seed));
        body.Rows.Add(new TableRow(null, Note(T("オブジェクトの表示色を変えます (色の設定元 = オブジェクト)",
            "sets each object's display colour (colour source = object)"))));
        return body;
    }

    /// <summary>
    /// Fill and Changed both work on the cached DyeSettings.Current, the same instance the Dye
    /// command reads, so page edits reach the next run without reloading.
    /// </summary>
    protected override void Fill()
    {
        DyeSettings set = DyeSettings.Current;
        palette.SelectedIndex = set.Palette;
        tone.SelectedIndex = set.Tone;
        by.SelectedIndex = set.By;
        hueFrom.Value = set.HueFrom;
        hueTo.Value = set.HueTo;
        gap.Value = set.MinGap;
        seed.Value = set.Seed;
    }

    protected override void Changed()
    {
        DyeSettings set = DyeSettings.Current;
        // A negative selected index is raised to 0 before Clean bounds it from above.
        set.Palette = Math.Max(0, palette.SelectedIndex);
        set.Tone = Math.Max(0, tone.SelectedIndex);
        set.By = Math.Max(0, by.SelectedIndex);
        set.HueFrom = hueFrom.Value;
        set.HueTo = hueTo.Value;
        set.MinGap = gap.Value;
        set.Seed = seed.IntValue;
        // Clean clamps hues, gap and seed to their ranges before every save.
        set.Clean();
        set.Save();
    }

    /// <summary>
    /// DyeSettings.Reset overwrites the shared instance with the defaults and saves it.
    /// </summary>
    protected override void Reset() => DyeSettings.Current.Reset();
}
