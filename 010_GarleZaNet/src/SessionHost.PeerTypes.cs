using System.Text.Json.Nodes;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;

namespace GarleZa.Net;

public sealed partial class SessionHost {
  private sealed class ControlAsk {
    internal required string VesselId;
    internal required string RequesterId;
    internal required string PilotId;
    internal double At;
  }
  private readonly record struct OwnerStamp(GridBlueprint Blueprint, int PartOwners, int CrewOwners,
    int Generation, int Lineages, string[] Owners);

  /// <summary>
  /// Remembers which refusals of a player for a craft were already told.
  /// Ages off one window: the first refusal is told at once, repeats inside it are counted instead of spoken,
  /// and a pair that has gone quiet takes its memory with it. Capped so a refused world cannot grow without bound.
  /// SPEC sec. 17.6.2, SPEC sec. 21.7.
  /// </summary>
  internal sealed class JoinRefusalMemory {
    internal const double RetellSeconds = 60.0;
    internal const int MaximumPairs = 1024;
    private readonly Dictionary<(string PlayerId, string CraftId), double> _toldAt = [];
    private readonly List<(string PlayerId, string CraftId)> _expired = [];
    internal int Count => _toldAt.Count;

    /// <summary>True when this refusal may be told to the player; false when it only counts.</summary>
    internal bool TellOnce(string playerId, string craftId, double now) {
      if (_toldAt.TryGetValue((playerId, craftId), out var toldAt) && now - toldAt < RetellSeconds) return false;
      if (_toldAt.Count >= MaximumPairs && !ForgetExpired(now)) return false;
      _toldAt[(playerId, craftId)] = now;
      return true;
    }

    private bool ForgetExpired(double now) {
      _expired.Clear();
      foreach (var ((playerId, craftId), toldAt) in _toldAt)
        if (now - toldAt >= RetellSeconds) _expired.Add((playerId, craftId));
      foreach (var pair in _expired) _toldAt.Remove(pair);
      var removed = _expired.Count > 0;
      _expired.Clear();
      return removed;
    }
  }
  private readonly record struct CraftElsewhere(string SystemId, Vessel Vessel, string Pilot);
  /// <summary>
  /// Remembers everything a craft's departure from the world cost the sim, and Restore puts it back exactly
  /// where it was.
  /// </summary>
  private sealed class LeavingCraft {
    private readonly WorldState _world;
    private readonly Vessel _vessel;
    private readonly int _index;
    private readonly List<RopePair> _ropes;
    private readonly bool _navTarget;
    private readonly List<(Vessel Vessel, string DeviceId, GrabberAnchor Anchor, bool Deployed)> _grabs = [];
    private readonly List<KeyValuePair<DockingResolver.PortPair, double>> _suppression = [];

    public LeavingCraft(WorldState world, Vessel vessel) {
      _world = world;
      _vessel = vessel;
      _index = IndexOf(world, vessel);
      _ropes = world.RopePairs.FindAll(pair => pair.VesselIdA == vessel.Id || pair.VesselIdB == vessel.Id);
      _navTarget = world.NavTargetVesselId == vessel.Id;
      foreach (var resident in world.Vessels)
        foreach (var (deviceId, anchor) in resident.State.GrabberAnchors)
          if (anchor.Kind == GrabberAnchorKind.Vessel && anchor.TargetVesselId == vessel.Id)
            _grabs.Add((resident, deviceId, anchor, resident.State.DeployedDeployableIds.Contains(deviceId)));
      foreach (var entry in world.DockSuppressionUntil)
        if (entry.Key.VesselA == vessel.Id || entry.Key.VesselB == vessel.Id) _suppression.Add(entry);
    }

    private static int IndexOf(WorldState world, Vessel vessel) {
      for (var i = 0; i < world.Vessels.Count; i++) if (ReferenceEquals(world.Vessels[i], vessel)) return i;
      return -1;
    }

