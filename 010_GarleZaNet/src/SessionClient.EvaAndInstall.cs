using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;
using GarleZa.Persistence;

namespace GarleZa.Net;

/// <summary>
/// One client's end of a shared sandbox. The host is authoritative; this client
/// keeps a replica of the host's simulation and follows its updates.
/// </summary>
public sealed partial class SessionClient
{
	private void BeginEnvironmentTransfer(JsonObject message)
	{
		var generation = NetProtocol.Int(message, "packetGeneration", 0);
		bool sacredJourney = IsJourney && SessionHost.ReadAuthorityCounter(
			message, "journeyReturn", out var returnStamp) && returnStamp == _journeyClock;
		// A transfer is accepted only for this packet session with all three checkpoint counters
		// present and a generation above the current one. During a journey the journeyReturn
		// counter must also match _journeyClock.
		if ((!sacredJourney && IsJourney) || Session == null ||
			_packetSession == null ||
			!Guid.TryParseExact(NetProtocol.Str(message, "packetSession"), "N", out var session) ||
			session != _checkpointAddress.Session ||
			!SessionHost.ReadAuthorityCounter(message, "checkpointDomain", out var domain) ||
			!SessionHost.ReadAuthorityCounter(message, "checkpointEpoch", out var epoch) ||
			!SessionHost.ReadAuthorityCounter(message, "checkpointEnvironment", out var environment) ||
			generation <= 0 || (uint)generation <= _packetSession.Generation)
			return;
		var address = new EncounterCheckpointAddress(session, domain, epoch, environment);
		string systemId = NetProtocol.Str(message, "system");
		if (!address.IsValid || GalacticCatalog.Default.TryById(systemId) is not { } star)
			return;
		// Falling out of sync ends the bubble first, except on a matching journey return.
		if (OutOfSync && !sacredJourney)
			ExitBubble(_serverClockTime - Session.World.SimTime, null,
				NetProtocol.Num(message, "time", _serverClockTime));
		try
		{
			WarmSystem(star.Id);
			_journeyDestination = new JourneyDestination(
				PrepareSharedSystemWorld(star), message);
			// The address and route change only after the destination world was built, so a failed
			// load leaves the previous address in place.
			_checkpointAddress = address;
			_rtcRouteSetup?.Dispose();
			_rtcRouteSetup = null;
			_joinedPacketPeer = new JoinedLinkPacketPeer(_link, HeldMotionCrafts);
			BeginPacketRoute(_joinedPacketPeer, (uint)generation, false, false);
			string? spectating = NetProtocol.OptStr(message, "spectating");
			if (spectating != null)
				Session.ApplySpectateAcrossSystems(spectating);
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			_journeyDestination = null;
			Log?.Invoke("A moved craft's star system could not be loaded: " + ex.Message);
			NotifyLocal(Loc.T("Your craft moved to another star system, but that system could not be loaded."));
			ReportViewedSystem();
		}
	}

	private Simulator PrepareSharedSystemWorld(StarSystemDef star)
	{
		WorldState source = _journeySourceWorld ?? Session!.World;
		var terrain = source.SolarSystem.CaptureTerrainState().CreateSystem(null);
		WorldState world = source.CopySimulationState(terrain);
		// Staying in the same system uses the copy as it is, without retaining archives or
		// preparing a dormant system.
		if (star.Id == source.Galaxy.CurrentSystemId)
			return new Simulator(world);
		// Keep this client's own stellar content archives in the copied world.
		SavegameAdapter.RetainStellarContentArchives(world);
		world.Galaxy.DormantSystems.TryGetValue(star.Id,
			out DormantStellarSystem? departurePreparation);
		return new Simulator(world.PrepareStellarSystemWorld(
			star, departurePreparation));
	}

	private void WarmSystemOf(string bodyId)
	{
		if (bodyId != null)
			WarmSystem(SessionHost.SystemOfBody(bodyId));
	}

