/*
 * Replaces closed solids with cubes on a lattice of edge length size that is anchored at the
 * origin. RunCommand reads the options and picks, and turns each pick into a closed mesh with
 * ClosedMesh. It can show a live preview, then works in two passes: the first finds the filled
 * cells for each object (and, for Mesh output, the shell), and the second adds the results to the
 * document. Cells casts a z ray through the centre of each lattice column using Column, and keeps
 * every cell whose centre lies between an entry hit and an exit hit. Shell joins a cell set into
 * one quad mesh of its exposed faces. VoxelSettings.Current is shared state and is saved after
 * every option round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.UI;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino;

/// <summary>閉じた立体を、原点から揃う一辺 size のキューブの格子に置き換える。</summary>
[System.Runtime.InteropServices.Guid("b0e7c4d2-5a19-4f3e-9c86-2d4f17a8e350")]
public sealed class VoxelCommand : Command
{
    public override string EnglishName => "Voxel";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // If Trial.Allow returns false, the command ends before any prompt.
        if (!Trial.Allow(doc))
            return Result.Cancel;
        var set = VoxelSettings.Current;

        var gx = new GetObject();
        gx.SetCommandPrompt(Lang.T("キューブにする閉じた立体を選択", "Closed bodies to voxelize"));
        gx.GeometryFilter = ObjectType.Brep | ObjectType.Mesh | ObjectType.Extrusion | ObjectType.SubD;
        gx.EnablePreSelect(true, true);
        gx.SubObjectSelect = false;
        Picks.Keep(gx);
        // The options are rebuilt on every pass from the current settings, so a value changed in
        // one round shows up in the next prompt.
        while (true)
        {
            var optSize = new OptionDouble(set.Size, 0, 1e12);
            var optKeep = new OptionToggle(set.Keep, "No", "Yes");
            gx.ClearCommandOptions();
            gx.AddOptionDouble("Size", ref optSize, Lang.T("キューブの一辺 (0 = 自動 最長辺 / 20)", "Cube size (0 = Auto longest side / 20)"));
            int iOutput = gx.AddOptionList("Output", VoxelSettings.OutputNames, set.Output);
            gx.AddOptionToggle("Keep", ref optKeep);
            SettingsOption.Add(gx);

            // At least one object is required and there is no upper limit.
            var res = gx.GetMultiple(1, 0);
            set.Size = optSize.CurrentValue;
            set.Keep = optKeep.CurrentValue;
            // Only the Output list option is read through the option index; Size and Keep come
            // back through their ref option objects.
            if (res == GetResult.Option && gx.OptionIndex() == iOutput)
                set.Output = gx.Option().CurrentListOptionIndex;
            set.Clean();
            set.Save();
            if (res == GetResult.Option)
            {
                SettingsOption.Picked(gx, EnglishName, mode);
                Picks.Option(gx);
                continue;
            }

            if (res != GetResult.Object)
            {
                Picks.Release(gx);
                return Result.Cancel;
            }

            break;
        }

        var objs = new List<RhinoObject>();
        foreach (var or in gx.Objects())
            if (or.Object() != null) objs.Add(or.Object());
        Picks.Release(gx);

        // The meshes of all picks that form closed solids; picks that give null are dropped here
        // and are counted as skipped later.
        var srcs = objs.Select(o => ClosedMesh(o.Geometry)).Where(m => m != null)!.ToArray();

        // Size 0 = 自動(最長辺 / 20)。選んだ立体から出して見せるのでスライダーで試して少し前へ戻せる
        var bb = BoundingBox.Empty;
        foreach (var m in srcs!) bb.Union(m.GetBoundingBox(true));
        // Preview size: longest side of the union box of all picks over 20, e.g. a 400 × 100 × 50
        // box gives 20. The final pass uses the same size.
        double auto = bb.IsValid ? Math.Max(bb.Diagonal.X, Math.Max(bb.Diagonal.Y, bb.Diagonal.Z)) / 20.0 : 0;
        if (auto > RhinoMath.ZeroTolerance)
        {
            // The slider runs from an eighth to four times the auto size, and reads auto while
            // Size is 0. The picked ids are passed only when Keep is off. If LiveTune.Run returns
            // false, the command cancels before anything is added.
            if (!LiveTune.Run<VoxelSettings>(doc, mode, EnglishName, set,
                    kn => kn.Slider(Lang.T("キューブの一辺", "Cube size"), auto / 8.0, auto * 4.0, true,
                              () => set.Size > 0 ? set.Size : auto, d => set.Size = d,
                              x => x.ToString("0.###"))
                          .Choice(Lang.T("出力", "Output"), VoxelSettings.OutputNames, () => set.Output, i => set.Output = i),
                    () =>
                    {
                        // The size is read each time a job is built, so a slider move takes effect
                        // in the next preview.
                        double s = set.Size > 0 ? set.Size : auto;
                        return new LiveJob(ct =>
                        {
                            var outs = new List<GeometryBase>();
                            foreach (var m in srcs!)
                            {
                                if (ct.IsCancellationRequested) break;
                                var mb = m.GetBoundingBox(true);
                                // Estimated cell count of the lattice box: for example, a box from
                                // (0,0,0) to (10,10,10) with s = 2 gives 5 × 5 × 5 = 125.
                                double est = (Math.Ceiling(mb.Max.X / s) - Math.Floor(mb.Min.X / s))
                                           * (Math.Ceiling(mb.Max.Y / s) - Math.Floor(mb.Min.Y / s))
                                           * (Math.Ceiling(mb.Max.Z / s) - Math.Floor(mb.Min.Z / s));
                                // Objects above two million estimated cells are left out of the
                                // preview only; the final pass still processes them.
                                if (est > 2_000_000) continue; // 軽い見積が限度。そこから先は確定で
                                var cl = Cells(m, s, out _, out _, out _);
                                if (cl == null || cl.Count == 0 || ct.IsCancellationRequested) continue;
                                var shell = Shell(cl, s);
                                if (shell != null) outs.Add(shell);
                            }
                            return outs;
                        });
                    },
                    set.Keep ? null : objs.Select(o => o.Id)))
                return Result.Cancel;
            set.Clean();
            set.Save();
        }

        // When Size is 0, the union-based auto size fixes it for every object, so all results
        // share one lattice.
        double size = set.Size > 0 ? set.Size : (auto > RhinoMath.ZeroTolerance ? auto : 0); // Size 0 = 自動
        // ok counts objects turned into cubes, skipped counts objects left alone, and cells totals
        // the cubes added.
        var ids = new List<System.Guid>();
        int ok = 0, skipped = 0, cells = 0;
        // The first pass only computes results, so cancelling it returns before the document
        // changes.
        var done = new List<(RhinoObject src, List<Cell> cells, Mesh? mesh)>();
        bool cancelled = false;
        using (var prog = Progress.Start("Voxel", objs.Count))
        foreach (var obj in objs)
        {
            prog.Step();
            if (prog.Cancelled) { cancelled = true; break; }
            var src = ClosedMesh(obj.Geometry);
            if (src == null) { skipped++; continue; }
            // This is reached only when the union box gave no usable auto size. The first object
            // with a nonzero box then fixes size for every later object.
            if (size <= 0)
            {
                var b = src.GetBoundingBox(true).Diagonal;
                size = Math.Max(b.X, Math.Max(b.Y, b.Z)) / 20.0;
                if (size <= RhinoMath.ZeroTolerance) { skipped++; size = 0; continue; }
            }
            var box = src.GetBoundingBox(true);
            double cols = (Math.Ceiling(box.Max.X / size) - Math.Floor(box.Min.X / size))
                        * (Math.Ceiling(box.Max.Y / size) - Math.Floor(box.Min.Y / size));
            double est = cols * (Math.Ceiling(box.Max.Z / size) - Math.Floor(box.Min.Z / size));
            // The TooHeavy stop applies only while the column count is within MaxColumns; above
            // that limit Cells returns null and the object is counted as skipped.
            if (cols <= VoxelSettings.MaxColumns && est > VoxelSettings.MaxLattice)
                return Progress.TooHeavy("Voxel", (long)Math.Min(est, (double)long.MaxValue),
                    VoxelSettings.MaxLattice, Lang.T("Size を大きくしてください", "Use a larger Size."));
            var cellsOfSrc = Cells(src, size, out int ci, out int cj, out int ck, prog);
            if (prog.Cancelled) { cancelled = true; break; }
            if (cellsOfSrc == null || cellsOfSrc.Count == 0) { skipped++; continue; }
            Mesh? shell = null;
            // A shell is built only for Mesh output. If prog.Await returns false, the run is
            // treated as cancelled.
            if (set.Output == 0 && !prog.Await(ct => Shell(cellsOfSrc, size), out shell)) { cancelled = true; break; }
            done.Add((obj, cellsOfSrc, shell));
        }
        if (cancelled) return Progress.CancelResult("Voxel");

        // Redraw stays off while many objects are added; the finally block turns it back on and
        // selects the new ids even if adding throws.
        doc.Views.RedrawEnabled = false;
        try
        {
        using (var prog = Progress.Start("Voxel", done.Count))
        foreach (var (src, cellsOfSrc, shell) in done)
        {
            prog.Step();
            var attr = src.Attributes.Duplicate();
            var outIds = new List<System.Guid>();
            if (set.Output == 0) // Mesh: サーフェスシェル(中が要らない、どこからでも見える)
            {
                var id = doc.Objects.AddMesh(shell!, attr);
                if (id != System.Guid.Empty) outIds.Add(id);
            }
            else // Boxes: キューブごとの Brep を一つのグループにまとめる
            {
                // An object over MaxBoxes is skipped whole and its source is left in place.
                if (cellsOfSrc.Count > VoxelSettings.MaxBoxes)
                {
                    RhinoApp.WriteLine(string.Format(Lang.T("Voxel: キューブ {0} 個は Boxes には多すぎる (上限 {1})。Mesh にするか Size を大きく",
                                                            "Voxel: {0} cubes are too many for Boxes (limit {1}); use Mesh or a larger Size"), cellsOfSrc.Count, VoxelSettings.MaxBoxes));
                    skipped++;
                    continue;
                }
                // Each source gets its own group; if Groups.Add returns a negative index, the
                // cubes are added without a group.
                int gr = doc.Groups.Add();
                if (gr >= 0) attr.AddToGroup(gr);
                foreach (var c in cellsOfSrc)
                {
                    // Cell (I, J, K) spans I·size to (I+1)·size on each axis; with size 2, cell
                    // (1, 0, -1) spans x 2–4, y 0–2 and z -2–0.
                    var bx = new BoundingBox(new Point3d(c.I * size, c.J * size, c.K * size),
                                             new Point3d((c.I + 1) * size, (c.J + 1) * size, (c.K + 1) * size));
                    var id = doc.Objects.AddBrep(Brep.CreateFromBox(bx), attr);
                    if (id != System.Guid.Empty) outIds.Add(id);
                }
            }
            // If nothing was added, the source is kept even when Keep is off.
            if (outIds.Count == 0) { skipped++; continue; }
            if (!set.Keep) doc.Objects.Delete(src, true);
            ids.AddRange(outIds);
            cells += cellsOfSrc.Count;
            ok++;
        }

        }
        finally
        {
            doc.Objects.UnselectAll();
            doc.Objects.Select(ids);
            doc.Views.RedrawEnabled = true;
            doc.Views.Redraw();
        }
        RhinoApp.WriteLine(string.Format(Lang.T("Voxel: {0} 個をキューブ {1} 個 (一辺 {2}) に{3}", "Voxel: {0} object(s) into {1} cube(s) of {2}{3}"),
                                         ok, cells, size.ToString("0.###"),
                                         skipped > 0 ? string.Format(Lang.T("、{0} 個スキップ (閉じていない等)", ", skipped {0} (not closed etc.)"), skipped) : ""));
        // Nothing is returned when no object produced cubes.
        return ok > 0 ? Result.Success : Result.Nothing;
    }

    /// <summary>
    /// Returns a closed mesh for a closed Mesh (the same instance), a SubD meshed at density 3, or
    /// a solid Brep or Extrusion meshed with render-quality settings. Any other type, open
    /// geometry, or a failed mesh gives null.
    /// </summary>
    public static Mesh? ClosedMesh(GeometryBase g)
    {
        Brep? b = null;
        if (g is Mesh m) return m.IsClosed ? m : null;
        if (g is Extrusion ex) b = ex.ToBrep();
        else if (g is Brep bb) b = bb;
        else if (g is SubD sd)
        {
            var sm = Mesh.CreateFromSubD(sd, 3);
            return sm != null && sm.IsClosed ? sm : null;
        }
        if (b == null || !b.IsSolid) return null;
        var parts = Mesh.CreateFromBrep(b, MeshingParameters.QualityRenderMesh);
        if (parts == null || parts.Length == 0) return null;
        var all = new Mesh();
        foreach (var p in parts) all.Append(p);
        // The Brep faces mesh as separate parts; merging coincident vertices joins them into one
        // mesh for the ray tests.
        all.Vertices.CombineIdentical(true, true);
        return all;
    }

    /// <summary>
    /// Integer lattice index of one cube, counted in multiples of size from the origin.
    /// </summary>
    public struct Cell { public int I, J, K; }

    /// <summary>中心が mesh の内側にあるキューブを列挙。格子は原点から size 刻みで、
    /// 各列の中心に z 方向の光線を通す</summary>
    public static List<Cell>? Cells(Mesh m, double s, out int i0, out int j0, out int k0, Progress? prog = null)
    {
        // i0, j0 and k0 are the lowest lattice indices that touch the box. Null is returned when
        // there are too many columns or on cancel, and an empty list when no centre lies inside.
        var bb = m.GetBoundingBox(true);
        i0 = (int)Math.Floor(bb.Min.X / s);
        j0 = (int)Math.Floor(bb.Min.Y / s);
        k0 = (int)Math.Floor(bb.Min.Z / s);
        int i1 = (int)Math.Ceiling(bb.Max.X / s), j1 = (int)Math.Ceiling(bb.Max.Y / s);
        // The product is taken as long so that a very small s cannot overflow int before the
        // comparison.
        if ((long)(i1 - i0) * (j1 - j0) > VoxelSettings.MaxColumns) return null;
        var result = new List<Cell>();
        // The ray starts and ends one cell beyond the box so both of its ends lie outside the
        // mesh.
        double z0 = bb.Min.Z - s, z1 = bb.Max.Z + s;
        for (int i = i0; i < i1; i++)
        for (int j = j0; j < j1; j++)
        {
            prog?.Step(0);
            if (prog != null && prog.Cancelled) return null;
            double x = (i + 0.5) * s, y = (j + 0.5) * s;
            var zs = Column(m, x, y, z0, z1, s);
            // Hits pair up as entry and exit; an odd count never reaches this loop because Column
            // returns only even counts.
            for (int u = 0; u + 1 < zs.Count; u += 2)
            {
                // This picks the k whose centres (k + 0.5)·s lie in [entry, exit]: with s = 1,
                // entry 0.2 and exit 2.9, a = ceil(-0.3) = 0 and b = floor(2.4) = 2, giving
                // centres 0.5, 1.5 and 2.5.
                int a = (int)Math.Ceiling(zs[u] / s - 0.5);
                int b = (int)Math.Floor(zs[u + 1] / s - 0.5);
                for (int k = a; k <= b; k++) result.Add(new Cell { I = i, J = j, K = k });
            }
        }
        return result;
    }

    /// <summary>点 (x,y) から z 方向へ積んだ交点を昇順に並べて一列で返す。
    /// 偶数が返るまで僅かにずらす</summary>
    private static List<double> Column(Mesh m, double x, double y, double z0, double z1, double s)
    {
        // Offsets are fractions of s, so the nudge scales with the cell. The first attempt uses
        // the exact centre.
        double[] dx = { 0, 1e-4, -2.3e-4, 3.7e-4 }, dy = { 0, 1.7e-4, 2.9e-4, -4.1e-4 };
        for (int attempt = 0; attempt < dx.Length; attempt++)
        {
            var line = new Line(new Point3d(x + dx[attempt] * s, y + dy[attempt] * s, z0),
                                new Point3d(x + dx[attempt] * s, y + dy[attempt] * s, z1));
            var hits = Intersection.MeshLine(m, line);
            var zs = new List<double>();
            if (hits != null) foreach (var p in hits) zs.Add(p.Z);
            zs.Sort();
            var merged = new List<double>();
            foreach (var z in zs)
                if (merged.Count == 0 || z - merged[merged.Count - 1] > 1e-9 * s) merged.Add(z);
            if (merged.Count % 2 == 0) return merged;
        }
        // After every nudge gives an odd count, the column is treated as empty.
        return new List<double>();
    }

    /// <summary>要素格子から、他の要素に覆われない面だけでできた殻のメッシュを作る</summary>
    public static Mesh Shell(List<Cell> cells, double s)
    {
        // The set gives constant-time neighbour tests, and duplicate cells in the list collapse
        // into one entry.
        var filled = new HashSet<(int, int, int)>();
        foreach (var c in cells) filled.Add((c.I, c.J, c.K));
        var m = new Mesh();
        // Corners are shared through this map, so adjacent faces reuse the same vertex and the
        // shell stays connected. V adds a corner at (i·s, j·s, k·s) only the first time it is
        // asked for.
        var vid = new Dictionary<(int, int, int), int>();
        int V(int i, int j, int k)
        {
            if (vid.TryGetValue((i, j, k), out int id)) return id;
            id = m.Vertices.Add(i * s, j * s, k * s);
            vid[(i, j, k)] = id;
            return id;
        }
        void Q(int a, int b, int c, int d) => m.Faces.AddFace(a, b, c, d);

        // Faces between two filled cells are never added. For example, two cells side by side give
        // 10 quads instead of 12.
        foreach (var cl in cells)
        {
            int i = cl.I, j = cl.J, k = cl.K;
            // 隣が空いている面だけを外向きに張る
            if (!filled.Contains((i - 1, j, k))) Q(V(i, j, k), V(i, j, k + 1), V(i, j + 1, k + 1), V(i, j + 1, k));
            if (!filled.Contains((i + 1, j, k))) Q(V(i + 1, j, k), V(i + 1, j + 1, k), V(i + 1, j + 1, k + 1), V(i + 1, j, k + 1));
            if (!filled.Contains((i, j - 1, k))) Q(V(i, j, k), V(i + 1, j, k), V(i + 1, j, k + 1), V(i, j, k + 1));
            if (!filled.Contains((i, j + 1, k))) Q(V(i, j + 1, k), V(i, j + 1, k + 1), V(i + 1, j + 1, k + 1), V(i + 1, j + 1, k));
            if (!filled.Contains((i, j, k - 1))) Q(V(i, j, k), V(i, j + 1, k), V(i + 1, j + 1, k), V(i + 1, j, k));
            if (!filled.Contains((i, j, k + 1))) Q(V(i, j, k + 1), V(i + 1, j, k + 1), V(i + 1, j + 1, k + 1), V(i, j + 1, k + 1));
        }
        m.Normals.ComputeNormals();
        m.FaceNormals.ComputeFaceNormals();
        m.Compact();
        return m;
    }
}
