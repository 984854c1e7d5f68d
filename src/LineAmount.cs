/*
 * Selects every unlocked curve from the scan whose length matches a reference length within a
 * tolerance. The reference lengths come from the picked curves, or from one length typed in.
 * SelLengthSettings holds the tolerance in a static cache that is loaded once through Store. The
 * command and the settings page both change that same instance and save it after each change. A
 * tolerance of 0 is turned into the document's absolute tolerance by TolFor when the command
 * compares lengths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// SelLength の設定。
    /// Tolerance … 判定の許容差（0 はファイルの絶対許容差）
    public sealed class SelLengthSettings {

      /// <summary>
      /// Store key used by both Load and Save.
      /// </summary>
      private const string File = "alike";
      private static SelLengthSettings current;

      /// 判定の許容差（0 はファイルの絶対許容差）
      public double Tolerance { get; set; }

      /// 保存されている設定（キャッシュ）
      public static SelLengthSettings Current {
        get {
          if (current != null) return current;

          // Loaded and cleaned once before caching, so every caller sees a finite value of at
          // least 0; later edits go to this cached instance.
          var s = Store.Load<SelLengthSettings>(File);
          s.Clean();
          current = s;
          return s;
        }
      }

      public void Clean() {
        // Negative values become 0, which means Auto: for example -0.5 is stored as 0, and TolFor
        // then returns the document tolerance.
        Tolerance = Math.Max(0, Store.Finite(Tolerance));
      }

      public void Save() { Store.Save(File, this); }

      public void Reset() {
        // Tolerance has no initializer, so a fresh instance gives 0, which is Auto.
        Tolerance = new SelLengthSettings().Tolerance;
        Save();
      }

      /// 許容差の実値（0 ならファイルの絶対許容差）
      public double TolFor(RhinoDoc doc) {
        // For example, Tolerance 0 with a model absolute tolerance of 0.001 yields 0.001, while
        // Tolerance 0.05 yields 0.05.
        return Tolerance > 0 ? Tolerance : doc.ModelAbsoluteTolerance;
      }
    }

    [Guid("fa74d04e-16f2-4ea3-a619-7a55e8c8f2d2")]
    public sealed class SelLengthCommand : Command {
      public override string EnglishName { get { return "SelLength"; } }

      protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
        if (!Trial.Allow(doc)) return Result.Cancel;

        var s = SelLengthSettings.Current;
        var lengths = new List<double>();

        // === 基準曲線を選択（Enter = 長さを入力）===
        var go = new GetObject {
          GeometryFilter = ObjectType.Curve,
          SubObjectSelect = false,             // オブジェクト終始
          DeselectAllBeforePostSelect = false, // 選択済みを消さない
        };
        go.SetCommandPrompt(Obvitix.Kit.Lang.T("基準の曲線を選択 (Enter = 長さを入力)", "Reference curves (Enter = type a length)"));
        go.EnablePreSelect(true, true);
        go.AcceptNothing(true);
        Picks.Keep(go);
        GetResult gr;
        // The option is rebuilt from s.Tolerance on every pass, so a value changed in the settings
        // dialog shows in the option row.
        while (true) {
          // オプション位置を保つ: 設定ダイアログを閉じたら値をモデルから読み直して、
          // 再レイアウトされたオプション行を再構築する。
          var tol = new OptionDouble(s.Tolerance, 0, 1e12);
          go.ClearCommandOptions();
          go.AddOptionDouble("Tolerance", ref tol, Obvitix.Kit.Lang.T("許容差 (0 = 自動)", "Tolerance (0 = Auto)"));
          SettingsOption.Add(go);
          gr = go.GetMultiple(1, 0);
          // Saved after every prompt result, cancel included, so a typed tolerance persists even
          // when the command then stops.
          s.Tolerance = tol.CurrentValue;
          s.Clean(); s.Save();
          if (gr != GetResult.Option) break;
          SettingsOption.Picked(go, EnglishName, mode);
          Picks.Option(go);
        }
        // Nothing means Enter with no curves picked; the typed length must be above 0, otherwise
        // the command cancels.
        if (gr == GetResult.Nothing) {
          double len = 0;
          if (RhinoGet.GetNumber("Length", false, ref len, 0, 1e15) != Result.Success || len <= 0) {
            Picks.Release(go);
            return Result.Cancel;
          }
          lengths.Add(len);
        } else if (gr == GetResult.Object) {
          foreach (var r in go.Objects()) {
            var c = r.Curve();
            if (c != null) lengths.Add(c.GetLength());  // 閉曲線も切れ目なしで全長
          }
        } else {
          Picks.Release(go);
          return Result.Cancel;
        }
        Picks.Release(go);

        // Reached when none of the picked objects yielded curve geometry.
        if (lengths.Count == 0) return Result.Nothing;

        var tolAbs = s.TolFor(doc);

        // === 全曲線を走査 ===
        var sel = new List<Guid>();
        // Reference curves are not excluded here, so they match their own length and can end up
        // selected as well.
        foreach (var obj in QuickOut.AllVisible(doc, ObjectType.Curve)) {
          if (obj.IsLocked) continue;
          var c = obj.Geometry as Curve;
          if (c == null) continue;
          var len = c.GetLength();               // 閉曲線も切れ目なしで全長
          // A curve matches if its length is within tolAbs of any reference length: with lengths
          // 10 and 25 and tolAbs 0.01, a 25.008 curve is selected and a 10.02 curve is not.
          if (lengths.Any(x => Math.Abs(len - x) <= tolAbs)) sel.Add(obj.Id);
        }

        // Adds to the current selection; nothing is unselected first.
        doc.Objects.Select(sel);
        doc.Views.Redraw();
        RhinoApp.WriteLine(string.Format(
          Obvitix.Kit.Lang.T("SelLength: 曲線 {0} 本を選択 (長さ {2}, ±{3})", "SelLength: {0} curve{1} selected (length {2}, ±{3})"),
          sel.Count, sel.Count == 1 ? "" : "s", string.Join(" / ", lengths.Distinct().Take(4).Select(x => x.ToString("0.###"))), tolAbs.ToString("0.#####")));
        return Result.Success;
      }
    }

    /// SelLength の設定ページ。
    public sealed class SelLengthPage : SettingsPage {

      public override string Title {
        get { return T("SelLength 設定", "SelLength Settings"); }
      }

      NumberPick tol;

      protected override Eto.Forms.Control Create() {
        tol = Number(new double[] { 0 }, new[] { "Auto" }, 0, 1e12, false, 70);

        var body = Body();
        body.Rows.Add(new Eto.Forms.TableRow(Caption(T("許容差", "Tolerance"), true), tol));
        body.Rows.Add(new Eto.Forms.TableRow(null, Note(T("0 (自動) はファイルの絶対許容差", "0 (Auto) is the document's absolute tolerance"))));
        body.Rows.Add(new Eto.Forms.TableRow(null, Note(T("選んだ曲線と同じ長さ (Enter で長さを入力) の曲線を選ぶ", "selects curves as long as the picked ones (Enter: type a length)"))));
        return body;
      }

      protected override void Fill() {
        // Reads from the same cached instance the command uses.
        tol.Value = SelLengthSettings.Current.Tolerance;
      }

      protected override void Changed() {
        var s = SelLengthSettings.Current;
        // Written and saved on each change; a running command reads it again when it rebuilds its
        // option row after the dialog.
        s.Tolerance = tol.Value;
        s.Clean(); s.Save();
      }

      protected override void Reset() { SelLengthSettings.Current.Reset(); }

      public override void Concept(Graphics g, RectangleF r, Palette p) { Bands.ZSelLength(g, r, p); }
    }
}
