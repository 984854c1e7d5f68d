/*
 * Settings pages for SelPrintColor and SelSameName. Each page builds its controls in Create and
 * copies the shared Current settings into them in Fill. In Changed it writes the values back,
 * clamps them with Clean and saves them, and Reset hands off to the settings object.
 */
using System;
using System.Drawing;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    public sealed class SelPrintColorPage : SettingsPage
    {
        private NumberPick tol;

        public override string Title { get => T ("SelPrintColor 設定", "SelPrintColor Settings"); }

        protected override Control Create ()
        {
            // The upper bound comes from MaxTolerance, the same limit SelPrintColorSettings.Clean
            // enforces.
            tol = Number (new double[] { 0, 2, 8, 16 }, null, 0, SelPrintColorSettings.MaxTolerance, true, 70);
            var layout = Body ();
            layout.Rows.Add (new TableRow (Caption (T ("色の許容差", "Tolerance")), tol));
            layout.Rows.Add (new TableRow (null, Note (T ("印刷色が同じものを全部選ぶ。許容差は R・G・B それぞれのずれ (0–64)", "selects everything that prints in the picked color; tolerance is the allowed difference in each of R, G, B (0–64)"))));
            return layout;
        }

        protected override void Fill ()
        {
            tol.Value = SelPrintColorSettings.Current.Tolerance;
        }

        protected override void Changed ()
        {
            var set = SelPrintColorSettings.Current;
            // The setting is an integer, so the value is read through IntValue, and Clean then
            // holds it to 0..64.
            set.Tolerance = tol.IntValue;
            set.Clean ();
            set.Save ();
        }

        protected override void Reset () { SelPrintColorSettings.Current.Reset (); }
    }

    public sealed class SelSameNamePage : SettingsPage
    {
        private readonly CheckBox ic = new CheckBox ();
        private RadioGrid match;

        public override string Title { get => T ("SelSameName 設定", "SelSameName Settings"); }
        public override void Concept (Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p) { Bands.ZSelSameName (g, r, p); }

        protected override Control Create ()
        {
            // The choice order must match SelSameNameSettings.Matches, where index 1 selects the
            // stem comparison in Key.
            match = Pick (new[] { "Exact", "Stem" }, new[] {
                T ("名前がまったく同じもの", "the very same name"),
                T ("Tree 01 と Tree_2 と Tree を同じとみなす", "Tree 01, Tree_2 and Tree count as one") }, 0, null);
            var layout = Body ();
            layout.Rows.Add (new TableRow (Caption (T ("名前の比べ方", "Match")), match));
            layout.Rows.Add (new TableRow (null, Check (ic, T ("大文字と小文字を区別しない", "ignore case"))));
            layout.Rows.Add (new TableRow (null, Note (T ("選んだものと同じ名前のものを全部選ぶ", "selects everything named like the picked objects"))));
            return layout;
        }

        protected override void Fill ()
        {
            var set = SelSameNameSettings.Current;
            match.SelectedIndex = set.Match;
            ic.Checked = set.IgnoreCase;
        }

        protected override void Changed ()
        {
            var set = SelSameNameSettings.Current;
            // A negative selected index is stored as 0, that is Exact.
            set.Match = Math.Max (0, match.SelectedIndex);
            // A null check state counts as not ignoring case.
            set.IgnoreCase = ic.Checked == true;
            set.Clean ();
            set.Save ();
        }

        protected override void Reset () { SelSameNameSettings.Current.Reset (); }
    }
}
