/*
 * Moves picked objects a set distance along one axis, switching between the positive and negative
 * direction on each run per document, and optionally zooms to them afterwards. Pick runs the
 * command-line options and saves each change at once. RunCommand turns the last recorded direction
 * around and moves the objects. Only after that does it record the new direction with an undo
 * event, so undo and redo restore it. Enter with nothing picked clears the record, so the next run
 * goes positive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino {
  // Sends the picked objects far away along X, Y or Z, every run the other way, and
  // zooms to where they landed.
  [System.Runtime.InteropServices.Guid("ccb6c655-e099-48e7-83db-eadb0f042fff")]
  public sealed class FarCommand : Command {
    public override string EnglishName { get { return "Far"; } }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
      if (!Trial.Allow(doc)) return Result.Cancel;
      FarSettings s = FarSettings.Reload();
      RhinoObject[] objs = Pick(doc, s, mode, out GetResult res);
      if (objs == null) {
        if (res == GetResult.Nothing) {
          Direction.Reset(doc);
          RhinoApp.WriteLine(Lang.T("Far: 向きをリセット (次は行き)", "Far: direction reset (next run goes away)"));
          return Result.Nothing;
        }
        return Result.Cancel;
      }

      // Each run goes the other way from the last one
      int last = Direction.Last(doc);
      // With no record, Last returns -1, so the first run gets +1, the next -1, and so on.
      int sign = -last;

      Transform x = Transform.Translation(s.Vector(s.Distance(doc) * sign));
      int moved = Mover.Apply(doc, objs, _ => x, true);
      if (moved == 0) {
        RhinoApp.WriteLine(Lang.T("Far: 動かせるものがない", "Far: nothing could be moved"));
        return Result.Nothing;
      }
      // The direction is recorded only after something moved, so a run that moved nothing leaves
      // the next direction unchanged.
      Direction.Set(doc, sign, last);

      // Zoom to what is now selected: the picked objects are still selected, so this is
      // the tightest box around exactly where they landed.
      if (s.Zoom) {
        BoundingBox box = Mover.Box(doc.Objects.GetSelectedObjects(false, false).ToArray());
        RhinoView view = doc.Views.ActiveView;
        // An invalid box, such as when nothing is selected, or no active view skips the zoom.
        if (box.IsValid && view != null) {
          view.ActiveViewport.ZoomBoundingBox(box);
          view.Redraw();
        }
      }

      // The sign and axis print together, for example "+Y". The distance shown is the same figure
      // the move used.
      RhinoApp.WriteLine(string.Format(Lang.T(
        "Far: {0} 個 {1}{2} ({3} {4})", "Far: {0} object(s) {1}{2} ({3} {4})"),
        moved, sign > 0 ? "+" : "-", s.Axis, FarSettings.Grouped(s.Distance(doc)), doc.GetUnitSystemName(true, false, true, true)));
      return Result.Success;
    }

    static RhinoObject[] Pick(RhinoDoc doc, FarSettings s, RunMode mode, out GetResult res) {
      var go = new GetObject();
      go.SetCommandPrompt(Lang.T("Far するオブジェクトを選択 (Enter = 向きをリセット)", "Objects to send far (Enter = reset direction)"));
      // AcceptNothing lets Enter return Nothing, which RunCommand turns into a direction reset.
      go.EnablePreSelect(true, true);
      go.GroupSelect = true;
      go.SubObjectSelect = false;
      go.AcceptNothing(true);
      Picks.Keep(go);

      while (true) {
        // Re-created every pass so the options show the current values.
        var auto = new OptionToggle(s.Auto, "No", "Yes");
        var dist = new OptionDouble(s.Distance(doc), 0.001, 1e12);
        var zoom = new OptionToggle(s.Zoom, "No", "Yes");
        go.ClearCommandOptions();
        int iAuto = go.AddOptionToggle("Auto", ref auto);
        int iDist = go.AddOptionDouble("Distance", ref dist);
        int iAx = go.AddOptionList("Axis", FarSettings.Axes, Array.IndexOf(FarSettings.Axes, s.Axis));
        go.AddOptionToggle("Zoom", ref zoom);
        SettingsOption.Add(go);

        // Asks for at least one object and sets no upper limit.
        res = go.GetMultiple(1, 0);
        if (res == GetResult.Object) return go.Objects().Select(r => r.Object()).Where(o => o != null).ToArray();
        if (res != GetResult.Option) return null;

        if (SettingsOption.Picked(go, "Far", mode)) {
          // Reload refills the instance held in current, which is the same object s came from in
          // RunCommand, so s picks up the saved settings without being reassigned.
          FarSettings.Reload();
          Picks.Option(go);
          continue;
        }

        CommandLineOption o = go.Option();
        // The Auto toggle stores 0 for automatic, or the distance box value when it is switched
        // off. Zoom is read from its toggle on every option pass, and each change is saved at
        // once.
        if (o.Index == iAx) s.Axis = FarSettings.Axes[o.CurrentListOptionIndex];
        else if (o.Index == iDist) s.Dist = dist.CurrentValue;
        else if (o.Index == iAuto) s.Dist = auto.CurrentValue ? 0 : dist.CurrentValue;
        s.Zoom = zoom.CurrentValue;
        s.Save();
        Picks.Option(go);
      }
    }

    // Which way the last run went, remembered per document in session memory,
    // and swapped back by an undo of the run.
    static class Direction {
      /// <summary>
      /// Keyed by the document's runtime serial number. A missing key means no run is recorded, and
      /// the handler attached in Hook drops the key when the document closes.
      /// </summary>
      static readonly Dictionary<uint, int> last = new Dictionary<uint, int>();
      static bool hooked;

      public static int Last(RhinoDoc doc) {
        return last.TryGetValue(doc.RuntimeSerialNumber, out int v) ? v : -1;
      }

      public static void Reset(RhinoDoc doc) { last.Remove(doc.RuntimeSerialNumber); }

      /// <summary>
      /// The tag holds [before, now]. On undo, Swap restores before and registers [now, before], so
      /// a redo restores now and registers the first pair again.
      /// </summary>
      public static void Set(RhinoDoc doc, int now, int before) {
        Hook();
        last[doc.RuntimeSerialNumber] = now;
        try {
          doc.AddCustomUndoEvent("Far", Swap, new[] { before, now });                          // undo puts the direction back
        }
        catch (Exception) { }
      }

      static void Swap(object sender, CustomUndoEventArgs e) {
        try {
          var t = (int[])e.Tag;
          e.Document.AddCustomUndoEvent("Far", Swap, new[] { t[1], t[0] });                    // redo swaps it again
          last[e.Document.RuntimeSerialNumber] = t[0];
        }
        catch (Exception) { }
      }

      /// <summary>
      /// The static flag attaches the close handler only once, on the first recorded direction.
      /// </summary>
      static void Hook() {
        if (hooked) return;
        hooked = true;
        RhinoDoc.CloseDocument += (o, e) => { try { last.Remove(e.Document.RuntimeSerialNumber); } catch (Exception) { } };
      }
    }
  }
}
