/*
 * Knits together selected curves whose endpoints nearly meet, working one Z level at a time.
 * Endpoints from different curves are found with an RTree and paired greedily, shortest gap first,
 * with each end used at most once. Snap mode moves both ends to their midpoint, and Bridge mode
 * adds a line between them. Gaps between FlashMin and FlashMax are collected as △ dots: they are
 * flashed briefly and can also be kept as text dots. If Join is on, each level is then joined, and
 * the originals that fed a joined curve are replaced by the result; KnitPage edits the same
 * KnitSettings.Current that the command reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// ○Obvitix Knit。
    ///
    /// 選んだ線の端点をまとめて調べ、近い端点どうしをつなぐ。
    ///
    /// Mode によって詰め方が違う:
    ///   [0] Snap    … 両端が近ければその中点へ寄せる
    ///   [1] Bridge  … 両端を保ったまま間に線を足す
    /// </summary>
    [System.Runtime.InteropServices.Guid("3f0c8e52-7d41-4b9a-a1e6-58c2d94b7a13")]
    public sealed class KnitCommand : Command
    {
        public override string EnglishName => "Knit";

        /// <summary>
        /// Used both by the flash conduit and as the colour passed for the layer that holds kept
        /// text dots.
        /// </summary>
        static readonly Color DotColor = Color.FromArgb(255, 215, 80);

        /// <summary>
        /// One curve endpoint: the index into crvs, which end it is, and where it lies.
        /// </summary>
        sealed class End
        {
            public int Curve;
            public bool Start;
            public Point3d Pt;
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;

            KnitSettings set = KnitSettings.Current;

            // Preselected curves are accepted and groups are selected whole; sub-objects are not
            // picked.
            GetObject go = new GetObject();
            go.SetCommandPrompt(Obvitix.Kit.Lang.T("編む曲線を選択", "Curves to knit"));
            go.GeometryFilter = ObjectType.Curve;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.DeselectAllBeforePostSelect = false;
            Picks.Keep(go);

            GetResult res;
            // Each pass rebuilds the options from set, so they show values already clamped and
            // saved. Any option click writes every option value back, then prompts again; anything
            // else ends the loop.
            while (true)
            {
                go.ClearCommandOptions();
                OptionDouble distOpt  = new OptionDouble(set.Distance, 0, double.MaxValue);
                OptionDouble fminOpt  = new OptionDouble(set.FlashMin, 0, double.MaxValue);
                OptionDouble fmaxOpt  = new OptionDouble(set.FlashMax, 0, double.MaxValue);
                OptionToggle levelOpt = new OptionToggle(set.SameLevel, "All", "Same");
                OptionToggle joinOpt  = new OptionToggle(set.Join, "No", "Yes");
                OptionToggle flashOpt = new OptionToggle(set.Flash, "No", "Yes");
                OptionToggle markOpt  = new OptionToggle(set.Mark, "No", "Yes");

                // List options carry no value object, so the returned index is the only way to
                // tell that Mode was the one clicked.
                int modeIdx = go.AddOptionList("Mode", KnitSettings.Modes, set.Mode);
                go.AddOptionDouble("Distance", ref distOpt,
                    Obvitix.Kit.Lang.T("つなぐ距離", "Knit distance"));
                go.AddOptionToggle("Level", ref levelOpt);
                go.AddOptionToggle("Join", ref joinOpt);
                go.AddOptionToggle("Flash", ref flashOpt);
                go.AddOptionDouble("FlashMin", ref fminOpt);
                go.AddOptionDouble("FlashMax", ref fmaxOpt);
                go.AddOptionToggle("Mark", ref markOpt);
                SettingsOption.Add(go);

                // At least one curve, with no upper limit.
                res = go.GetMultiple(1, 0);
                if (res != GetResult.Option) break;

                if (go.OptionIndex() == modeIdx)
                    set.Mode = go.Option().CurrentListOptionIndex;
                set.Distance  = distOpt.CurrentValue;
                set.FlashMin  = fminOpt.CurrentValue;
                set.FlashMax  = fmaxOpt.CurrentValue;
                set.SameLevel = levelOpt.CurrentValue;
                set.Join      = joinOpt.CurrentValue;
                set.Flash     = flashOpt.CurrentValue;
                set.Mark      = markOpt.CurrentValue;
                set.Clamp();
                set.Save();
                SettingsOption.Picked(go, EnglishName, mode);
                Picks.Option(go);
            }

            if (res != GetResult.Object)
            {
                Picks.Release(go);
                return Result.Cancel;
            }
            Picks.Release(go);

            // 同じ線を 2 度選ぶと端点が 4 個になり、1 対 1 が崩れて相手を失う
            List<RhinoObject> objs = new List<RhinoObject>();
            List<Curve>       crvs = new List<Curve>();
            HashSet<Guid>     seen = new HashSet<Guid>();
            // Indices in crvs match objs, and later code relies on this: an index below objs.Count
            // is an original curve, and a higher one is an added bridge line. The geometry is
            // duplicated so that edits stay off the document until Replace.
            for (int q = 0; q < go.ObjectCount; q++)
            {
                RhinoObject o = go.Object(q).Object();
                Curve       c = go.Object(q).Curve();
                if (o == null || c == null || !seen.Add(o.Id)) continue;
                objs.Add(o);
                crvs.Add(c.DuplicateCurve());
            }
            if (objs.Count == 0) return Result.Nothing;

            // 同じ高さの線どうしだけをまとめる。始点と終点の Z が違う線はスキップ
            List<List<int>>  levels = new List<List<int>>();
            List<double>     zs     = new List<double>();
            int skipped = 0;
            // With Level off, all curves go into one group whose z is a placeholder 0. Otherwise a
            // curve is compared with the z of each group's first curve; for example, ends at Z 10
            // and 10 give z 10, which joins the first group within ZTol or starts a new one.
            // Skipped curves are in no group, so they are never snapped, joined or selected.
            for (int i = 0; i < crvs.Count; i++)
            {
                if (!set.SameLevel)
                {
                    if (levels.Count == 0) { levels.Add(new List<int>()); zs.Add(0); }
                    levels[0].Add(i);
                    continue;
                }
                Point3d ps = crvs[i].PointAtStart;
                Point3d pe = crvs[i].PointAtEnd;
                if (Math.Abs(ps.Z - pe.Z) > KnitSettings.ZTol)
                { skipped++; continue; }
                double z = 0.5 * (ps.Z + pe.Z);
                int j = zs.FindIndex(gz => Math.Abs(gz - z) <= KnitSettings.ZTol);
                if (j < 0) { levels.Add(new List<int>()); zs.Add(z); j = levels.Count - 1; }
                levels[j].Add(i);
            }

            // [1] Bridge で足した線は、属性を借りる元の線を owner に覚えておく
            bool[]     joinedCrv = new bool[objs.Count];
            List<int>  owner     = new List<int>();
            bool       bridge    = set.Mode == 1;

            double tol      = doc.ModelAbsoluteTolerance;
            int    snapN    = 0;
            bool   cancelled = false;
            // Gathered across all levels; each entry is the gap midpoint and the gap length.
            List<Tuple<Point3d, double>> dots = new List<Tuple<Point3d, double>>();

            using (Progress pg = Progress.Start("Knit", levels.Count))
            foreach (List<int> grp in levels)
            {
                pg.Step();
                if (pg.Cancelled) { cancelled = true; break; }

                // Each curve adds its start and then its end, so the ends of grp[k] sit at 2k and
                // 2k+1.
                List<End> ends = new List<End>();
                foreach (int i in grp)
                {
                    ends.Add(new End { Curve = i, Start = true,
                        Pt = crvs[i].PointAtStart });
                    ends.Add(new End { Curve = i, Start = false,
                        Pt = crvs[i].PointAtEnd });
                }

                // スナップと △ の両方を拾えるよう検索半径は広く取る
                double reach = Math.Max(set.Distance, set.FlashMax);
                RTree   tree = new RTree();
                // The RTree id is the index into ends.
                for (int i = 0; i < ends.Count; i++) tree.Insert(ends[i].Pt, i);

                List<Tuple<int, int, double>> snaps = new List<Tuple<int, int, double>>();
                for (int a = 0; a < ends.Count; a++)
                {
                    pg.Step(0);
                    if (pg.Cancelled) { cancelled = true; break; }

                    Point3d pa = ends[a].Pt;
                    // b <= a makes each unordered pair count once, and a curve's own two ends
                    // never pair. For example, with Distance 5, FlashMin 10 and FlashMax 100, a
                    // gap of 3 snaps, 7 is ignored and 40 becomes a dot. Because of the else, a
                    // gap within Distance never also becomes a dot.
                    tree.Search(new Sphere(pa, reach), (s, e) =>
                    {
                        int b = e.Id;
                        if (b <= a) return;
                        if (ends[a].Curve == ends[b].Curve) return;

                        double dd = pa.DistanceTo(ends[b].Pt);
                        if (dd <= set.Distance)
                        {
                            snaps.Add(Tuple.Create(a, b, dd));
                        }
                        else if (dd >= set.FlashMin && dd <= set.FlashMax)
                        {
                            dots.Add(Tuple.Create(Mid(pa, ends[b].Pt), dd));
                        }
                    });
                }
                if (cancelled) break;

                // Shortest first. With gaps A–B 2 and B–C 1, B–C is taken and A–B is then skipped
                // because B is used.
                snaps.Sort((x, y) => x.Item3.CompareTo(y.Item3));
                bool[] used = new bool[ends.Count];
                List<int> added = new List<int>();
                foreach (Tuple<int, int, double> p in snaps)
                {
                    if (used[p.Item1] || used[p.Item2]) continue;
                    used[p.Item1] = used[p.Item2] = true;

                    if (bridge)
                    {
                        // 両端点の間に線を足すだけ。もう一度通りがからないよう新しい端点は入れない
                        if (p.Item3 <= tol) continue;
                        added.Add(crvs.Count);
                        // The line runs from the first end to the second, and its attributes come
                        // from the first end's curve.
                        crvs.Add(new LineCurve(ends[p.Item1].Pt, ends[p.Item2].Pt));
                        owner.Add(ends[p.Item1].Curve);
                        snapN++;
                        continue;
                    }
                    // Both ends move to the midpoint. A curve can snap at both ends in different
                    // pairs; the second move works on the already moved copy, so both changes are
                    // kept. If MoveEnd fails, that curve stays as it was, but the pair still
                    // counts and its ends stay used.
                    Point3d m = Mid(ends[p.Item1].Pt, ends[p.Item2].Pt);
                    foreach (End e in new[] { ends[p.Item1], ends[p.Item2] })
                    {
                        Curve moved = MoveEnd(crvs[e.Curve], e.Start, m);
                        if (moved == null) continue;
                        crvs[e.Curve]        = moved;
                        joinedCrv[e.Curve]   = true;
                    }
                    snapN++;
                }
                // Appending the new lines to the group lets the join phase and emit see them.
                grp.AddRange(added);
            }
            if (cancelled) return Progress.CancelResult("Knit");

            // Join tolerance is 2.1 times the model tolerance.
            double joinTol = 2.1 * doc.ModelAbsoluteTolerance;
            int joined = 0, closedN = 0;
            List<Guid> result = new List<Guid>();

            // 足した線は持ち主の属性で作る
            Func<int, int> own = i => i < objs.Count ? i : owner[i - objs.Count];
            // Originals are already in the document, so only their Id is recorded. Added lines are
            // created here with their owner's attributes, and closed curves are counted either
            // way.
            Action<int> emit = i =>
            {
                if (crvs[i].IsClosed) closedN++;
                if (i < objs.Count) { result.Add(objs[i].Id); return; }
                Guid g = doc.Objects.AddCurve(crvs[i], objs[own(i)].Attributes.Duplicate());
                if (g != Guid.Empty) result.Add(g);
            };
            // The finally block selects the results and turns redraw back on even if a step
            // throws.
            doc.Views.RedrawEnabled = false;
            try
            {
                // Snapped geometry is written back before joining, so curves that stay unjoined
                // keep their moved ends.
                for (int i = 0; i < objs.Count; i++)
                    if (joinedCrv[i]) doc.Objects.Replace(objs[i].Id, crvs[i]);

                using (Progress pj = Progress.Start("Knit", levels.Count, false))
                foreach (List<int> grp in levels)
                {
                    pj.Step();
                    if (!set.Join || grp.Count < 2) { foreach (int i in grp) emit(i); continue; }
                    Curve[] cv = grp.Select(i => crvs[i]).ToArray();

                    pj.Step(0);
                    // The join may reverse curves. grpIndex maps each input to its output. If no
                    // curves merged, or the result is malformed, the group is emitted as is.
                    Curve[] outs = Curve.JoinCurves(cv, joinTol, false, out int[] grpIndex);
                    pj.Step(0);
                    if (outs == null || outs.Length == 0 || outs.Length == cv.Length ||
                        grpIndex == null || grpIndex.Length != cv.Length)
                    { foreach (int i in grp) emit(i); continue; }

                    int[] cnt = new int[outs.Length];
                    foreach (int g in grpIndex) if (g >= 0 && g < outs.Length) cnt[g]++;
                    for (int k = 0; k < cv.Length; k++)
                    {
                        int i = grp[k];
                        if (grpIndex[k] >= 0 && grpIndex[k] < outs.Length && cnt[grpIndex[k]] == 1) emit(i);
                    }
                    for (int o = 0; o < outs.Length; o++)
                    {
                        if (cnt[o] < 2) continue;
                        Curve kc = outs[o];
                        // Attributes come from the curve Source picks, mapped through own so that
                        // a bridge line yields its owner.
                        ObjectAttributes sa = objs[own(Source(kc, grp, crvs, joinTol))].Attributes.Duplicate();
                        Guid kg = doc.Objects.AddCurve(kc, sa);
                        if (kg != Guid.Empty) { result.Add(kg); joined++; if (kc.IsClosed) closedN++; }
                    }
                    for (int k = 0; k < cv.Length; k++)
                    {
                        int i = grp[k];
                        if (i < objs.Count && grpIndex[k] >= 0 && grpIndex[k] < outs.Length && cnt[grpIndex[k]] >= 2)
                            doc.Objects.Delete(objs[i].Id, quiet: true);
                    }
                }
                // Kept dots go on the LayerName layer, each labelled with its gap.
                if (set.Mark && dots.Count > 0)
                {
                    int li = QuickOut.LayerIndex(doc, LayerName, DotColor);
                    foreach (Tuple<Point3d, double> d in dots)
                        doc.Objects.AddTextDot(new TextDot(DotText(d.Item2), d.Item1), QuickOut.Attr(doc, li));
                }
            }
            finally
            {
                doc.Objects.UnselectAll();
                doc.Objects.Select(result);
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }
            // Runs after redraw is re-enabled, because the flash depends on view redraws.
            if (set.Flash && dots.Count > 0) FlashDots(doc, dots);

            // The joined count shows 0 when Join is off, and the bridge count is the number of
            // added lines.
            string msg = string.Format(Obvitix.Kit.Lang.T("Knit: レベル {0} 個 / スナップ {1} / △{2} 個 / 結合 {3} / 閉じた {4}",
                "Knit: {0} level(s) / {1} snapped / △{2} flashed / {3} joined / {4} closed"),
                levels.Count, snapN, dots.Count, set.Join ? joined : 0, closedN);
            if (bridge) msg += string.Format(Obvitix.Kit.Lang.T(" / 橋渡し線 {0} 本", " / {0} bridged by lines"), owner.Count);
            if (skipped > 0) msg += string.Format(Obvitix.Kit.Lang.T(" / レベルでない {0} 本をスキップ",
                                                                  " / {0} non-level skipped"), skipped);
            if (set.Mark && dots.Count > 0) msg += string.Format(Obvitix.Kit.Lang.T(" / ドット -> {0}", " / dots on {0}"), LayerName);
            RhinoApp.WriteLine(msg);
            return Result.Success;
        }

        /// <summary>
        /// Component-wise average of the two points.
        /// </summary>
        static Point3d Mid(Point3d a, Point3d b)
        {
            return new Point3d((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, (a.Z + b.Z) * 0.5);
        }

        /// <summary>
        /// How long, in milliseconds, the flash loop keeps the dots on screen.
        /// </summary>
        const int FlashMs = 1000;
        const string LayerName = "○Knit";

        /// <summary>
        /// One decimal in invariant culture, so 12.345 gives "△ 12.3" with a point whatever the
        /// locale.
        /// </summary>
        static string DotText(double d) => "△ " + d.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>端点 1 つを p へ動かしたコピーを返す。受け取った線は触らない</summary>
        static Curve MoveEnd(Curve c, bool start, Point3d p)
        {
            // Line-like curves try SetStartPoint/SetEndPoint on a copy. If that fails or the curve
            // is not line-like, the first or last control point of a NURBS copy is moved. Any
            // exception yields null, which the caller treats as no change.
            try
            {
                if (c is LineCurve || c is PolylineCurve || c.IsLinear(RhinoMath.ZeroTolerance) ||
                    c.TryGetPolyline(out _))
                {
                    Curve d0 = c.DuplicateCurve();
                    if (start ? d0.SetStartPoint(p) : d0.SetEndPoint(p)) return d0;
                }
                NurbsCurve n = c.ToNurbsCurve();
                if (n == null) return null;
                n.Points.SetPoint(start ? 0 : n.Points.Count - 1, p);
                return n;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// 結合した線の属性を借りる元の線を選ぶ。
        /// 中点が結合した線の近くにある線のうち、最も長いもの。見つからなければ先頭の線
        /// </summary>
        static int Source(Curve joined, List<int> grp, List<Curve> crvs, double tol)
        {
            // Every curve in the group is tested: its length midpoint must lie within tol * 2 of
            // the joined curve for ClosestPoint to succeed. The longest match wins, ties keep the
            // earlier one, and grp[0] is returned if none match.
            int best = grp[0];
            double bestLen = -1;
            foreach (int i in grp)
            {
                Curve    c  = crvs[i];
                Point3d   m = c.PointAtNormalizedLength(0.5);
                if (!joined.ClosestPoint(m, out double t, tol * 2)) continue;
                double len = c.GetLength();
                if (len > bestLen) { bestLen = len; best = i; }
            }
            return best;
        }

        /// <summary>スナップしなかった端点の間の △ を表示する</summary>
        sealed class FlashConduit : global::Rhino.Display.DisplayConduit
        {
            /// <summary>
            /// The list is held by reference, and the box of dot positions is grown by one unit on
            /// each side.
            /// </summary>
            readonly List<Tuple<Point3d, double>> dots;
            readonly BoundingBox box;

            public FlashConduit(List<Tuple<Point3d, double>> dots)
            {
                this.dots = dots;
                box = new BoundingBox(dots.Select(d => d.Item1));
                box.Inflate(1.0);
            }

            /// <summary>
            /// Adding the box keeps the view from clipping the dots away; errors are swallowed so
            /// drawing goes on.
            /// </summary>
            protected override void CalculateBoundingBox(global::Rhino.Display.CalculateBoundingBoxEventArgs e)
            {
                try { e.IncludeBoundingBox(box); } catch (Exception) { }
            }

            /// <summary>
            /// Drawn in the foreground each redraw while the conduit is enabled; any error stops
            /// the dots for that frame only.
            /// </summary>
            protected override void DrawForeground(global::Rhino.Display.DrawEventArgs e)
            {
                try
                {
                    foreach (Tuple<Point3d, double> d in dots)
                        e.Display.DrawDot(d.Item1, DotText(d.Item2), DotColor, Color.Black);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// △ を FlashMs の間だけ表示して消す
        /// </summary>
        static void FlashDots(RhinoDoc doc, List<Tuple<Point3d, double>> dots)
        {
            // Blocks for about FlashMs, calling RhinoApp.Wait every 20 ms so the view keeps
            // updating. The finally block disables the conduit and redraws, so the dots vanish
            // even after an error.
            FlashConduit cd = new FlashConduit(dots);
            try
            {
                cd.Enabled = true;
                doc.Views.Redraw();

                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < FlashMs)
                {
                    RhinoApp.Wait();
                    System.Threading.Thread.Sleep(20);
                }
            }
            catch (Exception) { }
            finally
            {
                cd.Enabled = false;
                doc.Views.Redraw();
            }
        }
    }

    /// <summary>
    /// Knit の設定画面。
    /// </summary>
    public sealed class KnitPage : SettingsPage
    {
        public override string Title => T("Knit 設定", "Knit Settings");

        NumberPick distance;
        NumberPick fmin, fmax;
        RadioGrid mode, level, join, flash, mark;

        /// <summary>
        /// Choice order fixes the index mapping that Fill and Changed use. Mode is the index;
        /// Level, Join and Flash use 0 for the first choice; Mark is reversed, with index 1 meaning
        /// Yes.
        /// </summary>
        protected override Eto.Forms.Control Create()
        {
            mode  = Pick(new[] { "Snap", "Bridge" });
            distance = Number(new double[] { 1, 5, 10, 20, 50 });
            fmin  = Number(new double[] { 10 });
            fmax  = Number(new double[] { 100, 300, 1000 });
            level = Pick(new[] { "Same level", "All" });
            join  = Pick(new[] { "Yes", "No" });
            flash = Pick(new[] { "Yes", "No" });
            mark  = Pick(new[] { "No", "Yes, on ○Knit" });

            Eto.Forms.TableLayout body = SettingsPage.Body();
            body.Rows.Add(new Eto.Forms.TableRow(SettingsPage.Caption(T("つなぎ方", "Mode")), mode));
            body.Rows.Add(new Eto.Forms.TableRow(SettingsPage.Caption(T("つなぐ距離", "Distance")), distance));
            body.Rows.Add(new Eto.Forms.TableRow(null, SettingsPage.Note(T(
                "この距離以内の端点ペアを中点に寄せる (短い順、1端点1回)。橋渡しでは端点は動かさず間に線を足す",
                "endpoint pairs within this meet at their midpoint (shortest first, each end once); Bridge leaves the ends and adds a line between them"))));
            body.Rows.Add(new Eto.Forms.TableRow(SettingsPage.Caption(T("高さ", "Level")), level));
            body.Rows.Add(new Eto.Forms.TableRow(null, SettingsPage.Note(T(
                "同じ Z の線どうしだけつなぐ。始点と終点の Z が違う線は対象外",
                "knit only curves on the same Z; curves whose ends differ in Z are skipped"))));
            body.Rows.Add(new Eto.Forms.TableRow(SettingsPage.Caption(T("結合", "Join")), join));
            body.Rows.Add(new Eto.Forms.TableRow(SettingsPage.Caption(T("△ 表示", "Flash")), flash));
            body.Rows.Add(new Eto.Forms.TableRow(SettingsPage.Caption(T("△ の下限", "Flash min")), fmin));
            body.Rows.Add(new Eto.Forms.TableRow(SettingsPage.Caption(T("△ の上限", "Flash max")), fmax));
            body.Rows.Add(new Eto.Forms.TableRow(null, SettingsPage.Note(T(
                "この範囲のズレは △ を 1 秒だけ表示して触らない。それより遠い端点は何もしない",
                "gaps in this range are shown as △ for a second and left alone; farther ends are ignored"))));
            body.Rows.Add(new Eto.Forms.TableRow(SettingsPage.Caption(T("△ を残す", "Mark")), mark));
            return body;
        }

        protected override void Fill()
        {
            KnitSettings s = KnitSettings.Current;
            // Mode maps to the list index directly, and the booleans are turned into indices with
            // the same mapping Create set up.
            mode.SelectedIndex  = s.Mode;
            distance.Value = s.Distance;
            fmin.Value  = s.FlashMin;
            fmax.Value  = s.FlashMax;
            level.SelectedIndex = s.SameLevel ? 0 : 1;
            join.SelectedIndex  = s.Join ? 0 : 1;
            flash.SelectedIndex = s.Flash ? 0 : 1;
            mark.SelectedIndex  = s.Mark ? 1 : 0;
        }

        protected override void Changed()
        {
            KnitSettings s = KnitSettings.Current;
            // Math.Max guards an index of -1 when nothing is chosen, which falls back to Snap.
            s.Mode      = Math.Max(0, mode.SelectedIndex);
            s.Distance  = distance.Value;
            s.FlashMin  = fmin.Value;
            s.FlashMax  = fmax.Value;
            s.SameLevel = level.SelectedIndex == 0;
            s.Join      = join.SelectedIndex == 0;
            s.Flash     = flash.SelectedIndex == 0;
            s.Mark      = mark.SelectedIndex == 1;
            // Clamped and saved on every change, the same as an option click in the command loop.
            s.Clamp();
            s.Save();
        }

        protected override void Reset()
        {
            // Resets the shared settings object that both this page and the command use.
            KnitSettings.Current.Reset();
        }
    }
}
