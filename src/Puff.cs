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

namespace Obvitix.Tools.Rhino;

/// <summary>Punch settings: hole diameter, depth, direction and shape. Settings persist in a local file.</summary>
public sealed class PunchSettings
{
    const string File = "punch";

    static PunchSettings current;

    public double Diameter { get; set; } // last size; 0 = 5% of the diagonal

    // blind depth along the hole's own direction; 0 = through

    public double Depth { get; set; }

    // the Dir option list (Normal, View, Z)

    public int Dir { get; set; }

    // the Shape option list (Circle, Square)

    public int Shape { get; set; }

    public static readonly string[] Dirs = ["Normal", "View", "Z"];
    public static readonly string[] Shapes = ["Circle", "Square"];

    public static PunchSettings Current
    {
        get
        {
            if (current != null) return current;
            var s = Store.Load<PunchSettings>(File);
            // Loaded values may be NaN, infinite, negative or out of range; they are clamped so
            // Diameter and Depth are ≥ 0 and Dir and Shape index into Dirs and Shapes.
            s.Diameter = Math.Max(0, Store.Finite(s.Diameter));
            s.Depth = Math.Max(0, Store.Finite(s.Depth));
            s.Dir = Math.Max(0, Math.Min(Dirs.Length - 1, s.Dir));
            s.Shape = Math.Max(0, Math.Min(Shapes.Length - 1, s.Shape));
            // The settings are loaded once and cached for the session; later reads share and
            // mutate this one instance.
            return current = s;
        }
    }

    public void Save() => Store.Save(File, this);

    /// <summary>
    /// Values are copied from a fresh instance instead of replacing "current", so holders of
    /// Current see the reset.
    /// </summary>
    public void Reset()
    {
        var defaults = new PunchSettings();
        Diameter = defaults.Diameter;
        Depth = defaults.Depth;
        Dir = defaults.Dir;
        Shape = defaults.Shape;
        Save();
    }
}

/// <summary>
/// Pressure shapes the inflated patch, its density, and how evenly the triangles lie along the surface (Puff page).
/// </summary>
public sealed class PuffPage : SettingsPage
{
    NumberPick pressure, density, smooth;
    RadioGrid output;

    public override string Title => T("Puff 設定", "Puff Settings");

    protected override Control Create()
    {
        pressure = Number([-0.5, 0.0, 0.25, 0.5, 1.0, 2.0], min: -3, max: 3, width: 70);
        density = Number([10, 20, 40, 60], min: 4, max: 60, integer: true, width: 70);
        smooth = Number([0, 50, 100], min: 0, max: 100, integer: true, width: 70);
        output = Pick(PuffSettings.Outputs, [T("三角メッシュ", "triangle mesh"), T("頂点を通る SubD", "SubD through the vertices"), T("1 枚の NURBS 面 (穴あり・ずれる時は SubD を NURBS 化)", "one NURBS patch (holes or a poor fit: the SubD as NURBS)")]);
        output.Pictures(Thumbs.Draft.PuffOut);

        var table = Body();
        table.Rows.Add(new TableRow(Caption(T("圧力", "Pressure")), pressure));
        table.Rows.Add(new TableRow(null, Note(T("0 は石けん膜 (極小曲面)、1 は丸い縁で高さ約 0.85R のドーム、1 を超えるとその形を縦に伸ばす (最大 3)、マイナスは逆向き", "0 is a soap film (minimal surface), 1 a dome about 0.85 R high over a round rim, past 1 that dome stretched taller (up to 3), negative pushes the other way"))));
        table.Rows.Add(new TableRow(Caption(T("密度", "Density")), density));
        table.Rows.Add(new TableRow(null, Note(T("領域を横切る三角形の数", "triangles across the region"))));
        table.Rows.Add(new TableRow(Caption(T("なめらかさ %", "Smooth %")), smooth));
        table.Rows.Add(new TableRow(null, Note(T("三角形をそろえる (形は変えない)", "evens the triangles (does not change the shape)"))));
        table.Rows.Add(new TableRow(Caption(T("出力", "Output")), output));
        return table;
    }

