using System;

namespace Obvitix.Tools.Rhino {
    // Legend's remembered options. Layers is which layers the symbols are taken from,
    // an index into Modes (Used / All / Picked).
    public sealed class LegendSettings {
        const string File = "legend";

        public static readonly string[] Modes = { "Used", "All", "Picked" };

        static LegendSettings current;

        public int Layers { get; set; }

        public double Size { get; set; } = 300;

        public int Columns { get; set; } = 1;

        /// <summary>
        /// The settings are loaded and cleaned once, then cached for every later call.
        /// </summary>
        public static LegendSettings Current {
            get {
                if (current != null) return current;
                var s = Store.Load<LegendSettings>(File);
                s.Clean();
                current = s;
                return s;
            }
        }

        // Keeps loaded values in range.
        public void Clean() {
            // Layers is clamped to 0..2 so it always indexes Modes.
            Layers = Math.Max(0, Math.Min(Modes.Length - 1, Layers));
            // A negative size is flipped to positive. Zero, including a non-finite value that
            // Finite turns into 0, goes back to 300.
            Size = Math.Abs(Store.Finite(Size));
            if (Size <= 0) Size = 300;
            // Columns is kept in the range 1..50.
            Columns = Math.Max(1, Math.Min(50, Columns));
        }

        public void Save() { Store.Save(File, this); }

        // Back to the defaults.
        public void Reset() {
            var fresh = new LegendSettings();
            Layers = fresh.Layers;
            Size = fresh.Size;
            Columns = fresh.Columns;
            Save();
        }
    }
}
