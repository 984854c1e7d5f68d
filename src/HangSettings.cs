/*
 * Holds the hang options in a static field loaded once from the store under the name hang. Gap is
 * cleaned on load, and Reset sets both properties back to their defaults and saves.
 */
using System;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Hang の設定。
    /// </summary>
    public sealed class HangSettings
    {
        private const string File = "hang";
        private static HangSettings current;

        /// <summary>弛みの量。0 以上で、0 は弛ませない</summary>
        public double Gap { get; set; }
        public bool Cord { get; set; }

        public static HangSettings Current
        {
            get
            {
                if (current != null) return current;
                var S = Store.Load<HangSettings>(File);
                S.Clean();
                return current = S;
            }
        }

        /// <summary>
        /// A negative gap is stored as 0.
        /// </summary>
        public void Clean() => Gap = Math.Max(0, Store.Finite(Gap));

        public void Save() => Store.Save(File, this);

        public void Reset()
        {
            var d = new HangSettings();
            Gap = d.Gap;
            Cord = d.Cord;
            Save();
        }
    }
}
