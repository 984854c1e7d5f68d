using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
	/// <summary>
	/// User-visible strings of Pair that depend on settings (no resource file in this package).
	/// </summary>
	internal static class PairText
	{
		/// <summary>
		/// Where the default mirror plane lies, in words for the prompt.
		/// </summary>
		public static string Ats(this PairSettings s)
		{
			// At 2 is the world origin; any other index is read as a box side from
			// PairSettings.Ats.
			return s.At == 2 ? Lang.T("ワールド原点", "world origin") : string.Format(Lang.T("ボックス {0}", "box {0}"), PairSettings.Ats[s.At].ToLowerInvariant());
		}
	}
}
