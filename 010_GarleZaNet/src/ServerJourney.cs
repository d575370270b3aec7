using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Persistence;

namespace GarleZa.Net;

/// <summary>
/// One player's own copy of the system, taken the way a standalone game takes
/// one.
/// </summary>
/// <remarks>
/// <para>
/// There is no new simulator in the server: this is <c>Simulator</c>, run on a
/// private copy of the world taken from the shared one.
/// </para>
/// <para>
/// Its flight input is held for the player and fed from the network rather
/// than from local controls. A resent frame is ignored by its sequence, and
/// <see cref="ControlInput.ClearEdges"/> after each step keeps an edge such as
/// a Stage to one physics step, even though the held axes persist across the
/// frames in between.
/// </para>
/// </remarks>
internal sealed class ServerJourney
{
    /// <summary>What the host keys this journey by.</summary>
    internal ulong Id { get; set; }
    internal WorldState World { get; }
    internal Simulator Sim { get; }

    /// <summary>
    /// Who holds this world's craft: the key its pilot and its simulator claim
    /// under. Changed by <see cref="RetagOwner"/>.
    /// </summary>
    internal string OwnerKey { get; private set; }

    /// <summary>The system this copy was taken from; set by the host.</summary>
    internal string SourceSystemId { get; set; }

    /// <summary>Frozen because its player is away.</summary>
    internal bool Suspended { get; set; }

    private readonly EncounterPilot _pilot;

    /// <summary>
    /// The commands in flight, FIFO. A player's own act must not be merged,
    /// coalesced or deduplicated: three presses of Stage are fired once each.
    /// <see cref="_axes"/> is the part that does coalesce, because continuous
    /// positions have no counting.
    /// </summary>
    private readonly Queue<PilotAction> _actions = new();

    /// <summary>The held axes; the most recent received position, applied before the step.</summary>
    private PilotInputFrame _axes;

    /// <summary>
    /// The newest input sequence applied, so a resent frame is ignored rather
    /// than applied a second time.
    /// </summary>
    internal ulong Acknowledged { get; private set; }

    /// <summary>Whether state is still to be sent to the player; kept by the host.</summary>
    internal bool SyncPending { get; set; }

    /// <summary>The shape key of the world after the last step.</summary>
    private int _shapeKey;

    /// <summary>Increments whenever the world changes shape.</summary>
    internal ulong Shape { get; private set; } = 1;

    /// <summary>
    /// Take this journey's own copy of the player's craft out of the shared world.
    /// </summary>
    /// <param name="shared">The host's copy, read and not changed.</param>
    /// <param name="group">The craft copied, among them the player's active craft.</param>
    /// <param name="activeVesselId">The craft this player is flying.</param>
    /// <param name="ownerKey">Who holds them.</param>
    /// <returns>The journey, in the shared world's current system.</returns>
    internal static ServerJourney Depart(
        WorldState shared, IReadOnlySet<string> group, string activeVesselId, string ownerKey)
    {
        // The system is rebuilt from captured terrain state, so the journey does not share body
        // objects with the host's world.
        var world = shared.CopySimulationSubset(
            group, activeVesselId, true, shared.SolarSystem.CaptureTerrainState().CreateSystem());
        foreach (var vessel in world.Vessels)
        {
            // These are cleared on every copy, so no craft carries the shared world's remote,
            // ghost, lease or timeline state into the journey.
            vessel.Remote = false;
            vessel.Ghost = false;
            vessel.LeaseOwnerId = null;
            vessel.TimelineTime = double.NaN;
        }

        // Checked after the copy, so a refused departure leaves the shared world untouched.
        if (world.Galaxy.DormantSystems.Count != 0 ||
            world.Galaxy.DormantFormations.Count != 0 ||
            world.Galaxy.InterstellarVessels.Count != 0)
        {
            throw new InvalidOperationException("A journey must start from inside a star system.");
        }

        // Prepared only once the copy has passed the check above.
        SavegameAdapter.PrepareNetworkJourneyDeparture(world);
        return new ServerJourney(world, ownerKey, shared.Galaxy.CurrentSystemId);
    }

