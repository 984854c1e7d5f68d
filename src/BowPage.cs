/*
 * Settings page for Bow with one check box bound to BowSettings.DeleteLines. Fill copies the
 * stored flag into the box, Changed saves it back, and Reset defers to BowSettings.Reset.
 */
using Obvitix.Kit;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using EtoColor = Eto.Drawing.Color;

namespace Obvitix.Tools.Rhino
{
    public sealed class BowPage : SettingsPage
    {
        readonly CheckBox del = new CheckBox();

        public override string Title => T("Bow 設定", "Bow Settings");

        protected override Control Create()
        {
            var body = Body();
            body.Rows.Add(new TableRow(null, Check(del, T("円弧にしたあと元の線を消す", "delete the lines once the arcs are made"))));
            body.Rows.Add(new TableRow(null, Note(T("半径は前回の値を覚えています (コマンド中の Radius)", "the radius is the last one used (Radius on the command line)"))));
            return body;
        }

        protected override void Fill() => del.Checked = BowSettings.Current.DeleteLines;

        protected override void Changed()
        {
            var s = BowSettings.Current;
            // Checked is a nullable bool, so an undetermined state is saved as false.
            s.DeleteLines = del.Checked == true;
            s.Save();
        }

        protected override void Reset() => BowSettings.Current.Reset();
    }
}
