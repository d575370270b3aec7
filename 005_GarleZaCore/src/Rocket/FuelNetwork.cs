/*
 * Init-only description of one fuel network: the parts it groups, its tanks and engines, total
 * fuel capacity, lowest height, and propellant family and flags.
 */
namespace GarleZa.Core.Rocket;

public sealed class FuelNetwork
{
	public string Family { get; init; } = "";

	// Fuel tag of the network, from its tanks first, then its engines.
	public string Tag { get; init; } = "LIQ";

	public required HashSet<string> PartInstanceIds { get; init; }
	public required HashSet<string> TankInstanceIds { get; init; }
	public required string[] TankIds { get; init; }
	public required HashSet<string> EngineInstanceIds { get; init; }
	public required double MaxFuelMass { get; init; }
	public required double LowestYMetres { get; init; }
	public bool IsSolid { get; init; }
	public bool IsSealed { get; init; }
	public string CustomFuelName { get; init; }

	/// <summary>
	/// A network is usable only with at least one tank, at least one engine and a positive
	/// capacity; EstimateDeltaV returns 0 for any other network.
	/// </summary>
	public bool IsUsable => TankInstanceIds.Count > 0
		&& EngineInstanceIds.Count > 0
		&& MaxFuelMass > 0d;
}
