using System;

namespace Obvitix.Tools.Rhino {
    // Leak's one number. Document units; zero means "Auto": 10 * the document's
    // model absolute tolerance. A saved value survives across documents and restarts.
    public sealed class LeakSettings {
        const string File = "leak";
        static LeakSettings current;

        public double Gap { get; set; }

        // The saved value or, first time, the default; cached after that, and kept clean
        // on the way out so a stray negative in an old file never reaches a run.
        public static LeakSettings Current {
            get {
                if (current != null) return current;
                var s = Store.Load<LeakSettings>(File);
                // A negative loaded value becomes 0, which means Auto.
                s.Gap = Math.Max(0, Store.Finite(s.Gap));
                return current = s;
            }
        }

        public void Save() { Store.Save(File, this); }
        /// <summary>
        /// Reset writes the defaults to the store immediately.
        /// </summary>
        public void Reset() { var fresh = new LeakSettings(); Gap = fresh.Gap; Save(); }
    }
}
