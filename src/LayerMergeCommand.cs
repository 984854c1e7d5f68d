using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Put the objects of several layers together on one. A layer that is
    /// emptied is deleted; one with sub-layers or objects left on it stays.
    /// </summary>
    [System.Runtime.InteropServices.Guid("02602702-a47e-4e5d-a396-a94949829153")]
    public sealed class LayerMergeCommand : Command
    {
        public override string EnglishName => "LayerMerge";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Trial.Allow(doc)) return Result.Cancel;

            // Layers are picked by the objects on them.
            RhinoObject[] picked = Mover.Pick(
                Kit.Lang.T("統合するレイヤ上のオブジェクトを選択", "Objects on the layers to merge"), false,
                out GetResult res, EnglishName, mode);
            if (picked == null) return Result.Cancel;

            // The layers the picked objects are on.
            List<int> sources = picked.Select(o => o.Attributes.LayerIndex).Distinct().ToList();

            // Picking layers, not objects, so the selection made for that is
            // taken away.
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            // The target layer is picked by an object on it too.
            GetObject into = new GetObject();
            into.SetCommandPrompt(Kit.Lang.T("移動先レイヤ上のオブジェクトを選択 (Enter = 現在のレイヤ)", "Object on the target layer (Enter = current layer)"));
            // Pre-selection is off for the target so the source objects picked just before are not
            // taken as the target.
            into.EnablePreSelect(false, true);
            into.SubObjectSelect = false;
            into.AcceptNothing(true);
            GetResult where = into.Get();
            // The current layer when Enter is pressed.
            int target;
            if (where == GetResult.Nothing) target = doc.Layers.CurrentLayerIndex;
            else if (where == GetResult.Object && into.Object(0).Object() is RhinoObject chosen) target = chosen.Attributes.LayerIndex;
            else return Result.Cancel;

            doc.Objects.UnselectAll();

            // The target layer is not one of the layers merged into it.
            sources.Remove(target);
            if (sources.Count == 0)
            {
                RhinoApp.WriteLine(Kit.Lang.T("LayerMerge: オブジェクトは既に移動先レイヤにある", "LayerMerge: the objects are already on the target layer"));
                return Result.Nothing;
            }

            int movedObjects = 0, deleted = 0, kept = 0;
            // The current layer's id is noted before it may change, so UndoCurrent can work from
            // it after the merge.
            Guid undoTag = doc.Layers.CurrentLayer.Id;

            // The redraws are the expensive part with many objects.
            doc.Views.RedrawEnabled = false;
            try
            {
                // A source layer that is current cannot be deleted, so the
                // target becomes current.
                if (sources.Contains(doc.Layers.CurrentLayerIndex))
                    doc.Layers.SetCurrentLayerIndex(target, true);

                foreach (int index in sources)
                {
                    // A copy of the attributes with only the layer changed.
                    foreach (RhinoObject obj in LayerTree.ObjectsOn(doc, index))
                    {
                        // Duplicate keeps every other attribute; only the layer index changes.
                        ObjectAttributes attributes = obj.Attributes.Duplicate();
                        attributes.LayerIndex = target;
                        if (doc.Objects.ModifyAttributes(obj, attributes, true)) movedObjects++;
                    }
                }

                // Counts are taken after all the moves, so objects that could not be moved keep
                // their layer.
                var used = LayerTree.ObjectCounts(doc);
                foreach (int index in sources)
                {
                    Layer gone = doc.Layers[index];
                    // A layer with sub-layers, or with objects left on it, stays.
                    if (used.ContainsKey(index) || LayerTree.HasChildren(doc, gone) || !doc.Layers.Delete(index, true))
                    {
                        kept++;
                    }
                    else deleted++;
                }
            }
            finally
            {
                doc.Views.RedrawEnabled = true;
                doc.Views.Redraw();
            }
            LayerTree.UndoCurrent(doc, undoTag);

            RhinoApp.WriteLine(string.Format(
                Kit.Lang.T("LayerMerge: レイヤ {1} 個のオブジェクト {0} 個 -> \"{2}\"。レイヤ {3} 個を削除{4}", "LayerMerge: {0} objects from {1} layers -> \"{2}\"; {3} layers deleted{4}"),
                movedObjects,
                sources.Count,
                doc.Layers[target].FullPath,
                deleted,
                kept > 0 ? string.Format(Kit.Lang.T("、{0} 個は残す (サブレイヤかブロックの中身)", ", {0} kept (sub-layers or block contents)"), kept) : ""));

            return Result.Success;
        }
    }
}
