/*
 * Lengthens or shortens the ends of picked open curves. The pick prompt carries Mode, Length, Ends
 * and Style options, and each pass writes them to GrowSettings and saves them. By mode moves each
 * chosen end by the length. To mode splits the gap between a curve's length and the target across
 * the chosen ends. Grown extends in the chosen style or trims by arc length, and each result
 * replaces its source object.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using L = Obvitix.Kit.Lang;

namespace Obvitix.Tools.Rhino
{
    [System.Runtime.InteropServices.Guid("2cb9c4ab-dbe8-4065-a442-3ca6ff2973a7")]
    public sealed class GrowCommand : Command
    {
        public override string EnglishName => "Grow";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;

            var S = GrowSettings.Current;
            var go = new GetObject();
            go.SetCommandPrompt(L.T("伸ばす曲線を選択", "Curves to grow"));
            go.GeometryFilter = ObjectType.Curve;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            // Objects already selected stay selected while more are picked.
            go.DeselectAllBeforePostSelect = false;
            Picks.Keep(go);

            GetResult res = GetResult.PostSelect;
            while (true)
            {
                // Made fresh on each pass from S.Length, so a typed value carries over after any
                // other option.
                var len = new OptionDouble(S.Length, -1e12, 1e12);
                go.ClearCommandOptions();
                int onM = go.AddOptionList("Mode", GrowSettings.Modes, S.Mode);
                go.AddOptionDouble("Length", ref len, L.T("長さ (0 = 自動 1 m、負で縮める)", "Length (0 = Auto 1 m, negative shortens)"));
                int onE = go.AddOptionList("Ends", GrowSettings.EndNames, S.Ends);
                int onS = go.AddOptionList("Style", GrowSettings.Styles, S.Style);
                SettingsOption.Add(go);
                res = go.GetMultiple(1, 0);
                // Saved on every pass, including the one that ends the pick, so a cancelled run
                // still keeps the options.
                S.Length = len.CurrentValue;
                if (res == GetResult.Option && go.OptionIndex() == onM) S.Mode = go.Option().CurrentListOptionIndex;
                if (res == GetResult.Option && go.OptionIndex() == onE) S.Ends = go.Option().CurrentListOptionIndex;
                if (res == GetResult.Option && go.OptionIndex() == onS) S.Style = go.Option().CurrentListOptionIndex;
                // Clamps the indices to the option lists before they are saved.
                S.Clean();
                S.Save();
                if (res != GetResult.Option) break;
                SettingsOption.Picked(go, EnglishName, mode);
                Picks.Option(go);
            }
            if (res != GetResult.Object) { Picks.Release(go); return Result.Cancel; }
            Picks.Release(go);

            double length = S.LengthFor(doc);
            // Indices 1 and 2 follow the order of GrowSettings.Styles; anything else is Smooth.
            var style = S.Style == 1 ? CurveExtensionStyle.Line
                      : S.Style == 2 ? CurveExtensionStyle.Arc : CurveExtensionStyle.Smooth;
            // Ends 0 moves both ends, 1 moves only the start and 2 moves only the end.
            bool atS = S.Ends != 2, atG = S.Ends != 1;

            var done = new List<Guid>();
            int skipped = 0;
            bool relax = S.Mode == 1;
            doc.Views.RedrawEnabled = false;
            try
            {
                foreach (ObjRef r in go.Objects())
                {
                    var c = r.Curve();
                    var src = r.Object();
                    // Closed curves have no free ends, so they count as skipped.
                    if (c == null || src == null || c.IsClosed) { skipped++; continue; }
                    double dS = atS ? length : 0, dE = atG ? length : 0;
                    // 全長との差を延ばす端で分ける。もう揃っていれば何もしない
                    if (relax)
                    {
                        // Example: with a target of 1000 and both ends chosen, an 800 curve gets
                        // diff 200, which is 100 at each end. A 1200 curve gets -100 at each end,
                        // which Grown trims.
                        double diff = length - c.GetLength();
                        // A curve already within a hundredth of the model tolerance is counted as
                        // done without being replaced.
                        if (Math.Abs(diff) <= doc.ModelAbsoluteTolerance * 0.01) { done.Add(src.Id); continue; }
                        dS = atS ? (atG ? diff * 0.5 : diff) : 0;
                        dE = atG ? (atS ? diff * 0.5 : diff) : 0;
                    }
                    Curve g = Grown(c, dS, dE, style);
                    if (g == null || !doc.Objects.Replace(src.Id, g)) { skipped++; continue; }
                    done.Add(src.Id);
                }
            }
            finally
            {
                doc.Objects.UnselectAll();
                doc.Objects.Select(done);
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }
            if (relax)
                RhinoApp.WriteLine(string.Format(L.T("Grow: 曲線 {0} 本を長さ {1} に ({2}, {3}){4}", "Grow: {0} curve(s) made {1} long ({2}, {3}){4}"),
                    done.Count, length.ToString("0.###"), GrowSettings.EndNames[S.Ends], GrowSettings.Styles[S.Style],
                    skipped > 0 ? string.Format(L.T("、{0} 本スキップ", ", skipped {0}"), skipped) : ""));
            else
                RhinoApp.WriteLine(string.Format(L.T("Grow: 曲線 {0} 本を {3} {2} ({4}, {5}){6}", "Grow: {0} curve{1} {2} by {3} ({4}, {5}){6}"),
                    done.Count, done.Count == 1 ? "" : "s",
                    length < 0 ? L.T("短縮", "shortened") : L.T("延長", "lengthened"),
                    Math.Abs(length).ToString("0.###"),
                    GrowSettings.EndNames[S.Ends], GrowSettings.Styles[S.Style],
                    skipped > 0 ? string.Format(L.T("、{0} 本スキップ", ", skipped {0}"), skipped) : ""));
            return done.Count > 0 ? Result.Success : Result.Nothing;
        }

        /// <summary>
        /// 端を延ばす / 短くする。dS / dE は端ごとの長さの変化 (正で伸ばす)。
        /// 正の端は Extend で延ばし、負の端は始点から -dS、終点から -dE だけ切り詰める。
        /// 何も変わらないとき、または残る長さがないときは null。
        /// </summary>
        private static Curve Grown(Curve c, double dS, double dE, CurveExtensionStyle style)
        {
            var g = c;
            if (dS > 0) g = g?.Extend(CurveEnd.Start, dS, style);
            if (dE > 0) g = g?.Extend(CurveEnd.End, dE, style);
            if (g == null) return null;
            // No trim is needed here; if c came back unchanged, both deltas were zero, and null
            // marks that nothing was done.
            if (dS >= 0 && dE >= 0) return g == c ? null : g;      // 両方非負なら純粋な延長
            double len = g.GetLength();
            // lo and hi are the arc lengths to keep between. Example: length 800 with dS -150 and
            // dE -150 gives lo 150 and hi 650.
            double lo = dS < 0 ? -dS : 0, hi = dE < 0 ? len + dE : len;
            // Cuts that meet or cross, such as 500 off each end of an 800 curve (lo 500, hi 300),
            // leave no curve.
            if (hi - lo <= 2.3283064365386963E-10 * Math.Max(1.0, len) || hi <= lo) return null;
            if (!g.LengthParameter(lo, out var tS) || !g.LengthParameter(hi, out var tE)) return null;
            // Ends that are not cut use the exact domain limits, so rounding in LengthParameter
            // cannot move them.
            if (lo <= 0) tS = g.Domain.T0;
            if (hi >= len) tE = g.Domain.T1;
            return g.Trim(tS, tE);
        }
    }
}
