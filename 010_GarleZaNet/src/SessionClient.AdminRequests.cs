using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Net.Transport;

namespace GarleZa.Net;

public sealed partial class SessionClient
{
    /// <summary>Same rule the host applies, over the client's own predicted world: another
    /// player's pilot is never refused, and this player may control a craft unless it is locked
    /// against them.</summary>
    private bool PredictedMayControl(Vessel craft, EncounterPilot pilot)
    {
        // Only this player's own pilot is checked against the lock. Any other pilot passes here
        // and is left to the host.
        return pilot.Id != PeerId || !LockedAgainstMe(craft);
    }

    /// <summary>The same rule the host applies (<c>GameSession.ParticipantRefusesJoin</c>), over the
    /// client's own predicted world.</summary>
    private bool PredictedJoinRefused(Vessel actor, Vessel target)
    {
        var session = Session;
        // With no session or an unlockable target nothing is refused locally, and the host still
        // decides.
        if (session is null || !CraftLockPolicy.IsLockable(target)) return false;
        var owners = CraftOwnersOf(target.Id);
        // A lockable craft with no owners of record has nobody to refuse consent, so joining is
        // allowed.
        if (owners.Count == 0) return false;
        // Host powers on either side count for both. Any non-null unconsenting owner means the
        // join is refused.
        return CraftLockPolicy.UnconsentingOwner(
                owners, target.UnlockedBy,
                FlierKey(session, actor, out bool cohost), FlierKey(session, target, out bool targetCohost),
                cohost || targetCohost) is not null;
    }

    /// <summary>This player's roster key for <paramref name="vessel"/> -- which is also the key
    /// <c>MsgAuthority</c> stamps on anything they send, so the key the host checks is the key we
    /// predict with.</summary>
    private string? FlierKey(GameSession session, Vessel vessel, out bool hostPowers)
    {
        hostPowers = false;
        // This player's active craft uses their own key, and its host powers come from co-host
        // status.
        if (vessel.Id == session.World.ActiveVesselId && IsMine(vessel.Id))
        {
            hostPowers = IsCoHost;
            return OwnerKey;
        }
        // The world's current instance is preferred when present, and the passed vessel is used
        // otherwise.
        var pilot = session.PilotPeerOf(session.World.ById(vessel.Id) ?? vessel);
        if (pilot is null) return null;
        // The host's pilot always carries host powers.
        if (pilot == "host")
        {
            hostPowers = true;
            return HostKey;
        }
        // The tuple sets hostPowers only when the peer is known with a non-empty key. An unknown
        // peer or an empty key yields null and leaves hostPowers false.
        return _peers.TryGetValue(pilot, out var info) && info.Key.Length > 0
            ? (hostPowers = info.CoHost, info.Key).Item2 : null;
    }

    /// <summary>Installs the client's local copy of the lock rules over its own predicted world and
    /// the keys this client knows: the join refusal, the rider's may-control check and the
    /// owners-of-record lists. They go onto the world, the local presentation and, when given, the
    /// encounter simulator. The host holds the same rules over the whole truth and refuses anything
    /// this copy wrongly waves through.</summary>
    internal void InstallLockRules(WorldState world, EncounterSimulator? encounter)
    {
        // The delegates are created once and reused on every reinstall, so the world, the
        // presentation and the encounter always hold the same instances.
        _joinRule ??= PredictedJoinRefused;
        _riderRule ??= PredictedMayControl;
        _commOwnersRule ??= v => CraftOwnersOf(v.Id);
        world.JoinRefused = _joinRule;
        world.CommOwners = _commOwnersRule;
        _localPresentation.JoinPolicy = _joinRule;
        _localPresentation.RiderPolicy = _riderRule;
        _localPresentation.CommOwners = _commOwnersRule;
        _localPresentation.CommPathWorld = Session?.World;
        if (encounter is not null)
        {
            encounter.MayControl = _riderRule;
            encounter.State.JoinRefused = _joinRule;
            encounter.State.CommOwners = _commOwnersRule;
            var encounterWorld = Session?.World;
            // The comm path world is set only when the encounter runs on a separate state from the
            // session world.
            if (encounterWorld is not null && !ReferenceEquals(encounter.State, encounterWorld))
                encounter.State.CommPathWorld = encounterWorld;
        }
    }

    /// <summary>Craft the host reported across its whole galaxy. Filled on demand through
    /// <see cref="RequestCraftsElsewhere"/> and replaced wholesale on every accepted answer,
    /// including an empty one.</summary>
    public IReadOnlyList<CraftElsewhere> CraftsElsewhere => _craftsElsewhere;

