using System;

namespace Obvitix.Tools.Rhino
{
    /// <summary>Remembered by Overkill.</summary>
    public sealed class OverkillSettings
    {
        private const string File = "overkill";
        private static OverkillSettings current;

        /// <summary>How close counts as the same.</summary>
        public double Tolerance { get; set; }

        /// <summary>Also merge curves that meet end to end.</summary>
        public bool EndToEnd { get; set; }

        /// <summary>Only compare objects on the same layer.</summary>
        public bool SameLayer { get; set; } = true;

        public static OverkillSettings Current
        {
            get
            {
                // Loaded once from the store and cached; later calls share the same instance.
                if (current != null) return current;
                var s = Store.Load<OverkillSettings>(File);
                // Clamped on load so a hand-edited or broken file cannot give a negative or
                // non-finite tolerance.
                s.Clamp();
                current = s;
                return s;
            }
        }

        public void Clamp()
        {
            Tolerance = Math.Max(0, Store.Finite(Tolerance));
        }

        public void Save() { Store.Save(File, this); }

        /// <summary>
        /// Defaults come from a fresh instance, so SameLayer goes back to true and the others to
        /// zero or false; the reset is saved at once.
        /// </summary>
        public void Reset()
        {
            var d = new OverkillSettings();
            Tolerance = d.Tolerance;
            EndToEnd = d.EndToEnd;
            SameLayer = d.SameLayer;
            Save();
        }
    }
}
