/*
 * Builds the ○Veil settings page and moves values between its controls and the shared
 * VeilSettings.Current object. Create makes the controls and lays them out as captioned table rows
 * with explanatory notes. Fill copies the stored settings into the controls, and Changed copies
 * them back, clamps them and saves. Reset restores the defaults on the shared object. Create must
 * run before Fill or Changed, because both use the fields it assigns.
 */
using System;
using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
  /// <summary>The ○Veil page: how thinly the points are spread (Spacing, Stiffness), which face sets
  /// the result (Holes), whether an over-under pair becomes a solid (Output), what happens to the
  /// input faces (Originals), and where they differ from the original (Mark).</summary>
  public sealed class VeilPage : SettingsPage
  {
    /// <summary>
    /// Assigned only in Create, so they are null until the page has been built.
    /// </summary>
    NumberPick spacing, stiffness;
    RadioGrid holes, output, originals, mark;

    public override string Title { get { return T("Veil 設定", "Veil Settings"); } }

    protected override Control Create()
    {
      // The preset values and labels pair up by position, so 0 shows as "Auto", which the note
      // below treats as automatic spacing.
      spacing = Number(new[] { 0, .5, 1, 2, 5 }, new[] { "Auto", "0.5", "1", "2", "5" }, 0, 1e9, false, 70);
      stiffness = Number(new[] { .1, 1, 10 }, null, .01, 100, false, 70);

      holes = Pick(new[] { "Keep", "Fill" }, null, 0, null);
      holes.Pictures(Thumbs.VeilHoles, 0);

      output = Pick(new[] { "Surface", "Mesh" }, null, 0, null);
      output.Pictures(Thumbs.SurfMesh, 0);

      originals = Pick(new[] { "Keep", "Delete" }, null, 0, null);
      mark = Pick(new[] { "Yes", "No" }, null, 0, null);

      var t = Body();
      t.Rows.Add(new TableRow(Caption(T("間隔", "Spacing"), true), spacing));
      t.Rows.Add(new TableRow(null, Note(T(
        "上から点を落とす格子の間隔。0 は自動 (長い辺の 1/40)。細かいほど元に忠実、粗いほど軽くなめらか",
        "grid of points dropped from above; 0 = Auto (longer side / 40). "
        + "finer follows the pieces, coarser is lighter and smoother"))));
      t.Rows.Add(new TableRow(Caption(T("硬さ", "Stiffness")), stiffness));
      t.Rows.Add(new TableRow(null, Note(T(
        "1 は Patch の既定。大きいほど硬く張る", "1 = Patch default; higher is stiffer"))));
      t.Rows.Add(new TableRow(Caption(T("穴", "Holes")), holes));
      t.Rows.Add(new TableRow(Caption(T("出力", "Output")), output));
      t.Rows.Add(new TableRow(Caption(T("元の面", "Originals")), originals));
      t.Rows.Add(new TableRow(Caption(T("ズレの印", "Mark")), mark));
      t.Rows.Add(new TableRow(null, Note(T(
        "元から 間隔×0.05 以上離れた所に ○Veil のドット (悪い順に 50 個まで)。縁石や擁壁の段差は丸まる",
        "dots on ○Veil where the result is off by more than Spacing x 0.05 (the 50 worst). "
        + "sharp steps get rounded"))));
      return t;
    }

    protected override void Fill()
    {
      VeilSettings s = VeilSettings.Current;

      spacing.Value = s.Spacing;
      stiffness.Value = s.Stiffness;
      // The choices are ordered Keep, Fill, so KeepHoles true selects index 0; Changed reads the
      // same mapping back.
      holes.SelectedIndex = s.KeepHoles ? 0 : 1;
      // IndexOf returns -1 when the stored Output is not in Outputs, and Math.Max turns that into
      // 0, the first choice.
      output.SelectedIndex = Math.Max(0, Array.IndexOf(VeilSettings.Outputs, s.Output));
      // The choices are ordered Keep, Delete, so index 1 means DeleteOriginals; for mark the order
      // is Yes, No, so index 0 means Mark.
      originals.SelectedIndex = s.DeleteOriginals ? 1 : 0;
      mark.SelectedIndex = s.Mark ? 0 : 1;
    }
    protected override void Changed()
    {
      VeilSettings s = VeilSettings.Current;
      s.Spacing = spacing.Value;
      s.Stiffness = stiffness.Value;
      s.KeepHoles = holes.SelectedIndex == 0;
      // A negative index falls back to the first Outputs entry instead of indexing out of range.
      s.Output = VeilSettings.Outputs[Math.Max(0, output.SelectedIndex)];
      s.DeleteOriginals = originals.SelectedIndex == 1;
      s.Mark = mark.SelectedIndex == 0;
      // Clamp runs before Save, so the file always receives the clamped values.
      s.Clamp();
      s.Save();
    }
    protected override void Reset()
    {
      // Resets the shared settings object, not the controls.
      VeilSettings.Current.Reset();
    }
  }
}
