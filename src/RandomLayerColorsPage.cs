/*
 * A settings page for the random layer colour command. It builds the controls, loads them from the
 * shared settings object and writes every control back on each change. Create must run before Fill
 * or Changed, because only Create assigns palette, tone and the four number pickers that those
 * methods read; the two check boxes exist from construction. Changed clamps the selections, then
 * runs Clean and Save on the whole object. Reset hands off to the settings object's own Reset.
 */
using System;
using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// RandomLayerColors の設定ページ。
    /// </summary>
    public sealed class RandomLayerColorsPage : SettingsPage
    {
        /// <summary>
        /// Both check boxes are made with the page, unlike the fields below, which stay null until
        /// Create runs.
        /// </summary>
        private readonly CheckBox children = new CheckBox();
        private readonly CheckBox print = new CheckBox();
        private PaletteStrips palette;
        private RadioGrid tone;
        private NumberPick hueFrom;
        private NumberPick hueTo;
        private NumberPick gap;
        private NumberPick seed;

        public override string Title
        {
            get { return T("RandomLayerColors 設定", "RandomLayerColors Settings"); }
        }

        public override void Concept(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            Thumbs.LayerConcept(g, r, p);
        }

        protected override Control Create()
        {
            // Each palette option previews 16 sample colours. The seed is the stored seed, or 11
            // when the stored seed is 0 or negative, so the previews stay steady while the seed is
            // "Random". For example, seed -5 becomes Math.Max 0 and then 11, while seed 42 stays
            // 42.
            palette = Strips(new[] { "Any", "Green", "Hue", "Gray" }, new[]
            {
                T("どの色相でも", "any hue"),
                T("緑 95～160 度、3 割はターコイズ 160～190 度", "green 95-160 deg, 30% turquoise 160-190 deg"),
                T("下の色相の範囲 (From > To なら 360 をまたぐ)", "the hue range below (From > To wraps past 360)"),
                T("ほぼ無彩色、明るさだけ変える", "near-neutral, only the lightness varies"),
            }, x => RandomLayerColorsCommand.Sample(Thumbs.Like(x), 16, Math.Max(0,
                RandomLayerColorsSettings.Current.Seed) == 0 ? 11 : RandomLayerColorsSettings.Current.Seed));
            tone = Pick(new[] { "Vivid", "Natural", "Pastel", "Dark" });
            tone.Pictures(Thumbs.LayerTone);
            // The two hue pickers take 0 to 360 degrees. A From larger than To is allowed, and the
            // palette note describes it as wrapping past 360.
            hueFrom = Number(new double[] { 0, 60, 120, 200, 300 }, null, 0, 360, false, 70);
            hueTo = Number(new double[] { 60, 120, 180, 260, 360 }, null, 0, 360, false, 70);
            // The minimum hue gap is limited to 0 to 180.
            gap = Number(new double[] { 0, 8, 15, 30 }, null, 0, 180, false, 70);
            // A one-element array gives a single preset, 0, labelled "Random". The upper limit is
            // int.MaxValue, the largest value IntValue can hand to Seed as an int.
            seed = Number(new double[1], new[] { "Random" }, 0, int.MaxValue, true, 90);
            TableLayout t = Body();
            t.Rows.Add(new TableRow(Caption(T("パレット", "Palette")), palette));
            t.Rows.Add(new TableRow(Caption(T("トーン", "Tone")), tone));
            t.Rows.Add(new TableRow(null, Note(T("彩度と明るさ。グレーでは使わない",
                "saturation and lightness; not used by Gray"))));
            t.Rows.Add(new TableRow(Caption(T("色相 From (度)", "Hue from (deg)")), hueFrom));
            t.Rows.Add(new TableRow(Caption(T("色相 To (度)", "Hue to (deg)")), hueTo));
            t.Rows.Add(new TableRow(null, Hues(hueFrom, hueTo)));
            t.Rows.Add(new TableRow(Caption(T("色相の最小差 (度)", "Min hue gap (deg)")), gap));
            t.Rows.Add(new TableRow(null, (TableCell)Check(children,
                T("サブレイヤーも", "sublayers too"))));
            t.Rows.Add(new TableRow(null, (TableCell)Check(print,
                T("色をコマンドラインに書く", "print each colour"))));
            t.Rows.Add(new TableRow(Caption(T("シード", "Seed")), seed));
            t.Rows.Add(new TableRow(null, Note(T("選んだオブジェクトのレイヤー、Enter ならすべてのレイヤー",
                "the layers of the picked objects; Enter: every layer"))));
            return t;
        }

        protected override void Fill()
        {
            RandomLayerColorsSettings s = RandomLayerColorsSettings.Current;
            palette.SelectedIndex = s.Palette;
            tone.SelectedIndex = s.Tone;
            hueFrom.Value = s.HueFrom;
            hueTo.Value = s.HueTo;
            gap.Value = s.MinGap;
            children.Checked = s.Children;
            print.Checked = s.PrintColor;
            seed.Value = s.Seed;
        }

        protected override void Changed()
        {
            RandomLayerColorsSettings s = RandomLayerColorsSettings.Current;
            // A negative index, meaning no selection, is stored as 0, the first option.
            s.Palette = Math.Max(0, palette.SelectedIndex);
            s.Tone = Math.Max(0, tone.SelectedIndex);
            s.HueFrom = hueFrom.Value;
            s.HueTo = hueTo.Value;
            s.MinGap = gap.Value;
            // Checked is nullable, so an undetermined box is stored as false.
            s.Children = children.Checked == true;
            s.PrintColor = print.Checked == true;
            s.Seed = seed.IntValue;
            // Clean runs before Save, so what is written has passed the settings' own checks.
            s.Clean();
            s.Save();
        }

        protected override void Reset()
        {
            RandomLayerColorsSettings.Current.Reset();
        }
    }
}
