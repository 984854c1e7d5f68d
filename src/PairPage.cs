/*
 * Edits the shared PairSettings.Current, which the Pair command also reads for the plane Enter
 * takes: Create builds radio grids for axis and position, Fill copies the stored indices into
 * them, and Changed writes the choices back, cleans and saves.
 */
using System;
using Obvitix.Kit;
using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
	/// <summary>Pair's settings page.</summary>
	public sealed class PairPage : SettingsPage
	{
		RadioGrid axis;
		RadioGrid at;

		public override string Title => T("Pair 設定", "Pair Settings");

		protected override Control Create()
		{
			// Index order 0, 1, 2 matches the axis the command uses as the normal, giving the YZ,
			// ZX and XY planes.
			axis = Pick(
				new[] { "X", "Y", "Z" },
				new[] { T("YZ 面で映す (X 方向に反転)", "mirror in the YZ plane (flips X)"), T("ZX 面で映す (Y 方向に反転)", "mirror in the ZX plane (flips Y)"), T("XY 面で映す (Z 方向に反転)", "mirror in the XY plane (flips Z)") }, 0, null);
			// Index 0 takes the selection box's min corner, 1 its max, 2 the world origin.
			at = Pick(
				new[] { "Min", "Max", "Origin" },
				new[] { T("選択範囲の箱の小さい側", "the low side of the selection box"), T("選択範囲の箱の大きい側", "the high side of the selection box"), T("ワールド原点を通る", "through the world origin") }, 0, null);

			axis.SelectedIndexChanged += (s, e) => Edited();
			at.SelectedIndexChanged += (s, e) => Edited();

			var layout = Body();
			layout.Rows.Add(new TableRow(Caption(T("軸", "Axis")), axis));
			layout.Rows.Add(new TableRow(Caption(T("位置", "At")), at));
			layout.Rows.Add(new TableRow(null, Note(T("Enter でこの面、2 点クリックで任意の鏡面", "Enter takes this plane; two clicks give any mirror plane"))));
			return layout;
		}

		protected override void Fill()
		{
			PairSettings set = PairSettings.Current;
			axis.SelectedIndex = set.Axis;
			at.SelectedIndex = set.At;
		}

		protected override void Changed()
		{
			PairSettings set = PairSettings.Current;
			// A negative index, such as -1 with nothing chosen, is stored as 0.
			set.Axis = Math.Max(0, axis.SelectedIndex);
			set.At = Math.Max(0, at.SelectedIndex);
			set.Clean();
			set.Save();
		}

		protected override void Reset() => PairSettings.Current.Reset();
	}
}
