using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;
using GarleZa.Net.Transport;
using GarleZa.Persistence;
using GarleZa.UI;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace GarleZa.Dev;

/// <summary>
/// Drives the shared-session client through the same input path the keyboard uses.
/// </summary>
public partial class MultiplayerSmoke : Node
{
    // Set on first sight; the host-side assertions watch the gap grow past it.
    private Vec2D _lastGuestPosition;
    private bool _guestSeen;

    private Vec2D _lastHostPosition;
    private bool _hostSeen;

    /// <summary>
    /// Differs from the 1.0 set by ClientThrottleUp, so a craft reading 0.35 proves the input sent
    /// after the RTC abort arrived.
    /// </summary>
    private const double RtcFallbackThrottle = 0.35;

    /// <summary>
    /// Both conditions are required: a headless display server and a non-empty RF_DATA_ROOT.
    /// Methods that write saves or abort transports refuse otherwise.
    /// </summary>
    private static bool Headless() => DisplayServer.GetName() == "headless"
        && !string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT"));

    // Request-only assertions cannot distinguish an accepted ENet channel from RTC availability. The
    // client model does not expose that transport choice, so inspect its intended sender without changing
    // production visibility or the deterministic simulation.
    private static T Field<T>(object target, string name) =>
        (T)(target.GetType()
            .GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new MissingFieldException(target.GetType().Name, name)).GetValue(target)!;

    private FlightScene? Flight => GetTree().CurrentScene as FlightScene;

    // Run before OPEN SESSION: leaves a launch-safe saved host world behind, on a circular orbit,
    // so HOST goes straight to flight.
    public bool PrepareHostSave(string name)
    {
        if (!Headless()) { return false; }

        var blueprint = DefaultBlueprints.Starter();
        var world = SavegameAdapter.FreshLaunchWorld(blueprint, "earth");
        var craft = world.ActiveVessel;
        var body = craft.PrimaryBody;
        double radius = body.Radius + 400_000;
        craft.State.Position = new Vec2D(0, -radius);
        // Circular orbit speed is sqrt(Mu / r), perpendicular to the radius vector. For example,
        // Mu = 3.986e14 and r = 6.771e6 m give about 7,673 m/s.
        craft.State.Velocity = new Vec2D(Math.Sqrt(body.Mu / radius), 0);
        craft.Sleeping = false;

        var save = SavegameAdapter.ToSavegame(world, name, "earth", blueprint);
        new SavegameStore().Save(save);
        return true;
    }

    // The live SessionHost: the one HOST pressed, or the local server's singleton. Null when neither exists.
    private static SessionHost? ServerHost => Bootstrap.Session?.Host ?? LocalServer.Host;

    /// <summary>
    /// The fallback "host" is the same literal Digest uses for unleased vessels.
    /// </summary>
    private static string HostOwnPeerId => Bootstrap.Session?.Client?.PeerId ?? "host";

    public bool HostReady() => Flight is not null && ServerHost is not null;

    // The host watches for the guest's craft actually moving, not merely existing.
    public bool HostSeesGuestCraftFlying()
    {
        var host = ServerHost;
        if (host is null) { return false; }
        foreach (var vessel in host.ServerWorld.Vessels)
        {
            string? owner = host.LeaseOwner(vessel.Id);
            if (owner is null || owner == HostOwnPeerId) { continue; }
            // Below 50 m the craft is treated as still on the pad; ClientCraftLiftedOff uses the
            // same threshold.
            if (vessel.PrimaryBody.SurfaceAltitudeAt(vessel.State.Position) < 50) { continue; }
            // The first sighting only records a position and reports false, so at least two polls
            // are needed. Later polls compare against that first position, not the previous poll.
            if (!_guestSeen) { _guestSeen = true; _lastGuestPosition = vessel.State.Position; return false; }
            if ((vessel.State.Position - _lastGuestPosition).Length > 1.0) { return true; }
        }
        return false;
    }

    public bool ClientReady()
    {
        // A remote vessel on rails means the other side's craft has been replicated to this
        // client.
        if (Flight is null || Bootstrap.Session is not { IsClient: true } client) { return false; }
        foreach (var vessel in client.World.Vessels)
        {
            if (vessel.Remote && vessel.Rails is not null) { return true; }
        }
        return false;
    }

