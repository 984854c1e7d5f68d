/*
 * Settings page for Shave with one radio choice of the side to delete, shown with thumbnails and a
 * note on how the cut is given. Fill loads ShaveSettings.Current.Side, Changed writes the choice
 * back, cleans it and saves it, and Reset delegates to the shared settings. The choice order
 * matches the command, where index 0 deletes above.
 */
using System;
using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
    public sealed class ShavePage : SettingsPage
    {
        RadioGrid side;

        public override string Title { get { return T("Shave 設定", "Shave Settings"); } }

        protected override Control Create()
        {
            side = Pick(new[] { "Above", "Below" },
                new[]
                {
                    T("切断面より上を削除し、下を残す", "delete what is above the cut, keep what is below"),
                    T("切断面より下を削除し、上を残す", "delete what is below the cut, keep what is above")
                }, 0);
            side.Pictures(Thumbs.Shave, 0);

            var t = Body();
            t.Rows.Add(new TableRow(Caption(T("消す側", "Side")), side));
            t.Rows.Add(new TableRow(null, Note(
                T("点をクリック (その Z) か数値で高さ、または Surface で切断面を選ぶ。閉じたソリッドはふたをする",
                  "click a point (its Z) or type a level, or pick a cutting Surface; closed solids are capped"))));
            return t;
        }

        protected override void Fill()
        {
            side.SelectedIndex = ShaveSettings.Current.Side;
        }

        protected override void Changed()
        {
            var st = ShaveSettings.Current;
            // SelectedIndex is -1 when nothing is selected; Max turns that into 0, which deletes
            // above.
            st.Side = Math.Max(0, side.SelectedIndex);
            st.Clean();
            st.Save();
        }

        protected override void Reset() { ShaveSettings.Current.Reset(); }
    }
}