	private void WarmSystem(string systemId)
	{
		// This does nothing without a runner or replica, for the current system, while the same
		// system is still warming, or for an unknown or non-navigable star.
		if (BackgroundWork == null || ReplicaWorld is not { } world ||
			systemId == world.Galaxy.CurrentSystemId ||
			(_warmingSystemId == systemId && _warmingSystem is { IsCompleted: false }) ||
			GalacticCatalog.Default.TryById(systemId) is not { } star ||
			!star.IsNavigable)
			return;
		// These are read on the calling thread so the worker never touches the live world.
		SolarSystemScale scale = world.SolarSystem.Scale;
		TerrainGeneration generation = world.SolarSystem.TerrainGeneration;
		GalaxyOverlay overlay = GalaxyOverlay.Current;
		_warmingSystemId = systemId;
		_warmingSystem = BackgroundWork(() =>
		{
			try
			{
				StarSystemContent.Warm(StarSystemContent.BuildCatalog(star, overlay),
					scale, generation);
			}
			catch (Exception ex) when (ex is not OutOfMemoryException)
			{
			}
		});
	}

	/// <summary>
	/// Optional runner for background work such as warming a star system's
	/// content before it is needed.
	/// </summary>
	public Func<Action, Task>? BackgroundWork { get; set; }
	private bool DestinationStillWarming()
	{
		if (_warmingSystem == null)
			return false;
		if (_warmingSystem.IsCompleted)
		{
			_warmingSystem = null;
			_warmingSystemId = null;
			return false;
		}
		// Only a warm of the pending destination system counts as still warming.
		return _journeyDestination?.Simulator.State.Galaxy.CurrentSystemId == _warmingSystemId;
	}

	/// <summary>
	/// Tells the host which star system this client is viewing, at most once
	/// every ten seconds, and not while a journey is in progress or out of sync.
	/// </summary>
	private bool ReportViewedSystem()
	{
		if (_journeyDestination != null || IsJourney || OutOfSync || OmitViewedSystemForTest ||
			ReplicaWorld?.Galaxy.CurrentSystemId is not { Length: > 0 } system)
			return false;
		double now = RealTime();
		// The time is recorded only when a report is actually sent, so blocked calls do not push
		// the next report back.
		if (now - _viewReportedAt < 10.0)
			return false;
		_viewReportedAt = now;
		var report = NetProtocol.Message("view_report");
		report["system"] = system;
		SendAuthorityMessage(report, PacketLane.Control);
		return true;
	}

	/// <summary>
	/// Ask the host to build one design for us from a suit. One request may
	/// be pending at a time; <paramref name="done"/> receives an error text or null.
	/// </summary>
	public void RequestEvaDraft(string suitId, GridBlueprint blueprint,
		Vec2D relativeOffset, double relativeAngle, Action<string?> done,
		string? targetId = null, GridBlueprint? original = null)
	{
		if (State != Phase.Joined)
		{
			done(Loc.T("Join the shared world before building."));
			return;
		}
		if (_evaDraftPending != null)
		{
			done(Loc.T("The previous build is still waiting for an answer."));
			return;
		}
		var message = NetProtocol.Message(EvaDraftRequestType);
		// The ordinal advances before the size check, so ids such as ed1, ed2 may skip a number.
		string request = "ed" + (++_evaDraftRequestOrdinal)
			.ToString(CultureInfo.InvariantCulture);
		message["req"] = request;
		message["suit"] = suitId;
		message["bp"] = EncodeForWire(blueprint);
		message["x"] = relativeOffset.X;
		message["y"] = relativeOffset.Y;
		message["angle"] = relativeAngle;
		if (targetId != null && original != null)
		{
			// An edit: name the target and the content key of its original design.
			message["target"] = targetId;
			message["base"] = NetProtocol.EvaDraftBaseKey(EncodeForWire(original));
		}
		// The 262144-byte (256 KiB) limit applies to the UTF-8 JSON and is checked before anything
		// is marked pending, so a rejected design leaves no request open.
		if (Encoding.UTF8.GetByteCount(message.ToJsonString()) > 262144)
		{
			done(Loc.T("This design is too large to send. Save a smaller design first."));
			return;
		}
		_evaDraftPending = request;
		_evaDraftDone = done;
		_evaDraftSentAt = RealTime();
		SendAuthorityMessage(message, PacketLane.Control);
	}

