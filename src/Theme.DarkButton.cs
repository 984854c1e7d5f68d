using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
    public static partial class Theme
    {
        // A button in the dark theme: the edit-field grey with light text. A segment of a
        // SegmentedButton shows the pick colour while it is pressed in, since the flat background
        // hides the native pressed look.
        static void DarkButton(Control c, bool segment)
        {
            var p = Of("auto");
            if (!p.Dark) p = DarkPal();
            if (segment && c is ToggleButton tb)
            {
                void Paint() { Try(() => tb.BackgroundColor = tb.Checked ? p.Pick : p.Edit); Try(() => tb.TextColor = p.Text); }
                Paint();
                tb.CheckedChanged += (o, e) => Paint();
                return;
            }
            Try(() => c.BackgroundColor = p.Edit);
            if (c is Button b) Try(() => b.TextColor = p.Text);
        }
    }
}
