/*
 * Lets the user pick closed planar curves and plate-like breps, surfaces or extrusions, turns them
 * into flat parts, and packs each part's bounding rectangle onto rectangular sheets drawn to the
 * right of the picked geometry. RunCommand gathers options and the selection. Parts groups curves
 * into outer contours with their holes, or takes the largest planar face of each plate, and Flat
 * turns each part so its smallest-area bounding rectangle lies along X. Parts are then fed,
 * largest first, to a list of MaxRects bins, and a new bin is opened only when no existing one
 * takes the part. Placed parts are added as polylines on their own layer, and unless Keep is set
 * their source objects are deleted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Packs planar parts onto sheets of sheet_width x sheet_height, 2D bin
    /// packing (MaxRects, best short side fit). Pick closed planar curves, plates,
    /// or Pattern outputs. No solid needed.
    /// </summary>
    [System.Runtime.InteropServices.Guid("e06d6c75-2c86-4588-8ee8-b02d8006f7ec")]
    public sealed class PackCommand : Command
    {
        public override string EnglishName { get { return "Pack"; } }
        private const string LayerName = "○Pack";

        /// <summary>
        /// Returns Cancel when Trial.Allow refuses or the pick is aborted, and Nothing when no part
        /// is found or none fits a sheet. Otherwise it returns whatever SolidKit.Done gives for the
        /// ids it created.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc))
            {
                return Result.Cancel;
            }
            PackSettings set = PackSettings.Current;
            double tol = doc.ModelAbsoluteTolerance;

            RhinoObject[] picked;
            GetObject go = new GetObject();
            go.SetCommandPrompt(Obvitix.Kit.Lang.T("詰める部材を選択 (閉じた平面曲線、板)", "Parts to pack (closed planar curves, plates)"));
            go.GeometryFilter = ObjectType.Curve | ObjectType.Brep | ObjectType.Surface | ObjectType.Extrusion;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            Picks.Keep(go);
            // The options are rebuilt on every pass because clicking one returns GetResult.Option
            // and the prompt is shown again. Their values are written to the settings before the
            // result is checked, so changes made before a cancel are still saved.
            for (;;)
            {
                go.ClearCommandOptions();
                OptionDouble width = new OptionDouble(set.Width, 0, 1e12);
                OptionDouble height = new OptionDouble(set.Height, 0, 1e12);
                OptionToggle strip = new OptionToggle(set.Strip, "No", "Yes");
                OptionDouble gap = new OptionDouble(set.Gap, 0, 1e12);
                OptionToggle turn = new OptionToggle(set.Turn, "No", "Yes");
                OptionToggle keep = new OptionToggle(set.Keep, "No", "Yes");
                go.AddOptionDouble("Width", ref width, Obvitix.Kit.Lang.T("板の幅 (0 = 1820 mm)", "sheet width (0 = 1820 mm)"));
                go.AddOptionDouble("Height", ref height, Obvitix.Kit.Lang.T("板の高さ (0 = 910 mm)", "sheet height (0 = 910 mm)"));
                go.AddOptionToggle("Strip", ref strip);
                go.AddOptionDouble("Gap", ref gap);
                go.AddOptionToggle("Turn", ref turn);
                go.AddOptionToggle("Keep", ref keep);
                SettingsOption.Add(go);
                // At least one object is needed; an upper count of 0 puts no limit on how many can
                // be picked.
                GetResult gr = go.GetMultiple(1, 0);
                set.Width = width.CurrentValue;
                set.Height = height.CurrentValue;
                set.Strip = strip.CurrentValue;
                set.Gap = gap.CurrentValue;
                set.Turn = turn.CurrentValue;
                set.Keep = keep.CurrentValue;
                set.Clean();
                set.Save();
                if (gr == GetResult.Option)
                {
                    SettingsOption.Picked(go, EnglishName, mode);
                    Picks.Option(go);
                    continue;
                }
                if (gr != GetResult.Object)
                {
                    Picks.Release(go);
                    return Result.Cancel;
                }
                // Distinct drops repeated objects, so no source is turned into a part twice.
                picked = go.Objects()
                    .Select(o => o.Object())
                    .Where(o => o != null)
                    .Distinct()
                    .ToArray();
                Picks.Release(go);
                break;
            }
            // The unit scale turns the millimetre defaults into model units, so in a centimetre
            // model an unset width becomes 1820 x 0.1 = 182.
            double scale = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            double W = set.Width > 0 ? set.Width : 1820 * scale;
            // Strip mode gives the bin a height so large that every part fits vertically and the
            // bin never fills up. Dividing by four leaves headroom, so H + gap and the coordinate
            // sums stay finite.
            double H = set.Strip ? double.MaxValue / 4 : (set.Height > 0 ? set.Height : 910 * scale);
            int skipped;
            using (var prog = Progress.Start("Pack", picked.Length, true))
            {
                List<Part> parts = Parts(doc, picked, tol, out skipped, prog);
                if (prog.Cancelled) { return Progress.CancelResult("Pack"); }
            if (parts.Count == 0)
            {
                RhinoApp.WriteLine(Obvitix.Kit.Lang.T("Pack: 閉じた平面の部材がない", "Pack: no closed planar parts"));
                return Result.Nothing;
            }

            // Longest side first, then the larger area, so the big parts are placed while the free
            // space is still wide.
            List<Part> order = parts
                .OrderByDescending(p => Math.Max(p.Box.Max.X - p.Box.Min.X, p.Box.Max.Y - p.Box.Min.Y))
                .ThenByDescending(p => p.Area)
                .ToList();
            double gap = set.Gap;
            List<MaxRects> bins = new List<MaxRects>();
            List<(Part P, int Bin, double X, double Y, bool T)> placed = new List<(Part, int, double, double, bool)>();
            int tooBig = 0;
            prog.Set(0, order.Count);
            foreach (Part p in order)
            {
                prog.Step(1);
                if (prog.Cancelled) { return Progress.CancelResult("Pack"); }
                // The gap is added to each part, and the bins are W + gap by H + gap. The gap then
                // lies between neighbours, and the last part in a row may reach the sheet edge.
                // For example, with W = 1820 and gap = 5, a 600-wide part takes 605, and three of
                // them need 1815 ≤ 1825.
                double w = p.Box.Max.X - p.Box.Min.X + gap;
                double h = p.Box.Max.Y - p.Box.Min.Y + gap;
                bool done = false;
                // The loop runs one step past the last bin. That extra step opens a new sheet, but
                // only if the part fits an empty one; otherwise it breaks and the part is counted
                // as too big.
                for (int b = 0; b <= bins.Count && !done; b++)
                {
                    if (b == bins.Count)
                    {
                        if (!Fits(w, h, W + gap, H + gap, set.Turn))
                        {
                            break;
                        }
                        bins.Add(new MaxRects(W + gap, H + gap, set.Strip));
                    }
                    double ix, iy;
                    bool flip;
                    if (bins[b].Insert(w, h, set.Turn, out ix, out iy, out flip))
                    {
                        placed.Add((p, b, ix, iy, flip));
                        done = true;
                    }
                }
                if (!done) { tooBig++; }
            }
            if (placed.Count == 0)
            {
                RhinoApp.WriteLine(Obvitix.Kit.Lang.T("Pack: すべての部材がシートより大きい", "Pack: every part is bigger than the sheet"));
                return Result.Nothing;
            }

            // The sheets are laid out to the right of the picked geometry.
            BoundingBox source = BoundingBox.Empty;
            foreach (RhinoObject o in picked)
            {
                source.Union(o.Geometry.GetBoundingBox(true));
            }
            // Sheets are spaced a tenth of their width apart, with at least ten tolerances between
            // them.
            double pitch = Math.Max(W * 0.1, 10 * tol);
            // In strip mode H is effectively unbounded, so the drawn sheet height is the top of
            // the highest placed part. The gap is not included, and a turned part's X extent is
            // used as its height.
            double sheetH = set.Strip
                ? placed.Max(q => q.Y + (q.T ? q.P.Box.Max.X - q.P.Box.Min.X : q.P.Box.Max.Y - q.P.Box.Min.Y))
                : H;
            prog.Dispose();
            var made = new List<Guid>();
            doc.Objects.UnselectAll();
            // Redraw is switched back on in the finally block, so an exception while adding
            // objects does not leave the views frozen.
            doc.Views.RedrawEnabled = false;
            try
            {
                using (var prog2 = Progress.Start("Pack", placed.Count, false))
                {
                    int layer = QuickOut.LayerIndex(doc, LayerName, Color.FromArgb(160, 110, 40));
                    ObjectAttributes attr = QuickOut.Attr(doc, layer);
                    // The sheets themselves, one rectangle per bin.
                    for (int i = 0; i < bins.Count; i++)
                    {
                        // Sheet i starts at source.Max.X + pitch + i·(W + pitch), level with the
                        // bottom of the source. For example, with source.Max.X = 0, W = 1820 and
                        // pitch = 182, sheet 1 starts at 182 + 2002 = 2184.
                        Point3d bc = new Point3d(source.Max.X + pitch + i * (W + pitch), source.Min.Y, 0);
                        Polyline sh = new Polyline(new[]
                        {
                            bc, bc + new Vector3d(W, 0, 0), bc + new Vector3d(W, sheetH, 0),
                            bc + new Vector3d(0, sheetH, 0), bc
                        });
                        Guid g = doc.Objects.AddPolyline(sh, attr);
                        if (g != Guid.Empty) { made.Add(g); }
                    }
                    foreach (var q in placed)
                    {
                        prog2.Step(1);
                        Part p = q.P;
                        Point3d corner = new Point3d(source.Max.X + pitch + q.Bin * (W + pitch), source.Min.Y, 0);
                        // Transforms compose right to left. First the part's box corner is moved
                        // to the origin. When turned, the part is rotated 90° counter-clockwise,
                        // which maps [0,w]×[0,h] to [−h,0]×[0,w], and is then shifted right by h
                        // back into [0,h]×[0,w]. Finally it is moved to the sheet corner plus its
                        // packed position.
                        Transform t = Transform.Translation(-(Vector3d)p.Box.Min);
                        if (q.T)
                        {
                            t = Transform.Translation(p.Box.Max.Y - p.Box.Min.Y, 0, 0)
                                * Transform.Rotation(Math.PI / 2, Point3d.Origin) * t;
                        }
                        t = Transform.Translation(corner.X + q.X, corner.Y + q.Y, 0) * t;
                        foreach (Curve c in p.Curves)
                        {
                            Curve d = c.DuplicateCurve();
                            d.Transform(t);
                            // A curve is added only when QuickOut.Points gives at least two
                            // points; otherwise it is dropped and not counted.
                            Polyline pl = QuickOut.Points(d, doc);
                            Guid g = pl != null && pl.Count > 1 ? doc.Objects.AddPolyline(pl, attr) : Guid.Empty;
                            if (g != Guid.Empty) { made.Add(g); }
                        }
                    }
                }
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
            }

            int deleted = 0;
            // Sources are deleted only when something was drawn and Keep is off. Distinct stops
            // one object from being deleted twice.
            if (!set.Keep && made.Count > 0)
            {
                foreach (RhinoObject o in placed.SelectMany(q => q.P.Sources).Distinct())
                {
                    if (doc.Objects.Delete(o, true)) { deleted++; }
                }
            }
            // The net part area is divided by the total sheet area. For example, 1.6e6 mm² of
            // parts on two 1820 x 910 sheets gives 1.6e6 / 3 312 400 ≈ 48.3 %.
            double fill = placed.Sum(q => q.P.Area) / (bins.Count * W * sheetH) * 100;
            RhinoApp.WriteLine(string.Format(
                Obvitix.Kit.Lang.T("Pack: 部材 {0} 個を {2} x {3} のシート {1} 枚に、充填 {4:F1} %{5}{6}", "Pack: {0} part(s) on {1} sheet(s) of {2} x {3}, fill {4:F1} %{5}{6}"),
                placed.Count, bins.Count, Math.Round(W, 3), Math.Round(sheetH, 3), fill,
                tooBig > 0 ? string.Format(Obvitix.Kit.Lang.T("、{0} 個はシートより大きい", ", {0} too big for the sheet"), tooBig) : "",
                skipped > 0 ? string.Format(Obvitix.Kit.Lang.T("、{0} 個は部材でない", ", {0} object(s) not a part"), skipped) : ""));
            if (deleted > 0)
            {
                RhinoApp.WriteLine(string.Format(Obvitix.Kit.Lang.T("Pack: 元の {0} 個を削除", "Pack: {0} original(s) deleted"), deleted));
            }
            return SolidKit.Done(doc, made);
            }
        }

        /// <summary>
        /// Curves holds the flattened geometry with the outer contour first, which Flat relies on.
        /// Area is the net area, Box is measured after flattening, and Sources lists the objects
        /// deleted when Keep is off.
        /// </summary>
        private sealed class Part
        {
            public List<Curve> Curves = new List<Curve>();
            public double Area;
            public BoundingBox Box;
            public List<RhinoObject> Sources = new List<RhinoObject>();
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the test is: fits as is, or turning is allowed and
        /// it fits rotated.
        /// </summary>
        private static bool Fits(double w, double h, double W, double H, bool turn)
        {
            return w <= W && h <= H || turn && h <= W && w <= H;
        }

        // The picked objects become parts: a closed planar curve is an outer
        // contour plus its cut-outs (a curve inside another on the same plane
        // is a hole of it); a plate is its largest face. Each part is lain
        // flat, the long side along X.
        private static List<Part> Parts(RhinoDoc doc, RhinoObject[] picked, double tol, out int skipped, Progress prog)
        {
            skipped = 0;
            // curves holds the closed planar curves with real area, which are candidate contours.
            // openC holds open or zero-area curves, which join a contour only if they lie inside
            // one.
            var curves = new List<(Curve C, Plane P, double Area, RhinoObject Src)>();
            var openC = new List<(Curve C, RhinoObject Src)>();
            var parts = new List<Part>();
            foreach (RhinoObject o in picked)
            {
                prog.Step(1);
                if (prog.Cancelled) { return parts; }
                Curve c = o.Geometry as Curve;
                if (c != null)
                {
                    Plane pl;
                    if (c.IsClosed && c.TryGetPlane(out pl, tol))
                    {
                        // An area at or below tol² counts as none, and such a curve falls through
                        // to openC.
                        double area = AreaMassProperties.Compute(c, tol)?.Area ?? 0;
                        if (area > tol * tol)
                        {
                            curves.Add((c.DuplicateCurve(), pl, area, o));
                            continue;
                        }
                    }
                    openC.Add((c.DuplicateCurve(), o));
                    continue;
                }
                // Anything that is not a curve must yield a planar face, or it is counted as
                // skipped.
                Part part = Plate(o.Geometry, tol);
                if (part == null) { skipped++; continue; }
                part.Sources.Add(o);
                parts.Add(part);
            }
            // After sorting by area, largest first, any curve that can enclose another comes
            // earlier in the list. The host search below therefore scans only lower indices, and
            // scanning down from c − 1 finds the smallest enclosing curve, its direct parent.
            curves.Sort((a, b) => b.Area.CompareTo(a.Area));
            var samples = curves.Select(x => Samples(x.C)).ToArray();
            var boxes = curves.Select(x =>
            {
                BoundingBox bb = x.C.GetBoundingBox(true);
                // The box is grown so that sample points lying on the host's boundary still pass
                // the box test.
                bb.Inflate(20 * tol + 1e-9);
                return bb;
            }).ToArray();
            int[] hostOf = new int[curves.Count];
            for (int c = 0; c < curves.Count; c++)
            {
                prog.Step(0);
                if (prog.Cancelled) { return parts; }
                hostOf[c] = -1;
                for (int h = c - 1; h >= 0; h--)
                {
                    if (Inside(samples[c], curves[h].C, boxes[h], curves[h].P, tol))
                    {
                        hostOf[c] = h;
                        break;
                    }
                }
            }
            // top follows the host chain up to the outermost contour, and everything nested at any
            // depth joins that part. For example, with outer A, hole B in A and island C in B,
            // hostOf is [−1, 0, 1] and top is [0, 0, 0].
            int[] top = new int[curves.Count];
            for (int c = 0; c < curves.Count; c++)
            {
                int t = c;
                while (hostOf[t] >= 0) { t = hostOf[t]; }
                top[c] = t;
            }
            Dictionary<int, Part> built = new Dictionary<int, Part>();
            for (int h = 0; h < curves.Count; h++)
            {
                if (top[h] != h) { continue; }
                Part p = new Part { Area = curves[h].Area };
                p.Curves.Add(curves[h].C);
                p.Sources.Add(curves[h].Src);
                built[h] = p;
            }
            for (int c = 0; c < curves.Count; c++)
            {
                if (top[c] == c) { continue; }
                built[top[c]].Curves.Add(curves[c].C);
                built[top[c]].Sources.Add(curves[c].Src);
                // Only direct children of the top contour reduce its area. In the example, areas
                // 100, 30 and 10 give 100 − 30 = 70.
                built[top[c]].Area -= hostOf[c] == top[c] ? curves[c].Area : 0;
            }
            foreach (var o in openC)
            {
                prog.Step(0);
                int host = -1;
                Point3d[] samples2 = Samples(o.C);
                // Only top-level contours are tried, smallest first, and the first one enclosing
                // every sample takes the open curve.
                for (int h = curves.Count - 1; h >= 0 && host < 0; h--)
                {
                    if (top[h] == h && Inside(samples2, curves[h].C, boxes[h], curves[h].P, tol))
                    {
                        host = h;
                    }
                }
                if (host >= 0)
                {
                    built[host].Curves.Add(o.C);
                    built[host].Sources.Add(o.Src);
                }
                else
                {
                    skipped++;
                }
            }
            // Parts are built in key order, largest outer area first, and each is flattened in the
            // plane of its outer curve.
            foreach (var kv in built.OrderBy(kv => kv.Key))
            {
                prog.Step(0);
                parts.Add(Flat(kv.Value, curves[kv.Key].P, doc));
            }
            // Flat returns null for a part whose box is invalid, and those parts are dropped here.
            return parts.Where(p => p != null).ToList();
        }

        // Every sample point lies in the curve's grown box, near its plane,
        // and not outside the curve.
        private static bool Inside(Point3d[] samples, Curve host, BoundingBox hostBox, Plane pl, double tol)
        {
            foreach (Point3d p in samples)
            {
                if (!hostBox.Contains(p))
                {
                    return false;
                }
            }
            foreach (Point3d p in samples)
            {
                if (Math.Abs(pl.DistanceTo(p)) > 10 * tol)
                {
                    return false;
                }
                PointContainment res = host.Contains(p, pl, tol);
                if (res == PointContainment.Outside || res == PointContainment.Unset)
                {
                    return false;
                }
            }
            return true;
        }

        // 9 points evenly along the curve's domain, both ends included.
        private static Point3d[] Samples(Curve c)
        {
            Interval d = c.Domain;
            Point3d[] pts = new Point3d[9];
            for (int i = 0; i <= 8; i++)
            {
                pts[i] = c.PointAt(d.ParameterAt(i / 8.0));
            }
            return pts;
        }

        // The largest planar face of a plate.
        private static Part Plate(GeometryBase g, double tol)
        {
            Brep b = SolidKit.Of(g) ?? (g as Surface)?.ToBrep();
            if (b == null) { return null; }
            BrepFace best = null;
            double bestArea = 0;
            Plane bestPlane = Plane.Unset;
            foreach (BrepFace f in b.Faces)
            {
                Plane pl;
                if (!f.TryGetPlane(out pl, tol))
                {
                    continue;
                }
                double a = AreaMassProperties.Compute(f.DuplicateFace(false))?.Area ?? 0;
                if (a > bestArea)
                {
                    bestArea = a;
                    best = f;
                    bestPlane = pl;
                }
            }
            if (best == null) { return null; }
            Part p = new Part { Area = bestArea };
            // The outer loop goes first so it becomes Curves[0], the contour Flat measures. Inner
            // loops follow it as cut-outs.
            Curve outer = best.OuterLoop?.To3dCurve();
            if (outer == null) { return null; }
            p.Curves.Add(outer);
            foreach (BrepLoop loop in best.Loops)
            {
                if (loop.LoopType != BrepLoopType.Inner)
                {
                    continue;
                }
                Curve c = loop.To3dCurve();
                if (c != null)
                {
                    p.Curves.Add(c);
                }
            }
            return Flat(p, bestPlane, null);
        }

        // Lies the part flat: the plane normal to Z, the long side along X. The
        // major axis is the smallest-area bounding direction, tried at the convex
        // hull's edge directions.
        private static Part Flat(Part p, Plane pl, RhinoDoc doc)
        {
            Transform t = Transform.PlaneToPlane(pl, Plane.WorldXY);
            foreach (Curve c in p.Curves)
            {
                c.Transform(t);
            }
            List<Point3d> pts = new List<Point3d>();
            Curve main = p.Curves[0];
            Polyline ply;
            if (main.TryGetPolyline(out ply))
            {
                pts.AddRange(ply);
            }
            else
            {
                Interval d = main.Domain;
                for (int i = 0; i < 256; i++)
                {
                    pts.Add(main.PointAt(d.ParameterAt(i / 256.0)));
                }
            }
            List<Point3d> hull = Hull(pts);
            double best = double.MaxValue, ang = 0;
            // A smallest-area enclosing rectangle has a side along some hull edge, so each edge
            // direction is tried. Each edge is rotated onto X with the same formula
            // Transform.Rotation uses, and the axis-aligned box is measured. For example, an edge
            // along +Y gives a = −π/2.
            for (int i = 0; i < hull.Count; i++)
            {
                Vector3d dv = hull[(i + 1) % hull.Count] - hull[i];
                if (dv.IsTiny(1e-12))
                {
                    continue;
                }
                double a = -Math.Atan2(dv.Y, dv.X);
                double ca = Math.Cos(a), sa = Math.Sin(a);
                double x0 = double.MaxValue, x1 = double.MinValue;
                double y0 = double.MaxValue, y1 = double.MinValue;
                foreach (Point3d q in hull)
                {
                    double x = q.X * ca - q.Y * sa;
                    double y = q.X * sa + q.Y * ca;
                    x0 = Math.Min(x0, x);
                    x1 = Math.Max(x1, x);
                    y0 = Math.Min(y0, y);
                    y1 = Math.Max(y1, y);
                }
                double area = (x1 - x0) * (y1 - y0);
                // Only a strictly smaller area replaces the best, so the first of equal candidates
                // wins. Adding 90° when the box is taller than wide puts the long side along X.
                if (area < best - 1e-9)
                {
                    best = area;
                    ang = (x1 - x0) >= (y1 - y0) ? a : a + Math.PI / 2;
                }
            }
            Transform r = Transform.Rotation(ang, Point3d.Origin);
            foreach (Curve c in p.Curves)
            {
                c.Transform(r);
            }
            // The box is rebuilt over all the curves after rotation, and the packer reads it.
            p.Box = BoundingBox.Empty;
            foreach (Curve c in p.Curves)
            {
                p.Box.Union(c.GetBoundingBox(true));
            }
            return p.Box.IsValid ? p : null;
        }

        // The convex hull of the points, Andrew's monotone chain.
        private static List<Point3d> Hull(List<Point3d> pts)
        {
            // Points are sorted by X, then by Y. A result with fewer than three points is returned
            // sorted and unchanged.
            List<Point3d> p = pts.OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
            double Cross(Point3d o, Point3d a, Point3d b)
            {
                return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            }
            if (p.Count < 3)
            {
                return p;
            }
            List<Point3d> h = new List<Point3d>();
            foreach (Point3d q in p)
            {
                // A cross product ≤ 0 pops both right turns and collinear points, so the hull
                // keeps only its corners, in counter-clockwise order.
                while (h.Count >= 2 && Cross(h[h.Count - 2], h[h.Count - 1], q) <= 0)
                {
                    h.RemoveAt(h.Count - 1);
                }
                h.Add(q);
            }
            // lower stops the upper-chain pass from popping points of the finished lower chain.
            // The last RemoveAt drops the start point, which the upper pass adds a second time.
            int lower = h.Count + 1;
            for (int i = p.Count - 2; i >= 0; i--)
            {
                Point3d q = p[i];
                while (h.Count >= lower && Cross(h[h.Count - 2], h[h.Count - 1], q) <= 0)
                {
                    h.RemoveAt(h.Count - 1);
                }
                h.Add(q);
            }
            h.RemoveAt(h.Count - 1);
            return h;
        }

        /// <summary>
        /// free holds rectangles in bin coordinates, with the origin at the bottom left. They may
        /// overlap, but none lies inside another. low switches the scoring from best short side fit
        /// to lowest top edge, then leftmost, for strip mode.
        /// </summary>
        private sealed class MaxRects
        {
            private readonly List<(double x, double y, double w, double h)> free = new List<(double, double, double, double)>();
            private readonly bool low;

            public MaxRects(double w, double h, bool low)
            {
                free.Add((0, 0, w, h));
                this.low = low;
            }

            /// <summary>
            /// Each free rectangle is tried in each allowed orientation, and the part is placed at
            /// the chosen rectangle's bottom-left corner. Ties within 1e-9 fall to the second
            /// score. For example, a 60x40 part in a free 100x50 rectangle scores min(40, 10) = 10,
            /// and turned to 40x60 it does not fit.
            /// </summary>
            public bool Insert(double w, double h, bool turn, out double x, out double y, out bool turned)
            {
                x = y = 0;
                turned = false;
                double best = double.MaxValue, sec = double.MaxValue;
                bool found = false;
                foreach (var f in free)
                {
                    for (int d = 0; d < (turn ? 2 : 1); d++)
                    {
                        double rw = d == 0 ? w : h, rh = d == 0 ? h : w;
                        if (rw > f.w + 1e-9 || rh > f.h + 1e-9)
                        {
                            continue;
                        }
                        double score = low ? f.y + rh : Math.Min(f.w - rw, f.h - rh);
                        double s2 = low ? f.x : Math.Max(f.w - rw, f.h - rh);
                        if (score < best - 1e-9 || (Math.Abs(score - best) <= 1e-9 && s2 < sec))
                        {
                            best = score;
                            sec = s2;
                            x = f.x;
                            y = f.y;
                            turned = d == 1;
                            found = true;
                        }
                    }
                }
                if (!found)
                {
                    return false;
                }
                Split(x, y, turned ? h : w, turned ? w : h);
                return true;
            }

            /// <summary>
            /// Every free rectangle that overlaps the placed one is replaced by up to four maximal
            /// strips: left, right, below and above. Touching edges do not count as overlap. For
            /// example, placing (0,0,60,40) in (0,0,100,50) leaves (60,0,40,50) and (0,40,100,10).
            /// </summary>
            private void Split(double x, double y, double w, double h)
            {
                var add = new List<(double, double, double, double)>();
                for (int i = free.Count - 1; i >= 0; i--)
                {
                    var f = free[i];
                    if (x >= f.x + f.w || x + w <= f.x || y >= f.y + f.h || y + h <= f.y)
                    {
                        continue;
                    }
                    free.RemoveAt(i);
                    if (x > f.x)
                    {
                        add.Add((f.x, f.y, x - f.x, f.h));
                    }
                    if (x + w < f.x + f.w)
                    {
                        add.Add((x + w, f.y, f.x + f.w - x - w, f.h));
                    }
                    if (y > f.y)
                    {
                        add.Add((f.x, f.y, f.w, y - f.y));
                    }
                    if (y + h < f.y + f.h)
                    {
                        add.Add((f.x, y + h, f.w, f.y + f.h - y - h));
                    }
                }
                free.AddRange(add);
                // Drop every free rectangle that lies inside another.
                for (int i = free.Count - 1; i >= 0; i--)
                {
                    for (int j = 0; j < free.Count; j++)
                    {
                        if (i == j || i >= free.Count)
                        {
                            continue;
                        }
                        var a = free[i];
                        var b = free[j];
                        // When two rectangles are equal, each contains the other. The higher index
                        // is removed first, so one copy remains.
                        if (a.x >= b.x - 1e-9 && a.y >= b.y - 1e-9 && a.x + a.w <= b.x + b.w + 1e-9 && a.y + a.h <= b.y + b.h + 1e-9)
                        {
                            free.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
        }
    }
}
