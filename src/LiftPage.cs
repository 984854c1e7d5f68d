/*
 * Lift settings page with two radio grids and two checkboxes. The grids choose the starting side
 * and how unitless level text is read, and the checkboxes keep the last level and leave moved
 * objects selected. Fill copies LiftSettings.Current into the controls, and Changed copies them
 * back and saves right away. Grid positions map by index to LiftSettings.Bases and NoUnits, so the
 * order of choices here must match those arrays.
 */
using System;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Eto.Drawing;
using Command = Rhino.Commands.Command;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    public sealed class LiftPage : SettingsPage
    {
        public override string Title { get { return T("Lift 設定", "Lift Settings"); } }

        RadioGrid baseGrid;
        RadioGrid unitGrid;
        readonly CheckBox remember = new CheckBox();
        readonly CheckBox select = new CheckBox();

        protected override Control Create()
        {
            // Top, Bottom and Last match "top", "bottom" and "last" in LiftSettings.Bases.
            baseGrid = Pick(new[] { "Top", "Bottom", "Last" },
                new[] {
                    T("上面をレベルに合わせて始める", "start with the top on the level"),
                    T("底面をレベルに合わせて始める", "start with the bottom on the level"),
                    T("前回えらんだ側で始める", "start with the side picked last time"),
                }, 0,
                null);
            // The thumbnails follow the same order as the choices.
            baseGrid.Pictures(Thumbs.Anchors(new[] { Ck.Anchor.Top, Ck.Anchor.Bottom, Ck.Anchor.Last }), 0);

            // Auto, mm, m and Model match the order of LiftSettings.NoUnits.
            unitGrid = Pick(new[] { "Auto", "mm", "m", "Model" },
                new[] {
                    T("1.2 は m、1200 は mm", "1.2 is m, 1200 is mm"),
                    T("単位のない数は mm", "a number with no unit is mm"),
                    T("単位のない数は m", "a number with no unit is m"),
                    T("単位のない数はモデル単位", "a number with no unit is in model units"),
                }, 0,
                null);

            var table = new TableLayout { Spacing = new Size(10, 8) };
            table.Rows.Add(new TableRow(Caption(T("合わせる側", "Base")), baseGrid));
            table.Rows.Add(new TableRow(null, Note(T(
                "コマンド中の Base でいつでも切り替えられます", "Base on the command line still flips it each time"))));
            table.Rows.Add(new TableRow(Caption(T("単位なしの数", "No unit")), unitGrid));
            table.Rows.Add(new TableRow(null, Note(T(
                "Lift でレベル文字を読むとき。m / cm / mm が書いてあればそれに従います",
                "how Lift reads a level text; a written m / cm / mm always wins"))));
            table.Rows.Add(new TableRow(null, Check(remember,
                T("前回のレベルを Rhino 終了後も覚える", "keep the last level after Rhino closes"))));
            table.Rows.Add(new TableRow(null, Check(select,
                T("動かしたものを選択したままにする", "leave the moved objects selected"))));
            return table;
        }

        protected override void Fill()
        {
            LiftSettings s = LiftSettings.Current;
            // IndexOf gives -1 for a value that is not in the array, and Math.Max turns that into
            // the first choice.
            baseGrid.SelectedIndex = Math.Max(0, Array.IndexOf(LiftSettings.Bases, s.Base));
            unitGrid.SelectedIndex = Math.Max(0, Array.IndexOf(LiftSettings.NoUnits, s.NoUnit));
            remember.Checked = s.Remember;
            select.Checked = s.SelectMoved;
        }

        protected override void Changed()
        {
            LiftSettings s = LiftSettings.Current;
            // A SelectedIndex of -1, meaning nothing is selected, maps to the first entry.
            s.Base = LiftSettings.Bases[Math.Max(0, baseGrid.SelectedIndex)];
            s.NoUnit = LiftSettings.NoUnits[Math.Max(0, unitGrid.SelectedIndex)];
            // Checked is a bool?, so null counts as false.
            s.Remember = remember.Checked == true;
            s.SelectMoved = select.Checked == true;
            s.Save();
        }

        /// <summary>
        /// Only the settings are reset here. The controls show the defaults only once Fill runs
        /// again.
        /// </summary>
        protected override void Reset() { LiftSettings.Current.Reset(); }
    }
}
