/*
 * Facet turns each selected polysurface, extrusion, mesh or SubD into a low-poly version of about
 * the requested triangle count. RunCommand gathers the selection and options, runs a live preview
 * through LiveTune, then computes each object on a worker task while a progress bar is polled.
 * Results go back into the document either in place or as new objects. Compute wraps Low, which
 * meshes, welds, triangulates and reduces; Low uses Join to gather the per-face meshes that Rhino
 * returns for a brep. FacetSettings is read and saved at each stage so the chosen options persist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino;

/// <summary>
/// Facet — re-mesh the selection into a chosen number of triangles. The output is either a
/// polysurface built from the reduced mesh, with coplanar faces merged, or the reduced mesh itself.
/// </summary>
[System.Runtime.InteropServices.Guid("37029945-70DB-48D0-858D-1B58AEC07C24")]
public sealed class FacetCommand : Command
{
    public override string EnglishName => "Facet";

    /// <summary>
    /// breps with more faces than this skip the coplanar face merge
    /// </summary>
    private const int MergeCap = 5000;

    /// <summary>
    /// Settings are cleaned and saved after every option change and again after the loop, so a
    /// cancelled pick still keeps the values the user typed.
    /// </summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!Trial.Allow(doc)) return Result.Cancel;
        var set     = FacetSettings.Current;
        double tol  = doc.ModelAbsoluteTolerance;
        var got = new GetObject();
        got.SetCommandPrompt(Lang.T("ファセット化するオブジェクトを選択", "Objects to facet"));
        got.GeometryFilter = ObjectType.PolysrfFilter | ObjectType.Mesh | ObjectType.Extrusion | ObjectType.SubD;
        got.EnablePreSelect(true, true);
        got.SubObjectSelect = false;
        got.GroupSelect     = true;
        Picks.Keep(got);
        GetResult res;
        while (true)
        {
            got.ClearCommandOptions();
            // The option objects are rebuilt on every pass so they start from the current
            // settings; the range 4 to 100000 matches the settings page.
            var p_faces  = new OptionInteger(set.Faces, 4, 100000);
            var p_keep = new OptionToggle(set.Keep, "No", "Yes");
            got.AddOptionInteger("Faces", ref p_faces,
                Lang.T("1オブジェクトあたりの目標三角形数", "target triangles per object"));
            int idx_output = got.AddOptionList("Output", FacetSettings.Outputs, set.Output);
            got.AddOptionToggle("Keep", ref p_keep);
            SettingsOption.Add(got);
            res = got.GetMultiple(1, 0);
            // Faces and Keep are read back even when the user picked objects, because a typed
            // option value only lands in these objects.
            set.Faces   = p_faces.CurrentValue;
            set.Keep    = p_keep.CurrentValue;
            if (res != GetResult.Option) break;
            // A list option has no ref object, so the chosen index is taken from the picked option
            // only when it was the Output list.
            if (got.OptionIndex() == idx_output) set.Output = got.Option().CurrentListOptionIndex;
            set.Clean();
            set.Save();
            SettingsOption.Picked(got, EnglishName, mode);
            Picks.Option(got);
        }
        set.Clean();
        set.Save();
        // Picks.Release is called on both exits.
        if (res != GetResult.Object) { Picks.Release(got); return Result.Cancel; }
        // Group selection can return one object more than once, so duplicates are removed.
        RhinoObject[] sel = got.Objects().Select(o => o.Object()).Where(o => o != null).Distinct().ToArray();
        Picks.Release(got);
        // The preview works on copies taken now, so the source geometry is untouched while the
        // sliders move.
        var src = sel.Select(o => o.Geometry.Duplicate()).ToArray();
        double angTol0 = doc.ModelAngleToleranceRadians;
        if (!LiveTune.Run(doc, mode, EnglishName, set,
                kn => kn.Slider(Lang.T("面の数", "Faces"), 4, 5000, true,
                    () => set.Faces, x => set.Faces = (int)Math.Round(x),
                    x => ((int)Math.Round(x)).ToString())
                  .Choice(Lang.T("出力", "Output"), FacetSettings.Outputs,
                    () => set.Output, i => set.Output = i),
                () =>
                {
                    // The face count is captured when the job is built, so a job keeps the value
                    // it started with even if the slider moves on.
                    int n = set.Faces;
                    return new LiveJob(ct =>
                    {
                        var pr = new List<GeometryBase>();
                        foreach (var g in src)
                        {
                            if (ct.IsCancellationRequested) break;
                            // The preview always asks Compute for the mesh form (output 1), which
                            // skips brep creation and the coplanar merge; objects that fail are
                            // simply left out.
                            GeometryBase r = Compute(g.Duplicate(), n, 1, tol, angTol0, ct).Item1;
                            if (r != null) pr.Add(r);
                        }
                        return pr;
                    });
                }, set.Keep ? null : sel.Select(o => o.Id)))
            return Result.Cancel;
        set.Clean();
        set.Save();
        var ids   = new List<Guid>();
        int total = 0;
        int failed= 0;
        // each object is computed on a worker while the progress bar is polled, so Escape
        // cancels the running pass and leaves the document untouched
        bool aborted = false;
        // Results are gathered first and written to the document only after every object has
        // finished, which is why cancelling leaves nothing half changed.
        var keep = new List<(RhinoObject Obj, GeometryBase G)>();
        using (var bar = Progress.Start(EnglishName, sel.Length, true))
        {
            foreach (var o in sel)
            {
                bar.Step(1);
                // The step comes before the check so the bar counts the object about to be
                // processed.
                if (bar.Cancelled) { aborted = true; break; }
                var geo = o.Geometry.Duplicate();
                int nFaces = set.Faces;
                int output = set.Output;
                double angTol = doc.ModelAngleToleranceRadians;
                var cts = new System.Threading.CancellationTokenSource();
                var task = System.Threading.Tasks.Task.Run(
                    () => Compute(geo, nFaces, output, tol, angTol, cts.Token));
                // Wait(40) wakes every 40 ms to step the bar and check for Escape; on cancel the
                // token is signalled so Low and Reduce can stop early.
                while (!task.Wait(40))
                {
                    bar.Step(0);
                    if (bar.Cancelled) { cts.Cancel(); aborted = true; break; }
                }
                if (aborted) break;
                var res2 = task.Result;
                // A null result means the mesh, brep or reduction step failed or threw; that
                // object is counted as failed and the rest go on.
                if (res2.Item1 == null) { failed++; continue; }
                total += res2.Item2;
                keep.Add((o, res2.Item1));
            }
        }
        if (aborted) return Progress.CancelResult(EnglishName);
        doc.Objects.UnselectAll();
        doc.Views.RedrawEnabled = false;
        try
        {
            foreach (var (o, nw) in keep)
            {
                var at = o.Attributes.Duplicate();
                // a result of the source's own kind replaces the source in place
                bool solidIn = (nw is Brep && (o.Geometry is Brep || o.Geometry is Extrusion || o.Geometry is Surface))
                    || (nw is Mesh && o.Geometry is Mesh);
                if (!set.Keep && solidIn && nw is Brep br1 && o.Geometry is Brep)
                {
                    if (doc.Objects.Replace(o.Id, br1)) { ids.Add(o.Id); continue; }
                }
                if (!set.Keep && nw is Mesh nw2 && o.Geometry is Mesh)
                {
                    if (doc.Objects.Replace(o.Id, nw2)) { ids.Add(o.Id); continue; }
                }
                // Compute only ever returns a Brep or a Mesh, so the cast holds when the result is
                // not a brep.
                Guid g = nw is Brep br ? doc.Objects.AddBrep(br, at) : doc.Objects.AddMesh((Mesh)nw, at);
                if (g == Guid.Empty) { failed++; continue; }
                ids.Add(g);
                // The source is deleted only after its replacement was added; a failed add leaves
                // it in place.
                if (!set.Keep) doc.Objects.Delete(o, true);
            }
        }
        finally { doc.Views.RedrawEnabled = true; }
        RhinoApp.WriteLine(string.Format(Lang.T(
            "Facet: {0} 個をファセット化 (面 {1} 枚, {2}){3}", "Facet: {0} faceted ({1} faces, {2}){3}"),
            ids.Count, total, FacetSettings.Outputs[set.Output].ToLowerInvariant(),
            failed > 0 ? string.Format(Lang.T("、{0} 個失敗", ", {0} failed"), failed) : ""));
        return SolidKit.Done(doc, ids);
    }

    /// <summary>
    /// Returns the result and its face count together: the count is measured where the faces
    /// exist (the reduced mesh, or the brep right after MergeCoplanarFaces)
    /// </summary>
    private static (GeometryBase, int) Compute(GeometryBase g, int n, int output,
                                               double tol, double angTol,
                                               System.Threading.CancellationToken ct)
    {
        // Output 0 means Polysurface, and any other index means Mesh, matching the order of
        // FacetSettings.Outputs.
        try
        {
            Mesh low = Low(g, n, ct);
            if (low == null || ct.IsCancellationRequested) return (null, 0);
            if (output == 0)
            {
                var br = Brep.CreateFromMesh(low, trimmed: true);
                if (br == null) return (null, 0);
                // For example, a reduced mesh that gives 6000 brep faces is above MergeCap (5000)
                // and is returned unmerged with all 6000 faces.
                if (br.Faces.Count <= MergeCap && !ct.IsCancellationRequested)
                    br.MergeCoplanarFaces(tol, angTol);
                return (br, br.Faces.Count);
            }
            // Unweld with angle 0 splits every shared edge, so each triangle gets its own vertices
            // and the computed normals are flat per face, giving hard edges.
            low.Unweld(0, true);
            low.Normals.ComputeNormals();
            low.Compact();
            return (low, low.Faces.Count);
        }
        catch (Exception) { return (null, 0); }
    }

    /// <summary>the low-poly mesh: mesh the source, weld, triangulate, then reduce to n faces</summary>
    private static Mesh Low(GeometryBase g, int n, System.Threading.CancellationToken ct)
    {
        // Any exception, or a cancel request, gives null, which Compute turns into a failed
        // result.
        try
        {
            Mesh low = null;
            if (g is Mesh mm) low = mm.DuplicateMesh();
            else if (g is SubD subD) low = Mesh.CreateFromSubD(subD, 3);
            else
            {
                Brep br = (g as Brep) ?? (g as Extrusion)?.ToBrep() ?? (g as Surface)?.ToBrep();
                if (br == null) return null;
                low = Join(Mesh.CreateFromBrep(br, MeshingParameters.Default));
                // If the default mesh has fewer than 8 × n faces (for n = 200, under 1600), the
                // brep is meshed again at render quality to give the reducer more to work with;
                // the coarser mesh is kept if that attempt gives nothing.
                if (low == null || low.Faces.Count < 8 * n)
                    low = Join(Mesh.CreateFromBrep(br, MeshingParameters.QualityRenderMesh)) ?? low;
            }
            if (low == null || low.Faces.Count == 0) return null;
            // An angle of π welds across every crease, so the reducer sees one connected surface
            // rather than separate face patches.
            low.Weld(Math.PI);
            low.Faces.ConvertQuadsToTriangles();
            if (ct.IsCancellationRequested) return null;
            // A mesh already at or under n faces is not reduced, so small inputs keep their own
            // count.
            if (low.Faces.Count > n)
            {
                var rp = new ReduceMeshParameters
                {
                    DesiredPolygonCount = n,
                    AllowDistortion     = true,
                    Accuracy            = 10,
                    NormalizeMeshSize   = true,
                    CancelToken         = ct
                };
                if (!low.Reduce(rp, false) || ct.IsCancellationRequested) return null;
            }
            // Reduction can leave coincident or unused vertices; merging and compacting removes
            // them before the face count is read.
            low.Vertices.CombineIdentical(true, true);
            low.Compact();
            return low.Faces.Count > 0 ? low : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Null meshes in the array are skipped, and a result with no faces counts as failure, the same
    /// as an empty or null array.
    /// </summary>
    private static Mesh Join(Mesh[] ms)
    {
        if (ms == null || ms.Length == 0) return null;
        var all = new Mesh();
        all.Append(ms.Where(x => x != null));
        return all.Faces.Count > 0 ? all : null;
    }
}
