using System;

namespace Obvitix.Tools;

/// <summary>
/// Headless math for Scale+: tick placement, length formatting and
/// the bar styles, built as plain 2D geometry drawings in bar-unit
/// space (x right, y up, y = 0 is the bar's base line) that the
/// command scales and offsets into page space.
/// </summary>
public static class ScaleBarCore
{
    /// <summary>Ruler's band below the base line and its medium and
    /// short tick heights, as shares of the bar height.</summary>
    public const double RulerBand = 0.12;
    public const double RulerMedium = 0.62;
    public const double RulerShort = 0.38;

    public enum Align { BottomCenter, MiddleLeft, TopCenter }

    public static readonly string[] Units =
        { "Model", "nm", "um", "mm", "cm", "m", "km", "in", "ft" };

    public static readonly string[] UnitLabels =
        { "Model", "nm", "µm", "mm", "cm", "m", "km", "in", "ft" };

    /// <summary>
    /// Model has 0 metres per unit because it has no fixed physical size.
    /// </summary>
    private static readonly double[] meters = { 0, 1e-9, 1e-6, 1e-3, 1e-2, 1, 1e3, 0.0254, 0.3048 };

    /// <summary>Metres per unit; 0 for Model or an index out of range.</summary>
    public static double Meters(int i) => i < 0 || i >= meters.Length ? 0 : meters[i];

    /// <summary>Index of a unit key (case-sensitive), -1 when null or
    /// unknown.</summary>
    public static int UnitIndex(string key) => key == null ? -1 : Array.IndexOf(Units, key);

    /// <summary>
    /// Largest nice value not above v: a power of ten times one of the listed factors, e.g. 0.037
    /// gives 0.03 and 86 gives 80. Zero, negative, NaN and infinity come back unchanged.
    /// </summary>
    public static double NiceDown(double v)
    {
        if (!(v > 0) || double.IsInfinity(v))
            return v;
        double d = Math.Pow(10, Math.Floor(Math.Log10(v)));
        // tolerate rounding in Log10/Pow on exact powers of ten
        if (d * 10 <= v * (1 + 1e-9))
            d *= 10;
        else if (d > v * (1 + 1e-9))
            d /= 10;
        foreach (double s in new double[] { 8, 7.5, 6, 5, 4, 3, 2.5, 2, 1.5, 1 })
            if (s * d <= v * (1 + 1e-9))
                return s * d;
        return d;
    }

