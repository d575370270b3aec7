using System;
using System.Collections.Generic;

namespace GarleZa.Core.Sim;

// Life support. A crewed vessel with no electric power and no infinite oxygen
// uses up its stored air; once it runs out the crew are lost and the vessel's
// signal is reported lost.
public static class LifeSupportResolver
{
    // Per-tick cap on vessels that lose crew to oxygen exhaustion, so a long
    // warp across a whole fleet's depletion is processed over a few ticks
    // rather than announcing its deaths in one frame.
    private const int MaxDeathsPerTick = 4;
    private const double ElectricRecoverySeconds = 5400.0;
    private const double OxygenFullDepletionSeconds = 21600.0;
    private const double OxygenCriticalFraction = 0.2;

    public static void Tick(WorldState world, double scaledDt)
    {
        if (scaledDt <= 0)
        {
            return;
        }

        WorldVesselCollection vessels = world.Vessels;
        int deaths = 0;
        for (int i = 0; i < vessels.Count; i++)
        {
            Vessel vessel = vessels[i];
            if (vessel.Pinned || vessel.Kind == VesselKind.Astronaut)
            {
                continue;
            }

            VesselState state = vessel.State;
            if (state.CrewByPart.Count == 0)
            {
                continue;
            }

            Advance(world, vessel, state, scaledDt, ref deaths);
        }
    }

    private static void Advance(WorldState world, Vessel vessel, VesselState state, double dt, ref int deaths)
    {
        // With power, the air is not drawn down and the crew's health recovers.
        if (VesselPower.HasElectricPower(vessel))
        {
            if (state.CrewHealth < 1.0)
            {
                // Recovery from zero to full takes 5400 s. A 60 s step adds 60/5400 ≈ 0.011,
                // capped at 1.0.
                state.CrewHealth = Math.Min(1.0, state.CrewHealth + (dt / ElectricRecoverySeconds));
            }
            return;
        }

        if (world.InfiniteOxygenFor(vessel))
        {
            return;
        }

        double drainPerSecond = OxygenFullDepletionSeconds;
        // Full health drains to zero over 21600 s unpowered. A 60 s step removes 60/21600 ≈
        // 0.0028.
        double depleting = dt / drainPerSecond;
        double criticalAt = OxygenCriticalFraction;
        bool active = world.ActiveVesselId == vessel.Id;

        // The step that would cross 0.2 stops exactly at 0.2 and raises the event once. Later
        // steps start at 0.2, fail the strict test and drain normally.
        if (state.CrewHealth > criticalAt && state.CrewHealth - depleting < criticalAt)
        {
            state.CrewHealth = criticalAt;
            world.SimEvents.Add(new CrewLifeSupportCriticalEvent { VesselId = vessel.Id, WasActive = active });
            return;
        }

        state.CrewHealth -= depleting;
        if (state.CrewHealth > 0)
        {
            return;
        }

        // Health is held at zero, so a vessel passed over by the cap is retried on a later tick.
        state.CrewHealth = 0;
        if (deaths >= MaxDeathsPerTick)
        {
            return;
        }

        // Only vessels whose crew were actually removed count toward the cap.
        if (KillCrew(world, vessel))
        {
            deaths++;
        }
    }

    private static bool KillCrew(WorldState world, Vessel vessel)
    {
        VesselState state = vessel.State;
        List<string>? parts = null;
        bool active = world.ActiveVesselId == vessel.Id;
        foreach (var entry in state.CrewByPart)
        {
            IReadOnlyList<CrewMember> members = entry.Value;
            if (members.Count == 0)
            {
                continue;
            }

            CrewCasualties.Announce(world, vessel.Id, members, Loc.Mark("life support failed"), active);
            parts ??= new List<string>();
            parts.Add(entry.Key);
        }

        if (parts is null)
        {
            return false;
        }

        // Parts are gathered first so the crew map is not written while it is being enumerated.
        for (int i = 0; i < parts.Count; i++)
        {
            state.CrewByPart[parts[i]] = Array.Empty<CrewMember>();
        }
        // Crew feed the physics totals, so the physics is rebuilt after they are removed.
        vessel.RebuildPhysics();

        // Signal loss is reported only for the active vessel or in a shared world.
        if (active || world.SharedWorld)
        {
            world.SimEvents.Add(new VesselSignalLostEvent
            {
                VesselId = vessel.Id,
                WasActive = active,
                Cause = new CrewLost { Reason = Loc.Mark("life support failed") }
            });
        }
        return true;
    }
}
