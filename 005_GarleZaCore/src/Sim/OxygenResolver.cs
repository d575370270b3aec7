using GarleZa.Core.Bodies;

namespace GarleZa.Core.Sim;

/// <summary>
/// Astronaut oxygen consumption. The supply rides on the vessel record of an EVA astronaut
/// (VesselKind.Astronaut).
/// </summary>
public static class OxygenResolver
{
    /// <summary>
    /// This is both the warp-guard threshold and the level where the drain pauses once when first
    /// crossed.
    /// </summary>
    private const double ReserveOxygenSeconds = 1440;

    public static bool IsInBreathableAtmosphere(Vessel vessel)
    {
        var atmosphere = vessel.PrimaryBody.Atmosphere;
        return atmosphere is not null && atmosphere.Breathable &&
               atmosphere.ContainsAltitude(vessel.PrimaryBody.AtmosphereAltitudeAt(vessel.State.Position));
    }

    /// True when the CONTROLLED vessel (<see cref="WorldState.ActiveVessel"/>) is an EVA astronaut
    /// whose oxygen is running low — the warp guard in <see cref="TimeWarpResolver"/> uses this to
    /// keep warp from running past the player's own oxygen death. The condition lifts the instant the
    /// vessel is no longer a living astronaut out of breathable air.
    public static bool RequiresWarpGuard(WorldState world, Vessel vessel) =>
        vessel.Id == world.ActiveVesselId && RequiresPilotWarpGuard(world, vessel);

    /// <see cref="RequiresWarpGuard"/> for any vessel, controlled or not.
    public static bool RequiresPilotWarpGuard(WorldState world, Vessel vessel)
    {
        // Non-astronauts and vessels with infinite oxygen never need the guard.
        if (vessel.Kind != VesselKind.Astronaut || world.InfiniteOxygenFor(vessel)) return false;
        if (IsInBreathableAtmosphere(vessel)) return false;
        var runtimeState = vessel.State.Astronaut;
        return runtimeState is { IsDead: false } && runtimeState.OxygenSeconds <= ReserveOxygenSeconds;
    }

    /// Convenience overload: drains the active vessel.
    public static void Tick(WorldState world, double scaledDt)
    {
        // A zero or negative step is a no-op.
        if (scaledDt <= 0) return;
        Tick(world, world.ActiveVessel, scaledDt);
    }

    /// <summary>Drains oxygen on the given astronaut, and kills it when the tank runs dry.</summary>
    public static void Tick(WorldState world, Vessel pilotVessel, double scaledDt)
    {
        if (scaledDt <= 0) return;
        if (pilotVessel.Kind != VesselKind.Astronaut) return;
        var astronaut = pilotVessel.State.Astronaut;
        if (astronaut is null || astronaut.IsDead) return;

        if (IsInBreathableAtmosphere(pilotVessel))
        {
            // Discard the prior tick's stale duty so the next vacuum interval starts at nominal burn.
            astronaut.JetpackDutyThisTick = 0;
            return;
        }

        if (!world.InfiniteOxygenFor(pilotVessel))
        {
            // Duty is the fraction of the tick the jetpack actually fired. The burn draws up to
            // +200 % of nominal.
            double duty = System.Math.Clamp(astronaut.JetpackDutyThisTick, 0, 1);
            // For example, a duty of 0.5 gives a multiplier of 2, so a 10 s tick drains 20 s.
            double pressurisationMultiplier = 1 + 2 * duty;
            double tankDt = scaledDt * pressurisationMultiplier;
            // For example, 1,450 s with a 30 s drain stops at 1,440 rather than 1,420. Later ticks
            // drain below it normally.
            double floor = ReserveOxygenSeconds;
            // Crossing the reserve mark stops at it for this tick.
            if (astronaut.OxygenSeconds > floor && astronaut.OxygenSeconds - tankDt < floor)
                astronaut.OxygenSeconds = floor;
            else
                astronaut.OxygenSeconds -= tankDt;
        }
        // Duty is reset even with infinite oxygen, so a stale value never carries into the next
        // tick.
        astronaut.JetpackDutyThisTick = 0;

        if (astronaut.OxygenSeconds <= 0)
        {
            // Clamped before the kill so a negative supply is never stored.
            astronaut.OxygenSeconds = 0;
            Kill(world, pilotVessel, Loc.Mark("ran out of oxygen"));
        }
    }

    public static void Kill(WorldState world, Vessel astronaut, string cause)
    {
        var runtimeState = astronaut.State.Astronaut;
        // A vessel that is already dead or not an astronaut is ignored, so each death is counted
        // once.
        if (runtimeState is null || runtimeState.IsDead) return;

        runtimeState.IsDead = true;
        world.Incidents.RecordCrewDeaths(1);
        astronaut.State.RcsEnabled = false;
        astronaut.State.SasEnabled = false;
        astronaut.State.ClearRcsNozzleIntensities();

        bool wasActive = world.ActiveVesselId == astronaut.Id;
        world.SimEvents.Add(new CrewDiedEvent
        {
            VesselId = astronaut.Id,
            CrewName = astronaut.Name,
            Cause = cause,
            WasActive = wasActive,
            WasEva = true
        });
        // Signal loss is reported only for the controlled vessel or in a shared world.
        if (wasActive || world.SharedWorld)
            world.SimEvents.Add(new VesselSignalLostEvent
            {
                VesselId = astronaut.Id,
                WasActive = wasActive,
                Cause = new AstronautDied { Reason = cause }
            });
    }
}
