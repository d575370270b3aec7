using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Missions;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;
namespace GarleZa.Net;

/// <summary>
/// The host side of a shared session. It owns the one physics timeline and
/// dispatches streaming-chunk requests to secondary attached peers.
///
/// Every step, the state of each vessel is sent to everyone; when someone
/// launches, has their ship refunded, reverts to the pad or greens their
/// thumbs at re-entry, everyone is resynchronised so nobody keeps an echo of a
/// ship they believe is gone. Liveness, detached debris and surface damage stay
/// local.
///
/// Shared structural recovery is collection policy. As long as any connected
/// player has seen a tower/pad container, the host keeps it loaded for the whole
/// group; each player's local "stop loading when I leave" setting is local only
/// and never filters the shared canonical tower/pad retention.
///
/// Craft stay in their owner's hands: the host applies only its own thrust, and
/// each peer flies the craft their client actually owns, so there is no doubled
/// thrust to blindly last-write or interleave with the host's own craft.
/// </summary>
public sealed partial class SessionHost
{
    /// <summary>The authoritative flight state, synchronised with Core's fixed-step encounter simulator.</summary>
    private EncounterSimulator _encounter;
    private EncounterAuthority _authority;
    private CanonicalTerrainJournal _authorityTerrainJournal;
    private EncounterTerrainTimeline _authorityTerrain;
    private CanonicalBodyHistory _authorityBodyHistory;
    private CanonicalBodyCursor _authorityBodyCursor;
    private EncounterBodyTimeline _authorityBodies;
    private EncounterDomain _authorityDomain;
    private EncounterScheduler _authorityScheduler;
    private GarleZa.Core.Sim.WorkBudgetClock _workClock;
    private readonly Guid? _spawnSession;
    private readonly Random _ids;
    private AuthorityDomainRuntime _rootAuthorityRuntime;
    private ulong _authorityMotionSequence;
    private Guid _authoritySessionId;
    private ulong _authorityEnvironmentRevision;
    private const int MaximumAuthorityStepsPerFrame = 32;
    private const double NativeRouteRetrySeconds = 5;
    private const double MaxNativeRouteRetrySeconds = 60;
    private const double MaxFailedRouteSetupRetrySeconds = 600;
    private const double NativeRouteHealthySeconds = 60;
    private const double PlainStateSeconds = 0.25;
    internal const string AuthorityInput = "pilot_input";
    internal const string AuthorityCommand = "pilot_command";
    internal const string AuthorityBinding = "pilot_binding";
    internal const string AuthorityProgress = "pilot_progress";
    internal const string AuthorityReceipt = "pilot_receipt";
    internal const string AuthorityFocus = "pilot_focus";
    internal const string AuthorityNavigation = "pilot_navigation";
    internal const string AuthorityCheckpointReady = "authority_checkpoint_ready";
    internal const string GroupContentMissing = "group_content_missing";
    private const int MaximumResumeAttempts = 2;
    /// <summary>Delay before a persistent route outage is announced to the affected player.</summary>
    internal const double RouteOutageNoticeSeconds = 3;
    /// <summary>Pause between further reminders while that outage continues.</summary>
    internal const double RouteOutageNoticeIntervalSeconds = 60;
    /// <summary>Sets most of a story clock's behavior; tests supply their own rule.</summary>
    private Func<string, bool> _onAnyClock;
    /// <summary>Time permitted for the public rate change before another clock drain. Below this, peers follow the clock.</summary>
    internal const double RateChangeClockSeconds = 0.1;

    /// <summary>The physical pilot's latest local instrument frame. Host work never reads it directly.</summary>
    private SessionPilotInput? _localAuthorityInput;

    internal Action TickProbe;

    internal const string ProgramWarp = "program_warp";

    /// <summary>How long a host waits before asking whether the warp changes may be re-imposed.</summary>
    private const double ProgramWarpAskSeconds = 1.0;

    /// <summary>Once the changes are re-imposed, how long to wait before asking again.</summary>
    internal const double ProgramWarpResumeSeconds = 5.0;

    /// <summary>
    /// Relative priority for motion bundles in the motion carrier. The wire is a datagram in one direction, so
    /// this never changes how often anything is sent — it decides which of a full carrier's payloads
    /// go first: a pilot's own craft outranks everything (squaring instruments against it needs it ahead of the
    /// rest); a peer's group whole — every reference its records travel against — outranks the background.
    /// </summary>
    private const double NearbyMotionPriority = 4.0;

    /// <summary>Motion bundles one packet can carry.</summary>
    private const int MaximumMotionPacketsPerPublish = 48;

    /// <summary>
    /// How long the focused craft's motion holds back for the lazy sweep to group
    /// it: quick enough that its moving limb still reads as near-live. An un-grouped peer ignores the record and
    /// receives it as an ordinary focus override meanwhile.
    /// </summary>
    private const double GroupedFocusMotionSeconds = 0.2;

    /// <summary>
    /// Smallest number of motion records worth sharing a bundle with other owners. Below it a record
    /// rides its own ordinary packet: every record still travels together whatever the count, but a quiet tick with
    /// one or two moving records is not worth needing a bundle extension.
    /// </summary>
    private const int BundleMinimumRecords = 8;

    /// <summary>How long a refused motion diff counts as recent enough to trip the revoke alarm.</summary>
    private const double MotionRefusalRecentSeconds = 1;

    /// <summary>
    /// A vessel an owner claims (pad craft, anything mid reconciliation) is fed again after at most
    /// this long without a state round, so neither a long drought nor a queued rpc racing the claim can strand
    /// it: the facts travel once, and a recipient whose rpc is late without this would never see the vessel.
    /// </summary>
    private const double PendingHeldUntilSeconds = 5;

