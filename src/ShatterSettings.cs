using System;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// What Shatter remembers between runs: how small the pieces are, what kind
    /// of cut to draw, how fast the pieces drift apart, the seed — and what
    /// came of the object picked. Saved where the other tools' knobs live.
    /// </summary>
    public sealed class ShatterSettings
    {
        const string File = "shatter";

        static ShatterSettings current;

        /// The pieces' count, 2 through 500.
        public int Pieces { get; set; } = 8;

        /// 0 Any, 1 Upright — see CutKinds.
        public int Cuts { get; set; }

        /// How far the pieces slide apart, a fraction of the object's size;
        /// 0 leaves them where they break.
        public double Spread { get; set; }

        public int Seed { get; set; } = 1;

        /// The option: leave what was picked where it is.
        public bool Keep { get; set; }

        public static ShatterSettings Current
        {
            get
            {
                // Loaded once and then shared; every later caller edits the same instance.
                if (current != null) return current;
                var s = Store.Load<ShatterSettings>(File);
                // Values read from the file are clamped at once, so a hand-edited file cannot give
                // 0 pieces or a cut index past CutKinds.
                s.Clean();
                current = s;
                return s;
            }
        }

        public void Clean()
        {
            Pieces = Math.Max(2, Math.Min(500, Pieces));
            Cuts = Math.Max(0, Math.Min(CutKinds.Length - 1, Cuts));
            // A non-finite spread is made finite by Store.Finite, then negatives become 0.
            Spread = Math.Max(0, Store.Finite(Spread));
            // The seed is held to 0 through 99999.
            Seed = Math.Max(0, Math.Min(99999, Seed));
        }

        public void Save() { Store.Save(File, this); }

        /// <summary>Back to the installed defaults.</summary>
        public void Reset()
        {
            // A fresh instance supplies the defaults, so they are kept in one place, the property
            // initialisers.
            var d = new ShatterSettings();
            Pieces = d.Pieces;
            Cuts = d.Cuts;
            Spread = d.Spread;
            Seed = d.Seed;
            Keep = d.Keep;
            Save();
        }

        /// <summary>The labels the cut list shows.</summary>
        public static readonly string[] CutKinds = { "Any", "Upright" };
    }
}
