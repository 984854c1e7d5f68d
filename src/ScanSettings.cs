/*
 * Holds the scan options and keeps them in the store under the name "scan". Current loads them
 * once, runs Clean on them and caches the instance. Reset and Save write it back.
 */
namespace Obvitix.Tools.Rhino
{
    public sealed class ScanSettings
    {
        private const string File = "scan";
        private static ScanSettings current;

        public bool Select { get; set; } = true;

        /// <summary>A curve of this many document units or shorter counts as tiny.</summary>
        public double Tiny { get; set; } = 10.0;

        public bool Mark { get; set; }

        public static ScanSettings Current
        {
            get
            {
                if (current != null) return current;
                var s = Obvitix.Tools.Rhino.Store.Load<ScanSettings>(File);
                s.Clean();
                current = s;
                return s;
            }
        }

        public void Clean()
        {
            Tiny = Obvitix.Tools.Rhino.Store.Finite(Tiny);
            // Anything below 1.0, for example 0.5, is replaced by the default 10.0.
            if (Tiny < 1.0) Tiny = 10.0;
        }

        public void Save()
        {
            Obvitix.Tools.Rhino.Store.Save(File, this);
        }

        /// <summary>Back to the default values.</summary>
        public void Reset()
        {
            // A fresh instance supplies the defaults from the property initializers, and this
            // instance is updated in place so callers holding Current see the reset.
            var d = new ScanSettings();
            Select = d.Select;
            Mark = d.Mark;
            Tiny = d.Tiny;
            Save();
        }
    }
}
