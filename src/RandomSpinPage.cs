/*
 * The settings page for random spins. It gives the shared range page degree presets, captions and
 * a hint, and adds an axis choice. AddMore adds the axis row, FillMore shows the stored Axis, and
 * ReadMore writes the selection back.
 */
using System;
using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// RandomSpin の設定ページ。0～360 で全方向、-15～15 のような揺らしも置ける。
    /// </summary>
    public sealed class RandomSpinPage : RangePage
    {
        private RadioGrid axis;

        public override string Title
        {
            get { return T("RandomSpin 設定", "RandomSpin Settings"); }
        }

        protected override RangeSettings Settings
        {
            get { return RandomSpinSettings.Current; }
        }

        protected override double[] Presets
        {
            // The presets span -180 to 360 degrees, which allows both a full turn and a symmetric
            // wobble.
            get { return new[] { -180.0, -90, 0, 90, 180, 360 }; }
        }

        protected override string MinText
        {
            get { return T("最小 (度)", "Min (deg)"); }
        }

        protected override string MaxText
        {
            get { return T("最大 (度)", "Max (deg)"); }
        }

        protected override string Hint
        {
            get { return T("0 ～ 360 で全方向。-15 ～ 15 なら少しだけ揺らす", "0 to 360: any direction; -15 to 15: a slight wobble"); }
        }

        protected override void AddMore(TableLayout t)
        {
            // These descriptions follow the order of RandomSpinSettings.AxisNames (Z, X, Y, XY,
            // XZ, YZ, XYZ), which differs from the offset and scale orders. The index is stored
            // directly as Axis.
            axis = Pick(RandomSpinSettings.AxisNames, new[]
            {
                T("高さ (Z) まわり、水平に回す (ブロックはそれ自身の Z)", "about the height (Z), turning flat (a block: its own Z)"),
                T("X まわり、前後に倒す", "about X, tipping front to back"),
                T("Y まわり、左右に倒す", "about Y, tipping side to side"),
                T("X と Y それぞれ別の角度、Z はそのまま", "X and Y each their own angle, Z stays"),
                T("X と Z それぞれ別の角度", "X and Z each their own angle"),
                T("Y と Z それぞれ別の角度", "Y and Z each their own angle"),
                T("3 軸それぞれ別の角度 (X、Y、Z の順に回す)", "each axis its own angle (turned X, then Y, then Z)"),
            });
            t.Rows.Add(new TableRow(Caption(T("回す軸", "Axis")), axis));
        }

        protected override void FillMore()
        {
            axis.SelectedIndex = RandomSpinSettings.Current.Axis;
        }

        protected override void ReadMore()
        {
            // With no selection, Axis becomes 0, which is Z.
            RandomSpinSettings.Current.Axis = Math.Max(0, axis.SelectedIndex);
        }
    }
}
