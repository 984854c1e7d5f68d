/*
 * Shared steps for the move commands. Pick gets objects, optionally with the settings option.
 * WithGroups adds grouped objects, and GroupKeys assigns each object a key shared by linked
 * groups. Box unions world boxes. Translate and Apply transform objects with redraw suspended,
 * then select the results. DragBox previews a box during GetPoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using global::Rhino;
using global::Rhino.DocObjects;
using global::Rhino.Geometry;
using global::Rhino.Input;
using global::Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino;

using global::Rhino.Commands;

/// <summary>移動系コマンド共通の選択・適用処理。</summary>
static class Mover
{
  /// <summary>オブジェクトを選択させる。page 指定時は設定オプションを付ける。選択が無ければ null</summary>
  public static RhinoObject[] Pick(string prompt, bool acceptNothing, out GetResult res, string page = null, RunMode mode = RunMode.Interactive) {
    // Preselection is allowed. GetMultiple(1, 0) asks for at least one object with no upper limit.
    var gs = new GetObject();
    gs.SetCommandPrompt(prompt);
    gs.EnablePreSelect(true, true);
    gs.SubObjectSelect = false;
    gs.AcceptNothing(acceptNothing);

    if (page != null) {
      SettingsOption.Add(gs);
      Picks.Keep(gs);
    }

    while (true) {
      res = gs.GetMultiple(1, 0);
      // After a settings option the prompt repeats, so settings can change mid-pick. Without a
      // page, any result ends the loop.
      if (res != GetResult.Option || page == null) break;
      SettingsOption.Picked(gs, page, mode);
      Picks.Option(gs);
    }
    if (res != GetResult.Object) return null;
    // Null object references are dropped.
    return gs.Objects().Select(r => r.Object()).Where(o => o != null).ToArray();
  }

  /// <summary>選択オブジェクトと同じグループの仲間を加えて返す</summary>
  public static RhinoObject[] WithGroups(RhinoDoc doc, RhinoObject[] objs) {
    // The id set keeps added members unique. Picked objects stay first in the result.
    var ids = new HashSet<Guid>(objs.Select(o => o.Id));
    var all = new List<RhinoObject>(objs);
    foreach (var gi in objs.SelectMany(o => o.GetGroupList() ?? new int[0]).Distinct().ToArray())
      foreach (var o in doc.Objects.FindByGroup(gi) ?? new RhinoObject[0])
        if (ids.Add(o.Id)) all.Add(o);
    return all.ToArray();
  }

  /// <summary>オブジェクトごとの塊のキー。グループを共有するもの (入れ子のグループを通しても) は同じキー</summary>
  public static Func<RhinoObject, string> GroupKeys(IEnumerable<RhinoObject> objs, bool groups) {
    // Groups that share a member are joined, so a nested group and its outer group give one key:
    // "g" and the lowest group index of the joined set. Without groups, or ungrouped, an object
    // is keyed by its own Id.
    var root = new Dictionary<int, int>();
    // Follows parent links until a self-link or no entry.
    int Root(int g) { while (root.TryGetValue(g, out var r) && r != g) g = r; return g; }
    foreach (var o in objs) {
      var ids = groups ? o.GetGroupList() : null;
      if (ids == null || ids.Length == 0) continue;
      int a = Root(ids.Min());
      // Each union links the larger root to the smaller, so a set's root is its lowest index. If
      // groups 3 and 5 share one object and 5 and 7 another, all three resolve to 3.
      foreach (var g in ids) { int b = Root(g); root[Math.Max(a, b)] = a = Math.Min(a, b); }
    }
    return o => {
      var ids = groups ? o.GetGroupList() : null;
      return ids != null && ids.Length > 0 ? "g" + Root(ids.Min()) : o.Id.ToString();
    };
  }

  public static BoundingBox Box(IEnumerable<RhinoObject> objs) {
    var bb = BoundingBox.Empty;
    // Each object contributes its world-aligned box. No objects gives an invalid empty box.
    foreach (var o in objs) bb.Union(o.Geometry.GetBoundingBox(false));
    return bb;
  }

  /// <summary>平行移動の入口。by が null を返したものは動かさない。</summary>
  public static int Translate(RhinoDoc doc, IEnumerable<RhinoObject> objs, Func<RhinoObject, Vector3d?> by, bool select) {
    // A null vector becomes a null transform, which Apply skips.
    return Mover.Apply(doc,
      objs,
      o => { var d = by(o); return d == null ? (Transform?)null : Transform.Translation(d.Value); },
      select
    );
  }

  public static int Apply(
    RhinoDoc doc,
    IEnumerable<RhinoObject> objs,
    Func<RhinoObject, Transform?> by,
    bool select
  ) {
    var ids = new List<Guid>();
    // Redraw stays off while objects are transformed. The finally block turns it back on even if a
    // transform throws.
    doc.Views.RedrawEnabled = false;
    try {
      foreach (var o in objs) {
        var xf = by(o);
        if (xf == null) continue;
        var id = doc.Objects.Transform(o.Id, xf.Value, deleteOriginal: true);
        // Only objects whose transform returned an id are counted and later selected.
        if (id != Guid.Empty) ids.Add(id);
      }
    }
    finally {
      // Everything is unselected first, so only the moved objects end up selected.
      doc.Objects.UnselectAll();
      if (select) doc.Objects.Select(ids);
      doc.Views.RedrawEnabled = true;
      doc.Views.Redraw();
    }
    return ids.Count;
  }

  /// <summary>ドラッグ中、bb を anchor から現在点へ動かした箱として描く</summary>
  public static void DragBox(GetPoint gp, BoundingBox bb, Func<Point3d> anchor) {
    // An invalid box adds no handler. Anchor is called on every redraw, and the box copy is drawn
    // in the current layer's colour.
    if (!bb.IsValid) return;
    gp.DynamicDraw += (s, e) => {
      var b = bb;
      b.Transform(Transform.Translation(e.CurrentPoint - anchor()));
      e.Display.DrawBox(b, e.RhinoDoc.Layers.CurrentLayer.Color);
    };
  }
}
