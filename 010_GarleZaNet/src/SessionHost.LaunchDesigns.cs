using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using GarleZa.Core.Bodies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Persistence;
using GarleZa.Net.Authority;

namespace GarleZa.Net
{
    /// <summary>
    /// The host's side of a shared session: owns the world session, listens for
    /// players, and feeds what they send back into the simulation.
    /// </summary>
    public sealed partial class SessionHost
    {
        private string LaunchCheckpointRefusal(
            EncounterSimulator encounter,
            WorldState opening,
            GridBlueprint blueprint,
            FlightProgramLaunch automation,
            out CheckpointSize? measured,
            out string detail)
        {
            using var timing = HostProfile.Measure("Launch.Budget");
            measured = null;
            detail = null;
            CheckpointSize current;
            try
            {
                // With neither a live encounter nor an opening world, the world counts as zero and
                // only the craft is measured.
                current = encounter != null
                    ? MeasureForLaunch(encounter)
                    : opening != null
                        ? CheckpointSize.Of(EncounterStateCheckpointCodec.CaptureSections(new EncounterSimulator(new Simulator(
                            opening.CopySimulationState(opening.SolarSystem.CaptureTerrainState().CreateSystem()),
                            null))))
                        : default(CheckpointSize);
            }
            catch (Exception e) when (CheckpointBudget.TryGetSection(e, out var section))
            {
                detail = "the world alone: " + e.Message;
                return LaunchWorldFullRefusal;
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Log?.Invoke("Could not measure a launch against the checkpoint budget: " + e.Message);
                return null;
            }
            CheckpointSize size;
            try
            {
                size = MeasureCraftAlone(blueprint, automation);
            }
            catch (Exception e) when (CheckpointBudget.TryGetSection(e, out var section))
            {
                detail = "the craft alone: " + e.Message;
                return LaunchCraftTooLargeRefusal;
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Log?.Invoke("Could not measure a launch against the checkpoint budget: " + e.Message);
                return null;
            }
            // Only the combined measure gets these extra elements, not the cached craft-alone
            // size, and the reported measurement includes them. A ten-part design adds 2 * 10 + 2
            // = 22 elements.
            size = size with { Elements = size.Elements + 2 * blueprint.Parts.Count + 2 };
            measured = size;
            return LaunchRefusal(current, size, out detail);
        }

        /// <summary>
        /// Whether adding a craft of the given size to a world of the given size would go over
        /// the checkpoint budget, naming why: the craft alone, the world alone, or the two
        /// together. Null when everything still fits.
        /// </summary>
        internal static string LaunchRefusal(CheckpointSize current, CheckpointSize added, out string detail)
        {
            // Checked in this order so a craft that could never fit is named as too large even
            // when the world is also full.
            detail = null;
            var over = OverLaunchBudget(added);
            if (over != null)
            {
                detail = "the craft alone: " + over;
                return LaunchCraftTooLargeRefusal;
            }
            over = OverLaunchBudget(current);
            if (over != null)
            {
                detail = "the world alone: " + over;
                return LaunchWorldFullRefusal;
            }
            over = OverLaunchBudget(current + added);
            if (over != null)
            {
                detail = "the world with the craft: " + over;
                return LaunchOverCheckpointRefusal;
            }
            return null;
        }

        /// <summary>The measured size against every launch budget (objects, runtime, encoded
        /// bytes, elements), with headroom; a description of the first one exceeded, null
        /// otherwise.</summary>
        internal static string OverLaunchBudget(CheckpointSize size)
        {
            string Over(string section, long bytes, long limit) => FormattableString.Invariant(
                $"{section} {CheckpointBudget.Size(bytes)} plus {CheckpointBudget.Size(1310720L)} headroom, budget {CheckpointBudget.Size(limit)}");
            // The first three budgets are checked with 1310720 headroom added. Elements get no
            // headroom and only need to stay at or under 524288. For example, runtime 3000000 +
            // 1310720 = 4310720 > 4194304, so it is refused.
            if (size.Objects + 1310720L > LaunchDesignMaxDecodedBytes)
                return Over("objects", size.Objects, LaunchDesignMaxDecodedBytes);
            if (size.Runtime + 1310720L > 4194304L)
                return Over("runtime", size.Runtime, 4194304L);
            if (size.Encoded + 1310720L > MaximumIndexedArtBytes)
                return Over("encoded", size.Encoded, MaximumIndexedArtBytes);
            if (size.Elements > 524288L)
                return FormattableString.Invariant($"elements {size.Elements} of {524288}");
            return null;
        }

