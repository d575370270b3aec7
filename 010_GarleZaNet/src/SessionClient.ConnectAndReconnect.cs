/*
 * Keeps the client's session state, sends the hello that opens a join, drains incoming host
 * traffic once per frame, and restores a lost connection. Connect stamps the timing fields, fills
 * OwnerKey on first use and sends the hello with this client's identity, resume key and feature
 * flags. Pump reads the link in up to eight rounds, sends binary packets to the joined packet peer
 * and JSON either to the handlers or to a hold queue while an install runs, then flushes output
 * and checks for silence or a dropped link. A drop while joined or resyncing leads to
 * BeginReconnect. Each later Pump calls MaintainReconnect, which polls the Reconnect task with a
 * growing delay until a new link opens or 120 seconds pass, and calls Connect again on the new
 * link.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;
using GarleZa.Mods;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;
namespace GarleZa.Net;
public sealed partial class SessionClient
{
    /// <summary>
    /// Builds the packet peer from the given options; it defaults to a new RtcPacketPeer and can be
    /// replaced with any other IRtcPacketPeer factory.
    /// </summary>
    internal Func<RtcPeerOptions, IRtcPacketPeer> RtcInputFactory { get; set; } = options => new RtcPacketPeer(options);
    private readonly Dictionary<string, ulong> _authorityMotionSequences = new();
    private readonly Dictionary<string, ulong> _authorityVesselDomains = new();
    /// <summary>
    /// Incoming messages on this channel are capped at 16777216 bytes (16 MiB).
    /// </summary>
    private readonly GarleZa.Net.Transport.SessionMessageChannel _packetMessages = new() { MaximumReceiveBytes = 16777216 };
    private double _routeLostSince = double.NaN;
    private readonly GarleZa.Net.Transport.MotionFragments _joinedMotion = new();
    private readonly AuthorityStateReceiver _authorityStates = new();
    private readonly ClientEncounterPrediction _localPresentation = new();
    private readonly GroupReplicationReceiver _groupReplication = new();
    private double _checkpointProgressShownAt = double.NegativeInfinity;
    private (int, long) _checkpointProgressShown = (-1, -1L);
    private readonly List<ForwardedPilotEntry> _forwardedEntries = new();
    private readonly AuthorityTickClock _authorityClock = new();
    private double _lastAuthorityInputSent = double.NegativeInfinity;
    private ulong _authorityFocusRevision = 1;
    private double _lastAuthorityActivitySent = double.NegativeInfinity;
    private readonly byte[] _authorityPacket = new byte[512];
    private readonly byte[] _authorityRoutePacket = new byte[1160];
    private readonly MotionRecord _motionRecord = new();
    private readonly List<DrawnCraft> _drawnCraftsBeforePump = new();
    private double _lastReconnectingNotice = double.NegativeInfinity;
    private readonly InputLeadController _inputLead = new();

    internal bool AdaptiveInputLead
    {
        get;
        set;
    } = true;
    private readonly HashSet<string> _presentedLastFrame = new(StringComparer.Ordinal);
    private double _lastLinkPingSent = double.NegativeInfinity;
    private readonly Dictionary<string, VesselWire.HullKey> _bubbleHulls = new(StringComparer.Ordinal);
    private readonly Dictionary<string, BubbleReported> _bubbleReportedAt = new(StringComparer.Ordinal);
    private readonly HashSet<string> _bubbleArtSent = new(StringComparer.Ordinal);
    private readonly HashSet<string> _bubbleLive = new(StringComparer.Ordinal);
    private readonly List<string> _bubbleScratch = new();
    private readonly List<(double, int)> _bubbleQueue = new();
    private readonly Dictionary<string, PeerBubble> _peerBubbles = new(StringComparer.Ordinal);
    private readonly HashSet<string> _syncGhostIds = new(StringComparer.Ordinal);
    private ulong _serverDomainId = 1;
    private double _groupFloorTime = double.NegativeInfinity;
    private readonly HashSet<string> _bubbleEntryIds = new(StringComparer.Ordinal);
    private readonly List<JsonObject> _bubbleFx = new();
    private double _bubbleReportedRate = 1;
    private readonly Queue<string> _serverLog = new();
    private readonly List<SessionHost.BanRow> _bans = new();
    private readonly List<SessionHost.SharedRocket> _rockets = new();
    private readonly Dictionary<int, Action<string, string>> _rocketRequests = new();
    public LinkMeter LinkMeter { get; } = new();
    private double _nativeRouteCheckedAt = double.NegativeInfinity;
    private readonly Dictionary<string, string[]> _craftOwners = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _namesByKey = new(StringComparer.Ordinal);
    private IReadOnlyList<CraftElsewhere> _craftsElsewhere = Array.Empty<CraftElsewhere>();
    private readonly List<string> _pendingNotices = new();
    private readonly List<PlayerGalacticPosition> _playerPositions = new();
    private readonly Dictionary<string, RemoteMotion> _remote = new();
    private readonly List<SimEvent> _pendingEffects = new();
    private readonly PeerClock _hostClock = new();
    private double _lastPingSent = double.NegativeInfinity;
    private readonly Dictionary<string, string> _leases = new();
    private readonly Dictionary<string, PeerInfo> _peers = new();
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private readonly List<string> _scratch = new();
    public string OwnerKey
    {
        get;
        private set;
    } = "";
    private double _lastHostSimTime = double.NaN;
    private readonly Queue<WorldModReference> _missingMods = new();
    public WorldModStore ModStore { get; set; } = new WorldModStore(null);
    public GarleZa.Mods.ModStore Library { get; set; } = new GarleZa.Mods.ModStore(null, "mods");
    public string JoinStatus { get; private set; } = "";
    /// <summary>
    /// 32 random bytes encode to 64 hexadecimal characters, which is the length the ResumeKey
    /// setter demands for keys set from outside.
    /// </summary>
    private string _resumeKey = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    private double _lastRouteMessageReal = double.NegativeInfinity;
    /// <summary>
    /// Positive infinity makes the first Pump's gap negative infinity, so that call never counts as
    /// a stall.
    /// </summary>
    private double _lastPumpReal = double.PositiveInfinity;
    /// <summary>
    /// Holds up to eight round-trip samples; LeadRttSeconds reads only the first _recentRttCount of
    /// them.
    /// </summary>
    private readonly double[] _recentRtt = new double[8];
    private double _lastRttSample = double.NaN;
    private readonly UsualFrame _usualFrame = new();
    internal bool AnnouncesKeptBinding { get; set; } = true;
    /// <summary>
    /// NaN until BeginReconnect stamps it. AnnounceRejoined and the resync path both check for NaN
    /// to tell whether a loss time is already set.
    /// </summary>
    private double _reconnectSince = double.NaN;
    /// <summary>
    /// Grows after each failed attempt: 1, 2, 4, 8, then 10 seconds for every later try.
    /// </summary>
    private double _retrySeconds = 1;
    private string _reconnectHeadline = Loc.T("Connection lost.");
    /// <summary>
    /// Negative infinity makes RealTime() minus this value infinite, so the 120-second quiet window
    /// in AnnounceRejoined never blocks the first notice.
    /// </summary>
    private double _serverBackAnnouncedAt = double.NegativeInfinity;
    private readonly List<(Vessel Vessel, RemoteMotion Motion)> _riddenDraws = new();
    private readonly HashSet<string> _buildingPeers = new();
    private readonly Dictionary<string, string> _peerActive = new();
    private readonly Dictionary<string, string> _peerHome = new();
    private readonly HashSet<string> _watchingPeers = new();
    private readonly Dictionary<string, double> _peerRtt = new();
    private readonly HashSet<string> _myCrewIds = new();
    internal Func<GalaxyOverlay> WelcomeOverlay { get; set; } = () => GalaxyOverlay.Current;
    private readonly HashSet<string> _rosterIds = new();
    private readonly List<string> _departedPeers = new();
    private double _pendingClockSim = double.NaN;
    private double _pendingClockReadAt = double.NaN;
    private double _pumpStartedAt = double.NaN;
    private double _pumpStartOffset = double.NaN;
    private double _stalledAt = double.NegativeInfinity;
    private double _clockHeardAt = double.PositiveInfinity;
    private double _clockOffset = double.NegativeInfinity;
    private double _clockOffsetAt = double.NegativeInfinity;
    private readonly MotionRecord _textMotionRecord = new();
    private readonly VesselArtWire.ArtCache _art = new();
    private readonly Dictionary<string, JsonObject> _awaitingArt = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ulong> _hullRevisions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (double, int)> _artRequests = new(StringComparer.Ordinal);
    private double _nextArtRetryAt = double.NegativeInfinity;
    private readonly List<(Vessel Vessel, RemoteMotion Motion, double At, bool Predicted)> _departedMotions = new();
    private readonly Dictionary<string, string> _unrestoredHulls = new(StringComparer.Ordinal);
    private double _viewReportedAt = double.NegativeInfinity;
    private readonly HashSet<string> _uploadedFlagPictures = new(StringComparer.Ordinal);
    private readonly MotionRecord _heldMotionRecord = new();
    private readonly Dictionary<string, HeldMotion> _heldMotion = new(StringComparer.Ordinal);
    private readonly Stack<HeldMotion> _spareHeldMotion = new();
    private double _joinInstallStartedAt = double.NaN;
    private double _joinProgressSentAt = double.NegativeInfinity;
    private double _joinCheckpointAt = double.NegativeInfinity;
    private readonly List<JsonObject> _heldWhileInstalling = new();
    private readonly VesselStatePresentationCopy.CopyScratch _journeyCopyScratch = new();
    private double _journeyInputSentAt = double.NegativeInfinity;
    private readonly List<PilotAction> _journeyActions = new();
    private double _journeySyncSentAt = double.NaN;
    private double _journeyResumeExpectedAt = double.NaN;
    private double _journeyResyncAt = double.NegativeInfinity;
    private double _pendingJourneyCruiseSpeed = double.NaN;
    private readonly HashSet<ulong> _pendingProgramActions = new();

    /// <summary>
    /// RealTime is assigned after the lambdas that call it, which works because WorkClock reads the
    /// property each time it runs. The meter sits between the batching layer and the given link.
    /// MaintainReconnect builds the same wrapping around each new link, so every link reports to
    /// the same LinkMeter.
    /// </summary>
    public SessionClient(IPeerLink link, string playerName)
    {
        _resolveAnchor = ResolveAnchor;
        _localPresentation.DrawnByPlayback = DrawnByPlayback;
        _localPresentation.WorkClock = () => RealTime();
        _groupReplication.Art = _art;
        RealTime = () => _stopwatch.Elapsed.TotalSeconds;
        _link = new BatchingLink(new MeteredLink(link, LinkMeter));
        PlayerName = playerName;
    }

    public string IdentityId { get; set; }
    public JoinSigner Signer { get; set; }

    /// <summary>The identity this game admission will record; null when the game declines one.</summary>
    private string DeclaredIdentity => IdentityId ?? (Signer != null ? JoinIdentity.KeyIdentity(Signer.PublicKeySpki) : null);

    public string ResumeKey
    {
        get => _resumeKey;
        // Setting null leaves the current key unchanged. Any value that ResumeKeys rejects throws,
        // so _resumeKey always keeps a key that can be sent.
        set
        {
            if (value == null)
            {
                return;
            }
            if (!ResumeKeys.IsWellFormed(value))
            {
                throw new ArgumentException("A resume key is 64 hexadecimal characters.", nameof(value));
            }
            _resumeKey = value;
        }
    }

    /// <summary>
    /// Twice the jitter, capped at 0.1 seconds: a jitter of 0.03 gives 0.06, and a jitter of 0.08
    /// gives 0.1.
    /// </summary>
    internal double RttJitterSeconds => Math.Min(2 * _rttJitter, 0.1);

    /// <summary>The smallest of the recent round trips, or the smoothed one before any were kept.</summary>
    internal double LeadRttSeconds
    {
        // Uses the smallest sample, not an average: with samples 0.12, 0.09 and 0.15 the result is
        // 0.09.
        get
        {
            if (_recentRttCount == 0)
            {
                return RttSeconds;
            }
            double lowest = double.PositiveInfinity;
            for (int i = 0; i < _recentRttCount; i++)
            {
                lowest = Math.Min(lowest, _recentRtt[i]);
            }
            return lowest;
        }
    }

    /// <summary>
    /// Pays off part of the pending _clockSlew on each call. Normally a step is at most 10% of the
    /// advance: a slew of 0.05 with an advance of 0.016 moves 0.0016 and leaves 0.0484. While
    /// holding for a skip with a negative slew, the limit is the whole frame advance. Holding ends
    /// once less than 1/60 second of negative slew remains.
    /// </summary>
    private double TakeClockSlew(double advance, double frameAdvance)
    {
        double limit = _holdingForSkip && _clockSlew < 0 ? frameAdvance : advance * 0.1;
        double step = Math.Clamp(_clockSlew, -limit, limit);
        _clockSlew -= step;
        if (_holdingForSkip && _clockSlew > -1.0 / 60)
        {
            _holdingForSkip = false;
        }
        return step;
    }

    /// <summary>
    /// Caps the wall step at 5 seconds for the advance and at 0.25 seconds for the slew limit. For
    /// example, a frame of 0.016 s while holding with a slew of -0.2 returns 0.016 - 0.016 = 0, so
    /// the clock stands still for that frame.
    /// </summary>
    private double ClockAdvance(double wallDt)
    {
        double advance = Math.Min(wallDt, 5);
        return advance + TakeClockSlew(Math.Min(wallDt, 0.25), advance);
    }

    public string BuildVersion { get; init; }

    /// <summary>
    /// Runs on first join and again from MaintainReconnect on each new link. Resetting
    /// _lastHostMessageReal starts the 120-second silence check fresh. OwnerKey is filled only
    /// while empty, so a reconnect keeps the first key.
    /// </summary>
    public void Connect()
    {
        _lastHostMessageReal = RealTime();
        _lastRouteMessageReal = double.NegativeInfinity;
        if (OwnerKey.Length == 0)
        {
            OwnerKey = DeclaredIdentity ?? PlayerName;
        }
        // Each attempt gets a new timeline; a failure recorded by an earlier attempt is attached
        // to this hello as previousJoin.
        _joinTimeline = new JoinTimeline(RealTime());
        JsonObject hello = NetProtocol.Message("hello");
        hello["protocol"] = 83;
        JsonNode previousJoin = JoinTimeline.TakeFailure();
        if (previousJoin != null)
        {
            hello["previousJoin"] = previousJoin;
        }
        hello["schema"] = 101;
        string build = BuildVersion;
        if (build is { Length: > 0 })
        {
            hello["build"] = build;
        }
        hello["device"] = JoinTimeline.DeviceClass();
        hello["name"] = PlayerName;
        hello["resume"] = _resumeKey;
        if (AnnouncesKeptBinding)
        {
            hello["keepsBinding"] = true;
        }
        string identity = DeclaredIdentity;
        if (identity != null)
        {
            hello["identity"] = identity;
        }
        // The public key goes out only when a signer exists; AnswerIdentityChallenge then proves
        // ownership of it.
        if (Signer != null)
        {
            hello["identityKey"] = Signer.PublicKeySpki;
        }
        hello["batch"] = true;
        hello["z"] = true;
        hello["bin"] = true;
        // Setting the environment variable RF_NO_MOTION_BUNDLES to exactly "1" leaves
        // motionBundles out of the hello.
        if (Environment.GetEnvironmentVariable("RF_NO_MOTION_BUNDLES") != "1")
        {
            hello["motionBundles"] = true;
        }
        _link.Send(hello.ToJsonString());
    }

    /// <summary>
    /// Sends an identity_proof only when a signer and an identity both exist, the nonce is 1 to 64
    /// characters long, and the challenged identity equals the declared one. Any other challenge is
    /// dropped silently with no reply. The signature covers both the nonce and the identity.
    /// </summary>
    private void AnswerIdentityChallenge(JsonObject message)
    {
        JoinSigner signer = Signer;
        string identity = DeclaredIdentity;
        if (signer == null || identity == null)
        {
            return;
        }
        string nonce = NetProtocol.Str(message, "nonce");
        if (nonce.Length == 0 || nonce.Length > 64 || NetProtocol.OptStr(message, "identity") != identity)
        {
            return;
        }
        JsonObject proof = NetProtocol.Message("identity_proof");
        proof["sig"] = signer.Sign(nonce, identity);
        _link.Send(proof.ToJsonString());
    }

    /// <summary>
    /// True only once this client has a PeerId and the lease table names that same peer as the
    /// vessel's owner.
    /// </summary>
    public bool IsMine(string vesselId) =>
        PeerId != null && _leases.TryGetValue(vesselId, out string owner) && owner == PeerId;

    public void Pump()
    {
        TickEvaDraftRequest();
        // The time since the last Pump call measures how long this side stalled.
        double now = RealTime();
        double gap = now - _lastPumpReal;
        _lastPumpReal = now;
        _joinTimeline?.Pumped(gap);
        // A 3-second gap moves both "last heard" times forward by 2 seconds, capped at now, so
        // only one second of a local stall counts toward the silence cut.
        if (gap > 1)
        {
            // A stall on this side is not silence from the host.
            _lastHostMessageReal = Math.Min(now, _lastHostMessageReal + gap - 1);
            _lastRouteMessageReal = Math.Min(now, _lastRouteMessageReal + gap - 1);
        }
        // Announced once per outage, and only after the host has been away for at least 2 seconds
        // while joined.
        if (HostAway && !_hostAwayAnnounced && State == Phase.Joined && now - _hostAwaySince >= 2)
        {
            NotifyLocal(HostAwayNotice);
            _hostAwayAnnounced = true;
        }
        bool building = AdvanceWelcomeBuild(false);
        // A running welcome build skips reading entirely. A further round runs only when the
        // packet peer's reliable receive buffer filled, so at most eight batches are read per
        // frame.
        for (int round = 0; round < 8 && !building; round++)
        {
            bool moreWaiting = false;
            ReleaseHeldMessages();
            // While held messages remain and no decode is running, the link is not read this
            // frame, so newer messages cannot be handled before the held ones.
            if (_heldWhileInstalling.Count > 0 && _joinDecode == null)
            {
                break;
            }
            while (_welcomeBuild == WelcomeBuild.None)
            {
                // Stops reading once the peer's reliable buffer is full; PumpAuthorityCheckpoint
                // then runs before the next round reads more.
                if (_joinedPacketPeer?.ReliableReceiveFull ?? false)
                {
                    moreWaiting = true;
                    break;
                }
                if (!_link.TryReceive(out string text))
                {
                    break;
                }
                // Texts of kinds 1 and 4 count as host activity and go to the packet peer; with no
                // packet peer they are dropped.
                if (LinkBytes.IsKind(text, 1) || LinkBytes.IsKind(text, 4))
                {
                    _lastHostMessageReal = RealTime();
                    _joinedPacketPeer?.TryDeliverBytes(text);
                    continue;
                }
                // Text that fails to parse is skipped without refreshing the host-activity time.
                JsonObject message = NetProtocol.Parse(text);
                if (message == null)
                {
                    continue;
                }
                DebugMessageReceived?.Invoke(message, text.Length);
                _lastHostMessageReal = RealTime();
                if (_joinedPacketPeer?.TryDeliver(message) ?? false)
                {
                    continue;
                }
                // While a join decode is in progress, messages are queued instead of handled;
                // ReleaseHeldMessages replays them later.
                if (_joinDecode != null)
                {
                    HoldWhileInstalling(message);
                }
                else
                {
                    HandleLinkMessage(message);
                }
                // Stops draining as soon as a handled message rejects or disconnects the session.
                if (State is Phase.Rejected or Phase.Disconnected)
                {
                    break;
                }
            }
            PumpAuthorityCheckpoint();
            if (!moreWaiting || State is Phase.Rejected or Phase.Disconnected)
            {
                break;
            }
        }
        ApplyPendingClock();
        PumpPacketRoutes();
        // Flushing is left out during an authority tick.
        if (!_inAuthorityTick)
        {
            _link.FlushDue(RealTime(), false);
        }
        if (State == Phase.Joined)
        {
            RetryAwaitedArt();
        }
        // After 120 seconds of host silence the link is closed, unless the host is known to be
        // away. Because the link is then closed, the dropped-link branch below runs in this same
        // call.
        if (State == Phase.Joined && _link.IsOpen && !HostAway && RealTime() - _lastHostMessageReal > 120)
        {
            _link.Close();
        }
        if (State == Phase.Reconnecting)
        {
            MaintainReconnect();
            return;
        }
        // A dropped link while connecting or joined either starts a reconnect or ends the session
        // as Disconnected when CanReconnect is false.
        if (!_link.IsOpen && State is Phase.Connecting or Phase.Joined)
        {
            ClearPendingWelcome();
            if (CanReconnect)
            {
                BeginReconnect(Loc.T("Connection to the host was lost; reconnecting."));
                return;
            }
            EndJoinAttempt("The connection to the host was lost.");
            State = Phase.Disconnected;
            Log?.Invoke("Connection to the host was lost.");
        }
    }

    /// <summary>
    /// Any exception from Handle is logged with the message type and swallowed, so one malformed
    /// message does not stop the Pump loop.
    /// </summary>
    private void HandleLinkMessage(JsonObject message)
    {
        try
        {
            Handle(message);
        }
        catch (Exception failure)
        {
            Log?.Invoke($"Dropped a malformed host message ({NetProtocol.TypeOf(message)}): {failure.GetType().Name}: {failure.Message}");
        }
    }

    public Func<Task<IPeerLink>> Reconnect { get; set; }

    public string ReconnectStatus { get; private set; }

    public double ReconnectingFor => State != Phase.Reconnecting ? 0 : RealTime() - _reconnectSince;

    public bool HostAway { get; private set; }

    internal static string HostAwayNotice =>
        Loc.T("The server dropped out of the room. If it restarted, it comes back here within two minutes and your game rejoins it. If it does not, join it again with its room code.");

    /// <summary>
    /// A drop while still connecting, outside a resync, cannot reconnect and ends in Disconnected.
    /// </summary>
    private bool CanReconnect => Reconnect != null && Session != null && (State == Phase.Joined || _resyncing);

    /// <summary>
    /// Tears down the authority checkpoint, the route setup and the link before entering
    /// Reconnecting. When already resyncing with a loss time set, that time is kept, so the
    /// 120-second limit counts from the first loss. The backoff resets to 1 second and the first
    /// attempt is due at once.
    /// </summary>
    private void BeginReconnect(string why)
    {
        EndJoinAttempt(why);
        if (IsJourney)
        {
            Session.World.PrivateInterstellarAuthority = false;
        }
        DisposeAuthorityCheckpoint();
        _rtcRouteSetup?.Dispose();
        _rtcRouteSetup = null;
        _link.Close();
        if (!_resyncing || double.IsNaN(_reconnectSince))
        {
            _reconnectSince = RealTime();
        }
        _resyncing = false;
        State = Phase.Reconnecting;
        ReconnectCount++;
        _nextAttemptReal = RealTime();
        _retrySeconds = 1;
        _reconnectHeadline = Loc.T("Connection lost.");
        ReconnectStatus = Loc.T("Connection lost. Reconnecting...");
        Log?.Invoke(why);
    }

    internal static string ServerBackNotice => Loc.T("The server is back.");

    internal static string ReconnectedNotice => Loc.T("The connection was lost for a moment. You are back in the world.");

    /// <summary>
    /// Clears the closed-while-away flag on every call. It says nothing within 120 seconds of a
    /// server-back announcement. A world closed while away gets a server-back or host-name message;
    /// otherwise the reconnect notice appears only if the outage lasted 2 seconds or more.
    /// </summary>
    private void AnnounceRejoined()
    {
        bool closedWhileAway = _worldClosedWhileAway;
        _worldClosedWhileAway = false;
        if (RealTime() - _serverBackAnnouncedAt < 120)
        {
            return;
        }
        if (closedWhileAway)
        {
            NotifyLocal(HostDedicated || string.IsNullOrEmpty(HostName)
                ? ServerBackNotice
                : Loc.F("{0} is hosting the world again.", HostName));
            return;
        }
        if (!double.IsNaN(_reconnectSince) && RealTime() - _reconnectSince >= 2)
        {
            NotifyLocal(ReconnectedNotice);
        }
    }

    /// <summary>
    /// A dedicated server gets its own wording; otherwise the host's name is used, or "The host"
    /// when the name is empty.
    /// </summary>
    internal static string HostClosedNotice(bool dedicated, string hostName)
    {
        if (dedicated)
        {
            return Loc.T("The server closed the world. Your game rejoins it if it opens again within two minutes.");
        }
        return Loc.F("{0} closed the world. Your game rejoins it if they host it again within two minutes.",
            string.IsNullOrEmpty(hostName) ? Loc.T("The host") : hostName);
    }

    /// <summary>
    /// Called once per Pump while reconnecting. After 120 seconds it gives up and ends
    /// Disconnected, naming the room code when one is known. While a rejoin is running on an open
    /// link it waits. If that link closed, _rejoining is cleared and a new attempt starts once
    /// _nextAttemptReal is reached.
    /// </summary>
    private void MaintainReconnect()
    {
        double now = RealTime();
        if (now - _reconnectSince > 120)
        {
            CancelReconnectAttempt();
            _link.Close();
            _rejoining = false;
            RejectReason = RoomCode != null
                ? Loc.F("The host could not be reached again in room {0}. If the server restarted under another room code, join it with that code.", RoomCode)
                : Loc.T("The host could not be reached again.");
            ReconnectStatus = null;
            State = Phase.Disconnected;
            Log?.Invoke("Gave up reconnecting to the host.");
            return;
        }
        if (_rejoining && _link.IsOpen)
        {
            return;
        }
        _rejoining = false;
        if (_reconnectAttempt == null)
        {
            if (now >= _nextAttemptReal && Reconnect != null)
            {
                _reconnectAttempt = Reconnect();
            }
            return;
        }
        if (!_reconnectAttempt.IsCompleted)
        {
            return;
        }
        Task<IPeerLink> attempt = _reconnectAttempt;
        _reconnectAttempt = null;
        // A task that succeeds but returns a closed link is treated as a failure; with no
        // exception, the reason logged is "socket closed at once".
        if (attempt.IsCompletedSuccessfully && attempt.Result.IsOpen)
        {
            // The old link is closed before the new one replaces it, and Connect then sends a
            // fresh hello with the same resume key.
            _link.Close();
            _link = new BatchingLink(new MeteredLink(attempt.Result, LinkMeter));
            _rejoining = true;
            ReconnectStatus = Loc.T("Back in touch. Syncing the world...");
            Log?.Invoke("Reconnected to the host; rejoining.");
            Connect();
            return;
        }
        string reason = attempt.Exception?.GetBaseException().Message ?? "socket closed at once";
        Log?.Invoke($"Reconnect failed: {reason}; next try in {_retrySeconds:0}s");
        ReconnectStatus = Loc.F("{0} Retrying in {1:0}s...", _reconnectHeadline, _retrySeconds);
        _nextAttemptReal = now + _retrySeconds;
        // Delay sequence after failures: 1, 2, 4, 8, 10, 10 seconds.
        _retrySeconds = Math.Min(_retrySeconds * 2, 10);
    }

    /// <summary>
    /// Detaches a pending attempt without waiting for it. If that attempt later succeeds, the link
    /// it opened is closed; if it fails, the exception is read so that it is observed.
    /// </summary>
    private void CancelReconnectAttempt()
    {
        Task<IPeerLink> attempt = _reconnectAttempt;
        _reconnectAttempt = null;
        if (attempt == null)
        {
            return;
        }
        attempt.ContinueWith(completed =>
        {
            if (completed.IsCompletedSuccessfully)
            {
                completed.Result.Close();
                return;
            }
            // Observe the failure so it is not reported as unobserved.
            _ = completed.Exception;
        }, TaskScheduler.Default);
    }

    public string LastActionError { get; private set; }

    /// <summary>
    /// Only for vessels leased to this peer. The local safe zone is released before the request is
    /// sent.
    /// </summary>
    public void RequestSolid(string vesselId)
    {
        if (Session == null || !IsMine(vesselId))
        {
            return;
        }
        Session.SafeZones.Release(Session.World, vesselId);
        JsonObject message = NetProtocol.Message("solid");
        message["vessel"] = vesselId;
        SendAuthorityMessage(message, PacketLane.Control);
    }

    /// <summary>
    /// Sent as plain JSON on the link, not through SendAuthorityMessage. Icon and color are
    /// included only when the vessel overrides them.
    /// </summary>
    public void RequestVesselAppearance(Vessel vessel)
    {
        if (State != Phase.Joined)
        {
            return;
        }
        JsonObject message = NetProtocol.Message("vessel_appearance");
        message["id"] = vessel.Id;
        message["name"] = vessel.Name;
        if (vessel.MapIconOverride is { } icon)
        {
            message["icon"] = (int)icon;
        }
        if (vessel.MapColorArgb is { } color)
        {
            message["color"] = color;
        }
        _link.Send(message.ToJsonString());
    }

    /// <summary>
    /// Checks only the join state, not ownership; RequestRecoverVessel below also requires IsMine.
    /// </summary>
    public void RequestRemoveVessel(string vesselId)
    {
        if (State != Phase.Joined)
        {
            return;
        }
        SendAuthorityMessage(VesselOperationMessage("delete", vesselId), PacketLane.Control);
    }

    public void RequestRebuildRemove(string vesselId)
    {
        if (State != Phase.Joined)
        {
            return;
        }
        SendAuthorityMessage(VesselOperationMessage("rebuild", vesselId), PacketLane.Control);
    }

    public void RequestRecoverVessel(string vesselId)
    {
        if (State != Phase.Joined || !IsMine(vesselId))
        {
            return;
        }
        SendAuthorityMessage(VesselOperationMessage("recover", vesselId), PacketLane.Control);
    }
}
