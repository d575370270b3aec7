/*
 * Immutable accretion disk settings: donor id, outer radius in metres, and an optional nova.
 */
namespace GarleZa.Core.Bodies;

public sealed record AccretionDiskDef
{
    public string DonorId { get; init; } = "";

    public double OuterRadiusMetres { get; init; }

    /// <summary>
    /// Null when the disk has no nova.
    /// </summary>
    public NovaDef? Nova { get; init; }
}
