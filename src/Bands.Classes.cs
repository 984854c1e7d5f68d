/*
 * Holds small geometry helpers and the little classes and preview painters that use them. The
 * static helpers compute a 3×3 determinant, two height functions, a centred inset rectangle and a
 * point in an arrow's local frame. The small sealed classes each bundle a few fields with one
 * method, so that loops and lambdas can share state such as a dome and its sections, a ring of
 * points or a plane height. Each picture class that has a Draw method needs its g, r and p fields
 * set before Draw runs. Draw then reads the matching Settings.Current, gets two rectangles out of
 * Ck.Halves and draws the starting state on the left and the settings-dependent outcome on the
 * right.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace Obvitix.Tools.Rhino
{
    internal static partial class Bands
    {
        /// <summary>
        /// Determinant of the 3×3 matrix whose rows are (a1,b1,e1), (a2,b2,e2) and (a3,b3,e3),
        /// found by cofactor expansion along the first row. The identity matrix gives 1, and any
        /// two equal rows give 0.
        /// </summary>
        internal static double Det3(double a1, double b1, double e1,
            double a2, double b2, double e2, double a3, double b3, double e3)
        {
            return a1 * (b2 * e3 - b3 * e2) - b1 * (a2 * e3 - a3 * e2)
                 + e1 * (a2 * b3 - a3 * b2);
        }

        /// <summary>
        /// Doubles x, keeps y and lifts the point to z = 0.15 + 0.15·sin(πx)·cos(0.8πy), so z stays
        /// within 0 to 0.3. For example, (0.5, 0) maps to (1, 0, 0.3).
        /// </summary>
        internal static Point3d PatchPoint(double x, double y)
        {
            return new Point3d(2 * x, y, 0.15
                + 0.15 * Math.Sin(Math.PI * x) * Math.Cos(Math.PI * y * 0.8));
        }

        /// <summary>
        /// y is ignored, so every line of constant x has the same height. The height is 0 at x = 0
        /// and x = 2 and peaks at 0.16 at x = 1.
        /// </summary>
        internal static double TerrainHeight(double x, double y)
        {
            return 0.16 * Math.Sin(Math.PI * x / 2);
        }

        /// <summary>
        /// Keeps the middle 56% of the width and 72% of the height, with equal margins of 22% and
        /// 14% on each side. A 100×50 rectangle at the origin becomes (22, 7, 56, 36).
        /// </summary>
        internal static Eto.Drawing.RectangleF CentredInset(Eto.Drawing.RectangleF h)
        {
            return new Eto.Drawing.RectangleF(h.X + h.Width * 0.22f,
                h.Y + h.Height * 0.14f, h.Width * 0.56f, h.Height * 0.72f);
        }

        /// <summary>
        /// Maps a distance along the arrow and a signed sideways distance sd to a point. The point
        /// is origin t0 plus along·(ux,uy) plus sd·(nx,ny), so the frame fields must be filled
        /// before this is called.
        /// </summary>
        private static Eto.Drawing.PointF FramePoint(float along, float sd, ref ArrowFrame a)
        {
            return new Eto.Drawing.PointF(a.t0.X + a.ux * along + a.nx * sd,
                a.t0.Y + a.uy * along + a.ny * sd);
        }

        private sealed class ZFn
        {
            public Func<double, double> F;
            public string Err;
        }

        private sealed class EllipseDome
        {
            public double ra;
            public double rb;
            public double H;

            /// <summary>
            /// d is 1 at the centre, 0 on the ellipse with semi-axes ra and rb, and negative
            /// outside it, where the height is clamped to 0. The power 0.6 makes the dome rise
            /// steeply near the rim. With ra = rb = 1 and (0.5, 0), d = 0.75 and the height is
            /// about 0.84·H.
            /// </summary>
            internal double Height(double x, double y)
            {
                double d = 1 - (x * x) / (this.ra * this.ra)
                           - (y * y) / (this.rb * this.rb);
                return d <= 0 ? 0 : this.H * Math.Pow(d, 0.6);
            }

            /// <summary>
            /// Steps of π/24 (7.5°) put 48 distinct points around the rim: i = 0 gives (ra, 0, 0)
            /// and i = 12 gives (0, rb, 0). Values of i from 48 up repeat the same points.
            /// </summary>
            internal Point3d RimPoint(int i)
            {
                return new Point3d(ra * Math.Cos(i * Math.PI / 24),
                    rb * Math.Sin(i * Math.PI / 24), 0);
            }
        }

        private sealed class EllipseDomeView
        {
            public Ck.View v;
            public EllipseDome dome;
        }

        private sealed class EllipseDomeSection
        {
            public double xm;
            public double y;
            public double ym;
            public double x2;
            public EllipseDomeView surface;

            /// <summary>
            /// i from 0 to 24 walks x from -xm to +xm in 25 samples, with i = 12 at x = 0. Each
            /// sample keeps the section's fixed y, takes its z from the dome height, and the result
            /// is passed to v.P.
            /// </summary>
            internal PointF AlongX(int i)
            {
                double x0 = -this.xm
                    + 2 * this.xm * i / 24;
                return this.surface.v.P(x0, this.y, this.surface.dome.Height(x0, this.y));
            }

            internal PointF AlongY(int i)
            {
                // Same sampling as AlongX, but along y at the fixed x2.
                double y0 = -this.ym
                    + 2 * this.ym * i / 24;
                return this.surface.v.P(this.x2, y0,
                    this.surface.dome.Height(this.x2, y0));
            }
        }

        /// <summary>
        /// Kept as a separate object so that the radius is read through a reference, letting a
        /// RingPoints see a change to R made after it was built.
        /// </summary>
        private sealed class RingRadius
        {
            public double R;
        }

        private sealed class RingPoints
        {
            public double x;
            public double y;
            public RingRadius radius;

            /// <summary>
            /// Returns 32 points 11.25° apart on a circle of radius R around (x, y), all at height
            /// z. The first point is not repeated at the end. The query is lazy, so x, y and R are
            /// read only when the result is enumerated.
            /// </summary>
            internal IEnumerable<Point3d> AtHeight(double z)
            {
                return Enumerable.Range(0, 32).Select(i => new Point3d(
                    this.x + this.radius.R * Math.Cos(i * Math.PI / 16),
                    this.y + this.radius.R * Math.Sin(i * Math.PI / 16), z));
            }
        }

        private sealed class LetterWidths
        {
            public Eto.Drawing.Graphics g;
            public Eto.Drawing.Font font;
            public double spc;
            public Func<char, float> advance;

            /// <summary>
            /// Width of the single character as reported by MeasureString for this font, scaled by
            /// spc. The advance field is not used here.
            /// </summary>
            internal float Advance(char ch)
            {
                return this.g.MeasureString(this.font, "" + ch).Width
                       * (float)this.spc;
            }
        }

        private sealed class Threshold
        {
            public float s;

            /// <summary>
            /// Inclusive test: a t equal to s already counts as reached.
            /// </summary>
            internal bool Reached(float t)
            {
                return t >= this.s;
            }
        }

        private sealed class RipplePicture
        {
            public Eto.Drawing.Graphics g;
            public Eto.Drawing.RectangleF r;
            public Palette p;

            /// <summary>
            /// Picks a base rounded rectangle whose size depends on Side and draws it in both
            /// halves. Rings are then added on the right: outward only when Side is 0, inward only
            /// when Side is 1, and both ways when Side is 2.
            /// </summary>
            internal void Draw()
            {
                RippleState a = default;
                a.s = RippleSettings.Current;
                RectangleF l, rr;
                Ck.Halves(this.g, this.r, this.p,
                    T("1 本の閉じた線", "one closed curve"),
                    T("等間隔のオフセット", "evenly spaced offsets"), out l, out rr);
                // Count is clamped to 1..40, Side to 0..2, and a Growth of zero or below falls
                // back to 1 while higher values are capped at 4.
                a.n = Math.Max(1, Math.Min(40, a.s.Count));
                int side = Math.Max(0, Math.Min(2, a.s.Side));
                a.gr = a.s.Growth > 0 ? Math.Min(4, a.s.Growth) : 1;
                // Half-extents are fractions of the right half's centre distances. With a 200×100
                // right half, Side 0 gives hw = 40 and hh = 15, and the outward room becomes
                // min(60, 35) − 1 = 34.
                float cx = rr.Width / 2;
                float cy = rr.Height / 2;
                float hw;
                switch (side)
                {
                    case 1: hw = cx * 0.92f; break;
                    case 0: hw = cx * 0.4f; break;
                    default: hw = cx * 0.62f; break;
                }
                a.hw = hw;
                float hh;
                switch (side)
                {
                    case 1: hh = cy * 0.88f; break;
                    case 0: hh = cy * 0.3f; break;
                    default: hh = cy * 0.5f; break;
                }
                a.hh = hh;
                Ck.Poly(this.g, Bands.Ink(this.p), 1.3f,
                    Bands.RoundRect(Bands.Pt(l, 0.5f, 0.5f), a.hw, a.hh, 0.01f), true, false);
                a.cb = Bands.Pt(rr, 0.5f, 0.5f);
                Ck.Poly(this.g, Bands.Ink(this.p), 1.3f,
                    Bands.RoundRect(a.cb, a.hw, a.hh, 0.01f), true, false);
                // wsum is the geometric sum gr^0 + ... + gr^(n-1). Dividing by it makes the
                // cumulative offsets in DrawBands end exactly at room. For example, gr = 2 and n = 3
                // give wsum = 7 and offsets of room*1/7, 3/7 and 7/7.
                a.wsum = 0;
                for (int i = 0; i < a.n; i++)
                    a.wsum += Math.Pow(a.gr, i);
                // Outward rings may use the gap between the base shape and the half's edge, less
                // one unit of margin.
                if (side != 1)
                    this.DrawBands(1, Math.Min(cx - a.hw, cy - a.hh) - 1, ref a);
                // For Side 1 the inward room is 1.1 times the smaller half-extent, which is more
                // than the shape holds. DrawBands stops as soon as a ring would become too small.
                if (side != 0)
                    this.DrawBands(-1,
                        side == 1 ? Math.Min(a.hw, a.hh) * 1.1f : Math.Min(a.hw, a.hh) - 1,
                        ref a);
            }

            /// <summary>
            /// Draws a.n rings whose offsets from the base shape accumulate by growth-weighted
            /// steps and reach room on the last ring. With gr = 1 each step is room / n. dir &gt; 0
            /// grows both half-extents, and otherwise shrinks them.
            /// </summary>
            internal void DrawBands(int dir, float room, ref RippleState a)
            {
                float off = 0;
                for (int i = 0; i < a.n; i++)
                {
                    off += (float)(room * Math.Pow(a.gr, i) / a.wsum);
                    if (dir > 0)
                    {
                        // Outward rings pass off as the last RoundRect argument when Round is set,
                        // and 0.01 otherwise.
                        Ck.Poly(this.g, Bands.Ac, 1.3f,
                            Bands.RoundRect(a.cb, a.hw + off, a.hh + off,
                                a.s.Round ? off : 0.01f),
                            true, false);
                        continue;
                    }
                    // Inward rings stop once either remaining half-extent would drop below 0.6, so
                    // later, even larger offsets are never drawn.
                    if (a.hh - off < 0.6f || a.hw - off < 0.6f) break;
                    Ck.Poly(this.g, Bands.Ac, 1.3f,
                        Bands.RoundRect(a.cb, a.hw - off, a.hh - off, 0.01f), true, false);
                }
            }
        }

        private sealed class PlaneFit
        {
            public double c0;
            public double c1;
            public double c2;

            /// <summary>
            /// Height of the plane z = c0 + c1·x + c2·y. For example, c0 = 1, c1 = 2, c2 = 0 gives
            /// 3 at (1, 5).
            /// </summary>
            internal double HeightAt(double x, double y)
            {
                return this.c0 + this.c1 * x + this.c2 * y;
            }
        }

        private sealed class PlaneFitView
        {
            public Ck.View v;
            public PlaneFit plane;

            /// <summary>
            /// Uses only X and Y from q. Its Z is replaced by the fitted plane's height before the
            /// point goes to v.P.
            /// </summary>
            internal PointF Project(Point3d q)
            {
                return this.v.P(q.X, q.Y, this.plane.HeightAt(q.X, q.Y));
            }
        }

        private sealed class EllipseCells
        {
            public float rx, ry, cell;

            /// <summary>
            /// 48 points 7.5° apart around centre c, without repeating the first point at the end.
            /// </summary>
            internal List<PointF> Outline(PointF c)
            {
                return Enumerable.Range(0, 48).Select(i => new PointF(
                    c.X + this.rx * (float)Math.Cos(i * Math.PI / 24),
                    c.Y + this.ry * (float)Math.Sin(i * Math.PI / 24))).ToList();
            }

            /// <summary>
            /// Tests the centre of cell (i, j), at ((i+0.5)·cell, (j+0.5)·cell), against an ellipse
            /// centred on the origin. With rx = ry = 10 and cell = 4, cell (1, 1) at (6, 6) gives
            /// 0.72 and is covered. Cell (2, 0) at (10, 2) gives 1.04 and is not.
            /// </summary>
            internal bool Covers(int i, int j)
            {
                float x = (i + 0.5f) * this.cell;
                float y = (j + 0.5f) * this.cell;
                return x * x / (this.rx * this.rx) + y * y / (this.ry * this.ry) <= 1;
            }
        }

        private sealed class SlicePicture
        {
            public Eto.Drawing.Graphics g;
            public Eto.Drawing.RectangleF r;
            public Palette p;

            /// <summary>
            /// Draws a board with a part above it in each half. The left half shows them whole with
            /// the vertical line. The right half always shows the part split at the line, splits
            /// the board only when Target is "all", and redraws the line only when KeepLine is set.
            /// </summary>
            internal void Draw()
            {
                SliceSettings s = SliceSettings.Current;
                bool all = s.Target == "all";
                RectangleF l, rr;
                Ck.Halves(this.g, this.r, this.p,
                    T("オブジェクトの上に線を描く", "a line drawn over an object"),
                    T("真下に切れる", "cut straight down"), out l, out rr);
                for (int side = 0; side < 2; side++)
                {
                    SliceCut a;
                    RectangleF h = side == 0 ? l : rr;
                    RectangleF board = new RectangleF(h.X + h.Width * 0.08f,
                        h.Y + h.Height * 0.66f, h.Width * 0.84f, h.Height * 0.26f);
                    RectangleF part = new RectangleF(h.X + h.Width * 0.28f,
                        h.Y + h.Height * 0.3f, h.Width * 0.44f, h.Height * 0.36f);
                    // The line sits at 55% of the half's width. That is inside both the part
                    // (28%–72%) and the board (8%–92%), which DrawPart relies on.
                    a.cx = h.X + h.Width * 0.55f;
                    a.gap = 2.5f;
                    if (side == 0)
                    {
                        Ck.Box(this.g, Bands.Ink(this.p), 1.3f, board, false);
                        Ck.Box(this.g, Bands.Ink(this.p), 1.3f, part, false);
                        Ck.Line(this.g, Bands.Ac, 1.3f, a.cx, h.Y + 2,
                            a.cx, h.Y + h.Height - 2, true);
                        continue;
                    }
                    this.DrawPart(part, true, ref a);
                    this.DrawPart(board, all, ref a);
                    if (s.KeepLine)
                        Ck.Line(this.g, Bands.Ac, 1.3f, a.cx, h.Y + 2,
                            a.cx, h.Y + h.Height - 2, true);
                }
            }

            /// <summary>
            /// When cut is set, q is drawn as two boxes: one from its left edge to gap before cx,
            /// and one from gap after cx to its right edge. This leaves a 2·gap opening at the
            /// line, and it needs cx ± gap to lie inside q.
            /// </summary>
            internal void DrawPart(RectangleF q, bool cut, ref SliceCut a)
            {
                if (!cut)
                {
                    Ck.Box(this.g, Bands.Ink(this.p), 1.3f, q, false);
                    return;
                }
                Ck.Box(this.g, Bands.Ac, 1.3f,
                    new RectangleF(q.X, q.Y, a.cx - a.gap - q.X, q.Height), false);
                Ck.Box(this.g, Bands.Ac, 1.3f,
                    new RectangleF(a.cx + a.gap, q.Y, q.Right - a.cx - a.gap, q.Height), false);
            }
        }

        private sealed class SelLengthPicture
        {
            public Eto.Drawing.Graphics g;
            public Eto.Drawing.RectangleF r;
            public Palette p;

            internal void Draw()
            {
                Bands.SelLengthState s = default;
                s.s = SelLengthSettings.Current;
                s.z = Bands.ZUpm();
                // A positive Tolerance setting wins. Without one, the active document's absolute
                // tolerance is used, or 0.001 when no document is open.
                s.tol = s.s.Tolerance > 0 ? s.s.Tolerance
                    : RhinoDoc.ActiveDoc == null ? 0.001
                    : RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;
                RectangleF l, r;
                Ck.Halves(this.g, this.r, this.p,
                    T("線を 1 本選ぶ", "pick a curve"),
                    T("同じ長さの線を全部選ぶ", "every curve of that length"), out l, out r);
                // Six relative length differences, each scaled by s.z. They are laid out in two
                // columns (even and odd i) and three rows (i/2 giving y = 0.2, 0.5 and 0.8).
                double[] dll = new double[]
                {
                    0, 1e-6, 1e-4, 1e-3, 1e-2, 0.05
                };
                for (int i = 0; i < dll.Length; i++)
                {
                    float cx = i % 2 == 0 ? 0.04f : 0.54f;
                    float y = 0.2f + 0.3f * (i / 2);
                    double d = dll[i] * s.z;
                    for (int side = 0; side < 2; side++)
                    {
                        RectangleF h = side == 0 ? l : r;
                        PointF q = Bands.Pt(h, cx, y);
                        PointF q0 = Bands.Pt(h, cx + 0.26f, y);
                        // The tiny factor keeps a difference exactly at the tolerance counted as a
                        // hit despite rounding. With z = 1 and tol = 0.001, the first four samples
                        // are hits and 0.01 and 0.05 are not.
                        bool hit = side == 1 && Math.Abs(d) <= s.tol * 1.000000001;
                        // On the left, only the first (zero-difference) sample is highlighted as
                        // the picked curve. On the right, the colour follows the tolerance test.
                        Eto.Drawing.Color c = side == 0
                            ? (i == 0 ? Bands.Ac : Bands.Ink(this.p))
                            : (hit ? Bands.Ac : Bands.Fa(this.p));
                        Ck.Line(this.g, c, 1.3f, q, q0, false);
                        // The caption uses the format 0.####, so a difference of 1e-6·z with z = 1
                        // shows as "+0".
                        if (side == 1 && i > 0)
                            Ck.Caption(this.g, hit ? Bands.Ac : Bands.Fa(this.p),
                                "+" + d.ToString("0.####"),
                                new PointF(q0.X + 2, q0.Y - 6), 0, null);
                    }
                }
            }
        }

        private sealed class PatchView
        {
            public Ck.View v;

            internal List<PointF> SurfacePath(double x0, double y0, double x1, double y1)
            {
                // Takes 9 samples, giving 8 segments along the straight path, each lifted onto the
                // PatchPoint surface.
                return Enumerable.Range(0, 9).Select(i =>
                    this.v.P(PatchPoint(x0 + (x1 - x0) * i / 8,
                        y0 + (y1 - y0) * i / 8))).ToList();
            }

            /// <summary>
            /// Walks the four edges in order, with 9 samples per edge, for 36 points. Each corner
            /// appears twice, once at the end of one edge and again at the start of the next, and
            /// the last point equals the first.
            /// </summary>
            internal List<PointF> SurfaceOutline(double x0, double y0, double x1, double y1)
            {
                return this.SurfacePath(x0, y0, x1, y0).Concat(this.SurfacePath(x1, y0, x1, y1))
                    .Concat(this.SurfacePath(x1, y1, x0, y1)).Concat(this.SurfacePath(x0, y1, x0, y0))
                    .ToList();
            }
        }

        private sealed class FootprintView
        {
            public Ck.View v;
        }

        private sealed class Footprint
        {
            public double x;
            public double y;
            public double h2;
            public FootprintView view;

            /// <summary>
            /// With a.sq set, gives the four corners of a square of half-side h2 around (x, y).
            /// Otherwise gives 24 points 15° apart on a circle of radius h2. All points are at
            /// height z and passed through v.P.
            /// </summary>
            internal List<PointF> Outline(double z, ref FootprintShape a)
            {
                return a.sq ? new List<PointF>
                {
                    this.view.v.P(this.x - this.h2, this.y - this.h2, z),
                    this.view.v.P(this.x + this.h2, this.y - this.h2, z),
                    this.view.v.P(this.x + this.h2, this.y + this.h2, z),
                    this.view.v.P(this.x - this.h2, this.y + this.h2, z)
                }
                : Enumerable.Range(0, 24).Select(i => this.view.v.P(
                    this.x + this.h2 * Math.Cos(i * Math.PI / 12),
                    this.y + this.h2 * Math.Sin(i * Math.PI / 12), z)).ToList();
            }
        }

        private sealed class ScaleBarPicture
        {
            public Eto.Drawing.Graphics g;
            public Eto.Drawing.RectangleF r;
            public Palette p;

            /// <summary>
            /// The left half shows the two clicked points joined by a line. The right half shows a
            /// bar of alternating cells across 84% of the width, with numeric labels above it.
            /// </summary>
            internal void Draw()
            {
                ScaleBarSettings s = ScaleBarSettings.Current;
                RectangleF l, r;
                Ck.Halves(this.g, this.r, this.p,
                    T("2 点をクリック", "click two points"),
                    T("縮尺のバー", "a scale bar"), out l, out r);
                PointF a0 = Bands.Pt(l, 0.1f, 0.55f);
                PointF a1 = Bands.Pt(l, 0.9f, 0.55f);
                Ck.Line(this.g, Bands.Ink(this.p), 1.3f, a0, a1, true);
                Bands.Click(this.g, a0, 5);
                Bands.Click(this.g, a1, 5);
                // Divisions is clamped to 1..20 and Minor to 1..10. The bar is at most 7 units
                // thick, or 15% of the half's height if that is less.
                int div = Math.Max(1, Math.Min(20, s.Divisions));
                int minor = Math.Max(1, Math.Min(10, s.Minor));
                float x0 = r.X + r.Width * 0.08f;
                float w = r.Width * 0.84f;
                float y = r.Y + r.Height * 0.45f;
                float th = Math.Min(7, r.Height * 0.15f);
                float seg = w / div;
                for (int i = 0; i < div; i++)
                {
                    // Only the first division is split into minor cells. With div = 4 and minor =
                    // 5, it holds five cells with cells 0, 2 and 4 dark, and divisions 1 to 3
                    // follow i parity, so 2 is dark.
                    if (i == 0 && minor > 1)
                    {
                        for (int m = 0; m < minor; m++)
                            this.DrawCell(new RectangleF(x0 + seg * m / minor, y,
                                seg / minor, th), m % 2 == 0);
                        continue;
                    }
                    this.DrawCell(new RectangleF(x0 + seg * i, y, seg, th), i % 2 == 0);
                }
                int every = Math.Max(1, s.Every);
                for (int i = 0; i <= div; i++)
                {
                    // Labels 1 shows only the ends and 2 adds the middle, which needs an even div.
                    // Labels 3 shows every Every-th tick plus the last, and any other value shows
                    // all ticks. With div = 5, Labels 3 and Every 2, the labels are 0, 20, 40 and
                    // 50.
                    bool show = s.Labels == 1 ? i == 0 || i == div
                        : s.Labels == 2 ? i == 0 || i == div || 2 * i == div
                        : s.Labels == 3 ? i % every == 0 || i == div
                        : true;
                    if (!show) continue;
                    Ck.Caption(this.g, Bands.Ink(this.p), "" + i * 10,
                        new PointF(x0 + seg * i, y - 12), 0.5f, null);
                }
            }

            /// <summary>
            /// Dark cells are filled first, so the outline drawn afterwards stays on top. Light
            /// cells get only the outline.
            /// </summary>
            internal void DrawCell(RectangleF rc, bool dark)
            {
                if (dark)
                    Ck.Fill(this.g, Bands.Ac, new[]
                    {
                        rc.TopLeft, rc.TopRight, rc.BottomRight,
                        rc.BottomLeft
                    });
                Ck.Box(this.g, Bands.Ac, 1.3f, rc, false);
            }
        }

        private sealed class MarkArrowPicture
        {
            public Eto.Drawing.Graphics g;
            public Eto.Drawing.RectangleF r;
            public Palette p;

            /// <summary>
            /// Both halves share one ArrowFrame e, whose t0 is reset per half. The left half marks
            /// the tail and head clicks as 1 and 2. The right half builds the frame from tail to
            /// head and draws the arrow in the chosen Style.
            /// </summary>
            internal void Draw()
            {
                ArrowFrame e = default;
                MarkArrowState a;
                a.s = MarkArrowSettings.Current;
                RectangleF l, rr;
                Ck.Halves(this.g, this.r, this.p,
                    T("尾、頭の順にクリック", "click tail, then head"),
                    T("矢印を描く", "an arrow"), out l, out rr);
                for (int side = 0; side < 2; side++)
                {
                    RectangleF h = side == 0 ? l : rr;
                    Ck.Box(this.g, Bands.Fa(this.p), 1.3f,
                        new RectangleF(h.X + h.Width * 0.6f, h.Y + h.Height * 0.08f,
                            h.Width * 0.32f, h.Height * 0.4f), false);
                    e.t0 = Bands.Pt(h, 0.12f, 0.82f);
                    PointF t1 = Bands.Pt(h, 0.58f, 0.45f);
                    if (side == 0)
                    {
                        Bands.Click(this.g, e.t0, 5);
                        Bands.Click(this.g, t1, 5);
                        Ck.Caption(this.g, Bands.Ink(this.p), "1",
                            new PointF(e.t0.X - 9, e.t0.Y - 4), 0.5f, null);
                        Ck.Caption(this.g, Bands.Ink(this.p), "2",
                            new PointF(t1.X - 9, t1.Y - 4), 0.5f, null);
                        continue;
                    }
                    float len = Bands.DistB(e.t0, t1);
                    e.ux = (t1.X - e.t0.X) / len;
                    e.uy = (t1.Y - e.t0.Y) / len;
                    // (nx, ny) is the unit direction turned a quarter turn and is used for
                    // sideways offsets in FramePoint.
                    e.nx = -e.uy;
                    e.ny = e.ux;
                    float sd = h.Height * 0.35f;
                    // The head length ah comes from the Head setting and is capped at 45% of the
                    // arrow length, so the head never takes up most of the shaft. The half-width
                    // aw is at least 1.
                    float ah = Math.Min(Bands.ZOff(a.s.Head, sd, 10), len * 0.45f);
                    float aw = Math.Max(1, Bands.ZOff(a.s.Width, sd, 3) / 2);
                    switch (a.s.Style)
                    {
                        // Block arrow: a closed shaft of half-width aw runs to len − ah, then
                        // widens to a head of half-width 0.6·ah that ends at the tip.
                        case 1:
                            this.DrawShape(new[]
                            {
                                Bands.FramePoint(0, -aw, ref e),
                                Bands.FramePoint(len - ah, -aw, ref e),
                                Bands.FramePoint(len - ah, -ah * 0.6f, ref e),
                                Bands.FramePoint(len, 0, ref e),
                                Bands.FramePoint(len - ah, ah * 0.6f, ref e),
                                Bands.FramePoint(len - ah, aw, ref e),
                                Bands.FramePoint(0, aw, ref e)
                            }, ref a);
                            break;
                        // Double-headed: a shaft runs between the two heads, and each head is a
                        // triangle of half-width 0.45·ah at its end.
                        case 2:
                            Ck.Line(this.g, Bands.Ac, 1.3f,
                                Bands.FramePoint(ah, 0, ref e), Bands.FramePoint(len - ah, 0, ref e), false);
                            this.DrawShape(new[]
                            {
                                Bands.FramePoint(len, 0, ref e),
                                Bands.FramePoint(len - ah, -ah * 0.45f, ref e),
                                Bands.FramePoint(len - ah, ah * 0.45f, ref e)
                            }, ref a);
                            this.DrawShape(new[]
                            {
                                Bands.FramePoint(0, 0, ref e),
                                Bands.FramePoint(ah, -ah * 0.45f, ref e),
                                Bands.FramePoint(ah, ah * 0.45f, ref e)
                            }, ref a);
                            break;
                        // Tapered: starts at a single point at the tail, widens to aw at the
                        // head's base, and ends in the same head as style 1.
                        case 3:
                            this.DrawShape(new[]
                            {
                                Bands.FramePoint(0, 0, ref e),
                                Bands.FramePoint(len - ah, -aw, ref e),
                                Bands.FramePoint(len - ah, -ah * 0.6f, ref e),
                                Bands.FramePoint(len, 0, ref e),
                                Bands.FramePoint(len - ah, ah * 0.6f, ref e),
                                Bands.FramePoint(len - ah, aw, ref e)
                            }, ref a);
                            break;
                        case 4:
                            // Up to three open chevrons, each set back 0.8·ah from the previous
                            // one. The loop stops when a chevron would reach behind the tail. With
                            // len = 40 and ah = 18, ba is 40, 25.6 and then 11.2, so only two are
                            // drawn.
                            for (int i = 0; i < 3; i++)
                            {
                                float ba = len - i * ah * 0.8f;
                                if (ba - ah < 0) break;
                                Ck.Poly(this.g, Bands.Ac, 1.3f, new[]
                                {
                                    Bands.FramePoint(ba - ah, -ah * 0.6f, ref e),
                                    Bands.FramePoint(ba, 0, ref e),
                                    Bands.FramePoint(ba - ah, ah * 0.6f, ref e)
                                }, false, false);
                            }
                            break;
                        default:
                            // When the head is filled, the shaft ends at len − 0.8·ah, inside the
                            // head, instead of running to the tip.
                            Ck.Line(this.g, Bands.Ac, 1.3f, Bands.FramePoint(0, 0, ref e),
                                Bands.FramePoint(len - (a.s.Fill ? ah * 0.8f : 0), 0, ref e), false);
                            Ck.Head(this.g, Bands.Ac, 1.3f, e.t0, t1, ah, a.s.Fill);
                            break;
                    }
                }
            }

            /// <summary>
            /// Fill is optional and drawn before the closed outline, so the outline stays visible
            /// on top of it.
            /// </summary>
            internal void DrawShape(IList<PointF> q, ref MarkArrowState a)
            {
                if (a.s.Fill) Ck.Fill(this.g, Bands.Ac, q);
                Ck.Poly(this.g, Bands.Ac, 1.3f, q, true, false);
            }
        }

        private sealed class MarkAxisPicture
        {
            public Eto.Drawing.Graphics g;
            public Eto.Drawing.RectangleF r;
            public Palette p;

            /// <summary>
            /// Both halves show a 49-point circle, closed because i = 48 returns to the start, and
            /// a slanted line. The right half draws them faint and adds axis lines that run Extend
            /// past each end.
            /// </summary>
            internal void Draw()
            {
                MarkAxisState a;
                MarkAxisSettings s = MarkAxisSettings.Current;
                a.dash = s.Dash;
                RectangleF l, rr;
                Ck.Halves(this.g, this.r, this.p,
                    T("曲線", "curves"),
                    T("一点鎖線の軸線", "chain axis lines"), out l, out rr);
                for (int side = 0; side < 2; side++)
                {
                    RectangleF h = side == 0 ? l : rr;
                    PointF o = Bands.Pt(h, 0.3f, 0.5f);
                    float rada = h.Height * 0.32f;
                    List<PointF> c = Enumerable.Range(0, 49).Select(i => new PointF(
                        o.X + rada * (float)Math.Cos(i * Math.PI / 24),
                        o.Y + rada * (float)Math.Sin(i * Math.PI / 24))).ToList();
                    PointF n0 = Bands.Pt(h, 0.7f, 0.15f);
                    PointF n1 = Bands.Pt(h, 0.85f, 0.85f);
                    Eto.Drawing.Color q = side == 0 ? Bands.Ink(this.p) : Bands.Fa(this.p);
                    Ck.Poly(this.g, q, 1.3f, c, false, false);
                    Ck.Line(this.g, q, 1.3f, n0, n1, false);
                    if (side == 0) continue;
                    float ex = Bands.ZOff(s.Extend, rada * 2, 6);
                    // Horizontal and vertical axes through the circle's centre, reaching ex beyond
                    // its rim on both sides.
                    this.AxisLine(new PointF(o.X - rada - ex, o.Y), new PointF(o.X + rada + ex, o.Y), ref a);
                    this.AxisLine(new PointF(o.X, o.Y - rada - ex), new PointF(o.X, o.Y + rada + ex), ref a);
                    float ddx = n1.X - n0.X;
                    float ddy = n1.Y - n0.Y;
                    float len = Bands.DistB(n0, n1);
                    // Extends the slanted line by ex at each end along its own direction. This
                    // divides by its length len.
                    this.AxisLine(new PointF(n0.X - ddx / len * ex, n0.Y - ddy / len * ex),
                        new PointF(n1.X + ddx / len * ex, n1.Y + ddy / len * ex), ref a);
                }
            }

            /// <summary>
            /// Dash 1 draws the segment with ChainB. Every other value uses Ck.Line, with its last
            /// flag set only when Dash is 2.
            /// </summary>
            internal void AxisLine(PointF q0, PointF q1, ref MarkAxisState a)
            {
                if (a.dash == 1)
                {
                    Bands.ChainB(this.g, Bands.Ac, 1.3f, new[] { q0, q1 }, 1.6f);
                    return;
                }
                Ck.Line(this.g, Bands.Ac, 1.3f, q0, q1, a.dash == 2);
            }
        }

        private sealed partial class ShufflePicture
        {
            /// <summary>
            /// Same graphics, rectangle and palette fields as the other picture classes.
            /// </summary>
            public Eto.Drawing.Graphics g;
            public Eto.Drawing.RectangleF r;
            public Palette p;
        }
    }
}
