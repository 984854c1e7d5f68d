/*
 * Holds the Hollow settings in one lazily loaded, cached instance read from the "hollow" store.
 * Loaded values are clamped before they are cached.
 */
using System;

namespace Obvitix.Tools.Rhino
{
    public sealed class HollowSettings
    {
        /// <summary>
        /// Open is an index into this array.
        /// </summary>
        public static readonly string[] Opens = { "None", "Top", "Bottom" };

        private const string File = "hollow";
        private static HollowSettings current;

        public double Wall { get; set; }

        public int Open { get; set; }

        public bool Keep { get; set; }

        public static HollowSettings Current
        {
            get
            {
                if (current != null) return current;
                HollowSettings s = Store.Load<HollowSettings>(File);
                // Wall goes through Store.Finite and is then floored at 0.
                s.Wall = Math.Max(0, Store.Finite(s.Wall));
                // Open is clamped to a valid index: 5 becomes 2 and -1 becomes 0.
                s.Open = Math.Max(0, Math.Min(Opens.Length - 1, s.Open));
                return current = s;
            }
        }

        public void Save() => Store.Save(File, this);

        /// <summary>
        /// Defaults are copied into this instance rather than replacing it, so code holding Current
        /// sees the reset values. The instance is then saved.
        /// </summary>
        public void Reset()
        {
            var fresh = new HollowSettings();
            Wall = fresh.Wall;
            Open = fresh.Open;
            Keep = fresh.Keep;
            Save();
        }
    }
}