    /// <summary>A journey recovered from its saved state.</summary>
    internal static ServerJourney Restore(
        byte[] payload, WorldState content, string ownerKey, string sourceSystemId, bool suspended) =>
        new(JourneyWorldCodec.Decode(payload, content, stored: true), ownerKey, sourceSystemId)
        {
            Suspended = suspended,
        };

    internal ServerJourney(WorldState world, string ownerKey, string sourceSystemId)
    {
        // A null or empty owner key throws before anything is built.
        ArgumentException.ThrowIfNullOrEmpty(ownerKey);
        World = world;
        // What the server holds is a shared world, with a timeline and an
        // interstellar authority of the journey's own.
        world.SharedWorld = true;
        world.PrivateTimeline = true;
        world.PrivateInterstellarAuthority = true;
        // The split claim key, the pilot's owner key and OwnerKey start equal; RetagOwner keeps
        // all three in step.
        Sim = new Simulator(world, missionCatalog: null) { SplitClaimKey = ownerKey };
        OwnerKey = ownerKey;
        SourceSystemId = sourceSystemId;
        _pilot = new EncounterPilot(world, ownerKey, world.ActiveVesselId, Sim.Input,
            world.Navigation) { OwnerKey = ownerKey };
        // The baseline, so the first Step does not count the starting world as a change of shape.
        _shapeKey = ShapeKeyOf(world);
    }

    /// <summary>The journey's world, encoded for storage.</summary>
    internal byte[] Capture() => JourneyWorldCodec.Encode(World);

    /// <summary>The journey's live state, with its shape, acknowledged sequence and commanded warp.</summary>
    internal byte[] CaptureState() =>
        JourneyStateCodec.Encode(World, new JourneyStateCodec.Header(Shape, Acknowledged, Sim.TimeWarp.CommandedIndex));

    /// <summary>
    /// Take one input frame from the player: the held axes, the actions to
    /// queue and the commanded warp.
    /// </summary>
    /// <returns>False for a frame no newer than the last one applied.</returns>
    internal bool Receive(
        ulong sequence, in PilotInputFrame axes, IReadOnlyList<PilotAction> actions, int warpIndex)
    {
        // Sequences must strictly increase, so an equal one is a resend. An older frame is dropped
        // whole, actions included, and since Acknowledged starts at 0, sequence 0 is never taken.
        if (sequence <= Acknowledged)
        {
            return false;
        }

        Acknowledged = sequence;
        // Replaced wholesale; the newest frame's axes win.
        _axes = axes;

        // Once 256 actions are queued, the rest of this frame's actions are discarded, not
        // deferred. Invalid actions are dropped and do not count toward the cap.
        for (var i = 0; i < actions.Count && _actions.Count < MaximumQueuedActions; i++)
        {
            if (actions[i].IsValid)
            {
                _actions.Enqueue(actions[i]);
            }
        }

        // Example: with a last level of 7, a warp index of 20 becomes 7 and one of -9 becomes -4.
        var commanded = Math.Clamp(warpIndex, -4, Sim.TimeWarp.LastLevelIndex);
        Sim.TimeWarp.SetCommandedIndex(commanded);

        return true;
    }

    /// <summary>
    /// Maximum actions from one player applied in one step. The rest keep their
    /// order into following steps.
    /// </summary>
    internal const int MaximumActionsPerStep = 32;

    /// <summary>A bound on the queued backlog; actions past it are not queued.</summary>
    internal const int MaximumQueuedActions = 256;

    /// <summary>Take the player's navigation state, kept within the world.</summary>
    internal void ReceiveNavigation(PilotNavigationState navigation)
    {
        World.Navigation.CopyFrom(navigation, World.SolarSystem);
        // Copied first, then brought within the journey's own world.
        World.Navigation.KeepWithin(World);
    }