        /// <summary>The size of an encounter with this ship alone in flight. A launch with a
        /// flight program is measured with the program attached.</summary>
        private CheckpointSize MeasureCraftAlone(GridBlueprint blueprint, FlightProgramLaunch automation)
            => automation == null
                ? MeasureCraftAlone(blueprint, _session.StartBodyId)
                : MeasureAlone(blueprint, _session.StartBodyId, automation);

        /// <summary>The encounter a craft alone on <paramref name="startBodyId"/> brings,
        /// measured once per design and body.</summary>
        private static CheckpointSize MeasureCraftAlone(GridBlueprint blueprint, string startBodyId)
            => CraftAloneSizes.Get(
                blueprint,
                startBodyId,
                (held, body) => held.StartBodyId == body,
                (design, body) => new CraftAloneSize(body, MeasureAlone(design, body, null))).Size;

        private static CheckpointSize MeasureAlone(GridBlueprint blueprint, string startBodyId, FlightProgramLaunch automation)
        {
            var opening = SavegameAdapter.FreshLaunchWorld(blueprint, startBodyId);
            automation?.AttachTo(opening.ActiveVessel);
            return CheckpointSize.Of(EncounterStateCheckpointCodec.CaptureSections(
                new EncounterSimulator(new Simulator(opening, null))));
        }

        /// <summary>The design a launch decodes to, remembered under the hash of the code it
        /// came from and the part catalog generation, so the same code is not decoded twice.</summary>
        internal GridBlueprint DecodeLaunchDesign(string code)
        {
            // The generation is part of the key, so a part-catalog change makes every held design
            // miss.
            var generation = PartCatalog.Generation;
            var hash = CodeHash(code);
            var held = HeldLaunchDesign(hash, generation);
            if (held != null)
                return held;
            var blueprint = BlueprintShareCode.Decode(code, LaunchDesignMaxDecodedBytes);
            RememberLaunchDesign(hash, generation, blueprint);
            return blueprint;
        }

        /// <summary>The same decode bounded by what is left of <paramref name="budget"/>,
        /// which is charged with the unpacked length.</summary>
        internal GridBlueprint DecodeLaunchDesign(string code, ref long budget)
        {
            var generation = PartCatalog.Generation;
            var hash = CodeHash(code);
            var held = HeldLaunchDesign(hash, generation);
            if (held != null)
                return held;
            // The limit is the smaller of the design cap and what is left of the budget. A budget
            // already at or below zero allows nothing.
            var json = BlueprintShareCode.UnpackJson(
                code,
                Math.Min(LaunchDesignMaxDecodedBytes, Math.Max(0L, budget)));
            // Charged only on a miss; a held design costs the budget nothing.
            budget -= json.Length;
            GridBlueprint blueprint;
            try
            {
                blueprint = CraftBlueprintCodec.DecodeImported(json).Blueprint;
            }
            catch (Exception e)
            {
                // Every decode failure reaches callers as one exception type, and nothing is
                // remembered for it.
                throw new BlueprintShareCodeException("The share code is not a valid rocket: " + e.Message);
            }
            RememberLaunchDesign(hash, generation, blueprint);
            return blueprint;
        }

        /// <summary>
        /// Hashes the string's UTF-16 code units as they are, so the key is the exact code text.
        /// </summary>
        private static byte[] CodeHash(string code)
            => System.Security.Cryptography.SHA256.HashData(System.Runtime.InteropServices.MemoryMarshal.AsBytes(code.AsSpan()));

        private GridBlueprint HeldLaunchDesign(byte[] hash, int generation)
        {
            for (var i = _launchDesigns.Count - 1; i >= 0; i--)
            {
                var (heldHash, heldGeneration, blueprint) = _launchDesigns[i];
                if (heldGeneration != generation || !((ReadOnlySpan<byte>)heldHash).SequenceEqual(hash)) continue;
                // Most recent last, so a design still being launched outlives the ones
                // composed since it.
                _launchDesigns.RemoveAt(i);
                _launchDesigns.Add((heldHash, heldGeneration, blueprint));
                return blueprint;
            }
            return null;
        }

