using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Obvitix.Tools.Rhino;

/// <summary>
/// One geometry, reduced to what a gap report needs: its exact pieces, sample
/// points, bounding box, a faceted mesh and whether it is closed.
/// </summary>
sealed class ClearShape
{
	public Point3d? Point;
	public Curve Curve;
	public Brep Brep;
	public Mesh Mesh;
	public Mesh Facets;
	public Point3d[] Cloud;
	public Curve[] Edges;
	public Point3d[] Samples;
	public BoundingBox Box;
	public bool Closed;

	/// <summary>
	/// This caps how many points go into the sample-versus-shape search in Distance, so the cost
	/// stays bounded on dense meshes and clouds.
	/// </summary>
	const int MaxSamples = 4000;

	public static ClearShape Of(GeometryBase g, double tol)
	{
		var s = new ClearShape();
		switch (g)
		{
			case Point p:
				s.Point = p.Location;
				s.Samples = new[] { p.Location };
				break;
			case PointCloud pc:
				// An empty cloud has no point to measure from, so it has no shape.
				if (pc.Count == 0)
					return null;
				s.Cloud = pc.GetPoints();
				s.Samples = Thin(s.Cloud);
				break;
			case Curve c:
				s.Curve = c;
				s.Edges = new[] { c };
				s.Samples = CurveSamples(c, 200).ToArray();
				break;
			case Mesh m:
				s.Mesh = m;
				s.Facets = m;
				s.Closed = m.IsClosed;
				s.Samples = Thin(m.Vertices.ToPoint3dArray());
				break;
			case SubD sd:
			{
				// The SubD is meshed at density 3, and both the closest-point search and the
				// inside test run on that mesh, so results are approximate.
				var sm = Mesh.CreateFromSubD(sd, 3);
				if (sm == null)
					return null;
				s.Mesh = sm;
				s.Facets = sm;
				s.Closed = sd.IsSolid;
				s.Samples = Thin(sm.Vertices.ToPoint3dArray());
				break;
			}
			default:
			{
				// Anything not handled above must become a brep, either as a solid or as a
				// surface; otherwise it has no shape.
				var brep = SolidKit.Of(g) ?? (g is Surface sf ? sf.ToBrep() : null);
				if (brep == null)
					return null;
				s.Brep = brep;
				s.Closed = brep.IsSolid;
				s.Edges = brep.Edges.Select(e => e.DuplicateCurve()).Where(e => e != null).ToArray();
				// The faces are sampled as well as the edges, so two faced surfaces
				// are not measured by their wireframes alone.
				var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
				var all = new Mesh();
				if (meshes != null)
					foreach (var part in meshes)
						all.Append(part);
				// An empty mesh is kept as null so that Crossing never intersects against it.
				s.Facets = all.Vertices.Count > 0 ? all : null;
				var pts = new List<Point3d>();
				if (s.Facets != null)
					pts.AddRange(s.Facets.Vertices.ToPoint3dArray());
				foreach (var edge in s.Edges)
					pts.AddRange(CurveSamples(edge, 16));
				s.Samples = Thin(pts.ToArray());
				break;
			}
		}
		// Every path must leave at least one sample, because Closest and Crossing read Samples[0].
		if (s.Samples == null || s.Samples.Length == 0)
			return null;
		s.Box = g.GetBoundingBox(true);
		// An invalid box (as from some degenerate geometry) is rebuilt from the samples so the
		// box-gap pruning still works.
		if (!s.Box.IsValid)
			s.Box = new BoundingBox(s.Samples);
		return s;
	}


	static IEnumerable<Point3d> CurveSamples(Curve c, int n)
	{
		yield return c.PointAtStart;
		// At least 2 segments are always used; the start and end are yielded again, which only
		// duplicates points.
		var t = c.DivideByCount(Math.Max(2, n), true);
		if (t != null)
			foreach (var u in t)
				yield return c.PointAt(u);
		yield return c.PointAtEnd;
	}

	static Point3d[] Thin(Point3d[] pts)
	{
		if (pts.Length <= MaxSamples)
			return pts;
		// Every N-th one, keeping where they sit; run order is irrelevant to the search.
		double step = pts.Length / (double)MaxSamples;
		var keep = new Point3d[MaxSamples];
		for (int i = 0; i < MaxSamples; i++)
			keep[i] = pts[(int)(i * step)];
		return keep;
	}