	/// <summary>
	/// Ask the host to replace an existing craft's design with an edited one.
	/// </summary>
	public void RequestEvaDraftEdit(string suitId, string targetId,
		GridBlueprint original, GridBlueprint draft, Action<string?> done)
		=> RequestEvaDraft(suitId, draft, Vec2D.Zero, 0.0, done, targetId, original);

	/// <summary>
	/// One batch of build operations, sent as ONE request rather than a queue
	/// of separate network requests.
	/// </summary>
	public void RequestEvaDraftBatch(string suitId,
		IReadOnlyList<EvaDraftConstruction.BatchOperation> operations,
		Action<string?> done)
	{
		if (State != Phase.Joined)
		{
			done(Loc.T("Join the shared world before building."));
			return;
		}
		if (_evaDraftPending != null)
		{
			done(Loc.T("The previous build is still waiting for an answer."));
			return;
		}
		var message = NetProtocol.Message(EvaDraftRequestType);
		string request = "ed" + (++_evaDraftRequestOrdinal)
			.ToString(CultureInfo.InvariantCulture);
		message["req"] = request;
		message["suit"] = suitId;
		var wire = new JsonArray();
		foreach (var operation in operations)
		{
			var item = new JsonObject
			{
				["bp"] = EncodeForWire(operation.Draft),
				["x"] = operation.RelativeOffset.X,
				["y"] = operation.RelativeOffset.Y,
				["angle"] = operation.RelativeAngle,
				["vx"] = operation.RelativeVelocity.X,
				["vy"] = operation.RelativeVelocity.Y
			};
			if (operation.TargetVesselId != null && operation.Original != null)
			{
				item["target"] = operation.TargetVesselId;
				item["base"] = NetProtocol.EvaDraftBaseKey(EncodeForWire(operation.Original));
			}
			if (operation.ImportGroupByPart is { Count: > 0 } imports)
			{
				var mapped = new JsonObject();
				foreach (var (nodeId, group) in imports)
					mapped[nodeId] = group;
				item["imports"] = mapped;
			}
			AotJson.Add(wire, item);
		}
		message["ops"] = wire;
		if (Encoding.UTF8.GetByteCount(message.ToJsonString()) >
			262144)
		{
			done(Loc.T("This workspace is too large to send. Save a smaller design first."));
			return;
		}
		_evaDraftPending = request;
		_evaDraftDone = done;
		_evaDraftSentAt = RealTime();
		SendAuthorityMessage(message, PacketLane.Control);
	}

	private void HandleEvaDraftResult(JsonObject message)
	{
		if (NetProtocol.Str(message, "req") != _evaDraftPending)
			return;
		Action<string?>? callback = _evaDraftDone;
		Action<string?>? lateCallback = _evaDraftLateDone;
		// State is cleared before the callback runs, so the callback may start a new request.
		_evaDraftPending = null;
		_evaDraftDone = null;
		_evaDraftLateDone = null;
		string? error = NetProtocol.OptStr(message, "error") is { } code
			? Loc.Show(code) : null;
		// The late callback runs only on success, after the caller was already told the request
		// timed out.
		if (callback != null)
			callback(error);
		else if (error == null && lateCallback != null)
			lateCallback(null);
	}

	private void TickEvaDraftRequest()
	{
		if (_evaDraftPending == null)
			return;
		bool connected = State == Phase.Joined;
		double elapsed = RealTime() - _evaDraftSentAt;
		// After 30 s, or on disconnect, the caller gets one warning. While still connected, the
		// callback is kept as the late callback so a later success can still be reported.
		if (_evaDraftDone != null && (!connected || elapsed >= 30.0))
		{
			Action<string?> callback = _evaDraftDone;
			_evaDraftDone = null;
			_evaDraftLateDone = connected ? callback : null;
			callback(connected
				? Loc.T("No answer to the build yet. Check the world before trying again.")
				: Loc.T("Disconnected while building. Check the world after reconnecting."));
		}
		// After 120 s, or on disconnect, the request is forgotten and any later answer is ignored.
		if (!connected || elapsed >= 120.0)
		{
			_evaDraftPending = null;
			_evaDraftLateDone = null;
		}
	}

