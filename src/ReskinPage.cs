/*
 * Builds the Eto settings page for Reskin, which edits the same ReskinSettings.Current that the
 * command reads. Create builds the controls, Fill copies the current values into them, and Changed
 * writes every control back, then cleans and saves. Reset restores the defaults through
 * ReskinSettings.Reset.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
    // Reskin の設定ダイアログ。値はコマンドと同じ ReskinSettings を使う。
    public sealed class ReskinPage : SettingsPage
    {
        private NumberPick quads;
        private NumberPick adaptive;
        private readonly CheckBox hard = new CheckBox();
        private readonly CheckBox keep = new CheckBox();
        private RadioGrid output;

        public override string Title
        {
            get { return T("Reskin 設定", "Reskin Settings"); }
        }

        protected override Control Create()
        {
            // The presets include 0 labelled Auto, and the 0–100000 range matches the command's
            // Quads option.
            quads = Number(new[] { 0.0, 500, 2000 }, new[] { "Auto", "500", "2000" }, 0, 100000, true, 70);
            adaptive = Number(new[] { 0.0, 50, 100 }, new[] { "0", "50", "100" }, 0, 100, true, 70);
            // Index 0 is NURBS and 1 is SubD, matching the Output == 1 test in the command.
            output = Pick(new[] { "NURBS", "SubD" }, new[]
            {
                T("ポリサーフェスにする", "a polysurface"),
                T("SubD のまま置く", "keep it as SubD"),
            }, 0, null);
            output.Pictures(Thumbs.ReskinOut, 0);

            var body = SettingsPage.Body();
            body.Rows.Add(new TableRow(SettingsPage.Caption(T("四角の数", "Quads")), quads));
            body.Rows.Add(new TableRow(SettingsPage.Caption(T("適応", "Adaptive")), adaptive));
            body.Rows.Add(new TableRow(SettingsPage.Caption(T("出力", "Output")), output));
            body.Rows.Add(new TableRow(null, Check(hard, T("鋭い辺は折り目として残す", "sharp edges stay creases"))));
            body.Rows.Add(new TableRow(null, Check(keep, T("元のメッシュを残す", "keep the input mesh"))));
            body.Rows.Add(new TableRow(null, SettingsPage.Note(
                T("メッシュを四角に張り直し、SubD を経てきれいな NURBS にします。自動は面積から四角の数を決めます",
                  "quad-remeshes the mesh, then SubD, then clean NURBS. Auto sets the quad count from the area"))));
            return body;
        }

        protected override void Fill()
        {
            var s = ReskinSettings.Current;
            quads.Value = s.Quads;
            adaptive.Value = s.Adaptive;
            output.SelectedIndex = s.Output;
            hard.Checked = s.HardEdges;
            keep.Checked = s.KeepMesh;
        }

        protected override void Changed()
        {
            var s = ReskinSettings.Current;
            // Every control is written back on any change, so the settings always mirror the whole
            // page.
            s.Quads = quads.IntValue;
            s.Adaptive = adaptive.IntValue;
            // A SelectedIndex of -1, meaning nothing is selected, is stored as 0.
            s.Output = Math.Max(0, output.SelectedIndex);
            // Checked is nullable, so an indeterminate box counts as false.
            s.HardEdges = hard.Checked == true;
            s.KeepMesh = keep.Checked == true;
            s.Clean();
            s.Save();
        }

        protected override void Reset()
        {
            ReskinSettings.Current.Reset();
        }
    }
}
