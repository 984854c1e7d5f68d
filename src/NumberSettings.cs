/*
 * Holds the numbering options as one lazily loaded, cached instance stored under the name in File,
 * and builds each label from them.
 */
using System;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    // Number: the counting order, where counting starts, and what each label reads.
    public sealed class NumberSettings
    {
        private const string File = "number";
        private static NumberSettings current;
        public static readonly string[] Orders = { "Rows", "X", "Y", "Picked" };
        public int Order { get; set; } = 0;
        public int Start { get; set; } = 1;
        public int Digits { get; set; } = 0;
        public string Prefix { get; set; } = "";
        public bool Dots { get; set; } = true;

        public static NumberSettings Current
        {
            get
            {
                // The first access loads the stored copy, cleans it and caches it, and later reads
                // return that same object.
                if (current != null) return current;
                var s = Store.Load<NumberSettings>(File);
                s.Clean();
                current = s;
                return s;
            }
        }

        public void Clean()
        {
            // Order indexes Orders, so it is clamped to 0..3. Digits caps the zero padding that
            // Label applies.
            Order = Math.Max(0, Math.Min(Orders.Length - 1, Order));
            Digits = Math.Max(0, Math.Min(6, Digits));
            Start = Math.Max(-999999, Math.Min(999999, Start));
            Prefix = Prefix ?? "";
        }
        public void Save() { Store.Save(File, this); }
        /// <summary>
        /// Reset copies the defaults of a fresh instance into this one and saves, so the cached
        /// Current object stays the same.
        /// </summary>
        public void Reset() { var d = new NumberSettings(); Order = d.Order; Start = d.Start; Digits = d.Digits; Prefix = d.Prefix; Dots = d.Dots; Save(); }
        /// <summary>
        /// For example, Prefix "P" with Digits 3 gives "P007" for 7. Negative numbers are not
        /// padded, so -7 gives "P-7".
        /// </summary>
        public string Label(int k) { return Prefix + (Digits > 0 && k >= 0 ? k.ToString().PadLeft(Digits, '0') : k.ToString()); }
    }
}
