/*
 * Settings page for the arrow mark. Own builds the controls into the table: a five-style picker
 * with thumbnails, width and head-length number fields that also offer "Auto", and a fill check
 * box. FillOwn copies MarkArrowSettings.Current into those controls, and ChangedOwn writes the
 * control values back into that same shared object, so the page edits the stored settings in
 * place. Own has to run before FillOwn or ChangedOwn, because style, width and head stay null
 * until Own creates them.
 */
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;

namespace Obvitix.Tools.Rhino
{
    // ---- add-on Page -------------------------------------------------------
    public sealed class MarkArrowPage : MarkPage
    {
        /// <summary>矢印の見出し図</summary>
        public override void Concept(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
        {
            Bands.ZMarkArrow(g, r, p);
        }

        private readonly CheckBox fill = new CheckBox();
        private RadioGrid style;
        private NumberPick width, head;

        public override string Title { get { return string.Format(T("{0} 設定", "{0} Settings"), "MarkArrow"); } }
        protected override MarkSettings S { get { return MarkArrowSettings.Current; } }
        protected override string Remark { get { return T("始点→先端をクリック。Path で曲線に沿わせる", "click the tail, then the head; Path follows a curve"); } }

        protected override void Own(TableLayout t)
        {
            // The position in this list is the style index, so the order of these five names must
            // match the order of the captions and the values stored in MarkArrowSettings.Style.
            style = Pick(new[] { "Line", "Fat", "Double", "Tapered", "Chevron" },
                new[] { T("線と三角の矢じり", "a line and a triangle head"), T("太い矢の輪郭", "an outlined fat arrow"),
                    T("両端に矢じり", "heads at both ends"), T("根元から太くなる", "a body widening from the tail"),
                    T("線と開いた V の矢じり", "a line and an open V head") }, 0);
            style.Pictures(Thumbs.Draft.Arrow);
            // Both fields accept values from 0 to 1e12, and each carries a single preset labelled
            // "Auto".
            width = Number(new double[1], new[] { "Auto" }, 0, 1e12, false, 70);
            head = Number(new double[1], new[] { "Auto" }, 0, 1e12, false, 70);
            t.Rows.Add(new TableRow(Caption(T("形", "Style")), style));
            t.Rows.Add(new TableRow(Caption(T("幅", "Width"), true), width));
            t.Rows.Add(new TableRow(Caption(T("矢じりの長さ", "Head"), true), head));
            t.Rows.Add(new TableRow(null, Check(fill, T("塗りつぶす (切ると中抜き)", "filled (off = hollow)"))));
        }

        protected override void FillOwn()
        {
            var set = MarkArrowSettings.Current;
            style.SelectedIndex = set.Style;
            width.Value = set.Width;
            head.Value = set.Head;
            fill.Checked = set.Fill;
        }

        protected override void ChangedOwn()
        {
            var set = MarkArrowSettings.Current;
            // A negative index from the picker is clamped to 0, so the first style (Line) is
            // stored instead.
            set.Style = System.Math.Max(0, style.SelectedIndex);
            set.Width = width.Value; set.Head = head.Value;
            // Checked is a nullable bool, so an indeterminate state is stored as false (hollow).
            set.Fill = fill.Checked == true;
        }
    }
}
