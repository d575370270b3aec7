using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// A destination a vessel can be teleported to.
/// It is a body's surface, optionally one structure or an explicit angle on it, or an orbit around the body.
/// </summary>
public sealed record TeleportDestination(
    string BodyId,
    string? StructureId = null,
    OrbitSpawn? Orbit = null,
    double? SurfaceAngleRad = null)
{
    /// <summary>
    /// Without a structure id, the destination is just the body's surface.
    /// </summary>
    public static TeleportDestination Surface(string bodyId, string? structureId = null) =>
        new(bodyId, structureId);

    /// <summary>Anchors directly to an explicit surface angle.</summary>
    public static TeleportDestination SurfaceAt(string bodyId, double angleRad) =>
        new(bodyId, null, null, angleRad);

    /// <summary>
    /// An orbit destination never carries a structure or surface angle.
    /// </summary>
    public static TeleportDestination InOrbit(string bodyId, OrbitSpawn orbit) =>
        new(bodyId, null, orbit);

    /// <summary>
    /// Any destination with a null Orbit is a surface one, whether or not it names a structure or
    /// angle.
    /// </summary>
    public bool IsOrbit => Orbit is not null;
}
