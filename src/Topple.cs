/*
 * Runs a Rhino command that lays an object down on a face the user picks. Each picked face is
 * turned until its normal points straight down (-Z), then moved only in Z so the chosen face point
 * lands on the ground level. RunCommand loops on picks and hands each picked object to Lay. Lay
 * asks Frame for the face point and normal, asks Turn for the rotation, adds the Z shift and
 * transforms the object. Both the command and TopplePage read and write the same
 * ToppleSettings.Current, so a change made in either place shows up in the other.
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

namespace Obvitix.Tools.Rhino
{
    [System.Runtime.InteropServices.Guid("38a62a27-32b9-4426-921e-8e68557cedf1")]
    public sealed class ToppleCommand : global::Rhino.Commands.Command
    {
        public override string EnglishName
        {
            get { return "Topple"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc))
                return Result.Cancel;

            ToppleSettings set = ToppleSettings.Current;
            int laid = 0;
            // first is true only on the opening round, so pre-selected objects are accepted and
            // several picks are allowed just that once.
            bool first = true;

            // kept carries the same getter over into the next round after an option click, so the
            // selection in progress goes on instead of starting again.
            GetObject kept = null;
            while (true)
            {
                // Rebuilt every round from set.Copy, so the toggle shows the value saved by the
                // last option click or pick.
                OptionToggle copy = new OptionToggle(set.Copy, "No", "Yes");
                GetObject go = kept;
                // carry is true on the opening round or when resuming after an option. Later
                // rounds use a single Get(), so each pick is laid down at once.
                bool carry = first || go != null;
                kept = null;

                if (go == null)
                {
                    go = new GetObject();
                    go.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter;
                    go.SubObjectSelect = true;
                    go.EnablePreSelect(first, true);
                    go.DeselectAllBeforePostSelect = true;
                    // Lets Enter return GetResult.Nothing, which ends the loop and prints the
                    // summary.
                    go.AcceptNothing(true);
                    if (carry)
                        Picks.Keep(go);
                }
                else
                    go.ClearCommandOptions();

                go.SetCommandPrompt(laid == 0 ? Lang.T("下にする面", "Face to lay down")
                                                : Lang.T("次に下にする面 (Enter で終了)", "Next face to lay down (Enter to finish)"));
                go.AddOptionToggle("Copy", ref copy);

                // The returned index is kept so a later option click can be matched to the Ground
                // list.
                int ground = go.AddOptionList("Ground", ToppleSettings.Grounds, set.Ground);

                SettingsOption.Add(go);

                // In Rhino, GetMultiple with a maximum of 0 means at least one object and no upper
                // limit.
                GetResult res = carry ? go.GetMultiple(1, 0) : go.Get();
                first = false;
                if (res == GetResult.Option)
                {
                    if (go.OptionIndex() == ground)
                        set.Ground = go.Option().CurrentListOptionIndex;
                    // Copy is saved on any option click, not only on a click of the Copy toggle
                    // itself. Clean runs before Save, so the stored values stay in range.
                    set.Copy = copy.CurrentValue;
                    set.Clean();
                    set.Save();
                    SettingsOption.Picked(go, EnglishName, mode);
                    if (carry)
                    {
                        Picks.Option(go);
                        kept = go;
                    }
                    continue;
                }
                if (carry)
                    Picks.Release(go);
                if (res == GetResult.Nothing)
                    break;
                // A cancel or any other result returns at once, with no summary line. It still
                // reports Success if an earlier round laid something down.
                if (res != GetResult.Object)
                    return laid > 0 ? Result.Success : Result.Cancel;

                set.Copy = copy.CurrentValue;
                set.Save();
                // Each picked object is laid down on its own, and only results with a non-empty id
                // count toward laid.
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    if (Lay(doc, go.Object(i), set) != Guid.Empty)
                        laid++;
                }
                doc.Objects.UnselectAll();
                doc.Views.Redraw();
            }

            RhinoApp.WriteLine(string.Format(Lang.T("Topple: {0} 個を倒した{1}", "Topple: {0} object(s) laid down{1}"), laid, set.Copy ? Lang.T(" (コピー)", " as copies") : ""));
            // Nothing rather than Cancel tells Rhino that the user finished normally but nothing
            // changed.
            return laid > 0 ? Result.Success : Result.Nothing;
        }

        // Lay one picked face down. Returns the transformed object's id, or Guid.Empty when nothing
        // was laid down (so the caller can say how much was laid down).
        private static Guid Lay(RhinoDoc doc, ObjRef oref, ToppleSettings set)
        {
            RhinoObject target = oref.Object();
            if (target == null)
                return Guid.Empty;

            Point3d point;
            Vector3d normal;
            if (!Frame(oref, out point, out normal))
            {
                RhinoApp.WriteLine(Lang.T("Topple: そこに使える面がない、スキップ", "Topple: no usable face there, skipped"));
                return Guid.Empty;
            }

            // The lowest Z is read before the object turns, because the Keep ground mode needs the
            // height from before the rotation.
            double z0 = target.Geometry.GetBoundingBox(true).Min.Z;
            Transform turn = Turn(normal, point);
            // Ground index 1 is Keep, matching the order of the choices on the settings page.
            // Index 0 puts the face on Z = 0.
            double rest = set.Ground == 1 ? z0 : 0.0;
            // The right-hand transform applies first. Turn rotates about point, so point does not
            // move; the shift then takes it to Z = rest. For example, a point at Z = 5 with Ground
            // 0 moves down by 5, and its XY stays the same.
            Transform move = Transform.Translation(0, 0, rest - point.Z) * turn;
            // The third argument deletes the original, so with Copy on the object is left in place
            // and a turned copy is added.
            Guid made = doc.Objects.Transform(target, move, !set.Copy);
            if (made == Guid.Empty)
                RhinoApp.WriteLine(string.Format(Lang.T("Topple: Rhino が {0} を動かせない", "Topple: Rhino refused to move {0}"), target.Id));
            return made;
        }

        // flips `normal` exactly onto -Z, turning about the point on the face under the picked spot
        private static Transform Turn(Vector3d normal, Point3d point)
        {
            Vector3d down = -Vector3d.ZAxis;
            double dot = normal * down;
            // A normal that already points down needs no turn.
            if (dot > 1 - 1e-12)
                return Transform.Identity;
            // A normal pointing straight up has a zero cross product with -Z, so a half turn about
            // the X axis through the point is used instead.
            if (dot < -1 + 1e-12)
                return Transform.Rotation(Math.PI, Vector3d.XAxis, point);
            // Turning by the angle between the normal and -Z about normal × down takes the normal
            // onto -Z. For a normal of +X: dot = 0, axis = +Y, and a quarter turn about +Y sends
            // +X to -Z.
            Vector3d axis = Vector3d.CrossProduct(normal, down);
            axis.Unitize();
            // The dot is clamped into [-1, 1] so rounding cannot push it outside the domain of
            // Acos.
            return Transform.Rotation(Math.Acos(Math.Max(-1, Math.Min(1, dot))), axis, point);
        }

        // the unit normal at the picked spot, and a point on the face under it
        private static bool Frame(ObjRef oref, out Point3d point, out Vector3d normal)
        {
            point = Point3d.Unset;
            normal = Vector3d.Unset;
            ComponentIndex index = oref.GeometryComponentIndex;

            // A mesh face pick takes its center as the corner average. Its normal is the sum of
            // the cross products of its triangles, two for a quad. Unitize fails on a degenerate
            // face, and that skips the pick.
            if (index.ComponentIndexType == ComponentIndexType.MeshFace)
            {
                Mesh mesh = oref.Mesh() ?? oref.Object()?.Geometry as Mesh;
                if (mesh == null || index.Index < 0 || index.Index >= mesh.Faces.Count)
                    return false;
                MeshFace face = mesh.Faces[index.Index];
                List<Point3d> corners = new List<Point3d> { mesh.Vertices[face.A], mesh.Vertices[face.B], mesh.Vertices[face.C] };
                if (face.IsQuad)
                    corners.Add(mesh.Vertices[face.D]);
                point = new Point3d(corners.Average(p => p.X), corners.Average(p => p.Y), corners.Average(p => p.Z));
                normal = Vector3d.CrossProduct(corners[1] - corners[0], corners[2] - corners[0]);
                if (face.IsQuad)
                    normal += Vector3d.CrossProduct(corners[2] - corners[0], corners[3] - corners[0]);
                return normal.Unitize();
            }

            BrepFace brepFace = oref.Face();
            // No face comes with the pick when the whole object was selected. A brep is then built
            // from the geometry, using the picked face index when there is one and face 0
            // otherwise.
            if (brepFace == null)
            {
                Brep brep = SolidKit.Of(oref.Object()?.Geometry) ?? (oref.Object()?.Geometry as Surface)?.ToBrep();
                if (brep == null)
                    return false;
                int which = index.ComponentIndexType == ComponentIndexType.BrepFace ? index.Index : 0;
                if (which < 0 || which >= brep.Faces.Count)
                    return false;
                brepFace = brep.Faces[which];
            }

            // The centroid of the face alone can lie off a curved or trimmed face. It is therefore
            // projected back onto the plane or surface below.
            AreaMassProperties area = AreaMassProperties.Compute(brepFace.DuplicateFace(false));
            if (area == null)
                return false;
            Point3d center = area.Centroid;
            Plane plane;
            // Uses the active document's absolute tolerance to decide flatness, or 0.001 when
            // there is no active document.
            if (brepFace.TryGetPlane(out plane, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001))
            {
                normal = plane.ZAxis;
                point = plane.ClosestPoint(center);
            }
            else
            {
                double u, v;
                if (!brepFace.ClosestPoint(center, out u, out v))
                    return false;
                normal = brepFace.NormalAt(u, v);
                point = brepFace.PointAt(u, v);
            }
            // The normal is flipped when the face is reversed against its surface, so it follows
            // the face's orientation within the brep.
            if (brepFace.OrientationIsReversed)
                normal = -normal;
            return normal.Unitize();
        }
    }

    public sealed class TopplePage : SettingsPage
    {
        private readonly CheckBox copy = new CheckBox();
        private RadioGrid ground;

        public override string Title
        {
            get { return T("Topple 設定", "Topple Settings"); }
        }

        protected override Control Create()
        {
            // The choice indexes, 0 for Zero and 1 for Keep, are the values stored in
            // ToppleSettings.Ground.
            ground = Pick(new[] { "Zero", "Keep" }, new[] { T("面を Z = 0 に置く", "the face lands on Z = 0"), T("回す前の一番低い Z に置く", "on the object's lowest Z before it turned") }, 0, null);
            TableLayout grid = Body();
            grid.Rows.Add(new TableRow(Caption(T("接地", "Ground")), ground));
            grid.Rows.Add(new TableRow(null, Check(copy, T("コピーを寝かせる (元は残す)", "lay down a copy (keep the original)"))));
            grid.Rows.Add(new TableRow(null, Note(T("クリックした面が真下を向くようにオブジェクトを回し、面を地面に置きます。面の中心の XY はそのまま", "turns the object so the clicked face looks down and sets it on the ground; the face center keeps its XY"))));
            return grid;
        }

        protected override void Fill()
        {
            ToppleSettings set = ToppleSettings.Current;
            ground.SelectedIndex = set.Ground;
            copy.Checked = set.Copy;
        }

        protected override void Changed()
        {
            ToppleSettings set = ToppleSettings.Current;
            // The index is floored at 0, so a negative selection index never reaches the stored
            // settings.
            set.Ground = Math.Max(0, ground.SelectedIndex);
            // Checked is a nullable bool, so an unset state is stored as false.
            set.Copy = copy.Checked == true;
            set.Clean();
            set.Save();
        }

        protected override void Reset()
        {
            ToppleSettings.Current.Reset();
        }
    }
}
