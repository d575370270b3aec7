using System.Diagnostics;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;
using GarleZa.Persistence;
using static System.FormattableString;

namespace GarleZa.Net;

/// <summary>The server's clock. It owns the session and steps it, so every client draws from one simulation.</summary>
public sealed partial class SessionHost
{
    /// <summary>Send a joined client one flag picture from its world that it has not had yet.</summary>
    private void PumpFlagPictures(Peer peer)
    {
        if (!peer.Joined) return;
        var store = AuthorityWorldForPeer(peer.Id).FlagPictures;
        // Skips the scan only when this same store was fully sent at its current revision. The
        // stores are compared by reference, so a different world's store is scanned again.
        if (ReferenceEquals(peer.FlagPictureStore, store) && peer.FlagPictureRevision == store.Revision) return;
        foreach (var hash in store.Hashes)
        {
            if (peer.SentFlagPictures.Add(hash) && store.TryGet(hash, out var png))
            {
                var m = NetProtocol.Message("flag_picture");
                m["hash"] = hash;
                m["png"] = png;
                SendPeerMessage(peer, m, PacketLane.Bulk);
                // At most one picture goes out per call on the bulk lane; the rest are sent on
                // later calls.
                return;
            }
        }
        // Recorded only after a full pass found nothing left to send, so the check at the top
        // cannot skip pictures still waiting.
        peer.FlagPictureRevision = store.Revision;
        peer.FlagPictureStore = store;
    }

    private void RehomeForeignBoundCraft()
    {
        for (var runtimeIndex = 0; runtimeIndex < _authorityDomains.Count; runtimeIndex++)
        {
            var runtime = _authorityDomains[runtimeIndex];
            // Domains that have failed are left as they are.
            if (runtime.Domain.Failure != null) continue;
            var world = runtime.Encounter.State;
            var vessels = world.Vessels;
            for (var index = 0; index < vessels.Count; index++)
            {
                // Remote craft are never rehomed by this host.
                if (!vessels[index].Remote && !world.BindsWithin(vessels[index]))
                    _foreignBound.Add((runtime, vessels[index]));
            }
        }
        if (_foreignBound.Count == 0) return;
        // Craft are collected first and handled afterwards because moving or removing one changes
        // world.Vessels, which the index loop above walks.
        foreach (var (runtime, vessel) in _foreignBound)
        {
            var world = runtime.Encounter.State;
            // Handling an earlier entry can move or rebind craft, so each craft is checked against
            // its world again before acting.
            if (!world.ContainsVessel(vessel) || world.BindsWithin(vessel)) continue;
            // Read before Rehome, which changes the binding this text describes.
            var description = world.ForeignBindingText(vessel);
            if (Rehome(runtime, vessel)) { Log?.Invoke($"Moved a craft out of the wrong star system: {description}."); continue; }
            Quarantine(runtime, vessel);
            Log?.Invoke($"REMOVED A CRAFT that could not be moved out of the wrong star system: {description}.");
        }
        _foreignBound.Clear();
    }

    /// <summary>Put a craft back at its primary body: in this world if the body's system is the current one,
    /// otherwise in the live system the body belongs to.</summary>
    private bool Rehome(AuthorityDomainRuntime runtime, Vessel vessel)
    {
        var world = runtime.Encounter.State;
        var bodyId = vessel.PrimaryBody.Id;
        // Position, velocity and angle are read before the binding changes, and both placement
        // paths reuse them.
        var position = vessel.State.Position;
        var velocity = vessel.State.Velocity;
        var angle = vessel.State.Angle;
        var systemId = SystemOfBody(bodyId);

        if (string.Equals(systemId, world.Galaxy.CurrentSystemId, StringComparison.Ordinal))
        {
            var body = world.SolarSystem.TryById(bodyId);
            if (body == null) return false;
            TeleportPlacement.PlaceAt(world, vessel, body, position, velocity, angle);
            // Placement edits the world outside the encounter's step, so the encounter is reset to
            // take the change in.
            runtime.Encounter.ResetAfterExternalMutation();
            return true;
        }

        // Only outside the story, and only into a navigable system, is a craft carried across.
        if (world.Progression.IsStory || GalacticCatalog.Default.TryById(systemId) is not { IsNavigable: true }) return false;
        var priorBody = vessel.PrimaryBody;
        var priorRails = vessel.Rails;
        // While it is carried, the craft is bound to this world's sun with no rails. The binding
        // is restored below if the move fails.
        vessel.PrimaryBody = world.SolarSystem.Sun;
        vessel.Rails = null;
        if (MoveCraftToDomain(runtime, vessel, LiveSystemRuntime(systemId), systemId,
            (destination, craft) =>
        {
            var body = destination.SolarSystem.TryById(bodyId);
            if (body == null) return false;
            TeleportPlacement.PlaceAt(destination, craft, body, position, velocity, angle);
            return true;
        }, null, HostName)) return true;
        // It could not be carried: restore its binding if this world still holds it.
        if (world.ContainsVessel(vessel)) { vessel.PrimaryBody = priorBody; vessel.Rails = priorRails; }
        return false;
    }