	/// <summary>
	/// Our own flag's picture, sent to the host once per hash.
	/// </summary>
	public void UploadFlagPicture(string hash, string pngBase64)
	{
		// The hash is recorded only when the earlier checks pass, so a picture skipped during a
		// journey can still be sent later.
		if (IsJourney || State != Phase.Joined || !_uploadedFlagPictures.Add(hash))
			return;
		var message = NetProtocol.Message("flag_picture");
		message["hash"] = hash;
		message["png"] = pngBase64;
		SendAuthorityMessage(message, PacketLane.Control);
	}

	/// <summary>
	/// A received flag picture lands in the replica's picture store.
	/// </summary>
	private void ReceiveFlagPicture(JsonObject message)
	{
		if (ReplicaWorld is not { } world)
			return;
		world.FlagPictures.TryAddClaimed(NetProtocol.OptStr(message, "hash"),
			NetProtocol.OptStr(message, "png"), world.PlantedFlags,
			out _);
	}
	/// <summary>
	/// Motion that arrived before its craft's snapshot is held instead of
	/// applied, and replayed once the snapshot arrives.
	/// </summary>
	internal int HeldMotionCount
	{
		get
		{
			int n = 0;
			foreach (var held in _heldMotion.Values) n += held.Count;
			return n;
		}
	}

	private void HoldMotion(string id, MotionRecord message,
		ReadOnlySpan<byte> bytes, ulong topology, ulong sequence)
	{
		double now = RealTime();
		// An entry whose newest message is more than 3 s old is emptied before new motion is
		// added.
		if (_heldMotion.TryGetValue(id, out var held) && now - held.Newest > 3.0)
			held.Clear();
		if (held == null)
		{
			// At capacity the stalest craft is evicted. If nothing can be evicted, the message is
			// dropped.
			if (_heldMotion.Count >= HeldMotionCrafts && !DropStalestHeldMotion(now))
				return;
			held = _spareHeldMotion.Count > 0 ? _spareHeldMotion.Pop() : new HeldMotion();
			_heldMotion[id] = held;
		}
		held.Add(bytes, topology, sequence, now,
			_motionCompletedCommand ?? NoCompletedStamp);
		Vessel? craft = Session?.World.ById(id);
		// A craft that already exists but is not presented locally still feeds this motion to its
		// remote motion, unless it is on rails, sleeping or about another body.
		if (craft != null && !_localPresentation.Presents(id) &&
			_remote.TryGetValue(id, out RemoteMotion motion) &&
			!message.HasRails && !message.Sleeping &&
			(message.Body == null || message.Body == craft.PrimaryBody.Id))
			motion.ObserveUnshaped(topology,
				message.HasStamp ? message.Stamp : double.NaN,
				message.PrecisePosition, message.Velocity, message.Angle,
				message.AngularVelocity);
	}

	private bool DropStalestHeldMotion(double now)
	{
		string? stalest = null;
		double oldest = double.PositiveInfinity;
		foreach (var (id, held) in _heldMotion)
			if (held.Newest < oldest) (oldest, stalest) = (held.Newest, id);
		if (stalest == null)
			return false;
		ReleaseHeldMotion(stalest);
		return true;
	}

	private void ReleaseHeldMotion(string id)
	{
		if (!_heldMotion.Remove(id, out HeldMotion? held))
			return;
		held.Clear();
		_spareHeldMotion.Push(held);
	}

	private void ReplayHeldMotion(string id)
	{
		if (!_heldMotion.TryGetValue(id, out HeldMotion? held) ||
			Session?.World.ById(id) is not { } craft)
			return;
		ulong topology = VesselTopology.Of(craft);
		double now = RealTime();
		// The entry is removed before replay, so a replayed message that gets held again goes into
		// a new entry rather than into the list being read.
		_heldMotion.Remove(id);
		for (int i = 0; i < held.Count; i++)
		{
			// Messages for another topology, older than 3 s, or unreadable are skipped.
			if (held.Topologies[i] != topology || now - held.ReceivedAt[i] > 3.0 ||
				!_heldMotionRecord.TryRead(held.Messages[i].Span))
				continue;
			ulong? retained = _motionCompletedCommand;
			ulong completed = held.Completed[i];
			// Each message is replayed under the completed-command stamp it arrived with, and the
			// finally restores the live stamp even if handling throws.
			_motionCompletedCommand = completed == NoCompletedStamp ? null : completed;
			try
			{
				HandleMotion(_heldMotionRecord, held.Messages[i].Span);
			}
			finally
			{
				_motionCompletedCommand = retained;
			}
		}
		held.Clear();
		_spareHeldMotion.Push(held);
	}