	/// <summary>The point of this shape nearest to <paramref name="p"/>, exact where the shape has exact pieces, otherwise the nearest sample.</summary>
	public Point3d Closest(Point3d p)
	{
		if (Point != null)
			return Point.Value;
		if (Curve != null)
		{
			double t;
			// If the projection fails, the first sample is used so a point is still returned.
			return Curve.ClosestPoint(p, out t) ? Curve.PointAt(t) : Samples[0];
		}
		if (Brep != null)
			return Brep.ClosestPoint(p);
		if (Mesh != null)
			return Mesh.ClosestPoint(p);
		var best = Samples[0];
		double bd = double.MaxValue;
		foreach (var q in Cloud ?? Samples)
		{
			double d = q.DistanceToSquared(p);
			if (d < bd)
			{
				bd = d;
				best = q;
			}
		}
		return best;
	}


	public bool Inside(Point3d p, double tol)
	{
		// Open shapes have no inside, and the box test skips the costly containment check for far
		// points.
		if (!Closed || !Box.Contains(p))
			return false;
		return Brep != null ? Brep.IsPointInside(p, tol, false) : Mesh != null && Mesh.IsPointInside(p, tol, false);
	}


	/// <summary>
	/// Meshes and clouds have no exact form here, so they are reached only through Closest and the
	/// samples.
	/// </summary>
	GeometryBase Exact => Brep ?? (GeometryBase)Curve ?? (Point != null ? new Point(Point.Value) : null);


	public static double BoxGap(BoundingBox a, BoundingBox b)
	{
		// Each axis gap is the overlap-free separation, 0 when overlapping; for example, boxes at
		// x 0..1 and 3..4 give dx 2.
		double dx = Math.Max(0, Math.Max(a.Min.X - b.Max.X, b.Min.X - a.Max.X));
		double dy = Math.Max(0, Math.Max(a.Min.Y - b.Max.Y, b.Min.Y - a.Max.Y));
		double dz = Math.Max(0, Math.Max(a.Min.Z - b.Max.Z, b.Min.Z - a.Max.Z));
		return Math.Sqrt(dx * dx + dy * dy + dz * dz);
	}

	static double BoxGap(BoundingBox a, Point3d p) => BoxGap(a, new BoundingBox(p, p));


	/// <summary>The shortest distance between two shapes' geometry, and both closest points.
	/// Pairs farther apart than <paramref name="max"/> give positive infinity; a distance within <paramref name="tol"/> counts as touching and gives 0.</summary>
	public static double Distance(ClearShape a, ClearShape b, double tol, double max, out Point3d pa, out Point3d pb)
	{
		pa = pb = Point3d.Unset;
		// Only a box gap larger than max allows a cheap rejection, because the real distance is
		// never less than the box gap.
		if (BoxGap(a.Box, b.Box) > max)
			return double.PositiveInfinity;
		// Intersections are tried only when the boxes are within tol, since shapes further apart
		// cannot touch.
		if (BoxGap(a.Box, b.Box) <= tol && Crossing(a, b, tol, out var hit))
		{
			pa = pb = hit;
			return 0;
		}

		double best = double.PositiveInfinity;
		var seeds = new List<(double, Point3d, Point3d)>();
		void Keep(Point3d p, Point3d q)
		{
			double d = p.DistanceTo(q);
			seeds.Add((d, p, q));
			if (d < best)
				best = d;
		}
		// Exact closest points between each shape's edges (or point) and the other's
		// exact geometry, then the samples that could still be closer than the best so far.
		ExactSeeds(a, b, false, Keep);
		ExactSeeds(b, a, true, Keep);
		// A sample is worth projecting only if its box distance could still beat the best so far,
		// which prunes most far samples.
		foreach (var p in a.Samples)
			if (BoxGap(b.Box, p) < Math.Min(best, max))
				Keep(p, b.Closest(p));
		foreach (var p in b.Samples)
			if (BoxGap(a.Box, p) < Math.Min(best, max))
				Keep(a.Closest(p), p);
		if (seeds.Count == 0)
			return double.PositiveInfinity;

		// Refine each of the few best seeds by alternating closest points.
		foreach (var seed in seeds.OrderBy(x => x.Item1).Take(6).ToList())
		{
			var p = seed.Item2;
			var q = seed.Item3;
			// At most 30 rounds; it stops early once both points move by less than 1e-9.
			for (int i = 0; i < 30; i++)
			{
				var np = a.Closest(q);
				var nq = b.Closest(np);
				bool same = np.DistanceTo(p) < 1e-9 && nq.DistanceTo(q) < 1e-9;
				p = np; q = nq;
				if (same)
					break;
			}
			// The refined pair is added next to its seed, so refining can never make the result
			// worse.
			Keep(p, q);
		}

		var decisive = seeds.OrderBy(x => x.Item1).First();
		pa = decisive.Item2;
		pb = decisive.Item3;
		if (decisive.Item1 <= tol)
		{
			// A touching result reports the midpoint of the two points as the single contact
			// point.
			pa = pb = 0.5 * (decisive.Item2 + decisive.Item3);
			return 0;
		}
		return decisive.Item1 <= max ? decisive.Item1 : double.PositiveInfinity;
	}


