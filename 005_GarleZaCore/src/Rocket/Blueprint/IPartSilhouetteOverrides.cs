using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// Hand corrections to a part's collision footprint — the silhouette the hull
/// mask cuts and snaps against. The derived footprint is an approximation of
/// the rendered art; any part whose approximation is wrong can record its
/// correct outline here and nothing else changes.
///
/// A correction is recorded per part kind, keyed by catalog id, and tagged with
/// the footprint version it was measured against.
/// </summary>
public interface IPartSilhouetteOverrides
{
    /// <summary>
    /// The algorithm version every recorded outline conforms to.
    /// </summary>
    int Version { get; }

    /// <summary>
    /// The recorded collision outline, centred on the part's origin and oriented
    /// to its rendered (up-facing) angle. Null when the part has no recorded correction.
    /// </summary>
    IReadOnlyList<Vec2D>? TryGet(string catalogId);

    /// <summary>Keyed by the part's catalog id.</summary>
    IReadOnlyList<Vec2D>? TryGet(PartDef definition) => TryGet(definition.Id);
}
