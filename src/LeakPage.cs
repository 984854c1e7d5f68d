/*
 * Create builds one number field for Gap. Fill loads the stored value into it, and Changed writes
 * it back and saves.
 */
using Eto.Forms;

// Settings dialog page for Leak: its one number (Gap).
namespace Obvitix.Tools.Rhino {
    public sealed class LeakPage : SettingsPage {
        NumberPick gap;

        public override string Title => T("Leak 設定", "Leak Settings");

        protected override Control Create() {
            // Zero is paired with the Auto label, matching LeakCommand, where a Gap of 0 becomes
            // ten times the document tolerance.
            gap = Number(new[] { 0d }, new[] { "Auto" }, 0, 1e12, false, 70);
            var p = Body();
            p.Rows.Add(new TableRow(Caption(T("すき間を測る範囲", "Gap"), true), gap));
            p.Rows.Add(new TableRow(null, Note(T("モデル単位。0 (自動) は許容差の 10 倍", "model units; 0 (Auto) is 10x the document tolerance"))));
            return p;
        }

        protected override void Fill() { gap.Value = LeakSettings.Current.Gap; }

        protected override void Changed() {
            LeakSettings s = LeakSettings.Current;
            s.Gap = gap.Value;
            s.Save();
        }

        protected override void Reset() { LeakSettings.Current.Reset(); }
    }
}
