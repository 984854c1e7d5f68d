/*
 * Reports whether a set of picked bodies stands on its supports by comparing their combined
 * centroid with the convex hull of their contact points. RunCommand picks the bodies and optional
 * supports and resolves the weighting mode. It then sums each body's weight and centroid through
 * Measure. Contact points come either from a ground plane at the lowest point, using samples plus
 * Section cuts, or from proximity to the supports. Margin turns hull and centroid into a signed
 * distance. The centroid, plumb line, hull and a text dot are added to a dedicated layer that is
 * cleared first on each run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Balance. 本体が支えのうえに自立しているかを、視認ではなく数値で返す。
    /// 本体の重心を体積・面積・長さのいずれかで重み付けして求め、
    /// 支え (選ばなければ最下点の下の地面) との接点の凸包と比べる。
    /// 重心から凸包の縁までの余裕が正なら立っていて、負なら倒れる量。
    /// </summary>
    [System.Runtime.InteropServices.Guid("2b8f6c04-e5d9-4a31-9c7b-d05a3e18f6b2")]
    public sealed class BalanceCommand : Command
    {
        public override string EnglishName { get { return "Balance"; } }

        /// <summary>
        /// True only for closed meshes and solid SubD, Brep or Extrusion geometry; any other type,
        /// including curves and surfaces, counts as open, so volume weighting rejects it.
        /// </summary>
        static bool Solid(GeometryBase g)
        {
            if (g is Mesh m) return m.IsClosed;
            if (g is SubD d) return d.IsSolid;
            if (g is Brep b) return b.IsSolid;
            if (g is Extrusion x) return x.IsSolid;
            return false;
        }

        const string LayerName = "○Balance";
        static readonly Color LayerColor = Color.FromArgb(0, 170, 120);
        const ObjectType Kinds = ObjectType.Brep | ObjectType.Extrusion | ObjectType.Mesh | ObjectType.Surface
            | ObjectType.SubD | ObjectType.Curve;

        /// <summary>
        /// Gives the weight and centroid of one object for mode by: 1 is volume, 2 is area and any
        /// other value is curve length. SubD becomes a Brep for volume and a level-3 mesh
        /// otherwise, while extrusions (capped) and surfaces become Breps, so every mass call sees
        /// only Mesh, Brep or Curve. Returns false when the geometry has no measure in that mode,
        /// which the caller counts as skipped.
        /// </summary>
        static bool Measure(GeometryBase g, int by, out double w, out Point3d c)
        {
            w = 0; c = Point3d.Unset;
            if (g is SubD d) g = by == 1 ? (GeometryBase)d.ToBrep(SubDToBrepOptions.Default) : Mesh.CreateFromSubD(d, 3);
            if (g is Extrusion x) g = x.ToBrep(true);
            else if (g is Surface su) g = su.ToBrep();
            if (g == null) return false;
            switch (by)
            {
                case 1:
                {
                    if (!Solid(g)) return false;                              // 中身の無いものに量はない
                    // Solid has already ruled out curves and open shapes, so anything that is not
                    // a mesh here is a Brep and the cast holds.
                    var v = g is Mesh m ? VolumeMassProperties.Compute(m) : VolumeMassProperties.Compute((Brep)g);
                    if (v == null) return false;
                    w = Math.Abs(v.Volume); c = v.Centroid; break;
                }
                case 2:
                {
                    AreaMassProperties a = null;
                    // Curves match neither branch, so a is left null and area mode rejects them.
                    if (g is Mesh m) a = AreaMassProperties.Compute(m);
                    else if (g is Brep b) a = AreaMassProperties.Compute(b);
                    if (a == null) return false;
                    w = Math.Abs(a.Area); c = a.Centroid; break;
                }
                default:
                {
                    if (!(g is Curve cv)) return false;
                    var l = LengthMassProperties.Compute(cv);
                    if (l == null) return false;
                    w = l.Length; c = l.Centroid; break;
                }
            }
            // A zero or negative weight, or an unset centroid, is refused so that it cannot pull
            // the weighted mean.
            return w > 0 && c.IsValid;
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Every prompt, option and the final save of settings happen inside this loop. An
            // option pick changes a setting, saves it and re-prompts; only an object pick leaves
            // the loop.
            if (!Trial.Allow(doc)) return Result.Cancel;
            var settings = BalanceSettings.Current;
            var tol = doc.ModelAbsoluteTolerance;
            RhinoObject[] objs;
            var go = new GetObject();
            go.SetCommandPrompt(Kit.Lang.T("バランスを見るオブジェクトを選択", "Objects to balance"));
            go.GeometryFilter = Kinds;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            Picks.Keep(go);
            for (;;)
            {
                go.ClearCommandOptions();
                int byIdx = go.AddOptionList("By", BalanceSettings.Bys, settings.By);
                var tch = new OptionDouble(settings.Touch, 0, 1e12);
                go.AddOptionDouble("Touch", ref tch,
                    Kit.Lang.T("接触とみなす距離 (0 = 許容差の10倍)", "contact reach (0 = 10x tolerance)"));
                SettingsOption.Add(go);
                var rc = go.GetMultiple(1, 0);
                // Read after every prompt, whatever was picked, so a Touch edited during an option
                // round is not lost.
                settings.Touch = tch.CurrentValue;
                if (rc == GetResult.Option)
                {
                    if (go.OptionIndex() == byIdx) settings.By = go.Option().CurrentListOptionIndex;
                    settings.Clean(); settings.Save();
                    SettingsOption.Picked(go, EnglishName, mode);
                    Picks.Option(go);
                    continue;
                }
                settings.Clean(); settings.Save();
                if (rc != GetResult.Object) { Picks.Release(go); return Result.Cancel; }
                // Objects on the output layer are dropped so markers from an earlier run are not
                // weighed as part of the body.
                objs = go.Objects().Select(o => o.Object())
                    .Where(o => o != null && !AnalysisKit.OnLayer(doc, o, LayerName)).Distinct().ToArray();
                break;
            }
            Picks.Release(go);
            if (objs.Length == 0) return Result.Nothing;

            // 支え。選ばなければ最下点の下の地面に載せる。
            var gs = new GetObject();
            gs.SetCommandPrompt(Kit.Lang.T("載せる支えのオブジェクトを選択 (Enter = 最下点の下の地面)",
                "Supports it rests on (Enter = the ground under its lowest points)"));
            gs.GeometryFilter = Kinds | ObjectType.Point;
            gs.EnablePreSelect(false, true);
            gs.DeselectAllBeforePostSelect = false;
            gs.SubObjectSelect = false;
            gs.AcceptNothing(true);
            var chosen = new HashSet<Guid>(objs.Select(o => o.Id));
            // A body cannot also be its own support, because ids picked in the first prompt are
            // filtered out here.
            gs.SetCustomGeometryFilter((o, g, ci) => !chosen.Contains(o.Id));
            RhinoObject[] supports;
            var sr = gs.GetMultiple(1, 0);
            if (sr == GetResult.Nothing) supports = new RhinoObject[0];
            else if (sr == GetResult.Object)
                supports = gs.Objects().Select(o => o.Object()).Where(o => o != null).ToArray();
            else return Result.Cancel;

            // Touch 0 means ten times the model tolerance; with a tolerance of 0.01 the contact
            // reach is 0.1.
            double touch = settings.Touch > 0 ? settings.Touch : 10 * tol;
            int by = settings.By;
            // Automatic mode weights by volume if any body is solid, else by area if any body is
            // not a curve, else by length. Bodies that do not fit the chosen mode are counted as
            // skipped.
            if (by == 0)
                by = objs.Any(o => Solid(o.Geometry)) ? 1 : objs.Any(o => !(o.Geometry is Curve)) ? 2 : 3;

            double total = 0;
            var moment = Vector3d.Zero;
            int skipped = 0;

            // The step count of twice the number of bodies covers one Measure and one ClearShape
            // call per body. The later loops call Step(0), which adds nothing to that count.
            using (var prog = Progress.Start("Balance", 2 * objs.Length, true))
            {
                foreach (var o in objs)
                {
                    prog.Step(1);
                    if (prog.Cancelled) return Progress.CancelResult("Balance");
                    if (!Measure(o.Geometry, by, out var weight, out var centroid)) skipped++;
                    else
                    {
                        total += weight;
                        moment += weight * (Vector3d)centroid;
                    }
                }
                if (total <= 0)
                {
                    RhinoApp.WriteLine(Kit.Lang.T("Balance: {0} を持つものがない", "Balance: nothing has a {0}"),
                        BalanceSettings.Bys[by].ToLowerInvariant());
                    return Result.Nothing;
                }
                // Weighted mean of the centroids. For example, a volume of 2 at x 0 and a volume
                // of 6 at x 4 give a moment of 24 over a total of 8, so the centre is at x 3.
                var center = (Point3d)(moment / total);

                // Sample shapes of the bodies are built once and reused by both the ground branch
                // and the support branch.
                var props = objs.TakeWhile(_ => !prog.Cancelled)
                    .Select(o => { prog.Step(1); return ClearShape.Of(o.Geometry, tol); })
                    .Where(s => s != null).ToList();
                if (prog.Cancelled) return Progress.CancelResult("Balance");

                var foot = new List<Point3d>();                                // 接点の集合

                if (supports.Length == 0)
                {
                    // 地面。最下点の高さから Touch 以内を接点とみなす。
                    double bottom = double.MaxValue;

                    foreach (var o in objs)
                    {
                        // Only the bounding boxes set the ground height, and a box that is not
                        // valid is left out of the minimum.
                        var bb = o.Geometry.GetBoundingBox(true);
                        if (bb.IsValid) bottom = Math.Min(bottom, bb.Min.Z);
                    }

                    foreach (var s in props)
                        foreach (var p in s.Samples)
                            if (p.Z <= bottom + touch) foot.Add(p);

                    // Cutting the bodies at bottom plus Touch adds the outline of a flat base that
                    // samples alone can miss.
                    var upper = new Plane(new Point3d(0, 0, bottom + touch), Vector3d.ZAxis);

                    foreach (var o in objs)
                    {
                        prog.Step(0);
                        if (prog.Cancelled) return Progress.CancelResult("Balance");
                        foot.AddRange(Section(o.Geometry, upper, tol));
                    }

                    // If neither samples nor cuts produced a point, each body whose box reaches
                    // the ground band contributes the point below its box centre.
                    if (foot.Count == 0)
                        foreach (var o in objs)
                        {
                            var bb = o.Geometry.GetBoundingBox(true);
                            if (bb.IsValid && bb.Min.Z <= bottom + touch)
                                foot.Add(new Point3d(bb.Center.X, bb.Center.Y, bb.Min.Z));
                        }
                }
                else
                {
                    // 支え。本体と支えが Touch 以内で触れる点を集める。
                    var shapes = supports.TakeWhile(_ => !prog.Cancelled)
                        .Select(o => { prog.Step(0); return ClearShape.Of(o.Geometry, tol); })
                        .Where(s => s != null).ToList();
                    if (prog.Cancelled) return Progress.CancelResult("Balance");

                    foreach (var a in shapes)
                    {
                        // Support box grown by Touch, so body samples just outside the support's
                        // bounds still qualify.
                        var box = a.Box; box.Inflate(touch);

                        foreach (var b in props)
                        {
                            prog.Step(0);
                            if (prog.Cancelled) return Progress.CancelResult("Balance");
                            // Pairs whose boxes are farther apart than Touch cannot touch and are
                            // skipped before any per-point tests.
                            if (ClearShape.BoxGap(b.Box, a.Box) > touch) continue;
                            foreach (var p in b.Samples)
                                if (box.Contains(p) && a.Closest(p).DistanceTo(p) <= touch) foot.Add(p);
                            var inner = b.Box; inner.Inflate(touch);
                            foreach (var p in a.Samples)
                                if (inner.Contains(p) && b.Closest(p).DistanceTo(p) <= touch) foot.Add(p);
                            // The nearest point between body and support is added as well, which
                            // covers contacts lying between samples.
                            if (ClearShape.Distance(b, a, tol, touch, out var near, out var there) <= touch
                                && near.IsValid) foot.Add(near);
                        }
                    }
                }

                if (foot.Count == 0)
                {
                    RhinoApp.WriteLine(Kit.Lang.T("Balance: {0} (Touch) 以内で支えのオブジェクトに触れるものがない",
                        "Balance: nothing touches the supports within {0} (Touch)"), AnalysisKit.Fmt(doc, touch));
                    return Result.Nothing;
                }

                // 余裕は重心と接点の凸包の縁との距離。内側なら正、外側なら負。
                double floor = foot.Min(p => p.Z);
                var shown = HullCore.Hull(foot.Select(p => new[] { p.X, p.Y }));
                double margin = Margin(shown, center.X, center.Y, tol);
                // Zero margin counts as standing, so a centroid exactly on the hull edge reads as
                // stands.
                string word = margin >= 0
                    ? string.Format(Kit.Lang.T("自立、余裕 {0}", "stands, margin {0}"), AnalysisKit.Fmt(doc, margin))
                    : string.Format(Kit.Lang.T("転倒、{0} はみ出し", "tips over, off by {0}"), AnalysisKit.Fmt(doc, -margin));

                // The progress bar is closed here, before the document is changed for the output.
                prog.Dispose();
                doc.Objects.UnselectAll();
                AnalysisKit.Clear(doc, LayerName);
                int idx = QuickOut.LayerIndex(doc, LayerName, LayerColor);
                var attr = AnalysisKit.Tagged(doc, idx, EnglishName);

                Point3d shade = new Point3d(center.X, center.Y, floor);
                doc.Objects.AddPoint(center, attr);
                // The plumb line from the centroid down to the contact level is drawn only when it
                // is longer than the tolerance.
                if (center.DistanceTo(shade) > tol) doc.Objects.AddLine(center, shade, attr);
                // A hull of three or more points is drawn as a closed ring, two points as a
                // segment, and a single point gets only the dot.
                if (shown.Count >= 3) doc.Objects.AddCurve(QuickOut.Ring(shown, floor), attr);
                else if (shown.Count == 2)
                    doc.Objects.AddLine(new Point3d(shown[0][0], shown[0][1], floor),
                        new Point3d(shown[1][0], shown[1][1], floor), attr);
                doc.Objects.AddTextDot(word, shade, QuickOut.Attr(doc, idx));

                doc.Views.Redraw();
                RhinoApp.WriteLine(string.Format(Kit.Lang.T("Balance: {0} ({1} 基準、接点 {2} 個{3}) -> {4}",
                    "Balance: {0} (by {1}, {2} contact point(s){3}) -> {4}"),
                    word, BalanceSettings.Bys[by].ToLowerInvariant(), foot.Count,
                    skipped > 0 ? string.Format(Kit.Lang.T("、{0} 個は無視", ", {0} object(s) ignored"), skipped)
                        : "", LayerName));
                return Result.Success;
            }
        }

        /// <summary>
        /// Collects points where geometry crosses plane pl after the same type conversions as
        /// Measure. Brep cut curves are gathered and turned into points at the end; mesh polylines
        /// and curve hits add points directly. An exception leaves the lists as they were when it
        /// was thrown.
        /// </summary>
        static IEnumerable<Point3d> Section(GeometryBase g, Plane pl, double tol)
        {
            var pts = new List<Point3d>();
            var cs = new List<Curve>();
            try
            {
                if (g is SubD d) g = Mesh.CreateFromSubD(d, 3);
                if (g is Extrusion ext) g = ext.ToBrep(true);
                else if (g is Surface su) g = su.ToBrep();
                switch (g)
                {
                    case Brep b:
                        if (Intersection.BrepPlane(b, pl, tol, out var x, out var p))
                        {
                            if (x != null) cs.AddRange(x);
                            if (p != null) pts.AddRange(p);
                        }
                        break;
                    case Mesh me:
                        var xs = Intersection.MeshPlane(me, pl);
                        if (xs != null) foreach (var pl2 in xs) pts.AddRange(pl2);
                        break;
                    case Curve c:
                        var ex = Intersection.CurvePlane(c, pl, tol);
                        if (ex != null) foreach (var e in ex) pts.Add(e.PointA);
                        break;
                }
            }
            catch { }
            // 切り口の曲線は点に直して足す
            foreach (var ci in cs)
            {
                var pl2 = QuickOut.Points(ci, null);
                if (pl2 != null) pts.AddRange(pl2);
                else if (ci.DivideByCount(32, true) is { } ts) pts.AddRange(ts.Select(t => ci.PointAt(t)));
            }
            return pts;
        }

        /// <summary>
        /// Signed distance from (x, y) to the hull in ring order: positive inside, negative
        /// outside, 0 when within tol of a one- or two-point hull. For example, the square
        /// (0,0),(2,0),(2,2),(0,2) and the point (1,0.5) give edge distances 0.5, 1, 1.5 and 1, so
        /// the result is +0.5.
        /// </summary>
        static double Margin(List<double[]> ring, double x, double y, double tol)
        {
            // With no contact points the result is negative infinity, which the caller reports as
            // tipping over.
            if (ring.Count == 0) return double.NegativeInfinity;
            if (ring.Count == 1)
            {
                double dist = Math.Sqrt(Sq(x - ring[0][0]) + Sq(y - ring[0][1]));
                return dist <= tol ? 0 : -dist;
            }
            double best = double.MaxValue;
            bool inside = ring.Count >= 3;
            for (int i = 0; i < ring.Count; i++)
            {
                // A two-point hull is one segment, so the closing edge back to the start would
                // measure the same segment twice.
                if (ring.Count == 2 && i == 1) break;
                var p0 = ring[i];
                var p1 = ring[(i + 1) % ring.Count];
                double dx = p1[0] - p0[0], dy = p1[1] - p0[1];
                // A negative cross product puts the point right of this edge. It therefore counts
                // as inside only when it is left of or on every edge, which is the interior for a
                // counter-clockwise ring.
                if (dx * (y - p0[1]) - dy * (x - p0[0]) < 0) inside = false;
                double len2 = dx * dx + dy * dy;
                // t is the projection onto the edge clamped to [0, 1], so the distance is to the
                // nearest point of the segment, including its end points.
                double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((x - p0[0]) * dx + (y - p0[1]) * dy) / len2)) : 0;
                double dist = Math.Sqrt(Sq(x - p0[0] - t * dx) + Sq(y - p0[1] - t * dy));
                best = Math.Min(best, dist);
            }
            // A segment has no interior, so the point lies on the line of support within tol or
            // falls off it by best.
            if (ring.Count == 2) return best <= tol ? 0 : -best;
            return inside ? best : -best;
        }

        /// <summary>
        /// Square of v, used in the distance sums above.
        /// </summary>
        static double Sq(double v) { return v * v; }
    }
}