    /// <summary>
    /// Numeric labels and lengths: decimals for three significant digits
    /// of the step (of the value when the step is unusable), stripped of
    /// trailing zeros ("18.4", never "18.00"), -0 collapsed, and an
    /// invariant '.' no matter the OS culture.
    /// </summary>
    public static string Format(double v, double step)
    {
        if (double.IsNaN(v) || double.IsInfinity(v))
            return "0";
        double a = Math.Abs(step);
        if (!(a > 0) || double.IsInfinity(a))
            a = Math.Abs(v);
        // Decimals for three significant digits of the step: step 0.25 gives 3 and step 250 gives
        // 0, clamped to 0..20.
        int sig = a > 0 ? 2 - (int)Math.Floor(Math.Log10(a)) : 0;
        sig = Math.Max(0, Math.Min(20, sig));
        // Math.Round takes at most 15 decimals
        v = Math.Round(v, Math.Min(15, sig));
        string s = v.ToString("F" + sig.ToString(System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.CultureInfo.InvariantCulture);
        if (s.IndexOf('.') >= 0)
            s = s.TrimEnd('0').TrimEnd('.');
        // Rounding -0.0004 can produce "-0".
        return s == "-0" ? "0" : s;
    }

    /// <summary>All n+1 spots by default; Ends keeps the two ends, EndsMiddle adds the mid, EveryN keeps every k-th, dropping one that sits within half of k from the end.</summary>
    public static readonly string[] LabelModes = { "All", "Ends", "EndsMiddle", "EveryN" };

    public static double[] Labels(int mode, int n, int every)
    {
        n = Math.Max(1, n);
        var at = new System.Collections.Generic.List<double>();
        switch (mode)
        {
            case 1: at.Add(0); at.Add(n); break;
            case 2: at.Add(0); at.Add(n / 2.0); at.Add(n); break;
            case 3:
                int k = Math.Max(1, every);
                // With n=10 and every=4, 8 is dropped as 2*(10-8) < 4, giving 0, 4, 10.
                for (int i = 0; i < n; i += k)
                    if (i == 0 || 2 * (n - i) >= k)
                        at.Add(i);
                at.Add(n);
                break;
            default:
                for (int i = 0; i <= n; i++)
                    at.Add(i);
                break;
        }

        return at.ToArray();
    }

    public static readonly string[] Styles =
        { "Alternating", "Double", "Hollow", "Single",
          "TicksUp", "TicksMiddle", "TicksDown", "Stepped", "Ruler" };

    /// <summary>
    /// Index maps, presumably from older stored values into Styles and Units.
    /// </summary>
    public static readonly int[] LegacyStyle = { 0, 8 };

    public static readonly int[] LegacyUnit = { 0, 3, 4, 5 };

    public sealed class Drawing
    {
        public readonly System.Collections.Generic.List<double[][]> Lines = new();
        public readonly System.Collections.Generic.List<double[][]> Fills = new();
        public readonly System.Collections.Generic.List<Text> Texts = new();

        /// <summary>The lowest point on the drawing: 0 unless ticks or
        /// Ruler's band reach below the base line, lowered further by
        /// the ratio text.</summary>
        public double Bottom;
    }

    public sealed class Text
    {
        public double X, Y;
        public string S;
        public Align A;
    }

    /// <summary>Cell boundaries along the bar: 0, the minor subdivisions
    /// of the first length, then every further full length up to L.</summary>
    public static double[] Cells(double L, int n, int minor)
    {
        n = Math.Max(1, n);
        // With L=100, n=4 and minor=4 this gives 0, 5, 10, 15, 20, 25, 50, 75, 100.
        double step = L / n;
        int per = Math.Max(1, minor + 1);
        var xs = new System.Collections.Generic.List<double>(n * per + 1) { 0 };
        for (int m = 1; m <= per; m++)
            xs.Add(step * m / per);
        for (int k = 2; k <= n; k++)
            xs.Add(step * k);
        return xs.ToArray();
    }

    /// <summary>
    /// Geometry for a style: 0 Alternating filled cells, 1 Double the
    /// two-row checkerboard, 2 Hollow, 3 Single with label ticks, 4
    /// TicksUp, 5 TicksMiddle, 6 TicksDown, 7 Stepped the staircase,
    /// anything else Ruler. Labels go at the positions in at (counted
    /// in lengths), the unit right of the bar and the ratio below it.
    /// </summary>
    public static Drawing Build(
        int style, double L, int n, int minor, double h, double th,
        double[] at, Func<double, string> num, string unit, string ratio)
    {
        var d = new Drawing();
        n = Math.Max(1, n);
        minor = Math.Max(0, minor);
        double step = L / n;
        double top, labelY = 0;
        switch (style)
        {
            case 0: case 2:
            {
                var x = Cells(L, n, minor);
                for (int i = 0; i + 1 < x.Length; i++)
                {
                    var r = Box(x[i], x[i + 1], 0, h / 2);
                    if (style == 0 && i % 2 == 0)
                        d.Fills.Add(r);
                    d.Lines.Add(r);
                }
                top = h / 2;
                labelY = h / 4;
                break;
            }
            case 1:
            {
                var x = Cells(L, n, minor);
                for (int i = 0; i + 1 < x.Length; i++)
                    for (int row = 0; row < 2; row++)
                    {
                        var r = Box(x[i], x[i + 1], row * h / 4, (row + 1) * h / 4);
                        // Offsetting by row makes the two rows alternate like a checkerboard.
                        if ((i + row) % 2 == 1)
                            d.Fills.Add(r);
                        d.Lines.Add(r);
                    }
                top = h / 2;
                labelY = h / 4;
                break;
            }
            case 3:
                d.Lines.Add(Box(0, L, 0, h / 2));
                foreach (double u in at) d.Lines.Add(Seg(u * step, h / 2, u * step, h * 0.7));
                top = h * 0.7;
                labelY = h / 4;
                break;
            case 4:
            case 5:
            case 6:
            {
                double lo = style == 4 ? 0 : style == 5 ? -h / 4 : -h / 2;
                double hi = style == 4 ? h / 2 : style == 5 ? h / 4 : 0;
                d.Lines.Add(Seg(0, 0, L, 0));
                int per = minor + 1;
                for (int k = 0; k <= n; k++)
                {
                    d.Lines.Add(Seg(k * step, lo, k * step, hi));
                    // The last length has no subdivisions after its closing tick.
                    if (k == n) break;
                    for (int m = 1; m < per; m++)
                    {
                        double x = k * step + step * m / per;
                        // Minor ticks are half the span of the full ticks.
                        d.Lines.Add(Seg(x, lo / 2, x, hi / 2));
                    }
                }
                AddHalfTicks(d, at, step, lo, hi);
                top = hi;
                d.Bottom = lo;
                break;
            }
            case 7:
            {
                var p = new System.Collections.Generic.List<double[]> { new double[] { 0, 0 } };
                for (int i = 0; i < n; i++)
                {
                    double y = (i % 2 == 0) ? 0 : h / 2;
                    // The point at i*step at the new height forms the vertical riser from the
                    // previous length.
                    if (i > 0) p.Add(new double[] { i * step, y });
                    p.Add(new double[] { (i + 1) * step, y });
                }
                d.Lines.Add(p.ToArray());
                top = h / 2;
                labelY = h / 4;
                break;
            }
            default:
            {
                // Ruler: a filled band under the base line, full ticks at
                // each length and finer ones between
                double lbl = h * RulerBand;
                double[][] box = Box(0, L, -lbl, 0);
                d.Fills.Add(box);
                d.Lines.Add(box);
                int ms = RulerSub(step, h);
                for (int k = 0; k <= n; k++)
                {
                    d.Lines.Add(Seg(k * step, 0, k * step, h));
                    if (k == n) break;
                    for (int m = 1; m < ms; m++)
                    {
                        // With ms = 10 the fifth tick is the medium one; with ms = 2 the only tick
                        // is.
                        bool on5 = 2 * m == ms;
                        // A label at this half-length gets a full tick from AddHalfTicks instead.
                        if (on5 && Array.IndexOf(at, k + 0.5) >= 0) continue;
                        double x = k * step + step * m / ms;
                        d.Lines.Add(Seg(x, 0, x, h * (on5 ? RulerMedium : RulerShort)));
                    }
                }
                AddHalfTicks(d, at, step, 0, h);
                top = h;
                d.Bottom = -lbl;
                break;
            }
        }

        foreach (double u in at)
            d.Texts.Add(new Text { X = u * step, Y = top + th * 0.4,
                S = num(u), A = Align.BottomCenter });
        if (!string.IsNullOrEmpty(unit))
            d.Texts.Add(new Text { X = L + th * 0.8, Y = labelY, S = unit,
                A = Align.MiddleLeft });
        if (!string.IsNullOrEmpty(ratio))
        {
            d.Texts.Add(new Text {
                X = L / 2, Y = d.Bottom - th * 0.6,
                S = ratio, A = Align.TopCenter });
            // leave room for the ratio text
            d.Bottom -= th * 1.6;
        }

        return d;
    }

    /// <summary>Subdivisions per length on Ruler: ten when a length is at least ten sixths of the bar height, two at two sixths, otherwise none.</summary>
    public static int RulerSub(double step, double h)
        => step >= 10 * Math.Abs(h) / 6 ? 10 : step >= 2 * Math.Abs(h) / 6 ? 2 : 1;

    /// <summary>Full-height ticks at label positions that fall between whole lengths.</summary>
    private static void AddHalfTicks(Drawing d, double[] at, double step, double y0, double y1)
    {
        foreach (double u in at)
            if (Math.Abs(u - Math.Round(u)) > 1e-9)
                d.Lines.Add(Seg(u * step, y0, u * step, y1));
    }

    /// <summary>
    /// "1:N" when model-per-page is 1 or more, "N:1" below, formatted
    /// with Format; null unless the value is finite and positive.
    /// </summary>
    public static string Ratio(double modelPerPage)
    {
        if (!(modelPerPage > 0) || double.IsInfinity(modelPerPage))
            return null;
        if (modelPerPage >= 1)
            return "1:" + Format(modelPerPage, modelPerPage >= 10 ? 100 : 1);
        double p = 1 / modelPerPage;
        return Format(p, p >= 10 ? 100 : 1) + ":1";
    }

    /// <summary>Closed rectangle as five points, the first repeated at
    /// the end.</summary>
    private static double[][] Box(double x0, double x1, double y0, double y1)
        => new[] {
            new[] {x0, y0}, new[] {x1, y0}, new[] {x1, y1}, new[] {x0, y1},
            new[] {x0, y0} };

    private static double[][] Seg(double x0, double y0, double x1, double y1)
        => new[] { new[] { x0, y0 }, new[] { x1, y1 } };
}
