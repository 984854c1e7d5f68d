/*
 * A numeric input panel that pairs an optional radio grid of preset values with a text box and
 * keeps both showing one clamped value. Picking a preset writes its formatted value into the box
 * and raises ValueChanged. Typing a readable number selects the matching preset and raises
 * ValueChanged. Setting Value from code updates both controls without raising the event. The quiet
 * flag keeps the box's own TextChanged from treating code writes as typing.
 */
using System;
using System.Globalization;
using Eto.Drawing;
using Eto.Forms;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// よく使う数をボタンで、それ以外を入力欄で。
    /// 入力欄に直接打ち込める。
    /// </summary>
    public sealed class NumberPick : Panel
    {
        readonly double[] presets;
        readonly RadioGrid grid;
        readonly TextBox box;
        readonly double min, max;
        readonly bool integer;

        /// <summary>
        /// True only while code writes box.Text, so Typed ignores those writes.
        /// </summary>
        bool quiet;
        double value;

        public event EventHandler<EventArgs> ValueChanged;

        public NumberPick(double[] presets, string[] labels, double min, double max, bool integer, int width = 70)
        {
            this.presets = presets ?? new double[0];
            this.min = min;
            this.max = max;
            this.integer = integer;

            box = new TextBox { Width = width };
            box.TextChanged += (o, e) => Typed();

            var row = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalContentAlignment = VerticalAlignment.Center,
            };

            if (this.presets.Length > 0)
            {
                // Given labels are used as they are; when null, each preset is shown in Format's
                // text.
                var items = labels ?? Array.ConvertAll(this.presets, Format);
                // The last argument is 300 minus the box width and the row spacing, so 224 with
                // the default width of 70.
                grid = new RadioGrid(items, 0, null, 300 - width - 6);
                grid.SelectedIndexChanged += (o, e) => Picked();
                row.Items.Add(grid);
            }
            row.Items.Add(box);

            Content = row;
        }

        public double Value
        {
            get { return value; }
            set
            {
                // Does not raise ValueChanged; only Picked and Typed do.
                this.value = Clamp(value);
                quiet = true;
                try { box.Text = Format(this.value); Mark(); }
                finally { quiet = false; }
            }
        }

        /// <summary>
        /// Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public int IntValue { get { return (int)Math.Round(value); } }

        void Picked()
        {
            // -1 occurs when no preset is selected.
            if (grid.SelectedIndex < 0) return;
            value = Clamp(presets[grid.SelectedIndex]);
            quiet = true;
            try { box.Text = Format(value); } finally { quiet = false; }
            var h = ValueChanged;
            if (h != null) h(this, EventArgs.Empty);
        }

        void Typed()
        {
            if (quiet) return;

            var t = (box.Text ?? "").Trim();
            double v;
            // Invariant culture is tried first, so "1.5" always reads as 1.5; the current culture
            // is the fallback, e.g. "1,5" where comma is the decimal mark. Unreadable text leaves
            // value and events untouched.
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v) &&
                !double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
                return;

            if (double.IsNaN(v) || double.IsInfinity(v)) return;

            // The box text is not rewritten, so with max 10, typing 15 sets value to 10 while the
            // box still shows 15.
            value = Clamp(v);
            Mark();

            var h = ValueChanged;
            if (h != null) h(this, EventArgs.Empty);
        }

        void Mark()
        {
            if (grid == null) return;
            // Sets -1 when no preset lies within 1e-9 of the value.
            grid.SelectedIndex = Array.FindIndex(presets, p => Math.Abs(p - value) < 1e-9);
        }

        double Clamp(double v)
        {
            // Rounding comes before clamping, so an integer picker never holds a fraction unless
            // min or max is one.
            if (integer) v = Math.Round(v);
            return Math.Max(min, Math.Min(max, v));
        }

        static string Format(double v)
        {
            // Up to four decimals, no trailing zeros, always a point: 3.0 gives "3", 0.123456
            // gives "0.1235".
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
