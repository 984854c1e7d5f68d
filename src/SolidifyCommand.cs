/*
 * Closes open surfaces and polysurfaces picked by the user, and changes no geometry in the
 * document until every pick has been processed. RunCommand reads the saved options and turns each
 * pick into a Brep copy. Solidify passes that copy to Attempt, which cleans it, stitches and
 * rejoins at the rising widths from Steps, caps planar holes, and optionally patches. Each stage's
 * result is kept only when it lowers the naked edge count. A result counts as closed only if it is
 * solid and no connected piece is a flat slab. Closed results replace their objects, while open
 * ones are marked, reported with a GapNeeded estimate and dumped to the temp folder.
 */
using System;
using Obvitix.Kit;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Obvitix.Tools.Rhino
{
    // Close polysurfaces that have naked edges. Gaps are stitched at growing
    // widths up to a limit, the document's absolute tolerance times the
    // MaxTolerance multiple; Force raises that limit per object to what its
    // gaps need. What stays open is marked on a layer, reported with
    // coordinates and written to a temp file.
    [System.Runtime.InteropServices.Guid("bb7501e2-7bd8-4c4c-ba94-0e48e5fa5deb")]
    public sealed class SolidifyCommand : Command
    {
        /// <summary>
        /// Layer that receives the open-edge curves and count dots; its index is looked up only
        /// when the first open object has to be reported.
        /// </summary>
        private const string LayerName = "\u25CBSolidify";
        private static readonly System.Drawing.Color LayerColor = System.Drawing.Color.FromArgb(255, 0, 128);
        /// <summary>
        /// Two naked edges count as facing each other in GapNeeded only when their distance is
        /// under this fraction of the shorter edge's length: edges 4 and 10 long pair only if they
        /// are under 0.8 apart.
        /// </summary>
        private const double PairRatio = 0.2;

        public override string EnglishName { get { return "Solidify"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;
            SolidifySettings s = SolidifySettings.Current;
            double doctol = doc.ModelAbsoluteTolerance;

            GetObject go = new GetObject();
            go.SetCommandPrompt(Lang.T("閉じるポリサーフェスを選択", "Select polysurfaces to close"));
            go.GeometryFilter = ObjectType.PolysrfFilter | ObjectType.Surface;
            go.GeometryAttributeFilter = GeometryAttributeFilter.OpenSurface | GeometryAttributeFilter.OpenPolysrf;
            OptionToggle force = new OptionToggle(s.Force, "No", "Yes");
            OptionDouble mult = new OptionDouble(s.MaxTolerance, SolidifySettings.Min, SolidifySettings.Max);
            OptionToggle patch = new OptionToggle(s.Patch, "No", "Yes");
            go.AddOptionToggle("Force", ref force);
            go.AddOptionDouble("MaxTolerance", ref mult);
            go.AddOptionToggle("Patch", ref patch);
            SettingsOption.Add(go);
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            Picks.Keep(go);
            GetResult res;
            // GetMultiple(1, 0) asks for at least one object with no upper limit; each option
            // click comes back here and the prompt is shown again.
            while ((res = go.GetMultiple(1, 0)) == GetResult.Option)
            {
                // The toggle values are copied into the settings before SettingsOption.Picked and
                // read back after it, so a change made there shows in the prompt.
                if (go.Option().EnglishName == "Settings")
                {
                    s.Force = force.CurrentValue;
                    s.MaxTolerance = mult.CurrentValue;
                    s.Patch = patch.CurrentValue;
                    SettingsOption.Picked(go, EnglishName, mode);
                    force.CurrentValue = s.Force;
                    mult.CurrentValue = s.MaxTolerance;
                    patch.CurrentValue = s.Patch;
                }
                Picks.Option(go);
            }
            // Anything but a finished pick, Escape included, ends the command without reaching
            // Save below.
            if (res != GetResult.Object) return Result.Cancel;
            s.Force = force.CurrentValue;
            s.MaxTolerance = mult.CurrentValue;
            s.Patch = patch.CurrentValue;
            s.Save();

            // Picks whose object can no longer be resolved are dropped.
            List<RhinoObject> objs = go.Objects().Select(o => o.Object()).Where(o => o != null).ToList();
            Picks.Release(go);
            // capped is the shared width limit, for example 0.01 x 10 = 0.1; widest grows to the
            // largest per-object limit for the final report.
            double capped = doctol * s.MaxTolerance;
            double widest = capped;
            // One entry per convertible pick: the object, its Brep before work, the result (null
            // after an exception), whether it closed, and its log lines.
            var items = new List<(RhinoObject ro, Brep b, Brep after, bool closed, List<string> log)>();
            try
            {
            using (Progress prog = Progress.Start("Solidify", objs.Count, true))
            {
                // tick moves the bar by nothing; it is handed to the long inner loops so a cancel
                // request is seen there too, thrown, and turned into the cancel result below
                // before the document has changed.
                Action tick = () => { prog.Step(0); if (prog.Cancelled) throw new OperationCanceledException(); };
                foreach (RhinoObject ro in objs)
                {
                    prog.Step(1);
                    if (prog.Cancelled) throw new OperationCanceledException();
                    // Objects that are not a Brep, Extrusion or Surface are skipped and appear in
                    // neither count.
                    Brep b = ToBrep(ro.Geometry);
                    if (b == null) continue;
                    // The gaps left open are measured first: Force opens the
                    // limit up to what it actually needs.
                    double cap = capped;
                    // Example: capped 0.1 and a widest facing gap of 0.5 give cap 0.6 for this
                    // object only; a gap below capped leaves the limit at capped.
                    if (s.Force)
                        cap = Math.Max(capped, GapNeeded(b, tick) * 1.2);
                    widest = Math.Max(widest, cap);
                    var log = new List<string>();
                    bool closed;
                    Brep after;
                    // Any other exception marks the object open and keeps its message in the log,
                    // so one bad object does not stop the rest; cancellation is rethrown to leave
                    // the loop.
                    try { after = Solidify(b, doctol, cap, s.Patch, log, tick, out closed); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { after = null; closed = false; log.Add(ex.Message); }
                    items.Add((ro, b, after, closed, log));
                }
            }
            }
            catch (OperationCanceledException) { return Progress.CancelResult("Solidify"); }

            int closedCount = 0;
            double widestGap = 0;
            var opens = new List<(int n, Point3d? mid, double gap)>();
            List<Guid> keep = new List<Guid>();
            int layer = -1;
            AnalysisKit.Clear(doc, LayerName);
            // Only the objects that were closed end up selected.
            doc.Objects.UnselectAll();

            int index = 0;
            foreach (var it in items)
            {
                foreach (string line in it.log) RhinoApp.WriteLine("  " + line);
                // An object that closed but could not be replaced falls to the open branch, where
                // it is marked from its original Brep.
                if (it.closed && doc.Objects.Replace(it.ro.Id, it.after))
                {
                    closedCount++;
                    keep.Add(it.ro.Id);
                    widestGap = Math.Max(widestGap, MaxEdgeTol(it.after));
                }
                else
                {
                    if (layer < 0) layer = QuickOut.LayerIndex(doc, LayerName, LayerColor);
                    Point3d? mid = MarkOpen(doc, it.b, layer);
                    Dump(doc, it.b, index);
                    // GapNeeded runs again here without tick, since cancelling is no longer
                    // possible.
                    opens.Add((NakedCount(it.b), mid, GapNeeded(it.b, null)));
                }
                index++;
            }

            // widestGap is the largest edge tolerance in any closed result, showing how far the
            // joins actually reached; widest is the largest limit any object was allowed.
            RhinoApp.WriteLine(string.Format(
                Lang.T("Solidify: {0} 個を閉じた / {1} 個は開いたまま。最大のすき間（エッジ許容差）{2}（上限 {3}）",
                       "Solidify: closed {0} / still open {1}. Largest gap bridged (edge tolerance) {2} (cap {3})"),
                closedCount, opens.Count,
                G(widestGap, 6), G(widest, 6)));
            foreach (var o in opens)
            {
                string at = o.mid.HasValue
                    ? string.Format(CultureInfo.InvariantCulture, " @ ({0:F3}, {1:F3}, {2:F3})",
                                    o.mid.Value.X, o.mid.Value.Y, o.mid.Value.Z)
                    : "";
                RhinoApp.WriteLine(string.Format(
                    Lang.T("  開いたまま: 裸のエッジ {0} 本{1}", "  still open: {0} naked edges{1}"), o.n, at));
                // The suggested multiple is gap / doctol x 1.2 plus 0.5, rounded and never below
                // 1: gap 0.03 with doctol 0.01 gives 3.6 + 0.5 = 4.1, shown as 4.
                RhinoApp.WriteLine(string.Format(
                    Lang.T("    すき間 最大 {0}（MaxTolerance を {1} 以上にすれば縫える見込み）",
                           "    widest gap {0} (MaxTolerance {1} or more should stitch it)"),
                    G(o.gap, 4), Math.Max(1.0, o.gap / doctol * 1.2 + 0.5).ToString("F0", CultureInfo.InvariantCulture)));
            }
            if (opens.Count > 0)
                RhinoApp.WriteLine(string.Format(Lang.T("  開いた所の印 -> {0}", "  open edges marked on {0}"), LayerName));
            foreach (Guid id in keep) doc.Objects.Select(id, true);
            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Significant digits in the invariant culture, so the report reads the same under any
        /// regional setting.
        /// </summary>
        private static string G(double v, int digits)
            { return v.ToString("G" + digits.ToString(), CultureInfo.InvariantCulture); }

        // Polysurfaces, extrusions and surfaces as a Brep.
        private static Brep ToBrep(GeometryBase g)
        {
            // A copy, so nothing done below alters the object still in the document.
            Brep b = g as Brep;
            if (b != null) return b.DuplicateBrep();
            Extrusion e = g as Extrusion;
            if (e != null) return e.ToBrep(true);
            Surface sf = g as Surface;
            if (sf != null) return Brep.CreateFromSurface(sf);
            return null;
        }

        private static int NakedCount(Brep b)
        {
            return b.Edges.Count(e => e.Valence == EdgeAdjacency.Naked);
        }

        /// <summary>
        /// The largest edge tolerance, or 0 for a Brep without edges.
        /// </summary>
        private static double MaxEdgeTol(Brep b)
        {
            double m = 0;
            foreach (BrepEdge e in b.Edges) if (e.Tolerance > m) m = e.Tolerance;
            return m;
        }

        // Split every face off as its own brep and join them again; only a
        // single joined result counts.
        private static Brep RejoinFaces(Brep b, double t)
        {
            var faces = new List<Brep>();
            for (int i = 0; i < b.Faces.Count; i++)
                faces.Add(b.Faces[i].DuplicateFace(false));
            // Joining all faces afresh at width t can close seams that JoinNakedEdges left;
            // several pieces or a failed join give null.
            Brep[] j = Brep.JoinBreps(faces, t);
            return (j != null && j.Length == 1) ? j[0] : null;
        }

        private static Curve[] NakedLoops(Brep b, double t)
        {
            // Outer and inner naked edges are both taken and joined into loops at t; no edges or a
            // failed join yields an empty array, so callers can loop without checks.
            Curve[] edges = b.DuplicateNakedEdgeCurves(true, true);
            if (edges == null || edges.Length == 0) return new Curve[0];
            return Curve.JoinCurves(edges, t) ?? new Curve[0];
        }

        // Fill one open loop. Planar loops get a planar face, two to four
        // segments an edge surface, the rest a patch.
        private static Brep PatchFor(Curve loop, double t)
        {
            Plane dummy;
            // A planar loop gets a planar face only when exactly one Brep comes back; otherwise it
            // falls through to the next method.
            if (loop.TryGetPlane(out dummy, t))
            {
                Brep[] b = Brep.CreatePlanarBreps(loop, t);
                if (b != null && b.Length == 1) return b[0];
            }
            // Loops of two to four segments get an edge surface; more segments, or a failed edge
            // surface, end in a patch.
            Curve[] segs = loop.DuplicateSegments();
            if (segs != null && segs.Length >= 2 && segs.Length <= 4)
            {
                Brep patch = Brep.CreateEdgeSurface(segs);
                if (patch != null) return patch;
            }
            bool[] complete = { true, true, true, true };
            return Brep.CreatePatch(new GeometryBase[] { loop }, null, 10, 10, true, false,
                                    loop.GetLength() / 100.0, 1.0, 1.0, complete, t);
        }

        // A closed shell whose volume is next to nothing for its area is a
        // flat slab, not a solid.
        private static bool IsFlat(Brep shell, double tol)
        {
            // A shell that is not solid is never called flat.
            if (!shell.IsSolid) return false;
            VolumeMassProperties v = VolumeMassProperties.Compute(shell);
            AreaMassProperties a = AreaMassProperties.Compute(shell);
            // If mass properties cannot be computed, the shell is treated as flat, so it cannot
            // count as closed.
            if (v == null || a == null) return true;
            // For a slab of thickness h over face area S, the volume is S x h and the total area
            // about 2S, so the test becomes h < tol: shells thinner than the tolerance are
            // rejected.
            return Math.Abs(v.Volume) < a.Area * 0.5 * tol;
        }

        // The connected pieces of a brep, or the brep itself.
        private static Brep[] Shells(Brep b)
        {
            // GetConnectedComponents returning null or nothing falls back to the whole brep as one
            // shell.
            Brep[] cs = b.GetConnectedComponents();
            return (cs == null || cs.Length == 0) ? new Brep[] { b } : cs;
        }

        private static bool HasFlat(Brep b, double tol)
        {
            return Shells(b).Any(s => IsFlat(s, tol));
        }

        /// <summary>
        /// The closed test every stage uses: solid, and no connected piece flat.
        /// </summary>
        private static bool IsClosed(Brep b, double tol)
        {
            return b.IsSolid && !HasFlat(b, tol);
        }

        // How far apart the two edges are at their worst, judged from one
        // side.
        private static double OneWay(Curve c, Curve f)
        {
            // Five samples at 0, 1/4, 1/2, 3/4 and 1 of c's domain are projected onto f and the
            // largest distance is kept; a sample whose projection fails is skipped.
            double w = 0;
            const int n = 5;
            for (int i = 0; i < n; i++)
            {
                Point3d p = c.PointAt(c.Domain.ParameterAt(i / (double)(n - 1)));
                double t;
                if (f.ClosestPoint(p, out t))
                    w = Math.Max(w, p.DistanceTo(f.PointAt(t)));
            }
            return w;
        }

        // The widest gap to bridge: for each naked edge the nearest other
        // naked edge that lies within PairRatio of the shorter length, and
        // the largest of those distances.
        private static double GapNeeded(Brep b, Action tick)
        {
            // Each naked edge is duplicated as a curve and its length cached, since the pair loop
            // below reads every length many times.
            List<Curve> ne = b.Edges.Where(e => e.Valence == EdgeAdjacency.Naked)
                              .Select(e => e.DuplicateCurve()).ToList();
            List<double> len = ne.Select(c => c.GetLength()).ToList();
            double w = 0;
            for (int i = 0; i < ne.Count; i++)
            {
                if (tick != null) tick();
                // best stays -1 when no other edge is near enough, so an edge with no partner adds
                // nothing; with no pairs at all the result is 0.
                double best = -1;
                for (int k = 0; k < ne.Count; k++)
                {
                    if (k == i) continue;
                    // The shorter edge is sampled against the longer, so a short edge lying along
                    // part of a long one measures near zero instead of the long edge's overhang.
                    double d = len[i] <= len[k] ? OneWay(ne[i], ne[k]) : OneWay(ne[k], ne[i]);
                    // Example: edges 4 and 10 long that are 0.5 apart qualify (0.5 < 0.8) and
                    // become best if nearer than earlier partners; at 1.0 apart they do not.
                    if (d < PairRatio * Math.Min(len[i], len[k]) && (best < 0 || d < best)) best = d;
                }
                if (best > w) w = best;
            }
            return w;
        }

        // Roof every shell whose open loop is flat with a lid.
        private static Brep CapShells(Brep b, double t, double tol)
        {
            Brep[] shells = Shells(b);
            var kept = new List<Brep>();
            int capped = 0;
            foreach (Brep s in shells)
            {
                // Shells that are already solid are left alone; open ones get CapPlanarHoles at t.
                Brep c = s.IsSolid ? null : s.CapPlanarHoles(t);
                // A cap is kept only if it lowers that shell's naked count without turning it into
                // a flat slab.
                if (c != null && NakedCount(c) < NakedCount(s) && !IsFlat(c, tol)) { kept.Add(c); capped++; }
                else kept.Add(s);
            }
            // null when no shell changed, which Attempt reads as no progress.
            if (capped == 0) return null;
            // Several shells are merged, not joined, into one Brep.
            return kept.Count == 1 ? kept[0] : Brep.MergeBreps(kept, t);
        }

        // Remove faces without area that sit at tiny naked edges or are
        // invalid, then the naked micro edges, then repair.
        private static void Clean(Brep b, double tol, List<string> log)
        {
            // Candidates are faces touching a naked edge shorter than tol, plus invalid faces; the
            // set holds a face that touches several such edges only once.
            var bad = new HashSet<int>();
            foreach (BrepEdge e in b.Edges)
                if (e.Valence == EdgeAdjacency.Naked && e.GetLength() < tol)
                    foreach (int i in e.AdjacentFaces()) bad.Add(i);
            foreach (BrepFace f in b.Faces)
                if (!f.IsValid) bad.Add(f.FaceIndex);
            var zero = new List<int>();
            foreach (int i in bad)
            {
                AreaMassProperties a = AreaMassProperties.Compute(b.Faces[i], true, false, false, false);
                // Only candidates under tol squared in area, or whose area cannot be computed, are
                // removed: tol 0.01 means under 0.0001.
                if (a == null || a.Area < tol * tol) zero.Add(i);
            }
            // Removing from the highest index down keeps the remaining indexes in zero pointing at
            // the same faces.
            foreach (int i in zero.OrderByDescending(k => k)) b.Faces.RemoveAt(i);
            if (zero.Count > 0)
            {
                b.Compact();
                log.Add(string.Format(Lang.T("面積0の面を削除 {0} 枚", "removed {0} zero-area faces"), zero.Count));
            }
            // The micro edge pass and Repair run whether or not any faces were removed.
            int n = b.Edges.RemoveNakedMicroEdges(tol, true);
            if (n > 0) log.Add(string.Format(Lang.T("長さ0の裸エッジを削除 {0} 本", "removed {0} naked micro edges"), n));
            b.Repair(tol);
        }

        // Run the attempt; a closed result is repaired, compacted and flipped
        // if its volume points inward, and an invalid one does not count as
        // closed.
        private static Brep Solidify(Brep brep, double tol, double cap, bool allowPatch, List<string> log, Action tick, out bool ok)
        {
            Brep b = Attempt(brep, tol, cap, allowPatch, log, tick, out ok);
            // An open result is returned as it is; only closed ones are finished here.
            if (!ok) return b;
            b.Repair(tol);
            b.Compact();
            // A negative volume means the normals point inward, so the Brep is flipped.
            VolumeMassProperties v = VolumeMassProperties.Compute(b, true, false, false, false);
            if (v != null && v.Volume < 0) b.Flip();
            // An invalid closed Brep keeps its log line but is reported open, so RunCommand does
            // not put it into the document.
            if (!b.IsValid) { log.Add(Lang.T("閉じたが内部データが不正のため見送り", "closed but invalid, not used")); ok = false; }
            return b;
        }

        // Widths to try, none wider than the limit: the tolerance times 1, 2,
        // 5, 10, 20, 50 ... while below it, the limit itself to finish.
        private static List<double> Steps(double tol, double cap)
        {
            var steps = new List<double>();
            int i = 0;
            double[] m = { 1.0, 2.0, 5.0 };
            for (;;)
            {
                // The multiples run 1, 2, 5 per decade: i = 0 to 5 gives 1, 2, 5, 10, 20, 50.
                double w = m[i % 3] * Math.Pow(10, i / 3);
                // Example: tol 0.001 and cap 0.01 give 0.001, 0.002 and 0.005, then 0.01 stops the
                // loop and the cap is added once at the end; the tiny factor keeps a width equal
                // to the cap from being added twice.
                if (!(tol * w < cap * 0.999999999)) break;
                steps.Add(tol * w);
                i++;
            }
            steps.Add(cap);
            return steps;
        }

        private static Brep Attempt(Brep brep, double tol, double cap, bool allowPatch, List<string> log, Action tick, out bool ok)
        {
            // ok starts true so each early return below reports closed; the last line sets it from
            // IsClosed.
            ok = true;
            Brep b = brep.DuplicateBrep();
            // Clean edits in place, so it works on this copy and the caller's Brep stays as it was
            // for marking.
            Clean(b, tol, log);

            List<double> steps = Steps(tol, cap);
            foreach (double step in steps)
            {
                if (tick != null) tick();
                // Each width first stitches naked edges in place, then tries a full rejoin of all
                // faces; the rejoined Brep replaces b only if it has fewer naked edges.
                int j = b.JoinNakedEdges(step);
                if (j > 0) log.Add(string.Format(Lang.T("縫合 {0} 本 (許容差 {1})", "stitched {0} edges (tol {1})"), j, G(step, 6)));
                if (IsClosed(b, tol)) return b;
                Brep fresh = RejoinFaces(b, step);
                if (fresh != null && NakedCount(fresh) < NakedCount(b))
                {
                    b = fresh;
                    log.Add(string.Format(Lang.T("面を結合し直し (許容差 {0})", "re-joined faces (tol {0})"), G(step, 6)));
                    if (IsClosed(b, tol)) return b;
                }
            }

            // Holes that sit flat are closed with lids, each shell capped in
            // its own planes.
            foreach (double step in steps)
            {
                if (tick != null) tick();
                // Capping starts only after every width has failed to close the Brep, and runs
                // through the same widths again.
                Brep fresh = CapShells(b, step, tol);
                if (fresh != null && NakedCount(fresh) < NakedCount(b))
                {
                    b = fresh;
                    log.Add(string.Format(Lang.T("平らな穴にふた (許容差 {0})", "capped planar holes (tol {0})"), G(step, 6)));
                    if (IsClosed(b, tol)) return b;
                }
            }

            // Patching is the last stage and uses the full cap for the loops, the surfaces and the
            // join.
            if (allowPatch)
            {
                var pieces = new List<Brep>();
                foreach (Curve l in NakedLoops(b, cap))
                {
                    if (tick != null) tick();
                    // Open chains cannot bound a surface and are skipped.
                    if (!l.IsClosed) continue;
                    Brep p = PatchFor(l, cap);
                    if (p != null) pieces.Add(p);
                }
                if (pieces.Count > 0)
                {
                    var all = new List<Brep> { b };
                    all.AddRange(pieces);
                    Brep[] j = Brep.JoinBreps(all, cap);
                    // The patched join is kept only as one piece with fewer naked edges and no
                    // flat shell; otherwise b stays as it was.
                    if (j != null && j.Length == 1 && NakedCount(j[0]) < NakedCount(b) && !HasFlat(j[0], tol))
                    {
                        b = j[0];
                        log.Add(string.Format(Lang.T("穴に面を張る {0} 枚", "patched {0} holes"), pieces.Count));
                    }
                }
            }

            // A partly improved but still open b is returned as well, so the caller always gets
            // the furthest state reached.
            ok = IsClosed(b, tol);
            return b;
        }

        // Copy the naked edges onto the layer and put a dot with their count
        // at the average of their midpoints.
        private static Point3d? MarkOpen(RhinoDoc doc, Brep b, int layer)
        {
            ObjectAttributes a = AnalysisKit.Tagged(doc, layer, "Solidify");
            var mids = new List<Point3d>();
            foreach (BrepEdge e in b.Edges)
                if (e.Valence == EdgeAdjacency.Naked)
                {
                    doc.Objects.AddCurve(e.DuplicateCurve(), a);
                    mids.Add(e.PointAt(e.Domain.Mid));
                }
            // With no naked edges nothing is drawn, and null makes the report print no
            // coordinates.
            if (mids.Count == 0) return null;
            // The dot sits at the plain average of the edge midpoints, which may lie off the
            // object.
            Point3d c = new Point3d(mids.Average(p => p.X), mids.Average(p => p.Y), mids.Average(p => p.Z));
            doc.Objects.AddTextDot(new TextDot(string.Format(Lang.T("開いたまま {0}", "open {0}"), mids.Count), c), QuickOut.Attr(doc, layer));
            return c;
        }

        // Write a copy of what is still open to the temp folder; failures are
        // ignored.
        private static void Dump(RhinoDoc doc, Brep src, int i)
        {
            try
            {
                using (var f = new global::Rhino.FileIO.File3dm())
                {
                    // The file keeps the document's tolerance and units so the open Brep reopens
                    // at the same scale.
                    f.Settings.ModelAbsoluteTolerance = doc.ModelAbsoluteTolerance;
                    f.Settings.ModelUnitSystem = doc.ModelUnitSystem;
                    f.Objects.AddBrep(src);
                    // The name uses the object's position in this run, so a later run overwrites
                    // any file with the same index.
                    f.Write(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Solidify_open_" + i + ".3dm"), 8);
                }
            }
            catch (Exception) { }
        }
    }

    // The settings page.
    public sealed class SolidifyPage : SettingsPage
    {
        public override string Title { get { return T("Solidify 設定", "Solidify Settings"); } }
        private readonly Eto.Forms.CheckBox force = new Eto.Forms.CheckBox(), patch = new Eto.Forms.CheckBox();
        private NumberPick mult;

        /// <summary>
        /// Fill uses mult, which exists only after Create has run.
        /// </summary>
        protected override Eto.Forms.Control Create()
        {
            // Presets 2, 5, 10 and 100, bounded by the same SolidifySettings.Min and Max as the
            // command's MaxTolerance option.
            mult = Number(new double[] { 2.0, 5.0, 10.0, 100.0 }, new string[] { "2", "5", "10", "100" }, SolidifySettings.Min, SolidifySettings.Max, false, 70);
            var l = Body();
            l.Rows.Add(new Eto.Forms.TableRow(null,
                Check(force, T("許容差を無視して閉じる (Force)", "close whatever the gap (Force)"))));
            l.Rows.Add(new Eto.Forms.TableRow(null,
                (Eto.Forms.Control)Note(T("オブジェクトごとに、向かい合う裸エッジのいちばん広いすき間 x 1.2 まで上限を上げる",
                                 "per object, the cap rises to 1.2 x the widest gap between naked edges that face each other"))));
            l.Rows.Add(new Eto.Forms.TableRow(
                (Eto.Forms.Control)Caption(T("上限 (許容差の倍数)", "MaxTolerance (x tolerance)")), (Eto.Forms.Control)mult));
            l.Rows.Add(new Eto.Forms.TableRow(null,
                (Eto.Forms.Control)Note(T("許容差を 1, 2, 5, 10 ... 倍と上げながら縫う。Force が No のときはこれ以上は動かさない",
                                 "stitches at 1, 2, 5, 10 ... x the document tolerance up to this; with Force No nothing moves farther"))));
            l.Rows.Add(new Eto.Forms.TableRow(null,
                Check(patch, T("残った穴に面を張る (Patch)", "span the holes left with new surfaces (Patch)"))));
            return l;
        }

        protected override void Fill()
        {
            SolidifySettings s = SolidifySettings.Current;
            force.Checked = s.Force;
            mult.Value = s.MaxTolerance;
            patch.Checked = s.Patch;
        }

        /// <summary>
        /// Every change is saved at once, with MaxTolerance first held to 1 through 1000.
        /// </summary>
        protected override void Changed()
        {
            SolidifySettings s = SolidifySettings.Current;
            s.Force = force.Checked == true;
            s.MaxTolerance = Math.Max(1, Math.Min(1000.0, mult.Value));
            s.Patch = patch.Checked == true;
            s.Save();
        }

        protected override void Reset() { SolidifySettings.Current.Reset(); }
    }
}
