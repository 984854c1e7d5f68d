// LayerRename's settings page: the one stored preference.
using Obvitix.Kit;
using Eto.Forms;

namespace Obvitix.Tools.Rhino;

/// <summary>
/// Binds one checkbox to the stored strip preference. Fill reads it from the settings, and Changed
/// saves each toggle right away, turning a null Checked into false.
/// </summary>
public sealed class LayerRenamePage : SettingsPage
{
    readonly CheckBox strip = new();

    public override string Title => T("LayerRename 設定", "LayerRename Settings");

    protected override Control Create()
    {
        var t = Body();
        t.Rows.Add(new TableRow(null, Check(strip, T("名前の \" copy\" を取る", "strip \" copy\" from the names"))));
        return t;
    }

    protected override void Fill() => strip.Checked = LayerRenameSettings.Current.Strip;
    protected override void Changed() { var s = LayerRenameSettings.Current; s.Strip = strip.Checked == true; s.Save(); }
    /// <summary>
    /// Reset only resets the stored settings here. The checkbox shows the new value once Fill runs
    /// again.
    /// </summary>
    protected override void Reset() => LayerRenameSettings.Current.Reset();
}
