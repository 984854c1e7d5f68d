using Obvitix.Kit;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using System;

namespace Obvitix.Tools.Rhino
{
    // A live-preview control — one painter, redrawn on demand.
    public sealed class LiveView : Drawable
    {
        readonly Action<Graphics, RectangleF, Palette> painter;
        readonly double delay; // seconds a redraw is coalesced for; 0 = redraw at once
        UITimer timer;

        public LiveView(Action<Graphics, RectangleF, Palette> painter, int width, int height, bool costly = false)
        {
            this.painter = painter;
            this.delay = costly ? 0.18 : 0;
            Size = new Size(width, height);
            Paint += (sender, e) =>
            {
                // A failing painter leaves a plain cleared background instead of throwing out of
                // Paint.
                Palette p = Theme.Of("auto");

                try
                {
                    Graphics g = e.Graphics;
                    g.Clear(p.Bg);
                    painter?.Invoke(g, new RectangleF(0, 0, Width, Height), p);
                    return;
                }
                catch { try { e.Graphics.Clear(p.Bg); } catch { } }
            };
            // The timer is stopped on unload so a pending tick cannot invalidate a control that is
            // gone.
            UnLoad += delegate { try { timer?.Stop(); } catch { } };
        }

        // Coalesced — a long Range drag would otherwise rebuild its samples for every pixel the slider passed over.
        public void Refresh()
        {
            try
            {
                if (delay <= 0)
                {
                    Invalidate();
                    return;
                }

                if (timer == null)
                {
                    timer = new UITimer { Interval = delay };
                    // One tick then stops, so a burst of refreshes ends in exactly one redraw.
                    timer.Elapsed += delegate { try { timer.Stop(); Invalidate(); } catch { try { timer.Stop(); } catch { } } };
                }

                // Restarting pushes the redraw back by delay, so only the last change in a 0.18 s
                // burst paints.
                timer.Stop();
                timer.Start();
            }
            catch { }
        }
    }
}
