/*
 * Settings page for Root's tilt. Create builds a number picker with presets 0, 25, 50, 75 and 100,
 * Fill loads the stored tilt into it, and Changed writes it back and saves immediately, so the
 * command's next run picks up the new value. Reset restores RootSettings defaults.
 */
using Obvitix.Kit;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;

namespace Obvitix.Tools.Rhino
{
    // Root's settings page: the base swing as a percent.
    public sealed class RootPage : SettingsPage
    {
        private NumberPick tilt;

        public override string Title { get { return T("Root 設定", "Root Settings"); } }

        public override void Concept(Graphics g, RectangleF r, Palette p) { Bands.ZRoot(g, r, p); }

        protected override Control Create()
        {
            tilt = Number(new[] { 0.0, 25, 50, 75, 100 }, null, 0, 100, true, 70);
            TableLayout t = Body();
            t.Rows.Add(new TableRow(Caption(T("傾き %", "Tilt %")), tilt));
            t.Rows.Add(new TableRow(null, Note(T("0 は鉛直のまま、100 は面の法線どおり", "0 stays upright, 100 follows the base normal"))));
            t.Rows.Add(new TableRow(null, Note(T("グループの扱いは Move ページ", "groups: see the Move page"))));
            return t;
        }

        protected override void Fill() { tilt.Value = RootSettings.Current.Tilt; }

        protected override void Changed()
        {
            RootSettings s = RootSettings.Current;
            // The integer value is stored, matching the command's integer Tilt option with its 0
            // to 100 range.
            s.Tilt = tilt.IntValue;
            s.Save();
        }

        protected override void Reset() { RootSettings.Current.Reset(); }
    }
}
