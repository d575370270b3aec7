using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// A connected cluster of vessels between systems. Its centre is exact metadata plus explicit proper
/// velocity; members remain exact in their local frame and keep that frame while the cluster is moving.
/// </summary>
public sealed class DormantFormation
{
    public required string Id { get; init; }
    public required List<Vessel> Vessels { get; init; }

    /// <summary>
    /// The ropes that hold this formation together, carried with the ships while they are dormant.
    /// </summary>
    public List<RopePair> RopePairs { get; init; } = new();

    // Exact metadata. The systems under this cluster are frozen, so no member is re-derived to match these.
    public required PreciseVec2 OriginLightYears { get; set; }
    /// <summary>
    /// This is fixed for the formation's life, and CoordinateVelocity is derived from it on every
    /// read.
    /// </summary>
    public required Vec2D ProperVelocity { get; init; }
    public required PreciseTime Epoch { get; set; }

    // Local ship timelines last matched the caller's universe clock here.
    public required PreciseTime StoredAt { get; init; }
    public required PreciseTime StoredAtUniverseOffset { get; init; }

    // The system the group departed from, and whether it has left that system's boundary.
    public required string DepartedSystemId { get; init; }
    public bool HasClearedDepartureBoundary { get; set; }

    // A captured departure's crossing. Its universe-time Epoch is adjusted during advancement; its ship-time
    // measurement is not.
    public double CrossingShipSeconds { get; init; }
    public PreciseTime CrossingUniverseStart { get; init; }

    // A destination arrival that has not completed yet. While set, the cluster's motion stops at this time.
    // The checked range keeps arrival checks bounded during repeated advancement.
    public PreciseTime? StopAt { get; set; }
    public PreciseTime ArrivalCheckedUntil { get; set; }
    internal InterstellarVesselState? ArrivalProbe { get; set; }

    /// <summary>Coordinate velocity of the cluster centre, derived from its proper velocity.</summary>
    public Vec2D CoordinateVelocity => RelativisticMotion.CoordinateVelocity(ProperVelocity);

    // ---- Maintained projections: derived, and adding no save field. -------------------------------------

    /// <summary>The centre's position at an arbitrary universe time, clamped to the stop. Not
    /// written back, so the stored metadata is untouched and reproducible.</summary>
    public PreciseVec2 OriginAt(PreciseTime universeTime)
    {
        // Motion stops at StopAt. With Epoch at 0, StopAt at 100 s and a query at 500 s, only 100
        // s of drift is applied. A time at or before Epoch returns the stored origin, never an
        // earlier position.
        var seconds = Clamped(universeTime).Minus(Epoch);

        // The constant scales the product into the light-year units of OriginLightYears; MemberAt
        // uses the same scale for local offsets.
        return seconds <= 0
            ? OriginLightYears
            : OriginLightYears.Add(CoordinateVelocity * (seconds / 9.4607304725808e+15));
    }

    /// <summary>Moves the centre metadata forward to the given universe time, clamped to the stop.</summary>
    public void AdvanceTo(PreciseTime universeTime)
    {
        var date = Clamped(universeTime);

        // The centre never moves back. A time at or before Epoch, or any time once the centre
        // already sits at the stop, leaves it unchanged.
        if (date.Minus(Epoch) <= 0)
        {
            return;
        }

        // The origin must be computed before Epoch moves, because OriginAt measures from the
        // current Epoch. In the other order, zero motion would be applied.
        OriginLightYears = OriginAt(date);
        Epoch = date;
    }

    private PreciseTime Clamped(PreciseTime universeTime)
    {
        // Only a stop earlier than the requested time clamps it; a later stop has no effect yet.
        if (StopAt is { } stop && stop.Minus(universeTime) < 0)
        {
            return stop;
        }

        return universeTime;
    }

    /// <summary>A member's exact interstellar position at an arbitrary universe time.</summary>
    public PreciseVec2 MemberAt(Vessel member, PreciseTime universeTime) =>
        OriginAt(universeTime).Add(InterstellarFrame.LocalOffset(member.State.Position) / 9.4607304725808e+15);

    /// <summary>Whether a vessel belongs to this cluster.</summary>
    public bool Contains(string vesselId) => Vessels.Any(vessel => vessel.Id == vesselId);

    /// <summary>The member with this id, or <c>null</c>.</summary>
    public Vessel? ById(string vesselId) => Vessels.FirstOrDefault(vessel => vessel.Id == vesselId);

    /// <summary>A copy with its own vessel and rope lists, so advancing a copy never moves the original's centre.</summary>
    public DormantFormation Snapshot() => new()
    {
        Id = Id,
        Vessels = new List<Vessel>(Vessels),
        RopePairs = new List<RopePair>(RopePairs),
        OriginLightYears = OriginLightYears,
        ProperVelocity = ProperVelocity,
        Epoch = Epoch,
        StoredAt = StoredAt,
        StoredAtUniverseOffset = StoredAtUniverseOffset,
        DepartedSystemId = DepartedSystemId,
        HasClearedDepartureBoundary = HasClearedDepartureBoundary,
        CrossingShipSeconds = CrossingShipSeconds,
        CrossingUniverseStart = CrossingUniverseStart,
        StopAt = StopAt,
        ArrivalCheckedUntil = ArrivalCheckedUntil,
    };
}
