/*
 * Wraps each picked object in its own block definition, places one instance on a chosen layer and
 * deletes the original. RunCommand asks for the objects, then for the layer and base mode, and
 * saves any choice to LayerWrapSettings. For each object it takes a base point from BasePoint and
 * a name from BlockName, made distinct by Unique. Redraw stays off for the loop and is restored in
 * a finally block.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino {
    [System.Runtime.InteropServices.Guid("e972ac28-d91f-4c44-822e-06be46a2b96e")]
    public sealed class LayerWrapCommand : global::Rhino.Commands.Command {
        public override string EnglishName => "LayerWrap";

        protected override global::Rhino.Commands.Result RunCommand(RhinoDoc doc, global::Rhino.Commands.RunMode mode) {
            if (!Trial.Allow(doc)) return global::Rhino.Commands.Result.Cancel;

            var objects = Mover.Pick(Kit.Lang.T("ブロック化するオブジェクトを選択 (1個ずつ)", "Objects to wrap, one block each"),
                false, out GetResult result, EnglishName, mode);
            if (objects == null) return global::Rhino.Commands.Result.Cancel;

            var s = LayerWrapSettings.Current;

            // Re-opened after every switch to the settings dialog, so the prompt keeps
            // showing the value that is current: the command's layer and base isn't
            // stuck where the dialog was opened with them.
            GetString get;
            for (;;) {
                get = new GetString();
                get.SetCommandPrompt(Kit.Lang.T("ブロックを置くレイヤ (サブレイヤは A::B)", "Layer for the blocks (A::B for a sub-layer)"));
                get.SetDefaultString(s.Layer);
                get.AcceptNothing(true);
                get.AddOptionList("Base", new[] { "Center", "Min", "Origin" },
                    Math.Max(0, Array.IndexOf(LayerWrapSettings.Bases, s.Base)));
                SettingsOption.Add(get);
                GetResult r2 = get.GetLiteralString();
                if (r2 == GetResult.Option && SettingsOption.Picked(get, EnglishName, mode)) continue;
                if (r2 != GetResult.Option) {
                    result = r2;
                    break;
                }
                // A list option was picked directly: the list value is the answer,
                // and it is saved so the choice is not lost.
                s.Base = LayerWrapSettings.Bases[get.Option().CurrentListOptionIndex];
                s.Save();
            }

            if (result != GetResult.String && result != GetResult.Nothing) return global::Rhino.Commands.Result.Cancel;
            // Typed text is the answer, and a blank means the default: nothing left to ask.
            if (result == GetResult.String) {
                var text = (get.StringResult() ?? "").Trim();
                if (text.Length > 0) { s.Layer = text; s.Save(); }
            }

            // A negative index means the path could not be resolved or created, and the run fails
            // before any object is touched.
            int idx = LayerTree.EnsurePath(doc, s.Layer);
            if (idx < 0) {
                RhinoApp.WriteLine(Kit.Lang.T("LayerWrap: \"{0}\" は使えるレイヤパスではない", "LayerWrap: \"{0}\" is not a usable layer path"), s.Layer);
                return global::Rhino.Commands.Result.Failure;
            }
            string stamp = DateTime.Now.ToString("yyyyMMdd");

            var made = new List<Guid>();
            int failed = 0;
            doc.Objects.UnselectAll();
            doc.Views.RedrawEnabled = false;
            try {
                for (int i = 0; i < objects.Length; i++) {
                    RhinoObject o = objects[i];
                    // The definition gets its own copy because the original object is deleted once
                    // its instance exists; an object with no geometry counts as failed.
                    GeometryBase geo = o.Geometry?.Duplicate();
                    if (geo == null) { failed++; continue; }

                    Point3d basePoint = BasePoint(o, s.Base);
                    string name = Unique(doc, BlockName(o, i + 1, stamp));
                    // The definition's base is basePoint, and the instance is translated by
                    // basePoint minus the origin, so with a base of (10,5,0) it moves by (10,5,0)
                    // back onto the original.
                    int def = doc.InstanceDefinitions.Add(name, "", basePoint, new[] { geo }, new[] { o.Attributes.Duplicate() });
                    if (def < 0) { failed++; continue; }

                    ObjectAttributes attr = doc.CreateDefaultAttributes();
                    attr.LayerIndex = idx;
                    attr.Name = o.Attributes.Name;
                    var id = doc.Objects.AddInstanceObject(def, Transform.Translation(basePoint - Point3d.Origin), attr);
                    // If the instance cannot be added, the definition just made is deleted again
                    // so no unused definition is left behind.
                    if (id == Guid.Empty) {
                        doc.InstanceDefinitions.Delete(def, true, true);
                        failed++;
                        continue;
                    }
                    doc.Objects.Delete(o, true);
                    made.Add(id);
                }
                foreach (Guid id in made) doc.Objects.Select(id);
            } finally {
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }

            RhinoApp.WriteLine(string.Format(Kit.Lang.T("LayerWrap: {1} 個中 {0} 個をブロック化 -> レイヤ \"{2}\"{3}", "LayerWrap: {0} / {1} objects wrapped -> layer \"{2}\"{3}"),
                made.Count, objects.Length, doc.Layers[idx].FullPath,
                failed > 0 ? string.Format(Kit.Lang.T("、{0} 個はブロックにできない", ", {0} could not be made blocks"), failed) : ""));
            return made.Count > 0 ? global::Rhino.Commands.Result.Success : global::Rhino.Commands.Result.Failure;
        }

        /// <summary>
        /// Only "origin" and "min" are special; any other mode gives the box center, and an invalid
        /// bounding box falls back to the world origin.
        /// </summary>
        static Point3d BasePoint(RhinoObject o, string mode) {
            if (mode == "origin") return Point3d.Origin;
            BoundingBox b = o.Geometry.GetBoundingBox(true);
            if (!b.IsValid) return Point3d.Origin;
            return mode == "min" ? b.Min : b.Center;
        }

        static string BlockName(RhinoObject o, int idx, string tag) {
            string n = o.Attributes.Name;
            // An unnamed object is numbered from its 1-based pick position, padded to three
            // digits: the third one becomes Blk_obj003.
            string b = "Blk_" + (string.IsNullOrEmpty(n) ? $"obj{idx:000}" : n);
            // Each listed character, including space, becomes an underscore, so a name like A/B c
            // gives Blk_A_B_c.
            foreach (char c in @"\/:*?""<>| ") b = b.Replace(c, '_');
            return b + "_" + tag;
        }

        // A name taken by another definition gets a numbered suffix rather than a failure:
        // blocks from different runs on the same day can share a stem.
        static string Unique(RhinoDoc doc, string b) {
            string name = b;
            // Suffixes count up from 1 with two digits, so a taken stem X is tried as X_01, then
            // X_02, and so on until Find returns null.
            for (int n = 1; doc.InstanceDefinitions.Find(name) != null; n++) name = $"{b}_{n:00}";
            return name;
        }

    }
}