	private void ClearHeldMotion()
	{
		foreach (HeldMotion held in _heldMotion.Values)
		{
			held.Clear();
			_spareHeldMotion.Push(held);
		}
		_heldMotion.Clear();
	}

	internal static string InstallTooLongReason => Loc.T(
		"Installing the world took too long on this device. Close other apps and join again.");

	/// <summary>
	/// Optional worker for decoding an accepted world off the main thread; when
	/// null the install runs inline.
	/// </summary>
	public Func<Action, Task>? InstallWork { get; set; }
	/// <summary>
	/// Whether this client reports its join progress to the host.
	/// </summary>
	public bool ReportsJoinProgress { get; set; }
	/// <summary>Worker count for <see cref="WarmDecodedWorld"/>: half the
	/// cores, at least one and at most four.</summary>
	internal static int WarmThreads => System.Math.Clamp(
		Environment.ProcessorCount / 2, 1, 4);

	/// <summary>A checkpoint is decoding off the main thread right now.</summary>
	internal bool InstallingOffThread => _joinDecode != null;

	/// <summary>
	/// Unpacking is capped at 67108864 bytes (64 MiB). Null means unpacking or decoding failed.
	/// </summary>
	private static EncounterStateCheckpoint? DecodeAuthorityCheckpoint(
		ReadOnlySpan<byte> packed, Simulator receiver,
		EncounterContentContext content, EncounterCheckpointAddress address)
		=> PayloadCompression.TryUnpack(packed, 67108864,
				out byte[] bytes) &&
			AdmittedEncounterCheckpointCodec.TryDecode(bytes, receiver, content,
					address, out EncounterStateCheckpoint checkpoint) ? checkpoint : null;

	/// <summary>
	/// Takes the off-thread decode of these packed bytes when there is one.
	/// </summary>
	private bool TakeDecodedCheckpoint(ReadOnlyMemory<byte> packed,
		out EncounterStateCheckpoint? checkpoint)
	{
		checkpoint = null;
		// ReadOnlyMemory equality compares the same backing memory and range, not content, so only
		// the exact bytes handed to the worker match.
		if (_decodedCheckpoint is not { } decoded ||
			!decoded.Item1.Equals(packed))
			return false;
		_decodedCheckpoint = null;
		checkpoint = decoded.Item2;
		return true;
	}

	/// <summary>Whether this transfer may be decoded on the install worker
	/// rather than inline.</summary>
	private bool CanInstallOffThread(CheckpointTransfer transfer)
		=> InstallWork != null && State == Phase.Joined && !_resyncing &&
			!_routeMigration &&
			_environmentRefresh == null && _journeyDestination == null &&
			!IsJourney &&
			!_hasInstalledAuthorityBaseline &&
			Session != null && _checkpointContent != null &&
			_checkpointWelcome != null && _checkpointSave != null &&
			!transfer.ReceivedBytes.IsEmpty &&
			!RouteResumeMarker.IsMarker(transfer.ReceivedBytes.Span);

