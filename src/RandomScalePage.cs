/*
 * The settings page for random scaling. It gives the shared range page factor presets, captions
 * and a hint, and adds an axes choice. AddMore adds the axes row, FillMore copies the stored Axes
 * index into it, and ReadMore stores the selection back.
 */
using System;
using Eto.Forms;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// RandomScale の設定ページ。
    /// </summary>
    public sealed class RandomScalePage : RangePage
    {
        private RadioGrid axes;

        public override string Title
        {
            get { return T("RandomScale 設定", "RandomScale Settings"); }
        }

        protected override RangeSettings Settings
        {
            get { return RandomScaleSettings.Current; }
        }

        protected override double[] Presets
        {
            // The presets sit on both sides of 1.0, where below 1 shrinks and above 1 enlarges.
            // All of them lie inside the settings' 0.001 to 1000 bounds.
            get { return new[] { 0.5, 0.7, 0.9, 1.0, 1.2, 1.5, 2.0 }; }
        }

        protected override string MinText
        {
            get { return T("最小倍率", "Min factor"); }
        }

        protected override string MaxText
        {
            get { return T("最大倍率", "Max factor"); }
        }

        protected override string Hint
        {
            get { return T("どの種類のオブジェクトでも。倍率はひとつにつき 1 つ、選んだ軸すべてに同じ倍率", "any object type; one factor per piece, the same on every chosen axis"); }
        }

        protected override void AddMore(TableLayout t)
        {
            // These descriptions follow the order of AxesNames (XYZ, X, Y, Z, XY, XZ, YZ), because
            // the selected index is stored directly as Axes.
            axes = Pick(RandomScaleSettings.AxesNames, new[]
            {
                T("縦横高さ同じ倍率 (相似)", "the same factor in every direction (uniform)"),
                T("X 方向だけ伸び縮み", "only along X"),
                T("Y 方向だけ伸び縮み", "only along Y"),
                T("高さ (Z) だけ伸び縮み", "only the height (Z)"),
                T("平面 (XY) だけ、高さはそのまま", "only in plan (XY), the height stays"),
                T("X と高さ (Z)、Y はそのまま", "X and the height (Z), Y stays"),
                T("Y と高さ (Z)、X はそのまま", "Y and the height (Z), X stays"),
            });
            t.Rows.Add(new TableRow(Caption(T("拡縮する軸", "Axes")), axes));
        }

        protected override void FillMore()
        {
            axes.SelectedIndex = RandomScaleSettings.Current.Axes;
        }

        protected override void ReadMore()
        {
            // With no selection, Axes becomes 0, the uniform scale.
            RandomScaleSettings.Current.Axes = Math.Max(0, axes.SelectedIndex);
        }
    }
}
