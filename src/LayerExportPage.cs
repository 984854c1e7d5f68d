/*
 * Builds the options page for the export command. It shows radio groups for format, which objects
 * and split, plus a checkbox for opening the folder. Fill copies LayerExportSettings.Current into
 * the controls, and Changed writes every control back, then cleans and saves. Reset hands off to
 * the settings object. Because the command reads the same Current instance, changes made here
 * reach its prompt loop.
 */
using System;
using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Settings page for LayerExport.
    /// </summary>
    public sealed class LayerExportPage : SettingsPage
    {
        public override string Title => T("LayerExport 設定", "LayerExport Settings");

        RadioGrid format, which, split;
        readonly CheckBox open = new CheckBox();

        protected override Control Create()
        {
            // Labels are built from Formats in the same order, so a radio index is the same as the
            // Format index the command uses.
            format = Pick(Array.ConvertAll(LayerExportSettings.Formats, f => "." + f));
            // The order must match the command's Which values: 0 Visible, 1 All, 2 Picked.
            which = Pick(
                new[] { "Visible", "All", "Picked" },
                new[] {
                    T("表示中のレイヤーの、隠していないオブジェクト", "objects shown now (layer on, not hidden)"),
                    T("オフのレイヤーや隠したオブジェクトも含む", "also layers that are off and hidden objects"),
                    T("選んだオブジェクトをレイヤーごとに分けて", "the picked objects, split by layer") });
            // Index 1 is Object, the value the command tests with Split == 1.
            split = Pick(
                new[] { "Layer", "Object" },
                new[] {
                    T("レイヤーごとに 1 ファイル (<モデル名>_layers)", "one file per layer (<model name>_layers)"),
                    T("オブジェクトごとに 1 ファイル (<モデル名>_objects)。名前はオブジェクト名、ブロック名、レイヤー名+番号の順", "one file per object (<model name>_objects), named by object name, else block name, else layer + number") });

            var layout = Body();
            layout.Rows.Add(new TableRow(Caption(T("分け方", "Split")), split));
            layout.Rows.Add(new TableRow(Caption(T("形式", "Format")), format));
            layout.Rows.Add(new TableRow(Caption(T("対象", "Which")), which));
            layout.Rows.Add(new TableRow(null, Check(open, T("書き出し後にフォルダを開く", "open the folder afterwards"))));
            layout.Rows.Add(new TableRow(null, Note(T("<モデル名>_layers フォルダにレイヤーごとに 1 ファイル。形式ごとの設定は最後に使ったもの", "one file per layer in <model name>_layers; each format uses its last-used export settings"))));
            return layout;
        }

        protected override void Fill()
        {
            LayerExportSettings s = LayerExportSettings.Current;
            format.SelectedIndex = s.Format;
            which.SelectedIndex = s.Which;
            open.Checked = s.Open;
            split.SelectedIndex = s.Split;
        }

        protected override void Changed()
        {
            LayerExportSettings s = LayerExportSettings.Current;
            // SelectedIndex is -1 when nothing is chosen, which Math.Max turns into 0.
            s.Format = Math.Max(0, format.SelectedIndex);
            s.Which = Math.Max(0, which.SelectedIndex);
            // Checked is a nullable bool, and null counts as false.
            s.Open = open.Checked == true;
            s.Split = Math.Max(0, split.SelectedIndex);
            s.Clean();
            s.Save();
        }

        protected override void Reset() => LayerExportSettings.Current.Reset();
    }
}
