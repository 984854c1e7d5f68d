/*
 * Takes obstacle curves, flattens them into plan line segments, and for each clicked viewpoint
 * computes the outline of the region visible from that point, adding it as a closed curve at the
 * point's height. RunCommand runs two prompt loops in turn: curve selection first, then
 * viewpoints. Both loops share the same Radius and Repeat options and write them to the stored
 * settings after each option change and each accepted pick. Region trims the segments to the reach
 * and calls the isovist routine. SightGet calls the same Region on mouse moves to draw a live
 * preview, and SightPage edits the same stored values.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    // Sight = 見える領域.  Pick obstacle curves (Enter = every visible curve in the model),
    // then click a viewpoint: the outline of the region seen from there is written at the
    // viewpoint's height.  ``Repeat`` keeps asking after every viewpoint, so a field of
    // viewpoints is done in one command; end it with Enter.  The outlines go to ○Sight.
    [System.Runtime.InteropServices.Guid("6f1c2f0e-8a4b-4d57-9b0e-3c1a7d5e2b91")]
    public sealed class SightCommand : Command
    {
        private const string LayerName = "○Sight";
        private static readonly System.Drawing.Color LayerColor = System.Drawing.Color.FromArgb(255, 200, 80);

        // Fill count used when there is no reach limit.
        private const int OpenFill = 360;


        public override string EnglishName => "Sight";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // If this check refuses, the command stops before any prompt is shown.
            if (!Trial.Allow(doc)) return Result.Cancel;

            SightSettings set = SightSettings.Current;
            // The range allows 0, which Region treats as no reach limit: it only trims segments
            // and derives a fill count when radius > 0.
            OptionDouble radius = new OptionDouble(set.Radius, 0, double.MaxValue);
            OptionToggle repeat = new OptionToggle(set.Repeat, "No", "Yes");

            RhinoObject[] picked;
            GetObject pick = new GetObject();
            pick.SetCommandPrompt(Lang.T("障害物の曲線を選択 (Enter = 表示中の曲線すべて)", "Obstacle curves (Enter = all visible curves)"));
            pick.GeometryFilter = ObjectType.Curve;
            pick.EnablePreSelect(true, true);
            pick.SubObjectSelect = false;
            // With this, Enter returns GetResult.Nothing, which the loop below turns into the
            // all-visible-curves fallback.
            pick.AcceptNothing(true);
            Picks.Keep(pick);
            for (;;)
            {
                // Options are cleared before being added again on each pass, so returning here
                // after an option is chosen does not list them twice.
                pick.ClearCommandOptions();
                pick.AddOptionDouble("Radius", ref radius);
                pick.AddOptionToggle("Repeat", ref repeat);
                SettingsOption.Add(pick);
                // A minimum of 1 and a maximum of 0 means there is no upper limit on how many
                // curves may be picked.
                GetResult res = pick.GetMultiple(1, 0);
                if (res == GetResult.Option)
                {
                    Save(set, radius, repeat);
                    // Saving first pushes the prompt's values into set; if the settings option was
                    // taken, both option values are then reloaded from set, so edits made there
                    // replace the prompt's values.
                    if (SettingsOption.Picked(pick, EnglishName, mode)) { radius.CurrentValue = set.Radius; repeat.CurrentValue = set.Repeat; }
                    Picks.Option(pick);
                    continue;
                }
                if (res == GetResult.Nothing)
                    picked = QuickOut.AllVisible(doc, ObjectType.Curve);
                else if (res == GetResult.Object)
                    picked = pick.Objects().Select(o => o.Object()).Where(o => o != null).ToArray();
                else
                {
                    // Cancel or any other result releases the pick state and ends the command with
                    // nothing added.
                    Picks.Release(pick);
                    return Result.Cancel;
                }
                break;
            }
            Picks.Release(pick);
            Save(set, radius, repeat);

            // Each segment is {x1, y1, x2, y2}; Z is dropped, so every obstacle blocks the view in
            // plan whatever its height.
            var segs = new List<double[]>();
            foreach (var rh in picked)
            {
                Polyline poly = QuickOut.Points(rh.Geometry as Curve, doc);
                if (poly == null) continue;
                for (int i = 1; i < poly.Count; i++)
                {
                    Point3d a = poly[i - 1], b = poly[i];
                    // Consecutive vertices with equal X and Y would give a zero-length plan
                    // segment, e.g. a vertical step from (1,2,0) to (1,2,5), so they are left out.
                    if (a.X == b.X && a.Y == b.Y) continue;
                    segs.Add(new double[] { a.X, a.Y, b.X, b.Y });
                }
            }


            // The curves have been read; clear the selection before taking viewpoints.
            if (picked.Length > 0) doc.Objects.UnselectAll();
            RhinoApp.WriteLine(Lang.T("Sight: 曲線 {0} 本、線分 {1} 本", "Sight: {0} curve(s), {1} segment(s)"), picked.Length, segs.Count);


            double tol = doc.ModelAbsoluteTolerance;
            // Stays -1 until the first region is written, so the output layer is only looked up or
            // created when there is something to put on it.
            int layer = -1;
            int done = 0;
            for (;;)
            {
                // A fresh getter is made each pass, and the radius delegate reads the option live,
                // so the preview follows Radius changes made at this prompt.
                var gp = new SightGet(segs, tol, () => radius.CurrentValue);
                gp.SetCommandPrompt(done == 0 ? Lang.T("視点", "Viewpoint") : Lang.T("次の視点 (Enter = 完了)", "Next viewpoint (Enter = done)"));
                // Enter is refused for the first viewpoint and accepted as "done" once at least
                // one region has been written.
                gp.AcceptNothing(done > 0);
                gp.AddOptionDouble("Radius", ref radius);
                gp.AddOptionToggle("Repeat", ref repeat);
                SettingsOption.Add(gp);
                GetResult res = gp.Get();
                if (res == GetResult.Option)
                {
                    Save(set, radius, repeat);
                    if (SettingsOption.Picked(gp, EnglishName, mode)) { radius.CurrentValue = set.Radius; repeat.CurrentValue = set.Repeat; }
                    continue;
                }
                // Enter, Cancel or any result other than a point ends the viewpoint loop.
                if (res != GetResult.Point) break;
                Save(set, radius, repeat);

                Point3d p = gp.Point();
                List<double[]> ring = Region(segs, p, radius.CurrentValue, tol);
                // Fewer than three vertices cannot enclose an area; the point is reported and the
                // prompt comes back without counting it, even when Repeat is off.
                if (ring.Count < 3)
                {
                    RhinoApp.WriteLine(Lang.T("Sight: そこからは何も見えない", "Sight: nothing visible from there"));
                    continue;
                }
                if (layer < 0) layer = QuickOut.LayerIndex(doc, LayerName, LayerColor);
                PolylineCurve outline = QuickOut.Ring(ring, p.Z);
                doc.Objects.AddCurve(outline, QuickOut.Attr(doc, layer));
                done++;
                doc.Views.Redraw();
                RhinoApp.WriteLine(Lang.T("Sight: 頂点 {0} 個、面積 {1:0.###} -> {2}", "Sight: {0} vertices, area {1:0.###} -> {2}"), ring.Count, Area(ring), LayerName);

                // With Repeat off, the loop ends after the first region that is written.
                if (!repeat.CurrentValue) break;
            }
            if (done > 1) RhinoApp.WriteLine(Lang.T("Sight: 領域 {0} 個 -> {1}", "Sight: {0} regions -> {1}"), done, LayerName);
            // Success only when at least one region was added to the document.
            return done > 0 ? Result.Success : Result.Cancel;
        }

        /// <summary>
        /// Copies both option values into the shared settings object and persists it, so the next
        /// run and the settings page start from them.
        /// </summary>
        private static void Save(SightSettings set, OptionDouble radius, OptionToggle repeat)
        {
            set.Radius = radius.CurrentValue;
            set.Repeat = repeat.CurrentValue;
            set.Save();
        }


        /// <summary>
        /// Returns the visible region around p as a ring of [x, y] vertices, computed from the plan
        /// segments; the vertices carry no Z.
        /// </summary>
        internal static List<double[]> Region(List<double[]> segs, Point3d p, double radius, double tol)
        {
            List<double[]> work = segs;
            if (radius > 0)
            {
                // Segments wholly outside the reach cannot block anything, so they are dropped.
                work = new List<double[]>();
                // A segment is kept when its bounding box overlaps the square p ± band; e.g. with
                // p = (0,0), radius 10 and tol 0.01, a segment from (12,0) to (15,0) has a minimum
                // X of 12 > 10.01 and is dropped.
                double band = radius + tol;
                foreach (double[] s in segs)
                    if (Math.Min(s[0], s[2]) <= p.X + band && Math.Max(s[0], s[2]) >= p.X - band
                        && Math.Min(s[1], s[3]) <= p.Y + band && Math.Max(s[1], s[3]) >= p.Y - band)
                        work.Add(s);
            }

            // With a reach limit, the fill count comes from Isovist.FillCount; without one, the
            // fixed OpenFill is used.
            int count = radius > 0 ? Isovist.FillCount(radius, tol, 64) : OpenFill;
            return Isovist.Visible(p.X, p.Y, work, radius, count, 0.1 * tol);
        }

        /// <summary>
        /// Shoelace area, with the modulo closing the ring back to its first vertex; Abs makes the
        /// vertex order irrelevant. E.g. (0,0),(1,0),(1,1),(0,1) gives terms 0+1+1+0 = 2, so the
        /// area is 1.
        /// </summary>
        private static double Area(List<double[]> ring)
        {
            double a = 0;
            for (int i = 0; i < ring.Count; i++)
            {
                double[] u = ring[i], v = ring[(i + 1) % ring.Count];
                a += u[0] * v[1] - v[0] * u[1];
            }
            return Math.Abs(0.5 * a);
        }


        /// <summary>
        /// Point getter that redraws the visible-region outline under the cursor while a viewpoint
        /// is being chosen.
        /// </summary>
        private sealed class SightGet : GetPoint
        {
            private readonly List<double[]> segs;
            private readonly double tol;
            private readonly System.Func<double> radius;
            private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            /// <summary>
            /// Starts 1000 ms in the past, so the first mouse move is never held back by the
            /// throttle.
            /// </summary>
            private long lastAt = -1000;
            private long lastCost = 0;
            private Point3d lastP = Point3d.Unset;
            /// <summary>
            /// -1 can never equal an accepted radius, which is at least 0, so the first move always
            /// computes.
            /// </summary>
            private double lastR = -1;
            private Polyline shown;

            public SightGet(List<double[]> segs, double tol, System.Func<double> radius)
            {
                this.segs = segs; this.tol = tol; this.radius = radius;
            }

            protected override void OnMouseMove(GetPointMouseEventArgs e)
            {
                base.OnMouseMove(e);
                double r = radius();
                // Skips the work when each coordinate moved by no more than tol and the radius is
                // unchanged.
                if (e.Point.EpsilonEquals(lastP, tol) && r == lastR) return;

                // The preview is throttled by how long the last one took, so a dense
                // drawing does not fall behind the mouse; the clicked region itself is
                // computed in full.
                if (clock.ElapsedMilliseconds - lastAt < Math.Max(30, 2 * lastCost) && r == lastR) return;

                // Only the region computation is timed; e.g. if the last preview took 40 ms, the
                // next one waits at least 80 ms, while a radius change skips the wait.
                long t0 = clock.ElapsedMilliseconds;
                try
                {
                    List<double[]> ring = Region(segs, e.Point, r, tol);
                    Polyline outline = new Polyline(ring.Count + 1);
                    foreach (double[] v in ring) outline.Add(v[0], v[1], e.Point.Z);
                    // Repeats the first vertex so the outline is closed; a ring of n vertices
                    // gives n + 1 points.
                    if (outline.Count > 0) outline.Add(outline[0]);
                    shown = outline;
                }
                catch (Exception) { shown = null; }

                // Cost and time are recorded even after a failed computation, so a failing preview
                // is throttled too.
                lastCost = clock.ElapsedMilliseconds - t0;
                lastAt = clock.ElapsedMilliseconds;
                lastP = e.Point; lastR = r;
            }

            protected override void OnDynamicDraw(GetPointDrawEventArgs e)
            {
                base.OnDynamicDraw(e);
                // More than three points means at least three vertices plus the closing repeat,
                // which matches the command's rule that rejects rings of fewer than three
                // vertices.
                if (shown != null && shown.Count > 3)
                    e.Display.DrawPolyline(shown, LayerColor, 2);
            }
        }
    }


    public sealed class SightPage : SettingsPage
    {
        private readonly Eto.Forms.CheckBox repeat = new Eto.Forms.CheckBox();
        private NumberPick radius;

        public override string Title => T("Sight 設定", "Sight Settings");


        public override void Concept(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p)
            => Bands.ZSight(g, r, p);

        protected override Eto.Forms.Control Create()
        {
            radius = Number(new double[] { 0 }, new[] { "Unlimited" }, 0, 1e12, false, 70);
            Eto.Forms.TableLayout table = Body();
            table.Rows.Add(new Eto.Forms.TableRow(Caption(T("見える距離", "Radius"), true), radius));
            table.Rows.Add(new Eto.Forms.TableRow(null, Note(T("モデル単位。0 は無制限", "model units; 0 is unlimited"))));
            table.Rows.Add(new Eto.Forms.TableRow(null, Check(repeat, T("続けて視点を取る", "keep taking viewpoints after the first"))));
            return table;
        }

        protected override void Fill()
        {
            SightSettings s = SightSettings.Current;
            radius.Value = s.Radius;
            repeat.Checked = s.Repeat;
        }

        protected override void Changed()
        {
            SightSettings s = SightSettings.Current;
            s.Radius = radius.Value;
            // Checked is nullable, so an indeterminate state counts as false; each change is saved
            // at once, so the next Sight run starts from it.
            s.Repeat = repeat.Checked == true;
            s.Save();
        }

        protected override void Reset() => SightSettings.Current.Reset();
    }
}
