using System;
using System.Globalization;

namespace Obvitix.Tools;

/// <summary>
/// Headless math for Slope+: vertices ride along a line in plan at
/// whatever Z a linear profile says. No RhinoCommon dependency so the
/// plugin tests can exercise it directly.
/// </summary>
public static class SlopeCore
{
    /// <summary>Cumulative arc length in plan: 0 at the first vertex,
    /// total at the last.</summary>
    public static double[] Run(double[] x, double[] y)
    {
        var s = new double[x.Length];
        for (int i = 1; i < x.Length; i++)
        {
            double dx = x[i] - x[i - 1], dy = y[i] - y[i - 1];
            s[i] = s[i - 1] + Math.Sqrt(dx * dx + dy * dy);
        }
        return s;
    }

    /// <summary>Z of every vertex by arc length from a chosen start to
    /// a chosen end - null when the total length is zero so the slope
    /// is undefined. Out-of-range arc length clamps to the matching
    /// end.</summary>
    public static double[] Between(double[] s, double total,
        double z0, double z1)
    {
        // Also null for negative totals; values outside 0..total are clamped.
        if (total < 1e-12)
            return null;
        var z = new double[s.Length];
        for (int i = 0; i < s.Length; i++)
            z[i] = z0 + (z1 - z0) * Math.Max(0, Math.Min(1, s[i] / total));
        return z;
    }

    /// <summary>Z of every vertex for a grade percent applied along the
    /// arc length, anchored at one end or the other.</summary>
    public static double[] Graded(double[] s, double total,
        double zBase, double pct, bool fromEnd)
    {
        // Threshold is larger than Between's 1e-12, so very short runs return null here but not
        // there.
        if (total < 1e-6)
            return null;
        double g = pct / 100.0;
        var z = new double[s.Length];
        for (int i = 0; i < s.Length; i++)
        {
            // Measured from the far end when fromEnd, so zBase is the height at the last vertex.
            double a = fromEnd ? total - s[i] : s[i];
            // pct 2.5 over 40 units raises z by 1.
            z[i] = zBase + a * g;
        }
        return z;
    }

    /// <summary>Readable ratio plus percent - "1:40.0 (2.5%)" or
    /// "flat".</summary>
    public static string Describe(double dz, double run)
    {
        if (run < 1e-9)
            return "flat (L=0)";
        // Sign is dropped, so rises and falls read alike.
        double rise = Math.Abs(dz);
        if (rise < 1e-9)
            return "flat";
        return string.Format(CultureInfo.InvariantCulture,
            "1:{0:0.0} ({1:0.0}%)", run / rise, rise / run * 100);
    }
}
