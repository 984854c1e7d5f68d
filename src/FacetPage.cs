/*
 * Settings page for Facet, holding a face count, an output choice with pictures, and a Keep check
 * box. Fill copies FacetSettings.Current into the controls, and Changed writes them back and saves
 * at once, so the page and the command share one stored object.
 */
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino;

/// <summary>Settings ▸ Facet</summary>
public sealed class FacetPage : SettingsPage
{
    public override string Title => T("Facet 設定", "Facet Settings");

    private NumberPick faces;
    private RadioGrid output;
    private Eto.Forms.CheckBox keep;

    protected override Eto.Forms.Control Create()
    {
        // Preset values 20, 60, 200 and 1000, with the same 4 to 100000 range the command option
        // uses.
        faces = Number(new double[] { 20, 60, 200, 1000 }, default, 4, 100000, true, 70);
        output = Pick(
            new[] { "Polysurface", "Mesh" },
            new[] {
                T("面ごとに平らな面、同一平面はまとめる", "one flat face per facet, coplanar ones merged"),
                T("減らしたメッシュ (角を立てる)", "the reduced mesh, hard edges") });
        output.Pictures(Thumbs.FacetOut);
        keep = new Eto.Forms.CheckBox();
        var l = Body();
        l.Rows.Add(new Eto.Forms.TableRow(Caption(T("面の数", "Faces")), faces));
        l.Rows.Add(new Eto.Forms.TableRow(null, Note(T("1 オブジェクトあたりの三角形の目安", T("1オブジェクトあたりの目標三角形数", "target triangles per object")))));
        l.Rows.Add(new Eto.Forms.TableRow(Caption(T("出力", "Output")), output));
        l.Rows.Add(new Eto.Forms.TableRow(null, Check(keep, T("元のオブジェクトも残す", "keep the original too"))));
        return l;
    }

    protected override void Fill()
    {
        var s = FacetSettings.Current;
        faces.Value    = s.Faces;
        output.SelectedIndex = s.Output;
        keep.Checked   = s.Keep;
    }

    protected override void Changed()
    {
        var s = FacetSettings.Current;
        s.Faces  = faces.IntValue;
        // A selected index of -1 (nothing chosen) is clamped to 0, Polysurface.
        s.Output = System.Math.Max(0, output.SelectedIndex);
        // Checked is nullable, so an indeterminate state counts as off.
        s.Keep   = keep.Checked == true;
        s.Clean(); s.Save();
    }

    protected override void Reset() => FacetSettings.Current.Reset();
}
