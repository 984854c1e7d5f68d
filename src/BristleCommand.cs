/*
 * Keeps the settings for drawing short normal lines on surfaces, lets the user pick surfaces and
 * tune those settings in a live preview, then adds one line object per grid cell to the document.
 * The command, the preview job and the settings page all read and write the single cached instance
 * returned by BristleSettings.Current, and each of them saves it after changing it. Lines does the
 * geometry: it splits each face's parameter domain into a U by V grid and stands a normal at each
 * cell centre that lies on the face. The command adds the lines with a progress bar and removes
 * them again if the user cancels.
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
    /// <summary>bristle の設定 (<see cref="Store"/> に保存)。それぞれ 2147483647 まで。長さ 0 = 対角の 5 %。</summary>
    public sealed class BristleSettings
    {
        /// <summary>
        /// Both limits equal int.MaxValue, so the upper clamp in Clean and the line cap in
        /// RunCommand only bound at the range of int.
        /// </summary>
        public const int MaxCount = int.MaxValue;
        public const int MaxLines = int.MaxValue;
        public static readonly string[] SideNames = { "Out", "In", "Both" };

        /// <summary>
        /// A Length of 0 means automatic: 5 % of the bounding-box diagonal, worked out separately
        /// for each Brep when the lines are made.
        /// </summary>
        public int U { get; set; } = 10;
        public int V { get; set; } = 10;
        public double Length { get; set; }
        /// <summary>0 Out / 1 In / 2 Both。</summary>
        public int Side { get; set; }

        const string File = "bristle";
        /// <summary>
        /// Loaded once on the first read of Current and shared after that, so changes made by the
        /// command and by the page are seen by both.
        /// </summary>
        static BristleSettings current;

        public static BristleSettings Current
        {
            get
            {
                if (current != null) return current;
                var b = Store.Load<BristleSettings>(File);
                // Clamping straight after loading keeps stored values that are out of range from
                // reaching the command.
                b.Clean();
                return current = b;
            }
        }

        public void Clean()
        {
            // For example, a stored U of 0 or below becomes 1.
            U = Math.Max(1, Math.Min(MaxCount, U));
            V = Math.Max(1, Math.Min(MaxCount, V));
            // Length goes through Store.Finite and is then floored at 0, so a negative length
            // turns into 0, which means automatic.
            Length = Math.Max(0, Store.Finite(Length));
            // Side is kept as a valid index into SideNames; for example, 5 becomes 2 (Both).
            Side = Math.Max(0, Math.Min(SideNames.Length - 1, Side));
        }

        public void Save() { Store.Save(File, this); }

        public void Reset()
        {
            // The defaults come from a new instance, so Reset always matches the property
            // initializers; the result is saved at once.
            var d = new BristleSettings();
            U = d.U; V = d.V; Length = d.Length; Side = d.Side;
            Save();
        }
    }

    /// <summary>面に法線を立たせる。</summary>
    [System.Runtime.InteropServices.Guid("a2f8d6b1-7e43-4c9a-b0d5-84e1c3f92a76")]
    public sealed class BristleCommand : Command
    {
        public override string EnglishName => "Bristle";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;
            var set = BristleSettings.Current;

            var go = new GetObject();
            go.SetCommandPrompt(Lang.T("法線を立てる面を選択", "Surfaces to grow normals on"));
            go.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Extrusion;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            Picks.Keep(go);
            GetResult gres;
            // Each pass rebuilds the options from set, so the prompt shows values saved on the
            // previous pass; the loop ends on anything other than an option click.
            while (true)
            {
                var nU = new OptionInteger(set.U, true, 1);
                var nV = new OptionInteger(set.V, true, 1);
                var len = new OptionDouble(set.Length, 0, 1e12);
                go.ClearCommandOptions();
                go.AddOptionInteger("U", ref nU, Lang.T("U 方向の数", "Count in U"));
                go.AddOptionInteger("V", ref nV, Lang.T("V 方向の数", "Count in V"));
                go.AddOptionDouble("Length", ref len, Lang.T("長さ (0 = 自動 対角の 5 %)", "Length (0 = Auto 5 % of the diagonal)"));
                var sideI = go.AddOptionList("Side", BristleSettings.SideNames, set.Side);
                SettingsOption.Add(go);
                // Asks for at least one object, with no upper limit.
                gres = go.GetMultiple(1, 0);
                // The option values are written back and saved on every pass, including a cancel,
                // so edits are kept.
                set.U = nU.CurrentValue; set.V = nV.CurrentValue; set.Length = len.CurrentValue;
                // The list index is read only when the Side option was the one just clicked.
                if (gres == GetResult.Option && go.OptionIndex() == sideI) set.Side = go.Option().CurrentListOptionIndex;
                set.Clean(); set.Save();
                if (gres != GetResult.Option) break;
                SettingsOption.Picked(go, EnglishName, mode);
                Picks.Option(go);
            }
            if (gres != GetResult.Object) { Picks.Release(go); return Result.Cancel; }
            var breps = new List<Brep>();
            foreach (var or in go.Objects())
            {
                var g = or.Object()?.Geometry;
                // Extrusions are converted to Breps; any other geometry that is not a Brep is
                // skipped.
                Brep b = g is Extrusion e ? e.ToBrep() : g as Brep;
                if (b != null) breps.Add(b);
            }
            Picks.Release(go);

            // 数と長さをその場で動かすライブ。
            var bb = BoundingBox.Empty;
            foreach (var b in breps) bb.Union(b.GetBoundingBox(true));
            // If the objects have no valid extent, 1000 stands in as the size for the slider range
            // and the automatic length.
            double size = bb.IsValid && bb.Diagonal.Length > 0 ? bb.Diagonal.Length : 1000;
            // Preview jobs run on these copies and not on the breps used for the final output.
            var srcs = breps.Select(b => b.DuplicateBrep()).ToArray();
            // The length slider runs from size/1000 to half the size; for example, size 200 gives
            // 0.2 to 100, starting at 10 when Length is automatic.
            var lenR = LiveTune.Fit(set.Length > 0 ? set.Length : 0.05 * size, size / 1000, size * 0.5);
            if (!LiveTune.Run(doc, mode, "Bristle", set, k => k
                .Slider(Lang.T("U 方向の数", "U"), 1, 200, true, () => set.U, v => set.U = (int)Math.Round(v), v => ((int)Math.Round(v)).ToString())
                .Slider(Lang.T("V 方向の数", "V"), 1, 200, true, () => set.V, v => set.V = (int)Math.Round(v), v => ((int)Math.Round(v)).ToString())
                .Slider(Lang.T("長さ", "Length"), lenR.Item1, lenR.Item2, true,
                    () => set.Length > 0 ? set.Length : 0.05 * size, v => set.Length = v, v => v.ToString("0.#"))
                .Choice(Lang.T("向き", "Side"), BristleSettings.SideNames, () => set.Side, i => set.Side = i),
                () =>
                {
                    // The job reads a cleaned copy, not set, because the sliders write rounded or
                    // raw values into set.
                    var s = LiveTune.Copy(set);
                    s.Clean();
                    return new LiveJob(ct =>
                    {
                        var res = new List<GeometryBase>();
                        foreach (var b in srcs)
                        {
                            // The whole preview is held to 50000 lines, and Lines gets the part of
                            // that budget still left as its cap.
                            if (ct.IsCancellationRequested || res.Count >= 50000) break;
                            double l = s.Length > 0 ? s.Length : 0.05 * b.GetBoundingBox(true).Diagonal.Length;
                            // Lengths at or below this threshold produce no lines.
                            if (l > 2.3283064365386963e-10) res.AddRange(Lines(b, s.U, s.V, l, s.Side, 50000 - res.Count)
                                .Select(p => (GeometryBase)new LineCurve(p)));
                        }
                        return res;
                    });
                },
                null)) return Result.Cancel;
            // Slider writes skip Clean, so the settings are clamped again before they are saved
            // and used.
            set.Clean();
            set.Save();
            var outIds = new List<Guid>();
            // 線の登録は時間がかかるので、進捗を出して中断できるようにする。
            bool capped = false, cancelled = false;
            // Redraw is turned off while lines are added; the finally block turns it back on even
            // if an exception is thrown.
            doc.Views.RedrawEnabled = false;
            try
            {
                using (var prog = Progress.Start("Bristle", breps.Count, true))
                {
                    foreach (var b in breps)
                    {
                        // One progress step per Brep; Lines also calls Step(0) for each grid row
                        // so that a cancel is noticed inside a large face.
                        prog.Step(1);
                        if (prog.Cancelled) { cancelled = true; break; }
                        double len = set.Length > 0 ? set.Length : 0.05 * b.GetBoundingBox(true).Diagonal.Length;
                        if (len <= 2.3283064365386963e-10) continue;
                        var lines = Lines(b, set.U, set.V, len, set.Side, prog: prog);
                        if (prog.Cancelled) { cancelled = true; break; }
                        foreach (var l in lines)
                        {
                            if (outIds.Count >= BristleSettings.MaxLines) { capped = true; break; }
                            var id = doc.Objects.AddLine(l);
                            // Only lines that were added with success, shown by a non-empty Guid,
                            // are counted and later selected.
                            if (id != Guid.Empty) outIds.Add(id);
                        }
                        if (capped) break;
                    }
                }
                // After a cancel, every line added so far is deleted, so no partial output is left
                // behind.
                if (cancelled) { doc.Objects.Delete(outIds, true); outIds.Clear(); }
            }
            finally
            {
                doc.Objects.UnselectAll();
                doc.Objects.Select(outIds);
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }
            if (cancelled) return Progress.CancelResult("Bristle");
            RhinoApp.WriteLine(string.Format(Lang.T("Bristle: 法線 {0} 本{1}", "Bristle: {0} normal line(s){1}"),
                outIds.Count, capped ? string.Format(Lang.T(" (上限 {0} 本で打ち切り)", " (stopped at the {0} limit)"), BristleSettings.MaxLines) : ""));
            // Returns Nothing when no line was added, for example when every length was below the
            // threshold.
            return outIds.Count > 0 ? Result.Success : Result.Nothing;
        }

        /// <summary>各面のパラメータを nu×nv に分け、升目の中心から法線を立たせる。</summary>
        public static List<Line> Lines(Brep b, int nu, int nv, double len, int side, int cap = BristleSettings.MaxLines, Progress prog = null)
        {
            var res = new List<Line>();
            foreach (var face in b.Faces)
            {
                // The cap is checked only at the start of each row, so a row that has begun always
                // finishes.
                var ud = face.Domain(0); var vd = face.Domain(1);
                for (int i = 0; i < nu; i++)
                {
                    if (res.Count >= cap) return res;       // 線は重いので 1 ステップ内に区切りを置く
                    if (prog != null) { prog.Step(0); if (prog.Cancelled) return res; }
                    for (int j = 0; j < nv; j++)
                    {
                        // Cell centres sit at normalized (i + 0.5) / nu; for example, nu = 4 gives
                        // 0.125, 0.375, 0.625 and 0.875 of the U domain.
                        double u = ud.ParameterAt((i + 0.5) / nu);
                        double v = vd.ParameterAt((j + 0.5) / nv);
                        // Only trimmed faces are tested, and centres that fall in trimmed-away
                        // regions are skipped.
                        if (!face.IsSurface && face.IsPointOnFace(u, v) == PointFaceRelation.Exterior) continue;
                        var p = face.PointAt(u, v);
                        var n = face.NormalAt(u, v);
                        // A point whose normal cannot be made unit length is skipped.
                        if (!n.Unitize()) continue;
                        // Out runs from p to p + n·len, In from p − n·len to p, and Both is
                        // centred on p; for example, len 10 with Both gives p − 5n to p + 5n.
                        Point3d a = side == 1 ? p - n * len : side == 2 ? p - n * (len / 2) : p;
                        Point3d e = side == 1 ? p : side == 2 ? p + n * (len / 2) : p + n * len;
                        res.Add(new Line(a, e));
                    }
                }
            }
            return res;
        }
    }

    /// <summary>bristle の設定ページ。</summary>
    public sealed class BristlePage : SettingsPage
    {
        public override string Title => T("Bristle 設定", "Bristle Settings");
        NumberPick u, v, length;
        RadioGrid side;

        protected override Eto.Forms.Control Create()
        {
            // The preset values are offered in the picker, and any value from 1 to MaxCount is
            // accepted.
            u = Number(new double[] { 10, 20, 50, 100, 200 }, null, 1, BristleSettings.MaxCount, true, 70);
            v = Number(new double[] { 10, 20, 50, 100, 200 }, null, 1, BristleSettings.MaxCount, true, 70);
            // A length of 0 is offered under the label Auto, which matches the automatic 5 % rule.
            length = Number(new double[] { 0 }, new[] { "Auto" }, 0, 1e12, false, 70);
            side = Pick(BristleSettings.SideNames, null, 0, null);
            side.Pictures(Thumbs.BristleSide, 0);
            var body = Body();
            body.Rows.Add(new Eto.Forms.TableRow(Caption(T("U 方向の数", "U")), u));
            body.Rows.Add(new Eto.Forms.TableRow(Caption(T("V 方向の数", "V")), v));
            body.Rows.Add(new Eto.Forms.TableRow(Caption(T("長さ", "Length"), true), length));
            body.Rows.Add(new Eto.Forms.TableRow(Caption(T("向き", "Side")), side));
            body.Rows.Add(new Eto.Forms.TableRow(null, Note(T("面ごとにパラメータの升目の中心から法線を立てる。トリムで切られた所は飛ばす。0 (自動) はバウンディングボックス対角の 5 %", "a normal stands at the centre of every cell of each face's parameter grid; trimmed-away points are skipped; 0 (Auto) is 5 % of the bounding-box diagonal"))));
            return body;
        }

        protected override void Fill()
        {
            var s = BristleSettings.Current;
            // Copies the shared settings into the controls.
            u.Value = s.U; v.Value = s.V; length.Value = s.Length;
            side.SelectedIndex = s.Side;
        }

        protected override void Changed()
        {
            var s = BristleSettings.Current;
            // Every change is rounded, clamped by Clean and saved at once, so the command sees it
            // on its next run.
            s.U = (int)Math.Round(u.Value);
            s.V = (int)Math.Round(v.Value);
            s.Length = length.Value;
            // A negative SelectedIndex is mapped to 0 (Out).
            s.Side = Math.Max(0, side.SelectedIndex);
            s.Clean();
            s.Save();
        }

        protected override void Reset()
        {
            BristleSettings.Current.Reset();
        }
    }
}
