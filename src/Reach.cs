/*
 * Draws straight lines from each picked piece to the closest points on chosen target geometry, on
 * the "○Reach" layer. ReachCommand groups the picked objects into units, and each unit gives one
 * origin. It reads its options from ReachSettings.Current, saves any changes, and then draws
 * either one line to the nearest target or one line to every target, within an optional maximum
 * length. ReachPage edits the same shared settings object in a settings panel. ReliefSettings
 * loads its values from the "relief" store once, caches them, and keeps them within range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Command = Rhino.Commands.Command;

namespace Obvitix.Tools.Rhino
{
  /// <summary>
  /// Reach は選んだものから対象 (線・面・メッシュ・点) のいちばん近いところまで線を引く。
  /// 各オブジェクトの中心 (点なら点そのもの) から、対象の上の最近点へ直線を引く。
  /// </summary>
  [System.Runtime.InteropServices.Guid("35285ff8-8faa-49f5-90eb-c23753115080")]
  public sealed class ReachCommand : Command
  {
    /// <summary>
    /// Colour passed to QuickOut.LayerIndex for the "○Reach" layer.
    /// </summary>
    static readonly System.Drawing.Color LayerColor = System.Drawing.Color.FromArgb(120, 170, 220);

    public override string EnglishName
    {
      get { return "Reach"; }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      if (!Trial.Allow(doc))
        return Result.Cancel;

      ReachSettings set = ReachSettings.Current;
      GetResult pickResult;
      RhinoObject[] picked = Mover.Pick(Kit.Lang.T("線を伸ばす元のオブジェクトを選択", "Objects to reach from"), false, out pickResult, EnglishName, mode);
      if (picked == null)
        return Result.Cancel;
      // Each unit supplies one origin, and its Objects are left out of its own targets further
      // down.
      List<ShuffleCommand.Unit> units = RandomCore.Units(doc, picked);
      if (units.Count == 0)
      {
        RhinoApp.WriteLine(
          Kit.Lang.T("Reach: 使えるものが選ばれていない", "Reach: nothing usable picked"));
        return Result.Nothing;
      }

      // Shows the prompt again after each option change; Enter leaves the loop, and any other
      // result cancels the command.
      while (true)
      {
        GetOption option = new GetOption();
        option.SetCommandPrompt(
          Kit.Lang.T("Reach (Enter で対象を選ぶ)", "Reach (Enter picks the targets)"));
        option.AcceptNothing(true);
        int toIndex = option.AddOptionList("To", ReachSettings.Tos, set.To);
        // The range is 0 to 1e12, and 0 means no length limit.
        OptionDouble max = new OptionDouble(set.Max, 0, 1e12);
        option.AddOptionDouble("Max", ref max,
          Kit.Lang.T("最長の線 (0 = 無制限)", "Longest line (0 = no limit)"));
        SettingsOption.Add(option);

        GetResult got = option.Get();
        if (got == GetResult.Option)
        {
          // When the shared settings option handles the click, the loop restarts before Max is
          // read or anything is saved.
          if (SettingsOption.Picked(option, EnglishName, mode))
            continue;
        }
        // Max is read on every pass, so a typed value is kept even when a different option was
        // clicked.
        set.Max = max.CurrentValue;
        if (got == GetResult.Option && option.OptionIndex() == toIndex)
          set.To = option.Option().CurrentListOptionIndex;

        // Settings are cleaned and saved on each pass, so they persist even if the target pick
        // below is cancelled.
        set.Clean();
        set.Save();
        if (got != GetResult.Option)
        {
          if (got != GetResult.Nothing)
            return Result.Cancel;
          break;
        }
      }

      RhinoObject[] targets = Field.PickTargets(
        Kit.Lang.T("届かせる先 (曲線・サーフェス・メッシュ・点)", "Targets to reach (curves, surfaces, meshes, points)"), true);
      if (targets == null)
        return Result.Cancel;
      List<Guid> targetIds = new List<Guid>();
      List<GeometryBase> field = new List<GeometryBase>();
      foreach (RhinoObject target in targets)
      {
        // Targets are converted one at a time so that field[i] and targetIds[i] always refer to
        // the same object; only the first geometry is kept, and a target that yields none is
        // dropped.
        List<GeometryBase> geoms = Field.Targets(new RhinoObject[] { target });
        if (geoms.Count == 0)
          continue;
        field.Add(geoms[0]);
        targetIds.Add(target.Id);
      }
      if (field.Count == 0)
      {
        RhinoApp.WriteLine(Kit.Lang.T("Reach: 使える対象がない", "Reach: no usable target"));
        return Result.Nothing;
      }

      double tol = doc.ModelAbsoluteTolerance;
      List<Line> lines = new List<Line>();
      bool cancelled = false;
      using (Progress progress = Progress.Start("Reach", units.Count, true))
      {
        foreach (ShuffleCommand.Unit unit in units)
        {
          progress.Step(1);
          if (progress.Cancelled)
          {
            cancelled = true;
            break;
          }
          HashSet<Guid> own = new HashSet<Guid>(unit.Objects.Select(o => o.Id));
          // A unit made of a single Point starts at that point's location, for example (1,2,3);
          // any other unit starts at its Center.
          Point3d origin = unit.Objects.Length == 1 ?
            ((unit.Objects[0].Geometry as Point)?.Location ?? unit.Center) : unit.Center;

          // Index 0 matches "Nearest" in the order ReachPage shows; any other index draws a line
          // to every target.
          if (set.To == 0)
          {
            int owner;
            Vector3d reach;
            // The predicate skips any target index whose id belongs to this unit, so the nearest
            // target is never the unit itself.
            Point3d near = Field.Nearest(field, origin, out reach, out owner, i => own.Contains(targetIds[i]));
            if (near.IsValid)
              lines.Add(new Line(origin, near));
          }
          else
            for (int i = 0; i < field.Count; i++)
            {
              // Step(0) checks for cancellation inside a long inner loop without advancing the
              // count; the break below leaves only this inner loop.
              progress.Step(0);
              if (progress.Cancelled)
              {
                cancelled = true;
                break;
              }
              // 自分に引くと 0 の線になるから外す
              if (own.Contains(targetIds[i]))
                continue;
              Vector3d reach;
              Point3d near = Field.Closest(field[i], origin, out reach);
              if (near.IsValid)
                lines.Add(new Line(origin, near));
            }
        }
      }
      // A cancelled run returns before any line is added. After this, lines no longer than the
      // tolerance, or longer than a positive Max, are removed: with a tolerance of 0.01 and Max 5,
      // lines of 0.005 and 7 are dropped and a line of 3 is kept.
      if (cancelled)
        return Progress.CancelResult("Reach");

      // 自分の中心から届くところは 0 の線になるから出さない
      lines = lines
        .Where(l => l.Length > tol && (set.Max <= 0 || l.Length <= set.Max))
        .ToList();
      List<Guid> result = new List<Guid>();
      // Redraw stays off while lines are added; the finally block turns it back on and selects
      // whatever was added, even if adding throws.
      doc.Views.RedrawEnabled = false;
      try
      {
        if (lines.Count > 0)
        {
          // The layer is only looked up when there are lines, so a run with no lines does not
          // touch the layer table.
          ObjectAttributes attr = QuickOut.Attr(doc, QuickOut.LayerIndex(doc, "○Reach", LayerColor));
          foreach (Line line in lines)
          {
            Guid id = doc.Objects.AddLine(line, attr);
            // An empty id means the add failed, and that line is left out of the count.
            if (id != Guid.Empty)
              result.Add(id);
          }
        }
      }
      finally
      {
        doc.Objects.UnselectAll();
        doc.Objects.Select(result);
        doc.Views.RedrawEnabled = true;
        doc.Views.Redraw();
      }

      // {3} is the mode name and {4} the optional limit, rounded to 4 decimals; for example, Max
      // 2.123456 prints ", max 2.1235".
      RhinoApp.WriteLine(string.Format(
        Kit.Lang.T("Reach: {1} 個から対象 {2} 個へ線 {0} 本、{3}{4}", "Reach: {0} line(s) from {1} piece(s) to {2} target(s), {3}{4}"),
        result.Count, units.Count, field.Count, ReachSettings.Tos[set.To],
        set.Max > 0 ? string.Format(
          Kit.Lang.T("、最大 {0}", ", max {0}"), Math.Round(set.Max, 4)) : ""));
      // Returns Nothing when every line was filtered out or failed to add.
      return result.Count > 0 ? Result.Success : Result.Nothing;
    }
  }

  /// <summary>Reach の設定。</summary>
  public sealed class ReachPage : SettingsPage
  {
    RadioGrid to;
    NumberPick max;

    protected override Control Create()
    {
      // The option order must match ReachSettings.To: index 0 means nearest and index 1 means
      // each.
      to = Pick(new[] { "Nearest", "Each" },
        new[] { T("いちばん近いターゲットへ 1 本", "one line to the nearest target"),
                T("すべてのターゲットへ 1 本ずつ", "one line to every target") }, 0, null);

      max = Number(new[] { 0d }, new[] { "No limit" }, 0, 1e12, false, 70);

      TableLayout layout = Body();
      layout.Rows.Add(new TableRow(Caption(T("行き先", "To")), to));
      layout.Rows.Add(new TableRow(
        Caption(T("最大長", "Max length"), true), max));
      layout.Rows.Add(new TableRow(
        null, Note(T("各オブジェクトの中心 (点はその点) からターゲット上の最近点まで直線を引く。レイヤー ○Reach", "a straight line from each object's center (a point: itself) to the closest point on the targets. layer ○Reach"))));
      return layout;
    }

    protected override void Fill()
    {
      ReachSettings set = ReachSettings.Current;
      to.SelectedIndex = set.To;
      max.Value = set.Max;
    }

    protected override void Changed()
    {
      ReachSettings set = ReachSettings.Current;
      // A selected index below 0 is stored as 0.
      set.To = Math.Max(0, to.SelectedIndex);
      set.Max = max.Value;
      // Every change in the panel is cleaned and saved straight away.
      set.Clean();
      set.Save();
    }

    protected override void Reset()
    {
      ReachSettings.Current.Reset();
    }

    public override string Title { get { return T("Reach 設定", "Reach Settings"); } }
  }

  /// <summary>
  /// 高さの置き換え (Relief) の設定。
  /// </summary>
  public sealed class ReliefSettings : FieldSettings
  {
    const string File = "relief";
    static ReliefSettings current;
    static readonly string[] sources = { "Noise", "Attractor" };

    public override string[] Sources() { return sources; }
    public double Height { get; set; }
    public double Cell { get; set; }
    public int Direction { get; set; }

    public static readonly string[] Directions = { "Normal", "Up" };

    /// <summary>現在の設定。</summary>
    public static ReliefSettings Current
    {
      get
      {
        if (current != null)
          return current;
        // Loaded and cleaned only once; later calls return the same cached instance.
        ReliefSettings loaded = Store.Load<ReliefSettings>(File);
        loaded.Clean();
        current = loaded;
        return loaded;
      }
    }

    /// <summary>値を範囲に収める。</summary>
    public void Clean()
    {
      // Non-finite input passes through Store.Finite first, then the value is clamped; for
      // example, 5e12 becomes 1e12.
      Height = Math.Max(-1e12, Math.Min(1e12, Store.Finite(Height)));
      Cell = Math.Max(0, Store.Finite(Cell));
      // Clamped to a valid Directions index, so 3 becomes 1 and -2 becomes 0.
      Direction = Math.Max(0, Math.Min(Directions.Length - 1, Direction));
      CleanField();
      // Spread is forced to 0 after CleanField, whatever the field cleaning left.
      Spread = 0;
    }

    /// <summary>保存する。</summary>
    public void Save()
    {
      Store.Save(File, this);
    }

    /// <summary>既定値へ戻す。</summary>
    public void Reset()
    {
      // A fresh instance supplies the defaults, and its values are copied into this object so that
      // Current stays the same instance.
      ReliefSettings d = new ReliefSettings();
      Height = d.Height;
      Cell = d.Cell;
      Direction = d.Direction;
      ResetField(d);
      Save();
    }
  }
}