    public bool ClientOpenBuilder()
    {
        if (Flight is not { } flight) { return Fail("no flight scene"); }
        flight.Controller.OpenBuilderFromFlight();
        return true;
    }

    public bool ClientStageLaunch()
    {
        if (GetTree().CurrentScene?.SceneFilePath != "res://scenes/builder.tscn")
        { return Fail("builder scene not active"); }
        // The trip must NOT have dropped the shared connection on its way through scene changes.
        if (Bootstrap.Session is not { IsClient: true }) { return Fail("shared session was dropped on the builder trip"); }

        // BuilderHandoff is static, so each field is set explicitly. A structure id left over from
        // an earlier handoff would otherwise carry into this launch.
        BuilderHandoff.PendingBlueprint = DefaultBlueprints.Starter();
        BuilderHandoff.PendingSpawnBodyId = "earth";
        BuilderHandoff.PendingSpawnStructureId = null;
        return true;
    }

    public bool HostStageLaunch()
    {
        if (GetTree().CurrentScene?.SceneFilePath != "res://scenes/builder.tscn")
        { return Fail("builder scene not active"); }
        if (LocalServer.World is null) { return Fail("no hosted world after CREATE AND HOST"); }

        BuilderHandoff.PendingBlueprint = DefaultBlueprints.Starter();
        BuilderHandoff.PendingSpawnBodyId = "earth";
        BuilderHandoff.PendingSpawnStructureId = null;
        return true;
    }

    public bool ClientSeesHostCraft()
    {
        if (Bootstrap.Session is not { IsClient: true } client) { return false; }
        foreach (var vessel in client.World.Vessels)
        {
            // With no client, the peer id is null and any remote craft qualifies.
            if (vessel.Remote && vessel.Kind == VesselKind.Player && vessel.LeaseOwnerId != client.Client?.PeerId)
            { return true; }
        }
        return false;
    }

    public bool ClientHasOwnCraft()
    {
        if (Flight is null || Bootstrap.Session is not { Client: { } client } session) { return false; }
        return client.IsMine(session.World.ActiveVesselId);
    }

    /// <summary>
    /// NaN means no session; every comparison against it is false.
    /// </summary>
    public double WorldTime() => Bootstrap.Session?.World.SimTime ?? double.NaN;
    /// <summary>
    /// int.MinValue means no session, so WarpIndexIs never matches a real index.
    /// </summary>
    public int WarpIndex() => Bootstrap.Session?.Sim.TimeWarp.CommandedIndex ?? int.MinValue;
    public bool WarpIndexIs(int index) => WarpIndex() == index;
    public bool StepWarp(int delta)
    {
        if (Bootstrap.Session is not { } session) { return Fail("no session"); }
        session.StepWarp(delta);
        return true;
    }

    public bool ClientRunsAtRealTime()
    {
        if (Bootstrap.Session is not { } session || session.Client is null) { return false; }
        // Commanded index 0 alone is not enough; the effective rate must also be within 1e-3 of
        // real time.
        return session.Sim.TimeWarp.CommandedIndex == 0
            && Math.Abs(session.Sim.TimeWarp.EffectiveRate - 1.0) < 1e-3;
    }

    public bool HostSeesGuestOutOfSync(double minimumGap)
    {
        if (ServerHost is not { } host) { return false; }
        var world = host.ServerWorld;
        // The gap must come from the guest's bubble running ahead, so a warped server clock fails
        // the check outright.
        if (host.ServerTimeWarp.CommandedIndex != 0) { return Fail("the server clock warped"); }
        foreach (var peer in host.Peers)
        {
            if (!peer.Joined || peer.Away) { continue; }
            if (!host.InBubble(peer.Id)) { continue; }
            // A peer counts once its bubble time leads the server world time by at least
            // minimumGap.
            if (host.BubbleTimeOf(peer.Id) - world.SimTime >= minimumGap) { return true; }
        }
        return false;
    }

    public bool ClientSync()
    {
        if (Bootstrap.Session is not { Client: { } client }) { return Fail("no guest session"); }
        string? refused = client.RequestSync();
        // A null refusal means the sync request was accepted.
        return refused is null || Fail($"sync refused: {refused}");
    }