        /// <summary>
        /// Evicts index 0, which HeldLaunchDesign keeps as the least recently used. At most 8
        /// designs are held. Callers check HeldLaunchDesign first, so no duplicate entry is added.
        /// </summary>
        private void RememberLaunchDesign(byte[] hash, int generation, GridBlueprint blueprint)
        {
            if (_launchDesigns.Count >= 8)
                _launchDesigns.RemoveAt(0);
            _launchDesigns.Add((hash, generation, blueprint));
        }

        internal int AwaitingLaunchCount => _awaitingLaunches.Count;
        internal int PadSurfacesPrepared => Volatile.Read(ref _padSurfacesPrepared);

        /// <summary>
        /// True only when the message was queued behind background work. False means the caller
        /// handles it now: there is no work delegate, the design is already held, four preparations
        /// are outstanding, or the work has already finished.
        /// </summary>
        private bool AwaitLaunchDesign(Peer peer, JsonObject message, string code)
        {
            if (LaunchDesignWork == null)
                return false;
            var generation = PartCatalog.Generation;
            var hash = CodeHash(code);
            if (HeldLaunchDesign(hash, generation) != null)
                return false;
            LaunchPreparation preparation = null;
            // If more than one preparation matches, the last match wins.
            foreach (var candidate in _launchPreparations)
                if (candidate.Generation == generation && ((ReadOnlySpan<byte>)candidate.CodeHash).SequenceEqual(hash))
                    preparation = candidate;
            if (preparation == null)
            {
                // The outstanding preparations are bounded too: many clients may send
                // different codes at once, and nothing else here would stop them from
                // being prepared all at once.
                if (_launchPreparations.Count >= 4)
                    return false;
                // Read here, on the foreground, so the background work uses the values from the
                // moment of the request and does not touch _session.
                var startBodyId = _session.StartBodyId;
                var storyMode = _session.World.Progression.IsStory;
                var startBody = _session.World.SolarSystem.TryById(startBodyId);
                preparation = new LaunchPreparation { CodeHash = hash, Generation = generation };
                var prepared = preparation;
                preparation.Work = LaunchDesignWork(() =>
                {
                    // The decode, the launch warm-up, the craft's measure and the start
                    // body's surface content are all prepared off the foreground.
                    var blueprint = BlueprintShareCode.Decode(code, LaunchDesignMaxDecodedBytes);
                    // Set before the limits check so a design that is refused is still remembered
                    // on adoption and is not decoded again.
                    prepared.Blueprint = blueprint;
                    if (SharedCraftLimits.Refusal(blueprint) != null)
                        return;
                    SavegameAdapter.WarmLaunch(blueprint, storyMode, sharedWorld: true);
                    // Run for its side effect of filling CraftAloneSizes; the size itself is
                    // discarded here.
                    MeasureCraftAlone(blueprint, startBodyId);
                    if (startBody == null)
                        return;
                    startBody.PrepareSurfaceContent();
                    Interlocked.Increment(ref _padSurfacesPrepared);
                });
                _launchPreparations.Add(preparation);
            }
            if (preparation.Work.IsCompleted)
            {
                Adopt(preparation);
                return false;
            }
            _awaitingLaunches.Add((peer, message, preparation));
            return true;
        }

        private void Adopt(LaunchPreparation preparation)
        {
            // Several awaiting launches can share one preparation, so only the first adoption does
            // anything; later calls return here.
            if (!_launchPreparations.Remove(preparation))
                return;
            // Prepared work that failed is not kept, and never breaks the foreground.
            // Only a decode from the current part catalog is remembered.
            var error = preparation.Work.Exception?.GetBaseException();
            if (error != null)
            {
                Log?.Invoke("Could not prepare a launch ahead: " + error.Message);
                return;
            }
            var blueprint = preparation.Blueprint;
            // The catalog may have changed while the work ran; a design decoded under an older
            // generation is dropped.
            if (blueprint != null
                && preparation.Generation == PartCatalog.Generation
                && HeldLaunchDesign(preparation.CodeHash, preparation.Generation) == null)
            {
                RememberLaunchDesign(preparation.CodeHash, preparation.Generation, blueprint);
            }
        }

