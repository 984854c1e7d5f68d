/*
 * A settings page for the walk settings. Create builds the controls and the table layout, and Fill
 * copies WalkSettings.Current into those controls. Changed writes the controls back into that same
 * shared object, then cleans and saves it. Reset hands the work to the settings' own Reset.
 */
namespace Obvitix.Tools.Rhino {
  public sealed class WalkPage : SettingsPage {
    RadioGrid mode, body;
    NumberPick eye, lens, speed;
    public override string Title => T("Walk 設定", "Walk Settings");

    protected override Eto.Forms.Control Create() {
      mode = Pick(new[] { "Walk", "Fly" }, null, 0);
      body = Pick(new[] { "Yes", "No" }, null, 0);
      eye = Number(new[] { 1100d, 1500, 1600, 1750 }, null, WalkSettings.MinEye, WalkSettings.MaxEye, true, 70);
      lens = Number(new[] { 18d, 24, 35, 50, 85 }, null, WalkSettings.MinLens, WalkSettings.MaxLens, true, 70);
      speed = Number(new[] { 1d, 1.4, 3, 10 }, null, WalkSettings.MinSpeed, WalkSettings.MaxSpeed, false, 70);
      var l = Body();
      l.Rows.Add(new Eto.Forms.TableRow(Caption(T("モード", "Mode")), mode));
      l.Rows.Add(new Eto.Forms.TableRow(null, Note(T("歩くは地面から目の高さを保つ (目の高さの 4 割までの段は上る、壁と選んだ地面の端で止まる)。飛ぶは見ている方へ自由に動く。F キーで切り替え",
                                                     "Walk keeps the eye height above the ground (climbs steps up to 40% of the eye height, stops at walls and at the edge of the picked ground); Fly moves freely along the view. F toggles"))));
      l.Rows.Add(new Eto.Forms.TableRow(Caption(T("体", "Body")), body));
      l.Rows.Add(new Eto.Forms.TableRow(Caption(T("目の高さ (mm)", "Eye height (mm)")), eye));
      l.Rows.Add(new Eto.Forms.TableRow(Caption(T("レンズ (mm)", "Lens (mm)")), lens));
      l.Rows.Add(new Eto.Forms.TableRow(Caption(T("速さ (m/s)", "Speed (m/s)")), speed));
      return l;
    }

    protected override void Fill() {
      var s = WalkSettings.Current;
      mode.SelectedIndex = s.Mode;
      // The body list is Yes, No, so true maps to index 0 and false to index 1.
      body.SelectedIndex = s.Body ? 0 : 1;
      eye.Value = s.EyeHeight;
      lens.Value = s.Lens;
      speed.Value = s.Speed;
    }

    protected override void Changed() {
      var s = WalkSettings.Current;
      // A list with no selection reports -1, and Max turns that into mode 0 (Walk).
      s.Mode = System.Math.Max(0, mode.SelectedIndex);
      // Only index 1 means No, so a missing selection (-1) counts as Yes.
      s.Body = body.SelectedIndex != 1;
      s.EyeHeight = eye.Value;
      s.Lens = lens.Value;
      s.Speed = speed.Value;
      // Clean runs over the values the controls gave before they are stored.
      s.Clean();
      s.Save();
    }

    protected override void Reset() => WalkSettings.Current.Reset();
  }
}
