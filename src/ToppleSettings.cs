/*
 * Holds the Topple settings, loaded once, cached in a static field and saved under "topple".
 * Ground indexes Grounds, and Clean clamps it to that array.
 */
using System;

using Eto.Forms;

using Obvitix.Kit;

using static Obvitix.Tools.Rhino.Store;

namespace Obvitix.Tools.Rhino;

/// <summary>Topple の設定。</summary>
public sealed class ToppleSettings
{
	const string File = "topple";
	static ToppleSettings current;

	/// <summary>地面の扱いの選択肢。0 ＝ Zero、1 ＝ Keep。</summary>
	public static readonly string[] Grounds = { "Zero", "Keep" };

	public bool Copy { get; set; }
	public int Ground { get; set; }

	public static ToppleSettings Current
	{
		get
		{
			if (current != null)
				return current;
			var s = Load<ToppleSettings>(File);
			s.Clean();
			current = s;
			return s;
		}
	}

	public void Clean()
	{
		// Ground is clamped to a valid index into Grounds, here 0 or 1. Copy needs no cleaning.
		Ground = Math.Max(0, Math.Min(Grounds.Length - 1, Ground));
	}

	public void Save() => Store.Save(File, this);

	public void Reset()
	{
		// The defaults come from a fresh instance, and the reset values are saved at once.
		var d = new ToppleSettings();
		Copy = d.Copy;
		Ground = d.Ground;
		Save();
	}
}
