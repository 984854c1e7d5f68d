using System;
using System.Text.Json;
using Rhino.Geometry;

namespace Obvitix.Kit
{
    public sealed class NoiseSpec
    {
        public string Kind { get; set; } = "perlin";
        public double Scale { get; set; }
        public int Seed { get; set; } = 1;

        public NoiseKind Get()
        {
            var i = Array.IndexOf(Noise.Keys, Kind);
            // An unknown kind falls back to Perlin.
            return i < 0 ? NoiseKind.Perlin : (NoiseKind)i;
        }
        public void Set(NoiseKind k) { Kind = Noise.Keys[(int)k]; }

        /// <summary>Make a deserialised spec usable: known kind, non-negative scale.</summary>
        public NoiseSpec Clean()
        {
            Kind = Noise.Keys[(int)Get()];
            // The negated test also catches NaN, which fails every comparison.
            if (!(Scale >= 0) || double.IsInfinity(Scale)) Scale = 0;
            return this;
        }

        /// <summary>The scale to use: <see cref="Scale"/> when set, otherwise <paramref name="unitsPerMeter"/>.</summary>
        public double ScaleFor(double unitsPerMeter) { return Scale > 0 ? Scale : unitsPerMeter; }

        public NoiseSpec Copy() { return new NoiseSpec { Kind = Kind, Scale = Scale, Seed = Seed }; }

        /// <summary>Seed as the unsigned value <see cref="SplitMix64"/> takes (sign-extended).</summary>
        public ulong SeedBits { get { unchecked { return (ulong)Seed; } } }
    }

    /// <summary>
    /// SplitMix64 random number generator.
    /// </summary>
    public sealed class SplitMix64
    {
        ulong s;
        public SplitMix64(ulong seed) { s = seed; }
        public ulong Next()
        {
            s += Noise.Gold;                           // the SplitMix64 increment
            return Noise.Mix(s);                       // the SplitMix64 finaliser
        }
        // 53 random bits, in [0, 1).
        public double Uniform() { return (Next() >> 11) * Noise.Inv53; }
        /// <summary>
        /// Range [-1, 1).
        /// </summary>
        public double Signed() { return Uniform() * 2.0 - 1.0; }
        /// <summary>
        /// The high 64 bits of a 128-bit product give a value in [0, n) without a modulo; n must be
        /// positive.
        /// </summary>
        public int Below(int n) { unchecked { ulong low; return (int)Math.BigMul(Next(), (ulong)n, out low); } }
    }
}
