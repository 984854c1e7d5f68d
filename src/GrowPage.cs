/*
 * Settings page for the grow command. Fill copies GrowSettings.Current into the mode, length, ends
 * and style controls. Changed writes them back, clamps them with Clean and saves them, so the
 * command's next pick prompt starts from these values. The choice order of mode, ends and style
 * matches the index meanings in GrowSettings.
 */
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using L = Obvitix.Kit.Lang;

namespace Obvitix.Tools.Rhino
{
    /// <summary>Grow のページ</summary>
    public sealed class GrowPage : SettingsPage
    {
        private NumberPick len;
        private RadioGrid mode, ends, style;

        public override void Concept(Graphics g, RectangleF r, Palette p) => Thumbs.GrowConcept(g, r, p);

        public override string Title => T("Grow 設定", "Grow Settings");

        protected override Eto.Forms.Control Create()
        {
            mode = Pick(new[] { "By", "To" });
            len = Number(new double[1], new[] { "Auto" }, -1e12, 1e12, false, 70);
            ends = Pick(new[] { "Both", "Start", "End" });
            ends.Pictures(Thumbs.Draft.GrowEnds);
            style = Pick(new[] { "Smooth", "Line", "Arc" });
            style.Pictures(Thumbs.Draft.GrowStyle);
            var layout = Body();
            layout.Rows.Add(new TableRow(Caption(T("モード", "Mode")), mode));
            layout.Rows.Add(new TableRow(Caption(T("長さ", "Length"), true), len));
            layout.Rows.Add(new TableRow(null, Note(T("0 (自動) は 1 m。マイナスで縮める。「この長さにする」は全長をこの長さに揃える (長ければ切る)",
                "0 (Auto) is 1 m; negative shortens. To makes every curve this total length (longer ones are cut)"))));
            layout.Rows.Add(new TableRow(Caption(T("延ばす端", "Ends")), ends));
            layout.Rows.Add(new TableRow(Caption(T("延ばし方", "Style")), style));
            return layout;
        }

        protected override void Fill()
        {
            var S = GrowSettings.Current;
            mode.SelectedIndex = S.Mode;
            // Length is shown as stored; zero stays zero here and becomes one meter only in
            // LengthFor.
            len.Value = S.Length;
            ends.SelectedIndex = S.Ends;
            style.SelectedIndex = S.Style;
        }

        protected override void Changed()
        {
            var S = GrowSettings.Current;
            // A negative index becomes 0 here and Clean caps the top, so only valid indices are
            // stored.
            S.Mode = System.Math.Max(0, mode.SelectedIndex);
            S.Length = len.Value;
            S.Ends = System.Math.Max(0, ends.SelectedIndex);
            S.Style = System.Math.Max(0, style.SelectedIndex);
            S.Clean();
            S.Save();
        }

        protected override void Reset() => GrowSettings.Current.Reset();
    }
}