    /// <summary>Remove a craft that could not be carried back, and tell everyone.</summary>
    private void Quarantine(AuthorityDomainRuntime runtime, Vessel vessel)
    {
        var world = runtime.Encounter.State;
        _publishedHulls.Remove(vessel.Id);
        // Rope pairs naming the craft are removed before the craft itself, so no pair is left
        // pointing at a removed vessel.
        world.RopePairs.RemoveAll(pair => pair.VesselIdA == vessel.Id || pair.VesselIdB == vessel.Id);
        world.RemoveVessel(vessel);
        var msg = NetProtocol.Message("vessel_removed");
        msg["id"] = vessel.Id;
        Broadcast(msg, null, vessel.Id, world: world);
        runtime.Encounter.ResetAfterExternalMutation();
        _authorityScheduler.CommitMembership(runtime.Domain, Now);
        _provenanceDirty = true;
        SynchronizeAuthorityPilots();
        FollowAuthorityPilots();
    }

    /// <summary>Input packets this host forwarded on to other viewers, for diagnostics.</summary>
    internal long ForwardedInputPacketsSent { get; private set; }

    /// <summary>Applies one player's input packet in that player's own reference domain.</summary>
    private bool SubmitAuthorityInput(Peer peer, PilotAuthorityBinding binding, AuthorityDomainRuntime runtime, ReadOnlySpan<byte> packet, out int accepted)
    {
        if (!runtime.Authority.TrySubmitInput(binding, PacketLane.Motion, packet, _acceptedInputs, out accepted)) return false;
        if (peer != null)
        {
            // Also bounded by the buffer length, so a count larger than _acceptedInputs never
            // indexes past it.
            for (var index = 0; index < Math.Min(accepted, _acceptedInputs.Length); index++)
            {
                var applied = _acceptedInputs[index];
                peer.InputArrival.Observe(
                    binding.Inputs.ArrivalSlackSeconds(applied.Tick),
                    applied.Tick < binding.Inputs.NextTick, Now);
            }
        }
        return true;
    }

    private bool SubmitAuthorityCommand(
        Peer peer,
        PilotAuthorityBinding binding,
        AuthorityDomainRuntime runtime,
        ReadOnlySpan<byte> packet,
        out PilotCommandReceipt receipt)
    {
        if (!runtime.Authority.TrySubmitCommand(
            binding,
            PacketLane.Control,
            packet,
            out var admission,
            out receipt)) return false;

        // Tell the player when an admitted control was rejected or expired.
        if (peer != null && admission == CommandAdmission.Recorded
            && receipt.State is CommandState.Rejected or CommandState.Expired)
            NoteDroppedCommand(peer, receipt);

        // Any admitted command, including one the queue itself refused, is evidence the pilot's inputs are arriving.
        if (peer != null && admission == CommandAdmission.Recorded
            && PilotCommandCodec.TryReadCommand(packet, binding.Address, out var commanded, out _))
            peer.InputArrival.Observe(
                binding.Inputs.ArrivalSlackSeconds(commanded.Tick),
                commanded.Tick < binding.Inputs.NextTick, Now);

        return true;
    }

    /// <summary>Tell a player the server dropped one of their controls, and keep count.</summary>
    private void NoteDroppedCommand(Peer peer, in PilotCommandReceipt receipt)
    {
        peer.DroppedCommands++;
        // Sends one notice per peer per 10 seconds of Now, while every drop is still counted. An
        // unset NaN time makes the comparison false, so the first notice goes out.
        if (Now - peer.DroppedCommandNoticeAt < 10) return;
        peer.DroppedCommandNoticeAt = Now;
        Log?.Invoke($"Dropped a control from {peer.Name} ({receipt.State}, {peer.DroppedCommands} so far, rtt {peer.RttSeconds * 1000:0} ms)");
        Notify(peer, Loc.Wire("Your connection is lagging: the server missed one of your controls. Try it again."));
    }

