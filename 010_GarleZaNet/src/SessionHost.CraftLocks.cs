using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Core.Galaxy;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
    // ---- Craft locks: who may disturb a craft someone else built. ----

    void ReleaseLockedLease(string pilotId, EncounterPilot pilot, WorldState world)
    {
        // A lease is given up only by a pilot who holds it without control while nobody sits at
        // the controls.
        if (pilot.HasControl || LeaseOwner(pilot.VesselId) != pilotId || IsAtTheControls(pilot.VesselId))
        {
            return;
        }
        var craft = world.ById(pilot.VesselId);
        // A remote copy is not this host's to release, and an unlocked craft keeps its lease.
        if (craft == null || craft.Remote || !LockedAgainst(craft, pilotId))
        {
            return;
        }
        ReleaseLease(craft.Id, true);
        var message = NetProtocol.Message("lease_changed");
        message["vessel"] = craft.Id;
        // A null owner tells clients the lease is free.
        message["owner"] = null;
        AttachOwners(message, craft);
        Broadcast(message);
        OperatorLine($"Lease: {craft.Id} released by {NameOf(pilotId)}, locked by {LockingOwnerName(craft, pilotId) ?? "its owner"}");
    }

    // Whether a lock bars a pilot from `target` - the join gate - and if so says why to them
    // once per craft. Someone with host powers on either side counts as consenting.
    // False for a craft nobody has locked.
    private bool JoinRefusedByLock(Vessel actor, Vessel target)
    {
        if (!CraftLockPolicy.IsLockable(target))
        {
            return false;
        }
        string[] owners = CraftOwnersOf(target);
        if (owners == null || owners.Length == 0)
        {
            return false;
        }
        string actorKey = ControllerOf(actor.Id);
        string joinerKey = ControllerOf(target.Id);
        bool hostSeatShare = (actorKey != null && HasHostPowers(actorKey))
                          || (joinerKey != null && HasHostPowers(joinerKey));
        string refused = CraftLockPolicy.UnconsentingOwner(
            owners,
            target.UnlockedBy,
            actorKey == null ? null : PlayerKey(actorKey),
            joinerKey == null ? null : PlayerKey(joinerKey),
            hostSeatShare);
        if (refused == null)
        {
            return false;
        }
        // Either side will do as the one to tell: whoever is in the decision at hand is asking.
        string teller = actorKey ?? joinerKey;
        if (teller != null && _joinRefusalTold.TellOnce(teller, target.Id, Now))
        {
            TellPlayer(teller, CraftLockPolicy.JoinRefusal(CraftOwnerName(refused)));
        }
        return true;
    }

    static bool TellOnce(Dictionary<string, string> told, string playerId, string craftId)
    {
        // Only a repeat of the same craft to the same player is held back; a different craft
        // replaces the memory and is told.
        if (told.TryGetValue(playerId, out string last) && last == craftId)
        {
            return false;
        }
        // Per-player one-shot memory: only the last craft told is remembered.
        if (told.Count >= 256)
        {
            // The map only remembers what was said, so it can be dropped wholesale and simply
            // start telling over.
            told.Clear();
        }
        told[playerId] = craftId;
        return true;
    }


    // What to call a craft in a log line: its name and id, or just the id when it has no
    // name of its own.
    static string Label(Vessel vessel)
    {
        // When the name equals the id, this avoids a label like "X (X)".
        return vessel.Name == vessel.Id ? vessel.Id : $"{vessel.Name} ({vessel.Id})";
    }

    // The host sets a craft's lock here; a pilot asks for one through the wire (HandleCraftLock).
    // Returns the refusal to send back to THAT pilot, or null when nothing was refused. An owner
    // changes their own share; someone with host powers changes every owner's share.
    public string SetCraftLock(string requesterId, string vesselId, bool locked)
    {
        // The live authority runtime is asked first; the dormant archives are searched only when
        // it has no such craft.
        Vessel vessel = AuthorityRuntimeForVessel(vesselId)?.Encounter.State.ById(vesselId) ?? ArchivedVessel(vesselId);
        if (vessel == null || vessel.Remote)
        {
            return IsBubbleVessel(vesselId) ? Loc.Wire("That craft is out of sync. Its pilot must SYNC first.") : Loc.Wire("That craft is no longer there.");
        }
        string[] owners = CraftOwnersOf(vessel);
        if (owners.Length == 0)
        {
            // A craft with no owners has nobody whose lock it could be.
            return CraftNotLockableRefusal;
        }
        string requester = PlayerKey(requesterId);
        bool requesterOwns = CraftLockPolicy.Contains(owners, requester);
        bool requesterHosted = HasHostPowers(requesterId);
        if (!requesterOwns && !requesterHosted)
        {
            return CraftLockOwnerOnlyRefusal;
        }
        // Someone with host powers changes every owner's share; an owner changes only their own.
        string[] unlockedBy = vessel.UnlockedBy;
        if (requesterHosted)
        {
            foreach (string owner in owners)
            {
                // UnlockedBy lists owners who have unlocked, so locking removes each owner and
                // unlocking adds them.
                unlockedBy = CraftLockPolicy.With(unlockedBy, owner, !locked);
            }
        }
        else
        {
            unlockedBy = CraftLockPolicy.With(unlockedBy, requester, !locked);
        }
        // This is a reference comparison: it finds no change only when With handed back the very
        // array it was given, so a rebuilt array with the same members still publishes.
        if (unlockedBy == vessel.UnlockedBy)
        {
            return null;   // Already the requested state.
        }

        PublishLocks(vessel, unlockedBy);

        string actor = NameOf(requesterId);
        // The " of ..." owner list is left off only when the sole owner changed their own lock.
        Log?.Invoke($"Lock: {actor} {(locked ? "locked" : "unlocked")} {Label(vessel)}" + (requesterOwns && owners.Length == 1 ? "" : " of " + string.Join(", ", OwnerNames(owners))));
        foreach (string owner in owners)
        {
            if (owner == requester)
            {
                continue;
            }
            // Other owners are told only when someone with host powers changed their shares; a
            // pilot changing their own share changes nothing of theirs.
            if (!requesterHosted)
            {
                continue;
            }
            string note = CraftLockPolicy.ChangedNotice(actor, locked, vessel.Name == vessel.Id ? Loc.Wire("your craft") : vessel.Name);
            Peer peer = PeerByKey(owner);
            if (peer != null)
            {
                // An owner with no peer is reached only when they are the host of a non-dedicated
                // session; any other absent owner hears nothing.
                Notify(peer, note);
            }
            else if (!Dedicated && owner == HostKey)
            {
                NotifyHost(note);
            }
        }
        return null;
    }

    IEnumerable<string> OwnerNames(string[] owners)
    {
        foreach (string key in owners)
        {
            yield return CraftOwnerName(key) ?? key;
        }
    }

    void HandleCraftLock(Peer peer, JsonObject message)
    {
        if (Now - peer.LastCraftLockAt < 1.0)
        {
            // At most one change per second per pilot; a pilot who keeps trying hears the refusal
            // once until their next accepted change.
            if (peer.LastCraftLockRefusalAt < peer.LastCraftLockAt)
            {
                peer.LastCraftLockRefusalAt = Now;
                Notify(peer, CraftLockTooSoonRefusal);
            }
            return;
        }
        // The time is stamped before SetCraftLock runs, so a request that is then refused still
        // uses up the second.
        peer.LastCraftLockAt = Now;
        var refusal = SetCraftLock(peer.Id, NetProtocol.Str(message, "vessel"), NetProtocol.Bool(message, "locked", true));
        if (refusal != null)
        {
            Notify(peer, refusal);
        }
    }

    internal static string CommClosedOwnerOnlyRefusal => Loc.Wire("Only its owner, the host or a co-host can close it to other networks or open it again.");

    public string SetCraftCommClosed(string requesterId, string vesselId, bool closed)
    {
        Vessel vessel = AuthorityRuntimeForVessel(vesselId)?.Encounter.State.ById(vesselId) ?? ArchivedVessel(vesselId);
        if (vessel == null || vessel.Remote)
        {
            return IsBubbleVessel(vesselId) ? Loc.Wire("That craft is out of sync. Its pilot must SYNC first.") : Loc.Wire("That craft is no longer there.");
        }
        string[] owners = CraftOwnersOf(vessel);
        if (owners.Length == 0)
        {
            return CraftNotLockableRefusal;
        }
        string requester = PlayerKey(requesterId);
        bool requesterOwns = CraftLockPolicy.Contains(owners, requester);
        bool requesterHosted = HasHostPowers(requesterId);
        if (!requesterOwns && !requesterHosted)
        {
            return CommClosedOwnerOnlyRefusal;
        }
        // A pilot changes their own share only; someone with host powers changes it for every
        // owner of the craft.
        string[] closedBy = vessel.CommClosedBy;
        // An owner with host powers takes the host path below, changing every owner's share rather
        // than only their own.
        if (requesterOwns && !requesterHosted)
        {
            closedBy = CraftLockPolicy.With(closedBy, requester, closed);
        }
        else if (!closed)
        {
            // Opening the craft clears every share at once.
            closedBy = Array.Empty<string>();
        }
        else
        {
            foreach (string owner in owners)
            {
                closedBy = CraftLockPolicy.With(closedBy, owner, true);
            }
        }
        // The length test catches an open request on a craft whose empty list is a different empty
        // array from Array.Empty, which the reference comparison alone would miss.
        if (closedBy == vessel.CommClosedBy || (closedBy.Length == 0 && vessel.CommClosedBy.Length == 0))
        {
            return null;   // Already the requested state.
        }

        PublishCommClosed(vessel, closedBy);

        string actor = NameOf(requesterId);
        // The " for ..." owner list is added only when the host acted on a craft that was not
        // theirs alone.
        Log?.Invoke($"Comm: {actor} {(closed ? "closed" : "opened")} {Label(vessel)} to other networks" + (requesterHosted && (!requesterOwns || owners.Length > 1) ? " for " + string.Join(", ", OwnerNames(owners)) : ""));
        // The other owners are told when someone with host powers changed their shares.
        foreach (string owner in owners)
        {
            if (owner == requester || !requesterHosted)
            {
                continue;
            }
            string note = CommNetworkSharing.ChangedNotice(actor, closed, vessel.Name == vessel.Id ? Loc.Wire("your craft") : vessel.Name);
            Peer peer = PeerByKey(owner);
            if (peer != null)
            {
                Notify(peer, note);
            }
            else if (!Dedicated && owner == HostKey)
            {
                NotifyHost(note);
            }
        }
        return null;
    }

    // Publish one vessel's closed-network list: on the vessel, on the host session's own copy of
    // it if that is a different object, and to every subscriber.
    private void PublishCommClosed(Vessel vessel, string[] closedBy)
    {
        vessel.CommClosedBy = closedBy;
        // The session world may hold its own object for this id, and it must show the same list.
        Vessel archived = _session.World.ById(vessel.Id);
        if (archived != null && archived != vessel)
        {
            archived.CommClosedBy = closedBy;
        }
        CraftLocksRevision++;
        var message = NetProtocol.Message("comm_closed");
        message["vessel"] = vessel.Id;
        message["closedBy"] = KeysNode(closedBy);
        Broadcast(message);
    }

    private void HandleCommClosed(Peer peer, JsonObject message)
    {
        // This shares LastCraftLockAt with the craft lock, so a lock change and a network change
        // within the same second count against each other.
        if (Now - peer.LastCraftLockAt < 1.0)
        {
            // Same per-pilot limiter and same once-per-burst refusal as the craft lock.
            if (peer.LastCraftLockRefusalAt < peer.LastCraftLockAt)
            {
                peer.LastCraftLockRefusalAt = Now;
                Notify(peer, CraftLockTooSoonRefusal);
            }
            return;
        }
        peer.LastCraftLockAt = Now;
        // An absent field means close.
        var refusal = SetCraftCommClosed(peer.Id, NetProtocol.Str(message, "vessel"), NetProtocol.Bool(message, "closed", true));
        if (refusal != null)
        {
            Notify(peer, refusal);
        }
    }

    // ---- The first owner: "whoever touched it last owns it". ----

    // Ticks on any change of the published lock state, so a client can cache the owners list and
    // rebuild only on a change.
    public ulong CraftLocksRevision { get; private set; }

    // Attach the vessel's owners to an outgoing message; a craft without owners costs no wire bytes.
    // markTold=false attaches them without recording them as published.
    private void AttachOwners(JsonObject message, Vessel vessel, bool markTold = true)
    {
        string[] owners = TableOwnersOf(vessel);
        if (owners.Length == 0)
        {
            return;
        }
        message["owners"] = KeysNode(owners);
        // Left unrecorded, this craft still looks unpublished to the periodic check, which will
        // broadcast it.
        if (!markTold)
        {
            return;
        }
        // The revision ticks only when the list differs from the one last published.
        if (!_publishedCraftOwners.TryGetValue(vessel.Id, out string[] published) || !SameKeys(published, owners))
        {
            CraftLocksRevision++;
        }
        _publishedCraftOwners[vessel.Id] = owners;
    }

    private static JsonArray KeysNode(string[] keys)
    {
        var array = new JsonArray();
        foreach (string key in keys)
        {
            array.Add(JsonValue.Create(key));
        }
        return array;
    }

    private void PublishCraftOwnersIfChanged()
    {
        // This runs at most once per second, however often it is called.
        if (Now - _craftOwnersCheckedAt < 1.0)
        {
            return;
        }
        _craftOwnersCheckedAt = Now;
        JsonObject delta = null;
        _craftOwnersSeen.Clear();
        for (int i = 0; i < _authorityDomains.Count; i++)
        {
            WorldVesselCollection walked = _authorityDomains[i].Encounter.State.Vessels;
            for (int k = 0; k < walked.Count; k++)
            {
                Vessel vessel = walked[k];
                // A vessel found in several domains is handled once, from the first domain that
                // lists it.
                if (vessel.Remote || !_craftOwnersSeen.Add(vessel.Id))
                {
                    continue;
                }
                string[] tableOwners = TableOwnersOf(vessel);
                if (tableOwners.Length == 0)
                {
                    continue;
                }
                if (_publishedCraftOwners.TryGetValue(vessel.Id, out string[] published) && SameKeys(published, tableOwners))
                {
                    continue;
                }
                // The list is recorded even with no peers connected, so this pass will not resend
                // it once someone joins.
                _publishedCraftOwners[vessel.Id] = tableOwners;
                if (ConnectedPeerCount == 0)
                {
                    continue; // a private session has no subscribers to deliver to
                }
                delta ??= new JsonObject();
                delta[vessel.Id] = KeysNode(tableOwners);
            }
        }
        // Pruning is skipped unless the table holds more ids than this pass saw.
        if (_publishedCraftOwners.Count > _craftOwnersSeen.Count)
        {
            // Two phases, because the table cannot change while it is enumerated: collect the
            // ids that were not seen, then remove them.
            _craftOwnersGone.Clear();
            foreach (string retired in _publishedCraftOwners.Keys)
            {
                if (!_craftOwnersSeen.Contains(retired))
                {
                    _craftOwnersGone.Add(retired);
                }
            }
            for (int g = 0; g < _craftOwnersGone.Count; g++)
            {
                _publishedCraftOwners.Remove(_craftOwnersGone[g]);
            }
        }
        if (delta == null)
        {
            return; // the common quiet case: nothing changed, nothing went out
        }
        // All craft changed this pass go out together in one message.
        CraftLocksRevision++;
        var message = NetProtocol.Message("craft_owners");
        message["craft"] = delta;
        Broadcast(message);
    }

    // Carries part tags across this tick's docks. Every guest's builders are read first, before
    // any merge rewrites the tags they come from; then each merge is handled in turn.
    private void KeepDockedProvenance(List<(WorldState World, DockedEvent Docked)> docks)
    {
        _guestBuilders.Clear();
        _renamedThisTick.Clear();
        for (int i = 0; i < docks.Count; i++)
        {
            DockedEvent docked = docks[i].Docked;
            IReadOnlyList<string> guestLineages = docked.GuestLaunchLineageIds;
            if (guestLineages == null || guestLineages.Count == 0)
            {
                continue;
            }
            IReadOnlyDictionary<string, string> renamed = docked.GuestPartIdMap;
            if (renamed == null)
            {
                continue;
            }
            foreach (var (oldId, newId) in renamed)
            {
                // Every new id from every dock this tick is noted, so the host-side pass never
                // claims a guest part as host-built, even one renamed by a different dock.
                _renamedThisTick.Add(newId);
                string builder = TagUnder(guestLineages, oldId);
                if (builder != null)
                {
                    // Keyed by the dock as well as the new id, so two docks that hand out the same
                    // new id keep separate builders.
                    _guestBuilders[(docked, newId)] = builder;
                }
            }
        }
        for (int i = 0; i < docks.Count; i++)
        {
            KeepDockedProvenance(docks[i].World, docks[i].Docked);
        }
    }

    private void KeepDockedProvenance(WorldState world, DockedEvent docked)
    {
        IReadOnlyList<string> guestLineages = docked.GuestLaunchLineageIds;
        if (guestLineages == null || guestLineages.Count == 0)
        {
            return;
        }
        IReadOnlyList<string> hostLineages = docked.HostLaunchLineageIds;
        if (hostLineages == null || hostLineages.Count == 0)
        {
            return;
        }
        Vessel merged = world.ById(docked.HostVesselId);
        GridBlueprint blueprint = merged?.Blueprint;
        if (blueprint == null)
        {
            return;
        }
        _dockedProvenance.Clear();
        _guestSideOwners.Clear();
        _hostSideOwners.Clear();

        // The guest's parts, under their new ids, keep the builders read before the merge.
        IReadOnlyDictionary<string, string> renamed = docked.GuestPartIdMap;
        if (renamed != null)
        {
            foreach (var (_, newId) in renamed)
            {
                if (_guestBuilders.TryGetValue((docked, newId), out string builder))
                {
                    _dockedProvenance[newId] = (builder, guestLineages[0]);
                    _guestSideOwners.Add(builder);
                }
            }
        }
        // The host's own parts keep theirs; a part renamed by any dock this tick is not one of them.
        foreach (GridPart part in blueprint.Parts)
        {
            string partId = part.InstanceId;
            // Guest parts already placed keep their guest builder, and parts renamed by any dock
            // this tick are skipped.
            if (_dockedProvenance.ContainsKey(partId) || _renamedThisTick.Contains(partId))
            {
                continue;
            }
            string builder = TagUnder(hostLineages, partId);
            if (builder != null)
            {
                _dockedProvenance[partId] = (builder, hostLineages[0]);
                _hostSideOwners.Add(builder);
            }
        }

        HashSet<string> contested = ContestedPartKeys(merged);
        bool changed = false;
        foreach (var (partId, (owner, launchId)) in _dockedProvenance)
        {
            bool tagged = false;
            // Every merged lineage that already tags this part is rewritten. A fresh tag under the
            // side's first lineage is written only when none of them had one.
            foreach (string lineage in merged.LaunchLineageIds)
            {
                string key = PartKey(lineage, partId);
                // Contested keys are never written, whether as a rewrite or as a fresh tag.
                if (!contested.Contains(key) && PartOwners.TryGetValue(key, out string current))
                {
                    tagged = true;
                    if (current != owner)
                    {
                        WritePartTag(key, owner);
                        changed = true;
                    }
                }
            }
            if (!tagged)
            {
                string key = PartKey(launchId, partId);
                if (!contested.Contains(key))
                {
                    WritePartTag(key, owner);
                    changed = true;
                }
            }
        }
        ForgetRenamedTags(docked, merged);
        if (changed)
        {
            NoteOwnersChanged();
        }
        // This must run after the provenance pass, because it reads the side-owner sets filled
        // there.
        KeepDockedLocks(merged, docked);
    }

    // Drops the tags left under a guest part's old id once no craft anywhere still holds that part.
    private void ForgetRenamedTags(DockedEvent docked, Vessel merged)
    {
        IReadOnlyDictionary<string, string> renamed = docked.GuestPartIdMap;
        if (renamed == null || renamed.Count <= 0 || HasJourneyRecovery)
        {
            return;
        }
        foreach (var (oldId, _) in renamed)
        {
            // A part that still answers to its old id on the merged craft keeps its tags.
            if (merged.Blueprint?.ByInstanceId(oldId) != null)
            {
                continue;
            }
            foreach (string lineage in merged.LaunchLineageIds)
            {
                string key = PartKey(lineage, oldId);
                // The tag is dropped only when no domain, bubble, archive or session vessel
                // carrying this lineage still holds the part. Its stamp goes with it, so the two
                // tables stay in step.
                if (PartOwners.ContainsKey(key) && !LiveCraftHolds(lineage, oldId))
                {
                    PartOwners.Remove(key);
                    _tagStamps.Remove(key);
                }
            }
        }
    }

    private bool LiveCraftHolds(string lineage, string partId)
    {
        static bool Holds(IReadOnlyList<Vessel> vessels, string lineageId, string instanceId)
        {
            for (int i = 0; i < vessels.Count; i++)
            {
                if (vessels[i].Blueprint?.ByInstanceId(instanceId) != null && vessels[i].LaunchLineageIds.Contains(lineageId))
                {
                    return true;
                }
            }
            return false;
        }

        for (int d = 0; d < _authorityDomains.Count; d++)
        {
            if (Holds(_authorityDomains[d].Encounter.State.Vessels, lineage, partId))
            {
                return true;
            }
        }
        foreach (Bubble bubble in _bubbles.Values)
        {
            if (Holds(bubble.World.Vessels, lineage, partId))
            {
                return true;
            }
        }
        foreach (DormantStellarSystem archive in _authorityArchives.Values)
        {
            if (Holds(archive.Vessels, lineage, partId))
            {
                return true;
            }
        }
        return Holds(_session.World.Vessels, lineage, partId);
    }

    // An owner who had kept their side of a dock locked keeps the merged craft locked.
    private void KeepDockedLocks(Vessel merged, DockedEvent docked)
    {
        IReadOnlyList<string> hostUnlocked = docked.HostUnlockedBy ?? Array.Empty<string>();
        IReadOnlyList<string> guestUnlocked = docked.GuestUnlockedBy ?? Array.Empty<string>();
        string[] before = merged.UnlockedBy;
        string[] unlockedBy = before;
        // Walks the original array while rebuilding a separate one, so each With result never
        // alters the list being read.
        for (int i = 0; i < before.Length; i++)
        {
            string owner = before[i];
            // An owner counts as locked on a side when they built parts on that side and were
            // missing from that side's unlocked list. An owner who unlocked only the host side but
            // also built guest parts ends up locked on the merged craft.
            bool lockedOnHostSide = _hostSideOwners.Contains(owner) && !CraftLockPolicy.Contains(hostUnlocked, owner);
            bool lockedOnGuestSide = _guestSideOwners.Contains(owner) && !CraftLockPolicy.Contains(guestUnlocked, owner);
            if (lockedOnHostSide || lockedOnGuestSide)
            {
                unlockedBy = CraftLockPolicy.With(unlockedBy, owner, false);
            }
        }
        // This is a reference comparison: it sees no change only when every With returned the
        // array it was given.
        if (unlockedBy == before)
        {
            return;
        }
        PublishLocks(merged, unlockedBy);
        Log?.Invoke("Lock: " + Label(merged) + " docked locked; an owner had kept one side locked");
    }

    // Publish one vessel's unlocked-by list: on the vessel, on the host session's own copy of it
    // if that is a different object, and to every subscriber.
    private void PublishLocks(Vessel vessel, string[] unlockedBy)
    {
        vessel.UnlockedBy = unlockedBy;
        Vessel archived = _session.World.ById(vessel.Id);
        if (archived != null && archived != vessel)
        {
            archived.UnlockedBy = unlockedBy;
        }
        CraftLocksRevision++;
        var message = NetProtocol.Message("craft_lock");
        message["vessel"] = vessel.Id;
        message["unlockedBy"] = KeysNode(unlockedBy);
        Broadcast(message);
    }

    // The first tag found for a part under any of the given lineages.
    private string TagUnder(IReadOnlyList<string> lineages, string partId)
    {
        // The order of the lineages decides which tag wins when several match.
        for (int i = 0; i < lineages.Count; i++)
        {
            if (PartOwners.TryGetValue(PartKey(lineages[i], partId), out string tag))
            {
                return tag;
            }
        }
        return null;
    }

    // Returning vessels take their lock and closed-network lists, and their builders, from the
    // matching entry vessel: the one with the same id, else one sharing a launch lineage.
    internal static void KeepEntryLocks(List<Vessel> returning, List<Vessel> entry, string reporterKey)
    {
        for (int i = 0; i < returning.Count; i++)
        {
            Vessel vessel = returning[i];
            Vessel source = null;
            // Every entry is searched for an exact id before any lineage match is tried, so an id
            // match later in the list beats an earlier lineage match.
            for (int k = 0; k < entry.Count && source == null; k++)
            {
                if (entry[k].Id == vessel.Id)
                {
                    source = entry[k];
                }
            }
            for (int k = 0; k < entry.Count && source == null; k++)
            {
                if (!vessel.HasDistinctLaunchLineage(entry[k]))
                {
                    source = entry[k];
                }
            }
            // With no matching entry vessel, both lists start empty: nobody has unlocked the craft
            // and nobody has closed it.
            vessel.UnlockedBy = source?.UnlockedBy ?? Array.Empty<string>();
            vessel.CommClosedBy = source?.CommClosedBy ?? Array.Empty<string>();
            KeepEntryBuilders(vessel, source, entry, reporterKey);
        }
    }

    // Rebuilds a returning vessel's part builders from the entry vessels it came from. A part
    // keeps its builder when the same instance of the same catalog part is found; the rest are
    // handed out from the remaining (catalog part, builder) stock in instance-id order, preferring
    // anyone but the reporter, and falling back to anyone but the reporter, then the reporter.
    private static void KeepEntryBuilders(Vessel vessel, Vessel source, List<Vessel> entry, string reporterKey)
    {
        // This is cleared first, so a vessel with no blueprint, or with no known builders among
        // its entries, ends up with no builders at all.
        vessel.State.BuilderByPart.Clear();
        GridBlueprint blueprint = vessel.Blueprint;
        if (blueprint == null)
        {
            return;
        }
        var stock = new Dictionary<(string CatalogId, string Builder), int>();
        var byInstance = new Dictionary<string, (string CatalogId, string Builder)>(StringComparer.Ordinal);
        var builders = new SortedSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < entry.Count; i++)
        {
            Vessel candidate = entry[i];
            // The matched source always contributes. Other entry vessels contribute only when they
            // share a launch lineage with this vessel.
            if (candidate != source && vessel.HasDistinctLaunchLineage(candidate))
            {
                continue;
            }
            GridBlueprint candidateBlueprint = candidate.Blueprint;
            if (candidateBlueprint == null)
            {
                continue;
            }
            foreach (GridPart part in candidateBlueprint.Parts)
            {
                if (!candidate.State.BuilderByPart.TryGetValue(part.InstanceId, out string builder))
                {
                    continue;
                }
                var key = (part.CatalogId, builder);
                stock[key] = stock.GetValueOrDefault(key) + 1;
                builders.Add(builder);
                // The source's own instance mapping overrides one taken from another entry vessel
                // with the same instance id.
                if (candidate == source || !byInstance.ContainsKey(part.InstanceId))
                {
                    byInstance[part.InstanceId] = key;
                }
            }
        }
        if (builders.Count == 0)
        {
            return;
        }

        var unmatched = new List<GridPart>();
        foreach (GridPart part in blueprint.Parts)
        {
            // An exact keep needs the same instance id, the same catalog part and remaining stock
            // for that pair. It uses up one unit of that stock.
            if (byInstance.TryGetValue(part.InstanceId, out var known) && known.CatalogId == part.CatalogId && stock.GetValueOrDefault(known) > 0)
            {
                vessel.State.BuilderByPart[part.InstanceId] = known.Builder;
                stock[known]--;
            }
            else
            {
                unmatched.Add(part);
            }
        }
        // Ordinal order on instance ids, and the ordinal set of builders, make the handout
        // repeatable for the same input.
        unmatched.Sort((a, b) => string.CompareOrdinal(a.InstanceId, b.InstanceId));
        foreach (GridPart part in unmatched)
        {
            string builder = null;
            // Takes the first builder in ordinal order with stock for this catalog part, but looks
            // on past the reporter for anyone else with stock. With stock held by k1 (the
            // reporter) and k2, the part goes to k2; if only k1 has stock, it goes to k1.
            foreach (string candidate in builders)
            {
                if (stock.GetValueOrDefault((part.CatalogId, candidate)) <= 0)
                {
                    continue;
                }
                if (builder == null || builder == reporterKey)
                {
                    builder = candidate;
                }
                if (builder != reporterKey)
                {
                    break;
                }
            }
            if (builder != null)
            {
                stock[(part.CatalogId, builder)]--;
            }
            else
            {
                // With no stock left for this catalog part, the first non-reporter builder gets
                // the part without drawing on stock. The reporter gets it only when they are the
                // sole builder.
                foreach (string candidate in builders)
                {
                    if (candidate != reporterKey)
                    {
                        builder = candidate;
                        break;
                    }
                }
                builder ??= reporterKey;
            }
            if (builder != null)
            {
                vessel.State.BuilderByPart[part.InstanceId] = builder;
            }
        }
    }

    // One line per owned craft in the live worlds: id, name, lock state and owners.
    public IEnumerable<string> CraftLockLines()
    {
        for (int d = 0; d < _authorityDomains.Count; d++)
        {
            WorldVesselCollection vessels = _authorityDomains[d].Encounter.State.Vessels;
            for (int i = 0; i < vessels.Count; i++)
            {
                Vessel vessel = vessels[i];
                if (vessel.Remote)
                {
                    continue;
                }
                string[] owners = CraftOwnersOf(vessel);
                if (owners == null || owners.Length == 0)
                {
                    continue;
                }
                // The line shows "unlocked" only when AllUnlocked passes for every owner,
                // otherwise "locked".
                string state = CraftLockPolicy.AllUnlocked(owners, vessel.UnlockedBy) ? "unlocked" : "locked";
                yield return $"{vessel.Id} \"{vessel.Name}\" {state} owner={string.Join(", ", OwnerNames(owners))}";
            }
        }
    }

    // Null when the craft is not here or has no owners.
    public bool? IsCraftUnlocked(string vesselId)
    {
        Vessel vessel = AuthorityRuntimeForVessel(vesselId)?.Encounter.State.ById(vesselId) ?? ArchivedVessel(vesselId);
        if (vessel == null || vessel.Remote)
        {
            return null;
        }
        string[] owners = CraftOwnersOf(vessel);
        if (owners == null || owners.Length == 0)
        {
            return null;
        }
        return CraftLockPolicy.AllUnlocked(owners, vessel.UnlockedBy);
    }

    private Vessel ArchivedVessel(string vesselId)
    {
        foreach (DormantStellarSystem archive in _authorityArchives.Values)
        {
            foreach (Vessel vessel in archive.Vessels)
            {
                if (vessel.Id == vesselId)
                {
                    return vessel;
                }
            }
        }
        return null;
    }

    // True when the message was one of the crafts-elsewhere requests, handled or ignored.
    private bool HandleCraftsElsewhereMessage(Peer peer, JsonObject message)
    {
        string type = NetProtocol.TypeOf(message);
        // Returning true claims the message, even when it is ignored below.
        if (type != CraftsElsewhereRequest && type != FlyCraftElsewhere)
        {
            return false;
        }
        // A peer that has not joined has the message swallowed without a reply.
        if (!peer.Joined)
        {
            return true;
        }
        if (type == CraftsElsewhereRequest)
        {
            SendCraftsElsewhere(peer);
            return true;
        }
        string vesselId = NetProtocol.Str(message, "vessel");
        // An empty id, or one over 256 characters, is ignored without a reply.
        if (vesselId.Length == 0 || vesselId.Length > 256)
        {
            return true;
        }
        string refusal = FlyCraftElsewhereFor(peer, vesselId);
        if (refusal != null)
        {
            Notify(peer, refusal);
        }
        // The list is resent after every attempt, refused or not, so the pilot's view refreshes.
        SendCraftsElsewhere(peer);
        return true;
    }
}