	private JoinInstallStep AdvanceCheckpointInstall(CheckpointTransfer transfer)
	{
		if (_joinDecode == null && !CanInstallOffThread(transfer))
		{
			// Inline path: decode and install on the caller's thread.
			if (SendJoinProgress(transfer, force: true))
				_link.FlushDue(RealTime(), true);
			if (!TimedInstall(transfer))
				return JoinInstallStep.Failed;
			return JoinInstallStep.Installed;
		}
		double now = RealTime();
		if (_joinDecode == null)
		{
			// Everything the worker needs is copied into locals so later field changes cannot
			// reach it.
			var bytes = transfer.ReceivedBytes;
			var receiver = CheckpointDecodeSim;
			var content = _checkpointContent;
			var address = _checkpointAddress;
			var job = new JoinDecode { Transfer = transfer };
			_joinDecode = job;
			_joinInstallStartedAt = now;
			if (_joinTimeline is { } decode)
			{
				decode.Enter(JoinTimeline.Stage.Installing, now);
				decode.CheckpointBytes = transfer.TotalBytes;
				decode.Step = "decode on worker";
			}
			JoinStatus = JoinProgressText.Installing;
			job.Work = InstallWork!(() =>
			{
				try
				{
					var checkpoint = DecodeAuthorityCheckpoint(
						bytes.Span, receiver, content!, address);
					if (checkpoint != null && !job.Abandoned)
						WarmDecodedWorld(checkpoint.Encounter.State, job);
					job.Result = checkpoint;
				}
				catch (Exception ex) when (ex is not OutOfMemoryException)
				{
					job.Error = ex;
				}
			});
			// The download is complete: progress names the install stage.
			if (SendJoinProgress(transfer, force: true))
				_link.FlushDue(now, true);
			return JoinInstallStep.Waiting;
		}
		// Returning Waiting lets the next call start a fresh job for the newer transfer.
		if (!ReferenceEquals(_joinDecode.Transfer, transfer))
		{
			// A newer transfer overtook the worker: drop the stale job.
			_joinDecode = null;
			return JoinInstallStep.Waiting;
		}
		if (_joinDecode.Work is { } work && !work.IsCompleted)
		{
			// A still-decoding install counts as progress.
			_packetSession?.RecordCheckpointProgress(_packetSession.Generation);
			if (now - _joinInstallStartedAt < MaximumInstallSeconds)
				return JoinInstallStep.Waiting;
			// Abandoned tells WarmDecodedWorld to stop, and the worker's result is never used.
			_joinDecode.Abandoned = true;
			_joinDecode = null;
			_joinInstallFailure = InstallTooLongReason;
			return JoinInstallStep.Failed;
		}
		var decoded = _joinDecode;
		_joinDecode = null;
		if (decoded.Error != null)
			Log?.Invoke("The world could not be decoded: " +
				decoded.Error.GetType().Name + ": " + decoded.Error.Message);
		// The worker's result reaches TimedInstall through this field and may be null when
		// decoding failed.
		_decodedCheckpoint = (transfer.ReceivedBytes, decoded.Result);
		try
		{
			bool installed = TimedInstall(transfer);
			if (_joinTimeline is { } timeline &&
				double.IsFinite(_joinInstallStartedAt))
			{
				// The previous InstallMilliseconds moves to InstallMainMilliseconds, and
				// InstallMilliseconds becomes the total since the worker started. A start 2.0 s
				// ago gives 2000.
				timeline.InstallMainMilliseconds = timeline.InstallMilliseconds;
				timeline.InstallMilliseconds =
					(RealTime() - _joinInstallStartedAt) * 1000.0;
			}
			return installed ? JoinInstallStep.Installed : JoinInstallStep.Failed;
		}
		finally
		{
			// No later packet may hit a stale decode.
			_decodedCheckpoint = null;
		}
	}

	/// <summary>
	/// Eagerly resolves the collision geometry of every decoded craft on
	/// <see cref="WarmThreads"/> workers, stopping once the job is abandoned.
	/// </summary>
	private static void WarmDecodedWorld(WorldState world, JoinDecode job)
	{
		WorldVesselCollection vessels = world.Vessels;
		var options = new ParallelOptions { MaxDegreeOfParallelism = WarmThreads };
		// Stop prevents new iterations, but iterations already running still finish.
		Parallel.For(0, vessels.Count, options, (i, state) =>
		{
			if (job.Abandoned)
			{
				state.Stop();
				return;
			}
			// The radius is discarded. The call only resolves geometry, and a failure on one craft
			// does not stop the others.
			try { VesselCollisionGeometry.BoundingRadius(vessels[i]); }
			catch (Exception ex) when (ex is not OutOfMemoryException) { }
		});
	}

