/*
 * Builds the Fit settings page: radio grids for axis, mode and anchor, plus a 3×3 grid of preset
 * height fields. Fill copies FitSettings.Current into these controls, Changed copies them back and
 * saves, and Reset restores the settings defaults.
 */
using Eto.Drawing;
using Eto.Forms;
using Obvitix.Kit;
using System;
using System.Linq;
namespace Obvitix.Tools.Rhino;

/// <summary>縦・横・押し出しの寸法を指定した値に拡縮する (Fit)。寸法はモデル単位。</summary>
public sealed class FitPage : SettingsPage
{
    public override string Title => T("Fit 設定", "Fit Settings");

    private RadioGrid axisGrid = null!;
    private RadioGrid modeGrid = null!;
    private RadioGrid anchorGrid = null!;
    private readonly NumberPick[] presets = new NumberPick[Obvitix.Tools.Rhino.FitSettings.PresetCount];

    protected override Control Create()
    {
        // The option order must match FitSettings.Axes, because SelectedIndex is used directly as
        // an index into that array.
        axisGrid = Pick(["X", "Y", "Z", "XYZ"],
            [T("X の寸法だけを合わせる", "only the X size"), T("Y の寸法だけを合わせる", "only the Y size"), T("高さ (Z) だけを合わせる", "only the height (Z)"), T("XYZ それぞれを合わせる (立方体に)", "X, Y and Z each (a cube)")]);
        // The thumbnails are taken in the order 1, 2, 0, 3 so that each one lines up with the X,
        // Y, Z, XYZ options.
        var axisPics = Thumbs.Draft.ScaleAxis; axisGrid.Pictures([axisPics[1], axisPics[2], axisPics[0], axisPics[3]]);
        modeGrid = Pick(["Each", "Group"], [T("1個ずつその寸法に", "every object to the size"), T("選択全体をひとつの寸法に", "the whole selection as one")]);
        anchorGrid = Pick(["Bottom", "Top", "Center", "Z=0"], [T("下端を固定", "the bottom stays put"), T("上端を固定", "the top stays put"), T("中心を固定", "the middle stays put"), T("Z=0 を基準に拡縮", "scale from Z = 0")]);
        anchorGrid.Pictures(Thumbs.Draft.Pivots([Ck.Anchor.Bottom, Ck.Anchor.Top, Ck.Anchor.Center, Ck.Anchor.Z0]));

        var body = new TableLayout { Spacing = new Size(10, 8) };
        body.Rows.Add(new TableRow(Caption(T("軸", "Axis")), axisGrid));
        body.Rows.Add(new TableRow(Caption(T("対象", "Scale")), modeGrid));
        body.Rows.Add(new TableRow(Caption(T("固定する位置", "Anchor")), anchorGrid));

        var grid = new TableLayout { Spacing = new Size(10, 6) };
        // Three rows of three give slot indices 0..8 in row-major order (i = r*3 + c), labelled
        // ZSC1..ZSC9; this fills presets only because PresetCount is 9.
        for (int r = 0; r < 3; r++)
        {
            var row = new TableRow();
            for (int c = 0; c < 3; c++)
            {
                int i = r * 3 + c;
                presets[i] = Number([], null, 0.001, 1e9, false);
                row.Cells.Add(new TableCell(Caption("ZSC" + (i + 1)), false));
                row.Cells.Add(new TableCell(presets[i], false));
            }
            grid.Rows.Add(row);
        }
        body.Rows.Add(new TableRow(Caption(T("プリセット高さ", "Preset heights"), true), grid));
        body.Rows.Add(new TableRow() { Cells = { null!, Note(T("ZSC1〜ZSC9 は選択オブジェクトの高さ (Z) をその番号の値に合わせます。固定する位置と対象は上の設定どおり", "ZSC1..ZSC9 fit the selection's height (Z) to the slot's value, with the Anchor and Scale set above")) } });
        body.Rows.Add(new TableRow() { Cells = { null!, Note(T("Fit の既定値。寸法はモデル単位。平面上は常に箱の中心が固定。コマンド中の Axis / Mode / Anchor でも切り替えられます", "Fit's defaults. the size is in model units; in plan the box center stays put. Axis / Mode / Anchor on the command line flip it too")) } });
        return body;
    }

    protected override void Fill()
    {
        var s = Obvitix.Tools.Rhino.FitSettings.Current;
        // An unknown stored key gives IndexOf -1, which is clamped to the first option.
        axisGrid.SelectedIndex = Math.Max(0, Array.IndexOf(Obvitix.Tools.Rhino.FitSettings.Axes, s.Axis));
        modeGrid.SelectedIndex = Math.Max(0, Array.IndexOf(Obvitix.Tools.Rhino.FitSettings.Modes, s.Mode));
        anchorGrid.SelectedIndex = Math.Max(0, Array.IndexOf(Obvitix.Tools.Rhino.FitSettings.Anchors, s.Anchor));
        for (int i = 0; i < presets.Length; i++) presets[i].Value = s.Presets[i];
    }

    protected override void Changed()
    {
        var s = Obvitix.Tools.Rhino.FitSettings.Current;
        // A SelectedIndex of -1 (nothing selected) is clamped to the first entry rather than
        // throwing.
        s.Axis = Obvitix.Tools.Rhino.FitSettings.Axes[Math.Max(0, axisGrid.SelectedIndex)];
        s.Mode = Obvitix.Tools.Rhino.FitSettings.Modes[Math.Max(0, modeGrid.SelectedIndex)];
        s.Anchor = Obvitix.Tools.Rhino.FitSettings.Anchors[Math.Max(0, anchorGrid.SelectedIndex)];
        // A non-positive field value leaves the stored preset unchanged instead of writing it.
        for (int i = 0; i < presets.Length; i++) if (presets[i].Value > 0) s.Presets[i] = presets[i].Value;
        s.Save();
    }

    protected override void Reset() => Obvitix.Tools.Rhino.FitSettings.Current.Reset();
}
