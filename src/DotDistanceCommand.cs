/*
 * Measures distances between pairs and leaves each one as a dot at the midpoint, optionally with
 * the line and ● dots at the ends. DotDistanceSettings loads once from its file, is cleaned and is
 * then shared through Current. RunCommand loops until Enter, a cancel or a stop option. Each pass
 * gets a pair either as two clicked points or as the closest points of two picked objects, then
 * hands it to a DotRun that is created on the first measured pair. After the loop, SumDot, End in
 * a finally block and Report finish the run.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Obvitix.Tools.Rhino
{
  public sealed class DotDistanceSettings : DotSettings
  {
    public static readonly string[] Modes = { "Points", "Objects" };

    static readonly string File = DotKit.File("DotDistance");
    static DotDistanceSettings current;
    public static DotDistanceSettings Current
    {
      get
      {
        // After the first load the same cleaned instance is returned every time.
        if (current != null) return current;
        var s = Store.Load<DotDistanceSettings>(File);
        s.Clean();
        return current = s;
      }
    }

    public int Mode { get; set; }
    public int V { get; set; }
    public bool Line { get; set; } = true;
    public bool Ends { get; set; } = true;

    public override DotKind Kind => DotKind.Length;
    public override void Clean()
    {
      base.Clean();
      Mode = System.Math.Max(0, System.Math.Min(Modes.Length - 1, Mode));
      // When V is below 2, Line and Ends are switched on and V is set to 2, so a later Clean
      // leaves them alone.
      if (V < 2) { Line = true; Ends = true; V = 2; }
    }
    public override void Save() => Store.Save(File, this);
    /// <summary>
    /// Mode, Line, Ends and the shared values return to the defaults of a fresh instance, which is
    /// then saved.
    /// </summary>
    public override void Reset()
    {
      var d = new DotDistanceSettings();
      Mode = d.Mode; Line = d.Line; Ends = d.Ends;
      CopyShared(d);
      Save();
    }
  }

  [Guid("5d0f7c3e-6b4a-4e8b-9a61-2f3c8d7e1b40")]
  public sealed class DotDistanceCommand : Command
  {
    public override string EnglishName => "DotDistance";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      if (!Trial.Allow(doc)) return Result.Cancel;
      var set = DotDistanceSettings.Current;
      var opts = new DotKit.Opts(set, true, EnglishName, mode);

      var line = new OptionToggle(set.Line, "No", "Yes");
      var ends = new OptionToggle(set.Ends, "No", "Yes");

      // Stays null until a pair is measured, so leaving before any pair returns Cancel without a
      // DotRun.
      DotRun run = null;
      // Preselection counts only for the first object prompt; it is turned off after the first
      // GetMultiple.
      bool preSelect = true;
      // Holds a GetObject across a pass that only changed options, so its picks survive; otherwise
      // null.
      GetObject get = null;
      try
        {
        while (true)
        {
          Point3d start;
          Point3d end;
          string key;
          RhinoObject from = null;
          RhinoObject to = null;

          if (set.Mode == 0)
          {
            // Switching to Points mode releases any GetObject left from an option pass.
            if (get != null) { Picks.Release(get); get = null; }
            var point = new GetPoint();
            point.SetCommandPrompt(run == null ? Obvitix.Kit.Lang.T("1 点目", "First point") : Obvitix.Kit.Lang.T("1 点目 (Enter で終了)", "First point (Enter to finish)"));
            // Enter returns Nothing, which is not a Point, so the loop ends.
            point.AcceptNothing(true);
            int iMode = point.AddOptionList("Mode", DotDistanceSettings.Modes, set.Mode);
            point.AddOptionToggle("Line", ref line);
            point.AddOptionToggle("Ends", ref ends);
            opts.Add(point);
            GetResult res = point.Get();
            if (res == GetResult.Option)
            {
              if (point.OptionIndex() == iMode) set.Mode = point.Option().CurrentListOptionIndex;
              // The toggles are written into set before opts.Handle and copied back after it, so
              // the toggles and set agree whatever Handle changed.
              set.Line = line.CurrentValue;
              set.Ends = ends.CurrentValue;
              opts.Handle(point, out bool stop);
              line.CurrentValue = set.Line;
              ends.CurrentValue = set.Ends;
              if (stop) break;
              continue;
            }
            if (res != GetResult.Point) break;
            start = point.Point();
            from = point.PointOnObject()?.Object();

            var point2 = new GetPoint();
            point2.SetCommandPrompt(Obvitix.Kit.Lang.T("2 点目", "Second point"));
            point2.SetBasePoint(start, true);
            point2.DrawLineFromPoint(start, true);
            // Cancelling the second point ends the whole loop, not only this pair.
            if (point2.Get() != GetResult.Point) break;
            end = point2.Point();
            to = point2.PointOnObject()?.Object();
            key = DotKit.Key(doc, new[] { start, end });
          }
          else
          {
            var get2 = get;
            get = null;
            if (get2 == null)
            {
              get2 = new GetObject();
              get2.EnablePreSelect(preSelect, true);
              get2.SubObjectSelect = false;
              get2.AcceptNothing(true);
              Picks.Keep(get2);
            }
            else get2.ClearCommandOptions();
            get2.SetCommandPrompt(run == null ? Obvitix.Kit.Lang.T("2 つのオブジェクトを選択", "Two objects") : Obvitix.Kit.Lang.T("2 つのオブジェクトを選択 (Enter で終了)", "Two objects (Enter to finish)"));
            int iMode = get2.AddOptionList("Mode", DotDistanceSettings.Modes, set.Mode);
            get2.AddOptionToggle("Line", ref line);
            get2.AddOptionToggle("Ends", ref ends);
            opts.Add(get2);
            // Exactly two objects are required.
            GetResult res = get2.GetMultiple(2, 2);
            preSelect = false;
            if (res == GetResult.Option)
            {
              if (get2.OptionIndex() == iMode) set.Mode = get2.Option().CurrentListOptionIndex;
              set.Line = line.CurrentValue;
              set.Ends = ends.CurrentValue;
              opts.Handle(get2, out bool stop);
              line.CurrentValue = set.Line;
              ends.CurrentValue = set.Ends;
              if (stop) { Picks.Release(get2); break; }
              Picks.Option(get2);
              get = get2;
              continue;
            }
            if (res != GetResult.Object || get2.ObjectCount != 2) { Picks.Release(get2); break; }
            RhinoObject ro1 = get2.Object(0).Object();
            RhinoObject ro2 = get2.Object(1).Object();
            Picks.Release(get2);
            // Clears the selection so the next prompt starts empty.
            doc.Objects.UnselectAll();
            // Two picks of the same object, or a missing object, skip this pair and prompt again.
            if (ro1 == null || ro2 == null || ro1.Id == ro2.Id) continue;

            double tol = doc.ModelAbsoluteTolerance;
            ClearShape cs1 = ClearShape.Of(ro1.Geometry, tol);
            ClearShape cs2 = ClearShape.Of(ro2.Geometry, tol);
            if (cs1 == null || cs2 == null)
            {
              RhinoApp.WriteLine("DotDistance" + Obvitix.Kit.Lang.T(": この種類のオブジェクトは測れない", ": cannot measure that object type"));
              continue;
            }
            // The MaxValue limit means any distance counts; invalid points mean no pair was found.
            ClearShape.Distance(cs1, cs2, tol, double.MaxValue, out start, out end);
            if (!start.IsValid || !end.IsValid)
            {
              RhinoApp.WriteLine("DotDistance" + Obvitix.Kit.Lang.T(": 最近点が見つからない", ": no closest points found"));
              continue;
            }
            key = DotKit.Key(new[] { ro1.Id, ro2.Id });
            from = ro1;
            to = ro2;
          }

          // The toggle values are saved into set on each measured pair.
          set.Line = line.CurrentValue;
          set.Ends = ends.CurrentValue;
          opts.Sync();
          if (run == null) run = new DotRun(doc, "DotDistance", set, null, true);

          double length = start.DistanceTo(end);
          int made = run.Made.Count;
          // Dot at the midpoint, e.g. (0,0,0) to (4,0,3) gives 5 at (2,0,1.5).
          Guid dot = run.Dot(key, 0.5 * (start + end), length, null, from, to);
          // No dot means no line or end dots for this pair; the view is still redrawn.
          if (dot == Guid.Empty) { doc.Views.Redraw(); continue; }

          // A length within tolerance gets no line and only one end dot.
          bool away = length > doc.ModelAbsoluteTolerance;
          if (set.Line && away) run.Curve(key, new LineCurve(start, end), from, to);
          if (set.Ends)
          {
            var at = doc.Objects.FindId(dot)?.Attributes;
            if (at != null)
              foreach (var p in away ? new[] { start, end } : new[] { start })
              {
                // End dots use a copy of the main dot's attributes and are added to run.Made.
                var end2 = doc.Objects.AddTextDot(new TextDot("●", p), at.Duplicate());
                if (end2 != Guid.Empty) run.Made.Add(end2);
              }
          }
          // Everything made after the count taken before the dot (the dot, the line and the end
          // dots) is grouped only when there is more than one object.
          if (run.Made.Count - made > 1) doc.Groups.Add(run.Made.GetRange(made, run.Made.Count - made));
          RhinoApp.WriteLine("  " + DotKit.Num(set, doc, length) + DotKit.UnitText(set, doc));
          doc.Views.Redraw();
        }
        if (run == null) return Result.Cancel;
        run.SumDot();
      }
      finally { run?.End(); }
      // run is not null here, since a null run already returned Cancel.
      run.Report(true);
      return run.Values.Count > 0 ? Result.Success : Result.Nothing;
    }
  }
}
