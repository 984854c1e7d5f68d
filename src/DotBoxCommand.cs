/*
 * Measures the world-aligned box around picked objects and records its sizes as text dots in the
 * document. RunCommand prompts with a GetObject, writing Style and Per option changes straight
 * into the shared DotBoxSettings object, until objects are picked. It then drops points and
 * existing measure dots, removes duplicates and sorts the objects under keys for each object, each
 * group or the whole pick. Each key's union box goes either to BoxDots, which draws edge dots and
 * outline curves, or to one W x D x H dot on top. Every dot and curve passes through one DotRun,
 * whose End runs in a finally block, and its Made and Replaced counts feed the closing summary.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Obvitix.Tools.Rhino
{
  [Guid("eba56622-8cf7-4d6c-a4e9-0c6a24987154")]
  public sealed class DotBoxCommand : Command
  {
    public override string EnglishName => "DotBox";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // When Trial.Allow returns false the command cancels before any prompt is shown.
      if (!Trial.Allow(doc)) return Result.Cancel;

      // Option changes below are written into the object returned by Current, so the dialog page
      // and later runs see the same values.
      var set = DotBoxSettings.Current;
      var opts = new DotKit.Opts(set, false, EnglishName, mode);

      var get = new GetObject();
      get.EnablePreSelect(true, true);
      get.SubObjectSelect = false;
      get.DeselectAllBeforePostSelect = false;
      // Picks.Keep is paired with Picks.Release on each way out of the loop; after an option pick,
      // Picks.Option runs before the prompt is shown again.
      Picks.Keep(get);
      while (true)
      {
        get.SetCommandPrompt(Obvitix.Kit.Lang.T("測るオブジェクトを選択 (W x D x H)", "Objects to measure (W x D x H)"));
        // Options are cleared and added again on each pass so the list options show the Style and
        // Per indexes just chosen.
        get.ClearCommandOptions();
        int iStyle = get.AddOptionList("Style", DotBoxSettings.Styles, set.Style);
        int iPer = get.AddOptionList("Per", DotBoxSettings.Pers, set.Per);
        opts.Add(get);

        // At least one object and no upper limit.
        GetResult res = get.GetMultiple(1, 0);
        if (res == GetResult.Option)
        {
          if (get.OptionIndex() == iStyle) set.Style = get.Option().CurrentListOptionIndex;
          if (get.OptionIndex() == iPer) set.Per = get.Option().CurrentListOptionIndex;
          opts.Handle(get, out bool stop);
          if (stop) { Picks.Release(get); return Result.Cancel; }
          Picks.Option(get);
          continue;
        }

        if (res != GetResult.Object) { Picks.Release(get); return Result.Cancel; }
        Picks.Release(get);
        break;
      }
      opts.Sync();

      var objects = new List<RhinoObject>();
      // Ids already seen are skipped, so an object that comes back twice from the pick is measured
      // once.
      var picked = new HashSet<Guid>();
      for (int i = 0; i < get.ObjectCount; i++)
      {
        RhinoObject ro = get.Object(i).Object();
        if (ro == null || DotKit.IsDot(ro) || ro.ObjectType == ObjectType.Point) continue;
        if (picked.Add(ro.Id)) objects.Add(ro);
      }
      if (objects.Count == 0)
      {
        RhinoApp.WriteLine("DotBox" + Obvitix.Kit.Lang.T(": 測るものがない (点と寸法ドットはスキップ)", ": nothing to measure (points and measure dots are skipped)"));
        return Result.Nothing;
      }

      // Each key names one measured box and is also the key passed to run.Dot and run.Curve.
      var groups = new Dictionary<string, List<RhinoObject>>();
      string all = "all:" + DotKit.Key(objects.Select(o => o.Id));
      foreach (RhinoObject ro in objects)
      {
        string key;
        // Per 2 puts everything under one key, Per 1 keys grouped objects by their lowest group
        // index, and Per 0 or ungrouped objects under Per 1 are keyed by their own Id. Example: an
        // object in groups 3 and 5 is keyed by group 3's Id, or by "group:3" if FindIndex returns
        // null.
        if (set.Per == 2) key = all;
        else if (set.Per == 1 && ro.GroupCount > 0)
        {
          int g = ro.GetGroupList().Min();
          key = "group:" + (doc.Groups.FindIndex(g)?.Id.ToString() ?? g.ToString());
        }
        else key = ro.Id.ToString();
        if (!groups.TryGetValue(key, out var list)) groups[key] = list = new List<RhinoObject>();
        list.Add(ro);
      }

      var run = new DotRun(doc, "DotBox", set, "quick.gauge.of", false);
      try
      {
        foreach (var group in groups)
        {
          var bb = BoundingBox.Empty;
          // Union on an empty box takes the first object box whole; a group whose union stays
          // invalid is skipped with no message.
          foreach (RhinoObject ro in group.Value) bb.Union(ro.Geometry.GetBoundingBox(true));
          if (!bb.IsValid) continue;

          // Style 0 draws the full box; any other value places one dot at the top centre, sized by
          // the box width along X.
          if (set.Style == 0) BoxDots(doc, run, set, group.Key, bb, group.Value.ToArray());
          else
          {
            string text = set.Text(bb, doc);
            run.Dot(group.Key, new Point3d(bb.Center.X, bb.Center.Y, bb.Max.Z), bb.Diagonal.X, text, group.Value.ToArray());
            RhinoApp.WriteLine("  " + text);
          }
        }
      }
      finally { run.End(); }

      // The summary reports the number of objects made, the Per name in lower case, the layer
      // (Layer 0 is the dot layer) and the replaced count when above zero.
      RhinoApp.WriteLine(string.Format(
        Obvitix.Kit.Lang.T("{0}: {2} ごとにドット {1} 個を {3} に{4} (W x D x H)", "{0}: {1} dot(s) per {2} on {3}{4} (W x D x H)"),
        "DotBox", run.Made.Count, DotBoxSettings.Pers[set.Per].ToLowerInvariant(),
        set.Layer == 0 ? "○Dot" : Obvitix.Kit.Lang.T("現在のレイヤ", "the current layer"),
        run.Replaced > 0 ? string.Format(Obvitix.Kit.Lang.T("、古いもの {0} 個を削除", ", {0} old removed"), run.Replaced) : ""));
      return Result.Success;
    }

    /// <summary>
    /// Draws one box as dots and curves: X on the front bottom edge, Y on the right bottom edge and
    /// Z halfway up the front right vertical edge, each under its own key suffix so the three dots
    /// stay apart. Example: box 0..10 by 0..4 by 0..2 gives X=10 at (5,0,0), Y=4 at (10,2,0) and
    /// Z=2 at (10,0,1). When the flat check is true, the Z dot, the top rectangle, the verticals
    /// and the Z text in the log line are all left out.
    /// </summary>
    static void BoxDots(RhinoDoc doc, DotRun run, DotBoxSettings set, string key, BoundingBox bb, RhinoObject[] src)
    {
      var sizes = bb.Diagonal;
      bool flat = set.Flat(bb, doc);
      double x0 = bb.Min.X, y0 = bb.Min.Y, z0 = bb.Min.Z, x1 = bb.Max.X, y1 = bb.Max.Y;

      // Five points, with the last equal to the first, so the polyline closes.
      Polyline Rect(double z) => new Polyline(new[] { new Point3d(x0, y0, z), new Point3d(x1, y0, z), new Point3d(x1, y1, z), new Point3d(x0, y1, z), new Point3d(x0, y0, z) });

      double z1 = bb.Max.Z;

      Guid top = run.Dot(key, new Point3d((x0 + x1) * .5, y0, z0), sizes.X, set.Axis("X", sizes.X, doc), src);
      // If the X dot is not made, nothing else is drawn or logged for this box.
      if (top == Guid.Empty) return;
      run.Dot(key + "|y", new Point3d(x1, (y0 + y1) * .5, z0), sizes.Y, set.Axis("Y", sizes.Y, doc), src);
      if (!flat) run.Dot(key + "|z", new Point3d(x1, y0, (z0 + z1) * .5), sizes.Z, set.Axis("Z", sizes.Z, doc), src);

      run.Curve(key, new PolylineCurve(Rect(z0)), src);
      if (flat) return;
      run.Curve(key, new PolylineCurve(Rect(z1)), src);
      // Only X and Y of these corners are used; the zero Z is replaced by z0 and z1.
      foreach (var c in new[] { new Point3d(x0, y0, 0), new Point3d(x1, y0, 0), new Point3d(x1, y1, 0), new Point3d(x0, y1, 0) })
        run.Curve(key, new LineCurve(new Point3d(c.X, c.Y, z0), new Point3d(c.X, c.Y, z1)), src);

      RhinoApp.WriteLine("  " + set.Axis("X", sizes.X, doc) + "  " + set.Axis("Y", sizes.Y, doc) + (flat ? "" : "  " + set.Axis("Z", sizes.Z, doc)));
    }
  }
}
