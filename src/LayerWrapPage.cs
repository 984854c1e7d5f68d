/*
 * Settings page for LayerWrap with a layer text box and a base radio pick. Fill copies
 * LayerWrapSettings.Current into the controls, Changed writes them back and saves, and Reset
 * restores the defaults.
 */
using System;
using Eto.Forms;

namespace Obvitix.Tools.Rhino {
    public sealed class LayerWrapPage : SettingsPage {
        TextBox layer;
        RadioGrid basePick;

        public override string Title => T("LayerWrap 設定", "LayerWrap Settings");

        protected override Control Create() {
            layer = Text(200);
            // Choice i is saved as Bases[i] in Changed and read back by index in Fill, so this
            // order lines up with that array.
            basePick = Pick(new[] { "Center", "Min", "Origin" },
                new[] { T("ブロックの基点は箱の中心", "the block base point is the box center"),
                        T("ブロックの基点は箱の最小点", "the block base point is the box min corner"),
                        T("ブロックの基点はワールド原点", "the block base point is the world origin") }, 0, null);

            var p = Body();
            p.Rows.Add(new TableRow(Caption(T("レイヤ", "Layer")), layer));
            p.Rows.Add(new TableRow(null, Note(T("ブロックを置くレイヤ (パス可、なければ作る)。空欄なら変えません", "where the blocks go (a path, made if missing); left as it is while empty"))));
            p.Rows.Add(new TableRow(Caption(T("基点", "Base")), basePick));
            return p;
        }

        protected override void Fill() {
            var s = LayerWrapSettings.Current;
            layer.Text = s.Layer;
            // A stored base not found in Bases shows the first choice.
            basePick.SelectedIndex = Math.Max(0, Array.IndexOf(LayerWrapSettings.Bases, s.Base));
        }

        protected override void Changed() {
            var s = LayerWrapSettings.Current;
            // An empty entry is ignored: a blank leaves the layer exactly as it was.
            string text = (layer.Text ?? "").Trim();
            if (text.Length > 0) s.Layer = text;
            // With nothing selected the index is -1, which Math.Max turns into 0, saving Bases[0].
            s.Base = LayerWrapSettings.Bases[Math.Max(0, basePick.SelectedIndex)];
            s.Save();
        }

        protected override void Reset() { LayerWrapSettings.Current.Reset(); }
    }
}
