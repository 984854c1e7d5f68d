/*
 * Edits the same ShadowSettings.Current that the Shadow command reads. Fill copies the settings
 * into the controls, Changed copies the controls back, then cleans and saves them, and Reset
 * restores the defaults. The azimuth dial also carries the north angle, with the document's north
 * taken from the active document.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Shadow's settings page: the ground, the sun's altitude and azimuth,
    /// and whether a solid hatch is added.
    /// </summary>
    public sealed class ShadowPage : SettingsPage
    {
        readonly CheckBox hatch = new CheckBox();
        RadioGrid ground;
        NumberPick alt;
        DialBox azi;

        public override void Concept(Graphics g, RectangleF r, Palette p) { Bands.ZShadow(g, r, p); }

        public override string Title { get { return T("Shadow 設定", "Shadow Settings"); } }

        protected override Control Create()
        {
            // Order matters: the command treats index 0 as the bottom of the picked geometry and
            // any other index as Z = 0.
            ground = Pick(new[] { "Bottom", "Zero" }, null, 2, null);
            alt = Number(new double[] { 90, 60, 45, 30 }, null, ShadowSettings.MinAltitude, 90, false, 70);

            azi = new DialBox(110, 56, true, () => ShadowSettings.DocNorth(RhinoDoc.ActiveDoc));
            // Dial changes are reported through Edited like those of the other controls.
            azi.ValueChanged += delegate { Edited(); };

            var t = Body();
            t.Rows.Add(new TableRow(Caption(T("地面", "Ground")), ground));
            t.Rows.Add(new TableRow(Caption(T("太陽の高度 °", "Sun altitude °")), alt));
            t.Rows.Add(new TableRow(null, Note(T("90 は真上から (足もとの形)", "90 is straight down (the footprint)"))));
            t.Rows.Add(new TableRow(Caption(T("太陽の方位 °", "Sun azimuth °")), azi));
            t.Rows.Add(new TableRow(null, Note(T("Azimuth は北から時計回り。North は北の向き、+Y から反時計回り (0 = +Y が北)",
                "Azimuth: clockwise from north. North: where north points, counter-clockwise from +Y (0 = +Y is north)"))));
            t.Rows.Add(new TableRow(null, Check(hatch, T("塗りつぶしのハッチも付ける", "add a solid hatch"))));
            return t;
        }

        protected override void Fill()
        {
            var s = ShadowSettings.Current;
            ground.SelectedIndex = s.Ground;
            alt.Value = s.Altitude;
            azi.Value = s.Azimuth;
            azi.North = s.North;
            hatch.Checked = s.Hatch;
        }

        protected override void Changed()
        {
            var s = ShadowSettings.Current;
            // A radio list with nothing selected reports -1, which is clamped to 0 here.
            s.Ground = Math.Max(0, ground.SelectedIndex);
            s.Altitude = alt.Value;
            s.Azimuth = azi.Value;
            s.North = azi.North;
            // A nullable Checked counts null as off.
            s.Hatch = hatch.Checked == true;
            s.Clean();
            s.Save();
        }

        protected override void Reset() { ShadowSettings.Current.Reset(); }
    }
}