    protected override void Fill()
    {
        var s = PuffSettings.Current;
        pressure.Value = s.Pressure;
        density.Value = s.Density;
        smooth.Value = s.Smooth;
        // An Output not in the list gives -1, which falls back to the first entry.
        output.SelectedIndex = Math.Max(0, Array.IndexOf(PuffSettings.Outputs, s.Output));
    }

    protected override void Changed()
    {
        var s = PuffSettings.Current;
        s.Pressure = pressure.Value;
        s.Density = density.IntValue;
        s.Smooth = smooth.IntValue;
        s.Output = PuffSettings.Outputs[Math.Max(0, output.SelectedIndex)];
        // The page's pickers allow ranges of their own; Clamp keeps stored values within what
        // PuffSettings accepts before saving.
        s.Clamp();
        s.Save();
    }

    protected override void Reset() => PuffSettings.Current.Reset();

    public override void Concept(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p) => Bands.ZPuff(g, r, p);
}

/// <summary>
/// Punch: click points on the picked solids to drill round or square holes, through or to a set depth, with a live preview of the holes.
/// </summary>
[System.Runtime.InteropServices.Guid("99294b83-bc03-4d37-9599-d61d3b69efbb")]
public sealed class PunchCommand : global::Rhino.Commands.Command
{
    public override string EnglishName => "Punch";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!Trial.Allow(doc)) return Result.Cancel;
        var set = PunchSettings.Current;
        double tol = doc.ModelAbsoluteTolerance;
        var solids = SolidKit.Pick(EnglishName, Lang.T("穴をあけるソリッドを選択", "Solids to punch"), EnglishName, mode);
        if (solids == null) return Result.Cancel;
        if (solids.Count == 0) return Result.Nothing;
        double diag = SolidKit.Box(solids.Select(s => s.Item2)).Diagonal.Length;
        var boxes = solids.Select(s => s.Item2.GetBoundingBox(true)).ToArray();
        // Nearness scales with the model: 10 times the tolerance, or 1e-4 of the diagonal when
        // that is larger. With tol 0.001 and diag 5000, near is 0.5.
        double near = Math.Max(10 * tol, 1e-4 * diag);

        // the picked solids meshed once, so clicks land on them

        var drawn = new Mesh();
        foreach (var s in solids)
        {
            var parts = Mesh.CreateFromBrep(s.Item2, MeshingParameters.FastRenderMesh);
            if (parts != null) foreach (var p in parts) drawn.Append(p);
        }

        var dia = new OptionDouble(set.Diameter, 0, 1e12);
        var depthOption = new OptionDouble(set.Depth, 0, 1e12);
        var holes = new List<(int solid, Point3d at, Vector3d normal)>();
        Knobs knobs = Knobs.Make(EnglishName, SetDefault)
            .Choice(Lang.T("穴の形", "Shape"), PunchSettings.Shapes, () => set.Shape, i => set.Shape = i)
            .Slider(Lang.T("大きさ", "Size"), 0.002 * diag, 0.5 * diag, true, () => 2 * CutSize(), v => set.Diameter = v, v => v < 10 ? v.ToString("0.##") : v.ToString("0"))
            .Open();
        try
        {
            for (;;)
            {
                var getPoints = new GetPoint();
                getPoints.SetCommandPrompt(string.Format(Lang.T("穴をクリック (現在 {0} 個、Enter = 穴あけ)", "Click a hole ({0} so far, Enter = drill)"), holes.Count));
                getPoints.AcceptNothing(true);
                // Clicks snap to the render mesh built once above; with no faces (all meshing
                // failed) points are left free, and Aim then finds the nearest solid.
                if (drawn.Faces.Count > 0) getPoints.Constrain(drawn, false);
                var dirOption = getPoints.AddOptionList("Dir", PunchSettings.Dirs, set.Dir);
                var shapeOption = getPoints.AddOptionList("Shape", PunchSettings.Shapes, set.Shape);
                getPoints.AddOptionDouble("Size", ref dia);
                getPoints.AddOptionDouble("Depth", ref depthOption);
                SettingsOption.Add(getPoints);

                var cameraDir = doc.Views.ActiveView?.ActiveViewport.CameraDirection ?? -Vector3d.ZAxis;
                getPoints.DynamicDraw += PreviewAt;
                var result = getPoints.Get();

                // Each prompt builds a fresh GetPoint, so option lists and the prompt count always
                // reflect the current settings.
                if (result == GetResult.Option && SettingsOption.Picked(getPoints, EnglishName, mode))
                {
                    // Picking the saved settings option may change the settings, so the
                    // command-line options and the floating knobs are reloaded from them before
                    // prompting again.
                    dia.CurrentValue = set.Diameter;
                    depthOption.CurrentValue = set.Depth;
                    knobs?.Sync();
                    continue;
                }
                // Size and Depth typed on the command line are copied back into the settings on
                // every pass, before the option is handled, so the preview and CutSize use them.
                set.Diameter = dia.CurrentValue;
                set.Depth = depthOption.CurrentValue;
                if (result == GetResult.Option)
                {
                    if (getPoints.OptionIndex() == dirOption) set.Dir = getPoints.Option().CurrentListOptionIndex;
                    if (getPoints.OptionIndex() == shapeOption) set.Shape = getPoints.Option().CurrentListOptionIndex;
                    knobs?.Sync();
                    continue;
                }
                // Escape in the floating knobs window cancels the command even when the point
                // prompt returned normally.
                if (Knobs.Escaped(knobs)) return Result.Cancel;
                if (result == GetResult.Nothing) break;
                if (result != GetResult.Point) return Result.Cancel;

                // The direction comes from the view the click was made in, falling back to the
                // active view's camera read before the prompt.
                var aimView = getPoints.View()?.ActiveViewport.CameraDirection ?? cameraDir;
                var cut = Aim(solids, boxes, getPoints.Point(), set.Dir, aimView, near, tol);
                if (cut.solid < 0) RhinoApp.WriteLine(Lang.T("Punch: 選んだソリッドの上ではない", "Punch: not on a picked solid"));
                else holes.Add(cut);
            }
        }
        finally
        {
            knobs?.CloseSafe();
        }
        set.Save();
        if (holes.Count == 0) return Result.Nothing;

        double dd = CutSize();
        // The hole radius must exceed the model tolerance, or the drill shapes are degenerate.
        if (dd <= tol)
        {
            RhinoApp.WriteLine(Lang.T("Punch: 直径が小さすぎ", "Punch: the diameter is too small"));
            return Result.Failure;
        }

        // the drill shapes, starting a little outside the surface so each cut reaches into the solid

        var drills = new List<(Brep brep, BoundingBox box)>();
        foreach (var (_, at, normal) in holes)
        {
            // The drill starts "apex" outside the surface: at least "near", or a tenth of the
            // radius. With dd = 2 and near = 0.01 that is 0.2, so the cut reaches fully into the
            // solid and no skin of the face is left.
            double apex = Math.Max(near, 0.1 * dd);
            // A depth of 0 means through: twice the diagonal of all picked solids always reaches
            // past the far side. For example, diag 100 gives a reach of 200.
            double reach = set.Depth > 0 ? set.Depth : 2 * diag;
            var frame = HolePlane(at - apex * normal, normal);
            // Shape index 1 is Square. dd is the radius, so the box spans 2·dd across, matching
            // the circle's diameter. Its Z runs from the start point out to apex + reach.
            var drill = set.Shape == 1
                ? new Box(frame, new Interval(-dd, dd), new Interval(-dd, dd), new Interval(0.0, apex + reach)).ToBrep()
                : Brep.CreateFromCylinder(new Cylinder(new Circle(frame, dd), apex + reach), true, true);
            if (drill != null) drills.Add((drill, drill.GetBoundingBox(true)));
        }

        // the work list: each solid with the drills whose boxes meet it; the others are skipped

        var jobs = new List<(int solid, List<Brep> drills)>();
        for (int i = 0; i < solids.Count; i++)
        {
            var sb = boxes[i];
            // Each solid's box is inflated by tol so a drill that just touches the solid still
            // counts as meeting it.
            sb.Inflate(tol);
            var touching = drills.Where(d => BoxesMeet(sb, d.box)).Select(d => d.brep).ToList();
            if (touching.Count > 0) jobs.Add((i, touching));
        }

        var cuts = new Brep[jobs.Count][];

        bool cancelled = false;
        using (var progress = Progress.Start(EnglishName, jobs.Count, cancellable: true))
        {
            // cancelled stops the loop once the user cancels. No partial set of cuts is ever written to
            // the document.
            for (int j = 0; j < jobs.Count && cancelled is false; j++)
            {
                var brep = solids[jobs[j].solid].Item2;
                // A cancel or a failed wait stops the whole run and nothing is committed. A null
                // in cuts[j] means the boolean itself failed, and that is handled per solid below.
                if (!progress.Await(ct => SolidKit.Difference([brep], jobs[j].drills, tol), out cuts[j])) { cancelled = true; break; }
                progress.Step();
            }
        }
        if (cancelled) return Progress.CancelResult(EnglishName);

        // commit: replace each cut solid, or split it into one object per piece

        var made = new List<Guid>();
        int lost = 0;
        doc.Objects.UnselectAll();
        for (int j = 0; j < jobs.Count; j++)
        {
            var (oldObject, _) = solids[jobs[j].solid];
            var result = cuts[j];
            if (result == null)
            {
                lost++;
                // Failed solids stay selected so the user can find them, while Replace and AddBrep
                // ids are gathered for the final selection.
                oldObject.Select(true); // a failed boolean: leave the solid untouched and selected
            }
            else if (result.Length == 1)
            {
                if (doc.Objects.Replace(oldObject.Id, result[0])) made.Add(oldObject.Id);
            }
            else
            {
                // a solid the holes split apart: one new object per piece, the old one deleted

                var attrs = oldObject.Attributes.Duplicate();
                // The id is cleared so each piece gets its own new id instead of clashing with the
                // original object it copies attributes from.
                attrs.ObjectId = Guid.Empty;
                foreach (var piece in result) made.Add(doc.Objects.AddBrep(piece, attrs));
                doc.Objects.Delete(oldObject, true);
            }
        }
        // The count reported is drills built, which can be fewer than clicks if a drill brep could
        // not be made; Ø shows the diameter, 2·dd.
        RhinoApp.WriteLine(string.Format(Lang.T("Punch: 穴 {0} 個、Ø {1:0.###}、{2}{3}", "Punch: {0} hole(s), Ø {1:0.###}, {2}{3}"), drills.Count, 2 * dd, set.Depth > 0 ? string.Format(Lang.T("深さ {0:0.###}", "{0:0.###} deep"), set.Depth) : Lang.T("貫通", "through"), lost > 0 ? string.Format(Lang.T("、{0} 個はブーリアンに失敗 (選択のまま)", ", {0} solid(s) failed (the boolean; left selected)"), lost) : ""));
        return SolidKit.Done(doc, made);

        void SetDefault()
        {
            dia.CurrentValue = set.Diameter;
            doc.Views.Redraw();
        }

        // the hole radius; a diameter of 0 means 5% of the diagonal

        double CutSize() => 0.5 * (set.Diameter > 0 ? set.Diameter : 0.05 * diag);

        // live preview: the holes so far in red, the one under the cursor in orange-red

        void PreviewAt(object sender, GetPointDrawEventArgs e)
        {
            try
            {
                double r = CutSize();
                foreach (var (_, at, normal) in holes) DrawHole(e.Display, at, normal, r, System.Drawing.Color.Red, 2);
                var cut = Aim(solids, boxes, e.CurrentPoint, set.Dir, e.Viewport.CameraDirection, near, tol);
                if (cut.solid >= 0) DrawHole(e.Display, cut.at, cut.normal, r, System.Drawing.Color.OrangeRed, 1);
            }
            catch (Exception) { }
        }

        // the hole outline, square or circle, in the plane across the drilling direction

        void DrawHole(global::Rhino.Display.DisplayPipeline display, Point3d at, Vector3d dir, double r, System.Drawing.Color color, int thickness)
        {
            var frame = HolePlane(at, dir);
            if (set.Shape == 1) display.DrawPolyline(new Rectangle3d(frame, new Interval(-r, r), new Interval(-r, r)).ToPolyline(), color, thickness);
            else display.DrawCircle(new Circle(frame, r), color, thickness);
        }
    }

    // whether two bounding boxes overlap

    static bool BoxesMeet(BoundingBox a, BoundingBox b) => a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y && a.Min.Z <= b.Max.Z && b.Min.Z <= a.Max.Z;

    // the plane through the hole point whose Z is the drilling direction

    static Plane HolePlane(Point3d at, Vector3d dir)
    {
        dir.Unitize();
        // This removes the part of X along dir. When dir is nearly parallel to X, the remainder is
        // shorter than 0.1, so Y is used instead to get a stable in-plane axis. The result is
        // orthonormal: x, then dir × x, with dir as the plane's Z.
        var x = Vector3d.XAxis - (Vector3d.XAxis * dir) * dir;
        if (x.Length < 0.1) x = Vector3d.YAxis - (Vector3d.YAxis * dir) * dir;
        x.Unitize();
        return new Plane(at, x, Vector3d.CrossProduct(dir, x));
    }

    /// <summary>Which picked solid the point is nearest: the closest surface point on it and the drilling direction from the settings (Normal, View, Z); solid -1 if none.</summary>
    static (int solid, Point3d at, Vector3d normal) Aim(List<(RhinoObject, Brep)> solids, BoundingBox[] boxes, Point3d p, int dirMode, Vector3d view, double near, double tol)
    {
        int solid = -1;
        double best = double.MaxValue;
        var at = p;
        var normal = Vector3d.Unset;
        for (int i = 0; i < solids.Count; i++)
        {
            // Skip a solid when even its bounding box is no nearer than the best hit so far, which
            // saves the costlier closest-point search on the brep; the tol margin keeps a solid
            // whose box sits just within tolerance of the best in the race.
            if (boxes != null && boxes[i].ClosestPoint(p).DistanceTo(p) - tol >= best) continue; // this solid's box is already no nearer than the best hit
            if (solids[i].Item2.ClosestPoint(p, out var q, out var ci, out _, out _, 0.0, out var n))
            {
                double dist = q.DistanceTo(p);
                if (dist < best) { best = dist; solid = i; at = q; normal = n; }
            }
        }
        if (solid < 0) return (-1, p, Vector3d.Unset);
        Vector3d d;
        if (dirMode == 1) d = view;            // along the view direction
        else if (dirMode == 2) d = -Vector3d.ZAxis; // always straight down
        else
        {
            d = normal; // into the clicked surface
            d.Unitize();
            // Brep normals follow face orientation, not the solid's inside, so the drill direction
            // is tested by stepping "near" along it; if that point is not inside the solid, the
            // direction is flipped so the drill points into the material.
            if (!solids[solid].Item2.IsPointInside(at + near * d, tol, false)) d.Reverse(); // the drill must point into the solid, whatever the face's own orientation says
        }
        // A view or normal of zero length cannot be unitized; straight down is the fallback so the
        // hole plane and drill still have a direction.
        if (!d.Unitize()) d = -Vector3d.ZAxis;
        return (solid, at, d);
    }
}
