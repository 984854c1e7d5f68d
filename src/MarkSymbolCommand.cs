/*
 * Places flat symbol outlines, optionally filled, at points taken from picked objects or from
 * clicked points, and hands each shape with its size to a MarkOut run that finishes with Done.
 * RunCommand first runs a GetObject loop in which each option choice is written into the shared
 * MarkSymbolSettings.Current object and the prompt is rebuilt. Picking objects sends them through
 * Points, Symbols and Make, while Enter with nothing picked switches to a click loop that places
 * one symbol per click. A live preview of the current selection and a settings popup stay open
 * until the finally block disables and closes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Color = System.Drawing.Color;

namespace Obvitix.Tools.Rhino;

[Guid("b92e5a47-1f8c-4d36-8a7b-c3e0f5d2196e")]
public sealed class MarkSymbolCommand : Command
{
    public override string EnglishName => "MarkSymbol";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!Trial.Allow(doc)) return Result.Cancel;

        var set = MarkSymbolSettings.Current;
        var opts = new MarkKit.Opts(set, mode == RunMode.Scripted, EnglishName);
        double tol = doc.ModelAbsoluteTolerance;
        var run = new MarkOut(doc, "MarkSymbol", set);

        var popup = MarkPopup.Open(mode, new MarkSymbolPage(), "MarkSymbol",
            () => doc.Views.Redraw());

        // The preview runs the same Points and Symbols path as the final placement, so what is
        // drawn for the selection uses the size and positions that would be placed.
        var live = new MarkKit.Live(
            () => Symbols(doc, Points(MarkKit.Selected(doc), set, tol), set)
                .SelectMany(x => x.Item1.Float(doc, set).All), Color.DarkRed) { Enabled = true };

        try
        {
            var go = new GetObject();
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            // Keeps already selected objects selected when more are picked after the prompt.
            go.DeselectAllBeforePostSelect = false;
            // Enter with nothing picked returns GetResult.Nothing, which leads to the click-points
            // loop below.
            go.AcceptNothing(true);
            Picks.Keep(go);
            doc.Views.Redraw();

            GetResult got;
            // Options are rebuilt on every pass because the option objects take their defaults
            // from set when created, so a value written by Pick shows up on the next prompt.
            do
            {
                go.SetCommandPrompt(Lang.T("記号を付けるオブジェクトを選択 (Enter = 点をクリック)", "Objects to mark (Enter = click points)"));
                go.ClearCommandOptions();
                int[] ix = Options(go, set, out OptionDouble oSize, out OptionToggle oFill,
                    out OptionDouble oScale);
                opts.Add(go);
                // At least one object and no upper limit.
                got = go.GetMultiple(1, 0);
                // Only an option choice repeats the prompt; an object pick, Enter or cancel leaves
                // the loop.
                if (got != GetResult.Option) break;
                Pick(go, set, ix, oSize, oFill, oScale);
                opts.Handle(go);
                popup?.Reload();
                Picks.Option(go);
            } while (!MarkPopup.Ended(popup));

            live.Enabled = false;
            if (got == GetResult.Object)
            {
                var pts = Points(Enumerable.Range(0, go.ObjectCount)
                    .Select(i => go.Object(i).Object()), set, tol);
                Picks.Release(go);
                // For example, picking only objects with invalid bounding boxes yields no points
                // and ends with Result.Nothing.
                if (pts.Count == 0)
                {
                    RhinoApp.WriteLine(EnglishName + Lang.T(": 記号を付ける点がない", ": no points to mark"));
                    return Result.Nothing;
                }
                foreach (var x in Symbols(doc, pts, set)) run.Shape(x.Item1, x.Item2);
                return run.Done(Lang.T("記号", "symbol(s)"));
            }
            Picks.Release(go);
            // A cancel, or a popup that has ended, stops here without entering the click loop.
            if (got != GetResult.Nothing || MarkPopup.Ended(popup)) return Result.Cancel;

            // 「点をクリック」: 押した所に順に置く。
            while (true)
            {
                // A fresh GetPoint on each pass so its options and preview use the current
                // settings.
                var gp = new GetPoint();
                gp.SetCommandPrompt(Lang.T("記号の点 (Enter = 完了)", "Symbol point (Enter = done)"));
                gp.AcceptNothing(true);
                int[] ix = Options(gp, set, out OptionDouble oSize, out OptionToggle oFill,
                    out OptionDouble oScale);
                opts.Add(gp);
                // The preview size is taken at the cursor, so with Auto size it follows the
                // on-screen size where the cursor is.
                MarkKit.Preview(gp, p =>
                {
                    double d = SizeAt(doc, p, set);
                    return Make(Frame(doc, p, set), d, set).Float(doc, set).All;
                }, Color.DarkRed);
                GetResult r = gp.Get();
                // An option choice places nothing and restarts the loop with a new GetPoint.
                if (r == GetResult.Option)
                {
                    Pick(gp, set, ix, oSize, oFill, oScale);
                    opts.Handle(gp);
                    popup?.Reload();
                    if (MarkPopup.Ended(popup)) break;
                    continue;
                }
                // Enter, cancel or any other result leaves the loop, and both exits reach
                // run.Done, so symbols already placed are still reported.
                if (r != GetResult.Point) break;

                var p0 = gp.Point();
                // Each clicked symbol is sized at its own point, unlike Symbols, which uses one
                // size for the whole set.
                double d = SizeAt(doc, p0, set);
                run.Shape(Make(Frame(doc, p0, set), d, set), d);
                doc.Views.Redraw();
                if (MarkPopup.Ended(popup)) break;
            }
            return run.Done(Lang.T("記号", "symbol(s)"));
        }
        finally
        {
            // Runs on every exit path, including the early returns and Result.Cancel, so the
            // preview, popup and option sync are never left open.
            live.Enabled = false;
            popup?.Done();
            opts.Sync();
        }
    }

    // 「Auto」= 見えている大きさ。倍率はその上に掛かる
    private static double SizeAt(RhinoDoc doc, Point3d p, MarkSymbolSettings set)
        => (set.Size > 0 ? set.Size : MarkKit.Pixels(doc, p, 24)) * (set.Scale > 0 ? set.Scale : 1);

    // 1 個の Size を点群全体から決め、別々の大きさにならないようにする
    private static List<(MarkShape, double)> Symbols(RhinoDoc doc, List<Point3d> pts, MarkSymbolSettings set)
    {
        var list = new List<(MarkShape, double)>();
        if (pts.Count == 0) return list;
        // One size for all points, taken at the centre of their bounding box; for example Size 5
        // and Scale 2 give 10, while Size 0 and Scale 0 give MarkKit.Pixels(doc, centre, 24) times
        // 1.
        double d = SizeAt(doc, new BoundingBox(pts).Center, set);
        foreach (var p in pts) list.Add((Make(Frame(doc, p, set), d, set), d));
        return list;
    }

    /// <summary>
    /// The returned indexes follow the fixed order Shape, Size, Fill, At, Face, Scale, and Pick
    /// reads them as ix[0] to ix[5]. A Size of 0 is allowed and means Auto in SizeAt.
    /// </summary>
    private static int[] Options(GetBaseClass g, MarkSymbolSettings set,
        out OptionDouble oSize, out OptionToggle oFill, out OptionDouble oScale)
    {
        oSize = new OptionDouble(set.Size, 0, 1e12);
        oFill = new OptionToggle(set.Fill, "No", "Yes");
        oScale = new OptionDouble(set.Scale, MarkSymbolSettings.ScaleMin, MarkSymbolSettings.ScaleMax);
        return new[]
        {
            g.AddOptionList("Shape", MarkSymbolSettings.Shapes, set.Shape),
            g.AddOptionDouble("Size", ref oSize),
            g.AddOptionToggle("Fill", ref oFill),
            g.AddOptionList("At", MarkSymbolSettings.Ats, set.At),
            g.AddOptionList("Face", MarkSymbolSettings.Faces, set.Face),
            g.AddOptionDouble("Scale", ref oScale),
        };
    }

    private static void Pick(GetBaseClass g, MarkSymbolSettings set, int[] ix, OptionDouble oSize,
        OptionToggle oFill, OptionDouble oScale)
    {
        // An index that matches none of ix changes nothing in set.
        int i = g.OptionIndex();
        if (i == ix[0]) set.Shape = g.Option().CurrentListOptionIndex;
        else if (i == ix[1]) set.Size = oSize.CurrentValue;
        else if (i == ix[2]) set.Fill = oFill.CurrentValue;
        else if (i == ix[3]) set.At = g.Option().CurrentListOptionIndex;
        else if (i == ix[4]) set.Face = g.Option().CurrentListOptionIndex;
        else if (i == ix[5]) set.Scale = oScale.CurrentValue;
    }

    // オブジェクト → 置く点。点 = そのまま / Ends の時: 曲線 = 端 (閉じていたら始点だけ)、点群 = 全部の点 / それ以外 = 外接箱の中心
    // 許容差以内の重なりは 1 つにまとめる
    private static List<Point3d> Points(IEnumerable<RhinoObject> objs, MarkSymbolSettings set, double tol)
    {
        var all = new List<Point3d>();
        foreach (var o in objs)
        {
            var g = o?.Geometry;
            if (g == null) continue;
            // Point objects are used as they are, whatever At is set to.
            if (g is Point p) { all.Add(p.Location); continue; }
            if (set.At == 1)
            {
                // A closed curve adds only its start point, because its end lies at the same
                // place.
                if (g is Curve c) { all.Add(c.PointAtStart); if (!c.IsClosed) all.Add(c.PointAtEnd); continue; }
                if (g is PointCloud pc) { all.AddRange(pc.GetPoints()); continue; }
            }
            var bb = g.GetBoundingBox(true);
            // Objects whose bounding box is invalid add no point.
            if (bb.IsValid) all.Add(bb.Center);
        }
        var kept = new List<Point3d>();
        // Keeps the first point of each cluster and drops later ones within tol of a kept point,
        // in input order; with tol 0.01, points at x = 0 and x = 0.005 become one.
        foreach (var p in all)
            if (!kept.Any(q => q.DistanceTo(p) <= tol)) kept.Add(p);
        return kept;
    }

    private static Plane Frame(RhinoDoc doc, Point3d p, MarkSymbolSettings set)
    {
        var cp = MarkKit.CPlane(doc);
        // Face 1 uses the camera axes so the symbol faces the view; with no active view or an
        // invalid plane it falls back to the CPlane axes. The origin is always p.
        if (set.Face == 1)
        {
            var v = doc.Views.ActiveView;
            if (v != null)
            {
                var vp = v.ActiveViewport;
                var f = new Plane(p, vp.CameraX, vp.CameraY);
                if (f.IsValid) return f;
            }
        }
        return new(p, cp.XAxis, cp.YAxis);
    }

    // 記号 = 平面図形 (線) + 塗る時だけ同じ形 (面)。作業平面の上に寝かせても、ビューに正対させても同じ式。
    internal static MarkShape Make(Plane pl, double size, MarkSymbolSettings set)
    {
        // Unit coordinates from -1 to 1 span the whole size; for size 10, P(1, 0) lies 5 units
        // along the plane X axis.
        Point3d P(double u, double v) => pl.PointAt(u * size / 2, v * size / 2);
        // Polar form of P, with the angle in degrees from the plane X axis.
        Point3d Q(double deg, double rr)
            => P(rr * Math.Cos(deg * Math.PI / 180), rr * Math.Sin(deg * Math.PI / 180));

        PolylineCurve pl2;
        switch (set.Shape)
        {
            case 0: pl2 = MarkKit.Circle(pl, size / 2); break;
            // Corners at ±0.8, so each side is 0.8 × size.
            case 1: pl2 = MarkKit.Poly(new[] { P(-.8, -.8), P(.8, -.8), P(.8, .8), P(-.8, .8) }, true); break;
            case 2: pl2 = MarkKit.Poly(new[] { P(0, -1), P(1, 0), P(0, 1), P(-1, 0) }, true); break;
            // Case 3 has a vertex at 90°, pointing along plane Y; case 4 has a vertex at 0°,
            // pointing along plane X.
            case 3: pl2 = MarkKit.Poly(new[] { Q(90, 1), Q(210, 1), Q(330, 1) }, true); break;
            case 4: pl2 = MarkKit.Poly(new[] { Q(0, 1), Q(120, 1), Q(240, 1) }, true); break;
            // Ten vertices every 36°, alternating radius 1 and 0.4, with the first tip at 90°.
            case 5: pl2 = MarkKit.Poly(Enumerable.Range(0, 10)
                .Select(k => Q(90 + 36 * k, k % 2 == 0 ? 1 : .4)), true); break;
            // Covers shape 6, shape 7 and any other value; only 7 is turned by 45°.
            default:
            {
                // + / × : 回した十字。1 本の閉じた輪郭
                double t = .25, rot = set.Shape == 7 ? 45 : 0;
                var outline = new[]
                {
                    (t, t), (t, 1.0), (-t, 1), (-t, t), (-1.0, t), (-1.0, -t), (-t, -t), (-t, -1.0),
                    (t, -1.0), (t, -t), (1.0, -t), (1.0, t),
                };
                // A standard 2D rotation of each outline vertex before it is mapped onto the
                // plane.
                double a = rot * Math.PI / 180, ca = Math.Cos(a), sa = Math.Sin(a);
                pl2 = MarkKit.Poly(outline.Select(q => P(q.Item1 * ca - q.Item2 * sa, q.Item1 * sa + q.Item2 * ca)), true);
                break;
            }
        }
        var s = new MarkShape { Normal = pl.ZAxis };
        s.Lines.Add(pl2);
        // A filled symbol reuses the same closed curve as its fill boundary.
        if (set.Fill) s.Fills.Add(pl2);
        return s;
    }
}
