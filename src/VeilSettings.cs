using System;

namespace Obvitix.Tools.Rhino
{
    /// A Veil's options, shared by every open Veil panel and persisted in the settings store.
    public sealed class VeilSettings
    {
        const string File = "veil";

        private static VeilSettings current;

        /// Every open Veil panel shares these.
        /// <returns>The shared options, loaded on first use.</returns>
        public static VeilSettings Current
        {
            get
            {
                // The options are loaded and clamped only once; later calls return the same shared
                // instance.
                if (current != null) return current;
                var s = Store.Load<VeilSettings>(File);
                s.Clamp();
                return (current = s);
            }
        }

        public double Spacing { get; set; }

        /// Drape options with their defaults: Stiffness the spring reaction, KeepHoles the interior-holes toggle.
        public double Stiffness { get; set; } = 1;
        public bool KeepHoles { get; set; } = true;
        public string Output { get; set; } = Outputs[0];
        public bool Mark { get; set; } = true;
        /// Whether the source objects are deleted.
        public bool DeleteOriginals { get; set; }

        /// Display names for `Outputs`, in the same order.
        public static readonly string[] OutputNames = { "Surface", "Mesh" };

        /// The Output tokens.
        public static readonly string[] Outputs = { "surface", "mesh" };

        /// Writes the options to the veil store file.
        public void Save()
        {
            Store.Save(File, this);
        }

        /// Repair every field from a missing or hand-edited store file.
        public void Clamp()
        {
            // Non-finite values are passed through Store.Finite and negatives become 0.
            Spacing = Math.Max(0, Store.Finite(Spacing)); // 0 means no hint
            // Stiffness is kept between 0.01 and 100.
            Stiffness = Math.Max(0.01, Math.Min(100, Store.Finite(Stiffness)));
            if (Stiffness <= 0) Stiffness = 1.0;
            // Output is passed through Store.OneOf with the known tokens.
            Output = Store.OneOf(Output, Outputs);
        }

        /// Back to the documented defaults, saved.
        public void Reset()
        {
            // A fresh instance carries the declared defaults, so Stiffness returns to 1, KeepHoles
            // to true and Output to the first token.
            var d = new VeilSettings(); // the declared defaults, not fresh zeros
            Spacing = d.Spacing; Stiffness = d.Stiffness; KeepHoles = d.KeepHoles;
            Output = d.Output;
            DeleteOriginals = d.DeleteOriginals; Mark = d.Mark;
            Save();
        }
    }
}
