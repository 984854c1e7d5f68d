/*
 * Spans one or more closed curves with a triangulated film, inflates it under a pressure setting,
 * and adds the result to the document as a mesh, SubD or surface. Build fits a plane through
 * samples of all the curves and flattens them onto it. It then places fixed rim samples and free
 * hex-grid points and triangulates them inside the even-odd region, so nested curves become holes.
 * Relax turns that net into a mesh for the current settings. RunCommand keeps one film, rebuilds
 * it only when the density changes, and shows each relaxed mesh through PuffPreview while the
 * settings are adjusted. After Enter, the last relaxed mesh is copied and converted in a
 * cancellable progress step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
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
using Point = Rhino.Geometry.Point;

namespace Obvitix.Tools.Rhino;

/// <summary>Span closed curves with a film and inflate it by a pressure.</summary>
[Guid("4b0f1d6e-8a52-4c3e-9f27-61d8a0c5e3b4")]
public sealed class PuffCommand : Command
{
    public override string EnglishName => "Puff";

    /// <summary>The film: a triangle net spanning the closed curves.</summary>
    private sealed class Film
    {
        /// <summary>
        /// Radius of the circle whose area equals the flattened region, e.g. an area of 314.16
        /// gives 10.
        /// </summary>
        public double Radius;
        /// <summary>
        /// Normal of the fitted plane; Relax pushes free nodes along it when the pressure magnitude
        /// exceeds 1.
        /// </summary>
        public Vector3d Normal;
        public List<double[]> Pts = new List<double[]>(); // [x,y,z], world space
        /// <summary>
        /// Index triples into Pts, wound so their normal agrees with Normal once Build returns.
        /// </summary>
        public List<int[]> Tris = new List<int[]>();
        /// <summary>
        /// Parallel to Pts, index for index; Build rebuilds both lists together when it compacts.
        /// </summary>
        public List<bool> Fix = new List<bool>();         // true: curve sample, stays on its curve
    }

    /// <summary>
    /// Runs in two stages: an interactive loop where each settings change re-relaxes the film and
    /// updates the preview, then one conversion of the accepted mesh into the chosen output. The
    /// finally block saves the settings and hides the preview on every exit from the loop,
    /// including Esc and failure.
    /// </summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!Trial.Allow(doc)) return Result.Cancel;

        var set = PuffSettings.Current;

        var go = new GetObject();
        go.SetCommandPrompt(Lang.T("張る閉じた曲線を選択 (内側は穴)", "Closed curves to span (inner ones are holes)"));
        go.GeometryFilter = ObjectType.Curve;
        // Only closed curves pass this filter, so every curve that reaches Build is closed.
        go.SetCustomGeometryFilter((r, g, ci) => g is Curve c && c.IsClosed);
        go.EnablePreSelect(preSelect: true, noUnselectOthers: true);
        go.SubObjectSelect = false;
        go.GroupSelect = true;
        Picks.Keep(go);
        SettingsOption.Add(go);

        GetResult res;
        // Option picks return to the same prompt; any other result ends the loop, and only an
        // object pick goes on.
        while ((res = go.GetMultiple(1, 0)) == GetResult.Option)
        {
            SettingsOption.Picked(go, EnglishName, mode);
            Picks.Option(go);
        }
        if (res != GetResult.Object) { Picks.Release(go); return Result.Cancel; }
        Picks.Release(go);

        // References that yield no curve are dropped; with none left the command cancels.
        var curves = go.Objects().Select(r => r.Curve()).Where(c => c != null).ToList();
        if (curves.Count == 0) return Result.Cancel;

        double tol = doc.ModelAbsoluteTolerance;
        Film film = null;
        int filmDensity = -1;
        Mesh result = null;
        var conduit = new PuffPreview();

        // rebuild the film when the density changes, relax from the fresh net
        Func<bool> refresh = () =>
        {
            // The net depends only on the curves and the density, so pressure, smooth and output
            // changes skip the rebuild and only relax the stored film again. A failed build leaves
            // film null, which forces another build on the next call.
            if (film == null || filmDensity != set.Density)
            {
                film = Build(curves, set.Density, tol);
                filmDensity = set.Density;
                if (film == null) return false;
            }
            result = Relax(film, set);
            conduit.Mesh = result;
            conduit.Enabled = true;
            doc.Views.Redraw();
            return true;
        };

        var knobs = (Knobs)null;
        try
        {
            // A failing first refresh means the curves enclose no usable area, so the command
            // stops before any panel opens.
            if (!refresh()) { RhinoApp.WriteLine(Lang.T("Puff: この曲線では領域にならない", "Puff: these curves span no region")); return Result.Nothing; }

            // Every panel change clamps the settings and refreshes the preview; saving is left to
            // the command-line path and the finally block.
            knobs = Knobs.Make("Puff", () => { set.Clamp(); refresh(); })
                  .Slider(Lang.T("ふくらみ", "Pressure"), -PuffSettings.MaxPressure, PuffSettings.MaxPressure, false, () => set.Pressure, x => set.Pressure = Math.Round(x, 2), x => x.ToString("0.00"))
                  .Slider(Lang.T("なめらか", "Smooth"), 0, 100, false, () => set.Smooth, x => set.Smooth = (int)Math.Round(x), x => Math.Round(x) + "%")
                  .Whole(Lang.T("密度", "Density"), 4, 60, () => set.Density, x => set.Density = x)
                  .Choice(Lang.T("出力", "Output"), PuffSettings.OutputNames,
                      () => Math.Max(0, Array.IndexOf(PuffSettings.Outputs, set.Output)), k => set.Output = PuffSettings.Outputs[k])
                  .Open();

            // A new GetOption is built on each pass from the current settings, so values changed
            // in the panel appear as the command-line defaults.
            for (;;)
            {
                var gopt = new GetOption();
                gopt.SetCommandPrompt(Lang.T("Puff (Enter で確定)", "Puff (Enter to accept)"));
                gopt.AcceptNothing(true);
                var pressure = new OptionDouble(set.Pressure, -PuffSettings.MaxPressure, PuffSettings.MaxPressure);
                var density = new OptionInteger(set.Density, 4, 60);
                var smooth = new OptionInteger(set.Smooth, 0, 100);
                int iP = gopt.AddOptionDouble("Pressure", ref pressure, Lang.T("圧力 (0 = 石けん膜、1 = 完全なドーム、3 まで = より高く)", "Pressure (0 = soap film, 1 = full dome, up to 3 = taller)"));
                int iD = gopt.AddOptionInteger("Density", ref density, Lang.T("横断方向の三角形数", "Triangles across"));
                int iS = gopt.AddOptionInteger("Smooth", ref smooth, Lang.T("スムーズ % (三角形を均等に)", "Smooth % (even triangles)"));
                int iO = gopt.AddOptionList("Output", PuffSettings.OutputNames, Math.Max(0, Array.IndexOf(PuffSettings.Outputs, set.Output)));
                SettingsOption.Add(gopt);

                var g = gopt.Get();
                if (Knobs.Escaped(knobs))
                    return Result.Cancel;     // an Esc that arrived as the command line's own answer
                if (g == GetResult.Nothing && film == null) { RhinoApp.WriteLine(Lang.T("Puff: この曲線では領域にならない", "Puff: these curves span no region")); return Result.Nothing; }
                if (g == GetResult.Nothing) break; // Enter: accept the film on screen
                // Any result other than Enter or an option, such as Esc, cancels; the finally
                // block still runs.
                if (g != GetResult.Option) return Result.Cancel;

                // When SettingsOption handles the pick, several values can change at once, so they
                // are clamped, the preview refreshed and the panel synced before prompting again.
                if (SettingsOption.Picked(gopt, EnglishName, mode))
                {
                    set.Clamp();
                    if (!refresh()) { RhinoApp.WriteLine(Lang.T("Puff: この曲線では領域にならない", "Puff: these curves span no region")); return Result.Nothing; }
                    knobs?.Sync();
                    continue;
                }

                // Only the picked option is copied back; the others keep the values they were
                // built from.
                int idx = gopt.Option().Index;
                if (idx == iP) set.Pressure = pressure.CurrentValue;
                else if (idx == iD) set.Density = density.CurrentValue;
                else if (idx == iS) set.Smooth = smooth.CurrentValue;
                else if (idx == iO) set.Output = PuffSettings.Outputs[gopt.Option().CurrentListOptionIndex];
                set.Clamp();
                set.Save();

                if (!refresh()) { RhinoApp.WriteLine(Lang.T("Puff: この曲線では領域にならない", "Puff: these curves span no region")); return Result.Nothing; }
                knobs?.Sync();
            }
        }
        finally
        {
            // Runs on every exit from the interactive stage, so the panel closes and the preview
            // disappears even on cancel or failure.
            knobs?.CloseSafe();
            set.Clamp();
            set.Save();
            conduit.Enabled = false;
            doc.Views.Redraw();
        }

        // step 2: only the winning pressure/density builds the real thing
        Guid id = Guid.Empty;
        string label = set.Output == "subd" ? "SubD" : Lang.T("メッシュ", "mesh");
        bool cancelled = false;

        using (var prog = Progress.Start(EnglishName, 0, true))
        {
            prog.Step(0);
            // The conversion works on a copy; result itself is still used for plain mesh output
            // and for the vertex count reported at the end.
            var src = result?.DuplicateMesh();
            if (set.Output == "subd")
            {
                // A false return from Await marks cancellation, which is kept apart from a null
                // SubD; the null SubD ends below as "could not add".
                if (!prog.Await(ct => MeshToSubD(src), out var subd)) { cancelled = true; }
                else if (subd != null) id = doc.Objects.AddSubD(subd);
            }
            else if (set.Output == "surface")
            {
                // A single patch surface is tried only for one rim; with several curves there are
                // holes, so the SubD route is used.
                var rim = curves.Count == 1 ? curves[0].DuplicateCurve() : null;
                int dens = set.Density;
                // Density and radius are copied into locals before the background lambda reads
                // them.
                double rad = film.Radius;
                bool patched = false;
                if (!prog.Await(ct =>
                    {
                        // Patch returns null when its surface strays from the mesh, and then the
                        // SubD conversion takes over.
                        var b = rim != null ? Patch(src, rim, dens, rad, tol) : null;
                        if (b != null) { patched = true; return b; }
                        var sub = MeshToSubD(src);
                        // A failing NURBS conversion yields null, which leaves id empty and
                        // reports a failure.
                        try { return sub?.ToBrep(SubDToBrepOptions.DefaultPacked); }
                        catch (Exception) { return null; }
                    }, out var brep)) { cancelled = true; }
                else
                {
                    // The label tells which route produced the brep, so the final message names a
                    // surface or a polysurface.
                    label = patched ? Lang.T("サーフェス", "surface") : Lang.T("ポリサーフェス (SubD を NURBS 化)", "polysurface (SubD as NURBS)");
                    if (brep != null) id = doc.Objects.AddBrep(brep);
                }
            }
            else id = doc.Objects.AddMesh(result);
        }

        if (cancelled) return Progress.CancelResult(EnglishName);

        // id stays empty when conversion produced nothing or the document refused the object.
        if (id == Guid.Empty) { RhinoApp.WriteLine(Lang.T("Puff: 結果を追加できない", "Puff: could not add the result")); return Result.Failure; }
        doc.Objects.UnselectAll();
        doc.Objects.Select(id);
        doc.Views.Redraw();
        // The pressure is formatted with the invariant culture, so the decimal separator does not
        // follow the user's locale.
        RhinoApp.WriteLine(string.Format(Lang.T("Puff: {0} を追加 (頂点 {1} 個)、圧力 {2}、密度 {3}", "Puff: {0} added ({1} vertices), pressure {2}, density {3}"),
            label, result.Vertices.Count, set.Pressure.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), set.Density));
        return Result.Success;
    }

    /// <summary>A patch surface over a single closed rim, accepted only when it hugs the relaxed mesh.</summary>
    private static Brep Patch(Mesh m, Curve rim, int density, double radius, double tol)
    {
        try
        {
            // the rim is the whole boundary; the relaxed mesh supplies the interior as dense points
            var pts = new List<GeometryBase> { rim };
            int total = m.Vertices.Count;
            // Caps the interior samples near 1500: 3000 vertices give a stride of 2, and fewer
            // than 3000 use every vertex.
            int stride = Math.Max(1, total / 1500);
            for (int i = 0; i < total; i += stride) pts.Add(new Point(m.Vertices.Point3dAt(i)));

            // Keeps spans between 20 and 30: density 30 gives max(20, 15) = 20, and density 60
            // gives 30.
            int spans = Math.Max(20, Math.Min(30, density / 2));
            var b = Brep.CreatePatch(pts, null, spans, spans, true, false, 0, 1000, 1, new bool[4], tol);
            if (b == null) return null;

            // accept only when the patch hugs the relaxed mesh to within a fraction of the radius
            double maxGap = Math.Max(tol * 10, radius * 0.005);
            // Every vertex is checked, not only the sampled ones, against a gap of max(10·tol,
            // 0.005·radius); e.g. radius 100 and tol 0.01 allow 0.5.
            for (int i = 0; i < total; i++)
            {
                var p = m.Vertices.Point3dAt(i);
                if (p.DistanceTo(b.ClosestPoint(p)) > maxGap) return null;
            }
            return b;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The relaxed mesh as a SubD that interpolates the mesh vertices, falling back to the
    /// default conversion when that fails.
    /// </summary>
    internal static SubD MeshToSubD(Mesh mm)
    {
        SubD subd = null;
        try
        {
            using (var o = new SubDCreationOptions { InterpolateMeshVertices = true }) subd = SubD.CreateFromMesh(mm, o);
        }
        catch (Exception) { subd = null; }
        return subd ?? SubD.CreateFromMesh(mm);
    }

    /// <summary>Relaxes the film under the pressure and returns it as a mesh.</summary>
    private static Mesh Relax(Film f, PuffSettings set)
    {
        // Clamped to [-1, 1] here; magnitudes beyond 1 are applied afterwards as extra lift.
        double p = Math.Max(-1.0, Math.Min(1.0, set.Pressure)); // the control is a pressure in [-1, 1]
        // 2/Radius is the mean-curvature sum of a sphere with the film's equivalent radius; e.g. p
        // = 0.5 and Radius 10 give q = 0.1.
        double q = 2.0 * p / f.Radius;
        // Iterations grow with the square of the density: density 20 gives 1600 and density 60
        // gives 14400, within the 20000 cap.
        int iter = Math.Min(20000, 4 * set.Density * set.Density);
        // Smooth 0–100 % becomes a 0–1 factor.
        double drag = set.Smooth / 100.0;

        var pts = PuffCore.Relax(f.Pts, f.Tris, f.Fix, q, iter, drag, null);

        // |p| > 1: push the free nodes further along the normal
        double extra = Math.Abs(set.Pressure);
        // The lift scales each free node's normal displacement by (|p| − 1). With pressure 2.5, a
        // node raised 4 gains 6 more, ending at 2.5 times its height at p = 1. Under negative
        // pressure the displacement is negative, so the push goes the same way.
        if (extra > 1.0)
        {
            var n = f.Normal;
            for (int i = 0; i < pts.Length; i++)
            {
                // Curve samples stay on their curves and are never lifted.
                if (f.Fix[i]) continue;
                double lift = ((pts[i][0] - f.Pts[i][0]) * n.X + (pts[i][1] - f.Pts[i][1]) * n.Y + (pts[i][2] - f.Pts[i][2]) * n.Z) * (extra - 1.0);
                pts[i] = new[] { pts[i][0] + n.X * lift, pts[i][1] + n.Y * lift, pts[i][2] + n.Z * lift };
            }
        }

        var mesh = new Mesh();
        // Double precision keeps vertices far from the origin exact.
        mesh.Vertices.UseDoublePrecisionVertices = true;
        foreach (var v in pts) mesh.Vertices.Add(v[0], v[1], v[2]);
        foreach (var t in f.Tris) mesh.Faces.AddFace(t[0], t[1], t[2]);
        mesh.Normals.ComputeNormals();
        mesh.Compact();
        return mesh;
    }

    /// <summary>The flat triangle net: curves projected onto their fitted plane, rim samples plus a hex fill, triangulated in the plane.</summary>
    private static Film Build(List<Curve> curves, int density, double tol)
    {
        // 1) the target plane: fitted through a sample cloud over every boundary
        var cloud = new List<double[]>();
        foreach (var c in curves)
        {
            // 64 equal parameter steps per curve; a curve that cannot be divided adds nothing to
            // the cloud.
            var ts = c.DivideByCount(64, true);
            if (ts == null) continue;
            foreach (var t in ts) { var pt = c.PointAt(t); cloud.Add(new[] { pt.X, pt.Y, pt.Z }); }
        }
        // A plane needs at least three points.
        if (cloud.Count < 3) return null;

        // The fit array is read as the centre in its first three entries and the normal in the
        // next three.
        var fit = PressCore.FitPlane(cloud);
        var cen = new Point3d(fit[0], fit[1], fit[2]);
        var nor = new Vector3d(fit[3], fit[4], fit[5]);
        var plane = new Plane(cen, nor);
        if (!plane.IsValid) return null;

        // 2) flatten: the curves projected onto the plane
        var flat = Transform.PlanarProjection(plane);
        var proj = curves.Select(c => { var d = c.DuplicateCurve(); d.Transform(flat); return d; }).ToList();

        double region = 0.0;
        // The planar breps give the enclosed area with holes removed; zero, negative or NaN area
        // means no region.
        var breps = Brep.CreatePlanarBreps(proj, tol);
        if (breps != null) foreach (var b in breps) { var amp = AreaMassProperties.Compute(b); if (amp != null) region += amp.Area; }
        if (!(region > 0)) return null;

        // About density edges across the region: an area of 400 with density 20 gives h = 1.
        double h = Math.Sqrt(region) / density; // rim step, about one target edge length
        var f = new Film
        {
            Radius = Math.Sqrt(region / Math.PI), // the pi * r^2 target
            Normal = plane.Normal,
        };

        // 3) rim: each curve sampled by chord length, kinks kept; closed loops for the tessellation
        var loops = new List<List<Point3d>>();
        for (int k = 0; k < curves.Count; k++)
        {
            // Steps no longer than an eighth of the curve, so a smooth small loop gets about eight
            // samples even when h is large.
            var ts = RimParams(proj[k], Math.Min(h, proj[k].GetLength() / 8.0));
            if (ts.Count < 3) continue;
            var loop = new List<Point3d>();
            foreach (var t in ts)
            {
                // The same parameter is read on the original curve for the world position and on
                // its flattened copy for the tessellation loop.
                var w = curves[k].PointAt(t);
                loop.Add(proj[k].PointAt(t));
                f.Pts.Add(new[] { w.X, w.Y, w.Z });
                f.Fix.Add(true);
            }
            loop.Add(loop[0]); // exact close
            loops.Add(loop);
        }

        // 4) fill: one hex grid over the bounding box, kept inside the even-odd region (holes skipped)
        var bb = BoundingBox.Empty;
        // Boxes are taken in plane coordinates, so x and y below are plane parameters.
        foreach (var c in proj) bb.Union(c.GetBoundingBox(plane));
        double spacing = h;            // target spacing: the rim samples
        // Row spacing of √3/2 times the point spacing makes the grid triangles equilateral.
        double dy = spacing * Math.Sqrt(3) / 2;
        int row = 0;
        for (double y = bb.Min.Y + dy * 0.5; y < bb.Max.Y; y += dy, row++)
        {
            // Rows alternate their starting offset by half a spacing to form the hex pattern.
            for (double x = bb.Min.X + (row % 2 == 0 ? spacing * 0.5 : spacing); x < bb.Max.X; x += spacing)
            {
                var g = plane.PointAt(x, y);
                if (!Inside(proj, plane, g, tol)) continue;
                bool awayFromRim = true;
                foreach (var c in proj)
                {
                    // Points closer than half a spacing to any rim are skipped, so no sliver
                    // triangles form against the rim samples.
                    if (c.ClosestPoint(g, out double cp) && c.PointAt(cp).DistanceTo(g) < spacing * 0.5) { awayFromRim = false; break; }
                }
                if (!awayFromRim) continue; // rim-adjacent: the triangulation rim takes over
                f.Pts.Add(new[] { g.X, g.Y, g.Z });
                f.Fix.Add(false);
            }
        }

        // 5) triangulate in the plane with the rim loops as edges
        var flatPts = f.Pts.Select((q, i) => f.Fix[i] ? FlatOf(q, flat) : new Point3d(q[0], q[1], q[2])).ToList();
        // Rim samples are projected to the plane, while free points already lie on it, so the
        // tessellation sees one flat point set with the loops as edges.
        var mesh = Mesh.CreateFromTessellation(flatPts, loops, plane, false);
        if (mesh == null || mesh.Faces.Count == 0) return null;
        // Triangles are needed below, since only A, B and C of each face are read.
        mesh.Faces.ConvertQuadsToTriangles();

        // 6) map each mesh vertex to its nearest film point, keep the faces whose centroid lies inside the region
        var rtree = new RTree();
        for (int i = 0; i < flatPts.Count; i++) rtree.Insert(flatPts[i], i);

        // The tessellation can reorder or add vertices, so each one is matched to the nearest film
        // point within h/4; unmatched vertices get −1.
        var id = new int[mesh.Vertices.Count];
        for (int i = 0; i < id.Length; i++)
        {
            var q = mesh.Vertices.Point3dAt(i);
            int best = -1;
            double bd = double.MaxValue;
            rtree.Search(new Sphere(q, h * 0.25), (s, e) =>
            {
                double dd = flatPts[e.Id].DistanceTo(q);
                if (dd < bd) { bd = dd; best = e.Id; }
            });
            id[i] = best;
        }
        foreach (var fc in mesh.Faces)
        {
            int a = id[fc.A],
                b = id[fc.B],
                c = id[fc.C];
            // Faces with an unmatched corner or two corners on the same film point are dropped.
            if (a < 0 || b < 0 || c < 0 || a == b || b == c || a == c) continue;

            // The centroid test removes triangles spanning holes or bridging outside the region.
            var cen2 = (flatPts[a] + new Vector3d(flatPts[b]) + new Vector3d(flatPts[c])) / 3.0;
            if (!Inside(proj, plane, cen2, tol)) continue; // outside piece near a concave pinch

            // wind every triangle with the plane's normal
            var nrm = Vector3d.CrossProduct(flatPts[b] - flatPts[a], flatPts[c] - flatPts[a]);
            // A triangle whose normal opposes the plane normal has two corners swapped.
            f.Tris.Add(nrm * plane.Normal >= 0 ? new[] { a, b, c } : new[] { a, c, b });
        }
        if (f.Tris.Count == 0) return null;

        // compact to the used vertices
        var remap = new int[f.Pts.Count];
        for (int i = 0; i < remap.Length; i++) remap[i] = -1;
        var keepPts = new List<double[]>();
        var keepFix = new List<bool>();
        foreach (var t in f.Tris)
            for (int k = 0; k < 3; k++)
            {
                // Vertices are renumbered in order of first use by the triangles, so points no
                // triangle uses are dropped and the triangles are rewritten in place.
                if (remap[t[k]] < 0) { remap[t[k]] = keepPts.Count; keepPts.Add(f.Pts[t[k]]); keepFix.Add(f.Fix[t[k]]); }
                t[k] = remap[t[k]];
            }
        f.Pts = keepPts;
        f.Fix = keepFix;
        return f;
    }

    /// <summary>Even-odd test: inside when an odd number of the flattened curves enclose the point.</summary>
    private static bool Inside(List<Curve> proj, Plane plane, Point3d q, double tol)
    {
        // A hole inside an outer curve makes two enclosures, so an even count counts as outside.
        int n = 0;
        foreach (var c in proj)
            if (c.Contains(q, plane, tol * 0.1) == PointContainment.Inside) n++;
        return (n & 1) == 1;
    }

    /// <summary>Rim sample params: chord-length steps, exact at G1 kinks.</summary>
    private static List<double> RimParams(Curve c, double h)
    {
        var dom = c.Domain;
        var corners = new List<double> { dom.T0 };
        // eps keeps a discontinuity at the current parameter or at the domain ends from ending up
        // in the corner list.
        double tp = dom.T0, eps = 1e-9 * Math.Max(1.0, dom.Length);
        // Each G1 break becomes a corner, so kinks are sampled exactly.
        while (c.GetNextDiscontinuity(Continuity.G1_locus_continuous, tp, dom.T1, out double d) && d > tp + eps && d < dom.T1 - eps)
        {
            corners.Add(d);
            tp = d;
        }
        corners.Add(dom.T1);

        var ps = new List<double>();
        double done = 0.0;
        for (int i = 0; i + 1 < corners.Count; i++)
        {
            double len = c.GetLength(new Interval(corners[i], corners[i + 1]));
            ps.Add(corners[i]);
            if (len <= 0 || h <= 0) continue;

            // Each segment between corners is split into equal arc lengths, e.g. length 10 with h
            // 3 gives 4 pieces at 2.5, 5 and 7.5. The −1e-6 keeps length 9 at 3 pieces rather than
            // 4.
            int n = Math.Max(1, (int)Math.Ceiling(len / h - 1e-6));
            for (int j = 1; j < n; j++)
            {
                // done offsets the lengths by the earlier segments, so lengths are measured from
                // the curve start. T1 is never added, as it closes onto T0.
                if (c.LengthParameter(done + len * j / n, out double t)) ps.Add(t);
            }
            done += len;
        }
        return ps;
    }

    /// <summary>
    /// Projects a world point onto the plane with the given transform.
    /// </summary>
    private static Point3d FlatOf(double[] q, Transform flat)
    {
        var pt = new Point3d(q[0], q[1], q[2]);
        pt.Transform(flat);
        return pt;
    }
}

/// <summary>Live shaded+wires view of the relaxed film while the options are open.</summary>
internal sealed class PuffPreview : DisplayConduit
{
    /// <summary>
    /// Set by the command after each relax; null draws nothing.
    /// </summary>
    public Mesh Mesh;
    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        // Including the box keeps the view from clipping the preview.
        if (Mesh != null) e.IncludeBoundingBox(Mesh.GetBoundingBox(false));
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        if (Mesh == null) return;
        var c = Color.FromArgb(230, 120, 40);
        // Drawn shaded at 0.6 transparency with wires in the same colour, so the curves stay
        // visible beneath it.
        e.Display.DrawMeshShaded(Mesh, new DisplayMaterial(c, 0.6));
        e.Display.DrawMeshWires(Mesh, c);
    }
}