    public bool ClientOutOfSync() =>
        Bootstrap.Session is { Client: { } client } && client.OutOfSync;

    public bool InSyncAtRealTime()
    {
        if (Bootstrap.Session is not { } session) { return false; }
        // Any bubble still open on the server means some peer is not yet back in sync.
        if (ServerHost is { BubbleCount: not 0 }) { return false; }
        return !session.OutOfSync
            && session.SyncState == SyncPhase.InSync
            && session.Sim.TimeWarp.CommandedIndex == 0
            && Math.Abs(session.Sim.TimeWarp.EffectiveRate - 1.0) < 1e-3;
    }

    // Ignition, then full throttle.
    public bool ClientThrottleUp()
    {
        if (Bootstrap.Session is not { IsClient: true } session) { return Fail("no client session"); }
        // EngineToggle flips the current state, so it is only sent when the engine is off. Sending
        // it to a running engine would shut it down.
        if (!session.World.ActiveVessel.State.EngineOn)
        { session.Sim.Input.EngineToggle = true; }
        session.Sim.Input.ThrottleAbsolute = 1.0;
        return true;
    }

    public bool ClientRtcInputsReady()
    {
        if (!Headless()) { return false; }
        var client = Bootstrap.Session?.Client;
        // At least one RTC packet must have gone out, so the route is proven working before it is
        // deliberately failed.
        return client is { UsesRtcInputs: true, RtcInputPacketsSent: > 0 };
    }

    public bool ClientFailRtcInputs()
    {
        if (!ClientRtcInputsReady() || Bootstrap.Session is not { Client: { } client } session) { return false; }
        // The packet session is private, so it is read by reflection. Renaming the field throws
        // MissingFieldException here rather than silently skipping the abort. The throttle set
        // next is the first input that has to travel by the fallback route.
        Field<PacketSession>(client, "_packetSession").Abort("Smoke test route failure.");
        session.Sim.Input.ThrottleAbsolute = RtcFallbackThrottle;
        return true;
    }

    public bool ClientRtcFallbackApplied()
    {
        // UsesRtcInputs turning false shows the client has left the RTC route.
        if (!Headless() || Bootstrap.Session is not { Client: { UsesRtcInputs: false } } session) { return false; }
        return Math.Abs(session.World.ActiveVessel.State.Throttle - RtcFallbackThrottle) < 1e-3;
    }

    public bool HostRtcFallbackApplied()
    {
        if (!Headless() || ServerHost is not { } host) { return false; }
        var world = host.ServerWorld;
        foreach (var peer in host.Peers)
        {
            // Only peers that had RTC input accepted earlier and whose packet route is ready but
            // not native count here.
            if (peer.RtcInputPacketsAccepted <= 0 || peer.PacketRouteNative || !peer.PacketRouteReady) { continue; }
            var craft = world.ById(peer.ActiveVesselId ?? "");
            if (craft is not null && Math.Abs(craft.State.Throttle - RtcFallbackThrottle) < 1e-3)
            { return true; }
        }
        return false;
    }

    public bool ClientCraftLiftedOff()
    {
        if (Bootstrap.Session is not { IsClient: true } session) { return false; }
        var vessel = session.World.ActiveVessel;
        return vessel.PrimaryBody.SurfaceAltitudeAt(vessel.State.Position) > 50;
    }

    public bool HostCraftMirroredOnClient()
    {
        if (Bootstrap.Session is not { IsClient: true } session) { return false; }
        foreach (var vessel in session.World.Vessels)
        {
            if (!vessel.Remote || vessel.Rails is null) { continue; }
            // Same two-poll pattern as the host side: record on first sight, then require more
            // than 1 m of movement.
            if (!_hostSeen) { _hostSeen = true; _lastHostPosition = vessel.State.Position; return false; }
            if ((vessel.State.Position - _lastHostPosition).Length > 1.0) { return true; }
        }
        return false;
    }

    // The two-stage rocket of the stage-separation debug scenario.
    private static GridBlueprint TwoStages() => DebugScenarios.StageSeparation().ActiveVessel.Blueprint!;

