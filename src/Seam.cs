/*
 * SeamSettings holds the Extend distance and the output kind. It is loaded once, cleaned, and
 * shared through Current, which the command edits and saves whenever an option is changed.
 * SeamCommand turns each picked face into an untrimmed copy of its underlying surface and
 * intersects every pair, except two faces taken from the same Brep. When Extend is 0, a pair that
 * misses is tried again with extended copies. Meet filters pairs by overlapping bounding boxes
 * before the surface-surface intersection, and Extended grows a surface past its edges. The
 * resulting pieces are joined and added as curves or polylines, then selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvitix.Kit;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Command = Rhino.Commands.Command;

namespace Obvitix.Tools.Rhino
{
    /// <summary>What "Seam" remembered last.</summary>
    public sealed class SeamSettings
    {
        /// <summary>
        /// This is the name under which Store loads and saves these settings.
        /// </summary>
        const string File = "seam";

        /// <summary>
        /// This cache is filled on the first read of Current and then reused.
        /// </summary>
        static SeamSettings current;

        /// <summary>
        /// How far each surface is extended before intersecting. 0 extends only the pairs that
        /// missed, by a quarter of the picked surfaces' size.
        /// </summary>
        public double Extend { get; set; }

        /// <summary>"curve" keeps each bend exact; "polyline" bakes it to the model's tolerance.</summary>
        public string Output { get; set; } = "curve";

        /// <summary>
        /// Outputs and OutputNames are parallel: an index in one matches the same index in the
        /// other, which is how the Output list option maps back to a stored value.
        /// </summary>
        public static readonly string[] Outputs     = { "curve", "polyline" };
        public static readonly string[] OutputNames = { "Curve", "Polyline" };

        public static SeamSettings Current
        {
            get
            {
                // Every caller gets the same instance, so a change made by one holder is seen by
                // all.
                if (current != null) return current;
                var loaded = Store.Load<SeamSettings>(File);
                loaded.Clean();
                current = loaded;
                return loaded;
            }
        }

        public void Clean()
        {
            // A negative Extend is clamped to 0, which means Auto.
            Extend = Math.Max(0, Store.Finite(Extend));
            Output = Store.OneOf(Output, Outputs);
        }
        public void Save()  { Store.Save(File, this); }
        /// <summary>
        /// Defaults are copied into this instance instead of replacing it, so anyone holding
        /// Current sees the reset values.
        /// </summary>
        public void Reset() { var fresh = new SeamSettings(); Extend = fresh.Extend; Output = fresh.Output; Save(); }
    }

    /// <summary>Draws the intersection curves between every two picked surfaces.</summary>
    [System.Runtime.InteropServices.Guid("7d3e5a91-2c64-4f0b-b8e1-93a6c7f2d015")]
    public sealed class SeamCommand : Command
    {
        public override string EnglishName => "Seam";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;

            var settings = SeamSettings.Current;

            var pick = new GetObject();
            // Whole surfaces and polysurfaces are accepted, and sub-object selection also lets
            // single Brep faces be picked.
            pick.GeometryFilter    = ObjectType.Surface | ObjectType.PolysrfFilter;
            pick.SubObjectSelect   = true;
            pick.EnablePreSelect(true, true);
            pick.GroupSelect       = true;
            pick.AcceptNothing(true);
            // Unlike the Output list, this option is created once, so its value carries across
            // passes and is refreshed from settings after the settings option.
            var extend = new OptionDouble(settings.Extend, 0, 1e12);

            Picks.Keep(pick);
            GetResult get;
            while (true)
            {
            pick.ClearCommandOptions();
            pick.SetCommandPrompt(Lang.T("継ぎ目を取るサーフェスを選択 (トリム前の形で)", "Surfaces to seam (taken untrimmed)"));
            pick.AddOptionDouble("Extend", ref extend, Lang.T("延長 (0 = 自動)", "Extend (0 = Auto)"));
            // output holds the list option's index, which is later used to tell whether the
            // clicked option was Output. An unknown stored value falls back to index 0, Curve.
            int output = pick.AddOptionList("Output", SeamSettings.OutputNames, Math.Max(0, Array.IndexOf(SeamSettings.Outputs, settings.Output)));
            SettingsOption.Add(pick);

            get = pick.GetMultiple(1, 0);
            if (get == GetResult.Option && SettingsOption.Picked(pick, EnglishName, mode))
            { extend.CurrentValue = settings.Extend; pick.EnablePreSelect(false, true); Picks.Option(pick); continue; }

            // An object pick, Enter or a cancel ends the loop; only an object pick goes on to
            // intersect.
            if (get != GetResult.Option) break;
            settings.Extend = extend.CurrentValue;
            // Output is changed only when the clicked option is the Output list.
            if (pick.Option().Index == output) settings.Output = SeamSettings.Outputs[pick.Option().CurrentListOptionIndex];
            settings.Clean();
            settings.Save();
            pick.EnablePreSelect(false, true);
            Picks.Option(pick);
            }
            if (get != GetResult.Object) { Picks.Release(pick); return Result.Cancel; }
            Picks.Release(pick);

            // Each face is taken as its untrimmed underlying surface.
            var faces = new List<(global::Rhino.Geometry.Surface surface, Guid source, bool whole)>();
            // A picked face, a one-face Brep, or a face without a Brep gives one whole entry. Any
            // other Brep gives one entry per face with whole false. Anything else is taken as a
            // plain surface.
            foreach (ObjRef r in pick.Objects())
            {
                Brep br = r.Brep();
                BrepFace face = r.Face();
                if (face != null && (r.GeometryComponentIndex.ComponentIndexType == ComponentIndexType.BrepFace ||
                                     br == null || br.Faces.Count == 1)) { faces.Add((face.UnderlyingSurface().Duplicate() as global::Rhino.Geometry.Surface, r.ObjectId, true)); continue; }
                if (br != null) foreach (BrepFace f in br.Faces) faces.Add((f.UnderlyingSurface().Duplicate() as global::Rhino.Geometry.Surface, r.ObjectId, false));
                else { global::Rhino.Geometry.Surface s = r.Surface(); if (s != null) faces.Add((s.Duplicate() as global::Rhino.Geometry.Surface, r.ObjectId, true)); }
            }
            // Entries whose duplicate is not a Surface are dropped before the count check.
            faces.RemoveAll(f => f.surface == null);
            if (faces.Count < 2)
            {
                RhinoApp.WriteLine(Lang.T("Seam: サーフェスを2つ以上選ぶ", "Seam: pick at least two surfaces"));
                return Result.Nothing;
            }

            double tol = doc.ModelAbsoluteTolerance;

            BoundingBox scene = BoundingBox.Empty;
            foreach (var f in faces) scene.Union(f.surface.GetBoundingBox(false));
            // The retry extension is a quarter of the diagonal of the box around all faces; for
            // example, a diagonal of 200 extends each edge by 50.
            double reach = scene.Diagonal.Length * 0.25;

            // Extended clones for a retry are built on demand — only a pair that missed needs one.
            var cloned = faces.Select(f => settings.Extend > 0 ? Extended(f.surface, settings.Extend) : f.surface).ToList();
            // The retry clone of each face is built on that face's first miss and reused for every
            // later pair that includes it.
            var clones = new global::Rhino.Geometry.Surface[faces.Count];
            // Boxes are computed once per surface, so Meet does not recompute them for each pair.
            var longBoxes = cloned.Select(s => s != null ? s.GetBoundingBox(false) : BoundingBox.Unset).ToArray();
            var cloneBoxes = new BoundingBox[faces.Count];
            var result = new List<Curve>();
            int pairs = 0, met = 0;
            bool cancelled = false;

            // The progress bar advances one step per outer face, while Step(0) inside the pair
            // loop only gives cancellation a chance to register.
            using (var progress = Progress.Start("Seam", faces.Count, true))
            {
            for (int i = 0; i < faces.Count && !cancelled; i++)
            {
                progress.Step(1);
                for (int j = i + 1; j < faces.Count; j++)
                {
                    // Two faces of the same Brep meet along their shared boundary, which is the
                    // model's own edge rather than a seam to invent.
                    if (faces[i].source == faces[j].source && !faces[i].whole && !faces[j].whole) continue;
                    progress.Step(0);
                    if (progress.Cancelled) { cancelled = true; break; }

                    // pairs counts only the pairs actually tried, so pairs skipped as faces of one
                    // Brep are excluded.
                    pairs++;
                    Curve[] hit = Meet(cloned[i], cloned[j], longBoxes[i], longBoxes[j], tol);
                    // With no Extend set, a pair that misses is tried again with both surfaces
                    // extended by a quarter of the picked surfaces' size.
                    if (hit.Length == 0 && settings.Extend == 0)
                    {
                        if (clones[i] == null) { clones[i] = Extended(faces[i].surface, reach); cloneBoxes[i] = clones[i] != null ? clones[i].GetBoundingBox(false) : BoundingBox.Unset; }
                        if (clones[j] == null) { clones[j] = Extended(faces[j].surface, reach); cloneBoxes[j] = clones[j] != null ? clones[j].GetBoundingBox(false) : BoundingBox.Unset; }
                        hit = Meet(clones[i], clones[j], cloneBoxes[i], cloneBoxes[j], tol);
                    }
                    // met counts pairs that produced at least one curve, whether on the first try
                    // or the retry.
                    if (hit.Length > 0) met++;
                    result.AddRange(hit);
                }
            }
            // This also catches a cancel that registered after the last check inside the loop.
            cancelled = cancelled || progress.Cancelled;
            }
            if (cancelled) return Progress.CancelResult("Seam");

            if (result.Count == 0)
            {
                RhinoApp.WriteLine(Lang.T("Seam: サーフェスが交わらない ({0} 組)", "Seam: the surfaces do not meet ({0} pairs)"), pairs);
                return Result.Nothing;
            }

            // The pieces of one seam are joined at twice the model's tolerance.
            Curve[] joined = Curve.JoinCurves(result, tol * 2);
            // If joining fails, the unjoined pieces are added as they are.
            if (joined == null) joined = result.ToArray();

            doc.Objects.UnselectAll();
            int added = 0;
            foreach (var raw in joined)
            {
                Curve c = raw;
                // When the polyline conversion gives nothing, the exact curve is added instead.
                if (settings.Output == "polyline" &&
                    raw.ToPolyline(tol, doc.ModelAngleToleranceRadians, 0, 0) is { } pl) c = pl;
                Guid id = doc.Objects.AddCurve(c);
                // Curves that fail to be added are skipped and are not counted.
                if (id == Guid.Empty) continue;
                doc.Objects.Select(id);
                added++;
            }
            doc.Views.Redraw();
            // Argument {1} adds the plural "s" in English; the Japanese text does not use it.
            RhinoApp.WriteLine(string.Format(Lang.T("Seam: {2} / {3} 組から曲線 {0} 本", "Seam: {0} curve{1} from {2} of {3} pairs"), added, added == 1 ? "" : "s", met, pairs));
            return added > 0 ? Result.Success : Result.Failure;
        }

        static Curve[] Meet(global::Rhino.Geometry.Surface a, global::Rhino.Geometry.Surface b, BoundingBox abox, BoundingBox bbox, double tol)
        {
            // A null surface yields no curves.
            if (a == null || b == null) return Array.Empty<Curve>();

            // Surfaces whose boxes do not overlap are not intersected.
            if (!abox.IsValid || !bbox.IsValid) return Array.Empty<Curve>();
            // The intersection of the two boxes is invalid when they do not overlap; for example,
            // x ranges of 0..1 and 2..3 give no overlap, so the costly intersection is skipped.
            BoundingBox both = BoundingBox.Intersection(abox, bbox);
            if (!both.IsValid) return Array.Empty<Curve>();

            // Isolated intersection points are discarded, and only curves are returned.
            if (!global::Rhino.Geometry.Intersect.Intersection.SurfaceSurface(a, b, tol, out var curves, out _))
                return Array.Empty<Curve>();
            return curves ?? Array.Empty<Curve>();
        }

        /// <summary>
        /// Extends a surface by d past each of its four edges; an edge that cannot be extended is
        /// left as it is.
        /// </summary>
        static global::Rhino.Geometry.Surface Extended(global::Rhino.Geometry.Surface s, double d)
        {
            global::Rhino.Geometry.Surface cur = s;
            // Each extension starts from the result of the previous one, so later edges are
            // extended on an already grown surface.
            foreach (IsoStatus edge in new[] { IsoStatus.West, IsoStatus.South, IsoStatus.East, IsoStatus.North })
            {
                try { var e = cur.Extend(edge, d, true); if (e != null) cur = e; }
                catch (Exception) { }
            }
            return cur;
        }
    }
}
