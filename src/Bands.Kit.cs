using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Rhino.Geometry;

namespace Obvitix.Tools.Rhino
{
    // Small helpers the pictures of the other Bands files call: a pen over one area, leaders
    // and tags for the mark pictures, and the Inscribe picture.
    internal static partial class Bands
    {
        /// <summary>A pen over one area: lines between fractional points of A, in the context
        /// colour of the palette.</summary>
        private sealed class AreaPen
        {
            public readonly Graphics g;
            public readonly Palette p;
            public RectangleF A;

            public AreaPen(Graphics g, Palette p) { this.g = g; this.p = p; }

            /// <summary>A line from (u0,v0) to (u1,v1) of A, moved dy px down (a doubled line).</summary>
            public void L(float u0, float v0, float u1, float v1, float dy = 0f)
            {
                var ctx = new LineContext { A = A, g = g, p = p };
                ConnectorLine(u0, v0, u1, v1, dy, ref ctx);
            }
        }

        /// <summary>One leader segment from a to b, with a head at b when asked.</summary>
        private delegate void LeaderSegment(PointF a, PointF b, bool head);

        /// <summary>A leader in the accent: the line a→b and, with head, an arrowhead at b drawn
        /// as the arrow settings ask (filled or open; the Double style heads both ends).</summary>
        private static void Leader(Graphics g, MarkArrowSettings s, PointF a, PointF b, bool head)
        {
            Ck.Line(g, Ac, 1.3f, a, b);
            if (!head) return;
            Ck.Head(g, Ac, 1.3f, a, b, 6f, s.Fill);
            if (s.Style == 2) Ck.Head(g, Ac, 1.3f, b, a, 6f, s.Fill);
        }

        /// <summary>The middle of two values.</summary>
        private static float Middle(float a, float b) => (a + b) / 2f;

        /// <summary>The comma-separated entries of a text, trimmed, empty ones dropped.</summary>
        private static string[] CsvEntries(string csv)
            => (csv ?? "").Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();

        /// <summary>The value itself; throws when there is none (null or an empty list), so the
        /// caller falls back to its own.</summary>
        private static object Require(object v)
            => v == null || v is Array a && a.Length == 0 ? throw new InvalidOperationException("nothing given") : v;

        /// <summary>The entries of a comma-separated list, or the defaults when it is empty.</summary>
        private static List<string> CsvOrDefaults(string csv, List<string> defs)
        {
            var l = CsvEntries(csv).ToList();
            return l.Count > 0 ? l : defs;
        }

        /// <summary>A label in a frame: align sets the share of its width left of at.X
        /// (0.5 centred), pad widens the margin, boxed draws the frame.</summary>
        private static void TagB(Graphics g, Color c, string text, PointF at, float align, bool pad, bool boxed)
        {
            var sz = g.MeasureString(Ck.Small, text);
            float m = pad ? 5f : 3f;
            var box = new RectangleF(at.X - sz.Width * align - m, at.Y - sz.Height / 2 - 1, sz.Width + 2 * m, sz.Height + 2);
            if (boxed) Ck.Box(g, c, 1.3f, box);
            Ck.Caption(g, c, text, new PointF(box.X + m, box.Y + 1), 0f);
        }

        /// <summary>A bar end of the scale-bar key: a 6 px tick standing on y, hanging below it
        /// for the Ticks down style.</summary>
        private static void GmarkB(Graphics g, Color c, float x, float y, ScaleBarSettings s, float w)
        {
            float d = s.StyleIndex == 6 ? 6f : -6f;
            Ck.Line(g, c, w, x, y, x, y + d);
        }

        /// <summary>Tick height of the scale-bar picture, in its bar units, for a (legacy) unit
        /// number: 0.12 for the model unit or none, growing 0.02 a step up to 0.20.</summary>
        private static float UnitTickHeight(int u) => 0.12f + 0.02f * Math.Max(0, Math.Min(4, u));

        /// <summary>One object of the length pictures: a short stroke from a to b with its two
        /// ends dotted.</summary>
        private static void ZObj(Graphics g, PointF a, PointF b, Color c)
        {
            Ck.Line(g, c, 1.3f, a, b);
            Ck.Dot(g, c, a, 1.6f);
            Ck.Dot(g, c, b, 1.6f);
        }

        /// <summary>A circle of radius r round (x, y) at height z, as 24 points.</summary>
        private static IEnumerable<Point3d> Rim(double x, double y, double r, double z)
            => Enumerable.Range(0, 24).Select(i => new Point3d(x + r * Math.Cos(i * Math.PI / 12), y + r * Math.Sin(i * Math.PI / 12), z));

        // ---- Inscribe ------------------------------------------------------------------------

        /// <summary>A curve and a text; then the letters set one by one along the curve, each
        /// upright to it, placed by the Align, Spacing, Offset and Flip settings.</summary>
        private static void CInscribe(Graphics g, RectangleF r, Palette p)
        {
            var s = InscribeSettings.Current;
            Ck.Halves(g, r, p, T("曲線と文字", "a curve and a text"), T("1 字ずつ曲線に沿わせる", "each letter set along the curve"), out var a, out var b);
            // Up to 8 letters keep the picture readable.
            string text = string.IsNullOrWhiteSpace(s.Text) ? "TEXT" : s.Text.Trim();
            if (text.Length > 8) text = text.Substring(0, 8);
            var f = Ck.Small;
            var left = Wiggle(a);
            Ck.Poly(g, Ink(p), 1.3f, left);
            var tsz = g.MeasureString(f, text);
            g.DrawText(f, Ink(p), a.X + (a.Width - tsz.Width) / 2, a.Y + 2, text);

            var path = Wiggle(b);
            Ck.Poly(g, Fa(p), 1.3f, path);
            float total = 0;
            for (int i = 0; i + 1 < path.Count; i++) total += DistB(path[i], path[i + 1]);
            if (total <= 0) return;
            // Advances in px: each letter's own width times the spacing factor.
            double sp = Math.Max(0.1, Math.Min(10, s.Spacing));
            var adv = text.Select(ch => (float)(g.MeasureString(f, ch.ToString()).Width * sp)).ToList();
            float run = adv.Sum();
            int al = Math.Max(0, Array.IndexOf(InscribeSettings.Aligns, s.Align));
            float at = al == 0 ? total * 0.04f : al == 1 ? (total - run) / 2 : total * 0.96f - run;
            // A non-zero offset moves the baseline 4 px off the curve, + to the left of the direction.
            float off = s.Offset > 0 ? -4f : s.Offset < 0 ? 4f : 0f;
            for (int k = 0; k < text.Length; k++)
            {
                float mid = at + adv[k] / 2;
                at += adv[k];
                var q = AtB(path, mid / total, out var tan);
                double deg = Math.Atan2(tan.Y, tan.X) * 180 / Math.PI + (s.Flip ? 180 : 0);
                string ch = text[k].ToString();
                var csz = g.MeasureString(f, ch);
                g.SaveTransform();
                try
                {
                    g.TranslateTransform(q.X, q.Y);
                    g.RotateTransform((float)deg);
                    // The letter stands on the baseline (its foot on the curve), shifted by the offset.
                    g.DrawText(f, Ac, -csz.Width / 2, -csz.Height + 1 + off * (s.Flip ? -1 : 1), ch);
                }
                finally { g.RestoreTransform(); }
            }
        }
    }
}
