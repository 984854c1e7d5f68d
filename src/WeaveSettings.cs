/*
 * Holds the weave tool's settings as one shared instance loaded on first use from the store file
 * named by File. Clean brings values into range on load, Save writes them back, and Reset restores
 * defaults in place.
 */
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Obvitix.Kit;

namespace Obvitix.Tools.Rhino
{
    public sealed class WeaveSettings
    {
        const string File = "weave";
        static WeaveSettings current;

        public static WeaveSettings Current
        {
            get
            {
                // The first access loads and cleans; later calls return the same instance.
                if (current != null) return current;
                var s = Store.Load<WeaveSettings>(File);
                s.Clean(); current = s;
                return s;
            }
        }

        public double Height { get; set; } = 50;

        public double Radius { get; set; }

        public static readonly string[] Outputs = { "Polyline", "Curve" };

        public int Output { get; set; }

        public void Clean()
        {
            // Negative values turn positive, so a Height of −20 becomes 20.
            Height = System.Math.Abs(Store.Finite(Height));
            Radius = System.Math.Abs(Store.Finite(Radius));
            // Output is clamped to a valid Outputs index, 0 or 1.
            Output = System.Math.Max(0, System.Math.Min(Outputs.Length - 1, Output));
        }

        public void Save() { Store.Save(File, this); }

        public void Reset()
        {
            var d = new WeaveSettings();
            // Defaults are copied into this instance rather than replacing it, so holders of
            // Current see them, and the result is saved at once.
            Height = d.Height; Radius = d.Radius; Output = d.Output;
            Save();
        }
    }
}
