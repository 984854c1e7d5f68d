/*
 * Turns picked curves into axis or centre-line marks. RunCommand loops over curve picks. The
 * Extend, Dash and Unit options write straight into the shared MarkAxisSettings.Current, and a
 * live preview rebuilds Axes for the current selection with those same settings. Each batch of
 * picked curves goes through Axes, and every resulting shape, paired with its size value, is
 * handed to MarkOut. The loop ends when the popup closes or a pick returns anything but objects,
 * and the command cancels if no mark was made.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using static Obvitix.Kit.Lang;

namespace Obvitix.Tools.Rhino
{
    // ---- MarkAxis ----------------------------------------------------------
    [System.Runtime.InteropServices.Guid("1c74e9b8-3d26-4a5f-9e81-b0f2c6a3d597")]
    public sealed class MarkAxisCommand : Command
    {
        public override string EnglishName { get { return "MarkAxis"; } }

        /// <summary>線種ごとのパターン。null は実線。数字は線分と空きを
        /// Unit の倍数で表している (Chain = 長8・空き1.5・短1.5・空き1.5)</summary>
        private static readonly double[][] Patterns =
        {
            null, new[] { 8.0, 1.5, 1.5, 1.5 }, new[] { 4.0, 2.0 }
        };

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;

            var set = MarkAxisSettings.Current;
            var reuse = new MarkKit.Opts(set, mode == RunMode.Scripted, EnglishName);
            double tol = doc.ModelAbsoluteTolerance;
            var made = new MarkOut(doc, "MarkAxis", set);
            var ui = MarkPopup.Open(mode, new MarkAxisPage(), "MarkAxis", () => doc.Views.Redraw());
            // The lambda re-runs Axes on every preview, so option changes show at once; only the
            // shapes are drawn, and the paired size values are dropped.
            var live = new MarkKit.Live(() => Axes(doc, MarkKit.Selected(doc), set, tol)
                .SelectMany(x => x.Item1.Float(doc, set).All), System.Drawing.Color.DarkRed) { Enabled = true };
            try
            {
                // Preselection is accepted only on the first pass, so curves already selected at
                // the start are used once and later passes need fresh picks.
                bool startup = true;
                while (!MarkPopup.Ended(ui))
                {
                    var go = new GetObject();
                    go.EnablePreSelect(startup, true);
                    go.SubObjectSelect = false;       // 通り芯は曲線ごとなので、分解せず曲線で取る
                    go.GroupSelect = true;
                    go.GeometryFilter = ObjectType.Curve;
                    // Pressing Enter with nothing picked returns Nothing, which then falls out of
                    // the outer loop at the Object check below.
                    go.AcceptNothing(true);
                    Picks.Keep(go);
                    startup = false;
                    doc.Views.Redraw();
                    GetResult res;
                    do
                    {
                        go.SetCommandPrompt(made.Marks == 0 ? T("軸線にする曲線を選択", "Curves to mark as axes") : T("次に軸線にする曲線 (Enter = 完了)", "Next curves to mark as axes (Enter = done)"));
                        go.ClearCommandOptions();
                        // The option objects are rebuilt on every prompt so they show the current
                        // values, including any edits made in the popup.
                        var extN = new OptionDouble(set.Extend, 0, 1e12);
                        var unitN = new OptionDouble(set.Unit, 0, 1e12);
                        int iE = go.AddOptionDouble("Extend", ref extN);
                        int iD = go.AddOptionList("Dash", MarkAxisSettings.Dashes, set.Dash);
                        int iU = go.AddOptionDouble("Unit", ref unitN);
                        reuse.Add(go);
                        // At least one curve must be picked, and there is no upper limit.
                        res = go.GetMultiple(1, 0);
                        if (res != GetResult.Option)
                            break;
                        int idx = go.OptionIndex();
                        if (idx == iE) set.Extend = extN.CurrentValue;
                        else if (idx == iD) set.Dash = go.Option().CurrentListOptionIndex;
                        else if (idx == iU) set.Unit = unitN.CurrentValue;
                        reuse.Handle(go);
                        if (ui != null) ui.Reload();
                        Picks.Option(go);
                    }
                    while (!MarkPopup.Ended(ui));
                    // Nothing, Cancel, or a popup close that ended the option loop all end the
                    // command; only an object pick goes on to make marks.
                    if (res != GetResult.Object)
                    {
                        Picks.Release(go);
                        break;
                    }
                    List<(MarkShape, double)> list = Axes(doc,
                        Enumerable.Range(0, go.ObjectCount).Select(i => go.Object(i).Object()), set, tol);
                    Picks.Release(go);
                    if (list.Count == 0)
                        RhinoApp.WriteLine("MarkAxis" + T(": 使える曲線がない", ": no usable curves"));
                    foreach (var x in list)
                        made.Shape(x.Item1, x.Item2);
                    doc.Views.Redraw();
                }
            }
            finally
            {
                // This runs even if an exception escapes, so the preview is always switched off,
                // the popup closed and the options synced.
                live.Enabled = false; ui?.Done(); reuse.Sync();
            }
            if (made.Marks == 0)
                return Result.Cancel;
            return made.Done(T("通り芯", "axis line(s)"));
        }

        /// <summary>開いた曲線は両端を Extend (0 なら曲線長の 1/20) だけ延ばし、
        /// 破線なら Unit (0 なら最長の曲線の 1/80) を単位に敷く</summary>
        private static List<(MarkShape, double)> Axes(RhinoDoc doc, IEnumerable<RhinoObject> objs,
            MarkAxisSettings set, double tol)
        {
            var done = new List<(MarkShape, double)>();
            var lines = new List<(Polyline, bool)>();
            foreach (var o in objs)
            {
                var crv = o?.Geometry as Curve;
                if (crv == null)
                    continue;
                Polyline poly = QuickOut.Points(crv, doc);
                // Curves that flatten to fewer than two points, or to a length within tolerance,
                // are skipped; whether a curve is closed is taken from the original curve, not
                // from the polyline.
                if (poly == null || poly.Count < 2 || poly.Length <= tol)
                    continue;
                lines.Add((poly, crv.IsClosed));
            }
            if (lines.Count == 0)
                return done;
            double longest = lines.Max(x => x.Item1.Length);
            double unit = set.Unit > 0 ? set.Unit : longest / 80.0;
            // Example: with a longest curve of 400 and Unit 0, the unit is 5, and the floor
            // max(2·tol, 0.08) leaves it at 5. A tiny Unit of 0.01 with tol 0.01 is raised to
            // 0.08, which keeps the dash count bounded.
            unit = System.Math.Max(unit, System.Math.Max(tol * 2, longest / 5000.0));
            foreach (var ln in lines)
            {
                Polyline poly = ln.Item1;
                bool closed = ln.Item2;
                var pts = new List<Point3d>(poly);
                if (!closed)
                {
                    // Example: an open curve 200 long with Extend 0 grows by 10 at each end.
                    double ext = set.Extend > 0 ? set.Extend : poly.Length / 20.0;
                    // Each end direction points outward along its end segment (second point to
                    // first, next-to-last to last), so the extension continues that segment
                    // straight.
                    Vector3d d0 = pts[0] - pts[1]; d0.Unitize();
                    Vector3d d1 = pts[pts.Count - 1] - pts[pts.Count - 2]; d1.Unitize();
                    pts[0] = pts[0] + d0 * ext;
                    pts[pts.Count - 1] = pts[pts.Count - 1] + d1 * ext;
                }
                var shape = new MarkShape { Normal = MarkKit.CPlane(doc).ZAxis };
                // Clean keeps Dash between 0 and 2, matching the three rows of Patterns; row 0 is
                // null and gives a solid line.
                double[] pattern = Patterns[set.Dash];
                if (pattern == null)
                    shape.Lines.Add(MarkKit.Poly(pts, false));
                else
                {
                    var path = new MarkPath(pts, Vector3d.ZAxis);
                    double total = path.Length;
                    double pos = 0;
                    int k = 0;
                    // The walk alternates along the pattern: even k draws a dash and odd k skips a
                    // gap. Example Chain with unit 5: dash 40, gap 7.5, dash 7.5, gap 7.5,
                    // repeating every 62.5. The last dash is clipped to the path length, and
                    // pieces no longer than tol are dropped.
                    while (pos < total - tol)
                    {
                        double piece = pattern[k % pattern.Length] * unit;
                        if (k % 2 == 0)
                        {
                            double end = System.Math.Min(total, pos + piece);
                            if (end - pos > tol)
                                shape.Lines.Add(MarkKit.Poly(path.Piece(pos, end), false));
                        }
                        pos += piece; k++;
                    }
                }
                // Each shape is paired with six units (30 for unit 5), and that pair is what
                // made.Shape receives.
                done.Add((shape, unit * 6));
            }
            return done;
        }
    }
}
