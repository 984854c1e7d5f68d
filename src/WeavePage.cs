/*
 * Settings page for the weave tool. Create builds a height picker, a radius picker, a choice
 * between polyline and interpolated-curve output, and a note. Fill copies the stored
 * WeaveSettings.Current values into those controls, and Changed writes them back, cleans them and
 * saves them. Fill and Changed read the fields that Create assigns, so Create must run first.
 * Reset acts on the stored settings, not on the controls.
 */
using System;
using Eto.Drawing;

namespace Obvitix.Tools.Rhino
{
    /// <summary>Weave Settings.</summary>
    public sealed class WeavePage : SettingsPage
    {
        NumberPick height;
        NumberPick radius;
        RadioGrid output;

        public override string Title { get { return T("Weave 設定", "Weave Settings"); } }

        public override void Concept(Graphics g, RectangleF r, Palette p) { Bands.ZWeave(g, r, p); }

        protected override global::Eto.Forms.Control Create()
        {
            height = Number(new double[] { 10, 50, 100 }, new[] { "10", "50", "100" }, 0, 1e12, false, 70);
            // The first radius preset is 0, and it is labelled "Lines" instead of a number.
            radius = Number(new double[] { 0, 10, 25 }, new[] { "Lines", "10", "25" }, 0, 1e12, false, 70);
            output = Pick(new[] { "Polyline", "Curve" }, new[] {
                T("折れ線 (DWG でそのまま LWPOLYLINE)", "polyline (DWG-clean)"),
                T("なめらかな補間曲線", "smooth interpolated curve") }, 0, null);
            output.Pictures(Thumbs.Strand, 0);

            var body = Body();
            body.Rows.Add(new global::Eto.Forms.TableRow(Caption(T("上下の高さ", "Height"), true), height));
            body.Rows.Add(new global::Eto.Forms.TableRow(Caption(T("パイプ半径", "Radius"), true), radius));
            body.Rows.Add(new global::Eto.Forms.TableRow(Caption(T("線の種類", "Output")), output));
            body.Rows.Add(new global::Eto.Forms.TableRow(null, Note(T(
                "縦糸を選び、次に横糸を選ぶ。上から見て交わる所で交互に上下する。パイプは高さ ≥ 半径で当たらない",
                "pick the warp, then the weft; they alternate over / under where they cross in plan. pipes clear each other when Height >= Radius"))));
            return body;
        }

        protected override void Fill()
        {
            var s = WeaveSettings.Current;
            height.Value = s.Height; radius.Value = s.Radius;
            output.SelectedIndex = s.Output;
        }

        protected override void Changed()
        {
            var s = WeaveSettings.Current;
            s.Height = height.Value; s.Radius = radius.Value;
            // A selected index of -1 means no option is chosen; it is stored as 0, the polyline
            // entry.
            s.Output = Math.Max(0, output.SelectedIndex);
            // Clean runs before Save, so only cleaned values are written.
            s.Clean();
            s.Save();
        }

        protected override void Reset()
        {
            WeaveSettings.Current.Reset();
        }
    }
}
