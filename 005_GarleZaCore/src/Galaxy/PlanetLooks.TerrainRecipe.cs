namespace GarleZa.Core.Galaxy;

internal static partial class PlanetLooks
{
    /// <summary>
    /// Ranges an archetype's terrain is drawn from.
    /// </summary>
    private readonly partial record struct TerrainRecipe(
        double AmplitudeMin,
        double AmplitudeMax,
        int FrequencyBase,
        double RidgeMin,
        double RidgeMax,
        double SharpnessMin,
        double SharpnessMax,
        double WarpMin,
        double WarpMax,
        double LacunarityMin,
        double LacunarityMax);
}
