using Obvitix.Tools.Rhino;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace Obvitix.Tools.Rhino
{
    internal static class UiCheck
    {
        /// The shared labeled-check row: a check box with a separate label that toggles it when clicked.
        /// @param c Pre-configured check box.
        /// @param text Label text.
        /// @returns The composed row.
        public static Control Labeled(CheckBox c, string text)
        {
            // The box's own text is cleared so the separate label is the only caption.
            c.Text = "";
            var l = new Label { Text = text, VerticalAlignment = VerticalAlignment.Center };
            // A null, indeterminate state counts as unchecked, so the first click checks the box.
            l.MouseDown += (o, e) => { c.Checked = c.Checked != true; e.Handled = true; };
            var row = new TableLayout(new TableRow(new TableCell(c, false), new TableCell(l, true)))
                { Spacing = new Size(2, 0) };
            return row;
        }
    }
}