    /// <summary>
    /// Advance the journey by one tick: apply the held axes and queued actions,
    /// then step the simulator.
    /// </summary>
    /// <param name="realSeconds">The wall time this tick covers.</param>
    internal void Step(double realSeconds)
    {
        var input = Sim.Input;

        // Held until replaced, as a thrust line held across several frames must
        // be: a frame that did not happen to move the stick is not the same as
        // one that released it.
        if (_axes.Sequence != 0)
        {
            // A zero sequence means no frame since creation or since Hold, and then the input is
            // left as it is.
            _axes.ApplyAxes(input);
        }

        if (World.ById(World.ActiveVesselId) is { } vessel)
        {
            // The pilot is re-pointed each step, so actions apply to whichever craft is active
            // now.
            _pilot.VesselId = vessel.Id;
            // Example: with 40 queued, 32 apply this step and 8 apply next step, in order.
            for (var i = 0; i < MaximumActionsPerStep && _actions.TryDequeue(out var action); i++)
            {
                PilotActionResolver.TryApply(World, _pilot, ref action);
            }
        }
        else
        {
            // With no active craft, queued actions are discarded rather than kept for a later one.
            _actions.Clear();
        }

        Sim.Tick(realSeconds);

        // Cleared after the tick, so an edge acts in exactly one physics step.
        input.ClearEdges();

        // A change in the world's shape -- its system, its craft, their
        // blueprints and kinds -- moves Shape on.
        var shapeKey = ShapeKeyOf(World);
        // This compares hashes, so a change whose key collides with the old one leaves Shape
        // unchanged.
        if (shapeKey != _shapeKey)
        {
            _shapeKey = shapeKey;
            Shape++;
        }
    }

    /// <summary>
    /// Drop warp to real time and forget the held input, so nothing pressed
    /// before is applied later.
    /// </summary>
    internal void Hold()
    {
        Sim.TimeWarp.ResetToRealTime();
        // Sequence becomes zero, so Step stops re-applying axes until a new frame arrives.
        _axes = default;
        _actions.Clear();
        Sim.Input.ClearEdges();
        Sim.Input.ClearSasAxes();
    }

    /// <summary>Hand the journey to another owner key, for its pilot and its simulator too.</summary>
    internal void RetagOwner(string ownerKey)
    {
        OwnerKey = ownerKey;
        _pilot.OwnerKey = ownerKey;
        Sim.SplitClaimKey = ownerKey;
    }

    /// <summary>Every craft the journey holds: in its system, and in dormant formations and systems.</summary>
    internal IEnumerable<Vessel> AllVessels()
    {
        foreach (var vessel in World.Vessels)
        {
            yield return vessel;
        }

        foreach (var formation in World.Galaxy.DormantFormations.Values)
        {
            foreach (var vessel in formation.Vessels)
            {
                yield return vessel;
            }
        }

        foreach (var system in World.Galaxy.DormantSystems.Values)
        {
            foreach (var vessel in system.Vessels)
            {
                yield return vessel;
            }
        }
    }

    /// <summary>True when the journey holds the craft with this id anywhere.</summary>
    internal bool Holds(string vesselId)
    {
        // This walks every craft, dormant ones included, on each call.
        foreach (var vessel in AllVessels())
        {
            if (vessel.Id == vesselId)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>How many craft the journey holds, dormant ones included.</summary>
    internal int CraftCount
    {
        get
        {
            var count = 0;
            foreach (var _ in AllVessels())
            {
                count++;
            }

            return count;
        }
    }

    /// <summary>True while the journey is in interstellar space.</summary>
    internal bool BetweenStars => World.Galaxy.HasInterstellarLocalFrame;

    private static int ShapeKeyOf(WorldState world)
    {
        var hash = new HashCode();
        // The identity hash, so a replaced system object counts as a change even under the same
        // id. Blueprints are hashed the same way below.
        hash.Add(RuntimeHelpers.GetHashCode(world.SolarSystem));
        hash.Add(world.Galaxy.CurrentSystemId);
        hash.Add(world.Galaxy.HasInterstellarLocalFrame);
        hash.Add(world.Galaxy.DormantSystems.Count);
        hash.Add(world.Galaxy.DormantFormations.Count);
        // Only counts are hashed here; which systems, formations or ropes they are does not enter
        // the key.
        hash.Add(world.RopePairs.Count);
        var vessels = world.Vessels;
        hash.Add(vessels.Count);
        for (var i = 0; i < vessels.Count; i++)
        {
            hash.Add(vessels[i].Id);
            hash.Add(RuntimeHelpers.GetHashCode(vessels[i].Blueprint));
            hash.Add(vessels[i].Kind);
        }

        return hash.ToHashCode();
    }
}
