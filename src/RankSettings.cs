/*
 * Holds the rank command's options as a single instance per process, persisted under the "rank"
 * store entry. Current loads and cleans the options on first use and caches them. Clean clamps
 * each index into its name list and repairs Prefix and Gap. Reset copies every property from a new
 * instance and saves at once.
 */
namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// Rank の設定。
    /// </summary>
    public sealed class RankSettings
    {
        private const string File = "rank";

        private static RankSettings current;

        public RankSettings()
        {
            // Prefix defaults to "#", and Dots defaults to true in its initialiser. Every other
            // option starts at its type's default.
            Prefix = "#";
        }

        /// <summary>
        /// By indexes into Bys, and Order indexes into Orders, so reordering either array changes
        /// what stored values mean.
        /// </summary>
        public static readonly string[] Bys = { "Volume", "Area", "Length", "Height", "Size", "Z" };

        public static readonly string[] Orders = { "Largest", "Smallest" };

        /// <summary>並べる量 (Bys の番号)</summary>
        public int By { get; set; }

        /// <summary>0 大きい順 / 1 小さい順</summary>
        public int Order { get; set; }

        public bool Name { get; set; }

        public bool Dots { get; set; } = true;

        public string Prefix { get; set; }

        public bool Line { get; set; }

        public double Gap { get; set; }

        /// <summary>プロセスに 1 つ</summary>
        public static RankSettings Current
        {
            get
            {
                if (current != null)
                {
                    return current;
                }
                RankSettings s = Store.Load<RankSettings>(File);
                // The loaded object is cleaned before caching, so out-of-range values from the
                // store never reach callers.
                s.Clean();
                current = s;
                return s;
            }
        }

        public void Clean()
        {
            By = System.Math.Max(0, System.Math.Min(Bys.Length - 1, By));
            Order = System.Math.Max(0, System.Math.Min(Orders.Length - 1, Order));
            // A null Prefix, for example from stored data without one, goes back to "#".
            Prefix = Prefix ?? "#";
            // Gap goes through Store.Finite and is then floored at 0, so -2 becomes 0.
            Gap = System.Math.Max(0, Store.Finite(Gap));
        }

        public void Save()
        {
            Store.Save(File, this);
        }

        public void Reset()
        {
            // Values are copied onto this object rather than replacing current, so anyone holding
            // Current sees the reset, and the result is saved immediately.
            RankSettings d = new RankSettings();
            By = d.By;
            Order = d.Order;
            Dots = d.Dots;
            Name = d.Name;
            Prefix = d.Prefix;
            Line = d.Line;
            Gap = d.Gap;
            Save();
        }
    }
}
