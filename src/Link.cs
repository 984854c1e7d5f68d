/*
 * Joins each picked point to its nearest other points with line objects, and keeps the Count and
 * Reach settings that the command and a settings page share. The command first runs an option loop
 * that writes every Count or Reach change back to the shared settings and saves them. It then
 * shows a live preview that can retune both values. After that it removes duplicate points,
 * computes the index pairs in a cancellable background job, and adds one line per pair on its own
 * layer. The page edits the same settings instance. LiftVCommand supplies a lift level from a
 * clicked point's Z.
 */
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Obvitix.Tools.Rhino
{
    public sealed class LinkSettings
    {
        const string File = "link";
        static LinkSettings current;

        /// <summary>
        /// Loaded on first use and cached from then on, so the command and LinkPage read and write
        /// one shared instance.
        /// </summary>
        public static LinkSettings Current => current ?? (current = Store.Load<LinkSettings>(File));


        public void Save() => Store.Save(File, this);

        /// <summary>
        /// 0 means no per-point limit, as the prompt says.
        /// </summary>
        public int Count { get; set; } = 3;

        /// <summary>
        /// 0 means any distance.
        /// </summary>
        public double Reach { get; set; }


        public void Clean()
        {
            // Holds Count to the 0..1000 range that the command's integer option accepts, and
            // falls back to the default 3 outside it.
            if (Count < 0 || Count > 1000) Count = 3;

            // The negated test also catches NaN: NaN, -5 or infinity all become 0.
            if (!(Reach >= 0) || double.IsInfinity(Reach)) Reach = 0;
        }

        // "reset" entry — each rule comes from one place: the fresh instance's own defaults
        public void Reset()
        {
            // A fresh instance supplies the defaults, so Count and Reach reset to whatever their
            // initializers say.
            LinkSettings d = new LinkSettings();
            Count = d.Count;
            Reach = d.Reach;
            Save();
        }
    }

    // Joins each picked point to its nearest others with ordinary line objects.
    [System.Runtime.InteropServices.Guid("3f6b2d81-94a7-4c0e-8b15-e2d9a6704c3b")]
    public sealed class LinkCommand : Command
    {
        const string LayerName = "○Link";
        const long MaxPairs = 2000000; // most lines one run may make — see LinkCore.Links

        static readonly Color LayerColor = Color.FromArgb(200, 140, 90);

        public override string EnglishName => "Link";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;

            LinkSettings set = LinkSettings.Current;

            // Cleaned before the options are built so a stored value outside their bounds never
            // reaches them.
            set.Clean();

            double tol = doc.ModelAbsoluteTolerance;

            RhinoObject[] picked;

            GetObject go = new GetObject();
            go.SetCommandPrompt(Lang.T("つなぐ点を選択", "Points to link"));
            go.GeometryFilter = ObjectType.Point | ObjectType.PointSet;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            Picks.Keep(go);

            Point3d[] input;

            while (true)
            {
                // Rebuilt on every pass so the options start from the current settings, which the
                // Settings option may have changed.
                OptionInteger oCount = new OptionInteger(set.Count, 0, 1000);
                OptionDouble oReach = new OptionDouble(set.Reach, 0, 1e12);
                go.ClearCommandOptions();
                go.AddOptionInteger("Count", ref oCount, Lang.T("1点あたりの近傍数 (0 = 無制限)", "Nearest neighbours per point (0 = no limit)"));
                go.AddOptionDouble("Reach", ref oReach, Lang.T("最長のリンク (0 = 距離無制限)", "Farthest link (0 = any distance)"));
                SettingsOption.Add(go);
                // At least one object, with no upper limit.
                GetResult r = go.GetMultiple(1, 0);

                // Saved before the result is checked, so edits made before a cancel still persist.
                set.Count = oCount.CurrentValue;
                set.Reach = oReach.CurrentValue;
                set.Clean();
                set.Save();

                if (r == GetResult.Option)
                {
                    SettingsOption.Picked(go, EnglishName, mode);
                    Picks.Option(go);
                    continue;
                }

                if (r != GetResult.Object) { Picks.Release(go); return Result.Cancel; }

                picked = go.Objects().Select(o => o.Object()).Where(o => o != null).ToArray();
                Picks.Release(go);
                // CullDuplicates may return null, for example with too few points, so an empty
                // array stands in.
                input = Point3d.CullDuplicates(PlanWork.Points(picked), tol) ?? new Point3d[0];

                // Live preview of the links before they are added.
                Point3d[] lp = input;
                List<double[]> lpts = lp.Select(q => new[] { q.X, q.Y, q.Z }).ToList();
                BoundingBox lb = new BoundingBox(lp);
                // Sets the Reach slider's top to half the points' bounding diagonal, with 1000
                // when the box is invalid or has zero size: a 40-unit diagonal gives 20, unless
                // the current Reach is larger.
                double size = lb.IsValid && lb.Diagonal.Length > 0 ? lb.Diagonal.Length : 1000;

                // The preview runs only with 2+ points, and a false return cancels the command;
                // each job snapshots Count and Reach, draws nothing when both are 0, and draws an
                // empty set when the pair limit is exceeded.
                if (lp.Length >= 2
                    && !LiveTune.Run(doc, mode, "Link", set,
                        k => k.Slider(Lang.T("近い順に何点", "Count"), 0, 30, false, () => set.Count, x => set.Count = (int)Math.Round(x), x => ((int)Math.Round(x)).ToString())
                            .Slider(Lang.T("届く距離", "Reach"), 0, Math.Max(size * 0.5, set.Reach), false, () => set.Reach, x => set.Reach = x, x => x.ToString("0.#")),
                        () => { int c = set.Count; double re = set.Reach; return new LiveJob(ct => { if (c == 0 && re == 0) return null; var l = LinkCore.Links(lpts, c, re, MaxPairs, () => ct.IsCancellationRequested); if (l == null) return new GeometryBase[0]; return l.Select(p => (GeometryBase)new LineCurve(lp[p[0]], lp[p[1]])).ToList(); }); })) return Result.Cancel;

                // Slider edits went straight into set, so they are cleaned and saved here.
                set.Clean();
                set.Save();
                break;
            }

            // With both values at 0 every pair would be joined, so the run stops.
            if (set.Count == 0 && set.Reach == 0) { RhinoApp.WriteLine(Lang.T("Link: Count か Reach を設定 (両方 0 だとすべての組をつなぐ)", "Link: set Count or Reach (both 0 would join every pair)")); return Result.Nothing; }

            Point3d[] pts = Point3d.CullDuplicates(PlanWork.Points(picked), tol);

            // Fewer than two points left after tolerance culling gives no line.
            if (pts == null || pts.Length < 2) { RhinoApp.WriteLine(Lang.T("Link: 異なる点が 2 つ以上必要", "Link: need 2 or more distinct points")); return Result.Nothing; }

            List<double[]> work = pts.Select(q => new[] { q.X, q.Y, q.Z }).ToList();
            List<int[]> links;

            using (Progress job = Progress.Start("Link", 0, true))
            {
                // Await returns false when the user cancels the job.
                if (!job.Await(ct => LinkCore.Links(work, set.Count, set.Reach, MaxPairs, () => ct.IsCancellationRequested), out links)) return Progress.CancelResult("Link");
            }

            // A null result means the pair count passed MaxPairs.
            if (links == null) { RhinoApp.WriteLine(string.Format(Lang.T("Link: 線 {0} 本は多すぎ。Count か Reach を下げる", "Link: {0} lines is too many; lower Count or Reach"), ">" + MaxPairs)); return Result.Nothing; }

            // An empty result means Reach excluded every pair.
            if (links.Count == 0) { RhinoApp.WriteLine(Lang.T("Link: Reach 以内にある 2 点がない", "Link: no two points are within Reach")); return Result.Nothing; }

            int layer = QuickOut.LayerIndex(doc, LayerName, LayerColor);
            ObjectAttributes attr = QuickOut.Attr(doc, layer);
            List<Guid> ids = new List<Guid>(links.Count);
            bool redraw = doc.Views.RedrawEnabled;
            // Redraw is paused while lines are added one by one, and the finally block restores
            // the earlier state even if an add throws.
            doc.Views.RedrawEnabled = false;

            try
            {
                foreach (int[] pair in links)
                {
                    Guid id = doc.Objects.AddLine(new Line(pts[pair[0]], pts[pair[1]]), attr);

                    // Failed adds return Guid.Empty and are left out, so both the selection and
                    // the reported count cover only the lines actually created.
                    if (id != Guid.Empty) ids.Add(id);
                }
            }
            finally { doc.Views.RedrawEnabled = redraw; }

            doc.Objects.UnselectAll();

            if (ids.Count > 0) doc.Objects.Select(ids);

            doc.Views.Redraw();

            // With Count 3 and Reach 0 the parentheses read "3 nearest"; with Count 3 and Reach
            // 2.5 they read "3 nearest, within 2.5".
            RhinoApp.WriteLine(string.Format(Lang.T("Link: 点 {0} 個 -> 線 {1} 本 ({2}{3}{4}) -> {5}", "Link: {0} point(s) -> {1} line(s) ({2}{3}{4}) -> {5}"),
                pts.Length, ids.Count,
                set.Count > 0 ? string.Format(Lang.T("近い {0} 点", "{0} nearest"), set.Count) : "", set.Count > 0 && set.Reach > 0 ? ", " : "", set.Reach > 0 ? string.Format(Lang.T("{0} 以内", "within {0}"), set.Reach.ToString("0.###")) : "", LayerName));

            return ids.Count == 0 ? Result.Nothing : Result.Success;
        }
    }

    public sealed class LinkPage : SettingsPage
    {
        NumberPick count, reach;

        public override string Title => T("Link 設定", "Link Settings");

        protected override Eto.Forms.Control Create()
        {
            // Preset choices for Count, where 0 is shown as "No limit"; Reach offers only 0, shown
            // as "Any".
            count = Number(new double[] { 0, 1, 2, 3, 4, 6 }, new[] { "No limit", "1", "2", "3", "4", "6" }, 0, 1000, true, 70);
            reach = Number(new double[] { 0 }, new[] { "Any" }, 0, 1e12, false, 70);

            Eto.Forms.TableLayout layout = Body();
            layout.Rows.Add(new Eto.Forms.TableRow(Caption(T("近い順に何点", "Count")), count));
            layout.Rows.Add(new Eto.Forms.TableRow(Caption(T("届く距離", "Reach"), true), reach));
            layout.Rows.Add(new Eto.Forms.TableRow(null, Note(T("各点を近い他の点と線で結ぶ (3D の距離)。どちらかは 0 以外に", "each point is joined to its nearest others (3D distance); at least one of the two must be set"))));
            return layout;
        }

        protected override void Fill()
        {
            LinkSettings set = LinkSettings.Current;
            // Cleaned first so the controls never show an out-of-range stored value.
            set.Clean();
            count.Value = set.Count;
            reach.Value = set.Reach;
        }

        protected override void Changed()
        {
            LinkSettings set = LinkSettings.Current;
            // Every edit is written to the shared instance and saved at once, so the next run of
            // the command sees it.
            set.Count = count.IntValue;
            set.Reach = reach.Value;
            set.Clean();
            set.Save();
        }

        protected override void Reset() => LinkSettings.Current.Reset();
    }

    // Lift to one level taken from a clicked point. "Base" picks whether the top or the bottom goes to that level.
    [System.Runtime.InteropServices.Guid("019cd569-54c0-4a7e-97ac-f689cc2faaeb")]
    public sealed class LiftVCommand : LiftBase
    {
        public override string EnglishName => "LiftV";

        /// <summary>
        /// bottom passes the current Top/Bottom choice in and the user's final choice out; the
        /// level is the clicked point's Z, or null on any other result.
        /// </summary>
        protected override double? AskLevel(RhinoDoc doc, ref bool bottom, RunMode mode)
        {
            GetPoint gp = new GetPoint();
            gp.SetCommandPrompt(Lang.T("レベル: 点をクリック", "Level: click a point"));
            gp.PermitObjectSnap(true);
            OptionToggle oBase = new OptionToggle(bottom, "Top", "Bottom");
            gp.AddOptionToggle("Base", ref oBase);
            SettingsOption.Add(gp);

            // The prompt repeats while options are picked, and when the Settings option reports a
            // change, the toggle takes the stored Lift start-bottom value.
            GetResult r;

            while ((r = gp.Get()) == GetResult.Option) if (SettingsOption.Picked(gp, "Lift", mode)) oBase.CurrentValue = LiftSettings.Current.StartBottom;

            bottom = oBase.CurrentValue;
            return r != GetResult.Point ? (double?)null : gp.Point().Z;
        }
    }
}
