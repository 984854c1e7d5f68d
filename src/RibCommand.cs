/*
 * Turns each selected closed solid into interlocking plates: two families of planar slabs, each
 * slotted halfway so crossing plates slide together. The command reads options, shows a live
 * preview of plate faces as section curves, and checks the plate count per family. It then runs
 * Compute per solid under a progress bar and writes plate solids, flat outlines laid out in XY, or
 * both. Compute builds a grid of lines along the third axis and finds where each line is inside
 * the solid. Those spans decide where each pair of crossing plates gets its matching slots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino;

[System.Runtime.InteropServices.Guid("8a6d1f39-2c4b-4e85-b0f7-5e9c3a1d6b24")]
public sealed class RibCommand : Command
{
    /// <summary>
    /// Upper limit on plates in one family of one solid; over it the command stops and suggests a
    /// larger spacing.
    /// </summary>
    const int MaxPerFamily = 60;

    public override string EnglishName => "Rib";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!Trial.Allow(doc)) return Result.Cancel;
        var set = RibSettings.Current;

        var go = new GetObject();
        go.SetCommandPrompt(Lang.T("リブにするソリッドを選択", "Solid to rib"));
        go.GeometryFilter = ObjectType.Brep | ObjectType.Extrusion | ObjectType.SubD;
        go.GroupSelect = true;
        go.SubObjectSelect = false;
        go.EnablePreSelect(true, true);
        Picks.Keep(go);
        GetResult res;
        // Each pass rebuilds the options so they show the current settings. The loop ends on
        // anything but an option click.
        while (true)
        {
            go.ClearCommandOptions();
            int axesOpt = go.AddOptionList("Axes", RibSettings.AxesNames, set.Axes);
            var spacingOpt = new OptionDouble(set.Spacing, 0.0, 1e12);
            var thicknessOpt = new OptionDouble(set.Thickness, 0.0, 1e12);
            var clearanceOpt = new OptionDouble(set.Clearance, 0.0, 1e12);
            go.AddOptionDouble("Spacing", ref spacingOpt, Lang.T("プレートのピッチ (0 = 自動)", "plate pitch (0 = Auto)"));
            go.AddOptionDouble("Thickness", ref thicknessOpt, Lang.T("プレートの厚み (0 = 自動)", "plate thickness (0 = Auto)"));
            go.AddOptionDouble("Clearance", ref clearanceOpt);
            int outputOpt = go.AddOptionList("Output", RibSettings.Outputs, set.Output);
            SettingsOption.Add(go);
            res = go.GetMultiple(1, 0);
            // The shared settings option is handled elsewhere, so the loop restarts without
            // copying values back from this pass.
            if (res == GetResult.Option && SettingsOption.Picked(go, EnglishName, mode)) { Picks.Option(go); continue; }
            // The typed numbers are stored before the break check, so values edited during
            // selection are kept when objects are picked.
            set.Spacing = spacingOpt.CurrentValue; set.Thickness = thicknessOpt.CurrentValue;
            set.Clearance = clearanceOpt.CurrentValue;
            if (res != GetResult.Option) break;
            if (go.OptionIndex() == axesOpt) set.Axes = go.Option().CurrentListOptionIndex;
            if (go.OptionIndex() == outputOpt) set.Output = go.Option().CurrentListOptionIndex;
            set.Clean(); set.Save();
            Picks.Option(go);
        }
        set.Clean(); set.Save();
        // Cancel, nothing picked, or any other result ends the command without geometry.
        if (res != GetResult.Object) { Picks.Release(go); return Result.Cancel; }

        // Distinct drops an object picked twice, for example through a group and on its own.
        var srcs = go.Objects().Select(o => o.Object()).Where(o => o != null).Distinct().ToArray();
        Picks.Release(go);
        double tol = doc.ModelAbsoluteTolerance;

        int count = 0, unslotted = 0, skipped = 0, flatCount = 0;
        var newIds = new List<Guid>();
        double rowX = double.NaN, rowY = 0;
        // Extrusions and SubDs become Breps, and everything is duplicated, so the preview job
        // works on copies rather than document objects.
        var all = srcs.Select(o => o.Geometry).Where(g => g is Brep || g is Extrusion || g is SubD)
            .Select(g => g is Extrusion e ? e.ToBrep() : g is SubD d ? d.ToBrep(SubDToBrepOptions.Default) : (Brep)g)
            .Where(b => b != null).Select(b => b.DuplicateBrep()).ToList();
        var all_box = BoundingBox.Empty; foreach (var solid in all) all_box.Union(solid.GetBoundingBox(true));
        double big_all = all_box.IsValid ? Math.Max(all_box.Diagonal.X, Math.Max(all_box.Diagonal.Y, all_box.Diagonal.Z)) : 0.0;
        // The preview runs only when at least one solid has an overall extent larger than the
        // tolerance.
        if (all.Count > 0 && big_all > tol)
        {
            // Auto defaults come from the largest extent of all solids together: spacing is a
            // eighth of it and thickness a tenth of the spacing. The sliders widen their ranges so
            // these defaults always fit.
            double sp0 = set.Spacing > 0 ? set.Spacing : big_all / 8.0, th0 = set.Thickness > 0 ? set.Thickness : sp0 / 10.0;
            if (!LiveTune.Run(doc, mode, "Rib", set,
                kn => kn.Choice(Lang.T("方向", "Axes"), RibSettings.AxesNames, () => set.Axes, i => set.Axes = i)
                   .Slider(Lang.T("間隔", "Spacing"), Math.Min(sp0, big_all / 100), Math.Max(sp0, big_all), true, () => set.Spacing > 0 ? set.Spacing : sp0, x => set.Spacing = x, x => x.ToString("0.###"))
                   .Slider(Lang.T("板厚", "Thickness"), Math.Min(th0, big_all / 1000), Math.Max(th0, big_all / 10), true, () => set.Thickness > 0 ? set.Thickness : th0, x => set.Thickness = x, x => x.ToString("0.###")),
                () => { var s0 = LiveTune.Copy(set); s0.Clean();
                    // The job reads the snapshot s0, so slider moves during a run do not change
                    // values mid-job. It returns whatever curves it has when cancelled.
                    return new LiveJob(ct => { var outs = new List<GeometryBase>();
                        foreach (var solid in all)
                        {
                            var bx = solid.GetBoundingBox(true);
                            var d = new[] { bx.Max.X - bx.Min.X, bx.Max.Y - bx.Min.Y, bx.Max.Z - bx.Min.Z };
                            // Auto values here are per solid, from that solid's own box, the same
                            // rule the real run uses.
                            double sp = s0.Spacing > 0 ? s0.Spacing : d.Max() / 8.0, th = s0.Thickness > 0 ? s0.Thickness : sp / 10.0;
                            if (sp <= tol) continue;
                            // u and v are the two plate normals: XY gives 0 and 1, YZ gives 1 and
                            // 2, and any other choice gives 0 and 2.
                            int u = s0.Axes == (int)RibAxes.YZ ? 1 : 0, v = s0.Axes == (int)RibAxes.XY ? 1 : 2;
                            foreach (int axis in new[] { u, v })
                            {
                                var fs = Positions(Min(bx, axis), Max(bx, axis), sp);
                                if (fs.Count > 200) continue; // この断面は試し描きを飛ばす
                                // The preview draws only the two faces of each plate, as sections
                                // at p ± th/2, with no slots.
                                foreach (double p in fs) foreach (double off in new[] { -th / 2.0, th / 2.0 })
                                {
                                    if (ct.IsCancellationRequested) return outs;
                                    if (Intersection.BrepPlane(solid, MidPlane(axis, p + off), tol, out var c, out _) && c != null) outs.AddRange(c);
                                }
                            }
                        }
                        return outs; });
                }))
                return Result.Cancel; // Esc = 何もしない
            set.Clean(); set.Save();
        }
        // Each solid's real plate count is measured here, before any heavy work.
        var items = new List<(GeometryBase geo, BoundingBox box, double sp, double th)>();
        long totalWork = 0; int maxPerSolid = 0; double maxStep = 0;
        foreach (var o in srcs)
        {
            if (!(o.Geometry is Brep || o.Geometry is Extrusion || o.Geometry is SubD)) { skipped++; continue; }
            var box = o.Geometry.GetBoundingBox(true);
            if (!box.IsValid) { skipped++; continue; }
            var d3 = new[] { box.Max.X - box.Min.X, box.Max.Y - box.Min.Y, box.Max.Z - box.Min.Z };
            double s = set.Spacing > 0 ? set.Spacing : d3.Max() / 8.0;
            double t = set.Thickness > 0 ? set.Thickness : s / 10.0;
            // Both spacing and thickness must exceed the tolerance, or the solid is skipped.
            if (s <= tol || t <= tol) { skipped++; continue; }
            int axes = set.Axes == (int)RibAxes.YZ ? 1 : 0;
            int v2 = set.Axes == (int)RibAxes.XY ? 1 : 2;
            int c1 = Positions(Min(box, axes), Max(box, axes), s).Count;
            int c2 = Positions(Min(box, v2), Max(box, v2), s).Count;
            int per = Math.Max(c1, c2);
            // maxStep is the larger extent of the worst solid, used to suggest a spacing that
            // keeps it within the limit.
            if (per > maxPerSolid) { maxPerSolid = per; maxStep = Math.Max(d3[axes], d3[v2]); }
            items.Add((o.Geometry.Duplicate(), box, s, t));
            // This total matches the bumps in Compute: one per grid line (c1·c2), then one per
            // plate position (c1 + c2).
            totalWork += (long)c1 * c2 + c1 + c2;
        }
        // Example: maxStep 3000 gives 3000/60 = 50, shown by Nice as "50".
        if (maxPerSolid > MaxPerFamily)
            return Progress.TooHeavy("Rib", maxPerSolid, MaxPerFamily,
                string.Format(Lang.T("Spacing を {0} 以上にするか 0 (自動) にしてください", "Set Spacing to {0} or more, or 0 (Auto)"), Nice(maxStep / MaxPerFamily)));
        var parts = new List<(List<(Brep plate, Plane mid)> plates, BoundingBox box, double t)>();
        bool cancelled = false;
        // The work total is kept between 1 and int.MaxValue for the progress bar.
        using (var prog = Progress.Start("Rib", (int)Math.Min(int.MaxValue, Math.Max(1L, totalWork)), true))
        {
            foreach (var it in items)
            {
                if (prog.Cancelled) { cancelled = true; break; }
                // A false Await stops the whole run; the geometry already computed is discarded.
                if (!prog.Await(ct => Compute(it.geo, it.box, set.Axes, it.sp, it.th, set.Clearance, tol, prog, ct), out var result)) { cancelled = true; break; }
                // A null plate list means the shape was not a closed solid, so it counts as
                // skipped.
                if (result.plates == null) { skipped++; continue; }
                unslotted += result.dropped;
                parts.Add((result.plates, it.box, it.th));
            }
        }
        if (cancelled) return Progress.CancelResult("Rib");
        int ribIndex = QuickOut.LayerIndex(doc, "○Rib", global::System.Drawing.Color.SaddleBrown);
        var ribAttr = QuickOut.Attr(doc, ribIndex);
        // Flat output needs its own layer; pure solid output leaves it at -1, and Flat is never
        // called.
        int flatIndex = set.Output == (int)RibOutput.Solid ? -1 : FlatLayer(doc, ribIndex);
        foreach (var (plates, box, t) in parts)
        {
            // The flat layout row starts just right of the first part's box, at its lower Y, and
            // grows right across all parts.
            if (double.IsNaN(rowX)) { rowX = box.Max.X + t; rowY = box.Min.Y; }
            foreach (var (plate, mid) in plates)
            {
                count++;
                if (set.Output != (int)RibOutput.Flat)
                {
                    var id = doc.Objects.AddBrep(plate, ribAttr);
                    if (id != Guid.Empty) newIds.Add(id);
                }
                if (set.Output != (int)RibOutput.Solid)
                    flatCount += Flat(doc, plate, mid, flatIndex, ref rowX, rowY, t / 4, newIds, tol);
            }
        }

        // No objects were added, for example when every solid was skipped.
        if (newIds.Count == 0)
        {
            RhinoApp.WriteLine(Lang.T("Rib: プレートなし ({0} 個は閉じたソリッドでないか小さすぎる)", "Rib: no plates ({0} not a closed solid or too small)"), skipped);
            return Result.Nothing;
        }
        doc.Objects.UnselectAll();
        foreach (var objId in newIds) doc.Objects.Select(objId);
        doc.Views.Redraw();
        RhinoApp.WriteLine(string.Format(
            Lang.T("Rib: プレート {0} 枚、平面の外形 {1} 個、スリット無しのプレート {2} 枚 (ブール演算失敗)、{3} 個スキップ", "Rib: {0} plates, {1} flat outlines, {2} plate(s) left unslotted (boolean failed), {3} skipped"),
            count, flatCount, unslotted, skipped));
        return Result.Success;
    }

    static string Nice(double x)
    {
        // Zero, negative and NaN all give "0".
        if (!(x > 0)) return "0";
        // Rounds up to two significant digits: for 0.0347, mag is 0.001, 34.7 rounds up to 35, and
        // the result is 0.035.
        double mag = Math.Pow(10, Math.Floor(Math.Log10(x)) - 1);
        return (Math.Ceiling(x / mag) * mag).ToString("G4", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Plates are built for both families first. Each plate is then slotted where it meets the
    /// other family, as found by Spans.
    /// </summary>
    static (List<(Brep plate, Plane mid)> plates, int dropped) Compute(GeometryBase geo, BoundingBox box,
        int axes, double s, double t, double c, double tol, Progress prog, CancellationToken ct)
    {
        var solid = geo is Extrusion ex ? ex.ToBrep() : geo is SubD sd ? sd.ToBrep(SubDToBrepOptions.Default) : geo as Brep;
        if (solid == null || !solid.IsSolid) return (null, 0);
        int dropped = 0;
        int u = axes == (int)RibAxes.YZ ? 1 : 0;
        int v = axes == (int)RibAxes.XY ? 1 : 2;
        // Axis indices 0, 1 and 2 add to 3, so w is the axis normal to neither plate family.
        int w = 3 - u - v;
        var us = Positions(Min(box, u), Max(box, u), s);
        var vs = Positions(Min(box, v), Max(box, v), s);
        // Keyed by (u index, v index); only grid lines that pass through material are stored.
        var spans = new Dictionary<(int, int), List<Interval>>();
        for (int ui = 0; ui < us.Count; ui++) for (int vi = 0; vi < vs.Count; vi++)
        {
            if (ct.IsCancellationRequested) return (null, 0);
            prog.Bump(1);
            var iv = Spans(solid, box, u, us[ui], v, vs[vi], w, tol);
            if (iv.Count > 0) spans[(ui, vi)] = iv;
        }
        // Slots run past the span end by thickness, clearance and spacing, so the cutter leaves
        // through the plate edge.
        double overshoot = t + c + s;
        var plates = new List<(Brep plate, Plane mid)>();
        for (int pass = 0; pass < 2; pass++)
        {
            int axis = pass == 0 ? u : v;
            var ps = pass == 0 ? us : vs;
            for (int pi = 0; pi < ps.Count; pi++)
            {
                if (ct.IsCancellationRequested) return (null, 0);
                prog.Bump(1); // プレートの外形
                var mid = MidPlane(axis, ps[pi]);
                foreach (var plate in Plate(solid, mid, t, tol))
                {
                    if (ct.IsCancellationRequested) return (null, 0);
                    // On u-plate pi, its crossings with every v-plate are the spans whose first
                    // key is pi; for v-plates the second key is used.
                    var poly = pass == 0 ? spans.Where(kv => kv.Key.Item1 == pi) : spans.Where(kv => kv.Key.Item2 == pi);
                    var holes = new List<Brep>();
                    foreach (var kv in poly)
                    {
                        double along = pass == 0 ? vs[kv.Key.Item2] : us[kv.Key.Item1];
                        int width = pass == 0 ? v : u;
                        foreach (var iv in kv.Value)
                        {
                            double spanMid = iv.Mid;
                            var lo = new double[3]; var hi = new double[3];
                            // The cutter is 2t deep along the plate normal, while the plate is
                            // only t thick, so it passes fully through both faces.
                            lo[axis] = ps[pi] - t; hi[axis] = ps[pi] + t;
                            // The slot width is the crossing plate's thickness plus the clearance,
                            // centred on that plate.
                            lo[width] = along - t / 2 - c / 2; hi[width] = along + t / 2 + c / 2;
                            // Halving joint: u-plates are cut from the span midpoint upward and
                            // v-plates from below up to the midpoint. For a span 0..10, the u slot
                            // is 5..10+overshoot and the v slot is -overshoot..5, so the two meet
                            // at 5.
                            if (pass == 0) { lo[w] = spanMid; hi[w] = iv.Max + overshoot; }
                            else { lo[w] = iv.Min - overshoot; hi[w] = spanMid; }
                            var hole = new BoundingBox(new Point3d(lo[0], lo[1], lo[2]), new Point3d(hi[0], hi[1], hi[2]));
                            // One section can give several separate plate pieces, so only cutters
                            // touching this piece are used.
                            if (BoundingBox.Intersection(hole, plate.GetBoundingBox(true)).IsValid) holes.Add(hole.ToBrep());
                        }
                    }
                    var outPlate = plate;
                    if (holes.Count > 0)
                    {
                        var res = Brep.CreateBooleanDifference(new[] { plate }, holes, tol);
                        // Only a single-piece result is accepted. Otherwise the uncut plate is
                        // kept and counted as unslotted.
                        if (res != null && res.Length == 1) outPlate = res[0];
                        else dropped++;
                    }
                    plates.Add((outPlate, mid));
                }
            }
        }
        return (plates, dropped);
    }


    static double Min(BoundingBox b, int a) => a == 0 ? b.Min.X : a == 1 ? b.Min.Y : b.Min.Z;
    static double Max(BoundingBox b, int a) => a == 0 ? b.Max.X : a == 1 ? b.Max.Y : b.Max.Z;

    static List<double> Positions(double lo, double hi, double s)
    {
        double len = hi - lo;
        // At least one plate is placed even when the extent is shorter than s.
        int n = Math.Max(1, (int)Math.Floor(len / s));
        // The positions are centred in the range. Example: lo 0, hi 10, s 3 gives n 3 and start 2,
        // so plates at 2, 5 and 8.
        double start = (lo + hi) / 2 - (n - 1) * s / 2;
        var ps = new List<double>();
        for (int i = 0; i < n; i++) ps.Add(start + i * s);
        return ps;
    }

    /// <summary>
    /// The plane is normal to the given axis and passes through coordinate p on it.
    /// </summary>
    static Plane MidPlane(int axis, double p) => axis switch
    {
        0 => new Plane(new Point3d(p, 0, 0), Vector3d.YAxis, Vector3d.ZAxis),
        1 => new Plane(new Point3d(0, p, 0), Vector3d.XAxis, Vector3d.ZAxis),
        _ => new Plane(new Point3d(0, 0, p), Vector3d.XAxis, Vector3d.YAxis),
    };

    static List<Brep> Plate(Brep solid, Plane mid, double t, double tol)
    {
        var result = new List<Brep>();
        if (!Intersection.BrepPlane(solid, mid, tol, out var cv, out _) || cv == null || cv.Length == 0) return result;
        // Open section curves cannot bound a face and are dropped.
        var loops = Curve.JoinCurves(cv, tol).Where(c => c.IsClosed).ToArray();
        if (loops.Length == 0) return result;
        var faces = Brep.CreatePlanarBreps(loops, tol);
        if (faces == null) return result;
        foreach (var f in faces) foreach (var face in f.Faces)
        {
            var plate = Brep.CreateFromOffsetFace(face, t / 2, tol, true, true); // 両側に t/2 ずつ
            // Only offsets that form a closed solid are kept.
            if (plate != null && plate.IsSolid) result.Add(plate);
        }
        return result;
    }

    /// <summary>
    /// Finds where the grid line through (pu, pv) along w is inside the solid, as intervals of the
    /// w coordinate.
    /// </summary>
    static List<Interval> Spans(Brep solid, BoundingBox box, int u, double pu, int v, double pv, int w, double tol)
    {
        var lo = new double[3]; var hi = new double[3];
        lo[u] = pu; hi[u] = pu; lo[v] = pv; hi[v] = pv;
        // Extending past the box by more than its diagonal keeps both line ends outside the solid.
        double overs = 1.0 + box.Diagonal.Length;
        lo[w] = Min(box, w) - overs; hi[w] = Max(box, w) + overs;
        var sweep = new LineCurve(new Point3d(lo[0], lo[1], lo[2]), new Point3d(hi[0], hi[1], hi[2]));
        var spans = new List<Interval>();
        if (!Intersection.CurveBrep(sweep, solid, tol, out _, out var points) || points == null) return spans;
        var ts = points.Select(p => w == 0 ? p.X : w == 1 ? p.Y : p.Z).OrderBy(x => x).ToList();
        // Sorted hits are paired in order as entry and exit; an odd last hit is ignored.
        for (int i = 0; i + 1 < ts.Count; i += 2)
            if (ts[i + 1] - ts[i] > tol) spans.Add(new Interval(ts[i], ts[i + 1])); // 長さのない接触は捨てる
        return spans;
    }

    static int FlatLayer(RhinoDoc doc, int parent)
    {
        // The Flat sublayer is reused if it already exists; otherwise it is created under the
        // given parent.
        int i = doc.Layers.FindByFullPath("○Rib::Flat", -1);
        return i >= 0 ? i : doc.Layers.Add(new Layer { Name = "Flat", Color = System.Drawing.Color.Red, ParentLayerId = doc.Layers[parent].Id });
    }


    // 外形を WorldXY に移して横に並べて置く
    static int Flat(RhinoDoc doc, Brep plate, Plane mid, int layer, ref double rowX, double rowY, double gap, List<Guid> ids, double tol)
    {
        // The plate is cut at its own mid plane to get its outline.
        if (!Intersection.BrepPlane(plate, mid, tol, out var cv, out _) || cv == null || cv.Length == 0) return 0;
        var loops = Curve.JoinCurves(cv, tol);
        var toXY = Transform.PlaneToPlane(mid, Plane.WorldXY);
        var box = BoundingBox.Empty;
        foreach (var l in loops) { l.Transform(toXY); box.Union(l.GetBoundingBox(true)); }
        if (!box.IsValid) return 0;
        // Moves the outline so its box's lower corner sits at (rowX, rowY, 0).
        var m = Transform.Translation(new Vector3d(rowX - box.Min.X, rowY - box.Min.Y, -box.Min.Z));
        var attr = QuickOut.Attr(doc, layer);
        int n = 0;
        foreach (var l in loops)
        {
            var pts = QuickOut.Points(l, doc);
            // Loops that give fewer than two points cannot form a polyline and are skipped.
            if (pts == null || pts.Count < 2) continue;
            var poly = new PolylineCurve(pts); poly.Transform(m);
            var id = doc.Objects.AddCurve(poly, attr);
            if (id != Guid.Empty) { ids.Add(id); n++; }
        }
        // Moves the next outline right by this one's width plus the gap.
        rowX += box.Max.X - box.Min.X + gap;
        return n;
    }
}
