/*
 * Holds the Ripple settings page and the Root settings store. The page builds its controls in
 * Create and loads them from RippleSettings.Current in Fill. In Changed it writes them back, with
 * Growth and Side clamped, and saves. RootSettings keeps one Tilt value, which is loaded once,
 * cached, clamped to 0 through 100, and saved again on Reset.
 */
using Eto.Forms;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using System;
using System.Drawing;
using System.Linq;
using System.Text.Json.Serialization;

namespace Obvitix.Tools.Rhino
{
    // Ripple の設定画面
    public sealed class RipplePage : SettingsPage
    {
        private NumberPick count;
        private NumberPick spacing;
        private NumberPick growth;
        private RadioGrid side;
        private RadioGrid corner;

        public override void Concept(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p) { Bands.ZRipple(g, r, p); }
        public override string Title { get { return T("Ripple 設定", "Ripple Settings"); } }

        protected override Control Create()
        {
            // Count offers presets 3, 5, 10 and 20 within 1 to MaxCount; the single Spacing
            // preset, 0, is labelled Auto, and the command replaces it with a size-based spacing.
            count = Number(new double[] { 3, 5, 10, 20 }, null, 1, RippleSettings.MaxCount, true);
            spacing = Number(new double[] { 0 }, new string[] { "Auto" }, 0, 1e12, false);
            growth = Number(new double[] { 1, 1.15, 1.3, 1.5 }, null, RippleSettings.MinGrowth,
                            RippleSettings.MaxGrowth, false);
            side = Pick(new string[] { "Out", "In", "Both" },
                        new string[] {
                            T("外側へ (開いた曲線は + 側)", "outward (open curves: the + side)"),
                            T("内側へ。つぶれたところで止まる", "inward; stops where a ring collapses"),
                            T("両側へ", "both ways") }, 0);
            side.Pictures(Thumbs.RippleSide, 0);
            // Corner has two entries, so index 1 maps to Round in both Fill and Changed.
            corner = Pick(new string[] { "Sharp", "Round" }, null, 0);
            corner.Pictures(Thumbs.RippleCorner, 0);

            TableLayout body = Body();
            body.Rows.Add(new TableRow(Caption(T("本数", "Count")), count));
            body.Rows.Add(new TableRow(Caption(T("間隔", "Spacing"), true), spacing));
            body.Rows.Add(new TableRow(Caption(T("広がり", "Growth")), growth));
            body.Rows.Add(new TableRow(null, Note(T("次の間隔は前の何倍か。1 = 等間隔、大きいほど外ほど開く (水の波紋)", "each gap is this times the last; 1 = even, larger opens up outward (water ripples)"))));
            body.Rows.Add(new TableRow(Caption(T("方向", "Side")), side));
            body.Rows.Add(new TableRow(Caption(T("角", "Corner")), corner));
            body.Rows.Add(new TableRow(null, Note(T("コマンド中に変えた値も覚えます", "values changed in the command are kept too"))));
            return body;
        }

        protected override void Fill()
        {
            RippleSettings s = RippleSettings.Current;
            count.Value   = s.Count;
            spacing.Value = s.Spacing;
            growth.Value  = s.Growth;
            side.SelectedIndex   = s.Side;
            corner.SelectedIndex = s.Round ? 1 : 0;
        }

        protected override void Changed()
        {
            RippleSettings s = RippleSettings.Current;
            // Count is read as an integer. Growth is clamped to MinGrowth..MaxGrowth, so 3.7
            // becomes 3, and a negative Side index becomes 0, matching the ranges
            // RippleSettings.Current enforces on load.
            s.Count      = count.IntValue;
            s.Spacing    = spacing.Value;
            s.Growth     = Math.Max(RippleSettings.MinGrowth, Math.Min(RippleSettings.MaxGrowth, growth.Value));
            s.Side       = Math.Max(0, side.SelectedIndex);
            s.Round      = corner.SelectedIndex == 1;
            s.Save();
        }

        protected override void Reset() { RippleSettings.Current.Reset(); }
    }

    // Root の設定
    public sealed class RootSettings
    {
        public int Tilt { get; set; } = 100;

        private const string File = "root";
        private static RootSettings current;

        public static RootSettings Current
        {
            get
            {
                // The first access loads and caches the instance, so every later caller shares and
                // edits the same object.
                if (current != null) { return current; }
                RootSettings s = Store.Load<RootSettings>(File);
                // A stored Tilt outside 0..100 is clamped, so 140 becomes 100.
                s.Tilt = Math.Max(0, Math.Min(100, s.Tilt));
                return current = s;
            }
        }

        public void Save() { Store.Save(File, this); }

        public void Reset()
        {
            // Defaults come from a fresh instance, so the property initializer alone defines them,
            // and the reset is written out at once.
            RootSettings d = new RootSettings();
            Tilt = d.Tilt;
            Save();
        }
    }
}
