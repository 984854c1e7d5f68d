/*
 * Settings page for the flare options. Create builds the controls, Fill loads them from
 * FlareSettings.Current, and Changed writes every control back, cleans and saves. The page and the
 * command therefore read and write the same settings object.
 */
using System;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace Obvitix.Tools.Rhino
{
    /// <summary>Flare の設定ページ</summary>
    public sealed class FlarePage : SettingsPage
    {
        NumberPick width, start;
        RadioGrid ease;
        readonly CheckBox both = new CheckBox(), flip = new CheckBox();

        public override string Title { get { return T("Flare 設定", "Flare Settings"); } }

        protected override Control Create()
        {
            // The single preset 0 is labeled Auto, matching the note that zero width means 1 m.
            width = Number(new[] { 0.0 }, new[] { "Auto" }, 0, 1e12, false, 70);
            // Start offers presets 0, 25 and 50 within 0–100 percent.
            start = Number(new[] { 0.0, 25, 50 }, null, 0, 100, false, 70);
            ease = Pick(new[] { "Linear", "Smooth" }, new[]
            {
                T("距離が一定の割合で増える", "the distance grows evenly"),
                T("両端でゆるやかに (smoothstep)", "eases in and out at the ends (smoothstep)") }, 0, null);
            ease.Pictures(Thumbs.Flare, 0);
            var p = Body();
            p.Rows.Add(new TableRow(Caption(T("幅", "Width"), true), width));
            p.Rows.Add(new TableRow(null, Note(T("太い端でのオフセット距離。自動は 1 m", "the offset at the wide end. Auto is 1 m"))));
            p.Rows.Add(new TableRow(Caption(T("始点 %", "Start %")), start));
            p.Rows.Add(new TableRow(null, Note(T("細い端の距離 (幅に対する %)", "the distance at the narrow end, % of the width"))));
            p.Rows.Add(new TableRow(Caption(T("変化", "Ease")), ease));
            p.Rows.Add(new TableRow(null, Check(both, T("両側 (閉じた先細りの輪郭)", "both sides (a closed tapered outline)"))));
            p.Rows.Add(new TableRow(null, Check(flip, T("太い端を始点側に", "wide end at the start"))));
            return p;
        }

        protected override void Fill()
        {
            var s = FlareSettings.Current;
            width.Value = s.Width;
            start.Value = s.Start;
            // The radio order is taken as the order of FlareSettings.Eases. An ease not found in
            // that list shows as the first choice.
            ease.SelectedIndex = Math.Max(0, Array.IndexOf(FlareSettings.Eases, s.Ease));
            both.Checked = s.Both;
            flip.Checked = s.Flip;
        }

        protected override void Changed()
        {
            var s = FlareSettings.Current;
            s.Width = width.Value;
            s.Start = start.Value;
            // A SelectedIndex of -1 falls back to the first ease.
            s.Ease = FlareSettings.Eases[Math.Max(0, ease.SelectedIndex)];
            // Checked is nullable, so an indeterminate box counts as off.
            s.Both = both.Checked == true;
            s.Flip = flip.Checked == true;
            s.Clean(); s.Save();
        }

        protected override void Reset() { FlareSettings.Current.Reset(); }
    }
}
