using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino {
    // Finds the loose ends of open curves: for every picked curve (or every visible
    // curve when none is picked) each end that touches no other curve within the
    // tolerance is marked with a TextDot on the Leak layer, showing the distance to the
    // nearest other curve within Gap, or "open" when nothing is within reach. A curve
    // whose two loose ends are closer to each other than to anything else gets one dot
    // at the middle of that gap. The curves with marks are left selected.
    [System.Runtime.InteropServices.Guid("b3d7a9c2-51e4-4f0b-8c6d-2e9f4a7b1c53")]
    public sealed class LeakCommand : global::Rhino.Commands.Command {
        const string LayerName = "○Leak";
        // Leak's own colour for its marker layer.
        static readonly System.Drawing.Color LayerColor = System.Drawing.Color.FromArgb(255, 70, 70);

        public override string EnglishName => "Leak";

        protected override global::Rhino.Commands.Result RunCommand(RhinoDoc doc, global::Rhino.Commands.RunMode mode) {
            if (!Trial.Allow(doc)) return global::Rhino.Commands.Result.Cancel;

            LeakSettings settings = LeakSettings.Current;
            double tol = doc.ModelAbsoluteTolerance;
            // The lower bound of 0 keeps a negative Gap from being typed.
            var gap = new OptionDouble(settings.Gap, 0, double.MaxValue);
            var get = new GetObject();
            // The prompt shows what Auto resolves to. For example, a tolerance of 0.001 at 3
            // decimals shows 0.010.
            get.SetCommandPrompt(string.Format(Kit.Lang.T("調べる曲線を選択 (Enter = 表示中の曲線すべて; Gap 0 = {0})", "Curves to check (Enter = all visible curves; Gap 0 = {0})"), Fmt(doc, 10 * tol)));
            get.GeometryFilter = ObjectType.Curve;
            get.EnablePreSelect(true, true);
            get.SubObjectSelect = false;
            get.AcceptNothing(true);
            Picks.Keep(get);

            GetResult r;
            while (true) {
                // The options are cleared and added again on every pass, so Gap and Settings never
                // appear twice.
                get.ClearCommandOptions();
                get.AddOptionDouble("Gap", ref gap);
                SettingsOption.Add(get);
                // At least one curve, with no upper limit. Because AcceptNothing is set, Enter
                // gives Nothing, which means all visible curves.
                r = get.GetMultiple(1, 0);
                // Settings picked: the Gap typed so far is handed to the dialog, and the
                // value the dialog leaves behind is read back into the option.
                if (r == GetResult.Option && get.Option().EnglishName == "Settings") {
                    settings.Gap = gap.CurrentValue;
                    SettingsOption.Picked(get, EnglishName, mode);
                    gap.CurrentValue = settings.Gap;
                }
                if (r != GetResult.Option) break;
                Picks.Option(get);
            }

            RhinoObject[] curves;
            if (r == GetResult.Nothing) curves = QuickOut.AllVisible(doc, ObjectType.Curve);
            else if (r == GetResult.Object) curves = get.Objects().Select(o => o.Object()).Where(o => o != null).ToArray();
            else { Picks.Release(get); return global::Rhino.Commands.Result.Cancel; }
            Picks.Release(get);

            // Gap is saved only when the run goes on to check curves, not when it is cancelled.
            settings.Gap = gap.CurrentValue;
            settings.Save();
            // Zero is "Auto": ten times the document tolerance.
            double reach = settings.Gap > 0 ? settings.Gap : 10 * tol;
            // Reach is never below the tolerance, so the search always covers the distance that
            // counts as attached.
            if (reach < tol) reach = tol;

            var crvs = new List<Curve>();
            var objs = new List<RhinoObject>();
            foreach (RhinoObject o in curves) {
                // Invalid or non-curve objects are skipped together, so index i means the same
                // object in crvs and objs.
                if (!(o.Geometry is Curve c) || !c.IsValid) continue;
                crvs.Add(c);
                objs.Add(o);
            }
            if (crvs.Count == 0) {
                RhinoApp.WriteLine(Kit.Lang.T("Leak: 曲線がない", "Leak: no curves"));
                return global::Rhino.Commands.Result.Nothing;
            }

            var tree = new RTree();
            for (int i = 0; i < crvs.Count; i++) {
                var b = crvs[i].GetBoundingBox(false);
                // Each box is inflated by reach so that a point search at an end finds every curve
                // that could be within reach.
                b.Inflate(reach);
                tree.Insert(b, i);
            }

            var marks = new List<(Point3d pt, string text)>();   // where a leaking end is
            var touched = new HashSet<int>();                     // curves a TextDot was added for
            int ends = 0;
            for (int i = 0; i < crvs.Count; i++) {
                Curve crv = crvs[i];
                if (crv.IsClosed) continue;      // a closed curve can't have dangling ends
                Point3d ps = crv.PointAtStart;
                Point3d pe = crv.PointAtEnd;
                double cut = ps.DistanceTo(pe);
                double ds = Nearest(crvs, tree, i, ps, reach, tol);
                double de = Nearest(crvs, tree, i, pe, reach, tol);
                // A distance at or below tol counts as attached. Nearest returns infinity when no
                // box holds the point.
                bool sAtt = ds <= tol, eAtt = de <= tol;
                if (sAtt && eAtt) continue;      // both ends touch another curve

                // Both ends are loose and closer to each other, within Gap, than to any
                // other curve: one dot at the middle of that gap.
                if (!sAtt && !eAtt && cut <= reach && cut <= ds && cut <= de) {
                    marks.Add((0.5 * (ps + pe), Fmt(doc, cut)));
                    touched.Add(i);
                    ends += 2;
                    continue;
                }
                // Otherwise a TextDot marks each loose end, with its distance to the
                // nearest curve or "open" when nothing is within reach.
                if (!sAtt) { marks.Add((ps, Text(doc, Math.Min(ds, cut), reach))); ends++; }
                if (!eAtt) { marks.Add((pe, Text(doc, Math.Min(de, cut), reach))); ends++; }
                touched.Add(i);
            }

            doc.Objects.UnselectAll();

            // Re-running replaces the previous marks: they live on a layer only Leak touches.
            int prev = doc.Layers.FindByFullPath(LayerName, -1);
            // Only TextDots on the layer are deleted; any other objects there are kept.
            if (prev >= 0) foreach (RhinoObject o in doc.Objects.FindByLayer(doc.Layers[prev]) ?? Array.Empty<RhinoObject>())
                if (o.Geometry is TextDot) doc.Objects.Delete(o, true);

            // An empty marker layer is not created just because no leak was found.
            if (marks.Count == 0) {
                RhinoApp.WriteLine(Kit.Lang.T("Leak: 曲線 {0} 本、漏れなし (許容差 {1})", "Leak: {0} curve(s), no leaks (tolerance {1})"), crvs.Count, Fmt(doc, tol));
                doc.Views.Redraw();
                return global::Rhino.Commands.Result.Success;
            }
            // The layer is created or found only now, when there is at least one mark.
            int li = QuickOut.LayerIndex(doc, LayerName, LayerColor);
            ObjectAttributes attr = QuickOut.Attr(doc, li);
            foreach ((Point3d pt, string text) in marks) doc.Objects.AddTextDot(text, pt, attr);
            foreach (int u in touched) objs[u].Select(true);
            doc.Views.Redraw();
            RhinoApp.WriteLine(string.Format(Kit.Lang.T("Leak: 曲線 {2} 本中 {1} 本に開いた端 {0} 個 -> {3} (選択中)", "Leak: {0} open end(s) on {1} of {2} curve(s) -> {3} (selected)"), ends, touched.Count, crvs.Count, LayerName));
            return global::Rhino.Commands.Result.Success;
        }

        // Distance from p to the nearest point of any curve other than self whose
        // inflated bounding box holds p; the search stops once an end is within tol.
        static double Nearest(List<Curve> crvs, RTree tree, int self, Point3d p, double reach, double tol) {
            double best = double.PositiveInfinity;
            var search = new BoundingBox(p, p);
            // The search box is a single point, so it hits only boxes that contain p.
            tree.Search(search, delegate(object s, RTreeEventArgs e) {
                if (e.Id == self) return;
                Curve c = crvs[e.Id];
                // Ends are checked first because that is cheap, and it can cancel the search
                // before ClosestPoint runs.
                double atEnds = Math.Min(p.DistanceTo(c.PointAtStart), p.DistanceTo(c.PointAtEnd));
                if (atEnds < best) best = atEnds;
                if (best <= tol) { e.Cancel = true; return; }   // effectively attached already
                // The ClosestPoint search is limited to min(best, reach). It returns false when
                // nothing is that close, and best stays as it was.
                if (c.ClosestPoint(p, out double t, Math.Min(best, reach))) {
                    double d = p.DistanceTo(c.PointAt(t));
                    if (d < best) best = d;
                    if (best <= tol) e.Cancel = true;
                }
            });
            return best;
        }

        // "open" when nothing is within reach, otherwise the distance at the
        // document's display precision.
        static string Text(RhinoDoc doc, double d, double gap) => d > gap ? "open" : Fmt(doc, d);

        static string Fmt(RhinoDoc doc, double d) {
            // Precision is clamped to 0..12 for the "F" format. Invariant culture keeps "." as the
            // decimal point.
            int p = Math.Max(0, Math.Min(12, doc.ModelDistanceDisplayPrecision));
            return d.ToString("F" + p.ToString(), CultureInfo.InvariantCulture);
        }
    }
}
