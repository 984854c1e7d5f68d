/*
 * Melts picked points and circles into plan outlines and adds them as polylines on their own
 * layer, at the lowest Z found among the inputs. Each point or circle becomes a seed of x, y and
 * radius, and BlobCore.Contours turns the seeds into closed loops using the blend reach and grid
 * fineness. BlobSettings keeps the point radius, blend and steps in one lazily loaded instance.
 * RunCommand gathers inputs through an option prompt and then runs a LiveTune preview with
 * sliders. Only after that is confirmed does it clean, save and build the final outlines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Obvitix.Kit;
using Obvitix.Tools;

namespace Obvitix.Tools.Rhino
{
    /// <summary>Blob の設定。点の半径、とけ具合、細かさを記憶する</summary>
    public sealed class BlobSettings
    {
        const string File = "blob";

        public double Radius { get; set; }

        public double Blend { get; set; } = 2.0;

        public int Steps { get; set; } = 12;

        public static BlobSettings Current
        {
            // Unlike the bar settings, this does not clean on load, so the command calls Clean
            // before using the values.
            get { return current ?? (current = Store.Load<BlobSettings>(File)); }
        }

        public void Save() { Store.Save(File, this); }

        public void Clean()
        {
            // The negated test also catches NaN. Negative, NaN and infinite radii become 0, which
            // means 1 m.
            if (!(Radius >= 0) || double.IsInfinity(Radius))
                Radius = 0;
            // Blend values below 1.1 or NaN are replaced: positive ones go to 1.1, while zero,
            // negative and NaN go to the default of 2. For example, 0.5 becomes 1.1 and -3 becomes
            // 2.
            if (!(Blend >= 1.1))
                Blend = Blend > 0 ? 1.1 : 2.0;
            if (Blend > 10)
                Blend = 10;
            // Steps is kept between 4 and 64, the same bounds as the option and the slider.
            if (Steps < 4)
                Steps = 4;
            if (Steps > 64)
                Steps = 64;
        }

        public void Reset()
        {
            BlobSettings d = new BlobSettings();
            Radius = d.Radius;
            Blend = d.Blend;
            Steps = d.Steps;
            Save();
        }

        static BlobSettings current;
    }

    /// <summary>
    /// 複数の点と円を、とけ具合 (Blend) の大きさで溶かし合わせた
    /// 輪郭にする
    /// </summary>
    [Guid("71d5e2a8-3b9c-4d60-a7f1-0c84e6b92d15")]
    public sealed class BlobCommand : Command
    {
        const string LayerName = "○Blob";
        static readonly System.Drawing.Color LayerColor = System.Drawing.Color.FromArgb(200, 110, 170);

        public override string EnglishName { get { return "Blob"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc))
                return Result.Cancel;

            BlobSettings set = BlobSettings.Current;
            set.Clean();
            double tol = doc.ModelAbsoluteTolerance;

            GetObject go = new GetObject();
            go.SetCommandPrompt(Lang.T("溶け合わせる点と円を選択", "Points and circles to melt together"));
            go.GeometryFilter = ObjectType.Point | ObjectType.PointSet | ObjectType.Curve;
            // Points pass the filter as they are, but a curve is accepted only if it is a circle
            // within tolerance.
            go.SetCustomGeometryFilter((o, g, ci) =>
            {
                Curve c = g as Curve;
                Circle dummy;
                return c == null || c.TryGetCircle(out dummy, tol);
            });
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            Picks.Keep(go);
            GetResult res;
            while (true)
            {
                OptionDouble r = new OptionDouble(set.Radius, 0, 1e12);
                OptionDouble b = new OptionDouble(set.Blend, 1.1, 10);
                OptionInteger st = new OptionInteger(set.Steps, 4, 64);
                go.ClearCommandOptions();
                go.AddOptionDouble("Radius", ref r, Lang.T("点の半径 (0 = 1 m)", "Radius for points (0 = 1 m)"));
                go.AddOptionDouble("Blend", ref b, Lang.T("半径の何倍まで届くか", "Reach as a multiple of the radius"));
                go.AddOptionInteger("Steps", ref st, Lang.T("細かさ: 最小半径あたりの格子数", "Fineness: grid steps per smallest radius"));
                SettingsOption.Add(go);
                res = go.GetMultiple(1, 0);
                set.Radius = r.CurrentValue;
                set.Blend = b.CurrentValue;
                set.Steps = st.CurrentValue;
                set.Clean();
                set.Save();
                if (res != GetResult.Option)
                    break;
                SettingsOption.Picked(go, EnglishName, mode);
                Picks.Option(go);
            }

            if (res != GetResult.Object)
            {
                Picks.Release(go);
                return Result.Cancel;
            }

            // The document objects are resolved before the selection is released.
            RhinoObject[] objs = go.Objects().Select(o => o.Object()).Where(o => o != null).ToArray();
            Picks.Release(go);
            // Used as the point radius whenever Radius is 0, and also as the scale for the radius
            // slider range.
            double meter = PlanWork.Meter(doc);
            Point3d[] pts = Point3d.CullDuplicates(PlanWork.Points(objs), tol) ?? new Point3d[0];
            List<Circle> circles = new List<Circle>();
            foreach (RhinoObject o in objs)
            {
                Curve c = o.Geometry as Curve;
                Circle circle;
                // Degenerate circles, with a radius at or below tolerance, are dropped.
                if (c != null && c.TryGetCircle(out circle, tol) && circle.Radius > tol)
                    circles.Add(circle);
            }
            // All outlines are built in XY and moved to the lowest input Z. If there are no
            // inputs, z stays at MaxValue, but the check below returns first.
            double z = double.MaxValue;
            foreach (Point3d p in pts)
                z = Math.Min(z, p.Z);
            foreach (Circle c in circles)
                z = Math.Min(z, c.Center.Z);
            if (pts.Length + circles.Count == 0)
            {
                RhinoApp.WriteLine(Lang.T("Blob: 溶かすものがない", "Blob: nothing to melt"));
                return Result.Nothing;
            }

            Func<Knobs, Knobs> addKnobs = k =>
            {
                // The point-radius slider appears only when points were picked, since circles
                // carry their own radii.
                if (pts.Length != 0)
                    k.Slider(Lang.T("点の半径", "Point radius"), meter / 20, meter * 10, true,
                        () => set.Radius > 0 ? set.Radius : meter, x => set.Radius = x, x => x.ToString("0.#"));
                return k
                    .Slider(Lang.T("とけ具合", "Blend"), 1.1, 10.0, true,
                        () => set.Blend, x => set.Blend = x, x => x.ToString("0.##"))
                    .Slider(Lang.T("細かさ", "Steps"), 4, 64, true,
                        () => set.Steps, x => set.Steps = (int)Math.Round(x), x => ((int)Math.Round(x)).ToString());
            };
            Func<LiveJob> makeJob = () =>
            {
                BlobSettings s = LiveTune.Copy(set);
                s.Clean();
                // Each preview job reads a cleaned LiveTune.Copy of the settings instead of
                // reading set directly.
                List<double[]> seeds = seedsOf(pts, circles, s.Radius > 0 ? s.Radius : meter);
                Transform lift = Transform.Translation(0, 0, z);
                return new LiveJob(ct =>
                {
                    List<GeometryBase> curves = new List<GeometryBase>();
                    foreach (List<double[]> loop in BlobCore.Contours(seeds, s.Blend, s.Steps))
                    {
                        Polyline loopPl = PlanWork.Closed(loop);
                        loopPl.Transform(lift);
                        // A loop with fewer than 4 vertices gets a null entry instead of being
                        // skipped.
                        curves.Add(loopPl.Count >= 4 ? new PolylineCurve(loopPl) : null);
                    }
                    return curves;
                });
            };
            // Cancelling the preview returns before the settings are saved.
            if (!LiveTune.Run(doc, mode, "Blob", set, addKnobs, makeJob, null))
                return Result.Cancel;
            set.Clean();
            set.Save();                 // 確定した値を記憶する。キャンセルでは保存しない

            // The loops are rebuilt from the confirmed settings, not taken from the last preview.
            double pr = set.Radius > 0 ? set.Radius : meter;
            List<double[]> all = seedsOf(pts, circles, pr);
            List<List<double[]>> loops = BlobCore.Contours(all, set.Blend, set.Steps);

            int layer = QuickOut.LayerIndex(doc, LayerName, LayerColor);
            ObjectAttributes at = QuickOut.Attr(doc, layer);
            Transform moveZ = Transform.Translation(0, 0, z);
            List<Guid> made = new List<Guid>();
            int holes = 0;
            foreach (List<double[]> loop in loops)
            {
                Polyline pl = PlanWork.Closed(loop);
                // After short segments are collapsed, a closed polyline needs at least 4 vertices,
                // which is a triangle, to be kept.
                pl.CollapseShortSegments(tol);
                if (pl.Count < 4)
                    continue;
                // Uses the signed area of the raw loop, and counts negative, clockwise loops as
                // holes.
                if (Area(loop) < 0)
                    holes++;
                pl.Transform(moveZ);
                Guid id = doc.Objects.AddPolyline(pl, at);
                if (id != Guid.Empty)
                    made.Add(id);
            }
            doc.Objects.UnselectAll();
            if (made.Count > 0)
                doc.Objects.Select(made);
            doc.Views.Redraw();
            RhinoApp.WriteLine(string.Format(
                Lang.T("Blob: 球 {0} 個 -> 輪郭 {1} 本{2}、ブレンド {3:0.##} -> {4}", "Blob: {0} ball(s) -> {1} outline(s){2}, blend {3:0.##} -> {4}"),
                all.Count, made.Count, holes > 0 ? string.Format(Lang.T(" (穴 {0} 個)", " ({0} hole(s))"), holes) : "", set.Blend, LayerName));
            return made.Count > 0 ? Result.Success : Result.Nothing;
        }

        /// <summary>
        /// Points get the shared radius pr and circles keep their own radius. Z is dropped from
        /// both.
        /// </summary>
        static List<double[]> seedsOf(Point3d[] pts, List<Circle> circles, double pr)
        {
            List<double[]> seeds = new List<double[]>();
            foreach (Point3d p in pts)
                seeds.Add(new[] { p.X, p.Y, pr });
            foreach (Circle c in circles)
                seeds.Add(new[] { c.Center.X, c.Center.Y, c.Radius });
            return seeds;
        }

        /// <summary>外周は反時計回り (面積が正)、穴は逆向き</summary>
        static double Area(List<double[]> l)
        {
            // Shoelace sum, with the last vertex wrapping to the first. For (0,0), (1,0), (1,1),
            // (0,1) the terms are 0, 1, 1 and 0, so the result is 2 / 2 = 1, which is positive for
            // counter-clockwise.
            double a = 0;
            int n = l.Count;
            for (int i = 0; i < n; i++)
            {
                double[] p = l[i];
                double[] q = l[(i + 1) % n];
                a += p[0] * q[1] - q[0] * p[1];
            }
            return a / 2;
        }
    }
}
