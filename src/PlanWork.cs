using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{

/* Shared helpers for the plan tools: curves read as plans in a plane. */
static class PlanWork
{
  // The locations of point objects and the points of point clouds.
  public static List<Point3d> Points(IEnumerable<RhinoObject> objs)
  {
    List<Point3d> all = new List<Point3d>();
    foreach (RhinoObject o in objs)
    {
      Point p = o?.Geometry as Point;
      if (p != null) { all.Add(p.Location); continue; }
      PointCloud c = o?.Geometry as PointCloud;
      if (c != null) all.AddRange(c.GetPoints());
    }
    return all;
  }

  // The plane a curve lies in: a level plane becomes world XY at the
  // curve's height, a tilted one is kept as it is.
  public static bool PlaneOf(Curve c, double tol, out Plane plane)
  {
    plane = Plane.WorldXY;
    Plane p;
    if (c == null || !c.TryGetPlane(out p, tol)) return false;
    // Normal pointing up or down within about 1e-9 of vertical counts as level; the plane's own X
    // and Y axes are dropped for world axes.
    if (Math.Abs(p.ZAxis.Z) > 0.999999999)   // world-level plan -> flat at its own height
      plane = new Plane(new Point3d(0, 0, p.OriginZ), Vector3d.XAxis, Vector3d.YAxis);
    else
      plane = p;                             // tilted: keep its own plane
    return true;
  }
  // True when the plane is world-level.
  public static bool IsLevel(Plane p) { return Math.Abs(p.ZAxis.Z) > 0.999999999; }

  // A curve's points as a plane-space ring ({x,y}, open),
  // or null when the curve can't be read as points.
  public static List<double[]> Ring(Curve c, Plane plane, RhinoDoc doc)
  {
    Polyline poly = QuickOut.Points(c, doc);
    if (poly == null || poly.Count < 3) return null;
    List<double[]> r = new List<double[]>(poly.Count);
    // A closed polyline repeats its start, so the last point is left out; a closed triangle (4
    // points) gives 3.
    int n = poly.IsClosed ? poly.Count - 1 : poly.Count;   // drop the repeated end point
    for (int i = 0; i < n; i++) { Point3d pt; plane.RemapToPlaneSpace(poly[i], out pt); r.Add(new[] { pt.X, pt.Y }); }
    // Fewer than three distinct points is not a ring.
    return r.Count >= 3 ? r : null;
  }

  // The box over all rings, for failure messages.
  public static double[] Box(IEnumerable<IList<double[]>> rings)
  {
    // With no points at all the box comes back inverted: min at MaxValue, max at MinValue.
    double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
    foreach (IList<double[]> r in rings)
      foreach (double[] p in r) { minX = Math.Min(minX, p[0]); minY = Math.Min(minY, p[1]); maxX = Math.Max(maxX, p[0]); maxY = Math.Max(maxY, p[1]); }
    return new[] { minX, minY, maxX, maxY };
  }

  /* Whether two segments cross properly: touching or collinear contact does not count. */
  static bool Cross(double[] a, double[] b, double[] c, double[] d)
  {
    double o1 = Orient(c, d, a), o2 = Orient(c, d, b), o3 = Orient(a, b, c), o4 = Orient(a, b, d);
    // Strict sign changes on both segments mean a proper crossing.
    return (o1 > 0 && o2 < 0 || o1 < 0 && o2 > 0) && (o3 > 0 && o4 < 0 || o3 < 0 && o4 > 0);
  }
  static double Orient(double[] a, double[] b, double[] c)
  { return (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]); }

  // Whether poly (maybe closed: last == first) is entirely inside the
  // closed `ring` -- not just that its points are: a concave mass (an
  // L-shaped floor, a staircase gap) can cross a chord from a point inside
  // to one inside, so the poly's points alone don't prove it. Boundaries
  // may touch. 1 = inside, 0 = crosses or pokes out of the ring, -1 = outside.
  public static int Where(IList<double[]> poly, IList<double[]> ring)
  {
    double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
    foreach (double[] p in poly) { minX = Math.Min(minX, p[0]); minY = Math.Min(minY, p[1]); maxX = Math.Max(maxX, p[0]); maxY = Math.Max(maxY, p[1]); }
    int n = ring.Count, m = poly.Count;
    for (int i = 0; i < n; i++)
    {
      double[] a = ring[i], b = ring[(i + 1) % n];
      // Ring edges whose extent misses poly's box cannot cross it and are skipped.
      if (Math.Max(a[0], b[0]) < minX || Math.Min(a[0], b[0]) > maxX ||
          Math.Max(a[1], b[1]) < minY || Math.Min(a[1], b[1]) > maxY) continue;
      for (int j = 0; j < m; j++)
        if (Cross(a, b, poly[j], poly[(j + 1) % m])) return 0;
    }
    // With no crossing, poly lies wholly inside or outside, so one point decides inside.
    if (Noise.Inside(ring, poly[0][0], poly[0][1])) return 1;
    // Ring inside poly means poly encloses the ring, which counts as partial, not outside.
    if (!Noise.Inside(poly, ring[0][0], ring[0][1])) return -1;
    return 0;
  }

  // The part of a closed `poly` (last == first) that is inside the closed
  // `ring` (a planar closed Rhino curve in the same plane): the pieces the
  // curves boolean-intersect yields -- several when the boundary crosses the
  // ring more than once (an L-shaped floor against a straight edge).
  // Empty when that fails.
  public static List<Polyline> Clip(IList<double[]> poly, Curve ring, RhinoDoc doc)
  {
    List<Polyline> outs = new List<Polyline>();
    PolylineCurve crv = QuickOut.Ring(poly, 0.0);
    Curve[] cut = null;
    // A thrown boolean is treated like a null result: no pieces.
    try { cut = Curve.CreateBooleanIntersection(crv, ring, doc.ModelAbsoluteTolerance); }
    catch (Exception) { cut = null; }
    if (cut == null) return outs;
    foreach (Curve c in cut)
    {
      Polyline p = QuickOut.Points(c, doc);
      // Fewer than four points, closed, is less than a triangle.
      if (p == null || p.Count < 4) continue;
      if (!p.IsClosed) p.Add(p[0]);
      // Collapsing can drop a piece below four points, so the count is checked again.
      p.CollapseShortSegments(doc.ModelAbsoluteTolerance);
      if (p.Count >= 4) outs.Add(p);
    }
    return outs;
  }

  // A plane-space ring made closed (first point repeated) at z=0 -- the shape
  // plan tools build their outputs as.
  public static Polyline Closed(IList<double[]> ring)
  {
    Polyline outRing = new Polyline(ring.Count + 1);
    foreach (double[] p in ring) outRing.Add(p[0], p[1], 0.0);
    outRing.Add(outRing[0]);
    return outRing;
  }

  public static double Meter(RhinoDoc doc)
  {
    // The length of one metre in model units, e.g. 1000 in millimetres.
    return RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
  }
}

}
