/*
 * Gathers closed solids from a pick or an object list and provides the Brep helpers that solid
 * commands share. Pick runs the object prompt, adding a settings option only when a page name is
 * given, then passes the chosen objects to Solids. Solids keeps outward-facing copies of closed
 * Breps and reports how many objects it skipped. Box, Grow, Difference, Union and Complement work
 * on those copies, and the boolean helpers return null rather than an empty array or an exception.
 * Done selects the new ids and turns "anything made" into a command result.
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

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// 閉じたソリッドを扱うコマンドの共通部品
    /// </summary>
    static class SolidKit
    {
        /// <summary>
        /// Returns null when the prompt ends with anything but objects. GetMultiple(1, 0) asks for
        /// at least one object with no upper limit.
        /// </summary>
        public static List<(RhinoObject obj, Brep brep)> Pick(
            string name, string prompt, string page = null,
            RunMode mode = RunMode.Interactive)
        {
            var go = new GetObject();
            go.SetCommandPrompt(prompt);
            go.GeometryFilter =
                ObjectType.Surface | ObjectType.Brep | ObjectType.Extrusion;
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            go.GroupSelect = true;

            // The settings option and Picks.Keep are set up only when a page name is given.
            // Without one, an option result falls through to the null return.
            if (page != null)
            {
                SettingsOption.Add(go);
                Picks.Keep(go);
            }

            while (true)
            {
                var res = go.GetMultiple(1, 0);
                // An option result is handed to SettingsOption.Picked and Picks.Option, and then
                // the prompt repeats instead of ending.
                if (res == GetResult.Option && page != null)
                {
                    SettingsOption.Picked(go, page, mode);
                    Picks.Option(go);
                    continue;
                }
                if (res != GetResult.Object) return null;
                break;
            }

            return Solids(name, go.Objects().Select(o => o.Object()));
        }

        /// <summary>
        /// 閉じたソリッドだけ拾う (共通)。
        /// 開いたサーフェスはスキップし、向きそろえて Brep にして返す。
        /// </summary>
        public static List<(RhinoObject obj, Brep brep)> Solids(
            string name, IEnumerable<RhinoObject> objs)
        {
            var list = new List<(RhinoObject, Brep)>();
            int open = 0;
            foreach (var o in objs)
            {
                if (o == null) continue;
                // Of gives a copy or null, so the later Flip never touches document geometry.
                // Geometry that is neither a Brep nor an Extrusion counts as open.
                var brep = Of(o.Geometry);
                if (brep != null && brep.IsSolid)
                {
                    // Inward-facing solids are flipped so that every returned Brep faces outward.
                    if (brep.SolidOrientation == BrepSolidOrientation.Inward)
                        brep.Flip();
                    list.Add((o, brep));
                }
                else open++;
            }
            if (open > 0)
                RhinoApp.WriteLine(Lang.T(
                    "{0}: 開いたオブジェクト {1} 個をスキップ (閉じたソリッドのみ)",
                    "{0}: {1} open object(s) skipped (closed solids only)"),
                    name, open);
            return list;
        }

        /// <summary>
        /// Returns a duplicate of a Brep, a new Brep built from an Extrusion, or null for any other
        /// geometry.
        /// </summary>
        public static Brep Of(GeometryBase g)
        {
            var b = (g as Brep)?.DuplicateBrep();
            if (b == null && g is Extrusion e) b = e.ToBrep();
            return b;
        }

        /// <summary>
        /// Starting from Empty means the first union yields that Brep's own box. An empty input
        /// returns the Empty box.
        /// </summary>
        public static BoundingBox Box(IEnumerable<Brep> breps)
        {
            var bb = BoundingBox.Empty;
            foreach (var b in breps) bb.Union(b.GetBoundingBox(true));
            return bb;
        }

        /// <summary>
        /// A negative d shrinks the box. For example, 0..10 with d = -0.01 becomes 0.01..9.99, and
        /// a d more negative than half the width leaves Min past Max.
        /// </summary>
        public static BoundingBox Grow(BoundingBox bb, double d)
        {
            var v = new Vector3d(d, d, d);
            return new BoundingBox(bb.Min - v, bb.Max + v);
        }

        /// <summary>
        /// Returns null on a failed, empty or throwing boolean, so callers test only one case.
        /// </summary>
        public static Brep[] Difference(
            IEnumerable<Brep> a, IEnumerable<Brep> b, double tol)
        {
            try
            {
                var r = Brep.CreateBooleanDifference(a, b, tol);
                return r != null && r.Length > 0 ? r : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Builds the space of the box not filled by the solids. The box gets each solid's outer
        /// shell appended, flipped inward, as a void. Any inward cavity shell of a solid is flipped
        /// outward and returned as a separate piece. Returns null if any solid reaches the shrunk
        /// box edge or if a result is invalid.
        /// </summary>
        public static Brep[] Complement(
            BoundingBox box, IEnumerable<Brep> solids, double tol)
        {
            try
            {
                // every solid must lie inside the box shrunk a touch
                double eps = Math.Max(10 * tol, 1e-9);
                // For example, tol 0.001 gives eps 0.01. The 1e-9 floor keeps a margin when tol is
                // 0.
                var shell = Grow(box, -eps);
                var apertures = solids.ToList();
                foreach (var b in apertures)
                {
                    var bb = b.GetBoundingBox(true);
                    // Both boxes are axis-aligned, so having both corners inside means the whole
                    // box is inside.
                    if (!shell.Contains(bb.Min) || !shell.Contains(bb.Max))
                        return null;
                }

                // Several solids are unioned first so that overlaps form one void. If the union
                // fails, the raw solids are used instead, and a single solid is used as it is.
                Brep[] holes = (apertures.Count > 1
                    ? Union(apertures, tol) : null)
                    ?? apertures.ToArray();

                var whole = Brep.CreateFromBox(box);
                var cutters = new List<Brep> { whole };
                foreach (var hole in holes)
                {
                    // A union result can hold several disjoint shells, so each connected piece is
                    // handled on its own. A null or empty split falls back to a copy of the whole
                    // hole.
                    var parts = hole.GetConnectedComponents();
                    if (parts == null || parts.Length == 0)
                        parts = new[] { hole.DuplicateBrep() };
                    foreach (var p in parts)
                    {
                        if (!p.IsSolid) return null;
                        // An inward piece is the inner wall of a hollow solid. After the flip it
                        // is an outward solid of its own, while outer shells become inward voids
                        // of the box.
                        bool cavity = p.SolidOrientation == BrepSolidOrientation.Inward;
                        p.Flip();
                        if (cavity) cutters.Add(p);
                        else whole.Append(p);
                    }
                }

                return cutters.All(p => p.IsValid && p.IsSolid)
                    ? cutters.ToArray() : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Follows the same null-on-failure rule as Difference.
        /// </summary>
        public static Brep[] Union(IEnumerable<Brep> a, double tol)
        {
            try
            {
                var r = Brep.CreateBooleanUnion(a, tol);
                return r != null && r.Length > 0 ? r : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>選択結果を残して終了</summary>
        public static Result Done(RhinoDoc doc, IEnumerable<Guid> made)
        {
            // Each id is selected and counted. An empty list gives Failure, and the redraw makes
            // the selection visible.
            int n = 0;
            foreach (var id in made) { doc.Objects.Select(id, true); n++; }
            doc.Views.Redraw();
            return n > 0 ? Result.Success : Result.Failure;
        }
    }
}
