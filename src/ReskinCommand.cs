/*
 * Turns each picked mesh or SubD object into a NURBS polysurface, or into a SubD for mesh inputs
 * when Output is 1. RunCommand gathers options and a selection, then runs Run on a copy of each
 * object's geometry under a cancellable progress. It keeps successful outcomes aside and only
 * touches the document after the loop: it adds the results, deletes the inputs unless KeepMesh is
 * set, and selects the new objects. Run quad-remeshes a mesh with a target from the settings or
 * from AutoQuads, builds a SubD, converts it to a Brep and joins an open multi-face result;
 * Measure then samples the deviation. Options live in ReskinSettings.Current and are saved through
 * Take whenever one changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    // メッシュを四角に張り直し、SubD を経て NURBS ポリサーフェスにする。
    // Quads 0 は面積から Auto に決める。
    [System.Runtime.InteropServices.Guid("b8740b59-df70-45c3-9203-41d73e267a3f")]
    public sealed class ReskinCommand : Command
    {
        public override string EnglishName
        {
            get { return "Reskin"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;

            var set = ReskinSettings.Current;
            // Quads runs from 0 to 100000, where 0 means Run asks AutoQuads for a target; Adaptive
            // runs from 0 to 100.
            var quads = new OptionInteger(set.Quads, 0, 100000);
            var adaptive = new OptionInteger(set.Adaptive, 0, 100);
            var hard = new OptionToggle(set.HardEdges, "No", "Yes");
            var keep = new OptionToggle(set.KeepMesh, "No", "Yes");

            var go = new GetObject();
            go.GeometryFilter = ObjectType.SubD | ObjectType.Mesh;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.DeselectAllBeforePostSelect = false;
            Picks.Keep(go);

            GetResult rc;
            // ClearCommandOptions runs on every pass, so each option is added again with its
            // current value; any result other than an option pick ends the loop.
            while (true)
            {
                go.SetCommandPrompt(Kit.Lang.T("NURBS に張り替えるメッシュを選択 (Quads 0 = 自動)", "Meshes to reskin as NURBS (Quads 0 = Auto)"));
                go.ClearCommandOptions();
                go.AddOptionInteger("Quads", ref quads);
                go.AddOptionInteger("Adaptive", ref adaptive);
                go.AddOptionToggle("HardEdges", ref hard);
                go.AddOptionToggle("KeepMesh", ref keep);
                // The Output list has no option object, so its index is kept to spot when it was
                // picked, and the chosen list index goes straight into set.Output.
                int iOutput = go.AddOptionList("Output", ReskinSettings.Outputs, set.Output);
                SettingsOption.Add(go);

                // At least one object is required, with no upper limit.
                rc = go.GetMultiple(1, 0);
                // After the settings option is handled, the option objects are reloaded from set
                // so that the prompt shows values changed there.
                if (rc == GetResult.Option && SettingsOption.Picked(go, EnglishName, mode))
                {
                    quads.CurrentValue = set.Quads;
                    adaptive.CurrentValue = set.Adaptive;
                    hard.CurrentValue = set.HardEdges;
                    keep.CurrentValue = set.KeepMesh;
                    Picks.Option(go);
                    continue;
                }
                if (rc != GetResult.Option) break;

                if (go.OptionIndex() == iOutput) set.Output = go.Option().CurrentListOptionIndex;
                Take(set, quads, adaptive, hard, keep);
                Picks.Option(go);
            }

            // Cancel or any other non-object result releases the picks and cancels before any
            // work.
            if (rc != GetResult.Object)
            {
                Picks.Release(go);
                return Result.Cancel;
            }
            Picks.Release(go);
            // The final option values are saved once more before processing starts.
            Take(set, quads, adaptive, hard, keep);

            // 同じ面を重ねて選ぶと 2 回処理されるので、オブジェクト Id で外す
            var picked = new List<RhinoObject>();
            var seen = new HashSet<Guid>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                var obj = go.Object(i).Object();
                if (obj != null && seen.Add(obj.Id)) picked.Add(obj);
            }

            int ok = 0, ng = 0;
            double tol = doc.ModelAbsoluteTolerance;
            // Deviation is printed with one more decimal than the model display, clamped to 0–6;
            // for example, precision 3 gives "F4", so 0.01234 prints as 0.0123.
            int prec = Math.Max(0, Math.Min(6, doc.ModelDistanceDisplayPrecision + 1));
            string Over(double v)
            {
                return v.ToString("F" + prec.ToString(), CultureInfo.InvariantCulture);
            }
            var done = new List<Guid>();
            // 張り直しの結果を集め、置き換え・選択状態の変更はまとめて後に回す
            var staged = new List<(RhinoObject obj, Outcome res)>();

            bool cancelled = false;
            // The using has no braces, so the progress stays open for the whole foreach.
            using (var progress = Progress.Start("Reskin", picked.Count, cancellable: true))
            foreach (var ro in picked)
            {
                progress.Step();
                if (progress.Cancelled)
                {
                    cancelled = true;
                    break;
                }
                Outcome res;
                try
                {
                    // The counter is the position of the current object, e.g. 2 staged and 1
                    // failed shows "4 of N".
                    RhinoApp.SetCommandPrompt(string.Format(
                        Kit.Lang.T("Reskin: リメッシュ中 {0} / {1} ...", "Reskin: remeshing {0} of {1} ..."),
                        staged.Count + ng + 1, picked.Count));
                    // Run works on a duplicate, so the document object is untouched until the
                    // staged results are applied.
                    var geom = ro.Geometry.Duplicate();
                    // A cancel while waiting leaves the document unchanged, because nothing has
                    // been added or deleted yet.
                    if (!progress.Await(ct => Run(geom, set, tol), out res))
                    {
                        cancelled = true;
                        break;
                    }
                }
                catch (Exception ex) { res = new Outcome { Error = ex.Message }; }

                if (res.Error != null)
                {
                    ng++;
                    RhinoApp.WriteLine(string.Format(Kit.Lang.T("Reskin: {0} 失敗 ({1})", "Reskin: {0} failed ({1})"), ro.Id, res.Error));
                    continue;
                }
                staged.Add((ro, res));
            }
            if (cancelled) return Progress.CancelResult("Reskin");

            // Clearing the selection first leaves only the new results selected at the end.
            doc.Objects.UnselectAll();
            foreach (var (ro, res) in staged)
            {
                var attr = ro.Attributes.Duplicate();
                // An empty ObjectId makes Rhino give the result a new id; the input may still be
                // in the document.
                attr.ObjectId = Guid.Empty;
                // SubD output needs both Output 1 and a SubD from Run; SubD inputs never get one,
                // so they are added as a Brep.
                Guid id = set.Output == 1 && res.SubD != null
                    ? doc.Objects.AddSubD(res.SubD, attr)
                    : doc.Objects.AddBrep(res.Brep, attr);
                // If the add fails, the input is left in place and counted as failed.
                if (id == Guid.Empty)
                {
                    ng++;
                    RhinoApp.WriteLine(string.Format(Kit.Lang.T("Reskin: Rhino が {0} の結果を受け付けない", "Reskin: Rhino refused the result for {0}"), ro.Id));
                    continue;
                }
                done.Add(id);
                // The input is deleted only after its replacement was added.
                if (!set.KeepMesh) doc.Objects.Delete(ro, true);
                ok++;
                RhinoApp.WriteLine(string.Format(
                    Kit.Lang.T("Reskin: {0} -> 面 {1} 枚{2}、偏差 最大 {3} / 平均 {4}{5}", "Reskin: {0} -> {1} face(s){2}, deviation max {3} / mean {4}{5}"),
                    ro.ObjectType == ObjectType.SubD ? "SubD" : "mesh",
                    set.Output == 1 && res.SubD != null ? res.SubD.Faces.Count : res.Brep.Faces.Count,
                    res.Quads > 0 ? string.Format(Kit.Lang.T(" (四角 {0} 枚)", " ({0} quads)"), res.Quads) : "",
                    Over(res.MaxDev), Over(res.MeanDev),
                    set.Output == 1 && res.SubD == null ? Kit.Lang.T(" (SubD 入力は NURBS のまま)", " (a SubD input stays NURBS)") : ""));
            }
            // Selection happens after all adds and deletes, so later deletions cannot clear it.
            foreach (var id in done) doc.Objects.Select(id);

            doc.Views.Redraw();
            RhinoApp.WriteLine(string.Format(
                Kit.Lang.T("Reskin: {0} 個完了{1}{2}", "Reskin: {0} done{1}{2}"), ok,
                ng > 0 ? string.Format(Kit.Lang.T("、{0} 個失敗", ", {0} failed"), ng) : "",
                ok > 0 ? (set.KeepMesh ? Kit.Lang.T("、入力は残す", ", inputs kept") : Kit.Lang.T("、入力を置換", ", inputs replaced")) : ""));
            // Nothing is returned when no object succeeded, including when all failed.
            return ok > 0 ? Result.Success : Result.Nothing;
        }

        /// <summary>
        /// Copies the option values into set, then cleans and saves it, so the dialog and later
        /// runs see them.
        /// </summary>
        private static void Take(ReskinSettings set, OptionInteger quads, OptionInteger adaptive,
                                 OptionToggle hard, OptionToggle keep)
        {
            set.Quads = quads.CurrentValue;
            set.Adaptive = adaptive.CurrentValue;
            set.HardEdges = hard.CurrentValue;
            set.KeepMesh = keep.CurrentValue;
            set.Clean();
            set.Save();
        }

        // 四角の数は、面積を対角線の 1/25 角の升目で割って決め、100〜4000 に収める
        public static int AutoQuads(Mesh m)
        {
            // A null area result counts as 0, which falls to the fixed 1000 below.
            double area = AreaMassProperties.Compute(m, true, false, false, false)?.Area ?? 0;
            double diag = m.GetBoundingBox(true).Diagonal.Length;
            if (area <= 0 || diag <= 0) return 1000;

            // Example: diagonal 100 gives a cell of 4 × 4 = 16, so area 8000 gives 500 quads; area
            // 100000 would give 6250, which is clamped to 4000.
            double size = diag / 25.0;
            return (int)Math.Max(100, Math.Min(4000, Math.Round(area / (size * size))));
        }

        /// <summary>
        /// A non-null Error marks a failure; on success Brep is set, SubD only for mesh inputs, and
        /// Quads stays 0 for SubD inputs, which hides the quad count in the log.
        /// </summary>
        public sealed class Outcome
        {
            public Brep Brep;
            public SubD SubD;
            public int Quads;
            public double MaxDev;
            public double MeanDev;
            public string Error;
        }

        // 出力は 2 種類。既定は NURBS のポリサーフェス。SubD 側は、四角メッシュから
        // SubD ができた場合だけ SubD のまま置く
        public static Outcome Run(GeometryBase g, ReskinSettings set, double tol)
        {
            var o = new Outcome();
            Mesh input = null;

            var subd = g as SubD;
            if (subd != null)
            {
                // A SubD input is converted directly without remeshing; the mesh made from it only
                // serves Measure.
                o.Brep = subd.ToBrep(SubDToBrepOptions.DefaultPacked);
                input = Mesh.CreateFromSubD(subd, 2);
            }
            else
            {
                var mesh = g as Mesh;
                if (mesh != null)
                {
                    input = mesh;
                    var rp = new QuadRemeshParameters
                    {
                        TargetQuadCount = set.Quads > 0 ? set.Quads : AutoQuads(mesh),
                        AdaptiveQuadCount = true,
                        AdaptiveSize = set.Adaptive,
                        DetectHardEdges = set.HardEdges,
                        SymmetryAxis = QuadRemeshSymmetryAxis.None,
                    };
                    Mesh quad = mesh.QuadRemesh(rp);
                    // A null or faceless remesh stops here, before any SubD work.
                    if (quad == null || quad.Faces.Count == 0) { o.Error = Kit.Lang.T("QuadRemesh の結果が空", "QuadRemesh gave nothing"); return o; }
                    o.Quads = quad.Faces.QuadCount;

                    // HardEdges picks the InteriorCreases preset so that sharp edges survive as
                    // creases, and InterpolateMeshVertices makes the SubD pass through the quad
                    // vertices.
                    var opt = set.HardEdges
                        ? SubDCreationOptions.InteriorCreases
                        : SubDCreationOptions.Smooth;
                    opt.InterpolateMeshVertices = true;
                    o.SubD = SubD.CreateFromMesh(quad, opt);
                    if (o.SubD == null) { o.Error = Kit.Lang.T("四角メッシュから SubD ができない", "no SubD from the quad mesh"); return o; }
                    o.Brep = o.SubD.ToBrep(SubDToBrepOptions.DefaultPacked);
                }
                else { o.Error = Kit.Lang.T("メッシュでも SubD でもない", "not a mesh or SubD"); return o; }
            }

            // This check covers both branches, so a failed conversion of either input ends here.
            if (o.Brep == null) { o.Error = Kit.Lang.T("SubD から NURBS ができない", "no NURBS from the SubD"); return o; }
            if (o.Brep.Faces.Count > 1 && !o.Brep.IsSolid)
            {
                // 開いたままの面の継ぎ目を公差で縫う
                var joined = Brep.JoinBreps(new[] { o.Brep }, tol);
                // The join is used only when it yields exactly one Brep; otherwise the unjoined
                // Brep is kept.
                if (joined != null && joined.Length == 1) o.Brep = joined[0];
            }
            // Deviation is measured against the original input, not the quad mesh, so it covers
            // both remeshing and conversion.
            Measure(input, o.Brep, out o.MaxDev, out o.MeanDev);
            return o;
        }

        /// <summary>
        /// Reports the largest and the mean distance from sampled input vertices to the closest
        /// point on the Brep, or 0 and 0 for null or empty input.
        /// </summary>
        public static void Measure(Mesh input, Brep brep, out double max, out double mean)
        {
            max = 0; mean = 0;
            if (input == null || brep == null || input.Vertices.Count == 0) return;

            int n = input.Vertices.Count;
            // Caps the sample at about 2000 vertices: 10000 vertices give a step of 5 and 2000
            // samples, while below 4000 every vertex is used.
            int step = Math.Max(1, n / 2000);
            int cnt = 0;
            double sum = 0;
            for (int i = 0; i < n; i += step)
            {
                Point3d p = input.Vertices[i];
                Point3d c = brep.ClosestPoint(p);
                // Vertices with no valid closest point are skipped and left out of the mean.
                if (!c.IsValid) continue;
                double d = p.DistanceTo(c);
                if (d > max) max = d;
                sum += d;
                cnt++;
            }
            mean = cnt > 0 ? sum / cnt : 0;
        }
    }
}
