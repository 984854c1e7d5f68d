/*
 * Builds the Spine settings page. Create lays out two number pickers with captions and a note.
 * Fill copies the shared SpineSettings.Current into the pickers, and Changed writes the picker
 * values back, clamps them with Clean and saves them. Create must run before Fill or Changed,
 * because both use the pickers it assigns.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.UI;
using Eto.Forms;
using Eto.Drawing;

namespace Obvitix.Tools.Rhino
{
    /// <summary>Spine 設定ページ</summary>
    public sealed class SpinePage : SettingsPage
    {
        private NumberPick prune;
        private NumberPick detail;

        public override string Title { get { return SettingsPage.T("Spine 設定", "Spine Settings"); } }

        protected override Control Create()
        {
            // The single preset 0 is labelled Auto, which the note below describes as dropping
            // only noise.
            prune = Number(new double[] { 0 }, new string[] { "Auto" }, 0, 1e12, false, 70);
            detail = Number(new double[] { 500, 1500, 5000 }, new string[] { "Coarse", "Normal", "Fine" },
                100, 20000, true, 70);
            TableLayout t = SettingsPage.Body();
            t.Rows.Add(new TableRow(SettingsPage.Caption(SettingsPage.T("短い枝を消す長さ", "Prune"), true), prune));
            t.Rows.Add(new TableRow(SettingsPage.Caption(SettingsPage.T("サンプル数", "Detail")), detail));
            t.Rows.Add(new TableRow(null, SettingsPage.Note(SettingsPage.T("同じ平面の閉じた曲線はまとめて読む (内側の曲線は穴)。0 (自動) はノイズだけ消す",
                "closed curves in one plane are read together (inner curves are holes); Prune 0 (Auto) drops only noise"))));
            return t;
        }

        protected override void Fill()
        {
            SpineSettings s = SpineSettings.Current;
            prune.Value = s.Prune;
            detail.Value = s.Detail;
        }

        protected override void Changed()
        {
            SpineSettings s = SpineSettings.Current;
            s.Prune = prune.Value;
            // Detail is stored as an integer, so the picker's IntValue is used. Clean runs before
            // Save, so out-of-range input is never persisted.
            s.Detail = detail.IntValue;
            s.Clean();
            s.Save();
        }

        protected override void Reset() { SpineSettings.Current.Reset(); }
    }
}
