/*
 * Cuts small random chips into the sharp edges of closed solids by subtracting small rotated
 * tetrahedra or wedge prisms placed along each creased edge. The command selects objects and keeps
 * only closed Breps or extrusions. It then runs an option prompt and saves the shared settings
 * object `set`, which the prompt, the live sliders and the final pass all read and write.
 * LiveTune.Run shows a preview built from duplicated solids. The final pass uses a seeded Random
 * and visits solids sorted by their bounding-box centres, so the same seed gives the same chips.
 * Only after every boolean has finished are results written to the document.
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

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// 欠け: ソリッドの角に小さな欠けを加える。
    /// </summary>
    [System.Runtime.InteropServices.Guid("c71f5a2e-9d84-4e36-b1a0-6e8c3f2d7b95")]
    public sealed class ChipCommand : Command
    {
        public override string EnglishName => "Chip";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // When Trial.Allow returns false the command cancels before showing any prompt.
            if (!Trial.Allow(doc)) return Result.Cancel;
            var set = ChipSettings.Current;
            // tol sets the minimum size and the boolean tolerance, and ang decides which edges
            // count as sharp.
            double tol = doc.ModelAbsoluteTolerance, ang = doc.ModelAngleToleranceRadians;

            var go = new GetObject();
            go.SetCommandPrompt(Lang.T("欠けを入れるソリッドを選択",
                                        "Solids to chip"));
            // Surface objects can be picked, but they only pass the later IsSolid check if they
            // are closed.
            go.GeometryFilter = ObjectType.Surface
                              | ObjectType.Brep | ObjectType.Extrusion;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.GroupSelect = true;

            Picks.Keep(go);
            GetResult res;
            while (true)
            {
                go.ClearCommandOptions();
                SettingsOption.Add(go);
                // The selection needs at least one object and has no upper limit; each option
                // click loops back and rebuilds the options.
                res = go.GetMultiple(1, 0);
                if (res != GetResult.Option) break;
                SettingsOption.Picked(go, EnglishName, mode);
                Picks.Option(go);
            }
            // Picks.Release runs on both the cancel path and the success path, pairing with
            // Picks.Keep.
            if (res != GetResult.Object) { Picks.Release(go); return Result.Cancel; }
            Picks.Release(go);

            var sel = go.Objects().Select(o => o.Object()).Where(o => o != null).ToArray();
            var srcs = new List<(RhinoObject obj, Brep brep)>();
            int skipped = 0;
            foreach (var obj in sel)
            {
                // Extrusions are converted to a Brep; any other geometry gives null and is counted
                // as skipped.
                var b = obj.Geometry as Brep
                     ?? (obj.Geometry as Extrusion)?.ToBrep();
                if (b != null && b.IsSolid) srcs.Add((obj, b));
                else skipped++;
            }
            if (skipped > 0) RhinoApp.WriteLine(Lang.T(
                "Chip: 開いたオブジェクト {0} 個をスキップ (閉じたソリッドのみ)",
                "Chip: {0} open object(s) skipped (closed solids only)"), skipped);
            if (srcs.Count == 0) return Result.Nothing;

            var box = BoundingBox.Empty;
            foreach (var s in srcs) box.Union(s.brep.GetBoundingBox(true));
            // A stored Size of zero or less falls back to 2% of the combined bounding-box
            // diagonal, e.g. a diagonal of 150 gives 3.
            double autoSize = set.Size > 0
                ? set.Size
                : 0.02 * box.Diagonal.Length;

            var oSize = new OptionDouble(autoSize, true, tol);
            var oVar = new OptionDouble(set.Variation, 0, 100);
            var oCnt = new OptionInteger(set.Count, 1, ChipSettings.MaxCount);
            var oSeed = new OptionInteger(set.Seed, 0, int.MaxValue);
            var oKeep = new OptionToggle(set.Keep, "No", "Yes");
            GetResult r;
            while (true)
            {
                var gop = new GetOption();
                gop.SetCommandPrompt(Lang.T("Chip のオプション (Enter = 実行)",
                                            "Chip options (Enter = go)"));
                gop.AcceptNothing(true);
                gop.AddOptionDouble("Size", ref oSize);
                gop.AddOptionDouble("Variation", ref oVar);
                gop.AddOptionInteger("Count", ref oCnt);
                gop.AddOptionInteger("Seed", ref oSeed);
                gop.AddOptionToggle("Keep", ref oKeep);
                SettingsOption.Add(gop);
                r = gop.Get();
                // After a successful settings pick, the option values are reloaded from set; any
                // other option just loops, and a non-option result ends the loop.
                if (r == GetResult.Option && SettingsOption.Picked(gop, EnglishName, mode))
                {
                    oSize.CurrentValue = set.Size > 0
                        ? set.Size
                        : 0.02 * box.Diagonal.Length;
                    oVar.CurrentValue = set.Variation;
                    oCnt.CurrentValue = set.Count;
                    oSeed.CurrentValue = set.Seed;
                    oKeep.CurrentValue = set.Keep;
                }
                else if (r != GetResult.Option) break;
            }
            // Only Enter (Nothing) goes on; Escape or any other result cancels without saving.
            if (r != GetResult.Nothing) return Result.Cancel;
            set.Size = oSize.CurrentValue;
            set.Variation = oVar.CurrentValue;
            set.Count = oCnt.CurrentValue;
            set.Seed = oSeed.CurrentValue;
            set.Keep = oKeep.CurrentValue;
            set.Save();

            // The preview works on duplicates, so the document's Breps are never handed to the
            // job.
            var originals = srcs.Select(q => q.brep.DuplicateBrep()).ToList();
            // d0 has tol as its floor, and the size slider spans a factor of ten either way, e.g.
            // d0 = 2 gives 0.2 to 20.
            double d0 = Math.Max(set.Size, tol);
            if (!LiveTune.Run(doc, mode, EnglishName, set, kn => kn
                    .Slider(Lang.T("大きさ", "Size"), d0 / 10.0, d0 * 10.0, true,
                        () => set.Size, x => set.Size = x, x => x.ToString("0.###"))
                    .Slider(Lang.T("ばらつき ±%", "Variation ±%"), 0, 100, false,
                        () => set.Variation, x => set.Variation = x,
                        x => x.ToString("0"))
                    .Slider(Lang.T("辺ごとの数", "Count per edge"), 1, Math.Min(ChipSettings.MaxCount, 20), false,
                        () => set.Count, x => set.Count = (int)Math.Round(x),
                        x => ((int)Math.Round(x)).ToString())
                    .Slider(Lang.T("シード", "Seed"), 0, Math.Max(999, set.Seed), false,
                        () => set.Seed, x => set.Seed = (int)Math.Round(x),
                        x => ((int)Math.Round(x)).ToString()),
                () =>
                {
                    // The job reads s, taken from set when the job is built, and uses the same
                    // centre ordering as the final pass.
                    var s = LiveTune.Copy(set);
                    var ordered = originals.OrderBy(b => Center(b).X)
                                           .ThenBy(b => Center(b).Y)
                                           .ThenBy(b => Center(b).Z).ToList();
                    return new LiveJob(ct =>
                    {
                        // In the preview a seed of 0 is treated as 1, while the final pass draws a
                        // fresh seed for 0, so the two can differ.
                        var rnd = new Random(s.Seed == 0 ? 1 : s.Seed);
                        var res = new List<GeometryBase>();
                        foreach (var b in ordered)
                        {
                            if (ct.IsCancellationRequested) break;
                            var cutters = Cutters(b, s, rnd, ang);
                            Brep[] next = null;
                            // The boolean is only tried for at most four solids; otherwise, or on
                            // failure or an empty result, the solid is shown with its raw cutters.
                            if (ordered.Count <= 4 && cutters.Count > 0)
                                try { next = Brep.CreateBooleanDifference(
                                    new[] { b }, cutters, tol); }
                                catch (Exception) { next = null; }
                            if (next != null && next.Length > 0)
                                res.AddRange(next);
                            else { res.Add(b); res.AddRange(cutters); }
                        }
                        return res;
                    });
                },
                !set.Keep ? srcs.Select(s => s.obj.Id) : null)) return Result.Cancel;
            set.Save();

            // A seed of 0 means a new random seed, which is reported at the end so it can be
            // entered again.
            int seed = set.Seed == 0 ? new Random().Next(1, int.MaxValue) : set.Seed;
            var rng = new Random(seed);
            // Sorting by centre X, then Y, then Z makes rng draws independent of selection order.
            srcs = srcs.OrderBy(s => Center(s.brep).X)
                       .ThenBy(s => Center(s.brep).Y)
                       .ThenBy(s => Center(s.brep).Z).ToList();

            int nOk = 0, nChips = 0, nThin = 0;
            var failedObjs = new List<RhinoObject>();
            var done = new List<(RhinoObject obj, Brep[] pieces, int chipCount)>();
            bool cancel = false;
            using (var prog = Progress.Start(EnglishName, srcs.Count, cancellable: true))
            {
                foreach (var (obj, brep) in srcs)
                {
                    prog.Step();
                    if (prog.Cancelled) { cancel = true; break; }
                    // An empty cutter list, for example on a solid with no sharp edges, counts as
                    // a failure.
                    var cutters = Cutters(brep, set, rng, ang);
                    if (cutters.Count == 0) { failedObjs.Add(obj); continue; }

                    Brep[] pieces = null;
                    int used = cutters.Count;
                    var src = brep.DuplicateBrep();
                    // The difference is retried with every cutter, then every second, then every
                    // fourth; e.g. ten cutters give 10, then 5 (indices 0,2,4,6,8), then 3
                    // (0,4,8). Success after the first try counts toward nThin.
                    foreach (int div in new[] { 1, 2, 4 })
                    {
                        prog.Step(0);
                        var use = cutters.Where((c, i) => i % div == 0).ToList();
                        // When Await returns false the whole command stops, while a boolean
                        // exception only yields null and moves to the next divisor.
                        if (!prog.Await(ct =>
                        { try { return Brep.CreateBooleanDifference(
                            new[] { src }, use, tol); }
                          catch (Exception) { return null; } }, out pieces))
                        { cancel = true; break; }
                        if (pieces != null && pieces.Length > 0)
                        { used = use.Count; if (div > 1) nThin++; break; }
                        pieces = null;
                    }
                    if (cancel) break;
                    if (pieces == null) failedObjs.Add(obj);
                    else done.Add((obj, pieces, used));
                }
            }
            // Cancelling returns before any document change, because results are only collected in
            // done.
            if (cancel) return Progress.CancelResult(EnglishName);

            doc.Objects.UnselectAll();
            foreach (var (obj, pieces, chipCount) in done)
            {
                var attr = obj.Attributes.Duplicate();
                // One piece without Keep replaces the object in place. Otherwise the pieces are
                // added with the copied attributes, and the original is deleted unless Keep is
                // set.
                if (!set.Keep && pieces.Length == 1)
                    doc.Objects.Replace(obj.Id, pieces[0]);
                else
                {
                    foreach (var b in pieces) doc.Objects.AddBrep(b, attr);
                    if (!set.Keep) doc.Objects.Delete(obj, true);
                }
                nOk++; nChips += chipCount;
            }
            // Failed objects stay selected after UnselectAll so they are easy to find.
            foreach (var obj in failedObjs)
                obj.Select(true);
            doc.Views.Redraw();
            RhinoApp.WriteLine(string.Format(Lang.T(
                    "Chip: ソリッド {0} 個、欠け {1} 個、シード {2}{3}{4}",
                    "Chip: {0} solid(s), {1} chip(s), seed {2}{3}{4}"),
                    nOk, nChips, seed,
                    nThin > 0 ? string.Format(Lang.T(
                        "、{0} 個は欠けが少なめ", ", {0} with fewer chips"), nThin) : "",
                    failedObjs.Count > 0 ? string.Format(Lang.T(
                        "、{0} 個は失敗 (そのまま選択)",
                        ", {0} failed (left as is, selected)"), failedObjs.Count) : ""));
            // The command succeeds if at least one solid was chipped.
            return nOk > 0 ? Result.Success : Result.Failure;
        }

        /// <summary>
        /// Centre of the tight bounding box, used as the sort key; it is recomputed on every
        /// comparison.
        /// </summary>
        private static Point3d Center(Brep b) => b.GetBoundingBox(true).Center;

        /// <summary>鋭い辺に沿って欠け用のカッターを作る (外向き)。</summary>
        private static List<Brep> Cutters(Brep brep, ChipSettings set, Random rnd,
                                          double ang)
        {
            // Naked and non-manifold edges are skipped, as are interior edges that are smooth
            // within ang; each remaining edge gets Count cutters at random positions. Every draw
            // comes from rnd in edge order, so the result depends on the seed and on the edge
            // order.
            var list = new List<Brep>();
            double jit = set.Variation / 100.0;
            foreach (var edge in brep.Edges)
            {
                if (edge.Valence != EdgeAdjacency.Interior
                    || edge.IsSmoothManifoldEdge(ang)) continue;
                double len = edge.GetLength();
                if (len <= 0) continue;
                for (int i = 0; i < set.Count; i++)
                {
                    // The size is jittered by up to ±Variation%, e.g. Size 2, Variation 25 and a
                    // draw of 0.9 give 2 × (1 + 0.25 × 0.8) = 2.4; it is then capped at half the
                    // edge length, so an edge of 3 caps it at 1.5.
                    double size = set.Size * (1 + jit * (2 * rnd.NextDouble() - 1));
                    if (size > 0.5 * len) size = 0.5 * len;
                    // If the parameter lookup fails this cutter is dropped, but its random draws
                    // are already spent.
                    if (!edge.NormalizedLengthParameter(rnd.NextDouble(), out double t))
                        continue;
                    var c = edge.PointAt(t);
                    Mesh m = rnd.NextDouble() < 0.5 ? Wedge(size) : Tetra(size);
                    // A uniform a in [-1,1] and a uniform angle phi give a unit axis spread evenly
                    // over the sphere; z is the radius of the circle at height a.
                    double a = 2 * rnd.NextDouble() - 1;
                    double phi = 2 * Math.PI * rnd.NextDouble();
                    double z = Math.Sqrt(Math.Max(0, 1 - a * a));
                    var axis = new Vector3d(z * Math.Cos(phi), z * Math.Sin(phi), a);
                    // The rotation is about the origin, where the mesh is centred, before the mesh
                    // is moved onto the edge point.
                    m.Transform(Transform.Rotation(2 * Math.PI * rnd.NextDouble(),
                                                   axis, Point3d.Origin));
                    m.Translate(new Vector3d(c));
                    // Only closed results are kept, and inward-facing ones are flipped so each
                    // cutter encloses its own volume for the difference.
                    var cb = Brep.CreateFromMesh(m, true);
                    if (cb != null && cb.IsSolid)
                    {
                        if (cb.SolidOrientation == BrepSolidOrientation.Inward)
                            cb.Flip();
                        list.Add(cb);
                    }
                }
            }
            return list;
        }

        private static Mesh Tetra(double s)
        {
            // The vertices are alternate corners of a cube with half-side a, so each edge is 2√2·a
            // = s; e.g. s = 1 gives a ≈ 0.354.
            double a = s / (2 * Math.Sqrt(2));
            var m = new Mesh
            {
                Vertices = { { a, a, a }, { a, -a, -a }, { -a, a, -a },
                             { -a, -a, a } }
            };
            // Each face is wound so its normal points away from the centre; Cutters corrects the
            // orientation after conversion anyway.
            m.Faces.AddFace(0, 1, 2);
            m.Faces.AddFace(0, 3, 1);
            m.Faces.AddFace(0, 2, 3);
            m.Faces.AddFace(1, 3, 2);
            m.Normals.ComputeNormals();
            return m;
        }

        private static Mesh Wedge(double s)
        {
            // The prism has a triangular base 2r wide at y = -r with its apex at y = r, and it is
            // 2h tall; e.g. s = 1 gives a 1 × 1 base and a height of 1.2.
            double r = 0.5 * s, h = 0.6 * s;
            var m = new Mesh
            {
                Vertices =
                {
                    { -r, -r, -h }, { r, -r, -h }, { 0.0, r, -h },
                    { -r, -r, h }, { r, -r, h }, { 0.0, r, h }
                }
            };
            // The mesh is built from two triangular caps and three quad sides, which together
            // close the prism.
            m.Faces.AddFace(0, 2, 1);
            m.Faces.AddFace(3, 4, 5);
            m.Faces.AddFace(0, 1, 4, 3);
            m.Faces.AddFace(1, 2, 5, 4);
            m.Faces.AddFace(2, 0, 3, 5);
            m.Normals.ComputeNormals();
            return m;
        }
    }
}