	private bool SendJoinProgress(CheckpointTransfer transfer, bool force = false)
	{
		if (!ReportsJoinProgress ||
			State != Phase.Joined || _routeMigration ||
			_packetSession is not { } packet || transfer.Installed ||
			!_link.IsOpen || !_checkpointAddress.IsValid)
			return false;
		double now = RealTime();
		// No progress is sent within 1 s of _joinCheckpointAt. force skips only the send throttle
		// below.
		if (now - _joinCheckpointAt < 1.0)
			return false;
		if (!force && now - _joinProgressSentAt < 1.0)
			return false;
		_joinProgressSentAt = now;
		var message = NetProtocol.Message("join_progress");
		message["session"] = _checkpointAddress.Session.ToString("N");
		message["generation"] = packet.Generation;
		bool complete = transfer.Complete;
		// Elapsed time is in whole milliseconds, so 1.2345 s gives 1235. A NaN start gives 0.
		double elapsed = double.IsFinite(_joinInstallStartedAt)
			? Math.Round(Math.Max(0, now - _joinInstallStartedAt) * 1000.0)
			: 0;
		// Download reports bytes against TotalBytes. Install reports elapsed milliseconds with a
		// total of 0.
		message["stage"] = complete ? "install" : "download";
		message["done"] = complete ? elapsed : transfer.TransferredBytes;
		message["total"] = complete ? 0 : transfer.TotalBytes;
		_link.Send(message.ToJsonString());
		return true;
	}

	private void HoldWhileInstalling(JsonObject message)
	{
		string type = NetProtocol.TypeOf(message);
		// Rejections are handled at once so an install cannot hide them.
		if (type is "reject" or "mod_error")
		{
			HandleLinkMessage(message);
			return;
		}
		// Answer latency probes at once, and keep only the newest clock message.
		if (type == "clock")
		{
			if (message["ping"] != null)
			{
				var pong = NetProtocol.Message("pong");
				pong["ping"] = NetProtocol.Num(message, "ping", 0.0);
				SendClockReply(pong);
				// The ping is removed so the replayed clock message is not answered a second time.
				message.Remove("ping");
			}
			// Only the newest clock message is kept, and it moves to the end of the held order.
			_heldWhileInstalling.RemoveAll(held => NetProtocol.TypeOf(held) == "clock");
		}
		_heldWhileInstalling.Add(message);
	}

	/// <summary>Plays the messages held during an install in the order they
	/// arrived, stopping if the session is rejected or disconnected.</summary>
	private void ReleaseHeldMessages()
	{
		if (_joinDecode != null || _heldWhileInstalling.Count == 0)
			return;
		int i = 0;
		// Replay stops once _welcomeBuild is nonzero or the session ends, and unplayed messages
		// stay for a later call. Math.Min covers the list shrinking while messages are handled.
		while (i < _heldWhileInstalling.Count && _welcomeBuild == 0 &&
			State is not (Phase.Rejected or Phase.Disconnected))
			HandleLinkMessage(_heldWhileInstalling[i++]);
		_heldWhileInstalling.RemoveRange(0, Math.Min(i, _heldWhileInstalling.Count));
	}

	/// <summary>
	/// Drops every off-thread install's outstanding state on the attempt
	/// being left, including the messages held for it.
	/// </summary>
	private void ForgetJoinInstall()
	{
		if (_joinDecode != null)
			_joinDecode.Abandoned = true;
		_joinDecode = null;
		_decodedCheckpoint = null;
		// A NaN start makes reported elapsed time 0, and negative infinity lets the next progress
		// message go out immediately.
		_joinInstallStartedAt = double.NaN;
		_joinInstallFailure = null;
		_joinProgressSentAt = double.NegativeInfinity;
		_heldWhileInstalling.Clear();
	}
	/// <summary>
	/// The world this client currently replicates: the journey's source world
	/// while one is in progress, otherwise the session's world.
	/// </summary>
	private WorldState? ReplicaWorld => _journeySourceWorld ?? Session?.World;

	/// <summary>The replica's simulation.</summary>
	private Simulator? ReplicaSim => _journeySourceSim ?? Session?.Sim;
	/// <summary>
	/// The shared-state source world during a journey.
	/// </summary>
	internal WorldState? JourneySourceReplica => _journeySourceWorld;
	internal bool IsJourney => _journeySourceWorld != null;
	/// <summary>
	/// A journey is in progress and this client is not riding along.
	/// </summary>
	public bool IsJourneyOwner => IsJourney && !_journeyRider;
	/// <summary>
	/// A journey is in progress and this client is riding along.
	/// </summary>
	public bool IsRidingJourney => IsJourney && _journeyRider;
}
