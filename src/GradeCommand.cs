/*
 * Grades open curves picked by the user. Closed curves are dropped, and a conduit shows the graded
 * result with S and G dots at each start and end. A number prompt takes the slope percent, and its
 * Origin and Keep toggles may change while it is open. Settings are saved before any edit. Each
 * curve is then either replaced in place or added as a copy with the source's attributes. Graded
 * serves both the preview and the commit, so both use the same end and percent.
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
using L = Obvitix.Kit.Lang;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// 選んだ開いた曲線に勾配を付ける。複数本を選んだときは全部が同じ基準の端・同じ率で変わる。
    /// </summary>
    [System.Runtime.InteropServices.Guid("e7d3c3d3-8806-42cd-9c22-1410ff9d3fc1")]
    public sealed class GradeCommand : Command
    {
        public override string EnglishName => "Grade";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;

            var S = GradeSettings.Current;
            var go = new GetObject();
            go.SetCommandPrompt(L.T("勾配を付ける曲線を選択", "Curves to grade"));
            go.GeometryFilter = ObjectType.Curve;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            Picks.Keep(go);

            GetResult res = GetResult.PostSelect;
            // Options are cleared and added again on each pass, because picking an option ends
            // GetMultiple and the prompt is shown anew.
            while (true)
            {
                go.ClearCommandOptions();
                SettingsOption.Add(go);
                res = go.GetMultiple(1, 0);
                if (res != GetResult.Option) break;
                SettingsOption.Picked(go, EnglishName, mode);
                Picks.Option(go);
            }
            // Release is called on the cancel path and on the success path alike.
            if (res != GetResult.Object) { Picks.Release(go); return Result.Cancel; }
            Picks.Release(go);

            var objects = new List<RhinoObject>();
            var curves = new List<Curve>();
            int closed = 0;
            // objects and curves are filled in step, so index i in one matches index i in the
            // other; the commit loop relies on this.
            foreach (ObjRef r in go.Objects())
            {
                var c = r.Curve();
                if (c == null || r.Object() == null) continue;
                // どこが片端か決められない閉じた曲線は飛ばす
                if (c.IsClosed) { closed++; continue; }
                objects.Add(r.Object());
                curves.Add(c);
            }
            if (closed > 0)
                RhinoApp.WriteLine(L.T("Grade: 閉じた曲線 {0} 本をスキップ", "Grade: {0} closed curve(s) skipped"), closed);
            if (curves.Count == 0)
            {
                RhinoApp.WriteLine(L.T("Grade: 開いた曲線がない", "Grade: no open curve"));
                return Result.Nothing;
            }

            // 各曲線の S 端 (始点) と G 端 (終点)。プレビューの印
            var preview = new Preview
            {
                S = curves.Select(c => c.PointAtStart).ToArray(),
                G = curves.Select(c => c.PointAtEnd).ToArray(),
            };
            // false shows S (slope from the start) and true shows G (slope from the end), the same
            // meaning as S.FromEnd.
            var originOpt = new OptionToggle(S.FromEnd, "S", "G");
            var keepOpt = new OptionToggle(S.Keep, "No", "Yes");
            double percent = S.Percent;

            preview.Enabled = true;
            try
            {
                while (true)
                {
                    // Rebuilt on every pass so a flipped Origin shows at once; curves for which
                    // Graded returns null are left out of the preview.
                    preview.Curves = curves
                        .Select(c => Graded(c, percent, originOpt.CurrentValue))
                        .Where(c => c != null)
                        .ToArray();
                    doc.Views.Redraw();

                    var gn = new GetNumber();
                    gn.SetCommandPrompt(L.T("勾配 %", "Slope %"));
                    gn.SetDefaultNumber(percent);
                    gn.AcceptNothing(true);
                    gn.AddOptionToggle("Origin", ref originOpt);
                    gn.AddOptionToggle("Keep", ref keepOpt);
                    SettingsOption.Add(gn);
                    GetResult r2 = gn.Get();
                    // When the settings option returns true, the toggles and percent are reloaded
                    // from the settings so the prompt shows those values.
                    if (r2 == GetResult.Option && SettingsOption.Picked(gn, EnglishName, mode))
                    {
                        originOpt.CurrentValue = S.FromEnd;
                        keepOpt.CurrentValue = S.Keep;
                        percent = S.Percent;
                        continue;
                    }
                    // A toggle was flipped, so loop to redraw the preview with it.
                    if (r2 == GetResult.Option) continue;
                    if (r2 == GetResult.Number) { percent = gn.Number(); break; }
                    if (r2 == GetResult.Nothing) break;  // Enter = そのまま
                    // Escape or any other result cancels, and the finally block still turns the
                    // preview off.
                    return Result.Cancel;
                }
            }
            finally
            {
                preview.Enabled = false;
                doc.Views.Redraw();
            }

            // Stored before any curve is edited, so the next run offers the same percent, end and
            // Keep choice even if some curves fail.
            S.Percent = percent;
            S.FromEnd = originOpt.CurrentValue;
            S.Keep = keepOpt.CurrentValue;
            S.Save();

            var done = new List<System.Guid>();
            int skipped = 0;
            doc.Views.RedrawEnabled = false;  // 1 本ごとの再描画で固まらせない
            try
            {
                for (int i = 0; i < curves.Count; i++)
                {
                    // S.FromEnd now equals the toggle, so the commit matches the last preview.
                    Curve g = Graded(curves[i], percent, S.FromEnd);
                    if (g == null) { skipped++; continue; }
                    RhinoObject ro = objects[i];
                    if (S.Keep)
                    {
                        // Keep adds a new object with a copy of the source attributes and leaves
                        // the source alone; Guid.Empty means the add failed and nothing is
                        // recorded.
                        Guid id = doc.Objects.AddCurve(g, ro.Attributes.Duplicate());
                        if (id != Guid.Empty) done.Add(id);
                    }
                    else
                    {
                        // Replace keeps the object's id, so done holds the ids that were picked.
                        if (doc.Objects.Replace(ro.Id, g)) done.Add(ro.Id);
                    }
                }
            }
            finally
            {
                // Runs even after an exception: only the changed objects end up selected, and
                // redraw is turned back on.
                doc.Objects.UnselectAll();
                doc.Objects.Select(done);
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }

            // Example: 3 curves at 2.5 percent from the end with Keep on gives "3 curve(s) at 2.5%
            // from G (copies)".
            string report = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                L.T("Grade: 曲線 {0} 本、{1:0.###}% ({2} から){3}",
                    "Grade: {0} curve(s) at {1:0.###}% from {2}{3}"),
                done.Count, percent, S.FromEnd ? "G" : "S",
                S.Keep ? L.T(" (コピー)", " (copies)") : "");
            if (skipped > 0)
                report += string.Format(L.T(" / 平面の長さがない {0} 本はそのまま",
                    " / {0} with no plan length left alone"), skipped);
            RhinoApp.WriteLine(report);
            // Nothing when no curve was changed, for example when every curve was skipped.
            return done.Count > 0 ? Result.Success : Result.Nothing;
        }

        /// <summary>指定した端の Z を基準に percent の勾配で高さを付け直した新しい曲線</summary>
        private static Curve Graded(Curve c, double percent, bool fromEnd)
        {
            double zBase = fromEnd ? c.PointAtEnd.Z : c.PointAtStart.Z;
            // The out value from Relevel is not used here; a null result is counted as skipped by
            // the caller.
            return SlopeCurve.Relevel(c,
                (s, total) => SlopeCore.Graded(s, total, zBase, percent, fromEnd),
                out _);
        }

        /// <summary>
        /// プレビュー。勾配を付けた後の曲線と、各曲線の S 端・G 端の印を描く。
        /// </summary>
        private sealed class Preview : global::Rhino.Display.DisplayConduit
        {
            private static readonly Color DotS = Color.FromArgb(80, 200, 255);
            private static readonly Color DotG = Color.FromArgb(255, 120, 80);
            public Curve[] Curves = new Curve[0];
            public Point3d[] S, G;

            /// <summary>
            /// Both the curves and the dot points count, so the view does not clip the S and G
            /// marks at the ends.
            /// </summary>
            protected override void CalculateBoundingBox(global::Rhino.Display.CalculateBoundingBoxEventArgs e)
            {
                foreach (var c in Curves) e.IncludeBoundingBox(c.GetBoundingBox(false));
                foreach (var p in S.Concat(G))
                    e.IncludeBoundingBox(new BoundingBox(p, p));
            }

            protected override void PostDrawObjects(global::Rhino.Display.DrawEventArgs e)
            {
                // Graded curves are drawn in the current layer's color at width 2.
                Color col = e.RhinoDoc.Layers.CurrentLayer.Color;
                foreach (var c in Curves) e.Display.DrawCurve(c, col, 2);
            }

            protected override void DrawForeground(global::Rhino.Display.DrawEventArgs e)
            {
                // S and G have one entry per curve, in the same order, so one index draws both
                // ends of a curve.
                for (int i = 0; i < S.Length; i++)
                {
                    e.Display.DrawDot(S[i], "S", DotS, Color.Black);
                    e.Display.DrawDot(G[i], "G", DotG, Color.Black);
                }
            }
        }
    }
}
