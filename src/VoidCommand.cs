/*
 * Takes the empty space around the picked solids inside one bounding box and adds it to the
 * document as breps. VoidSettings holds the command's Margin and Keep choices, and VoidPage edits
 * them. VoidSettings.Current loads once, sanitises both values and caches the object, so the
 * command and the page share one instance. RunCommand picks solids, loops on command-line options
 * until Enter, and saves the settings. It then subtracts the solids from the grown box, falling
 * back to SolidKit.Complement when Difference returns null, and retries with a slightly larger box
 * when the margin is near zero. The results can be narrowed to pockets whose bounding box lies
 * inside the box before they are added and reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Obvitix.Kit;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
  public sealed class VoidSettings
  {
    /// <summary>
    /// Store key used by both Load and Save.
    /// </summary>
    const string File = "void";
    /// <summary>
    /// Cached instance, null until Current is first read.
    /// </summary>
    static VoidSettings current;

    /// <summary>Empty space added round the selection's box, model units (0 = tight round the
    /// selection).</summary>
    public double Margin { get; set; }

    /// <summary>0 all, 1 only closed ones - pockets fully enclosed by the solids (rooms,
    /// internal cavities).</summary>
    public int Keep { get; set; }

    public static VoidSettings Current
    {
      get
      {
        // After the first load the same object is returned, so any edit to it is seen by the
        // command and the page alike.
        if (current != null) { return current; }
        VoidSettings s = Store.Load<VoidSettings>(File);
        // A negative stored margin becomes 0.
        s.Margin = Math.Max(0, Store.Finite(s.Margin));
        // Keep is clamped into the range of Keeps, so a stored 5 becomes 1 and a stored -1 becomes
        // 0.
        s.Keep = Math.Max(0, Math.Min(Keeps.Length - 1, s.Keep));
        return current = s;
      }
    }

    /// <summary>Names of the Keep choices.</summary>
    public static readonly string[] Keeps = { "All", "Inner" };

    public void Save() { Store.Save(File, this); }
    public void Reset()
    {
      // A fresh instance supplies the defaults, Margin 0 and Keep 0 (All), which are then saved.
      VoidSettings d = new VoidSettings();
      Margin = d.Margin; Keep = d.Keep;
      Save();
    }
  }

  /// <summary>Empty space as geometries: the closed space around the picked solids inside one
  /// box - their negative. If the boolean difference fails, SolidKit.Complement is tried
  /// instead.</summary>
  [Guid("55670874-6B55-4FFE-8C86-EB44BF94C3AF")]
  public sealed class VoidCommand : global::Rhino.Commands.Command
  {
    public override string EnglishName { get { return "Void"; } }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // The command stops with Cancel when Trial.Allow refuses.
      if (!Trial.Allow(doc)) { return Result.Cancel; }
      VoidSettings s = VoidSettings.Current;
      double tol = doc.ModelAbsoluteTolerance;

      var picked = SolidKit.Pick("Void", Lang.T("空洞を取り出すソリッドを選択",
        "Solids whose empty space to take"), EnglishName, mode);
      // A null pick means the user cancelled, while an empty list means nothing usable was chosen.
      if (picked == null) { return Result.Cancel; }
      if (picked.Count == 0) { return Result.Nothing; }

      // The bounds keep a typed margin within 0 to 1e12.
      OptionDouble margin = new OptionDouble(s.Margin, 0, 1e12);
      // Each pass rebuilds the prompt. Enter (Nothing) leaves the loop, any other non-option
      // result cancels, and an option pick loops again.
      for (;;)
      {
        GetOption go = new GetOption();
        go.SetCommandPrompt(Lang.T("Void オプション (Enter = 実行)", "Void options (Enter = go)"));
        go.AcceptNothing(true);
        go.AddOptionDouble("Margin", ref margin);
        int keepI = go.AddOptionList("Keep", VoidSettings.Keeps, s.Keep);
        SettingsOption.Add(go);
        GetResult res = go.Get();
        if (res != GetResult.Option) { if (res != GetResult.Nothing) { return Result.Cancel; } break; }
        // After the settings option is handled, the margin option is resynchronised from s.Margin
        // so the prompt shows the stored value.
        if (SettingsOption.Picked(go, EnglishName, mode)) { margin.CurrentValue = s.Margin; continue; }
        if (go.OptionIndex() == keepI)
        {
          // Keep goes straight into s, whereas Margin is copied only after Enter.
          s.Keep = go.Option().CurrentListOptionIndex;
        }
      }
      s.Margin = margin.CurrentValue;
      s.Save();

      var breps = picked.Select(p => p.Item2).ToList();
      // Bounding box of all picked breps, grown by Margin on every side.
      BoundingBox env = SolidKit.Grow(SolidKit.Box(breps), s.Margin);
      bool flush = false;
      using (Progress bar = Progress.Start("Void", 2, true))
      {
        // This copy is captured by the lambda, so the first attempt uses this box even though env
        // is reassigned below.
        BoundingBox env0 = env;
        // Await returning false means the run was cancelled; voids ends up null when both
        // Difference and Complement return null.
        if (!bar.Await(ct => SolidKit.Difference(new[] { Brep.CreateFromBox(env0) }, breps, tol)
          ?? SolidKit.Complement(env0, breps, tol), out Brep[] voids)) { return Progress.CancelResult("Void"); }
        bar.Step(1);
        // The retry runs only after a failure with a near-zero margin. For example, with diagonal
        // 500 the threshold is 0.0005, the box grows by max(100×0.01, 0.5) = 1 at tol 0.01, and
        // margin 0 qualifies.
        if (voids == null && s.Margin < 1e-6 * Math.Max(1, env.Diagonal.Length))
        {
          // Margin 0 makes the box coincide with the solids and the boolean may fail - retried
          // slightly larger; pockets are then measured in the grown box (flush).
          env = SolidKit.Grow(env, Math.Max(100 * tol, 0.001 * env.Diagonal.Length));
          BoundingBox env1 = env;
          if (!bar.Await(ct => SolidKit.Difference(new[] { Brep.CreateFromBox(env1) }, breps, tol)
            ?? SolidKit.Complement(env1, breps, tol), out voids)) { return Progress.CancelResult("Void"); }
          // Flush makes the filter below apply even when Keep is All, so voids that touch the
          // grown box are left out.
          flush = true;
        }
        if (voids == null)
        {
          RhinoApp.WriteLine(Lang.T("Void: ブール演算失敗 (ソリッドの重なりが悪いか、エッジだけで接している?)",
            "Void: the boolean failed (do the solids overlap badly or touch only at an edge?)"));
          return Result.Failure;
        }
        // A pocket whose bounding box lies strictly inside the box is closed.
        BoundingBox inside = SolidKit.Grow(env, -Math.Max(10 * tol, 1e-6 * env.Diagonal.Length));
        List<Brep> list = voids.Where(b =>
        {
          // When Keep is All and no retry happened, every void is kept.
          if (s.Keep == 0 && !flush) { return true; }
          BoundingBox bb = b.GetBoundingBox(true);
          return inside.Contains(bb.Min) && inside.Contains(bb.Max);
        }).ToList();

        var ids = new List<Guid>();
        doc.Objects.UnselectAll();
        foreach (Brep b in list) { ids.Add(doc.Objects.AddBrep(b)); }
        // The suffix appears only when filtering ran. With 5 voids and 2 kept, it reads "2 void(s)
        // enclosed (3 open to the outside left out)".
        RhinoApp.WriteLine(string.Format(Lang.T("Void: 空洞 {0} 個{1}", "Void: {0} void(s){1}"),
          list.Count, (s.Keep == 1 | flush) ? string.Format(Lang.T(" 閉じたもの (外に開いた {0} 個は除外)",
          " enclosed ({0} open to the outside left out)"), voids.Length - list.Count) : ""));
        // When nothing is kept, the view is redrawn and the command reports Nothing.
        if (list.Count == 0) { doc.Views.Redraw(); return Result.Nothing; }
        return SolidKit.Done(doc, ids);
      }
    }
  }

  /// <summary>The Void page: Margin, Keep.</summary>
  public sealed class VoidPage : SettingsPage
  {
    /// <summary>
    /// Assigned in Create and read by Fill and Changed.
    /// </summary>
    NumberPick margin;
    RadioGrid keep;

    public override string Title { get { return T("Void 設定", "Void Settings"); } }

    protected override Control Create()
    {
      margin = Number(new double[] { 0 }, new[] { "Tight" }, 0, 1e12, false, 70);
      keep = Pick(new[] { "All", "Inner" }, null, 2, null);
      var t = Body();
      t.Rows.Add(new TableRow(Caption(T("余白", "Margin"), true), margin));
      t.Rows.Add(new TableRow(null, Note(T("0 は選択にぴったりの箱", "0 is the box tight round the selection"))));
      t.Rows.Add(new TableRow(Caption(T("残すもの", "Keep")), keep));
      t.Rows.Add(new TableRow(null, Note(T("閉じた空間だけ: 四方を囲まれた空き (部屋、内部の空洞) だけを残す",
        "Inner: only pockets shut in on every side (rooms, inner cavities)"))));
      return t;
    }

    protected override void Fill()
    {
      VoidSettings s = VoidSettings.Current;
      margin.Value = s.Margin;
      keep.SelectedIndex = s.Keep;
    }
    protected override void Changed()
    {
      VoidSettings s = VoidSettings.Current;
      s.Margin = margin.Value;
      // A negative index is stored as 0 (All).
      s.Keep = Math.Max(0, keep.SelectedIndex);
      s.Save();
    }
    protected override void Reset() { VoidSettings.Current.Reset(); }
  }
}
