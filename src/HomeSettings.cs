/*
 * Stores the Home options and runs the Home command, which moves the chosen objects so that a
 * pivot of their bounding box lands on the world origin. HomeSettings is loaded lazily through
 * Store on first use of Current, clamps Pivot into the Pivots range, and is saved whenever an
 * option changes. The command loops over option prompts until objects are picked. It then builds
 * one move vector per object Id, either one vector for everything or one per group key.
 * Mover.Translate applies these, skipping objects whose vector is tiny.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
  /// <summary>Home の設定 — 前回値を保存する</summary>
  public sealed class HomeSettings
  {
    private const string File = "home";
    /// <summary>基準点の種類</summary>
    public static readonly string[] Pivots = { "Base", "Center", "Corner" };

    private static HomeSettings current;
    public static HomeSettings Current => current ?? (current = Form());

    /// <summary>基準点の種類の番号（Pivots と同じ並び）</summary>
    public int Pivot { get; set; }
    /// <summary>一つずつ（グループはまとめて）別々に原点へ移す</summary>
    public bool Each { get; set; }

    private static HomeSettings Form()
    {
      var s = Store.Load<HomeSettings>(File);
      // A stored index outside the list is clamped: 5 becomes 2 (Corner) and −1 becomes 0 (Base).
      s.Pivot = Math.Max(0, Math.Min(Pivots.Length - 1, s.Pivot));
      return current = s;
    }

    public void Save() { Store.Save(File, this); }
    public void Reset() { var d = new HomeSettings(); Pivot = d.Pivot; Each = d.Each; Save(); }

    /// <summary>箱の基準点（原点へ合わせる点）</summary>
    public Point3d Of(BoundingBox bb)
    {
      switch (Pivot)
      {
        case 1: return bb.Center;                                                              // 箱の中心
        case 2: return bb.Min;                                                                 // 最小の角
        // Base is the centre of the bottom face: the box (0,0,0)–(4,2,6) gives (2,1,0).
        default: return new Point3d(bb.Center.X, bb.Center.Y, bb.Min.Z);                       // 底面の真ん中
      }
    }
  }

  /// <summary>原点へ移す — 選んだものの箱の基準点を原点に合わせる</summary>
  [System.Runtime.InteropServices.Guid("0466f6c0-def2-4196-b6ab-7d6fba15f70e")]
  public sealed class HomeCommand : Command
  {
    public override string EnglishName => "Home";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      if (!Trial.Allow(doc)) return Result.Cancel;
      var s = HomeSettings.Current;
      var g = MoveSettings.Current;
      var each = new OptionToggle(s.Each, "No", "Yes");

      var gc = new GetObject();
      gc.EnablePreSelect(true, true);                                                          // まず物を選んでから始められる
      gc.SubObjectSelect = false;
      gc.DeselectAllBeforePostSelect = false;
      Picks.Keep(gc);
      GetResult rc;
      while (true)
      {
        gc.SetCommandPrompt(Lang.T("原点へ移すオブジェクトを選択", "Objects to bring to the origin"));
        gc.ClearCommandOptions();
        int pivotOpt = gc.AddOptionList("Pivot", HomeSettings.Pivots, s.Pivot);
        gc.AddOptionToggle("Each", ref each);
        SettingsOption.Add(gc);
        // At least one object is required and there is no upper limit.
        rc = gc.GetMultiple(1, 0);
        // オプションを選んだら値を保存し、設定の画面で変えた値を読み直して選択を続ける
        if (rc != GetResult.Option) break;
        if (gc.OptionIndex() == pivotOpt) s.Pivot = gc.Option().CurrentListOptionIndex;
        s.Each = each.CurrentValue; s.Save();
        // Each is read back only when Picked returns true, so a value changed on the settings page
        // reaches the toggle.
        if (SettingsOption.Picked(gc, EnglishName, mode)) each.CurrentValue = s.Each;
        Picks.Option(gc);
      }
      // The pick helper is released on both the cancel path and the go-on path.
      if (rc != GetResult.Object) { Picks.Release(gc); return Result.Cancel; }
      Picks.Release(gc);
      s.Each = each.CurrentValue; s.Save();

      // Picking the same object more than once still yields one entry.
      var objs = gc.Objects().Select(o => o.Object()).Where(o => o != null).Distinct().ToArray();
      if (g.Groups) objs = Mover.WithGroups(doc, objs);

      var moves = new Dictionary<Guid, Vector3d>();
      if (!s.Each)
      {
        var all = Box(objs);
        if (!all.IsValid) { RhinoApp.WriteLine(Lang.T("Home: 大きさのあるものがない", "Home: nothing with a size")); return Result.Nothing; }
        // Everything moves by one vector: with a Base pivot at (2,1,0) the move is (−2,−1,0).
        var v = Point3d.Origin - s.Of(all);
        foreach (var o in objs) moves[o.Id] = v;
      }
      else
      {
        var groups = new Dictionary<string, List<RhinoObject>>();
        var keyOf = Mover.GroupKeys(objs, g.Groups);
        foreach (var o in objs)
        {                                                                                       // グループごとにまとまって一つずつ
          // Objects sharing a group, also through a nested group, share a key and move as one
          // unit. An ungrouped object is keyed by its own Id.
          string key = keyOf(o);
          if (!groups.TryGetValue(key, out var gg)) groups[key] = gg = new List<RhinoObject>();
          gg.Add(o);
        }
        foreach (var gg in groups.Values)
        {
          var all = Box(gg);
          // A group with no valid box gets no entry in moves, so it is not moved and counts as
          // skipped.
          if (!all.IsValid) continue;
          var v = Point3d.Origin - s.Of(all);
          foreach (var o in gg) moves[o.Id] = v;
        }
      }
      // 既に原点にあるもの（移動量がほぼ 0）は動かさない
      int n = Mover.Translate(doc, objs, o => moves.TryGetValue(o.Id, out var v) && !v.IsTiny(1e-12) ? (Vector3d?)v : null, g.SelectMoved);
      // objs.Length − n counts the objects that were already at the origin or had no move.
      RhinoApp.WriteLine(string.Format(Lang.T("Home: {0} 個を原点へ ({1}{2})、{3} 個は既に原点かスキップ", "Home: {0} object(s) to the origin ({1}{2}), {3} already there or skipped"), n, HomeSettings.Pivots[s.Pivot].ToLowerInvariant(), s.Each ? Lang.T("、個別", ", each") : "", objs.Length - n));
      return Result.Success;
    }

    private static BoundingBox Box(IEnumerable<RhinoObject> objs)
    {
      var box = BoundingBox.Empty;
      // Starting from an empty box, a call with no objects leaves the box invalid, which the
      // callers check through IsValid.
      foreach (var o in objs) box.Union(o.Geometry.GetBoundingBox(true));
      return box;
    }
  }
}
