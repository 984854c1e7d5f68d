/*
 * Scatters the picked objects over closed boundaries, either as copies or by moving them, after a
 * live preview. RunCommand picks the objects, then collects boundaries as Region instances, either
 * picked curves and faces or one drawn polyline. Settings are saved after every prompt. The
 * preview job and the commit each build their own SplitMix64 from the same seed and feed it to
 * Sample. Sample splits the point count by area, and SpatialHash, shared across all regions, keeps
 * points apart. Both then shuffle, pick units and draw angle and scale in the same order, so the
 * committed layout repeats the previewed one for the same settings. Preview is a separate 2D path
 * over a w×h box with an inside test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Scatters copies of picked objects, or moves them, over picked or drawn closed boundaries.
    /// Each point takes one picked unit, turned by Rotation and scaled by ScaleVariation about
    /// its own pivot. A live preview shows the placement, and the commit uses the same settings.
    /// </summary>
    [System.Runtime.InteropServices.Guid("b6e3f0a2-7d41-4c9e-a5b8-2f19c3d84e57")]
    public sealed class SprinkleCommand : Command
    {
        /// <summary>
        /// XORed into the noise seed bits before Noise.Mix, so the placement stream comes from the
        /// seed combined with this fixed value; the preview job, the commit and Preview all seed
        /// this way.
        /// </summary>
        private const ulong Salt = 6003388778084518981UL;

        public override string EnglishName => "Sprinkle";

        /// <summary>One closed area whose interior the scatter fills.</summary>
        private abstract class Region
        {
            /// <summary>
            /// Used to split the point count between regions and to work out the automatic minimum
            /// distance as 0.5·√(total area / count).
            /// </summary>
            public double Area;
            /// <summary>Its points in its own plane, left, bottom, right, top.</summary>
            public double[] Box;

            /// <summary>The plane point at a box-local position, or nothing outside the area.</summary>
            public abstract Point3d? At(double x, double y);
        }

        /// <summary>A planar closed curve, its interior in its own plane.</summary>
        private sealed class CurveRegion : Region
        {
            /// <summary>
            /// The boundary curve, its plane and the containment tolerance, kept for At.
            /// </summary>
            private Curve curve;
            private Plane plane;
            private double tol;

            /// <summary>
            /// Returns null for open or non-planar curves and for curves whose plane-space box has
            /// no width or height, so callers treat null as "not usable".
            /// </summary>
            public static CurveRegion Of(Curve c, double tol)
            {
                if (c == null || !c.IsClosed || !c.TryGetPlane(out Plane pl, tol)) return null;
                // A plane nearly parallel to world XY is replaced by world XY axes at the curve's
                // height, so the box axes follow world X and Y. A downward-facing plane is also
                // flipped to +Z this way.
                if (Math.Abs(pl.ZAxis * Vector3d.ZAxis) > 0.999999999)
                    pl = new Plane(new Point3d(0, 0, pl.Origin.Z), Vector3d.XAxis, Vector3d.YAxis);
                // ChangeBasis(WorldXY, pl) maps a duplicate into plane coordinates, so its
                // bounding box is the box in the plane's own x and y.
                GeometryBase g = c.DuplicateCurve();
                g.Transform(Transform.ChangeBasis(Plane.WorldXY, pl));
                BoundingBox b = g.GetBoundingBox(true);
                if (!b.IsValid || b.Max.X <= b.Min.X || b.Max.Y <= b.Min.Y) return null;

                double area = 0;
                // A failing or missing area computation is swallowed and falls back to the box
                // area below; the same fallback is taken for a zero or NaN area.
                try { area = Math.Abs(AreaMassProperties.Compute(c)?.Area ?? 0); } catch (Exception) { }
                if (!(area > 0)) area = (b.Max.X - b.Min.X) * (b.Max.Y - b.Min.Y);

                return new CurveRegion { curve = c, plane = pl, tol = tol, Area = area, Box = new[]
                {
                    b.Min.X, b.Min.Y, b.Max.X, b.Max.Y,
                }};
            }

            public override Point3d? At(double x, double y)
            {
                Point3d p = plane.PointAt(x, y);
                // Only Inside counts: a point lying on the curve within tol is rejected like one
                // outside.
                return curve.Contains(p, plane, tol) == PointContainment.Inside ? p : (Point3d?)null;
            }
        }

        /// <summary>A surface face whose UV domain is measured in document units first.</summary>
        private sealed class FaceRegion : Region
        {
            /// <summary>
            /// w and h are the surface size in model units; the box is 0..w by 0..h and At scales
            /// back to the UV domain.
            /// </summary>
            private BrepFace face;
            private Interval u, v;
            private double w, h;

            public static FaceRegion Of(BrepFace f)
            {
                // Faces with no positive surface size are unusable and give null.
                if (f == null || !f.GetSurfaceSize(out double w, out double h) || !(w > 0) || !(h > 0)) return null;
                double area = 0;
                try { area = Math.Abs(AreaMassProperties.Compute(f.DuplicateFace(false))?.Area ?? 0); } catch (Exception) { }
                if (!(area > 0)) area = w * h;
                return new FaceRegion { face = f, u = f.Domain(0), v = f.Domain(1), w = w, h = h, Area = area, Box = new[] { 0, 0, w, h } };
            }

            public override Point3d? At(double x, double y)
            {
                // ParameterAt maps a fraction of the domain to a parameter, e.g. x = w/2 gives the
                // middle of the U interval. The mapping is linear in parameter, so equal box steps
                // match equal model distances only on evenly parameterised surfaces.
                double pu = u.ParameterAt(x / w), pv = v.ParameterAt(y / h);
                // Exterior means outside the trims; points on a trim edge are still accepted.
                return face.IsPointOnFace(pu, pv) == PointFaceRelation.Exterior ? (Point3d?)null : face.PointAt(pu, pv);
            }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;

            SprinkleSettings set = SprinkleSettings.Current;
            double tol = doc.ModelAbsoluteTolerance;

            // Null means the pick was ended without objects.
            RhinoObject[] src = Mover.Pick(Lang.T("ばらまくオブジェクトを選択", "Objects to sprinkle"), false, out GetResult gr, EnglishName, mode);
            if (src == null) return Result.Cancel;

            List<ShuffleCommand.Unit> units = ShuffleCommand.Units(doc, src, MoveSettings.Current.Groups);
            if (units.Count == 0)
            {
                RhinoApp.WriteLine(Lang.T("Sprinkle: 使えるものが選ばれていない", "Sprinkle: nothing usable picked"));
                return Result.Nothing;
            }
            // Ids of every picked object; the boundary filter below refuses these, so an object
            // cannot be both scattered and used as a boundary.
            HashSet<Guid> taken = new HashSet<Guid>(units.SelectMany(u => u.Objects).Select(o => o.Id));

            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            GetObject go = new GetObject();
            go.SetCommandPrompt(Lang.T("境界: 閉じた平面曲線・サーフェス・ポリサーフェス", "Boundaries: closed planar curves, surfaces or polysurfaces"));
            go.GeometryFilter = ObjectType.Curve | ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Extrusion;
            // Curves must be closed and planar within tolerance; surfaces, polysurfaces and
            // extrusions pass.
            go.SetCustomGeometryFilter((RhinoObject o, GeometryBase g, ComponentIndex ci) =>
                o != null && !taken.Contains(o.Id) && (!(g is Curve c) || (c.IsClosed && c.IsPlanar(tol))));
            go.EnablePreSelect(false, true);
            go.SubObjectSelect = false;
            go.DeselectAllBeforePostSelect = false;

            NoiseOptions no = new NoiseOptions(set.Noise);
            List<Region> regions = new List<Region>();
            int picked = 0;

            // Every exit after this point calls Picks.Release(go), including cancel, draw failure
            // and the normal path.
            Picks.Keep(go);

            bool draw = false;
            while (true)
            {
                // The option objects are rebuilt from set on every pass, so values changed by a
                // previous prompt or the settings option show up in the next prompt.
                OptionToggle copy = new OptionToggle(set.Copy, "No", "Yes");
                OptionInteger cnt = new OptionInteger(set.Count, 1, SprinkleSettings.MaxCount);
                OptionDouble min = new OptionDouble(set.MinDistance, 0, 1e12);
                OptionDouble rot = new OptionDouble(set.RotationRange, 0, 360);
                OptionDouble sca = new OptionDouble(set.ScaleVariation, 0, SprinkleSettings.MaxScaleVariation);
                OptionDouble bias = new OptionDouble(set.Bias, 0, 1);

                go.ClearCommandOptions();
                go.AddOptionToggle("Copy", ref copy);
                go.AddOptionInteger("Count", ref cnt, Lang.T("個数 (Copy のみ)", "Count (Copy only)"));
                go.AddOptionDouble("MinDistance", ref min, Lang.T("MinDistance (0 = 自動)", "MinDistance (0 = Auto)"));
                go.AddOptionDouble("Rotation", ref rot, Lang.T("回転の範囲 (度)", "Rotation range in degrees"));
                go.AddOptionDouble("ScaleVariation", ref sca);
                int di = go.AddOptionList("Distribution", SprinkleSettings.Distributions, set.Distribution);
                go.AddOptionDouble("Bias", ref bias, Lang.T("Bias (Cluster: 0 = 一様、1 = 集中)", "Bias (Cluster: 0 = uniform, 1 = clustered)"));
                no.Add(go);
                int opt = go.AddOption("Draw");
                SettingsOption.Add(go);

                // A minimum of 1 and a maximum of 0 lets the user pick any number of objects, at
                // least one.
                GetResult res = go.GetMultiple(
                    1 /* minimum */,
                    0 /* maximum */);

                set.Copy = copy.CurrentValue;
                set.Count = cnt.CurrentValue;
                set.MinDistance = min.CurrentValue;
                set.RotationRange = rot.CurrentValue;
                set.ScaleVariation = sca.CurrentValue;
                set.Bias = bias.CurrentValue;
                // The list option has no ref value, so the chosen index is read back only when
                // this option was the one clicked.
                if (res == GetResult.Option && go.OptionIndex() == di)
                    set.Distribution = go.Option().CurrentListOptionIndex;
                no.Handle(go);
                // Settings are cleaned and saved after every prompt, whether the result was an
                // option, objects or a cancel.
                set.Clean();
                set.Save();

                if (res == GetResult.Option)
                {
                    // Draw leaves the loop with no regions collected; the drawn polyline becomes
                    // the only boundary.
                    if (go.OptionIndex() == opt) { draw = true; break; }
                    // When this returns true, the noise options are rebuilt from set.Noise so the
                    // next prompt shows its values.
                    if (SettingsOption.Picked(go, EnglishName, mode))
                        no = new NoiseOptions(set.Noise);
                    Picks.Option(go);
                    continue;
                }

                if (res != GetResult.Object) { Picks.Release(go); return Result.Cancel; }

                // Each picked object counts once in picked if it gave at least one region, even
                // when a polysurface gives one region per face.
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    GeometryBase g = go.Object(i).Geometry();
                    int before = regions.Count;

                    if (g is Curve c)
                    {
                        if (CurveRegion.Of(c, tol) is CurveRegion r) regions.Add(r);
                    }
                    else
                    {
                        // Extrusions and bare surfaces are turned into breps so every face goes
                        // through FaceRegion.Of.
                        Brep brep = g as Brep ?? (g as Extrusion)?.ToBrep(true) ?? (g as Surface)?.ToBrep();
                        if (brep != null)
                            foreach (BrepFace f in brep.Faces)
                                if (FaceRegion.Of(f) is FaceRegion fr) regions.Add(fr);
                    }
                    if (regions.Count > before) picked++;
                }
                break;
            }

            if (draw)
            {
                Polyline pl;
                if (RhinoGet.GetPolyline(out pl) != Result.Success || pl == null) { Picks.Release(go); return Result.Cancel; }
                // Closing by repeating the first point means a triangle has 4 points, so Count < 4
                // below rejects fewer than 3 corners.
                if (!pl.IsClosed) pl.Add(pl[0]);
                PolylineCurve pc = new PolylineCurve(pl);
                if (pl.Count < 4 || !pc.IsPlanar(tol))
                {
                    RhinoApp.WriteLine(Lang.T("Sprinkle: 描いた境界は同一平面上に 3 点以上必要", "Sprinkle: the drawn boundary needs 3 or more points on one plane"));
                    Picks.Release(go);
                    return Result.Nothing;
                }
                CurveRegion cr = CurveRegion.Of(pc, tol);
                if (cr == null)
                {
                    RhinoApp.WriteLine(Lang.T("Sprinkle: 描いた境界が面積を囲まない", "Sprinkle: the drawn boundary encloses no area"));
                    Picks.Release(go);
                    return Result.Nothing;
                }
                regions.Add(cr);
                // Overwrites any count, since in draw mode no picked object gave a region.
                picked = 1;
            }

            Picks.Release(go);
            doc.Objects.UnselectAll();
            if (regions.Count == 0)
            {
                RhinoApp.WriteLine(Lang.T("Sprinkle: 使える境界がない", "Sprinkle: no usable boundary"));
                return Result.Nothing;
            }
            double area0 = regions.Sum(g => g.Area);
            // Scale from meters to model units, e.g. 1000 in a millimetre model, so the noise
            // scale follows the model units.
            double unitsPerMeter = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            // Duplicated geometry per unit for the preview, which transforms copies of these;
            // objects without geometry are skipped.
            var geo = units.ToDictionary(u => u, u => u.Objects.Select(o => o.Geometry?.Duplicate()).Where(g => g != null).ToArray());
            Dictionary<ShuffleCommand.Unit, Point3d> piv = units.ToDictionary(u => u, u => Pivot(u));

            // Example: 100 square units and 25 copies give 0.5·√4 = 1. In move mode the divisor is
            // the unit count.
            double autoD = 0.5 * Math.Sqrt(area0 / Math.Max(1, set.Copy ? set.Count : units.Count));
            // The minimum distance slider gets autoD/20 and 4·autoD as bounds, with the current
            // value or autoD when it is 0.
            var dR = LiveTune.Fit(set.MinDistance > 0 ? set.MinDistance : autoD, autoD / 20, autoD * 4);

            Knobs lay(Knobs kn)
            {
                // The Count slider exists only in copy mode, because move mode places exactly one
                // point per unit.
                if (set.Copy)
                    kn = kn.Slider(Lang.T("個数", "Count"), 1, 2000, true, () => set.Count, v => set.Count = (int)Math.Round(v), v => ((int)Math.Round(v)).ToString());
                // The min distance slider reads autoD while the setting is 0, so moving it stores
                // an explicit distance.
                return kn
                    .Slider(Lang.T("最小距離", "Min distance"), dR.Item1, dR.Item2, true, () => set.MinDistance > 0 ? set.MinDistance : autoD, v => set.MinDistance = v, v => v.ToString("0.###"))
                    .Slider(Lang.T("回転の幅 (度)", "Rotation range (deg)"), 0, 360, false, () => set.RotationRange, v => set.RotationRange = v, v => v.ToString("0") + "°")
                    .Slider(Lang.T("スケールのばらつき", "Scale variation"), 0, SprinkleSettings.MaxScaleVariation, false, () => set.ScaleVariation, v => set.ScaleVariation = v, v => v.ToString("0.00"))
                    .Choice(Lang.T("分布", "Distribution"), new[] { "Cluster", "Noise" }, () => set.Distribution, i => set.Distribution = i)
                    .Slider(Lang.T("偏り", "Bias"), 0, 1, false, () => set.Bias, v => set.Bias = v, v => v.ToString("0.00"));
            }

            // In move mode the originals' ids are passed to LiveTune.Run; in copy mode null is
            // passed.
            Guid[] hidden = set.Copy ? null : units.SelectMany(u => u.Objects).Select(o => o.Id).ToArray();
            if (!LiveTune.Run(doc, mode, "Sprinkle", set, lay, () => {
                // The job works on a cleaned copy, so slider changes during a running job do not
                // alter its inputs.
                SprinkleSettings s = LiveTune.Copy(set);
                s.Clean();
                return new LiveJob(ct =>
                {
                    NoiseSpec spec = s.Noise.Copy();
                    spec.Scale = spec.ScaleFor(unitsPerMeter);
                    int want = s.Copy ? s.Count : units.Count;
                    double minDist = s.MinDistance > 0 ? s.MinDistance : 0.5 * Math.Sqrt(area0 / want);
                    // Also catches a NaN or zero distance; the SpatialHash cell size must be
                    // positive.
                    if (!(minDist > tol)) minDist = tol;
                    SplitMix64 rng = new SplitMix64(Noise.Mix(spec.SeedBits ^ Salt));
                    List<Point3d> pts;
                    try { pts = Sample(regions, s, want, spec, minDist, rng, null); }
                    catch (ArgumentException) { return null; }

                    var shuffled = units.ToList();
                    // Fisher–Yates shuffle; it uses rng after Sample, in the same order as the
                    // commit's shuffle.
                    for (int i = shuffled.Count - 1; i > 0; i--) { int j = rng.Below(i + 1); var t = shuffled[i]; shuffled[i] = shuffled[j]; shuffled[j] = t; }
                    var outg = new List<GeometryBase>();
                    // Output stops at 20000 geometries or on cancellation; the points sampled are
                    // unchanged.
                    for (int i = 0; i < pts.Count && outg.Count < 20000 && !ct.IsCancellationRequested; i++)
                    {
                        // In move mode want equals the unit count, so shuffled[i] is in range. With a
                        // single unit no Below draw is made, which matches the commit.
                        ShuffleCommand.Unit u = s.Copy ? units[units.Count == 1 ? 0 : rng.Below(units.Count)] : shuffled[i];
                        // Example: a draw of 0.75 with range 90 gives 22.5 degrees. A Signed draw
                        // of 0.5 with variation 0.2 gives scale 1.1.
                        double ang = (rng.Uniform() - 0.5) * s.RotationRange, scl = 1 + rng.Signed() * s.ScaleVariation;
                        Point3d p = piv[u];
                        // Applied right to left: scale about the pivot, turn about a vertical axis
                        // through it, then move the pivot onto the point.
                        Transform xf = Transform.Translation(pts[i] - p) * Transform.Rotation(RhinoMath.ToRadians(ang), Vector3d.ZAxis, p) * Transform.Scale(p, scl);
                        foreach (GeometryBase orig in geo[u])
                        {
                            GeometryBase g = orig.Duplicate();
                            if (g.Transform(xf)) outg.Add(g);
                        }
                    }
                    return outg;
                });
            }, hidden)) return Result.Cancel;
            set.Clean();
            set.Save();

            // The commit repeats the job's derivation from set, so with equal settings it gets the
            // same seed, distance and points as the last preview.
            NoiseSpec spec2 = set.Noise.Copy();
            spec2.Scale = spec2.ScaleFor(unitsPerMeter);
            double area = regions.Sum(g => g.Area);
            int want2 = set.Copy ? set.Count : units.Count;
            double minDist2 = set.MinDistance > 0 ? set.MinDistance : 0.5 * Math.Sqrt(area / want2);
            if (!(minDist2 > tol)) minDist2 = tol;
            SplitMix64 rng2 = new SplitMix64(Noise.Mix(spec2.SeedBits ^ Salt));

            List<Point3d> points;
            // Sample steps this progress once per kept point and checks it for cancellation inside
            // its loops.
            using (Progress p = Progress.Start("Sprinkle", want2, true))
            {
                try { points = Sample(regions, set, want2, spec2, minDist2, rng2, p); }
                catch (ArgumentException)
                {
                    // This message is shown for any ArgumentException from Sample.
                    RhinoApp.WriteLine(Lang.T("Sprinkle: この範囲には Poisson Scale が小さすぎる", "Sprinkle: Poisson Scale is too small for this area"));
                    return Result.Nothing;
                }
                if (p.Cancelled) return Progress.CancelResult("Sprinkle");
            }
            if (points.Count == 0)
            {
                RhinoApp.WriteLine(Lang.T("Sprinkle: 点を置けない (MinDistance が大きすぎ?)", "Sprinkle: no point could be placed (MinDistance too large?)"));
                return Result.Nothing;
            }

            var shuffled2 = units.ToList();
            // Same shuffle as the preview, drawing from rng2 in the same order.
            for (int i = shuffled2.Count - 1; i > 0; i--) { int j = rng2.Below(i + 1); (shuffled2[i], shuffled2[j]) = (shuffled2[j], shuffled2[i]); }

            List<Guid> made = new List<Guid>();
            List<int> copyGroups = new List<int>();
            Dictionary<ShuffleCommand.Unit, Point3d> pivots = new Dictionary<ShuffleCommand.Unit, Point3d>();
            foreach (ShuffleCommand.Unit u in units) pivots[u] = Pivot(u);

            bool cancelled = false;
            // Redraw stays off while objects are transformed one by one; the finally block turns
            // it back on even if an exception is thrown.
            doc.Views.RedrawEnabled = false;
            try
            {
                using (Progress prog = Progress.Start("Sprinkle", points.Count, set.Copy))
                {
                    for (int i = 0; i < points.Count; i++)
                    {
                        prog.Step(1);
                        if (prog.Cancelled)
                        {
                            cancelled = true;
                            // Deletes everything recorded in made so far and removes the copy
                            // groups newest first, then clears made so nothing is selected
                            // afterwards.
                            doc.Objects.Delete(made, true);
                            for (int k = copyGroups.Count - 1; k >= 0; k--) doc.Groups.Delete(copyGroups[k]);
                            made.Clear();
                            break;
                        }
                        Point3d p = points[i];
                        // Same draw order as the preview: the unit choice, when one is needed,
                        // comes before angle and scale.
                        ShuffleCommand.Unit u = set.Copy ? units[units.Count == 1 ? 0 : rng2.Below(units.Count)] : shuffled2[i];
                        double ang = (rng2.Uniform() - 0.5) * set.RotationRange;
                        double scl = 1 + rng2.Signed() * set.ScaleVariation;
                        Point3d pi = pivots[u];
                        Transform xf = Transform.Translation(p - pi)
                            * Transform.Rotation(RhinoMath.ToRadians(ang), Vector3d.ZAxis, pi)
                            * Transform.Scale(pi, scl);

                        List<Guid> fresh = new List<Guid>();
                        foreach (RhinoObject o in u.Objects)
                        {
                            // With copy off the original is replaced by its transformed version;
                            // the returned id is kept either way. An empty id means the transform
                            // failed and is left out.
                            Guid g = doc.Objects.Transform(o.Id, xf, !set.Copy);
                            if (g != Guid.Empty) fresh.Add(g);
                        }
                        // Copies of a multi-object unit are grouped so they stay together like the
                        // source unit.
                        if (set.Copy && fresh.Count > 1)
                        {
                            int gi = doc.Groups.Add(fresh);
                            if (gi >= 0) copyGroups.Add(gi);
                        }
                        made.AddRange(fresh);
                    }
                }
            }
            finally
            {
                doc.Objects.UnselectAll();
                doc.Objects.Select(made);
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }
            if (cancelled) return Progress.CancelResult("Sprinkle");

            RhinoApp.WriteLine(string.Format(
                Lang.T("Sprinkle: 境界 {2} 個に {1} 個中 {0} 個を{7}、{4}、最小距離 {5}、シード {6}",
                       "Sprinkle: {7} {0} of {1} in {2} boundar{3}, {4}, min distance {5}, seed {6}"),
                points.Count, want2, picked, picked == 1 ? "y" : "ies",
                set.Distribution == 0 ? string.Format(Lang.T("クラスタ偏り {0:0.##}", "Cluster bias {0:0.##}"), set.Bias) : "Noise " + Noise.Labels[(int)spec2.Get()],
                Math.Round(minDist2, 4), spec2.Seed, set.Copy ? Lang.T("コピーを配置", "placed copies") : Lang.T("移動", "moved")));
            return Result.Success;
        }

        /// <summary>Where to pivot a unit: its single instance's base point, else the box centre at zmin.</summary>
        private static Point3d Pivot(ShuffleCommand.Unit u)
        {
            // A unit of exactly one block instance pivots on its insertion point; anything else
            // pivots on the centre of the box's bottom face.
            if (u.Objects.Length == 1 && u.Objects[0] is InstanceObject io) return io.InsertionPoint;
            BoundingBox bb = Mover.Box(u.Objects);
            return new Point3d((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, bb.Min.Z);
        }

        /// <summary>
        /// Spends each region's share of <paramref name="total0"/>, by area, on points at least
        /// <paramref name="minDist"/> apart. <paramref name="prog"/> is the commit's progress or
        /// null for the preview.
        /// </summary>
        private static List<Point3d> Sample(List<Region> regions, SprinkleSettings set, int total0,
            NoiseSpec spec, double minDist, SplitMix64 rng, Progress prog)
        {
            // If the area sum is not positive, the region count is used as the divisor instead.
            double area = regions.Sum(g => g.Area);
            if (!(area > 0)) area = regions.Count;
            int[] take = new int[regions.Count];
            int left = total0;
            for (int i = 0; i < regions.Count; i++)
            {
                // The last region takes whatever is left, so the shares always add up to total0.
                // Example: total 10 over three regions of 1/3 area each gives 3, 3 and 4.
                if (i == regions.Count - 1) { take[i] = left; break; }
                // Math.Min keeps rounding up from overdrawing what is left for the remaining
                // regions.
                int part = Math.Min((int)Math.Round(total0 * regions[i].Area / area, MidpointRounding.AwayFromZero), left);
                take[i] = part;
                left -= part;
            }

            // One hash serves all regions, so spacing also holds between points of different
            // regions.
            SpatialHash grid = new SpatialHash(minDist);
            List<Point3d> kept = new List<Point3d>();
            NoiseKind kind = spec.Get();

            for (int r = 0; r < regions.Count; r++)
            {
                int n = take[r];
                if (n <= 0) continue;
                Region region = regions[r];
                List<Point3d> mine = new List<Point3d>();

                // The Poisson path asks Noise.Poisson for candidates over the region box, seeded
                // by the seed bits plus the region index.
                if (set.Distribution == 1 && kind == NoiseKind.Poisson)
                {
                    List<double[]> raw = Noise.Poisson(Noise.Mix(spec.SeedBits + (ulong)r), spec.Scale, region.Box, null, 30, 0);
                    // Shuffling the candidates before taking the first n spreads the kept points
                    // over the whole box.
                    for (int i = raw.Count - 1; i > 0; i--) { int j = rng.Below(i + 1); (raw[i], raw[j]) = (raw[j], raw[i]); }
                    foreach (double[] q in raw)
                    {
                        if (mine.Count >= n) break;
                        prog?.Step(0);
                        // On cancel, points kept in earlier regions are returned and the current
                        // region's points are dropped.
                        if (prog?.Cancelled == true) return kept;
                        Point3d? at = region.At(q[0], q[1]);
                        if (at.HasValue && grid.Free(at.Value))
                        {
                            grid.Add(at.Value);
                            mine.Add(at.Value);
                            prog?.Step(1);
                        }
                    }
                }
                else
                {
                    double[] box = region.Box;
                    double w = box[2] - box[0], h = box[3] - box[1];
                    // Seeds are drawn even for the Noise distribution, so rng use does not depend
                    // on which path Blend takes.
                    Seeds(box, n, rng, out double[][] seeds, out double radius);
                    // At most max(200·n, 1000) tries, so a region too small for n points spaced
                    // minDist apart ends with fewer points.
                    for (long limit = Math.Max(200L * n, 1000L), tries = 0; tries < limit && mine.Count < n; tries++)
                    {
                        prog?.Step(0);
                        if (prog?.Cancelled == true) return kept;
                        double x, y;
                        if (set.Distribution == 0) Blend(box, seeds, radius, set.Bias, rng, out x, out y);
                        else { x = box[0] + rng.Uniform() * w; y = box[1] + rng.Uniform() * h; }
                        Point3d? at = region.At(x, y);
                        if (!at.HasValue) continue;
                        Point3d p = at.Value;
                        // Non-Poisson noise thins by rejection: a point survives when a uniform
                        // draw is below the noise value, so points gather where the value is high.
                        if (set.Distribution == 1 && kind != NoiseKind.Poisson
                            && rng.Uniform() >= Noise.Unit(kind, Noise.Value(kind, spec.SeedBits, spec.Scale, p.X, p.Y, 5, 0.5, 2)))
                            continue;
                        // Strictly closer than minDist is refused; a point exactly minDist from
                        // another is allowed.
                        if (grid.Free(p))
                        {
                            grid.Add(p);
                            mine.Add(p);
                            prog?.Step(1);
                        }
                    }
                }
                kept.AddRange(mine);
            }
            return kept;
        }

        /// <summary>
        /// Samples 2D points in a box from 0,0 to w,h, with inside deciding membership and no
        /// SpatialHash. Returns at most want points as x,y pairs.
        /// </summary>
        internal static List<double[]> Preview(SprinkleSettings set, double w, double h,
            double unitsPerMeter, int want, Func<double, double, bool> inside)
        {
            NoiseSpec spec = set.Noise.Copy();
            spec.Scale = spec.ScaleFor(unitsPerMeter);
            NoiseKind kind = spec.Get();
            double[] box = { 0, 0, w, h };
            // The 0.7 factor reduces the area, giving a tighter automatic distance: a 10×10 box
            // with want 35 gives 0.5·√2 ≈ 0.71. No tolerance floor is applied here.
            double minDist = set.MinDistance > 0 ? set.MinDistance : 0.5 * Math.Sqrt(w * h * 0.7 / want);
            SplitMix64 rng = new SplitMix64(Noise.Mix(spec.SeedBits ^ Salt));

            List<double[]> got = new List<double[]>();
            // Linear scan of every accepted point, so each test costs one distance check per point
            // already kept.
            Func<double, double, bool> free = (x, y) => got.TrueForAll(q => (q[0] - x) * (q[0] - x) + (q[1] - y) * (q[1] - y) >= minDist * minDist);

            if (set.Distribution == 1 && kind == NoiseKind.Poisson)
            {
                // Unlike Sample, the seed has no region offset, and the Poisson scale is raised to
                // at least w/60.
                List<double[]> raw = Noise.Poisson(Noise.Mix(spec.SeedBits), Math.Max(spec.Scale, w / 60), box, null, 30, 4000);
                for (int i = raw.Count - 1; i > 0; i--) { int j = rng.Below(i + 1); (raw[i], raw[j]) = (raw[j], raw[i]); }
                foreach (double[] p in raw)
                {
                    if (got.Count >= want) break;
                    if (inside(p[0], p[1]) && free(p[0], p[1])) got.Add(p);
                }
                return got;
            }

            Seeds(box, want, rng, out double[][] seeds, out double radius);
            // Same 200·want try budget as Sample, with no 1000 minimum.
            for (int tries = 0; tries < 200 * want && got.Count < want; tries++)
            {
                double x, y;
                if (set.Distribution == 0) Blend(box, seeds, radius, set.Bias, rng, out x, out y);
                else { x = rng.Uniform() * w; y = rng.Uniform() * h; }
                if (!inside(x, y)) continue;
                if (set.Distribution == 1 && kind != NoiseKind.Poisson
                    && rng.Uniform() >= Noise.Unit(kind, Noise.Value(kind, spec.SeedBits, spec.Scale, x, y, 5, 0.5, 2)))
                    continue;
                if (free(x, y)) got.Add(new[] { x, y });
            }
            return got;
        }

        /// <summary>
        /// Example: n = 100 gives max(2, 6) = 6 seeds. A 10×10 box then gets radius 14.14/7.2 ≈
        /// 1.96. Uses 2·count uniform draws.
        /// </summary>
        private static void Seeds(double[] b, int n, SplitMix64 rng, out double[][] seeds, out double radius)
        {
            double w = b[2] - b[0], h = b[3] - b[1];
            int count = Math.Max(2, (int)(Math.Sqrt(n) * 0.6));
            radius = Math.Sqrt(w * w + h * h) / (count * 1.2);
            seeds = new double[count][];
            for (int i = 0; i < count; i++) seeds[i] = new[] { b[0] + rng.Uniform() * w, b[1] + rng.Uniform() * h };
        }

        /// <summary>
        /// Mixes a uniform point with a Gaussian point around a random seed. Example: uniform x 8,
        /// seed sample 2, bias 0.25 gives 8 + (2 − 8)·0.25 = 6.5.
        /// </summary>
        private static void Blend(double[] b, double[][] seeds, double radius, double bias, SplitMix64 rng, out double x, out double y)
        {
            double w = b[2] - b[0], h = b[3] - b[1];
            x = b[0] + rng.Uniform() * w;
            y = b[1] + rng.Uniform() * h;
            // Below this bias the uniform point is returned without touching the seeds, so no
            // further draws are used.
            if (bias < 0.001) return;
            double[] s = seeds[rng.Below(seeds.Length)];
            // The Gaussian point is clamped into the box, so high bias can pile points on the box
            // edges next to seeds.
            double px = Math.Max(b[0], Math.Min(b[2], s[0] + Gauss(rng) * radius));
            double py = Math.Max(b[1], Math.Min(b[3], s[1] + Gauss(rng) * radius));
            x = x + (px - x) * bias;
            y = y + (py - y) * bias;
        }

        private static double Gauss(SplitMix64 rng)
        {
            // Box–Muller transform. 1 − Uniform() keeps a zero draw from reaching Log.
            double u = 1 - rng.Uniform(), v = rng.Uniform();
            return Math.Sqrt(-2 * Math.Log(u)) * Math.Cos(2 * Math.PI * v);
        }

        /// <summary>
        /// Grid hash with cell size equal to the minimum distance, so any point closer than d lies
        /// in the same cell or one of the 26 neighbours.
        /// </summary>
        private sealed class SpatialHash
        {
            private readonly double cell, d2;
            private readonly Dictionary<(long, long, long), List<Point3d>> cells = new Dictionary<(long, long, long), List<Point3d>>();

            public SpatialHash(double d) { cell = d; d2 = d * d; }

            private (long, long, long) Key(Point3d p)
                => ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell), (long)Math.Floor(p.Z / cell));

            public bool Free(Point3d p)
            {
                var (cx, cy, cz) = Key(p);
                for (long a = cx - 1; a <= cx + 1; a++)
                    for (long b = cy - 1; b <= cy + 1; b++)
                        for (long e = cz - 1; e <= cz + 1; e++)
                            if (cells.TryGetValue((a, b, e), out List<Point3d> list))
                                foreach (Point3d q in list)
                                    if ((q - p).SquareLength < d2) return false;
                return true;
            }

            public void Add(Point3d p)
            {
                var k = Key(p);
                // Cells are created only when a point lands in them, so memory grows with the
                // number of kept points, not with the area.
                if (!cells.TryGetValue(k, out List<Point3d> list)) cells[k] = list = new List<Point3d>();
                list.Add(p);
            }
        }
    }
}
