/*
 * Hollows each picked solid to a wall thickness, either sealed or with the top or bottom opened.
 * RunCommand reads the options in a loop and stores them in HollowSettings. It then runs Compute
 * on a copy of each solid under the progress helper and collects the results. Compute uses Sealed
 * when nothing is to be opened; otherwise it finds flat horizontal faces with Opening and removes
 * them with Shell, or first cuts a flat face with Lid. Every candidate passes Check, which drops
 * invalid output and output whose volume did not drop. Results replace or sit beside their source,
 * and solids that fail stay selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvitix.Kit;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
  /// <summary>ソリッドを指定した肉厚でくり抜く。閉じたままにするか、上面か底面を開口にする（元のソリッドは残すこともできる）</summary>
  [System.Runtime.InteropServices.Guid("79e06734-b901-48bc-b51d-fcdf3421e4df")]
  public sealed class HollowCommand : Command
  {
    public override string EnglishName => "Hollow";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      if (!Trial.Allow(doc)) return Result.Cancel;
      var s = HollowSettings.Current;
      double tol = doc.ModelAbsoluteTolerance;

      var picks = SolidKit.Pick("Hollow", Lang.T("中空にするソリッドを選択", "Solids to hollow"), EnglishName, mode);
      // A null list means the pick was cancelled; an empty list means nothing was picked.
      if (picks == null) return Result.Cancel;
      if (picks.Count == 0) return Result.Nothing;

      // A Wall of 0 is allowed and means Auto, resolved per solid below.
      var wallOption = new OptionDouble(s.Wall, 0, 1e12);
      var keep = new OptionToggle(s.Keep, "No", "Yes");
      GetResult rc;
      while (true)
      {
        // The prompt is rebuilt on every pass so the Open list shows the index just chosen in
        // s.Open.
        var gc = new GetOption();
        gc.SetCommandPrompt(Lang.T("Hollow のオプション (Wall 0 = Auto, Enter = 実行)", "Hollow options (Wall 0 = Auto, Enter = go)"));
        gc.AcceptNothing(true);
        gc.AddOptionDouble("Wall", ref wallOption);
        int openOpt = gc.AddOptionList("Open", HollowSettings.Opens, s.Open);
        gc.AddOptionToggle("Keep", ref keep);
        SettingsOption.Add(gc);
        rc = gc.Get();
        // The settings page reads and writes HollowSettings, so the pending option values are
        // pushed into s before it opens and read back after it closes.
        if (rc == GetResult.Option && gc.Option().EnglishName == "Settings")
        {
          s.Wall = wallOption.CurrentValue; s.Keep = keep.CurrentValue;                          // 開いた設定ページの値を引き継いでから
          SettingsOption.Picked(gc, EnglishName, mode);
          wallOption.CurrentValue = s.Wall; keep.CurrentValue = s.Keep;                          // ページで変えた値を読み直す
        }
        else if (rc == GetResult.Option) { if (gc.OptionIndex() == openOpt) s.Open = gc.Option().CurrentListOptionIndex; }
        else break;
      }
      // Only Enter (Nothing) goes on; Escape or any other result cancels without saving the
      // options.
      if (rc != GetResult.Nothing) return Result.Cancel;
      s.Wall = wallOption.CurrentValue; s.Keep = keep.CurrentValue;
      s.Save();

      var newIds = new List<Guid>();
      var selected = new List<RhinoObject>();
      int issues = 0;                                                                            // 平らな開口面が作れなかったソリッドの数
      var done = new List<(RhinoObject Src, Brep[] Rs)>();
      using (var progress = Progress.Start("Hollow", picks.Count, true))
        foreach (var (src, brep) in picks)
        {
          progress.Step(1);
          if (progress.Cancelled) return Progress.CancelResult("Hollow");

          var bb = brep.GetBoundingBox(true);
          var d = bb.Diagonal;
          // Auto wall is 5 % of the shortest bounding-box side: a 100 × 40 × 20 box gives 0.05 ×
          // 20 = 1.
          double wall = s.Wall > 0 ? s.Wall : 0.05 * System.Math.Min(d.X, System.Math.Min(d.Y, d.Z));
          // A flat solid with a zero box side gets an Auto wall of 0 and lands here.
          if (wall <= tol) { selected.Add(src); continue; }                                      // 肉厚なし → そのまま選択

          int open = s.Open;
          // Compute works on a duplicate so the document's geometry is not touched; a false return
          // from Await ends the command as cancelled.
          if (!progress.Await(_ => Compute(brep.DuplicateBrep(), open, wall, tol), out var r)) return Progress.CancelResult("Hollow");
          // When the awaited run gives no result and is not the no-flat-face case, Compute is run
          // once more, directly, on a fresh copy.
          if (r.Result == null && !r.Retriable)
          {
            if (progress.Cancelled) return Progress.CancelResult("Hollow");
            r = Compute(brep.DuplicateBrep(), open, wall, tol);
          }

          var rs = r.Result;
          // No-flat-face cases are counted in issues and also kept in selected, so selected.Count
          // − issues is the number of other failures.
          if (r.Retriable) { issues++; selected.Add(src); }                                      // 平らな面がない → 残して選択
          else if (rs == null) selected.Add(src);
          else done.Add((src, rs));
        }

      // The selection is cleared first, so the only objects selected here are the sources that
      // were skipped or failed.
      doc.Objects.UnselectAll();
      foreach (var (src, rs) in done)
      {
        var attrs = src.Attributes.Duplicate();
        // The copied attributes are used only for AddBrep below; Replace keeps the source's own
        // object.
        attrs.ObjectId = Guid.Empty;                                                             // 元の Id を継がない（渡すと別物扱い）
        if (!s.Keep && rs.Length == 1)                                                           // 1 個に収まり、元を残さない → 同じ物を差し替える
        {
          // Replace keeps src.Id, so that Id is reported as the new object.
          if (doc.Objects.Replace(src.Id, rs[0])) newIds.Add(src.Id);
        }
        else
        {
          // Several pieces, or Keep on: every piece is added as a new object with the source's
          // attributes, and the source is deleted only when Keep is off.
          foreach (var b in rs) newIds.Add(doc.Objects.AddBrep(b, attrs));
          if (!s.Keep) doc.Objects.Delete(src, true);
        }
      }
      foreach (var o in selected) o.Select(true);

      // The hollowed count is picks minus selected; the failure count also includes solids skipped
      // because their wall was within tolerance.
      RhinoApp.WriteLine(string.Format(Lang.T("Hollow: ソリッド {0} 個を中空化、開口 {1}{2}{3}", "Hollow: {0} solid(s) hollowed, open {1}{2}{3}"),
        picks.Count - selected.Count, HollowSettings.Opens[s.Open].ToLowerInvariant(),
        selected.Count - issues > 0 ? string.Format(Lang.T("、{0} 個は失敗 (そのまま選択。Wall を薄くしてみる)", ", {0} failed (left as is, selected; try a thinner Wall)"), selected.Count - issues) : "",
        issues > 0 ? string.Format(Lang.T("、{0} 個は平らな{1}面がない", ", {0} with no flat {1} face"), issues, s.Open == 1 ? Lang.T("上", "top") : Lang.T("底", "bottom")) : ""));
      return SolidKit.Done(doc, newIds);
    }

    // ---- くり抜き ----

    /// <summary>くり抜きをする。2 番目が true なら平らな開口面が作れなかった</summary>
    private static (Brep[] Result, bool Retriable) Compute(Brep brep, int open, double t, double tol)
    {
      // F gives the Z of the opening side of a box: the top (Max.Z) when open is 1, the bottom
      // (Min.Z) otherwise.
      double F(BoundingBox k) => open == 1 ? k.Max.Z : k.Min.Z;
      // v0 is the reference volume that Check compares every result against.
      double v0 = Volume(new[] { brep });
      // Open 0 never reports the no-flat-face case, even when Sealed fails.
      if (open == 0) return (Check(Sealed(brep, t, tol), v0), false);
      var ids = Opening(brep, open == 1, tol);
      if (ids.Count == 0)
      {
        var lid = Lid(brep, open == 1, tol);                                                     // 球など、平らな面がない → 水平に切って口にする
        // Retriable is true only when no flat opening face exists even after Lid.
        if (lid == null) return (null, true);
        ids = Opening(lid, open == 1, tol);
        if (ids.Count == 0) return (null, true);
        // The cut solid is shelled at its flat cut face.
        var r0 = Check(Shell(lid, ids, t, tol), v0);
        if (r0 != null) return (r0, false);
        // fl is the Z of the cut face, which Inners results are compared against.
        double fl = F(lid.GetBoundingBox(true));
        // Fallback: subtract an inner offset that reaches past the cut plane, so the void breaks
        // through the cut face; for a top opening the inner's top must lie above fl + tol.
        foreach (var inner in Inners(brep, t, tol))                                              // 球は、口にした天面・底面に合わせ、閉じる前に穴をくり抜く
          if (open == 1 ? F(inner.GetBoundingBox(true)) > fl + tol : F(inner.GetBoundingBox(true)) < fl - tol)
          {
            var rl = Check(SolidKit.Difference(new[] { lid }, new[] { inner }, tol), v0);
            if (rl != null) return (rl, false);
          }
        // Every attempt failed; this is a plain failure, so RunCommand tries Compute once more.
        return (null, false);
      }
      return (Check(Shell(brep, ids, t, tol), v0), false);
    }

    /// <summary>上(下) 15 % を水平に切り落とし、切り口を平面でふさいだソリッド</summary>
    private static Brep Lid(Brep brep, bool top, double tol)
    {
      // Any exception from the geometry calls turns into null, which Compute treats as having no
      // flat face.
      try
      {
        var bb = brep.GetBoundingBox(true);
        double h = bb.Max.Z - bb.Min.Z;
        if (h <= tol) return null;
        // For a 10-unit-high solid with its bottom at 0, the top plane is at z = 8.5; the normal
        // points at the part to be discarded, so +Z keeps the lower part and −Z keeps the upper
        // part.
        var plane = top
          ? new Plane(new Point3d(0, 0, bb.Max.Z - 0.15 * h), Vector3d.ZAxis)                    // 天面 15 % を境に切り落とす
          : new Plane(new Point3d(0, 0, bb.Min.Z + 0.15 * h), -Vector3d.ZAxis);
        var parts = brep.Trim(plane, tol);
        // The cut must leave exactly one piece; a solid that splits into several is rejected.
        if (parts == null || parts.Length != 1) return null;
        // Capping the cut must produce a closed solid, otherwise there is no lid.
        var lid = parts[0].CapPlanarHoles(tol);
        return lid != null && lid.IsSolid ? lid : null;
      }
      catch (Exception) { return null; }
    }

    /// <summary>ソリッドの容積の合計（計算できないものは数えない）</summary>
    private static double Volume(System.Collections.Generic.IEnumerable<Brep> bs)
    {
      // Absolute volumes are summed, so orientation does not subtract; unmeasurable breps add 0,
      // and an empty input gives 0.
      double v = 0;
      foreach (var brep in bs)
        try
        {
          var m = VolumeMassProperties.Compute(brep, true, false, false, false);
          if (m != null) v += System.Math.Abs(m.Volume);
        }
        catch (Exception) { }
      return v;
    }

    /// <summary>結果が使えないもの、または元より体積が減っていないもの（何もくり抜けていない）は外す</summary>
    private static Brep[] Check(Brep[] r, double v0)
    {
      // A single null or invalid piece rejects the whole result.
      if (r == null || r.Length == 0 || r.Any(b => b == null || !b.IsValid)) return null;
      // When the original volume could not be measured, any valid result is accepted.
      if (v0 <= 0) return r;
      double v = Volume(r);
      // The result must be under 99.9 % of the original: with v0 = 1000, a result of 998 is
      // rejected and 900 is accepted.
      return v > 0 && v < 0.999 * v0 ? r : null;
    }

    /// <summary>内側に収めるソリッドの候補。外殻の箱を 0.98 t（tol の余裕付き）縮めた中に収まるものだけを返す。
    /// 作り方は 3 通り（延長ありのオフセット → 延長なしのオフセット → 1 面ならサーフェスのオフセット）</summary>
    private static IEnumerable<Brep> Inners(Brep brep, double t, double tol)
    {
      // Grow is given a negative amount: for t = 1 and tol = 0.01 it is −(0.98 − 0.1) = −0.88.
      var room = SolidKit.Grow(brep.GetBoundingBox(true), -(0.98 * t - 10 * tol));
      // The three ways are tried lazily in order, so a caller that returns on the first usable
      // inner never computes the rest.
      foreach (int mode in new[] { 0, 1, 2 })
      {
        Brep inner = null;
        try
        {
          if (mode < 2)                                                                          // オフセット
          {
            // Inward offset by −t; mode 0 extends, mode 1 does not. The first out array is added
            // to the pieces before joining.
            var fs = Brep.CreateOffsetBrep(brep, -t, false, mode == 0, tol, out var s1, out var s2);
            if (fs == null || fs.Length == 0) continue;
            var all = new List<Brep>(fs);
            if (s1 != null) all.AddRange(s1);
            // Several pieces are joined with twice the tolerance, and the join must give exactly
            // one brep.
            var joined = all.Count == 1 ? all.ToArray() : Brep.JoinBreps(all, 2 * tol);
            inner = joined != null && joined.Length == 1 ? joined[0] : null;
          }
          else if (brep.Faces.Count == 1)
          {
            var f = brep.Faces[0];
            // The offset sign follows the face orientation so that the surface moves toward the
            // inside.
            var sr = f.UnderlyingSurface().Offset(f.OrientationIsReversed ? t : -t, tol);       // 球など 1 面
            inner = sr != null ? Brep.CreateFromSurface(sr) : null;
            if (inner != null && !inner.IsSolid) inner.JoinNakedEdges(2 * tol);
          }
        }
        catch (Exception) { inner = null; }

        if (inner == null || !inner.IsValid || !inner.IsSolid) continue;
        if (inner.SolidOrientation == BrepSolidOrientation.Inward) inner.Flip();                 // 内向きなら外向きに直す
        var ib = inner.GetBoundingBox(true);
        // An inner whose box pokes out of the shrunken room is dropped, because its wall would be
        // thinner than about 0.98 t.
        if (!room.IsValid || !room.Contains(ib.Min) || !room.Contains(ib.Max)) continue;
        yield return inner;
      }
    }

    /// <summary>閉じたまま中だけ空けたソリッド。差し引きできない場合は、裏返した内側を外殻に加えて 1 つにしたものを使う</summary>
    private static Brep[] Sealed(Brep brep, double t, double tol)
    {
      foreach (var inner in Inners(brep, t, tol))
      {
        // The first try is a boolean difference, which must actually lower the volume.
        var hole = SolidKit.Difference(new[] { brep }, new[] { inner }, tol);
        if (hole != null && Volume(hole) < 0.999 * Volume(new[] { brep })) return hole;
        // When the difference fails, the flipped inner is appended as an internal void, and the
        // result is accepted only as a valid solid facing outward.
        var box = brep.DuplicateBrep();                                                           // 裏返した内側を外殻に加えて 1 つにする
        var innerFlipped = inner.DuplicateBrep(); innerFlipped.Flip();
        box.Append(innerFlipped);
        if (box.IsValid && box.IsSolid && box.SolidOrientation == BrepSolidOrientation.Outward) return new[] { box };
      }
      return null;                                                                               // 中が空いていない・箱の中に収まらない
    }

    /// <summary>指定した面を取り去って肉厚 t の殻にする。t と -t を試し、元の箱（tol の余裕付き）に収まる方を返す</summary>
    private static Brep[] Shell(Brep brep, List<int> faces, double t, double tol)
    {
      // The room is the original box enlarged by 10 tol; a shell that grew outward would not fit
      // in it.
      var room = SolidKit.Grow(brep.GetBoundingBox(true), 10 * tol);
      // The sign that gives an inward shell depends on the brep, so +t is tried and then −t.
      foreach (var signed in new[] { t, -t })
      {
        Brep[] c;
        try { c = Brep.CreateShell(brep, faces, signed, tol); }
        catch (Exception) { c = null; }
        if (c == null || c.Length == 0) continue;
        var cb = SolidKit.Box(c);
        if (!room.Contains(cb.Min) || !room.Contains(cb.Max)) continue;
        return c;
      }
      return null;
    }

    /// <summary>口が付く頭の、平らで水平にある面</summary>
    private static List<int> Opening(Brep brep, bool top, double tol)
    {
      var bb = brep.GetBoundingBox(true);
      double h = top ? bb.Max.Z : bb.Min.Z;
      // With tol 0.01 and a diagonal of 50, near = max(0.1, 0.005) = 0.1.
      double near = System.Math.Max(10 * tol, 1e-4 * bb.Diagonal.Length);
      var ids = new List<int>();
      foreach (var f in brep.Faces)
      {
        if (!f.IsPlanar(tol)) continue;
        var u = f.Domain(0); var v = f.Domain(1);
        var n = f.NormalAt(u.Mid, v.Mid);
        n.Unitize();
        if (brep.IsPointInside(f.PointAt(u.Mid, v.Mid) + near * n, tol, false)) n.Reverse();       // 中心から法線の向きの 1 点で内外が分かる
        // The outward normal must be within about 2.6° of +Z (top) or −Z (bottom), since cos 2.6°
        // ≈ 0.999.
        if ((top ? n.Z : -n.Z) < 0.999) continue;
        var fb = f.GetBoundingBox(true);
        // The face's extreme Z must lie within near of the solid's top or bottom.
        if (System.Math.Abs((top ? fb.Max.Z : fb.Min.Z) - h) <= near) ids.Add(f.FaceIndex);
      }
      return ids;
    }
  }
}
