namespace GarleZa.Core.Galaxy;

internal static partial class PlanetLooks
{
    /// <summary>
    /// A planet's look rolls, drawn in a fixed order from one stream.
    /// </summary>
    internal readonly record struct Rolls(double Air, double AirDensity, double AirScale, double AirTop, double Amplitude, int Frequency)
    {
        /// <summary>
        /// Six rolls plus one discarded NextInt(4), always seven draws in argument order. Changing
        /// the count or order shifts every seed.
        /// </summary>
        public static Rolls Draw(ProceduralStarSystemGenerator.StableRandom random)
        {
            var rolls = new Rolls(random.NextDouble(), random.NextDouble(), random.NextDouble(), random.NextDouble(), random.NextDouble(), random.NextInt(5));
            random.NextInt(4);
            return rolls;
        }
    }
}
