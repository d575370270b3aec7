/*
 * Prepares a replacement packet route that moves one peer onto a new authority checkpoint. The
 * constructor snapshots the peer's current session, transfer, address and focus, along with the
 * simulator's tick, time, system and spawn ids. It then encodes or reuses a checkpoint payload and
 * starts sending it over a fresh packet session on the peer's link. ValidatePublication confirms
 * that none of the snapshot has moved. Activate requires that validation and rechecks the
 * destination, then swaps the new session, transfer and pending list into the peer and disposes
 * the old ones. Dispose releases the new session and transfer only if the route was never
 * activated.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Missions;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;
using GarleZa.Persistence;
namespace GarleZa.Net;
public sealed partial class SessionHost
{
    /// <summary>
    /// Groups the vessel and rope sources with four next-counter values; as a record struct it
    /// compares by value.
    /// </summary>
    private readonly record struct AuthoritySaveSources(
    List<SaveVesselSource> Vessels,

    List<RopePair> Ropes,

    int NextCrew,

    int NextFlag,

    int NextRock,

    int NextLaunch);

    /// <summary>
    /// Holds a vessel id, the "By" value and the simulation time at which the strike is due.
    /// </summary>
    private readonly struct PendingStrike
    {
        public readonly string VesselId;

        public readonly string By;

        public readonly double FireAt;

        public PendingStrike(string vesselId, string by, double fireAt)
        {
            VesselId = vesselId;
            By = by;
            FireAt = fireAt;
        }
    }

    /// <summary>
    /// One-shot object: after Activate or Dispose, RequirePending rejects any further
    /// ValidatePublication or Activate call.
    /// </summary>
    internal sealed class PreparedAuthorityRoute : IDisposable
    {
        private readonly SessionHost _host;
        private readonly Peer _peer;
        /// <summary>
        /// The _before fields are the peer and host snapshot that ValidatePublication compares
        /// against, so any change made after preparation invalidates the route.
        /// </summary>
        private readonly PacketSession _beforeSession;
        private readonly uint _beforeGeneration;
        private readonly EncounterCheckpointAddress _beforeAddress;
        private readonly string _beforeActive;
        private readonly ulong _beforeFocus;
        private readonly ulong _beforeStructure;
        private readonly EncounterSimulator _view;
        private readonly EncounterContentContext _content;
        private readonly ulong _tick;
        private readonly double _time;
        private readonly double _epoch;
        /// <summary>
        /// Captured at preparation and copied into the peer's RouteItemsSignature on activation.
        /// </summary>
        private readonly long _itemsSignature;
        private readonly string _system;
        private readonly Guid _spawnSession;
        private readonly ulong _spawnScope;
        private readonly ulong _spawnNext;
        private readonly PacketSession _session;
        private readonly JoinedLinkPacketPeer _route;
        private readonly CheckpointTransfer _transfer;
        /// <summary>
        /// Becomes the peer's PendingStructure on activation; for an environment refresh the
        /// constructor filters it.
        /// </summary>
        private readonly List<JsonObject> _pending = new List<JsonObject>();
        private readonly string _active;
        private readonly ulong _focus;
        private readonly double _preparedAt;
        private readonly bool _environmentRefresh;
        private readonly bool _beforeJoined;
        private readonly bool _beforeCanPlay;
        private readonly bool _beforeBuilder;
        private readonly CheckpointTransfer _beforeTransfer;
        private readonly List<JsonObject> _beforePending;
        private readonly JsonObject[] _beforePendingMessages;
        private readonly PreparedEnvironmentCheckpoint _sharedCheckpoint;
        /// <summary>
        /// Set only for an environment refresh, and compared again during validation; it stays zero
        /// otherwise.
        /// </summary>
        private readonly ulong _refreshFloor;
        private bool _validated;
        private bool _activated;
        private bool _disposed;

        internal EncounterCheckpointAddress Address { get; }

        internal uint Generation { get; }

        internal ulong StructureRevision { get; }

        internal CheckpointPayload Payload { get; }

        internal RouteCheckpoint Point { get; }

        internal string RefreshDescriptor { get; }

        internal PreparedAuthorityRoute(
        SessionHost host,
        Peer peer,
        EncounterSimulator view,
        EncounterCheckpointAddress address,
        uint generation,
        ulong structureRevision,
        string? activeVesselId,
        ulong focusRevision,
        bool environmentRefresh = false,
        PreparedEnvironmentCheckpoint? sharedCheckpoint = null)
        {
            ArgumentNullException.ThrowIfNull(peer);
            ArgumentNullException.ThrowIfNull(view);
            // Null means no focused vessel, but an empty id is rejected outright.
            if (activeVesselId != null && activeVesselId.Length == 0)
            {
                throw new ArgumentException("An empty focus.", "activeVesselId");
            }

            PacketSession typed;
            Vessel selected;
            EncounterSpawnIds ids;
            // Admission: the peer must still be listed and have a packet session, and be joined
            // and playable unless this is a refresh. The address must match the host's authority
            // session and environment. The generation must be newer than the session's and fit in
            // an int, so current 4 admits 5 but not 4. Structure and focus revisions may not go
            // backwards, and a focus change needs a new focus revision. A chosen vessel must exist
            // and be local or in the bubble. A refresh must keep address, focus and system
            // unchanged, and the spawn ids must belong to the scheduler's spawn session.
            if (host._peers.Contains(peer) && (typed = peer.PacketSession) != null && (environmentRefresh || (peer.Joined && typed.CanPlay)) && address.IsValid && !(address.Session != host._authoritySessionId) && !(address.Environment != host._authorityEnvironmentRevision) && generation > typed.Generation && generation <= int.MaxValue && structureRevision >= host._authorityStructureRevision && focusRevision >= peer.AuthorityFocusRevision && (activeVesselId == peer.ActiveVesselId || focusRevision != peer.AuthorityFocusRevision) && (environmentRefresh || activeVesselId == null || ((selected = view.State.ById(activeVesselId)) != null && (!selected.Remote || host.IsBubbleVessel(activeVesselId)))) && (!environmentRefresh || (address == peer.CheckpointAddress && activeVesselId == peer.ActiveVesselId && focusRevision == peer.AuthorityFocusRevision && !(host.AuthorityWorldForPeer(peer.Id).Galaxy.CurrentSystemId != view.State.Galaxy.CurrentSystemId))) && (ids = view.State.SpawnIds) != null && ids.Session == host._authorityScheduler?.SpawnSession)
            {
                _host = host;
                _peer = peer;
                _view = view;
                _environmentRefresh = environmentRefresh;
                _sharedCheckpoint = sharedCheckpoint;
                _beforeJoined = peer.Joined;
                _beforeCanPlay = typed.CanPlay;
                _beforeBuilder = peer.InBuilder;
                _beforeTransfer = peer.CheckpointTransfer;
                _beforePending = peer.PendingStructure;
                // Snapshot of pending refresh metadata, checked later by
                // PendingRefreshMetadataUnchanged.
                _beforePendingMessages = SessionHost.CapturePendingRefreshMetadata(peer, _pending, environmentRefresh);
                _beforeSession = typed;
                _beforeGeneration = typed.Generation;
                _beforeAddress = peer.CheckpointAddress;
                _beforeActive = peer.ActiveVesselId;
                _beforeFocus = peer.AuthorityFocusRevision;
                _beforeStructure = host._authorityStructureRevision;
                Address = address;
                Generation = generation;
                StructureRevision = structureRevision;
                _active = activeVesselId;
                _focus = focusRevision;
                _tick = view.Tick;
                _time = view.State.SimTime;
                _epoch = view.State.EpochSimTime;
                _itemsSignature = VesselWire.WorldItemsSignature(view.State);
                _system = view.State.Galaxy.CurrentSystemId;
                if (environmentRefresh)
                {
                    // Records the peer's full-refresh floor so validation can detect a refresh
                    // queued after preparation.
                    _refreshFloor = peer.PacketMessages.CaptureFullRefreshFloor();
                    // Messages this refresh does not cover are kept. Covered world_items messages
                    // are kept and stamped with the new generation. Every other covered message is
                    // dropped.
                    _pending.RemoveAll(delegate (JsonObject message)
                    {
                        if (!CanonicalEnvironmentRefreshProtocol.Covers(message, _system))
                        {
                            return false;
                        }
                        if (NetProtocol.TypeOf(message) != "world_items")
                        {
                            return true;
                        }
                        message["canonicalRefreshGeneration"] = generation;
                        return false;
                    });
                }

                _spawnSession = ids.Session;
                _spawnScope = ids.Scope;
                _spawnNext = ids.CheckpointNext;
                // A shared checkpoint is first checked against this view and address, then its
                // content and payload are reused instead of encoding again.
                if (sharedCheckpoint != null)
                {
                    sharedCheckpoint.Require(view, address);
                    _content = sharedCheckpoint.Content;
                    Payload = sharedCheckpoint.Payload;
                }
                else
                {
                    // Encodes a fresh checkpoint from a checkpoint simulator and compresses it
                    // into the payload.
                    _content = new EncounterContentContext(view.CheckpointSimulator());
                    byte[] invariant = AdmittedEncounterCheckpointCodec.Encode(view, _content, address);
                    Payload = new CheckpointPayload(PayloadCompression.Pack(invariant));
                }

                // The id is derived from the peer, address, generation, structure and payload
                // digest, so identical inputs give the same checkpoint id.
                Point = new RouteCheckpoint(CheckpointId(peer.Id, address, generation, structureRevision, Payload), 0uL, 0uL, structureRevision);
                if (environmentRefresh)
                {
                    // The safe-zone JSON is encoded from a copy made for this view's state and
                    // embedded in the refresh descriptor.
                    JsonObject safeJson = host._session.SafeZones.CopyFor(view.State).Encode(view.State);
                    RefreshDescriptor = SessionHost.BuildEnvironmentRefreshDescriptor(peer, address, generation, _system, _refreshFloor, safeJson);
                }

                _preparedAt = host._latestNow;
                _route = new JoinedLinkPacketPeer(peer.Link);
                _session = new PacketSession(address.Session, true);
                // If attaching or starting the send throws, the new session and route are disposed
                // before the exception propagates.
                try
                {
                    _session.Attach(_route, generation, _preparedAt, Point);
                    _transfer = CheckpointTransfer.Send(_session, Point, Payload, _preparedAt);
                    // Seeds the transfer's round-trip estimate when the peer already has a
                    // measured RTT.
                    if (peer.HasRtt)
                    {
                        _transfer.SeedRoundTrip(peer.RttSeconds);
                    }
                }
                catch
                {
                    _session.Dispose();
                    _route.Dispose();
                    throw;
                }
            }
            else
            {
                throw new InvalidOperationException("Prepared destination route requires an admitted final checkpoint and newer peer generation.");
            }
        }

        internal void ValidatePublication()
        {
            // Cleared first so that a failed validation leaves Activate blocked.
            _validated = false;
            RequirePending();
            // Fails if the peer left or its link closed, or if any snapshotted peer, host or
            // simulator value changed. It also fails when the encoded content no longer matches
            // the current checkpoint simulator.
            if (!_host._peers.Contains(_peer) || _peer.Joined != _beforeJoined || !_peer.Link.IsOpen || !(_peer.PacketSession == _beforeSession) || _beforeSession.Generation != _beforeGeneration || _beforeSession.CanPlay != _beforeCanPlay || _peer.InBuilder != _beforeBuilder || !(_peer.CheckpointTransfer == _beforeTransfer) || !(_peer.PendingStructure == _beforePending) || !SessionHost.PendingRefreshMetadataUnchanged(_beforePending, _beforePendingMessages) || (_environmentRefresh && _peer.PacketMessages.CaptureFullRefreshFloor() != _refreshFloor) || !(_peer.CheckpointAddress == _beforeAddress) || !(_peer.ActiveVesselId == _beforeActive) || _peer.AuthorityFocusRevision != _beforeFocus || _host._authoritySessionId != Address.Session || _host._authorityEnvironmentRevision != Address.Environment || _host._authorityStructureRevision != _beforeStructure || _view.Tick != _tick || _view.State.SimTime != _time || _view.State.EpochSimTime != _epoch || _view.State.Galaxy.CurrentSystemId != _system || _view.State.SpawnIds is not EncounterSpawnIds value || value.Session != _spawnSession || value.Scope != _spawnScope || value.CheckpointNext != _spawnNext || !_content.IsCurrent(_view.CheckpointSimulator()))
            {
                throw new InvalidOperationException("Prepared destination route boundary changed.");
            }

            _validated = true;
        }

        internal void Activate()
        {
            RequirePending();
            // Unlike validation, this compares the peer's focus and the host's structure revision
            // against the prepared values. The caller must therefore publish them between
            // ValidatePublication and Activate.
            if (!_validated || !(_peer.PacketSession == _beforeSession) || _beforeSession.Generation != _beforeGeneration || !_peer.Link.IsOpen || _peer.ActiveVesselId != _active || _peer.AuthorityFocusRevision != _focus || _host._authoritySessionId != Address.Session || _host._authorityEnvironmentRevision != Address.Environment || _host._authorityStructureRevision != StructureRevision)
            {
                throw new InvalidOperationException("Publish the prepared destination before activating its route.");
            }

            AuthorityDomainRuntime runtime = _host.AuthorityRuntimeForPeer(_peer.Id);
            EncounterSpawnIds ids;
            // Confirms that the peer's actual runtime is still in the addressed domain and epoch,
            // in the same system, and has the same spawn ids.
            if (runtime.Authority.Domain != Address.Domain || runtime.Authority.Epoch != Address.Epoch || runtime.Encounter.State.Galaxy.CurrentSystemId != _system || (ids = runtime.Encounter.State.SpawnIds) == null || ids.Session != _spawnSession || ids.Scope != _spawnScope || ids.CheckpointNext != _spawnNext)
            {
                throw new InvalidOperationException("Prepared route no longer names the peer's physical destination.");
            }

            // The old transfer and RTC setup are captured before being overwritten so they can be
            // disposed once the swap is done.
            CheckpointTransfer before = _peer.CheckpointTransfer;
            SessionRtcRouteSetup rtc = _peer.PacketRouteSetup;
            _peer.PacketRouteSetup = null;
            // A refresh resumes the existing message route, while a new destination resets it.
            if (_environmentRefresh)
            {
                _peer.PacketMessages.ResumeRoute();
            }
            else
            {
                _peer.PacketMessages.ResetRoute();
            }

            // From here the peer's replication state is cleared and every route field is pointed
            // at the prepared session, transfer and checkpoint.
            _peer.ReplicaResumable = false;
            _peer.RouteResuming = false;
            _peer.AuthorityStates.Reset();
            _peer.AuthorityMotionPublished.Clear();
            _peer.GroupReplication.Reset();
            _peer.Art.Reset();
            _peer.CheckpointAddress = Address;
            _peer.RouteCheckpointStructure = StructureRevision;
            _peer.RouteItemsSignature = _itemsSignature;
            _peer.JoinedPacketPeer = _route;
            _peer.PacketSession = _session;
            _peer.PacketGeneration = Generation;
            _peer.PacketRouteNative = false;
            _peer.PacketRouteKind = "link";
            _peer.CheckpointTransfer = _transfer;
            _peer.PendingStructure = _pending;
            _peer.RouteCheckpoint = Payload;
            _peer.RouteStartedAt = _preparedAt;
            _peer.RoutePlayed = false;
            // Nonzero only for an environment refresh, where it holds the route's generation.
            _peer.EnvironmentRefreshGeneration = (uint)(_environmentRefresh ? Generation : 0);
            _peer.RelayRetryAt = double.NaN;
            // With a shared checkpoint, only its first activation increments the encode count, so
            // one encode is counted once.
            if (_sharedCheckpoint == null || _sharedCheckpoint.CountFirstActivation())
            {
                _host.AuthorityCheckpointEncodes++;
            }

            // Set before the old resources are disposed, so a throw there cannot let Dispose
            // release the session and transfer the peer now owns.
            _activated = true;
            try
            {
                before?.Dispose();
            }
            finally
            {
                // Nested finally blocks ensure that the RTC setup and the old session are disposed
                // even if an earlier disposal throws.
                try
                {
                    rtc?.Dispose();
                }
                finally
                {
                    _beforeSession.Dispose();
                }
            }
        }

        public void Dispose()
        {
            // Repeated calls do nothing. After activation the peer owns the session and transfer,
            // so they are left alone.
            if (!_disposed && !_activated)
            {
                _disposed = true;
                try
                {
                    _transfer.Dispose();
                }
                finally
                {
                    _session.Dispose();
                }
            }
        }

        private void RequirePending()
        {
            if (_disposed || _activated)
            {
                throw new InvalidOperationException("Prepared destination route was consumed.");
            }
        }

        /// <summary>
        /// Hashes the joined fields with SHA-256 and uses the first 16 bytes in big-endian order.
        /// Setting the low bit of the first byte keeps the result from ever being an all-zero Guid.
        /// </summary>
        private static Guid CheckpointId(
        string peerId,
        EncounterCheckpointAddress address,
        uint generation,
        ulong structure,
        CheckpointPayload payload)
        {
            string seed = string.Join(
                "|",
                "journey-route-v1",
                peerId,
                address.Session.ToString("N"),
                address.Domain.ToString(CultureInfo.InvariantCulture),
                address.Epoch.ToString(CultureInfo.InvariantCulture),
                address.Environment.ToString(CultureInfo.InvariantCulture),
                generation.ToString(CultureInfo.InvariantCulture),
                structure.ToString(CultureInfo.InvariantCulture),
                Convert.ToHexString(payload.Digest));
            byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
            bytes[0] = (byte)(bytes[0] | 1);
            return new Guid(bytes.AsSpan(0, 16), bigEndian: true);
        }
    }

    /// <summary>
    /// Compared by value, except Proof, which the generated record equality compares by dictionary
    /// reference.
    /// </summary>
    private sealed record ProgramPublicationStamp(
    long Funds,

    int Science,

    long Debt,

    int Receipts,

    int Technologies,

    long Sequence,

    int Active,

    string? Pinned,

    int Milestones,

    IReadOnlyDictionary<string, MissionState> Proof);

    /// <summary>
    /// Holds the last request value, its result and a fingerprint, which is initialised so it is
    /// never null.
    /// </summary>
    private sealed class ProgramRequests
    {
        internal ulong Last;

        internal JsonObject? Result;

        internal string Fingerprint = "";
    }
}
