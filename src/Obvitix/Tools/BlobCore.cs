/*
 * Traces 2D metaball outlines from balls given as x, y and radius. Each ball adds a (1 − d²/R²)³
 * falloff within R = blend·radius to a grid whose cell size is the smallest radius divided by
 * steps. Marching squares at Level then links the cell-edge crossings into directed segments keyed
 * by edge id, and these are chained into polylines. At turns an edge id back into an interpolated
 * point.
 */
using System;
using System.Collections.Generic;

namespace Obvitix.Tools
{
  public static class BlobCore
  {
    /// <summary>
    /// Grid node cap: the cell size grows until the grid fits within it.
    /// </summary>
    public const long MaxNodes = 4000000L;
    /// <summary>
    /// A lone ball's field at its own radius, where q = 1 − 1/blend². For blend 2, q = 0.75 and the
    /// level is about 0.4219, so a single ball outlines at exactly its radius.
    /// </summary>
    public static double Level(double blend) { var q = 1.0 - 1.0 / (blend * blend); return q * q * q; }

    public static List<List<double[]>> Contours(IList<double[]> balls, double blend, int steps)
    {
      var result = new List<List<double[]>>(); var used = new List<double[]>();
      foreach (var ball in balls) if (ball[2] > 0) used.Add(ball);
      // Balls with zero or negative radius are ignored, and a blend that is not above 1 (including
      // NaN) or steps below 1 gives no contours.
      if (used.Count == 0 || !(blend > 1) || steps < 1) return result;
      var level = Level(blend);
      double minR = double.MaxValue, minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
      foreach (var ball in used)
      {
        minR = Math.Min(minR, ball[2]);
        minX = Math.Min(minX, ball[0] - blend * ball[2]); minY = Math.Min(minY, ball[1] - blend * ball[2]);
        maxX = Math.Max(maxX, ball[0] + blend * ball[2]); maxY = Math.Max(maxY, ball[1] + blend * ball[2]);
      }
      var h = minR / steps;
      long nx, ny; double x0, y0;
      while (true)
      {
        // One padding cell on each side keeps every outline off the grid border.
        x0 = minX - h; y0 = minY - h;
        var fx = Math.Ceiling((maxX + h - x0) / h) + 1; var fy = Math.Ceiling((maxY + h - y0) / h) + 1;
        if (fx * fy <= MaxNodes) { nx = (long)fx; ny = (long)fy; break; }
        // When the grid is over the cap, h is scaled by the square root of the excess plus 1%. For
        // example, 8,000,000 nodes multiplies h by 1.01·√2.
        h *= 1.01 * Math.Sqrt(fx * fy / (double)MaxNodes);
      }
      var field = new double[nx * ny];
      foreach (var ball in used)
      {
        var cx = ball[0]; var cy = ball[1]; var R = blend * ball[2]; var R2 = R * R;
        // Only nodes within the ball's reach are visited, clamped to the grid.
        int i0 = Math.Max(0, (int)Math.Floor((cx - R - x0) / h)), i1 = Math.Min((int)nx - 1, (int)Math.Ceiling((cx + R - x0) / h));
        int j0 = Math.Max(0, (int)Math.Floor((cy - R - y0) / h)), j1 = Math.Min((int)ny - 1, (int)Math.Ceiling((cy + R - y0) / h));
        for (int j = j0; j <= j1; j++)
        {
          var dy = y0 + j * h - cy;
          for (int i = i0; i <= i1; i++)
          {
            var dx = x0 + i * h - cx; var d2 = dx * dx + dy * dy;
            if (d2 < R2) { var q = 1.0 - d2 / R2; field[j * nx + i] += q * q * q; }
          }
        }
      }
      var segments = new Dictionary<long, long>();
      var f = new double[4]; var inside = new bool[4]; var nodes = new long[4]; var hit = new long[4]; var sign = new bool[4];
      for (int j = 0; j < ny - 1; j++)
      {
        for (int i = 0; i < nx - 1; i++)
        {
          // Corners run counter-clockwise from bottom-left: a, a+1, a+1+nx, a+nx.
          var a = j * nx + i; f[0] = field[a]; f[1] = field[a + 1]; f[2] = field[a + 1 + nx]; f[3] = field[a + nx];
          for (int k = 0; k < 4; k++) inside[k] = f[k] > level;
          if (!(inside[0] == inside[1] && inside[1] == inside[2] && inside[2] == inside[3]))
          {
            // Node per 4-cell boundary edge: 0 bottom = 2a, 1 right = 2(a+1)+1, 2 top = 2(a+nx), 3 left = 2a+1.
            nodes[0] = 2 * a; nodes[1] = 2 * (a + 1) + 1; nodes[2] = 2 * (a + nx); nodes[3] = 2 * a + 1;
            int count = 0;
            // Crossing edges are collected in corner order, and sign marks edges whose first
            // corner is inside, where a directed segment starts.
            for (int k = 0; k < 4; k++) if (inside[k] != inside[(k + 1) & 3]) { hit[count] = nodes[k]; sign[count] = inside[k]; count++; }
            // In a saddle cell with four crossings, the centre average decides whether the inside
            // corners connect through the middle.
            bool centreInside = (f[0] + f[1] + f[2] + f[3]) * 0.25 > level;
            for (int k = 0; k < count; k++) if (sign[k])
            {
              if (count == 2) segments[hit[k]] = hit[(k + 1) % 2];
              else segments[hit[k]] = centreInside ? hit[(k + 1) % 4] : hit[(k + 3) % 4];
            }
          }
        }
      }
      // Sorting the start edges makes the output order deterministic.
      var keys = new List<long>(segments.Keys); keys.Sort();
      var visited = new HashSet<long>();
      foreach (var start in keys)
        if (!visited.Contains(start))
        {
          var points = new List<double[]>(); long cur = start;
          // Each edge leads to the next through the segment map, and the walk stops at a visited
          // edge or an edge with no outgoing segment.
          while (!visited.Contains(cur) && segments.TryGetValue(cur, out long next))
          {
            visited.Add(cur); points.Add(At(field, (int)nx, x0, y0, h, level, cur)); cur = next;
          }
          if (points.Count >= 3) result.Add(points); // A lone boundary-touching segment is not a closed outline.
        }
      return result;
    }

    private static double[] At(double[] f, int nx, double x0, double y0, double h, double t, long e)
    {
      // The edge id encodes node index a = e >> 1, with i and j its column and row.
      long a = e >> 1, i = a % nx, j = a / nx; double f0 = f[a];
      if ((e & 1L) != 0)
      {
        // On an odd (vertical) edge, the level is linearly interpolated between node a and the
        // node above it.
        double u = (t - f0) / (f[a + nx] - f0);
        return new[] { x0 + i * h, y0 + j * h + u * h };
      }
      // On an even (horizontal) edge, it is interpolated between node a and its right neighbour.
      double v = (t - f0) / (f[a + 1] - f0);
      return new[] { x0 + i * h + v * h, y0 + j * h };
    }
  }
}