        private void ResumeAwaitingLaunches()
        {
            for (var i = 0; i < _awaitingLaunches.Count;)
            {
                var (dispatched, message, preparation) = _awaitingLaunches[i];
                // A launch whose preparation is unfinished waits. So does any launch with an
                // earlier entry from the same peer still in the list, which keeps one player's
                // launches in order.
                var queued = !preparation.Work.IsCompleted;
                // While an earlier launch of the same player is still waiting, this one
                // keeps its place in the queue.
                for (var j = 0; j < i && !queued; j++)
                    queued = _awaitingLaunches[j].Owner == dispatched;
                if (queued)
                {
                    i += 1;
                    continue;
                }
                _awaitingLaunches.RemoveAt(i);
                // The preparation is adopted even when its peer has left, so the decoded design is
                // not lost.
                Adopt(preparation);
                // Launches from peers who left or are not joined are dropped without a reply.
                if (!_peers.Contains(dispatched) || !dispatched.Joined)
                    continue;
                try
                {
                    using var timing = HostProfile.Measure("Msg.launch");
                    HandleLaunch(dispatched, message);
                }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    Log?.Invoke("A launch waiting for its design failed: " + e.Message);
                    Notify(dispatched, Loc.Wire("That could not be done right now."));
                }
                // The handled launch changed the world, so the pass starts at the front again.
                i = 0;
            }
        }

        /// <summary>The hosting player's own launch, refused when the checkpoint budget cannot
        /// keep it. Measured against the live root authority encounter when there is one.</summary>
        internal string HostingPlayerLaunchRefusal(
            GridBlueprint blueprint,
            FlightProgramLaunch automation = null)
        {
            // No opening world is passed: without a root authority runtime the world counts as
            // zero.
            var refusal = LaunchCheckpointRefusal(
                _rootAuthorityRuntime?.Encounter,
                null,
                blueprint,
                automation,
                out var measured,
                out var detail);
            if (refusal is not null)
                Log?.Invoke($"Hosting player's launch refused: {Loc.Show(refusal)} [{detail}]");
            return refusal;
        }

        /// <summary>The returning player's line that their craft docked with another pilot's
        /// while they were away.</summary>
        internal static string MergedWhileAwayNotice(string pilotName)
            => Loc.Wire("Your craft docked with {0}'s while you were away. {0} is flying.", pilotName);

        /// <summary>The line for a player who is back aboard with their crew.</summary>
        internal static string RejoinedAboardNotice(string pilotName)
            => Loc.Wire("You are back aboard with your crew. {0} is flying.", pilotName);

        /// <summary>The line a player gets when none of their craft are left in the world.</summary>
        internal static string NothingLeftNotice
            => Loc.Wire("None of your craft are left in this world. Launch a new one from the builder.");

        /// <summary>For every docking, players whose active vessel was absorbed follow the
        /// surviving hull; players who were away, and remembered last-flown vessels, are marked
        /// so the merge can be told on their return.</summary>
        private void FollowAbsorbedCraft(List<SimEvent> events)
        {
            // Events are handled in order, so a chain in one batch is followed to the end. If A
            // docks into B and then B docks into C, a peer on A ends up on C.
            for (var i = 0; i < events.Count; i++)
            {
                if (events[i] is not DockedEvent e)
                    continue;
                var absorbed = e.GuestVesselId;
                var survivor = e.HostVesselId;
                for (var p = 0; p < _peers.Count; p++)
                {
                    var peer = _peers[p];
                    // Peers registered as authority pilots are not moved to the surviving hull.
                    if (peer.ActiveVesselId != absorbed || _authorityPilots.ContainsKey(peer.Id))
                        continue;
                    peer.ActiveVesselId = survivor;
                    // A joined peer only has its vessel moved; only a peer who is away is marked
                    // to hear about it.
                    if (!peer.Joined)
                        _mergedWhileAway.Add(PlayerKey(peer.Id));
                }
                List<string> keys = null;
                // The matching keys are gathered first because writing to _lastFlownByKey while
                // enumerating it would throw.
                foreach (var (key, vessel) in _lastFlownByKey)
                    if (vessel == absorbed)
                        (keys ??= new List<string>()).Add(key);
                if (keys != null)
                    foreach (var key in keys)
                    {
                        _lastFlownByKey[key] = survivor;
                        _mergedWhileAway.Add(key);
                    }
            }
        }

        private void TellMergedWhileAway(Peer peer)
        {
            // The flag is taken before the checks below, so the notice is offered at most once,
            // even when it ends up not being told.
            if (!_mergedWhileAway.Remove(PlayerKey(peer.Id)))
                return;
            // Told only while the surviving ship is piloted by someone else and still
            // carries this player.
            var name = RiddenPilotName(peer);
            if (name == null)
                return;
            Notify(peer, MergedWhileAwayNotice(name));
            TellPilotRiderIsBack(peer);
        }

