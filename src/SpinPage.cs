/*
 * Settings page that edits SpinSettings.Current.Angle: Fill loads the value into the control,
 * Changed writes it back cleaned and saved, and Reset restores the default.
 */
using Eto.Drawing;
using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
    /// <summary>Spin の設定ページ (角度)</summary>
    public sealed class SpinPage : SettingsPage
    {
        NumberPick angle;

        public override void Concept(Graphics g, RectangleF r, Palette p)
        {
            Bands.ZSpin(g, r, p);
        }

        public override string Title => T("Spin 設定", "Spin Settings");

        protected override Control Create()
        {
            // Offers preset angles, and its -3600..3600 range matches the clamp in
            // SpinSettings.Clean.
            angle = Number(new[] { -90.0, 15, 30, 45, 90, 180 }, null,
                -3600, 3600, false, 70);

            var body = Body();
            body.Rows.Add(new TableRow(Caption(T("角度 (度)", "Angle (deg)")), angle));
            body.Rows.Add(new TableRow(null, Note(
                T("ひとつずつ、それぞれの上向きの軸 (ブロックは自分の Z) で回す。プラスは上から見て反時計回り",
                  "each piece turns about its own up axis (a block: its own Z); positive is counterclockwise seen from above"))));
            body.Rows.Add(new TableRow(null, Note(
                T("ブロックは挿入点、ほかは箱の底の中心が基準。グループの扱いは Move ページ",
                  "pivot: a block's insertion point, else the bottom center of its box. groups: see the Move page"))));
            return body;
        }

        protected override void Fill()
        {
            angle.Value = SpinSettings.Current.Angle;
        }

        protected override void Changed()
        {
            var s = SpinSettings.Current;
            // Clean runs before Save, so the stored value always stays within range.
            s.Angle = angle.Value;
            s.Clean();
            s.Save();
        }

        protected override void Reset()
        {
            SpinSettings.Current.Reset();
        }
    }
}
