/*
 * Persists Shuffle's seed under the name "shuffle" through Store, loading it on first access to
 * Current and caching it in a static field; a negative stored seed is clamped to 0.
 */
using System;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Shuffle の設定。永続化される。
    /// </summary>
    public sealed class ShuffleSettings
    {
        /// <summary>ファイル名。</summary>
        const string File = "shuffle";

        static ShuffleSettings current;

        public int FixedSeed { get; set; }

        public static ShuffleSettings Current
        {
            get
            {
                if (current != null) return current;
                var s = Store.Load<ShuffleSettings>(File);
                s.FixedSeed = Math.Max(0, s.FixedSeed);
                return current = s;
            }
        }

        public void Save() { Store.Save(File, this); }

        /// <summary>既定値に戻す。</summary>
        public void Reset()
        {
            var d = new ShuffleSettings();
            // Defaults are copied onto this instance rather than replacing it, so existing
            // references to it see the reset.
            FixedSeed = d.FixedSeed;
            Save();
        }
    }
}
