/*
 * Settings page for the fade start and end colors and the field options, which reads from and
 * writes to the shared FadeSettings.Current.
 */
using Eto.Forms;

namespace Obvitix.Tools.Rhino {
  public sealed class FadePage : SettingsPage {
    public override string Title { get { return T("Fade 設定", "Fade Settings"); } }

    ColorPicker start, end;
    FieldRows field;

    /// <summary>
    /// Both color pickers and the field rows report edits through the same Edited callback.
    /// </summary>
    protected override Control Create() {
      start = new ColorPicker();
      end = new ColorPicker();
      start.ValueChanged += delegate { Edited(); };
      end.ValueChanged += delegate { Edited(); };

      field = new FieldRows(Edited, new[] { "Attractor", "X", "Y", "Z", T("長さ", "Length"), T("面積", "Area"), T("体積", "Volume"), T("ノイズ", "Noise") }, true);

      var l = Body();
      l.Rows.Add(new TableRow(Caption(T("始めの色", "Start color")), start));
      l.Rows.Add(new TableRow(Caption(T("終わりの色", "End color")), end));
      l.Rows.Add(new TableRow(null, Note(T("始め = アトラクタに近い / 値が小さい。オブジェクトの色を変える (色の設定元: オブジェクト)", "Start = near the attractor / low value. sets the object color (color source: object)"))));
      field.AddTo(l);
      l.Rows.Add(new TableRow(null, Note(T("長さ・面積・体積が無いものはそのまま。グループの扱いは Move ページ", "pieces without the length / area / volume are left alone. groups: see the Move page"))));

      return l;
    }

    /// <summary>
    /// Fill copies the current settings into the controls. Changed does the reverse, then cleans
    /// and saves, so the settings file follows each edit.
    /// </summary>
    protected override void Fill() {
      var s = FadeSettings.Current;
      start.Value = Eto.Drawing.Color.FromArgb(s.StartColor);
      end.Value = Eto.Drawing.Color.FromArgb(s.EndColor);
      field.Fill(s);
    }

    protected override void Changed() {
      var s = FadeSettings.Current;
      s.StartColor = start.Value.ToArgb();
      s.EndColor = end.Value.ToArgb();
      field.Read(s);
      s.Clean();
      s.Save();
    }

    /// <summary>
    /// Resets the same FadeSettings.Current object that Fill and Changed use.
    /// </summary>
    protected override void Reset() {
      FadeSettings.Current.Reset();
    }
  }
}
