/*
 * Runs a repeating angle-measuring loop. Each pass gets a vertex and two arm points, either from
 * three clicked points or from two picked curves treated as straight lines between their ends. It
 * then computes the angle between the unitized arms and hands it to a DotRun, which places a dot
 * on the bisector and, if Arc is on, an arc. The DotRun is created on the first successful
 * measurement and ended in a finally block, so it is closed however the loop exits. In Lines mode
 * a GetObject can be carried across passes in kept and must go through Picks.Release before it is
 * dropped. Mode and Arc changes are written straight into the shared DotAngleSettings.Current.
 */
using System;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using static Obvitix.Kit.Lang;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// DotAngle. 角度をドットで残す。測り方は Mode で選ぶ:
    /// Points (腕の点・頂点・腕の点をクリック) か、
    /// 2 本の Lines (延長した交点が頂点。選択は Picks に残して次の回でも使う)。
    /// ドットは選んだ書式 (DotKit.Num) の角度、Arc で角の円弧も描く。Enter まで続けて測れる。
    /// </summary>
    [System.Runtime.InteropServices.Guid("b7e2a915-3c4d-4f60-8e17-6a9d0c5f2e83")]
    public sealed class DotAngleCommand : Command
    {
        public override string EnglishName { get { return "DotAngle"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;

            var s = DotAngleSettings.Current;
            // The same opts is added to every prompt, handled on each option result and synced
            // after each measurement, so its state lasts for the whole command.
            var opts = new DotKit.Opts(s, false, EnglishName, mode);

            // Arc トグル (設定とそろえて動く)・最初の測定で作る DotRun。
            var arc = new OptionToggle(s.Arc, "No", "Yes");
            // run stays null until a measurement succeeds. Until then the prompts leave out the
            // Enter hint, and a null run at the end means Cancel.
            DotRun run = null;
            // Only the very first curve prompt accepts preselected objects; first is cleared right
            // after the first GetMultiple.
            bool first = true;
            // Holds a GetObject whose selection survives an option click in Lines mode. Whoever
            // clears kept becomes responsible for releasing that GetObject through Picks or
            // putting it back.
            GetObject kept = null;

            try
            {
                while (true)
                {
                    Point3d vertex, p0, p1;
                    string key;
                    RhinoObject[] keep;

                    // Mode 0 is Points; any other value takes the Lines branch.
                    if (s.Mode == 0)
                    {
                        if (kept != null)
                        {
                            Picks.Release(kept); // 残してあった 2 本はもう要らぬ
                            kept = null;
                        }
                        var gv = new GetPoint();
                        gv.SetCommandPrompt(run == null
                            ? T("一本目の腕上の点", "Point on the first arm")
                            : T("一本目の腕上の点 (Enter で終了)", "Point on the first arm (Enter to finish)"));
                        // Enter then returns something other than Point or Option, which breaks
                        // the loop.
                        gv.AcceptNothing(true);
                        int modeIndex = gv.AddOptionList("Mode", DotAngleSettings.Modes, s.Mode);
                        gv.AddOptionToggle("Arc", ref arc);
                        opts.Add(gv);
                        var res = gv.Get();
                        // After an option click the pass restarts, so a Mode change takes effect
                        // on the next prompt. If opts.Handle reports done, the loop ends instead.
                        if (res == GetResult.Option)
                        {
                            if (gv.OptionIndex() == modeIndex) s.Mode = gv.Option().CurrentListOptionIndex;
                            // Arc is copied into the settings before Handle and read back after
                            // it, so the toggle shows whatever s.Arc holds once Handle returns.
                            s.Arc = arc.CurrentValue;
                            opts.Handle(gv, out bool done);
                            arc.CurrentValue = s.Arc;
                            if (!done) continue;
                            break;
                        }
                        if (res != GetResult.Point) break;

                        p0 = gv.Point();
                        // Null when the point was not snapped to an object; the object, if any,
                        // goes into keep for run.Dot and run.Curve.
                        var p0Object = gv.PointOnObject()?.Object();

                        var gv1 = new GetPoint();
                        gv1.SetCommandPrompt(T("頂点", "Vertex"));
                        gv1.SetBasePoint(p0, true);
                        gv1.DrawLineFromPoint(p0, true);
                        if (gv1.Get() != GetResult.Point) break;
                        vertex = gv1.Point();
                        var vertexObject = gv1.PointOnObject()?.Object();

                        var gv2 = new GetPoint();
                        gv2.SetCommandPrompt(T("二本目の腕上の点", "Point on the second arm"));
                        gv2.SetBasePoint(vertex, true);
                        gv2.DrawLineFromPoint(vertex, true);
                        // Copies captured by the DynamicDraw closure, which draws the first arm in
                        // gray while the second point is picked. The empty catch swallows any
                        // drawing exception.
                        var fromPoint = p0;
                        var toPoint = vertex;
                        gv2.DynamicDraw += (sender, e) =>
                        {
                            try { e.Display.DrawLine(fromPoint, toPoint, Color.Gray); } catch { }
                        };
                        if (gv2.Get() != GetResult.Point) break;
                        p1 = gv2.Point();

                        // Any entry can be null for a free point.
                        keep = new[] { p0Object, vertexObject, gv2.PointOnObject()?.Object() };
                        // 頂点 @ 両腕の点で識別する。
                        key = DotKit.Key(doc, vertex) + "@" + DotKit.Key(doc, p0, p1);
                    }
                    else
                    {
                        // Takes over any kept GetObject and clears kept, so each path below either
                        // releases it or stores it back.
                        var saved = kept;
                        kept = null;
                        if (saved == null)
                        {
                            saved = new GetObject();
                            saved.GeometryFilter = ObjectType.Curve;
                            // Preselection is only accepted on the first prompt; later passes
                            // ignore objects that are already selected.
                            saved.EnablePreSelect(first, true);
                            saved.SubObjectSelect = false;
                            saved.AcceptNothing(true);
                            Picks.Keep(saved);
                        }
                        else saved.ClearCommandOptions();

                        saved.SetCommandPrompt(run == null
                            ? T("2 本の線を選択", "Two lines")
                            : T("2 本の線を選択 (Enter で終了)", "Two lines (Enter to finish)"));
                        // A reused GetObject had its options cleared just above, so Mode and Arc
                        // are not added twice.
                        int modeIndex = saved.AddOptionList("Mode", DotAngleSettings.Modes, s.Mode);
                        saved.AddOptionToggle("Arc", ref arc);
                        opts.Add(saved);
                        // Exactly two curves are required.
                        var res = saved.GetMultiple(2, 2);
                        first = false;

                        if (res == GetResult.Option)
                        {
                            if (saved.OptionIndex() == modeIndex) s.Mode = saved.Option().CurrentListOptionIndex;
                            s.Arc = arc.CurrentValue;
                            opts.Handle(saved, out bool done);
                            arc.CurrentValue = s.Arc;
                            if (done) { Picks.Release(saved); break; }
                            Picks.Option(saved);
                            kept = saved; // 次の回で同じ選択を使い回す
                            continue;
                        }
                        // Enter, cancel or anything other than two objects releases the pick and
                        // ends the loop.
                        if (res != GetResult.Object || saved.ObjectCount != 2)
                        {
                            Picks.Release(saved);
                            break;
                        }

                        // Geometry, ids and objects are all read before Picks.Release, and the
                        // GetObject is not touched afterwards.
                        var curveA = saved.Object(0).Curve();
                        var curveB = saved.Object(1).Curve();
                        var idA = saved.Object(0).ObjectId;
                        var idB = saved.Object(1).ObjectId;
                        keep = new[] { saved.Object(0).Object(), saved.Object(1).Object() };
                        Picks.Release(saved);
                        // Clears the selection so the next pass starts with nothing selected.
                        doc.Objects.UnselectAll();

                        // A non-curve or the same curve picked twice skips the pass without
                        // measuring.
                        if (curveA == null || curveB == null || idA == idB) continue;
                        // Each curve is replaced by the straight line from its start to its end,
                        // so an arc or polyline is measured by its chord.
                        if (!Vertex(new Line(curveA.PointAtStart, curveA.PointAtEnd), new Line(curveB.PointAtStart, curveB.PointAtEnd),
                                    doc.ModelAbsoluteTolerance, out vertex, out p0, out p1))
                        {
                            RhinoApp.WriteLine("DotAngle" + T(": 線が平行 (または短すぎ) のためスキップ",
                                ": the lines are parallel (or too short), skipped"));
                            continue;
                        }
                        // In Lines mode the key comes from the two object ids rather than from
                        // point positions.
                        key = DotKit.Key(new[] { idA, idB });
                    }

                    s.Arc = arc.CurrentValue;
                    opts.Sync();

                    var va = p0 - vertex;
                    var vb = p1 - vertex;
                    double la = va.Length, lb = vb.Length;
                    // An arm no longer than the model tolerance has no direction, for example when
                    // the vertex is clicked on top of an arm point.
                    if (la <= doc.ModelAbsoluteTolerance || lb <= doc.ModelAbsoluteTolerance)
                    {
                        RhinoApp.WriteLine("DotAngle"
                            + T(": 腕の長さが 0 のためスキップ", ": an arm has no length, skipped"));
                        continue;
                    }
                    va.Unitize();
                    vb.Unitize();
                    double angle = Vector3d.VectorAngle(va, vb);
                    // A NaN angle is skipped without a message.
                    if (double.IsNaN(angle)) continue;

                    // Created lazily, so a command that measures nothing never builds a DotRun.
                    if (run == null) run = new DotRun(doc, EnglishName, s, null, true);

                    // The arc radius is 0.3 of the shorter arm: arms of 10 and 4 give a radius of
                    // 1.2, and the dot sits 1.5 from the vertex along the bisector.
                    double radius = 0.3 * Math.Min(la, lb);
                    var bisector = Bisector(va, vb);
                    // ドットは二等分線上、円弧の少し外に置く。
                    var id = run.Dot(key, vertex + bisector * (radius * 1.25), angle, null, keep);
                    // An empty id means run.Dot placed no dot; the arc is skipped as well, but the
                    // view is still redrawn.
                    if (id == Guid.Empty) { doc.Views.Redraw(); continue; }

                    // Angles of 0.01° or less get no arc, because its three points would nearly
                    // coincide.
                    if (s.Arc && angle > RhinoMath.ToRadians(0.01))
                    {
                        // 頂点を中心に両腕の間を結ぶ円弧。
                        var angleArc = new Arc(vertex + va * radius, vertex + bisector * radius, vertex + vb * radius);
                        // At 180° the fallback bisector still gives three distinct points, which
                        // form a half circle. IsValid rejects points that do not define an arc.
                        if (angleArc.IsValid) run.Curve(key, new ArcCurve(angleArc), keep);
                    }
                    // Echoes the angle in degrees, in the settings' number format.
                    RhinoApp.WriteLine("  " + DotKit.Num(s, doc, RhinoMath.ToDegrees(angle)) + "°");
                    doc.Views.Redraw();
                }

                // Ending with no measurement returns Cancel; the finally block still runs, and
                // run?.End() does nothing when run is null.
                if (run == null) return Result.Cancel;
            }
            finally
            {
                // Runs on every exit from the try, including an exception.
                run?.End();
            }
            // Success only when run.Values holds at least one entry, otherwise Nothing.
            run.Report(false);
            return run.Values.Count > 0 ? Result.Success : Result.Nothing;
        }

        /// <summary>
        /// 2 本の腕の間の角を 2 分する向き (単位ベクトル)。ua と ub は逆向きも起こり得る。
        /// そのときは Z 軸 (腕が Z に平行なら X 軸) との外積で腕に直交する向きを返す。
        /// </summary>
        private static Vector3d Bisector(Vector3d ua, Vector3d ub)
        {
            // For unit arms, the sum points along the bisector with length 2cos(θ/2), e.g. about
            // 1.414 at 90°. It only shrinks to zero when the arms are opposite.
            var bis = ua + ub;
            if (bis.Length > 1e-9)
            {
                bis.Unitize();
                return bis;
            }
            // The fallback is perpendicular to ua; in a straight angle either side is a valid
            // bisector.
            var normal = Vector3d.CrossProduct(Vector3d.ZAxis, ua);
            if (normal.Length < 1e-9) normal = Vector3d.CrossProduct(Vector3d.XAxis, ua);
            normal.Unitize();
            return normal;
        }

        /// <summary>
        /// 両線とも無限に延ばして交点を頂点とする。平行 (または短すぎ) なら false。
        /// 腕の点は各線の両端のうち頂点から遠い方。
        /// </summary>
        private static bool Vertex(Line la, Line lb, double tol, out Point3d vertex, out Point3d p0, out Point3d p1)
        {
            // Every output starts as Unset, so each false return still leaves it defined.
            vertex = p0 = p1 = Point3d.Unset;
            if (la.Length <= tol || lb.Length <= tol) return false;
            var ua = la.Direction;
            ua.Unitize();
            var ub = lb.Direction;
            ub.Unitize();
            // 平行 (共線を含む) には交点が無い。
            if (Math.Abs(ua * ub) > 0.999999999) return false;
            double alpha, beta;
            // With finiteSegments false both lines are infinite, and with tolerance 0 skew lines
            // still yield closest-point parameters; these can fall outside either segment.
            if (!Intersection.LineLine(la, lb, out alpha, out beta, 0, false)) return false;
            // The vertex is the midpoint of the two closest points; for lines that truly cross,
            // the two points coincide.
            vertex = 0.5 * (la.PointAt(alpha) + lb.PointAt(beta));
            // Each arm point is the end farther from the vertex. A line from (1,0,0) to (5,0,0)
            // with the vertex at the origin gives (5,0,0). A tie picks From.
            p0 = la.From.DistanceTo(vertex) >= la.To.DistanceTo(vertex) ? la.From : la.To;
            p1 = lb.From.DistanceTo(vertex) >= lb.To.DistanceTo(vertex) ? lb.From : lb.To;
            return true;
        }
    }
}
