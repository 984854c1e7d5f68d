using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Settings for the Kink command: where a curve is allowed to bend on its own,
    /// and whether a bent curve becomes one curve per smooth run.
    /// Persisted through `Store`.
    /// </summary>
    public sealed class KinkSettings
    {
        const string File = "kink";
        static KinkSettings current;

        /// <summary>Bend sharper than this many degrees counts as a kink. Strictly between 0&deg; and 180&deg;.</summary>
        public double Angle { get; set; } = 1.0;
        /// <summary>
        /// Cut the curve where it bends and return one curve per smooth run,
        /// instead of one curve with internal kinks.
        /// </summary>
        public bool Split { get; set; } = false;

        /// <summary>The one shared settings instance, loaded from disk on first use.</summary>
        public static KinkSettings Current
        {
            get
            {
                if (current != null) return current;
                // Clean runs before the instance is cached, so a hand-edited file with a bad angle
                // never reaches the command.
                var s = Store.Load<KinkSettings>(File);
                s.Clean();
                return current = s;
            }
        }

        /// <summary>Clamp to the supported range (0&deg; &lt; Angle &lt; 180&deg;) after any external edit.</summary>
        public void Clean()
        {
            Angle = Store.Finite(Angle);
            // Out-of-range values, including the NaN or infinity that Finite turns into a plain
            // number, return to the default 1° and are not clipped to the edge.
            if (Angle <= 0.0 || Angle >= 180.0) Angle = 1.0;
        }

        /// <summary>Write this instance to disk.</summary>
        public void Save() { Store.Save(File, this); }

        /// <summary>Restore the documented defaults (Angle 1&deg;, Split off) and save them.</summary>
        public void Reset()
        {
            // Defaults come from a fresh instance, so they cannot drift from the property
            // initializers.
            var d = new KinkSettings();
            Angle = d.Angle;
            Split = d.Split;
            Save();
        }
    }
}