        /// <summary>The name of the pilot flying the vessel this returning peer rides on, or
        /// null when the peer holds the lease themselves, the vessel is not piloted, or it no
        /// longer carries them.</summary>
        private string RiddenPilotName(Peer peer)
        {
            var vessel = peer.ActiveVesselId;
            if (vessel == null || LeaseOwner(vessel) == peer.Id
                || !IsPiloted(vessel, out var name)
                || AuthorityRuntimeForVessel(vessel)?.Encounter.State.ById(vessel) is not { } carried
                || !CarriesReturningPlayer(carried, peer))
                return null;
            return name;
        }

        /// <summary>Whether this returning peer's vessel carries them at all: crew still
        /// aboard, or a control part claimed under their key.</summary>
        private bool CarriesReturningPlayer(Vessel vessel, Peer peer)
        {
            if (HasCrewOf(vessel, peer.Id))
                return true;
            var key = PlayerKey(peer.Id);
            foreach (var (_, holder) in vessel.State.ControlClaimByPart)
                if (holder == key)
                    return true;
            return false;
        }

        /// <summary>Whether this returning peer may fly this vessel: controllable, their crew
        /// still aboard, and no other player flies it (leased to someone else, the hosting
        /// player's active vessel) or crews it.</summary>
        private bool ReturningPlayerMayFly(Vessel vessel, Peer peer)
        {
            if (!VesselKindPolicy.IsControllable(vessel) || !HasCrewOf(vessel, peer.Id))
                return false;
            var lease = LeaseOwner(vessel.Id);
            // A held lease settles it outright: only the lease holder may fly.
            if (lease != null)
                return lease == peer.Id;
            // In a hosted game the hosting player's active vessel is flown locally.
            if (!Dedicated && _session.World.ActiveVesselId == vessel.Id)
                return false;
            return OtherPlayersCrewAboard(vessel, peer.Id) == null;
        }

        /// <summary>Seats a returning peer on their remembered vessel, and grants them its lease
        /// when nobody holds it, it is theirs, and the host simulates it — telling every other
        /// peer who now flies it.</summary>
        private void SeatReturningRider(Peer peer, Vessel vessel)
        {
            peer.ActiveVesselId = vessel.Id;
            peer.RemembersCraft = true;
            // The lease is granted only when the host itself simulates the vessel (not Remote) and
            // the foreign owner key is this player's.
            if (LeaseOwner(vessel.Id) == null && VesselKindPolicy.IsControllable(vessel)
                && (Dedicated || _session.World.ActiveVesselId != vessel.Id)
                && ForeignOwnerKey(vessel, null) == PlayerKey(peer.Id)
                && AuthorityRuntimeForVessel(vessel.Id)?.Encounter.State.ById(vessel.Id) is { Remote: false } simulated)
            {
                GrantLease(simulated, peer.Id);
                var message = NetProtocol.Message("lease_changed");
                message["vessel"] = vessel.Id;
                message["owner"] = peer.Id;
                Broadcast(message, peer);
            }
        }

        /// <summary>Whether the peer's remembered vessel no longer exists anywhere: in no
        /// authority domain, no bubble, and no journey.</summary>
        private bool RemembersVanishedCraft(Peer peer)
        {
            // A null vessel id counts as nothing remembered, not as a vanished craft.
            var held = peer.ActiveVesselId;
            return held != null && AuthorityRuntimeForVessel(held) == null && !_bubbleVessels.ContainsKey(held) && !JourneyVesselExists(held);
        }

        /// <summary>Seconds between peer-health log lines at the operator's log level; zero
        /// when nothing is logged.</summary>
        public double HealthLineSeconds => OperatorLog switch
        {
            OperatorLogLevel.Normal => 60d,
            OperatorLogLevel.Verbose => 15d,
            _ => 0d,
        };

        private void OperatorLine(string line)
        {
            // Any level other than Silent logs, including levels that get no periodic health line.
            if (OperatorLog != OperatorLogLevel.Quiet)
                Log?.Invoke(line);
        }

