/*
 * Builds the settings page for the Balance command and moves values between its two controls and
 * the shared BalanceSettings.Current. One radio grid chooses what the centre of mass is weighted
 * by, and one number field sets the touch distance. Fill copies stored values into the controls,
 * Changed copies them back and then calls Clean and Save, and Reset hands off to the settings
 * object.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Obvitix.Kit;
using Obvitix.Tools;
using Rhino.Input;
using Rhino.Geometry;

namespace Obvitix.Tools.Rhino
{
    public sealed class BalancePage : SettingsPage
    {
        RadioGrid by;
        NumberPick touch;

        public override string Title { get { return T("Balance 設定", "Balance Settings"); } }

        protected override Control Create()
        {
            by = Pick(new[] { "Auto", "Volume", "Area", "Length" }, new[] { T("ソリッドがあれば体積、なければ面積、なければ長さ", "volume if any solid, else area, else length"), T("閉じたソリッド・メッシュ", "closed solids and meshes"), T("面・ソリッド・メッシュ", "surfaces, solids, meshes"), T("曲線", "curves") }, 4);
            // The single preset 0 is labelled Auto, and entries are limited to the range 0 to
            // 1e12.
            touch = Number(new double[] { 0.0 }, new[] { "Auto" }, 0, 1e12, false);

            var t = Body();
            t.Rows.Add(new TableRow(Caption(T("重心の重み", "By")), by));
            t.Rows.Add(new TableRow(Caption(T("接触とみなす距離", "Touch"), true), touch));
            t.Rows.Add(new TableRow(null, Note(T("0 (自動) は許容差の 10 倍。支えを選ばず Enter で一番低い点が接地", "0 (Auto) is 10x the tolerance; Enter at the supports prompt rests it on its lowest points"))));
            return t;
        }

        protected override void Fill()
        {
            BalanceSettings s = BalanceSettings.Current;
            by.SelectedIndex = s.By;
            touch.Value = s.Touch;
        }

        protected override void Changed()
        {
            BalanceSettings s = BalanceSettings.Current;
            // SelectedIndex can be -1 when nothing is selected, so it is floored to 0, which is
            // Auto.
            s.By = Math.Max(0, by.SelectedIndex);
            s.Touch = touch.Value;
            s.Clean();
            s.Save();
        }

        protected override void Reset() { BalanceSettings.Current.Reset(); }
    }
}
