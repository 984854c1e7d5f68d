using System;
using System.Collections.Generic;
using System.Drawing;
using Point = System.Drawing.Point;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace Obvitix.Tools.Rhino
{
    // Objects carrying a command name in their `quick.run` user text act as
    // buttons. A left press on one (without Shift or Ctrl) is swallowed, so
    // Rhino never sees it, and the button is drawn pressed. If the cursor is
    // released within a few pixels of the press, the command is run once
    // Rhino is idle; dragged further, nothing happens.
    internal sealed class RunSwitch : MouseCallback
    {
        private static RunSwitch instance;
        public const string Key = "quick.run";
        private static string pending;
        private static string down;        // Name of the command under the mouse-down
        private static Point downAt;       // Where the left button went down
        private const int Slop = 4;        // Pixels of cursor movement still counted as a click

        public static void Install()
        {
            if (instance != null) return;
            instance = new RunSwitch { Enabled = true };
            // Buttons are never left selected.
            RhinoDoc.SelectObjects += NeverSelected;
        }

        static void NeverSelected(object sender, RhinoObjectSelectionEventArgs e)
        {
            try
            {
                // Deselecting inside the selection event keeps a button from staying selected,
                // even when it is caught in a window selection.
                foreach (var o in e.RhinoObjects)
                    if (!string.IsNullOrWhiteSpace(o.Attributes.GetUserString(Key)))
                        o.Select(false);
            }
            catch (Exception x) { RhinoApp.WriteLine($"{nameof(RunSwitch)}: {x.Message}"); }
        }

        // Press: remember which command button is under the cursor, and take the
        // click so Rhino itself never sees it.
        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            down = null;
            try
            {
                if (e.MouseButton != MouseButton.Left || e.ShiftKeyDown || e.CtrlKeyDown) return;
                // A second press while a click is still waiting for idle would overwrite
                // `pending`, so presses are ignored until Fire has run.
                if (Busy() || pending != null) return;              // A click is already going through
                var view = e.View;
                var doc = view?.Document;
                if (doc == null) return;

                RhinoObject hit;
                string cmd = Under(doc, view, e.ViewportPoint, out hit);
                if (string.IsNullOrEmpty(cmd) || !Command.IsValidCommandName(cmd)) return;
                if (Command.LookupCommandId(cmd, true) == Guid.Empty) return;

                down = cmd;
                downAt = e.ViewportPoint;
                // Cancelling here also keeps Rhino from starting a selection or window drag from
                // this press.
                e.Cancel = true;                         // No command may start on press
                Press.Show(view, hit);
            }
            catch (Exception x) { RhinoApp.WriteLine($"{nameof(RunSwitch)}: {x.Message}"); }
        }

        // Release: run the command, but only if the cursor has not moved on
        // since the press. Dragging off simply cancels.
        protected override void OnMouseUp(MouseCallbackEventArgs e)
        {
            // `down` is cleared before any check, so a release that is not matched by a taken
            // press is left to Rhino untouched.
            string held = down;
            down = null;
            if (held == null || e.MouseButton != MouseButton.Left) return;

            try
            {
                // The release is swallowed even when dragged off, since its press was swallowed
                // too.
                e.Cancel = true;
                var at = e.ViewportPoint;
                if (Math.Abs(at.X - downAt.X) > Slop || Math.Abs(at.Y - downAt.Y) > Slop)
                {
                    Press.Hide();                  // Dragged off: nothing happens
                    return;
                }
                // A command may have started between press and release; the pressed look is still
                // cleared so it never sticks.
                if (Busy() || pending != null) { Press.Hide(); return; }
                RhinoApp.WriteLine($"{nameof(RunSwitch)}: {held}");
                pending = held;
                // Running the script from inside the mouse callback would nest it in the mouse
                // event; Idle defers it until that event has returned.
                RhinoApp.Idle += Fire;          // Run it once Rhino is idle
            }
            catch (Exception x) { RhinoApp.WriteLine($"{nameof(RunSwitch)}: {x.Message}"); }
        }

        // Double-clicking a plain viewport runs the last command. On a switch
        // that must not happen, so swallow it.
        protected override void OnMouseDoubleClick(MouseCallbackEventArgs e)
        {
            try
            {
                if (e.MouseButton != MouseButton.Left) return;
                var view = e.View;
                var doc = view?.Document;
                if (doc == null) return;
                if (Under(doc, view, e.ViewportPoint) != null) e.Cancel = true;
            }
            catch (Exception x) { RhinoApp.WriteLine($"{nameof(RunSwitch)}: {x.Message}"); }
        }

        // A command is running, or waiting in its routine for the next one
        static bool Busy()
        {
            try
            {
                var stack = Command.GetCommandStack();
                // Either test alone can miss a command that is paused waiting for input.
                return Command.InCommand() || (stack != null && stack.Length > 0);
            }
            catch { return true; }
        }

        static void Fire(object sender, EventArgs e)
        {
            // Unhooked first, so an exception below cannot leave Fire attached and firing on every
            // idle.
            RhinoApp.Idle -= Fire;
            string cmd = pending;
            pending = null;
            Press.Hide();
            // Busy is checked again because another command may have begun before idle arrived.
            // The leading underscore makes Rhino take the English command name.
            try { if (cmd != null && !Busy()) RhinoApp.RunScript($"_{cmd}", false); }
            catch (Exception x) { RhinoApp.WriteLine($"{nameof(RunSwitch)}: {x.Message}"); }
        }

        // The command of the smallest command button beneath `at`, or null
        static string Under(RhinoDoc doc, RhinoView view, Point at) => Under(doc, view, at, out _);

        // The button beneath `at`, both its command and the object it belongs
        // to. Each candidate's 3-D bounding box is projected corner by corner
        // onto the screen; buttons with a corner behind the camera are skipped,
        // and of the boxes that contain `at` the smallest wins.
        static string Under(RhinoDoc doc, RhinoView view, Point at, out RhinoObject hit)
        {
            hit = null;
            var vp = view.ActiveViewport;
            string best = null;
            double bestSize = double.MaxValue;
            bool perspective = vp.IsPerspectiveProjection;
            var eye = vp.CameraLocation;
            var gaze = vp.CameraDirection; gaze.Unitize();
            var settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = true,
                HiddenObjects = false,
                VisibleFilter = true,
            };
            foreach (var o in doc.Objects.GetObjectList(settings))
            {
                string cmd = o.Attributes.GetUserString(Key);
                if (string.IsNullOrWhiteSpace(cmd)) continue;

                var box = o.Geometry.GetBoundingBox(true);
                if (!box.IsValid) continue;

                double left = double.MaxValue, bottom = double.MaxValue,
                       right = double.MinValue, top = double.MinValue;
                bool behind = false;
                foreach (var corner in box.GetCorners())
                {
                    // With a corner at or behind the eye plane, WorldToClient gives a mirrored or
                    // unbounded point, so the whole button is skipped. Parallel views have no such
                    // plane.
                    if (perspective && ((corner - eye) * gaze) <= 0) { behind = true; break; }
                    var c = vp.WorldToClient(corner);
                    if (c.X < left) left = c.X;
                    if (c.Y < bottom) bottom = c.Y;
                    if (c.X > right) right = c.X;
                    if (c.Y > top) top = c.Y;
                }
                if (behind) continue;
                // Three pixels of margin around the projected box, so thin or tiny buttons can
                // still be hit.
                if (at.X < left - 3 || at.X > right + 3 ||
                    at.Y < bottom - 3 || at.Y > top + 3) continue;
                // Screen area in pixels squared; of nested buttons, the smaller is chosen. With
                // equal areas, the first one found keeps the hit.
                double size = (right - left) * (top - bottom);
                if (size >= bestSize) continue;
                bestSize = size;
                // The command is trimmed here, so user text with padding still passes
                // IsValidCommandName.
                best = cmd.Trim();
                hit = o;
            }
            return best;
        }
    }

    // A push: while a switch is down, it is redrawn pressed in the viewport
    // where it was clicked.
    //
    // All objects of the button (the hit one and those grouped with it that
    // carry the same command) are hidden in that viewport only. Parts named
    // `switch.base` are drawn again where they are; everything else is drawn
    // as meshes sunk, shrunk a little about the button's centre and darkened.
    // Parts that give no mesh are drawn pushed as they are.
    internal sealed class Press : DisplayConduit
    {
        static readonly Press one = new Press();

        private const double Dimmed = 0.82;
        private const double Shrink = 0.96;
        private const double Sink = 0.45;

        readonly List<RhinoObject> parts = new List<RhinoObject>();
        readonly List<(RhinoObject Leaf, Transform Xf, bool Own)> leaves = new List<(RhinoObject, Transform, bool)>();
        readonly List<(Mesh Mesh, DisplayMaterial Material)> pressed = new List<(Mesh, DisplayMaterial)>();
        readonly List<(RhinoObject Leaf, Transform Xf)> loose = new List<(RhinoObject, Transform)>();
        readonly HashSet<Guid> ids = new HashSet<Guid>();
        Transform push;
        RhinoView view;

        public static void Show(RhinoView v, RhinoObject hit)
        {
            try
            {
                // Any earlier press is cleared first, so only one button is ever drawn pressed.
                Hide();
                if (v == null || hit == null) return;
                var doc = hit.Document;

                one.parts.Clear();
                one.ids.Clear();
                one.parts.Add(hit);
                string cmd = hit.Attributes.GetUserString(RunSwitch.Key);
                // Only group members with exactly the same command text are taken, so a group can
                // hold several buttons.
                foreach (int g in hit.Attributes.GetGroupList() ?? new int[0])
                    foreach (var other in doc.Objects.FindByGroup(g))
                        if (other.Id != hit.Id && other.Attributes.GetUserString(RunSwitch.Key) == cmd)
                            one.parts.Add(other);

                // Every object in the button, blocks resolved, transformed to where it appears
                one.leaves.Clear();
                foreach (var o in one.parts)
                {
                    one.ids.Add(o.Id);
                    Leaves(o, Transform.Identity, one.leaves);
                }
                var box = BoundingBox.Empty;
                foreach (var l in one.leaves)
                    if (l.Own) box.Union(l.Leaf.Geometry.GetBoundingBox(l.Xf));
                // If every leaf is named `switch.base` there is nothing to push, and the button is
                // drawn as it is.
                if (!box.IsValid) return;

                var centre = box.Center;
                // Scale about the centre is applied first and the drop second. Example: a box 10
                // high with its centre at the origin sinks 4.5 and shrinks to 96 %.
                one.push = Transform.Translation(0, 0, -Sink * (box.Max.Z - box.Min.Z))
                         * Transform.Scale(centre, Shrink);

                // Every pushable mesh in the button, with its material.
                one.pressed.Clear();
                one.loose.Clear();
                var mode = v.ActiveViewport.DisplayMode;
                // Display modes are matched by English name; any mode containing "Render" uses
                // material colours.
                bool rendered = mode != null && mode.EnglishName.IndexOf("Render", StringComparison.OrdinalIgnoreCase) >= 0;
                foreach (var l in one.leaves)
                {
                    if (!l.Own) continue;       // The `switch.base` parts stay where they are
                    var xf = one.push * l.Xf;
                    var material = Dim(l.Leaf, rendered);
                    int made = 0;
                    foreach (var mesh in Meshes(l.Leaf, xf)) { one.pressed.Add((mesh, material)); made++; }
                    // Curves, points and objects not yet meshed give no render mesh and are drawn
                    // whole with the push instead.
                    if (made == 0) one.loose.Add((l.Leaf, xf));
                }

                one.view = v;
                one.Enabled = true;
                v.Redraw();
            }
            catch (Exception x) { RhinoApp.WriteLine($"{nameof(RunSwitch)}: {x.Message}"); }
        }

        public static void Hide()
        {
            try
            {
                if (!one.Enabled) return;
                one.Enabled = false;
                // The redraw must come before `view` is cleared, or the view that was pressed
                // would keep the stale image.
                one.view?.Redraw();
                one.view = null;
            }
            catch (Exception x) { RhinoApp.WriteLine($"{nameof(RunSwitch)}: {x.Message}"); }
        }

        /// <summary>
        /// Only the active viewport of the pressed view is matched, so other viewports in the same
        /// view are left alone.
        /// </summary>
        bool Mine(RhinoViewport vp) => view != null && vp.Id == view.ActiveViewportID;

        // The real button is hidden in the pressed viewport only.
        protected override void ObjectCulling(CullObjectEventArgs e)
        {
            try { if (e.RhinoObject != null && ids.Contains(e.RhinoObject.Id) && Mine(e.Viewport)) e.CullObject = true; }
            catch { }
        }

        // The `switch.base` parts are drawn in place, then the pushed meshes,
        // then whatever gave no mesh, pushed as well. Other viewports are left
        // alone.
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            try
            {
                if (!Mine(e.Viewport)) return;
                foreach (var l in leaves)
                    if (!l.Own) e.Display.DrawObject(l.Leaf, l.Xf);
                foreach (var (mesh, material) in pressed) e.Display.DrawMeshShaded(mesh, material);
                foreach (var (leaf, xf) in loose) e.Display.DrawObject(leaf, xf);
            }
            catch { }
        }

        // The object's own colour, darkened a little: its material when the
        // viewport shows rendered objects, else its draw colour. The
        // material's specular colour and shine are kept, and its emission is
        // darkened the same way.
        static DisplayMaterial Dim(RhinoObject o, bool rendered)
        {
            // Alpha is dropped and each channel scaled by 0.82, so 200 becomes 164.
            Color D(Color c) => Color.FromArgb((int)(c.R * Dimmed), (int)(c.G * Dimmed), (int)(c.B * Dimmed));
            var color = Color.White;
            try { color = rendered ? o.GetMaterial(true).DiffuseColor : o.Attributes.DrawColor(o.Document); }
            catch { }
            var m = new DisplayMaterial(D(color));
            if (rendered) try
            {
                var material = o.GetMaterial(true);
                if (material != null)
                {
                    m.Specular = material.SpecularColor;
                    // Shine is scaled down to 0..1, the range DisplayMaterial takes.
                    m.Shine = material.Shine / Material.MaxShine;
                    m.Emission = D(material.EmissionColor);
                }
            }
            catch { }
            return m;
        }

        // Every object a block contains, indirectly too, with the transform that
        // places it; an object that is no block is added itself.
        static void Leaves(RhinoObject o, Transform xf, List<(RhinoObject, Transform, bool)> into)
        {
            if (o is InstanceObject instance)
            {
                // Parent transform times instance transform, so nested blocks compose from the
                // outside in.
                var i = xf * instance.InstanceXform;
                foreach (var child in instance.InstanceDefinition.GetObjects()) Leaves(child, i, into);
                return;
            }
            // An object named `switch.base` is the button's base and stays
            // where it is; anything else is pushed.
            into.Add((o, xf, o.Attributes.Name != "switch.base"));
        }

        // Copies of an object's render meshes, blocks resolved, transformed.
        // An object that hasn't been meshed yet gives none.
        static IEnumerable<Mesh> Meshes(RhinoObject o, Transform xf)
        {
            if (o is InstanceObject instance)
            {
                var i = xf * instance.InstanceXform;
                foreach (var child in instance.InstanceDefinition.GetObjects())
                    foreach (var mesh in Meshes(child, i))
                        yield return mesh;
                yield break;
            }
            var found = o.GetMeshes(MeshType.Render);
            if (found == null) yield break;
            foreach (var m in found)
            {
                if (m == null) continue;
                // Copied before transforming so the object's cached render mesh stays where it is.
                var mesh = m.DuplicateMesh();
                mesh.Transform(xf);
                yield return mesh;
            }
        }
    }
}
