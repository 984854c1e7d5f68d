/*
 * Settings page for the Erase tool, working on the shared EraseSettings.Current. Create builds the
 * controls and assigns size, so it has to run before Fill and Changed, which both use size. Fill
 * copies the stored values into the controls. Changed writes every control back, then cleans and
 * saves the settings at once. Reset goes through the settings object, not the controls.
 */
using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
	// Erase : the settings page of it.
	public sealed class ErasePage : SettingsPage
	{
		readonly CheckBox whole = new CheckBox();
		readonly CheckBox all   = new CheckBox();

		NumberPick size;

		public override string Title { get { return T("Erase 設定", "Erase Settings"); } }

		protected override Control Create()
		{
			// The width picker is bounded by EraseSettings.MinSize and EraseSettings.MaxSize; 10,
			// 20, 40 and 80 are offered as ready values.
			size = Number(new double[] { 10, 20, 40, 80 }, null, EraseSettings.MinSize, EraseSettings.MaxSize, true, 70);

			TableLayout t = Body();

			t.Rows.Add(new TableRow(Caption(T("消しゴムの幅 (px)", "Eraser width (px)")), size));
			t.Rows.Add(new TableRow(null, Note(T("画面上のピクセル。ズームしても同じ太さ", "screen pixels: the same at any zoom"))));

			t.Rows.Add(new TableRow(null, Check(whole, T("触れた曲線を丸ごと消す", "remove touched curves whole"))));
			t.Rows.Add(new TableRow(null, Check(all,   T("曲線以外も消す (面・メッシュ・文字・点・ハッチ・ブロック)", "also erase other objects (surfaces, meshes, text, points, hatches, blocks)"))));
			t.Rows.Add(new TableRow(null, Note(T("曲線以外は触れたら丸ごと消える", "objects other than curves go whole when touched"))));

			t.Rows.Add(new TableRow(null, Note(T("ドラッグでなぞる、クリックで一点。Enter で終わり", "drag to rub, click for one dab, Enter ends"))));

			return t;
		}

		protected override void Fill()
		{
			EraseSettings c = EraseSettings.Current;

			size.Value  = c.Size;
			whole.Checked = c.Whole;
			all.Checked   = c.All;
		}

		protected override void Changed()
		{
			EraseSettings c = EraseSettings.Current;

			c.Size  = size.IntValue;
			// Eto's Checked is a nullable bool, so comparing with true turns an undecided box into
			// false.
			c.Whole = whole.Checked == true;
			c.All   = all.Checked   == true;

			// Clean runs before Save, so whatever it adjusts is also what gets written.
			c.Clean();
			c.Save();
		}

		protected override void Reset() { EraseSettings.Current.Reset(); }
	}
}
