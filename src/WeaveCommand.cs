/*
 * Builds a woven structure in Rhino from two picked sets of crossing curves. Both sets are picked
 * and ordered, then their plan crossings are found on XY-flattened copies, and each crossing is
 * marked over or under in a checkerboard pattern. A live panel previews the strands, and
 * confirming it makes the final strands: each curve is lifted up and down through its crossings
 * and optionally piped. WeaveSettings.Current is shared by the pick options, the panel and the
 * final build, and is saved after each stage.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using Rhino.UI;

namespace Obvitix.Tools.Rhino;

[Guid("2f6b8e1c-4a93-4d75-b0c2-6e9d1a3f5b78")]
public sealed class WeaveCommand : Command
{
    static readonly Color LayerColor = Color.FromArgb(170, 110, 50);
    const string LayerName = "○Weave";
    public override string EnglishName => "Weave";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Stops here unless the trial allows the command to run.
        if (!Trial.Allow(doc)) return Result.Cancel;
        var set = WeaveSettings.Current;
        double tol = doc.ModelAbsoluteTolerance;
        // The first set may be preselected; the second one is picked after it,
        // and curves of the first set cannot be picked again.
        var aCrv = PickCurves(set,
            Lang.T("経糸の曲線 (1組目)", "Warp curves (the first set)"), true,
            EnglishName, mode);
        if (aCrv == null) return Result.Cancel;
        var bCrv = PickCurves(set,
            Lang.T("緯糸の曲線 (それと交差する組)", "Weft curves (the set that crosses them)"), false,
            EnglishName, mode, aCrv.Select(c => c.Item1));
        if (bCrv == null) return Result.Cancel;

        // Order returns sorted copies, so the indices i and j below count curves side by side
        // across each set. That is what makes neighbouring curves alternate.
        var A = Order(aCrv.Select(c => c.Item2).ToList());
        var B = Order(bCrv.Select(c => c.Item2).ToList());

        // Crossings are found on copies flattened to the XY plane. Over and under
        // alternate with both indices and the crossing's place along the pair.
        var flatXf = Transform.PlanarProjection(Plane.WorldXY);
        var AFlat = A.Select(c => { var d = c.DuplicateCurve(); d.Transform(flatXf); return d; }).ToList();
        var BFlat = B.Select(c => { var d = c.DuplicateCurve(); d.Transform(flatXf); return d; }).ToList();
        // Each entry holds a crossing parameter and a sign for one curve, where +1 means this
        // curve lies above at that crossing. The parameters come from the flattened copies but are
        // later read on A and B themselves in Strand.
        var onA = A.Select(_ => new List<(double t, double over)>()).ToList();
        var onB = B.Select(_ => new List<(double t, double over)>()).ToList();
        int cross = 0;

        // The total is one step per curve pair plus one step per strand in the final build loop.
        using var prog = Progress.Start("Weave", A.Count * B.Count + A.Count + B.Count);
        for (int i = 0; i < A.Count; i++)
            for (int j = 0; j < B.Count; j++)
            {
                prog.Step();
                if (prog.Cancelled) return Progress.CancelResult("Weave");
                var X = Intersection.CurveCurve(AFlat[i], BFlat[j], tol, tol);
                if (X == null) continue;
                int k = 0;
                // Only point crossings are kept; overlaps are dropped. Sorting by ParameterA makes
                // k count crossings along warp curve i.
                foreach (var e in X.Where(e => e.IsPoint).OrderBy(e => e.ParameterA))
                {
                    // For example, i=0, j=1, k=0 gives an odd sum, so over is -1: the warp goes
                    // under and the weft goes over. The next crossing on the same pair flips both.
                    double over = ((i + j + k) % 2 == 0) ? 1.0 : -1.0;   // this pair over the other
                    onA[i].Add((e.ParameterA, over));
                    onB[j].Add((e.ParameterB, -over));
                    k++; cross++;
                }
            }
        // With no crossings the command fails before the panel opens.
        if (cross == 0)
        {
            RhinoApp.WriteLine(Lang.T("Weave: 2組が平面で交差しない", "Weave: the two sets do not cross in plan"));
            return Result.Failure;
        }

            // Each warp and weft copy is paired with its marks so the preview job can rebuild
            // strands without touching the document.
            var lines = A.Select((c, i) => (c: c.DuplicateCurve(), m: onA[i]))
                .Concat(B.Select((c, j) => (c: c.DuplicateCurve(), m: onB[j]))).ToArray();
            // The slider ranges follow the size of the picked curves.
            double size = LiveTune.Size(aCrv.Concat(bCrv)
                    .Select(w => doc.Objects.FindId(w.Item1)).Where(o => o != null));
            // The ranges come from LiveTune.Fit, given the current value and an upper bound of a
            // tenth of the size for height and a fiftieth for radius.
            var hR = LiveTune.Fit(set.Height, 0, size / 10.0);
            var rR = LiveTune.Fit(set.Radius, 0, size / 50.0);
            // The panel previews the strands; cancelled, nothing is added to the document.
            double angTol0 = doc.ModelAngleToleranceRadians;
            if (!LiveTune.Run(doc, mode, EnglishName, set,
                kn => kn.Slider(Lang.T("上下の高さ", "Height"), hR.min, hR.max, false,
                        () => set.Height, x => set.Height = x, x => x.ToString("0.#"))
                    .Slider(Lang.T("パイプ半径", "Radius"), rR.min, rR.max, false,
                        () => set.Radius, x => set.Radius = x, x => x.ToString("0.##"))
                    .Choice(Lang.T("線の種類", "Output"), new[] { "Polyline", "Curve" },
                        () => set.Output, i => set.Output = i),
                () =>
                {
                    // The settings are copied before the job is created, so a running job keeps
                    // the values it started with.
                    double hh = set.Height, rr = set.Radius; bool sm = set.Output == 1;
                    return new LiveJob(ct =>
                    {
                        var made = new List<GeometryBase>();
                        foreach (var (c, m) in lines)
                        {
                            if (ct.IsCancellationRequested) break;
                            var s = Strand(c, m.Select(p => (p.t, p.over * hh)).ToList(), sm, tol);
                            if (s == null) continue;
                            // Pipes are previewed only while fewer than 200 items have been made.
                            // Past that count, or when piping gives nothing, the bare strand curve
                            // is shown.
                            if (rr > 0 && made.Count < 200)
                            {
                                var pipes = Brep.CreatePipe(s, rr, false, PipeCapMode.Round,
                                    true, tol, angTol0);
                                if (pipes != null && pipes.Length > 0) { made.AddRange(pipes); continue; }
                            }
                            made.Add(s);
                        }
                        return made;
                    });
                }))
                return Result.Cancel;
        // The values as tuned in the panel are kept for the build and for later runs.
        set.Clean(); set.Save();
        int fail = 0;
        var made = new List<GeometryBase>();
        // Warp strands come first and weft strands after, the same order as the preview.
        foreach (var (c, m) in A.Select((x, i) => (x, onA[i])).Concat(B.Select((x, j) => (x, onB[j]))))
        {
            prog.Step();
            if (prog.Cancelled) return Progress.CancelResult("Weave");
            var strand = Strand(c, m.Select(p => (p.t, p.over * set.Height)).ToList(),
                set.Output == 1, tol);
            // Strand returns null for a curve no longer than the tolerance, or when interpolation
            // fails; such curves count as failures.
            if (strand == null) { fail++; continue; }
            if (set.Radius > 0)
            {
                double r = set.Radius;
                double angTol = doc.ModelAngleToleranceRadians;
                // When Await returns false the build was cancelled, and nothing is added to the
                // document.
                if (!prog.Await(ct => Brep.CreatePipe(strand, r, false,
                    PipeCapMode.Round, true, tol, angTol), out Brep[] pipes))
                    return Progress.CancelResult("Weave");
                if (pipes == null || pipes.Length == 0) { fail++; continue; }
                made.AddRange(pipes);
            }
            else made.Add(strand);
        }
        prog.Dispose();
        int lay = QuickOut.LayerIndex(doc, LayerName, LayerColor);
        var attr = QuickOut.Attr(doc, lay);
        var ids = new List<Guid>();
        foreach (var g in made)
        {
            // Each item is either a Brep or a Curve. Only objects that got a non-empty id are
            // counted and passed on.
            Guid id = g is Brep bp ? doc.Objects.AddBrep(bp, attr) : doc.Objects.AddCurve((Curve)g, attr);
            if (id != Guid.Empty) ids.Add(id);
        }
        RhinoApp.WriteLine(string.Format(Lang.T("Weave: 経 {0} x 緯 {1}、交差 {2} -> 糸 {3} 本 -> {4}{5}", "Weave: {0} warp x {1} weft, {2} crossings -> {3} strand(s) on {4}{5}"),
            A.Count, B.Count, cross, ids.Count, LayerName, fail > 0 ? string.Format(Lang.T("、{0} 個失敗", ", {0} failed"), fail) : ""));
        if (ids.Count == 0) return Result.Nothing;
        return SolidKit.Done(doc, ids);
    }

    /// <summary>
    /// Picks a set of curves, with the height, radius and output as command options.
    /// Curves in <paramref name="exclude"/> cannot be picked.
    /// </summary>
    static List<(Guid, Curve)> PickCurves(WeaveSettings set, string prompt, bool pre,
        string page, RunMode mode, IEnumerable<Guid> exclude = null)
    {
        // Both options have a lower bound of 0, so a negative height or radius cannot be typed.
        var hOpt = new OptionDouble(set.Height, 0, double.MaxValue);
        var rOpt = new OptionDouble(set.Radius, 0, double.MaxValue);
        var skip = new HashSet<Guid>(exclude ?? Array.Empty<Guid>());
        var go = new GetObject();
        go.SetCommandPrompt(prompt);
        go.GeometryFilter = ObjectType.Curve;
        go.SubObjectSelect = false;
        // Preselection is enabled only for the first set. For the second set, the current
        // selection is not cleared before picking.
        go.EnablePreSelect(pre, true);
        if (!pre) go.DeselectAllBeforePostSelect = false;
        // Curves of the excluded set are not offered as picks.
        go.SetCustomGeometryFilter((o, g, ci) => !skip.Contains(o.Id));
        Picks.Keep(go);
        List<(Guid, Curve)> res;
        // Options are cleared and added again on every pass. The loop repeats until at least one
        // curve is kept or the pick ends another way.
        for (;;)
        {
            go.ClearCommandOptions();
            go.AddOptionDouble("Height", ref hOpt);
            go.AddOptionDouble("Radius", ref rOpt);
            int oIdx = go.AddOptionList("Output", WeaveSettings.Outputs, set.Output);
            SettingsOption.Add(go);
            // At least one object must be picked, with no upper limit.
            var r = go.GetMultiple(1, 0);
            // The option values are copied back after every result, so typed numbers persist even
            // when curves are picked.
            set.Height = hOpt.CurrentValue;
            set.Radius = rOpt.CurrentValue;
            if (r == GetResult.Option)
            {
                if (go.OptionIndex() == oIdx) set.Output = go.Option().CurrentListOptionIndex;
                set.Clean(); set.Save();
                // A preset chosen on the Settings page stands for the result,
                // so the two numbers are brought up to it.
                if (SettingsOption.Picked(go, page, mode))
                {
                    hOpt.CurrentValue = set.Height;
                    rOpt.CurrentValue = set.Radius;
                }
                Picks.Option(go);
                continue;
            }
            set.Clean(); set.Save();
            // Any result other than an object pick, such as cancel, ends the whole pick with null.
            if (r != GetResult.Object) { Picks.Release(go); return null; }
            res = new List<(Guid, Curve)>();
            foreach (var rr in go.Objects())
            {
                var c = rr.Curve();
                // The excluded ids are checked here as well as in the geometry filter.
                if (c != null && !skip.Contains(rr.ObjectId))
                    res.Add((rr.ObjectId, c));
            }
            if (res.Count > 0) break;
        }
        Picks.Release(go);
        return res;
    }

    /// <summary>Turns the curves one way in plan and sorts them side by side across that direction.</summary>
    static List<Curve> Order(List<Curve> crvs)
    {
        // The curves are duplicated so that reversing never changes the caller's curves. At least
        // one curve is required, and PickCurves guarantees this.
        var c = crvs.Select(x => x.DuplicateCurve()).ToList();
        // The reference direction is the first curve's start-to-end chord in plan. A tiny chord,
        // as on a closed curve, falls back to the X axis.
        var d0 = c[0].PointAtEnd - c[0].PointAtStart; d0.Z = 0;
        if (d0.IsTiny()) d0 = Vector3d.XAxis;
        var dir = Vector3d.Zero;
        foreach (var x in c)
        {
            var d = x.PointAtEnd - x.PointAtStart; d.Z = 0;
            // An open curve pointing against the reference is reversed. A closed curve is left as
            // is but its flipped chord is still summed.
            if (d * d0 < 0) { if (!x.IsClosed) x.Reverse(); d = -d; }
            dir += d;
        }
        if (dir.IsTiny()) dir = d0;
        dir.Unitize();
        // across is dir turned a quarter anticlockwise in XY. For dir=(1,0,0), across is (0,1,0),
        // so curves are sorted by the Y of their midpoints, low to high.
        var across = new Vector3d(-dir.Y, dir.X, 0);
        return c.OrderBy(x => (Vector3d)x.PointAtNormalizedLength(0.5) * across).ToList();
    }

    /// <summary>
    /// The curve lifted up and down through its crossings, eased with a cosine between
    /// them; returned as an interpolated curve or as a polyline.
    /// </summary>
    static Curve Strand(Curve c, List<(double t, double over)> marks, bool smooth, double tol)
    {
        double L = c.GetLength();
        if (L <= tol) return null;
        var m = new List<(double len, double over)>();
        foreach (var (t, over) in marks)
            m.Add((c.GetLength(new Interval(c.Domain.Min, t)), over));
        m.Sort((p, q) => p.len.CompareTo(q.len));
        bool closed = c.IsClosed;
        // On a closed curve, the last mark is copied before the start and the first mark after the
        // end, so easing continues across the seam. For L=10 with marks at 2 (+h) and 7 (-h), the
        // list becomes -3, 2, 7, 12.
        if (closed && m.Count > 0)
        {
            var first = m[0]; var last = m[^1];
            m.Insert(0, (last.len - L, last.over));
            m.Add((first.len + L, first.over));
        }
        else
        {
            // Open ends, and closed curves without marks, are pinned at height zero.
            m.Insert(0, (0, 0));
            m.Add((L, 0));
        }
        int sub = smooth ? 6 : 16;    // samples per half wave
        // For example, 5 marks in smooth mode give 5*2*6=60 samples; the count is never below 32.
        int nS = Math.Max(32, marks.Count * 2 * sub);
        var pts = new List<Point3d>();
        int cur = 0;
        for (int k = 0; k <= nS; k++)
        {
            // The closing sample of a closed curve is skipped because it repeats the first.
            // Closure comes from periodic knots or from re-adding pts[0].
            if (closed && k == nS) break;
            double len = L * k / nS;
            while (cur + 2 < m.Count && m[cur + 1].len < len) cur++;
            var a = m[cur]; var b = m[Math.Min(cur + 1, m.Count - 1)];
            // p is the fraction through the segment, clamped to the range 0 to 1. A zero-length
            // segment gives 0.
            double p = b.len > a.len ? Math.Max(0, Math.Min(1, (len - a.len) / (b.len - a.len))) : 0;
            // With a cosine ease, p=0 gives a.over, p=1 gives b.over, and p=0.5 gives their mean;
            // for +2 and -2 that is 0.
            double z = a.over + (b.over - a.over) * (1 - Math.Cos(Math.PI * p)) / 2;
            double par;
            // When the length cannot be mapped to a parameter, a parameter proportional to k is
            // used instead.
            if (!c.LengthParameter(len, out par)) par = c.Domain.ParameterAt((double)k / nS);
            pts.Add(c.PointAt(par) + new Vector3d(0, 0, z));
        }
        // Smooth output is a degree-3 interpolated curve through the samples; otherwise the
        // samples form a polyline.
        if (smooth)
            return Curve.CreateInterpolatedCurve(pts, 3,
                closed ? CurveKnotStyle.ChordPeriodic : CurveKnotStyle.Chord);
        if (closed) pts.Add(pts[0]);
        return new PolylineCurve(pts);
    }
}
