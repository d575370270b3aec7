using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// This enum is shared by RailsHazardAlert and RailsHazardPoint, so adding a member affects both.
/// </summary>
public enum RailsHazardKind
{
	Collision,
	Impact,
	Atmosphere,
	SphereOfInfluence,
	RootFinder,
}

public sealed class RailsHazardAlert
{
	public required string VesselId { get; init; }
	public required string VesselName { get; init; }
	public required string BodyName { get; init; }
	public required RailsHazardKind Kind { get; init; }
}

/// <summary>
/// An alert point within a segment. <see cref="PrimaryRelPos"/> is the vessel's
/// position relative to the primary body named by <see cref="PrimaryBodyId"/>.
/// </summary>
public sealed class RailsHazardPoint
{
	public required double EvalTime { get; init; }
	public required Vec2D PrimaryRelPos { get; init; }
	public required string PrimaryBodyId { get; init; }
	public required RailsHazardKind Kind { get; init; }
}