    public void Restore() {
      if (!_world.ContainsVessel(_vessel)) _world.InsertVessel(_index, _vessel);
      // Only the ropes that are gone: one still holding is already right.
      foreach (var pair in _ropes) if (!_world.RopePairs.Contains(pair)) _world.RopePairs.Add(pair);
      if (_navTarget) _world.SetNavTargetVessel(_vessel.Id);
      foreach (var (grabber, deviceId, anchor, deployed) in _grabs) {
        grabber.State.GrabberAnchors[deviceId] = anchor;
        if (deployed) grabber.State.DeployedDeployableIds.Add(deviceId);
      }
      foreach (var (key, until) in _suppression) _world.DockSuppressionUntil[key] = until;
    }
  }

  /// <summary>
  /// One peer's durable lease set, acknowledgement watermarks, and live stream cadence (SPEC sections 12.4, 12.5,
  /// 18.1). The lease set never expires on a clock.
  /// </summary>
  public sealed class Peer {
    public required string Id { get; init; }
    public required IPeerLink Link { get; init; }
    public string Name = "";

    /// <summary>Who this peer's saves belong to: empty until the first hello (sec. 17.1).</summary>
    public string OwnerKey = "";

    /// <summary>The flag pictures this peer holds, by reference. SPEC F16.</summary>
    internal readonly HashSet<string> SentFlagPictures = new(StringComparer.Ordinal);

    /// <summary>Which broadcast revision the pictures were last sent at: a repaint resends every reference.</summary>
    internal int FlagPictureRevision = -1;

    internal GarleZa.Core.Sim.FlagPictureStore? FlagPictureStore;
    internal int FlagPictureUploads;

    public readonly HashSet<string> Leases = [];
    public double LastMotionSent = double.NegativeInfinity;
    internal readonly global::GarleZa.Net.Transport.MotionBundle MotionBundle = new();
    internal bool MotionBundles;
    internal bool BundleThisPublish;
    internal double ClosureOverflowLoggedAt = double.NegativeInfinity;
    internal long ClosureOverflowsLogged;
    internal double NotOutOfSyncToldAt = double.NegativeInfinity;
    /// <summary>When this peer's repair bubble ended (SPEC sec. 21.5).</summary>
    internal double BubbleEndedAt = double.NegativeInfinity;
    /// <summary>When this peer was last shown the silence notice. SPEC sec. 21.5.</summary>
    internal double SilenceNoticeAt = double.NegativeInfinity;
    internal PilotAuthorityBinding SilenceBinding;
    internal long SilenceResumesTold;
    internal PilotAuthorityBinding StaleHullBinding;
    internal ulong StaleHullTold;
    /// <summary>When this peer was last told a queued input was dropped unread. SPEC sec. 12.4.1.</summary>
    internal double DroppedCommandNoticeAt = double.NegativeInfinity;
    internal long DroppedCommands;
    public readonly PeerClock Clock = new();
    /// <summary>When the journey view last crossed to this peer as a whole (SPEC sec. 9.8).</summary>
    internal double JourneyWorldSentAt = double.NegativeInfinity;
    /// <summary>When the channel last carried this peer's stream-split state. SPEC sec. 17.9.7.</summary>
    internal double JourneyStateSentAt = double.NegativeInfinity;
    /// <summary>When this peer's environment references were last offered (SPEC sec. 10.4.3).</summary>
    internal double EnvironmentSentAt = double.NegativeInfinity;
    /// <summary>
    /// The revision the game should put this peer's input channel to: natural on the first activation, advanced
    /// once per cut. SPEC sec. 7.13.2.
    /// </summary>
    internal ulong AuthorityFocusRevision = 1;
    internal ulong AuthorityFocusCut;
    internal bool KeepsBinding;
    internal ulong AuthorityFocusKeep;
    internal PilotInputAddress AuthorityFocusKeptAddress;
    internal ulong AuthorityFocusAcknowledged;
    internal ulong LastAuthorityActivitySequence;
    /// <summary>The most recent Core-owned navigation state accepted for this peer. SPEC sec. 7.13.</summary>
    internal PilotNavigationState AuthorityNavigation = new();
    internal long PublishedGravityAssistGeneration = -1;
    internal GravityAssistProposal PublishedGravityAssistProposal;
    internal GravityAssistStage? PublishedGravityAssistStage;
    internal bool? PublishedGravityAssistConfirmed;
    internal GravityAssistSearchStatus PublishedGravityAssistStatus;
    /// <summary>This peer's measured round trip, in real seconds (SPEC sections 7.6, 17.5).</summary>
    public double RttSeconds;
    public bool HasRtt;
    public string? ActiveVesselId;
    /// <summary>The peer this peer is watching. SPEC sections 7.9, 12.2.8, and 12.3.</summary>
    internal string? WatchingPeerId;
    internal string? WatchReturnVesselId;

