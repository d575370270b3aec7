using GarleZa.Core.Sim;

namespace GarleZa.Core.Missions;

/// <summary>Complete when a stage separator is fired.</summary>
public sealed class FireSeparatorObjective : EventObjective
{
    /// <summary>When set, only a fire of this specific separator part counts.</summary>
    public string? SeparatorInstanceId { get; init; }

    public override Type EventType => typeof(StageSeparatedEvent);

    /// <summary>
    /// Without a separator id, any separator firing matches.
    /// </summary>
    public override bool Matches(SimEvent e)
        => e is StageSeparatedEvent separation
           && (SeparatorInstanceId is null || separation.SeparatorInstanceId == SeparatorInstanceId);

    public override string Describe() => Loc.T("Fire a stage separator");
}

/// <summary>Complete when two vessels dock (mission-designer building block).</summary>
public sealed class DockObjective : EventObjective
{
    public override Type EventType => typeof(DockedEvent);

    public override string Describe() => Loc.T("Dock with another vessel");
}

/// <summary>
/// Complete when a docked vessel is undocked again (mission-designer
/// building block).
/// </summary>
public sealed class UndockObjective : EventObjective
{
    public override Type EventType => typeof(UndockedEvent);

    /// <summary>
    /// Off so an undock counts even when it is not reported for the active vessel.
    /// </summary>
    public override bool RequiresActiveVessel => false;

    public override string Describe() => Loc.T("Undock the refueled transfer ship");
}

/// <summary>
/// Requires that one dock actually joined vessels launched on distinct flights,
/// optionally while the merged vessel is in a qualifying elliptic orbit.
/// </summary>
public sealed class DockSeparateLaunchesObjective : EventObjective
{
    /// <summary>When set, the host vessel must orbit this body on an elliptic
    /// orbit whose periapsis clears the body's surface.</summary>
    public string? BodyId { get; init; }

    public override Type EventType => typeof(DockedEvent);

    /// <summary>
    /// Event-only check: the dock must join distinct launches. The world-aware overload below adds
    /// the orbit requirement when BodyId is set.
    /// </summary>
    public override bool Matches(SimEvent e)
        => e is DockedEvent docked && docked.JoinedDistinctLaunches;

    public override bool Matches(SimEvent e, WorldState world)
    {
        if (!Matches(e)) return false;
        if (BodyId is null) return true;
        // Always a DockedEvent once Matches(e) passed. This line only binds the typed variable.
        if (e is not DockedEvent docked) return false;
        var vessel = world.ById(docked.HostVesselId);
        // Fails when the host vessel is gone from the world or orbits a different body.
        if (vessel is null || vessel.PrimaryBody.Id != BodyId) return false;
        var conic = Orbit.VesselConicCache.Read(vessel, world.EffectiveMu(vessel.PrimaryBody));
        // Needs a cached conic that is elliptic, with a periapsis above the body's maximum contact
        // radius. An orbit that reaches the highest terrain does not count.
        return conic is not null
            && conic.IsElliptic
            && conic.PeriapsisRadius > vessel.PrimaryBody.MaxContactRadius;
    }

    public override string Describe() => BodyId is null
        ? Loc.T("Dock vessels launched on separate flights")
        : Loc.F("Dock vessels launched on separate flights in {0} orbit", MissionObjectiveText.BodyLabel(BodyId));
}

/// <summary>
/// Completes when another vessel has been released from this vessel's cargo
/// bay — the building block for "release the payload" objectives.
/// </summary>
public sealed class CargoPayloadReleasedObjective : EventObjective
{
    public override Type EventType => typeof(CargoReleasedEvent);

    /// <summary>
    /// A release whose payload id equals its origin id does not count.
    /// </summary>
    public override bool Matches(SimEvent e)
        => e is CargoReleasedEvent release && release.PayloadVesselId != release.OriginVesselId;

    public override string Describe() => Loc.T("Open the cargo bay and release its payload");
}

/// <summary>
/// Completes when the player's vessel crosses into <see cref="BodyId"/>'s
/// atmosphere, or any atmosphere when no body is named.
/// </summary>
public sealed class AtmosphereEntryObjective : EventObjective
{
    public string? BodyId { get; init; }

    public override Type EventType => typeof(AtmosphereEnteredEvent);

    public override bool Matches(SimEvent e)
    {
        if (e is not AtmosphereEnteredEvent entered) return false;
        // Body ids are compared with exact, case-sensitive string equality.
        return BodyId is null || entered.BodyId == BodyId;
    }

    public override string Describe() => BodyId is null
        ? Loc.T("Enter an atmosphere")
        : Loc.F("Enter the atmosphere of {0}", MissionObjectiveText.BodyLabel(BodyId));
}

