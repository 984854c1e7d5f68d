/*
 * Holds which side of the plane Shave keeps. Current loads it once from the "shave" store, clamps
 * it, and caches it in a static for later calls.
 */
namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Which side of the plane Shave keeps.
    /// </summary>
    public sealed class ShaveSettings
    {
        public int Side { get; set; }            // 0 = above, 1 = below

        public static readonly string[] Sides = { "Above", "Below" };

        const string File = "shave";
        static ShaveSettings current;
        public static ShaveSettings Current
        {
            get
            {
                if (current != null) return current;
                var s = Store.Load<ShaveSettings>(File); s.Clean();
                current = s;
                return s;
            }
        }

        /// <summary>
        /// Forces Side into 0 to 1, so 5 becomes 1 and -2 becomes 0.
        /// </summary>
        public void Clean() => Side = System.Math.Max(0, System.Math.Min(Sides.Length - 1, Side));

        public void Save()  => Store.Save(File, this);

        public void Reset()
        {
            // A fresh instance's Side is 0, which means Above.
            Side = new ShaveSettings().Side;
            Save();
        }
    }
}
