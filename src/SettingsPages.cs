/*
 * Two settings pages, each tied to one tool's stored settings. Create builds the controls, Fill
 * copies the stored values into them, Changed writes the controls back and saves at once, and
 * Reset restores the stored defaults. Fill and Changed use the target grid that Create assigns, so
 * Create has to run first.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    /// <summary>The Slice page's layout and behaviour.</summary>
    public sealed class SlicePage : SettingsPage
    {
        private readonly CheckBox keep = new CheckBox();

        private RadioGrid target;

        public override string Title { get { return T("Slice 設定", "Slice Settings"); } }

        public override void Concept(Graphics g, RectangleF r, Palette p) { Bands.ZSlice(g, r, p); }

        protected override Control Create()
        {
            // Index 0, "Top", is the starting choice, and the entries sit in the same order as the
            // two hints below them.
            target = Pick(new[] { "Top", "All" },
                new[] { T("線の下でいちばん上にあるものだけ切る", "cut only the topmost object under the line"),
                        T("線の下にあるものをすべて切る",         "cut everything under the line") }, 0);

            TableLayout panel = Body();
            panel.Rows.Add(new TableRow(Caption(T("切る対象", "Target")), target));
            panel.Rows.Add(new TableRow(null, Note(T("先に選んでいれば、選んだものを切ります", "with a preselection, the selection is cut"))));
            panel.Rows.Add(new TableRow(null, Check(keep, T("描いた線を残す", "keep the drawn line"))));
            return panel;
        }

        protected override void Fill()
        {
            SliceSettings s = SliceSettings.Current;
            // IndexOf gives -1 when the stored Target matches no entry, and the Max turns that
            // into the first entry.
            target.SelectedIndex = Math.Max(0, Array.IndexOf(SliceSettings.Targets, s.Target));
            keep.Checked = s.KeepLine;
        }

        protected override void Changed()
        {
            SliceSettings s = SliceSettings.Current;
            // SelectedIndex can be -1 when nothing is chosen, and that case stores the first
            // target.
            s.Target = SliceSettings.Targets[Math.Max(0, target.SelectedIndex)];
            // Checked is a nullable bool, so an indeterminate box counts as false.
            s.KeepLine = keep.Checked == true;
            s.Save();
        }

        protected override void Reset() { SliceSettings.Current.Reset(); }
    }

    /// <summary>
    /// The Slope page's one behaviour. The checkbox writes its setting and saves at once, so a change
    /// made here shows at the next ask.
    /// </summary>
    public sealed class SlopePage : SettingsPage
    {
        private readonly CheckBox dot = new CheckBox();

        public override string Title { get { return T("Slope 設定", "Slope Settings"); } }

        protected override Control Create()
        {
            TableLayout panel = Body();
            panel.Rows.Add(new TableRow(null, Check(dot, T("両端にレベルのドットを置く", "a level dot at every end point"))));
            return panel;
        }

        protected override void Fill() { dot.Checked = SlopeSettings.Current.LevelDot; }
        protected override void Changed() { SlopeSettings s = SlopeSettings.Current; s.LevelDot = dot.Checked == true; s.Save(); }
        protected override void Reset() { SlopeSettings.Current.Reset(); }
    }
}