/// <summary>
/// Completes when the active vessel's signal is lost to overheating inside
/// <see cref="BodyId"/>'s atmosphere.
///
/// Accepts the body's display name as well as its id, because
/// <see cref="OverheatInAtmosphere.BodyName"/> may carry the display name.
/// </summary>
public sealed class BurnUpInAtmosphereObjective : EventObjective
{
    public required string BodyId { get; init; }

    public override Type EventType => typeof(VesselSignalLostEvent);

    public override bool Matches(SimEvent e)
    {
        // Only the loss of the vessel that was active counts, and only when the cause is
        // overheating in an atmosphere.
        if (e is not VesselSignalLostEvent { WasActive: true } lost) return false;
        if (lost.Cause is not OverheatInAtmosphere overheat) return false;
        // Matches the id or its English name, ignoring case. BodyId "moon" accepts "moon", "MOON"
        // or "the Moon".
        return string.Equals(overheat.BodyName, BodyId, StringComparison.OrdinalIgnoreCase)
               || string.Equals(overheat.BodyName, MissionObjectiveText.HumanBodyName(BodyId), StringComparison.OrdinalIgnoreCase);
    }

    public override string Describe() => Loc.F("Burn up in {0}'s atmosphere", MissionObjectiveText.BodyLabel(BodyId));
}

/// <summary>
/// Complete when someone goes on EVA.
///
/// <see cref="RequiredCabinRole"/> optionally restricts the match to an EVA
/// from a cabin with that mission role. Null matches any EVA at all.
/// </summary>
public sealed class EvaExitObjective : EventObjective
{
    public string? RequiredCabinRole { get; init; }

    /// <summary>
    /// Display-only cabin name folded into <see cref="Describe"/>.
    /// </summary>
    public string? CabinLabel { get; init; }

    public override Type EventType => typeof(EvaExitedEvent);

    /// <summary>
    /// The cabin role must match exactly, case included. A null role accepts any EVA.
    /// </summary>
    public override bool Matches(SimEvent e)
        => e is EvaExitedEvent exit && (RequiredCabinRole is null || exit.CabinMissionRole == RequiredCabinRole);

    public override string Describe() => CabinLabel is not null
        ? Loc.F("Go on EVA from the {0}", Loc.T(CabinLabel))
        : Loc.T("Go on EVA (leave the cabin)");
}

/// <summary>
/// Complete when someone on EVA boards a cabin, optionally restricted to a
/// cabin with <see cref="RequiredCabinRole"/> and to the vessel named by
/// <see cref="TargetVesselId"/>.
/// </summary>
public sealed class EvaBoardObjective : EventObjective
{
    public string? RequiredCabinRole { get; init; }

    /// <summary>
    /// Display-only boarded-cabin name folded into <see cref="Describe"/>.
    /// </summary>
    public string? CabinLabel { get; init; }

    /// <summary>
    /// When set, complete only if the boarded vessel's id matches.
    /// </summary>
    public string? TargetVesselId { get; init; }

    /// <summary>
    /// Display-only vessel name folded into <see cref="Describe"/>.
    /// </summary>
    public string? TargetName { get; init; }

    public override Type EventType => typeof(EvaBoardedEvent);

    /// <summary>
    /// Role and vessel filters apply together. Each one is skipped when null.
    /// </summary>
    public override bool Matches(SimEvent e)
        => e is EvaBoardedEvent boarded
           && (RequiredCabinRole is null || boarded.CabinMissionRole == RequiredCabinRole)
           && (TargetVesselId is null || boarded.TargetVesselId == TargetVesselId);

    /// <summary>
    /// CabinLabel takes precedence over TargetName when both are set.
    /// </summary>
    public override string Describe()
    {
        if (CabinLabel is not null)
            return Loc.F("Board the {0} from EVA", Loc.T(CabinLabel));
        if (TargetName is not null)
            return Loc.F("Board {0} from EVA", Loc.T(TargetName));
        return Loc.T("Board a cabin from EVA");
    }
}

/// <summary>
/// Complete when flight termination activates on any vessel — not necessarily
/// the player's vessel, so the active vessel is not required
/// (<see cref="EventObjective.RequiresActiveVessel"/>).
/// </summary>
public sealed class FlightTerminationObjective : EventObjective
{
    public override bool RequiresActiveVessel => false;

    public override Type EventType => typeof(FlightTerminationActivatedEvent);

    public override string Describe() => Loc.T("Destroy the abandoned craft");
}

/// <summary>
/// Complete when the player opens the cargo bay — distinct from
/// <see cref="CargoPayloadReleasedObjective"/>, which waits for the payload
/// to actually leave the vessel. Only opening counts; closing does not.
/// </summary>
public sealed class CargoBayOpenedObjective : EventObjective
{
    public override Type EventType => typeof(CargoBayToggledEvent);

    /// <summary>
    /// Closing the bay (Opening false) is ignored.
    /// </summary>
    public override bool Matches(SimEvent e) => e is CargoBayToggledEvent { Opening: true };

    public override string Describe() => Loc.T("Open the cargo bay and release its payload");
}
