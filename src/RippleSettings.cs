/*
 * Keeps the Ripple values that the command and its settings page share in one cached instance.
 * Current loads it once from the store and clamps each value into range; Save writes it, and Reset
 * copies the defaults from a new instance and saves.
 */
using Eto.Forms;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace Obvitix.Tools.Rhino
{
    // --- 設定 ---
    //
    // コマンド中のオプションで変えた値と、設定画面の既定値を覚える
    public sealed class RippleSettings
    {
        public int Count { get; set; } = 5;
        public double Spacing { get; set; } = 0; // 0 は Auto
        public int Side { get; set; } = 0;       // 0 Out / 1 In / 2 Both
        public bool Round { get; set; } = false;
        public double Growth { get; set; } = 1;  // 次の間隔は前の何倍か。1 は等間隔、1 より大きいと外ほど広がる

        private const string File = "ripple";
        private static RippleSettings current;

        public const int    MaxCount  = 500;
        public const double MinGrowth = 1;
        public const double MaxGrowth = 3;

        public static RippleSettings Current
        {
            get
            {
                if (current != null) { return current; }
                RippleSettings s = Store.Load<RippleSettings>(File);
                // Count is clamped to 1..MaxCount, Spacing to at least 0 after Store.Finite, Side
                // to 0..2 and Growth to MinGrowth..MaxGrowth; Round needs no clamp.
                s.Count  = Math.Max(1, Math.Min(MaxCount, s.Count));
                s.Spacing = Math.Max(0, Store.Finite(s.Spacing));
                s.Side   = Math.Max(0, Math.Min(2, s.Side));
                s.Growth = Math.Max(MinGrowth, Math.Min(MaxGrowth, Store.Finite(s.Growth)));
                return current = s;
            }
        }

        public void Save() { Store.Save(File, this); }

        public void Reset()
        {
            RippleSettings d = new RippleSettings();
            Count  = d.Count;
            Spacing = d.Spacing;
            Side   = d.Side;
            Round  = d.Round;
            Growth = d.Growth;
            Save();
        }
    }
}