    /// <summary>
    /// Total craft the host reported with <see cref="CraftsElsewhere"/>' answer, never below the
    /// number of listed rows. 0 until the first valid answer.
    /// </summary>
    public int CraftsElsewhereTotal { get; private set; }

    /// <summary>
    /// Advanced once per accepted <c>crafts_elsewhere</c> answer -- including a valid empty
    /// answer -- so UI presenters can poll a read-only signal instead of subscribing to
    /// <see cref="SessionClient"/>'s many network events.
    /// </summary>
    public ulong CraftsElsewhereRevision { get; private set; }

    /// <summary>Asks the host for its galaxy-wide craft list (see <see cref="CraftsElsewhere"/>).
    /// Sent only while joined to a host that supports journeys.</summary>
    public void RequestCraftsElsewhere()
    {
        // Outside a joined session, or without journey support, the request is dropped silently.
        if (State != Phase.Joined || !HostSupportsJourneys) return;
        SendAuthorityMessage(NetProtocol.Message("crafts_elsewhere_request"), PacketLane.Control);
    }

    /// <summary>Asks the host to switch this player to a craft listed in <see cref="CraftsElsewhere"/>.
    /// Returns a localized refusal while not joined, not in sync, on a journey, or while a launch
    /// is still outstanding; null once the request is sent.</summary>
    public string? FlyCraftElsewhere(string vesselId)
    {
        // The checks run in this order, so only the first failing reason is reported.
        if (State != Phase.Joined) return Loc.T("Not connected to the host.");
        if (IsJourney || SyncState != SyncPhase.InSync)
            return Loc.T("Sync first, then switch to a craft in another system.");
        if (LaunchAwaitingCraft) return Loc.T("Wait for your launch to finish.");
        var msg = NetProtocol.Message("craft_elsewhere_fly");
        msg["vessel"] = vesselId;
        SendAuthorityMessage(msg, PacketLane.Control);
        return null;
    }

    private bool HandleCraftsElsewhere(JsonObject msg)
    {
        if (NetProtocol.TypeOf(msg) != "crafts_elsewhere") return false;
        // Returning true still consumes a crafts_elsewhere message received while not joined.
        // False only means the message is of another type.
        if (State != Phase.Joined) return true;
        // An oversized array is refused outright rather than truncated, so no partial list is ever
        // shown.
        if (msg["items"] is not JsonArray arr || arr.Count > HeldMotionCrafts)
            return true;
        // Display text is cut to its first 120 characters. A 200-character name keeps 120.
        string Clip(string text) => text.Length <= 120 ? text : text[..120];
        var parsed = new List<CraftElsewhere>(arr.Count);
        foreach (var node in arr)
        {
            // A single non-object row drops the whole answer, not just that row.
            if (node is not JsonObject o) return true;
            var vessel = NetProtocol.Str(o, "vessel");
            var sys = NetProtocol.Str(o, "system");
            // Vessel and system ids must be 1 to 256 characters. They are rejected rather than
            // clipped, because a clipped id would name a different craft.
            if (vessel.Length is 0 or > 256 || sys.Length is 0 or > 256) return true;
            parsed.Add(new CraftElsewhere(vessel, Clip(NetProtocol.Str(o, "name")), sys,
                Clip(NetProtocol.Str(o, "body")), Clip(NetProtocol.Str(o, "situation")),
                NetProtocol.OptStr(o, "pilot") is { } pilot ? Clip(pilot) : null));
        }
        // The list is swapped only after every row has parsed, so a bad row leaves the previous
        // list and revision untouched.
        _craftsElsewhere = parsed.AsReadOnly();
        // The total never falls below the number of rows. Five rows with a total of 3 give 5, and
        // five rows with no total also give 5.
        CraftsElsewhereTotal = Math.Max(_craftsElsewhere.Count, NetProtocol.Int(msg, "total", _craftsElsewhere.Count));
        // The revision advances even for a valid empty list, so pollers see that the list was
        // cleared.
        CraftsElsewhereRevision++;
        return true;
    }
    public bool IsCoHost { get; private set; }
    public bool IsHosting { get; private set; }

    /// <summary>Records a concise local fact for <see cref="FlushNotices"/> to emit later.</summary>
    public void NotifyLocal(string text) => _pendingNotices.Add(text);

