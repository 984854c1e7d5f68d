using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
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
    /// <summary>
    /// Slopes open curves. Pick the curves, then give a Z for each end point. Every curve is rewritten
    /// between its own two ends and its plan is left as it was, while a closed one is skipped and counted
    /// in the message. End points that coincide in 3D become a single point with a single level.
    /// </summary>
    [System.Runtime.InteropServices.Guid("e808e778-211e-4c3b-a53e-b3c4743d65ad")]
    public sealed class SlopeCommand : Command
    {
        private const string LayerName = "○Slope";
        private static readonly Color LayerColor = Color.FromArgb(200, 180, 255);

        // The numbered dots while the levels are being asked.
        private static readonly Color DotIdle = Color.FromArgb(50, 150, 255);   // not yet given a level
        private static readonly Color DotNow = Color.FromArgb(255, 255, 0);     // the end being asked for
        private static readonly Color DotDone = Color.FromArgb(100, 255, 100);  // already given one

        /// <summary>Half the size, in millimetres, of the box the view zooms to around a point off the screen.</summary>
        private const double ZoomMarginMm = 5000.0;

        // A dot this far from every edge, as a fraction of the view, is already on the screen, and is left alone.
        private const double ScreenInset = 0.1;

        public override string EnglishName { get { return "Slope"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;

            SlopeSettings settings = SlopeSettings.Current;

            GetObject go = new GetObject();
            go.SetCommandPrompt(Lang.T("勾配をつける曲線を選択", "Curves to slope"));
            go.GeometryFilter = ObjectType.Curve;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            Picks.Keep(go);

            GetResult picked;
            while (true)
            {
                go.ClearCommandOptions();
                SettingsOption.Add(go);
                picked = go.GetMultiple(1, 0);
                // Picking a settings option rebuilds the options and asks again; anything else
                // leaves the loop.
                if (picked != GetResult.Option) break;

                SettingsOption.Picked(go, EnglishName, mode);
                Picks.Option(go);
            }
            // Picks.Release runs on both paths, cancel and success.
            if (picked != GetResult.Object) { Picks.Release(go); return Result.Cancel; }
            Picks.Release(go);

            List<RhinoObject> objs = new List<RhinoObject>();
            List<Curve> curves = new List<Curve>();

            int skippedCount = 0;
            foreach (ObjRef o in go.Objects())
            {
                Curve c = o.Curve();
                RhinoObject r = o.Object();
                if (c == null || r == null) continue;
                // A closed curve starts and ends at one point, so it has no ends to give two
                // levels.
                if (c.IsClosed) { skippedCount++; continue; }
                objs.Add(r);
                curves.Add(c);
            }
            if (skippedCount > 0)
                RhinoApp.WriteLine(Lang.T("Slope: 閉じた曲線 {0} 本をスキップ", "Slope: {0} closed curve(s) skipped"), skippedCount);
            if (curves.Count == 0)
            {
                RhinoApp.WriteLine(Lang.T("Slope: 開いた曲線がない", "Slope: no open curve"));
                return Result.Nothing;
            }

            // Points within tolerance are one, so curves that meet share a level point, and the points
            // are asked for nearest next.
            int[] startOf, endOf;
            // Ends within twice the model tolerance merge. For example, a tolerance of 0.01 merges
            // ends up to 0.02 apart.
            Node[] points = Cluster(curves, 2.0 * doc.ModelAbsoluteTolerance, out startOf, out endOf);
            int[] order = NearestOrder(points);

            // For example, a model in metres gives 0.001, so the 5000 mm zoom margin becomes 5
            // model units.
            double mm = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);   // the model unit per millimetre

            // One dot per point, in the order they are asked, each numbered by that order.
            Dots dots = new Dots
            {
                At = order.Select(k => points[k].At).ToArray(),
                Text = order.Select((k, i) => (i + 1).ToString(CultureInfo.InvariantCulture)).ToArray(),
                Color = order.Select(_ => DotIdle).ToArray()
            };

            // The LevelDot toggle, offered at every level prompt and saved afterwards.
            OptionToggle dotOpt = new OptionToggle(settings.LevelDot, "Off", "On");

            // Each answer becomes the next prompt's default; the first point offers its own
            // current Z.
            double? last = null;
            dots.Enabled = true;
            try
            {
                for (int i = 0; i < order.Length; i++)
                {
                    Node point = points[order[i]];
                    // The dot arrays are in ask order, so they are indexed by i, not by the
                    // point's index.
                    dots.Color[i] = DotNow;

                    // The dots live in the model, so the view has to show them. A point already on the
                    // screen stays where it is; otherwise the view zooms to it.
                    if (!InView(doc, point.At)) ZoomTo(doc, point.At, ZoomMarginMm * mm);
                    doc.Views.Redraw();

                    double? z = AskLevel(doc, string.Format(CultureInfo.InvariantCulture,
                        Lang.T("[{0}/{1}] レベル", "[{0}/{1}] Level"), i + 1, order.Length),
                        last ?? point.At.Z, dotOpt, EnglishName, mode);
                    // Returning here still runs the finally below. On cancel the settings are not
                    // saved and no curve is changed.
                    if (!z.HasValue) return Result.Cancel;

                    point.Z = z.Value;
                    last = point.Z;
                    // point.Z / mm is millimetres and /1000 gives metres; in a millimetre
                    // model a Z of 2500 shows as "2:2.50".
                    dots.Text[i] = string.Format(CultureInfo.InvariantCulture, "{0}:{1:0.00}", i + 1, point.Z / mm / 1000.0);
                    dots.Color[i] = DotDone;
                }
            }
            finally { dots.Enabled = false; doc.Views.Redraw(); }   // so a cancel leaves no dots behind

            // The check is kept for the next run.
            settings.LevelDot = dotOpt.CurrentValue;
            settings.Save();

            // Curves whose two ends fell into one point get no run between their levels.
            int noRun = Enumerable.Range(0, curves.Count).Count(i => startOf[i] == endOf[i]);
            if (noRun > 0) RhinoApp.WriteLine(Lang.T("Slope: 曲線 {0} 本は両端が同じ点 (短すぎ?)", "Slope: {0} curve(s) have both ends at one point (too short?)"), noRun);

            int layerIndex = LayerIndex(doc);
            List<Guid> done = new List<Guid>();
            List<string> msgs = new List<string>();
            // Redraw stays off during the bulk edits; the finally turns it back on even if an edit
            // throws.
            doc.Views.RedrawEnabled = false;
            try
            {
                for (int i = 0; i < curves.Count; i++)
                {
                    double from = points[startOf[i]].Z, to = points[endOf[i]].Z;
                    double run;
                    // from and to are declared inside the loop, so each lambda holds this curve's
                    // own levels.
                    Curve adjusted = SlopeCurve.Relevel(curves[i], (s, total) => SlopeCore.Between(s, total, from, to), out run);
                    if (adjusted == null) { msgs.Add(string.Format(Lang.T("  曲線 {0}: 平面の長さがない、そのまま", "  curve {0}: no plan length, left alone"), i + 1)); continue; }

                    RhinoObject r = objs[i];
                    // The attributes are copied before Replace, so the curve keeps them apart from
                    // the layer and colour source set below.
                    ObjectAttributes attr = r.Attributes.Duplicate();
                    // A failed replace leaves the curve out of done and its attributes untouched.
                    if (!doc.Objects.Replace(r.Id, adjusted)) continue;

                    // A failed layer add gives -1, and the curve then stays on its own layer.
                    if (layerIndex >= 0) attr.LayerIndex = layerIndex;
                    attr.ColorSource = ObjectColorSource.ColorFromLayer;
                    doc.Objects.ModifyAttributes(r.Id, attr, true);
                    done.Add(r.Id);
                    msgs.Add(string.Format(CultureInfo.InvariantCulture, Lang.T("  曲線 {0}: Z {1:0.###} -> {2:0.###}  {3}", "  curve {0}: Z {1:0.###} -> {2:0.###}  {3}"),
                        i + 1, from, to, SlopeCore.Describe(to - from, run)));
                }

                // One dot for each merged point, not one per curve end, placed at the level given
                // to it.
                if (settings.LevelDot)
                foreach (Node point in points)
                {
                    ObjectAttributes attr = doc.CreateDefaultAttributes();
                    if (layerIndex >= 0) attr.LayerIndex = layerIndex;
                    string text = (point.Z / mm / 1000.0).ToString("0.000", CultureInfo.InvariantCulture);
                    doc.Objects.AddTextDot(new TextDot(text, new Point3d(point.At.X, point.At.Y, point.Z)), attr);
                }
            }
            finally
            {
                doc.Objects.UnselectAll();
                doc.Objects.Select(done);
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }

            foreach (string m in msgs) RhinoApp.WriteLine(m);
            RhinoApp.WriteLine(string.Format(Lang.T("Slope: 曲線 {1} 本のうち {0} 本{2} -> {3}", "Slope: {0} of {1} curve(s){2} -> {3}"),
                done.Count, curves.Count, settings.LevelDot ? Lang.T(" +ドット", " +dots") : "", LayerName));
            return done.Count > 0 ? Result.Success : Result.Nothing;
        }

        /// <summary>One point's level: type a Z, pick a level text or a dot, or press Enter for the fallback.</summary>
        /// <returns>null on cancel, otherwise the level given; with nothing given, <paramref name="fallback"/> stands.</returns>
        private static double? AskLevel(RhinoDoc doc, string prompt, double fallback, OptionToggle dotOpt, string page, RunMode mode)
        {
            while (true)
            {
                GetObject go = new GetObject();
                go.SetCommandPrompt(string.Format(Lang.T("{0}: 数値・レベル文字・ドット", "{0}: a number, a level text or dot"), prompt));
                go.SetCommandPromptDefault(fallback.ToString("0.###", CultureInfo.InvariantCulture));
                go.GeometryFilter = ObjectType.TextDot | ObjectType.Annotation;
                go.DisablePreSelect();
                go.SubObjectSelect = false;
                go.AcceptNothing(true);
                go.AcceptNumber(true, true);
                go.AddOptionToggle("LevelDot", ref dotOpt);
                SettingsOption.Add(go);

                switch (go.Get())
                {
                    case GetResult.Nothing: return fallback;
                    case GetResult.Number: return go.Number();
                    case GetResult.Option:
                        if (!SettingsOption.Picked(go, page, mode)) continue;
                        // The settings page can change LevelDot, so the toggle is brought back in
                        // line with it.
                        dotOpt.CurrentValue = SlopeSettings.Current.LevelDot;   // the page may well carry another value
                        continue;
                    case GetResult.Object:
                        // Reading the level uses the Lift tool's Bare setting.
                        double? z = LiftCommand.LevelOf(go.Object(0).Object(), doc, LiftSettings.Current.Bare);
                        if (z.HasValue) return z;
                        RhinoApp.WriteLine(Lang.T("Slope: その文字に数値がない", "Slope: no number in that text"));
                        continue;
                    default: return null;   // cancel, esc
                }
            }
        }

        private static int LayerIndex(RhinoDoc doc)
        {
            int index = doc.Layers.FindByFullPath(LayerName, -1);
            // Only a top-level layer with this exact name is looked for; otherwise one is made.
            if (index < 0) return doc.Layers.Add(new Layer { Name = LayerName, Color = LayerColor });
            return index;
        }

        /// <summary>One point where curve ends are meant to coincide, and the level given to it once.</summary>
        private sealed class Node
        {
            public Point3d At;
            public double Z;
        }

        /// <summary>
        /// Every curve end, merged where 3D points fall within <paramref name="tolerance"/>; each merged
        /// point sits at the mean of its ends. Also returns, per curve, the point of its start and of its end.
        /// </summary>
        private static Node[] Cluster(List<Curve> curves, double tolerance, out int[] startOf, out int[] endOf)
        {
            int n = curves.Count;
            Point3d[] ends = new Point3d[2 * n];
            for (int i = 0; i < n; i++) { ends[i] = curves[i].PointAtStart; ends[n + i] = curves[i].PointAtEnd; }

            // Each cell is twice the merge distance, so every end within range lies in the 3×3×3
            // cells around a seed.
            double cell = 2.0 * tolerance;
            Func<Point3d, (long, long, long)> key = p => ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell), (long)Math.Floor(p.Z / cell));

            Dictionary<(long, long, long), List<int>> grid = new Dictionary<(long, long, long), List<int>>();
            for (int i = 0; i < ends.Length; i++)
            {
                (long, long, long) k = key(ends[i]);
                List<int> bucket;
                if (!grid.TryGetValue(k, out bucket)) grid[k] = bucket = new List<int>();
                bucket.Add(i);
            }

            int[] cluster = new int[ends.Length];
            bool[] taken = new bool[ends.Length];
            List<Node> points = new List<Node>();
            // Squared distances are compared, so no square root is needed.
            double within = tolerance * tolerance;

            for (int i = 0; i < ends.Length; i++)
            {
                // Grouping is greedy: an end joins the first seed within range. Two ends that are
                // each near a seed but farther than the tolerance apart can still share a group.
                if (taken[i]) continue;
                taken[i] = true;
                List<int> group = new List<int> { i };

                Point3d at = ends[i];
                (long, long, long) c = key(at);
                for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                for (long dz = -1; dz <= 1; dz++)
                {
                    List<int> bucket;
                    if (!grid.TryGetValue((c.Item1 + dx, c.Item2 + dy, c.Item3 + dz), out bucket)) continue;
                    foreach (int j in bucket)
                        if (!taken[j] && (at - ends[j]).SquareLength <= within)
                        {
                            taken[j] = true;
                            group.Add(j);
                        }
                }

                double x = 0, y = 0, z = 0;
                // cluster maps each end to the index its point will get when added just below.
                foreach (int j in group) { x += ends[j].X; y += ends[j].Y; z += ends[j].Z; cluster[j] = points.Count; }
                points.Add(new Node { At = new Point3d(x / group.Count, y / group.Count, z / group.Count) });
            }

            // The first n ends are the starts and the rest are the ends, matching how ends was
            // filled.
            startOf = cluster.Take(n).ToArray();
            endOf = cluster.Skip(n).ToArray();
            return points.ToArray();
        }

        /// <summary>
        /// The order the points are asked for: begin at the first, then the nearest unasked point after it, again
        /// and again. Distance is measured in plan only.
        /// </summary>
        private static int[] NearestOrder(Node[] points)
        {
            int n = points.Length;
            List<int> order = new List<int>(n);
            if (n == 0) return order.ToArray();

            bool[] asked = new bool[n];
            order.Add(0);
            asked[0] = true;

            while (order.Count < n)
            {
                Point3d from = points[order[order.Count - 1]].At;
                int next = -1;
                double best = double.PositiveInfinity;
                for (int i = 0; i < n; i++)
                {
                    if (asked[i]) continue;
                    double dx = from.X - points[i].At.X, dy = from.Y - points[i].At.Y, d = dx * dx + dy * dy;
                    if (d < best) { best = d; next = i; }
                }
                // An unasked point always remains while order is short, so next is never -1 here.
                asked[next] = true;
                order.Add(next);
            }
            return order.ToArray();
        }

        /// <summary>True if the point is away from every edge of the active view.</summary>
        private static bool InView(RhinoDoc doc, Point3d p)
        {
            RhinoViewport vp = doc.Views.ActiveView?.ActiveViewport;
            // With no active view the point counts as visible, so no zoom is attempted.
            if (vp == null) return true;

            Point2d px = vp.WorldToClient(p);
            double w = vp.Size.Width, h = vp.Size.Height;
            // For example, a view 1000 pixels wide keeps a 100-pixel band at the left and right.
            double m = w * ScreenInset, n = h * ScreenInset;
            return m <= px.X && px.X <= w - m && n <= px.Y && px.Y <= h - n;
        }

        /// <summary>Zooms the active view to a box reaching <paramref name="margin"/> each way from the point.</summary>
        private static void ZoomTo(RhinoDoc doc, Point3d p, double margin)
        {
            RhinoView view = doc.Views.ActiveView;
            if (view == null) return;

            // The box is 2 × margin on each side, centred on the point.
            Vector3d m = new Vector3d(margin, margin, margin);
            view.ActiveViewport.ZoomBoundingBox(new BoundingBox(p - m, p + m));
        }

        /// <summary>The numbered dots, drawn in the model.</summary>
        private sealed class Dots : DisplayConduit
        {
            public Point3d[] At;
            public string[] Text;
            public Color[] Color;

            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                foreach (Point3d p in At) e.IncludeBoundingBox(new BoundingBox(p, p));
            }

            protected override void DrawForeground(DrawEventArgs e)
            {
                for (int i = 0; i < At.Length; i++) e.Display.DrawDot(At[i], Text[i], Color[i], System.Drawing.Color.Black);
            }
        }

    }

    /// <summary>Rewrites a curve's heights from its plan distances, keeping its plan.</summary>
    internal static class SlopeCurve
    {
        /// <summary>The levels for the given plan distances along a run of <paramref name="total"/>, or null.</summary>
        public delegate double[] Levels(double[] s, double total);

        /// <summary>
        /// The curve with every point (a line's ends, a polyline's vertices, a NURBS curve's control points)
        /// given the level for its plan distance along the curve; null if no levels come back.
        /// </summary>
        public static Curve Relevel(Curve c, Levels levels, out double run)
        {
            run = 0.0;

            LineCurve line = c as LineCurve;
            if (line != null)
            {
                Point3d a = line.PointAtStart, b = line.PointAtEnd;
                // Only the plan length counts, so the slope is spread over horizontal distance.
                run = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                double[] z = levels(new[] { 0.0, run }, run);
                if (z == null) return null;
                return new LineCurve(new Point3d(a.X, a.Y, z[0]), new Point3d(b.X, b.Y, z[1]));
            }

            PolylineCurve poly = c as PolylineCurve;
            if (poly != null)
            {
                Polyline pl = poly.ToPolyline();
                double[] s = SlopeCore.Run(pl.Select(p => p.X).ToArray(), pl.Select(p => p.Y).ToArray());
                // An empty polyline gives a run of 0.
                run = s.Length != 0 ? s[s.Length - 1] : 0.0;
                double[] z = levels(s, run);
                if (z == null) return null;

                Point3d[] pts = new Point3d[pl.Count];
                for (int i = 0; i < pts.Length; i++) pts[i] = new Point3d(pl[i].X, pl[i].Y, z[i]);
                return new PolylineCurve(pts);
            }

            NurbsCurve nurbs = c.ToNurbsCurve();
            // A curve that cannot be converted, or has fewer than two control points, is left
            // alone.
            if (nurbs == null || nurbs.Points.Count < 2) return null;

            // The plan distances are measured on a flattened copy, at each control point's Greville parameter.
            int n = nurbs.Points.Count;
            // Flattened on a copy, so nurbs keeps its control points to be re-levelled below; the
            // weights are kept so the plan shape is unchanged.
            NurbsCurve flat = (NurbsCurve)nurbs.Duplicate();
            for (int i = 0; i < n; i++)
            {
                ControlPoint cp = flat.Points[i];
                flat.Points.SetPoint(i, new Point3d(cp.Location.X, cp.Location.Y, 0.0), cp.Weight);
            }

            Interval domain = nurbs.Domain;
            run = flat.GetLength();
            double[] along = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Greville parameters are clamped to the domain, since GetLength needs a
                // sub-interval of it.
                double t = Math.Max(domain.T0, Math.Min(domain.T1, nurbs.GrevilleParameter(i)));
                // The two ends get exactly 0 and run, with no length rounding, so they meet their
                // points' levels.
                along[i] = t <= domain.T0 ? 0.0 : t >= domain.T1 ? run : flat.GetLength(new Interval(domain.T0, t));
            }

            double[] heights = levels(along, run);
            if (heights == null) return null;

            for (int i = 0; i < n; i++)
            {
                ControlPoint cp = nurbs.Points[i];
                nurbs.Points.SetPoint(i, new Point3d(cp.Location.X, cp.Location.Y, heights[i]), cp.Weight);
            }
            // A curve that was neither a line nor a polyline comes back as NURBS, even if it was
            // something else before.
            return nurbs;
        }
    }
}
