/*
 * Shared helpers for the Mark annotation commands. They cover fixed names, the conversion from
 * millimetres to model units, polyline and arc construction on a plane, and dynamic previews while
 * a point is picked. Opts adds the common command-line options and writes each choice into a
 * MarkSettings, then cleans and saves it. Opts.Add must come before Handle on the same getter,
 * because Handle compares the picked index with the indices Add recorded. Live is a display
 * conduit that rebuilds its curves whenever Rhino asks for its bounding box and draws those same
 * curves in the foreground.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input.Custom;
using RhinoObj = Rhino.DocObjects.RhinoObject;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// 注記コマンドの共通部 — 名前・単位の換算・作図の補助・オプション・ライブプレビュー。
    /// コマンド名 (<c>MarkArrow</c> など) は英語で固定し、言語で切り替えない。
    /// </summary>
    internal static class MarkKit
    {
        public const string Family = "Mark";
        public const string Frame = "MarkFrame";
        public const string Cloud = "MarkCloud";
        public const string Arrow = "MarkArrow";
        public const string Axis = "MarkAxis";
        public const string North = "MarkNorth";
        public const string Symbol = "MarkSymbol";

        /// <summary>書く先のレイヤー名。</summary>
        public const string LayerName = "○Mark";
        /// <summary>コマンドの記憶のキー。</summary>
        public const string CmdKey = "quick.mark.cmd";

        /// <summary>Float の既定値 (mm)。</summary>
        public const double FloatDefault = 1.0;

        /// <summary>円弧の折れ線数 — 1 周ぶん。</summary>
        public const int CircleSegments = 48;

        /// <summary>ファイル名 — コマンド名の小文字。</summary>
        public static string File(string command) => command.ToLowerInvariant();

        /// <summary>浮きの値を有限で 0..1e9 の範囲に収める。</summary>
        public static double CleanFloat(double mm) => Math.Max(0, Math.Min(1000000000, Math.Abs(Store.Finite(mm))));

        /// <summary>1mm を作業空間の単位に換算した倍率。求まらなければ 1。</summary>
        public static double Mm(RhinoDoc doc)
        {
            try
            {
                if (doc == null) return 1.0;
                // This is the factor from millimetres to model units; a document in centimetres
                // gives 0.1, one in metres 0.001.
                double f = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
                return f > 0 && !double.IsInfinity(f) ? f : 1.0;
            }
            catch { return 1.0; }
        }

        /// <summary>
        /// 図面記号を手前へ出す向き — カメラ側へ向けた単位法線 × mm (作業空間の単位に換算)。
        /// </summary>
        public static Vector3d Lift(RhinoDoc doc, double mm, Vector3d normal)
        {
            // Writing !(mm > 0) also rejects NaN.
            if (doc == null || !(mm > 0)) return Vector3d.Zero;
            var n = normal;
            // A zero-length or invalid normal cannot be unitized and falls back to world Z.
            if (!n.IsValid || !n.Unitize()) n = Vector3d.ZAxis;
            try
            {
                var view = doc.Views.ActiveView;
                if (view != null)
                {
                    var d = view.ActiveViewport.CameraDirection;
                    // 法線がカメラから遠ざかる向きなら反転して手前へ向ける
                    if (d.IsValid && d * n > 1e-9) n = -n;
                }
            }
            catch { }
            // Example: mm = 1 in a centimetre document gives a lift of length 0.1 toward the
            // camera.
            return n * (mm * Mm(doc));
        }

        /// <summary>色の表記 — 色名があればその名前、なければ #RRGGBB。</summary>
        public static string ColorName(int argb)
        {
            int i = Array.IndexOf(MarkSettings.ColorValues, argb);
            if (i >= 0) return MarkSettings.ColorNames[i];
            var c = Color.FromArgb(argb);
            // Colors outside the preset list are written as hex without alpha, so two colors that
            // differ only in transparency print the same.
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }

        /// <summary>レイヤーの色。</summary>
        public static readonly Color LayerColor = Color.FromArgb(220, 30, 30);

        /// <summary>作業平面 — アクティブなビューのもの。ビューがなければ WorldXY。</summary>
        public static Plane CPlane(RhinoDoc doc)
        {
            var view = doc.Views.ActiveView;
            return view == null ? Plane.WorldXY : view.ActiveViewport.ConstructionPlane();
        }

        /// <summary>
        /// 表示ピクセル → 作業単位。アクティブなビューで計れなければ 1。
        /// </summary>
        public static double Pixels(RhinoDoc doc, Point3d p, double px)
        {
            try
            {
                var view = doc.Views.ActiveView;
                // GetWorldToScreenScale gives pixels per model unit, so 5 px at a scale of 10
                // becomes 0.5 units.
                if (view != null && view.ActiveViewport.GetWorldToScreenScale(p, out var scale) && scale > 1e-12)
                    return px / scale;
            }
            catch { }
            return 1.0;
        }

        /// <summary>平面上の円弧の点列 a0..a1 (ラジアン、反時計回り正)。</summary>
        public static List<Point3d> ArcPoints(Plane pl, double r, double a0, double a1, int n = 0)
        {
            // The segment count scales with the sweep: a quarter turn gives ceil(0.25 × 48) = 12
            // segments, and a tiny arc still gets 2. The list always holds n + 1 points.
            if (n <= 0) n = Math.Max(2, (int)Math.Ceiling(Math.Abs(a1 - a0) / (2 * Math.PI) * CircleSegments));
            var pts = new List<Point3d>(n + 1);
            for (int i = 0; i <= n; i++)
            {
                double a = a0 + (a1 - a0) * i / n;
                pts.Add(pl.PointAt(r * Math.Cos(a), r * Math.Sin(a)));
            }
            return pts;
        }

        public static PolylineCurve Circle(Plane pl, double r) => new PolylineCurve(ArcPoints(pl, r, 0, 2 * Math.PI, CircleSegments));

        public static PolylineCurve Poly(IEnumerable<Point3d> pts, bool closed = false)
        {
            var p = new Polyline(pts);
            // The first point is appended only when there are at least three points and the ends
            // don't already coincide, so closing never adds a duplicate point.
            if (closed && p.Count > 2 && p[0].DistanceTo(p[p.Count - 1]) > 1e-12) p.Add(p[0]);
            return new PolylineCurve(p);
        }

        /// <summary>点を取る間のプレビュー — 色は描くたびに問う。</summary>
        public static void Preview(GetPoint gp, Func<Point3d, IEnumerable<Curve>> make, Func<Color> color)
        {
            // Exceptions while building or drawing are swallowed, so a failing preview only skips
            // that frame of the drag.
            gp.DynamicDraw += (o, e) =>
            {
                try
                {
                    var cs = make(e.CurrentPoint);
                    if (cs == null) return;
                    var c = color();
                    foreach (var x in cs)
                        if (x != null) e.Display.DrawCurve(x, c);
                }
                catch { }
            };
        }

        /// <summary>固定色のプレビュー。</summary>
        public static void Preview(GetPoint gp, Func<Point3d, IEnumerable<Curve>> make, Color color)
        {
            gp.DynamicDraw += (o, e) =>
            {
                try
                {
                    var cs = make(e.CurrentPoint);
                    if (cs == null) return;
                    foreach (var x in cs) if (x != null) e.Display.DrawCurve(x, color);
                }
                catch { }
            };
        }

        /// <summary>選ばれているオブジェクト。取れなければ空。</summary>
        public static List<RhinoObj> Selected(RhinoDoc doc)
        {
            // The two false arguments leave lights and grips out of the selection.
            try { return doc.Objects.GetSelectedObjects(false, false).ToList(); }
            catch { return new List<RhinoObj>(); }
        }

        /// <summary>
        /// 共通のコマンドオプション — 色・パイプ・半径・書く先・浮き。選ぶたびに設定へ書いて保存する。
        /// </summary>
        public sealed class Opts
        {
            private readonly MarkSettings s;
            private OptionToggle oPipe;
            private OptionDouble oRad, oFloat;
            /// <summary>スクリプトからの実行 — 色のダイアログを出さない。</summary>
            private readonly bool scripted;
            /// <summary>設定ページの名前 — null なら設定オプションを出さない。</summary>
            private readonly string page;
            /// <summary>Float の表示に使った mm の倍率。</summary>
            private double mm = 1.0;
            /// <summary>
            /// An index of -1 means the option was not added on this prompt.
            /// </summary>
            private int iColor = -1, iLayer = -1, iPipe = -1, iRad = -1, iFloat = -1;
            public Opts(MarkSettings s, bool scripted = false, string page = null) { this.s = s; this.scripted = scripted; this.page = page; }

            public void Add(GetBaseClass g)
            {
                oPipe = new OptionToggle(s.Pipe, "No", "Yes");
                oRad = new OptionDouble(s.Radius, 0, 1e12);
                iColor = g.AddOptionList("Color", MarkSettings.ColorNames, s.ColorIndex);
                iPipe = g.AddOptionToggle("Pipe", ref oPipe);
                // 半径はパイプのときだけ
                iRad = s.Pipe ? g.AddOptionDouble("Radius", ref oRad) : -1;
                iLayer = g.AddOptionList("Layer", MarkSettings.Layers, s.Layer);
                // The factor is kept so that Handle divides by the same value the prompt displayed
                // with.
                mm = MarkKit.Mm(RhinoDoc.ActiveDoc);
                // Float is stored in mm but shown in model units. In a centimetre document a
                // stored 1 mm shows as 0.1, and typing 0.5 stores 5 mm.
                oFloat = new OptionDouble(s.Float * mm, 0, 1e12);
                iFloat = g.AddOptionDouble("Float", ref oFloat);
                if (page != null) SettingsOption.Add(g);
            }

            /// <summary>選ばれたオプションを読んで設定に書く。自分のオプションでも設定ページの引金でもなければ false。</summary>
            public bool Handle(GetBaseClass g)
            {
                int i = g.OptionIndex();
                bool handled = true;
                // If the settings trigger was picked, no option is read and handled stays true.
                if (page == null || !SettingsOption.Picked(g, page, scripted ? RunMode.Scripted : RunMode.Interactive))
                    if (i == iColor)
                    {
                        int c = g.Option().CurrentListOptionIndex;
                        // Indices inside ColorValues are presets; the final Custom entry opens the
                        // color dialog, which starts from the current color.
                        if (c < MarkSettings.ColorValues.Length) s.Color = MarkSettings.ColorValues[c];
                        else
                        {
                            var col = Color.FromArgb(s.Color);
                            // 自由指定 — スクリプトからではダイアログを出さない
                            if (!scripted && global::Rhino.UI.Dialogs.ShowColorDialog(ref col)) s.Color = col.ToArgb();
                        }
                    }
                    else if (i == iLayer) s.Layer = g.Option().CurrentListOptionIndex;
                    else if (i == iPipe) s.Pipe = oPipe.CurrentValue;
                    else if (i == iRad) s.Radius = oRad.CurrentValue;
                    else if (i == iFloat) s.Float = oFloat.CurrentValue / mm;
                    else handled = false;
                // Settings are cleaned and saved on every call, even when no option matched.
                Sync();
                return handled;
            }

            /// <summary>設定を整えて保存する。</summary>
            public void Sync()
            {
                s.Clean();
                s.Save();
            }
        }

        /// <summary>
        /// ライブプレビュー — 箱を求めるときに曲線を作り、前景に描く。
        /// </summary>
public sealed class Live : DisplayConduit
{
    private readonly Func<IEnumerable<Curve>> make;
    private readonly Color color;
    private List<Curve> now = new List<Curve>();

    public Live(Func<IEnumerable<Curve>> make, Color color)
    {
        this.make = make;
        this.color = color;
    }

    /// <summary>曲線を作り直し、その箱を含める。</summary>
    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        try
        {
            // The curves are regenerated here, not in DrawForeground, so drawing always uses the
            // set last produced for the bounding box; if building fails, the set is cleared and
            // nothing is drawn.
            now = (make() ?? Enumerable.Empty<Curve>()).Where(c => c != null).ToList();
            foreach (var c in now) e.IncludeBoundingBox(c.GetBoundingBox(false));
        }
        catch { now = new List<Curve>(); }
    }

    /// <summary>作った曲線を描く。</summary>
    protected override void DrawForeground(DrawEventArgs e)
    {
        try { foreach (var c in now) e.Display.DrawCurve(c, color); }
        catch { }
    }
}
}
}