    /// <summary>
    /// Beyond this many metres from a viewpoint, a motion record to that peer rides at the reduced
    /// far rate of <see cref="FarMotionIntervalFactor"/>: framing changes, session-dependent feeding and
    /// rails arithmetic all act close by, and a genuine collision is never this far from
    /// what a spectator watches.
    /// </summary>
    internal const double FarMotionMetres = 20_000;

    /// <summary>The far rate: multiple of <see cref="MotionIntervalSeconds"/> between records of a mover far from its viewpoint.</summary>
    internal const double FarMotionIntervalFactor = 4;

    private MotionViewpoint? _motionViewpoint;

    /// <summary>Final at-rest states sent after a mover simulates stationary, so every peer settles exactly.</summary>
    private const int SettleRecords = 2;

    /// <summary>Rotates which peer's missing packet is prepared first, so no seat always pays the full-build cost.</summary>
    private uint _motionPublishRotation;

    internal const string BubbleRequest = "bubble_request";
    internal const string BubbleGrant = "bubble_grant";
    internal const string BubbleRefused = "bubble_refused";
    internal const string BubbleState = "bubble_state";
    internal const string BubbleHull = "bubble_hull";
    internal const string BubbleSync = "bubble_sync";
    internal const string BubbleSynced = "bubble_synced";
    internal const string BubbleEnded = "bubble_ended";
    /// <summary>
    /// Largest accepted bubble message, in UTF-16 characters: a hull at its caps (512,000 node x,y,z,a
    /// quadruples at full double precision inside a 32,000-array) plus the whole-bubble resync builds.
    /// Nothing else borrows this headroom: the transport cap stays 1 048 576; hull messages are host-minted and
    /// direction-validated with this same cap, and receivers accept them only from an
    /// accepted bubble grant.
    /// </summary>
    internal const int MaximumBubbleMessageChars = 8 * 1024 * 1024;

    /// <summary>Most antenna arrays per vessel accepted from a peer's hull report: far above any designed ship.</summary>
    internal const int MaximumHullArray = 32_000;

    /// <summary>
    /// Most antenna nodes per shared closing arrangement: well above any designed ship, low enough that
    /// the exact fixpoint matching stays cheap against the handful of arrangements a scene has.
    /// </summary>
    internal const int MaximumHullNodes = 512_000;

    /// <summary>Most vessels one report — or one peer's claim when vessel counts converge on a node — places warped.</summary>
    private const int MaximumBubbleVesselsPerMessage = 512;

    /// <summary>Hard cap on frozen fx one report may show, so a crafted report cannot litter the log.</summary>
    private const int MaximumBubbleFxPerReport = 16;

    /// <summary>Rounding slack on a bubble's time beside the natural one.</summary>
    private const double BubbleClockTolerance = 1e-6;

    /// <summary>Absolute sanity bound on a reported bubble time (the cap matches what state messages accept).</summary>
    private const double MaximumBubbleClockAdvance = 315_576_000;

    /// <summary>
    /// Times its real time any peer's reported clock may beside the group's: the warp ladder's
    /// ceiling, so ordinary warping never trips it while a forged time misses the radius.
    /// </summary>
    internal const double BubbleClockRateMargin = 2;

    /// <summary>Rounding margin on a clock compared beside the group's.</summary>
    internal const double BubbleClockSlackSeconds = 10;

    /// <summary>
    /// Quiet after any bubble end before the next joint clock move, seat or bubble: peers react on the next
    /// frame, and a viewer still inside the bubble the host times would stall on time its game already left —
    /// measured ~1.7 s after the other party has exited.
    /// </summary>
    private const double BubbleCooldownSeconds = 0.5;

    /// <summary>
    /// How late a peer's placement report may arrive after the bubble starts. Peers answer the request within
    /// milliseconds, so anything later is a system stalled for seconds — a frame time badly over the two-second
    /// clamp — and the host closes before the other party's game passes its own floor: the live clock,
    /// which has already moved for its warp, would be dragged back and forth by the host's stale samples.
    /// </summary>
    internal const double LateBubbleReportSeconds = 3.0;

    /// <summary>
    /// How close together two authorities' copies of a craft must have converged to read it as crash overlap once the host's verdict has held; the
    /// warp clamps leaving bubbles so remainders shrink below frame travel and an arena that overlaps when every copy was
    /// judged can separate in one warped frame — but rocks in a field and two idle players at the pad can be metres
    /// inside real contact range without crashing, so the tolerance is spent only after the sight has endured, when close copies are
    /// a collision everyone watched.
    /// </summary>
    internal const double SyncOverlapToleranceMetres = 0.05;

    /// <summary>
    /// Most rope presentation length a peer may report. Honest tethers top out at
    /// 50, retraction included; a larger or non-finite value is a forged attempt to
    /// inflate the host's snap cap and would carry through to derived handling on
    /// every peer, so it is clamped on receipt. Both wire request handlers share
    /// this one clamp.
    /// </summary>
    private const double MaximumReportedRopeMetres = 100_000;

    /// <summary>
    /// How often the rate indicator line is written out: 5 seconds real time, so a long session's log
    /// shows whether time ran short while it was open.
    /// </summary>
    internal const double RateLogSeconds = 5.0;

    /// <summary>How fast one player may send bug reports: one per gap.</summary>
    public const double BugReportGapSeconds = 10.0;

    private const double BugReportSampleSeconds = 90.0;

    private const int BugReportEventLines = 200;
    private const int BugReportLogLines = 150;

