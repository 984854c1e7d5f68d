using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Shatter — cut ONE solid into pieces, for solids that don't split by
    /// themselves: a window smashed by a stone, ice breaking under load, a
    /// stalactite struck, a wall broken into blocks. The closed solid is cut
    /// again and again with planes (Brep.Trim at random positions) until it
    /// has the asked number of pieces; each plane takes a small random jitter
    /// so the pieces are NOT the cell-slabs of a regular grid.
    /// Give it an impact point and the cuts crowd around it — a burst break;
    /// leave it out and the pieces are as even as the cuts allow.
    /// </summary>
    [Guid("F9166E0D-ED70-4BCE-A829-94B1E22EF669")]
    public sealed class ShatterCommand : Command
    {
        public override string EnglishName => "Shatter";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;

            var set = ShatterSettings.Current;
            double tol = doc.ModelAbsoluteTolerance;

            // 1) One or more closed solids.
            var go = new GetObject();
            go.SetCommandPrompt(Lang.T("割るソリッドを選択", "Solids to shatter"));
            go.GeometryFilter = ObjectType.Brep | ObjectType.Extrusion;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            Picks.Keep(go);

            GetResult res;
            while (true)
            {
                go.ClearCommandOptions();
                // The option objects are rebuilt on every pass so they show the values saved after
                // the last option click.
                var nPieces = new OptionInteger(set.Pieces, 2, 500);
                var nSpread = new OptionDouble(set.Spread, 0, 1e12);
                var nSeed = new OptionInteger(set.Seed, 0, 99999);
                var bKeep = new OptionToggle(set.Keep, "No", "Yes");
                go.AddOptionInteger("Pieces", ref nPieces);
                int iCuts = go.AddOptionList("Cuts", ShatterSettings.CutKinds, set.Cuts);
                go.AddOptionDouble("Spread", ref nSpread, Lang.T("破片を離す距離 (0 = そのまま)", "push shards apart (0 = stay put)"));
                go.AddOptionInteger("Seed", ref nSeed);
                go.AddOptionToggle("Keep", ref bKeep);
                SettingsOption.Add(go);

                res = go.GetMultiple(1, 0);
                set.Pieces = nPieces.CurrentValue;
                set.Spread = nSpread.CurrentValue;
                set.Seed = nSeed.CurrentValue;
                set.Keep = bKeep.CurrentValue;
                // Values are read back before this check, so edits made while picking objects are
                // kept even when the loop ends.
                if (res != GetResult.Option) break;
                if (go.OptionIndex() == iCuts) set.Cuts = go.Option().CurrentListOptionIndex;
                set.Clean();
                set.Save();
                SettingsOption.Picked(go, EnglishName, mode);
                Picks.Option(go);
            }
            set.Clean();
            set.Save();
            if (res != GetResult.Object) { Picks.Release(go); return Result.Cancel; }

            var src = SolidKit.Solids("Shatter", go.Objects().Select(o => o.Object()).Where(o => o != null).Distinct())
                              .ToList();
            Picks.Release(go);
            if (src.Count == 0) return Result.Nothing;

            Point3d? toImpact;
            var getI = new GetPoint();
            getI.SetCommandPrompt(Lang.T("衝撃点 (Enter = 均等に割る)", "Impact point (Enter = an even break)"));
            getI.AcceptNothing(true);
            var rI = getI.Get();
            if      (rI == GetResult.Point) toImpact = getI.Point();
            else if (rI == GetResult.Nothing) toImpact = null;
            else return Result.Cancel;

            /* Breaking is cheap on boxes; at 500 pieces a real solid is heavy.
               Three ghosts keep the re-run snappy. The preview breaks with the
               SAME seed the commit uses, so what you see is what is made. */
            var ghosts = src.Take(3).Select(q => q.Item2.DuplicateBrep()).ToList();
            var preview = new
            {
                src = ghosts,
                big = Math.Max(SolidKit.Box(ghosts).Diagonal.Length, tol),
            };
            bool ok = LiveTune.Run(doc, mode, "Shatter", set,
                kn => kn
                    .Slider(Lang.T("破片の数", "Pieces"), 2, 500, true,
                        () => set.Pieces, x => set.Pieces = (int)Math.Round(x),
                        x => ((int)Math.Round(x)).ToString())
                    .Choice(Lang.T("割り方", "Cuts"), ShatterSettings.CutKinds,
                        () => set.Cuts, i => set.Cuts = i)
                    .Slider(Lang.T("飛び散り", "Spread"), 0, Math.Max(set.Spread, preview.big / 4), false,
                        () => set.Spread, x => set.Spread = x,
                        x => x.ToString("0.###"))
                    .Slider(Lang.T("シード", "Seed"), 0, Math.Max(999, set.Seed), false,
                        () => set.Seed, x => set.Seed = (int)Math.Round(x),
                        x => ((int)Math.Round(x)).ToString()),
                () =>
                {
                    // The preview job uses a cleaned copy of the settings, so the background work
                    // never reads settings the UI is changing.
                    var s = LiveTune.Copy(set);
                    s.Clean();
                    return new LiveJob(ct =>
                    {
                        var made = new List<GeometryBase>();
                        for (int i = 0; i < preview.src.Count; i++)
                        {
                            var parts = Break(preview.src[i].DuplicateBrep(), s, toImpact,
                                              new Random(s.Seed * 7919 + i), tol, null, ct);
                            if (parts == null)
                            { if (ct.IsCancellationRequested) return null; continue; }
                            // With no impact point, pieces are pushed out from the centre of their
                            // own solid.
                            var orgR = toImpact ?? SolidKit.Box(new[] { preview.src[i] }).Center;
                            foreach (var pb in parts)
                            {
                                if (s.Spread > 0)
                                {
                                    var dirS = pb.GetBoundingBox(true).Center - orgR;
                                    // Unitize fails for a piece centred exactly on the origin
                                    // point, and that piece stays where it is.
                                    if (dirS.Unitize()) pb.Translate(dirS * s.Spread);
                                }
                                made.Add(pb);
                            }
                        }
                        return made;
                    });
                },
                set.Keep ? null : src.Take(3).Select(q => q.Item1.Id));
            if (!ok) return Result.Cancel;
            set.Clean();
            set.Save();

            var newBreps = new List<Brep>[src.Count];
            bool bCan = false;
            // The bar advances every cut that makes a piece, and ticks (without
            // moving) on every pass.
            using (var prog = Progress.Start("Shatter",
                        src.Count * Math.Max(1, set.Pieces), true))
            {
                for (int i = 0; i < src.Count && !prog.Cancelled; i++)
                    newBreps[i] = Break(src[i].Item2, set, toImpact,
                                        new Random(set.Seed * 7919 + i), tol, prog);
                bCan = prog.Cancelled;
            }
            if (bCan) return Progress.CancelResult("Shatter");

            var added = new List<Guid>();
            int nDone = 0, nFail = 0, nShort = 0;
            doc.Objects.UnselectAll();
            // Redraw is turned off during the adds to avoid a screen refresh for every shard. The
            // finally block turns it back on even if something throws.
            doc.Views.RedrawEnabled = false;
            try
            {
            for (int i = 0; i < src.Count; i++)
            {
                var (obj, _) = src[i];
                var pieces = newBreps[i];
                // Fewer than two pieces means the solid was not split, so the original is left as
                // it was.
                if (pieces == null || pieces.Count < 2)
                    { nFail++; continue; }      // too small a thing to cut a 2nd piece from
                if (pieces.Count < set.Pieces) nShort++;

                // Blow the pieces apart so none of them covers the one behind.
                // Without this the user has to pick each piece just to find it.
                if (set.Spread > 0)
                {
                    var org = toImpact ?? SolidKit.Box(new[] { src[i].Item2 }).Center;
                    foreach (var pb in pieces)
                    {
                        var dir = pb.GetBoundingBox(true).Center - org;
                        if (dir.Unitize()) pb.Translate(dir * set.Spread);
                    }
                }

                /* Copy this solid's own look onto all of its pieces — one colour
                   and layer for every shard instead of five, and none of the
                   layer colour they would have fallen back to. */
                var srcAttr = obj.Attributes.Duplicate();
                int idFirst = added.Count;
                foreach (var pb in pieces)
                {
                    var nid = doc.Objects.AddBrep(pb, srcAttr);
                    if (nid != Guid.Empty) added.Add(nid);
                }
                nDone += added.Count - idFirst;
                // The original is deleted only after at least one piece was added, so a failed add
                // never loses the solid.
                if (!set.Keep && added.Count > idFirst) doc.Objects.Delete(obj, true);
            }
            }
            finally { doc.Views.RedrawEnabled = true; }

            RhinoApp.WriteLine(string.Format(Lang.T("Shatter: ソリッド {0} 個を破片 {1} 個に{2}{3}", "Shatter: {0} solid(s) into {1} shards{2}{3}"),
                src.Count - nFail, nDone,
                nShort > 0 ? string.Format(Lang.T("、{0} 個は {1} 個に届かず", ", {0} stopped short of {1}"), nShort, set.Pieces) : "",
                nFail > 0 ? string.Format(Lang.T("、{0} 個は切れない", ", {0} would not cut"), nFail) : ""));
            return SolidKit.Done(doc, added);
        }

        // ------------------------------------------------------------------
        // the breaking
        // ------------------------------------------------------------------

        /// <summary>
        /// Split ONE closed solid into up to <paramref name="set"/>.Pieces
        /// pieces by cutting the pieces again and again with jittered planes.
        /// The piece to cut next is picked by its volume and, when an impact
        /// point was given, by how close it sits to the hit. Returns null when
        /// the solid won't break at all, or when the run was cancelled.
        /// </summary>
        private static List<Brep> Break(Brep brep, ShatterSettings set,
                                        Point3d? impact, Random rnd, double tol,
                                        Progress prog,
                                        System.Threading.CancellationToken ct = default)
        {
            double size = SolidKit.Box(new[] { brep }).Diagonal.Length;
            var parts = new List<(Brep b, double vol, BoundingBox box)>
            {
                (brep, Volume(brep), brep.GetBoundingBox(true)),
            };

            int guard = 0;
            // The pass limit is 12 tries per asked piece plus 20. Pieces = 8 allows 116 passes, so
            // a solid whose cuts keep failing ends short instead of looping forever. Failed cuts
            // count against it and successful ones do not.
            while (parts.Count < set.Pieces && guard < 12 * set.Pieces + 20)
            {
                // One cut is a few hundred milliseconds for a real part, and a
                // full run is one per piece — so ask for an abort at the top of
                // every pass rather than only when a cut succeeds.
                prog?.Step(0);
                if (prog?.Cancelled == true || ct.IsCancellationRequested) return null;

                // Which piece to bite next: the bigger it is, and — when an
                // impact point was given — the closer it sits to the hit.
                var w = parts.Select(p =>
                {
                    double f = 1;
                    if (impact != null)
                    {
                        // Distance is divided by the whole solid's diagonal so the weight does not
                        // depend on model units. The 0.05 keeps a piece centred on the hit finite.
                        // At d = 0 the factor is 20, at d = 0.5 it is about 3.3 and at d = 1 it is
                        // about 0.95.
                        double d = p.box.Center.DistanceTo(impact.Value) / size;
                        f = 1.0 / (0.05 + d * d);
                    }
                    return p.vol * f;
                }).ToArray();
                double wSum = w.Sum();
                // This is a roulette pick over the weights. If rounding leaves pick above zero
                // after every earlier entry, the loop stops at the last index, so ti is always a
                // valid entry.
                double pick = rnd.NextDouble() * wSum;
                int ti = 0;
                for (; ti < w.Length - 1; ti++)
                {
                    pick -= w[ti];
                    if (pick <= 0) break;
                }

                var (tb, tVol, tBox) = parts[ti];

                // Cut THROUGH the piece, near its middle.
                var onP = tBox.Center + new Vector3d(Jit(rnd) * (tBox.Max.X - tBox.Min.X),
                                                     Jit(rnd) * (tBox.Max.Y - tBox.Min.Y),
                                                     Jit(rnd) * (tBox.Max.Z - tBox.Min.Z));
                Vector3d nrm;
                // Cuts = 1 is the second CutKinds entry. A normal with zero Z gives a plane that
                // stands vertical.
                if (set.Cuts == 1)                        // vertical planes only
                {
                    double an = rnd.NextDouble() * 2 * Math.PI;
                    nrm = new Vector3d(Math.Cos(an), Math.Sin(an), 0);
                }
                else                                      // any orientation
                {
                    // A uniform z in [-1, 1] with a uniform angle spreads the normals evenly over
                    // the sphere. Picking three random components instead would crowd the normals
                    // toward the cube's corners.
                    double z = 2 * rnd.NextDouble() - 1, an = rnd.NextDouble() * 2 * Math.PI;
                    double r = Math.Sqrt(1 - z * z);
                    nrm = new Vector3d(r * Math.Cos(an), r * Math.Sin(an), z);
                }
                var halves = Cut(tb, tVol, new Plane(onP, nrm), tol);
                // A rejected cut leaves parts unchanged and only uses up the pass limit. The same
                // piece may be picked again with a new plane.
                if (halves == null) { guard++; continue; }

                // Progress only advances when a piece is gained, matching the total of Pieces
                // steps per solid set up by the caller.
                prog?.Step(1);
                parts.RemoveAt(ti);
                foreach (var h in halves)
                    parts.Add((h, Volume(h), h.GetBoundingBox(true)));
            }

            /* No cut took: the solid did not break. */
            return parts.Count <= 1 ? null : parts.Select(p => p.b).ToList();
        }

        /// <summary>A jitter of ±25% of a piece's size, so cuts stay off the grid.</summary>
        private static double Jit(Random rnd)
            => (rnd.NextDouble() - 0.5) * 0.50;

        /// <summary>
        /// Cut a sealed solid along a plane into its two halves. Each half is
        /// recapped and checked against the volume it was cut from — Trim hands
        /// back nothing for a half, and a half that misses the back of the plane
        /// by less than the tolerance comes back open and light on volume.
        /// Returns null when the plane left a piece that is missing or anything
        /// less than a real solid.
        /// </summary>
        private static List<Brep> Cut(Brep b, double whole, Plane pl, double tol)
        {
            try
            {
                var behind = new Plane(pl.Origin, -pl.Normal);
                // The plane is trimmed from both sides to get the two halves. If either side
                // returns nothing, the plane missed the solid or only grazed it, and the cut is
                // dropped.
                var fwd = b.Trim(pl, tol) ?? new Brep[0];
                var rev = b.Trim(behind, tol) ?? new Brep[0];
                if (fwd.Length == 0 || rev.Length == 0) return null;

                var all = new List<Brep>();
                double vSum = 0;
                foreach (var h in fwd.Concat(rev))
                {
                    var c = h.CapPlanarHoles(tol);
                    if (c == null || !c.IsSolid) return null;
                    // The halves are flipped so they point outward. This keeps the added pieces
                    // correctly oriented for later solid operations.
                    if (c.SolidOrientation == BrepSolidOrientation.Inward) c.Flip();
                    double hv = Volume(c);
                    // The negated comparison also rejects a NaN volume. A sliver under 0.01% of
                    // the source volume ends the whole cut rather than being kept as a shard.
                    if (!(hv > whole * 0.0001)) return null;
                    vSum += hv;
                    all.Add(c);
                }
                // The halves must add up to the whole (within 1%), otherwise
                // the cut is rejected.
                return Math.Abs(vSum - whole) <= whole * 0.01 ? all : null;
            }
            catch (Exception) { return null; }
        }

        private static double Volume(Brep b)
        {
            try
            {
                var vm = VolumeMassProperties.Compute(b, true, false, false, false);
                // Volume returns 0 on failure. A piece with no volume has no weight, so it is
                // never chosen for cutting unless every weight is 0.
                return vm == null ? 0 : Math.Abs(vm.Volume);
            }
            catch (Exception) { return 0; }
        }
    }
}