    // Stage the starter rocket under the given name, spawning it on a circular orbit at the given angle.
    public bool ClientStageNamedOrbitLaunch(string name, double angle)
    {
        // Reuses the builder and session checks and the handoff reset, then overrides the
        // blueprint and adds an orbit spawn.
        if (!ClientStageLaunch()) { return false; }
        BuilderHandoff.PendingBlueprint = DefaultBlueprints.Starter().With(name);
        BuilderHandoff.PendingSpawnOrbit = new OrbitSpawn(300_000, angle);
        return true;
    }

    // Rebuild the current vessel back into the builder as its own design (Fly Another Version).
    public string OpenBuilderFromFlightDesign()
    {
        if (Flight is null) { return "(no flight)"; }
        // Cleared first so the name returned below can only come from this call. "(none)" means
        // the controller set nothing.
        BuilderHandoff.PendingBlueprint = null;
        Flight.Controller.OpenBuilderFromFlight();
        return BuilderHandoff.PendingBlueprint?.Name ?? "(none)";
    }

    // Rebuild the design this vessel was launched with (Fly Again): exactly that design, not a live snapshot.
    public string RebuildFromFlightDesign()
    {
        if (Flight is null) { return "(no flight)"; }
        BuilderHandoff.PendingBlueprint = null;
        Flight.Controller.RebuildFromFlight();
        return BuilderHandoff.PendingBlueprint?.Name ?? "(none)";
    }

    public string PendingReplaceVesselId() => BuilderHandoff.PendingReplaceVesselId ?? "";

    // RELAUNCH: one step — restart back into the same craft and stage, no builder.
    public bool RelaunchFromFlight()
    {
        if (Flight is null) { return Fail("no flight scene"); }
        Flight.Controller.RestartFromLaunchBlueprint();
        return true;
    }

    // True when the active vessel is the client's own and its name contains `name`.
    public bool ActiveIsOwnNamed(string name)
    {
        if (Flight is null || Bootstrap.Session is not { Client: { } c } session) { return false; }
        // HasActiveVessel is checked before ActiveVessel is read.
        return session.World.HasActiveVessel
            && session.World.ActiveVessel.Name.Contains(name, StringComparison.Ordinal)
            && c.IsMine(session.World.ActiveVesselId);
    }

    // The id of the client's own craft whose name contains `name`.
    public string OwnCraftIdNamed(string name)
    {
        if (Bootstrap.Session is not { Client: { } c } session) { return ""; }
        foreach (var v in session.World.Vessels)
        { if (c.IsMine(v.Id) && v.Name.Contains(name, StringComparison.Ordinal)) { return v.Id; } }
        return "";
    }

    // The client's own crafts, name/id (diagnostic — shows which vessels a client started with).
    public string OwnCraftList()
    {
        if (Bootstrap.Session is not { Client: { } c } session) { return "(no client)"; }
        var list = new List<string>();
        foreach (var v in session.World.Vessels)
        { if (c.IsMine(v.Id)) { list.Add(v.Name + "/" + v.Id); } }
        return string.Join(", ", list);
    }

    public bool DeleteActiveCraft()
    {
        if (Bootstrap.Session is not { Client: { } c } session) { return Fail("no client"); }
        c.RequestRemoveVessel(session.World.ActiveVesselId);
        return true;
    }

    // Enter the builder with a two-stage rocket preloaded AND keep the shared session connected.
    public bool ClientStageTwoStageLaunch()
    {
        if (!ClientStageLaunch()) { return false; }
        BuilderHandoff.PendingBlueprint = TwoStages();
        return true;
    }

    // The first crewed part and its first crew member.
    private static (string partInstanceId, string crewMemberId)? FirstSeat(Vessel vessel)
    {
        // Picks the first part with any crew, in CrewByPart enumeration order.
        foreach (var (partInstanceId, crew) in vessel.State.CrewByPart)
        { if (crew.Count > 0) { return (partInstanceId, crew[0].Id); } }
        return null;
    }

    // Vessels this instance holds locally, structures excluded.
    public int OwnCraftCount()
    {
        if (Bootstrap.Session is not { } session) { return 0; }
        int n = 0;
        foreach (var vessel in session.World.Vessels)
#if GARLEZA_OTHER_VERSION
        { if (!vessel.Remote && vessel.Kind != VesselKind.Structure) { n++; } }
#else
        { if (!vessel.Remote) { n++; } }
#endif
        return n;
    }

