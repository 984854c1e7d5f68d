/*
 * Sweeps a rectangular bar along each picked curve, adds the resulting breps to the document and
 * leaves the curves in place. BarSettings is loaded once into a static instance that the command
 * and BarPage share, and both write changes through Clean and then Save. RunCommand repeats the
 * option prompt until objects are picked, duplicates the curves and calls Make on each one,
 * counting the curves that fail. Make builds the section at the start of the curve, in a frame
 * taken from the start tangent, and passes it to a one-rail sweep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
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
    /// <summary>
    /// 角材 (断面が矩形) を、与えた曲線に沿って作る。曲線は
    /// 消さない
    /// </summary>
    public sealed class BarSettings
    {
        /// <summary>
        /// This key is passed to Store.Load and Store.Save.
        /// </summary>
        const string File = "bar";
        static BarSettings current;

        public static readonly string[] AlignNames = new[] { "Center", "Top", "Bottom" };

        public double Width { get; set; }       // 0 = Auto (0.1 m)
        public double Height { get; set; }      // 0 = Width と同じ
        public int Align { get; set; }          // 0 Center 1 Top 2 Bottom

        /// <summary>
        /// Loads and cleans the settings on first access only, and returns the same instance after
        /// that, so edits made by the command and by the page land on one object.
        /// </summary>
        public static BarSettings Current
        {
            get
            {
                if (current != null)
                    return current;
                BarSettings s = Store.Load<BarSettings>(File);
                s.Clean();
                current = s;
                return s;
            }
        }

        /// <summary>
        /// Width and Height go through Store.Finite and are floored at 0, and Align is clamped to
        /// an index of AlignNames.
        /// </summary>
        public void Clean()
        {
            Width = Math.Max(0.0, Store.Finite(Width));
            Height = Math.Max(0.0, Store.Finite(Height));
            Align = Math.Max(0, Math.Min(AlignNames.Length - 1, Align));
        }

        public void Save() { Store.Save(File, this); }

        /// <summary>
        /// A new instance has Width, Height and Align all 0, so Reset brings back Auto width, the
        /// same height as width, and Center, then saves.
        /// </summary>
        public void Reset()
        {
            BarSettings d = new BarSettings();
            Width = d.Width;
            Height = d.Height;
            Align = d.Align;
            Save();
        }

        /// <summary>Auto は 0.1 m に相当する長さ</summary>
        public double WidthFor(RhinoDoc doc)
        {
            // A Width of 0 becomes 0.1 m in model units. For example, in a millimetre model
            // UnitScale gives 1000, so the width is 100.
            return Width > 0 ? Width : 0.1 * RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
        }

        public double HeightFor(RhinoDoc doc)
        {
            // A Height of 0 follows the resolved width, so with both values on Auto the section is
            // square.
            return Height > 0 ? Height : WidthFor(doc);
        }
    }

    [Guid("c84a1f37-29be-4d6c-8e05-5b3fa7d9e162")]
    public sealed class BarCommand : global::Rhino.Commands.Command
    {
        public override string EnglishName { get { return "Bar"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc))
                return Result.Cancel;
            BarSettings set = BarSettings.Current;

            GetObject go = new GetObject();
            go.SetCommandPrompt(Lang.T("角材にする曲線を選択", "Curves to make bars along"));
            go.GeometryFilter = ObjectType.Curve;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            Picks.Keep(go);
            GetResult res;
            // The options are rebuilt on each pass from the current settings, so the prompt always
            // shows the latest values.
            while (true)
            {
                OptionDouble w = new OptionDouble(set.Width, 0, 1e12);
                OptionDouble h = new OptionDouble(set.Height, 0, 1e12);
                go.ClearCommandOptions();
                go.AddOptionDouble("Width", ref w, Lang.T("幅 (0 = 自動 0.1 m)", "Width (0 = Auto 0.1 m)"));
                go.AddOptionDouble("Height", ref h, Lang.T("高さ (0 = 幅と同じ)", "Height (0 = same as Width)"));
                int ai = go.AddOptionList("Align", BarSettings.AlignNames, set.Align);
                SettingsOption.Add(go);
                // Requires at least one object and sets no upper limit.
                res = go.GetMultiple(1, 0);
                // The values are read and saved after every prompt, so option edits are kept even
                // if the user then cancels.
                set.Width = w.CurrentValue;
                set.Height = h.CurrentValue;
                // The list choice is read only when the Align option itself was clicked.
                if (res == GetResult.Option && go.OptionIndex() == ai)
                    set.Align = go.Option().CurrentListOptionIndex;
                set.Clean();
                set.Save();
                // Only an option click goes around the loop again. Objects, cancel or any other
                // result leave it.
                if (res != GetResult.Option)
                    break;
                SettingsOption.Picked(go, EnglishName, mode);
                Picks.Option(go);
            }

            // Any result other than picked objects releases the selection and cancels.
            if (res != GetResult.Object)
            {
                Picks.Release(go);
                return Result.Cancel;
            }
            List<Curve> curves = new List<Curve>();
            foreach (ObjRef or in go.Objects())
            {
                Curve c = or.Curve();
                // Duplicates the curve so that Make works on geometry separate from the document
                // object.
                if (c != null)
                    curves.Add(c.DuplicateCurve());
            }
            Picks.Release(go);

            double w0 = set.WidthFor(doc);
            double h0 = set.HeightFor(doc);
            double tol = doc.ModelAbsoluteTolerance;
            double atol = doc.ModelAngleToleranceRadians;
            List<Guid> made = new List<Guid>();
            int fail = 0;
            // The finally block turns redraw back on and selects the new bars even if a sweep
            // throws.
            doc.Views.RedrawEnabled = false;
            try
            {
                foreach (Curve rail in curves)
                {
                    Brep b = Make(rail, w0, h0, set.Align, tol, atol);
                    if (b == null)
                    {
                        fail++;
                        continue;
                    }
                    Guid id = doc.Objects.AddBrep(b);
                    if (id != Guid.Empty)
                        made.Add(id);
                    else
                        fail++;
                }
            }
            finally
            {
                doc.Objects.UnselectAll();
                doc.Objects.Select(made);
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }
            RhinoApp.WriteLine(string.Format(
                Lang.T("Bar: {0} x {1} の角材 {2} 本{3}", "Bar: {2} bar(s) of {0} x {1}{3}"),
                w0.ToString("0.###"), h0.ToString("0.###"), made.Count,
                fail > 0 ? string.Format(Lang.T("、{0} 本は作れず", ", {0} failed"), fail) : ""));
            // Returns Nothing when every curve failed or none was usable.
            return made.Count > 0 ? Result.Success : Result.Nothing;
        }

        /// <summary>断面は幅 w x 高さ h の矩形で、align に応じて曲線に
        /// 対して上下に振る。天端は水平を保つ。曲線が鉛直を含むなら
        /// 既定の向きに任せる。開いた曲線は両端を平らに閉じる</summary>
        public static Brep Make(Curve rail, double w, double h, int align, double tol, double atol)
        {
            // A missing rail, or one no longer than the tolerance, gives null, which the caller
            // counts as a failure.
            if (rail == null || rail.GetLength() <= tol)
                return null;
            Point3d p0 = rail.PointAtStart;
            Vector3d xa = rail.TangentAtStart;
            if (!xa.Unitize())
                return null;
            // A start tangent within about 8 degrees of the Z axis counts as vertical. In that
            // case the side vector uses the Y axis, because crossing with Z would be nearly zero.
            bool vertical = Math.Abs(xa * Vector3d.ZAxis) > 0.99;
            Vector3d y0 = Vector3d.CrossProduct(xa, vertical ? Vector3d.YAxis : Vector3d.ZAxis);
            if (!y0.Unitize())
                return null;
            // z0 is perpendicular to the tangent and to the side. For a tangent along +X, y0 is -Y
            // and z0 is +Z, so the section's up direction points up.
            Vector3d z0 = Vector3d.CrossProduct(y0, xa);
            z0.Unitize();
            // With h = 0.1, Center spans -0.05 to 0.05 around the curve, Top spans -0.1 to 0 so
            // the curve runs along the top face, and Bottom spans 0 to 0.1 so the curve runs along
            // the bottom face.
            double z1 = align == 1 ? -h : (align == 2 ? 0.0 : -h / 2.0);
            double z2 = z1 + h;
            Polyline sec = new Polyline(5);
            sec.Add(p0 - y0 * (w / 2.0) + z0 * z1);
            sec.Add(p0 + y0 * (w / 2.0) + z0 * z1);
            sec.Add(p0 + y0 * (w / 2.0) + z0 * z2);
            sec.Add(p0 - y0 * (w / 2.0) + z0 * z2);
            // Repeats the first corner so that the polyline is a closed rectangle.
            sec.Add(sec[0]);
            PolylineCurve shape = new PolylineCurve(sec);
            SweepOneRail sweep = new SweepOneRail();
            sweep.SweepTolerance = tol;
            sweep.AngleToleranceRadians = atol;
            sweep.MiterType = 1;
            sweep.ClosedSweep = rail.IsClosed;
            // 天端の水平を保つのは曲線に鉛直な向きが無いときだけ。
            // 鉛直を含むときは既定に任せる
            bool road = true;
            // Samples tangents at division points along the whole rail. Any sample within about 8
            // degrees of vertical turns off the level-top mode.
            double[] dv = rail.DivideByCount(32, true);
            if (dv != null)
                foreach (double t in dv)
                {
                    Vector3d tg = rail.TangentAt(t);
                    if (tg.Unitize() && Math.Abs(tg * Vector3d.ZAxis) > 0.99)
                    {
                        road = false;
                        break;
                    }
                }
            if (road && !vertical)
                sweep.SetToRoadlikeTop();
            Brep[] parts = sweep.PerformSweep(rail, shape);
            if (parts == null || parts.Length == 0)
                return null;
            // Several sweep pieces are joined, and only the first joined brep is used.
            Brep[] joined = parts.Length == 1 ? parts : Brep.JoinBreps(parts, tol);
            if (joined == null || joined.Length == 0)
                return null;
            Brep b = joined[0];
            if (!rail.IsClosed)
            {
                // An open rail leaves its ends open after the sweep, so they are capped flat. If
                // capping returns null, the uncapped brep is kept.
                Brep c = b.CapPlanarHoles(tol);
                if (c != null)
                    b = c;
            }
            // Flips a solid whose normals point inward so that they face outward.
            if (b.IsSolid && b.SolidOrientation == BrepSolidOrientation.Inward)
                b.Flip();
            return b;
        }
    }

    /// <summary>
    /// Page that edits the same BarSettings instance the command uses, with a width, a height and
    /// an align choice.
    /// </summary>
    public sealed class BarPage : SettingsPage
    {
        RadioGrid align;
        NumberPick width;
        NumberPick height;

        public override string Title { get { return T("Bar 設定", "Bar Settings"); } }

        protected override Control Create()
        {
            width = Number(new double[] { 0.0 }, new[] { "Auto" }, 0, 1e12, false);
            // A height of 0 is shown as Same, which means it follows the width.
            height = Number(new double[] { 0.0 }, new[] { "Same" }, 0, 1e12, false);
            align = Pick(new[] { "Center", "Top", "Bottom" }, null, 0);
            align.Pictures(Thumbs.BarAlign, 0);

            var t = Body();
            t.Rows.Add(new TableRow(Caption(T("幅", "Width"), true), width));
            t.Rows.Add(new TableRow(Caption(T("高さ", "Height"), true), height));
            t.Rows.Add(new TableRow(Caption(T("曲線の位置", "Align")), align));
            t.Rows.Add(new TableRow(null, Note(T("断面の天端は道路のように水平を保つ。0 (自動) の幅は 0.1 m、高さ 0 は幅と同じ。元の曲線は残る", "the top of the section stays level like a road; Width 0 (Auto) is 0.1 m, Height 0 is the Width; the curves stay"))));
            return t;
        }

        protected override void Fill()
        {
            BarSettings s = BarSettings.Current;
            width.Value = s.Width;
            height.Value = s.Height;
            align.SelectedIndex = s.Align;
        }

        protected override void Changed()
        {
            BarSettings s = BarSettings.Current;
            s.Width = width.Value;
            s.Height = height.Value;
            // An unselected grid gives -1, which is floored to Center.
            s.Align = Math.Max(0, align.SelectedIndex);
            s.Clean();
            s.Save();
        }

        protected override void Reset() { BarSettings.Current.Reset(); }
    }
}
