/*
 * Moves every object inside the picked blocks' definitions to one target layer, following nested
 * blocks to any depth. After the picks, Target asks for the layer. A stack walk then collects each
 * reachable definition once, and each definition that is not linked is rewritten through
 * ModifyGeometry with the changed layer on its objects. Counts of moved, already-placed, locked
 * and linked items feed the closing report.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Obvitix.Kit;
using System;
using System.Runtime.InteropServices;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Move the contents of the selected blocks, every nested one included, to a
    /// chosen layer.
    /// </summary>
    [Guid("d300b10d-63e1-428c-81fd-34de1758cda0")]
    public sealed class ChangeNestedBlockLayerCommand : Command
    {
        public override string EnglishName { get { return "ChangeNestedBlockLayer"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;
            var go = new GetObject();
            go.SetCommandPrompt(Lang.T("中身のレイヤを変えるブロックを選択", "Blocks whose contents change layer"));
            go.GeometryFilter = ObjectType.InstanceReference;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            Picks.Keep(go);
            while (true)
            {
                go.ClearCommandOptions();
                SettingsOption.Add(go);
                var res = go.GetMultiple(1, 0);
                if (res != GetResult.Option) break;
                SettingsOption.Picked(go, EnglishName, mode);
                Picks.Option(go);
            }
            Picks.Release(go);
            // Cancel or another non-object result is passed on as the command's result.
            if (go.CommandResult() != Result.Success) return go.CommandResult();
            // Several picked instances of one block yield the same definition more than once; the
            // seen set below removes the repeats.
            var top = go.Objects()
                .Select(r => r.Object())
                .OfType<InstanceObject>()
                .Select(i => i.InstanceDefinition)
                .Where(d => d != null)
                .ToList();
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            int target = Target(doc);
            // A negative index means the user cancelled the layer prompt.
            if (target < 0) return Result.Cancel;

            var defs = new List<InstanceDefinition>();
            var seen = new HashSet<int>();
            var stack = new Stack<InstanceDefinition>(top);
            while (stack.Count > 0)
            {
                var d = stack.Pop();
                // Definitions are deduplicated by index, so a block nested in several places is
                // rewritten once. If A holds B twice and C also holds B, B is handled once. The
                // seen set also stops a definition that reaches itself from looping.
                if (!seen.Add(d.Index)) continue;
                defs.Add(d);
                foreach (var inner in d.GetObjects().OfType<InstanceObject>())
                    if (inner.InstanceDefinition != null) stack.Push(inner.InstanceDefinition);
            }

            int done = 0, same = 0, lockedCount = 0, linked = 0;
            foreach (var d in defs)
            {
                // Reference and linked definitions are only counted; their contents are left as
                // they are.
                if (d.IsReference || d.UpdateType == InstanceDefinitionUpdateType.Linked
                    || d.UpdateType == InstanceDefinitionUpdateType.LinkedAndEmbedded)
                { linked++; continue; }

                var objs = d.GetObjects();
                var geometry = new List<GeometryBase>();
                var attributes = new List<ObjectAttributes>();
                int moved = 0;
                // Every object is copied into the lists, including locked ones and those already
                // on the target layer, because ModifyGeometry replaces the definition's whole
                // content and anything left out would be lost.
                foreach (var o in objs)
                {
                    var attrs = o.Attributes.Duplicate();
                    // An object counts as locked through either its locked state or its attribute
                    // mode, and it keeps its layer.
                    if (o.IsLocked || attrs.Mode == ObjectMode.Locked) { lockedCount++; }
                    else if (attrs.LayerIndex == target) { same++; }
                    else
                    {
                        attrs.LayerIndex = target;
                        moved++;
                    }
                    geometry.Add(o.Geometry.Duplicate());
                    attributes.Add(attrs);
                }
                // A definition is rewritten only if at least one object changes layer, and its
                // moved count is added only when the rewrite succeeds.
                if (moved > 0 && doc.InstanceDefinitions.ModifyGeometry(d.Index, geometry, attributes)) done += moved;
            }

            doc.Views.Redraw();
            // {0} is the moved count, {1} the target path, {2} and {3} the definition count and
            // plural suffix, {4} and {5} the already-there and locked counts, and {6} an optional
            // linked-skip note.
            RhinoApp.WriteLine(string.Format(Lang.T(
                "ChangeNestedBlockLayer: ブロック定義 {2} 個の {0} 個 -> \"{1}\"。{4} 個は既にそこ、ロック {5} 個はそのまま{6}",
                "ChangeNestedBlockLayer: {0} objects -> \"{1}\" in {2} block definition{3}; {4} already there, {5} locked kept{6}"),
                done, doc.Layers[target].FullPath, defs.Count, defs.Count == 1 ? "" : "s",
                same, lockedCount, linked > 0 ? string.Format(Lang.T("、リンク定義 {0} 個をスキップ", ", {0} linked definitions skipped"), linked) : ""));
            // Failure when nothing moved, even if every object was already on the target layer.
            return done > 0 ? Result.Success : Result.Failure;
        }

        /// <summary>Layer to move to: the current one, the one of a picked object, or a typed path.</summary>
        static int Target(RhinoDoc doc)
        {
            // The loop repeats only when a typed path cannot be resolved. Every other answer
            // returns.
            for (;;)
            {
                var pick = new GetObject();
                pick.SetCommandPrompt(Lang.T("移動先レイヤ上のオブジェクトを選択 (Enter = 現在のレイヤ)", "Object on the target layer (Enter = current layer)"));
                pick.EnablePreSelect(false, true);
                pick.SubObjectSelect = false;
                pick.AcceptNothing(true);
                int opt = pick.AddOption("Name");
                var result = pick.Get();
                if (result == GetResult.Nothing) return doc.Layers.CurrentLayerIndex;
                if (result == GetResult.Object)
                {
                    var o = pick.Object(0).Object();
                    // The picked object is deselected so it does not stay selected after the
                    // command.
                    if (o != null) { doc.Objects.UnselectAll(); return o.Attributes.LayerIndex; }
                }
                // Cancel, any other option, and an object result whose object is null all end here
                // with -1.
                if (result != GetResult.Option || pick.Option().Index != opt) return -1;
                var name = new GetString();
                name.SetCommandPrompt(Lang.T("移動先レイヤ (サブレイヤは A::B)", "Target layer (A::B for a sub-layer)"));
                name.SetDefaultString(doc.Layers.CurrentLayer.FullPath);
                name.AcceptNothing(true);
                var got = name.GetLiteralString();
                if (got == GetResult.Cancel) return -1;
                // An empty Enter falls back to the current layer's full path; a null string
                // becomes an empty one before trimming.
                string path = got == GetResult.String ? (name.StringResult() ?? "").Trim() : doc.Layers.CurrentLayer.FullPath;
                // A negative index prints the message below and goes back to the object prompt.
                int index = LayerTree.EnsurePath(doc, path);
                if (index >= 0) return index;
                RhinoApp.WriteLine(Lang.T("ChangeNestedBlockLayer: \"{0}\" は使えるレイヤパスではない", "ChangeNestedBlockLayer: \"{0}\" is not a usable layer path"), path);
            }
        }
    }
}
