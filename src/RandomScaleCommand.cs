/*
 * A range command that scales each unit about its pivot by one drawn factor, applied to the world
 * axes named by the Axes setting. AddMore registers the Axes list option and keeps its index, so
 * HandleMore can write the user's choice back into the shared settings. Make then reads that
 * choice on each call.
 */
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// 倍率はひとつにつき 1 つ、選んだワールド軸すべてに同じ値を使う。
    /// </summary>
    [System.Runtime.InteropServices.Guid("d6f2d9a0-afa8-40d2-a7ce-d32d4e045efe")]
    public sealed class RandomScaleCommand : RangeCommand
    {
        public override string EnglishName
        {
            get { return "RandomScale"; }
        }

        protected override RangeSettings Settings
        {
            get { return RandomScaleSettings.Current; }
        }

        protected override ulong Salt
        {
            get { return 23167003451933004ul; }
        }

        protected override string What
        {
            get { return "factor"; }
        }

        protected override void AddMore(GetOption g)
        {
            iAxes = g.AddOptionList("Axes", RandomScaleSettings.AxesNames, RandomScaleSettings.Current.Axes);
        }

        protected override void HandleMore(GetOption g, GetResult r)
        {
            if (r == GetResult.Option && g.OptionIndex() == iAxes)
            {
                RandomScaleSettings.Current.Axes = g.Option().CurrentListOptionIndex;
            }
        }

        /// <summary>
        /// This stays -1 until AddMore runs, so no option index can match it before registration.
        /// </summary>
        private int iAxes = -1;

        // 「XYZ」は相似。ほかは選んだワールド軸だけ伸び縮みし、残りの軸はそのまま
        private protected override Transform Make(ShuffleCommand.Unit u, Point3d pivot, double v)
        {
            int k = RandomScaleSettings.Current.Axes;
            // Index 0, "XYZ", uses the point-and-factor overload, which gives a uniform scale
            // about the pivot.
            if (k == 0)
            {
                return Transform.Scale(pivot, v);
            }
            // Any other choice scales in a world-aligned plane at the pivot, using v on the masked
            // axes and 1 elsewhere. For example, "XY" with v = 1.5 gives factors (1.5, 1.5, 1), so
            // the height is unchanged.
            bool[] m = RandomCore.Mask(RandomScaleSettings.AxesNames[k]);
            return Transform.Scale(new Plane(pivot, Vector3d.XAxis, Vector3d.YAxis),
                m[0] ? v : 1, m[1] ? v : 1, m[2] ? v : 1);
        }
    }
}
