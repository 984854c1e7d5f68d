/*
 * Edits the Shatter options held in the shared ShatterSettings.Current, the same instance the
 * Shatter command reads and writes. Create builds the controls into fields and lays them out one
 * row per option, so Fill and Changed depend on it having run first. Fill copies the stored values
 * into the controls, Changed reads every control back, clamps and saves at once, and Reset
 * restores the defaults.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
    public sealed class ShatterPage : SettingsPage
    {
        public override string Title => T("Shatter 設定", "Shatter Settings");

        public override void Concept(Graphics g, RectangleF r, Palette p)
            => Bands.ZShatter(g, r, p);

        private NumberPick pieces, spread, seed;
        private RadioGrid cuts;
        private CheckBox keep;

        protected override Control Create()
        {
            // The 2 to 500 range matches the Pieces option the command offers; 4, 8, 16 and 32 are
            // the presets.
            pieces = Number(new[] { 4.0, 8.0, 16.0, 32.0 }, null, 2, 500, true, 70);
            // The order carries meaning: index 0 cuts with planes in any direction, and index 1 is
            // the vertical-only mode that Break checks for with Cuts == 1.
            cuts   = Pick(new[] { "Any", "Upright" },
                          new[] { T("あらゆる向きの平面で割る (ガラス・石)", "planes in any direction (glass, stone)"),
                                  T("垂直な平面だけで割る (板・氷)", "vertical planes only (slabs, ice sheets)") }, 0, null);
            spread = Number(new[] { 0.0 }, null, 0, 1e12, false, 70);
            seed   = Number(new[] { 1.0, 2.0, 3.0 }, null, 0, 99999, true, 70);
            keep = new CheckBox();

            var t = Body();
            t.Rows.Add(new TableRow(Caption(T("破片の数", "Pieces")), pieces));
            t.Rows.Add(new TableRow(Caption(T("割り方", "Cuts")), cuts));
            t.Rows.Add(new TableRow(Caption(T("飛び散り", "Spread"), true), spread));
            t.Rows.Add(new TableRow(Caption(T("シード", "Seed")), seed));
            t.Rows.Add(new TableRow(null, Check(keep, T("元のソリッドも残す", "keep the original solid too"))));
            t.Rows.Add(new TableRow(null, Note(T("衝撃点を指定するとその近くが細かく割れる (Enter で均等)",
                                                 "an impact point breaks finer near it (Enter = even)"))));
            return t;
        }

        protected override void Fill()
        {
            var s = ShatterSettings.Current;
            pieces.Value = s.Pieces;
            cuts.SelectedIndex = s.Cuts;
            spread.Value = s.Spread;
            seed.Value = s.Seed;
            keep.Checked = s.Keep;
        }

        protected override void Changed()
        {
            var s = ShatterSettings.Current;
            s.Pieces = pieces.IntValue;
            // A negative selection is clamped to 0, the any-direction mode.
            s.Cuts   = Math.Max(0, cuts.SelectedIndex);
            s.Spread = spread.Value;
            s.Seed   = seed.IntValue;
            // Checked is a nullable bool, so an undetermined box counts as not keeping.
            s.Keep   = keep.Checked == true;
            s.Clean();
            s.Save();
        }

        protected override void Reset()
            => ShatterSettings.Current.Reset();
    }
}
