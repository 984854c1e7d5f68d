/*
 * Holds the stored options for the Chip tool as one shared instance that is loaded on first use,
 * clamped into range and then cached in a static field. Save writes the instance to the "chip"
 * store, and Reset puts the defaults back in place and saves.
 */
using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    public sealed class ChipSettings
    {
        const string File = "chip";
        static ChipSettings current;
        public const int MaxCount = 100;

        public double Size { get; set; }
        public double Variation { get; set; } = 50.0;
        public int Count { get; set; } = 2;
        public int Seed { get; set; }
        public bool Keep { get; set; }

        public static ChipSettings Current
        {
            get
            {
                if (current != null) return current;
                var value = Store.Load<ChipSettings>(File);
                // Loaded values are forced into range: Variation 150 becomes 100, Count 0 becomes
                // 1, Count 250 becomes MaxCount (100), and a negative Seed becomes 0.
                value.Size = Math.Max(0, Store.Finite(value.Size));
                value.Variation = Math.Max(0, Math.Min(100, Store.Finite(value.Variation)));
                value.Count = Math.Max(1, Math.Min(MaxCount, value.Count));
                value.Seed = Math.Max(0, value.Seed);
                return current = value;
            }
        }

        public void Save() { Store.Save(File, this); }

        /// <summary>
        /// The defaults are copied into this instance instead of replacing it, so any code holding
        /// Current sees the reset.
        /// </summary>
        public void Reset()
        {
            var fresh = new ChipSettings();
            Size = fresh.Size;
            Variation = fresh.Variation;
            Count = fresh.Count;
            Seed = fresh.Seed;
            Keep = fresh.Keep;
            Save();
        }
    }
}
