/*
 * Holds the tile settings, loaded once and cached in a static field, then saved under the "tile"
 * store name. Clean keeps the values in range after loading and before each save.
 */
using System;

using Eto.Forms;

using Obvitix.Kit;

using static Obvitix.Tools.Rhino.Store;

namespace Obvitix.Tools.Rhino;

/// <summary>Tile の設定。U、V はセルの数、Height は高さ（0 ＝ モジュールの箱の高さのまま）。</summary>
public sealed class TileSettings
{
	const string File = "tile";
	static TileSettings current;

	public int U { get; set; } = 8;
	public int V { get; set; } = 8;
	public double Height { get; set; }

	public static TileSettings Current
	{
		get
		{
			if (current != null)
				return current;
			var s = Load<TileSettings>(File);
			s.Clean();
			current = s;
			return s;
		}
	}

	public void Clean()
	{
		// The cell counts are clamped to 1–200. Height is passed through Finite and then clamped
		// to ±1e12.
		U = Math.Max(1, Math.Min(200, U));
		V = Math.Max(1, Math.Min(200, V));
		Height = Math.Max(-1e12, Math.Min(1e12, Finite(Height)));
	}

	public void Save() => Store.Save(File, this);

	public void Reset()
	{
		// The defaults are copied from a fresh instance: 8, 8 and 0.
		var d = new TileSettings();
		U = d.U;
		V = d.V;
		Height = d.Height;
		Save();
	}
}
