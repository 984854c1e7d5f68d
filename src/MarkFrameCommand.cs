/*
 * Runs the MarkFrame command, which places a frame around picked objects, measured and drawn on
 * the active construction plane. RunCommand loops over object picks. On each pass it rebuilds the
 * Shape, Offset and Each options plus the shared MarkKit.Opts options, and writes every option
 * change into MarkFrameSettings.Current. Picked objects go to Frames, which turns their
 * plane-aligned bounding boxes into shapes through Make and hands each to MarkOut. While picking,
 * a Live conduit previews frames for the current selection. MarkFramePage edits the same three
 * values on that shared settings object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Eto.Drawing;
using RhinoObj = Rhino.DocObjects.RhinoObject;

namespace Obvitix.Tools.Rhino
{
    /// <summary>枠 <c>MarkFrame</c> — 選んだオブジェクトを囲んで枠を置く。</summary>
    [System.Runtime.InteropServices.Guid("5d8a3c61-2e4f-4b97-a0c3-7f1e9b62d4a8")]
    public sealed class MarkFrameCommand : Command
    {
        public override string EnglishName => "MarkFrame";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // If Trial.Allow refuses, the command ends with Cancel before any settings, popup or
            // preview exist.
            if (!Trial.Allow(doc)) return Result.Cancel;
            var set = MarkFrameSettings.Current;
            // The scripted flag reaches Opts.Handle, which then skips the color dialog when the
            // command runs from a script.
            var opt = new MarkKit.Opts(set, mode == RunMode.Scripted, EnglishName);
            double tol = doc.ModelAbsoluteTolerance;
            var res = new MarkOut(doc, "MarkFrame", set);
            var pop = MarkPopup.Open(mode, new MarkFramePage(), "MarkFrame", () => doc.Views.Redraw());

            // The preview rebuilds frames from whatever is selected now, using the same settings
            // object, so option changes appear on the next redraw; each shape contributes the
            // curves from its Float(doc, set) result.
            var live = new MarkKit.Live(() => Frames(MarkKit.Selected(doc), MarkKit.CPlane(doc), set, tol)
                .SelectMany(x => x.Item1.Float(doc, set).All), System.Drawing.Color.DarkRed) { Enabled = true };
            try
            {
                // Only the first GetObject accepts preselected objects; later passes need a fresh
                // pick.
                bool first = true;
                while (!MarkPopup.Ended(pop))
                {
                    var gs = new GetObject();
                    gs.EnablePreSelect(first, true);
                    gs.SubObjectSelect = false;
                    gs.GroupSelect = true;
                    // Together with GetMultiple(1, 0) and no upper limit, Enter returns Nothing,
                    // which fails the Object check below and ends the outer loop.
                    gs.AcceptNothing(true);
                    Picks.Keep(gs);
                    first = false;
                    doc.Views.Redraw();
                    GetResult r;
                    do
                    {
                        // The prompt switches to the "Enter = done" wording once at least one
                        // frame has been placed.
                        gs.SetCommandPrompt(res.Marks == 0
                            ? Lang.T("枠で囲むオブジェクトを選択", "Objects to frame")
                            : Lang.T("次に枠で囲むオブジェクト (Enter = 完了)", "Next objects to frame (Enter = done)"));
                        // Options are cleared and rebuilt from set on every pass, so values
                        // changed on the page or by an earlier option show up in the prompt.
                        gs.ClearCommandOptions();
                        var oOff = new OptionDouble(set.Offset, 0.0, 1e12);
                        var oEach = new OptionToggle(set.Each, "No", "Yes");
                        int iShape = gs.AddOptionList("Shape", MarkFrameSettings.Shapes, set.Shape);
                        int iOffset = gs.AddOptionDouble("Offset", ref oOff);
                        int iEach = gs.AddOptionToggle("Each", ref oEach);
                        opt.Add(gs);
                        r = gs.GetMultiple(1, 0);
                        // Any result other than Option leaves the inner loop; only Object carries
                        // on to framing, while Nothing, Cancel and the rest end the command loop
                        // at the next check.
                        if (r != GetResult.Option) break;
                        int i = gs.OptionIndex();
                        // The list index becomes set.Shape, which Make reads as 0 = box, 1 = ring,
                        // and anything else = corners.
                        if (i == iShape) set.Shape = gs.Option()!.CurrentListOptionIndex;
                        else if (i == iOffset) set.Offset = oOff.CurrentValue;
                        else if (i == iEach) set.Each = oEach.CurrentValue;
                        // Handle also runs for the frame's own options; it finds none of its
                        // indices but still calls Sync, which cleans and saves these changes too.
                        opt.Handle(gs);
                        pop?.Reload();
                        Picks.Option(gs);
                    } while (!MarkPopup.Ended(pop));
                    // The getter is released before leaving, both on Enter and on cancel.
                    if (r != GetResult.Object) { Picks.Release(gs); break; }

                    // This is a deferred query; Frames enumerates it while gs still holds the
                    // picked objects, and Picks.Release only comes afterwards.
                    var objs = Enumerable.Range(0, gs.ObjectCount).Select(i => gs.Object(i).Object());
                    var frames = Frames(objs, MarkKit.CPlane(doc), set, tol);
                    Picks.Release(gs);
                    if (frames.Count == 0) RhinoApp.WriteLine("MarkFrame" + Lang.T(": 枠で囲むものがない", ": nothing to frame"));
                    // Each frame is handed to MarkOut together with the size Make computed for it.
                    foreach (var f in frames) res.Shape(f.Item1, f.Item2);
                    doc.Views.Redraw();
                }
            }
            finally
            {
                // These steps run even when an exception is thrown: the preview is switched off,
                // the popup is closed and the settings are cleaned and saved.
                live.Enabled = false;
                pop?.Done();
                opt.Sync();
            }

            // If no frame was placed, the command reports Cancel instead of the MarkOut summary.
            if (res.Marks == 0) return Result.Cancel;
            return res.Done(Lang.T("枠", "frame(s)"));
        }

        /// <summary>
        /// 拾ったオブジェクトの枠。作業平面に沿って測り、作業平面に描く。
        /// Each でなければ全体を一つの枠で囲む。
        /// </summary>
        private static List<(MarkShape, double)> Frames(IEnumerable<RhinoObj> objs, Plane cp, MarkFrameSettings set, double tol)
        {
            // Boxes are measured in construction-plane coordinates; Make maps them back through
            // cp.PointAt.
            var xf = Transform.PlaneToPlane(cp, Plane.WorldXY);
            var boxes = new List<BoundingBox>();
            var all = BoundingBox.Empty;
            foreach (var o in objs)
            {
                // Null objects, objects without geometry and invalid boxes are skipped.
                var bb = o?.Geometry?.GetBoundingBox(xf);
                if (bb is { IsValid: true })
                {
                    boxes.Add(bb.Value);
                    all.Union(bb.Value);
                }
            }
            var result = new List<(MarkShape, double)>();
            // With no usable box the list stays empty, and the caller prints "nothing to frame".
            if (boxes.Count == 0) return result;
            // Without Each, the separate boxes are replaced by their union, so one frame encloses
            // all objects.
            if (!set.Each) { boxes.Clear(); boxes.Add(all); }
            foreach (var bb in boxes) result.Add((Make(bb, cp, set, tol, out var size), size));
            return result;
        }

        /// <summary>
        /// 枠の形。余白 <c>Offset</c> が 0 なら 0.05 × 大きい方の辺 (下限 tol × 100)。
        /// Shape = 0 は外接箱の辺、1 は下の四角、2 は四隅のかぎ印。
        /// </summary>
        internal static MarkShape Make(BoundingBox bb, Plane cp, MarkFrameSettings set, double tol, out double size)
        {
            double w = bb.Max.X - bb.Min.X, h = bb.Max.Y - bb.Min.Y, d = bb.Max.Z - bb.Min.Z;
            // Depth is left out. With tol 0.001, w = 40 and h = 10, size = 40 and the automatic
            // margin is 0.05 × 40 = 2. A point object gives size = 0.1, so the margin never
            // collapses to zero.
            size = Math.Max(Math.Max(w, h), tol * 100.0);
            double o = set.Offset > 0 ? set.Offset : 0.05 * size;
            double x0 = bb.Min.X - o, x1 = bb.Max.X + o, y0 = bb.Min.Y - o, y1 = bb.Max.Y + o;
            // A box no thicker than tol is treated as flat: there is no Z margin, and the box
            // shape draws only one rectangle.
            bool flat = d <= tol;
            double z0 = bb.Min.Z - (flat ? 0 : o), z1 = bb.Max.Z + (flat ? 0 : o);
            // The shape's normal is the construction plane's Z axis, whatever the objects'
            // orientation.
            var s = new MarkShape { Normal = cp.ZAxis };
            Func<double, double, double, Point3d> P = (x, y, z) => cp.PointAt(x, y, z);
            Func<double, PolylineCurve> rect = z => MarkKit.Poly(new[] { P(x0, y0, z), P(x1, y0, z), P(x1, y1, z), P(x0, y1, z) }, true);
            if (set.Shape == 0)
            {
                s.Lines.Add(rect(z0));
                if (!flat)
                {
                    s.Lines.Add(rect(z1));
                    // For a box that is not flat, the four vertical edges join the two rectangles,
                    // giving the 12 edges of the padded bounding box.
                    foreach (var c in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) })
                        s.Lines.Add(new LineCurve(P(c.Item1, c.Item2, z0), P(c.Item1, c.Item2, z1)));
                }
            }
            else if (set.Shape == 1) s.Lines.Add(rect(z0));
            else
            {
                // かぎ印 — 短い方の辺の 20%
                double L = 0.2 * Math.Min(x1 - x0, y1 - y0);
                s.Lines.Add(MarkKit.Poly(new[] { P(x0, y0 + L, z0), P(x0, y0, z0), P(x0 + L, y0, z0) }));
                s.Lines.Add(MarkKit.Poly(new[] { P(x1 - L, y0, z0), P(x1, y0, z0), P(x1, y0 + L, z0) }));
                s.Lines.Add(MarkKit.Poly(new[] { P(x1, y1 - L, z0), P(x1, y1, z0), P(x1 - L, y1, z0) }));
                s.Lines.Add(MarkKit.Poly(new[] { P(x0 + L, y1, z0), P(x0, y1, z0), P(x0, y1 - L, z0) }));
            }
            return s;
        }
    }

    /// <summary>枠のページ — 形・余白・オブジェクトごとの枠。</summary>
    public sealed class MarkFramePage : MarkPage
    {
        public override void Concept(Graphics g, RectangleF r, Palette p) => Bands.ZMarkFrame(g, r, p);

        public override string Title => string.Format(T("{0} 設定", "{0} Settings"), "MarkFrame");
        protected override MarkSettings S => MarkFrameSettings.Current;
        protected override string Remark => T("選んだオブジェクトを作業平面に沿った枠で囲みます",
                                              "a frame around the picked objects, along the CPlane");

        private RadioGrid shape;
        private NumberPick offset;
        private readonly Eto.Forms.CheckBox each = new Eto.Forms.CheckBox();

        protected override void Own(Eto.Forms.TableLayout t)
        {
            // The order Box, Ring, Corner must match the Shape indices 0, 1 and 2 that Make reads.
            shape = Pick(new[] { "Box", "Ring", "Corner" }, new[]
            {
                T("外接箱の辺", "the bounding box edges"),
                T("オブジェクトの下に四角", "a rectangle under the objects"),
                T("四隅のかぎ印", "bracket marks at the corners"),
            }, 0, null);
            shape.Pictures(Thumbs.Frame, 0);
            // Make treats an Offset of 0 as automatic, 5% of the larger side.
            offset = Number(new double[1], new[] { "Auto" }, 0, 1e12, false, 70);
            t.Rows.Add(new Eto.Forms.TableRow(Caption(T("形", "Shape")), shape));
            t.Rows.Add(new Eto.Forms.TableRow(Caption(T("余白", "Offset"), true), offset));
            t.Rows.Add(new Eto.Forms.TableRow(null, Check(each, T("オブジェクトごとに枠をつくる", "one frame per object"))));
        }
        protected override void FillOwn()
        {
            var set = MarkFrameSettings.Current;
            shape.SelectedIndex = set.Shape;
            offset.Value = set.Offset;
            each.Checked = set.Each;
        }
        protected override void ChangedOwn()
        {
            var set = MarkFrameSettings.Current;
            // A SelectedIndex of -1, meaning nothing is selected, is stored as 0 (Box).
            set.Shape = Math.Max(0, shape.SelectedIndex);
            set.Offset = offset.Value;
            // Checked is a nullable bool, so an indeterminate state is stored as false.
            set.Each = each.Checked == true;
        }
    }
}
