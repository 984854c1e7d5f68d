/*
 * Settings page for Hang that edits Gap and Cord. Fill copies the shared HangSettings into the
 * controls. Changed writes them back, cleans them and saves them, the same steps the command takes
 * after its options.
 */
using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
    public sealed class HangPage : SettingsPage
    {
        private NumberPick gap;
        private CheckBox cord;

        public override string Title => T("Hang 設定", "Hang Settings");

        protected override Control Create()
        {
            // The range 0 to 1e12 matches the command's Gap option.
            gap = Number(new double[1], null, 0, 1.0e12, false, 70);
            cord = new CheckBox();
            var body = Body();
            body.Rows.Add(new TableRow(Caption(T("天井との隙間", "Gap"), true), gap));
            body.Rows.Add(new TableRow(null, Check(cord, T("天井まで吊り線を引く (隙間 > 0)", "Draw a cord up to the ceiling (Gap > 0)"))));
            body.Rows.Add(new TableRow(null, Note(T("上にあるものの下面に吊るす (Drop の逆)", "Lift objects up to hang from what is above them (Drop's opposite)"))));
            return body;
        }

        protected override void Fill()
        {
            HangSettings s = HangSettings.Current;
            gap.Value = s.Gap;
            cord.Checked = s.Cord;
        }

        protected override void Changed()
        {
            HangSettings s = HangSettings.Current;
            s.Gap = gap.Value;
            // A null check state is stored as false.
            s.Cord = cord.Checked == true;
            s.Clean();
            s.Save();
        }

        protected override void Reset() => HangSettings.Current.Reset();
    }
}