    /// <summary>Session generation of the ownership list and last request, so a superseded upload's answer cannot overwrite newer context.</summary>
    private int _ownersGeneration;

    /// <summary>How often shared scenery settings round trips check the current ownership of targeted vessels.</summary>
    public const double ColonySharingGapSeconds = 2.0;

    /// <summary>Silence after every asked round answers before the follow-on refuses the silent remainder.</summary>
    public const double ColonySharingSettleSeconds = 8.0;

    /// <summary>Whether the current round still owes the follow-on its silence window; a round opens
    /// it, and the tick silence check clears it the instant the owed reply lands.</summary>
    private bool _colonySharingRepliesOwed;

    private long _chatSeq;

    /// <summary>Oldest entries are dropped past this many, so a chatty group fits the overlay.</summary>
    public const int ServerLogCapacity = 300;

    /// <summary>Longer entries are cut at the source. The desktop and mobile overlays wrap at the panel width and show about 60 lines, so every byte past this on a long entry can never be seen while the whole log is re-encoded on every flush.</summary>
    public const int ServerLogLineMax = 400;

    /// <summary>
    /// The newest this many entries ride in the introduction, which every joiner receives: a chattery group
    /// otherwise spends five seconds of every join replaying lines nobody reads. The host's own overlay
    /// keeps the full <see cref="ServerLogCapacity"/>.
    /// </summary>
    public const int ServerLogBacklog = 100;

    /// <summary>Bursts flush at most this often: seven players joining together are one message, not seven.</summary>
    public const double ServerLogFlushSeconds = 0.5;

    /// <summary>
    /// No snapshot carries more than this many entries, so a burst the flush timer lands in the middle of still
    /// reads as the series it is.
    /// </summary>
    public const int ServerLogFlushMaxLines = 60;

    private long _logSeq;

    public const double RocketUploadGapSeconds = 2.0;
    public const double RocketReadGapSeconds = 1.0;
    public const double ControlRequestSeconds = 30.0;
    public const double ControlRequestCooldownSeconds = 3.0;
    public const double CraftLockGapSeconds = 1.0;

    /// <summary>Reusable narrowing buffer for <see cref="RekeyOwners"/>; one clone at a time uses it.</summary>
    [ThreadStatic]
    private static List<string> _rekeyScratch;

    /// <summary>Source of the "file" ProgramLog entries' ids.</summary>
    private long _tagClock;

    /// <summary>
    /// The most titles remembered across a session whose saves are defective: one entry per distinct defective
    /// title a save since named, so the cap sits far above any real save's title count (a full test
    /// snapshot names six hundred and nine missions and three hundred and twenty-five contracts) yet still bounds a
    /// streaming of shifting titles. Past it the watches warn that one was left out — later saves
    /// published repeated titles without telling anyone — and the warn-once keys they remember reset, so
    /// a defect that comes back is saved again at the cost of one overlay line: the overlay is the bounded
    /// part of this, and it says plainly what happened.
    /// </summary>
    private const int MaximumRememberedNames = 4096;

    private Func<string, bool> _presentRule;

    /// <summary>
    /// How often every peer's aboard craft is re-derived from the canonical
    /// graph.
    /// </summary>
    private const double CraftOwnersCheckSeconds = 1.0;

    /// <summary>
    /// A view's query for crafts it lost into someone else's system; the answers arrive on
    /// its story timeline, and the reply that opens is what turns the markers back on (a view that asks and
    /// hears nothing puts the hints back on its own timeout instead).
    /// </summary>
    internal const string CraftsElsewhereRequest = "crafts_elsewhere_request";

    /// <summary>
    /// The streamed answer; replaces the view's list wholesale, including an empty one.
    /// </summary>
    internal const string CraftsElsewhere = "crafts_elsewhere";
    internal const string FlyCraftElsewhere = "craft_elsewhere_fly";

    /// <summary>The per-frame answer's ceiling: the shared ownership list shows five and the rest is a count.</summary>
    internal const int MaximumCraftsElsewhere = 64;
    internal const string EnvironmentTransfer = "environment_transfer";

    private string _crossSystemRefusal;

    /// <summary>If set, a signed drive attempt with this exact reason returns after
    /// its destination apply so another worker can retry; replay then confirms one
    /// completed application. Production leaves it null.</summary>
    internal bool FailCrossSystemCommitForTest;

