/*
 * Keeps the Rib settings under the store name "rib". Current loads them once, cleans them and
 * caches the result. Clean clamps the values, Save writes the object back, and Reset copies a
 * fresh instance's values and saves.
 */
namespace Obvitix.Tools.Rhino
{
    public sealed class RibSettings
    {
        private const string File = "rib";

        public static readonly string[] AxesNames = { "XY", "XZ", "YZ" };
        public static readonly string[] Outputs = { "Solid", "Flat", "Both" };

        private static RibSettings current;

        public int Axes { get; set; }
        public double Spacing { get; set; }
        public double Thickness { get; set; }
        public double Clearance { get; set; }
        public int Output { get; set; }

        public static RibSettings Current
        {
            get
            {
                if (current != null) return current;
                var loaded = Store.Load<RibSettings>(File);
                loaded.Clean();
                return current = loaded;
            }
        }

        public void Clean()
        {
            // Axes and Output are indexes into AxesNames and Outputs, so both are clamped to 0–2.
            Axes = System.Math.Max(0, System.Math.Min(2, Axes));
            Output = System.Math.Max(0, System.Math.Min(2, Output));
            // Each length goes through Store.Finite and is then floored at zero.
            Spacing = System.Math.Max(0, Store.Finite(Spacing));
            Thickness = System.Math.Max(0, Store.Finite(Thickness));
            Clearance = System.Math.Max(0, Store.Finite(Clearance));
        }

        public void Save()
        {
            Store.Save(File, this);
        }

        public void Reset()
        {
            // The properties have no initializers, so the defaults are all zero, which Clean would
            // keep.
            var d = new RibSettings();
            Axes = d.Axes;
            Spacing = d.Spacing;
            Thickness = d.Thickness;
            Clearance = d.Clearance;
            Output = d.Output;
            Save();
        }
    }
}
