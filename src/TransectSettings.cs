/*
 * Holds the saved Transect settings and the Transect command, which slices surfaces, breps,
 * meshes, SubDs and extrusions with planes square to a rail curve and adds the cuts as polylines.
 * The command collects objects while its options write into the shared TransectSettings.Current.
 * It then picks the rail, turns each body into a Brep or Mesh, and lets the user tune spacing with
 * a live preview. Last, it gets the planes from Stations and runs Cut on each one under a progress
 * bar. Settings are clamped by Clean and saved after each edit.
 */
using System;
using System.Collections.Generic;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

#nullable disable

namespace Obvitix.Tools.Rhino
{
  /// <summary>Transect の設定: 断面の決め方（数 / 間隔）、断面の数、間隔、両端に断面を置くか。</summary>
  public sealed class TransectSettings
  {
    /// <summary>
    /// Caps both Count and the number of step intervals that Stations accepts.
    /// </summary>
    public const int MaxCount = 5_000;

    /// <summary>
    /// Indexes ByNames, so 0 is Count and 1 is Step.
    /// </summary>
    public int By { get; set; } = 0;

    public int Count { get; set; } = 10;

    /// <summary>0 は自動 (1 m)。</summary>
    public double Step { get; set; } = 0;

    public bool Ends { get; set; } = true;

    private static TransectSettings current;

    public static TransectSettings Current
    {
      // Loads from the store and cleans only on first access, then returns the same instance, so
      // the page and the command see each other's edits.
      get
      {
        if (current != null) { return current; }
        var s = Store.Load<TransectSettings>(File);
        s.Clean();
        return current = s;
      }
    }

    public void Clean()
    {
      // Clamps By to 0..1 and Count to 1..5000, and passes Step through Store.Finite before
      // flooring it at 0.
      By = Math.Max(0, Math.Min(ByNames.Length - 1, By));
      Count = Math.Max(1, Math.Min(MaxCount, Count));
      Step = Math.Max(0, Store.Finite(Step));
    }

    public void Save() { Store.Save(File, this); }

    public void Reset()
    {
      // Defaults are copied field by field so Current remains the same object that callers hold,
      // and the result is then saved.
      var d = new TransectSettings();
      By = d.By;
      Count = d.Count;
      Step = d.Step;
      Ends = d.Ends;
      Save();
    }

    /// <summary>決め方 Step で使う間隔。<c>0</c> は自動 (1 m)。</summary>
    public double StepFor(RhinoDoc doc)
    {
      // For example, in a millimetre document UnitScale gives 1000, so a Step of 0 yields 1000.
      return Step > 0 ? Step : 1.0 * RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
    }

    private const string File = "slice";

    public static readonly string[] ByNames = { "Count", "Step" };
  }

  /// <summary>切るオブジェクトとレールを選び、レールに沿った各位置でレールに直交する平面で切って、切り口の線を出す。</summary>
  [System.Runtime.InteropServices.Guid("5e19a7c3-0b84-4f2d-9a6e-31c8d2f4b705")]
  public sealed class TransectCommand : Command
  {
    public override string EnglishName => "Transect";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      if (!Trial.Allow(doc)) { return Result.Cancel; }
      var set = TransectSettings.Current;

      var objs = new GetObject();
      objs.SetCommandPrompt(Lang.T("切るオブジェクトを選択", "Objects to slice"));
      objs.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD | ObjectType.Extrusion;
      objs.EnablePreSelect(true, true);
      objs.SubObjectSelect = false;
      Picks.Keep(objs);