    /// <summary>Capture each pilot's executed controls for the relay, and set how long each pilot's
    /// input may fall silent from their round trip.</summary>
    private void CaptureExecutedControls()
    {
        if (_peers.Count == 0) return;
        foreach (var (id, binding) in _authorityPilots)
        {
            _inputRelay.Capture(binding);
            // The silence allowance is recomputed from the pilot's current round trip on every
            // capture.
            binding.Inputs.SilenceSeconds = PilotInputTimeline.SilenceAllowance(PeerRttSeconds(id));
        }
        TellSilenceResumes();
        TellStaleHullRefusals();
    }

    private void TellStaleHullRefusals()
    {
        foreach (var (id, binding) in _authorityPilots)
        {
            var refusal = binding.Commands.LastStaleHullRefusal;
            if (refusal == 0) continue;
            var peer = PeerById(id);
            if (peer == null || !peer.Joined) continue;
            // A new binding counts its refusals from zero.
            if (!ReferenceEquals(peer.StaleHullBinding, binding)) { peer.StaleHullBinding = binding; peer.StaleHullTold = 0; }
            // Only a value above the last one told is reported, so each refusal is logged once.
            if (refusal <= peer.StaleHullTold) continue;
            peer.StaleHullTold = refusal;
            Log?.Invoke("Refused a control from " + peer.Name + ": it named the hull their craft had before it changed");
            // Shares DroppedCommandNoticeAt with dropped-control notices, so both kinds together
            // notify at most once per 10 seconds. The negated comparison lets an unset NaN time
            // through.
            if (!(Now - peer.DroppedCommandNoticeAt < 10))
            {
                peer.DroppedCommandNoticeAt = Now;
                Notify(peer, Loc.Wire("Your craft changed shape as you pressed that, so it was ignored. Try it again."));
            }
        }
    }

    private void TellSilenceResumes()
    {
        foreach (var (id, binding) in _authorityPilots)
        {
            var resumes = binding.Inputs.SilenceResumes;
            if (resumes == 0) continue;
            var peer = PeerById(id);
            if (peer == null || !peer.Joined) continue;
            // A new binding counts its resumes from zero.
            if (!ReferenceEquals(peer.SilenceBinding, binding)) { peer.SilenceBinding = binding; peer.SilenceResumesTold = 0; }
            // Any change in the count is handled once. The count is marked as told before the
            // engine check, so a resume while the engines were off is never reported later.
            if (resumes == peer.SilenceResumesTold) continue;
            peer.SilenceResumesTold = resumes;
            if (!binding.Pilot.HasControl
                || AuthorityRuntimeForVessel(binding.Pilot.VesselId)?.Encounter
                    .State.ById(binding.Pilot.VesselId) is not { State.EngineOn: true }) continue;
            Log?.Invoke(FormattableString.Invariant(
                $"{peer.Name} was silent for {binding.Inputs.LastSilenceGapSeconds:0.00} s (allowed {binding.Inputs.LastSilenceAllowanceSeconds:0.00} s, round trip {peer.RttSeconds * 1000:0} ms); engines cut and given back"));
            // Uses its own throttle, separate from dropped-control notices. A NaN start lets the
            // first notice through.
            if (!(Now - peer.SilenceNoticeAt < 10))
            {
                peer.SilenceNoticeAt = Now;
                Notify(peer, Loc.Wire("Your connection stalled and the server cut your engines for a moment. They are back on."));
            }
        }
    }

