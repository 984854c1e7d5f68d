/*
 * Holds the move commands' options, loaded once through Store under the name "move" and corrected
 * on load, and a command to edit them. Current is a shared cached instance. Changes made through
 * it are seen by every move command at once and written by Save.
 */
namespace Obvitix.Tools.Rhino;
using System;
using System.Runtime.InteropServices;
using Obvitix.Kit;
using global::Rhino;
using global::Rhino.Geometry;
using global::Rhino.Input;
using global::Rhino.Input.Custom;
using global::Rhino.Commands;

public sealed class MoveSettings
{
  const string File = "move";
  /// <summary>
  /// Filled on the first Current read. Later reads return the same object.
  /// </summary>
  static MoveSettings current;

  public int V { get; set; }
  public double LastX { get; set; }
  public double LastY { get; set; }
  public double LastZ { get; set; }

  /// <summary>bb の中心を基準に、anchor に応じて Z だけ下端／上端へ寄せた点</summary>
  public static Point3d AnchorOf(BoundingBox bb, string anchor) {
    // Any anchor other than "bottom" or "top" uses the centre. For a box from (0,0,0) to (2,4,6),
    // "bottom" gives (1,2,0).
    var c = bb.Center;
    return new Point3d(c.X, c.Y, anchor == "bottom" ? bb.Min.Z : anchor == "top" ? bb.Max.Z : c.Z);
  }

  public static MoveSettings Current {
    get {
      if (current is { } h) return h;
      var value = Store.Load<MoveSettings>(File);
      // Anchor and Distance are passed through Store.OneOf with the allowed lists below, and each
      // Last value through Store.Finite.
      value.Anchor = Store.OneOf(value.Anchor, Anchors);
      value.Distance = Store.OneOf(value.Distance, Distances);
      // Settings with V below 2 get Distance set to "last" and V raised to 2. This is written on
      // the next Save.
      if (value.V < 2) { value.Distance = "last"; value.V = 2; }
      value.LastX = Store.Finite(value.LastX);
      value.LastY = Store.Finite(value.LastY);
      value.LastZ = Store.Finite(value.LastZ);
      return current = value;
    }
  }

  public void Save() => Store.Save(File, this);

  /// <summary>
  /// Restores the four options and saves. LastX, LastY, LastZ and V are left as they are.
  /// </summary>
  public void Reset() {
    Groups = true; Anchor = "center"; Distance = "last"; SelectMoved = true; Save();
  }

  public bool Groups { get; set; } = true;
  public string Anchor { get; set; } = "center";
  public string Distance { get; set; } = "last";
  public bool SelectMoved { get; set; } = true;

  /// <summary>
  /// Their order matches the option labels in MoveSettingsCommand, whose list indices map straight
  /// onto these arrays.
  /// </summary>
  public static readonly string[] Anchors = new[] { "center", "bottom", "top" };
  public static readonly string[] Distances = new[] { "zero", "last" };
}

/// <summary>移動系コマンドの動作設定</summary>
[Guid("691de101-750a-4fbd-8328-4a9630a5bb5a")]
public sealed class MoveSettingsCommand : Command
{
  public override string EnglishName => "MoveSettings";

  protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
    // Interactive runs open the settings window. Scripted runs use the command-line options loop
    // below.
    if (mode == RunMode.Interactive) {
      QuickSettingsWindow.Open("Move");
      return Result.Success;
    }

    var set = MoveSettings.Current;

    // The toggles are created once, outside the loop, so their values carry over each prompt.
    var groups = new OptionToggle(set.Groups, "No", "Yes");
    var selectMoved = new OptionToggle(set.SelectMoved, "No", "Yes");
    while (true) {
      var gs = new GetOption();
      gs.SetCommandPrompt(Lang.T("Move 設定", "Move settings"));
      gs.AcceptNothing(true);
      gs.AddOptionToggle("Groups", ref groups);
      // The current value's index in Anchors selects the starting list entry.
      int idxAnchor = gs.AddOptionList("Anchor", new[] { "Center", "Bottom", "Top" }, Array.IndexOf(MoveSettings.Anchors, set.Anchor));
      int idxDistance = gs.AddOptionList("Distance", new[] { "Zero", "Last" }, Array.IndexOf(MoveSettings.Distances, set.Distance));
      gs.AddOptionToggle("SelectMoved", ref selectMoved);

      var res = gs.Get();
      // Enter (Nothing) ends with Success. Any other non-option result cancels.
      if (res != GetResult.Option) return res == GetResult.Nothing ? Result.Success : Result.Cancel;

      var last = gs.Option();
      // The picked option's Index tells which list changed.
      if (last.Index == idxAnchor) set.Anchor = MoveSettings.Anchors[last.CurrentListOptionIndex];
      if (last.Index == idxDistance) set.Distance = MoveSettings.Distances[last.CurrentListOptionIndex];
      set.Groups = groups.CurrentValue;
      set.SelectMoved = selectMoved.CurrentValue;
      // Saving after every option means leaving later still keeps earlier changes.
      set.Save();
    }
  }
}
