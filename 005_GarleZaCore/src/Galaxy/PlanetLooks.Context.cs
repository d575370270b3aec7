using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Rolls planet appearance from seed and archetype.
/// </summary>
internal static partial class PlanetLooks
{
    /// <summary>
    /// The ground's own random stream, salted from the seed and moved past its first three draws when it is made.
    /// </summary>
    private sealed class GroundDraws
    {
        private readonly ProceduralStarSystemGenerator.StableRandom _random;

        public GroundDraws(ulong seed)
        {
            // Salting keeps the ground stream apart from the look stream built from the same seed,
            // while the same seed still yields the same ground draws.
            _random = new ProceduralStarSystemGenerator.StableRandom(seed ^ GroundSalt);
            // Every ground stream starts at its fourth draw, so changing this count shifts every
            // ground value and changes the ground of every existing world.
            Skip(3);
        }

        /// <summary>
        /// Throws away <paramref name="draws"/> values from the ground stream.
        /// </summary>
        /// <param name="draws">The draws to throw away.</param>
        public void Skip(int draws)
        {
            // A zero or negative count skips nothing.
            for (int skipped = 0; skipped < draws; skipped++)
            {
                _random.NextDouble();
            }
        }

        public double Next() => _random.NextDouble();

        public double Between(double a, double b) => GenMath.Lerp(a, b, _random.NextDouble());
    }

    /// <summary>
    /// Everything one body's look roll reads: the body and its archetype, bulk density, equilibrium and host temperatures,
    /// the seed, the rolls, the look and ground random streams, the disc, the rings and any authored moon, air or liquid facts.
    /// </summary>
    private sealed record Context(BodyDef Planet, PlanetArchetype Archetype, double BulkDensity, double EquilibriumK, ulong Seed, Rolls Rolls,
        ProceduralStarSystemGenerator.StableRandom Look, uint Disc, BodyRings Rings, double HostTemperatureK, GroundDraws Ground, MoonDress? Moon = null,
        AtmosphereDef? AuthoredAir = null, AuthoredLiquid Liquid = AuthoredLiquid.Default)
    {
        /// <summary>
        /// Each call consumes one draw from Look, never from Ground, so reordering or adding calls
        /// changes every later look value for a seed.
        /// </summary>
        public double Next() => Look.NextDouble();
        public double Between(double a, double b) => GenMath.Lerp(a, b, Look.NextDouble());
    }

    /// <summary>
    /// An air roll: the chance of air, and the bands its density and scale height are drawn from.
    /// </summary>
    private readonly record struct AirRecipe(double Chance, double DensityMin, double DensityMax, double ScaleHeightMin, double ScaleHeightMax);

    /// <summary>
    /// A moon's authored surface facts: its air, its plumes and whether it is forested.
    /// </summary>
    internal sealed record MoonDress(AtmosphereDef? Air = null, Bodies.BodySurfacePlumes? Plumes = null, bool Forested = false);

    /// <summary>
    /// One gas body's look: its palette and its cloud and storm parameters.
    /// </summary>
    /// <param name="Zone">Low-latitude cloud colour.</param>
    /// <param name="Belt">Mid-latitude cloud colour.</param>
    /// <param name="Accent">Accent colour.</param>
    /// <param name="Colors">Colour stops.</param>
    /// <param name="Bands">Latitude cloud bands.</param>
    /// <param name="Storms">Storm strength.</param>
    /// <param name="Turbulence">Turbulence strength.</param>
    /// <param name="Vortex">Vortex strength.</param>
    private record struct GasLook(
        uint Zone,
        uint Belt,
        uint Accent,
        uint[] Colors,
        double Bands,
        double Storms,
        double Turbulence,
        double Vortex)
    {
        /// <summary>
        /// Clouds stays 0.0 unless set with an initializer, because the positional constructor does
        /// not take it.
        /// </summary>
        public double Clouds { get; init; } = 0.0;
    }
}
