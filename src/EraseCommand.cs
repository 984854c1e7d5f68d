using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Obvitix.Tools.Rhino;

// Erases parts of curves by dragging a pointer across them in a viewport. Curves
// are split where the stroke crosses them and the pieces under it are dropped;
// under All, other objects the stroke touches are deleted whole.
[System.Runtime.InteropServices.Guid("355fb4c5-e74c-46fc-b484-37f9daa6c6dc")]
public sealed class EraseCommand : Command
{
    public override string EnglishName { get { return "Erase"; } }

    const ObjectType OtherTypes =
        ObjectType.Brep | ObjectType.Extrusion | ObjectType.SubD | ObjectType.Mesh |
        ObjectType.Annotation | ObjectType.TextDot | ObjectType.Point | ObjectType.PointSet |
        ObjectType.Hatch | ObjectType.InstanceReference;

    // Polls left-button state directly, so rubbing stops as soon as the
    // button is released even if the mouse-up message is missed.
    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int key);

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The command stops before touching anything if the trial check refuses it.
        if (!Trial.Allow(doc)) return Result.Cancel;
        var set = EraseSettings.Current;

        // A selection at the start limits the rubbing to the selected objects;
        // with nothing selected every visible, editable object counts. Curves
        // are trimmed; the other kinds are only taken under All.
        HashSet<Guid> scope = null, scopeAll = null;
        var selected = doc.Objects.GetSelectedObjects(false, false).ToList();
        var chosen = selected.Where(o => o.Geometry is Curve).Select(o => o.Id).ToList();
        if (chosen.Count > 0) scope = new HashSet<Guid>(chosen);
        // Under All the selection also counts the other kinds, so the two scopes are kept apart
        // and Targets can be toggled mid-command.
        var chosenAll = selected.Where(o => o.Geometry is Curve || IsOther(o)).Select(o => o.Id).ToList();
        if (chosenAll.Count > 0) scopeAll = new HashSet<Guid>(chosenAll);
        var curves = QuickOut.AllVisible(doc, ObjectType.Curve).Where(o => Editable(o) && o.Geometry is Curve).ToArray();
        var cands = curves.Where(o => scope == null || scope.Contains(o.Id)).ToArray();
        var candsAll = curves.Where(o => scopeAll == null || scopeAll.Contains(o.Id)).ToArray();
        // The other kinds rubbed under All: breps, extrusions, SubDs, meshes,
        // annotations, dots, points, point clouds, hatches and block instances.
        // Restricted to the selection when there is one.
        var others = QuickOut.AllVisible(doc, OtherTypes).Where(o => Editable(o) && IsOther(o)
            && (scopeAll == null || scopeAll.Contains(o.Id))).ToArray();

        var cut = false;
        var rubbed = new Rubbed { Size = set.Size };
        var get = new StrokeGet();
        var pen = new Brush();
        rubbed.Pen = pen;
        get.Pen = pen;

        // Each undo step keeps the curve pieces, the other objects gone and the
        // number of drawn bands at that point. The lists there only ever hold
        // references (items are replaced, never edited in place), so a snapshot
        // is cheap, and undoing one is just a restore.
        var undo = new Stack<(Dictionary<Guid, List<Curve>> Left, HashSet<Guid> Gone, int Bands)>();

        // One step per rubbing gesture, taken when the button goes down, so
        // one Undo brings back the whole gesture and not a segment of it.
        pen.Began = () => undo.Push((rubbed.Left.ToDictionary(kv => kv.Key, kv => new List<Curve>(kv.Value)),
            new HashSet<Guid>(rubbed.Gone), rubbed.Bands.Count));
        // A finished stroke is kept as a band so it stays drawn until the command ends.
        pen.Ended = () =>
        {
            if (pen.View != null && pen.Path.Count > 0) rubbed.Bands.Add((pen.View.Id, pen.Path.ToArray()));
        };

        pen.Rubbing = (seg, vp) =>
        {
            if (vp == null) return;
            // Radius is half the width setting, so Size is the band's full width in pixels: a Size
            // of 20 rubs everything within 10 pixels of the stroke's centre line.
            var hit = Rub(vp, seg, 0.5 * set.Size, set.Whole, set.All ? candsAll : cands, rubbed.Left);
            var hitOther = set.All && RubOthers(vp, seg, 0.5 * set.Size, others, rubbed.Gone, rubbed.Shapes);
            if (!hit && !hitOther) return;
            foreach (var id in rubbed.Left.Keys)
                if (!rubbed.Colour.ContainsKey(id))
                {
                    var o = doc.Objects.FindId(id);
                    rubbed.Colour[id] = o != null ? o.Attributes.DrawColor(doc) : System.Drawing.Color.Black;
                }
        };

        get.AcceptNothing(true);
        get.PermitObjectSnap(false);
        get.PermitConstraintOptions(false);
        rubbed.Enabled = true;
        pen.Enabled = true;
        doc.Views.Redraw();
        try
        {
            GetResult res;
            while (true)
            {
                // Rebuilt each pass from the current settings.
                var optionSize = new OptionInteger(set.Size, EraseSettings.MinSize, EraseSettings.MaxSize);
                var optionWhole = new OptionToggle(set.Whole, "No", "Yes");
                var optionAll = new OptionToggle(set.All, "Curves", "All");
                get.SetCommandPrompt(set.All
                    ? (scopeAll != null ? Obvitix.Kit.Lang.T("ドラッグかクリックで消す選択オブジェクトをなぞる (Enter = 完了)", "Click and drag, or click repeatedly, over the selected objects to erase (Enter = done)") : Obvitix.Kit.Lang.T("ドラッグかクリックで消すオブジェクトをなぞる (Enter = 完了)", "Click and drag, or click repeatedly, over objects to erase (Enter = done)"))
                    : (scope != null ? Obvitix.Kit.Lang.T("ドラッグかクリックで消す選択曲線をなぞる (Enter = 完了)", "Click and drag, or click repeatedly, over the selected curves to erase (Enter = done)") : Obvitix.Kit.Lang.T("ドラッグかクリックで消す曲線をなぞる (Enter = 完了)", "Click and drag, or click repeatedly, over curves to erase (Enter = done)")));
                get.ClearCommandOptions();
                get.AddOptionInteger("Size", ref optionSize, Obvitix.Kit.Lang.T("消しゴムの幅 (ピクセル)", "Eraser width in pixels"));
                get.AddOptionToggle("Whole", ref optionWhole);
                get.AddOptionToggle("Targets", ref optionAll);
                int optUndo = get.AddOption("Undo");
                SettingsOption.Add(get);
                get.Size = set.Size;

                res = get.Get();
                // A gesture still in progress when the getter returns is closed here, so its band
                // and undo step are settled before options are read.
                pen.Finish();

                set.Size = optionSize.CurrentValue;
                set.Whole = optionWhole.CurrentValue;
                set.All = optionAll.CurrentValue;
                // Settings are cleaned and saved after every pass, so a change made in an option
                // is kept even if the command is then cancelled.
                set.Clean();
                set.Save();
                rubbed.Size = set.Size;

                if (res == GetResult.Option)
                {
                    var opt = get.Option();
                    if (opt != null && opt.Index == optUndo)
                    {
                        // Undo only the last rubbing gesture: pop its step and
                        // put the state back to what it was before. Esc cancels
                        // the whole command.
                        if (undo.Count > 0)
                        {
                            var step = undo.Pop();
                            rubbed.Left.Clear();
                            foreach (var kv in step.Left) rubbed.Left[kv.Key] = kv.Value;
                            rubbed.Gone.Clear();
                            rubbed.Gone.UnionWith(step.Gone);
                            // Bands drawn after the step are dropped, so the display goes back
                            // with the state.
                            if (rubbed.Bands.Count > step.Bands) rubbed.Bands.RemoveRange(step.Bands, rubbed.Bands.Count - step.Bands);
                            doc.Views.Redraw();
                        }
                        continue;
                    }
                    SettingsOption.Picked(get, EnglishName, mode);
                    doc.Views.Redraw();
                    continue;
                }
                if (res != GetResult.Point) break;
            }
            // Only Esc discards the work; Enter, or any other result, goes on to commit.
            if (res == GetResult.Cancel) { cut = true; }
        }
        finally
        {
            pen.Enabled = false;
            rubbed.Enabled = false;
        }

        // Each undo step left is one gesture still in effect, so its count is the number of
        // strokes reported.
        var strokes = undo.Count;

        if (cut)
        {
            doc.Views.Redraw();
            RhinoApp.WriteLine(Obvitix.Kit.Lang.T("Erase: 取り消し、何も消していません", "Erase: cancelled, nothing erased"));
            return Result.Cancel;
        }

        // Commit: rewrite each curve as its surviving pieces, and delete the
        // other objects that were rubbed over.
        int cutCount = 0, removed = 0;
        var made = new List<Guid>();
        foreach (var kv in rubbed.Left)
        {
            var o = doc.Objects.FindId(kv.Key);
            if (o == null) continue;
            // A curve with no pieces left is deleted outright and counted as removed, not cut.
            if (kv.Value.Count == 0) { if (doc.Objects.Delete(o, true)) removed++; continue; }
            var attr = o.Attributes.Duplicate();
            foreach (var p in kv.Value)
            {
                // New pieces keep the original's attributes, such as layer and colour.
                var id = doc.Objects.AddCurve(p, attr);
                if (id != Guid.Empty) made.Add(id);
            }
            doc.Objects.Delete(o, true);
            cutCount++;
        }
        int othersDel = 0;
        foreach (var id in rubbed.Gone)
            if (doc.Objects.Delete(id, true)) othersDel++;

        doc.Objects.UnselectAll();
        doc.Objects.Select(made);
        doc.Views.Redraw();
        RhinoApp.WriteLine(string.Format(Obvitix.Kit.Lang.T("Erase: 曲線 {0} 本を切断、{2} 本を削除 (ストローク {3} 本, {5} px)", "Erase: {0} curve{1} cut, {2} removed ({3} stroke{4}, {5} px)"),
            cutCount, cutCount == 1 ? "" : "s", removed, strokes, strokes == 1 ? "" : "s", set.Size));
        if (othersDel > 0)
            RhinoApp.WriteLine(string.Format(Obvitix.Kit.Lang.T("Erase: 曲線以外 {0} 個を削除", "Erase: {0} other object{1} removed"), othersDel, othersDel == 1 ? "" : "s"));
        // Nothing is returned when no curve was touched and no other object deleted.
        return rubbed.Left.Count == 0 && othersDel == 0 ? Result.Nothing : Result.Success;
    }

    // Trims each rubbed curve by the stroke. In Whole mode a curve with any of
    // it under the stroke goes entirely; otherwise only the bits under it are
    // removed. Returns whether any curve was hit.
    static bool Rub(RhinoViewport vp, Point2d[] stroke, double radius, bool whole,
        RhinoObject[] cands, Dictionary<Guid, List<Curve>> left)
    {
        var sb = new BoundingBox(stroke.Select(p => new Point3d(p.X, p.Y, 0)));
        sb.Inflate(radius + 1, radius + 1, 1);
        bool persp = vp.IsPerspectiveProjection;
        Point3d cam = vp.CameraLocation;
        Vector3d dir = vp.CameraDirection;
        double r2 = radius * radius;

        bool hit = false;
        foreach (var o in cands)
        {
            bool has = left.TryGetValue(o.Id, out var cur);
            // An empty list marks a curve taken whole; it stays in Left so the commit deletes it,
            // and later strokes skip it.
            if (has && cur.Count == 0) continue;              // already gone whole
            var work = has ? cur : new List<Curve> { (Curve)o.Geometry };
            List<Curve> next = null;                          // null = nothing under it
            for (int k = 0; k < work.Count; k++)
            {
                var kept = View(work[k]);
                // While next is still null no piece has been hit yet, so a clear piece is skipped
                // here and is only added if a later piece turns out to be hit.
                if (kept == null) { next?.Add(work[k]); continue; }   // clear of it
                if (whole) { next = new List<Curve>(); break; }       // taken entirely
                // On the first piece hit, the pieces before it were all clear and are carried over
                // unchanged; later clear pieces are appended by the null-conditional add above.
                next ??= work.Take(k).ToList();
                next.AddRange(kept);
            }
            if (next == null) continue;
            // The list is replaced, never edited, so undo snapshots that still refer to the old
            // list stay correct.
            left[o.Id] = next;
            hit = true;
        }
        return hit;

        // Whether a model point lies under the stroke; a point at or behind
        // the camera never does.
        bool Hit(Point3d w)
        {
            // Points at or behind the camera project to meaningless screen positions, so they are
            // never counted as hit.
            if (persp && (w - cam) * dir <= 0) return false;
            var q = vp.WorldToClient(w);
            if (q.X < sb.Min.X || q.X > sb.Max.X || q.Y < sb.Min.Y || q.Y > sb.Max.Y) return false;
            return Dist2(q, stroke) <= r2;
        }

        bool Off(BoundingBox wb)
        {
            return OffStroke(vp, sb, wb);
        }

        // What is left of a curve after the stroke: null when the stroke misses
        // it, empty when it goes whole, otherwise the pieces clear of the stroke.
        List<Curve> View(Curve c)
        {
            // Cheap rejections first: the curve's world box, then its coarse
            // outline on screen.
            if (Off(c.GetBoundingBox(false))) return null;
            var len = c.DivideByCount(64, true);
            if (len == null || len.Length < 2) return null;
            double span = 0;
            var box = BoundingBox.Empty;
            Point2d? last = null;
            foreach (var t in len)
            {
                var q = vp.WorldToClient(c.PointAt(t));
                box.Union(new Point3d(q.X, q.Y, 0));
                if (last != null) span += last.Value.DistanceTo(q);
                last = q;
            }
            // The coarse outline can cut corners between its 64 samples; padding the box by a 32nd
            // of the on-screen length plus 2 pixels keeps a bulge from being rejected.
            box.Inflate(span / 32 + 2, span / 32 + 2, 1);
            if (box.Max.X < sb.Min.X || box.Min.X > sb.Max.X || box.Max.Y < sb.Min.Y || box.Min.Y > sb.Max.Y)
                return null;
            // About one test per 1.5 pixels of its length on screen.
            int div = (int)Math.Max(64, Math.Min(20000, Math.Ceiling(span / 1.5)));
            var fine = c.DivideByCount(div, true);
            if (fine == null || fine.Length < 2) return null;
            var ts = fine.ToList();
            // A closed curve repeats its start at the end of the list, so a change of state across
            // the seam is also found and cut.
            if (c.IsClosed) ts.Add(c.Domain.Max);
            var su = ts.Select(t => Hit(c.PointAt(t))).ToArray();
            if (!su.Any(h => h)) return null;
            if (whole || su.All(h => h)) return new List<Curve>();

            // Narrow each change between hit and clear down by bisection and cut there.
            var cuts = new List<double>();
            for (int i = 0; i + 1 < ts.Count; i++)
                if (su[i] != su[i + 1])
                {
                    double lo = ts[i], hi = ts[i + 1];
                    bool f = su[i];
                    // Fourteen halvings narrow the cut to 1/16384 of the sample spacing, below a
                    // pixel for the spacing chosen above.
                    for (int rep = 0; rep < 14; rep++)
                    {
                        double mid = 0.5 * (lo + hi);
                        if (Hit(c.PointAt(mid)) == f) lo = mid; else hi = mid;
                    }
                    cuts.Add(0.5 * (lo + hi));
                }
            var parts = cuts.Count > 0 ? c.Split(cuts) : null;
            if (parts == null || parts.Length == 0) return null;
            // Each piece is kept or dropped by its middle point, which lies wholly on one side of
            // the cuts around it.
            return parts.Where(p => p != null && p.IsValid && !Hit(p.PointAtNormalizedLength(0.5))).ToList();
        }
    }

    // Whether a model box projects clear of a screen box. A box wholly behind
    // the camera is clear; one partly behind it is never ruled out.
    static bool OffStroke(RhinoViewport vp, BoundingBox sb, BoundingBox wb)
    {
        // An invalid box, such as one from empty geometry, is never ruled out.
        if (!wb.IsValid) return false;
        var cam = vp.CameraLocation;
        var dir = vp.CameraDirection;
        var corners = wb.GetCorners();
        if (vp.IsPerspectiveProjection)
        {
            int behind = 0;
            foreach (var c in corners) if ((c - cam) * dir <= 0) behind++;
            if (behind == corners.Length) return true;
            // With only some corners behind the camera the projected box is unreliable, so the box
            // is kept for the finer test rather than ruled out.
            if (behind > 0) return false;
        }
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var c in corners)
        {
            var p = vp.WorldToClient(c);
            if (p.X < x0) x0 = p.X;
            if (p.X > x1) x1 = p.X;
            if (p.Y < y0) y0 = p.Y;
            if (p.Y > y1) y1 = p.Y;
        }
        return x1 < sb.Min.X || x0 > sb.Max.X || y1 < sb.Min.Y || y0 > sb.Max.Y;
    }

    // Whether an object is one of the other kinds, deleted whole under All.
    static bool IsOther(RhinoObject o)
    {
        var g = o?.Geometry;
        return g is Brep || g is Extrusion || g is SubD || g is Mesh ||
               g is AnnotationBase || g is TextDot || g is Point || g is PointCloud ||
               g is Hatch || g is InstanceReferenceGeometry;
    }

    static bool Editable(RhinoObject o)
    {
        return o != null && !o.IsLocked && !o.IsHidden
            && o.IsSelectable(true, true, false, false);
    }

    // The other objects under All, taken whole when the stroke touches them.
    // Returns whether any was taken.
    static bool RubOthers(RhinoViewport vp, Point2d[] stroke, double radius,
        RhinoObject[] others, HashSet<Guid> gone, Dictionary<Guid, Shape> shapes)
    {
        if (others.Length == 0) return false;
        var near = new BoundingBox(stroke.Select(p => new Point3d(p.X, p.Y, 0)));
        near.Inflate(radius + 1, radius + 1, 1);
        var box = new BoundingBox(stroke.Select(p => new Point3d(p.X, p.Y, 0)));
        // The coarse box is padded 12 pixels beyond the radius so that pick pads on dots and
        // points (up to 10) are not rejected before the fine test.
        box.Inflate(radius + 12, radius + 12, 1);

        var m = vp.GetTransform(CoordinateSystem.World, CoordinateSystem.Screen);
        var cam = vp.CameraLocation;
        var dir = vp.CameraDirection;
        bool persp = vp.IsPerspectiveProjection;
        double r2 = radius * radius;

        // A point's screen position; false when it stands at or behind the
        // camera, where the projection means nothing.
        bool At(Point3d w, out Point2d q)
        {
            if (persp && (w - cam) * dir <= 0) { q = default; return false; }
            // The homogeneous divisor of the world-to-screen transform; a near-zero one means the
            // point has no usable screen position.
            double d = m.M30 * w.X + m.M31 * w.Y + m.M32 * w.Z + m.M33;
            if (Math.Abs(d) < 1e-300) { q = default; return false; }
            q = new Point2d((m.M00 * w.X + m.M01 * w.Y + m.M02 * w.Z + m.M03) / d,
                            (m.M10 * w.X + m.M11 * w.Y + m.M12 * w.Z + m.M13) / d);
            return true;
        }

        // Whether a screen segment comes within the radius of the stroke.
        bool SegHit(Point2d a, Point2d b)
        {
            if (Seg(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y))) return false;
            return SegDist2(a, b, stroke) <= r2;
        }

        // Whether a screen rectangle lies clear of the stroke's box.
        bool Seg(double x0, double y0, double x1, double y1)
        {
            return x1 < near.Min.X || x0 > near.Max.X || y1 < near.Min.Y || y0 > near.Max.Y;
        }

        // Whether the stroke touches any part of a shape.
        bool Own(Shape s)
        {
            double r = (radius + s.Pad) * (radius + s.Pad);
            foreach (var p0 in s.Points)
                if (At(p0, out var q) && Dist2(q, stroke) <= r) return true;
            foreach (var line in s.Lines)
                if (Line(line)) return true;
            foreach (var loops in s.Fills)
                if (Area(loops)) return true;
            foreach (var tri in s.Tris)
                if (Tri(tri.V, tri.F, tri.Box)) return true;
            if (s.Text != null)
            {
                Point3d[] q = null;
                // Text corners depend on the viewport and may fail for some; a failure is treated
                // as no text to hit.
                try { q = s.Text.GetTextCorners(vp); } catch (System.Exception) { }
                // In order round the box, closed again.
                if (q != null && q.Length == 4)
                {
                    var ring = new[] { q[0], q[1], q[2], q[3], q[0] };
                    if (Line(ring) || Area(new List<Point3d[]> { ring })) return true;
                }
            }
            return false;
        }

        // A polyline, segment by segment; a point after one behind the camera
        // is tested on its own.
        bool Line(IList<Point3d> line)
        {
            var prev = default(Point2d);
            bool had = false;
            for (int i = 0; i < line.Count; i++)
            {
                bool seen = At(line[i], out var q);
                // The first visible point after a gap or at the start is tested alone, since the
                // segment back to a hidden point cannot be drawn on screen.
                if (seen && (had ? SegHit(prev, q) : Dist2(q, stroke) <= r2)) return true;
                prev = q;
                had = seen;
            }
            return false;
        }

        bool Area(List<Point3d[]> loops)
        {
            var scr = new List<Point2d[]>();
            foreach (var l in loops)
            {
                var pts = new Point2d[l.Length];
                bool visible = true;
                // A loop with any point behind the camera is dropped entirely rather than drawn
                // with a bad projection.
                for (int i = 0; i < l.Length && visible; i++) visible = At(l[i], out pts[i]);
                if (visible) scr.Add(pts);
            }
            if (scr.Count == 0) return false;
            // Any stroke point inside the loops, counted even-odd.
            foreach (var q in stroke)
            {
                bool inside = false;
                foreach (var pts in scr)
                    for (int i = 0, j = pts.Length - 1; i < pts.Length; j = i++)
                        if (pts[i].Y > q.Y != pts[j].Y > q.Y &&
                            q.X < (pts[j].X - pts[i].X) * (q.Y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X)
                            inside = !inside;
                if (inside) return true;
            }
            return false;
        }

        // A mesh by its triangles: touched when a stroke point lies inside one
        // or its edges come within the radius. Triangles with a corner behind
        // the camera are skipped.
        bool Tri(Point3d[] v, int[] f, BoundingBox box)
        {
            if (OffStroke(vp, near, box)) return false;
            var sc = new Point2d[v.Length];
            var ok = new bool[v.Length];
            for (int i = 0; i < v.Length; i++) ok[i] = At(v[i], out sc[i]);
            for (int t = 0; t + 2 < f.Length; t += 3)
            {
                int x = f[t], y = f[t + 1], z = f[t + 2];
                // Face indices out of range are skipped rather than throwing.
                if (x < 0 || y < 0 || z < 0 || x >= v.Length || y >= v.Length || z >= v.Length) continue;
                if (!ok[x] || !ok[y] || !ok[z]) continue;
                var A = sc[x]; var B = sc[y]; var C = sc[z];
                if (Seg(Math.Min(A.X, Math.Min(B.X, C.X)), Math.Min(A.Y, Math.Min(B.Y, C.Y)),
                        Math.Max(A.X, Math.Max(B.X, C.X)), Math.Max(A.Y, Math.Max(B.Y, C.Y)))) continue;
                foreach (var q in stroke)
                    if (InTri(q, A, B, C)) return true;
                if (SegHit(A, B) || SegHit(B, C) || SegHit(C, A)) return true;
            }
            return false;
        }

        // Shapes are built once per object, and only for objects near the stroke.
        bool hit = false;
        foreach (var o in others)
        {
            if (gone.Contains(o.Id)) continue;
            // Cached shapes are tested against their stored model box; new objects are only shaped
            // when their box is near the stroke, which keeps meshing to the objects actually
            // approached.
            if (shapes.TryGetValue(o.Id, out var cs)) { if (OffStroke(vp, box, cs.Box)) continue; }
            else
            {
                var b = o.Geometry.GetBoundingBox(true);
                if (OffStroke(vp, box, b)) continue;
                cs = BuildShape(o);
                cs.Box = b;
                shapes[o.Id] = cs;
            }
            if (Own(cs)) { gone.Add(o.Id); hit = true; }
        }
        return hit;
    }

    // The outline of an object for hit testing, in model space. A text object
    // keeps itself, since its corners depend on the viewport.
    static Shape BuildShape(RhinoObject o)
    {
        var s = new Shape();
        try
        {
            if (o is TextObject to) s.Text = to; else AddShape(s, o, o.Geometry, Transform.Identity, 0);
        }
        catch (System.Exception) { }
        return s;
    }

    static void AddShape(Shape s, RhinoObject o, GeometryBase g, Transform x, int depth)
    {
        bool carry = !x.IsIdentity;
        if (g is Curve c) { s.Lines.Add(Sample(c, x)); return; }
        if (g is Brep b)
        {
            if (!AddRender(s, o, x))
                foreach (var mesh in Mesh.CreateFromBrep(b, MeshingParameters.FastRenderMesh) ?? new Mesh[0])
                    AddMesh(s, mesh, x);
            foreach (var edge in b.Edges) s.Lines.Add(Sample(edge, x));
            return;
        }
        if (g is Extrusion e)
        {
            if (!AddRender(s, o, x))
            {
                if (e.GetMesh(MeshType.Render) is Mesh me) AddMesh(s, me, x);
                else if (e.ToBrep() is Brep eb)
                    foreach (var mesh in Mesh.CreateFromBrep(eb, MeshingParameters.FastRenderMesh) ?? new Mesh[0])
                        AddMesh(s, mesh, x);
            }
            foreach (var wire in e.GetWireframe() ?? new Curve[0]) s.Lines.Add(Sample(wire, x));
            return;
        }
        if (g is SubD sd)
        {
            if (!AddRender(s, o, x) && Mesh.CreateFromSubD(sd, 2) is Mesh ms) AddMesh(s, ms, x);
            return;
        }
        if (g is Mesh drawn) { AddMesh(s, drawn, x); return; }
        // Dots get a 10-pixel pad since their label is drawn around the point; the pad also makes
        // them draw as larger points in the highlight.
        if (g is TextDot dot) { var pt = dot.Point; if (carry) pt.Transform(x); s.Points.Add(pt); s.Pad = 10; return; }
        if (g is global::Rhino.Geometry.Point p) { var pt = p.Location; if (carry) pt.Transform(x); s.Points.Add(pt); s.Pad = Math.Max(s.Pad, 3); return; }
        if (g is PointCloud cloud)
        {
            foreach (var pt in cloud.GetPoints()) { var q = pt; if (carry) q.Transform(x); s.Points.Add(q); }
            s.Pad = Math.Max(s.Pad, 3);
            return;
        }
        if (g is Hatch hatch)
        {
            // A hatch fills its boundary, so rubbing anywhere inside touches
            // it; its own outline is the boundary.
            var loops = new List<Point3d[]>();
            // Both the outer and inner boundary curves are taken; the even-odd fill test then
            // treats the inner ones as holes.
            foreach (var bc in (hatch.Get3dCurves(true) ?? new Curve[0]).Concat(hatch.Get3dCurves(false) ?? new Curve[0]))
            {
                var pts = Sample(bc, x);
                loops.Add(pts);
                s.Lines.Add(pts);
            }
            if (loops.Count > 0) s.Fills.Add(loops);
            return;
        }
        if (g is AnnotationBase ann)
        {
            // The box is taken in the annotation's own plane and mapped back to model space, so
            // rotated text gets a tight outline.
            ann.GetBoundingBox(ann.Plane, out var bb);
            if (!bb.IsValid) return;
            var pl = bb.Plane; double z = bb.Z.Min;
            var ring = new[] { pl.PointAt(bb.X.Min, bb.Y.Min, z), pl.PointAt(bb.X.Max, bb.Y.Min, z),
                pl.PointAt(bb.X.Max, bb.Y.Max, z), pl.PointAt(bb.X.Min, bb.Y.Max, z),
                pl.PointAt(bb.X.Min, bb.Y.Min, z) };
            if (carry) for (int i = 0; i < ring.Length; i++) ring[i].Transform(x);
            s.Lines.Add(ring);
            s.Fills.Add(new List<Point3d[]> { ring });
            return;
        }
        if (g is InstanceReferenceGeometry && o is InstanceObject inst && depth < 8)
        {
            // Block parts are exploded with their transforms; nested instances among the parts are
            // skipped, and depth caps recursion at 8.
            inst.Explode(true, out var parts, out _, out var xf);
            if (parts != null && xf != null)
                for (int i = 0; i < parts.Length && i < xf.Length; i++)
                    if (parts[i] != null && !(parts[i] is InstanceObject))
                        AddShape(s, parts[i], parts[i].Geometry, xf[i], depth + 1);
        }
    }

    // Adds the render meshes the object already has; false when it has none.
    static bool AddRender(Shape s, RhinoObject o, Transform x)
    {
        var meshes = o?.GetMeshes(MeshType.Render);
        if (meshes == null) return false;
        bool any = false;
        foreach (var m in meshes) if (m != null && m.Faces.Count > 0) { AddMesh(s, m, x); any = true; }
        return any;
    }

    static void AddMesh(Shape s, Mesh m, Transform x)
    {
        if (m == null || m.Faces.Count == 0) return;
        // A transformed mesh is a copy, so the object's own mesh is left alone.
        if (!x.IsIdentity) { m = m.DuplicateMesh(); m.Transform(x); }    // a copy, so the object's own mesh is left alone
        s.Meshes.Add(m);
        s.Tris.Add((m.Vertices.ToPoint3dArray(), m.Faces.ToIntArray(true), m.GetBoundingBox(false)));
    }

    static Point3d[] Sample(Curve c, Transform x)
    {
        if (!x.IsIdentity) { c = c.DuplicateCurve(); c.Transform(x); }
        // A polyline is exact at its corners; anything else is sampled.
        if (c.TryGetPolyline(out var poly)) return poly.ToArray();
        var fl = c.DivideByCount(48, true);
        if (fl == null) return new[] { c.PointAtStart, c.PointAtEnd };
        var pts = fl.Select(t => c.PointAt(t)).ToList();
        if (c.IsClosed) pts.Add(c.PointAtEnd);
        return pts.ToArray();
    }

    // Whether a point lies inside a triangle, its edges included.
    static bool InTri(Point2d p, Point2d a, Point2d b, Point2d c)
    {
        double d1 = Cross(b, a, p), d2 = Cross(c, b, p), d3 = Cross(a, c, p);
        bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
        return !(neg && pos);
    }

    // Squared distance between segment a-b and the stroke polyline, zero when
    // they cross.
    static double SegDist2(Point2d a, Point2d b, Point2d[] s)
    {
        var one = new[] { a, b };
        if (s.Length == 1) return Dist2(s[0], one);
        double best = double.MaxValue;
        for (int i = 0; i + 1 < s.Length; i++)
        {
            var c = s[i]; var d = s[i + 1];
            double d1 = Cross(a, b, c), d2 = Cross(a, b, d), d3 = Cross(c, d, a), d4 = Cross(c, d, b);
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return 0;
            best = Math.Min(best, Math.Min(Math.Min(Dist2(a, new[] { c, d }), Dist2(b, new[] { c, d })),
                Math.Min(Dist2(c, one), Dist2(d, one))));
        }
        return best;
    }

    static double Cross(Point2d a, Point2d b, Point2d c)
    {
        return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
    }

    static double Dist2(Point2d p, Point2d[] s)
    {
        if (s.Length == 1) return (p - s[0]).SquareLength;
        double best = double.MaxValue;
        for (int i = 0; i + 1 < s.Length; i++)
        {
            double ax = s[i].X, ay = s[i].Y, bx = s[i + 1].X - ax, by = s[i + 1].Y - ay;
            double len2 = bx * bx + by * by;
            double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((p.X - ax) * bx + (p.Y - ay) * by) / len2)) : 0;
            double dx = p.X - ax - t * bx, dy = p.Y - ay - t * by;
            double d2 = dx * dx + dy * dy;
            if (d2 < best) best = d2;
        }
        return best;
    }

    // The command's point getter, drawing the eraser circle at the cursor,
    // thicker while rubbing.
    sealed class StrokeGet : GetPoint
    {
        public int Size;
        public Brush Pen;

        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            var vp = e.Viewport;
            if (vp != null && vp.GetWorldToScreenScale(e.CurrentPoint, out double wpp) && wpp > 0)
                e.Display.DrawCircle(new Circle(new Plane(e.CurrentPoint, vp.CameraX, vp.CameraY), 0.5 * Size / wpp),
                    System.Drawing.Color.FromArgb(230, 90, 60), Pen != null && Pen.Down ? 2 : 1);
            base.OnDynamicDraw(e);
        }
    }

    // A left-button drag in a viewport, collected as a stroke in client pixels.
    // Each new segment is handed to Rubbing as it is made. The gesture stays on
    // the viewport it began in, and ends when the button is released.
    internal sealed class Brush : MouseCallback
    {
        public Action<Point2d[], RhinoViewport> Rubbing;   // the new segment in client pixels, and its viewport
        public Action Began, Ended;
        public bool Down;
        public RhinoViewport View;
        Guid viewId;

        static bool LeftHeld()
        {
            // The high bit of the key state is set while the button is down; if the call fails the
            // button is taken as still held so a drag is not cut short.
            try { return (GetAsyncKeyState(1) & 0x8000) != 0; }
            catch { return true; }
        }

        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            try
            {
                if (e.MouseButton != MouseButton.Left || e.View == null) return;
                e.Cancel = true;
                // A new press while a gesture is open closes the old one first, so each gesture
                // gets its own Ended and undo step.
                if (Down) Finish();
                var vp = e.View.ActiveViewport;
                if (vp == null) return;
                Down = true;
                View = vp;
                viewId = vp.Id;
                Path.Clear();
                Began?.Invoke();
                Add(e.ViewportPoint);
            }
            catch (System.Exception) { }
        }

        protected override void OnMouseMove(MouseCallbackEventArgs e)
        {
            try
            {
                if (!Down) return;
                if (!LeftHeld()) { Finish(); return; }
                // Movement over another viewport is ignored, since the stroke's pixels only make
                // sense in the viewport it began in.
                if (e.View == null || e.View.ActiveViewport == null || e.View.ActiveViewport.Id != viewId) return;
                e.Cancel = true;
                Add(e.ViewportPoint);
            }
            catch (System.Exception) { }
        }

        protected override void OnMouseUp(MouseCallbackEventArgs e)
        {
            try
            {
                if (e.MouseButton != MouseButton.Left || !Down) return;
                e.Cancel = true;
                Finish();
            }
            catch (System.Exception) { }
        }

        void Add(System.Drawing.Point q)
        {
            var p = new Point2d(q.X, q.Y);
            // Moves under a pixel are dropped, so a slow drag does not flood the rubbing with tiny
            // segments.
            if (Path.Count > 0 && Path[Path.Count - 1].DistanceTo(p) < 1) return;
            // The first point is passed alone, so a plain click rubs a round spot.
            var seg = Path.Count > 0 ? new[] { Path[Path.Count - 1], p } : new[] { p };
            Path.Add(p);
            try { Rubbing?.Invoke(seg, View); } catch (System.Exception) { }
            try { View?.ParentView?.Redraw(); } catch (System.Exception) { }
        }

        // Ends the current gesture.
        public void Finish()
        {
            if (!Down) return;
            Down = false;
            try { Ended?.Invoke(); } catch (System.Exception) { }
            try { View?.ParentView?.Redraw(); } catch (System.Exception) { }
        }

        public readonly List<Point2d> Path = new List<Point2d>();
    }

    // Draws the rubbing in progress: each rubbed curve as what is left of it,
    // the other objects that will be deleted highlighted, and the strokes as
    // translucent bands.
    sealed class Rubbed : DisplayConduit
    {
        // Created on first use.
        DisplayMaterial fill;
        public Brush Pen;

        protected override void ObjectCulling(CullObjectEventArgs e)
        {
            // Rubbed curves are hidden and drawn from Left instead, so what is left shows live.
            if (e.RhinoObject != null && Left.ContainsKey(e.RhinoObject.Id)) e.CullObject = true;
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            foreach (var kv in Left)
            {
                var col = Colour.TryGetValue(kv.Key, out var c) ? c : System.Drawing.Color.Black;
                foreach (var curve in kv.Value) e.Display.DrawCurve(curve, col, 1);
            }
        }

        public readonly Dictionary<Guid, List<Curve>> Left = new Dictionary<Guid, List<Curve>>();
        public readonly Dictionary<Guid, System.Drawing.Color> Colour = new Dictionary<Guid, System.Drawing.Color>();
        public readonly HashSet<Guid> Gone = new HashSet<Guid>();
        public readonly Dictionary<Guid, Shape> Shapes = new Dictionary<Guid, Shape>();
        public readonly List<(Guid View, Point2d[] Path)> Bands = new List<(Guid, Point2d[])>();
        public int Size = 20;

        static readonly System.Drawing.Color Mark = System.Drawing.Color.FromArgb(230, 90, 60);
        static readonly System.Drawing.Color Band = System.Drawing.Color.FromArgb(70, 230, 90, 60);

        void DrawBand(DisplayPipeline d, IList<Point2d> path)
        {
            if (path == null || path.Count == 0) return;
            float w = Math.Max(1, Size);
            if (path.Count == 1)
            {
                var s = path[0];
                d.Draw2dLine(new System.Drawing.PointF((float)s.X - 0.5f, (float)s.Y),
                    new System.Drawing.PointF((float)s.X + 0.5f, (float)s.Y), Band, w);
                return;
            }
            for (int i = 1; i < path.Count; i++)
                d.Draw2dLine(new System.Drawing.PointF((float)path[i - 1].X, (float)path[i - 1].Y),
                    new System.Drawing.PointF((float)path[i].X, (float)path[i].Y), Band, w);
        }

        protected override void DrawForeground(DrawEventArgs e)
        {
            // The finished strokes made in this viewport, plus the one in progress.
            var vpId = e.Viewport?.Id ?? Guid.Empty;
            foreach (var band in Bands)
                if (band.View == vpId) DrawBand(e.Display, band.Path);
            if (Pen != null && Pen.Down && Pen.View != null && Pen.View.Id == vpId) DrawBand(e.Display, Pen.Path);

            if (Gone.Count == 0) return;
            fill ??= new DisplayMaterial(Mark, 0.6);
            foreach (var id in Gone)
            {
                if (!Shapes.TryGetValue(id, out var s)) continue;
                // Highlight what will be deleted.
                foreach (var m in s.Meshes) e.Display.DrawMeshShaded(m, fill);
                foreach (var l in s.Lines) e.Display.DrawPolyline(l, Mark, 2);
                foreach (var p in s.Points)
                    e.Display.DrawPoint(p, PointStyle.RoundActivePoint, s.Pad > 0 ? 8 : 5, Mark);
                if (s.Text != null)
                {
                    var q = s.Text.GetTextCorners(e.Viewport);
                    if (q != null && q.Length == 4)
                        e.Display.DrawPolyline(new[] { q[0], q[1], q[2], q[3], q[0] }, Mark, 2);
                }
            }
        }
    }

    // The hit-test outline of an object: meshes, polylines, filled loops,
    // points with a pick pad, or a text object, with its model box.
    sealed class Shape
    {
        public readonly List<Mesh> Meshes = new List<Mesh>();
        public readonly List<Point3d[]> Lines = new List<Point3d[]>();
        public readonly List<List<Point3d[]>> Fills = new List<List<Point3d[]>>();
        public readonly List<Point3d> Points = new List<Point3d>();
        public double Pad;
        public BoundingBox Box = BoundingBox.Empty;
        public TextObject Text;
        public readonly List<(Point3d[] V, int[] F, BoundingBox Box)> Tris = new List<(Point3d[], int[], BoundingBox)>();
    }
}