      List<GeometryBase> picked;
      GetResult r_obj;
      for (; ; )
      {
        // Options are rebuilt on each pass from set, so a value changed by one option click shows
        // in the next prompt.
        var op_n = new OptionInteger(set.Count, 1, TransectSettings.MaxCount);
        var op_d = new OptionDouble(set.Step, 0, 1e12);
        var op_e = new OptionToggle(set.Ends, "No", "Yes");

        objs.ClearCommandOptions();
        var index_m = objs.AddOptionList("By", TransectSettings.ByNames, set.By);
        objs.AddOptionInteger("Count", ref op_n, Lang.T("断面の数", "Number of sections"));
        objs.AddOptionDouble("Step", ref op_d, Lang.T("間隔 (0 = 自動 1 m)", "Spacing (0 = Auto 1 m)"));
        objs.AddOptionToggle("Ends", ref op_e);
        SettingsOption.Add(objs);

        // Asks for at least one object, with no upper limit.
        r_obj = objs.GetMultiple(1, 0);

        // Option values are copied back after every prompt, whatever the result. By changes only
        // when its own list option was the one clicked.
        set.Count = op_n.CurrentValue;
        set.Step = op_d.CurrentValue;
        set.Ends = op_e.CurrentValue;

        if (r_obj == GetResult.Option && objs.OptionIndex() == index_m)
        {
          set.By = objs.Option().CurrentListOptionIndex;
        }
        set.Clean();
        set.Save();

        // The loop repeats only while an option was chosen.
        if (r_obj != GetResult.Option) { break; }
        SettingsOption.Picked(objs, "Transect", mode);
        Picks.Option(objs);
      }

      if (r_obj != GetResult.Object)
      {
        Picks.Release(objs);
        return Result.Cancel;
      }

      picked = new List<GeometryBase>();
      foreach (var r in objs.Objects())
      {
        // References whose object is null are skipped.
        if (r.Object() != null) { picked.Add(r.Object().Geometry); }
      }
      Picks.Release(objs);

      //・レールの曲線を 1 本選ぶ。
      var pick_c = new GetObject();
      pick_c.SetCommandPrompt(Lang.T("レールの曲線", "Rail curve"));
      pick_c.GeometryFilter = ObjectType.Curve;
      pick_c.EnablePreSelect(false, true);
      pick_c.DeselectAllBeforePostSelect = false;
      if (pick_c.Get() != GetResult.Object) { return Result.Cancel; }
      var rail = pick_c.Object(0).Curve();
      if (rail == null) { return Result.Cancel; }
      var tol = doc.ModelAbsoluteTolerance;

      //・切る対象を Brep かメッシュの複製にそろえる（押し出しと SubD は Brep にする）。
      var bodies = new List<object>();
      // Each input becomes a Brep or Mesh, so Cut handles only those two types. Geometry of any
      // other type, and a failed conversion, is dropped.
      foreach (var geo in picked)
      {
        if (geo is Mesh mesh)
        {
          bodies.Add(mesh.DuplicateMesh());
        }
        else if (geo is Extrusion ext)
        {
          var eb = ext.ToBrep();
          if (eb != null) { bodies.Add(eb); }
        }
        else if (geo is Brep brep)
        {
          bodies.Add(brep.DuplicateBrep());
        }
        else if (geo is SubD subd)
        {
          var sb = subd.ToBrep(new SubDToBrepOptions());
          if (sb != null) { bodies.Add(sb); }
        }
      }

