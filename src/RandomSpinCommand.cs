/*
 * A range command that rotates each unit about its pivot by angles in degrees drawn from the
 * range. The Axis setting selects an entry of RandomSpinSettings.AxisNames. Draws asks
 * RandomCore.Count how many angles that entry needs. Make rotates about a single axis, and MakeN
 * chains one rotation per masked axis. AddMore and HandleMore keep the Axis list option and the
 * shared settings in step.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// 選んだ軸まわりに、範囲から引いた角度 (度数) だけ回す。
    /// </summary>
    [System.Runtime.InteropServices.Guid("2b0889db-c102-485e-b2d8-30f09df85400")]
    public sealed class RandomSpinCommand : RangeCommand
    {
        public override string EnglishName
        {
            get { return "RandomSpin"; }
        }

        protected override RangeSettings Settings
        {
            get { return RandomSpinSettings.Current; }
        }

        protected override ulong Salt
        {
            get { return 23167003452787022ul; }
        }

        protected override string What
        {
            get { return "degrees"; }
        }

        protected override int Draws
        {
            get { return RandomCore.Count(RandomSpinSettings.AxisNames[RandomSpinSettings.Current.Axis]); }
        }

        protected override void AddMore(GetOption g)
        {
            iAxis = g.AddOptionList("Axis", RandomSpinSettings.AxisNames, RandomSpinSettings.Current.Axis);
        }

        protected override void HandleMore(GetOption g, GetResult r)
        {
            if (r == GetResult.Option && g.OptionIndex() == iAxis)
            {
                RandomSpinSettings.Current.Axis = g.Option().CurrentListOptionIndex;
            }
        }

        /// <summary>
        /// This stays -1 until AddMore registers the option.
        /// </summary>
        private int iAxis = -1;

        private protected override Transform Make(ShuffleCommand.Unit u, Point3d pivot, double v)
        {
            bool[] m = RandomCore.Mask(RandomSpinSettings.AxisNames[RandomSpinSettings.Current.Axis]);
            // The rotation uses the first masked axis in X, Y, Z order, or Z when X and Y are
            // unmasked. The axis itself comes from RandomCore.Axis for this unit, and degrees
            // become radians first.
            return Transform.Rotation(RhinoMath.ToRadians(v), RandomCore.Axis(u, m[0] ? 0 : m[1] ? 1 : 2), pivot);
        }

        // 選んだ軸を X、Y、Z の順に回す
        private protected override Transform MakeN(ShuffleCommand.Unit u, Point3d pivot, double[] v)
        {
            bool[] m = RandomCore.Mask(RandomSpinSettings.AxisNames[RandomSpinSettings.Current.Axis]);
            Transform t = Transform.Identity;
            for (int i = 0, v0 = 0; i < 3; i++)
            {
                if (m[i])
                {
                    // Each new rotation is multiplied on the left, so it is applied after the
                    // earlier ones. For "XYZ" with v = {10, 20, 30}, t = Rz(30)·Ry(20)·Rx(10),
                    // turning X first and Z last.
                    t = Transform.Rotation(RhinoMath.ToRadians(v[v0++]), RandomCore.Axis(u, i), pivot) * t;
                }
            }
            return t;
        }
    }
}
