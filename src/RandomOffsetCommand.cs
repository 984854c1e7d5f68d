/*
 * A range command that moves each unit along one or more world axes by amounts drawn from the
 * configured range. The Axis setting picks an entry of RandomOffsetSettings.AxisNames. Draws
 * reports how many values that entry needs through RandomCore.Count. Make turns one value into a
 * translation, and MakeN spreads several values over the masked axes. AddMore registers the Axis
 * list option and keeps its index, so HandleMore can recognise the option and store the chosen
 * index back into the shared settings.
 */
using System;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// 選んだワールド軸の方向へ、範囲から引いた量だけ動かす。
    /// </summary>
    [System.Runtime.InteropServices.Guid("1f6d69c1-f996-4a2d-a428-68ac219fb2a4")]
    public sealed class RandomOffsetCommand : RangeCommand
    {
        public override string EnglishName
        {
            get { return "RandomOffset"; }
        }

        protected override RangeSettings Settings
        {
            get { return RandomOffsetSettings.Current; }
        }

        protected override ulong Salt
        {
            get { return 23167003570161222ul; }
        }

        protected override string What
        {
            get { return "offset"; }
        }

        protected override int Draws
        {
            get { return RandomCore.Count(RandomOffsetSettings.AxisNames[RandomOffsetSettings.Current.Axis]); }
        }

        protected override void AddMore(GetOption g)
        {
            iAxis = g.AddOptionList("Axis", RandomOffsetSettings.AxisNames, RandomOffsetSettings.Current.Axis);
        }

        protected override void HandleMore(GetOption g, GetResult r)
        {
            if (r == GetResult.Option && g.OptionIndex() == iAxis)
            {
                RandomOffsetSettings.Current.Axis = g.Option().CurrentListOptionIndex;
            }
        }

        /// <summary>
        /// This stays -1 until AddMore registers the option, so no option index matches before
        /// then.
        /// </summary>
        private int iAxis = -1;

        private protected override Transform Make(ShuffleCommand.Unit u, Point3d pivot, double v)
        {
            // Index 1 (X) and index 2 (Y) get their own axis. Every other index, including 0 (Z),
            // translates along Z.
            switch (RandomOffsetSettings.Current.Axis)
            {
                case 1:
                    return Transform.Translation(v, 0, 0);
                case 2:
                    return Transform.Translation(0, v, 0);
                default:
                    return Transform.Translation(0, 0, v);
            }
        }

        // 引いた値を選んだ軸へ X、Y、Z の順に当てる
        private protected override Transform MakeN(ShuffleCommand.Unit u, Point3d pivot, double[] v)
        {
            // v0 advances only on masked axes, so v holds one value per chosen axis in X, Y, Z
            // order, and unchosen axes stay 0. If the mask marks X and Z and v is {5, -3}, then d
            // is {5, 0, -3}.
            bool[] m = RandomCore.Mask(RandomOffsetSettings.AxisNames[RandomOffsetSettings.Current.Axis]);
            double[] d = new double[3];
            for (int i = 0, v0 = 0; i < 3; i++)
            {
                if (m[i])
                {
                    d[i] = v[v0++];
                }
            }
            return Transform.Translation(d[0], d[1], d[2]);
        }

    }
}
