using System;
using System.Collections.Generic;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino;

// A corner where the tangent turns: a G0 join, a polyline bend or a face corner. The point goes on a text dot on
// its own layer.
// With Split on, a curve is replaced by its pieces at the kinks; edges of surfaces and polysurfaces are only checked.
[System.Runtime.InteropServices.Guid("a7c5e290-3d1b-4f86-8e4c-19f6b2d0a5e3")]
public sealed class KinkCommand : Command
{
    static readonly System.Drawing.Color LayerColor = System.Drawing.Color.FromArgb(240, 200, 0);

    const string LayerName = "○Kink";
    const ObjectType Kinds = ObjectType.Curve | ObjectType.Surface | ObjectType.Brep | ObjectType.PolysrfFilter;

    public override string EnglishName => "Kink";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!Trial.Allow(doc)) return Result.Cancel;
        KinkSettings o = KinkSettings.Current;
        double tol = doc.ModelAbsoluteTolerance;
        RhinoObject[] targets;

        GetObject go = new GetObject();
        go.SetCommandPrompt(Lang.T("調べる曲線またはポリサーフェスを選択 (Enter = 表示中の曲線すべて)", "Curves or polysurfaces to check (Enter = all visible curves)"));
        go.GeometryFilter = Kinds;
        go.EnablePreSelect(true, true);
        go.SubObjectSelect = false;
        go.AcceptNothing(true);
        Picks.Keep(go);
        // The angle and split options are saved on every round, so they stick.
        while (true)
        {
            go.ClearCommandOptions();
            OptionDouble optAngle = new OptionDouble(o.Angle, 0.001, 179.0);
            OptionToggle optSplit = new OptionToggle(o.Split, "No", "Yes");
            go.AddOptionDouble("Angle", ref optAngle, Lang.T("報告する最小の折れ角 (度)", "smallest turn reported, degrees"));
            go.AddOptionToggle("Split", ref optSplit);
            SettingsOption.Add(go);
            // At least one object and no upper limit; Enter with nothing picked is allowed by
            // AcceptNothing.
            GetResult select = go.GetMultiple(1, 0);
            o.Angle = optAngle.CurrentValue;
            o.Split = optSplit.CurrentValue;
            // Clean runs before Save, so a stored angle is always tidied first.
            o.Clean();
            o.Save();
            if (select == GetResult.Option)
            {
                SettingsOption.Picked(go, EnglishName, mode);
                Picks.Option(go);
                continue;
            }
            if (select == GetResult.Nothing)
            {
                // Enter checks only visible curves; surfaces and solids must be picked.
                targets = QuickOut.AllVisible(doc, ObjectType.Curve);
            }
            else if (select == GetResult.Object)
            {
                targets = go.Objects()
                    .Select(o => o.Object()).Where(o => o != null).ToArray();
            }
            else
            {
                // Esc or anything else cancels.
                Picks.Release(go);
                return Result.Cancel;
            }
            break;
        }
        Picks.Release(go);

        List<(Point3d Point, double Deg)> found = new List<(Point3d Point, double Deg)>();
        // Split uses the same finding as the dots.
        List<(RhinoObject Obj, Curve[] Pieces)> splits = new List<(RhinoObject Obj, Curve[] Pieces)>();
        int curves = 0;
        bool cancel = false;
        using (Progress bar = Progress.Start("Kink", targets.Length))
        {
            foreach (RhinoObject ro in targets)
            {
                bar.Step();
                if (bar.Cancelled) { cancel = true; break; }
                // The command's own report dots are not part of the model.
                if (AnalysisKit.OnLayer(doc, ro, LayerName)) continue;
                if (ro.Geometry is Curve c)
                {
                    curves++;
                    var turns = Find(c, o.Angle, tol);
                    foreach (var kink in turns) found.Add((c.PointAt(kink.T), kink.Deg));
                    if (o.Split && turns.Count > 0)
                    {
                        Curve[] pieces = SplitAt(c, turns.Select(k => k.T).ToList(), tol);
                        if (pieces != null && pieces.Length > 1) splits.Add((ro, pieces));
                    }
                    continue;
                }
                // Surface or polysurface: every edge is checked as a curve.
                Brep brep = SolidKit.Of(ro.Geometry) ?? (ro.Geometry as Surface)?.ToBrep();
                if (brep == null) continue;
                foreach (BrepEdge e in brep.Edges)
                {
                    // Step(0) polls for cancel during a long edge list without moving the bar.
                    bar.Step(0);
                    if (bar.Cancelled) { cancel = true; break; }
                    // Edges are measured on a copy; the solid itself is never changed.
                    Curve ec = e.DuplicateCurve();
                    if (ec == null) continue;
                    curves++;
                    foreach (var kink in Find(ec, o.Angle, tol))
                        found.Add((ec.PointAt(kink.T), kink.Deg));
                }
            }
        }
        // Cancelling stops before anything is cleared or added, so the document stays as it was.
        if (cancel) return Progress.CancelResult("Kink");
        // Edges shared by two objects give one kink twice: keep the larger of any two closer than the tolerance.
        List<(Point3d Point, double Deg)> kept = new List<(Point3d Point, double Deg)>();
        RTree seen = new RTree();
        foreach (var k in found.OrderByDescending(x => x.Deg))
        {
            bool dupe = false;
            // Kinks come largest first, so the first point kept inside any tolerance sphere has
            // the largest angle.
            seen.Search(new Sphere(k.Point, tol), (s, e) => { dupe = true; e.Cancel = true; });
            // The RTree holds only kept points, so a near pair keeps one point, not a chain.
            if (!dupe) { seen.Insert(k.Point, kept.Count); kept.Add(k); }
        }
        doc.Objects.UnselectAll();
        // Dots from an earlier run go first.
        AnalysisKit.Clear(doc, LayerName);
        if (kept.Count > 0)
        {
            ObjectAttributes attr = QuickOut.Attr(doc, QuickOut.LayerIndex(doc, LayerName, LayerColor));
            foreach (var k in kept) doc.Objects.AddTextDot(AnalysisKit.F(k.Deg, 1) + "°", k.Point, attr);
        }
        // Each split curve is replaced by its pieces with the same attributes; the pieces end up selected.
        int pieceCount = 0;
        foreach (var (obj, pieces) in splits)
        {
            // The attributes are copied before the delete, while the object still holds them.
            ObjectAttributes attr = obj.Attributes.Duplicate();
            // A curve that cannot be deleted gets no pieces, so it is never doubled.
            if (!doc.Objects.Delete(obj, true)) continue;
            foreach (Curve p in pieces)
            {
                Guid id = doc.Objects.AddCurve(p, attr);
                if (id != Guid.Empty) { doc.Objects.Select(id); pieceCount++; }
            }
        }
        doc.Views.Redraw();
        RhinoApp.WriteLine(string.Format(Lang.T("Kink: 曲線・エッジ {2} 本に {1}° を超える折れ {0} 箇所{3} -> {4}", "Kink: {0} kink(s) over {1}° in {2} curve(s)/edge(s){3} -> {4}"),
            kept.Count, AnalysisKit.F(o.Angle, 2), curves, o.Split ? string.Format(Lang.T("。曲線 {0} 本を {1} 本に分割", "; {0} curve(s) split into {1} piece(s)"), splits.Count, pieceCount) : "", LayerName));
        return Result.Success;
    }

    // Kink: the curve's own discontinuities, plus the seam of a closed curve. Returns (parameter, turn in degrees).
    static List<(double T, double Deg)> Find(Curve c, double minDeg, double tol)
    {
        List<(double, double)> found = new List<(double, double)>();
        Interval dom = c.Domain;
        double cosMin = System.Math.Cos(RhinoMath.ToRadians(minDeg));
        double from = dom.Min;
        // The guard caps the scan at 100000 discontinuities so a curve that never stops reporting
        // cannot hang the command.
        for (int guard = 0; guard < 100000; guard++)
        {
            // cosMin is the cosine tolerance, so joins turning less than minDeg are passed over
            // here; the Turn check below applies the same limit in degrees.
            if (!c.GetNextDiscontinuity(Continuity.G1_continuous, from, dom.Max, cosMin, 1.0, out double t)) break;
            // GetNextDiscontinuity may report the same parameter again; stopping here keeps the
            // loop from spinning in place.
            if (t <= from) break;
            from = t;
            // A discontinuity within about 2^-32 of the domain end is the end itself; the closed
            // seam is checked below.
            if (t >= dom.Max - 2.3283064365386963E-10) break;
            // The same parameter from both sides: Below gives the incoming tangent and Above the
            // outgoing one.
            double deg = Turn(c, t, t);
            if (deg >= minDeg) found.Add((t, deg));
        }
        // The seam of a closed curve: the domain start is a vertex too when the last point joins the first.
        if (c.IsClosed)
        {
            // Below at the domain end and above at the start compare the tangent arriving at the
            // seam with the one leaving it.
            double deg = Turn(c, dom.Max, dom.Min);
            if (deg >= minDeg) found.Add((dom.Min, deg));
        }
        return found;
    }

    // The angle the tangent turns at one parameter.
    static double Turn(Curve c, double tBelow, double tAbove)
    {
        var deriv0 = c.DerivativeAt(tBelow, 1, CurveEvaluationSide.Below);
        var deriv1 = c.DerivativeAt(tAbove, 1, CurveEvaluationSide.Above);
        // A failed or short evaluation counts as no turn, so that point is never reported.
        if (deriv0 == null || deriv1 == null || deriv0.Length < 2 || deriv1.Length < 2) return 0.0;
        Vector3d d0 = deriv0[1], d1 = deriv1[1];
        // A zero-length derivative cannot be unitized; such a point counts as no turn.
        if (!d0.Unitize() || !d1.Unitize()) return 0.0;
        return RhinoMath.ToDegrees(Vector3d.VectorAngle(d0, d1));
    }

    // The pieces at the kinks, or null when the curve does not split into valid pieces longer than the tolerance.
    static Curve[] SplitAt(Curve c, List<double> ts, double tol)
    {
        Curve work = c.DuplicateCurve();
        List<double> cuts = new List<double>(ts);
        if (work.IsClosed)
        {
            // A closed curve needs its seam on a kink: unless one already sits there, the seam moves to the
            // first kink and the other kinks are found again on the new domain.
            double start = cuts[0];
            Interval dom0 = work.Domain;
            if (!cuts.Any(t => System.Math.Abs(t - dom0.Min) < 2.3283064365386963E-10 || System.Math.Abs(t - dom0.Max) < 2.3283064365386963E-10))
            {
                // Kink points are taken before the seam moves, because every parameter changes
                // with the new domain.
                List<Point3d> kink = cuts.Select(t => work.PointAt(t)).ToList();
                if (!work.ChangeClosedCurveSeam(start)) return null;
                cuts = new List<double>();
                // The first kink becomes the seam, so only the others are found again as cuts.
                foreach (Point3d p in kink.Skip(1))
                    if (work.ClosestPoint(p, out double t)) cuts.Add(t);
            }
            else
            {
                // A kink already sits on the seam: the seam is passed as a cut below.
                cuts = cuts.Where(t => System.Math.Abs(t - dom0.Min) >= 2.3283064365386963E-10 && System.Math.Abs(t - dom0.Max) >= 2.3283064365386963E-10).ToList();
            }
            if (cuts.Count == 0) return null;
        }
        Interval dom = work.Domain;
        // Endpoints and duplicates are not cuts.
        cuts = cuts.Where(t => t > dom.Min + 2.3283064365386963E-10 && t < dom.Max - 2.3283064365386963E-10).Distinct().OrderBy(t => t).ToList();
        if (cuts.Count == 0) return null;
        // Split joins a closed curve's pieces across the seam unless the seam is among the cuts.
        if (work.IsClosed) cuts.Insert(0, dom.Min);
        Curve[] pieces = work.Split(cuts);
        // One invalid piece, or one no longer than the tolerance, rejects the whole split; the
        // curve is then left whole.
        if (pieces == null || !pieces.All(p => p != null && p.IsValid && p.GetLength() > tol)) return null;
        return pieces;
    }
}