    public bool RequestEvaFromActive()
    {
        if (Bootstrap.Session is not { } session) { return Fail("no session"); }
        var craft = session.World.ActiveVessel;
        if (craft.Remote) { return Fail("active craft is remote"); }
        if (FirstSeat(craft) is not { } seat) { return Fail("no crew aboard " + craft.Id); }
        session.Sim.Input.EvaExitPartInstanceId = seat.partInstanceId;
        session.Sim.Input.EvaExitCrewMemberId = seat.crewMemberId;
        return true;
    }

    public bool ActiveIsOwnAstronaut()
        => Bootstrap.Session is { } session
           && session.World.ActiveVessel is { Remote: false } astronaut
           && astronaut.Kind == VesselKind.Astronaut;

    // Puts the astronaut at a hatch of its own pod craft and checks that boarding becomes possible.
    public bool WalkToOwnHatch()
    {
        if (Bootstrap.Session is not { } session) { return Fail("no session"); }
        var world = session.World;
        var astronaut = world.ActiveVessel;
        if (astronaut.Kind != VesselKind.Astronaut || astronaut.Remote) { return Fail("not on eva"); }
        Vessel? craft = null;
        foreach (var v in world.Vessels)
        { if (!v.Remote && v.Kind == VesselKind.Player && VesselKindPolicy.HasCommandPod(v)) { craft = v; } }
        if (craft is null) { return Fail("no own pod craft"); }
        Vec2D spot = default;
        foreach (var part in craft.Blueprint!.Parts)
        {
            if (PartCatalog.Resolve(part)?.Crew is null) { continue; }
            // spot is filled only when a hatch position is found for this part.
            if (!EvaResolver.TryFindHatchSpot(world, craft, part.InstanceId, out spot, astronaut)) { continue; }
            astronaut.State.Position = spot;
            // Matching the craft's velocity keeps the astronaut from drifting off the hatch before
            // boarding.
            astronaut.State.Velocity = craft.State.Velocity;
            // Recomputed immediately so the candidate check below does not wait for a simulation
            // tick.
            EvaResolver.UpdateBoardCandidate(world, astronaut);
            // A candidate on another vessel does not count, so the remaining crewed parts are
            // still tried.
            if (world.EvaBoardCandidate?.VesselId == craft.Id) { return true; }
        }
        return Fail("no hatch of " + craft.Id + " within reach");
    }

    public bool BoardCandidateReady() => Bootstrap.Session is { } s && s.World.EvaBoardCandidate is not null;

    public bool RequestBoard()
    {
        if (Bootstrap.Session is not { } session) { return Fail("no session"); }
        session.Sim.Input.BoardRequested = true;
        return true;
    }

    // True once the active vessel is an own crewed craft again — the kerbal is aboard.
    public bool ActiveIsOwnPodCraft()
        => Bootstrap.Session is { } session
           && session.World.ActiveVessel is { Remote: false, Kind: VesselKind.Player } pod
           && VesselKindPolicy.HasCrewAboard(pod);

    public bool RequestPlantFlag()
    {
        if (Bootstrap.Session is not { } session) { return Fail("no session"); }
        session.Sim.Input.PlantFlagRequested = true;
        return true;
    }

    /// <summary>
    /// -1 means no session, distinct from a world with zero flags.
    /// </summary>
    public int FlagCount() => Bootstrap.Session is { } session ? session.World.PlantedFlags.Count : -1;

    public bool RequestStage()
    {
        if (Bootstrap.Session is not { } session) { return Fail("no session"); }
        session.Sim.Input.StageNextSeparator = true;
        return true;
    }

    public bool EngineOff()
    {
        if (Bootstrap.Session is not { } session) { return Fail("no session"); }
        session.Sim.Input.EngineForceOff = true;
        return true;
    }