        private void LogOperatorEvents(List<SimEvent> events)
        {
            if (OperatorLog == OperatorLogLevel.Quiet)
                return;
            for (var i = 0; i < events.Count; i++)
                switch (events[i])
                {
                    case DockedEvent e:
                        Log?.Invoke("Dock: " + e.GuestVesselId + " docked to " + e.HostVesselId);
                        break;
                    case UndockedEvent e:
                        Log?.Invoke("Undock: " + e.FreedVesselId + " left " + e.SourceVesselId);
                        break;
                    case GrabbedEvent e:
                        Log?.Invoke("Grab: " + e.VesselId + " grabbed " + e.TargetVesselId);
                        break;
                    case EvaExitedEvent e:
                        Log?.Invoke($"EVA: {e.CrewName} left {e.SourceVesselId} as {e.AstronautVesselId}");
                        break;
                    case EvaBoardedEvent e:
                        Log?.Invoke("EVA: " + e.CrewName + " boarded " + e.TargetVesselId);
                        break;
                }
        }

        /// <summary>Per-peer round-trip, the leases each peer holds, input that arrived
        /// late, and what dropped or stayed queued, plus each relay's backlog. Logging only:
        /// it prints numbers and decides nothing.</summary>
        public string DescribePeerHealth()
        {
            var sb = new StringBuilder();
            foreach (var peer in _peers)
            {
                if (!peer.Joined)
                    continue;
                if (sb.Length > 0)
                    sb.Append(' ');
                sb.Append(peer.Name).Append('[');
                sb.Append(peer.Away ? "away " : "");
                // Round-trip is truncated to whole milliseconds; "?" means no sample yet.
                sb.Append("rtt=").Append(peer.HasRtt ? ((int)(peer.RttSeconds * 1000)).ToString() : "?").Append("ms");
                sb.Append(" leases=").Append(peer.Leases.Count);
                sb.Append(" late=").Append(peer.InputArrival.Late).Append('/').Append(peer.InputArrival.Samples);
                sb.Append(" dropped=").Append(peer.DroppedCommands).Append('+').Append(peer.PacketSession?.DroppedMotionPackets ?? 0);
                sb.Append(" queued=").Append(peer.Link.QueuedSendCharacters);
                sb.Append(" route=").Append(DescribeRoute(peer));
                sb.Append(']');
            }
            // A relay's senders' queues live in the relay: a queue that climbs while
            // rtt is flat names the relay leg rather than the route.
            foreach (var listener in _listeners)
                if (listener is RelayHostListener relay)
                    sb.Append(sb.Length > 0 ? " | " : "").Append(relay.DescribeBacklog());
            return sb.Length == 0 ? "no players" : sb.ToString();
        }

        internal string DescribeRoute(Peer peer)
        {
            // Unwraps a single batching layer to find the transport. Anything other than a
            // WebSocket with a positive batch interval is reported as a relay.
            var inner = peer.Link is BatchingLink batching ? batching.Inner : peer.Link;
            var transport = inner is WebSocketLink ? "direct socket" : inner.BatchSeconds > 0 ? "relay" : "link";
            return peer.PacketRouteKind switch
            {
                "link" => transport,
                "link fallback" => transport + " fallback",
                var route => route,
            } + (peer.PacketSession?.CanPlay == true ? "" : "-pending");
        }

        /// <summary>
        /// Whether a blueprint is exactly one of the built-in starting designs, memoized per
        /// blueprint instance.
        /// </summary>
        internal static bool IsStockStarter(GridBlueprint blueprint) => StockStarterMemo.Get(blueprint);

        /// <summary>Records a remote peer's freshly-launched stock starter as untouched while
        /// it is still exactly as launched.</summary>
        private void RecordStarterLaunch(
            Peer peer,
            GridBlueprint requested,
            string vesselId,
            AuthorityDomainRuntime runtime)
        {
            if (IsLocalOwner(peer) || !IsStockStarter(requested))
                return;
            var vessel = runtime.Encounter.State.ById(vesselId);
            if (vessel == null)
                return;
            var ownerKey = PlayerKey(peer.Id);
            // An empty key, or the hosting player's key, gets no starter record.
            if (ownerKey.Length == 0 || IsHostingPlayersKey(ownerKey))
                return;
            var record = StarterRecordOf(vessel, ownerKey);
            // Recorded only while the vessel still matches the record; a starter already changed
            // at launch is never recorded.
            if (record != null && StillAsLaunched(vessel, record, runtime))
                _session.UntouchedStarters[vesselId] = record;
        }

