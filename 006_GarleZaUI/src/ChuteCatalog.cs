using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

/// <summary>
/// The chute family that the builder's launch checks name, read from the part catalogue.
/// </summary>
internal static class ChuteCatalog
{
    /// <summary>The catalogue id of the chute family, the first part whose definition carries a
    /// parachute canopy (the stock <c>parachute</c>), or null when none does. The no-engine check
    /// lets a craft carrying two of them go without an engine.</summary>
    public static string? WingSection16m => PartCatalog.All.FirstOrDefault(def => def.Parachute is not null)?.Id;
}