	static void ExactSeeds(ClearShape from, ClearShape to, bool swap, Action<Point3d, Point3d> keep)
	{
		var yours = to.Exact;
		if (from.Point != null)
		{
			var q = to.Closest(from.Point.Value);
			if (swap)
				keep(q, from.Point.Value);
			else
				keep(from.Point.Value, q);
			return;
		}
		if (from.Edges == null || yours == null)
			return;
		var reach = new GeometryBase[] { yours };
		foreach (var edge in from.Edges)
		{
			// A curve's ClosestPoints needs non-point targets here, so a point target uses a plain
			// projection instead.
			if (yours is Point y)
			{
				if (edge.ClosestPoint(y.Location, out double ty))
				{
					var p = edge.PointAt(ty);
					if (swap)
						keep(y.Location, p);
					else
						keep(p, y.Location);
				}
			}
			else if (edge.ClosestPoints(reach, out var p1, out var p2, out _))
			{
				// When swap is set, "from" is shape b, so the points are flipped back into (a, b)
				// order for Keep.
				if (swap)
					keep(p2, p1);
				else
					keep(p1, p2);
			}
		}
	}


	// True intersections are tried between breps, between curves, between a curve
	// and a brep or faceted mesh, and between two faceted meshes. After that a
	// sample inside a closed shape, or a point on the other shape, also counts as
	// crossing. This test only shortcuts the search in Distance, never replaces it.
	static bool Crossing(ClearShape a, ClearShape b, double tol, out Point3d hit)
	{
		hit = Point3d.Unset;
		if (a.Brep != null && b.Brep != null)
		{
			if (Intersection.BrepBrep(a.Brep, b.Brep, tol, out var crv, out var pts))
				if (crv != null && crv.Length > 0)
				{
					hit = crv[0].PointAtStart;
					return true;
				}
				else if (pts != null && pts.Length > 0)
				{
					hit = pts[0];
					return true;
				}
		}
		else if (a.Curve != null && b.Curve != null)
		{
			var x = Intersection.CurveCurve(a.Curve, b.Curve, tol, tol);
			if (x != null && x.Count > 0)
			{
				hit = x[0].PointA;
				return true;
			}
		}
		// A curve against a brep, or against a faceted mesh through its polyline.
		else if (a.Curve != null || b.Curve != null)
		{
			var curve = a.Curve ?? b.Curve;
			var other = a.Curve != null ? b : a;
			if (other.Brep != null && Intersection.CurveBrep(curve, other.Brep, tol, out var icrv, out var ipts))
			{
				if (icrv != null && icrv.Length > 0)
				{
					hit = icrv[0].PointAtStart;
					return true;
				}
				else if (ipts != null && ipts.Length > 0)
				{
					hit = ipts[0];
					return true;
				}
			}
			if (other.Brep == null && other.Facets != null)
			{
				var poly = curve.ToPolyline(tol, RhinoMath.ToRadians(1), 0, 0);
				if (poly != null)
				{
					var pts = Intersection.MeshPolyline(other.Facets, poly, out _);
					if (pts != null && pts.Length > 0)
					{
						hit = pts[0];
						return true;
					}
				}
			}
		}
		// Two faceted shapes: a quick mesh/mesh intersection.
		else if (a.Facets != null && b.Facets != null)
		{
			var lines = Intersection.MeshMeshFast(a.Facets, b.Facets);
			if (lines != null && lines.Length > 0)
			{
				hit = lines[0].From;
				return true;
			}
		}
		// Only the first sample is tested for containment, so a shape that is partly inside can be
		// missed here; Distance still measures it.
		if (b.Closed && b.Inside(a.Samples[0], tol))
		{
			hit = a.Samples[0];
			return true;
		}
		if (a.Closed && a.Inside(b.Samples[0], tol))
		{
			hit = b.Samples[0];
			return true;
		}
		if (a.Point != null && b.Closest(a.Point.Value).DistanceTo(a.Point.Value) <= tol)
		{
			hit = a.Point.Value;
			return true;
		}
		if (b.Point != null && a.Closest(b.Point.Value).DistanceTo(b.Point.Value) <= tol)
		{
			hit = b.Point.Value;
			return true;
		}
		return false;
	}
}
