/*
 * Enumerates nine noise kinds: colored ones plus Perlin, Fbm, Worley and Poisson.
 */
namespace Obvitix.Kit;

public enum NoiseKind { White, Pink, Brown, Blue, Violet, Perlin, Fbm, Worley, Poisson }
