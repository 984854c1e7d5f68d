/*
 * Builds the settings page for the Punch command and binds it to PunchSettings.Current. Create
 * lays out four controls, Fill copies the stored settings into them, and Changed writes every
 * control back and saves. Reset hands off to the settings object's own Reset.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace Obvitix.Tools.Rhino
{
    public sealed class PunchPage : SettingsPage
    {
        /// <summary>
        /// These are assigned only in Create, so Fill and Changed depend on Create having run
        /// first.
        /// </summary>
        NumberPick dia, depth;
        RadioGrid dir, shape;

        public override string Title { get { return T("Punch 設定", "Punch Settings"); } }
        public override void Concept(Graphics g, RectangleF r, Palette p) { Bands.ZPunch(g, r, p); }

        protected override Control Create()
        {
            // Pairs the value 0 with the label "Auto" for size and "Through" for depth, the same
            // meanings the notes in the table below state.
            dia   = Number(new double[] { 0 }, new[] { "Auto" }, 0, 1e12, false, 70);
            depth = Number(new double[] { 0 }, new[] { "Through" }, 0, 1e12, false, 70);
            dir   = Pick(new[] { "Normal", "View", "Z" }, null, 3);
            dir.Pictures(Thumbs.PunchDir, 0);
            shape = Pick(new[] { "Circle", "Square" }, null, 2);

            var t = Body();
            t.Rows.Add(new TableRow(Caption(T("穴の形", "Shape")), shape));
            t.Rows.Add(new TableRow(Caption(T("大きさ", "Size"), true), dia));
            t.Rows.Add(new TableRow(null, Note(T("0 (自動) は選んだソリッドの箱の対角線の 5 %", "0 (Auto) is 5 % of the solids' box diagonal"))));
            t.Rows.Add(new TableRow(Caption(T("深さ", "Depth"), true), depth));
            t.Rows.Add(new TableRow(null, Note(T("0 は突き抜ける", "0 goes right through"))));
            t.Rows.Add(new TableRow(Caption(T("向き", "Direction")), dir));
            return t;
        }

        protected override void Fill()
        {
            var set = PunchSettings.Current;
            dia.Value = set.Diameter;  depth.Value = set.Depth;
            dir.SelectedIndex = set.Dir; shape.SelectedIndex = set.Shape;
        }

        protected override void Changed()
        {
            var set = PunchSettings.Current;
            set.Diameter = dia.Value;  set.Depth = depth.Value;
            // Math.Max turns a negative SelectedIndex, such as -1 with nothing selected, into 0,
            // so the saved Dir and Shape are never negative.
            set.Dir = Math.Max(0, dir.SelectedIndex); set.Shape = Math.Max(0, shape.SelectedIndex);
            set.Save();
        }

        protected override void Reset() { PunchSettings.Current.Reset(); }
    }
}
