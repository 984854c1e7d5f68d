/*
 * Tilts picked objects toward the normals of a chosen base. RunCommand collects the objects,
 * widened to their groups when the Move settings turn groups on, then asks for a base that is not
 * among them while the Tilt option can be changed and saved. Base turns that base into a
 * closest-point normal lookup. The objects are bucketed into items, and each item gets one
 * rotation from its current up direction toward a blend of world Z and the base normal. The
 * rotations are kept by object id and handed to Mover.Apply only after the loop, so a cancel
 * returns before anything is transformed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Obvitix.Tools.Rhino
{
    // Root -- tilt objects toward the normals of a base surface, polysurface, mesh or SubD.
    //
    // Pick the objects, then the base. Each object (or each group, when groups are on)
    // is rotated about its insertion point, or else the bottom centre of its bounding box,
    // so that its upright direction swings toward the base normal nearest that point.
    // Tilt is how far the direction swings, in percent.
    [System.Runtime.InteropServices.Guid("DC55208F-1C19-4BC9-B7D4-4E10A2C18ED1")]
    public sealed class RootCommand : Command
    {
        public override string EnglishName { get { return "Root"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) { return Result.Cancel; }
            RootSettings s = RootSettings.Current;
            MoveSettings ms = MoveSettings.Current;

            GetResult mr;
            RhinoObject[] picked = Mover.Pick(
                Lang.T("面に沿わせるオブジェクトを選択", "Objects to root"), false, out mr, EnglishName, mode);
            if (picked == null) { return Result.Cancel; }
            if (ms.Groups) { picked = Mover.WithGroups(doc, picked); }
            // Ids of every object to be tilted, including group members added above; the base
            // filter below uses them so the base cannot also be one of the moved objects.
            HashSet<Guid> taken = new HashSet<Guid>(picked.Select(delegate(RhinoObject o) { return o.Id; }));

            GetObject gb = new GetObject();
            gb.SetCommandPrompt(Lang.T("ベースのサーフェス・ポリサーフェス・メッシュ・SubD を選択",
                "Base surface, polysurface, mesh or SubD"));
            gb.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter |
                ObjectType.Mesh | ObjectType.SubD | ObjectType.Extrusion;
            gb.SetCustomGeometryFilter(delegate(RhinoObject o, GeometryBase g, ComponentIndex ci)
                { return o != null && !taken.Contains(o.Id); });
            // Preselection is off for the base, so objects still selected from the first pick are
            // not taken as the base.
            gb.EnablePreSelect(false, true);
            gb.SubObjectSelect = false;
            gb.DeselectAllBeforePostSelect = false;

            OptionInteger tilt = new OptionInteger(s.Tilt, 0, 100);
            GetResult pr;
            // Each option click rebuilds the options and asks again; any other result ends the
            // loop. A click on the shared settings option may change RootSettings elsewhere, so
            // the local Tilt option is reloaded from s.Tilt. A change to Tilt itself is saved at
            // once.
            for (;;)
            {
                gb.ClearCommandOptions();
                gb.AddOptionInteger("Tilt", ref tilt, Lang.T("傾き % (0 = 鉛直、100 = 法線)", "Tilt % (0 = upright, 100 = normal)"));
                SettingsOption.Add(gb);
                pr = gb.Get();
                if (pr == GetResult.Option && SettingsOption.Picked(gb, EnglishName, mode))
                { tilt.CurrentValue = s.Tilt; continue; }
                if (pr != GetResult.Option) { break; }
                s.Tilt = tilt.CurrentValue;
                s.Save();
            }
            // Only an object pick goes on; Enter, Escape or anything else ends the command without
            // changes.
            if (pr != GetResult.Object) { return Result.Cancel; }

            // ground maps a point to the base normal nearest it, or to Vector3d.Unset when no
            // closest point is found; Base returns null when the base cannot be used at all.
            Func<Point3d, Vector3d> ground = Base(gb.Object(0).Object());
            if (ground == null)
            {
                RhinoApp.WriteLine(Lang.T("Root: ベースに使える形状がない", "Root: the base has no usable geometry"));
                return Result.Nothing;
            }
            // Tilt is an integer 0 to 100, so k runs from 0 to 1; Tilt 40 gives k = 0.4.
            double k = s.Tilt / 100.0;

            // one item per object, or per group when groups are on
            Dictionary<string, List<RhinoObject>> items = new Dictionary<string, List<RhinoObject>>();
            Func<RhinoObject, string> keyOf = Mover.GroupKeys(picked, ms.Groups);
            foreach (RhinoObject o in picked)
            {
                // Objects sharing a group, also through a nested group, are keyed alike, so an
                // object in several groups joins only one item.
                string key = keyOf(o);
                List<RhinoObject> lst;
                if (!items.TryGetValue(key, out lst)) { items[key] = lst = new List<RhinoObject>(); }
                lst.Add(o);
            }

            // One transform per object id; every member of an item gets the same transform, so a
            // group turns as one rigid piece about one point.
            Dictionary<Guid, Transform> swing = new Dictionary<Guid, Transform>();
            bool cancelled = false;
            using (Progress p = Progress.Start("Root", items.Count, true))
            foreach (List<RhinoObject> lst in items.Values)
            {
                p.Step();
                // The cancel check comes first in each pass, so a cancel skips the rest of the
                // items and leaves swing unused.
                if (p.Cancelled) { cancelled = true; break; }
                Point3d at;
                Vector3d current = Vector3d.ZAxis;
                // Only a lone block instance uses its insertion point and its own up axis; a group
                // that contains an instance is handled by its bounding box with world Z as its
                // current up.
                InstanceObject inst = lst.Count == 1 ? lst[0] as InstanceObject : null;
                if (inst != null)
                {
                    at = inst.InsertionPoint;
                    // The instance's own Z axis is the start of the swing, so a block that already
                    // leans is turned from its lean to the target rather than having the tilt
                    // added on top. If the transformed axis cannot be unitized, world Z is used.
                    Vector3d up = inst.InstanceXform * Vector3d.ZAxis;
                    if (up.Unitize()) { current = up; }
                }
                else
                {
                    BoundingBox box = BoundingBox.Empty;
                    // Accurate boxes of all members are merged; an item whose box stays invalid
                    // gets no transform.
                    foreach (RhinoObject o in lst) { box.Union(o.Geometry.GetBoundingBox(true)); }
                    if (!box.IsValid) { continue; }
                    // Bottom centre of the box: a box from (0,0,2) to (4,6,10) gives (2,3,2).
                    at = new Point3d(box.Center.X, box.Center.Y, box.Min.Z);
                }
                Vector3d n = ground(at);
                // An Unset or zero normal skips the item, so it gets no entry in swing.
                if (!n.IsValid || !n.Unitize()) { continue; }
                // Normals are flipped into the upper half so objects always lean up and away from
                // the base: a normal of (0,0,-1) becomes (0,0,1).
                if (n.Z < 0) { n.Reverse(); }
                // Linear blend of world Z and the normal: with n = (1,0,0) and k = 0.5 the sum is
                // (0.5,0,0.5), unitized to about (0.707,0,0.707), a 45 degree lean. k = 0 keeps Z,
                // k = 1 follows n.
                Vector3d want = Vector3d.ZAxis * (1 - k) + n * k;
                if (!want.Unitize()) { continue; }
                Transform xf = Transform.Rotation(current, want, at);
                if (!xf.IsValid) { continue; }
                // Items skipped above have no entry, so the delegate below gives null for their
                // objects and they count toward skipped.
                foreach (RhinoObject o in lst) { swing[o.Id] = xf; }
            }
            if (cancelled) { return Progress.CancelResult("Root"); }

            // done counts objects Mover.Apply reports as moved; the rest of picked is reported as
            // skipped.
            int done = Mover.Apply(doc, picked, delegate(RhinoObject o)
                { Transform xf; return swing.TryGetValue(o.Id, out xf) ? (Transform?)xf : null; },
                ms.SelectMoved);
            RhinoApp.WriteLine(Lang.T("Root: {0} 個を傾け、{1} 個スキップ、傾き {2}%",
                "Root: tilted {0}, skipped {1}, tilt {2}%"), done, picked.Length - done, s.Tilt);
            return Result.Success;
        }

        // The base's normal at the closest point: breps (and surfaces and extrusions
        // turned into breps) directly, meshes and SubD through a mesh.
        private static Func<Point3d, Vector3d> Base(RhinoObject o)
        {
            // Conversions, meshing and normal computation may throw; any exception makes the base
            // unusable and returns null.
            try
            {
                Brep br = o.Geometry as Brep;
                Extrusion ex = o.Geometry as Extrusion;
                Surface su = o.Geometry as Surface;
                // Extrusions and surfaces are turned into a brep once, here; the returned delegate
                // keeps that brep for all later lookups.
                if (br == null && ex != null) { br = ex.ToBrep(); }
                if (br == null && su != null) { br = su.ToBrep(); }
                if (br != null)
                {
                    return delegate(Point3d p)
                    {
                        Vector3d n; Point3d cp; ComponentIndex ci; double s, t;
                        // A maximum distance of 0 means no distance limit, so every point finds a
                        // closest point on the brep; a failed lookup returns Unset for the caller
                        // to skip.
                        return br.ClosestPoint(p, out cp, out ci, out s, out t, 0, out n)
                            ? n : Vector3d.Unset;
                    };
                }
                Mesh mesh = o.Geometry as Mesh;
                SubD sd = o.Geometry as SubD;
                // The document's mesh is duplicated so computing normals below does not alter it;
                // a SubD is meshed at density 2.
                Mesh src = mesh != null ? mesh.DuplicateMesh() : (sd != null ? Mesh.CreateFromSubD(sd, 2) : null);
                if (src == null || src.Faces.Count == 0) { return null; }
                // Normals are computed up front so NormalAt has vertex normals to interpolate at
                // each lookup.
                src.FaceNormals.ComputeFaceNormals();
                src.Normals.ComputeNormals();
                return delegate(Point3d p)
                {
                    // A distance limit of 0 means no limit; a null closest point returns Unset.
                    MeshPoint on = src.ClosestMeshPoint(p, 0);
                    return on != null ? src.NormalAt(on) : Vector3d.Unset;
                };
            }
            catch (Exception) { return null; }
        }
    }
}
