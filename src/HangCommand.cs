/*
 * Hangs the picked objects under whatever lies above them. It merges the other visible, unlocked
 * surfaces and meshes into one mesh, casts a ray straight up from the top centre of each block of
 * objects, and lifts the block so its top stops Gap below the first hit. A block is a whole group
 * or a single object, and every member of a block moves by the same vector. Gap and Cord are saved
 * after each option round. When Cord is on, it draws a line on its own layer for each hung block,
 * from the block's new top up to the ceiling.
 */
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Obvitix.Tools.Rhino
{
    [System.Runtime.InteropServices.Guid("0a1bd75b-9507-4122-8762-5afebb5304b3")]
    public sealed class HangCommand : global::Rhino.Commands.Command
    {
        private const string LayerName = "○Hang";

        public override string EnglishName => "Hang";

        protected override global::Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return global::Rhino.Commands.Result.Cancel;
            HangSettings settings = HangSettings.Current;
            MoveSettings moveSettings = MoveSettings.Current;
            RhinoObject[] objects;
            var go = new global::Rhino.Input.Custom.GetObject();
            go.SetCommandPrompt(Lang.T("吊るすオブジェクトを選択", "Objects to hang"));
            go.EnablePreSelect(true, true);
            go.SubObjectSelect = false;
            Picks.Keep(go);
            global::Rhino.Input.GetResult got;
            while (true)
            {
                go.ClearCommandOptions();
                // The options are rebuilt on every pass so that each prompt shows the values saved
                // by the pass before it. Gap may range from 0 to 1e12.
                var gap = new OptionDouble(settings.Gap, 0.0, 1.0e12);
                var cord = new OptionToggle(settings.Cord, "No", "Yes");
                go.AddOptionDouble("Gap", ref gap, Lang.T("天井からの距離", "distance below the ceiling"));
                go.AddOptionToggle("Cord", ref cord);
                SettingsOption.Add(go);
                // At least one object is needed and there is no upper limit.
                got = go.GetMultiple(1, 0);
                // Values are written back and saved on every pass, including the last pass, which
                // ends in a pick or a cancel.
                settings.Gap = gap.CurrentValue;
                settings.Cord = cord.CurrentValue;
                settings.Clean();
                settings.Save();
                if (got != global::Rhino.Input.GetResult.Option) break;
                SettingsOption.Picked(go, this.EnglishName, mode);
                Picks.Option(go);
            }
            if (got != global::Rhino.Input.GetResult.Object)
            {
                Picks.Release(go);
                return global::Rhino.Commands.Result.Cancel;
            }
            // Null objects are dropped and repeated objects are kept once.
            objects = go.Objects().Select(o => o.Object()).Where(o => o != null).Distinct().ToArray();
            Picks.Release(go);
            if (moveSettings.Groups)
                objects = Mover.WithGroups(doc, objects);
            using (var progress = Progress.Start("Hang", 0, true))
            {
                // The objects being hung are left out of the ceiling, so the ray cannot hit the
                // block it starts from.
                var ignore = new HashSet<Guid>(objects.Select(o => o.Id));
                // The ceiling count reports how many objects contributed meshes, not how many
                // meshes there are.
                Mesh ceiling = Ceiling(doc, ignore, out int ceilings);
                if (progress.Cancelled) return Progress.CancelResult("Hang");
                if (ceiling == null)
                {
                    RhinoApp.WriteLine(Lang.T("Hang: 吊るす先がない", "Hang: nothing to hang from"));
                    return global::Rhino.Commands.Result.Nothing;
                }
                var groups = new Dictionary<string, List<RhinoObject>>();
                var keyOf = Mover.GroupKeys(objects, moveSettings.Groups);
                foreach (RhinoObject o in objects)
                {
                    // Grouped objects share a key, also through a nested group, so a whole group
                    // moves as one block by a single offset. Ungrouped objects key on their own id.
                    string key = keyOf(o);
                    List<RhinoObject> block;
                    if (!groups.TryGetValue(key, out block)) groups[key] = block = new List<RhinoObject>();
                    block.Add(o);
                }
                var moves = new Dictionary<Guid, Vector3d>();
                var cords = new List<Line>();
                foreach (var block in groups.Values)
                {
                    progress.Step(0);
                    BoundingBox box = BoundingBox.Empty;
                    // The box covers the geometry of every member, so a group is measured as one
                    // shape.
                    foreach (RhinoObject o in block) box.Union(o.Geometry.GetBoundingBox(true));
                    // A block with no valid box gets no entry in moves.
                    if (!box.IsValid) continue;
                    var start = new Point3d(box.Center.X, box.Center.Y, box.Max.Z);
                    // The direction is a unit vector, so the ray parameter equals the distance. A
                    // negative result means nothing is above, and the block is skipped.
                    double distance = Intersection.MeshRay(ceiling, new Ray3d(start, Vector3d.ZAxis));
                    if (distance < 0) continue;
                    // Example: the top is at z 2, the hit is at z 10 and Gap is 0.5, so distance
                    // is 8 and up is 7.5. The top then ends at z 9.5. A Gap larger than distance
                    // gives a negative vector.
                    Vector3d up = Vector3d.ZAxis * (distance - settings.Gap);
                    foreach (RhinoObject o in block) moves[o.Id] = up;
                    // Cords are drawn only when Gap is larger than the model tolerance, so no
                    // zero-length line is added. Each line runs from the moved top centre to the
                    // hit point.
                    if (settings.Cord && settings.Gap > doc.ModelAbsoluteTolerance)
                        cords.Add(new Line(start + up, start + Vector3d.ZAxis * distance));
                }
                if (progress.Cancelled) return Progress.CancelResult("Hang");
                progress.Dispose();
                // An object with no entry in moves yields null. The summary counts everything not
                // moved as having nothing above it.
                int moved = Mover.Translate(doc, objects, o => { Vector3d v; return moves.TryGetValue(o.Id, out v) ? v : (Vector3d?)null; }, moveSettings.SelectMoved);
                int drawn = 0;
                if (cords.Count > 0)
                {
                    // The cords go on a grey layer with the constant's name.
                    int index = QuickOut.LayerIndex(doc, LayerName, Color.FromArgb(90, 90, 90));
                    ObjectAttributes attr = QuickOut.Attr(doc, index);
                    foreach (Line cord in cords)
                        if (doc.Objects.AddCurve(new PolylineCurve(new[] { cord.From, cord.To }), attr) != Guid.Empty) drawn++;
                    doc.Views.Redraw();
                }
                RhinoApp.WriteLine(string.Format(Lang.T("Hang: 吊るした {0}、上に何もない {1}、天井 {2}{3}", "Hang: hung {0}, nothing above {1}, ceilings {2}{3}"),
                    moved, objects.Length - moved, ceilings, drawn > 0 ? string.Format(Lang.T("、{1} に吊り紐 {0} 本", ", cords {0} on {1}"), drawn, LayerName) : ""));
                // The result is Nothing when no object moved, even if the selection was valid.
                return moved > 0 ? global::Rhino.Commands.Result.Success : global::Rhino.Commands.Result.Nothing;
            }
        }

        /// <summary>
        /// Collects every normal, visible object of the solid, surface or mesh types that is not
        /// excluded and not locked on itself or on its layer. It meshes these objects and appends
        /// them into one mesh. It returns null on cancel or when no faces result.
        /// </summary>
        private static Mesh Ceiling(RhinoDoc doc, HashSet<Guid> exclude, out int count)
        {
            count = 0;
            var settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = false,
                HiddenObjects = false,
                VisibleFilter = true,
                IncludeLights = false,
                IncludeGrips = false,
                ObjectTypeFilter = global::Rhino.DocObjects.ObjectType.Brep | global::Rhino.DocObjects.ObjectType.Extrusion |
                    global::Rhino.DocObjects.ObjectType.SubD | global::Rhino.DocObjects.ObjectType.Surface |
                    global::Rhino.DocObjects.ObjectType.Mesh
            };
            MeshingParameters mp = MeshingParameters.FastRenderMesh;
            var meshes = new List<Mesh>();
            using (var progress = Progress.Start("Hang", 0, true))
            {
                foreach (RhinoObject o in doc.Objects.GetObjectList(settings))
                {
                    progress.Step(0);
                    if (progress.Cancelled) return null;
                    // The lock checks on the object and on its layer are in addition to the
                    // enumerator filter.
                    if (exclude.Contains(o.Id) || o.IsLocked || doc.Layers[o.Attributes.LayerIndex].IsLocked) continue;
                    Mesh[] found = Meshes(o, mp);
                    if (found.Length == 0) continue;
                    meshes.AddRange(found);
                    count++;
                }
                var ceiling = new Mesh();
                // The meshes are joined into one so that each block needs a single ray test.
                if (meshes.Count > 0) ceiling.Append(meshes);
                return ceiling.Faces.Count > 0 ? ceiling : null;
            }
        }

        /// <summary>
        /// A mesh is used as it is, and a SubD is meshed at density 2. Any other object uses its
        /// render meshes when every one of them exists. Otherwise it is converted to a Brep and
        /// meshed with the fast render parameters.
        /// </summary>
        private static Mesh[] Meshes(RhinoObject o, MeshingParameters mp)
        {
            try
            {
                if (o.Geometry is Mesh mesh) return new[] { mesh };
                if (o.Geometry is SubD subD) return new[] { Mesh.CreateFromSubD(subD, 2) }.Where(m => m != null).ToArray();
                Mesh[] drawn = o.GetMeshes(MeshType.Render);
                if (drawn != null && drawn.Length > 0 && drawn.All(m => m != null)) return drawn;
                Brep brep = o.Geometry as Brep ?? (o.Geometry as Extrusion)?.ToBrep() ?? (o.Geometry as Surface)?.ToBrep();
                return brep != null ? (Mesh.CreateFromBrep(brep, mp) ?? new Mesh[0]) : new Mesh[0];
            }
            catch (Exception) { return new Mesh[0]; }
        }
    }
}
