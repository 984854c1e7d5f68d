/*
 * Turns each selected straight curve into a circular arc through its two end points, all with one
 * radius. RunCommand keeps the non-degenerate linear curves and asks for a radius of at least half
 * the longest chord. It then loops on command-line options while the Preview conduit draws the
 * arcs that Make rebuilds on each pass. On Enter it adds the arcs, saves the radius and the delete
 * choice to BowSettings, and deletes the source lines if that choice is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// -Bow : 直線を弓なりにして円弧を作る。
    ///
    /// 弦の中点から √(r²−(弦/2)²) だけ離れた点を中心にする、というだけの解析解を組む。
    /// 結果は Arc そのもの。
    /// </summary>
    [System.Runtime.InteropServices.Guid("eb2efff3-a2c8-428e-94a6-cf6ce270ade9")]
    public sealed class BowCommand : Command
    {
        const double Tol = 1e-9;

        public override string EnglishName => "Bow";

        /// <summary>弧のプレビュー。</summary>
        sealed class Preview : DisplayConduit
        {
            public Arc[] Arcs = Array.Empty<Arc>();

            /// <summary>
            /// Extends the view's bounding box by every preview arc so the conduit's drawing is not
            /// clipped.
            /// </summary>
            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                foreach (var a in Arcs) {
                    e.IncludeBoundingBox(a.BoundingBox());
                }
            }

            protected override void PostDrawObjects(DrawEventArgs e)
            {
                var color = e.RhinoDoc.Layers.CurrentLayer.Color;
                foreach (var a in Arcs) {
                    e.Display.DrawArc(a, color, 2);
                }
            }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Returns Cancel before any prompt when Trial.Allow refuses the document.
            if (!Trial.Allow(doc)) {
                return Result.Cancel;
            }
            var rs = BowSettings.Current;
            var pick = new GetObject();
            pick.SetCommandPrompt(Lang.T("弓なりにする線を選択", "Lines to bow"));
            pick.GeometryFilter = ObjectType.Curve;
            pick.EnablePreSelect(true, true);
            // サブオブジェクトは拾わない
            pick.SubObjectSelect = false;
            Picks.Keep(pick);
            GetResult got;
            while (true) {
                pick.ClearCommandOptions();
                SettingsOption.Add(pick);
                // Asks for at least one curve with no upper limit. Choosing an option returns
                // Option, so the loop re-adds the options and asks again.
                got = pick.GetMultiple(1, 0);
                if (got != GetResult.Option) {
                    break;
                }
                SettingsOption.Picked(pick, EnglishName, mode);
                Picks.Option(pick);
            }
            if (got != GetResult.Object) {
                Picks.Release(pick);
                return Result.Cancel;
            }
            Picks.Release(pick);

            var ids = new List<Guid>();
            var pts = new List<(Point3d A, Point3d B)>();
            foreach (var o in pick.Objects()) {
                var c = o.Curve();
                // Keeps only curves that are linear within the model tolerance. Other curves, and
                // zero-length lines, are skipped without a message.
                if (c is null || !c.IsLinear(doc.ModelAbsoluteTolerance)) {
                    continue;
                }
                var a = c.PointAtStart;
                if (a.DistanceTo(c.PointAtEnd) < Tol) {
                    continue;
                }
                pts.Add((c.PointAtStart, c.PointAtEnd));
                // ids stays in step with pts and is used only to delete the source lines.
                ids.Add(o.ObjectId);
            }
            if (pts.Count == 0) {
                RhinoApp.WriteLine(Lang.T("Bow: 直線の曲線がない", "Bow: no linear curve"));
                return Result.Nothing;
            }

            // いまの単位で決める。初期値は前回の半径が残っていれば前回、
            // なければ弦の長さと同じにする
            double unit = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            // The minimum radius comes from the longest line, so any radius accepted for it also
            // reaches every shorter chord. For example, lines of length 4 and 6 give half = 3.
            double half = pts.Max(p => p.A.DistanceTo(p.B)) / 2;
            // UnitScale(Millimeters, model) is model units per millimetre. In a metre model it is
            // 0.001, so a stored 2500 mm starts at 2.5. With no stored radius, the default is the
            // longest chord.
            double first = rs.LastMm > 0 ? rs.LastMm * unit : half * 2;
            var radius = ChooseRadius(half, System.Math.Max(first, half));
            if (radius is null) {
                return Result.Cancel;
            }
            var frame = doc.Views.ActiveView?.ActiveViewport.ConstructionPlane() ?? Plane.WorldXY;
            bool flip = false, major = false;
            var del = new OptionToggle(rs.DeleteLines, "No", "Yes");
            var preview = new Preview();
            Arc[] made;
            try {
                for (; ; ) {
                    // Arcs are rebuilt on every pass from the current flip, major and radius
                    // values. Make returns Arc.Unset for a line it cannot bow, and Where drops
                    // those.
                    made = pts.Select(p => Make(p.A, p.B, radius.Value, flip, major, frame)).Where(a => a.IsValid).ToArray();
                    preview.Arcs = made;
                    preview.Enabled = true;
                    doc.Views.Redraw();

                    var get = new GetOption();
                    get.SetCommandPrompt(Lang.T("調整 (Enter: OK)", "Adjust (Enter: OK)"));
                    get.AcceptNothing(true);
                    int iFlip = get.AddOption("Flip");
                    int iArc = get.AddOption("Arc", major ? "Major" : "Minor");
                    int iR = get.AddOption("Radius", radius.Value.ToString("0.###"));
                    get.AddOptionToggle("DeleteLines", ref del);
                    SettingsOption.Add(get);
                    var r = get.Get();
                    // Enter accepts the arcs shown. Escape or any other result cancels without
                    // adding anything.
                    if (r == GetResult.Nothing) {
                        break;
                    }
                    if (r != GetResult.Option) {
                        return Result.Cancel;
                    }
                    if (SettingsOption.Picked(get, EnglishName, mode)) {
                        // チェックを保存された値に合わせる
                        del.CurrentValue = rs.DeleteLines;
                        continue;
                    }
                    var i = get.Option().Index;
                    if (i == iFlip) {
                        flip = !flip;
                    } else if (i == iArc) {
                        major = !major;
                    } else if (i == iR) {
                        var nr = ChooseRadius(half, radius.Value);
                        if (nr is not null) {
                            radius = nr;
                        }
                    }
                }
            } finally {
                // Runs on accept and on every cancel path, so the preview is switched off when the
                // command ends.
                preview.Enabled = false;
                doc.Views.Redraw();
            }

            var newIds = new List<Guid>();
            foreach (var a in made) {
                var id = doc.Objects.AddArc(a);
                if (id != Guid.Empty) {
                    newIds.Add(id);
                }
            }
            // Converts back to millimetres so the next run starts with the same physical radius,
            // even if the model unit changes.
            rs.LastMm = radius.Value / unit;
            rs.DeleteLines = del.CurrentValue;
            rs.Save();
            if (rs.DeleteLines) {
                foreach (var id in ids) {
                    doc.Objects.Delete(id, true);
                }
            }
            doc.Objects.UnselectAll();
            doc.Objects.Select(newIds);
            doc.Views.Redraw();
            RhinoApp.WriteLine("Bow: x{0}, r={1:0.###}", newIds.Count, radius.Value);
            return Result.Success;
        }

        /// <summary>半径をコマンドラインで訊く。弦/2 を下限にして、届かない値はその場で弾く。</summary>
        static double? ChooseRadius(double rmin, double now)
        {
            // Returns null for anything but a number. The caller treats null as cancel on the
            // first ask and as keep-current inside the adjust loop.
            var get = new GetNumber();
            get.SetCommandPrompt(string.Format(Lang.T("半径 (最小 {0})", "Radius (min {0})"), rmin.ToString("0.###")));
            double show = System.Math.Round(now, 3);
            // The prompt shows three decimals, but if rounding falls below the minimum the
            // unrounded value is kept. With rmin 1.2345 the default stays 1.2345 rather than
            // 1.234.
            get.SetDefaultNumber(show < rmin ? now : show);
            get.SetLowerLimit(rmin, false);
            return get.Get() == GetResult.Number ? get.Number() : null;
        }

        /// <summary>
        /// p0→p1 の弦を通る半径 r の円弧。中心は弦の中点から
        /// √(r²−(弦/2)²) だけ離れる。
        /// </summary>
        static Arc Make(Point3d p0, Point3d p1, double r, bool flip, bool major, Plane cplane)
        {
            var chord = p1 - p0;
            double half = chord.Length / 2;
            // A radius shorter than half the chord cannot reach both ends. The Tol slack lets a
            // radius equal to the half chord pass.
            if (r < half - Tol) {
                return Arc.Unset;
            }
            double h = System.Math.Sqrt(System.Math.Max(r * r - half * half, 0));
            var mid = p0 + chord * 0.5;
            // 作業平面の法線と弦の両方に垂直な向き。弦が法線と平行なときは X 軸を使う
            var axis = Vector3d.CrossProduct(cplane.Normal, chord).Length > Tol ? cplane.Normal : cplane.XAxis;
            var n = Vector3d.CrossProduct(axis, chord);
            if (!n.Unitize()) {
                return Arc.Unset;
            }
            // The sign is taken from the plane Y axis, or from the X axis when n lies across Y.
            // This way the bulge side does not depend on which end the line starts from.
            double ny = n * cplane.YAxis;
            if (System.Math.Abs(ny) < Tol) {
                ny = n * cplane.XAxis;
            }
            if (ny < 0) {
                n.Reverse(); // 作業平面の Y 向きにそろえる
            }
            if (flip) {
                n.Reverse();
            }
            // Worked case on world XY: ends (0,0,0) and (4,0,0) with r 2.5 give half 2, h 1.5, n
            // (0,1,0) and centre (2,-1.5,0).
            var c = mid - n * h;
            // 弧が通る点
            var v = mid - c;
            if (v.Length < Tol) {
                // When r equals the half chord the centre is the midpoint, so n itself gives the
                // direction of the bulge.
                v = n;
            }
            v.Unitize();
            if (major) {
                v.Reverse();
            }
            // In the case above the minor arc passes through (2,1,0). With major set it passes
            // through (2,-4,0), the far side of the circle.
            var through = c + v * r;
            var arc = new Arc(p0, through, p1);
            return arc.IsValid ? arc : Arc.Unset;
        }
    }
}
