/*
 * Reports the surface height, slope and normal under picked points, placing one text dot per
 * click. `RunCommand` converts the visible objects into pick targets once with `Collect`. Each
 * click then goes through `Hit`, which keeps an object-snapped point or casts the view ray through
 * `Hits`, and uses `Normal` for the exact point and unit normal. `Text` formats the enabled values
 * into the dot. `ProbeSettings` is one static instance, shared by the command's toggles and
 * `ProbePage`, and saved on every change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Obvitix.Kit;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Command = Rhino.Commands.Command;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// What a Probe click reports, as Settings: height Z, slope in % and
    /// degrees, the surface normal - each can be switched off.
    /// </summary>
    public sealed class ProbeSettings
    {
        private const string File = "probe";
        private static ProbeSettings current;
        public bool Z { get; set; } = true;
        public bool Slope { get; set; } = true;
        public bool Normal { get; set; } = false;

        public static ProbeSettings Current
        {
            // Loaded from the store on first use and then kept for the rest of the session.
            get { return current ?? (current = Store.Load<ProbeSettings>(File)); }
        }
        public void Save() { Store.Save(File, this); }

        public void Reset()
        {
            // The defaults are copied into this instance rather than replacing it, so `Current`
            // keeps pointing at the same object.
            ProbeSettings def = new ProbeSettings();
            Z = def.Z; Slope = def.Slope; Normal = def.Normal;
            Save();
        }
    }

    /// <summary>
    /// Drops a text dot on the ○Probe layer for every picked point. Off any
    /// object the construction plane is used instead.
    /// </summary>
    [Guid("6c1e8f42-9a3b-4d57-b0e6-3f7a2c9d1e84")]
    public sealed class ProbeCommand : Command
    {
        private static readonly Color LayerColor = Color.FromArgb(40, 150, 220);
        private const string LayerName = "○Probe";

        public override string EnglishName { get { return "Probe"; } }

        /// <summary>One object's cached pick targets + bounds.</summary>
        private sealed class Target
        {
            /// <summary>
            /// `Collect` fills only one of `Brep` or `Mesh`. `Box` bounds the object's own geometry
            /// and lets picks skip objects quickly.
            /// </summary>
            public Brep Brep;
            public Mesh Mesh;
            public BoundingBox Box;
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;
            ProbeSettings set = ProbeSettings.Current;
            double tol = doc.ModelAbsoluteTolerance;
            // Targets are collected once, before the loop. Dots added during this run therefore
            // never become pick targets.
            List<Target> targets = Collect(doc);

            // `dot` holds the layer index, which is resolved on the first point. `done` counts the
            // dots placed so far.
            int dot = -1, done = 0;
            while (true)
            {
                GetPoint gp = new GetPoint();
                gp.SetCommandPrompt(done == 0 ? Lang.T("調べる点", "Point to probe")
                                    : Lang.T("次に調べる点 (Enter = 完了)", "Next point to probe (Enter = done)"));
                gp.AcceptNothing(true);
                // The toggles are rebuilt from the settings on each pass, so a change made in the
                // Settings window shows up at the next prompt.
                OptionToggle z = new OptionToggle(set.Z, "No", "Yes");
                OptionToggle slope = new OptionToggle(set.Slope, "No", "Yes");
                OptionToggle normal = new OptionToggle(set.Normal, "No", "Yes");
                gp.AddOptionToggle("Z", ref z);
                gp.AddOptionToggle("Slope", ref slope);
                gp.AddOptionToggle("Normal", ref normal);
                SettingsOption.Add(gp);
                GetResult res = gp.Get();
                // When `SettingsOption.Picked` reports true, the prompt restarts before the toggle
                // values are copied back.
                if (res == GetResult.Option && SettingsOption.Picked(gp, EnglishName, mode)) continue;
                // The toggles are copied and saved whatever the result, so an option changed on
                // this prompt also applies to a point picked on it.
                set.Z = z.CurrentValue; set.Slope = slope.CurrentValue; set.Normal = normal.CurrentValue;
                set.Save();
                if (res == GetResult.Option) continue;
                if (res == GetResult.Nothing) break;
                // Esc before any dot cancels the command. After at least one dot, the dots stay
                // and the command finishes normally.
                if (res != GetResult.Point) { if (done == 0) return Result.Cancel; break; }

                RhinoViewport vp = gp.View() != null ? gp.View().ActiveViewport : null;
                Point3d p; Vector3d n;
                if (!Hit(gp, vp, targets, tol, out p, out n))
                { p = gp.Point(); n = (vp != null ? vp.ConstructionPlane() : Plane.WorldXY).ZAxis; }
                // The layer is cleared only at the first dot, so dots from earlier runs go, while
                // dots from this run accumulate.
                if (done == 0) { AnalysisKit.Clear(doc, LayerName); dot = QuickOut.LayerIndex(doc, LayerName, LayerColor); }
                string text = Text(doc, set, p, n);
                doc.Objects.AddTextDot(text, p, QuickOut.Attr(doc, dot));
                done++;
                doc.Views.Redraw();
                RhinoApp.WriteLine("Probe: " + text.Replace("\n", "   "));
            }
            if (done == 0) return Result.Nothing;
            RhinoApp.WriteLine(Lang.T("Probe: 点 {0} 個 -> {1}", "Probe: {0} point(s) -> {1}"), done, LayerName);
            return Result.Success;
        }

        /// <summary>One dot's text, every ON setting on its own line.</summary>
        private static string Text(RhinoDoc doc, ProbeSettings @set, Point3d p, Vector3d n)
        {
            List<string> lines = new List<string>();
            // Z is also shown when Slope and Normal are both off, so a dot is never empty.
            if (@set.Z || (!@set.Slope && !@set.Normal)) lines.Add("Z " + AnalysisKit.Fmt(doc, p.Z));
            if (@set.Slope)
            {
                // The angle is measured from vertical using the normal's Z part. `Abs` makes
                // downward normals count the same as upward ones, and `Min(1)` keeps `Acos` in
                // range after rounding. For example, n.Z = 0.8 gives 36.87°, and tan gives "75.0%
                // (36.9°)".
                double deg = RhinoMath.ToDegrees(Math.Acos(Math.Min(1, Math.Abs(n.Z))));
                // Near 90° the tangent grows without bound, so a percentage would be meaningless
                // there.
                lines.Add(deg > 89.95 ? "vertical (90°)"
                    : AnalysisKit.F(100 * Math.Tan(RhinoMath.ToRadians(deg)), 1) + "%"
                      + " (" + AnalysisKit.F(deg, 1) + "°)");
            }
            if (@set.Normal) lines.Add("N " + AnalysisKit.F(n.X, 3) + ", " + AnalysisKit.F(n.Y, 3) + ", " + AnalysisKit.F(n.Z, 3));
            return string.Join("\n", lines);
        }

        /// <summary>
        /// The objects a pick can hit, converted once per command: meshes and
        /// SubDs as meshes with normals, everything else as a Brep.
        /// </summary>
        private static List<Target> Collect(RhinoDoc doc)
        {
            List<Target> list = new List<Target>();
            ObjectType pickable = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh
                                | ObjectType.Extrusion | ObjectType.SubD;
            foreach (RhinoObject ro in QuickOut.AllVisible(doc, pickable))
            {
                // Objects on the Probe layer itself are never pick targets.
                if (AnalysisKit.OnLayer(doc, ro, LayerName)) continue;
                Target t = new Target();
                GeometryBase g = ro.Geometry;
                // A SubD is turned into a mesh using the density given in this call, 4.
                if (g is Mesh) t.Mesh = (Mesh)g;
                else if (g is SubD) t.Mesh = Mesh.CreateFromSubD((SubD)g, 4);
                else if (g is Extrusion) t.Brep = ((Extrusion)g).ToBrep(true);
                else if (g is Surface) t.Brep = ((Surface)g).ToBrep();
                else t.Brep = SolidKit.Of(ro.Geometry);
                // The mesh is duplicated so that computing normals never alters the document's own
                // mesh. Face normals are also the fallback in `Normal`.
                if (t.Mesh != null) { t.Mesh = t.Mesh.DuplicateMesh(); t.Mesh.FaceNormals.ComputeFaceNormals(); t.Mesh.Normals.ComputeNormals(); }
                if (t.Brep == null && t.Mesh == null) continue;
                // `GetBoundingBox(true)` gives the tight box of the original geometry.
                t.Box = ro.Geometry.GetBoundingBox(true);
                list.Add(t);
            }
            return list;
        }

        /// <summary>
        /// The surface point and normal under the pick. With an object snap
        /// active the snapped point is kept and the normal comes from the first
        /// object that holds it; otherwise the nearest hit along the view ray wins.
        /// </summary>
        private static bool Hit(GetPoint gp, RhinoViewport vp, List<Target> targets, double tol, out Point3d p, out Vector3d n)
        {
            // These are the defaults returned when nothing is hit.
            p = gp.Point();
            n = Vector3d.ZAxis;
            // With no targets the caller falls back to the construction plane.
            if (targets.Count == 0) return false;
            if (gp.OsnapEventType != global::Rhino.ApplicationSettings.OsnapModes.None)
            {
                // The search reach is ten tolerances, with a floor for a zero tolerance. For
                // example, a tolerance of 0.001 gives a reach of 0.01.
                double reach = Math.Max(10 * tol, 1e-6);
                foreach (Target t in targets)
                {
                    BoundingBox box = t.Box; box.Inflate(reach);
                    // The inflated box test skips the costlier closest-point search on far-off
                    // objects.
                    if (!box.Contains(p)) continue;
                    Point3d q; Vector3d nn;
                    if (!Normal(t, p, reach, out q, out nn)) continue;
                    // The first matching target in list order wins, not the nearest one.
                    n = nn; return true;
                }
                // A snap that no target holds still counts as a hit. The point is kept and the
                // normal stays at world Z.
                return true;
            }
            if (vp == null) return false;
            System.Drawing.Point sp = gp.Point2d();
            Line ray;
            // This gives the line through the clicked pixel, from the far clipping plane to the
            // near one.
            if (!vp.GetFrustumLine(sp.X, sp.Y, out ray)) return false;
            // Move the frustum line so it passes through the picked point.
            ray.Transform(Transform.Translation(p - ray.ClosestPoint(p, false)));
            double best = double.MaxValue; bool hit = false;
            foreach (Target t in targets)
            {
                Interval over;
                // Objects whose box the ray misses are skipped before the exact intersection.
                if (!Intersection.LineBox(ray, t.Box, tol, out over)) continue;
                foreach (Point3d q in Hits(t, ray, tol))
                {
                    // Distance is measured from the frustum's near end, so the hit closest to the
                    // viewer wins. The frustum line runs from the far plane to the near one.
                    double d = q.DistanceTo(ray.To);
                    if (d >= best) continue;
                    Point3d p2; Vector3d n2;
                    // Each hit is snapped onto the surface to get its normal. A hit where this
                    // fails is dropped without changing `best`.
                    if (!Normal(t, q, Math.Max(10 * tol, 1e-6), out p2, out n2)) continue;
                    best = d; p = p2; n = n2; hit = true;
                }
            }
            return hit;
        }

        /// <summary>The ray's hits on one object.</summary>
        private static IEnumerable<Point3d> Hits(Target t, Line ray, double tol)
        {
            if (t.Mesh != null)
                return Intersection.MeshLine(t.Mesh, ray) ?? new Point3d[0];
            Curve[] ov; Point3d[] pts;
            if (Intersection.CurveBrep(new LineCurve(ray), t.Brep, tol, out ov, out pts))
            {
                List<Point3d> all = new List<Point3d>(pts ?? new Point3d[0]);
                // Where the line overlaps the Brep, the start point of each overlap stands for
                // that stretch.
                if (ov != null) foreach (Curve c in ov) all.Add(c.PointAtStart);
                return all;
            }
            return new Point3d[0];
        }

        /// <summary>The closest point within reach on one object and its unit normal there.</summary>
        private static bool Normal(Target t, Point3d p, double reach, out Point3d q, out Vector3d n)
        {
            q = p; n = Vector3d.ZAxis;
            if (t.Mesh != null)
            {
                // Returns null when no mesh point lies within `reach`.
                MeshPoint mp = t.Mesh.ClosestMeshPoint(p, reach);
                if (mp == null) return false;
                q = mp.Point;
                n = t.Mesh.NormalAt(mp);
                // Falls back to the face normal when the interpolated vertex normal is unusable.
                if (!n.IsValid || n.IsTiny()) n = t.Mesh.FaceNormals[mp.FaceIndex];
            }
            else
            {
                ComponentIndex ci; double s, v;
                // Returns false when no Brep point lies within `reach`. Otherwise it also gives
                // the normal there.
                if (!t.Brep.ClosestPoint(p, out q, out ci, out s, out v, reach, out n)) return false;
            }
            // A zero normal cannot be unitized, so world Z stands in for it.
            if (!n.Unitize()) n = Vector3d.ZAxis;
            return true;
        }
    }

    /// <summary>Probe's Settings page.</summary>
    public sealed class ProbePage : SettingsPage
    {
        private CheckBox z, slope, normal;
        public override string Title { get { return T("Probe 設定", "Probe Settings"); } }

        protected override Control Create()
        {
            z = new CheckBox();
            slope = new CheckBox();
            normal = new CheckBox();
            TableLayout body = Body();
            body.Rows.Add(new TableRow(null, Check(z, T("高さ Z", "Height Z"))));
            body.Rows.Add(new TableRow(null, Check(slope, T("勾配 (% と 度)", "Slope (% and degrees)"))));
            body.Rows.Add(new TableRow(null, Check(normal, T("法線ベクトル", "Normal vector"))));
            body.Rows.Add(new TableRow(null, Note(T("クリックごとに ○Probe へドット。何も無い所は作業平面", "a dot on ○Probe per click; off any object the construction plane is used"))));
            return body;
        }

        protected override void Fill()
        {
            ProbeSettings set = ProbeSettings.Current;
            z.Checked = set.Z; slope.Checked = set.Slope; normal.Checked = set.Normal;
        }

        protected override void Changed()
        {
            ProbeSettings set = ProbeSettings.Current;
            // An indeterminate box (null `Checked`) is stored as off.
            set.Z = z.Checked == true; set.Slope = slope.Checked == true; set.Normal = normal.Checked == true;
            set.Save();
        }

        protected override void Reset() { ProbeSettings.Current.Reset(); }
    }
}
