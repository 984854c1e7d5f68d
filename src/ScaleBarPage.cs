/*
 * Builds the ScaleBar settings page. Create lays out one table of pickers, number boxes,
 * checkboxes and a colour swatch next to a free colour picker. Fill copies
 * ScaleBarSettings.Current into those controls, and Changed reads them back, cleans the values and
 * saves them. The swatch and the colour picker mirror each other through their handlers. The float
 * distance is shown multiplied by, and stored divided by, the value MarkKit.Mm returns for the
 * active document. Create must run before Fill or Changed, because both use the controls it
 * assigns.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace Obvitix.Tools.Rhino
{
    public sealed class ScaleBarPage : SettingsPage
    {
        private RadioGrid style, unit, labels;
        private NumberPick div, minor, size, every, lift;
        private CheckBox nice, ratio;
        private ColorPicker color;
        private RadioGrid swatch;
        /// <summary>
        /// True while one handler or Fill is setting the swatch or the picker, so the other
        /// control's handler returns at once instead of echoing the change back or calling Edited.
        /// </summary>
        private bool syncing;

        public override void Concept(Graphics g, RectangleF r, Palette p) { Bands.ZScaleBar(g, r, p); }

        public override string Title { get { return T("ScaleBar 設定", "ScaleBar Settings"); } }

        protected override Control Create()
        {
            style = Pick(
                new[] { "Alternating", "Double", "Hollow", "Single", "Ticks up", "Ticks middle", "Ticks down", "Stepped", "Ruler" },
                new[]
                {
                    T("塗りと白抜きの交互ブロック", "alternating filled / empty blocks"),
                    T("二段の交互ブロック、上下で一つずらす", "two rows of alternating blocks, offset by one"),
                    T("白抜きのブロックだけ", "empty blocks only"),
                    T("区切らない一本の箱、数字の所に短い目盛り", "one undivided box, a short tick under each number"),
                    T("基線から上へ目盛り", "ticks up from a base line"),
                    T("基線をまたぐ目盛り", "ticks across the base line"),
                    T("基線から下へ目盛り", "ticks down from a base line"),
                    T("分割ごとに上下に段をつけた線", "a line stepping up and down at every division"),
                    T("線と大小の目盛り", "a line with major and minor ticks")
                }, 3, null);
            style.Pictures(Thumbs.ScaleBar, 3);

            div = Number(new double[] { 4, 5, 10 }, new[] { "4", "5", "10" }, 1, 100, true, 70);
            minor = Number(new double[] { 0, 1, 4, 9 }, new[] { "0", "1", "4", "9" }, 0, 20, true, 70);
            size = Number(new double[] { 0 }, new[] { "Auto" }, 0, 1e12, false, 70);

            unit = Pick(
                new[] { "Model", "nm", "µm", "mm", "cm", "m", "km", "in", "ft" },
                new[]
                {
                    T("モデルの単位で数える", "count in the model unit"),
                    T("ナノメートルで数える", "count in nanometres"),
                    T("マイクロメートルで数える", "count in micrometres"),
                    T("ミリで数える", "count in millimetres"),
                    T("センチで数える", "count in centimetres"),
                    T("メートルで数える", "count in metres"),
                    T("キロメートルで数える", "count in kilometres"),
                    T("インチで数える", "count in inches"),
                    T("フィートで数える", "count in feet")
                }, 5, null);

            labels = Pick(
                new[] { "All", "Ends", "Ends + middle", "Every N" },
                new[]
                {
                    T("大目盛りすべてに数字", "a number on every major tick"),
                    T("0 と全長だけ", "only 0 and the total"),
                    T("0・半分・全長 (0-50-100 m)", "0, half and the total (0-50-100 m)"),
                    T("N 番目ごとの大目盛りと全長", "every Nth major tick and the total")
                }, 0, null);
            // The N box makes no sense unless it is what is being counted.
            labels.SelectedIndexChanged += (s, e) => every.Enabled = labels.SelectedIndex == 3;

            // The labels handler reads this field only when it fires, which is why it can be
            // attached before every is assigned.
            every = Number(new double[] { 2, 5, 10 }, new[] { "2", "5", "10" }, 1, 100, true, 70);
            nice = new CheckBox();
            ratio = new CheckBox();
            // The second preset is MarkKit.Mm for the active document when the page is built, the
            // same factor Fill and Changed use, so picking it stores Float as 1.
            lift = Number(new double[] { 0, Obvitix.Tools.Rhino.MarkKit.Mm(RhinoDoc.ActiveDoc) }, new[] { "None", "1 mm" }, 0, 1e12, false, 70);

            MakeColor();

            var table = Body();
            table.Rows.Add(new TableRow(Caption(T("形", "Style")), style));
            table.Rows.Add(new TableRow(Caption(T("分割数", "Divisions")), div));
            table.Rows.Add(new TableRow(Caption(T("小目盛り", "Minor")), minor));
            table.Rows.Add(new TableRow(Caption(T("高さ", "Size"), true), size));
            table.Rows.Add(new TableRow(Caption(T("数字の単位", "Unit")), unit));
            table.Rows.Add(new TableRow(Caption(T("数字を付ける目盛り", "Labels")), labels));
            table.Rows.Add(new TableRow(Caption(T("N (いくつごと)", "N (every)")), every));
            table.Rows.Add(new TableRow(null, Check(nice, T("長さをきりのいい数に丸める (Nice)", "round the length down to a round number (Nice)"))));
            table.Rows.Add(new TableRow(Caption(T("浮かせる", "Float"), true), lift));
            table.Rows.Add(new TableRow(null, Note(T("面の上でハッチがちらつかないよう、全部を手前へ少し浮かせる", "lifts everything slightly toward the viewer so hatches on a surface do not flicker"))));
            table.Rows.Add(new TableRow(null, Check(ratio, T("縮尺 (1:100) を下に書く。レイアウトの詳細の中で描いた時だけ (Ratio)", "write the scale (1:100) under it; only when drawn inside a layout detail (Ratio)"))));
            table.Rows.Add(new TableRow(Caption(T("色", "Color")), swatch));
            table.Rows.Add(new TableRow(Caption(T("任意の色", "Custom color")), color));
            return table;
        }

        private void MakeColor()
        {
            color = new ColorPicker();

            // Entry 0 is the layer colour and entry k draws MarkSettings.ColorValues[k - 1]; an
            // entry past the end of that array paints whatever the free picker holds at draw time.
            int count = ScaleBarSettings.ColorNames.Length;
            var names = new string[count];
            var draws = new Action<Graphics, RectangleF, Palette>[count];

            for (int i = 0; i < count; i++)
            {
                // Copies the loop variable, because a C# for-loop variable is shared by all
                // iterations and each lambda would otherwise see the final value.
                int k = i;
                names[i] = k == 0 ? "Layer" : MarkSettings.ColorNames[k - 1];
                draws[i] = (g, r, p) =>
                {
                    Color fill = k == 0
                        ? Color.FromArgb(40, 40, 40, 255)
                        : k - 1 < MarkSettings.ColorValues.Length
                            ? Color.FromArgb(MarkSettings.ColorValues[k - 1])
                            : color != null ? color.Value : Colors.Gray;
                    // Insets the box by 14 on the left and right and by 8 on the top and bottom;
                    // for example, a 100×40 cell gives a 72×24 box.
                    var s = new RectangleF(r.X + 14, r.Y + 8, r.Width - 28, r.Height - 16);
                    g.FillRectangle(fill, s);
                    g.DrawRectangle(p.Line, s);
                };
            }

            swatch = Pick(names, null, count, draws);
            swatch.SelectedIndexChanged += (s, e) =>
            {
                if (syncing) return;
                int i = swatch.SelectedIndex;
                // Only entries backed by ColorValues push a colour into the picker; the Layer
                // entry and any later entry leave the picker as it is.
                if (i >= 1 && i - 1 < MarkSettings.ColorValues.Length)
                {
                    // Show the colour it holds.
                    syncing = true;
                    // The finally clears the flag even if the assignment throws, so later changes
                    // are not silently ignored.
                    try { color.Value = Color.FromArgb(MarkSettings.ColorValues[i - 1]); }
                    finally { syncing = false; }
                }
                // Runs for every user selection, including Layer and entries that set no colour.
                Edited();
            };

            // Any colour works, not only those on the swatch.
            color.ValueChanged += (s, e) =>
            {
                if (syncing) return;
                // Exact ARGB match: a colour equal to ColorValues[2] selects swatch entry 3, and a
                // colour with no match selects the last swatch entry.
                int pick = Array.IndexOf(MarkSettings.ColorValues, color.Value.ToArgb());
                syncing = true;
                try
                {
                    swatch.SelectedIndex = pick >= 0 ? pick + 1 : ScaleBarSettings.ColorNames.Length - 1;
                    // Repaints so that entries drawn from color.Value show the new colour.
                    swatch.Refresh();
                }
                finally { syncing = false; }
                Edited();
            };
        }

        protected override void Fill()
        {
            var s = ScaleBarSettings.Current;
            style.SelectedIndex = s.StyleIndex;
            div.Value = s.Divisions;
            minor.Value = s.Minor;
            size.Value = s.Size;
            unit.SelectedIndex = s.UnitIndex;
            labels.SelectedIndex = s.Labels;
            every.Value = s.Every;
            // Set here as well, so the N box matches the loaded Labels value without depending on
            // the labels handler having run.
            every.Enabled = s.Labels == 3;
            nice.Checked = s.Nice;
            ratio.Checked = s.Ratio;
            // Round-trips with Changed: with a factor f, a stored Float of 2 displays as 2f, and
            // Changed divides by f again.
            lift.Value = s.Float * Obvitix.Tools.Rhino.MarkKit.Mm(RhinoDoc.ActiveDoc);
            // Neither handler runs during these assignments, so the stored ColorIndex is kept even
            // if the stored colour matches another swatch entry, and loading raises no Edited.
            syncing = true;
            try
            {
                // The colour is set first, so entries drawn from the picker already show it when
                // the swatch repaints.
                color.Value = Color.FromArgb(s.Color);
                swatch.SelectedIndex = s.ColorIndex;
                swatch.Refresh();
            }
            finally { syncing = false; }
        }

        protected override void Changed()
        {
            var s = ScaleBarSettings.Current;
            // Math.Max turns a -1 (nothing selected) into the first entry.
            s.StyleIndex = Math.Max(0, style.SelectedIndex);
            s.Divisions = div.IntValue;
            s.Minor = minor.IntValue;
            s.Size = size.Value;
            s.UnitIndex = Math.Max(0, unit.SelectedIndex);
            s.Labels = Math.Max(0, labels.SelectedIndex);
            s.Every = every.IntValue;
            // Checked is a nullable bool, so an indeterminate box is stored as false.
            s.Nice = nice.Checked == true;
            s.Ratio = ratio.Checked == true;
            s.Float = lift.Value / Obvitix.Tools.Rhino.MarkKit.Mm(RhinoDoc.ActiveDoc);
            // The first entry is the one colour that follows the layer.
            s.ByLayer = swatch.SelectedIndex <= 0;
            // The picker colour is saved whatever ByLayer is set to.
            s.Color = color.Value.ToArgb();
            s.Clean();
            s.Save();
        }

        protected override void Reset()
        {
            // Acts on ScaleBarSettings.Current, the same object Fill reads and Changed writes.
            ScaleBarSettings.Current.Reset();
        }
    }
}
