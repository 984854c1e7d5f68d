/*
 * Settings page for Blob. It builds three number pickers, each with a caption and a note, fills
 * them from BlobSettings.Current in Fill and writes them back in Changed. Both directions call
 * Clean on the shared settings object, so stored values are tidied before they are shown and typed
 * values are tidied before they are saved.
 */
using Obvitix.Kit;
using Eto.Forms;
using Rhino;

namespace Obvitix.Tools.Rhino
{
    // Blob の設定画面。点の半径と、とけ具合、格子の細かさ。

    public sealed class BlobPage : SettingsPage
    {
        NumberPick radius;
        NumberPick blend;
        NumberPick steps;

        public override string Title => T("Blob 設定", "Blob Settings");

        protected override Control Create()
        {
            radius = Number(new double[] { 0 }, new[] { "1 m" }, 0, 1e12, false, 70);
            blend = Number(new double[] { 1.5, 2, 3 }, new[] { "1.5", "2", "3" }, 1.1, 10, false, 70);
            // Steps is the only picker created with true in that argument, and Changed reads it
            // back through IntValue.
            steps = Number(new double[] { 8, 12, 24 }, new[] { "8", "12", "24" }, 4, 64, true, 70);
            var body = Body();
            body.Rows.Add(new TableRow(Caption(T("点の半径", "Point radius"), true), radius));
            body.Rows.Add(new TableRow(null, Note(T("円はその半径のまま", "a circle keeps its own radius"))));
            body.Rows.Add(new TableRow(Caption(T("とけ具合", "Blend")), blend));
            body.Rows.Add(new TableRow(null, Note(T("半径の何倍まで届くか。大きいほど遠くの円ともつながる", "reach as a multiple of the radius; larger joins balls farther apart"))));
            body.Rows.Add(new TableRow(Caption(T("細かさ", "Steps")), steps));
            body.Rows.Add(new TableRow(null, Note(T("いちばん小さい半径あたりの格子の数", "grid steps per smallest radius"))));
            return body;
        }

        protected override void Fill()
        {
            var s = BlobSettings.Current;
            s.Clean();
            radius.Value = s.Radius;
            blend.Value = s.Blend;
            steps.Value = s.Steps;
        }

        protected override void Changed()
        {
            var s = BlobSettings.Current;
            s.Radius = radius.Value;
            s.Blend = blend.Value;
            s.Steps = steps.IntValue;
            // Clean runs after all three fields are assigned and before Save, so Save writes the
            // tidied values.
            s.Clean();
            s.Save();
        }

        protected override void Reset() => BlobSettings.Current.Reset();
    }
}
