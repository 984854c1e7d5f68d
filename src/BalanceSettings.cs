using System;
using System.IO;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;


namespace Obvitix.Tools.Rhino;

/// <summary>
/// Saved preferences for the "How heavy" report, kept through the settings
/// store and loaded on first use.
/// </summary>
public sealed class BalanceSettings
{
	const string File = "balance";

	/// <summary>
	/// The order of this list is the saved By index, so entries must only be added at the end.
	/// </summary>
	public static readonly string[] Bys = { "Auto", "Volume", "Area", "Length" };

	/// <summary>Index into <see cref="Bys"/>: what the total is accumulated by.</summary>
	public int By { get; set; }

	/// <summary>How far apart two objects' surfaces may be and still count as touching, in model units.</summary>
	public double Touch { get; set; }

	static BalanceSettings current;
	public static BalanceSettings Current
	{
		get
		{
			if (current != null)
				return current;
			var s = Store.Load<BalanceSettings>(File);
			// Loaded values may come from an older or edited file, so they are checked before
			// first use.
			s.Clean();
			current = s;
			return s;
		}
	}


	public void Clean()
	{
		if (By < 0 || By >= Bys.Length)
			By = 0;
		// A non-finite or negative touch distance is stored as a finite value at least 0.
		Touch = Math.Max(0, Store.Finite(Touch));
	}


	public void Save() => Store.Save(File, this);


	public void Reset()
	{
		// Defaults come from a new instance, so they stay in one place (the property initialisers)
		// and are saved straight away.
		var d = new BalanceSettings();
		By = d.By;
		Touch = d.Touch;
		Save();
	}
}
