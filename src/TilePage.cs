/*
 * Settings page that edits TileSettings.Current. Create builds the fields, Fill copies the current
 * values into them, Changed writes the edits back and then clamps and saves them, and Reset
 * restores the defaults.
 */
using Eto.Drawing;
using Eto.Forms;

using Obvitix.Kit;

namespace Obvitix.Tools.Rhino;

/// <summary>Tile の設定ページ: U、V の数と高さ（0 ＝ モジュールの箱の高さのまま）。</summary>
public sealed class TilePage : SettingsPage
{
	NumberPick u, v, height;

	public override void Concept(Graphics g, RectangleF r, Palette p)
		=> Bands.ZTile(g, r, p);

	public override string Title => T("Tile 設定", "Tile Settings");

	#region Layout
	protected override Control Create()
	{
		// The U and V fields offer presets of 4 to 16 and accept 1 to 200, the same range that
		// TileSettings.Clean enforces.
		u = Number(new[] { 4d, 8d, 12d, 16d }, null, 1, 200, true, 70);
		v = Number(new[] { 4d, 8d, 12d, 16d }, null, 1, 200, true, 70);
		// The only preset for height is 0, labelled as the module's own height, which the command
		// treats as "keep the box height".
		height = Number(new[] { 0d }, new[] { "Module's own" }, -1e12, 1e12, false, 70);
		var t = Body();
		t.Rows.Add(new TableRow(Caption(T("U 方向の数", "U count")), u));
		t.Rows.Add(new TableRow(Caption(T("V 方向の数", "V count")), v));
		t.Rows.Add(new TableRow(Caption(T("高さ", "Height"), true), height));
		// 箱のどの軸が面のどちらへ写るかの注記。
		t.Rows.Add(new TableRow(null, Note(T(
			"モジュールの箱: X → U、Y → V、Z → 面の法線。トリム外のセルは飛ばす。カーブはポリラインで出る",
			"the module's box: X -> U, Y -> V, Z -> the surface normal. cells outside the trim are skipped. curves come out as polylines"))));
		return t;
	}

	protected override void Fill()
	{
		var s = TileSettings.Current;
		u.Value = s.U;
		v.Value = s.V;
		height.Value = s.Height;
	}

	protected override void Changed()
	{
		var s = TileSettings.Current;
		s.U = u.IntValue;
		s.V = v.IntValue;
		// Clean runs before Save, so an out-of-range entry is stored already clamped.
		s.Height = height.Value;
		s.Clean();
		s.Save();
	}

	protected override void Reset() => TileSettings.Current.Reset();
	#endregion
}
