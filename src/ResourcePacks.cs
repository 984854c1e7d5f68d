/*
 * Provides the settings window page for dividers and the stored settings for layer export. The
 * page builds its controls in Create and copies LayerDividerSettings.Current into them in Fill. On
 * each edit, Changed writes every control back to that shared object, saves it and refreshes the
 * name preview through Show. LayerExportSettings keeps its format, target and split choices as
 * indexes into its arrays. It loads once into a cached instance and clamps those indexes when
 * loading.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace Obvitix.Tools.Rhino {
    // LayerDividerSettings の窓。欄を変えるたびに保存し、名前の見本を出す
    public sealed class LayerDividerPage : SettingsPage {
        RadioGrid style, length, place;
        TextBox custom, label;
        Label preview;
        Label warn;
        public override string Title { get { return T("LayerDivider 設定", "LayerDivider Settings"); } }
        protected override Control Create() {
            // Each style is shown as its unit repeated three times, followed by a final Custom
            // entry, so grid indexes line up with LayerDividerSettings.Keys.
            var row = LayerDividerSettings.Styles.Select(s => string.Concat(Enumerable.Repeat(s.Unit, 3))).Concat(new[] { T("カスタム", "Custom") }).ToArray();
            // Tooltips follow the same order, using each style key as its tip.
            var tip = LayerDividerSettings.Styles.Select(s => s.Key).Concat(new[] { T("下の欄に入力した模様", "the pattern typed below") }).ToArray();
            style = Pick(row, tip, 6, null);
            length = Pick(new[] { "Short", "Medium", "Long" }, null, 0, null);
            var places = new[] { "Top", "Under current", "Beside current" };
            var ptip = new[] { T("いちばん上の階層に", "at the top level"), T("現在レイヤの子として", "as a child of the current layer"), T("現在レイヤと同じ親の下に", "next to the current layer, same parent") };
            place = Pick(places, ptip, 0, null);
            custom = Text(200);
            label = Text(200);
            preview = new Label { Font = SystemFonts.Default(12) };
            warn = Note("");
            Eto.Forms.TableLayout t = new Eto.Forms.TableLayout() { Spacing = new Size(10, 8) };
            t.Rows.Add(new Eto.Forms.TableRow(Caption(T("模様", "Style")), style));
            t.Rows.Add(new Eto.Forms.TableRow(Caption(T("カスタム", "Custom")), custom));
            t.Rows.Add(new Eto.Forms.TableRow(Caption(T("長さ", "Length")), length));
            t.Rows.Add(new Eto.Forms.TableRow(Caption(T("ラベル", "Label")), label));
            t.Rows.Add(new Eto.Forms.TableRow(null, Note(T("中央に入る文字 (例: 2F → ── 2F ──)。空なら線だけ",
                                                          "text in the middle (2F gives ── 2F ──); empty for a plain line"))));
            t.Rows.Add(new Eto.Forms.TableRow(Caption(T("位置", "Place")), place));
            t.Rows.Add(new Eto.Forms.TableRow(Caption(T("名前", "Name")), preview));
            t.Rows.Add(new Eto.Forms.TableRow(null, warn));
            t.Rows.Add(new Eto.Forms.TableRow(Caption(T("レイヤ", "Layers")),
                       Live(LayerPanelMock.Paint, 360, 180, false)));
            t.Rows.Add(new Eto.Forms.TableRow(null, Note(T("ロック・灰色・現在レイヤにしない。LayerPurge は消しません",
                                                          "locked, grey, never current; LayerPurge keeps it"))));
            return t;
        }
        protected override void Fill() {
            LayerDividerSettings s = LayerDividerSettings.Current;
            // A value that is not found falls back to index 0, so no grid receives -1.
            style.SelectedIndex = Math.Max(0, Array.IndexOf(LayerDividerSettings.Keys, s.Style));
            length.SelectedIndex = Math.Max(0, Array.IndexOf(LayerDividerSettings.Lengths, s.Length));
            place.SelectedIndex = Math.Max(0, Array.IndexOf(LayerNewSettings.Places, s.Place));
            custom.Text = s.Custom;
            label.Text = s.Label;
            Show();
        }
        protected override void Changed() {
            LayerDividerSettings s = LayerDividerSettings.Current;
            var keys = LayerDividerSettings.Keys;
            // Math.Max guards against a negative SelectedIndex when mapping grid positions back to
            // keys.
            s.Style = keys[Math.Max(0, style.SelectedIndex)];
            s.Length = LayerDividerSettings.Lengths[Math.Max(0, length.SelectedIndex)];
            s.Place = LayerNewSettings.Places[Math.Max(0, place.SelectedIndex)];
            s.Custom = custom.Text ?? "";
            s.Label = label.Text ?? "";
            // Typing a non-empty pattern while the Custom box has focus selects the last grid
            // entry (Custom). Style is then read again so the saved value matches the grid.
            if (s.Custom.Trim().Length > 0 && Typing == custom) style.SelectedIndex = keys.Length - 1;
            s.Style = keys[Math.Max(0, style.SelectedIndex)];
            s.Save();
            Show();
        }
        /// <summary>
        /// Returns whichever text box has focus, or null; this tells an edit in the Custom box
        /// apart from other changes.
        /// </summary>
        Control Typing { get { return custom.HasFocus ? custom : label.HasFocus ? label : null; } }
        protected override void Reset() {
            LayerDividerSettings.Current.Reset();
        }
        void Show() {
            LayerDividerSettings s = LayerDividerSettings.Current;
            // The preview uses the active document. With no document the parent is Guid.Empty, and
            // NameFor returns the first candidate without checking layers.
            RhinoDoc d = RhinoDoc.ActiveDoc;
            var pid = d != null ? LayerNewSettings.ParentFor(d, s.Place) : Guid.Empty;
            // When every candidate name is taken, the plain name is shown instead.
            string nm = s.NameFor(d, pid) ?? s.Plain();
            preview.Text = nm;
            // The warning clears whenever LayerNewWindow.Valid accepts the previewed name.
            warn.Text = LayerNewWindow.Valid(nm) ? "" : T("この名前はレイヤに使えません", "not a usable layer name");
        }
    }

    // レイヤの書き出しの設定 (形式・対象・分け方)
    public sealed class LayerExportSettings {
        private const string File = "layerexport";
        private static LayerExportSettings current;

        public static readonly string[] Formats = { "3dm", "dwg", "dxf", "obj", "stl" };
        public static readonly string[] FormatNames = { "Rhino3dm", "DWG", "DXF", "OBJ", "STL" };
        public static readonly string[] Whiches = { "Visible", "All", "Picked" };
        public static readonly string[] Splits = { "Layer", "Object" };

        /// <summary>
        /// Format, Which and Split are positions in Formats, Whiches and Splits. FormatNames has
        /// the same five entries as Formats.
        /// </summary>
        public int Format { get; set; }
        public int Which { get; set; }
        public int Split { get; set; }
        public bool Open { get; set; } = true;

        public static LayerExportSettings Current {
            get {
                if (current != null) return current;
                var s = Store.Load<LayerExportSettings>(File);
                // Clean clamps each index into its array's range, so a stored Format of 7 becomes
                // 4 and -1 becomes 0. Save writes without clamping.
                s.Clean();
                current = s;
                return s;
            }
        }

        public void Clean() {
            Format = Math.Max(0, Math.Min(Formats.Length - 1, Format));
            Which = Math.Max(0, Math.Min(Whiches.Length - 1, Which));
            Split = Math.Max(0, Math.Min(Splits.Length - 1, Split));
        }

        public void Save() { Store.Save(File, this); }

        /// <summary>
        /// The defaults are the first entry of each array with Open set to true. Reset copies them
        /// and saves immediately.
        /// </summary>
        public void Reset() {
            var d = new LayerExportSettings();
            Format = d.Format;
            Which = d.Which;
            Open = d.Open;
            Split = d.Split;
            Save();
        }
    }
}
