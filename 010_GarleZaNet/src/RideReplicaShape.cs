/*
 * Records which system is current, which craft is active, the body that craft is primary to, and a
 * topology value per craft. Of takes this record from one world, and SameScene then checks a later
 * frame against it, leaving positions and other numbers out.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>The parts of the world a seat weld or teardown changes, with every number left out.</summary>
internal sealed class RideReplicaShape
{
    private readonly string _system;
    private readonly string _active;
    private readonly string _primary;
    /// <summary>
    /// Keyed by vessel id with ordinal comparison; if a world lists an id twice, the later vessel's
    /// topology replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, ulong> _craft;

    private RideReplicaShape(string system, string active, string primary, Dictionary<string, ulong> craft)
    {
        _system = system;
        _active = active;
        _primary = primary;
        _craft = craft;
    }

    internal static RideReplicaShape Of(WorldState world)
    {
        var craft = new Dictionary<string, ulong>(world.Vessels.Count, StringComparer.Ordinal);
        foreach (var vessel in world.Vessels)
        {
            craft[vessel.Id] = VesselTopology.Of(vessel);
        }

        // With no active craft found, the primary is stored as "".
        var active = world.ById(world.ActiveVesselId);
        return new RideReplicaShape(
            world.Galaxy.CurrentSystemId,
            world.ActiveVesselId,
            active?.PrimaryBody.Id ?? "",
            craft);
    }

    internal bool SameScene(WorldState frame, string activeId)
    {
        // Checking the count first means the loop below only has to find each frame craft in the
        // snapshot with an equal topology.
        if (frame.Galaxy.CurrentSystemId != _system ||
            activeId != _active ||
            frame.ById(activeId)?.PrimaryBody.Id != _primary ||
            frame.Vessels.Count != _craft.Count)
        {
            return false;
        }

        foreach (var vessel in frame.Vessels)
        {
            if (!_craft.TryGetValue(vessel.Id, out var shape) || shape != VesselTopology.Of(vessel))
            {
                return false;
            }
        }

        return true;
    }
}
