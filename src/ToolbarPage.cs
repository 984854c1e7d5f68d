/*
 * Settings page with one checkbox per QuickBars.All entry. Fill shows live visibility, or the
 * saved state when a bar is not found. Changed applies each difference through QuickBars.Apply,
 * and Reset restores every Default.
 */
using System.Linq;
using Obvitix.Kit;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

namespace Obvitix.Tools.Rhino
{
		/// <summary>
		/// 設定 › ツールバー。Quick.rui のバー表示を切り替える（コマンドと同じ処理）。
		/// </summary>
		public sealed class ToolbarPage : SettingsPage
		{
				public const string Name = "Toolbar";

				/// <summary>
				/// Parallel to QuickBars.All by index.
				/// </summary>
				readonly CheckBox[] ticks = QuickBars.All.Select(_ => new CheckBox()).ToArray();
				readonly Label missing = Note("");

				public override string Title => T("ツールバー", "Toolbars");

				protected override Control Create()
				{
						var layout = Body();
						var bars = QuickBars.All;
						layout.Rows.Add(new TableRow(null, Note(T(
								"チェックしたツールバーを表示します。Rhino の［ツールバー］一覧と同じものです",
								"ticked toolbars are shown; the same list as Rhino's Toolbars dialog"))));
						for (int i = 0; i < bars.Length; i++)
						{
								// Index 2 is where the per-genre bars start, after the tabs and
								// all bars.
								if (i == 2) layout.Rows.Add(new TableRow(null, Caption(T("ジャンルごと（1ジャンル1本）", "One per genre"))));
								layout.Rows.Add(new TableRow(null, Check(ticks[i], bars[i].Text())));
						}
						layout.Rows.Add(new TableRow(null, missing));
						layout.Rows.Add(null);
						return layout;
				}

				protected override void Fill()
				{
						var f = QuickBars.File(false);
						var bars = QuickBars.All;
						for (int i = 0; i < bars.Length; i++)
						{
								var shown = QuickBars.Shown(f, bars[i]);
								ticks[i].Checked = shown ?? QuickToolbarState.Current.Shows(bars[i]);
						}
						missing.Text = f == null ? T("Quick.rui が開いていません（チェックすると開きます）", "Quick.rui is not open (a tick opens it)") : "";
				}

				protected override void Changed()
				{
						var f = QuickBars.File(false);
						var bars = QuickBars.All;
						for (int i = 0; i < bars.Length; i++)
						{
								var want = ticks[i].Checked == true;
								var has = QuickBars.Shown(f, bars[i]) ?? QuickToolbarState.Current.Shows(bars[i]);
								// When the file is not open, every bar is applied, so one tick
								// opens the file and saves all states.
								if (want != has || f == null)
										QuickBars.Apply(bars[i], want);
						}
						// Checked again because Apply may just have opened the file.
						missing.Text = QuickBars.File(false) == null ? T("Quick.rui が開いていません（チェックすると開きます）", "Quick.rui is not open (a tick opens it)") : "";
				}

				protected override void Reset()
				{
						foreach (var b in QuickBars.All) QuickBars.Apply(b, b.Default);
				}
		}
}
