using System;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// One searchable target in the galactic index. Follow picks it up through
/// whichever <see cref="FollowTargets"/> route owns its kind; typing one
/// into the address bar navigates to its galactic position.
/// <see cref="Key"/> and <see cref="Words"/> are the pre-folded
/// search form, built once in <see cref="GalacticIndex"/> so every keystroke
/// search is a compare, never a fold.
/// </summary>
public sealed record GalacticIndexEntry(
    string Name,
    string Detail,
    GalacticIndexKind Kind,
    string TargetId,
    Vec2D PositionLightYears,
    float Priority)
{
    /// <summary>
    /// For <see cref="GalacticIndexKind.Body"/>: the body's own id, distinct from the
    /// target a teleport must keep. Null when not set.
    /// </summary>
    public string BodyId { get; init; }

    /// <summary>
    /// Filled in only by GalacticIndex. Defaults to empty rather than null, so an entry built
    /// anywhere else carries an empty search key.
    /// </summary>
    internal string Key { get; init; } = "";

    /// <summary>
    /// Empty by default. Record equality compares this array by reference, not by contents.
    /// </summary>
    internal string[] Words { get; init; } = Array.Empty<string>();
}