    /// <summary>Emits pending notices into a concrete world.</summary>
    private void FlushNotices(WorldState world)
    {
        // Notices are emitted in the order they were recorded.
        for (int i = 0; i < _pendingNotices.Count; i++)
            world.SimEvents.Add(new SessionNoticeEvent { Text = _pendingNotices[i] });
        // Cleared after emitting, so each notice reaches exactly one world.
        _pendingNotices.Clear();
    }

    /// <summary>Sends a request the host may refuse.</summary>
    public void RequestAdmin(string kind, string? targetPeerId)
    {
        if (State != Phase.Joined) return;
        var msg = NetProtocol.Message("admin");
        msg["kind"] = kind;
        // The target is left out entirely when there is none, rather than being sent as null.
        if (targetPeerId is not null) msg["target"] = targetPeerId;
        SendAuthorityMessage(msg, PacketLane.Control);
    }

    /// <summary>Asks the host to move one of this client's own craft to another craft.</summary>
    public void RequestTeleport(string vesselId, string targetVesselId)
    {
        // A craft this client does not own is never sent, and the call does nothing.
        if (State != Phase.Joined || !IsMine(vesselId)) return;
        var msg = NetProtocol.Message("teleport");
        msg["vessel"] = vesselId;
        msg["to"] = targetVesselId;
        SendAuthorityMessage(msg, PacketLane.Control);
    }

    /// <summary>Asks the host to move one of this client's own craft to another player, named by
    /// their roster id; the target vessel is sent empty.</summary>
    public void RequestTeleportToPlayer(string vesselId, string targetPeerId)
    {
        if (State != Phase.Joined || !IsMine(vesselId)) return;
        var msg = NetProtocol.Message("teleport");
        msg["vessel"] = vesselId;
        // An empty "to" combined with "toPeer" names a player as the target instead of a craft.
        msg["to"] = "";
        msg["toPeer"] = targetPeerId;
        SendAuthorityMessage(msg, PacketLane.Control);
    }

    /// <summary>True once the host reports that it allows spectating across systems.</summary>
    public bool HostSpectatesAcrossSystems { get; private set; }

    /// <summary>Spectate request for the player named by <paramref name="targetPeerId"/>.
    /// <paramref name="returnVesselId"/>, when supplied, names the craft to return to.</summary>
    public void RequestSpectate(string targetPeerId, string? returnVesselId)
    {
        if (State != Phase.Joined) return;
        var msg = NetProtocol.Message("spectate");
        msg["target"] = targetPeerId;
        // The return craft is left out when not supplied.
        if (returnVesselId is not null) msg["return"] = returnVesselId;
        SendAuthorityMessage(msg, PacketLane.Control);
    }

    /// <summary>Last known galactic position of another player, or null when none has arrived for
    /// them yet. Read-only projection of data already replicated here; sends nothing.</summary>
    public PlayerGalacticPosition? PlayerPositionOf(string peerId)
    {
        // This is a linear scan that returns the first entry for the peer.
        foreach (var p in _playerPositions)
            if (p.PeerId == peerId) return p;
        return null;
    }

    /// <summary>Asks the host to lift one of this client's own craft by <paramref name="metres"/>.</summary>
    public void RequestLiftUp(string vesselId, double metres)
    {
        if (State != Phase.Joined || !IsMine(vesselId)) return;
        var msg = NetProtocol.Message("teleport");
        msg["vessel"] = vesselId;
        msg["lift"] = metres;
        SendAuthorityMessage(msg, PacketLane.Control);
    }

    /// <summary>Asks the host to move one of this client's own craft to a destination, and warms
    /// the destination body's system locally.</summary>
    public void RequestTeleportTo(string vesselId, TeleportDestination destination)
    {
        if (State != Phase.Joined || !IsMine(vesselId)) return;
        var msg = NetProtocol.Message("teleport");
        msg["vessel"] = vesselId;
        NetProtocol.WriteDestination(msg, destination);
        SendAuthorityMessage(msg, PacketLane.Control);
        // The destination system is warmed after the request goes out, whatever the host answers.
        WarmSystemOf(destination.BodyId);
    }

    /// <summary>
    /// All four flags travel in every request, so each call states the whole set rather than a
    /// single change.
    /// </summary>
    public void RequestRules(bool drills, bool bombs, bool takeover, bool teleport)
    {
        if (State != Phase.Joined) return;
        var msg = NetProtocol.Message("admin");
        msg["kind"] = "rules";
        msg["drills"] = drills;
        msg["bombs"] = bombs;
        msg["takeover"] = takeover;
        msg["teleport"] = teleport;
        SendAuthorityMessage(msg, PacketLane.Control);
    }

