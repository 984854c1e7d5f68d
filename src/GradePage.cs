/*
 * Settings page for the grade command. Fill copies GradeSettings.Current into the slope field, the
 * origin choice and the Keep box. Changed writes all three back and saves at once, so the command
 * starts from them on its next run.
 */
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using L = Obvitix.Kit.Lang;

namespace Obvitix.Tools.Rhino
{
    /// <summary>Grade のページ</summary>
    public sealed class GradePage : SettingsPage
    {
        private NumberPick pct;
        private RadioGrid origin;
        private readonly CheckBox keep = new CheckBox();

        public override string Title => T("Grade 設定", "Grade Settings");

        protected override Eto.Forms.Control Create()
        {
            pct = Number(new double[] { 0.5, 1, 1.5, 2, 3, 5, 8, 10 }, null, -1000, 1000, false, 70);
            origin = Pick(new[] { "Start S", "End G" },
                new[] { T("始点の Z を保ち、そこから勾配をつける", "the start keeps its Z, the slope runs from it"),
                        T("終点の Z を保ち、そこから勾配をつける", "the end keeps its Z, the slope runs from it") });
            var layout = Body();
            layout.Rows.Add(new TableRow(Caption(T("勾配 %", "Slope %")), pct));
            layout.Rows.Add(new TableRow(null, Note(T("負の値は下り。コマンド中の入力の初期値になります",
                "negative falls; the value the command offers first"))));
            layout.Rows.Add(new TableRow(Caption(T("基準の端", "Origin")), origin));
            layout.Rows.Add(new TableRow(null, Check(keep, T("元の曲線を残し、コピーに勾配をつける", "grade a copy, keep the original"))));
            return layout;
        }

        protected override void Fill()
        {
            var S = GradeSettings.Current;
            pct.Value = S.Percent;
            // Index 0 is the start (S) and index 1 is the end (G), the same mapping that Changed
            // reads back.
            origin.SelectedIndex = S.FromEnd ? 1 : 0;
            keep.Checked = S.Keep;
        }

        protected override void Changed()
        {
            var S = GradeSettings.Current;
            S.Percent = pct.Value;
            S.FromEnd = origin.SelectedIndex == 1;
            // Checked is nullable; anything but true, including null, stores false.
            S.Keep = keep.Checked == true;
            S.Save();
        }

        protected override void Reset() => GradeSettings.Current.Reset();
    }
}
