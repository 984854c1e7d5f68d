using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace Obvitix.Tools.Rhino
{
    /// <summary>
    /// What the last Puff run used, remembered across runs.
    /// </summary>
    public sealed class PuffSettings
    {
        private const string File = "puff";
        private static PuffSettings current;

        /// <summary>
        /// Negative pressure is allowed; the clamp is symmetric.
        /// </summary>
        public double Pressure { get; set; } = 0.5;      // clamped to ±MaxPressure
        public int Density { get; set; } = 20;         // clamped to 4..60
        public int Smooth { get; set; } = 50;          // clamped to 0..100
        public string Output { get; set; } = "mesh";   // one of Outputs
        /// <summary>The ceiling for Pressure, both ways.</summary>
        public const double MaxPressure = 3.0;

        public static PuffSettings Current
        {
            get
            {
                if (current != null) return current;
                PuffSettings s = Store.Load<PuffSettings>(File);
                // Clamped on load so a hand-edited or damaged store file cannot give out-of-range
                // values.
                s.Clamp();
                current = s;
                return s;
            }
        }

        /// <summary>Brings stored values back into range.</summary>
        public void Clamp()
        {
            // A non-finite stored pressure is passed through Store.Finite before it is clamped.
            Pressure = Math.Max(-MaxPressure, Math.Min(MaxPressure, Store.Finite(Pressure)));
            Density = Math.Max(4, Math.Min(60, Density));
            Smooth = Math.Max(0, Math.Min(100, Smooth));
            // An Output not in Outputs is replaced by Store.OneOf.
            Output = Store.OneOf(Output, Outputs);
        }

        public void Save() { Store.Save(File, this); }

        public void Reset()
        {
            PuffSettings def = new PuffSettings();
            Pressure = def.Pressure; Density = def.Density; Smooth = def.Smooth; Output = def.Output;
            Save();
        }

        /// <summary>Stored Output values and their display names.</summary>
        public static readonly string[] Outputs = { "mesh", "subd", "surface" };
        public static readonly string[] OutputNames = { "Mesh", "SubD", "Surface" };
    }
}
