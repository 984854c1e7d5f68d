/*
 * The settings page for random offsets. It gives the shared range page offset-specific presets,
 * captions and hint text, and adds an axis choice. AddMore adds the axis row, FillMore copies the
 * stored Axis into it, and ReadMore copies the selection back into the shared settings.
 */
using System;
using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// RandomOffset の設定ページ。
    /// </summary>
    public sealed class RandomOffsetPage : RangePage
    {
        private RadioGrid axis;

        public override string Title
        {
            get { return T("RandomOffset 設定", "RandomOffset Settings"); }
        }

        protected override RangeSettings Settings
        {
            get { return RandomOffsetSettings.Current; }
        }

        protected override double[] Presets
        {
            // The presets are in model units, since InUnits is true. They run both ways from 0,
            // because a negative amount moves the other way.
            get { return new double[] { -1000, -100, 0, 100, 1000 }; }
        }

        protected override string MinText
        {
            get { return T("最小", "Min"); }
        }

        protected override string MaxText
        {
            get { return T("最大", "Max"); }
        }

        protected override bool InUnits
        {
            get { return true; }
        }

        protected override string Hint
        {
            get { return T("選んだワールド軸の方向に動かす。マイナスは逆向き", "moved along the chosen world axis; negative is the other way"); }
        }

        protected override void AddMore(TableLayout t)
        {
            // These seven descriptions follow the order of AxisNames (Z, X, Y, XYZ, XY, XZ, YZ),
            // because the selected index is stored directly as Axis. Reordering either list breaks
            // the mapping.
            axis = Pick(RandomOffsetSettings.AxisNames, new[]
            {
                T("高さ方向 (ワールド Z)、上下に", "up or down (world Z)"),
                T("ワールド X 方向", "along world X"),
                T("ワールド Y 方向", "along world Y"),
                T("3 軸それぞれ別の量 (同じ範囲から)", "each axis its own amount (from the same range)"),
                T("平面 (X と Y) にそれぞれ別の量", "in plan: X and Y each their own amount"),
                T("X と Z にそれぞれ別の量", "X and Z each their own amount"),
                T("Y と Z にそれぞれ別の量", "Y and Z each their own amount"),
            });
            t.Rows.Add(new TableRow(Caption(T("動かす軸", "Axis")), axis));
        }

        protected override void FillMore()
        {
            axis.SelectedIndex = RandomOffsetSettings.Current.Axis;
        }

        protected override void ReadMore()
        {
            // With no selection, Axis becomes 0, which is Z.
            RandomOffsetSettings.Current.Axis = Math.Max(0, axis.SelectedIndex);
        }
    }
}
