/*
 * Holds the scale factor range and the axes choice as one lazily loaded instance cached in
 * current. The first read of Current loads the "randomscale" entry and passes it through Init.
 * CleanMore and ResetMore cover Axes on top of the shared range handling.
 */
using System;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// RandomScale の設定。倍率は 0.001～1000。
    /// </summary>
    public sealed class RandomScaleSettings : RangeSettings
    {
        private static RandomScaleSettings current;

        /// <summary>
        /// Index 0 must stay "XYZ", because the command treats index 0 as the uniform scale.
        /// </summary>
        public static readonly string[] AxesNames = { "XYZ", "X", "Y", "Z", "XY", "XZ", "YZ" };

        public RandomScaleSettings()
        {
            // The default range is 0.7 to 1.5.
            Min = 0.7;
            Max = 1.5;
            Distribution = 1;
        }

        /// <summary>AxesNames の番号</summary>
        public int Axes { get; set; }

        protected override string File
        {
            get { return "randomscale"; }
        }

        /// <summary>
        /// Low and High keep factors in 0.001 to 1000, so a factor is never zero or negative.
        /// </summary>
        public override double Low
        {
            get { return 0.001; }
        }

        public override double High
        {
            get { return 1000; }
        }

        public static RandomScaleSettings Current
        {
            get { return current ?? (current = Init<RandomScaleSettings>(Store.Load<RandomScaleSettings>("randomscale"))); }
        }

        protected override RangeSettings Fresh()
        {
            return new RandomScaleSettings();
        }

        protected override void CleanMore()
        {
            // Axes is clamped to 0..6, so 7 becomes 6 and -1 becomes 0.
            Axes = Math.Max(0, Math.Min(AxesNames.Length - 1, Axes));
        }

        protected override void ResetMore(RangeSettings fresh)
        {
            Axes = ((RandomScaleSettings)fresh).Axes;
        }
    }
}