    /// <summary>Host-only: switches this world's comm network rule on or off.</summary>
    public void RequestCommNetwork(bool on)
    {
        if (State != Phase.Joined) return;
        var msg = NetProtocol.Message("admin");
        msg["kind"] = "comm_network";
        msg["on"] = on;
        SendAuthorityMessage(msg, PacketLane.Control);
    }


    /// <summary>Host-only: sets <c>SharedWorldRules.DebrisLifetimeSeconds</c>. 0/missing means off.</summary>
    public void RequestDebrisLifetime(double seconds)
    {
        if (State != Phase.Joined) return;
        var msg = NetProtocol.Message("admin");
        msg["kind"] = "debris_lifetime";
        msg["seconds"] = seconds;
        SendAuthorityMessage(msg, PacketLane.Control);
    }

    /// <summary>Host-only: sets <c>SharedWorldRules.MaxHingeSpeedRadPerSec</c>, pushed downstream
    /// in every snapshot's rules block.</summary>
    public void RequestMaxHingeSpeed(double radPerSec)
    {
        if (State != Phase.Joined) return;
        var msg = NetProtocol.Message("admin");
        msg["kind"] = "max_hinge_speed";
        msg["radPerSec"] = radPerSec;
        SendAuthorityMessage(msg, PacketLane.Control);
    }

    /// <summary>Sends THIS player's own requested cheats. The host independently honors or refuses
    /// them under its allowed-cheats cap.</summary>
    public void RequestCheats(WorldCheats cheats)
    {
        if (State != Phase.Joined) return;
        var msg = NetProtocol.Message("cheats");
        NetProtocol.WriteCheats(msg, cheats, "cheats");
        SendAuthorityMessage(msg, PacketLane.Control);
    }

    /// <summary>Sends one body's colony-sharing flag. The host returns the complete value in its
    /// next world.</summary>
    public void RequestColonySharing(string bodyId, bool share)
    {
        if (State != Phase.Joined) return;
        var msg = NetProtocol.Message("colony_sharing");
        msg["body"] = bodyId;
        msg["share"] = share;
        SendAuthorityMessage(msg, PacketLane.Control);
    }

    /// <summary>Host-only: sets the admin cap on which player cheats are allowed.</summary>
    public void RequestAllowedCheats(WorldCheats allowed)
    {
        if (State != Phase.Joined) return;
        var msg = NetProtocol.Message("admin");
        msg["kind"] = "allowed_cheats";
        NetProtocol.WriteCheats(msg, allowed, "cheats");
        SendAuthorityMessage(msg, PacketLane.Control);
    }

    /// <summary>Sends local markers to the host; remote markers arrive through the next world.</summary>
    public void SendMarker(string bodyId, GarleZa.Core.Maths.Vec2D position)
    {
        if (State != Phase.Joined) return;
        var msg = NetProtocol.Message("mark");
        msg["b"] = bodyId;
        msg["x"] = position.X;
        msg["y"] = position.Y;
        SendAuthorityMessage(msg, PacketLane.Control);
    }

    public IReadOnlyList<PlayerGalacticPosition> PlayerPositions => _playerPositions;
    public int PlayerPositionsRevision { get; private set; }

    /// <summary>Applies a host rules block onto <paramref name="rules"/>; missing keys fall back to
    /// their defaults.</summary>
    private void ApplyRules(JsonObject msg, SharedWorldRules rules)
    {
        // Every key is written on each call, so a key missing from a later block resets to its
        // default rather than keeping the earlier value.
        rules.AllowDrills = NetProtocol.Bool(msg, "drills", false);
        rules.AllowBombs = NetProtocol.Bool(msg, "bombs", false);
        // Absent reads as allowed, deliberately: an older/other build predating the key must keep
        // behaving as it always did rather than suddenly forbidding it.
        rules.AllowTakeover = NetProtocol.Bool(msg, "takeover", true);
        rules.AllowTeleport = NetProtocol.Bool(msg, "teleport", false);
        rules.EveryoneCoHost = NetProtocol.Bool(msg, "everyoneCohost", false);
        // A missing value reads as off.
        rules.DebrisLifetimeSeconds =
            SharedWorldRules.NormalizeDebrisLifetime(NetProtocol.Num(msg, "debrisLifetime", 0));
        // Missing reads as a +/-pi/s ceiling, not as "no cap".
        rules.MaxHingeSpeedRadPerSec =
            SharedWorldRules.NormalizeMaxHingeSpeed(NetProtocol.Num(msg, "maxHingeSpeed", Math.PI));
        // An absent/garbled value reads as the zero mask -- an admin cap that was never sent must
        // NOT collapse to "everything allowed".
        rules.AllowedCheats = NetProtocol.ReadCheats(msg, "allowedCheats") ?? default;
        rules.CommNetwork = NetProtocol.Bool(msg, "comms", false);
    }

