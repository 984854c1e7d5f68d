/*
 * Holds the stored values for axis marks. They are loaded lazily from their file once and then
 * shared as the single Current instance, which the command and the page both read and write. Clean
 * forces Extend and Unit to non-negative values and clamps Dash to a valid index into Dashes.
 */
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;

namespace Obvitix.Tools.Rhino
{
    /// <summary>通り芯用の保存値</summary>
    public sealed class MarkAxisSettings : MarkSettings
    {
        private static MarkAxisSettings current;

        public double Extend { get; set; }
        /// <summary>
        /// The default of 1 selects Chain.
        /// </summary>
        public int Dash { get; set; } = 1;
        public double Unit { get; set; }

        public static readonly string[] Dashes = { "Solid", "Chain", "Dashed" };
        private static readonly string File = MarkKit.File("MarkAxis");
        public static MarkAxisSettings Current
        {
            get
            {
                // Once cached, the same object is returned and is never reloaded, so any edit made
                // through it is seen everywhere.
                if (current != null) return current;
                var loaded = Store.Load<MarkAxisSettings>(File);
                // Cleaning before caching keeps an edited file from giving an out-of-range Dash,
                // which would index past the Patterns array.
                loaded.Clean();
                current = loaded;
                return loaded;
            }
        }

        public override void Clean()
        {
            base.Clean();
            Extend = System.Math.Abs(Store.Finite(Extend));
            // Example: a Dash of 7 becomes 2, and a Dash of -3 becomes 0.
            Dash = System.Math.Max(0, System.Math.Min(Dashes.Length - 1, Dash));
            Unit = System.Math.Abs(Store.Finite(Unit));
        }

        public override void Save() { Store.Save(File, this); }

        public override void Reset()
        {
            var init = new MarkAxisSettings();
            CopyShared(init);
            // The defaults restored here are Extend 0, Dash 1 and Unit 0, and they are saved at
            // once.
            Extend = init.Extend; Dash = init.Dash; Unit = init.Unit;
            Save();
        }
    }
}
