/*
 * A settings page that edits the Voxel command's Size, Output and Keep values. Create builds the
 * controls, Fill copies VoxelSettings.Current into them, and Changed writes them back, then cleans
 * and saves. Reset restores the defaults.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.UI;
using Eto.Forms;

namespace Obvitix.Tools.Rhino;

/// <summary>太のダイアログの Voxel ページ</summary>
public sealed class VoxelPage : SettingsPage
{
    private RadioGrid output = null!;
    private RadioGrid keep = null!;
    private NumberPick size = null!;

    public override void Concept(Eto.Drawing.Graphics g, Eto.Drawing.RectangleF r, Palette p) => Bands.ZVoxel(g, r, p);
    public override string Title => T("Voxel 設定", "Voxel Settings");

    protected override Eto.Forms.Control Create()
    {
        // A Size value of 0 is shown with the label Auto.
        size = Number(new[] { 0.0 }, new[] { "Auto" }, 0, 1e12, false, 70);
        output = Pick(new[] { "Mesh", "Boxes" });
        output.Pictures(Thumbs.VoxelOutput);
        keep = Pick(new[] { "No", "Yes" });
        var t = Body();
        t.Rows.Add(new Eto.Forms.TableRow(Caption(T("キューブの一辺", "Size"), true), size));
        t.Rows.Add(new Eto.Forms.TableRow(Caption(T("出力", "Output")), output));
        t.Rows.Add(new Eto.Forms.TableRow(Caption(T("元を残す", "Keep")), keep));
        // The note is a fixed text beneath the three rows.
        t.Rows.Add(new Eto.Forms.TableRow(null, Note(T("中心が立体の内側にあるキューブだけ残す。格子は原点から揃うので、同じ一辺なら別の立体とも目地が合う。0 (自動) は最初の立体の最長辺 / 20", "a cube is kept when its centre is inside; the lattice starts at the origin, so bodies done with one Size line up; 0 (Auto) is the longest side of the first object / 20"))));
        return t;
    }
    protected override void Fill()
    {
        var s = VoxelSettings.Current;
        size.Value = s.Size;
        output.SelectedIndex = s.Output;
        // Keep maps false to index 0 (No) and true to index 1 (Yes).
        keep.SelectedIndex = s.Keep ? 1 : 0;
    }
    protected override void Changed()
    {
        var s = VoxelSettings.Current;
        s.Size = size.Value;
        // A selected index of -1 (nothing chosen) is stored as 0, Mesh.
        s.Output = Math.Max(0, output.SelectedIndex);
        s.Keep = keep.SelectedIndex == 1;
        s.Clean(); s.Save();
    }
    /// <summary>
    /// Reset changes only the shared settings object; it does not call Save.
    /// </summary>
    protected override void Reset() => VoxelSettings.Current.Reset();
}