    /// <summary>
    /// 0.05 s is 20 records per second. At FarMotionIntervalFactor 4 a far mover gets one every 0.2
    /// s, which is 5 per second.
    /// </summary>
    public const double MotionIntervalSeconds = 0.05;
    /// <summary>
    /// 0.25 s is four clock updates per second.
    /// </summary>
    public const double ClockIntervalSeconds = 0.25;
    public const double RailsKeepaliveSeconds = 2.0;
    private const string HostPeerId = "host";
    private readonly GameSession _session;
    private string _pendingLaunchOwner;
    private string _hostKey;
    private bool _closed;
    private Action<string> _logSink;
    private Action<string> _logDispatch;
    private Func<Vessel, bool> _autoClearAllowed;
    public Action CoHostsChanged;
    public const int MaximumVesselNameLength = 60;
    private int _meteorOrdinal;
    private string _terrainRestoreBy;
    private string _terrainRestoreByName;
    public const double RenameGapSeconds = 2.0;
    public Action BansChanged;
    public const string MotionBundleCapability = "motionBundles";
    public const string KickedCode = "kicked";
    public const string BannedCode = "banned";
    /// <summary>
    /// 180 * 1024 is 184,320 bytes per chunk.
    /// </summary>
    public const int ModChunkBytes = 180 * 1024;
    public const double PeerGraceSeconds = 90;
    public const double PeerSilenceSeconds = 120;
    internal const int MaxPeersAwaitingHello = 16;
    internal const double HelloTimeoutSeconds = 15;
    /// <summary>
    /// 64 * 1024 is 65,536 chars.
    /// </summary>
    internal const int MaxCharsBeforeHello = 64 * 1024;
    internal const int MaxMessagesPerPeerPerTick = 1024;
    /// <summary>
    /// 1,048,576 chars, the same figure as LargeMessageChars.
    /// </summary>
    internal const int MaxCharsPerPeerPerTick = 1024 * 1024;
    /// <summary>
    /// 16,777,216 chars of burst against 4,194,304 per second is four seconds' worth of the steady
    /// rate.
    /// </summary>
    internal const double InputAllowanceBurstChars = 16 * 1024 * 1024;
    internal const double InputAllowanceCharsPerSecond = 4 * 1024 * 1024;
    internal const int LargeMessageChars = 1024 * 1024;
    private const double DroppedUnreadableLogSeconds = 30;
    private double _latestNow;
    public const double TimelineGapSeconds = 1.0;
    internal const double ClockListRefreshSeconds = 2.0;
    internal const double LinkKeepaliveSeconds = 10.0;
    private bool _handlingRouted;
    private const int ColonyOwnersRecheckTicks = 120;
    public const double RttSmoothing = 0.2;
    internal Action<Peer, JsonObject> MessageProbe;
    private HostArtIndex _artIndex;
    /// <summary>
    /// 64L * 1024 * 1024 is 67,108,864 bytes.
    /// </summary>
    internal const long MaximumIndexedArtBytes = 64L * 1024 * 1024;
    private const int ArtLookupCostBytes = 64 * 1024;
    private const double SyncedWhileAwayForgetSeconds = 3600;
    private const int MaximumQueuedForJoiner = 512;
    internal const string ByeClosedReason = "closed";
    internal const double CloseFlushSeconds = 1.0;
    private const int EvaBuildersPruneAt = 64;
    private const int EvaDraftMaximumOperations = 64;
    private const long EvaDraftMaxDecodedBytesPerMessage = 32L * 1024 * 1024;
    internal const int MaximumFlagPictureUploads = 64;
    private const int MaximumForwardPacketsPerPeer = 4;
    internal const double DroppedCommandNoticeSeconds = 10;
    internal const int MaximumJoinCheckpointWorkers = 2;
    private int _joinCheckpointWorkers;
    internal const double JoinCheckpointWaitLimitSeconds = 2.0;
    internal const string IdentityRejectCode = "identity";
    internal const string AnonymousKeyPrefix = "anon-";
    public Action IdentityKeysChanged;
    internal const double JoinSummaryWaitSeconds = 15;
    internal const double JoinProgressLogSeconds = 5;
    private const int JoinRttSamples = 32;
    internal const string BubbleJourneySync = "bubble_journey_sync";
    internal const string JourneyWorldMessage = "journey_world";
    internal const string JourneyStateMessage = "journey_state";
    internal const string JourneyInput = "journey_input";
    internal const string JourneyResync = "journey_resync";
    internal const string JourneyRideLeave = "journey_ride_leave";
    internal const string JourneyReturnField = "journeyReturn";
    internal const int MaximumJourneys = 64;
    internal const double JourneyStateIntervalSeconds = 0.25;
    internal const double JourneyWorldRefreshSeconds = 30;
    private const int MaximumJourneyActionsPerMessage = 64;
    internal const string JourneysCapability = "journeys";
    internal const string HostingElsewhereCode = "hosting_elsewhere";
    private string _hostKeyIdentity;
    /// <summary>
    /// 1280 * 1024 is 1,310,720 bytes.
    /// </summary>
    internal const int LaunchCheckpointHeadroomBytes = 1280 * 1024;
    private long _launchSerial;
    internal const double LaunchMeasurementReuseSeconds = 45;
    internal const double LaunchMeasurementBurst = 5;
    internal const double LaunchMeasurementsPerSecond = 2;
    internal const int RememberedLaunchDesigns = 8;
    internal const long LaunchDesignMaxDecodedBytes = 16L * 1024 * 1024;
    internal const int MaximumLaunchPreparations = 4;
    private int _padSurfacesPrepared;
    internal const double StarterPoseToleranceMetres = 1.0;
    internal const double StarterAngleToleranceRadians = 0.02;
    private const double StarterFuelToleranceKg = 1e-6;
    private const double PadClutterSweepSeconds = 1.0;
    private const double ColonyPadReachMetres = 200;
    private string _hostingPlayerKey;
    internal const double PlayerPositionsInterval = 1.0;
    private bool _playerPositionsPublished;

    public const double SpinCycleRadiansPerSecond = 6;

    /// <summary>The point group confirmation gives before the screen clears.</summary>
    public const double StrikeWarningSeconds = 5;

    /// <summary>
    /// Canonical mission book and contract marketplace on this host. The desktop
    /// client mirrors this server book's accept, expire, and completion transitions
    /// through the signed session side channel, so normal contract completion is
    /// vessel/body state recorded here rather than client self-report. A non-empty
    /// grandfathered save may still mirror legacy claims until the host observes
    /// canonical career state.
    /// </summary>
    private ProgramState _canonicalProgram;

    /// <summary>The canonical books' proof, paired exactly with <see cref="_canonicalProgram"/>. A peer
    /// earns its missions' details back only from this proof, and earns the books only from the whole pair.</summary>
    private IReadOnlyDictionary<string, MissionState> _canonicalProgramProof;

