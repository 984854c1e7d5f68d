using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
	/// <summary>Pair: mirrors what is picked across a plane, then makes the two halves into one object.</summary>
	/// <remarks>
	/// Approach: the faces of the two sides that lie on the mirror plane are dropped and the faces that
	///   meet across it are merged; if that fails, a solid is unioned with its copy and an open brep is
	///   joined with it. If nothing joins, the object gets a mirrored copy beside it (counted in the summary).
	/// Effect: a picked pair becomes one polysurface/mesh/curve/SubD where it can be joined.
	/// </remarks>
	[Guid("4b8e2f61-7c3a-4d95-a1e8-2f6b9c0d3e57")]
	public sealed class PairCommand : Command
	{
		public override string EnglishName => "Pair";

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			if (!Trial.Allow(doc))
				return Result.Cancel;

			PairSettings set = PairSettings.Current;
			RhinoObject[] picked = Mover.Pick(Lang.T("対にする半分を選択", "Half to pair"), false, out _, EnglishName, mode);
			if (picked == null)
				return Result.Cancel;

			BoundingBox box = Mover.Box(picked);
			if (!box.IsValid)
				return Result.Nothing;

			Plane plane;
			while (true)
			{
				var gp = new GetPoint();
				gp.SetCommandPrompt(string.Format(Lang.T("鏡映面の始点 (Enter = {1} の {0} 平面)", "Start of mirror plane (Enter = {0} plane at {1})"), Name(set.Axis), set.Ats()));
				gp.AcceptNothing(true);
				int axes = gp.AddOptionList("Axis", PairSettings.Axes, set.Axis);
				int ats = gp.AddOptionList("At", PairSettings.Ats, set.At);
				SettingsOption.Add(gp);
				GetResult waited = gp.Get();
				if (waited == GetResult.Option)
				{
					// A picked settings option is handled there and the prompt is asked again.
					if (SettingsOption.Picked(gp, EnglishName, mode))
						continue;
					if (gp.OptionIndex() == axes)
						set.Axis = gp.Option().CurrentListOptionIndex;
					if (gp.OptionIndex() == ats)
						set.At = gp.Option().CurrentListOptionIndex;
					// Values are cleaned before saving so a bad index never reaches Name or
					// AutoPlane.
					set.Clean();
					set.Save();
					continue;
				}
				if (waited == GetResult.Nothing)
				{
					plane = AutoPlane(box, set);
					break;
				}
				if (waited != GetResult.Point)
					return Result.Cancel;

				// two clicks: the plane holds the line between them and the construction plane's Z
				Point3d start = gp.Point();
				RhinoView view = gp.View();
				Vector3d zed = view == null ? Vector3d.ZAxis : view.ActiveViewport.ConstructionPlane().ZAxis;
				var end = new GetPoint();
				end.SetCommandPrompt(Lang.T("鏡映面の終点", "End of mirror plane"));
				end.SetBasePoint(start, true);
				end.DrawLineFromPoint(start, true);
				if (end.Get() != GetResult.Point)
					return Result.Cancel;
				// The normal is perpendicular to both the clicked line and the view's Z, so the
				// plane stands upright on the construction plane through the two points.
				Vector3d normal = Vector3d.CrossProduct(end.Point() - start, zed);
				// Two coincident points, or a line parallel to the view Z, give a zero normal that
				// cannot be unitized.
				if (!normal.Unitize())
				{
					RhinoApp.WriteLine(Lang.T("Pair: その点では平面にならない", "Pair: those points give no plane"));
					return Result.Nothing;
				}
				plane = new Plane(start, normal);
				break;
			}

			Transform mirror = Transform.Mirror(plane);
			double tol = doc.ModelAbsoluteTolerance;
			int joined = 0, paired = 0;
			var kept = new List<Guid>();
			var pieces = new List<GeometryBase>();   // joined pieces, or null when refused
			bool stopped = false;

			double ang = doc.ModelAngleToleranceRadians;
			// Cancelling stops before any document change, as the pieces are only put back after
			// the loop ends.
			using (var progress = Progress.Start("Pair", picked.Count(), true))
			{
				// the boolean union and the seam stitching are the slow half; off the UI thread
				foreach (RhinoObject rhino in picked)
				{
					progress.Step(1);
					if (progress.Cancelled)
					{
						stopped = true;
						break;
					}
					// Join works on a duplicate, so the document object is unchanged until Put
					// replaces it.
					GeometryBase copy = rhino.Geometry.Duplicate();
					if (!progress.Await(ct => Join(copy, mirror, plane, tol, ang), out GeometryBase joinedPiece))
					{
						stopped = true;
						break;
					}
					pieces.Add(joinedPiece);
				}
			}
			if (stopped)
				return Progress.CancelResult("Pair");

			doc.Objects.UnselectAll();
			int i = 0;
			foreach (RhinoObject rhino in picked)
			{
				// pieces lines up with picked by index; a null entry means the join was refused.
				GeometryBase piece = pieces[i++];
				if (piece != null && Put(doc, rhino.Id, piece))
				{
					joined++;
					kept.Add(rhino.Id);
					continue;
				}
				// When the join is refused or the replace fails, a mirrored copy is added and both
				// are selected and counted as paired.
				Guid copy = doc.Objects.Transform(rhino.Id, mirror, false);
				if (copy != Guid.Empty)
				{
					paired++;
					kept.Add(rhino.Id);
					kept.Add(copy);
				}
			}
			foreach (Guid id in kept)
				doc.Objects.Select(id);
			doc.Views.Redraw();
			RhinoApp.WriteLine(Lang.T("Pair: {0} 個を一体に結合、{1} 個は鏡映コピーを横に (結合しない)", "Pair: {0} joined into one, {1} with a mirrored copy beside (did not join)"), joined, paired);
			return joined + paired > 0 ? Result.Success : Result.Nothing;
		}

		/// <summary>Puts the joined piece back, keeping the kind of geometry it had.</summary>
		private static bool Put(RhinoDoc doc, Guid id, GeometryBase g)
		{
			switch (g)
			{
				case Brep brep: return doc.Objects.Replace(id, brep);
				// PolylineCurve is matched before Curve so a polyline is replaced as a polyline.
				case PolylineCurve poly: return doc.Objects.Replace(id, poly);
				case Curve curve: return doc.Objects.Replace(id, curve);
				case Mesh mesh: return doc.Objects.Replace(id, mesh);
				case SubD sub: return doc.Objects.Replace(id, sub);
			}
			return false;
		}

		/// <summary>
		/// Axis 0 mirrors in YZ (flips X), 1 in ZX and 2 in XY, matching the settings page.
		/// </summary>
		private static string Name(int axis) => axis == 0 ? "YZ" : axis == 1 ? "ZX" : "XY";

		/// <summary>The mirror plane at the bounding box, normal along the settings' axis.</summary>
		private static Plane AutoPlane(BoundingBox box, PairSettings set)
		{
			Vector3d normal = set.Axis == 0 ? Vector3d.XAxis : set.Axis == 1 ? Vector3d.YAxis : Vector3d.ZAxis;
			// At 0 and 1 put the plane through the box's min or max corner; any other value goes
			// through the world origin.
			Point3d at = set.At == 0 ? box.Min : set.At == 1 ? box.Max : Point3d.Origin;
			return new Plane(at, normal);
		}

		/// <summary>The piece and its mirrored copy as one object, or null when it should be left in two.</summary>
		private static GeometryBase Join(GeometryBase g, Transform mirror, Plane plane, double tol, double ang)
		{
			try
			{
				// Any geometry type not listed here returns null and so gets a mirrored copy.
				switch (g)
				{
					case Extrusion extrusion:
						return JoinBrep(extrusion.ToBrep(), mirror, plane, tol, ang);
					case Brep brep:
						return JoinBrep(brep, mirror, plane, tol, ang);
					case Curve curve:
						return JoinCurve(curve, mirror, tol, ang);
					case Mesh mesh:
						return JoinMesh(mesh, mirror, plane, tol);
					case SubD sub:
						SubD other = (SubD)sub.Duplicate();
						if (!other.Transform(mirror))
							return null;
						SubD[] subJoined = SubD.JoinSubDs(new[] { sub, other }, tol, false, true);
						return subJoined != null && subJoined.Length == 1 ? subJoined[0] : null;
				}
			}
			catch (Exception)
			{
			}
			return null;
		}

		private static Brep JoinBrep(Brep b, Transform mirror, Plane plane, double tol, double ang)
		{
			if (b == null)
				return null;
			Brep m = b.DuplicateBrep();
			if (!m.Transform(mirror))
				return null;
			// Mirroring reverses handedness, so the copy's normals are set to match the original's
			// before any join; otherwise the join can give inconsistent faces.
			Orient(b, m, mirror);

			// the faces lying in the mirror plane are taken out first, so the two sides meet along open edges
			Brep fb = WithoutPlaneFaces(b, plane, tol);
			Brep mb = WithoutPlaneFaces(m, plane, tol);
			Brep[] joined = null;
			if (fb != null && mb != null)
			{
				Brep whole = Merge(fb, mb, mirror, plane, tol, ang);
				// A solid must stay solid: a merge that leaves a gap is refused and the plain join
				// of the two open halves is tried instead.
				if (whole != null && (!b.IsSolid || whole.IsSolid))
					joined = new[] { whole };
				else
					joined = Brep.JoinBreps(new[] { fb, mb }, tol);
			}
			if (joined != null && joined.Length == 1 && (!b.IsSolid || joined[0].IsSolid))
			{
				// coplanar faces meeting at the seam become one face
				Brep merged = joined[0];
				merged.MergeCoplanarFaces(tol);
				// A merged solid can come out pointing inward; flipping keeps its normals outward.
				if (merged.IsSolid && merged.SolidOrientation == BrepSolidOrientation.Inward)
					merged.Flip();
				return merged;
			}
			if (b.IsSolid)
			{
				Brep[] solid = Brep.CreateBooleanUnion(new[] { b, m }, tol);
				if (solid != null && solid.Length == 1)
				{
					solid[0].MergeCoplanarFaces(tol);
					return solid[0];
				}
				return null;
			}
			Brep[] surface = Brep.JoinBreps(new[] { b, m }, tol);
			if (surface != null && surface.Length == 1)
			{
				surface[0].MergeCoplanarFaces(tol);
				return surface[0];
			}
			return null;
		}

		/// <summary>One brep from the two sides once their faces across the mirror plane have been merged.</summary>
		/// <remarks>
		/// Approach: each face of the original that has an edge in the mirror plane is paired with its
		///   mirror image in the copy; untrimmed pairs are merged with MergeSurfaces, trimmed ones through
		///   <see cref="MergeTrimmed"/>. Faces that cannot be merged are kept as they are.
		/// Effect: the result is joined into a single brep; null when no face pair merged or the join
		///   does not give one brep.
		/// </remarks>
		private static Brep Merge(Brep a, Brep m, Transform mirror, Plane plane, double tol, double ang)
		{
			var faces = new List<Brep>();
			var used = new HashSet<int>();
			foreach (BrepFace face in a.Faces)
			{
				Brep part = face.DuplicateFace(false);
				if (part == null)
					continue;
				if (!OnPlane(a, face, plane, tol))
				{
					faces.Add(part);
					continue;
				}
				int image = Image(face, m, mirror, tol);
				// Each face of the copy pairs with one face of the original only; a face already
				// taken is kept unmerged rather than merged twice.
				if (image < 0 || used.Contains(image))
				{
					faces.Add(part);
					continue;
				}
				Brep other = m.Faces[image].DuplicateFace(false);
				Brep joined = other == null
					? null
					: part.IsSurface && other.IsSurface
						? Brep.MergeSurfaces(part, other, tol, ang, Point2d.Unset, Point2d.Unset, 1.0, false)
						: MergeTrimmed(face, m.Faces[image], part, other, plane, tol, ang);
				if (joined == null)
				{
					faces.Add(part);
					continue;
				}
				faces.Add(joined);
				used.Add(image);
			}
			// Without a single merged pair the result would only repeat Brep.JoinBreps, so the
			// caller falls back to that itself.
			if (used.Count == 0)
				return null;                // no face pair merged
			foreach (BrepFace face in m.Faces)
			{
				if (!used.Contains(face.FaceIndex))
					faces.Add(face.DuplicateFace(false));
			}
			Brep[] whole = Brep.JoinBreps(faces, tol);
			return whole != null && whole.Length == 1 ? whole[0] : null;
		}

		/// <summary>
		/// Merges two trimmed faces whose surfaces join along a boundary lying in the mirror plane.
		/// </summary>
		private static Brep MergeTrimmed(BrepFace f, BrepFace g, Brep fb, Brep gb, Plane plane, double tol, double ang)
		{
			Surface fs = f.UnderlyingSurface();
			Surface gs = g.UnderlyingSurface();
			if (fs == null || gs == null || !SurfaceEdgeOnPlane(fs, plane, tol))
				return null;
			Brep joined = Brep.MergeSurfaces(fs.ToBrep(), gs.ToBrep(), tol, ang, Point2d.Unset, Point2d.Unset, 1.0, false);
			if (joined == null || joined.Faces.Count != 1)
				return null;

			var cuts = new List<Curve>();
			foreach (Brep source in new[] { fb, gb })
			{
				foreach (BrepEdge edge in source.Edges)
				{
					// Edges lying in the mirror plane are the seam being removed; every other edge
					// is a trim to cut back into the merged face.
					if (Math.Abs(plane.DistanceTo(edge.PointAtStart)) <= tol &&
						Math.Abs(plane.DistanceTo(edge.PointAtEnd)) <= tol &&
						Math.Abs(plane.DistanceTo(edge.PointAt(edge.Domain.Mid))) <= tol)
						continue;
					cuts.Add(edge.DuplicateCurve());
				}
			}
			if (cuts.Count == 0)
				return joined;

			Brep split = joined.Faces[0].Split(cuts, tol);
			if (split == null)
				return null;
			Brep result = null;
			foreach (BrepFace part in split.Faces)
			{
				Brep piece = part.DuplicateFace(false);
				AreaMassProperties area = AreaMassProperties.Compute(piece);
				if (area != null)
				{
					Point3d center = piece.ClosestPoint(area.Centroid);
					if (fb.ClosestPoint(center).DistanceTo(center) <= tol ||
						gb.ClosestPoint(center).DistanceTo(center) <= tol)
					{
						// The split must leave exactly one piece lying on the two trimmed faces; a
						// second match means the trims did not close, so the merge is refused.
						if (result != null)
							return null;
						result = piece;
					}
				}
			}
			return result;
		}

		private static bool SurfaceEdgeOnPlane(Surface s, Plane plane, double tol)
		{
			Interval u = s.Domain(0);
			Interval v = s.Domain(1);
			Curve[] boundaries =
			{
				s.IsoCurve(0, v.Min),
				s.IsoCurve(0, v.Max),
				s.IsoCurve(1, u.Min),
				s.IsoCurve(1, u.Max)
			};
			foreach (Curve boundary in boundaries)
			{
				if (boundary == null)
					continue;
				if (Math.Abs(plane.DistanceTo(boundary.PointAtStart)) <= tol &&
					Math.Abs(plane.DistanceTo(boundary.PointAtEnd)) <= tol &&
					Math.Abs(plane.DistanceTo(boundary.PointAt(boundary.Domain.Mid))) <= tol)
					return true;
			}
			return false;
		}

		/// <summary>True when one of the face's edges lies in the mirror plane (its ends and its middle).</summary>
		private static bool OnPlane(Brep b, BrepFace f, Plane plane, double tol)
		{
			foreach (int i in f.AdjacentEdges())
			{
				BrepEdge edge = b.Edges[i];
				if (Math.Abs(plane.DistanceTo(edge.PointAtStart)) <= tol && Math.Abs(plane.DistanceTo(edge.PointAtEnd)) <= tol &&
					Math.Abs(plane.DistanceTo(edge.PointAt(edge.Domain.Mid))) <= tol)
					return true;
			}
			return false;
		}

		/// <summary>The face of <paramref name="m"/> closest to the mirrored middle of the face, within ten times the tolerance; -1 when none.</summary>
		private static int Image(BrepFace f, Brep m, Transform mirror, double tol)
		{
			Point3d center = f.PointAt(f.Domain(0).Mid, f.Domain(1).Mid);
			center.Transform(mirror);
			int result = -1;
			// Faces further than ten tolerances from the mirrored middle are not taken as its
			// image; with tol 0.01 the limit is 0.1.
			double best = 10.0 * tol;
			foreach (BrepFace g in m.Faces)
			{
				if (!g.ClosestPoint(center, out double u, out double v))
					continue;
				double d = center.DistanceTo(g.PointAt(u, v));
				if (d < best)
				{
					best = d;
					result = g.FaceIndex;
				}
			}
			return result;
		}

		/// <summary>The brep with its planar faces that lie in the mirror plane taken out.</summary>
		/// <remarks>
		/// Returns the brep itself when it is open and has no such face, and null when it is a solid
		/// with no such face or when every face lies in the plane.
		/// </remarks>
		private static Brep WithoutPlaneFaces(Brep b, Plane plane, double tol)
		{
			var drop = new List<int>();
			foreach (BrepFace face in b.Faces)
			{
				if (!face.IsPlanar(tol))
					continue;
				// The bounding-box corners test fits a face aligned with the plane; the vertex
				// test catches trimmed or slanted boxes whose corners leave the plane.
				bool inPlane = face.GetBoundingBox(false).GetCorners().All(p => Math.Abs(plane.DistanceTo(p)) <= tol) ||
					face.DuplicateFace(false).Vertices.All(v => Math.Abs(plane.DistanceTo(v.Location)) <= tol);
				Point3d center = face.PointAt(face.Domain(0).Mid, face.Domain(1).Mid);
				// The middle point guards against a face whose outline is in the plane while its
				// surface bows out of it.
				if (inPlane && Math.Abs(plane.DistanceTo(center)) <= tol)
					drop.Add(face.FaceIndex);
			}
			if (drop.Count == 0)
				return b.IsSolid ? null : b;
			if (drop.Count == b.Faces.Count)
				return null;
			Brep result = b.DuplicateBrep();
			// Faces are removed from the highest index down so the indices still to remove stay
			// valid.
			foreach (int i in drop.OrderByDescending(i => i))
				result.Faces.RemoveAt(i);
			result.Compact();
			return result;
		}

		/// <summary>Flips the mirror copy so its orientation agrees with the original's; a solid copy is turned outward.</summary>
		private static void Orient(Brep a, Brep m, Transform mirror)
		{
			if (m.IsSolid)
			{
				if (m.SolidOrientation == BrepSolidOrientation.Inward)
					m.Flip();
				return;
			}

			// compare the normal at the middle of the first face with the copy's at its image
			BrepFace fa = a.Faces[0];
			double u = fa.Domain(0).Mid, v = fa.Domain(1).Mid;
			Point3d p = fa.PointAt(u, v);
			// A reversed face shows the opposite side, so the normal is negated to give the brep's
			// outward sense before it is compared.
			Vector3d n = fa.NormalAt(u, v); if (fa.OrientationIsReversed) n = -n;
			p.Transform(mirror);
			n.Transform(mirror);

			BrepFace fm = m.Faces[0];
			if (!fm.ClosestPoint(p, out double s, out double t))
				return;
			Vector3d nm = fm.NormalAt(s, t); if (fm.OrientationIsReversed) nm = -nm;
			// A negative dot product means the copy faces the opposite way from the original's
			// mirrored normal.
			if (nm * n < 0)
				m.Flip();
		}

		private static Curve JoinCurve(Curve c, Transform mirror, double tol, double ang)
		{
			// a closed curve has no open end to join its copy at
			if (c.IsClosed)
				return null;
			Curve other = c.DuplicateCurve();
			if (!other.Transform(mirror))
				return null;
			Curve[] joined = Curve.JoinCurves(new[] { c, other }, tol);
			if (joined == null || joined.Length != 1)
				return null;
			Curve result = joined[0];

			// a polyline stays a polyline: short segments are dropped and collinear ones merged
			if (c.TryGetPolyline(out Polyline a) && result.TryGetPolyline(out Polyline poly))
			{
				poly.DeleteShortSegments(tol);
				poly.MergeColinearSegments(ang, true);
				return new PolylineCurve(poly);
			}

			NurbsCurve nurbs = result.ToNurbsCurve();
			return nurbs ?? result;
		}

		/// <summary>
		/// The mesh joined with its mirrored copy, the copy's normals flipped to agree with the original's.
		/// </summary>
		/// <remarks>
		/// Refuses when nothing of the mesh is at the mirror plane: then there is nothing to join to
		/// and the two are left as mirrored copies.
		/// </remarks>
		private static Mesh JoinMesh(Mesh mesh, Transform mirror, Plane plane, double tol)
		{
			Mesh mirrored = mesh.DuplicateMesh();
			if (!mirrored.Transform(mirror))
				return null;

			// the copy's faces point the way the original's mirrored normals do
			if (mesh.Faces.Count > 0)
			{
				mesh.FaceNormals.ComputeFaceNormals();
				mirrored.FaceNormals.ComputeFaceNormals();
				Vector3d a = mesh.FaceNormals[0];
				a.Transform(mirror);
				// Only the first face is compared; the whole copy is flipped on that one sign.
				if ((Vector3d)mirrored.FaceNormals[0] * a < 0)
					mirrored.Flip(true, true, true);
			}

			bool touching = false;
			foreach (Point3f v in mesh.Vertices)
			{
				// A mesh with no vertex within tol of the plane cannot weld to its copy.
				if (Math.Abs(plane.DistanceTo(v)) <= tol) { touching = true; break; }
			}
			if (!touching)
				return null;

			Mesh result = mesh.DuplicateMesh();
			result.Append(mirrored);
			// Coincident seam vertices become one; the weld at pi then smooths normals over every
			// edge.
			result.Vertices.CombineIdentical(true, true);
			result.Weld(Math.PI);
			result.Normals.ComputeNormals();
			result.Compact();
			return result;
		}
	}
}
