using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Central, side-effect-free policy by vessel role — persistence, flyability,
/// watch/navigation semantics, hazard monitoring, and the fallback selection order.
/// Keeping the rules here keeps callers (hazards, presentation, navigation) from
/// re-spelling <c>Kind == Debris</c> checks and drifting. No I/O, no live singletons.
/// </summary>
public static class VesselKindPolicy
{
    /// <summary>
    /// The conventional active-vessel fallback: controllable first, then any
    /// non-asteroid, then the first eligible vessel.
    /// </summary>
    public static Vessel? PreferredActiveFallback(
        IReadOnlyList<Vessel> vessels, Func<Vessel, bool>? eligible = null)
    {
        // One pass records the first controllable, first non-asteroid and first eligible vessel.
        // An empty list, or one with no eligible vessel, returns null.
        Vessel? controllable = null, nonAsteroid = null, firstEligible = null;
        foreach (Vessel v in vessels)
        {
            // A null filter lets every vessel through.
            if (eligible is not null && !eligible(v)) continue;
            firstEligible ??= v;
            // The null checks keep the first match of each kind, not the last.
            if (controllable is null && IsControllable(v)) controllable = v;
            if (nonAsteroid is null && v.Kind != VesselKind.Asteroid) nonAsteroid = v;
        }
        return controllable ?? nonAsteroid ?? firstEligible;
    }

    /// <summary>Debris is runtime-only — it never raises save, review, or ship-library concerns.</summary>
    public static bool IsPersistent(Vessel vessel) => vessel.Kind != VesselKind.Debris;

    /// <summary>Wheels act as suspension on every kind except debris.</summary>
    public static bool WheelsAreSuspension(Vessel vessel) => vessel.Kind != VesselKind.Debris;

    /// <summary>
    /// Whether the vessel responds to player input: a living astronaut, or a rocket
    /// with a crewless command part or crew aboard.
    /// </summary>
    public static bool IsControllable(Vessel vessel)
    {
        if (vessel.Kind == VesselKind.Astronaut)
        {
            AstronautRuntimeState? astronaut = vessel.State.Astronaut;
            // An astronaut without runtime state counts as dead and cannot be controlled.
            return astronaut is not null && !astronaut.IsDead;
        }
        // Debris, asteroids and every other kind are never controllable.
        return vessel.Kind == VesselKind.Player
               && (HasCrewlessCommand(vessel) || HasCrewAboard(vessel));
    }

    /// <summary>
    /// A rocket with a command pod but neither crewless command nor crew aboard: it
    /// cannot be driven until someone boards it.
    /// </summary>
    public static bool AwaitsCrewToCommand(Vessel vessel)
        => vessel.Kind == VesselKind.Player
           && HasCommandPod(vessel)
           && !HasCrewlessCommand(vessel)
           && !HasCrewAboard(vessel);

    /// <summary>Whether the vessel's blueprint carries a command part that runs without a person.</summary>
    public static bool HasCrewlessCommand(Vessel vessel)
    {
        GridBlueprint? asm = vessel.Blueprint;
        // Without a blueprint there is no command part, so this is false.
        if (asm is null) return false;
        return VesselBlueprintRuntimeInfo.Of(vessel, asm).HasCrewlessCommand;
    }

    /// <summary>
    /// A probe: a flown craft steered by a crewless command part (a probe core). Crew riding
    /// along do not make it another kind; the comm network then leaves the craft to them.
    /// </summary>
    public static bool IsProbe(Vessel vessel)
        => vessel.Kind == VesselKind.Player && HasCrewlessCommand(vessel);

    /// <summary>Whether any part of the vessel carries crew.</summary>
    public static bool HasCrewAboard(Vessel vessel)
    {
        // A part listed with an empty crew list does not count as crew aboard.
        foreach ((_, IReadOnlyList<CrewMember> crew) in vessel.State.CrewByPart)
            if (crew.Count > 0) return true;
        return false;
    }