    /// <summary>The revision and reference time of the completion snapshot the host last published, used unchanged until a proven revision says otherwise.</summary>
    private ProgramPublicationStamp _publishedProgramStamp;

    /// <summary>The currently proven canonical revision that has been reflected in <see cref="_publishedProgramStamp"/>.</summary>
    private ulong _programPublicationRevision;

    internal Action<JsonObject> ProgramActionReplyProbe;

    private const double ProgramLogIntervalSeconds = 0.25;
    private double _nextProgramLogs;
    /// <summary>
    /// Stops a damaged authority configuration from growing unbounded if
    /// restart fails again immediately; three attempts over a minute still
    /// survives the expected disk-queue transition while bounding the damage.
    /// </summary>
    private const int MaximumAuthorityRecoveryAttempts = 3;
    private const double AuthorityRecoveryDelaySeconds = 0.25;
    private const double AuthorityRecoveryWindowSeconds = 60;
    private double _restartTimeOffset;
    private GarleZa.Net.Authority.EncounterContentContext _restartContent;
    private (int Systems, double Radius, int Seed) _restartContentInputs;

    internal const string Spectate = "spectate";
    internal const string SpectateState = "spectate_state";
    /// <summary>Optional field naming the spectated system when a vessel state arrives for one a client has not loaded: holding the
    /// frame keeps the bodies and the aim on one timeline while the joint warp eases the clock to the remote's.</summary>
    internal const string WatchHomeField = "watchHome";
    internal const string WatchingField = "watching";

    /// <summary>A player's wish to follow a live panorama target in another system.</summary>
    internal const string SpectateCapability = "spectateAcross";

    /// <summary>
    /// Upper bound on the replay frame the host holds back to drain a terrain archive: a slow clocked read
    /// (mobile) stretches the hold so the drain stays exact rather than crossing the gap in an oversized frame.
    /// </summary>
    public const double MaximumOwedSeconds = 1.0;

    /// <summary>The media-poll thin path's threshold when the peer's clock isn't live (effectively just hidden/minimized).</summary>
    public const double DefaultCatchUpMilliseconds = 8.0;

    /// <summary>A peer that hasn't acted off its hint for this long while its timeline has nothing to show is deemed stalled.</summary>
    private const double LocalStallSeconds = 1.0;

    /// <summary>How long a handler's own "move my clock" claim holds the hint before the timeout reclaims it — long enough to cross the timer's resync delay and the RTT's return leg on a typical host link, and long enough to cover grouped loads the physics pause counter can't see directly.</summary>
    private const double SkipResyncSeconds = 2.0;

    /// <summary>How long one pre-emptive-skip announcement holds its story clock's hint.</summary>
    private const double AnnouncedSkipSeconds = 3.0;

    /// <summary>
    /// Upper bound on how much wall time a session step may spend draining a viewpoint's
    /// archive before the remainder slips to a later frame (a rate-bump jump can
    /// backlog thousands of ticks at once). The budget is charged only for ticks that touched
    /// terrain — crashed-site work — so an ordinary spectate viewpoint never hits it; a store slower
    /// than the replay rate still finishes, just across several frames.
    /// </summary>
    private const double MaximumFrameShareSeconds = 0.1;

    internal const string ViewReport = "view_report";
    /// <summary>
    /// How far a peer's timeline may sit past a side's deliveries with those deliveries already
    /// answered: the sideroom an idle review states — a panning view's still image, a paused timeline —
    /// needs to crown without a report, and nothing more. The one system that replays while the host's
    /// runs leads by its own rate and bodies lock: any second that waits is the remote's, told
    /// so that a broken pipeline cannot stretch the crown past what this allows.
    /// </summary>
    internal const double ViewReportQuietSeconds = 10.0;

    /// <summary>
    /// Exposes the live dictionary, so later takes and returns show through this view.
    /// </summary>
    internal IReadOnlyDictionary<string, DormantStellarSystem> AuthorityArchives => _authorityArchives;

    /// <summary>
    /// Moves every dormant system out of the world into the authority's own archive set. All
    /// entries are checked before anything moves, so a throw leaves both the world and the held set
    /// unchanged.
    /// </summary>
    private void TakeAuthorityArchives(WorldState world) {
        // Rejected cases: a key that disagrees with its archive's SystemId, the world's current
        // loaded system, or a system already held.
        foreach (var (systemId, archive) in world.Galaxy.DormantSystems) {
            if (systemId != archive.SystemId || systemId == world.Galaxy.CurrentSystemId || _authorityArchives.ContainsKey(systemId)) {
                throw new InvalidOperationException("A loaded system cannot also be a dormant authority archive.");
            }
        }
        foreach (var (systemId, archive) in world.Galaxy.DormantSystems) {
            _authorityArchives.Add(systemId, archive);
        }
        // Removal runs only after enumeration of DormantSystems has finished, so that collection
        // is never changed mid-enumeration.
        foreach (string systemId in _authorityArchives.Keys) {
            world.Galaxy.TakeDormant(systemId);
        }
    }

    /// <summary>
    /// Inverse of TakeAuthorityArchives. Every held archive goes back to the world and the held set
    /// is left empty.
    /// </summary>
    private void ReturnAuthorityArchives(WorldState world) {
        foreach (DormantStellarSystem archive in _authorityArchives.Values) {
            world.Galaxy.StoreDormant(archive);
        }
        _authorityArchives.Clear();
    }

