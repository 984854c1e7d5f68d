/*
 * A round compass control lets the user drag a sun marker, and optionally a north marker, to set
 * two bearings. A panel pairs it with text boxes that show those bearings. Mouse handlers pass
 * pointer positions to Turn, which turns them into snapped bearings, repaints and raises
 * ValueChanged. Draw reads the same two fields to place the ticks, labels, north arrow and sun.
 * DialBox relays the dial's event and rewrites its boxes under a quiet flag so that rewrite is not
 * parsed back. It also pushes typed numbers into the dial through the dial's wrapping properties.
 */
using System;
using Obvitix.Kit;
using Eto.Drawing;
using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
    public sealed class CompassDial : Drawable
    {
        /// <summary>
        /// Raised only by drags through Turn; setting Value or North in code does not raise it.
        /// </summary>
        public event EventHandler<EventArgs> ValueChanged;
        /// <summary>
        /// value is the sun bearing measured from document north, and north is the rotation of
        /// document north; the sun is drawn at screen bearing value - north.
        /// </summary>
        private double value, north;
        /// <summary>
        /// Chosen on mouse down and kept for the whole drag, so a drag that starts on the north
        /// marker keeps turning north even if the pointer later passes the sun.
        /// </summary>
        private bool dragging, turningNorth;
        private readonly bool northMovable;
        private static readonly Color SunInk = Color.FromArgb(238, 160, 32, 255);

        public CompassDial(int size = 110, bool northMovable = false)
        {
            this.northMovable = northMovable;
            Size = new Size(size, size);
            Paint += (o, e) => Safe(() => Draw(e.Graphics));
            MouseDown += (o, e) => Safe(() =>
            {
                if (e.Buttons != MouseButtons.Primary) return;
                dragging = true;
                // Only a dial built with a movable north can pick the north marker; otherwise
                // every drag moves the sun.
                turningNorth = northMovable && NearNorth(e.Location);
                Turn(e.Location, e.Modifiers);
                e.Handled = true;
            });
            MouseMove += (o, e) => Safe(() =>
            {
                if (!dragging) return;
                // A move with the primary button no longer held ends the drag, even if no MouseUp
                // arrived.
                if (e.Buttons != MouseButtons.Primary) { dragging = false; return; }
                Turn(e.Location, e.Modifiers);
                e.Handled = true;
            });
            MouseUp += (o, e) => Safe(() => dragging = false);
        }

        public double Value { get { return value; } set { this.value = Wrap(value); Safe(Invalidate); } }
        public double North { get { return north; } set { north = Wrap(value); Safe(Invalidate); } }

        /// Compass bearing, 0-360.
        public static double Wrap(double a)
        {
            // NaN and infinities become 0, and % keeps the sign of its input, so negatives get 360
            // added: Wrap(-30) gives 330 and Wrap(725) gives 5.
            if (double.IsNaN(a) || double.IsInfinity(a)) return 0;
            a %= 360;
            return a < 0 ? a + 360 : a;
        }

        /// <summary>
        /// Leaves a 14 px margin for the cardinal letters drawn at Radius + 7.5; a 110 px dial gets
        /// radius 41.
        /// </summary>
        private float Radius { get { return Math.Min(Width, Height) * 0.5f - 14f; } }

        // Bearings are clockwise from north; screen y grows downward.
        private PointF At(double deg, float rad)
        {
            double a = deg * Math.PI / 180;
            return new PointF(Width * 0.5f + rad * (float)Math.Sin(a),
                              Height * 0.5f - rad * (float)Math.Cos(a));
        }

        private static double Dist(PointF a, PointF b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        /// Whether p is near the N marker or the north tip, and nearer to it than to the sun.
        private bool NearNorth(PointF p)
        {
            float r = Radius;
            // Draw paints nothing below 8 px, so there is no marker to hit.
            if (r < 8f) return false;
            double docNorth = Wrap(-north);
            // Two targets count as north: the N letter outside the ring and the arrow tip just
            // inside it; the nearer one is used.
            double toNorth = Math.Min(Dist(p, At(docNorth, r + 7.5f)), Dist(p, At(docNorth, r - 4f)));
            double toSun = Dist(p, At(Wrap(value - north), r - 9f));
            // The pointer must be within 11 px and strictly closer to north than to the sun, so a
            // tie goes to the sun.
            return toNorth <= 11 && toNorth < toSun;
        }

        private void Turn(PointF p, Keys mods)
        {
            float cx = Width * 0.5f, cy = Height * 0.5f;
            double dx = p.X - cx, dy = p.Y - cy;
            if (dx * dx + dy * dy < 4) return; // dead center: no well-defined angle
            // Atan2(dx, -dy) gives a clockwise bearing from screen up, for example 90 for a point
            // straight right of center.
            double ang = Wrap(Math.Atan2(dx, -dy) * 180 / Math.PI);
            bool snap = (mods & Keys.Shift) != 0;
            double step = snap ? 15 : 1;
            if (turningNorth)
            {
                // This is the inverse of Draw's Wrap(-north), so the N marker lands under the
                // pointer: dragging to screen bearing 330 sets north to 30. Math.Round rounds
                // halves to even, so with Shift a bearing of 7.5 snaps to 0.
                double n = Wrap(Math.Round(Wrap(-ang) / step) * step);
                if (Math.Abs(n - north) < 1e-9) return;
                north = n;
            }
            else
            {
                // Converts the screen bearing back to a document bearing. With north 30, a pointer
                // at 90 gives value 120, which Draw places at 120 - 30 = 90. With Shift held, 97
                // becomes 90.
                double v = Wrap(Math.Round(Wrap(ang + north) / step) * step);
                // An unchanged value skips both the repaint and the event, so small moves within
                // one step raise nothing.
                if (Math.Abs(v - value) < 1e-9) return;
                value = v;
            }
            Invalidate();
            if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
        }

        private void Draw(Graphics g)
        {
            var p = Theme.Of("auto");
            g.Clear(p.Bg);
            g.AntiAlias = true;
            float cx = Width * 0.5f, cy = Height * 0.5f, r = Radius;
            if (r < 8) return;
            double northAt = Wrap(-north);                       // screen bearing of document north

            g.FillEllipse(p.Edit, cx - r, cy - r, 2 * r, 2 * r);
            g.DrawEllipse(new Pen(p.Line, 1.5f), cx - r, cy - r, 2 * r, 2 * r);
            // Draws 24 ticks, one every 15°, turned with document north; the four at multiples of
            // 90 are longer (7 px) and bolder.
            for (int t = 0; t < 360; t += 15)
            {
                bool cardinal = t % 90 == 0;
                g.DrawLine(new Pen(cardinal ? p.Text : p.Faint, cardinal ? 1.5f : 1f),
                    At(northAt + t, r), At(northAt + t, r - (cardinal ? 7 : 4)));
            }
            var font = SystemFonts.Default(7.5f);
            string[] names = { "N", "E", "S", "W" };
            for (int t = 0; t < 4; t++)
            {
                SizeF sz = g.MeasureString(font, names[t]);
                // Each letter sits outside the ring at r + 7.5 and is centered on that point using
                // its measured size.
                PointF c = At(northAt + t * 90, r + 7.5f);
                g.DrawText(font, t == 0 ? Theme.Accent : p.Faint, c.X - sz.Width * 0.5f, c.Y - sz.Height * 0.5f, names[t]);
            }
            if (northMovable)
                g.FillPolygon(Theme.Accent, new[] { At(northAt, r - 1), At(northAt - 9, r - 9), At(northAt + 9, r - 9) });

            // The sun sits 9 px inside the ring and is joined to the center by a line. It has
            // eight short rays from 5.5 to 8 px around a disk of radius 4.
            PointF sun = At(Wrap(value - north), r - 9);
            g.DrawLine(new Pen(SunInk, 1.5f), new PointF(cx, cy), sun);
            var rays = new Pen(SunInk, 1.2f);
            for (int t = 0; t < 8; t++)
            {
                double a = t * Math.PI / 4;
                float cs = (float)Math.Cos(a), sn = (float)Math.Sin(a);
                g.DrawLine(rays, sun.X + cs * 5.5f, sun.Y + sn * 5.5f, sun.X + cs * 8, sun.Y + sn * 8);
            }
            g.FillEllipse(SunInk, sun.X - 4, sun.Y - 4, 8, 8);
            g.FillEllipse(p.Text, cx - 2.5f, cy - 2.5f, 5, 5);
        }

        private static void Safe(Action a) { try { a(); } catch { } }
    }

    /// Dial and a degree box, kept in step.
    public sealed class DialBox : Panel
    {
        private readonly CompassDial dial;
        private readonly TextBox box, northBox;
        private bool quiet;
        public event EventHandler<EventArgs> ValueChanged;

        /// <summary>
        /// north chooses the layout: without it, one box sits beside the dial. With it, a table
        /// holds North and Azimuth boxes, plus a Doc button when docNorth is given.
        /// </summary>
        public DialBox(int size = 110, int boxWidth = 56, bool north = false, Func<double?> docNorth = null)
        {
            dial = new CompassDial(size, north);
            box = new TextBox { Width = boxWidth };

            // The dial's event fires only on drags, so the boxes are refreshed here before the
            // panel's own event is relayed.
            dial.ValueChanged += (o, e) => Guard(() => { Show(); if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); });
            box.TextChanged += (o, e) => Guard(() => Typed(box, false));

            var row = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8, VerticalContentAlignment = VerticalAlignment.Center };
            row.Items.Add(dial);
            if (!north)
            {
                row.Items.Add(new StackLayout { Orientation = Orientation.Horizontal, Spacing = 2, VerticalContentAlignment = VerticalAlignment.Center,
                    Items = { box, new Label { Text = "°" } } });
            }
            else
            {
                // northBox stays null when north is false, which is why Show checks it.
                northBox = new TextBox { Width = boxWidth };
                northBox.TextChanged += (o, e) => Guard(() => Typed(northBox, true));
                dial.ToolTip = Lang.T("N をドラッグで北を回す、ほかは太陽。Shift で 15° 刻み",
                                      "drag N to turn north, anywhere else to move the sun; Shift snaps to 15°");
                var labels = new TableLayout { Spacing = new Size(4, 4) };
                labels.Rows.Add(new TableRow(new Label { Text = "North", VerticalAlignment = VerticalAlignment.Center }, northBox, new Label { Text = "°", VerticalAlignment = VerticalAlignment.Center }));
                labels.Rows.Add(new TableRow(new Label { Text = "Azimuth", VerticalAlignment = VerticalAlignment.Center }, box, new Label { Text = "°", VerticalAlignment = VerticalAlignment.Center }));
                if (docNorth != null)
                {
                    var doc = new Button { Text = "Doc" };
                    doc.Click += (o, e) => Guard(() =>
                    {
                        double? d = docNorth();
                        // A null result from docNorth leaves the dial unchanged and raises
                        // nothing.
                        if (!d.HasValue) return;
                        dial.North = d.Value; Show();
                        // Setting dial.North does not raise the dial's event, so the panel raises
                        // its own.
                        if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
                    });
                    labels.Rows.Add(new TableRow(null, doc, null));
                }
                row.Items.Add(labels);
            }
            Content = row;
        }

        public double Value { get { return dial.Value; } set { dial.Value = value; Show(); } }
        public double North { get { return dial.North; } set { dial.North = value; Show(); } }

        private void Show()
        {
            // Assigning box text fires TextChanged. The quiet flag makes Typed ignore it, so the
            // formatted text is not fed back into the dial or reported as a user edit.
            quiet = true;
            try
            {
                // "0.#" shows at most one decimal, with a dot in any culture: 45 shows as "45" and
                // 12.5 as "12.5".
                box.Text = dial.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
                if (northBox != null) northBox.Text = dial.North.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            }
            finally { quiet = false; }
        }

        private void Typed(TextBox b, bool isNorth)
        {
            if (quiet) return;
            // A trailing degree sign is accepted, so "45°" reads as 45.
            string t = (b.Text ?? "").Trim().TrimEnd('°');
            double v;
            // Parsing tries the invariant culture first, then the current one: "12,5" fails
            // invariant parsing but reads as 12.5 in a comma-decimal culture. Text that parses in
            // neither leaves the dial unchanged and raises no event.
            if (!double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) &&
                !double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out v)) return;
            // "NaN" and "Infinity" parse as numbers but are rejected here.
            if (double.IsNaN(v) || double.IsInfinity(v)) return;
            // The dial property wraps the number, so typing 370 stores 10.
            if (isNorth) dial.North = v; else dial.Value = v;
            if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
        }

        private static void Guard(Action a) { try { a(); } catch { } }
    }
}
