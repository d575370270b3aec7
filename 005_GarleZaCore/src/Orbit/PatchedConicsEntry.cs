using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

/// <summary>
/// One conic in a patched-conics arc. It holds the body whose gravity governs the conic and the
/// conic's own parameters at a known moment.
/// </summary>
public sealed class PatchedConicsEntry
{
    /// <summary>
    /// Eval time at which <see cref="EntryTrueAnomalyOnTransfer"/> and
    /// <see cref="EntryPositionInParent"/> hold.
    /// </summary>
    public required double EntryEvalTime { get; init; }

    /// <summary>
    /// True anomaly, measured from this conic's own periapsis, at <see cref="EntryEvalTime"/>.
    /// </summary>
    public required double EntryTrueAnomalyOnTransfer { get; init; }

    /// <summary>
    /// Chaser's position relative to this conic's parent body's centre, at
    /// <see cref="EntryEvalTime"/>.
    /// </summary>
    public required Vec2D EntryPositionInParent { get; init; }

    /// <summary>
    /// This conic as a <see cref="KeplerianElements"/> value.
    /// </summary>
    public required KeplerianElements EntryElements { get; init; }

    /// <summary>
    /// Body whose gravity governs this conic &#8212; this entry's local frame.
    /// </summary>
    public required CelestialBody EntryPrimary { get; init; }
}