    // Sweeps every local vessel that is not the one being flown, astronauts aside.
    public bool DeleteOwnSpentCraft()
    {
        if (Bootstrap.Session is not { } session) { return Fail("no session"); }
        var world = session.World;
        bool removed = false;
        foreach (var vessel in world.Vessels)
        {
            // The flown vessel and astronauts are kept. The guest asks the server to remove, while
            // the host removes directly.
            if (vessel.Remote || vessel.Id == world.ActiveVesselId) { continue; }
            if (vessel.Kind == VesselKind.Astronaut) { continue; }
            if (session.Client is { } c) { c.RequestRemoveVessel(vessel.Id); }
            else if (session.Host is { } h) { h.RemoveVesselAsHost(vessel, true); }
            removed = true;
        }
        return removed || Fail("nothing to delete");
    }

    public bool RelayedExplosionSeen { get; private set; }

    public override void _Process(double delta)
    {
        // A latch: once a replicated shatter event is seen, the flag stays set and scanning stops.
        // Only Replicated events count, not local crashes.
        if (RelayedExplosionSeen || Bootstrap.Session is not { } session) { return; }
        foreach (var e in session.World.SimEvents)
        { if (e is VesselShatteredEvent { Replicated: true }) { RelayedExplosionSeen = true; GD.Print("MP_PLAY relayed explosion seen"); return; } }
    }

    public bool RelayedExplosionArrived() => RelayedExplosionSeen;

    // After the crash under test: no local craft left, only debris.
    public bool OwnCraftShattered()
    {
        if (Bootstrap.Session is not { } session) { return false; }
        int owned = 0, debris = 0;
        foreach (var vessel in session.World.Vessels)
        {
            if (vessel.Remote) { continue; }
            if (vessel.Kind == VesselKind.Player) { owned++; }
            if (vessel.Kind == VesselKind.Debris) { debris++; }
        }
        // Requires zero own craft and at least one debris, so an empty world does not pass.
        return owned == 0 && debris > 0;
    }

    public bool HostCanTakeOverUnattendedGuestPod()
    {
        if (Bootstrap.Session is not { } session || ServerHost is not { } host)
        { return Fail("no host session"); }
        // On the host this is the host's own peer id, or "host" without a client. Vessels leased
        // to it are skipped below.
        string guestPeer = session.Client?.PeerId ?? "host";
        foreach (var vessel in session.World.Vessels)
        {
            if (!vessel.Remote || vessel.Kind != VesselKind.Player) { continue; }
            string? owner = host.LeaseOwner(vessel.Id);
            if (owner is null || owner == guestPeer) { continue; }
            if (!host.CanTakeOver(vessel.Id, guestPeer, out string reason))
            { return Fail("unattended pod remained reserved: " + reason); }
            // Takeover must leave crew identities with the guest. Any member recognised as this
            // session's crew fails the check.
            foreach (var (_, apparatus) in vessel.State.CrewByPart)
                foreach (var member in apparatus)
                    if (session.IsMyCrew(member.Id)) { return Fail("the guest crew became host crew"); }
            GD.Print("MP_PLAY unattended pod available; crew identity preserved");
            return true;
        }
        return Fail("no guest pod to check");
    }

    public bool GuestPodIsHostsNow()
    {
        if (Bootstrap.Session is not { } session || session.Client is not { } guest)
        { return false; }
        foreach (var vessel in session.World.Vessels)
        {
            if (vessel.Kind == VesselKind.Player && vessel.Remote
                && vessel.LeaseOwnerId != guest.PeerId && vessel.Name == "Simple Two Stages")
            { return true; }
        }
        return false;
    }

    public bool GuestRetakesPod()
    {
        if (Bootstrap.Session is not { } session || session.Client is not { } guest)
        { return Fail("no client session"); }
        foreach (var vessel in session.World.Vessels)
        {
            if (vessel.Kind != VesselKind.Player || !vessel.Remote ||
                vessel.Name != "Simple Two Stages")
            { continue; }
            // Returns as soon as the lease is requested; GuestOwnsAPod observes whether it was
            // granted.
            guest.RequestLease(vessel.Id);
            return true;
        }
        return Fail("no pod to retake");
    }

    public bool GuestOwnsAPod()
    {
        if (Bootstrap.Session is not { } session || session.Client is not { } guest)
        { return false; }
        foreach (var vessel in session.World.Vessels)
        {
            if (vessel.Kind == VesselKind.Player && !vessel.Remote && guest.IsMine(vessel.Id))
            { return true; }
        }
        return false;
    }

