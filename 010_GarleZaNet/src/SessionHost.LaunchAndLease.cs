/*
 * Handles a rider's requests to launch a craft, lease or release control of one, and download a
 * world's content mods, and it records who built each part. A launch passes a chain of refusals,
 * each answered with a launch_result carrying the request's req and an error. It is then built
 * into the authoritative state of the chosen star system, published, allowed to consume a replaced
 * craft, and the rider is moved to that domain. Leases go through CanTakeOver and TransferLease,
 * which retags parts and broadcasts lease_changed. Part builders live both on each vessel and in a
 * global table keyed by lineage and part instance, ignoring keys another local vessel shares.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Text.Json.Nodes;
using GarleZa.Core.Career;
using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Mods;
using GarleZa.Net.Transport;
using GarleZa.Persistence;

namespace GarleZa.Net;

/// <summary>
/// Runs a shared world. Owns the authoritative <see cref="GameSession"/>.
/// </summary>
public sealed partial class SessionHost
{
    /// <summary>
    /// Every refusal below sends launch_result with an error on the Control lane and returns, so
    /// later steps run only when all earlier checks passed.
    /// </summary>
    private void HandleLaunch(Peer peer, JsonObject message)
    {
        // The req value is echoed back so the client can match this reply to its request.
        string req = NetProtocol.Str(message, "req");
        JsonObject result = NetProtocol.Message("launch_result");
        result["req"] = req;
        // A rider inside an out-of-sync bubble is refused before anything is read from the
        // message.
        if (InBubble(peer.Id))
        {
            result["error"] = OutOfSyncRefusal;
            SendPeerMessage(peer, result, PacketLane.Control);
            return;
        }

        string design = NetProtocol.Str(message, "bp");
        // Oversized designs are refused by their encoded string length, before any decoding work
        // is spent on them.
        if (design.Length > 3932160)
        {
            result["error"] = SessionClient.LaunchTooLargeRefusal;
            SendPeerMessage(peer, result, PacketLane.Control);
            return;
        }
        // When AwaitLaunchDesign returns true, it has taken charge of this request, and the
        // handler stops without replying here.
        if (AwaitLaunchDesign(peer, message, design))
            return;
        GridBlueprint blueprint;
        // Any decode exception becomes a readable refusal carrying the exception's message, rather
        // than failing the handler.
        try { using (HostProfile.Measure("Launch.Decode")) blueprint = DecodeLaunchDesign(design); }
        catch (Exception ex)
        {
            result["error"] = Loc.Wire("The rocket could not be read: {0}", ex.Message);
            SendPeerMessage(peer, result, PacketLane.Control);
            return;
        }

        // A rider at 60 or more held craft is refused; at 59 the launch may proceed.
        int held = HeldCraftCount(peer);
        if (held >= 60)
        {
            string reason = Loc.Wire(
                "You already fly or hold {0} craft here; recover or remove some before launching another.", held);
            Log?.Invoke("Launch from " + peer.Id + " refused: " + reason);
            result["error"] = reason;
            SendPeerMessage(peer, result, PacketLane.Control);
            return;
        }
        string declined; using (HostProfile.Measure("Launch.Limits"))
        declined = SharedCraftLimits.Refusal(blueprint);
        if (declined != null)
        {
            Log?.Invoke("Launch from " + peer.Id + " refused: " + declined);
            result["error"] = declined;
            SendPeerMessage(peer, result, PacketLane.Control);
            return;
        }
        SupersedeWaitingMoves(peer.Id);
        string bodyId = NetProtocol.OptStr(message, "body");
        // A rider can choose a pad site of their own; absent, the launch
        // leaves from the site the world was given.
        string structureId = NetProtocol.OptStr(message, "structure");
        OrbitSpawn launchOrbit = NetProtocol.ReadOrbit(message);

        // The rider launches from their own place, not wherever the host stands.
        AuthorityDomainRuntime targetDomain = AuthorityRuntimeForPeer(peer.Id); WorldState launchWorld = null;
        // The target system comes from the requested body, or from the session's start body when
        // the message names none.
        string launchSystemId = SystemOfBody(bodyId ?? _session.StartBodyId);
        // When the rider's domain is already in the launch system, it is used directly; otherwise
        // a live runtime for that system is preferred, and only failing that is the system awaited
        // or prepared.
        if (!string.Equals(targetDomain.Encounter.State.Galaxy.CurrentSystemId,
                           launchSystemId, StringComparison.Ordinal))
        {
            var live = LiveSystemRuntime(launchSystemId);
            if (live != null)
                targetDomain = live;
            else
            {
                // When AwaitSystem returns true, the launch is deferred. The first callback reruns
                // this whole handler with the same message, and the last one answers with the
                // superseded refusal instead.
                if (AwaitSystem(launchSystemId, peer, () => HandleLaunch(peer, message), null, peer.Id, () =>
                {
                    result["error"] = LaunchSupersededRefusal;
                    SendPeerMessage(peer, result, PacketLane.Control);
                }))
                    return;

                // The prepared world is only admitted as a domain after the vessel is built into
                // it, further down.
                try { launchWorld = PrepareAuthoritySystem(launchSystemId); }
                catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException)
                {
                    result["error"] = Loc.Wire("Launch failed: {0}", ex.Message);
                    SendPeerMessage(peer, result, PacketLane.Control);
                    return;
                }
            }
        }
        // Exactly one source is used: the prepared world when one was made, else the target
        // domain's live state.
        var launchState = launchWorld ?? targetDomain.Encounter.State;
        FlightProgramLaunch launchedProgram = null;
        // Programs are read only when progression allows flight automation. An unreadable program
        // does not refuse the launch; the rider is told and the rocket flies without it.
        if (ProgramPolicy.Allows(launchState.Progression, ProgramCapability.FlightAutomation))
        {
            launchedProgram = NetProtocol.ReadProgram(message, out string badProgram);
            if (badProgram != null)
            {
                Log?.Invoke("Launch program from " + peer.Id + " rejected: " + badProgram);
                Notify(peer, Loc.Wire(
                    "Your flight program could not be read, so the rocket launched without it."));
            }
        }
        string replaceId = NetProtocol.OptStr(message, "replace");
        // The replaced craft is only passed on as retired when it exists in the launch world and
        // RetiresOnLaunch accepts it for this rider.
        string retiredId = replaceId != null && launchState.ById(replaceId) is { } retiring
            && RetiresOnLaunch(peer, retiring) ? replaceId : null;
        // An orbital launch is refused only when its structure is a colony pad site. A surface
        // launch asks SavegameAdapter, which weighs the blueprint, body, structure, player and
        // retired craft.
        var refusal = launchOrbit != null
            ? ColonyPad.IsPadSite(structureId) ? ColonyLaunchRefusal.NotOnPad : ColonyLaunchRefusal.None
            : SavegameAdapter.ColonyLaunchRefusal(
                launchState, blueprint, bodyId, structureId, PlayerKey(peer.Id), retiredId);
        if (refusal != ColonyLaunchRefusal.None)
        {
            result["error"] = ColonyLaunch.Text(refusal);
            SendPeerMessage(peer, result, PacketLane.Control);
            return;
        }
        // The launch-rate measurement is only reached by a launch that passed every earlier check.
        if (!TakeLaunchMeasurement(peer))
        {
            result["error"] = LaunchTooOftenRefusal;
            SendPeerMessage(peer, result, PacketLane.Control);
            return;
        }

        // Either the live encounter or the prepared world is passed, never both, and the measured
        // checkpoint size is kept for counting the launch later.
        string launchCheckpointRefusal = LaunchCheckpointRefusal(
            launchWorld == null ? targetDomain.Encounter : null, launchWorld, blueprint, launchedProgram,
            out CheckpointSize? launchCheckpointSize, out string launchCheckpointCode);
        if (launchCheckpointRefusal != null)
        {
            Log?.Invoke(string.Format(CultureInfo.InvariantCulture,
                "Launch from {0} refused: {1} [{2}]", peer.Id, launchCheckpointRefusal, launchCheckpointCode));
            result["error"] = launchCheckpointRefusal;
            SendPeerMessage(peer, result, PacketLane.Control);
            return;
        }

        // Build the vessel through the standard pipeline, attached to the
        // shared world, then hand it to this rider.
        string priorActive = launchState.ActiveVesselId;
        // Protected vessels are fixed before the launch, so LaunchIntoWorld leaves them alone when
        // clearing the pad.
        IReadOnlySet<string> protectedLaunchVessels = ProtectedLaunchVessels(peer.Id, launchState);
        // Measure every evictable craft before mutation.
        Dictionary<string, PadClearedCraft> clearableCraft =
            ClearableCraftNames(launchState, protectedLaunchVessels);
        // Ordinals are shared both before and after the build, around the mutation that may assign
        // new ones.
        ShareLaunchOrdinals();
        SavegameAdapter.LiveLaunchResult launch;
        try
        {
            // _pendingLaunchOwner names the rider only for the duration of LaunchIntoWorld and is
            // cleared on both the failure and the success path.
            _pendingLaunchOwner = peer.Id;
            using (HostProfile.Measure("Launch.IntoWorld"))
                launch = SavegameAdapter.LaunchIntoWorld(
                    launchState, _session.SaveName ?? "Shared World", _session.StartBodyId, _session.LaunchBlueprint ?? blueprint,
                    _session.StartStructureId, blueprint, bodyId, structureId,
                    protectedLaunchVessels, launchOrbit, retiredId, PlayerKey(peer.Id));
        }
        catch (Exception ex)
        {
            _pendingLaunchOwner = null;
            // A full pad and a colony refusal pass their own message through unchanged, while any
            // other failure gets the "Launch failed:" prefix.
            result["error"] = ex.Message == PadLaunchSpot.FullMessage || ex is ColonyLaunchRefusedException
                ? ex.Message
                : "Launch failed: " + ex.Message;
            SendPeerMessage(peer, result, PacketLane.Control);
            return;
        }
        _pendingLaunchOwner = null;

        // A prepared system becomes a domain only after a successful build, and targetDomain then
        // switches to the runtime registered for it.
        if (launchWorld != null)
        {
            try
            {
                AdmitAuthoritySystem(launchWorld);
                targetDomain = _authoritySystems[launchSystemId];
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException)
            {
                result["error"] = Loc.Wire("Launch failed: {0}", ex.Message);
                SendPeerMessage(peer, result, PacketLane.Control);
                return;
            }
        }

        ShareLaunchOrdinals();
        // The new vessel's id is read from the active vessel the build left behind, and the
        // previous active vessel is restored when it still exists.
        string vesselId = launchState.ActiveVesselId;
        if (launchState.ById(priorActive) != null)
            launchState.ActiveVesselId = priorActive;
        if (launchedProgram != null)
        {
            Vessel launchedVessel = launchState.ById(vesselId);
            if (launchedVessel != null)
                launchedProgram.AttachTo(launchedVessel);
        }
        // The encounter is reset because its state was changed from outside its own stepping.
        targetDomain.Encounter.ResetAfterExternalMutation();
        // The checkpoint size is counted only for a live domain; a freshly admitted system passes
        // null.
        CountLaunchInMeasurement(targetDomain.Encounter,
            launchWorld == null ? launchCheckpointSize : null);
        PublishLaunch(launch, peer.Id, launchState);
        // Replacing a craft consumes it, in whichever domain it flies.
        AuthorityDomainRuntime membershipTarget = replaceId != null && launchState.ById(replaceId) == null
            ? AuthorityRuntimeForVessel(replaceId) ?? targetDomain
            : targetDomain;
        WorldState membershipWorld = membershipTarget.Encounter.State;
        if (replaceId != null)
        {
            Vessel replaced = membershipWorld.ById(replaceId);
            // The guard skips the new vessel itself and rechecks RetiresOnLaunch against the world
            // the craft is actually in.
            if (replaced != null && replaceId != vesselId && RetiresOnLaunch(peer, replaced))
            {
                var swept = new List<Vessel>();
                // Debris is gathered before the craft is removed and retired only after the
                // removal has been broadcast.
                membershipWorld.CollectDebrisOf(replaced, swept);
                ReleaseLease(replaceId, false);
                membershipWorld.RemoveVessel(replaced);
                var gone = NetProtocol.Message("vessel_removed");
                gone["id"] = replaceId;
                gone["into"] = vesselId;
                Broadcast(gone, except: null, changedVesselId: replaceId, art: null, world: membershipWorld);
                // A craft retired in a different domain needs that domain's own reset and
                // membership commit, because the commit below covers only the target domain.
                if (membershipTarget != targetDomain)
                {
                    membershipTarget.Encounter.ResetAfterExternalMutation();
                    _authorityScheduler.CommitMembership(membershipTarget.Domain, Now);
                }
                RetireDebris(swept, peer.Id);
            }
        }
        // The pad-cleared notice uses the names measured before the launch, since the removed
        // craft no longer exist to be read.
        TellPadCleared(peer.Id, launch.RemovedVesselIds, clearableCraft, replaceId);

        // Only a launch from a surface site that is not a colony pad counts
        // as a starter launch.
        if (launchOrbit == null && !ColonyPad.IsPadSite(structureId))
            RecordStarterLaunch(peer, blueprint, vesselId, targetDomain);

        // Membership is committed for the target domain before the rider's focus is committed to
        // the new vessel.
        _authorityScheduler.CommitMembership(targetDomain.Domain, Now); CommitAuthorityFocus(peer, vesselId);
        string viewing = NetProtocol.OptStr(message, "viewing");
        // The rider is moved to the launch domain in one of three ways: leaving a ridden journey
        // ends that view; viewing a system other than the target's triggers an environment
        // transfer; otherwise a plain domain move.
        Bubble ridden = RiddenBubble(peer);
        if (ridden != null)
        {
            ridden.Riders.Remove(peer);
            peer.RidingJourneyOf = null;
            peer.WatchingPeerId = null;
            EndJourneyView(peer, targetDomain, vesselId, ridden.Clock);
        }
        else if (viewing != null
                 && !string.Equals(viewing, targetDomain.Encounter.State.Galaxy.CurrentSystemId,
                                   StringComparison.Ordinal))
        {
            _authorityPeerDomains[peer.Id] = targetDomain;
            SendEnvironmentTransfer(peer, targetDomain, vesselId);
        }
        else MovePeerToDomain(peer, targetDomain, vesselId);
        // A surface launch from a colony pad keeps the site the rider already had, when one is
        // recorded. Any other launch records the site the build reports: for an orbital launch,
        // that is its body, structure and orbit.
        TeleportDestination granted = ColonyPad.IsPadSite(structureId) && launchOrbit == null
                                          && _session.PlayerLaunchSites.TryGetValue(PlayerKey(peer.Id), out var ceded)
            ? ceded : new TeleportDestination(launch.StartBodyId, launch.StartStructureId, launchOrbit, null);
        _session.PlayerLaunchSites[PlayerKey(peer.Id)] = granted;
        // The reply carries the new vessel, the focus revision and the granted launch site.
        result["vessel"] = vesselId;
        result["focus"] = peer.AuthorityFocusRevision;
        result["launchSite"] = NetProtocol.LaunchSiteNode(granted);
        SendPeerMessage(peer, result, PacketLane.Control);
    }

    // ----- lease ----------------------------------------------------------

    private void HandleLease(Peer peer, JsonObject message)
    {
        // The vessel id is echoed in every reply, including refusals.
        string vesselId = NetProtocol.Str(message, "vessel");
        var result = NetProtocol.Message("lease_result");
        result["req"] = NetProtocol.Str(message, "req");
        result["vessel"] = vesselId;

        // A release clears and announces the lease only when this peer holds it, but the reply
        // always reports released.
        if (NetProtocol.Bool(message, "release", false))
        {
            if (LeaseOwner(vesselId) == peer.Id)
            {
                ReleaseLease(vesselId, false);
                var changed = NetProtocol.Message("lease_changed");
                changed["vessel"] = vesselId;
                changed["owner"] = null;
                Broadcast(changed);
            }
            result["released"] = true;
            SendPeerMessage(peer, result, PacketLane.Control);
            return;
        }

        // The craft is looked up in whichever domain holds it, and is null when no domain does.
        var vessel = AuthorityRuntimeForVessel(vesselId)?.Encounter.State.ById(vesselId);
        bool grab = NetProtocol.Bool(message, "grab", false);
        if (grab)
            result["grab"] = true;

        // The checks run in order and the first failure sets the error: missing craft, rider out
        // of sync, another system, takeover policy, CanTakeOver, controllability.
        string error = null;
        if (vessel == null)
            error = IsBubbleVessel(vesselId)
                ? Loc.Wire("That craft is out of sync. Its pilot must SYNC first.")
                : Loc.Wire("That craft is no longer there.");
        else if (InBubble(peer.Id))
            error = OutOfSyncRefusal;
        else if (InAnotherSystem(peer.Id, vesselId))
            error = AnotherSystemRefusal;
        else
        {
            // Taking a craft leased by someone else needs AllowTakeover on the session or host
            // powers for this rider.
            if (LeaseOwner(vesselId) != peer.Id && !AllowTakeover && !HasHostPowers(peer.Id))
                error = Loc.Wire("The host does not allow taking over craft.");
            else
            {
                string why;
                if (!CanTakeOver(vesselId, peer.Id, out why))
                    error = why;
                // Only a controllable craft may be taken, unless it is grabbed.
                else if (!grab && !VesselKindPolicy.IsControllable(vessel))
                    error = Loc.Wire("That craft cannot be controlled.");
            }
        }
        if (error != null)
        {
            result["error"] = error;
            SendPeerMessage(peer, result, PacketLane.Control);
            return;
        }

        // The builder to notify is found before TransferLease, because the transfer changes
        // LeaseOwner. A peer renewing its own lease notifies no one.
        SessionHost.Peer taken = LeaseOwner(vesselId) == peer.Id ? null : ConnectedBuilderOf(vessel, peer);
        if (LeaseOwner(vesselId) != peer.Id)
            LogLockedTakeover(vessel, peer.Id);
        TransferLease(vessel, peer.Id);
        SendPeerMessage(peer, result, PacketLane.Control);
        if (taken != null)
            Notify(taken, Loc.Wire("{0} took the controls of {1}.",
                peer.Name, vessel.Name == vessel.Id ? Loc.Wire("your craft") : vessel.Name));
    }

    internal static string AnotherSystemRefusal
    {
        // The text is built through Loc.Wire on each read.
        get { return Loc.Wire("That craft is in another star system."); }
    }

    /// <summary>
    /// Assigns a vessel's lease by id alone, bypassing consent. Only for a
    /// regression test that needs a craft under remote control.
    /// </summary>
    internal void LeaseForTest(string peerId, string vesselId)
    {
        // This goes straight to TransferLease with part retagging, skipping CanTakeOver and every
        // check HandleLease makes.
        TransferLease(AuthorityRuntimeForVessel(vesselId).Encounter.State.ById(vesselId), peerId);
    }

    // Whether the craft flies in another star system than the rider's own.
    private bool InAnotherSystem(string peerId, string vesselId)
    {
        // This is false when no domain holds the craft, so an unknown craft never counts as being
        // in another system.
        var runtime = AuthorityRuntimeForVessel(vesselId);
        return runtime != null
            && runtime.Encounter.State.Galaxy.CurrentSystemId
               != AuthorityWorldForPeer(peerId).Galaxy.CurrentSystemId;
    }

    /// <summary>
    /// The connected rider, other than the taker, whose crew is aboard the
    /// craft or who built one of its parts.
    /// </summary>
    private SessionHost.Peer ConnectedBuilderOf(Vessel vessel, SessionHost.Peer taker)
    {
        // A joined rider whose crew is aboard is chosen before any part builder is looked for.
        string count = OtherPlayersCrewAboard(vessel, taker.Id);
        if (count != null)
        {
            var crewBuilder = PeerById(count);
            if (crewBuilder != null && crewBuilder.Joined)
                return crewBuilder;
        }

        var blueprint = vessel.Blueprint;
        if (blueprint == null)
            return null;

        // Builders are found only through uncontested global part tags. The first joined peer in
        // _peers order, other than the taker, with a matching tag is returned.
        var contested = ContestedPartKeys(vessel);
        foreach (var builder in _peers)
        {
            if (!builder.Joined || builder == taker)
                continue;
            string builderKey = PlayerKey(builder.Id);
            foreach (string lineage in vessel.LaunchLineageIds)
                foreach (GridPart part in blueprint.Parts)
                {
                    string key = PartKey(lineage, part.InstanceId);
                    if (!contested.Contains(key)
                        && PartOwners.TryGetValue(key, out string owner) && owner == builderKey)
                        return builder;
                }
        }
        return null;
    }

    /// <summary>
    /// Whether a rider may take over the craft, with the reason when they
    /// may not.
    /// </summary>
    public bool CanTakeOver(string vesselId, string peerId, out string reason)
    {
        reason = null;
        // A craft in a bubble can only be taken by its current lessee.
        if (IsBubbleVessel(vesselId) && LeaseOwner(vesselId) != peerId)
        {
            reason = Loc.Wire("That craft is out of sync. Its pilot must SYNC first.");
            return false;
        }
        Vessel vessel = AuthorityRuntimeForVessel(vesselId)?.Encounter.State.ById(vesselId);
        AstronautRuntimeState state = vessel?.State.Astronaut;
        string owner;
        // An astronaut owned by another player's key refuses the takeover, even for the peer that
        // currently holds the lease, because this check comes before the lease check.
        if (state != null && CrewOwners.TryGetValue(state.CrewMemberId, out owner) && owner != PlayerKey(peerId))
        {
            string other = OtherPlayerOwning(state.CrewMemberId, peerId);
            reason = other != null
                ? Loc.Wire("That astronaut belongs to {0}.", NameOf(other))
                : Loc.Wire("That astronaut belongs to another player.");
            return false;
        }
        // Since && binds tighter than ||, this allows the current lessee, or the host on a craft
        // nobody leases.
        if (LeaseOwner(vesselId) == peerId || peerId == HostPeerId && LeaseOwner(vesselId) == null)
            return true;
        string pilot;
        if (IsPiloted(vesselId, out pilot))
        {
            reason = Loc.Wire("{0} is flying that craft.", pilot);
            return false;
        }
        // Lock rules are consulted only when the craft was found; an unknown id falls through to
        // true.
        if (vessel != null)
        {
            string refusal = LockRefusal(vessel, peerId);
            if (refusal != null)
            {
                reason = refusal;
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Who is at the controls of a vessel, when somebody is. A rider's own
    /// lease names them; the host's own screen stands until a rider takes that
    /// vessel over.
    /// </summary>
    public bool IsPiloted(string vesselId, out string pilot)
    {
        // With no lease, the host counts as pilot of the world's active vessel, except on a
        // dedicated server. The pilot name is set to HostName even when this returns false.
        string owner = LeaseOwner(vesselId);
        if (owner == null)
        {
            // A dedicated server has no local pilot.
            pilot = HostName;
            return !Dedicated && vesselId == _session.World.ActiveVesselId;
        }
        var piloting = PeerById(owner);
        // A lessee who is no longer connected is named by raw id and does not count as piloting. A
        // connected one pilots only the vessel that is active for them.
        pilot = piloting != null ? NameOf(owner) : owner;
        return piloting != null && piloting.ActiveVesselId == vesselId;
    }

    // Orbit censuses are measurements, not places to seat a pilot.
    private bool PilotFocusAllowed(string vesselId)
    {
        // The craft is checked both in its authority domain and in the session world, and a census
        // in either refuses focus. A null id is looked up as an empty string.
        Vessel vessel = AuthorityRuntimeForVessel(vesselId ?? "")?.Encounter.State.ById(vesselId ?? "");
        if (vessel != null && vessel.Kind == VesselKind.OrbitCensus)
            return false;
        vessel = _session.World.ById(vesselId ?? "");
        return vessel == null || vessel.Kind != VesselKind.OrbitCensus;
    }

    private void TransferLease(Vessel vessel, string newOwner, bool retag = true)
    {
        string current = LeaseOwner(vessel.Id);
        // Nothing changes hands when the owner stays, or when the host takes
        // a craft nobody leases.
        if (current == newOwner || current == null && newOwner == HostPeerId)
            return;
        // The old lease is released before the parts are retagged and the new lease is granted.
        if (current != null) ReleaseLease(vessel.Id, false);
        // A takeover marks the craft's parts as the new owner's, except those
        // another builder has not unlocked.
        if (retag) TagParts(vessel, newOwner, true);
        // The host holds no lease entry, so a transfer to the host only releases the old one and
        // broadcasts a null owner.
        if (newOwner != HostPeerId) GrantLease(vessel, newOwner);

        var changed = NetProtocol.Message("lease_changed");
        changed["vessel"] = vessel.Id;
        changed["owner"] = newOwner == HostPeerId ? null : newOwner;
        // The broadcast carries the craft's owners after retagging.
        AttachOwners(changed, vessel);
        Broadcast(changed);
    }

    /// <summary>
    /// This is the host's own takeover path, and it gives the same missing-craft messages that
    /// HandleLease gives.
    /// </summary>
    public bool TakeControl(string vesselId, out string error)
    {
        error = null;
        AuthorityDomainRuntime domain = AuthorityRuntimeForVessel(vesselId);
        if (domain == null)
        {
            error = IsBubbleVessel(vesselId)
                ? Loc.Wire("That craft is out of sync. Its pilot must SYNC first.")
                : Loc.Wire("That craft is no longer there.");
            return false;
        }
        Vessel vessel = domain.Encounter.State.ById(vesselId);
        if (vessel == null)
        {
            error = Loc.Wire("That craft is no longer there.");
            return false;
        }
        // A craft that is not remotely controlled is already the host's, so only the takeover is
        // logged and no lease changes.
        if (!_session.IsRemotelyControlled(vessel))
        {
            LogLockedTakeover(vessel, HostPeerId);
            return true;                   // the host's own craft is already theirs
        }
        // CanTakeOver fills the error, so a refusal returns its reason directly.
        if (!CanTakeOver(vesselId, HostPeerId, out error))
            return false;
        LogLockedTakeover(vessel, HostPeerId);
        TransferLease(vessel, HostPeerId);
        return true;
    }

    // ----- mod delivery ---------------------------------------------------

    private void HandleModRequest(Peer peer, JsonObject message)
    {
        // Only a mod held by the world with the same id, version and content hash is served.
        string id = NetProtocol.Str(message, "id");
        string version = NetProtocol.Str(message, "version");
        string hash = NetProtocol.Str(message, "hash");

        WorldModReference match = null;
        foreach (var held in _session.World.ContentMods)
            if (held.Id == id && held.Version == version && held.ContentHash == hash)
            {
                match = held;
                break;
            }
        if (match == null)
        {
            SendModError(peer, id, Loc.Wire("That mod is not part of this world."));
            return;
        }

        // One read, one pack, reused for every rider that asks.
        byte[] bytes;
        try
        {
            // Packed bytes are cached by content hash, so two references with the same hash share
            // one packing.
            if (!_packedMods.TryGetValue(hash, out bytes))
            {
                bytes = ModPack.Pack(ModStore.ReadRetainedBundle(match));
                _packedMods[hash] = bytes;
            }
        }
        catch (Exception ex)
        {
            Log?.Invoke($"Could not pack {id} for {peer.Name}: {ex.Message}");
            SendModError(peer, id, Loc.Wire("The host could not read that mod."));
            return;
        }

        // A packet session gets one paced transfer at a time through PumpModTransfer; a second
        // request is refused until the first finishes.
        if (peer.PacketSession?.CanPlay == true)
        {
            if (peer.ModTransfer != null) { SendModError(peer, id, Loc.Wire("Finish the current mod download before requesting another one.")); return; }
            peer.ModTransfer = new PendingModTransfer(id, version, hash, bytes);
            PumpModTransfer(peer);
            return;
        }

        // This is a ceiling division, floored at one, so an empty bundle still sends one chunk.
        // For example, 2500 bytes in 1000-byte chunks is (2500 + 999) / 1000 = 3.
        int total = Math.Max(1, (bytes.Length + ModChunkBytes - 1) / ModChunkBytes);
        for (int index = 0; index < total; index++)
            peer.Link.Send(ModChunk(id, version, hash, bytes, index, total).ToJsonString());
        ModBundlesServed++;
        Log?.Invoke($"Sent {id} {version} ({bytes.Length} bytes) to {peer.Name}");
    }

    /// <summary>Sends the next chunk of a packet transfer once the peer's queue has drained.</summary>
    private void PumpModTransfer(Peer peer)
    {
        PendingModTransfer transfer = peer.ModTransfer;
        // Each pump queues at most one chunk, and only once the peer's packet queue is empty.
        if (transfer == null || peer.PacketSession?.CanPlay != true || peer.PacketMessages.QueuedBytes != 0) return;
        // The transfer finishes when NextChunk reaches the count, which clears it so the peer may
        // request another mod.
        if (transfer.NextChunk == transfer.ChunkCount)
        {
            peer.ModTransfer = null; ModBundlesServed++;
            Log?.Invoke($"Sent {transfer.Id} {transfer.Version} ({transfer.Bytes.Length} bytes) to {peer.Name}");
            return;
        }
        JsonObject packet = ModChunk(transfer.Id, transfer.Version, transfer.Hash, transfer.Bytes, transfer.NextChunk, transfer.ChunkCount);
        // When TryQueue fails, NextChunk stays put, so the same chunk is retried on the next pump.
        if (peer.PacketMessages.TryQueue(PacketLane.Bulk, packet)) transfer.NextChunk++;
    }

    private static JsonObject ModChunk(string id, string version, string hash, byte[] packed, int index, int count)
    {
        // The last chunk is shorter. For 2500 bytes in 1000-byte chunks, index 2 covers offset
        // 2000 with length 500. An empty bundle's single chunk has length zero.
        int offset = index * ModChunkBytes;
        int length = Math.Min(ModChunkBytes, packed.Length - offset);
        JsonObject packet = NetProtocol.Message("mod_bundle");
        packet["id"] = id; packet["version"] = version; packet["hash"] = hash;
        // Each chunk carries its index, the chunk count and the packed total, so the receiver can
        // reassemble and check the bundle.
        packet["i"] = index; packet["n"] = count; packet["total"] = packed.Length;
        packet["data"] = Convert.ToBase64String(packed, offset, length);
        return packet;
    }

    private void SendModError(Peer peer, string id, string reason)
    {
        JsonObject packet = NetProtocol.Message("mod_error");
        packet["id"] = id;
        packet["reason"] = reason;
        SendPeerMessage(peer, packet, PacketLane.Control);
    }

    // ----- ownership ------------------------------------------------------

    /// <summary>
    /// The database key of a part within a launch lineage.
    /// </summary>
    private static string PartKey(string lineage, string instanceId)
    {
        // The ASCII unit separator joins the two ids, so a lineage and an instance id cannot run
        // together into another pair's key.
        return lineage + "\x1F" + instanceId;
    }

    /// <summary>
    /// Tags every part of a vessel with the rider who built it. When asked,
    /// skips parts another builder has not unlocked.
    /// </summary>
    private void TagParts(Vessel vessel, string owner, bool onlyUnlocked = false)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null)
            return;
        // A lineage id is what outlives a renumbering, so a vessel without one
        // gets one now, before it is used as a database key.
        if (vessel.LaunchLineageIds.Count == 0)
            vessel.ReplaceLaunchLineage(Array.Empty<string>());
        string key = PlayerKey(owner);
        // Owners are marked changed before any tag is written.
        NoteOwnersChanged();
        var contested = ContestedPartKeys(vessel);
        foreach (var part in blueprint.Parts)
        {
            // When onlyUnlocked is set, a part whose builder is another player not listed in
            // UnlockedBy keeps its builder.
            if (onlyUnlocked)
            {
                string builder = BuilderOf(vessel, part.InstanceId);
                if (builder != null && builder != key && !CraftLockPolicy.Contains(vessel.UnlockedBy, builder))
                    continue;
            }
            // The vessel's own record is always updated, while global tags are written only for
            // uncontested keys.
            SetBuilder(vessel, part.InstanceId, key);
            foreach (string lineage in vessel.LaunchLineageIds)
            {
                string global = PartKey(lineage, part.InstanceId);
                if (!contested.Contains(global)) WritePartTag(global, key);
            }
        }
    }

    /// <summary>
    /// Who built a part: the vessel's own record first, then the uncontested
    /// global tags.
    /// </summary>
    private string BuilderOfPart(Vessel vessel, string instanceId, HashSet<string> contested)
    {
        // The vessel's own record wins over global tags, which are read only for lineages no other
        // local vessel shares.
        if (vessel.State.BuilderByPart.TryGetValue(instanceId, out string local))
            return local;
        foreach (string lineage in vessel.LaunchLineageIds)
        {
            string global = PartKey(lineage, instanceId);
            if (!contested.Contains(global) && PartOwners.TryGetValue(global, out string owner)) return owner;
        }
        return null;
    }

    /// <summary>
    /// Marks the parts of a vessel that carry no builder yet, without
    /// disturbing the marks it already has.
    /// </summary>
    private void TagUntaggedParts(Vessel vessel, string owner)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint == null)
            return;
        // A lineage is created here as in TagParts, so the keys written below exist.
        if (vessel.LaunchLineageIds.Count == 0)
            vessel.ReplaceLaunchLineage(Array.Empty<string>());
        string key = PlayerKey(owner);
        var contested = ContestedPartKeys(vessel);
        foreach (var part in blueprint.Parts)
            if (!vessel.State.BuilderByPart.ContainsKey(part.InstanceId) && !HasPartTag(vessel, part.InstanceId, contested))
            {
                SetBuilder(vessel, part.InstanceId, key);
                foreach (string lineage in vessel.LaunchLineageIds)
                {
                    string global = PartKey(lineage, part.InstanceId);
                    if (!contested.Contains(global)) WritePartTag(global, key);
                }
            }
    }

    private bool HasPartTag(Vessel vessel, string instanceId, HashSet<string> contested)
    {
        foreach (string lineage in vessel.LaunchLineageIds)
        {
            string key = PartKey(lineage, instanceId);
            // Contested keys are ignored, so a tag shared through another vessel's lineage does
            // not count as this part's.
            if (!contested.Contains(key) && PartOwners.ContainsKey(key)) return true;
        }
        return false;
    }

    /// <summary>
    /// The part keys of lineages this vessel shares with another local
    /// vessel; their global tags are ambiguous and are not used.
    /// </summary>
    private HashSet<string> ContestedPartKeys(Vessel vessel)
    {
        // One shared set is cleared and refilled on each call, so the returned set is overwritten
        // by the next call.
        _contestedPartKeys.Clear();
        for (int d = 0; d < _authorityDomains.Count; d++)
        {
            var world = _authorityDomains[d].Encounter.State.Vessels;
            for (int i = 0; i < world.Count; i++)
            {
                var other = world[i];
                // Remote vessels and the vessel itself are skipped.
                if (other.Remote || other == vessel || other.Id == vessel.Id)
                    continue;
                var blueprint = other.Blueprint;
                if (blueprint == null)
                    continue;
                // For each lineage both vessels share, every part of the other vessel's blueprint
                // marks that lineage's key as contested.
                foreach (string lineage in vessel.LaunchLineageIds)
                    if (other.LaunchLineageIds.Contains(lineage))
                        foreach (GridPart part in blueprint.Parts)
                            _contestedPartKeys.Add(PartKey(lineage, part.InstanceId));
            }
        }
        return _contestedPartKeys;
    }

    /// <summary>
    /// Turns a player key back into the still-connected peer that owns it.
    /// </summary>
    private string PeerIdForKey(string key)
    {
        // The host key maps to the host peer only on a non-dedicated server; otherwise the first
        // joined peer with that key is returned, or null.
        if (key == HostKey && !Dedicated)
            return HostPeerId;
        for (int i = 0; i < _peers.Count; i++)
        {
            var peer = _peers[i];
            if (peer.Joined && PlayerKey(peer.Id) == key) return peer.Id;
        }
        return null;
    }
}
