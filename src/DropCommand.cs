/*
 * Moves each picked object, or each group as one rigid body, straight up or down so the bottom of
 * its bounding box lands on a terrain mesh. RunCommand builds that terrain from every other
 * visible, unlocked object through Terrain and Meshes. It casts one vertical ray per group, stores
 * the resulting shift under each member's Id, and hands the shifts to Mover.Translate. Groups
 * whose rays miss stay where they are and are reported as skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino;

/// <summary>Drop: moves the picked objects straight onto the terrain; every other visible,
/// unlocked object is the terrain.</summary>
[System.Runtime.InteropServices.Guid("6c662a0d-ccaa-4260-aa73-b5596cdf9291")]
public sealed class DropCommand : Command
{
    public override string EnglishName => "Drop";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!Trial.Allow(doc))
            return Result.Cancel;

        MoveSettings settings = MoveSettings.Current;

        RhinoObject[] objects = Mover.Pick(
            Lang.T("落とすオブジェクトを選択", "Objects to drop"),
            false, out _, EnglishName, mode);
        if (objects == null)
            return Result.Cancel;
        if (settings.Groups)
            objects = Mover.WithGroups(doc, objects);

        using Progress p = Progress.Start("Drop");

        // The exclude set holds the picked objects after group expansion, so nothing being dropped
        // can serve as terrain for itself; terrains receives how many objects gave meshes.
        Mesh terrain = Terrain(doc, new HashSet<Guid>(objects.Select(o => o.Id)), out int terrains);
        if (p.Cancelled)
            return Progress.CancelResult("Drop");
        if (terrain == null)
        {
            RhinoApp.WriteLine(Lang.T("Drop: 地形が見つからない",
                "Drop: no terrain found"));
            return Result.Nothing;
        }

        // One shift per group: each group falls as one rigid body.
        var groups = new Dictionary<string, List<RhinoObject>>();
        var keyOf = Mover.GroupKeys(objects, settings.Groups);
        foreach (RhinoObject o in objects)
        {
            // Objects sharing a group, also through a nested group, are keyed alike, so they
            // join one rigid body; without Groups each object is its own key.
            string key = keyOf(o);
            if (!groups.TryGetValue(key, out List<RhinoObject> members))
                groups[key] = members = new List<RhinoObject>();
            members.Add(o);
        }

        var drops = new Dictionary<Guid, Vector3d>();
        foreach (List<RhinoObject> members in groups.Values)
        {
            p.Step();
            if (p.Cancelled)
                break;

            // The members' boxes are united; if no member yields a valid box, the group gets no
            // shift and stays put.
            var box = BoundingBox.Empty;
            foreach (RhinoObject o in members)
                box.Union(o.Geometry.GetBoundingBox(true));
            if (!box.IsValid)
                continue;

            // One ray at the bottom-centre: look down first, then up.
            var start = new Point3d((box.Min.X + box.Max.X) / 2, (box.Min.Y + box.Max.Y) / 2, box.Min.Z);
            // The direction is a unit vector, so t is the distance to the first hit and a negative
            // t is a miss. Example: a box from (0,0,5) to (4,2,9) starts the ray at (2,1,5); a
            // terrain face at z 1 gives t 4 and a shift of (0,0,-4).
            double t = Intersection.MeshRay(terrain, new Ray3d(start, -Vector3d.ZAxis));
            Vector3d shift = t >= 0 ? -Vector3d.ZAxis * t : Vector3d.Unset;
            if (t < 0)
            {
                // The terrain is looked for above only when nothing lies below, so an object sunk
                // into the ground rises by the distance up to it.
                t = Intersection.MeshRay(terrain, new Ray3d(start, Vector3d.ZAxis));
                if (t >= 0)
                    shift = Vector3d.ZAxis * t;
            }
            // Both rays missed, for instance when the centre lies past the terrain's edge even
            // though a corner is over it; shift is still Unset and the group is skipped.
            if (!shift.IsValid)
                continue;

            foreach (RhinoObject o in members)
                drops[o.Id] = shift;
        }
        if (p.Cancelled)
            return Progress.CancelResult("Drop");
        p.Dispose();

        // Objects without an entry in drops map to null and stay in place; the picked count minus
        // moved gives the skipped figure printed below.
        int moved = Mover.Translate(doc, objects, o => drops.TryGetValue(o.Id, out Vector3d v) ? v : (Vector3d?)null,
            settings.SelectMoved);
        RhinoApp.WriteLine(Lang.T("Drop: 着地 {0}、スキップ {1}、地形 {2}",
            "Drop: landed {0}, skipped {1}, terrains {2}"), moved, objects.Length - moved, terrains);
        return Result.Success;
    }

    /// <summary>Every visible object that stayed out of the pick and is not locked, meshed once.</summary>
    private static Mesh Terrain(RhinoDoc doc, HashSet<Guid> exclude, out int count)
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
            ObjectTypeFilter = ObjectType.Mesh
                | ObjectType.Extrusion | ObjectType.Brep | ObjectType.Surface | ObjectType.SubD,
        };
        MeshingParameters mp = MeshingParameters.FastRenderMesh;
        var meshes = new List<Mesh>();

        using Progress p = Progress.Start("Drop");
        foreach (RhinoObject o in doc.Objects.GetObjectList(settings))
        {
            p.Step();
            if (p.Cancelled)
                return null;
            // Picked objects and objects on a locked layer never become terrain.
            if (exclude.Contains(o.Id) || o.IsLocked || doc.Layers[o.Attributes.LayerIndex].IsLocked)
                continue;

            Mesh[] pieces = Meshes(o, mp);
            if (pieces.Length == 0)
                continue;
            meshes.AddRange(pieces);
            // count rises once per object that gave at least one mesh, not once per mesh piece.
            count++;
        }

        var united = new Mesh();
        if (meshes.Count > 0)
            united.Append(meshes);
        // All pieces are appended into one mesh so each ray needs a single MeshRay call; a result
        // without faces comes back as null, which RunCommand reports as no terrain.
        return united.Faces.Count > 0 ? united : null;
    }

    /// <summary>The meshes of one object: a mesh as it is, a SubD meshed, else its render
    /// meshes, else the surface or polysurface meshed now.</summary>
    private static Mesh[] Meshes(RhinoObject o, MeshingParameters mp)
    {
        try
        {
            switch (o.Geometry)
            {
                case Mesh mesh:
                    return new[] { mesh };
                case SubD sub:
                    // SubD is meshed at density 2, and a null result becomes an empty array rather
                    // than a null entry.
                    return new[] { Mesh.CreateFromSubD(sub, 2) }.Where(m => m != null).ToArray();
            }

            // Existing render meshes are reused only when every one is present; otherwise the
            // geometry is meshed now with the fast render parameters.
            Mesh[] rendered = o.GetMeshes(MeshType.Render);
            if (rendered != null && rendered.Length > 0 && rendered.All(m => m != null))
                return rendered;

            Brep brep = o.Geometry as Brep ?? (o.Geometry as Extrusion)?.ToBrep() ?? (o.Geometry as Surface)?.ToBrep();
            return brep != null ? (Mesh.CreateFromBrep(brep, mp) ?? new Mesh[0]) : new Mesh[0];
        }
        catch (Exception)
        {
            // A meshing failure makes the object contribute nothing instead of ending the command.
            return new Mesh[0];
        }
    }
}
