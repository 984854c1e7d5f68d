/*
 * Builds tapered offset outlines from picked curves. RunCommand gathers settings through command
 * options, flattens each curve to a polyline on its own plane or the active construction plane,
 * and asks for an offset side unless both sides are wanted. It then runs a live preview and adds
 * the final outlines to the document. Outline maps the points into plane coordinates, Distances
 * gives each vertex an offset by arc length, Offset moves the vertices, and SideOf picks the sign
 * for a one-sided outline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// 開いた曲線を、片端は左右のオフセットで広がり、もう片端の幅はほぼ点になるように
    /// 変形してポリラインで返す。
    /// </summary>
    [System.Runtime.InteropServices.Guid("c81f4e27-5b39-4a6d-9e02-4f7b13d8a6c9")]
    public sealed class FlareCommand : Command
    {
        public override string EnglishName { get { return "Flare"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;

            var set = FlareSettings.Current;
            var go = new GetObject();
            go.GeometryFilter = ObjectType.Curve;
            go.EnablePreSelect(true, true);
            go.GroupSelect = true;

            var width = new OptionDouble(set.Width, 0.0, 1e12);
            var start = new OptionDouble(set.Start, 0.0, 100.0);
            var both = new OptionToggle(set.Both, "No", "Yes");
            var flip = new OptionToggle(set.Flip, "No", "Yes");

            Picks.Keep(go);
            GetResult res;
            while (true)
            {
                // Options are cleared and re-added on every pass, so eIdx always matches the
                // current option list and the ease list opens at the saved ease.
                go.ClearCommandOptions();
                go.SetCommandPrompt(Lang.T("幅を付ける曲線を選択", "Curves to flare"));
                go.AddOptionDouble("Width", ref width,
                    Lang.T("広い端の幅 (0 = 自動、1 m)", "Width at the wide end (0 = Auto, 1 m)"));
                go.AddOptionDouble("Start", ref start,
                    Lang.T("始端の幅 %", "Start % of the width"));
                var eIdx = go.AddOptionList("Ease", FlareSettings.EaseNames,
                    Math.Max(0, Array.IndexOf(FlareSettings.Eases, set.Ease)));
                go.AddOptionToggle("Both", ref both);
                go.AddOptionToggle("Flip", ref flip);
                SettingsOption.Add(go);

                // At least one curve is required, with no fixed upper count. An option pick
                // returns GetResult.Option and loops; any other result ends the loop.
                res = go.GetMultiple(1, 0);
                if (res != GetResult.Option) break;

                set.Width = width.CurrentValue;
                set.Start = start.CurrentValue;
                set.Both = both.CurrentValue;
                set.Flip = flip.CurrentValue;
                // Only the list option carries the ease. The other options are read from their
                // bound objects on every pick.
                if (go.Option().Index == eIdx) set.Ease = FlareSettings.Eases[go.Option().CurrentListOptionIndex];
                set.Clean();
                set.Save();
                // If the settings were reloaded through the shared settings option, their values
                // are pushed back into the bound options so the next prompt shows them.
                if (SettingsOption.Picked(go, EnglishName, mode))
                {
                    width.CurrentValue = set.Width;
                    start.CurrentValue = set.Start;
                    both.CurrentValue = set.Both;
                    flip.CurrentValue = set.Flip;
                }
                // From the second pass on, preselected objects are not taken as the answer, so the
                // prompt waits for a pick.
                go.EnablePreSelect(false, true);
                Picks.Option(go);
            }
            if (res != GetResult.Object)
            {
                Picks.Release(go);
                return Result.Cancel;
            }
            Picks.Release(go);

            var tol = doc.ModelAbsoluteTolerance;

            // 作業平面 — 平面でない曲線はアクティブビューの作業平面に投影する
            var plane = doc.Views.ActiveView?.ActiveViewport.ConstructionPlane() ?? Plane.WorldXY;

            // 開いたポリラインだけにする
            var items = new List<(RhinoObject Obj, Polyline Pl, Plane Pln)>();
            foreach (var obj in go.Objects())
            {
                var cv = obj.Curve();
                if (cv == null) continue;
                Plane pln;
                // A curve with no plane is duplicated before projection, so the document object's
                // own geometry is not transformed. Its plane becomes the active construction
                // plane, or world XY when there is no view. A planar curve keeps its own plane,
                // flipped when its normal points against the construction plane's, so left and
                // right mean the same for every curve.
                if (!cv.TryGetPlane(out pln, tol))
                {
                    pln = plane;
                    cv = cv.DuplicateCurve();
                    cv.Transform(Transform.PlanarProjection(pln));
                }
                else if (pln.Normal * plane.Normal < 0) pln.Flip();
                // Curves that don't convert to a single polyline within model tolerances are
                // skipped. So are those left with fewer than two points once segments shorter than
                // tolerance are removed.
                var pline = cv.ToPolyline(tol, doc.ModelAngleToleranceRadians, 0, 0);
                Polyline pl;
                if (pline == null || !pline.TryGetPolyline(out pl)) continue;
                pl.DeleteShortSegments(tol);
                if (pl.Count < 2) continue;
                items.Add((obj.Object(), pl, pln));
            }
            if (items.Count == 0) return Result.Cancel;

            // 片側なら側
            var side = Point3d.Unset;
            // A one-sided outline needs a picked point. Outline later projects it into each
            // curve's plane, and SideOf turns it into +1 or -1.
            if (!set.Both)
            {
                var gp = new GetPoint();
                gp.SetCommandPrompt(Lang.T("オフセットする側", "Side to offset to"));
                if (gp.Get() != GetResult.Point) return Result.Cancel;
                side = gp.Point();
            }
            // ライブ調整。幅のスライダーは 1 cm ～ 10 m に合わせる
            {
                // unit is model units per meter, so the slider bounds are 1 cm and 10 m in model
                // units; in a millimeter model that is 10 and 10000.
                var unit = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
                var wR = LiveTune.Fit(set.WidthFor(doc), unit / 100.0, unit * 10.0);
                // The preview works on copies of the polylines, each paired with its plane.
                var copies = items.Select(it =>
                    (new Polyline(it.Pl), it.Pln)).ToArray();
                if (!LiveTune.Run(doc, mode, "Flare", set,
                    k => k.Slider(Lang.T("幅", "Width"), wR.Item1, wR.Item2, true,
                            () => set.WidthFor(doc), x => set.Width = x,
                            x => x.ToString("0.###"))
                       .Slider(Lang.T("始点 %", "Start %"), 0, 100, false,
                            () => set.Start, x => set.Start = x, x => x.ToString("0") + "%")
                       .Choice(Lang.T("変化", "Ease"), FlareSettings.EaseNames,
                            () => Math.Max(0, Array.IndexOf(FlareSettings.Eases, set.Ease)),
                            i => set.Ease = FlareSettings.Eases[i]),
                    () => { var s = LiveTune.Copy(set); s.Clean();
                        // Each preview job builds from LiveTune.Copy of the settings, cleaned,
                        // with the width resolved once before the per-curve loop. Outlines under
                        // two points become null.
                        var ww = s.WidthFor(doc);
                        return new LiveJob(ct => copies.Select(c =>
                        {
                            var o = Outline(c.Item1, c.Item2, s, ww, side, tol);
                            return o.Count < 2 ? null : (GeometryBase)new PolylineCurve(o);
                        }).ToList()); }, null))
                    return Result.Cancel;
                // A false result from LiveTune.Run cancels without adding anything. Otherwise the
                // tuned values are cleaned and saved before the final pass.
                set.Clean(); set.Save();
            }
            // The width is resolved once for all curves. Per the option text, a stored 0 means
            // automatic.
            var w = set.WidthFor(doc);
            doc.Objects.UnselectAll();
            int n = 0;
            foreach (var it in items)
            {
                var outline = Outline(it.Pl, it.Pln, set, w, side, tol);
                if (outline.Count < 2) continue;
                // Each outline takes a duplicate of its source object's attributes. Only objects
                // that were actually added are selected and counted.
                var id = doc.Objects.AddPolyline(outline, it.Obj.Attributes.Duplicate());
                if (id != Guid.Empty) { doc.Objects.Select(id); n++; }
            }
            doc.Views.Redraw();
            // The Japanese text has no {1}, so the plural suffix appears only in English.
            RhinoApp.WriteLine(string.Format(Lang.T("Flare: ポリライン {0} 本、幅 {2}{3}", "Flare: {0} polyline{1}, width {2}{3}"), n, n == 1 ? "" : "s",
                w.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                set.Both ? Lang.T("、両側", ", both sides") : ""));
            // Returns Nothing when no outline could be added.
            return n > 0 ? Result.Success : Result.Nothing;
        }

        // ------------------------------------------------------------------ 輪郭

        /// <summary>
        /// 開曲線から輪郭を作る。片側なら側の点だけを通る1本の輪郭、両側なら両側をつなげて
        /// 閉じた輪郭にする。
        /// </summary>
        private static List<Point3d> Outline(Polyline pl, Plane p, FlareSettings set, double w, Point3d side, double tol)
        {
            // 作業平面で測る
            var q0 = new List<Point2d>(pl.Select(q => { double a, b; p.ClosestParameter(q, out a, out b); return new Point2d(a, b); }));
            // Points are measured as (u, v) parameters on the plane, so all offsets are 2D. Start
            // is stored in percent and becomes a 0–1 fraction here.
            var dist = Distances(q0, w, set.Start / 100.0, set.Ease == "smooth", set.Flip);
            List<Point2d> outline;
            if (set.Both)
            {
                // The closed outline runs along the left side from start to end, then back along
                // the right side, and repeats its first point to close.
                var left = Offset(q0, dist, +1.0);
                var right = Offset(q0, dist, -1.0); right.Reverse();
                outline = left.Concat(right).ToList();
                outline.Add(outline[0]);
            }
            else
            {
                // The side point is projected into the same plane coordinates so that SideOf can
                // compare it with the 2D polyline.
                p.ClosestParameter(side, out double su, out double sv);
                outline = Offset(q0, dist, SideOf(q0, new Point2d(su, sv)));
            }
            // 作業平面の座標を 3D にしてくっつきを消す
            var pts = new List<Point3d>();
            foreach (var q in outline)
            {
                var q3 = p.PointAt(q.X, q.Y);
                // Points within tolerance of the previous kept point are dropped. This also merges
                // the paired points Offset places at sharp corners when the offset there is near
                // zero, as at a narrow end with Start 0.
                if (pts.Count != 0 && pts[pts.Count - 1].DistanceTo(q3) <= tol) continue;
                pts.Add(q3);
            }
            // Dropping points may have removed the closing point, so it is put back to keep a
            // two-sided outline closed.
            if (set.Both && pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) > tol) pts.Add(pts[0]);
            return pts;
        }

        /// <summary>各点の距離。細い端には w * start% の許し、広い端には w を付ける。</summary>
        private static double[] Distances(List<Point2d> p, double w, double start, bool smooth, bool flip)
        {
            var n = p.Count;
            var u = new double[n];
            // u holds cumulative arc length, so t follows distance along the curve, not vertex
            // count.
            for (int i = 1; i < n; i++) u[i] = u[i - 1] + p[i].DistanceTo(p[i - 1]);
            var total = u[n - 1];
            var d = new double[n];
            for (int i = 0; i < n; i++)
            {
                // A zero-length polyline gets t = 0 everywhere, so every distance is w × start, or
                // w with Flip.
                double t = total > 0 ? u[i] / total : 0.0;          // 細い端が 0
                if (flip) t = 1.0 - t;
                if (smooth) t = t * t * (3.0 - 2.0 * t);
                // Example: with w = 2 and start = 0.25, a vertex halfway along gives t = 0.5 and d
                // = 2 × (0.25 + 0.75 × 0.5) = 1.25. Smoothstep leaves 0.5 unchanged but turns t =
                // 0.25 into 0.15625.
                d[i] = w * (start + (1.0 - start) * t);
            }
            return d;
        }

        /// <summary>2 点を結ぶ線分の左側の法線</summary>
        private static Vector2d Left(Point2d a, Point2d b)
        {
            var v = b - a;
            var len = v.Length;
            // Rotates the unit direction 90° counterclockwise. A zero-length segment gives a zero
            // vector.
            return len > 0 ? new Vector2d(-v.Y / len, v.X / len) : Vector2d.Zero;
        }

        /// <summary>
        /// 各点を sign の側に d[i] だけオフセットする。折れ曲がりは法線の二等分線で
        /// オフセットし、折れが尖りすぎた場合は前後の辺の法線でそれぞれ 1 点ずつ置く。
        /// </summary>
        private static List<Point2d> Offset(List<Point2d> p, double[] d, double sign)
        {
            var n = p.Count;
            // A polyline counts as closed only when its ends match exactly. Its end points then
            // use the wrap-around segment as their second neighbor; otherwise both normals at an
            // end come from its one segment.
            bool closed = n > 2 && p[0].DistanceTo(p[n - 1]) == 0;
            var q = new List<Point2d>();
            for (int i = 0; i < n; i++)
            {
                Vector2d fwd, bwd;
                if (i == 0) { bwd = Left(p[0], p[1]); fwd = closed ? Left(p[n - 2], p[n - 1]) : bwd; }
                else if (i == n - 1) { fwd = Left(p[n - 2], p[n - 1]); bwd = closed ? Left(p[0], p[1]) : fwd; }
                else { fwd = Left(p[i - 1], p[i]); bwd = Left(p[i], p[i + 1]); }
                // sign flips r, so +1 offsets to the left and -1 to the right.
                var r = d[i] * sign;
                // 折れ曲がり（内角）を二等分してオフセットする
                var s = fwd + bwd;
                var l = s.Length;
                var f = l > 0 ? s / l * fwd : default;       // 二等分線と辺の法線の余弦
                // Moving along the unit bisector by r / f keeps the point at distance r from both
                // edges. At a right-angle turn f ≈ 0.707, so the corner moves about 1.41 r. f ≤
                // 0.25 means the normals differ by more than about 151°.
                if (l > 1e-12 && f > 0.25) q.Add(p[i] + s / l * (r / f));
                else 
                {
                    // 折れ曲がりが差し込まれている。辺の法線で ±r だけオフセットして
                    // 前後につなげる。
                    q.Add(p[i] + fwd * r);
                    // Such a corner yields two points, so the result can have more points than p.
                    q.Add(p[i] + bwd * r);
                }
            }
            return q;
        }

        /// <summary>点 q が p の線の左右どちらか (1 で左、-1 で右)</summary>
        private static double SideOf(List<Point2d> p, Point2d q)
        {
            double best = double.MaxValue; double sign = 1.0;
            for (int i = 0; i + 1 < p.Count; i++)
            {
                var a = p[i]; var v = p[i + 1] - a;
                var h = v.X * v.X + v.Y * v.Y;
                // t is q's projection onto the segment, clamped to [0, 1], which gives the nearest
                // point on that segment.
                double t = h > 0 ? Math.Max(0.0, Math.Min(1.0, ((q.X - a.X) * v.X + (q.Y - a.Y) * v.Y) / h)) : 0.0;
                var d = new Point2d(a.X + v.X * t, a.Y + v.Y * t);
                var dist = d.DistanceTo(q);
                // Only the nearest segment decides. Its cross product with q − a is positive when
                // q lies to the left, and ties keep the earlier segment.
                if (dist < best) { best = dist; sign = v.X * (q.Y - a.Y) - v.Y * (q.X - a.X); }
            }
            // A point exactly on the line counts as left. With fewer than two points, the result
            // is +1.
            return sign >= 0.0 ? +1.0 : -1.0;
        }
    }
}
