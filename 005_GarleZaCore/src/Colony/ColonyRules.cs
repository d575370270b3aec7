using global::GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Colony;

/// <summary>
/// The data-driven constants of the colony economy. Mineable richness is the global
/// lever of matter per body; extraction yield and processing speed are the drill's and
/// refinery's own stats.
/// </summary>
public static class ColonyRules
{
	/// <summary>Material kilograms per unit of a body's mineable richness (the global rate
	/// lever for minerals: richness*2000 kg in).</summary>
	public const double MaterialKgPerRichness = 2000.0;

	/// <summary>Fuel kilograms per unit of a body's mineable fuel richness: a volatile vein
	/// is far richer than a mineral one, so fuel is mined at its own rate (richness*15000 kg in).</summary>
	public const double FuelKgPerRichness = 15000.0;

	/// <summary>The mineable-kilograms-per-richness rate for a resource kind.</summary>
	public static double KgPerRichness(ResourceKind kind) =>
		kind == ResourceKind.Fuel ? FuelKgPerRichness : MaterialKgPerRichness;

	/// <summary>Scale of a telescope's discovery chance.</summary>
	public const double TelescopeChanceScale = 0.055;

	/// <summary>How many target radii away a telescope sighting still resolves.</summary>
	public const double TelescopeResolveRadii = 250.0;

	/// <summary>Absolute near-field floor (meters) for a telescope sighting to resolve.</summary>
	public const double TelescopeResolveFloorMeters = 1.0e8;

	/// <summary>Metres of reach over which a landed vehicle stands in for a parts
	/// source while crafting. Not the EVA arm's adjacency: supply range.</summary>
	public const double WeldSupplyRangeMeters = 250.0;

	/// <summary>Metres of reach over which a pad draws supplies.</summary>
	public const double PadSupplyRangeMeters = 2000.0;

	/// <summary>Within this many meters of a body's surface the crew counts as near the surface.</summary>
	public const double NearSurfaceMeters = 5000.0;

	/// <summary>Per-plan cap on the parts one weld may commit: apply simulates
	/// the staged picture before committing any of them, and the cap bounds
	/// that work so a scripted client cannot make a single message expensive.</summary>
	public const int MaxWeldPlanParts = 16;

	/// <summary>The default home body id.</summary>
	public const string DefaultHomeBodyId = "earth";
}
