namespace GarleZa.Core.Sim;

/// <summary>
/// One flag planted on a body, placed by its surface angle with an optional
/// anchor height.
/// </summary>
public sealed class PlantedFlag
{
    /// <summary>
    /// Text fields default to empty strings rather than null; the anchor height and decal use null
    /// when absent.
    /// </summary>
    public string Id { get; init; } = "";
    public string BodyId { get; init; } = "";
    public string Name { get; init; } = "";
    public string PlantedByName { get; init; } = "";
    public string PlantedByCrewMemberId { get; init; } = "";
    public double SurfaceAngle { get; init; }
    public double? AnchorHeightMetres { get; init; }
    public double PlantedAtSimTime { get; init; }
    public string? FlagDecalId { get; init; }
}