    /// <summary>Push every viewer the input packets the other players need to see their pilots' craft
    /// burn, thrust and throttle.</summary>
    private void ForwardPilotInputs()
    {
        if (_inputRelay.Count == 0) return;
        try
        {
            foreach (var target in _peers)
            {
                // Only viewers who are in the world and playing receive these.
                if (!target.Joined || target.Away || target.InBuilder) continue;
                if (target.PacketSession?.CanPlay != true) continue;
                if (!_authorityPilots.TryGetValue(target.Id, out var targetBinding)) continue;
                if (!target.GroupReplication.PublishedRecently(Now)) continue;
                var written = 0;
                // Sends up to four relay packets per viewer per call. The written count carries
                // across attempts, so each packet continues where the last one stopped.
                for (var attempt = 0; attempt < 4; attempt++)
                {
                    if (!_inputRelay.TryWrite(targetBinding.PilotId, targetBinding.Address.Domain,
                        targetBinding.Address.Epoch, target.GroupReplication.Members, ref written,
                        _relayPacket, out var length)) break;
                    // A send that is not queued ends this viewer's turn. Its remaining inputs are
                    // not retried, because the relay is cleared below.
                    if (target.PacketSession.TrySendGame(PacketLane.Motion, _relayPacket.AsSpan(0, length)) != PacketSendResult.Sent) break;
                    ForwardedInputPacketsSent++;
                }
            }
        }
        finally
        {
            // Always, so a send that threw cannot strand what was captured into every later step.
            _inputRelay.Clear();
        }
    }

    /// <summary>Capture route-stable state on the session thread and return optional codec work.</summary>
    private RouteCheckpointJob CaptureRouteCheckpointJob(
        AuthorityDomainRuntime runtime,
        EncounterCheckpointAddress address,
        bool detached)
    {
        // Crew owners are mirrored into the state before it is captured.
        MirrorCrewOwners(runtime.Encounter.State);
        EncounterContentContext content;
        using (HostProfile.Measure("Join.Context")) content = CheckpointContent(runtime);
        if (detached)
        {
            try
            {
                using (HostProfile.Measure("Join.Capture"))
                    return new RouteCheckpointJob(runtime.Encounter.CaptureDetachedCheckpoint(), content, address, true);
            }
            catch (InvalidOperationException error)
            {
                // A detached capture that fails falls back to a job over the live encounter,
                // encoded on the session thread.
                Log?.Invoke("Encoding a checkpoint on the session thread: " + error.Message);
            }
        }
        return new RouteCheckpointJob(runtime.Encounter, content, address, false);
    }
    /// <summary>Hand a join checkpoint's encode to a worker. The capture is already stable.</summary>
    private void EncodeJoinCheckpointOffLoop(
        Peer peer,
        RouteCheckpointJob job,
        PacketSession session,
        RouteCheckpoint point)
    {
        job.Session = session;
        job.Point = point;
        job.StartedAt = Stopwatch.GetTimestamp();
        peer.JoinCheckpoint = job;
        // Counted before the task is scheduled, so a worker that finishes at once cannot decrement
        // ahead of this increment.
        Interlocked.Increment(ref _joinCheckpointWorkers);
        try
        {
            job.Task = JoinCheckpointWork(() =>
            {
                try { job.RunOffLoop(); }
                finally { ReleaseWorkerSlot(job); }
            });
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Fall back to encoding the single capture on the fixed-step thread.
            ReleaseWorkerSlot(job);
            // If scheduling throws, including when JoinCheckpointWork is null, the capture is
            // encoded inline. The job then gets a completed task, so publishing treats it as done.
            Log?.Invoke("Encoding " + peer.Name + "'s checkpoint on the session thread: " + error.Message);
            job.Run();
            job.Task = Task.CompletedTask;
        }
    }

    /// <summary>How many join checkpoints are being encoded on workers.</summary>
    private int JoinCheckpointsEncoding() => Volatile.Read(in _joinCheckpointWorkers);

    private void ReleaseWorkerSlot(RouteCheckpointJob job)
    {
        // ReleaseSlot lets only its first caller through. The counter therefore drops once per
        // job, even though the worker's finally, the scheduling fallback and publishing all call
        // this.
        if (job.ReleaseSlot()) Interlocked.Decrement(ref _joinCheckpointWorkers);
    }

