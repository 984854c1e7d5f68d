/*
 * Settings page for Far's axis, distance, automatic-distance switch and zoom, backed by
 * FarSettings. Fill reloads the settings file and sets the controls, and Changed writes the
 * controls back and saves. Show, passed to Follow, enables the distance box only for a hand-set
 * distance. It also rebuilds a one-line summary of the distance and axis the command will use.
 */
using System;
using Eto.Forms;
using Rhino;

namespace Obvitix.Tools.Rhino {
  // Settings page for the Far command.
  public sealed class FarPage : SettingsPage {
    public override string Title { get { return T("Far 設定", "Far Settings"); } }

    readonly CheckBox auto = new CheckBox();
    RadioGrid axis;
    NumberPick dist;
    readonly CheckBox zoom = new CheckBox();
    Label summary;

    protected override Control Create() {
      axis = Pick(FarSettings.Axes, new[] { T("X 方向へ飛ばす", "jump along X"), T("Y 方向へ飛ばす", "jump along Y"), T("Z 方向へ飛ばす", "jump along Z") }, 0, null);
      // The range 0.001 to 1e12 matches the range of the command-line Distance option.
      dist = Number(new double[0], null, 0.001, 1e12, false, 140);
      summary = Note("");

      var l = Body();
      l.Rows.Add(new TableRow(Caption(T("Far の向き", "Far direction")), axis));
      l.Rows.Add(new TableRow(Caption(T("Far 距離", "Far distance"), true), dist));
      l.Rows.Add(new TableRow(null, Check(auto, T("自動 (99,999 mm 相当、単位に追従)", "Auto (99,999 mm, follows the model units)"))));
      l.Rows.Add(new TableRow(null, Check(zoom, T("飛ばした先へズーム", "Zoom to where they land"))));
      l.Rows.Add(new TableRow(null, summary));
      l.Rows.Add(new TableRow(null, Note(T("実行するたびに行き・戻りが入れ替わる。何も選ばず Enter で向きをリセット", "each run flips between away and back; Enter with nothing picked resets the direction"))));
      l.Rows.Add(new TableRow(null, Note(T("コマンド中の Auto / Distance / Axis / Zoom でも変えられます", "Auto / Distance / Axis / Zoom on the command line change them too"))));
      Follow(Show);
      return l;
    }

    // Automatic disables the distance box; the summary shows the distance the run
    // will use in this model's units and the axis it goes along.
    void Show() {
      FarSettings v = FarSettings.Current;
      RhinoDoc doc = RhinoDoc.ActiveDoc;
      dist.Enabled = !v.Auto;
      string units = Units();
      string d = FarSettings.Grouped(v.Distance(doc));
      // For example, Auto in a meter model scales 99,999 mm to 99.999 and shows "99.999 m  ->
      // ±Y"; when Units returns empty text, only the figure is shown.
      summary.Text = (units.Length > 0 ? (d + " " + units) : d) + "  ->  ±" + v.Axis;
    }

    protected override void Fill() {
      FarSettings v = FarSettings.Reload();
      // Math.Max keeps the index at 0 if the stored axis is not in the list, although Clean
      // already limits it to X, Y or Z.
      axis.SelectedIndex = Math.Max(0, Array.IndexOf(FarSettings.Axes, v.Axis));
      auto.Checked = v.Auto;
      dist.Value = v.Distance(RhinoDoc.ActiveDoc);
      zoom.Checked = v.Zoom;
    }

    protected override void Changed() {
      FarSettings v = FarSettings.Current;
      // A selected index of -1 falls back to the first axis.
      v.Axis = FarSettings.Axes[Math.Max(0, axis.SelectedIndex)];
      // Checked is a nullable bool, so only an explicit true counts as automatic. The distance box
      // then shows the automatic figure for the active model.
      if (auto.Checked == true) {
        v.Dist = 0;                                  // Automatic again: no figure is stored
        dist.Value = v.Distance(RhinoDoc.ActiveDoc);
      }
      else v.Dist = dist.Value;
      v.Zoom = zoom.Checked == true;
      v.Save();
    }

    /// <summary>
    /// Restores the defaults (automatic distance, Y axis, zoom on) and saves them.
    /// </summary>
    protected override void Reset() {
      FarSettings.Current.Reset();
    }
  }
}