        /// <summary>The starter record for a vessel: owner, position, stages, fuel, crew and
        /// state signature.</summary>
        private static UntouchedStarter StarterRecordOf(Vessel vessel, string ownerKey)
        {
            var crewIds = new List<string>();
            foreach (var (_, crew) in vessel.State.CrewByPart)
                for (var i = 0; i < crew.Count; i++)
                    crewIds.Add(crew[i].Id);
            // Sorted ordinally so the record does not depend on the enumeration order of
            // CrewByPart.
            crewIds.Sort(StringComparer.Ordinal);
            return new UntouchedStarter(
                ownerKey,
                vessel.PrimaryBody.Id,
                vessel.State.Position.X,
                vessel.State.Position.Y,
                vessel.State.Angle,
                vessel.Stages.Count,
                TotalFuelKg(vessel),
                crewIds,
                StateSignature(vessel));
        }

        /// <summary>A deterministic digest of the mutable fields a player's own flying can
        /// change — switches, stage count, per-part sets, fuel, joints, parachutes, crew.
        /// The set is an allowlist on purpose: a new field must be added here deliberately.
        /// </summary>
        internal static ulong StateSignature(Vessel vessel)
        {
            var state = vessel.State;
            // Each term is mixed and then summed, so the result does not depend on the order in
            // which sets and dictionaries are enumerated. The salts keep the same id in two
            // different sets from cancelling or colliding.
            ulong total = Mix((uint)((state.EngineOn ? 1 : 0) | (state.SasEnabled ? 2 : 0)
                | (state.RcsEnabled ? 4 : 0)));
            total += Mix(0x10UL ^ (uint)vessel.Stages.Count);
            AddSet(ref total, state.DisabledEngineIds, 0x21);
            AddSet(ref total, state.DisabledWheelIds, 0x22);
            AddSet(ref total, state.DisabledControlSurfaceIds, 0x23);
            AddSet(ref total, state.GeneratorOffIds, 0x24);
            AddSet(ref total, state.PistonOutIds, 0x25);
            AddSet(ref total, state.LitSolidIds, 0x26);
            AddSet(ref total, state.ActiveDrillIds, 0x27);
            AddSet(ref total, state.DeployedDeployableIds, 0x28);
            AddSet(ref total, state.CabinLightsOnIds, 0x29);
            AddSet(ref total, state.CargoBayOpenIds, 0x2A);
            AddSet(ref total, state.UnlockedJointIds, 0x2B);
            foreach (var (tank, kg) in state.TankFuelKg)
                total += Mix(Text(0x31, tank) ^ unchecked((ulong)BitConverter.DoubleToInt64Bits(kg)));
            foreach (var (joint, angle) in state.JointAngle)
                total += Mix(Text(0x33, joint) ^ unchecked((ulong)BitConverter.DoubleToInt64Bits(angle)));
            foreach (var (cap, phase) in state.ParachuteState)
                total += Mix(Text(0x34, cap) ^ (uint)phase);
            foreach (var (partId, crew) in state.CrewByPart)
                for (var i = 0; i < crew.Count; i++)
                {
                    var member = crew[i];
                    // Every crew member and their seat counts, not only whether anyone is aboard.
                    var field = Text(0x41, partId) ^ Mix((ulong)i) ^ Text(0x42, member.Id)
                        ^ Mix(Text(0x43, member.Name)) ^ Mix(Mix(Text(0x44, member.Species)))
                        ^ (member.SidearmDamage ? 0x45UL : 0);
                    total += Mix(field);
                }
            return total;
        }

        private static void AddSet(ref ulong total, VersionedSet<string> set, ulong salt)
        {
            foreach (var value in set)
                total += Mix(Text(salt, value));
        }

        /// <summary>
        /// FNV-1a over UTF-16 code units, with the salt xored into the offset basis.
        /// </summary>
        private static ulong Text(ulong salt, string text)
        {
            var hash = 14695981039346656037UL ^ salt;
            for (var i = 0; i < text.Length; i++)
                hash = (hash ^ text[i]) * 1099511628211UL;
            return hash;
        }

        /// <summary>
        /// The splitmix64 finalizer; it spreads every input bit across the result before terms are
        /// summed.
        /// </summary>
        private static ulong Mix(ulong value)
        {
            value += 11400714819323198485UL;
            value = (value ^ (value >> 30)) * 13787848793156543929UL;
            value = (value ^ (value >> 27)) * 10723151780598845931UL;
            return value ^ (value >> 31);
        }
    }
}
