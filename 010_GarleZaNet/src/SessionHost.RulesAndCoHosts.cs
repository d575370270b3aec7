using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Persistence;
using GarleZa.Core.Career;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
    public string RoomCode { get; set; }

    /// <summary>
    /// Adopts a broker-assigned room on a session that came up without one, so
    /// a game that started before the relay was reachable can still be offered
    /// to friends afterwards. Refused when a room is already open, when the
    /// session has been closed while the code was still being issued, when
    /// <paramref name="code"/> is blank, or when <paramref name="listener"/>
    /// is not open.
    /// </summary>
    public bool TryAttachRoom(string code, RelayHostListener listener)
    {
        // On refusal the passed listener is closed here, so a caller that hands one over never has
        // to close it.
        if (_closed || RoomOpen || !listener.IsOpen || string.IsNullOrWhiteSpace(code))
        {
            listener.Close();
            return false;
        }
        // A dead relay listener standing in the way would silence every
        // guest the code was shared with, so it is replaced rather than raced.
        for (int i = _listeners.Count - 1; i >= 0; i--)
        {
            if (_listeners[i] is RelayHostListener stale && !stale.IsOpen)
            {
                stale.Close();
                _listeners.RemoveAt(i);
            }
        }
        AddListener(listener);
        RoomCode = code;
        JsonObject shared = NetProtocol.Message("room_shared");
        shared["room"] = code;
        // Serialized once and sent to every open link. Peers whose link has closed are skipped.
        string text = shared.ToJsonString();
        foreach (Peer peer in _peers)
        {
            if (peer.Link.IsOpen)
            {
                peer.Link.Send(text);
            }
        }
        return true;
    }

    public int? DirectPort { get; set; }

    public IReadOnlyList<Peer> Peers => _peers;

    /// <summary>
    /// Who flies each vessel this session, keyed by vessel id. Unowned
    /// vessels are simply absent. Surfaced so an embedding host can read
    /// ownership without reaching into the protocol.
    /// </summary>
    public IReadOnlyDictionary<string, string> Leases => _leases;

    /// <summary>
    /// Session-life notices. Reading gives the dispatch that records a line
    /// and forwards it; assigning replaces the sink behind it.
    /// </summary>
    public Action<string> Log
    {
        // The dispatch delegate is built once and cached, so every read returns the same instance
        // and the getter never yields null. The setter swaps only the sink behind it.
        get => _logDispatch ??= new Action<string>(RecordAndForwardLog);
        set => _logSink = value;
    }

    /// <summary>Ticks to run per host frame; the fleet's shared time warp.</summary>
    // The warp rate still lives on the world clock during the hosted-state
    // transition. Fleet control must read the authored index; a peer's replayed
    // desired clock must never masquerade as host intent.
    public int HostRequestedIndex => _session.Sim.TimeWarp.CommandedIndex;

    /// <summary>
    /// Whether a player may hijack a vessel already flown in this session. Off,
    /// a vessel must be spare to be adopted. Writes through <see cref="Rules"/>
    /// and announces the change.
    /// </summary>
    public bool AllowTakeover
    {
        get => Rules.AllowTakeover;
        set
        {
            if (Rules.AllowTakeover == value)
            {
                return;
            }
            Rules.AllowTakeover = value;
            BroadcastRules();
            AnnounceRule(HostName, TakeoverRuleName, value);
        }
    }

    /// <summary>
    /// The shared rules. Edited through the setters below, which push the
    /// change to everyone; the gameplay object carries no other copy.
    /// </summary>
    public SharedWorldRules Rules => _session.World.SharedRules;

    /// <summary>Sets every rule at once, pushing one message. The three-argument
    /// form exists for callers that predate the teleport rule.</summary>
    public void SetRules(bool allowDrills, bool allowBombs, bool allowTakeover)
        => SetRules(allowDrills, allowBombs, allowTakeover, Rules.AllowTeleport);

    /// <summary>
    /// Sets every rule at once and, unless <c>quiet</c>, announces each rule
    /// that changed under <paramref name="byName"/>, or the host's name when
    /// none is given. <c>quiet</c> edits without leaving any record: a
    /// restored campaign reasserts that session's own settings, which would
    /// otherwise write a false entry saying someone changed a rule they
    /// never touched.
    /// </summary>
    public void SetRules(bool allowDrills, bool allowBombs, bool allowTakeover, bool allowTeleport, string byName = null, bool quiet = false)
    {
        SharedWorldRules rules = Rules;
        if (rules.AllowDrills == allowDrills && rules.AllowBombs == allowBombs && rules.AllowTakeover == allowTakeover && rules.AllowTeleport == allowTeleport)
        {
            return;
        }
        (bool, bool, bool, bool) was = (rules.AllowDrills, rules.AllowBombs, rules.AllowTakeover, rules.AllowTeleport);
        rules.AllowDrills = allowDrills;
        rules.AllowBombs = allowBombs;
        rules.AllowTakeover = allowTakeover;
        rules.AllowTeleport = allowTeleport;
        // The broadcast happens even when quiet. Quiet only suppresses the announcements.
        BroadcastRules();
        if (quiet)
        {
            return;
        }
        string who = byName ?? HostName;
        // Announcements go out in the order bombs, takeover, teleport, drills, whatever order the
        // arguments come in.
        if (was.Item2 != allowBombs)
        {
            AnnounceRule(who, BombsRuleName, allowBombs);
        }
        if (was.Item3 != allowTakeover)
        {
            AnnounceRule(who, TakeoverRuleName, allowTakeover);
        }
        if (was.Item4 != allowTeleport)
        {
            AnnounceRule(who, TeleportRuleName, allowTeleport);
        }
        if (was.Item1 != allowDrills)
        {
            AnnounceRule(who, DrillsRuleName, allowDrills);
        }
    }

    /// <summary>The one sentence that lands in every session's own log: who
    /// turned which rule on or off. Separate from
    /// <see cref="AnnounceRule(string, string, bool)"/> so the wording
    /// can be asserted without raising a network notice.</summary>
    internal static string RuleChangeNotice(string byName, string rule, bool on)
        => on ? Loc.Wire("{0} turned on {1}.", byName, rule) : Loc.Wire("{0} turned off {1}.", byName, rule);

    private void AnnounceRule(string byName, string rule, bool on)
        => AnnounceText(RuleChangeNotice(byName, rule, on));

    /// <summary>Says one external change to everyone connected and in every
    /// log: this host's own, and each peer's own.</summary>
    private void AnnounceText(string text)
    {
        // The host's own log gets the shown form. Peers and the host notice get the wire form.
        Log?.Invoke(Loc.Show(text));
        for (int i = 0; i < _peers.Count; i++)
        {
            if (_peers[i].Joined)
            {
                Notify(_peers[i], text);
            }
        }

        // A dedicated host has no local player to notify.
        if (!Dedicated)
        {
            NotifyHost(text);
        }
    }

    /// <summary>
    /// Copies the shared rules into every non-authoritative replica so
    /// each domain plays by what everyone else's client sees. The root
    /// world is the same object as the session's, so it is skipped.
    /// </summary>
    private void ApplyRulesToDomains()
    {
        for (int i = 0; i < _authorityDomains.Count; i++)
        {
            WorldState world = _authorityDomains[i].Encounter.State;
            // Copying the root world into itself would do nothing, so the root is skipped before
            // its cheats are reapplied.
            if (!ReferenceEquals(world, _session.World))
            {
                world.SharedRules.CopyFrom(Rules);
                ApplyCheatsTo(world);
            }
        }
        ApplyRulesToJourneys();
    }

    /// <summary>Turns the communications network rule on or off across the whole
    /// session. Returns whether the rule is now the requested one.</summary>
    public bool SetCommNetwork(bool on, string byName = null, bool quiet = false)
    {
        WorldState world = _session.World;
        // True when no program is loaded, or when the program already agrees. Both this and the
        // shared rule must match before the call can return early.
        bool present = world.Progression.Program is not { } program || program.Rules.CommNetwork == on;
        if (Rules.CommNetwork == on && present)
        {
            return true;
        }
        // On failure nothing is broadcast or announced, and false tells the caller the rule did
        // not take.
        if (!CommNetwork.SetEnabled(world, on))
        {
            return false;
        }
        BroadcastRules();
        if (!quiet)
        {
            AnnounceRule(byName ?? HostName, CommNetworkRuleName, on);
        }
        return true;
    }

    /// <summary>When the loaded program says the communications network is on,
    /// the shared rules must agree before anyone joins so peers receive one
    /// truthful snapshot; when it says off, the shared rules stay as they are.</summary>
    private void AdoptCommNetworkFromProgram()
    {
        // Comparing with true also covers a missing program. Off never overwrites a rule that is
        // already on.
        if (_session.World.Progression.Program?.Rules.CommNetwork == true)
        {
            Rules.CommNetwork = true;
        }
    }

    /// <summary>Sets how long detached gear survives before it is cleared
    /// automatically.</summary>
    public void SetDebrisLifetime(double seconds)
    {
        // Normalized before comparing, so a value that normalizes to the current one sends
        // nothing.
        seconds = SharedWorldRules.NormalizeDebrisLifetime(seconds);
        if (Rules.DebrisLifetimeSeconds == seconds)
        {
            return;
        }
        Rules.DebrisLifetimeSeconds = seconds;
        BroadcastRules();
    }

    /// <summary>Sets the reference speed for how fast a hinge or rotor travels
    /// (see <see cref="SharedWorldRules.MaxHingeSpeedRadPerSec"/>):
    /// a rule that changes how the whole simulation moves, so every client
    /// learns it rather than taking a local fidelity setting.</summary>
    public void SetMaxHingeSpeed(double radPerSec)
    {
        // Normalized before comparing, for the same reason as the debris lifetime.
        radPerSec = SharedWorldRules.NormalizeMaxHingeSpeed(radPerSec);
        if (Rules.MaxHingeSpeedRadPerSec == radPerSec)
        {
            return;
        }
        Rules.MaxHingeSpeedRadPerSec = radPerSec;
        BroadcastRules();
    }

    private void ExpireDebris()
    {
        // The delegate is cached so the expiry step does not allocate one every frame.
        _autoClearAllowed ??= CanClearAsDebris;
        // Membership is committed only when the step cleared at least one piece.
        if (_debrisExpiry.Step(_session.World, Rules.DebrisLifetimeSeconds, _autoClearAllowed) > 0)
        {
            CommitExternalMembership(_rootAuthorityRuntime);
        }
    }

    private void CommitExternalMembership(AuthorityDomainRuntime runtime)
    {
        if (runtime is null)
        {
            return;
        }
        // The encounter is reset before membership is committed, so the scheduler sees the state
        // after the mutation.
        runtime.Encounter.ResetAfterExternalMutation();
        _authorityScheduler.CommitMembership(runtime.Domain, Now);
    }

    private JsonObject RulesMessage()
    {
        // Every rule goes into each message, so one message is a complete snapshot.
        SharedWorldRules rules = Rules;
        JsonObject message = NetProtocol.Message("rules");
        message["drills"] = rules.AllowDrills;
        message["bombs"] = rules.AllowBombs;
        message["takeover"] = rules.AllowTakeover;
        message["teleport"] = rules.AllowTeleport;
        NetProtocol.WriteCheats(message, rules.AllowedCheats, "allowedCheats");
        WorldState world = _session.World;
        NetProtocol.WritePlayerCheats(message, world.PlayerCheats);
        NetProtocol.WriteColonySharing(message, world.ColonySharing);
        message["everyoneCohost"] = rules.EveryoneCoHost;
        message["debrisLifetime"] = rules.DebrisLifetimeSeconds;
        message["maxHingeSpeed"] = rules.MaxHingeSpeedRadPerSec;
        message["comms"] = rules.CommNetwork;
        return message;
    }

    /// <summary>Whether everyone who joins is made a co-host automatically.
    /// Turning it on also makes every player already joined a co-host.</summary>
    public void SetEveryoneCoHost(bool on, string byName = null, bool quiet = false)
    {
        if (Rules.EveryoneCoHost == on)
        {
            return;
        }
        Rules.EveryoneCoHost = on;
        BroadcastRules();
        // Logged even when quiet. Quiet only suppresses the announcement.
        Log?.Invoke(on
            ? "Everyone who joins is now a co-host"
            : "Joining players are no longer made co-hosts");
        if (!quiet)
        {
            AnnounceRule(byName ?? HostName, EveryoneCoHostRuleName, on);
        }
        // Turning the rule off demotes nobody. Existing co-hosts keep their seat.
        if (!on)
        {
            return;
        }
        // Each promotion goes out as its own cohost message. These promotions are not written to
        // the campaign record.
        for (int i = 0; i < _peers.Count; i++)
        {
            Peer peer = _peers[i];
            if (peer.Joined && !peer.CoHost)
            {
                peer.CoHost = true;
                Broadcast(CoHostMessage(peer));
            }
        }
    }

    /// <summary>Makes a player a co-host, or takes that away. Returns whether
    /// anything actually changed: an unknown player, the host's own seat,
    /// and a renewal that would change nothing are all declined. A
    /// campaign-backed session records the change in its co-host list.</summary>
    public bool SetCoHost(string peerId, bool on)
    {
        Peer peer = PeerById(peerId);
        // Declines an unknown or unjoined peer, a change that changes nothing, and demoting the
        // hosting player's own seat.
        if (peer == null || !peer.Joined || peer.CoHost == on || (!on && IsLocalOwner(peer)))
        {
            return false;
        }
        MultiplayerCoHosts owners = PersistentCoHosts;
        // Promotion is recorded only when the peer has an identity to store. Removal is tried even
        // without one, since the record may also match by name.
        if (owners != null && (peer.IdentityId != null || !on))
        {
            string id = peer.IdentityId;
            if (on)
            {
                owners.Add(id, peer.Name);
            }
            else if (!owners.Remove(id, peer.Name) && owners.Find(id, peer.Name) is { Owner: true })
            {
                // An acknowledged owner outlives an ordinary co-host revocation:
                // removing the normal or held seat must not make the next
                // reconnect lose global authority.
                return false;
            }
            CoHostsChanged?.Invoke();
        }
        peer.CoHost = on;
        if (!on)
        {
            // A demoted peer stops following the log.
            peer.FollowsLog = false;
        }
        Broadcast(CoHostMessage(peer));
        Log?.Invoke(on ? peer.Name + " is now a co-host"
                       : peer.Name + " is no longer a co-host");
        if (!on)
        {
            // Runs only on demotion.
            EnforceAllowedCheats();
        }
        return true;
    }

    private static JsonObject CoHostMessage(Peer peer)
    {
        JsonObject message = NetProtocol.Message("cohost");
        message["id"] = peer.Id;
        message["on"] = peer.CoHost;
        return message;
    }

    public bool IsCoHost(string peerId)
    {
        Peer peer = PeerById(peerId);
        return peer != null && peer.CoHost;
    }

    /// <summary>The campaign's record of who is to be a co-host, read when a
    /// player identifies themselves and rewritten whenever that record
    /// changes. <c>null</c> where sessions are not campaign-backed.</summary>
    public MultiplayerCoHosts PersistentCoHosts { get; set; }

    /// <summary>The in-process link a host's own peer client writes to, when it
    /// has one: the seat held for the host personally rather than for a
    /// player.</summary>
    public IPeerLink LocalOwnerLink { get; set; }

    /// <summary>Whether a peer's messages come from the hoster's own game
    /// rather than a player's, through either pipe.</summary>
    private bool IsLocalOwner(Peer peer)
        => LocalOwnerLink != null && (peer.Link is BatchingLink batched ? batched.Inner : peer.Link) == LocalOwnerLink;

    /// <summary>
    /// Whether <paramref name="peerId"/> is the player hosting the session:
    /// the host's own id, or a peer connected through the host's own link.
    /// </summary>
    public bool IsHostingPlayer(string peerId)
        => peerId == HostPeerId || (peerId != null && PeerById(peerId) is { } peer && IsLocalOwner(peer));

    /// <summary>
    /// Whether <paramref name="targetPeerId"/> is the hosting player while
    /// <paramref name="byPeerId"/> is someone else, so an act aimed at the
    /// host by another player is declined.
    /// </summary>
    private bool ShieldsHost(string targetPeerId, string byPeerId)
        => targetPeerId != null && targetPeerId != byPeerId
            && IsHostingPlayer(targetPeerId) && !IsHostingPlayer(byPeerId);

    private void RestoreCoHost(Peer peer)
    {
        // The hosting player's own seat is always a co-host and needs no record.
        if (IsLocalOwner(peer))
        {
            peer.CoHost = true;
            return;
        }
        MultiplayerCoHosts owners = PersistentCoHosts;
        if (owners == null || peer.IdentityId is not { } id)
        {
            return;
        }
        // The first identified player claims ownership only when the record is empty, not damaged,
        // and the host has no seat of its own. A damaged record is never treated as empty.
        if (AutoOwner && owners.IsEmpty && !owners.Damaged && LocalOwnerLink == null)
        {
            owners.Add(id, peer.Name, owner: true);
            CoHostsChanged?.Invoke();
            Log?.Invoke(peer.Name + " is the first player here: co-host from now on");
        }
        // Right after the automatic claim this lookup finds the new entry, so the first player
        // becomes a co-host in the same call.
        if (owners.Find(id, peer.Name) != null)
        {
            // A name can change between visits while the identity does not.
            peer.CoHost = true;
        }
    }

    /// <summary>Holds a notice until the next session step, because raising one from inside the network's own delivery pass would let a connecting peer into a list already being walked.</summary>
    public void NotifyHost(string text) => _pendingNotices.Add(text);

    private void FlushNotices(WorldState world)
    {
        for (int i = 0; i < _pendingNotices.Count; i++)
        {
            world.SimEvents.Add(new SessionNoticeEvent { Text = _pendingNotices[i] });
        }
        // Cleared after copying, so each notice reaches the world events exactly once.
        _pendingNotices.Clear();
    }

    private void Notify(Peer peer, string text)
    {
        JsonObject message = NetProtocol.Message("notice");
        message["text"] = text;
        SendPeerMessage(peer, message, GarleZa.Net.Transport.PacketLane.Control);
    }

    /// <summary>
    /// Hearing about another player's craft is for the player holding
    /// it; for the craft the host flies alone, it comes back to them.
    /// </summary>
    private void NotifyOwnerOf(string vesselId, string text)
    {
        // A lease holder who is not a connected peer falls through to the host check. An unowned
        // craft that the host is not flying produces no notice.
        string owner = LeaseOwner(vesselId);
        if (owner != null && PeerById(owner) is { } peer)
        {
            Notify(peer, text);
        }
        else if (_session.World.ActiveVesselId == vesselId)
        {
            NotifyHost(text);
        }
    }

    /// <summary>The vessel a peer's claim names: the one they fly, else their
    /// watched home craft, else a parked craft of theirs. Null when they fly
    /// nothing or ride someone else's craft.</summary>
    private string ActiveVesselIdOf(string peerId)
    {
        // The host's claim is always the shared active vessel, without a lease check.
        if (peerId == HostPeerId)
        {
            return _session.World.ActiveVesselId;
        }

        Peer peer = PeerById(peerId);
        if (peer == null)
        {
            return null;
        }
        string active = peer.ActiveVesselId;
        // An active craft counts only while it is leased to this peer.
        if (active != null && LeaseOwner(active) == peerId)
        {
            return active;
        }

        // A watch switches the claim aside: the home craft stays the
        // session's own, and is read from where it sits.
        string home = peer.InSystemWatchHome;
        if (home != null && LeaseOwner(home) == peerId && WatchableRuntime(home) != null)
        {
            return home;
        }

        // A ride is looked at through RiddenCraftOf first: a peer aboard a
        // craft someone else flies has no craft of their own here, and
        // falling through to their own parked lease would let them act
        // from a craft they are not on.
        if (RiddenCraftOf(peer) != null)
        {
            return null;
        }

        // Otherwise a parked craft stands for them, preferring one in the
        // same domain as the peer.
        AuthorityDomainRuntime peerRuntime = AuthorityRuntimeForPeer(peerId);
        string other = null;
        foreach (string vesselId in peer.Leases)
        {
            AuthorityDomainRuntime runtime = AuthorityRuntimeForVessel(vesselId);
            WorldState world = runtime?.Encounter.State ?? _session.World;
            Vessel vessel = world.ById(vesselId);
            if (vessel == null || !VesselKindPolicy.IsPersistent(vessel))
            {
                continue; // ephemeral craft are never peer-owned, whatever the map says
            }
            // A vessel no domain holds lives in the root world, so it matches only a peer in the
            // root runtime.
            if ((runtime == null ? ReferenceEquals(peerRuntime, _rootAuthorityRuntime) : ReferenceEquals(runtime, peerRuntime)))
            {
                return vesselId;
            }
            // The first lease from another domain is kept as a fallback. A same-domain lease wins
            // whenever there is one.
            other ??= vesselId;
        }
        return other;
    }

    /// <summary>The vessel <paramref name="peer"/> is riding: a craft they are
    /// aboard that is not theirs, or the ship carrying them on a journey.
    /// Null when they are riding nothing, including while they watch
    /// another player.</summary>
    private string RiddenCraftOf(Peer peer)
    {
        if (peer.WatchingPeerId != null)
        {
            // A spectator is never riding the peer they watch; that becomes
            // true only after they take over the watched seat.
            return null;
        }
        if (peer.RidingJourneyOf != null)
        {
            // The snapshot already names the ship the envoy rides, so hand
            // it back.
            return peer.ActiveVesselId;
        }
        string active = peer.ActiveVesselId;
        // Only a craft leased to someone else can count as ridden. An unleased or own craft never
        // does.
        if (active != null && LeaseOwner(active) != peer.Id)
        {
            // A foreign claim counts as ridden only while the peer is
            // actually aboard it.
            WorldState world = AuthorityRuntimeForVessel(active)?.Encounter.State
                ?? _bubbleVessels.GetValueOrDefault(active)?.World;
            Vessel vessel = world?.ById(active);
            if (vessel != null && RidesAboard(vessel, peer.Id))
            {
                return active;
            }
        }
        return null;
    }

    private string RiddenCraftOf(string peerId) => PeerById(peerId) is { } peer ? RiddenCraftOf(peer) : null;

    internal string RiddenCraftIdOf(string peerId) => RiddenCraftOf(peerId);

    /// <summary>The craft a peer stands on or in: what they claim, else what
    /// carries them.</summary>
    private string CraftOfPlayer(string peerId) => ActiveVesselIdOf(peerId) ?? RiddenCraftOf(peerId);

    /// <summary>
    /// Shown when a pull-someone command runs before the player has a
    /// craft of their own to be beside: <see cref="CraftBesideOf"/> is
    /// null then, so the command would otherwise vanish without a word.
    /// </summary>
    internal static string NoCraftToPullToRefusal
        => Loc.Wire("You have no craft to pull anyone to.");

    /// <summary>
    /// The craft a summon may stand beside: the peer's own craft, or one
    /// they are riding when they are not on a journey.
    /// </summary>
    private string CraftBesideOf(string peerId)
        => CraftAtOf(peerId) is { } active ? active
            : PeerById(peerId) is { RidingJourneyOf: null } summoner && RiddenCraftOf(summoner) is { } riddenCraft
            ? CanHostArrivals(riddenCraft)
            : null;

    private string CraftAtOf(string peerId)
    {
        if (peerId == HostPeerId)
        {
            // The craft the session shares stands for the host.
            return CanHostArrivals(_session.World.ActiveVesselId);
        }
        Peer peer = PeerById(peerId);
        if (peer == null)
        {
            return null;
        }

        // A spectator stands beside the craft they return to.
        string at = peer.WatchingPeerId != null ? peer.WatchReturnVesselId : peer.ActiveVesselId;
        if (at != null && LeaseOwner(at) != peerId && peer.WatchingPeerId == null)
        {
            at = peer.InSystemWatchHome; // hidden home craft
        }
        return at != null && LeaseOwner(at) == peerId ? CanHostArrivals(at) : null;
    }

    /// <summary>Arrivals settle beside a controllable craft only; an unknown
    /// vessel is passed through unchanged.</summary>
    private string CanHostArrivals(string vesselId)
    {
        if (vesselId == null)
        {
            return null;
        }
        Vessel vessel = (AuthorityRuntimeForVessel(vesselId)?.Encounter.State
            ?? _session.World).ById(vesselId);
        return vessel == null || VesselKindPolicy.IsControllable(vessel) ? vesselId : null;
    }

    private bool HasCraftInCurrentSystem(string peerId)
    {
        Peer peer = PeerById(peerId);
        if (peer == null)
        {
            return false;
        }
        AuthorityDomainRuntime peerRuntime = AuthorityRuntimeForPeer(peerId);
        foreach (string vesselId in peer.Leases)
        {
            AuthorityDomainRuntime runtime = AuthorityRuntimeForVessel(vesselId);
            WorldState world = runtime?.Encounter.State ?? _session.World;
            Vessel vessel = world.ById(vesselId);
            if (vessel != null && VesselKindPolicy.IsPersistent(vessel)
                && (runtime == null ? ReferenceEquals(peerRuntime, _rootAuthorityRuntime) : ReferenceEquals(runtime, peerRuntime)))
            {
                return true;
            }
        }
        return false;
    }

    public bool SetVesselAppearance(string vesselId, string name, VesselMapIcon? icon, uint? color)
    {
        // Trimmed before cutting, so surrounding spaces do not count toward the limit. A
        // 75-character name keeps its first 60.
        name = name.Trim();
        if (name.Length > 60)
        {
            name = name[..60];
        }
        bool found = false;
        void adopt(Vessel vessel)
        {
            // A kind that does not allow appearance changes is skipped only while it is unnamed.
            // Once named, it is restyled.
            if (vessel is null || found || (!VesselKindPolicy.IsPersistent(vessel) && string.IsNullOrEmpty(vessel.Name)))
            {
                return;
            }
            vessel.Name = name;
            vessel.MapIconOverride = icon;
            vessel.MapColorArgb = color;
            found = true;
        }
        // The found flag makes the second call a no-op, so at most one world's copy changes: the
        // domain's whenever it takes the change.
        adopt(AuthorityRuntimeForVessel(vesselId)?.Encounter.State.ById(vesselId));
        adopt(_session.World.ById(vesselId));
        return found;
    }

    public static string VesselAppearanceOwnerOnlyRefusal => Loc.Wire(
        "Only its owner, the host or a co-host can rename that craft.");

    public static string VesselAppearancePilotedRefusal => Loc.Wire(
        "Someone else is flying that craft. Only the host or a co-host can rename it now.");

    /// <summary>Why <paramref name="peerId"/> may not restyle a vessel, or null
    /// when they may: host powers and the lease holder always may; otherwise
    /// only the crew owner of record, and only while nobody pilots it.</summary>
    public string VesselAppearanceRefusal(string peerId, string vesselId)
    {
        // Host powers and the lease holder pass before the vessel is even looked up.
        if (HasHostPowers(peerId) || LeaseOwner(vesselId) == peerId)
        {
            return null;
        }
        Vessel vessel = AuthorityRuntimeForVessel(vesselId)?.Encounter.State.ById(vesselId)
            ?? _session.World.ById(vesselId);
        if (vessel is null)
        {
            return Loc.Wire("That craft is no longer there.");
        }

        string playerKey = PlayerKey(peerId);
        bool crewOfRecord;
        // A craft carrying an astronaut is judged by who owns that crew member. Any other craft is
        // judged by its first listed owner.
        if (vessel.State.Astronaut is { } aboard)
        {
            crewOfRecord = _session.World.CrewOwners.TryGetValue(aboard.CrewMemberId, out string owner)
                && owner == playerKey;
        }
        else
        {
            string[] owners = CraftOwnersOf(vessel);
            crewOfRecord = owners != null && owners.Length > 0 && owners[0] == playerKey;
        }
        if (!crewOfRecord)
        {
            return VesselAppearanceOwnerOnlyRefusal;
        }
        // Even the owner of record is refused while someone pilots the craft.
        return PilotOf(vesselId) is null ? null : VesselAppearancePilotedRefusal;
    }

    /// <summary>
    /// Pulls a vessel to wherever another sits, within one domain or across
    /// domains. A refusal worth showing is left for
    /// <see cref="TakeCrossSystemRefusal"/>.
    /// </summary>
    public bool Teleport(string vesselId, string toVesselId, string byName)
    {
        // Cleared on entry so a refusal left by an earlier call is never read as this call's
        // reason.
        _crossSystemRefusal = null;
        if (IsJourneyVessel(vesselId))
        {
            return false;
        }
        SupersedeWaitingMoves(LeaseOwner(vesselId));
        // Syncing comes before the runtime lookup, so it still runs when the move is refused
        // further down.
        bool restoredSync = EnsureSynced(vesselId,
            Loc.Wire("{0} pulled you over to them, which brought you back in sync.", byName));
        AuthorityDomainRuntime fromRuntime = AuthorityRuntimeForVessel(vesselId);
        if (fromRuntime is null)
        {
            return false;
        }
        AuthorityDomainRuntime toRuntime = AuthorityRuntimeForVessel(toVesselId);
        // An anchor inside a bubble decides the destination domain. A bubble on a journey refuses
        // with its own reason, and a bubble whose runtime is no longer registered gives no
        // destination.
        bool anchored = _bubbleVessels.TryGetValue(toVesselId, out Bubble anchor);
        if (anchored)
        {
            if (anchor.Journey != null)
            {
                _crossSystemRefusal = SummonDuringJourneyRefusal;
                return false;
            }
            toRuntime = _authorityDomains.Contains(anchor.Runtime) ? anchor.Runtime : null;
        }
        if (toRuntime is null)
        {
            return false;
        }

        // The others aboard are captured before the move, since nobody is
        // aboard afterwards.
        List<(string Id, bool Aboard)> others = OthersAboard(fromRuntime.Encounter.State.ById(vesselId));
        // The mover counts as the owner when the lease holder's name equals byName. That choice
        // picks the "teleported their craft" wording over "pulled someone's craft".
        bool own = LeaseOwner(vesselId) is { } owner && NameOf(owner) == byName;
        string movedHere = own
            ? Loc.Wire("{0} teleported their craft, with you aboard.", byName)
            : Loc.Wire("{0} pulled {1} over to them, with you aboard.", byName, CraftPhrase(vesselId));
        string workWasHauled = own
            ? Loc.Wire("{0} teleported their craft, with your crew aboard.", byName)
            : Loc.Wire("{0} pulled {1}, with your crew aboard, over to them.", byName, CraftPhrase(vesselId));

        if (!ReferenceEquals(fromRuntime, toRuntime))
        {
            if (IsJourneyVessel(toVesselId)
                || fromRuntime.Encounter.State.ById(vesselId) is not { } transferOrigin
                || toRuntime.Encounter.State.ById(toVesselId) is not { } transferDestination
                || transferDestination.Remote && !anchored)
            {
                return false;
            }
            if (!TransferBesideAcrossDomains(fromRuntime, transferOrigin,
                toRuntime, transferDestination, byName))
            {
                return false;
            }
            // The cross-domain path passes no aboard text, so riders hear nothing here and only
            // crew members are told.
            TellOthersAboard(others, byName, aboardText: null, crewText: workWasHauled);
            return true;
        }

        WorldState world = fromRuntime.Encounter.State;
        Vessel vessel = world.ById(vesselId);
        Vessel anchorVessel = world.ById(toVesselId);
        // A vessel cannot be placed beside itself.
        if (vessel is null || anchorVessel is null || vessel.Id == anchorVessel.Id)
        {
            return false;
        }

        BesideOutcome refused = TeleportPlacement.TryPlaceBeside(world, vessel, anchorVessel);
        // The default outcome means the craft was placed. Any other value carries a refusal worth
        // showing.
        if (refused != default)
        {
            _crossSystemRefusal = TeleportPlacement.BesideRefusalText(refused);
            return false;
        }
        // The craft is marked as flown before the encounter is reset to take the move.
        vessel.HasFlown = true;
        fromRuntime.Encounter.ResetAfterExternalMutation();
        if (world.ActiveVesselId == vesselId)
        {
            NotifyHost(Loc.Wire("{0} pulled you over to them.", byName));
        }
        // When EnsureSynced already resynced this vessel it sent its own notice to the holder, so
        // restoredSync keeps the holder from hearing a second one. A holder whose name equals
        // byName moved their own craft and is not told either.
        if (!restoredSync && LeaseOwner(vesselId) is { } claimHolder
            && PeerById(claimHolder) is { } holder && holder.Name != byName)
        {
            Notify(holder, Loc.Wire("{0} pulled you over to them.", byName));
        }
        TellOthersAboard(others, byName, movedHere, workWasHauled);
        return true;
    }

    private string CraftPhrase(string vesselId)
        => LeaseOwner(vesselId) is { } locOwner ? Loc.Wire("{0}'s craft", NameOf(locOwner)) : Loc.Wire("the craft");

    /// <summary>
    /// Everyone aboard <paramref name="vessel"/> except its lease holder,
    /// with whether they are riding it as opposed to merely being on the
    /// craft's crew. Captured before a move, since nobody is aboard once
    /// it lands.
    /// </summary>
    private List<(string Id, bool Aboard)> OthersAboard(Vessel vessel)
    {
        if (vessel is null)
        {
            return null;
        }
        string owner = LeaseOwner(vessel.Id);
        List<(string Id, bool Aboard)> others = null;
        if (!Dedicated && owner != null && _session.World.ActiveVesselId == vessel.Id && RidesAboard(vessel, HostPeerId))
        {
            // The host sits aboard another player's craft and is told like
            // anyone else.
            (others ??= new()).Add((HostPeerId, true));
        }
        for (int i = 0; i < _peers.Count; i++)
        {
            Peer peer = _peers[i];
            if (!peer.Joined || peer.Id == owner)
            {
                continue;
            }
            if (peer.ActiveVesselId == vessel.Id && peer.WatchingPeerId == null && RidesAboard(vessel, peer.Id))
            {
                (others ??= new()).Add((peer.Id, true));
            }
            else if (HasAuthorityCrew(vessel, peer.Id))
            {
                (others ??= new()).Add((peer.Id, false));
            }
        }
        return others;
    }

    /// <summary>
    /// Tells those captured by <see cref="OthersAboard"/>: anyone riding
    /// hears <paramref name="aboardText"/>, a crew member hears
    /// <paramref name="crewText"/>. The gesture's own maker is never told;
    /// they already know what they did.
    /// </summary>
    private void TellOthersAboard(List<(string Id, bool Aboard)> others, string byName, string aboardText, string crewText)
    {
        if (others == null)
        {
            return;
        }
        foreach ((string otherId, bool aboard) in others)
        {
            if (NameOf(otherId) == byName)
            {
                continue;
            }
            string text = aboard ? aboardText : crewText;
            if (text != null)
            {
                Tell(otherId, text);
            }
        }
    }

    internal static string SummonWithoutCraftRefusal => Loc.Wire(
        "Fly a craft of your own first: everyone is pulled over to it.");

    /// <summary>Pulls every other player's claimed craft to the summoner's, except the hosting player's. Returns how many made it; notices name each player who did not.</summary>
    public int SummonEveryone(string summonerPeerId, string byName, List<string> unreached)
    {
        int summoned = 0;
        // Tried before anything moves, and shown to the player who asked.
        string anchor = CraftBesideOf(summonerPeerId);
        // Without an anchor the refusal is recorded but the loop still runs. It moves nothing, yet
        // it still gathers journey and riding notices.
        if (anchor == null)
        {
            unreached.Add(SummonWithoutCraftRefusal);
        }
        else if (IsJourneyVessel(anchor))
        {
            unreached.Add(SummonDuringJourneyRefusal);
            return 0;
        }
        List<Peer> lent = null;
        HashSet<string> movedTo = null;
        for (int i = 0; i < _peers.Count; i++)
        {
            Peer other = _peers[i];
            // Skips the summoner, players who have not joined, and the hosting player when someone
            // else summons.
            if (!other.Joined || other.Id == summonerPeerId || ShieldsHost(other.Id, summonerPeerId))
            {
                continue;
            }
            string craft = ActiveVesselIdOf(other.Id);
            // A journey reason is checked before anything else, so a stranded player is never
            // tried.
            if (JourneyAwayReason(other.Id, craft) is { } stranded)
            {
                unreached.Add(stranded);
            }
            else if (craft == null)
            {
                (lent ??= new()).Add(other); // on loan; the craft waits untouched for them
            }
            else if (anchor != null && craft != anchor)
            {
                if (CarriesHostAgainst(craft, summonerPeerId))
                {
                    unreached.Add(Loc.Wire("{0} stays put: the host is aboard their craft.", other.Name));
                }
                else if (Teleport(craft, anchor, byName))
                {
                    summoned++;
                    (movedTo ??= new(StringComparer.Ordinal)).Add(craft);
                }
                else
                {
                    // Teleport leaves its own reason behind. The generic line is used only when it
                    // gave none.
                    unreached.Add(TakeCrossSystemRefusal()
                        ?? Loc.Wire("{0} could not be brought over to you.", other.Name));
                }
            }
        }
        if (lent != null)
        {
            foreach (Peer lentPeer in lent)
            {
                string kept = lentPeer.ActiveVesselId;
                // Someone riding the summoner's own craft is already there, so they get no line.
                if (kept != null && kept != anchor && LeaseOwner(kept) is { } keeper)
                {
                    // Sitting on the craft that was just summoned is arriving with
                    // it, not being turned away by it.
                    unreached.Add(movedTo?.Contains(kept) == true
                        ? Loc.Wire("{0} came along aboard {1}'s craft.", lentPeer.Name, NameOf(keeper))
                        : Loc.Wire("{0} is riding {1}'s craft and stays aboard it.", lentPeer.Name, NameOf(keeper)));
                }
            }
        }
        return summoned;
    }

    /// <summary>
    /// Places a vessel at <paramref name="destination"/>, synchronising its
    /// owner first so the placement is not overwritten by the next position
    /// message. Journey vessels and vessels no domain holds are unavailable.
    /// </summary>
    public TeleportOutcome TeleportTo(string vesselId, TeleportDestination destination)
    {
        _crossSystemRefusal = null;
        if (IsJourneyVessel(vesselId))
        {
            return TeleportOutcome.Unavailable;
        }
        SupersedeWaitingMoves(LeaseOwner(vesselId));
        EnsureSynced(vesselId, Loc.Wire("Your craft was moved by a teleport."));
        AuthorityDomainRuntime runtime = AuthorityRuntimeForVessel(vesselId);
        WorldState world = runtime?.Encounter.State;
        Vessel vessel = world?.ById(vesselId);
        // Syncing has already run by the time a missing runtime or vessel is detected.
        if (runtime == null || vessel == null)
        {
            return TeleportOutcome.Unavailable;
        }
        return PlaceAtDestination(runtime, vessel, destination, null, HostName, false);
    }

    /// <summary>
    /// Lifts a vessel by <paramref name="metres"/>
    /// (<see cref="TeleportPlacement.LiftUp"/>), synchronising its owner
    /// first for the same reason
    /// <see cref="TeleportTo(string, TeleportDestination)"/> does. False
    /// for a journey vessel, a vessel no domain holds, or a refused lift.
    /// </summary>
    public bool LiftUp(string vesselId, double metres)
    {
        if (IsJourneyVessel(vesselId))
        {
            return false;
        }
        SupersedeWaitingMoves(LeaseOwner(vesselId));
        EnsureSynced(vesselId, Loc.Wire("Your craft was moved by a teleport."));
        AuthorityDomainRuntime runtime = AuthorityRuntimeForVessel(vesselId);
        Vessel vessel = runtime?.Encounter.State.ById(vesselId);
        if (runtime == null || vessel == null || !TeleportPlacement.LiftUp(
            runtime.Encounter.State,
            vessel,
            metres,
            (Vessel other) => LeaseOwner(other.Id) == LeaseOwner(vesselId)))
        {
            return false;
        }
        // The encounter is reset only after a lift that succeeded.
        runtime.Encounter.ResetAfterExternalMutation();
        return true;
    }
}