    public bool HostSeesGuestAstronaut()
    {
        if (ServerHost is not { } host) { return false; }
        foreach (var vessel in host.ServerWorld.Vessels)
        {
            if (vessel.Kind != VesselKind.Astronaut) { continue; }
            string? owner = host.LeaseOwner(vessel.Id);
            if (owner is not null && owner != HostOwnPeerId) { return true; }
        }
        return false;
    }

    public bool ClientSeesHostAstronaut()
    {
        if (Bootstrap.Session is not { IsClient: true } client) { return false; }
        foreach (var vessel in client.World.Vessels)
        {
            if (vessel.Remote && vessel.Kind == VesselKind.Astronaut &&
                vessel.LeaseOwnerId != client.Client?.PeerId)
            { return true; }
        }
        return false;
    }

    public bool WriteMarker(string path)
    {
        // FileAccess.Open returns null on failure; the handle is closed when the method exits.
        using var f = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        if (f is null) { return Fail("cannot write " + path); }
        f.StoreString("ok");
        return true;
    }

    public bool MarkerExists(string path) => FileAccess.FileExists(path);

    public string Digest()
    {
        if (Bootstrap.Session is not { } session) { return "no session"; }
        var world = session.World;
        var parts = new List<string>();
        foreach (var vessel in world.Vessels)
        {
            // Owner column: the host reads its lease table, and unleased vessels show as "host". A
            // client shows its own peer id or the vessel's lease owner. Sessions with neither show
            // "local".
            string owner = session.Host is { } host ? host.LeaseOwner(vessel.Id) ?? "host"
                : session.Client is { } client
                    ? (client.IsMine(vessel.Id) ? client.PeerId : vessel.LeaseOwnerId ?? "host")
                    : "local";
            int crew = 0;
            foreach (var (_, apparatus) in vessel.State.CrewByPart)
            { crew += apparatus.Count; }
            // Fields are id:kind:part count:crew count:owner:name; a missing blueprint counts as 0
            // parts.
            parts.Add($"{vessel.Id}:{vessel.Kind}:{vessel.Blueprint?.Parts.Count ?? 0}:{crew}:{owner}:{vessel.Name}");
        }
        // Ordinal sort makes the digest independent of vessel enumeration order, so host and guest
        // strings can be compared directly.
        parts.Sort(StringComparer.Ordinal);
        return string.Join(";", parts) + $"|flags={world.PlantedFlags.Count}";
    }

    public string Describe()
    {
        if (Bootstrap.Session is not { } session) { return "no session"; }
        var sb = new System.Text.StringBuilder();
        sb.Append(session.IsClient ? "client" : session.Host is not null ? "host" : "local");
        sb.Append(" t=").Append(session.World.SimTime.ToString("0.0"));
        sb.Append(" active=").Append(session.World.ActiveVesselId);
        sb.Append(" warp=").Append(session.Sim.TimeWarp.EffectiveRate.ToString("0.#"));
        sb.Append(" sync=").Append(session.SyncState).Append(" ahead=").Append(session.SecondsAheadOfServer.ToString("0.0"));
        if (ServerHost is { } host) { sb.Append(" server t=").Append(host.ServerWorld.SimTime.ToString("0.0")).Append(" bubbles=").Append(host.BubbleCount); }
        foreach (var vessel in session.World.Vessels)
        {
            sb.Append(' ').Append(vessel.Id).Append(vessel.Remote ? "(remote" : "(local")
                .Append(vessel.LeaseOwnerId is { } o ? "," + o : "")
                .Append(vessel.Rails is not null ? ",rails" : "")
                .Append(") alt=").Append(vessel.PrimaryBody.SurfaceAltitudeAt(vessel.State.Position).ToString("0"));
            // Position is printed in kilometres, rounded to whole numbers.
            sb.Append(" pos=").Append((vessel.State.Position.X / 1000).ToString("0")).Append(',').Append((vessel.State.Position.Y / 1000).ToString("0"));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Prints with the MP_SMOKE_FAIL prefix and always returns false, so callers can write return
    /// Fail(...) or x || Fail(...).
    /// </summary>
    private static bool Fail(string why) { GD.Print("MP_SMOKE_FAIL ", why); return false; }
}