    /// <summary>
    /// Linear scan over every vessel of every held archive. With no archives held it is always
    /// false.
    /// </summary>
    private bool ArchivedVesselExists(string vesselId) {
        foreach (DormantStellarSystem archive in _authorityArchives.Values) {
            foreach (var vessel in archive.Vessels) {
                if (vessel.Id == vesselId) {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// NaN until the scheduler exists, and NaN compares false against every number.
    /// </summary>
    internal double AuthorityNetworkTime => _authorityScheduler?.NetworkTime ?? double.NaN;

    private Guid NewId() {
        if (_ids == null) {
            return Guid.NewGuid();
        }
        // With a seeded generator, ids repeat for the same seed. The 16 bytes are drawn on the
        // stack with no heap allocation.
        Span<byte> bytes = stackalloc byte[16];
        _ids.NextBytes(bytes);
        return new Guid(bytes);
    }

    internal GarleZa.Core.Sim.WorkBudgetClock WorkClock {
        get => _workClock;
        set {
            // Null is refused. Before the scheduler exists only the field is set, and
            // EnableAuthority hands it to the scheduler it builds.
            _workClock = value ?? throw new ArgumentNullException(nameof(value));
            if (_authorityScheduler != null) {
                _authorityScheduler.Clock = value;
            }
        }
    }

    /// <summary>
    /// Reads 0 until the simulator exists.
    /// </summary>
    public ulong AuthorityTick => _encounter?.Tick ?? 0UL;

    internal long AuthorityMotionFramesSent { get; private set; }
    internal long AuthorityMotionPublications { get; private set; }
    internal long AuthorityRailsMotionFramesSent { get; private set; }
    internal long AuthorityRailsMotionPublications { get; private set; }

    internal int AuthorityDomainCount => _authorityDomains.Count;

    internal double AuthorityTimeOf(string peerId) => AuthorityWorldForPeer(peerId).SimTime;

    internal WorldState AuthorityWorldOf(string peerId) => AuthorityWorldForPeer(peerId);

    internal string DebugPilot(string peerId) {
        if (!_authorityPilots.TryGetValue(peerId, out PilotAuthorityBinding binding)) {
            return "no pilot";
        }
        return $"pilot vessel={binding.Pilot.VesselId} control={binding.Pilot.HasControl} last={binding.Pilot.LastActionResult}";
    }

    internal PilotInputAddress? DebugBindingAddress(string peerId) {
        if (!_authorityPilots.TryGetValue(peerId, out PilotAuthorityBinding binding)) {
            return null;
        }
        return binding.Address;
    }

    internal ulong AuthorityDomainOf(string peerId) => AuthorityDomainForPeer(peerId);

    internal string BelievedSystemOf(string peerId) => AuthorityWorldForPeer(peerId).Galaxy.CurrentSystemId;

    internal string OwnershipKeyOf(string peerId) => PlayerKey(peerId);

    /// <summary>
    /// An unknown peer reads (0, 0), the same as a peer with no samples yet.
    /// </summary>
    internal (long Late, long Samples) DebugInputArrival(string peerId) {
        foreach (Peer peer in _peers) {
            if (peer.Id == peerId) {
                return (peer.InputArrival.Late, peer.InputArrival.Samples);
            }
        }
        return (0, 0);
    }

    public string AuthorityDomainStatus => _authorityDomain?.Status.ToString();

    public string AuthorityDomainFailure => _authorityDomain?.Failure?.Message;

    internal long AuthorityCheckpointEncodes { get; private set; }
    internal long AuthorityRouteResumes { get; private set; }
    /// <summary>
    /// Accumulates across every enable of this host.
    /// </summary>
    public int ReleasedStrandedHolds { get; private set; }

    /// <summary>
    /// The stranded holds are released before the simulator is built from the session's sim, so the
    /// authoritative timeline never starts with one.
    /// </summary>
    private void EnableAuthority() {
        ReleasedStrandedHolds += GrabberResolver.ReleaseStrandedHolds(_session.World);
        _encounter = new EncounterSimulator(_session.Sim);
        // A supplied spawn session makes spawned ids repeat between runs. Otherwise each enable
        // draws a fresh one. Spawn ids start at 1.
        Guid spawnSession = _spawnSession ?? Guid.NewGuid();
        _session.World.SpawnIds = new EncounterSpawnIds(spawnSession, 1UL);
        // Only the N-body model gets a canonical body history. Under any other model
        // _authorityBodies stays null and is passed as null to the domain and the root runtime.
        if (_session.World.GravityModel == GravityModel.NBody) {
            _authorityBodyHistory = new CanonicalBodyHistory(_encounter.State.SolarSystem, _encounter.State.Bodies, 1UL, 64, 32, 8L * 1024 * 1024);
            _authorityBodyCursor = _authorityBodyHistory.CreateCursor(1UL);
            // The baseline window starts and ends at the current evaluation time, so it covers
            // exactly the instant the timeline starts from.
            var baselineRequest = new CanonicalBodyWindowRequest(_authorityBodyHistory, _authorityBodyCursor, _encounter.State.EvalTime, _encounter.State.EvalTime);
            CanonicalBodyAdvance advance;
            // Pumped synchronously until it leaves Pending, so enabling blocks until the body
            // baseline exists. A finished request with no result throws instead of starting
            // without one.
            do {
                advance = baselineRequest.Pump(8, 1000.0, null);
            } while (advance.Status == CanonicalBodyAdvanceStatus.Pending);
            _authorityBodies = new EncounterBodyTimeline(_encounter, _authorityBodyHistory, _authorityBodyCursor, baselineRequest.Result ?? throw new InvalidOperationException("Canonical body baseline is unavailable."));
        }
        // The journal and the terrain timeline share the same 120 and 8L * 1024 * 1024 (8,388,608
        // bytes) settings.
        _authorityTerrainJournal = new CanonicalTerrainJournal(_encounter.State.SolarSystem, 120, 8L * 1024 * 1024, 32, 0UL);
        TerrainDomainWriter terrainWriter = _authorityTerrainJournal.CreateWriter(1UL, 1UL);
        _authorityTerrain = new EncounterTerrainTimeline(_encounter, _authorityTerrainJournal, terrainWriter, _authorityTerrainJournal.CaptureBaseline(), 120, 8L * 1024 * 1024);
        // Domain 1 and epoch 1 here are the root address that checkpoints and packet routes name.
        _authority = new EncounterAuthority(_encounter, 1UL, 1UL, _authorityTerrain);
        _authorityDomain = new EncounterDomain(_encounter, _authority, 0.0, _authorityBodies, null);
        _authorityScheduler = new EncounterScheduler(0.0, 32, 4096, 33, spawnSession, 1UL, _workClock);
        _authorityScheduler.Add(_authorityDomain);
        // The root runtime is registered both as a domain and as the runtime for the current
        // system. Per-peer lookups can reach it by either.
        _rootAuthorityRuntime = new AuthorityDomainRuntime(_encounter, _authority, _authorityDomain, _authorityTerrain, _authorityBodies, _authorityBodyCursor, true, PrepareAuthorityStep, _authorityTerrainJournal, _authorityBodyHistory, MayControl, JoinRefusedByLock, CraftOwnersOf);
        _authorityDomains.Add(_rootAuthorityRuntime);
        _authoritySystems.Add(_encounter.State.Galaxy.CurrentSystemId, _rootAuthorityRuntime);
        // Taken from NewId, so a seeded host gets a repeatable session id. Guid.Empty is what
        // marks authority as not yet enabled. The environment revision starts at 1.
        _authoritySessionId = NewId();
        _authorityEnvironmentRevision = 1UL;
    }

    /// <summary>
    /// Throws unless EnableAuthority has run. Every joiner starts on the link route at packet
    /// generation 1, the same generation StartAuthorityCheckpoint attaches with.
    /// </summary>
    private void PrepareAuthorityCheckpoint(Peer peer, JsonObject welcome) {
        if (_authority == null || _authoritySessionId == Guid.Empty) {
            throw new InvalidOperationException("Authority session is unavailable.");
        }
        peer.JoinedPacketPeer = new JoinedLinkPacketPeer(peer.Link, 64);
        peer.PacketRouteKind = "link";
        AuthorityDomainRuntime runtime = AuthorityRuntimeForPeer(peer.Id);
        peer.DeliveredSystemId = runtime.Encounter.State.Galaxy.CurrentSystemId;
        // The welcome repeats the checkpoint address field by field, so the joiner can match the
        // checkpoint that later arrives against it.
        peer.CheckpointAddress = new EncounterCheckpointAddress(_authoritySessionId, runtime.Authority.Domain, runtime.Authority.Epoch, _authorityEnvironmentRevision);
        welcome["packetSession"] = _authoritySessionId.ToString("N");
        welcome["checkpointDomain"] = runtime.Authority.Domain;
        welcome["checkpointEpoch"] = runtime.Authority.Epoch;
        welcome["checkpointEnvironment"] = _authorityEnvironmentRevision;
        welcome["packetGeneration"] = 1;
    }

    /// <summary>
    /// Runs at most once per join. Any existing transfer or session, a joined peer, a missing link
    /// route or an invalid address makes it a no-op.
    /// </summary>
    private void StartAuthorityCheckpoint(Peer peer) {
        if (peer.Joined || peer.CheckpointTransfer != null || peer.PacketSession != null || peer.JoinedPacketPeer == null || !peer.CheckpointAddress.IsValid) {
            return;
        }
        // Encoding moves off the loop only when a worker hook exists and fewer than
        // MaximumJoinCheckpointWorkers (2) encodes are running. The third concurrent joiner
        // encodes inline.
        StartAuthorityRoute(peer, peer.JoinedPacketPeer, 1u, false, false, JoinCheckpointWork != null && JoinCheckpointsEncoding() < MaximumJoinCheckpointWorkers);
    }

    internal static string CheckpointTooLargeReason =>
        Loc.Wire("The shared world is too large to send to you right now. The host's log names what grew too large.");

    private void StartAuthorityRoute(Peer peer, IPacketPeer route, uint generation, bool native, bool sameCheckpoint = false, bool encodeOffLoop = false) {
        // For a peer that is already joined, a route that is not open, or whose generation is not
        // newer than the attached one, must not replace it. Otherwise a late or reordered route
        // setup would roll the peer back to an older link.
        if (peer.Joined && peer.PacketSession is { } current
            && (route.State != PacketPeerState.Open || generation <= current.Generation)) {
            Log?.Invoke("Packet route for " + peer.Id + " could not start: " + (route.State != PacketPeerState.Open ? "it closed before it was attached" : "a newer route is attached"));
            // The peer's own joined link route is still held by the peer, so only a foreign route
            // is disposed here.
            if (!ReferenceEquals(route, peer.JoinedPacketPeer)) {
                route.Dispose();
            }
            return;
        }
        try {
            // A resume sends only a marker naming the session and the current structure revision,
            // not a world. It needs a joined peer that already has a packet session, a replica
            // marked resumable, a message queue that can resume, and fewer than
            // MaximumResumeAttempts (2) earlier resumes. Once two resumes have been spent, the
            // next route gets a full checkpoint. This method never resets the count.
            bool resume = peer.Joined && peer.PacketSession != null && peer.ReplicaResumable && peer.PacketMessages.CanResume && peer.ResumeAttempts < MaximumResumeAttempts;
            CheckpointPayload payload = resume
                ? new CheckpointPayload(RouteResumeMarker.Write(_authoritySessionId, _authorityStructureRevision))
                : sameCheckpoint && peer.PendingStructure != null && !peer.RouteResuming ? peer.RouteCheckpoint : null;
            // The structure queue follows the payload it sits against. A resume keeps none. A
            // freshly captured checkpoint starts an empty queue, so only changes made after this
            // capture are queued. A reused checkpoint keeps its existing queue, because those
            // entries were built relative to that same payload.
            List<JsonObject> pendingStructure = resume ? null : payload == null ? new List<JsonObject>() : peer.PendingStructure;
            RouteCheckpointJob offLoopJob = null;
            if (payload == null) {
                RouteCheckpointJob job = CaptureRouteCheckpoint(peer, encodeOffLoop);
                // A detached job has not run yet, so the payload stays null. CheckpointTransfer is
                // then left null below until the off-loop encode produces the bytes.
                if (job.Detached) {
                    offLoopJob = job;
                } else {
                    job.Run();
                    payload = job.TakePayload();
                    AuthorityCheckpointEncodes++;
                }
            }
            // A resume marker carries no world, so it claims no structure revision. A full
            // checkpoint carries the revision recorded when it was captured.
            var checkpoint = new GarleZa.Net.Transport.RouteCheckpoint(NewId(), 0UL, 0UL, resume ? 0UL : peer.RouteCheckpointStructure);
            // An existing session is reused across routes, so the generation rises on one session
            // instead of restarting. A new session is only created for the first route.
            PacketSession session = peer.PacketSession ?? new PacketSession(_authoritySessionId, true, 128, 64);
            // Only one transfer per peer may be in flight. The old one is disposed before its
            // replacement is assigned.
            peer.CheckpointTransfer?.Dispose();
            if (resume) {
                peer.PacketMessages.ResumeRoute();
                peer.ResumeAttempts++;
                AuthorityRouteResumes++;
            } else {
                peer.PacketMessages.ResetRoute();
                peer.ReplicaResumable = false;
            }
            peer.RouteResuming = resume;
            // RouteWorldsSent counts every full world sent. RouteLostWorlds counts only those sent
            // while RouteLostAt records a loss. Resumes are counted separately in
            // AuthorityRouteResumes.
            if (!resume) {
                peer.RouteWorldsSent++;
                if (!double.IsNaN(peer.RouteLostAt)) {
                    peer.RouteLostWorlds++;
                }
            }
            // Per-route delivery state is cleared, so nothing published on the previous route is
            // treated as already delivered on this one. This includes the motion refusal alarm,
            // whose NaN means "no recent refusal".
            peer.AuthorityStates.Reset();
            peer.MotionRefusedSince = double.NaN;
            peer.AuthorityMotionPublished.Clear();
            peer.GroupReplication.Reset();
            session.Attach(route, generation, Now, checkpoint);
            // Install silence is allowed only while the peer is still joining. A joined peer's
            // route gets no such allowance.
            session.AllowsInstallSilence = !peer.Joined;
            peer.PacketGeneration = generation;
            peer.PacketRouteNative = native;
            peer.PacketSession = session;
            // With a payload the transfer starts now. Without one it starts once the off-loop
            // encode finishes.
            peer.CheckpointTransfer = payload == null ? null : GarleZa.Net.Transport.CheckpointTransfer.Send(session, checkpoint, payload, Now);
            if (peer.HasRtt) {
                peer.CheckpointTransfer?.SeedRoundTrip(peer.RttSeconds);
            }
            peer.PendingStructure = pendingStructure;
            peer.RouteCheckpoint = payload;
            peer.RouteStartedAt = Now;
            peer.RoutePlayed = false;
            peer.RelayRetryAt = double.NaN;
            // The off-loop encode starts only after every route field on the peer has been
            // assigned, and it receives the same session and checkpoint just attached.
            if (offLoopJob != null) {
                EncodeJoinCheckpointOffLoop(peer, offLoopJob, session, checkpoint);
            }
        } catch (Exception error) {
            // Any failure, including capture or inline encoding, ends in rejecting the unsent
            // checkpoint rather than leaving the peer half attached.
            RejectUnsentCheckpoint(peer, error);
        }
    }

    /// <summary>
    /// The system and address are re-read here because the peer's runtime or its epoch may have
    /// changed since the welcome was prepared.
    /// </summary>
    private RouteCheckpointJob CaptureRouteCheckpoint(Peer peer, bool detached) {
        AuthorityDomainRuntime runtime = AuthorityRuntimeForPeer(peer.Id);
        peer.DeliveredSystemId = runtime.Encounter.State.Galaxy.CurrentSystemId;
        peer.CheckpointAddress = new EncounterCheckpointAddress(_authoritySessionId, runtime.Authority.Domain, runtime.Authority.Epoch, _authorityEnvironmentRevision);
        RouteCheckpointJob job = CaptureRouteCheckpointJob(runtime, peer.CheckpointAddress, detached);
        // The structure revision and item signature are recorded at capture, so later changes are
        // measured against this exact snapshot.
        peer.RouteCheckpointStructure = _authorityStructureRevision;
        peer.RouteItemsSignature = VesselWire.WorldItemsSignature(runtime.Encounter.State);
        // Art state is reset so art delivery is judged against the new checkpoint, not what the
        // old route carried.
        peer.Art.Reset();
        return job;
    }
}