    /// <summary>Asteroids are display-only — no player or simulation flight.</summary>
    public static bool IsFlyableKind(Vessel vessel) => vessel.Kind != VesselKind.Asteroid;

    /// <summary>Controllable, or a flyable (non-asteroid) kind: map focus can watch it.</summary>
    public static bool CanWatch(Vessel vessel) => IsControllable(vessel) || IsFlyableKind(vessel);

    /// <summary>Targets a navigation computer may lock: any rocket, asteroid, or astronaut.</summary>
    public static bool IsNavigableTarget(Vessel vessel)
        => vessel.Kind is VesselKind.Player or VesselKind.Asteroid or VesselKind.Astronaut;

    /// <summary>
    /// Rockets, asteroids and astronauts with a blueprint take part in vessel contact,
    /// and so does any other kind while <see cref="Vessel.ContactPersistent"/> is set.
    /// </summary>
    public static bool ParticipatesInVesselContact(Vessel vessel)
        => vessel.Blueprint is not null
           && (vessel.Kind is VesselKind.Player or VesselKind.Asteroid or VesselKind.Astronaut
               || vessel.ContactPersistent);

    /// <summary>Someone can still be hurt here: a living astronaut, or a vessel with crew aboard.</summary>
    public static bool HasLivingPeople(Vessel vessel)
    {
        if (vessel.Kind == VesselKind.Astronaut)
        {
            AstronautRuntimeState? astronaut = vessel.State.Astronaut;
            return astronaut is not null && !astronaut.IsDead;
        }
        // For every kind but astronauts this only checks crew aboard, debris included.
        return HasCrewAboard(vessel);
    }

    /// <summary>
    /// Whether on-rails hazards are monitored: asteroids, rockets with a command pod,
    /// and astronauts.
    /// </summary>
    public static bool ShouldMonitorRailsHazards(Vessel vessel)
        => vessel.Kind == VesselKind.Asteroid
           || (vessel.Kind == VesselKind.Player && HasCommandPod(vessel))
           || vessel.Kind == VesselKind.Astronaut;

    /// <summary>Fate prediction additionally follows any explicitly locked navigation target.</summary>
    public static bool ShouldPredictFate(Vessel vessel, string? navTargetVesselId)
        => ShouldMonitorRailsHazards(vessel) || vessel.Id == navTargetVesselId;

    /// <summary>A hazard alert is shown where fate is predicted, unless alerts are muted.</summary>
    public static bool ShouldShowHazardAlert(Vessel vessel, string? navTargetVesselId)
        => ShouldPredictFate(vessel, navTargetVesselId) && !vessel.HazardAlertsMuted;

    /// <summary>
    /// Whether an orbit-crossing alert interrupts a time warp: a locked nav target, or a
    /// vessel with living people that is not abandoned.
    /// </summary>
    public static bool ShouldInterruptWarp(Vessel vessel, string? navTargetVesselId)
        => vessel.Id == navTargetVesselId
           || (HasLivingPeople(vessel) && !vessel.Abandoned);

    /// <summary>
    /// Whether this vessel clamps time warp while it is not the active one: a rocket with
    /// a command pod, or a living astronaut.
    /// </summary>
    public static bool ShouldClampWarpWhenNonActive(Vessel vessel)
    {
        // A pod alone is enough here, even with no crew and no crewless command.
        if (vessel.Kind == VesselKind.Player
            && HasCommandPod(vessel))
        {
            return true;
        }
        // Unlike on-rails hazard monitoring, a dead astronaut, or one without runtime state, does
        // not clamp warp.
        return vessel.Kind == VesselKind.Astronaut
               && vessel.State.Astronaut is { IsDead: false };
    }

    /// <summary>Whether the vessel's blueprint carries a command pod.</summary>
    public static bool HasCommandPod(Vessel vessel)
    {
        GridBlueprint? asm = vessel.Blueprint;
        if (asm is null) return false;
        return VesselBlueprintRuntimeInfo.Of(vessel, asm).HasCommandPod;
    }
}
