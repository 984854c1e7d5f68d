/*
 * Casts a plan-view shadow of picked surfaces, breps, extrusions, SubDs and meshes onto a
 * horizontal ground plane, then adds the outline curves and, optionally, solid hatches to the
 * document. RunCommand meshes every pick into one combined mesh. It then lets the user tune
 * ground, altitude, azimuth, north and hatch through command options and, in an interactive run, a
 * floating panel whose changes feed a ShadowLive preview. Shear is shared by both paths: it slides
 * each vertex along the light onto the ground, so the mesh's outlines on that plane become the
 * shadow's edges. Settings changed during the prompt are rolled back unless the run reaches Enter,
 * and are saved only then.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Shadow
    /// A plan-view shadow of what you pick, for the drawing set. Cast it at a
    /// ground line from a sun altitude and an azimuth, and it comes back as a
    /// curve on ○Shadow — closed curves, so you can hand them on to Hatch or a
    /// dimension, and a flat solid over them when Hatch is on.
    /// </summary>
    [System.Runtime.InteropServices.Guid("e3872466-fd06-4139-87f5-4b2ca110e0d6")]
    public sealed class ShadowCommand : Command
    {
        public override string EnglishName { get { return "Shadow"; } }

        static readonly Color LayerColor = Color.FromArgb(90, 90, 90);
        const string LayerName = "\u25CB" + "Shadow";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;
            var set = ShadowSettings.Current;
            double tol = doc.ModelAbsoluteTolerance;

            var go = new GetObject();
            go.SetCommandPrompt(Lang.T("影を落とすオブジェクトを選択", "Objects to cast a shadow"));
            // Only kinds that Meshes can turn into a mesh are offered: meshes, breps, extrusions,
            // surfaces and SubDs.
            go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD | ObjectType.Extrusion;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            Picks.Keep(go);

            // The option list is rebuilt on each pass so it shows any setting just changed; any
            // result other than an object or an option cancels.
            for (;;)
            {
                go.ClearCommandOptions();
                SettingsOption.Add(go);
                // At least one object is required, with no upper limit.
                var get = go.GetMultiple(1, 0);
                if (get == GetResult.Option)
                {
                    SettingsOption.Picked(go, EnglishName, mode);
                    Picks.Option(go);
                    continue;
                }
                if (get != GetResult.Object) { Picks.Release(go); return Result.Cancel; }
                break;
            }
            Picks.Release(go);

            var objs = go.Objects().Select(o => o.Object()).Where(o => o != null).ToArray();

            // All picks go into one mesh, so a single shear and one outline pass cover them
            // together.
            var mesh = new Mesh();
            var mp = MeshingParameters.QualityRenderMesh;
            using (var bar = Progress.Start(EnglishName, objs.Length))
            {
                var pieces = new List<Mesh>();
                foreach (var o in objs)
                {
                    bar.Step(1);
                    // Cancelling here returns before anything has been added to the document.
                    if (bar.Cancelled) return Progress.CancelResult(EnglishName);
                    pieces.AddRange(Meshes(o.Geometry, mp));
                }
                if (pieces.Count > 0) mesh.Append(pieces);
            }
            // No faces means no pick produced a mesh, for example a brep whose CreateFromBrep
            // returned null.
            if (mesh.Faces.Count == 0)
            {
                RhinoApp.WriteLine(Lang.T("Shadow: メッシュ化できるものがない",
                    "Shadow: nothing could be meshed"));
                return Result.Nothing;
            }

            // Taken before any shear; its Min.Z is the ground height when Ground index 0 is
            // chosen.
            var bb = mesh.GetBoundingBox(true);
            // Snapshot of every setting the prompt can change, restored in the finally block if
            // the run does not end with Enter.
            var start = (set.Ground, set.Altitude, set.Azimuth, set.North, set.Hatch);

            // Altitude runs from ShadowSettings.MinAltitude up to 90, and both angles stay within
            // one turn either way.
            var alt = new OptionDouble(set.Altitude, ShadowSettings.MinAltitude, 90);
            var azi = new OptionDouble(set.Azimuth, -360, 360);
            var nor = new OptionDouble(set.North, -360, 360);
            var hatch = new OptionToggle(set.Hatch, "No", "Yes");
            // The preview and panel are made only for interactive runs; scripted runs use the
            // options alone.
            bool live = mode == RunMode.Interactive;

            ShadowLive preview = null;
            Knobs knobs = null;
            bool done = false;

            // Ground index 0 puts the plane under the lowest point of the picked geometry, and any
            // other index puts it at world Z = 0; for a mesh spanning Z 3 to 12, index 0 gives 3
            // and index 1 gives 0.
            double Ground(ShadowSettings s) { return s.Ground != 0 ? 0 : bb.Min.Z; }
            // Sends the current settings to the preview, converting azimuth and north to a world
            // azimuth; with no preview it does nothing.
            void Preview() { preview?.Request(set.Altitude, ShadowSettings.World(set.Azimuth, set.North), Ground(set)); }

            try
            {
                if (live)
                {
                    preview = new ShadowLive(doc, mesh);
                    // The panel's change callback copies the panel-edited settings into the option
                    // objects, so the command-line options and the final read of alt, azi and nor
                    // match the panel.
                    knobs = Knobs.Make(EnglishName, delegate
                    {
                        alt.CurrentValue = set.Altitude;
                        azi.CurrentValue = set.Azimuth;
                        nor.CurrentValue = set.North;
                        Preview();
                    })
                        .Dial(Lang.T("太陽の方位", "Sun azimuth"),
                            () => set.Azimuth, x => set.Azimuth = CompassDial.Wrap(x),
                            () => set.North, x => set.North = CompassDial.Wrap(x),
                            () => ShadowSettings.DocNorth(doc))
                        .Slider(Lang.T("高度", "Altitude"), ShadowSettings.MinAltitude, 90, false,
                            () => set.Altitude, x => set.Altitude = x, x => x.ToString("0.#") + "°")
                        .Choice(Lang.T("地面", "Ground"), ShadowSettings.Grounds,
                            () => set.Ground, i => set.Ground = i)
                        .Open();
                    // Shows the first shadow before the first prompt appears.
                    Preview();
                }

                for (;;)
                {
                    // A fresh GetOption on each pass makes the Ground list start at the current
                    // set.Ground.
                    var ask = new GetOption();
                    ask.SetCommandPrompt(Lang.T("Shadow オプション (Altitude 90 = 真下、Enter = 実行)",
                        "Shadow options (Altitude 90 = straight down, Enter = go)"));
                    // Pressing Enter with nothing chosen ends the loop and runs the command.
                    ask.AcceptNothing(true);
                    int gi = ask.AddOptionList("Ground", ShadowSettings.Grounds, set.Ground);
                    ask.AddOptionDouble("Altitude", ref alt);
                    ask.AddOptionDouble("Azimuth", ref azi);
                    ask.AddOptionDouble("North", ref nor);
                    int ni = ask.AddOption("DocNorth");
                    ask.AddOptionToggle("Hatch", ref hatch);
                    SettingsOption.Add(ask);

                    var got = ask.Get();
                    if (got == GetResult.Option)
                    {
                        // When Picked returns true, the option objects are refreshed from set;
                        // otherwise the option just changed is written into set, keeping both in
                        // step.
                        if (SettingsOption.Picked(ask, EnglishName, mode))
                        {
                            alt.CurrentValue = set.Altitude;
                            azi.CurrentValue = set.Azimuth;
                            nor.CurrentValue = set.North;
                            hatch.CurrentValue = set.Hatch;
                        }
                        else
                        {
                            // The list option is not bound by ref, so its new index is copied into
                            // set by hand.
                            if (ask.OptionIndex() == gi) set.Ground = ask.Option().CurrentListOptionIndex;
                            if (ask.OptionIndex() == ni)
                            {
                                var n = ShadowSettings.DocNorth(doc);
                                // When the document's north cannot be read, North keeps its
                                // current value.
                                if (n.HasValue) nor.CurrentValue = n.Value;
                                else RhinoApp.WriteLine(Lang.T("Shadow: 文書の北が読めない", "Shadow: the document's north could not be read"));
                            }
                            // Hatch is not copied here; it is read from the toggle only after the
                            // loop.
                            set.Altitude = alt.CurrentValue;
                            set.Azimuth = azi.CurrentValue;
                            set.North = nor.CurrentValue;
                            set.Clean();
                        }
                        knobs?.Sync();
                        Preview();
                        continue;
                    }
                    // Escape on the prompt, or an escape recorded by the panel, cancels; only
                    // Enter without a panel escape completes.
                    if (got != GetResult.Nothing || Knobs.Escaped(knobs)) return Result.Cancel;
                    done = true;
                    break;
                }
            }
            finally
            {
                knobs?.CloseSafe();
                preview?.Dispose();
                // On any other exit, including an exception, the settings return to the snapshot,
                // so a cancelled run leaves them unchanged.
                if (!done) (set.Ground, set.Altitude, set.Azimuth, set.North, set.Hatch) = start;
            }

            // These option values are final; in a live run the panel callback has already copied
            // its values into them.
            set.Altitude = alt.CurrentValue;
            set.Azimuth = azi.CurrentValue;
            set.North = nor.CurrentValue;
            set.Hatch = hatch.CurrentValue;
            set.Clean();
            set.Save();

            double g = Ground(set);
            // Shear leaves points at this height in place, and GetOutlines reads the shadow in
            // this plane.
            var plane = new Plane(new Point3d(0, 0, g), Vector3d.ZAxis);

            var bar2 = Progress.Start(EnglishName);
            Polyline[] outs;
            try
            {
                // Shear the mesh into the shadow space and read its outlines
                // on the ground plane.
                mesh.Transform(Shear(set.Altitude, ShadowSettings.World(set.Azimuth, set.North), g));
                // The outline walk runs under the progress bar's Await, which returns false on
                // cancel; an exception inside yields null outs, which fails below.
                if (!bar2.Await(ct =>
                {
                    try { return mesh.GetOutlines(plane); }
                    catch (Exception) { return null; }
                }, out outs)) return Progress.CancelResult(EnglishName);
                bar2.Dispose();

                if (outs == null || outs.Length == 0)
                {
                    RhinoApp.WriteLine(Lang.T("Shadow: 外形が出ない", "Shadow: no outline came out"));
                    return Result.Failure;
                }

                int layer = QuickOut.LayerIndex(doc, LayerName, LayerColor);
                var a = QuickOut.Attr(doc, layer);
                var made = new List<Guid>();
                var curves = new List<Curve>();

                doc.Objects.UnselectAll();
                foreach (var o in outs)
                {
                    // A closed polyline needs three corners plus the repeated first point, so
                    // fewer than four points cannot bound an area.
                    if (o == null || o.Count < 4) continue;
                    // Shear leaves Z untouched, so the outline points are pressed onto the ground
                    // height here.
                    for (int i = 0; i < o.Count; i++)
                        o[i] = new Point3d(o[i].X, o[i].Y, g);
                    if (!o.IsClosed) o.Add(o[0]);
                    // Long straight runs of mesh edges collapse to single segments; the true
                    // argument lets the merge also cross the start point.
                    o.MergeColinearSegments(doc.ModelAngleToleranceRadians, true);
                    // Merging can shrink a sliver to a degenerate loop, which is then dropped.
                    if (o.Count < 4) continue;

                    var crv = new PolylineCurve(o);
                    curves.Add(crv);
                    made.Add(doc.Objects.AddCurve(crv, a));
                }

                // The fill is a flat solid made from the closed outlines.
                int hatches = 0;
                if (set.Hatch && curves.Count > 0)
                {
                    // A negative index means the Solid pattern was neither found nor added, and no
                    // hatch is made.
                    int solid = SolidPattern(doc);
                    Hatch[] fills = null;
                    // Uses rotation 0, scale 1 and the model tolerance; if Hatch.Create throws, no
                    // fills are added, but the curves already added stay.
                    try { fills = solid >= 0 ? global::Rhino.Geometry.Hatch.Create(curves, solid, 0, 1, tol) : null; }
                    catch (Exception) { fills = null; }
                    if (fills != null)
                        foreach (var h in fills) { made.Add(doc.Objects.AddHatch(h, a)); hatches++; }
                }

                // Reports the curve count, the hatch count when Hatch is on, and either "straight
                // down" at altitude 90 or the sun angles, adding north only when it is nonzero.
                RhinoApp.WriteLine(string.Format(Lang.T(
                    "Shadow: 外形 {0} 本{1} -> {2}、{3}", "Shadow: {0} outline(s){1} on {2}, {3}"),
                    curves.Count, set.Hatch ? string.Format(Lang.T(" + ハッチ {0} 個", " + {0} hatch(es)"), hatches) : "",
                    LayerName, set.Altitude >= 90 ? Lang.T("真下", "straight down")
                    : string.Format(Lang.T("太陽 高度 {0:0.#}°、方位 {1:0.#}°", "sun {0:0.#}° up, from {1:0.#}°"), set.Altitude, set.Azimuth) +
                      (set.North != 0 ? string.Format(Lang.T("、北 {0:0.#}°", ", north {0:0.#}°"), set.North) : "")));

                return SolidKit.Done(doc, made);
            }
            finally { bar2.Dispose(); }
        }

        /// The meshable shell of a solid or a mesh; nothing a mesh cannot say
        /// (points, leaders, subd without a shell).
        static IEnumerable<Mesh> Meshes(GeometryBase g, MeshingParameters mp)
        {
            var m = g as Mesh;
            if (m != null) return new[] { m };

            // An Extrusion is turned into a Brep through its Surface form, and a plain Surface the
            // same way.
            var b = g as Brep ?? ((Surface)(g as Extrusion))?.ToBrep() ?? (g as Surface)?.ToBrep();
            // CreateFromBrep gives one mesh per face; a null result becomes an empty list.
            if (b != null) return Mesh.CreateFromBrep(b, mp) ?? new Mesh[0];

            var sd = g as SubD;
            // SubD is meshed at density 3; a null result becomes an empty list.
            if (sd != null) { var M = Mesh.CreateFromSubD(sd, 3); return M == null ? new Mesh[0] : new[] { M }; }

            return new Mesh[0];
        }

        /// <summary>
        /// The shear into the shadow space: a point above the ground moves
        /// along the light in proportion to its height, so it lands on the
        /// ground. Altitude 90 leaves everything where it is.
        /// </summary>
        public static Transform Shear(double altitude, double azimuth, double g)
        {
            var t = Transform.Identity;
            // At 90 the light is vertical, so the identity is returned before any trigonometry.
            if (altitude >= 90) return t;

            double a = altitude * Math.PI / 180, th = azimuth * Math.PI / 180;
            // Gives the horizontal travel per unit of height: altitude 45 gives 1, and altitude 30
            // gives about 1.732. It grows without bound near 0, which the command's option and
            // slider keep at or above ShadowSettings.MinAltitude.
            double cot = Math.Cos(a) / Math.Sin(a);
            // Points away from the sun, scaled by cot: azimuth 0 pushes toward -Y and azimuth 90
            // toward -X, so the sun's direction is read clockwise from +Y.
            double ux = -Math.Sin(th) * cot, uy = -Math.Cos(th) * cot;

            // Computes x' = x + ux·(z − g) and y' = y + uy·(z − g) with z unchanged; a point at
            // height g stays put, and one 10 above it at altitude 45 and azimuth 0 moves 10 toward
            // -Y.
            t.M02 = ux; t.M03 = -g * ux;
            t.M12 = uy; t.M13 = -g * uy;
            return t;
        }

        /// The Solid hatch pattern — made into the table if there is none, so a
        /// document that never had one still gets the flat fill.
        static int SolidPattern(RhinoDoc doc)
        {
            var solid = HatchPattern.Defaults.Solid;
            var hit = doc.HatchPatterns.FindName(solid.Name);
            // Add's result is returned as is, so a failed add yields a negative index that the
            // caller checks.
            return hit != null ? hit.Index : doc.HatchPatterns.Add(solid);
        }
    }

    /// What the shadow looks like while the sun handles move. The same shear
    /// the command takes, on a held copy of the mesh, off the UI thread — so a
    /// drag never waits on the outline walk. One shadow is ever traced at once;
    /// a move that lands mid-trace waits for it to end.
    internal sealed class ShadowLive : DisplayConduit, IDisposable
    {
        static readonly Color Ink = Color.FromArgb(44, 120, 224);

        readonly RhinoDoc doc;
        readonly Mesh mesh;
        /// <summary>
        /// Fires on the UI thread every 0.05 s; each tick redraws after a finished trace and starts
        /// the next trace if one is waiting.
        /// </summary>
        readonly Eto.Forms.UITimer timer;
        /// <summary>
        /// Guards want, busy, fresh and dead, and the writes of lines and box, between the UI
        /// thread and the trace task.
        /// </summary>
        readonly object gate = new object();

        Polyline[] lines;
        BoundingBox box = BoundingBox.Empty;
        (double alt, double azi, double g)? want;
        /// <summary>
        /// busy means a trace is running, fresh means a finished trace has not been redrawn yet,
        /// and dead means Dispose has run and results are dropped.
        /// </summary>
        bool busy, fresh, dead;

        public ShadowLive(RhinoDoc doc, Mesh mesh)
        {
            this.doc = doc;
            this.mesh = mesh;
            Enabled = true;

            timer = new Eto.Forms.UITimer { Interval = 0.05 };
            timer.Elapsed += Tick;
            timer.Start();
        }

        /// The drag's last word, asked after; a trace already going finishes
        /// first, then this one is picked up on the next beat.
        public void Request(double altitude, double azimuth, double g)
        {
            // Overwrites any waiting request, so a fast drag skips intermediate positions.
            lock (gate) want = (altitude, azimuth, g);
        }

        void Tick(object sender, EventArgs e)
        {
            try
            {
                bool freshed = false;
                (double alt, double azi, double g)? ask = null;

                lock (gate)
                {
                    if (dead) return;
                    // The redraw happens on this UI-thread tick rather than in the task that
                    // finished the trace.
                    if (fresh) { fresh = false; freshed = true; }
                    // busy is set here and cleared only when the trace ends or the copy fails, so
                    // at most one trace runs at a time.
                    if (!busy && want.HasValue) { ask = want; want = null; busy = true; }
                }

                if (freshed) doc.Views.Redraw();
                if (!ask.HasValue) return;
                var q = ask.Value;

                Mesh m = null;
                // Each trace shears its own copy, so the held mesh stays unsheared for every later
                // trace.
                try { m = mesh.DuplicateMesh(); } catch (Exception) { m = null; }
                // busy is released so later requests can still run; this request is dropped.
                if (m == null) { lock (gate) busy = false; return; }

                Task.Run(delegate
                {
                    Polyline[] outs = null;
                    var box = BoundingBox.Empty;
                    try
                    {
                        m.Transform(ShadowCommand.Shear(q.alt, q.azi, q.g));
                        // Uses the same shear and plane as the command, so the preview matches the
                        // final curves.
                        outs = m.GetOutlines(new Plane(new Point3d(0, 0, q.g), Vector3d.ZAxis));
                        if (outs != null)
                            foreach (var o in outs)
                            {
                                if (o == null) continue;
                                for (int i = 0; i < o.Count; i++)
                                    o[i] = new Point3d(o[i].X, o[i].Y, q.g);
                                box.Union(o.BoundingBox);
                            }
                    }
                    catch (Exception) { outs = null; }
                    finally
                    {
                        lock (gate)
                        {
                            busy = false;
                            // A failed trace, or one ending after Dispose, is discarded; otherwise
                            // the lines are replaced in one assignment and the next tick redraws.
                            if (!dead && outs != null) { lines = outs; this.box = box; fresh = true; }
                        }
                        try { m.Dispose(); } catch (Exception) { }
                    }
                });
            }
            catch (Exception)
            {
                // Releasing busy after a UI-side exception keeps later requests traceable.
                try { lock (gate) busy = false; } catch { }
            }
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            // Including the shadow's box keeps the view from clipping lines that fall outside the
            // scene's own extents.
            try { if (box.IsValid) e.IncludeBoundingBox(box); } catch (Exception) { }
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            try
            {
                // The array reference is read once, so a trace finishing mid-draw swaps the field,
                // not this local.
                var ls = lines;
                if (ls == null) return;
                foreach (var o in ls)
                    if (o != null && o.Count > 1) e.Display.DrawPolyline(o, Ink, 2);
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            // Setting dead first makes a running trace discard its result and makes later ticks
            // return at once.
            lock (gate) dead = true;
            try { timer.Stop(); } catch (Exception) { }
            try { timer.Dispose(); } catch (Exception) { }
            // Disabling the conduit and redrawing removes the preview lines from the views.
            try { Enabled = false; doc.Views.Redraw(); } catch (Exception) { }
        }
    }
}
