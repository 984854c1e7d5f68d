/*
 * Holds the offset range and the axis choice as one lazily loaded instance. The first read of
 * Current picks a store entry, passes the loaded object through Init and caches it; every later
 * read returns that same object. CleanMore and ResetMore extend the shared range cleaning and
 * resetting to cover Axis.
 */
using System;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// RandomOffset の設定。古い RandomZOffset の設定しか無ければそれを読む。
    /// </summary>
    public sealed class RandomOffsetSettings : RangeSettings
    {
        private static RandomOffsetSettings current;

        /// <summary>
        /// The position in this array is the stored Axis value, and the command and page both index
        /// by it.
        /// </summary>
        public static readonly string[] AxisNames = { "Z", "X", "Y", "XYZ", "XY", "XZ", "YZ" };

        public RandomOffsetSettings()
        {
            // The default range is -1000 to 1000 model units.
            Min = -1000;
            Max = 1000;
            Distribution = 1;
        }

        /// <summary>AxisNames の番号</summary>
        public int Axis { get; set; }

        protected override string File
        {
            get { return "randomoffset"; }
        }

        /// <summary>
        /// Low and High bound the range at plus or minus 1e12.
        /// </summary>
        public override double Low
        {
            get { return -1e12; }
        }

        public override double High
        {
            get { return 1e12; }
        }

        public static RandomOffsetSettings Current
        {
            get
            {
                if (current == null)
                {
                    // This loads "randomoffset" when it exists, or when "randomzoffset" does not.
                    // The older "randomzoffset" entry is read only when it is the sole one
                    // present.
                    string file = Store.Has("randomoffset") || !Store.Has("randomzoffset") ? "randomoffset" : "randomzoffset";
                    current = Init<RandomOffsetSettings>(Store.Load<RandomOffsetSettings>(file));
                }
                return current;
            }
        }

        protected override RangeSettings Fresh()
        {
            return new RandomOffsetSettings();
        }

        protected override void CleanMore()
        {
            // Axis is clamped to 0..6, so 9 becomes 6 and -2 becomes 0.
            Axis = Math.Max(0, Math.Min(AxisNames.Length - 1, Axis));
        }

        protected override void ResetMore(RangeSettings fresh)
        {
            // Axis is copied from a fresh instance, so a reset returns it to 0 (Z).
            Axis = ((RandomOffsetSettings)fresh).Axis;
        }
    }
}