    /// <summary>Send the completed checkpoint, or stop early for a response that can no longer be sent.</summary>
    private bool PublishJoinCheckpoint(Peer peer)
    {
        var job = peer.JoinCheckpoint;
        if (job == null) return true;
        // A new packet session, or a transfer already underway, makes this result unsendable. The
        // job is dropped and nothing is waited for.
        if (!ReferenceEquals(peer.PacketSession, job.Session) || peer.CheckpointTransfer != null)
        {
            peer.JoinCheckpoint = null;
            // A worker still running releases its own slot when it ends, so only a finished task's
            // slot is released here.
            if (job.Task.IsCompleted) ReleaseWorkerSlot(job);
            return true;
        }
        if (!job.Task.IsCompleted && !job.Done)
        {
            var waiting = Stopwatch.GetElapsedTime(job.StartedAt).TotalSeconds;
            // Give the worker its patience before the session thread steps in.
            if (waiting < JoinCheckpointPatienceSeconds) return false;
            // TryRun encodes here only if the worker has not yet started the job. Otherwise the
            // worker owns it and this thread waits for it.
            if (job.TryRun())
            {
                ReleaseWorkerSlot(job);
                Log?.Invoke($"Encoded {peer.Name}'s checkpoint on the session thread: its worker had not started in {waiting:0.0} s");
            }
            else
            {
                Log?.Invoke($"Waiting for {peer.Name}'s checkpoint on the session thread ({waiting:0.0} s on its worker)");

                var finished = false;
                // Blocks the session thread for at most two seconds. A faulted task counts as
                // finished here; the fault is handled below by encoding the capture on this
                // thread.
                try { finished = job.Task.Wait(TimeSpan.FromSeconds(2)) || job.Done; }
                catch (AggregateException) { finished = true; }
                if (!finished)
                {
                    peer.JoinCheckpoint = null;
                    RejectUnsentCheckpoint(peer, new TimeoutException("its checkpoint was not encoded in time"));
                    return false;
                }
            }
        }
        peer.JoinCheckpoint = null;
        if (job.Task.IsCompleted) ReleaseWorkerSlot(job);
        try
        {
            if (!job.Done && !job.Task.IsCompletedSuccessfully)
            {
                Log?.Invoke("Encoding " + peer.Name + "'s checkpoint on the session thread: "
                    + (job.Task.Exception?.GetBaseException().Message ?? "its worker stopped"));
                // The route-stable capture is still coherent, so encode it here rather than discarding the sync.
                job.RunIfNotRun();
            }
            var payload = job.TakePayload();
            AuthorityCheckpointEncodes++;
            peer.CheckpointTransfer = CheckpointTransfer.Send(job.Session, job.Point, payload, Now);
            // The transfer is seeded with the round trip only when one has been measured.
            if (peer.HasRtt) peer.CheckpointTransfer.SeedRoundTrip(peer.RttSeconds);
            peer.RouteCheckpoint = payload;
        }
        catch (Exception send) { RejectUnsentCheckpoint(peer, send); return false; }
        HostProfile.AddElapsed("Worker.JoinCheckpoint", Stopwatch.GetTimestamp() - job.StartedAt);
        return true;
    }

    /// <summary>The queue delay of the send queue this player shares with other players who are not
    /// receiving a checkpoint, or NaN when the player's link does not share one.</summary>
    private double SharedSocketQueueSeconds(Peer peer)
    {
        // NaN, not zero, marks a link with no shared queue.
        if (!peer.Link.SharesSendQueue) return double.NaN;
        var sharedSeconds = double.PositiveInfinity;
        for (var index = 0; index < _peers.Count; index++)
        {
            var other = _peers[index];
            // Peers receiving a checkpoint are left out of the shared delay. The fold starts at
            // positive infinity.
            if (ReferenceEquals(other, peer) || other.CheckpointTransfer != null || !other.Link.SharesSendQueue) continue;
            var session = other.PacketSession;
            if (session != null)
                sharedSeconds = SharedSocketQueue.Combine(sharedSeconds, session.LinkQueueSeconds, session.SecondsSinceReply);
        }
        return SharedSocketQueue.Result(sharedSeconds);
    }

