/*
 * Builds the Rib settings page: two radio grids choose the axis pair and the output kind, and
 * three number fields hold spacing, thickness and clearance. Fill copies RibSettings.Current into
 * the controls. Each control's change event calls Edited, and Changed writes every value back,
 * runs Clean and saves. Reset hands the reset to the settings object itself.
 */
using System;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    // Rib の設定画面
    public sealed class RibPage : SettingsPage
    {
        private RadioGrid axes;
        private RadioGrid output;
        private NumberPick spacing;
        private NumberPick thickness;
        private NumberPick clearance;

        public override string Title { get { return T("Rib 設定", "Rib Settings"); } }

        protected override Control Create()
        {
            // The order of these codes matters, because Changed stores the selected index rather
            // than the label in RibSettings.Axes, so index 0 means XY.
            axes = Pick(new string[] { "XY", "XZ", "YZ" },
                        new string[] {
                            T("X・Y 方向の立て板 (スリットは Z)",        "upright plates across X and Y (slots in Z)"),
                            T("X・Z 方向の板 (スリットは Y)",            "plates across X and Z (slots in Y)"),
                            T("Y・Z 方向の板 (スリットは X)",            "plates across Y and Z (slots in X)") }, 0);
            axes.Pictures(Thumbs.RibAxes, 0);
            output = Pick(new string[] { "Solid", "Flat", "Both" },
                          new string[] {
                              T("板の立体",                              "the plates as solids"),
                              T("板の外形を XY に並べる (ポリライン)",  "plate outlines laid out on XY (polylines)"),
                              T("両方",                                  "both") }, 0);
            output.Pictures(Thumbs.RibOut, 0);
            // Spacing and thickness each get one preset, 0, labelled Auto, and clearance gets the
            // same single 0 preset with no label; all three accept values from 0 up to 1e12.
            spacing   = Number(new double[1], new string[] { "Auto" }, 0, 1e12, false);
            thickness = Number(new double[1], new string[] { "Auto" }, 0, 1e12, false);
            clearance = Number(new double[1], null,                    0, 1e12, false);
            // Every control calls Edited when it changes, whichever field was touched.
            axes.SelectedIndexChanged      += delegate { Edited(); };
            output.SelectedIndexChanged    += delegate { Edited(); };
            spacing.ValueChanged           += delegate { Edited(); };
            thickness.ValueChanged         += delegate { Edited(); };
            clearance.ValueChanged         += delegate { Edited(); };

            TableLayout body = Body();
            body.Rows.Add(new TableRow(Caption(T("方向", "Axes")), axes));
            body.Rows.Add(new TableRow(Caption(T("間隔", "Spacing"), true), spacing));
            body.Rows.Add(new TableRow(Caption(T("板厚", "Thickness"), true), thickness));
            body.Rows.Add(new TableRow(Caption(T("クリアランス", "Clearance"), true), clearance));
            body.Rows.Add(new TableRow(Caption(T("出力", "Output")), output));
            body.Rows.Add(new TableRow(null, Note(T("自動: 間隔 = 最長辺 / 8、板厚 = 間隔 / 10",
                                                    "Auto: spacing = longest side / 8, thickness = spacing / 10"))));
            return body;
        }

        protected override void Fill()
        {
            RibSettings s = RibSettings.Current;
            axes.SelectedIndex  = s.Axes;
            output.SelectedIndex = s.Output;
            spacing.Value   = s.Spacing;
            thickness.Value = s.Thickness;
            clearance.Value = s.Clearance;
        }

        protected override void Changed()
        {
            RibSettings s = RibSettings.Current;
            // A negative selected index is stored as 0, so Axes and Output are never written below
            // 0; Clean runs before Save, so the cleaned values are the ones that get saved.
            s.Axes      = Math.Max(0, axes.SelectedIndex);
            s.Output    = Math.Max(0, output.SelectedIndex);
            s.Spacing   = spacing.Value;
            s.Thickness = thickness.Value;
            s.Clearance = clearance.Value;
            s.Clean();
            s.Save();
        }

        protected override void Reset() { RibSettings.Current.Reset(); }
    }
}
