/*
 * Builds the settings page for Transect. Create lays out four controls for the method, section
 * count, step and ends, with captions and a note. Fill copies the shared TransectSettings.Current
 * into them, and Changed writes them back, clamps with Clean and saves. Reset restores the
 * defaults on that same shared instance.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

#nullable disable

namespace Obvitix.Tools.Rhino
{
  /// <summary>Transect の設定ページ。</summary>
  public sealed class TransectPage : SettingsPage
  {
    private RadioGrid by;

    private RadioGrid ends;

    private NumberPick count;

    private NumberPick step;

    public override void Concept(Graphics g, RectangleF r, Palette p) { Bands.ZTransect(g, r, p); }

    public override string Title => T("Transect 設定", "Transect Settings");

    protected override Control Create()
    {
      by = Pick(TransectSettings.ByNames);
      by.Pictures(Thumbs.TransectBy);
      // Count offers the presets 5, 10, 20 and 50 between 1 and TransectSettings.MaxCount, the
      // same bounds that Clean enforces.
      count = Number(new double[] { 5, 10, 20, 50 }, null, 1, TransectSettings.MaxCount, true, 70);
      // Step's only preset is 0, labelled Auto, which StepFor turns into one metre in model units.
      step = Number(new double[] { 0 }, new[] { "Auto" }, 0, 1e12, false, 70);
      ends = Pick(new[] { "Yes", "No" });
      ends.Pictures(Thumbs.TransectEnds);

      var table = Body();
      table.Rows.Add(new Eto.Forms.TableRow(Caption(T("決め方", "By")), by));
      table.Rows.Add(new Eto.Forms.TableRow(Caption(T("断面の数", "Count")), count));
      table.Rows.Add(new Eto.Forms.TableRow(Caption(T("間隔", "Step"), true), step));
      table.Rows.Add(new Eto.Forms.TableRow(Caption(T("両端", "Ends")), ends));
      table.Rows.Add(new Eto.Forms.TableRow(null, Note(T("断面はその位置でレールに直交する。間隔はレールの長さで測る。0 (自動) は 1 m", "each section is square to the rail where it cuts; Step is measured along the rail; 0 (Auto) is 1 m"))));
      return table;
    }

    protected override void Fill()
    {
      var s = TransectSettings.Current;
      by.SelectedIndex = s.By;
      count.Value = s.Count;
      step.Value = s.Step;
      // Yes is index 0, so true maps to 0 and false to 1.
      ends.SelectedIndex = s.Ends ? 0 : 1;
    }

    protected override void Changed()
    {
      var s = TransectSettings.Current;
      // Math.Max stops a -1 index (nothing selected) from reaching By, and Clean then caps it at
      // the last ByNames entry.
      s.By = Math.Max(0, by.SelectedIndex);
      s.Count = (int)Math.Round(count.Value);
      s.Step = step.Value;
      // Any index other than 1, including -1, counts as Yes.
      s.Ends = ends.SelectedIndex != 1;
      s.Clean();
      s.Save();
    }

    protected override void Reset() { TransectSettings.Current.Reset(); }
  }
}
