/*
 * Drapes one surface over the selected terrain pieces. Each piece is meshed into one ground mesh,
 * and its plan outlines are sorted into piles and holes by how deeply they nest. The outlines are
 * draped onto the ground, and a plan grid is sampled by rays cast straight down. The draped curves
 * and sampled points go to Brep.CreatePatch. The result can have its holes cut back out, is
 * measured against the sampled points, and is added as a surface or a mesh. One progress bar spans
 * every stage, and a cancel at any stage ends the command.
 */
using System.Runtime.InteropServices;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino;

/// <summary>
/// Veil - drape one surface over terrain pieces. Patch fits it to the
/// outlines of the pieces and to points sampled from above, and the result
/// reports how far the veil sits off the pieces.
/// </summary>
[Guid("94239D11-AD11-4113-9EC4-72F78984B9E4")]
public sealed class VeilCommand : Command
{
    /// <summary>
    /// When the plan extent divided by the spacing gives more cells than this on either axis, the
    /// spacing is raised at 114 to fit.
    /// </summary>
    const int MaxCells = 200;  // per axis
    /// <summary>
    /// Only the largest deviations get a dot, up to this many.
    /// </summary>
    const int MaxMarks = 50;
    public override string EnglishName => "Veil";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!Trial.Allow(doc)) return Result.Cancel;

        var s = VeilSettings.Current;
        var go = new GetObject();
        go.SetCommandPrompt(Lang.T("1枚のサーフェスで覆う地形を選択",
            "Terrain pieces to veil as one surface"));
        go.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter |
            ObjectType.Extrusion | ObjectType.SubD | ObjectType.Mesh;
        go.EnablePreSelect(true, true);
        go.SubObjectSelect = false;
        go.GroupSelect = true;
        go.AcceptNothing(false);
        Picks.Keep(go);

        // Each option pick saves the settings and prompts again; any other result leaves the loop.
        GetResult res = GetResult.Nothing;
        while (true)
        {
            go.ClearCommandOptions();
            // The options are rebuilt on each pass from the saved, clamped settings. The range
            // given here keeps Stiffness between 0.01 and 100, so the division at 192 never
            // divides by zero.
            var st = new OptionDouble(s.Stiffness, 0.01, 100.0);
            var gp = new OptionDouble(s.Spacing, 0.0, double.MaxValue);
            var keep = new OptionToggle(s.KeepHoles, "Fill", "Keep");
            var del = new OptionToggle(s.DeleteOriginals, "Keep", "Delete");
            var mark = new OptionToggle(s.Mark, "No", "Yes");
            go.AddOptionDouble("Spacing", ref gp, Lang.T("格子の間隔 (0 = 自動)", "Grid spacing (0 = Auto)"));
            go.AddOptionDouble("Stiffness", ref st, Lang.T(
                "硬さ (1 = Patch 既定、大きいほど硬い)", "Stiffness (1 = Patch default, higher is stiffer)"));
            go.AddOptionToggle("Holes", ref keep);
            int iOutput = go.AddOptionList("Output", VeilSettings.OutputNames,
                System.Math.Max(0, System.Array.IndexOf(VeilSettings.Outputs, s.Output)));
            go.AddOptionToggle("Originals", ref del);
            go.AddOptionToggle("Mark", ref mark);
            SettingsOption.Add(go);

            // Requires at least one object, with no upper limit.
            res = go.GetMultiple(1, 0);
            if (res != GetResult.Option) break;

            s.Spacing = gp.CurrentValue;
            s.Stiffness = st.CurrentValue;
            s.KeepHoles = keep.CurrentValue;
            s.DeleteOriginals = del.CurrentValue;
            s.Mark = mark.CurrentValue;
            // Only the Output list reports a list index; the other options are read back from
            // their own objects above.
            if (go.Option().Index == iOutput)
                s.Output = VeilSettings.Outputs[go.Option().CurrentListOptionIndex];
            s.Clamp();
            s.Save();
            SettingsOption.Picked(go, EnglishName, mode);
            go.EnablePreSelect(false, true);
            Picks.Option(go);
        }
        if (res != GetResult.Object) { Picks.Release(go); return Result.Cancel; }
        Picks.Release(go);

        var objs = go.Objects().ToList();
        double tol = doc.ModelAbsoluteTolerance;
        var ground = new Mesh();

        // One progress window for the whole run - building the terrain mesh,
        // the drape and the offsets are each too big to sit silent.
        using var bar = Progress.Start("Veil", 0, true);
        foreach (var oRef in objs)
        {
            bar.Step(0);
            if (bar.Cancelled) return Progress.CancelResult("Veil");
            // Unsupported geometry, or geometry that fails to mesh, returns null and is skipped.
            var m = ToMesh(oRef.Geometry());
            if (m != null) ground.Append(m);
        }
        if (ground.Faces.Count == 0)
        {
            RhinoApp.WriteLine(Lang.T("Veil: メッシュ化するものがない", "Veil: nothing to mesh"));
            return Result.Nothing;
        }
        ground.Normals.ComputeNormals();

        var bbox = ground.GetBoundingBox(true);
        // Rays start above the highest point by the larger of 1 and the box diagonal. For example,
        // Max.Z of 10 and a diagonal of 50 gives a top of 60.
        double top = bbox.Max.Z + System.Math.Max(1.0, bbox.Diagonal.Length);
        // The automatic spacing is the larger plan extent divided by 40, so a 200 by 80 plan gives
        // 5.
        double sp = s.Spacing > 0 ? s.Spacing
            : System.Math.Max(bbox.Max.X - bbox.Min.X, bbox.Max.Y - bbox.Min.Y) / 40.0;
        // Pieces with no plan extent give an automatic spacing of 0 and stop here, as does a set
        // spacing at or below tolerance.
        if (sp <= tol)
        {
            RhinoApp.WriteLine(Lang.T("Veil: 平面上の広がりがない", "Veil: the pieces have no extent in plan"));
            return Result.Nothing;
        }
        // These are cell counts; the grid loop below runs to nx inclusive, so it samples nx+1 by
        // ny+1 points.
        int nx = (int)System.Math.Ceiling((bbox.Max.X - bbox.Min.X) / sp);
        int ny = (int)System.Math.Ceiling((bbox.Max.Y - bbox.Min.Y) / sp);
        if (nx > MaxCells || ny > MaxCells)
        {
            // For example, a 1000-wide plan at spacing 2 gives nx = 500; the spacing becomes 2 ×
            // 500/200 = 5, and nx is recomputed as 200.
            sp *= System.Math.Max(nx, ny) / (double)MaxCells;
            nx = (int)System.Math.Ceiling((bbox.Max.X - bbox.Min.X) / sp);
            ny = (int)System.Math.Ceiling((bbox.Max.Y - bbox.Min.Y) / sp);
            RhinoApp.WriteLine(string.Format(
                Lang.T("Veil: 間隔を {0} に拡大 (格子の上限 {1})",
                       "Veil: spacing raised to {0} (grid cap {1})"), Fmt(sp), MaxCells));
        }

        // Where the piles are. Mesh.GetOutlines removes the interior edges,
        // so these are the perimeters: the outer boundary and any holes.
        Polyline[] outlines = null;
        // A throw from GetOutlines is handled the same as finding no outline.
        try { outlines = ground.GetOutlines(Plane.WorldXY); }
        catch (System.Exception) { outlines = null; }
        if (outlines == null || outlines.Length == 0)
        {
            RhinoApp.WriteLine(Lang.T("Veil: 平面の外形がない", "Veil: no outline in plan"));
            return Result.Failure;
        }
        var loops = new List<PolylineCurve>();
        foreach (var pl in outlines)
        {
            // A polyline with fewer than four vertices cannot enclose any area once it is closed.
            if (pl == null || pl.Count < 4) continue;
            var closed = new Polyline(pl);
            if (!closed.IsClosed) closed.Add(closed[0]);
            closed.ReduceSegments(tol);
            var crv = new PolylineCurve(closed);
            if (!crv.IsClosed) continue;
            var area = AreaMassProperties.Compute(crv)?.Area ?? 0;
            // Loops smaller than 1% of a grid cell are dropped as slivers; with a spacing of 5 the
            // cutoff is an area of 0.25.
            if (area > sp * sp * 0.01) loops.Add(crv);
        }
        if (loops.Count == 0)
        {
            RhinoApp.WriteLine(Lang.T("Veil: 平面の外形がない", "Veil: no outline in plan"));
            return Result.Failure;
        }
        // A loop's depth is the number of other loops that contain its start point. An outer
        // boundary has depth 0, a hole in it depth 1, and an island inside that hole depth 2. Even
        // depths are piles and odd depths are holes.
        var depth = loops.Select((c, i) => loops.Where((o, j) => j != i &&
            Inside(o, c.PointAtStart, tol)).Count()).ToList();
        var piles = loops.Where((c, i) => depth[i] % 2 == 0).ToList();
        var holes = loops.Where((c, i) => depth[i] % 2 == 1).ToList();
        // Under Keep, a point inside a hole lies within two loops, and the even count at 173
        // excludes it. Under Fill, only piles are counted, so hole points stay in and Patch spans
        // across the holes.
        var covered = s.KeepHoles ? loops : piles;

        var input = new List<GeometryBase>();
        // Under Fill, hole outlines are not draped, so nothing pins the patch at the hole edges.
        foreach (var lp in s.KeepHoles ? loops : piles)
        {
            var dr = Drape(lp, ground, top, sp, tol);
            if (dr != null) input.Add(dr);
        }

        // Grid points that fall under a pile and are hit from above, taken
        // at the height where the ray meets the ground.
        var supports = new List<Point3d>();
        bar.Set(0, nx + 1);
        for (int i = 0; i <= nx; i++)
        {
            bar.Step(1);
            if (bar.Cancelled) return Progress.CancelResult("Veil");
            for (int j = 0; j <= ny; j++)
            {
                var c = new Point3d(bbox.Min.X + i * sp, bbox.Min.Y + j * sp, 0);
                // A point is covered when an odd number of loops contain it.
                if (covered.Count(o => Inside(o, c, tol)) % 2 == 0) continue;
                // Covered points that a downward ray misses add no support.
                if (!Hit(ground, c, top, out double z)) continue;
                supports.Add(new Point3d(c.X, c.Y, z));
            }
        }
        if (supports.Count > 0) input.Add(new PointCloud(supports));
        if (input.Count == 0)
        {
            RhinoApp.WriteLine(Lang.T("Veil: 上から当たるものがない", "Veil: nothing hit from above"));
            return Result.Failure;
        }

        // The Patch span counts follow the grid cell counts, held between 3 and 60.
        int us = System.Math.Max(3, System.Math.Min(60, nx));
        int vs = System.Math.Max(3, System.Math.Min(60, ny));

        // Patch is the solver. Its flexibility is 1/Stiffness, so the
        // default of 1 leaves Patch's own setting. Patch is the slow step,
        // so it gets its own worker.
        Brep veil = null;
        double flex = 1.0 / s.Stiffness;
        // A false return from Await is treated as a cancel. An exception inside Patch yields null
        // and is reported below as a failure.
        if (!bar.Await(ct =>
        {
            try
            {
                // Arguments in order: trim to the input, no tangency, point spacing of half the
                // grid spacing, flexibility, surface pull of 1, and no fixed edges.
                return Brep.CreatePatch(input, null, us, vs, true, false,
                    sp * 0.5, flex, 1.0, new[] { false, false, false, false }, tol);
            }
            catch (System.Exception) { return null; }
        }, out veil))
            return Progress.CancelResult("Veil");
        if (veil == null)
        {
            RhinoApp.WriteLine(Lang.T("Veil: Patch 失敗 (Spacing を大きく)",
                "Veil: Patch failed (try a larger Spacing)"));
            return Result.Failure;
        }

        // Fill leaves what Patch returned, which bridges each hole. Keep
        // cuts the holes back out by splitting the veil where they project
        // onto it.
        if (s.KeepHoles && holes.Count > 0)
        {
            Brep whole = veil;
            Brep cut;
            if (!bar.Await(ct => CutHoles(whole, holes, top, tol), out cut))
                return Progress.CancelResult("Veil");
            // When cutting fails, CutHoles returns null and the uncut veil is kept.
            veil = cut ?? veil;
        }

        // How far the veil is from each support point, by closest point on
        // the finished surface.
        bar.Step(0);
        var dists = new List<(Point3d P, double D)>();
        foreach (var p in supports)
        {
            bar.Step(0);
            if (bar.Cancelled) return Progress.CancelResult("Veil");
            var cp = veil.ClosestPoint(p);
            // Points with no valid closest point are skipped, so dists can be shorter than
            // supports.
            if (cp.IsValid) dists.Add((p, cp.DistanceTo(p)));
        }
        // Both figures are 0 when there are no distances, so the summary still prints.
        double maxMove = dists.Count > 0 ? dists.Max(o => o.D) : 0;
        double meanMove = dists.Count > 0 ? dists.Average(o => o.D) : 0;

        if (bar.Cancelled) return Progress.CancelResult("Veil");
        bar.Dispose();

        var ids = new List<Guid>();
        // Only "mesh" produces a mesh; any other Output value adds the brep.
        if (s.Output == "mesh")
        {
            var ms = Mesh.CreateFromBrep(veil, MeshingParameters.QualityRenderMesh);
            var join = new Mesh();
            if (ms != null) foreach (var m in ms) join.Append(m);
            if (join.Faces.Count > 0) ids.Add(doc.Objects.AddMesh(join));
        }
        else ids.Add(doc.Objects.AddBrep(veil));
        // Guid.Empty marks an add that failed.
        ids.RemoveAll(g => g == System.Guid.Empty);
        if (ids.Count == 0)
        {
            RhinoApp.WriteLine(Lang.T("Veil: 結果を追加できない", "Veil: could not add the result"));
            return Result.Failure;
        }

        int marked = 0;
        if (s.Mark)
        {
            // Only deviations above 5% of the spacing are marked; at spacing 5 that is 0.25.
            double lim = sp * 0.05;
            // Largest deviations first, so the cap keeps the worst.
            var worst = dists.Where(o => o.D > lim).OrderByDescending(o => o.D)
                .Take(MaxMarks).ToList();
            if (worst.Count > 0)
            {
                var attr = QuickOut.Attr(doc,
                    QuickOut.LayerIndex(doc, "○Veil", System.Drawing.Color.FromArgb(220, 60, 60)));
                foreach (var o in worst)
                    if (doc.Objects.AddTextDot(new TextDot(Fmt(o.D), o.P), attr) != System.Guid.Empty)
                        marked++;
            }
        }

        // The originals are deleted only after the result has been added, so a failed add leaves
        // them in place.
        if (s.DeleteOriginals)
            foreach (var oRef in objs) doc.Objects.Delete(oRef, true);

        doc.Objects.UnselectAll();
        doc.Objects.Select(ids);
        doc.Views.Redraw();
        RhinoApp.WriteLine(string.Format(
            Lang.T("Veil: {1} 個から {0} 1枚、{3} おきに {2} 点、穴 {4} 個{5}。ピースからのずれ 最大 {6}、平均 {7}{8}",
                   "Veil: one {0} from {1} piece(s), {2} points every {3}, {4} hole(s){5}; off the pieces max {6}, mean {7}{8}"),
            s.Output == "mesh" ? Lang.T("メッシュ", "mesh") : Lang.T("サーフェス", "surface"),
            objs.Count, supports.Count, Fmt(sp), holes.Count,
            s.KeepHoles ? "" : Lang.T(" (塞いだ)", " filled"),
            Fmt(maxMove), Fmt(meanMove),
            marked > 0 ? string.Format(Lang.T("、ドット {0} 個 -> ○Veil", ", {0} dot(s) on ○Veil"), marked) : ""));
        return Result.Success;
    }

    /// <summary>
    /// Uses invariant culture and up to three decimals, so 0.12345 prints as "0.123" and 2.5 as
    /// "2.5".
    /// </summary>
    static string Fmt(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Extrusion derives from Surface in RhinoCommon, so its case must come before the Surface case
    /// to reach the Extrusion path.
    /// </summary>
    static Mesh ToMesh(GeometryBase g)
    {
        try
        {
            switch (g)
            {
                case Mesh m: return m.DuplicateMesh();
                case SubD d: return Mesh.CreateFromSubD(d, 3);
                case Extrusion e: return Join(Mesh.CreateFromBrep(e.ToBrep(), MeshingParameters.QualityRenderMesh));
                case Brep b: return Join(Mesh.CreateFromBrep(b, MeshingParameters.QualityRenderMesh));
                case Surface s: return Join(Mesh.CreateFromBrep(Brep.CreateFromSurface(s), MeshingParameters.QualityRenderMesh));
            }
        }
        catch (System.Exception) { }
        return null;
    }

    /// <summary>
    /// Returns null for a null or empty array. Null entries are skipped, so the result can be an
    /// empty mesh.
    /// </summary>
    static Mesh Join(Mesh[] ms)
    {
        if (ms == null || ms.Length == 0) return null;
        var m = new Mesh();
        foreach (var x in ms) if (x != null) m.Append(x);
        return m;
    }

    /// <summary>
    /// Points are flattened to Z = 0. A point lying on the curve within tolerance does not count as
    /// inside.
    /// </summary>
    static bool Inside(Curve c, Point3d p, double tol)
        => c.Contains(new Point3d(p.X, p.Y, 0), Plane.WorldXY, tol) == PointContainment.Inside;

    /// <summary>
    /// MeshRay returns a negative parameter on a miss. The ray is a unit vector pointing down from
    /// top, so the ground height is top − t; with top 60 and t 45, z is 15.
    /// </summary>
    static bool Hit(Mesh ground, Point3d q, double top, out double z)
    {
        double t = Intersection.MeshRay(ground, new Ray3d(new Point3d(q.X, q.Y, top), -Vector3d.ZAxis));
        z = top - t;
        return t >= 0;
    }

    // The outline sits on the top edge, so firing straight down can miss.
    // Step a little to either side, and failing that take the closest point
    // on the ground.
    static Curve Drape(PolylineCurve loop, Mesh ground, double top, double sp, double tol)
    {
        double len = loop.GetLength();
        // Samples every half spacing, with at least 8 points; a loop of length 100 at spacing 5
        // gives 40.
        int n = System.Math.Max(8, (int)System.Math.Ceiling(len / (sp * 0.5)));
        var t = loop.DivideByCount(n, true);
        if (t == null) return null;
        var pts = new List<Point3d>();
        double step = System.Math.Max(tol * 10, sp * 0.02);
        foreach (double u in t)
        {
            var p = loop.PointAt(u);
            bool hit = Hit(ground, p, top, out double z);
            if (!hit)
            {
                var d = loop.TangentAt(u);
                // This is the in-plan normal to the tangent; it is flipped after the first try so
                // that both sides are tested.
                var perp = new Vector3d(-d.Y, d.X, 0);
                for (int k = 0; k < 2 && !hit; k++)
                {
                    hit = Hit(ground, p + perp * step, top, out z);
                    perp = -perp;
                }
            }
            if (!hit)
            {
                // Searches from the point lifted to the top height, so the closest ground point is
                // taken from above.
                var cp = ground.ClosestPoint(new Point3d(p.X, p.Y, top));
                if (!cp.IsValid) continue;
                z = cp.Z;
            }
            pts.Add(new Point3d(p.X, p.Y, z));
        }
        // Fewer than four heights cannot form a closed loop. The first point is repeated to close
        // it.
        if (pts.Count < 4) return null;
        pts.Add(pts[0]);
        return new PolylineCurve(pts);
    }

    // Splits the veil face where the holes come down, keeps the pieces that
    // are not over a hole, and rejoins them. JoinBreps needs exactly one
    // result, otherwise the veil is left as Patch made it.
    static Brep CutHoles(Brep veil, List<PolylineCurve> holes, double top, double tol)
    {
        try
        {
            var cutters = new List<Curve>();
            foreach (var hl in holes)
            {
                var c = hl.DuplicateCurve();
                // Each hole is lifted to the top height and projected straight down onto the veil.
                c.Translate(0, 0, top);
                var p = Curve.ProjectToBrep(c, veil, -Vector3d.ZAxis, tol);
                if (p != null) cutters.AddRange(p);
            }
            // The split below works on a single face, so a multi-face patch is left uncut.
            if (cutters.Count == 0 || veil.Faces.Count != 1) return null;

            var split = veil.Faces[0].Split(cutters, tol);
            if (split == null || split.Faces.Count < 2) return null;

            var parts = new List<Brep>();
            foreach (var f in split.Faces)
            {
                var fb = f.DuplicateFace(false);
                // A piece is judged by the centre of its first mesh face. A piece that cannot be
                // meshed is kept.
                var m = Join(Mesh.CreateFromBrep(fb, MeshingParameters.FastRenderMesh));
                if (m == null || m.Faces.Count == 0) { parts.Add(fb); continue; }
                var c = m.Faces.GetFaceCenter(0);
                if (!holes.Any(h => Inside(h, c, tol))) parts.Add(fb);
            }
            var joined = Brep.JoinBreps(parts, tol);
            // Any result other than exactly one joined brep returns null, and the caller keeps the
            // uncut veil.
            return joined != null && joined.Length == 1 ? joined[0] : null;
        }
        catch (System.Exception) { return null; }
    }
}