    /// <summary>Clears any local world cheats, then restores the player cheats and colony sharing
    /// from the message, replacing each only where it differs from what the world already holds.</summary>
    private static void ApplyCheats(JsonObject msg, WorldState world)
    {
        var before = WorldCheats.Capture(world);
        // World cheats are cleared only when any are set.
        if (!before.IsNone)
            default(WorldCheats).ApplyTo(world);
        var players = NetProtocol.ReadPlayerCheats(msg);
        // Player cheats and colony sharing are replaced only when they differ from what the world
        // already holds.
        if (!world.SamePlayerCheats(players))
            world.ReplacePlayerCheats(players);
        var colony = NetProtocol.ReadColonySharing(msg);
        if (!world.ColonySharing.SameAs(colony))
            world.ColonySharing = colony;
    }

    // --- transport accessors -----------------------------------------------------------------
    public double RttSeconds => _hasRtt ? _rttSeconds : 0.0;
    public bool HasRtt => _hasRtt;

    /// <summary>Local real-time clock in seconds.</summary>
    public Func<double> RealTime { get; set; }

    /// <summary>True while a launch request is waiting for the host's answer.</summary>
    public bool LaunchPending => _pendingLaunchRequestId is not null;

    /// <summary>True while a launch is pending or its craft has not arrived yet.</summary>
    public bool LaunchAwaitingCraft => _pendingLaunchRequestId is not null || _launchAwaitingCraftId is not null;

    public string? PlayerName { get; private set; }
    public string? RoomCode { get; set; }
    public Phase State { get; private set; }

    /// <summary>The host's sim time extrapolated by local real time since the last host clock, or the
    /// local world's sim time when no host clock has been received.</summary>
    public double HostTimeNow
    {
        get
        {
            // NaN means no host clock has arrived yet. For example, host time 100 stamped at real
            // time 50, read at real time 52.5, gives 102.5.
            if (!double.IsNaN(_lastHostSimTime))
                return _lastHostSimTime + (RealTime() - _lastHostClockReal);
            return Session?.World.SimTime ?? 0.0;
        }
    }

    public int ModsDownloaded { get; private set; }
    public string? PeerId { get; private set; }
    public string? HostName { get; private set; }
    public bool HostDedicated { get; private set; }
    public string? RejectReason { get; private set; }
    public GameSession? Session { get; private set; }
    public IReadOnlyDictionary<string, PeerInfo> Peers => _peers;
    internal Dictionary<string, PeerInfo>.ValueCollection PeerValues => _peers.Values;
    public IReadOnlyDictionary<string, string> Leases => _leases;
    public Action<string>? Log { get; set; }
    public string? LastLaunchedVesselId { get; private set; }
    public string? LastLaunchError { get; private set; }

    /// <summary>Reinstalls the lock rules on a freshly loaded <paramref name="world"/> and reapplies
    /// the last host rules and cheats onto it. The rules part is a no-op when none has been
    /// received yet.</summary>
    internal void ReapplyLastRules(WorldState world)
    {
        // The lock rules are installed even before any host rules arrive. No encounter is passed,
        // so only the world and the presentation receive them.
        InstallLockRules(world, null);
        var rules = _lastRules;
        // Nothing has been received yet, so the world keeps its own rules and cheats.
        if (rules is null) return;
        ApplyRules(rules, world.SharedRules);
        ApplyCheats(rules, world);
    }

    /// <summary>Asks the host to rename this player; an empty cleaned name is not sent.</summary>
    public void RequestRename(string name)
    {
        // The name is cleaned before the state check, and a name that cleans to empty is never
        // sent.
        var clean = PlayerNames.Clean(name);
        if (clean.Length == 0 || State != Phase.Joined) return;
        var msg = NetProtocol.Message("rename");
        msg["name"] = clean;
        SendAuthorityMessage(msg, PacketLane.Control);
    }
}
