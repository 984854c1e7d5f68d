/*
 * Flips the normals of picked surfaces, polysurfaces, extrusions and meshes so they face away from
 * a middle point, toward it, up or down. RunCommand loops on option changes until objects are
 * picked, then works out the middle. Each object is then checked on its own: solids and closed
 * meshes use their own orientation, and everything else uses the sign of a Score sum. Every object
 * that is reversed, or a mesh whose faces were unified, is replaced in the document, and the
 * counts are printed.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>Sets normal directions — choose whether the faces point away from the middle or toward it.</summary>
    [System.Runtime.InteropServices.Guid("dc41bfca-25d4-4319-b16a-79de27f56a4f")]
    public sealed class OutwardCommand : Command
    {
        public override string EnglishName { get { return "Outward"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;

            var s = OutwardSettings.Current;
            var go = new GetObject();
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            go.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter
                              | ObjectType.Mesh | ObjectType.Extrusion;
            Picks.Keep(go);
            GetResult get;
            while (true)
            {
                go.ClearCommandOptions();
                go.SetCommandPrompt(s.Mode == 0
                    ? Kit.Lang.T("法線を外へ向けるオブジェクトを選択", "Objects whose normals face out")
                    : Kit.Lang.T("法線を内へ向けるオブジェクトを選択", "Objects whose normals face in"));
                // List indices map straight to the stored values. Mode 0 means away from the
                // middle, and Center 0 to 3 means own box, common box, picked point and up, as the
                // branches below read them.
                int oMode = go.AddOptionList("Mode", OutwardSettings.Modes, s.Mode);
                int oCenter = go.AddOptionList("Center", OutwardSettings.Centers, s.Center);
                SettingsOption.Add(go);
                // Asks for at least one object, and 0 means no upper limit.
                get = go.GetMultiple(1, 0);
                // When SettingsOption.Picked returns true for an option result, the loop restarts
                // without touching Mode or Center.
                if (get == GetResult.Option && SettingsOption.Picked(go, EnglishName, mode))
                {
                    Picks.Option(go);
                    continue;
                }
                // Any result other than an option, such as objects, cancel or nothing, ends the
                // prompt loop.
                if (get != GetResult.Option) break;
                if (go.OptionIndex() == oMode) s.Mode = go.Option().CurrentListOptionIndex;
                else if (go.OptionIndex() == oCenter) s.Center = go.Option().CurrentListOptionIndex;
                // Each option change is cleaned and saved at once, so the choice persists even if
                // the command is later cancelled.
                s.Clean();
                s.Save();
                // After an option change, preselected objects are no longer accepted, so the next
                // pass waits for an interactive pick.
                go.EnablePreSelect(false, true);
                Picks.Option(go);
            }
            // Release runs on both the cancel path and the success path before the selection is
            // used.
            if (get != GetResult.Object) { Picks.Release(go); return Result.Cancel; }
            Picks.Release(go);

            var work = go.Objects().Select(o => o.Object()).Where(o => o != null)
                         .GroupBy(o => o.Id).Select(g => g.First()).ToList();
            if (work.Count == 0) return Result.Nothing;

            // The middle is one point for the whole selection, or each object's box center.
            Point3d common = Point3d.Origin;
            // Center 0 (own) and 3 (up) leave common at the origin. Own computes its middle per
            // object below, and up never uses one.
            if (s.Center == 2)
            {
                var pick = new GetPoint();
                pick.SetCommandPrompt(Kit.Lang.T("中心の点", "Center point"));
                if (pick.Get() != GetResult.Point) return Result.Cancel;
                common = pick.Point();
            }
            else if (s.Center == 1)
            {
                var box = BoundingBox.Empty;
                foreach (var o in work) box.Union(o.Geometry.GetBoundingBox(true));
                common = box.Center;
            }

            int fixedCount = 0, alreadyRight = 0, ambiguous = 0;
            bool away = s.Mode == 0;
            foreach (var o in work)
            {
                GeometryBase g = o.Geometry;
                // Extrusions take the Brep path, so a flipped extrusion is written back as a Brep.
                if (g is Extrusion extrusion) g = extrusion.ToBrep(true);
                // In up mode this center is computed but ignored by Score.
                Point3d center = s.Center == 0 ? g.GetBoundingBox(true).Center : common;

                if (g is Brep brep)
                {
                    bool reverse;
                    if (brep.IsSolid)
                    {
                        // A solid has exact inside/outside — no sampling, and the middle means nothing.
                        BrepSolidOrientation orientation = brep.SolidOrientation;
                        if (orientation == BrepSolidOrientation.None || orientation == BrepSolidOrientation.Unknown)
                        { ambiguous++; continue; }
                        // For example, an Outward solid in In mode gives true != false, so it is
                        // flipped. In Out mode the same solid counts as already right.
                        reverse = (orientation == BrepSolidOrientation.Outward) != away;
                    }
                    else
                    {
                        double score = Score(brep, center, s.Center == 3);
                        // A zero sum means the samples cancelled out or none were usable, whether
                        // outside the trim, with tiny normals or at the middle, so no side wins.
                        if (Math.Abs(score) < 1e-12) { ambiguous++; continue; }
                        // A positive score means the normals mostly face away, or up. For example,
                        // a score of 3.2 with Mode In gives true != false, which means a flip.
                        reverse = (score > 0) != away;
                    }
                    if (!reverse) { alreadyRight++; continue; }
                    // The flip is done on a duplicate, and Replace swaps it in. A refused Replace
                    // is counted as skipped, not fixed.
                    brep = brep.DuplicateBrep();
                    brep.Flip();
                    if (doc.Objects.Replace(o.Id, brep)) fixedCount++;
                    else ambiguous++;
                }
                else if (g is Mesh)
                {
                    Mesh m = ((Mesh)g).DuplicateMesh();
                    // One side everywhere first — otherwise flipping alone hides a faced-the-wrong-way face.
                    bool unified = m.UnifyNormals() > 0;
                    // A watertight mesh knows its own inside, as a solid does.
                    int orient = m.IsClosed ? m.SolidOrientation() : 0;
                    bool reverse;
                    // A closed mesh reporting 1 is treated as outward. A result of 0, from an open
                    // or undetermined mesh, falls back to sampling.
                    if (orient != 0) reverse = (orient == 1) != away;
                    else
                    {
                        double score = Score(m, center, s.Center == 3);
                        // A zero score still goes ahead when unification changed faces, because
                        // that change alone is worth writing back.
                        if (Math.Abs(score) < 1e-12 && !unified) { ambiguous++; continue; }
                        reverse = (score > 0) != away;
                    }
                    // The mesh is skipped only when neither a flip nor unification happened. A
                    // unified mesh is replaced even if its overall side was already right.
                    if (!reverse && !unified) { alreadyRight++; continue; }
                    // Flips vertex normals, face normals and face orientation together, so the
                    // three stay consistent.
                    if (reverse) m.Flip(true, true, true);
                    if (doc.Objects.Replace(o.Id, m)) fixedCount++;
                    else ambiguous++;
                }
                else ambiguous++;
            }
            doc.Views.Redraw();
            RhinoApp.WriteLine(string.Format(Kit.Lang.T(
                  "Outward: {0} 個を反転、{1} 個はそのまま{2}",
                  "Outward: {0} flipped, {1} already right{2}"),
                fixedCount, alreadyRight,
                ambiguous > 0 ? string.Format(Kit.Lang.T("、{0} 個は向きが決まらず飛ばした", ", {0} skipped (no clear side)"), ambiguous) : ""));
            // Returns Success only when at least one object was actually replaced.
            return fixedCount > 0 ? Result.Success : Result.Nothing;
        }

        // A face's normal; NormalAt already applies the face's orientation.
        internal static Vector3d FaceNormal(BrepFace f, double u, double v)
        {
            return f.NormalAt(u, v);
        }

        // For a Brep: sum normal·(toward the face from the common point), or normal·(up) --
        // the outward choice is then a sign test instead of an area-fragile flood fill.
        // Only points actually on the (possibly trimmed) face count: a trimmed face's surface
        // extends beyond the boundary, and the outside region's normals can vote the wrong way.
        private static double Score(Brep b, Point3d c, bool up)
        {
            double sum = 0;
            foreach (BrepFace f in b.Faces)
            {
                Interval du = f.Domain(0), dv = f.Domain(1);
                // Each face gets a 5 by 5 grid of cell-centre samples at normalized 0.1, 0.3, 0.5,
                // 0.7 and 0.9 in u and v. That gives 25 tries per face, whatever its size.
                const int grid = 5;
                for (int i = 0; i < grid; i++)
                for (int j = 0; j < grid; j++)
                {
                    double u = du.ParameterAt((i + 0.5) / grid);
                    double v = dv.ParameterAt((j + 0.5) / grid);
                    if (f.IsPointOnFace(u, v) == PointFaceRelation.Exterior) continue;
                    Point3d p = f.PointAt(u, v);
                    var n = FaceNormal(f, u, v);
                    if (!n.IsValid || n.IsTiny()) continue;
                    // Up mode scores only the Z component, so the middle point c plays no part.
                    if (up) { sum += n.Z; continue; }
                    var outDir = p - c;
                    if (!outDir.Unitize()) continue; // on (or effectively at) the common point
                    sum += n * outDir;
                }
            }
            return sum;
        }

        private static double Score(Mesh m, Point3d c, bool up)
        {
            // Normals are recomputed first so scoring reads the current normals of this
            // duplicated, possibly unified mesh.
            m.FaceNormals.ComputeFaceNormals();
            double sum = 0;
            for (int i = 0; i < m.Faces.Count; i++)
            {
                var n = (Vector3d)m.FaceNormals[i];
                if (up) { sum += n.Z; continue; }
                // Each face adds one term regardless of its area. A face centre lying exactly on c
                // adds nothing, because Unitize fails there.
                var d = m.Faces.GetFaceCenter(i) - c;
                if (d.Unitize()) sum += n * d;
            }
            return sum;
        }
    }
}