      //・横に見ながら、決め方と間隔を滑らせる。
      var bs = new BoundingBox[bodies.Count];
      for (int i = 0; i < bodies.Count; i++) { bs[i] = ((GeometryBase)bodies[i]).GetBoundingBox(true); }
      var step0 = set.StepFor(doc);
      // The step slider spans from a twentieth of a metre up to the larger of 10 m and half the
      // rail length, fitted around the current step.
      var (lo, hi) = LiveTune.Fit(step0, RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem) / 20, Math.Max(RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem) * 10, rail.GetLength() / 2));
      // The preview slices a duplicate of the rail.
      var rl = rail.DuplicateCurve();

      if (!LiveTune.Run(
        doc, mode, "Transect", set,
        kn => kn
          .Choice(Lang.T("決め方", "By"), TransectSettings.ByNames, () => set.By, i => set.By = i)
          .Slider(Lang.T("断面の数", "Count"), 1, 300, true, () => set.Count, x => set.Count = (int)Math.Round(x), x => ((int)Math.Round(x)).ToString())
          .Slider(Lang.T("間隔", "Step"), lo, hi, true, () => set.StepFor(doc), x => set.Step = x, x => x.ToString("0.###"))
          .Choice(Lang.T("両端", "Ends"), new[] { "Off", "On" }, () => set.Ends ? 1 : 0, i => set.Ends = i == 1),
        () =>
        {
          // Each preview job reads a cleaned s, and its step is computed before the job starts.
          var s = LiveTune.Copy(set);
          s.Clean();
          var step = s.StepFor(doc);
          return new LiveJob(ct =>
          {
            var v = new List<GeometryBase>();
            var qs = Stations(rl, s.By == 1, s.Count, step, s.Ends);
            // The preview draws at most 300 stations and stops as soon as it is cancelled.
            for (int i = 0; i < qs.Count && i < 300 && !ct.IsCancellationRequested; i++)
            {
              v.AddRange(Cut(bodies, bs, qs[i], tol));
            }
            return v;
          });
        },
        null))
      {
        return Result.Cancel;
      }
      set.Clean();
      set.Save();

      //・断面の平面をレールに沿って決める。
      var ps = Stations(rail, set.By == 1, set.Count, set.StepFor(doc), set.Ends);
      // Stations returns no planes when the rail has near-zero length, the step is near zero, or
      // there would be more than MaxCount intervals.
      if (ps.Count == 0)
      {
        RhinoApp.WriteLine(Lang.T("Transect: レールが短すぎるか、断面が多すぎる", "Transect: the rail is too short or the sections too many"));
        return Result.Nothing;
      }

      var boxes = new BoundingBox[bodies.Count];
      for (int i = 0; i < bodies.Count; i++) { boxes[i] = ((GeometryBase)bodies[i]).GetBoundingBox(true); }

      var added = new List<Guid>();
      bool cancelled = false;
      // The finally block turns redraw back on even if cutting throws.
      doc.Views.RedrawEnabled = false;
      try
      {
        using (var pg = Progress.Start("Transect", ps.Count, true))
        {
          foreach (var pl in ps)
          {
            pg.Step(1);
            if (pg.Cancelled) { cancelled = true; break; }

            // Await returns false when the wait is cancelled.
            if (!pg.Await(ct => Cut(bodies, boxes, pl, tol), out var cs)) { cancelled = true; break; }

            foreach (var c in cs)
            {
              //・切り口はポリラインとして入れる。点が 2 つに満たないものは入れない。
              var pl2 = QuickOut.Points(c, doc);
              if (pl2 == null || pl2.Count < 2) { continue; }
              var g = doc.Objects.AddPolyline(pl2);
              // Guid.Empty means the add failed, so that curve is not tracked.
              if (g != Guid.Empty) { added.Add(g); }
            }
          }
        }
        if (cancelled)
        {
          //・キャンセルされたら、出した線を消す。
          doc.Objects.Delete(added, true);
          added.Clear();
        }
      }
      finally
      {
        // Afterwards only the new curves are selected, and nothing is selected after a cancel.
        doc.Objects.UnselectAll();
        doc.Objects.Select(added);
        doc.Views.RedrawEnabled = true;
        doc.Views.Redraw();
      }
      if (cancelled) { return Progress.CancelResult("Transect"); }

      RhinoApp.WriteLine(string.Format(Lang.T("Transect: 断面 {0} か所で線 {1} 本", "Transect: {1} curve(s) at {0} station(s)"), ps.Count, added.Count));
      // Reports Nothing when no curve was added.
      return added.Count > 0 ? Result.Success : Result.Nothing;
    }

    /// <summary>レールの長さに沿った位置ごとに、レールに直交する平面を返す。決め方 Step では間隔から数を決め、Count では数を等分する。閉じたレールでは終点の重複を除く。</summary>
    public static List<Plane> Stations(Curve rail, bool byStep, int count, double step, bool ends)
    {
      var r = new List<Plane>();
      double d = rail.GetLength();
      if (!(d > RhinoMath.ZeroTolerance)) { return r; }

      var ts = new List<double>();
      if (byStep)
      {
        if (!(step > RhinoMath.ZeroTolerance)) { return r; }
        // For example, a rail of length 10.4 with step 1 gives m = 10, so the actual spacing is
        // 1.04. With ends there are 11 stations from 0 to 1; without ends there are 9, from 0.1 to
        // 0.9.
        int m = Math.Max(1, (int)Math.Round(d / step));
        if (m > TransectSettings.MaxCount) { return r; }
        for (int i = ends ? 0 : 1; i <= (ends ? m : m - 1); i++) { ts.Add(i / (double)m); }
      }
      else if (ends)
      {
        // A single section with ends goes at the midpoint.
        if (count == 1) { ts.Add(0.5); }
        else
        {
          // For a count of 4 this gives 0, 1/3, 2/3 and 1.
          for (int i = 0; i < count; i++) { ts.Add(i / (double)(count - 1)); }
        }
      }
      else
      {
        // For a count of 3 this gives 0.25, 0.5 and 0.75, leaving both ends bare.
        for (int i = 1; i <= count; i++) { ts.Add(i / (double)(count + 1)); }
      }

      // On a closed rail, t = 1 lands on t = 0, so it is dropped. The Count > 1 test keeps a lone
      // station.
      if (rail.IsClosed && ts.Count > 1 && ts[ts.Count - 1] >= 0.999999999999) { ts.RemoveAt(ts.Count - 1); }

      foreach (var t in ts)
      {
        // Turns the fraction of the length into a curve parameter. Failed conversions and zero
        // tangents are skipped.
        if (!rail.NormalizedLengthParameter(t, out var k)) { continue; }
        var tan = rail.TangentAt(k);
        // The tangent becomes the plane normal, so the plane is square to the rail.
        if (tan.Unitize()) { r.Add(new Plane(rail.PointAt(k), tan)); }
      }
      return r;
    }

    /// <summary>一つの断面: 各オブジェクトの切り口を集め、つながるものは 1 本にする。</summary>
    public static List<Curve> Cut(List<object> bodies, Plane pl, double tol) { return Cut(bodies, null, pl, tol); }

    public static List<Curve> Cut(List<object> bodies, BoundingBox[] boxes, Plane pl, double tol)
    {
      var cs = new List<Curve>();
      for (int bi = 0; bi < bodies.Count; bi++)
      {
        var b = bodies[bi];
        // Bodies whose box lies wholly on one side of the plane are skipped without intersecting.
        if (boxes != null && boxes[bi].IsValid && Clear(boxes[bi], pl, tol)) { continue; }
        if (b is Brep brep)
        {
          if (Intersection.BrepPlane(brep, pl, tol, out var cv, out _) && cv != null)
          {
            cs.AddRange(cv);
          }
        }
        else if (b is Mesh mesh)
        {
          var ls = Intersection.MeshPlane(mesh, pl);
          if (ls != null)
          {
            foreach (var l in ls)
            {
              // Mesh polylines with zero or one point are skipped.
              if (l.Count <= 1) { continue; }
              cs.Add(new PolylineCurve(l));
            }
          }
        }
      }
      // Fewer than two curves need no joining.
      if (cs.Count < 2) { return cs; }
      // Joins with twice the tolerance, and falls back to the unjoined curves if joining returns
      // nothing.
      var cs2 = Curve.JoinCurves(cs, 2 * tol);
      if (cs2 == null || cs2.Length == 0) { return cs; }
      return new List<Curve>(cs2);
    }

    /// <summary>箱の隅がすべて断面平面の片側にあれば、切り口はない。</summary>
    private static bool Clear(BoundingBox bb, Plane pl, double tol)
    {
      double a_min = double.PositiveInfinity, a_max = double.NegativeInfinity;
      foreach (var c in bb.GetCorners())
      {
        double d = pl.DistanceTo(c);
        if (d < a_min) { a_min = d; }
        if (d > a_max) { a_max = d; }
      }
      // For example, with tol 0.01 and a diagonal of 100, the margin is 0.1 plus 1e-7. A box is
      // skipped only if every corner lies beyond this margin on the same side, so boxes that just
      // touch the plane are still cut.
      double margin = 10 * tol + 1e-9 * bb.Diagonal.Length;
      return a_min > margin || a_max < -margin;
    }
  }
}
