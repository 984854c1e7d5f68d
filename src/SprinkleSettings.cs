/*
 * Holds the Sprinkle options as one shared, lazily loaded instance. The first read of Current
 * loads it from the store under the key "sprinkle", clamps it with Clean and caches it, so later
 * reads return the same object. Callers edit its properties, then call Clean and Save to persist
 * them. Reset copies the defaults from a fresh instance and saves at once.
 */
using System;
using Obvitix.Kit;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>Sprinkle の設定</summary>
    public sealed class SprinkleSettings
    {
        /// <summary>個数の上限</summary>
        public const int MaxCount = 100000;

        /// <summary>スケールのばらつきの上限 (1 を超えるとサイズが負になる)</summary>
        public const double MaxScaleVariation = 0.95;

        public int Count { get; set; } = 50;
        public bool Copy { get; set; }
        public double MinDistance { get; set; }
        public double RotationRange { get; set; } = 360;
        public double ScaleVariation { get; set; } = 0.3;
        public int Distribution { get; set; }
        public double Bias { get; set; } = 0.5;
        public NoiseSpec Noise { get; set; } = new NoiseSpec();

        // Distribution の並び順
        public static readonly string[] Distributions = new string[]
        {
            "Cluster", "Noise"
        };

        private const string File = "sprinkle";

        private static SprinkleSettings current;

        public static SprinkleSettings Current
        {
            get
            {
                if (current != null) return current;
                SprinkleSettings s = Store.Load<SprinkleSettings>(File);
                s.Clean();
                current = s;
                return current;
            }
        }

        public void Clean()
        {
            // Clamps each numeric field into its range. For example, Count 0 becomes 1, Count
            // 250000 becomes MaxCount, and ScaleVariation 1.2 becomes 0.95.
            Count = Math.Max(1, Math.Min(MaxCount, Count));
            MinDistance = Math.Max(0.0, Store.Finite(MinDistance));
            RotationRange = Math.Max(0.0, Math.Min(360.0, Store.Finite(RotationRange)));
            ScaleVariation = Math.Max(0.0, Math.Min(MaxScaleVariation, Store.Finite(ScaleVariation)));
            // Distribution is an index into Distributions, so it is clamped to 0..1 to match the
            // two entries.
            Distribution = Math.Max(0, Math.Min(Distributions.Length - 1, Distribution));
            Bias = Math.Max(0.0, Math.Min(1.0, Store.Finite(Bias)));
            if (Noise == null) Noise = new NoiseSpec();
            Noise.Clean();
        }

        public void Save() { Store.Save(File, this); }

        /// <summary>初期値に戻す</summary>
        public void Reset()
        {
            SprinkleSettings d = new SprinkleSettings();
            Copy = d.Copy;
            Count = d.Count;
            MinDistance = d.MinDistance;
            RotationRange = d.RotationRange;
            ScaleVariation = d.ScaleVariation;
            Distribution = d.Distribution;
            Bias = d.Bias;
            // The fresh instance's NoiseSpec object is taken over as is, so after a reset these
            // settings hold a new default NoiseSpec.
            Noise = d.Noise;
            Save();
        }
    }
}
