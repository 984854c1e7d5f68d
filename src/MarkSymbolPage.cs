/*
 * Settings page for the symbol command, shown in its popup. Own builds the controls, FillOwn
 * copies MarkSymbolSettings.Current into them, and ChangedOwn writes them back into that same
 * object, which the command's option handling also changes. The shape list, the Center/Ends choice
 * and the Flat/View choice are indexed the same way the command reads them.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace Obvitix.Tools.Rhino;

public sealed class MarkSymbolPage : MarkPage
{
    public override void Concept(Graphics g, RectangleF r, Palette p) => Bands.ZMarkSymbol(g, r, p);

    public override string Title => string.Format(T("{0} 設定", "{0} Settings"), "MarkSymbol");
    protected override MarkSettings S => MarkSymbolSettings.Current;
    protected override string Remark
        => T("選んだオブジェクトの位置、または Enter でクリックした点に記号を置きます", "symbols at the picked objects, or Enter to click points");

    private RadioGrid shape, at, face;
    private readonly CheckBox fill = new();
    private NumberPick size;
    /// <summary>
    /// The slider holds whole percent from 25 to 400, that is a scale of 0.25 to 4.00; FillOwn and
    /// ChangedOwn convert by 100.
    /// </summary>
    private readonly Slider scale = new() { MinValue = 25, MaxValue = 400, Width = 200 };
    private readonly Label scaleVal = new() { Width = 44 };

    protected override void Own(TableLayout t)
    {
        // The order of the eight glyphs must match the shape numbers in Make, 0 for circle through
        // 7 for X.
        shape = Pick(new[] { "●", "■", "◆", "▲", "▶", "★", "✚", "✖" },
            new[] { T("円", "circle"), T("四角", "square"), T("ひし形", "diamond"), T("三角", "triangle"),
                    T("右向き三角", "play"), T("星", "star"), T("十字", "cross"), T("バツ", "X") });

        // 0 = Auto (見えている大きさ) / 数値 = 大きさ
        size = Number(new double[1], new[] { "Auto" }, 0, 1e12, false, 70);

        at = Pick(new[] { "Center", "Ends" },
            new[] { T("オブジェクトの外接箱の中心", "each object's bounding box centre"),
                    T("点・曲線の端・点群の点", "points, curve ends, point cloud points") });
        face = Pick(new[] { "Flat", "View" },
            new[] { T("作業平面に寝かせる", "lying on the CPlane"), T("今のビューに正対", "facing the active view") });

        t.Rows.Add(new TableRow(Caption(T("記号", "Shape")), shape));
        t.Rows.Add(new TableRow(Caption(T("大きさ", "Size"), true), size));
        // The label shows two decimals, so a slider value of 150 reads "x1.50".
        scale.ValueChanged += (_, _) => Guard(() => { scaleVal.Text = "x" + (scale.Value / 100.0).ToString("0.00"); Edited(); });
        t.Rows.Add(new TableRow(Caption(T("倍率", "Scale")), new TableLayout(new TableRow(new TableCell(scale, true), scaleVal)) { Spacing = new Size(6, 0) }));
        t.Rows.Add(new TableRow(null, Check(fill, T("塗りつぶす (切ると輪郭だけ ○□)", "filled (off = outline only)"))));
        t.Rows.Add(new TableRow(Caption(T("置く所", "At")), at));
        t.Rows.Add(new TableRow(Caption(T("向き", "Face")), face));
    }

    protected override void FillOwn()
    {
        var s = MarkSymbolSettings.Current;
        shape.SelectedIndex = s.Shape;
        size.Value = s.Size;
        // Scale is rounded to whole percent, so 1.234 becomes 123 and the next ChangedOwn stores
        // 1.23.
        scale.Value = (int)Math.Round(s.Scale * 100);
        scaleVal.Text = "x" + s.Scale.ToString("0.00");
        fill.Checked = s.Fill;
        at.SelectedIndex = s.At;
        face.SelectedIndex = s.Face;
    }

    protected override void ChangedOwn()
    {
        var s = MarkSymbolSettings.Current;
        // Math.Max turns a missing selection (-1) into the first entry.
        s.Shape = Math.Max(0, shape.SelectedIndex);
        s.Size = size.Value;
        s.Scale = scale.Value / 100.0;
        // Checked is nullable, and only true counts as filled.
        s.Fill = fill.Checked == true;
        s.At = Math.Max(0, at.SelectedIndex);
        s.Face = Math.Max(0, face.SelectedIndex);
    }
}
