/*
 * Hides every layer except those holding the picked objects, and a later run undoes this when
 * Enter is pressed. A snapshot saved with the document marks that a solo is in effect. Only the
 * first solo takes the snapshot, and a restore clears it, so the next solo starts fresh. Redraw is
 * switched off around each change and switched back on in finally blocks. The current layer id
 * read beforehand is handed to LayerTree.UndoCurrent.
 */
using System;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.Input;

namespace Obvitix.Tools.Rhino;

#pragma warning disable CS1591

[System.Runtime.InteropServices.Guid("8e58ae2b-e3e5-4fe9-85d6-582e07bb75bb")]
public sealed class LayerSoloCommand : Command
{
    public override string EnglishName => "LayerSolo";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!Trial.Allow(doc)) return Result.Cancel;
        // A non-null value means an earlier solo is still in effect. In that case the pick accepts
        // Enter as "restore".
        var started = LayerTree.Snapshot.Saved(doc);
        var picked = Mover.Pick(started != null ? Lang.T("表示を残すレイヤのオブジェクトを選択 (Enter = 元に戻す)", "Objects whose layers stay on (Enter = restore)") : Lang.T("表示を残すレイヤのオブジェクトを選択", "Objects whose layers stay on"), started != null, out var res, EnglishName, mode);
        if (res == GetResult.Nothing)
        {
            // Enter with no saved snapshot has nothing to restore.
            if (started == null) return Result.Nothing;
            doc.Views.RedrawEnabled = false;
            var now = doc.Layers.CurrentLayer.Id;
            try { started.Restore(doc); LayerTree.Snapshot.Clear(doc); LayerTree.UndoCurrent(doc, now); }
            finally { doc.Views.RedrawEnabled = true; doc.Views.Redraw(); }
            RhinoApp.WriteLine(Lang.T("LayerSolo: レイヤを元に戻した", "LayerSolo: layers restored"));
            return Result.Success;
        }
        // A null pick without Enter means the pick was cancelled.
        if (picked == null) return Result.Cancel;
        // Objects on the same layer give a single index.
        var keep = picked.Select(o => o.Attributes.LayerIndex).Distinct().ToArray();
        // The first Solo saves the real state, so two runs in a row still get
        // back to where things were before the first one.
        if (started == null) LayerTree.Snapshot.Take(doc).Save(doc);
        doc.Views.RedrawEnabled = false;
        try
        {
            doc.Objects.UnselectAll();
            var now = doc.Layers.CurrentLayer.Id;  // Solo selects a kept layer
            LayerTree.Solo(doc, keep, keep[0]);
            LayerTree.UndoCurrent(doc, now);
        }
        finally { doc.Views.RedrawEnabled = true; doc.Views.Redraw(); }
        RhinoApp.WriteLine(Lang.T("LayerSolo: レイヤ {0} 個を表示 (LayerSolo, Enter: 元に戻す)", "LayerSolo: {0} layer{1} on (LayerSolo, Enter: restore)"), keep.Length, keep.Length == 1 ? "" : "s");
        return Result.Success;
    }
}
