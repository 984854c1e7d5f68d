/*
 * SelDoubles finds neighbouring control points that lie within a tolerance of each other on
 * curves, surfaces, breps and extrusions. It then selects the matching grips or, when that is not
 * possible, the whole object. DoublesSettings is a cached instance shared by the command and
 * DoublesPage, and the command saves the option values on every pass of its prompt loop. Find
 * routes each geometry to CurveHits or SurfaceHits. Those compare each control point with the next
 * one along each direction, wrapping around when periodic, and SurfaceHits skips rows that have
 * shrunk to a single point.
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
    /// <summary>Settings for SelDoubles, shared with its Toolbox page.</summary>
    public sealed class DoublesSettings
    {
        /// <summary>
        /// Key under which Store keeps these settings.
        /// </summary>
        private const string File = "doubles";

        /// <summary>What counts as stacked; 0 uses the document's absolute tolerance.</summary>
        public double Tolerance { get; set; } = 0;

        /// <summary>Turn control points on and select the stacked ones.</summary>
        public bool Grips { get; set; } = true;

        private static DoublesSettings current;

        public static DoublesSettings Current
        {
            get
            {
                // Loaded, cleaned and cached on first use; later calls share the same instance.
                if (current != null) return current;
                var s = Store.Load<DoublesSettings>(File);
                s.Clean();
                current = s;
                return s;
            }
        }

        public void Clean()
        {
            // The negated test also catches NaN, because NaN >= 0 is false. Negative, NaN and
            // infinite values all become 0 (automatic).
            if (!(Tolerance >= 0) || double.IsInfinity(Tolerance)) Tolerance = 0;
        }

        public void Save() { Store.Save(File, this); }

        /// <summary>
        /// Assigns field by field so the cached instance is kept and not replaced.
        /// </summary>
        public void Reset()
        {
            var d = new DoublesSettings();
            Tolerance = d.Tolerance;
            Grips = d.Grips;
            Save();
        }

        public double Tol(RhinoDoc doc)
        {
            // With Tolerance 0 and a model absolute tolerance of 0.001, this returns 0.001. Any
            // positive setting is used as it is.
            return Tolerance > 0 ? Tolerance : doc.ModelAbsoluteTolerance;
        }
    }

    /// <summary>
    /// Selects control points that sit on top of another, or the objects that have them.
    /// </summary>
    [System.Runtime.InteropServices.Guid("E2FB2016-2DAC-426F-85B9-B1663253229C")]
    public sealed class DoublesCommand : Command
    {
        /// <summary>
        /// Filter for interactive picks. The Enter-for-all path uses its own type filter further
        /// down.
        /// </summary>
        private const ObjectType Kinds = ObjectType.Curve | ObjectType.Surface
            | ObjectType.Extrusion | ObjectType.PolysrfFilter;

        public override string EnglishName { get { return "SelDoubles"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;

            var cur = DoublesSettings.Current;
            var go = new GetObject();
            go.SetCommandPrompt(T("調べる曲線またはサーフェスを選択 (Enter = すべて)",
                "Curves or surfaces to check (Enter = all)"));
            go.GeometryFilter = Kinds;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            // AcceptNothing lets Enter return GetResult.Nothing, which the loop treats as "check
            // every object".
            go.DeselectAllBeforePostSelect = false;
            go.AcceptNothing(true);
            // Every way out of the loop reaches Picks.Release, either on cancel or after the loop.
            Picks.Keep(go);

            RhinoObject[] objects;
            while (true)
            {
                // The options are rebuilt on every pass from cur, so a value set in the previous
                // pass is shown again.
                var tolerance = new OptionDouble(cur.Tolerance, 0, 1e12);
                var grips = new OptionToggle(cur.Grips, "No", "Yes");
                go.ClearCommandOptions();
                go.AddOptionDouble("Tolerance", ref tolerance, T("許容差 (0 = 自動)", "Tolerance (0 = Auto)"));
                go.AddOptionToggle("Grips", ref grips);
                SettingsOption.Add(go);
                // A minimum of 1 with a maximum of 0 allows any number of objects.
                var res = go.GetMultiple(1, 0);
                // The option values are saved whatever the result, including a cancel, after being
                // put through Clean.
                cur.Tolerance = tolerance.CurrentValue;
                cur.Grips = grips.CurrentValue;
                cur.Clean();
                cur.Save();

                // An option click re-prompts instead of ending the command.
                if (res == GetResult.Option)
                {
                    SettingsOption.Picked(go, EnglishName, mode);
                    Picks.Option(go);
                    continue;
                }
                if (res == GetResult.Nothing)
                {
                    // Nothing picked means everything.
                    var settings = new ObjectEnumeratorSettings
                    {
                        VisibleFilter = true,
                        HiddenObjects = false,
                        LockedObjects = false,
                        NormalObjects = true,
                        IncludeLights = false,
                        IncludeGrips = false,
                        ReferenceObjects = true,
                        ObjectTypeFilter = ObjectType.Curve | ObjectType.Brep | ObjectType.Extrusion
                    };
                    // Includes visible, unlocked, normal and reference objects. Hidden objects,
                    // locked objects, lights and grips are left out.
                    objects = doc.Objects.GetObjectList(settings).ToArray();
                    break;
                }
                if (res != GetResult.Object)
                {
                    Picks.Release(go);
                    return Result.Cancel;
                }
                // Picks whose object resolves to null are dropped.
                objects = go.Objects().Select(x => x.Object()).Where(o => o != null).ToArray();
                break;
            }
            Picks.Release(go);

            // The effective tolerance is resolved once, after the loop has settled the options.
            double tol = cur.Tol(doc);
            // Clears any earlier selection, preselected objects included, so that only the results
            // end up selected.
            doc.Objects.UnselectAll();
            int found = 0, total = 0;
            foreach (var o in objects)
            {
                var hits = Find(o.Geometry, tol);
                if (hits.Count == 0) continue;
                found++;
                // Counts the points Find returned. A surface point that matches its neighbour in
                // both directions is counted twice.
                total += hits.Count;

                // Grips only work on a standalone surface; otherwise select the object.
                bool gripped = false;
                if (cur.Grips)
                {
                    bool standalone = !(o.Geometry is Brep brep && brep.Faces.Count > 1) &&
                        !(o.Geometry is Extrusion ext && (ext.IsCappedAtBottom || ext.IsCappedAtTop));
                    if (standalone) o.GripsOn = true;
                    // GetGrips can return null, in which case no grip is selected and the object
                    // is selected instead.
                    var gs = standalone ? o.GetGrips() : null;
                    if (gs != null)
                    {
                        foreach (var g in gs)
                        {
                            // A grip is selected when it lies within tol of any hit point.
                            if (hits.Any(p => p.DistanceTo(g.CurrentLocation) <= tol))
                            {
                                g.Select(true);
                                gripped = true;
                            }
                        }
                    }
                }
                // The object itself is selected when Grips is off, when it is not standalone, or
                // when no grip matched.
                if (!gripped) o.Select(true);
            }
            doc.Views.Redraw();
            // Arguments {2} and {4} supply the English plural "s". The Japanese text does not use
            // them.
            RhinoApp.WriteLine(string.Format(
                T("SelDoubles: {1} 個中 {0} 個に重なった制御点 ({3} 組)、許容差 {5}",
                "SelDoubles: {0} of {1} object{2} have stacked control points ({3} pair{4}), tolerance {5}"),
                found, objects.Length, objects.Length == 1 ? "" : "s",
                total, total == 1 ? "" : "s", tol));
            return Result.Success;
        }

        /// <summary>Points that a tolerance of tol says are stacked.</summary>
        public static List<Point3d> Find(GeometryBase g, double tol)
        {
            // Each hit is the first point of a close pair, and results from all faces or pieces go
            // into one list.
            var hits = new List<Point3d>();
            if (g is Curve c)
                CurveHits(c, tol, hits);
            else if (g is Brep brep)
            {
                // Each face's untrimmed underlying surface is checked as NURBS, so trimming has no
                // effect. A face whose conversion gives null is skipped.
                foreach (var face in brep.Faces)
                    SurfaceHits(face.UnderlyingSurface()?.ToNurbsSurface(), tol, hits);
            }
            else if (g is Extrusion ext)
            {
                // An extrusion is checked through its brep faces, which include any caps.
                var solid = ext.ToBrep();
                if (solid != null) foreach (var face in solid.Faces)
                        SurfaceHits(face.UnderlyingSurface()?.ToNurbsSurface(), tol, hits);
            }
            else if (g is Surface surf)
                SurfaceHits(surf.ToNurbsSurface(), tol, hits);
            return hits;
        }

        private static void CurveHits(Curve c, double tol, List<Point3d> hits)
        {
            // A polycurve hides NURBS ends at every join, so visit the pieces instead.
            if (c is PolyCurve poly)
            {
                // Each exploded piece is checked on its own, recursively, so nested polycurves are
                // handled too.
                foreach (var piece in poly.Explode())
                    CurveHits(piece, tol, hits);
                return;
            }
            // A polyline's control points are its own vertices, which often repeat.
            if (c is PolylineCurve pl)
            {
                // Only consecutive vertices are compared, never the last with the first, so a
                // closed polyline's closing point does not count as a hit on its own.
                for (int i = 0; i + 1 < pl.PointCount; i++)
                    if (pl.Point(i).DistanceTo(pl.Point(i + 1)) <= tol) hits.Add(pl.Point(i));
                return;
            }
            var nc = c as NurbsCurve ?? c.ToNurbsCurve();
            if (nc == null) return;
            // Use the control point count a periodic curve is made of.
            int n = nc.Points.Count;
            // A periodic curve stores its first Degree points again at its end. For example, a
            // periodic cubic with 9 stored points has 6 distinct ones.
            int count = nc.IsPeriodic ? n - nc.Degree : n;
            for (int i = 0; i < count; i++)
            {
                int j = i + 1;
                if (j >= count)
                {
                    // An open curve stops at its last point. A periodic curve compares its last
                    // distinct point with the first, which closes the loop.
                    if (!nc.IsPeriodic || count < 2) break;
                    j = 0;
                }
                var a = nc.Points[i].Location;
                if (a.DistanceTo(nc.Points[j].Location) <= tol) hits.Add(a);
            }
        }

        private static void SurfaceHits(NurbsSurface s, double tol, List<Point3d> hits)
        {
            if (s == null) return;
            int nu = s.Points.CountU, nv = s.Points.CountV;
            // The same periodic trimming is applied separately in the u and v directions.
            int kx = s.IsPeriodic(0) ? nu - s.Degree(0) : nu;
            int ky = s.IsPeriodic(1) ? nv - s.Degree(1) : nv;
            // Copies the distinct control point locations into a grid indexed [u, v].
            var net = new Point3d[kx, ky];
            for (int i = 0; i < kx; i++)
                for (int j = 0; j < ky; j++)
                    net[i, j] = s.Points.GetControlPoint(i, j).Location;
            for (int i = 0; i < kx; i++)
            {
                // For example, all the points of a row that meet at a surface's pole are skipped
                // as a whole, rather than each one counting as a hit.
                if (Collapsed(Enumerable.Range(0, ky).Select(j => net[i, j]), tol))
                    continue; // stacked across width, not along
                for (int j = 0; j < ky; j++)
                {
                    int k = j + 1;
                    if (k >= ky)
                    {
                        // The wrap back to the first point happens only when the surface is
                        // periodic in v; open rows stop at their end.
                        if (!s.IsPeriodic(1) || ky < 2) break;
                        k = 0;
                    }
                    var a = net[i, j];
                    if (a.DistanceTo(net[i, k]) <= tol) hits.Add(a);
                }
            }
            // Second pass, along u for each fixed v, with the same collapse skip and wrap rule.
            for (int j = 0; j < ky; j++)
            {
                if (Collapsed(Enumerable.Range(0, kx).Select(i => net[i, j]), tol)) continue;
                for (int i = 0; i < kx; i++)
                {
                    int k = i + 1;
                    if (k >= kx)
                    {
                        if (!s.IsPeriodic(0) || kx < 2) break;
                        k = 0;
                    }
                    var a = net[i, j];
                    if (a.DistanceTo(net[k, j]) <= tol) hits.Add(a);
                }
            }
        }

        /// <summary>A row of points that are on one another throughout - a degenerate edge.</summary>
        private static bool Collapsed(IEnumerable<Point3d> row, double tol)
        {
            var a = new List<Point3d>(row);
            // A single point never counts as collapsed. Each point is tested against the first
            // one, so two points up to 2·tol apart can both pass.
            return a.Count > 1 && a.All(p => p.DistanceTo(a[0]) <= tol);
        }
    }

    /// <summary>The Toolbox page for SelDoubles.</summary>
    public sealed class DoublesPage : SettingsPage
    {
        private readonly Eto.Forms.CheckBox grips = new Eto.Forms.CheckBox();
        private NumberPick tol;

        public override string Title { get { return T("SelDoubles 設定", "SelDoubles Settings"); } }

        protected override Eto.Forms.Control Create()
        {
            // A preset value of 0 is labelled "Auto", and the range of 0 to 1e12 matches the
            // command's Tolerance option.
            tol = Number(new double[] { 0 }, new[] { "Auto" }, 0, 1e12, false, 70);
            var t = Body();
            t.Rows.Add(new Eto.Forms.TableRow(Caption(T("許容差", "Tolerance"), true), tol));
            t.Rows.Add(new Eto.Forms.TableRow(null, Check(grips,
                T("制御点を表示して、重なった点を選ぶ", "turn control points on and select the stacked ones"))));
            t.Rows.Add(new Eto.Forms.TableRow(null, Note(T("隣り合う制御点がこの距離より近いと重なりとみなす。自動はモデルの絶対許容差",
                "neighbouring control points closer than this are stacked; Auto = the model's absolute tolerance"))));
            return t;
        }

        protected override void Fill()
        {
            var s = DoublesSettings.Current;
            tol.Value = s.Tolerance;
            grips.Checked = s.Grips;
        }

        protected override void Changed()
        {
            var s = DoublesSettings.Current;
            s.Tolerance = tol.Value;
            s.Grips = grips.Checked == true;
            // Clean then resets a NaN or negative entry to 0 before the settings are saved.
            s.Clean();
            s.Save();
        }

        /// <summary>
        /// Resets the shared cached instance, so the command picks up the defaults too.
        /// </summary>
        protected override void Reset() { DoublesSettings.Current.Reset(); }
    }
}