    private void LogJoinCheckpointSent(Peer peer, CheckpointTransfer transfer, bool join)
    {
        // A transfer that never started has no time to report.
        if (!double.IsFinite(transfer.StartedAt)) return;
        // An unfinished transfer is timed up to Now.
        var elapsed = (double.IsFinite(transfer.FinishedAt) ? transfer.FinishedAt : Now) - transfer.StartedAt;
        // Elapsed time is floored at one millisecond to keep the rate finite. For example, 2048 KB
        // over 0.5 s reads as 4096 KB/s.
        Log?.Invoke(FormattableString.Invariant(
            $"Sent {peer.Name} {(join ? "the world" : "a new route's world")}: {transfer.TotalBytes / 1024d:0} KB in {elapsed:0.00} s in {(transfer.LargeFrames ? "large frames" : "packets")} ({transfer.TotalBytes / 1024d / Math.Max(elapsed, 0.001):0} KB/s, round trip {peer.PacketSession?.LastRoundTripSeconds * 1000 ?? 0:0} ms)"));
    }

    /// <summary>Explain and leave a route that could not be prepared or sent.</summary>
    private void RejectUnsentCheckpoint(Peer peer, Exception error)
    {
        Log?.Invoke("Could not send the world to " + peer.Name + ": " + error.Message);
        // A checkpoint budget error gets the fixed too-large reason; for any other error, its
        // message is shown to the player.
        RejectPeer(peer, "checkpoint",
            CheckpointBudget.TryGetSection(error, out var section)
                ? CheckpointTooLargeReason
                : Loc.Wire("The physical world could not be synchronized: {0}", error.Message));
    }

    private static EncounterContentContext CheckpointContent(AuthorityDomainRuntime runtime)
    {
        var simulator = runtime.Encounter.CheckpointSimulator();
        var solarSystem = simulator.State.SolarSystem;
        // This tuple is the cache key. Changing the network format number, the length scale or the
        // terrain generation rebuilds the content context, even if the cached one still reports
        // current.
        var inputs = (checkpointNetworkFormat: 9, lengthScale: solarSystem.LengthScale,
            terrainGeneration: (int)solarSystem.TerrainGeneration);
        // Tuples compare element by element, so any one changed input misses the cache.
        if (runtime.CheckpointContent is { } cached
            && runtime.CheckpointContentInputs == inputs
            && cached.IsCurrent(simulator)) return cached;

        var content = new EncounterContentContext(simulator, false);
        runtime.CheckpointContent = content;
        runtime.CheckpointContentInputs = inputs;
        return content;
    }

    /// <summary>Build the join save on the session thread from stable world storage, not from a simulation being stepped.</summary>
    private Savegame BuildWelcomeSave(WorldState world)
    {
        // The main world goes through BuildSave. Any other world is converted directly, with no
        // vessel sources or rope pairs. Both use "Shared World" when the session has no save name.
        using (HostProfile.Measure("Join.BuildSave"))
            return ReferenceEquals(world, _session.World)
                ? BuildSave(_session.SaveName ?? "Shared World", _session.LaunchBlueprint ?? GridBlueprint.Empty, true, includeRestart: false)
                : SavegameAdapter.ToSavegame(world, Array.Empty<SaveVesselSource>(),
                    Array.Empty<RopePair>(), _session.SaveName ?? "Shared World",
                    _session.StartBodyId, _session.LaunchBlueprint ?? GridBlueprint.Empty,
                    _session.StartStructureId, true, true);
    }

    /// <summary>Encode and pack the save for the welcome.</summary>
    private static string PackWelcomeSave(Savegame save)
    {
        using (HostProfile.Measure("Join.EncodePack"))
            return NetProtocol.Pack(SavegameCodec.Encode(WelcomeSave(save)));
    }
    /// <summary>Time building and packing the welcome save, and optionally check that it encodes the
    /// same as a freshly built save.</summary>
    internal int BenchJoinWelcome() => BenchJoinWelcome(false, out _);

    internal int BenchJoinWelcome(bool verify, out bool matches)
    {
        CaptureAuthoritySaveSources();
        var save = BuildWelcomeSave(_session.World);
        var result = PackWelcomeSave(save);
        // Without verify, matches is always true.
        matches = !verify
            || SavegameCodec.Encode(WelcomeSave(save))
                == SavegameCodec.Encode(WelcomeSave(BuildSave(_session.SaveName ?? "Shared World", _session.LaunchBlueprint ?? GridBlueprint.Empty, true, false, true)));
        return result.Length;
    }

    /// <summary>Time capturing and encoding a join checkpoint of the root authority, on a worker when
    /// one is installed. With verify, the expected encoding is produced for comparison.</summary>
    internal BenchJoin BeginBenchJoinCheckpoint(bool verify)
    {
        var runtime = _rootAuthorityRuntime ?? throw new InvalidOperationException("No authority to join.");
        var address = new EncounterCheckpointAddress(_authoritySessionId, runtime.Authority.Domain,
            runtime.Authority.Epoch, _authorityEnvironmentRevision);
        // The capture is detached only when a worker scheduler is installed.
        var job = CaptureRouteCheckpointJob(runtime, address, JoinCheckpointWork is not null);
        // Encoded from the live encounter after the capture, so it can be compared with the job's
        // result.
        var expected = verify ? AdmittedEncounterCheckpointCodec.Encode(runtime.Encounter, CheckpointContent(runtime), address) : null;
        var started = Stopwatch.GetTimestamp();
        Task task;
        if (job.Detached)
            task = JoinCheckpointWork(job.RunOffLoop);
        else { job.Run(); task = Task.CompletedTask; }
        return new BenchJoin(job, task, started, expected);
    }
    /// <summary>Optional worker scheduler for encoding join checkpoints. Null keeps the capture and its
    /// encode on the session thread.</summary>
    internal Func<Action, Task> JoinCheckpointWork { get; set; }
    private void NoteWelcomeSent(Peer peer, int characters)
    {
        peer.WelcomeSentAt = Now;
        peer.WelcomeCharacters = characters;
        // Timing fields are reset to NaN, so JoinDurations leaves out stages this join has not
        // reached.
        peer.CheckpointRequestedAt = peer.CheckpointAllSentAt = double.NaN;
        peer.CheckpointStartedAt = double.NaN;
        peer.CheckpointBytes = 0;
        peer.JoinFailureLogged = false;
        peer.JoinProgressAt = double.NaN;
        peer.JoinProgressStage = null;
    }

    private void NoteCheckpointRequested(Peer peer, JsonObject message)
    {
        peer.CheckpointRequestedAt = Now;
        Log?.Invoke(FormattableString.Invariant(
            $"{peer.Name} ({peer.Id}) asked for the physical checkpoint {Now - peer.WelcomeSentAt:0.0} s after its {peer.WelcomeCharacters / 1024} KB welcome went out (their side: {JoinTimeline.Describe(message["timing"])})"));
    }

    /// <summary>Log the client's account of its previous join attempt, if it sent one.</summary>
    private void NotePreviousJoin(Peer peer, JsonObject hello)
    {
        if (hello["previousJoin"] is JsonObject previous)
            Log?.Invoke($"{peer.Name} ({peer.Id}) previous join attempt (their side): {JoinTimeline.Describe(previous)}");
    }

    /// <summary>The client's own account of how the join went, reported once it is playing: the only
    /// side of the exchange that knows what the connection cost.</summary>
    private void NoteJoinTiming(Peer peer, JsonObject message)
    {
        // Logged once per peer; later reports are ignored.
        if (peer.JoinTimingLogged) return;
        peer.JoinTimingLogged = true;
        Log?.Invoke($"{peer.Name} ({peer.Id}) join timing (their side): {JoinTimeline.Describe(message["timing"])}");
        NoteJoinTimingForSummary(peer, message);
    }

    /// <summary>Note how far the checkpoint's bytes have gone, for as long as there is a welcome left to relate them to.</summary>
    private void NoteCheckpointProgress(Peer peer)
    {
        // Only while joining, and only once the transfer knows its size.
        if (!(!peer.Joined && peer.CheckpointTransfer is { } transfer && transfer.TotalBytes > 0)) return;
        peer.CheckpointBytes = transfer.TotalBytes;
        peer.CheckpointStartedAt = transfer.StartedAt;
        // Set once, when every byte has been transferred; later calls keep that first time.
        if (double.IsNaN(peer.CheckpointAllSentAt) && transfer.TransferredBytes == transfer.TotalBytes)
            peer.CheckpointAllSentAt = Now;
    }

    private string JoinDurations(Peer peer)
    {
        if (double.IsNaN(peer.WelcomeSentAt)) return "";
        // For example, a welcome of 150000 characters sent at Now 100, read at 112.5, gives ", in
        // 12.5 s (welcome 146 KB". Integer division truncates the KB.
        var note = Invariant($", in {Now - peer.WelcomeSentAt:0.0} s (welcome {peer.WelcomeCharacters / 1024} KB");
        if (!double.IsNaN(peer.CheckpointRequestedAt))
            note += Invariant($", checkpoint asked for after {peer.CheckpointRequestedAt - peer.WelcomeSentAt:0.0} s");
        if (peer.CheckpointBytes > 0 && !double.IsNaN(peer.CheckpointStartedAt))
        {
            // An unfinished checkpoint is timed up to Now, and its ready time then reads zero.
            var sent = double.IsNaN(peer.CheckpointAllSentAt) ? Now : peer.CheckpointAllSentAt;
            note += Invariant($", {peer.CheckpointBytes / 1024} KB checkpoint sent in {sent - peer.CheckpointStartedAt:0.0} s, ready {Now - sent:0.0} s after its last byte");
        }
        return note + ")";
    }
}
