/*
 * Holds the spin angle range in degrees and the axis choice as one lazily loaded instance. The
 * first read of Current loads the "randomspin" entry through Init and caches it. CleanMore clamps
 * Axis and ResetMore restores it, alongside the shared range handling.
 */
using System;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// RandomSpin の設定。角度は度数で -3600～3600。
    /// </summary>
    public sealed class RandomSpinSettings : RangeSettings
    {
        private static RandomSpinSettings current;

        /// <summary>
        /// "XYZ" is last here, unlike in the offset and scale settings, so these indices do not
        /// carry over between commands.
        /// </summary>
        public static readonly string[] AxisNames = { "Z", "X", "Y", "XY", "XZ", "YZ", "XYZ" };

        public RandomSpinSettings()
        {
            // The default of 0 to 360 gives any direction. Unlike the offset and scale
            // constructors, this one does not set Distribution.
            Min = 0;
            Max = 360;
        }

        /// <summary>AxisNames の番号</summary>
        public int Axis { get; set; }

        protected override string File
        {
            get { return "randomspin"; }
        }

        /// <summary>
        /// Low and High allow up to ten full turns either way.
        /// </summary>
        public override double Low
        {
            get { return -3600; }
        }

        public override double High
        {
            get { return 3600; }
        }

        public static RandomSpinSettings Current
        {
            get { return current ?? (current = Init<RandomSpinSettings>(Store.Load<RandomSpinSettings>("randomspin"))); }
        }

        protected override RangeSettings Fresh()
        {
            return new RandomSpinSettings();
        }

        protected override void CleanMore()
        {
            // Axis is clamped to 0..6, so 8 becomes 6.
            Axis = Math.Max(0, Math.Min(AxisNames.Length - 1, Axis));
        }

        protected override void ResetMore(RangeSettings fresh)
        {
            Axis = ((RandomSpinSettings)fresh).Axis;
        }
    }
}
