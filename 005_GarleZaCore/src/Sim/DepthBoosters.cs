using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>One placed depth-mount booster: its part ids, the separator ids,
/// the core it hangs off, its position, and whether it is welded into that
/// core.</summary>
public sealed record DepthBooster(
    IReadOnlyList<string> PartIds,
    IReadOnlyList<string> SeparatorIds,
    string CoreId,
    DepthPosition Position,
    bool WeldedIntoCore);

/// <summary>Outcome of a depth mount: the resulting parts, the mounted ids,
/// the copies, and the refusal reason when it was refused.</summary>
public sealed record DepthMountResult(
    IReadOnlyList<GridPart> Parts,
    IReadOnlyList<string> MountedIds,
    IReadOnlyList<IReadOnlyDictionary<string, string>> Copies,
    DepthMountRefusal? Refusal)
{
    /// <summary>
    /// A refusal carries null parts and empty id and copy lists.
    /// </summary>
    internal static DepthMountResult Refused(DepthMountRefusal reason) => new(
        null, Array.Empty<string>(), Array.Empty<IReadOnlyDictionary<string, string>>(), reason);
}
