/*
 * Holds the grow options, loaded once from the store under the name grow and kept in a static
 * field. Clean clamps each index into the range of its name list. LengthFor turns the stored
 * length into the length the command uses.
 */
using System;
using Rhino;
using Rhino.Runtime;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// 曲線を伸ばす / 縮める の設定。
    /// </summary>
    public sealed class GrowSettings
    {
        private const string File = "grow";
        private static GrowSettings current;

        /// <summary>既定の長さ / 目標の全長 (モデル単位)。0 は使う時に 1 m とする</summary>
        public double Length { get; set; }
        /// <summary>0 両端、1 S 端だけ、2 G 端だけ</summary>
        public int Ends { get; set; }
        /// <summary>0 滑らか、1 直線、2 円弧</summary>
        public int Style { get; set; }
        /// <summary>0 By (端ごとにこの長さだけ延ばす)、1 To (全長をこの長さにする)</summary>
        public int Mode { get; set; }
        public static readonly string[] Styles = { "Smooth", "Line", "Arc" };
        public static readonly string[] EndNames = { "Both", "Start", "End" };
        public static readonly string[] Modes = { "By", "To" };

        public static GrowSettings Current
        {
            get
            {
                if (current != null) return current;
                var S = Store.Load<GrowSettings>(File);
                S.Clean();
                return current = S;
            }
        }

        public void Clean()
        {
            Length = Store.Finite(Length);
            // Example: Ends 5 becomes 2 and -1 becomes 0, since EndNames has three entries.
            Ends = Math.Max(0, Math.Min(EndNames.Length - 1, Ends));
            Style = Math.Max(0, Math.Min(Styles.Length - 1, Style));
            Mode = Math.Max(0, Math.Min(Modes.Length - 1, Mode));
        }

        public void Save() => Store.Save(File, this);

        public void Reset()
        {
            // A fresh instance has every property at zero: length 0, both ends, smooth style and
            // By mode.
            var d = new GrowSettings();
            Length = d.Length;
            Ends = d.Ends;
            Style = d.Style;
            Mode = d.Mode;
            Save();
        }

        /// <summary>使う長さ (モデル単位)。By では 0、To では 0 以下のとき 1 m</summary>
        public double LengthFor(RhinoDoc doc)
        {
            // UnitScale from meters to the model unit gives one meter in model units, for example
            // 1000 in a millimeter model. To needs a positive target, so any length up to zero
            // falls back to that value; By keeps a negative length, which shortens.
            if (Mode == 1) return Length > 0 ? Length : RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
            return Length != 0 ? Length : RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
        }
    }
}
