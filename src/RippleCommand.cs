/*
 * Lays concentric offsets of one planar curve around it, previews them live, and adds them as one
 * group on the source curve's layer. RunCommand picks the curve and fixes its plane, an Auto
 * spacing and the outward offset sign. It then loops: it copies the options into the shared
 * RippleSettings, rebuilds the rings with Rings, shows them through Preview and waits for an
 * option or Enter. Only Enter commits, and the settings are saved before the curves are added.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json.Serialization;

namespace Obvitix.Tools.Rhino
{
    // --- Ripple ---
    //
    // 平面曲線のオフセットを同心円に重ねる
    // 出力は元の曲線のレイヤに置き、グループ化する
    [System.Runtime.InteropServices.Guid("4a9d1e3b-c6f2-4b80-9e17-a2d5f8c03b6e")]
    public sealed class RippleCommand : Command
    {
        public override string EnglishName { get { return "Ripple"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) { return Result.Cancel; }
            RippleSettings set = RippleSettings.Current;
            double tol = doc.ModelAbsoluteTolerance;
            double ang = doc.ModelAngleToleranceRadians;

            GetObject go = new GetObject();
            go.SetCommandPrompt(Obvitix.Kit.Lang.T("波紋にする平面曲線を選択", "Planar curve to ripple"));
            go.GeometryFilter = ObjectType.Curve;
            // Only curves that are planar within the model tolerance can be picked, and PlaneOf
            // relies on that.
            go.SetCustomGeometryFilter((o, g, ci) => g is Curve gc && gc.IsPlanar(tol));
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            SettingsOption.Add(go);
            GetResult res;
            // Each option pick goes to SettingsOption.Picked and the prompt is asked again, so the
            // loop ends only on a result that is not an option.
            while ((res = go.Get()) == GetResult.Option)
            {
                SettingsOption.Picked(go, EnglishName, mode);
            }
            if (res != GetResult.Object) { return Result.Cancel; }

            RhinoObject obj = go.Object(0).Object();
            Curve src = go.Object(0).Curve();
            if (obj == null || src == null) { return Result.Failure; }
            doc.Objects.UnselectAll();

            Plane pl = PlaneOf(src, tol);
            // When the source is a polyline, Rings passes every ring through Faceted, so the
            // output stays made of segments and arcs.
            bool poly = src.TryGetPolyline(out Polyline _);
            // 間隔が Auto なら最長辺の 5%
            if (set.Spacing <= 0)
            {
                // set is the shared RippleSettings.Current, so this value replaces the stored 0
                // and is saved later. For example, a bounding box diagonal of 200 gives 10, and
                // the result is never below the tolerance.
                set.Spacing = Math.Max(tol, 0.05 * src.GetBoundingBox(true).Diagonal.Length);
            }
            // The sign is found once with the starting spacing and reused for every ring in the
            // loop.
            int outSign = OutSign(src, pl, set.Spacing, tol);

            OptionInteger count = new OptionInteger(set.Count, 1, RippleSettings.MaxCount);
            OptionDouble spacing = new OptionDouble(set.Spacing, true, tol);
            OptionDouble growth = new OptionDouble(set.Growth, RippleSettings.MinGrowth, RippleSettings.MaxGrowth);
            OptionToggle corner = new OptionToggle(set.Round, "Sharp", "Round");
            Preview preview = new Preview();
            List<Curve> rings;
            try
            {
                preview.Enabled = true;
                while (true)
                {
                    // Rhino updates the ref-bound options in place, so each pass copies them into
                    // set and rebuilds the rings from scratch.
                    set.Count = count.CurrentValue;
                    set.Spacing = spacing.CurrentValue;
                    set.Growth = growth.CurrentValue;
                    set.Round = corner.CurrentValue;
                    rings = Rings(src, pl, outSign, set, tol, ang, poly);
                    preview.Curves = rings;
                    doc.Views.Redraw();

                    GetOption gp = new GetOption();
                    gp.SetCommandPrompt(string.Format(Obvitix.Kit.Lang.T("リング {0} 本 (Enter = 追加)", "{0} ring(s) (Enter = add)"), rings.Count));
                    gp.AcceptNothing(true);
                    gp.AddOptionInteger("Count", ref count);
                    gp.AddOptionDouble("Spacing", ref spacing);
                    gp.AddOptionDouble("Growth", ref growth);
                    int sideIndex = gp.AddOptionList("Side", Sides, set.Side);
                    gp.AddOptionToggle("Corner", ref corner);
                    SettingsOption.Add(gp);
                    res = gp.Get();
                    // When Picked returns true, the options are refreshed from set, and Spacing is
                    // raised to the tolerance because set may hold 0.
                    if (res == GetResult.Option && SettingsOption.Picked(gp, EnglishName, mode))
                    {
                        // 設定画面で変えた値をオプションに戻す
                        count.CurrentValue = set.Count;
                        spacing.CurrentValue = Math.Max(tol, set.Spacing);
                        growth.CurrentValue = set.Growth;
                        corner.CurrentValue = set.Round;
                    }
                    else if (res != GetResult.Option)
                    {
                        // Enter gives Nothing, which leads on to the commit; any other result that
                        // is not an option returns Cancel below.
                        break;
                    }
                    else if (gp.OptionIndex() == sideIndex)
                    {
                        // Side is a plain list option rather than a ref-bound one, so its index is
                        // copied into set by hand; the next pass reads the other option picks.
                        set.Side = gp.Option().CurrentListOptionIndex;
                    }
                }
                if (res != GetResult.Nothing) { return Result.Cancel; }
            }
            finally
            {
                // Runs on every exit, including the Cancel return, so the preview never stays on.
                preview.Enabled = false;
                doc.Views.Redraw();
            }

            set.Save();
            if (rings.Count == 0)
            {
                RhinoApp.WriteLine(Obvitix.Kit.Lang.T("Ripple: リングが作れない", "Ripple: no ring could be made"));
                return Result.Nothing;
            }

            int group = doc.Groups.Add();
            ObjectAttributes attr = doc.CreateDefaultAttributes();
            attr.LayerIndex = obj.Attributes.LayerIndex;
            attr.AddToGroup(group);
            foreach (Curve c in rings)
            {
                doc.Objects.AddCurve(c, attr);
            }
            doc.Views.Redraw();
            RhinoApp.WriteLine(string.Format(
                Obvitix.Kit.Lang.T("Ripple: リング {0} 本、間隔 {1:0.###}、広がり {5:0.##}、{2}、角 {3} -> レイヤ {4} (グループ化)",
                                "Ripple: {0} ring(s), spacing {1:0.###}, growth {5:0.##}, {2}, {3} corners -> layer {4} (grouped)"),
                rings.Count, set.Spacing, Sides[set.Side],
                set.Round ? Obvitix.Kit.Lang.T("丸", "round") : Obvitix.Kit.Lang.T("尖り", "sharp"),
                doc.Layers[obj.Attributes.LayerIndex].FullPath, set.Growth));
            return Result.Success;
        }

        #region private

        private static readonly string[] Sides = new[] { "Out", "In", "Both" };
        private static readonly Color PreviewColor = Color.FromArgb(80, 170, 255);

        // リングをその場に描く
        private sealed class Preview : DisplayConduit
        {
            public List<Curve> Curves = new List<Curve>();

            /// <summary>
            /// Adding the rings' boxes keeps the view's clipping range wide enough for rings that
            /// reach past the existing objects.
            /// </summary>
            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                foreach (Curve c in Curves)
                {
                    e.IncludeBoundingBox(c.GetBoundingBox(false));
                }
            }

            protected override void PostDrawObjects(DrawEventArgs e)
            {
                foreach (Curve c in Curves)
                {
                    e.Display.DrawCurve(c, PreviewColor, 2);
                }
            }
        }

        // 曲線が載っている平面。無いときは曲線の始点から作る
        // 呼ぶ前に IsPlanar を見る
        private static Plane PlaneOf(Curve c, double tol)
        {
            if (c.TryGetPlane(out Plane pl, tol)) { return pl; }
            return new Plane(c.PointAtStart, Vector3d.ZAxis);
        }

        // 外向きの向き。開いた曲線には「中」が無いので、+ を外ということにする。
        private static int OutSign(Curve c, Plane pl, double d, double tol)
        {
            if (!c.IsClosed) { return 1; }
            // Offsets by +d and compares the in-plane bounding box diagonals. For example, a
            // circle of radius 10 has a diagonal of about 28.28, and offset outward by 2 it
            // reaches about 33.94, so the result is 1. If +d gives nothing, -d is tried with the
            // test reversed.
            double size = c.GetBoundingBox(pl).Diagonal.Length;
            Curve[] a = c.Offset(pl, d, tol, CurveOffsetCornerStyle.Sharp);
            if (a != null && a.Length > 0) { return Size(a, pl) > size ? 1 : -1; }
            Curve[] b = c.Offset(pl, -d, tol, CurveOffsetCornerStyle.Sharp);
            if (b != null && b.Length > 0) { return Size(b, pl) > size ? -1 : 1; }
            return 1;
        }

        private static double Size(Curve[] cs, Plane pl)
        {
            BoundingBox bb = BoundingBox.Empty;
            foreach (Curve c in cs) { bb.Union(c.GetBoundingBox(pl)); }
            return bb.Diagonal.Length;
        }

        // リングを間隔 Spacing から始め、Growth 倍ずつ広げて作る。取れたものを返す
        private static List<Curve> Rings(Curve src, Plane pl, int outSign, RippleSettings set, double tol, double ang, bool poly)
        {
            CurveOffsetCornerStyle style = set.Round ? CurveOffsetCornerStyle.Round : CurveOffsetCornerStyle.Sharp;

            int[] signs;
            // Side 0 offsets outward, 1 inward and 2 both, with the outward rings listed first.
            if (set.Side == 0) { signs = new[] { outSign }; }
            else if (set.Side == 1) { signs = new[] { -outSign }; }
            else { signs = new[] { outSign, -outSign }; }

            List<Curve> list = new List<Curve>();
            for (int j = 0; j < signs.Length; j++)
            {
                int sign = signs[j];
                // 閉じた曲線の内向きは、つぶれたところで止める
                bool reversed = src.IsClosed && sign != outSign;
                double dist = 0.0;
                double pitch = set.Spacing;
                for (int i = 1; i <= set.Count; i++)
                {
                    // The pitch is added before it grows: with Spacing 2, Growth 1.5 and Count 3,
                    // the rings sit at distances 2, 5 and 9.5.
                    dist += pitch;
                    pitch *= set.Growth;
                    Curve[] cs;
                    // An exception is treated as an empty result, and either one stops this
                    // direction, because larger distances are not tried.
                    try { cs = src.Offset(pl, sign * dist, tol, style); }
                    catch (Exception) { cs = null; }
                    if (cs == null || cs.Length == 0) { break; }
                    // Only inward rings of a closed source are checked; open curves keep
                    // offsetting on both sides until Offset fails.
                    if (reversed && !Holds(src, cs, dist, tol)) { break; }
                    // Every piece of a split offset is kept, so a side can yield more curves than
                    // Count.
                    for (int k = 0; k < cs.Length; k++)
                    {
                        list.Add(poly ? Faceted(cs[k], tol, ang) : cs[k]);
                    }
                }
            }
            return list;
        }

        // 内向きのリングがつぶれていないか。閉じていて、どの点も元の曲線からほぼ d 離れていれば良い
        private static bool Holds(Curve src, Curve[] res, double d, double tol)
        {
            // The allowed shortfall is the larger of ten tolerances and 1% of d. For d = 5 and a
            // tolerance of 0.001 it is 0.05, so each sample must lie at least 4.95 from the
            // source.
            double min = d - Math.Max(10 * tol, 0.01 * d);
            foreach (Curve c in res)
            {
                if (!c.IsClosed) { return false; }
                Interval dom = c.Domain;
                for (int i = 0; i < 16; i++)
                {
                    // Samples sit at the midpoints of 16 equal parameter steps, which need not be
                    // equal in length. An open piece, a failed closest-point search or any sample
                    // nearer than min rejects the ring.
                    Point3d p = c.PointAt(dom.ParameterAt((i + 0.5) / 16.0));
                    if (!src.ClosestPoint(p, out double t)) { return false; }
                    if (p.DistanceTo(src.PointAt(t)) < min) { return false; }
                }
            }
            return true;
        }

        // 元が折れ線のときのリングは、折れ線か円弧と線分で返す
        private static Curve Faceted(Curve r, double tol, double ang)
        {
            if (r.TryGetPolyline(out Polyline pl)) { return new PolylineCurve(pl); }
            if (r is ArcCurve || r is LineCurve) { return r; }
            // Other curves are rebuilt as arcs and lines within tol and ang, and if that returns
            // null the ring is kept unchanged.
            return r.ToArcsAndLines(tol, ang, 0, 0) ?? r;
        }

        #endregion
    }
}
