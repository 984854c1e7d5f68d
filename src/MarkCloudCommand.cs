using System;
using System.Collections.Generic;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// A revision cloud around the picked objects, or around an outline drawn point by point.
    ///
    /// A single closed curve picked is a region, and the region gets the cloud. Everything
    /// else gets a rectangle (or an ellipse) around its bounds.
    [System.Runtime.InteropServices.Guid("a3f1c7e2-9b4d-4e58-8c26-1d7b5e0f39c4")]
    public sealed class MarkCloudCommand : Command
    {
        public override string EnglishName => "MarkCloud";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Nothing has been picked yet.
            if (!Trial.Allow(doc))
                return Result.Cancel;

            MarkCloudSettings set = MarkCloudSettings.Current;
            bool script = mode == RunMode.Scripted;
            var opts = new MarkKit.Opts(set, script, EnglishName);
            double tol = doc.ModelAbsoluteTolerance;

            var run = new MarkOut(doc, "MarkCloud", set);

            // The settings.
            MarkPopup popup = MarkPopup.Open(mode, new MarkCloudPage(), "MarkCloud",
                () => doc.Views.Redraw());

            // The cloud, behind the cursor while there is something to draw around.
            var live = new MarkKit.Live(
                () =>
                {
                    Plane pl = MarkKit.CPlane(doc);
                    var ring = Around(MarkKit.Selected(doc), pl, set, tol);
                    if (ring == null) return null;
                    double size;
                    // The preview shows only when the picked objects give a ring. Null draws
                    // nothing behind the cursor.
                    return Shape(ring, pl, set, tol, out size)?.Float(doc, set).All;
                },
                System.Drawing.Color.DarkRed) { Enabled = true };

            try
            {
                // The first pass may take what is already picked.
                bool first = true;
                bool drawOutline = false;   // Enter with nothing picked became "draw the outline".

                while (!MarkPopup.Ended(popup))
                {
                    var go = new GetObject();
                    // Objects picked before the command count only on the first pass. Later passes
                    // ask for a fresh pick, so the last cloud's objects aren't taken again.
                    go.EnablePreSelect(first, true);
                    go.SubObjectSelect = false;
                    go.GroupSelect = true;
                    go.AcceptNothing(true);
                    Picks.Keep(go);

                    // Draw the clouds that are already placed. Without this the ones left
                    // by a previous step stay empty until the document is refreshed.
                    doc.Views.Redraw();

                    GetResult got;
                    do
                    {
                        // Enter with nothing picked is the other way in: draw the outline.
                        go.SetCommandPrompt(run.Marks == 0
                            ? Lang.T("雲マークで囲むオブジェクトを選択 (Enter = 輪郭を描く)",
                                     "Objects to put a cloud around (Enter = draw an outline)")
                            : Lang.T("次に雲マークで囲むオブジェクト (Enter = 完了)",
                                     "Next objects to put a cloud around (Enter = done)"));
                        go.ClearCommandOptions();
                        int[] ix = Options(go, set, out var oBump, out var oOff);

                        opts.Add(go);
                        // At least one object and no upper limit. AcceptNothing lets Enter return
                        // Nothing instead.
                        got = go.GetMultiple(1, 0);
                        // Only an option choice loops back to the same prompt. Objects, Enter or
                        // Escape leave it with the result in got.
                        if (got != GetResult.Option) break;
                        Pick(go, set, ix, oBump, oOff);
                        opts.Handle(go);
                        popup?.Reload();       // the dialog follows the option
                        Picks.Option(go);
                    } while (!MarkPopup.Ended(popup));

                    // Objects picked: a cloud around them.
                    if (got == GetResult.Object)
                    {
                        Plane cpN = MarkKit.CPlane(doc);
                        // The picked objects are read before Picks.Release, while go still holds
                        // them.
                        var ringN = Around(Enumerable.Range(0, go.ObjectCount)
                                                     .Select(i => go.Object(i).Object()).ToList(),
                                           cpN, set, tol);
                        Picks.Release(go);
                        Place(run, ringN, cpN, set, tol);
                        first = false;
                        continue;
                    }

                    Picks.Release(go);

                    // Enter with nothing picked, on the first pass only and while the prompt
                    // has not been ended: draw the outline instead.
                    drawOutline = got == GetResult.Nothing && first && !MarkPopup.Ended(popup);
                    break;
                }

                // Back to the cursor line.
                live.Enabled = false;
                doc.Views.Redraw();

                // Draw an outline, and a cloud around it, until one won't.
                while (drawOutline && !MarkPopup.Ended(popup))
                {
                    Plane cp = MarkKit.CPlane(doc);
                    var ring = Draw(cp, set, tol, more: run.Marks > 0, popup, opts);
                    if (ring == null) break;
                    Place(run, ring, cp, set, tol);
                }
            }
            finally
            {
                // In finally, so the preview stops and the settings are synced even if a Get
                // throws.
                live.Enabled = false;
                popup?.Done();
                opts.Sync();
            }

            // Nothing placed — cancel cleanly, without an "added" tail.
            if (run.Marks == 0) return Result.Cancel;
            return run.Done(Lang.T("雲マーク", "cloud(s)"));
        }

        /// Shape, Bump, Offset — the same options at the object prompt and the outline prompt.
        /// Register right before the Get that will loop.
        private static int[] Options(GetBaseClass g, MarkCloudSettings set,
                                     out OptionDouble oBump, out OptionDouble oOff)
        {
            // Zero is allowed and means automatic: Cloud derives the bump from the perimeter, and
            // Around derives the offset from the bounds.
            oBump = new OptionDouble(set.Bump, 0.0, 1.0e12);
            oOff  = new OptionDouble(set.Offset, 0.0, 1.0e12);
            return new[]
            {
                g.AddOptionList("Shape", MarkCloudSettings.Shapes, set.Shape),
                g.AddOptionDouble("Bump", ref oBump),
                g.AddOptionDouble("Offset", ref oOff),
            };
        }

        private static void Pick(GetBaseClass g, MarkCloudSettings set, int[] ix,
                                 OptionDouble oBump, OptionDouble oOff)
        {
            int i = g.OptionIndex();
            // The indices in ix follow the order Options registers them: Shape, Bump, Offset.
            if (i == ix[0]) { set.Shape  = g.Option().CurrentListOptionIndex; return; }
            if (i == ix[1]) { set.Bump   = oBump.CurrentValue; return; }
            if (i == ix[2]) { set.Offset = oOff.CurrentValue; return; }
        }

        /// The cloud around a boundary given as XY points on its plane.
        private static MarkShape Shape(List<Point3d> ring, Plane cp, MarkCloudSettings set,
            double tol, out double size)
        {
            size = 0.0;
            // A ring needs at least three points to enclose anything.
            if (ring == null || ring.Count < 3) return null;
            List<Point3d> cloud = Cloud(ring, set.Bump, tol, out size);
            if (cloud == null) return null;
            // Back to the construction plane.
            var s = new MarkShape { Normal = cp.ZAxis };
            // Ring points are plane coordinates (u, v, height). PointAt maps them back to world
            // space.
            s.Lines.Add(MarkKit.Poly(cloud.Select(p => cp.PointAt(p.X, p.Y, p.Z)), closed: true));
            return s;
        }

        /// One cloud on a boundary, composed and laid on the construction plane.
        private static void Place(MarkOut run, List<Point3d> ring, Plane cp, MarkCloudSettings set,
                                  double tol)
        {
            if (ring == null) { RhinoApp.WriteLine("MarkCloud" + Lang.T(": 雲マークで囲むものがない", ": nothing to put a cloud around")); return; }

            MarkShape s = Shape(ring, cp, set, tol, out double size);
            if (s == null) { RhinoApp.WriteLine("MarkCloud" + Lang.T(": 輪郭が小さすぎ", ": the outline is too small")); return; }

            run.Shape(s, size);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        /// The ring around what is picked: the outline a single closed curve draws, or what its
        /// bounds fence. XY coordinates in the construction plane.
        private static List<Point3d> Around(List<RhinoObject> objs, Plane cp,
                                            MarkCloudSettings set, double tol)
        {
            // Bounds and outlines are measured in the construction plane, so the box lines up with
            // the plane's axes, not the world's.
            Transform toP = Transform.PlaneToPlane(cp, Plane.WorldXY);

            // Around the outline of a closed curve, only when one curve is what is picked:
            // several objects picked get a rectangle around their bounds.
            if (objs.Count == 1 && objs[0]?.Geometry is Curve c && c.IsClosed)
            {
                Curve flat = c.DuplicateCurve();
                flat.Transform(toP);
                Polyline pl = QuickOut.Points(flat, RhinoDoc.ActiveDoc);
                // The polyline repeats its first point at the end. More than three points means at
                // least three distinct ones once that copy is dropped.
                if (pl != null && pl.Count > 3)
                {
                    double zMin = pl.Min(p => p.Z);
                    // The closing duplicate is dropped because Cloud closes the ring itself. All
                    // points are set to the lowest Z so the ring is flat.
                    return pl.Take(pl.Count - 1).Select(p => new Point3d(p.X, p.Y, zMin)).ToList();
                }
            }

            var bb = BoundingBox.Empty;
            foreach (RhinoObject o in objs)
            {
                if (o?.Geometry is not GeometryBase gb) continue;
                BoundingBox b = gb.GetBoundingBox(toP);
                if (b.IsValid) bb.Union(b);
            }
            if (!bb.IsValid) return null;

            double w = bb.Max.X - bb.Min.X, h = bb.Max.Y - bb.Min.Y;
            // With no offset set, the margin is 5% of the larger side. For a 200 × 100 box the
            // margin is 10, giving a 220 × 120 ring.
            double pad = set.Offset > 0.0 ? set.Offset : 0.05 * Math.Max(w, h);
            // A ring no larger than the tolerance gives null, which Place reports as nothing to
            // surround.
            if (Math.Max(w, h) + 2.0 * pad <= tol) return null;

            return Ring(set.Shape, bb.Min.X - pad, bb.Max.X + pad, bb.Min.Y - pad, bb.Max.Y + pad, bb.Min.Z);
        }

        /// A box or an ellipse around one rectangle.
        internal static List<Point3d> Ring(int shape, double x0, double x1, double y0, double y1, double zz)
        {
            if (shape == 0)
                return new List<Point3d>
                {
                    new Point3d(x0, y0, zz), new Point3d(x1, y0, zz),
                    new Point3d(x1, y1, zz), new Point3d(x0, y1, zz),
                };

            double cx = 0.5 * (x0 + x1), cy = 0.5 * (y0 + y1);
            // Scaling the half-widths by √2 makes the ellipse pass through the rectangle's
            // corners: (1/√2)² + (1/√2)² = 1. Nothing in the box falls outside it.
            double rx = 0.5 * (x1 - x0) * Math.Sqrt(2.0), ry = 0.5 * (y1 - y0) * Math.Sqrt(2.0);
            const int seg = 96;
            var pts = new List<Point3d>();
            // The end point is not repeated; the ring is treated as closed.
            for (int i = 0; i < seg; i++)
            {
                double a = 2.0 * Math.PI * i / seg;
                pts.Add(new Point3d(cx + rx * Math.Cos(a), cy + ry * Math.Sin(a), zz));
            }
            return pts;
        }

        /// Points of an outline on the construction plane, with a rubber band from the last one.
        /// Enter closes it; with `more` — a cloud is already placed — Enter before the first
        /// point is done.
        private static List<Point3d> Draw(Plane cp, MarkCloudSettings set, double tol, bool more,
                                          MarkPopup popup, MarkKit.Opts opts)
        {
            var pts = new List<Point3d>();
            // This turns world points into plane parameters, the same (u, v) form Around returns.
            // Height is 0.
            Func<IEnumerable<Point3d>, List<Point3d>> uv = ps =>
                ps.Select(p => { cp.ClosestParameter(p, out double pu, out double pv);
                                 return new Point3d(pu, pv, 0.0); }).ToList();

            while (true)
            {
                var gp = new GetPoint();
                gp.SetCommandPrompt(pts.Count >= 3
                    ? Lang.T("輪郭の点 (Enter = 閉じる)", "Outline point (Enter = close)")
                    : ((pts.Count == 0) && more
                        ? Lang.T("輪郭の点 (Enter = 完了)", "Outline point (Enter = done)")
                        : Lang.T("輪郭の点", "Outline point")));
                gp.Constrain(cp, false);
                gp.AcceptNothing(true);
                int[] ix = Options(gp, set, out var oBump, out var oOff);
                opts.Add(gp);

                if (pts.Count > 0)
                {
                    Point3d prev = pts[pts.Count - 1];
                    gp.SetBasePoint(prev, true);
                    gp.DrawLineFromPoint(prev, true);

                    // The outline under the cursor, with a cloud behind it. Two points
                    // already down is enough to show what a revision cloud is.
                    var fixedLine = pts.Count > 1 ? new PolylineCurve(pts) : null;
                    Point3d first = pts[0];
                    MarkKit.Preview(gp, p =>
                    {
                        if (pts.Count >= 2)
                        {
                            // The cursor point joins the ring as a provisional last corner. From
                            // two placed points on, the preview is already a closed three-point
                            // cloud.
                            List<Point3d> ring = uv(pts.Concat(new[] { cp.ClosestPoint(p) }));
                            MarkShape s = Shape(ring, cp, set, tol, out _);
                            if (s != null) return s.Float(RhinoDoc.ActiveDoc, set).All;
                        }
                        return new Curve[] { fixedLine, pts.Count > 1 ? new LineCurve(p, first) : null };
                    }, System.Drawing.Color.DarkRed);
                }

                GetResult res = gp.Get();
                if (res == GetResult.Option)
                {
                    Pick(gp, set, ix, oBump, oOff);
                    opts.Handle(gp);
                    popup?.Reload();
                    // A dialog button can end the prompt during an option change as well as after
                    // a point.
                    if (MarkPopup.Ended(popup)) break;
                    continue;
                }
                if (res == GetResult.Nothing) break;
                // Escape discards the whole outline, even with points already down. The caller
                // stops on null.
                if (res != GetResult.Point) return null;   // Escape

                // Picks are projected onto the plane so the outline stays flat there.
                pts.Add(cp.ClosestPoint(gp.Point()));
                if (MarkPopup.Ended(popup)) break;          // the dialog's button ended the prompt
            }

            // Enter with fewer than three points gives null. That ends the outline loop, which is
            // how Enter before the first point means done.
            if (pts.Count < 3) return null;
            return uv(pts);
        }

        /// Cloud bumps around a closed boundary in XY: the bump chord `bump`, bumps
        /// bulging outward however the boundary winds.
        internal static List<Point3d> Cloud(List<Point3d> ring, double bump, double tol,
                                           out double size)
        {
            size = 0.0;
            // Closed, and flat.
            var path = new MarkPath(new List<Point3d>(ring) { ring[0] }, Vector3d.ZAxis);
            double total = path.Length;
            if (total <= tol * 10.0) return null;

            double chord = bump > 0.0 ? bump : total / 24.0;
            // The perimeter is split into whole bumps, so each is close to but not exactly the
            // chord. With perimeter 600 and Bump 0: chord 25, n = 24. The clamp keeps between 6
            // and 2000 bumps.
            int n = (int)(Math.Round(total / chord));
            n = Math.Max(6, Math.Min(2000, n));

            double area = 0.0;
            for (int i = 0; i < ring.Count; i++)
            {
                Point3d a = ring[i], b = ring[(i + 1) % ring.Count];
                area += a.X * b.Y - b.X * a.Y;
            }
            // Shoelace sum: positive means counter-clockwise in XY. Zero area counts as
            // counter-clockwise.
            double sign = area >= 0.0 ? 1.0 : -1.0;

            var outPts = new List<Point3d>();
            const int arc = 8;
            const double amp = 75.0 / 180.0 * Math.PI;     // ±75° bulges
            for (int i = 0; i < n; i++)
            {
                Point3d p0 = path.At(total * i / n);
                Point3d p1 = path.At(total * (i + 1) / n);
                Vector3d chv = p1 - p0;
                double c = chv.Length;
                if (c <= tol) continue;
                chv /= c;

                // (y, −x) points right of the direction of travel. That is outward on a
                // counter-clockwise ring, and the sign flips it for a clockwise one.
                Vector3d outn = new Vector3d(chv.Y, -chv.X, 0.0) * sign;
                // Each bump spans 150° of arc, so r = c / (2·sin 75°) ≈ 0.518·c.
                double r = c / (2.0 * Math.Sin(amp));
                // The centre sits inside the chord by r·cos 75°, so the arc bulges outward through
                // both chord ends.
                Point3d center = p0 + (p1 - p0) * 0.5 - outn * (r * Math.Cos(amp));
                for (int k = 0; k < arc; k++)
                {
                    // k stops short of arc, so each bump leaves out its end point. The next bump
                    // starts at that same spot, so no point is doubled.
                    double t = -amp + 2.0 * amp * k / arc;
                    outPts.Add(center + chv * (r * Math.Sin(t)) + outn * (r * Math.Cos(t)));
                }
            }

            if (outPts.Count < 3) return null;

            // Six chords, e.g. 150 for a 25 chord. It is handed to MarkOut.Shape with the cloud.
            size = chord * 6.0;
            return outPts;
        }
    }
}