    internal string? InSystemWatchHome;
    internal bool InSystemWatching;
    /// <summary>The craft whose journey this peer rides.</summary>
    internal string? RidingJourneyOf;
    /// <summary>What that journey's state was last sent as, so an unchanged one is not carried again. SPEC sec. 17.9.7.</summary>
    internal ulong JourneyClockSent;
    internal ulong JourneyShapeSent;
    /// <summary>Whether the riderless view is already shown: the notice is said once, not on every repeated state. SPEC sec. 18.9.</summary>
    internal bool SuspendedJourneyShown;
    /// <summary>The system this peer's game last decoded a world for. SPEC sec. 9.7.</summary>
    internal string? DeliveredSystemId;
    internal bool NameNumberedAtJoin;
    internal bool TellRiderOnFirstBinding;
    internal bool SwitchedCraft;
    public string? ResumeKey;
    public double LastReceivedReal;
    public bool Joined;
    internal double AcceptedAt;
    internal bool HelloReceived;
    /// <summary>Whether the world has been carried.</summary>
    internal bool WelcomeSent;
    /// <summary>Whether this member has stated that it is in the structure builder. SPEC sec. 21.16.1.</summary>
    public bool InBuilder;
    /// <summary>
    /// Whether the on-disk save named this client's pilot still holds the vessel it was saved with, so its assignment
    /// can be restored when the client returns. SPEC 12.3, 21.18.2.
    /// </summary>
    internal bool RemembersCraft;
    internal List<JsonObject>? PendingStructure;
    internal PendingModTransfer? ModTransfer;
    internal CheckpointTransfer? CheckpointTransfer;
    internal RouteCheckpointJob? JoinCheckpoint;
    internal uint PacketGeneration;
    /// <summary>Who this connection proved itself as (SPEC sec. 20.4).</summary>
    public string? IdentityId;
    /// <summary>The identity this connection has offered and not seen confirmed (SPEC sec. 20.4.1).</summary>
    internal string? PendingIdentity;
    /// <summary>The proof key that names the identity being offered (SPEC sec. 20.4).</summary>
    internal string? PendingIdentityKey;
    /// <summary>The challenge nonce each key was proved against (SPEC sec. 20.4.1), so the retry signs what the host wants.</summary>
    internal string? IdentityNonce;
    /// <summary>Whether the pending key verifies over the record's own name, and may confirm it (SPEC sec. 20.4).</summary>
    internal bool IdentityProofForRecord;
    /// <summary>Whether the pending key blocks this peer's entry to play (SPEC sec. 20.4.1).</summary>
    internal bool IdentityProofHoldsJoin;
    /// <summary>The key the identity on file was proved against, so repeat handshakes skip the exchange while it still verifies.</summary>
    internal string? ProvenKeyIdentity;
    /// <summary>Whether the identity this connection is known by has no proof (SPEC sec. 20.4.1).</summary>
    internal bool IdentityUnproven;
    /// <summary>Whether the record this session proved against could not be written (SPEC sec. 17.1).</summary>
    internal bool IdentityUnrecorded;
    /// <summary>A large decode in flight on behalf of this connection (SPEC sec. 20.2.1): at most one.</summary>
    internal Task<(JsonObject? Document, int InputBytes)>? LargeParse = null;
    /// <summary>The peer runs the shared authority (SPEC sec. 9.1.1).</summary>
    public bool CoHost;
    /// <summary>The peer puts its addressed state on the log instead of replicating it (SPEC sec. 22, SPEC F3.2).</summary>
    public bool FollowsLog;
    /// <summary>The last log sequence sent to this peer (SPEC sec. 22.5.3.2).</summary>
    public long LogSentSeq;
    internal bool ColonySharingReplyOwed;
    internal long DroppedUnreadable;
    internal long DroppedUnreadableLogged;
    /// <summary>What the peer says it is (SPEC sec. 20.2).</summary>
    internal string? ClientBuild;
    internal string? ClientDevice;
    internal int? ClientProtocol;
    internal bool JoinSummaryLogged;
    internal int JoinRttCount;
    internal double HelloAt = double.NaN;
    internal double JoinedAt = double.NaN;
    internal double JoinInstallMs = double.NaN;
    internal double JoinInstallMainMs = double.NaN;
    internal double JoinRttSampledAt = double.NegativeInfinity;
    internal readonly double[] JoinRtt = new double[32];
    public double AwaySince = double.NaN;
    public bool Away => !double.IsNaN(AwaySince);
    /// <summary>Whether this peer's game may act: the proof, where one is being asked for.</summary>
    internal bool Introduced => HelloReceived && (PendingIdentity == null
                                               || IdentityProofForRecord && !IdentityProofHoldsJoin);
    internal readonly Dictionary<string, AuthorityMotionPublication> AuthorityMotionPublished = new(StringComparer.Ordinal);
    internal readonly ArrivalSlackMeter InputArrival = new(0.5);
    internal double InputAllowance = 16777216.0;
    internal double InputAllowanceAt = double.NaN;
    /// <summary>Chat rate state (SPEC sec. 22.9.4).</summary>
    public readonly ChatThrottle ChatThrottle = new();
    /// <summary>When this peer's launch ledger was last offered (SPEC sec. 17.7.9). Never is -infinity.</summary>
    public double LastRocketUploadAt = double.NegativeInfinity;
    /// <summary>When this peer's library was last read for it (SPEC sec. 17.7.9, sec. 17.12).</summary>
    internal double LastRocketReadAt = double.NegativeInfinity;
    /// <summary>When this peer was last refused in the library for a name it had just taken (SPEC sec. 21.18.2).</summary>
    internal double LastRenameAt = double.NegativeInfinity;
    /// <summary>When the session was last answered on a vessel this peer holds a sharing claim on (SPEC sec. 17.7.25).</summary>
    internal double ColonySharingRepliedAt = double.NegativeInfinity;
    /// <summary>When this peer last locked a craft against other sessions (SPEC sec. 17.7.24). Never is -infinity.</summary>
    internal double LastCraftLockAt = double.NegativeInfinity;
    /// <summary>When this peer was last refused a craft lock (SPEC sec. 21.18.5).</summary>
    internal double LastCraftLockRefusalAt = double.NegativeInfinity;
    internal double LastRocketListAt = double.NegativeInfinity;
    /// <summary>When this peer last filed a bug report (SPEC sec. 17.21.3, sec. 21.15).</summary>
    public double LastBugReportAt = double.NegativeInfinity;
    /// <summary>When this peer was last refused for chatting too fast (SPEC sec. 21.6.2).</summary>
    public double LastChatRefusalAt = double.NegativeInfinity;
    /// <summary>When this peer's unreadable log was last told to it. SPEC sec. 20.2.</summary>
    internal double DroppedUnreadableLoggedAt = double.NegativeInfinity;
    internal double LaunchMeasurements = 5.0; internal double LaunchMeasurementsAt = double.NaN;
    /// <summary>Each authorised peer's channel on the admitted packet link. SPEC sec. 17.8.2.</summary>
    internal readonly SessionMessageChannel PacketMessages = new() { MaximumSendBytes = 16 * 1024 * 1024 };
    internal AuthorityStateSender AuthorityStates { get; init; } = new();
    /// <summary>The route this member's packets arrived on (sec. 7.16.1).</summary>
    internal Guid PacketRouteId;
    internal Guid RtcInputsId => PacketRouteId;
    internal SessionRtcRouteSetup? PacketRouteSetup;
    internal double PacketRouteRetryAt;
    internal bool PacketRouteNative;
    internal string PacketRouteKind = "link";
    /// <summary>
    /// Moment past which the native route attempt is abandoned and the signalled handshake retried once
    /// (sec. 17.8.2.1.4.6).
    /// </summary>
    internal double PacketRouteRenewAt = double.PositiveInfinity;
    internal double RtcInputRenewAt { get => PacketRouteRenewAt; set => PacketRouteRenewAt = value; }
    internal int NativeRouteFailures;
    internal double NativeRouteOpenedAt;
    internal int FailedRouteSetups;
    /// <summary>Clock exchanges accepted on the route this member is playing (sec. 16.2.1).</summary>
    internal long ClockExchangesOnRoute;
    internal double RouteStartedAt;
    internal bool RoutePlayed;
    internal int UnansweredFallbacks;
    internal int RouteLostFallbacks;
    internal int RouteLostWorlds;
    /// <summary>When this member was told its packet path was down and it was falling back, at most once per path.</summary>
    internal bool RouteLostNoticed;
    internal double MotionRefusedSince = double.NaN;
    internal double MotionRefusedAt = double.NaN;
    internal long ClockListSent = long.MinValue;
    internal double ClockListSentAt = double.NegativeInfinity;
    internal double LinkClockSentAt = double.NegativeInfinity;
    internal double RelayRetryAt = double.NaN;
    internal double RouteLostAt = double.NaN;
    internal double RouteNoticeAt = double.NegativeInfinity;
    internal int RouteWorldsSent;
    internal int WelcomeCharacters;
    internal int CheckpointBytes;
    /// <summary>Last activity on the link to the downstream host as seen from this member's own route (SPEC sec. 20.6.1).</summary>
    internal double DownstreamHeardAt = double.NegativeInfinity;
    internal bool JoinFailureLogged;
    internal string? JoinProgressStage;
    internal double JoinProgressAt = double.NaN;
    internal long JoinProgressDone, JoinProgressTotal;
    internal double JoinProgressLoggedAt = double.NegativeInfinity;
    internal long RouteItemsSignature = long.MinValue;
    internal double PlainProgressAt = double.NegativeInfinity, PlainFocusAt = double.NegativeInfinity, PlainBindingAt = double.NegativeInfinity;
    internal bool JoinTimingLogged;
    internal CheckpointPayload? RouteCheckpoint;
    internal ulong RouteCheckpointStructure;
    internal string? GroupReplicationFailureLogged;
    internal bool ReplicaResumable;
    internal bool RouteResuming;
    internal int ResumeAttempts;
    internal double WelcomeSentAt = double.NaN;
    /// <summary>Newest structure revision a framed correction has crossed at. SPEC sec. 22.5.3.2.</summary>
    internal ulong AuthorityStructureAcknowledged;
    internal double CheckpointRequestedAt = double.NaN, CheckpointStartedAt = double.NaN, CheckpointAllSentAt = double.NaN;

    internal JoinedLinkPacketPeer? JoinedPacketPeer;
    /// <summary>This peer's in-channel packet session while it plays one; null otherwise. SPEC sec. 17.8.2.</summary>
    internal PacketSession? PacketSession;
    internal uint EnvironmentRefreshGeneration;
    internal EncounterCheckpointAddress CheckpointAddress;
    internal readonly GroupReplicationSender GroupReplication = new();
    internal PeerArtLedger Art => GroupReplication.Art;
    public long RtcInputPacketsAccepted { get; internal set; }
    public long PacketInputPacketsAccepted { get; internal set; }
    public long PacketInputPacketsReceived { get; internal set; }
    public bool PacketRouteReady => PacketSession?.CanPlay == true;
    public long PacketRouteRejected => PacketSession?.RejectedRoutePackets ?? 0;
    public int PacketBufferedReceiveBytes => PacketSession?.BufferedReceiveBytes ?? 0;
  }
  internal readonly partial record struct AuthorityMotionPublication(double SentAt, RailsState Rails, string BodyId,
                                                             bool Sleeping = false, int StillRecords = 0, bool Unsendable = false);
}
