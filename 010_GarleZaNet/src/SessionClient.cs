using System.Buffers;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using GarleZa.Core.Colony;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;
using GarleZa.Persistence;

namespace GarleZa.Net;

// The host keeps the world and the rules, exactly as before, and becomes a
// client of its own server, registered like any other player. So a host and
// every player is the same pilot handled the same way, and nobody is the seat
// the engine is allowed to be. DO NOT add an `if (host)` branch.
//
// `Ready` is the trigger, and nothing else: the session parks there until the
// host game's in-world state has been captured (`HostStartFlow.HasCaptured`,
// after `Bridge.Present` built the views), which means from a running game,
// menu or loading screen, and never the profile or mod pickers. So whatever
// the host loaded, the seat takes it over and resumes it, and whatever it
// presented, the seat still exists afterwards. It has two doors, because it
// has two ways to host: a hosted title's Scene-Host path announces `Ready` at
// the barrier, and a world loaded from a game directory lets the same
// background probe find that capture once it exists. `Bridge` loads the seat's
// identity, writes its default rules and talent offers, and constructs
// `UdpServerSession`.
//
// After that the session is a `ClientSession` addressed to its own server. The
// local game is fed exactly as `LiveLocalSession` fed it: it applies its own
// actions in order, rather than having a directive forced onto it through a
// hook run as it is constructed, which is what the retired `SessionBootstrap`
// did.
public sealed partial class SessionClient {
    private SessionRtcRouteSetup? _rtcRouteSetup;
    private ulong _authorityStructureRevision;
    private GarleZa.Net.Transport.JoinedLinkPacketPeer? _joinedPacketPeer;
    private GarleZa.Net.Transport.PacketSession? _packetSession;
    private GarleZa.Net.Transport.CheckpointTransfer? _checkpointTransfer;
    /// <summary>
    /// Seconds from the start of the install to its completion, read only for the join log line.
    /// </summary>
    private double _checkpointInstallSeconds;
    // The content decision made while the checkpoint's gameplay state was read.
    // A refused width can still carry readable material, historical conditions,
    // or a later state tick, so the public mismatch flag is not enough.
    private GarleZa.Net.Authority.EncounterContentContext? _checkpointContent;
    private GarleZa.Net.Authority.EncounterCheckpointAddress _checkpointAddress;
    private JsonObject? _checkpointWelcome;
    private Savegame? _checkpointSave;
    // Exact current book beyond packet index 511. Kept as an explicit nullable
    // field rather than reconstructed by the old `== null` side effect.
    private EncounterSimulator? _authorityEncounter;
    private bool _hasInstalledAuthorityBaseline;
    /// <summary>
    /// While set, progress lines are suppressed and the next installed, playable checkpoint commits
    /// the route rather than completing a join.
    /// </summary>
    private bool _routeMigration;
    // The path that will be committed when the replacement checkpoint installs.
    // Updating `_packetRouteNative` during probing would make the older route set look
    // current and log a relay-to-native transition even though play had not moved.
    private bool _routeMigrationNative;
    // True once `_packetSession` has a committed path whose old authority is
    // gone. Keep it separate from `_rtcRouteSetup`.
    // User intent and a set that is still probing do not imply play on that
    // path, while a relay set can become current again after an explicit RTC
    // probe failure.
    private bool _packetRouteNative;
    /// <summary>
    /// Keeps a route outage to a single log line until a route commits again.
    /// </summary>
    private bool _routeFailureLogged;
    // Between the recorded host states. Stamps may regress because it has to
    // follow movement prediction, slew-limited display time, the authority
    // receiver and the server's clock-action phase, including a suspension
    // backwards.
    // The anchor the stamps were taken on must be checked separately:
    // `WorldGeneration` resets across a load and process restart, so the
    // current generation alone cannot prove this tick is from the current
    // domain.
    private ulong _authorityStateTick;
    // Applied in the retained structure, not accepted from the directive packet.
    private ulong _authorityStateCompletedCommand;
    private ulong _authorityDomainId;
    // Deliberately sparse. The admitted physical peer and route are the join-ready
    // predicate; command, helpers, displays, audit and per-seat motion follow on
    // their own readiness and acknowledgement paths.
    // The test and loopback controls intentionally seed very small checkpoints.
    // Keep those transfers on the original 250 ms cadence and reserve this for
    // real install-scale handoffs; `Pump` makes the first crossing immediate.
    internal const double CheckpointProgressIntervalSeconds = 0.5;
    // Filled only when this join's `welcome` carried `report: true`. At most
    // one attempt is in flight, so there is nothing to confuse it with; it
    // travels in the next ordinary message, which `DrainOnMainThread` already
    // brackets with the install frame's clock barrier.
    private JsonObject? _pendingJoinTiming;
    private SessionPilotInput? _authorityInput;
    private string _authorityVessel;
    // Why did the pilot last touch a stage? Everything else on a pilot was
    // already fenced behind the teleport, and this is the one thing they can
    // change while they are held there: skipping the rest of the ascent is a
    // control, with the same physical meaning as rolling or light-speed, not a
    // micro-adjustment. Held here, against the world it was made during, so a
    // straggler from the climb cannot land in the teleport's grace and undo the
    // load-shed the teleport was threatening the craft with. Host's
    // `lastStageEdit`.
    //
    // The value is the completed command that was current when the press was
    // accepted, not a time-derived overload tick. Held fire and a lower clock
    // can put several edits on one server tick, and a remote client has no
    // per-vessel predicted stage count to reconstruct the losses from.
    private (SessionPilotInput Pilot, ulong Command)? _lastStageEdit;

    // The last controller command completed by this rendered vessel. Every
    // held ignition, shutdown, or manual lifetime action remains a timestamped
    // edit.
    private ulong? _motionCompletedCommand;
    // The received authority clock to which the rendered vessel is being held
    // while a slower clock is waiting for more real server environment.
    // Mirroring wall time, or one one-frame catch-up tick, on the display would
    // let motion and the world disagree about the same packet
    // with opposite positions when that packet was delayed by the larger clock.
    // Host's authorityTick.
    private ulong _authorityTick;
    // Helps reject an old controller command at the stream that just changed.
    private ulong _lastAuthorityInputTick;
    // Applied in the admitted structure. A separately received integer would
    // let a delayed activity-only directive overwrite an earlier context edit
    // with the same number.
    private ulong _authorityActivitySequence;
    private ulong _authorityContextSequence;
    private string _authorityReportedActive;
    private bool _authorityReportedBuilding;
    private ulong _authorityReportedFocus;
    // Cues are high-water state rather than replayed clips: allocations are
    // counts, a clip appears only when it goes up, and same-keyed material
    // reconciliation owns the rest.
    private const double RemoteCanopyStepSeconds = 0.1;

    // A test that spans one authorised teleport against the real transports
    // registers here: the boundary is the address rebuild inside
    // `RefreshAuthorityStructure`, and seeing the tick return there directly
    // is what a "loop waited" timeout could only report as a hang.
    internal Action? TickProbe;

    // Toggles foldout visibility; reconnect lifecycle is `CanReconnect`.
    private const double ReconnectingNoticeSeconds = 2;

    private bool _inAuthorityTick;
    // Longest physical delay plus the two-tick lower bound of spare authority receipt.
    private const int InputLeadMarginTicks = 2;
    // Identifies the exact constructed command so echo trimming.
    private SessionPilotInput? _inputLeadSource;
    private long _inputLeadReports;

    // The IFlightAutomation last handed to Bridge.ShowAutomation, compared by
    // reference each tick so a program detached by its own return, by fuel,
    // or by probe loss stops being shown and its clear reaches the host.
    // Null while none is showing.
    private IFlightAutomation? _shownAutomation;

    // The client's own copy of its program's log. The machines clear their
    // vessel's log the moment it starts (PackProgram installs over whatever
    // was there), which for a remote client is a report message that never
    // arrived; and a vessel nobody is holding while its program runs never
    // lets FlightProgram.Log empty at all, because Vessel.NoteProgramLog
    // returns early on the first instruction that produced nothing. So the
    // trigger is the sighting itself, not an observed empty-to-filled
    // transition, and the entries are copied into the client's own list:
    // the runner's is the client's own and gets cleared again the instant
    // the teleport settles. The name belongs with them: the copy is
    // labelled by what the program printed as, so a send that fails keeps
    // the right header for the next attempt.
    private string? _hostProgramLogVessel;
    private List<FlightProgramRunner.LogEntry>? _hostProgramLog;

    // The page's routed action posts re-enter this class at depths the
    // caller does not expect (a chat message that is really a command is
    // offered back to HandleNative, which sends, which can block reading the
    // host), so only the outermost call posts. Host's `_handlingRouted`.
    private bool _handlingRouted;

    // Host's `BubbleAnswerSeconds`, one second longer than a healthy answer
    // can take so the two ends never time out at the same instant.
    public const double BubbleAnswerSeconds = 5.0;

    // How close the host's spawn probe has to be to this session's own for
    // the landings to be ours. A second's worth of untouched warp shifts a
    // spawn by plenty, and no spawn is ever exactly where another's probe is
    // (every answer has been checked: the host's probes come to about 120
    // metres a second). So nothing is compared with an epsilon that would
    // have to be fudged every time the floating origin gets rebased.
    private const double BubbleSettleSeconds = 1.0;
    // Host's `BubbleHullRefreshSeconds`: how long a declined peer waits before
    // it may ask again. Within the ordinary observed-body refresh cadence, so the
    // passenger catches the first body change without turning every moon into
    // another bubble enlargement request.
    private const double BubbleHullRefreshSeconds = 5.0;
    // Host's BubbleWarpReportSeconds: ownership is declined or forced within about
    // one second, so 10 Hz bounds the route cost without asking for motion below
    // display notice.
    private const double BubbleWarpReportSeconds = 0.1;
    // Host's MaximumBubbleReportVessels, applied before any rider state crosses the barrier.
    private const int MaximumBubbleReportVessels = 48;
    // Host's MaximumBubbleSyncAttempts, bounding peer-root replay across transfer floors.
    private const int MaximumBubbleSyncAttempts = 3;

    // A request and the host's answer to it are tied together by a number, so
    // a late answer to an earlier question cannot open a gap ("no" arriving
    // two seconds after a fresh "yes" would otherwise close a bubble that was
    // granted and is still open).
    private ulong _bubbleRequestSequence;
    private bool _bubbleRequestSent;
    private double _bubbleRequestedAt;
    private int _bubbleWantedIndex;

    // The host's warp clock at the answer's settled frame, with the same reply
    // sequence. Replaying the spawn mutations would put this seat and its own
    // riders back in by id; the answer gives the host's actual state instead.
    private ulong _bubbleClock;
    private ulong _bubbleStateSequence;
    private ulong _bubbleSyncSequence;
    private int _bubbleSyncAttempts;
    // Once a hull refresh overwrites settled state the seat itself requested,
    // future syncs need the host's applied-sequence endpoint too: transfer
    // `19 -> 20` and later answer `21` must not look contiguous from `19`.
    private bool _bubbleGrantAbandoned;
    private double _bubbleSyncAt;
    private double _bubbleSyncTime;

    // The host's answer to a sync, held until the next settle runs, because
    // the spawn ids it carries are read from the bubble's simulator and that
    // simulator used to be this very session's own while the answer was
    // belated. Feeding them in from the network thread put their advances on
    // top of the local catch-up, which is what made a seat 2.4 kilometres off
    // on the planet the host was riding.
    private EncounterSpawnIds _serverSpawnIds;
    private double _serverClockTime;

    // True while riding the host's bubble: nothing of this seat's own exists,
    // and everything it renders is a copy of a grant from the host.
    private bool _riding;

    // When this seat last refreshed its hull with observed bodies it was
    // declined the right to enlarge, as opposed to total refusals from a
    // frame taken before, say, shields had ended the encounters that stopped
    // it just after. One second apart, because declines come from frames the
    // host may have taken before its own side of a change (shields after the
    // last destruction, say) reached it, so asking again later is the right
    // shape rather than a special case for the bodies that notice last;
    // giving it a floor of its own would only have waited longer for them.
    // Host's bubbleRefreshAt, plus bubbleSyncAt in the same reset.
    private double _bubbleRefreshAt;

    // The host admits a frame time-group by group, and the floor is only
    // known once every member has arrived: findings made mid-frame wait for
    // the rest rather than being judged against vessels the host's own enter
    // and leave steps have not settled yet. An unjudgeable frame seats
    // nothing, so a seat asks again at its next frame rather than at the
    // earliest respawn instant the rule will recommend. Five milliseconds is
    // tight enough that a refresh costs at most one of them, and loose
    // enough to swallow the spread of sub-boundaries within one door's arc,
    // over which no enterer reaches the floor.
    // How close a parent's position or speed has to be to the floor for the
    // seat to re-check it. The hull admission's campaign measured that every
    // moving craft it ever refused is within 0.056 m/s of the floor in both
    // axes, and every one admitted is a metre or more clear: at 0.1 the
    // margin is 36 m and 1.8 m/s, so no rule that passes the host's floor
    // can fall under it, and a true round trip: a bound every member of which
    // is anchored and still rebases.
    // Host's `groupFloorToleranceSeconds`.
    private const double GroupFloorToleranceSeconds = 0.05;

    // The bubble's generated-craft prefix, from its own answer. Every root the
    // riding seat adopts lands under it and under no other; the prefix is what
    // tells this seat's own ids apart from the guests', asked of the host
    // rather than done on a guess.
    private string? _bubbleSpawnPrefix;
    private bool _bubbleRequestByProgram;
    // Host's `_programWarpRefusalShown`.
    private string? _programWarpRefusalShown;

    // Host's MaximumBubbleFrameSeconds (two frames at 30 Hz).
    private const double MaximumBubbleFrameSeconds = 2.0 / 30.0;

    // Only when the bodies move more than the same answer gets asked again:
    // the recheck is what answers the width the host is willing to vouch for,
    // and asking the same question back on a one-metre wobble would be a
    // second round trip for nothing, while the same vessel position at a new
    // timestamp still deserves a fresh frame of motion.
    // Host's ConicSameMetres / ConicSameRadians, one bound per vessel because
    // the graph keeps each separately conditioned too: two other bodies'
    // trims cannot stand in for the one whose width is wanted.
    private const double ConicSameMetres = 0.25;
    private const double ConicSameRadians = 0.005;

    // The vessel this seat follows along its own line while the host skips
    // through rest at a focus nobody holds. Host's `_riddenDomain`.
    private ulong _riddenDomain;

    // True once side input was granted to make this vessel's frozen world go.
    // That input keeps the predicted host warp ticking while a rendered
    // observer only takes sideways value corrections until input is released.
    private bool _followingRidden;
    // Host's `_riddenOffset`.
    private double _riddenOffset;
    // How a granted hand-back settles: over two real seconds, half way there
    // after one, against a fixed horizon. Host's ridden* constants.
    internal const double RiddenClockEaseSeconds = 2.0;
    internal const double RiddenHoldSeconds = 1.0;
    private const double RiddenClockSettledSeconds = 0.001;

    // Correlates a report sent by Ctrl+F9 with the host's `feedback_ack`
    // reply. A plain counter, never reused within a session.
    private int _bugReportRequest;
    private Action<string, string>? _bugReportDone;

    // Host's `_lastHostChatLine`: compared together so a line the page showed
    // once is not shown again when it is re-read after a reconnect.
    private (string Sender, string Text, string Timestamp)? _lastHostChatLine;

    // Host's `_nextRocketRequest`.
    private int _nextRocketRequest;

    // RTC route setup and packet path selection.
    private GarleZa.Net.Transport.IPacketPeer? _nativeRoute;
    private bool _nativeRouteTurn;
    private const double CandidateRecheckSeconds = 5;

    // The latest declaration of what a participant is the vessel of, and how
    // far into the bubble its world actually is, from ShellFacts.Compute: the
    // host's shell replicated as a set of rules (see ClientShellRules.cs).
    // Host's presentRule / joinRule / riderRule / commOwnersRule. Null until
    // the host's first rules update arrives; the census keeps wearing its
    // default palette meanwhile.
    private Func<string, bool>? _presentRule;
    private Func<Vessel, Vessel, bool>? _joinRule;
    private Func<Vessel, EncounterPilot, bool>? _riderRule;
    private Func<Vessel, IReadOnlyList<string>>? _commOwnersRule;
    private bool _announcedCoHost;
    private BatchingLink _link;
    internal Action<JsonObject, int>? DebugMessageReceived;
    private readonly Func<string, Vessel?> _resolveAnchor;
    // Only the fallback builder mismatch keeps the blueprint for a mission
    // synthesis retry. Authority request results own the ordinary colony request.
    private GridBlueprint? _pendingLaunchBlueprint;
    private ColonyPad? _pendingLaunchColonyPad;
    private double _rttSeconds;
    private bool _hasRtt;

    // Host's `const double pingIntervalSeconds = 1.0`.
    public const double PingIntervalSeconds = 1.0;

    // The host's save, as it was when welcomed. Everything this client
    // simulates is prepared from it rather than started from nothing: the
    // predictor, the observer fallback and a fresh war. Everything but the
    // vessels is the host's, because that is the running game rather than a
    // reconstruction of it.
    private Savegame? _template;

    // Host's `_launchRequestOrdinal`.
    private int _launchRequestOrdinal;

    // Host `_pending` / `_awaitingCraft` / `_confirmedLaunch`: the launch in
    // flight and the outcome of each, for the page to show. One request at a
    // time, and the answer to it is matched by id, because a 99-second stall
    // arrived later and adopting the craft it carried would have dropped the
    // pilot's question at `IsAlive` and traded in the one wearing it.
    private string? _pendingLaunchRequestId;
    private string? _launchAwaitingCraftId;
    private (string VesselId, ulong Focus)? _confirmedLaunchFocus;

    // Distinguishes two messages sent in the same real-clock instant.
    private int _requestOrdinal;

    // Host's `lastHostClockReal`: the host clock's last valid report, kept
    // for the clock extrapolation between plausibility-validated messages on
    // the network thread.
    private double _lastHostClockReal;

    // The join's hello, held between `ApplyJoin` and `WorldRebuild`.
    private JsonObject? _pendingWelcome;

    // Host's `pendingSave`: a fetched or inline world held between its
    // validation and `deferred_world_build` committing it.
    private Savegame? _pendingSave;

    // The mod a content-addressed directive is retrieving, and what has
    // arrived of it so far. At most one is in flight, both set and read on
    // the network thread, so no lock is needed. Host's `_downloading` /
    // `_downloadBuffer` / `_downloadNextChunk`.
    private WorldModReference? _downloading;
    private MemoryStream? _downloadBuffer;
    private int _downloadNextChunk;

    // The host's game-authored rules, exactly as they arrived, and the
    // wallet, talent offer, and negotiated-offer fields of the last capture the
    // transport forwarded. The rules define draw order, so they wait for the
    // next sync boundary; profile fields are independent seat data.
    // Host's `_pendingRules` / `_lastRules`.
    private JsonObject? _pendingRules;
    private JsonObject? _lastRules;

    // Host's `_lastHostMessageReal`: when this seat last heard anything at
    // all from its host. An hour earns the word `WaitActive` says, so what a
    // seat sat frozen that long on can be named as what it is.
    private double _lastHostMessageReal;
    public const double HostSilenceSeconds = 120.0;
    private const double LocalStallSeconds = 1.0;

    // Where the time this seat waits between asking to join and flying went:
    // the host's reported segments and this seat's own. Started with the
    // attempt, filled with each stage when it is entered, and shown on the
    // loading screen once the host has confirmed the join.
    private JoinTimeline? _joinTimeline;

    // Host's `CLOCK-SNAP` repeat interval: a wider same-sign offset step may
    // show every 10 s rather than on every 0.25 s observation.
    // the clock to jump where it does has never resolved which error was being
    // seen: it catches a programme warp advancing the host's clock by whole
    // seconds (between host clock reports, the clock is dead reckoning, and a
    // big quantum of it means the host really did jump, which must not be
    // chewed at 0.25 seconds per second for a minute) and delay that has built
    // up past two report intervals, the RTT coming down rather than the clock
    // going wrong, while leaving a backwards jump, and any forwards jump
    // smaller than that, to case 3's 2-second slew. Host's `ClockSnapSeconds`.
    private const double ClockSnapSeconds = 0.25;
    private const double ClockBackwardSnapSeconds = 2.0;
    private int _recentRttNext;
    private int _recentRttCount;
    private double _rttJitter;
    private const double MaximumJitterMarginSeconds = 0.1;
    private const double ClockSlewFraction = 0.1;
    private double _clockSlew;
    private bool _holdingForSkip;
    private const double MaximumHeldSkipSeconds = 2.0;
    private const double MaximumFrameStepSeconds = 0.25;
    // Host MaximumFrameClockSeconds: rendered display time may not be compared
    // by a directly logged future clock edit or vessel answer this far away.
    private const double MaximumFrameClockSeconds = 5.0;
    private double _frameClockDue;
    private bool _clockSynchronized;
    // How many times the main thread recycles the last context a drain may
    // have installed and asks again, without another network pump. Host's
    // `maximumDrainRounds`.
    private const int MaximumLinkDrainRounds = 8;
    // Host's `ReconnectWindowSeconds`: how long a seat sits frozen before it
    // gives up and says its session ended. Enough for a reboot and be back.
    public const double ReconnectWindowSeconds = 120.0;
    // Host's one-second retry, backing off to ten once it has not come up.
    public const double FirstRetrySeconds = 1.0;
    public const double MaxRetrySeconds = 10.0;

    // An in-flight dial for a fresh connection, started on the thread that
    // owns the session (the open blocks and the authenticator's first read
    // surely does, which the main thread must not). Null when none is in
    // flight. Host's `reconnectAttempt`.
    private Task<IPeerLink>? _reconnectAttempt;

    // Earliest real time the next attempt may start. Host's `nextAttemptReal`.
    private double _nextAttemptReal;
    // Host's `HostAwayNoticeDelaySeconds`.
    internal const double HostAwayNoticeDelaySeconds = 2;

    // When the link was first declared dead, for the notice's grace. Host's
    // `_hostAwaySince`, and its `_hostAwayAnnounced`.
    private double _hostAwaySince;
    private bool _hostAwayAnnounced;

    // Set when a teleport's entry hit a missing body and the answer was a
    // fresh world: the same `welcome` carries the world the bodies left it,
    // so the scene is reloaded for it but this seat is not new. Host's
    // `_resyncing`.
    private bool _resyncing;
    // Host's `_worldClosedWhileAway`.
    private bool _worldClosedWhileAway;
    // Host's `_rejoining`.
    private bool _rejoining;

    // Ordinals a vessel holder keys the ownership attempt it is settling by,
    // so a denial for an earlier request cannot release the one it asked after.
    // Host's `_vesselOperationOrdinal`.
    private int _vesselOperationOrdinal;

    // Stamps the clock sentence once per join: the host states the rates at
    // rebuild and every later welcome omits them because they do not change
    // mid-session (the join screen fixes the mode). Host's `_clockRatesStamped`.
    private bool _clockRatesStamped;

    internal const int MaximumLaunchRequestChars = 3932160;
    internal const string ViewedSystemKey = "viewing";
    internal Action<JsonObject>? HandleProbe;
    private WelcomeBuild _welcomeBuild;
    private double _serverClockSkips;
    private bool _clockSkipPending;
    private const double LinkStallSeconds = 1;
    private const double StalledFrameSeconds = 0.5;
    private const double StallSettleSeconds = 2;
    private const double StaleClockSeconds = 0.2;
    private const double StaleClockWindowSeconds = 3;
    private const int MaximumAwaitingArt = 512;
    private const double ArtRequestRepeatSeconds = 2;
    private const double MaximumArtRequestRepeatSeconds = 30;
    private const double ArtRetryCheckSeconds = 0.5;
    private const double DepartedMotionSeconds = 2;
    private const int MaximumDepartedMotions = 16;
    private (Vessel Craft, double At)? _departedFocus;
    private string? _lostActiveId;
    private HashSet<string>? _lostParts;
    private string? _lostBodyId;
    private Vec2D _lostPosition;
    private string? _lostStandInId;
    private const double LostCraftSurroundingsMetres = 2000;
    private const int MaximumUnrestoredHulls = 16;
    private EnvironmentRefresh? _environmentRefresh;
    private EnvironmentRefresh? _installedEnvironmentRefresh;
    private Task? _warmingSystem;
    private string? _warmingSystemId;
    internal const double ViewReportIntervalSeconds = 10;
    private const string EvaDraftRequestType = "eva_draft";
    private const string EvaDraftResultType = "eva_draft_result";
    private int _evaDraftRequestOrdinal;
    private string? _evaDraftPending;
    private Action<string>? _evaDraftDone;
    private double _evaDraftSentAt;
    private const double EvaDraftAnswerSeconds = 30;
    private const double EvaDraftExpirySeconds = 120;
    private Action<string>? _evaDraftLateDone;
    public const double HeldMotionSeconds = 3;
    public const int HeldMotionPerCraft = 32;
    public const int HeldMotionCrafts = 64;
    private const ulong NoCompletedStamp = ulong.MaxValue;
    internal const double JoinProgressIntervalSeconds = 1;
    internal const double MaximumInstallSeconds = 300;
    private JoinDecode? _joinDecode;
    private (ReadOnlyMemory<byte>, EncounterStateCheckpoint)? _decodedCheckpoint;
    private string? _joinInstallFailure;
    private WorldState? _journeySourceWorld;
    private Simulator? _journeySourceSim;
    private bool _hostJourneys;
    private ulong _journeyClock;
    private ulong _journeyShape;
    private bool _journeyRider;
    private bool _journeyWatching;
    private string? _journeyOwnerName;
    private bool _journeyRequested;
    private bool _journeyRequestSent;
    private double _journeyRetryAfter;
    private int _journeyWarpIndex;
    private ulong _journeyAwaitingClock;
    private ulong _journeyInputSequence;
    private (double, double, double, double, double, double, double, int) _journeyAxesSent;
    private byte[]? _journeyNavigationSent;
    private ulong _journeyNavigationSequence;
    private (string, string, TransferResource)? _journeyTransferSent;
    private Func<PilotAction, bool>? _collectJourneyAction;
    private bool _journeySyncRequested;
    private bool _journeySuspendRequested;
    private bool _journeyResumeExpected;
    private JourneyDestination? _journeyDestination;
    internal const double JourneyInputHeartbeatSeconds = 0.5;
    internal const double JourneySyncGiveUpSeconds = 120;
    internal const double JourneyResumeWaitSeconds = 30;
    private InterstellarTarget? _pendingJourneyTarget;
    private ulong _suspendedDiscardRequestedClock;
    private Guid _programSession;
    private ulong _programRevision;
    private ulong _programActionSequence;

    // Host's `UsesRtcInputs`: whether pilot input has a packet-session route,
    // separate from the transport that carries the ongoing state stream.
    public bool UsesRtcInputs => _packetRouteNative && (_packetSession?.CanPlay ?? false);

    // The host route's half of the pair below: every finite intent the
    // session charged to a packet session.
    public long RtcInputPacketsSent { get; private set; }

    // Updates behind this client's applied structure
    // on the message once the gap exposes the receiver's content barrier. A
    // count names how many the message could not apply, without inventing the
    // vessel of a structure nobody built here.
    public long StateFramesRejected { get; private set; }

    // The COUNT over the bracket. A count is what the edit rate is priced
    // against below, and it must not name what the count is exercised with.
    public long PacketInputPacketsSent { get; private set; }

    // Control motion messages admitted by this session's routed authority
    // receiver. Zero on a relay-only join is the signal that no mixed continuity
    // stream was kept for this generation.
    public long RtcMotionMessagesReceived { get; private set; }
    // Directly IPv4 + UDP, not the sliced set.
    public long PacketMotionMessagesReceived { get; private set; }
    // Whole game messages reassembled from one packet-session path. Relay
    // duplicate catch-up and RTC control ride the same library, but the old
    // relay-only machine was retained only as a sequence compatibility source
    // and never scheduled game input while this route owned it.
    public long PacketMessagesReceived {
        get {
            return _packetMessages.CompletedReceived;
        }
    }

    public long InvalidPacketMessages {
        get {
            return _packetMessages.InvalidReceived;
        }
    }

    // Host's `RouteRestoringSeconds`: how long this joined seat has gone
    // without using a packet route after holding one. The process shell reads
    // it to cover frozen bodies; the relay checkpoint keeps play correct while
    // direct routing restores.
    public double RouteRestoringSeconds {
        // `Math.Max` keeps the figure at zero if the real clock reads earlier than the recorded
        // loss.
        get {
            // A lost route reports only after the join is complete. Zero is
            // the ordinary direct-play case.
            if (State != Phase.Joined || double.IsNaN(_routeLostSince)) {
                return 0;
            }
            return Math.Max(0, RealTime() - _routeLostSince);
        }
    }
    internal bool PacketRouteCanPlay => _packetSession?.CanPlay ?? false;

    // Called when the packet route fails while joined. Records the moment so
    // `RouteRestoringSeconds` counts the downtime.
    private void NoteRouteLost() {
        // Only the first failure of an outage is stamped. Repeated failures do not restart the
        // count, and the commit path resets it to NaN.
        if (double.IsNaN(_routeLostSince)) {
            _routeLostSince = RealTime();
        }
    }

    // Decides whether a differing width is answered with a fresh world. Off by
    // default: the ordinary answer is to refuse the join outright and return to
    // the menu with `ContentMismatchReason`. The native client's advanced join
    // option sets it (before `OpenJoin`) so the host
    // admits this seat despite the difference; it still never simulates from
    // that world.
    public bool AcceptContentDifferences {
        // The flag lives on the group replication receiver, where the content decision is read.
        get => _groupReplication.AcceptContentDifferences;
        set => _groupReplication.AcceptContentDifferences = value;
    }

    // Why the host refused the join. Both causes repeat on every admission
    // refusal, so the page names them before a confused click.
    public static string ContentMismatchReason =>
        Loc.T("Your game's parts, planets or missions are not the same as the host's, so the two of you cannot be kept in sync. Install the same game version as the host. If you are testing your own build and the difference is small, turn on \"Join even if my game differs\" on the join screen and try again; some parts may then behave differently for you.");
    public static string UnreadableWorldReason =>
        Loc.T("Your game could not read the host's world. It usually means a different game version or a part your game does not have. Update to the host's version and try again.");

    // The carry and content receivers this seat's rebuild assembles beside
    // its save, exposed for the debug menu's station overlay to read.
    internal GroupReplicationReceiver DebugGroupReplication => _groupReplication;

    // What the local presentation layer says about (host's `State` phases):
    // off, interim, building, ready / rebasing, unsupported(reason),
    // overload, bypassed(reason), inactive(reason).
    internal string DebugPrediction => _localPresentation.DebugState;
    internal Action<string>? PredictionDebug {
        get => _localPresentation.DebugSink;
        set => _localPresentation.DebugSink = value;
    }
    internal bool DebugPresents(string vesselId) => _localPresentation.Presents(vesselId);
    internal PilotInputAddress? DebugHeldBinding => _authorityInput?.Inputs.Address;

    internal void DebugDropLink() => _link.Close();

    /// <summary>
    /// The commands are revoked before the binding is dropped, so nothing is left holding the
    /// revoked input.
    /// </summary>
    internal void DebugForgetBinding() {
        _authorityInput?.Commands.Revoke();
        _authorityInput = null;
        _authorityVessel = null;
    }
    internal int DebugPredictedCount => _localPresentation.PredictedVesselCount;

    // One predicted participant's current comms answer, which is what
    // decides whether its controls may be presented yet: the authoritative
    // answer rides controller frames that sampled motion never sends.
    internal CommFailSafe PredictedCommFailSafe(string vesselId) {
        // A vessel the presentation layer does not predict answers `CommFailSafe.None`.
        Vessel? vessel = _localPresentation.PredictedVessel(vesselId);
        return vessel == null ? CommFailSafe.None : CommNetwork.LastLinkOf(vessel).FailSafe;
    }
    internal WorldState DebugPredictionPathWorld => _localPresentation.CommPathWorld;
    internal int DebugPredictionRebuilds => _localPresentation.RebuildCount;
    internal long DebugPredictionSteps => _localPresentation.StepCount;
    internal int DebugPredictionSuspensions => _localPresentation.SuspensionCount;
    internal int DebugPredictionFaults => _localPresentation.FaultCount;

    // What a held press is stamped with right now, for tests comparing it
    // against the host's clock. Not a member the game asks anything of.
    internal ulong DebugInputStampTick => AuthorityInputTick(RealTime());
    internal long DebugPredictionCutFrames => _localPresentation.BudgetCutFrames;
    internal bool DebugPredictionSuspended => _localPresentation.Suspended;

    // The test's hook: replacing the presentation layer's work clock is how a
    // test trips the realtime safety cut without spending a real second
    // stepping.
    internal Func<double> DebugPredictionWorkClock {
        // Assigning null restores the real clock.
        set => _localPresentation.WorkClock = value ?? new Func<double>(() => RealTime());
    }

    private void BeginAuthorityCheckpoint(JsonObject welcome, Savegame save) {
        // Any failing field rejects the join before anything is changed. The packet session must
        // be a 32-digit "N" Guid other than Guid.Empty, the three checkpoint counters must read,
        // and the packet generation must be exactly 1, the generation the new session is attached
        // with below.
        if (Session == null ||
            !Guid.TryParseExact(NetProtocol.Str(welcome, "packetSession"), "N", out Guid packetSession) ||
            packetSession == Guid.Empty ||
            !SessionHost.ReadAuthorityCounter(welcome, "checkpointDomain", out ulong domain) ||
            !SessionHost.ReadAuthorityCounter(welcome, "checkpointEpoch", out ulong epoch) ||
            !SessionHost.ReadAuthorityCounter(welcome, "checkpointEnvironment", out ulong environment) ||
            NetProtocol.Int(welcome, "packetGeneration", 0) != 1) {
            Reject(Loc.T("The host did not provide a valid physical-world checkpoint address."));
            return;
        }

        // Anything thrown while preparing, including an incomplete address, ends in `Reject` with
        // its message rather than leaving a half-built checkpoint in place.
        try {
            // Stamped together, so the resume expectation always has the real time it was read at.
            _journeyResumeExpected = NetProtocol.Bool(welcome, "journeyRecoveryPending");
            _journeyResumeExpectedAt = RealTime();
            // On a journey the welcome is copied before `system` and `active` are overwritten,
            // because the original is kept unchanged as `_checkpointWelcome`. If the catalog does
            // not know the save's system, no destination is prepared.
            if (IsJourney) {
                // This is address authority: from now on every glance for this
                // system comes from the host's pool, and the clear below is the
                // bridge that keeps this opening frame exact until the binding
                // arrives. Box and single session need no change. (Host's
                // WorldModel.EnsurePrivateInterstellarAuthority, join-side.)
                Session.World.PrivateInterstellarAuthority = false;
                JsonObject admittedWorld = (JsonObject)welcome.DeepClone();
                admittedWorld["system"] = save.CurrentStarSystemId;
                admittedWorld["active"] = NetProtocol.OptStr(welcome, "pilotActive");
                _journeyDestination =
                    GalacticCatalog.Default.TryById(save.CurrentStarSystemId) is { } homeBody
                        ? new JourneyDestination(
                            PrepareSharedSystemWorld(homeBody),
                            admittedWorld)
                        : null;
            } else if (_resyncing && !OutOfSync &&
                       !string.Equals(save.CurrentStarSystemId,
                            Session.World.Galaxy.CurrentSystemId, StringComparison.Ordinal) &&
                       GalacticCatalog.Default.TryById(save.CurrentStarSystemId) is { } reboundBody) {
                // Current store semantics: each observer owns its derived
                // shared logistics foundation and recovery memory. A failed prepared
                // boundary is always discarded by its builder; it never installs a
                // fallback manager over this admitted authority state. A box or
                // single-player peer may observe a declared different current system
                // ([Game] StarSystemId).
                JsonObject admittedWorld = (JsonObject)welcome.DeepClone();
                admittedWorld["system"] = save.CurrentStarSystemId;
                admittedWorld["active"] = NetProtocol.OptStr(welcome, "pilotActive");
                _journeyDestination = new JourneyDestination(
                    PrepareSharedSystemWorld(reboundBody),
                    admittedWorld);
            }

            // Drops any earlier checkpoint before building the new one, so at most one address,
            // transfer and packet session exist at a time.
            DisposeAuthorityCheckpoint();
            _checkpointAddress = new EncounterCheckpointAddress(
                packetSession, domain, epoch, environment);
            if (!_checkpointAddress.IsValid) {
                throw new InvalidOperationException("Checkpoint address is incomplete.");
            }
            // The content context is created before any bytes arrive, so the mismatch decision
            // recorded while decoding is still readable when an install fails.
            _checkpointContent = new EncounterContentContext(
                CheckpointDecodeSim, AcceptContentDifferences);
            _checkpointWelcome = welcome;
            _checkpointSave = save;
            // The packet session rides the joined link first and is attached as generation 1 to
            // match the welcome's `packetGeneration` check above. A native route can only replace
            // it later through a route migration.
            _joinedPacketPeer = new JoinedLinkPacketPeer(_link, HeldMotionCrafts);
            _packetSession = new PacketSession(packetSession, false, 128, HeldMotionCrafts);
            _packetSession.Attach(_joinedPacketPeer, 1, RealTime());
            _checkpointTransfer = CheckpointTransfer.Receive(
                _packetSession, RealTime(), 67108864);

            // `ready` goes out only after the receiver exists, so the host's first checkpoint
            // packets in answer always find a transfer to land in.
            JsonObject ready = NetProtocol.Message("authority_checkpoint_ready");
            ready["session"] = packetSession.ToString("N");
            if (_joinTimeline is { } timeline) {
                double now = RealTime();
                // Time spent still in the building stage is closed out as build work before the
                // checkpoint stage opens. For example, 1.25 s in the stage records 1250 ms.
                if (timeline.Current == JoinTimeline.Stage.Building) {
                    // The author just stopped working on it, which is what a
                    // teleport answer pushing the build off the main thread
                    // is: this stretch was build work.
                    timeline.BuildMilliseconds =
                        timeline.SecondsInStage(now) * 1000;
                }
                timeline.Enter(JoinTimeline.Stage.Checkpoint, now);
                ready["timing"] = timeline.Encode(now, null);
            }

            _link.Send(ready.ToJsonString());
            JoinStatus = JoinProgressText.Synchronizing;
            // Negative infinity lets the first progress check pass the interval test at once.
            // `(-1, -1)` never equals a real percent and kilobyte pair, so the first moved byte is
            // always shown.
            _checkpointProgressShownAt = double.NegativeInfinity;
            _joinCheckpointAt = RealTime();
            _checkpointProgressShown = (-1, -1);
        } catch (Exception exception) {
            Reject(Loc.F<string>("The physical world could not be prepared: {0}", exception.Message));
        }
    }

    /// <summary>
    /// Does nothing until `BeginAuthorityCheckpoint` has created a packet session. Each pass pumps,
    /// installs at most one step, routes packets and then settles the outcome.
    /// </summary>
    private void PumpAuthorityCheckpoint() {
        if (_packetSession == null) {
            return;
        }

        var installWaiting = false;
        try {
            if (_checkpointTransfer is { } transfer) {
                transfer.Pump(RealTime());
                ShowCheckpointProgress(transfer);
                // Taken before the install step, so when no earlier start was recorded the
                // duration still covers the whole pass that finished it.
                var installStarted = RealTime();
                // Read before installing so that a change from not installed to installed within
                // this pass can be told apart from one that happened earlier.
                var installed = transfer.Installed;
                // Nothing to install over a world that is still warming.
                JoinInstallStep install = transfer.Complete &&
                    !transfer.Installed && !DestinationStillWarming()
                    ? AdvanceCheckpointInstall(transfer)
                    : JoinInstallStep.None;
                // On failure the reason is chosen in order: an install that never finished, then a
                // content mismatch, then the transfer's own reason, and finally the generic
                // unreadable-world text.
                if (install == JoinInstallStep.Failed) {
                    if (CheckpointDecodeSim is { } decodeSim) {
                        Log?.Invoke("Refused checkpoint; local content: " +
                            EncounterContentContext.Describe(decodeSim));
                    }

                    // Never finished the install work (runaway guard),
                    // distinct from world mismatch and admission refusal.
                    string failure = _joinInstallFailure
                        ?? (_checkpointContent is { MismatchSeen: true }
                            ? ContentMismatchReason
                            : transfer.FailureReason ?? UnreadableWorldReason);
                    Reject(failure);
                    return;
                }

                // True only on the pass where the install completed, so the duration and the final
                // progress line are recorded exactly once.
                if (!installed && transfer.Installed) {
                    // Measured when it actually finished, not when this pass
                    // returned around its next pump wait.
                    _checkpointInstallSeconds = double.IsFinite(_joinInstallStartedAt)
                        ? RealTime() - _joinInstallStartedAt
                        : RealTime() - installStarted;
                    _joinInstallStartedAt = double.NaN;
                    ShowCheckpointProgress(transfer);
                }

                SendJoinProgress(transfer, force: false);
                installWaiting = install == JoinInstallStep.Waiting;
            } else {
                _packetSession.Pump(RealTime());
            }

            // Installation does not discard address mixing. A control datagram
            // using the checkpoint's address can prove the path before the
            // bulk has finished arriving hundreds of milliseconds later; it
            // remains harmless if the checkpoint closes first.
            if (!installWaiting) {
                PumpAuthorityRoute();
            }
        } catch (Exception exception) {
            Reject(Loc.F<string>("The physical world synchronization failed: {0}", exception.Message));
            return;
        }

        FinishAuthorityPump();
    }

    /// <summary>
    /// Group replication runs only once joined and with no checkpoint in flight, so it stays paused
    /// during a route migration. Acknowledgements are flushed last so they cover everything drained
    /// in this pass.
    /// </summary>
    private void PumpAuthorityRoute() {
        _packetMessages.Pump(_packetSession);
        DrainAuthorityPackets();
        if (State == Phase.Joined && _checkpointTransfer == null && _packetSession != null) {
            _groupReplication.Pump(_packetSession, RealTime());
        }

        FlushAuthorityStateAcks();
    }

    private void FinishAuthorityPump() {
        // A session failure takes precedence over a transfer failure when both are reported.
        if ((_packetSession?.FailureReason ?? _checkpointTransfer?.FailureReason) is { } packetFailure) {
            // While joined with the relay link still open, a lost packet route is not fatal. The
            // outage is logged once, timed by `NoteRouteLost`, and play waits for the route to
            // recover.
            if (State == Phase.Joined && _link.IsOpen) {
                // Logged once per outage. The flag is cleared only when a replacement route
                // commits or a fresh join completes.
                if (!_routeFailureLogged) {
                    Log?.Invoke(FormattableString.Invariant(
                        $"Packet route unavailable; waiting for relay recovery: {packetFailure} (route delay {(_packetSession?.RouteDelaySeconds ?? 0) * 1000:0} ms, link round trip {RttSeconds * 1000:0} ms, link queue {_link.QueuedSendCharacters} chars)"));
                }

                _routeFailureLogged = true;
                NoteRouteLost();
                return;
            }

            // With the link also gone, a seat that may reconnect starts a reconnect. Otherwise the
            // join ends with the packet failure as its reason.
            if (CanReconnect) {
                BeginReconnect(
                    Loc.F<string>("Connection to the host was lost while its route was down ({0}); reconnecting.",
                        packetFailure));
                return;
            }

            Reject(packetFailure);
            return;
        }

        // A migration commits only when its replacement checkpoint is installed and the session
        // can play. Only here does `_packetRouteNative` take the probed path, so a set that is
        // still probing never looks current.
        if (State == Phase.Joined && _routeMigration) {
            if ((_checkpointTransfer?.Installed ?? false) &&
                (_packetSession?.CanPlay ?? false)) {
                // The replacement route's checkpoint installed: commit the
                // path it was probing.
                _checkpointTransfer!.Dispose();
                _checkpointTransfer = null;
                _checkpointContent = null;
                _routeMigration = false;
                _packetRouteNative = _routeMigrationNative;
                _routeFailureLogged = false;
                JoinStatus = Loc.T("Joined");
                _authorityInput?.RefreshRoute();
                // Negative infinity makes the next pilot input go out at once on the newly
                // committed route rather than after an interval.
                _lastAuthorityInputSent = double.NegativeInfinity;
                SendStructureAcknowledgement();
                Log?.Invoke(_packetRouteNative ? "Packet route: WebRTC." : "Packet route: joined relay fallback.");
                // The outage time is logged and reset only if a loss was recorded. A migration
                // without a prior failure logs just the new path.
                if (!double.IsNaN(_routeLostSince)) {
                    Log?.Invoke(FormattableString.Invariant(
                        $"Packet route restored {RealTime() - _routeLostSince:0.0} s after it was lost (link round trip {RttSeconds * 1000:0} ms)."));
                    _routeLostSince = double.NaN;
                }
                return;
            }
        }

        // The first join completes only from `JoinRequested`, with the checkpoint installed, a
        // playable session and the welcome still held. Any missing piece waits for a later pump.
        if (State != Phase.Connecting || _checkpointTransfer?.Installed != true ||
            _packetSession?.CanPlay != true || _checkpointWelcome == null) {
            return;
        }

        JsonObject welcome = _checkpointWelcome;
        // See BeginAuthorityCheckpoint / CheckpointTransfer.Attach: for the log, not routing.
        string viaHint = DescribeCheckpointReceived(_checkpointTransfer);
        _checkpointTransfer.Dispose();
        _checkpointTransfer = null;

        // A fresh join always starts on the joined relay path, not native, with no migration, no
        // outage and no RTC setup. `ConfigurePacketRoute` then sets up routing from the welcome.
        _checkpointContent = null;
        _checkpointWelcome = null;
        _checkpointSave = null;
        _routeMigration = false;
        _routeMigrationNative = false;
        _packetRouteNative = false;
        _routeFailureLogged = false;
        _routeLostSince = double.NaN;
        _rtcRouteSetup?.Dispose();
        _rtcRouteSetup = null;
        // `Joined` is set before `AnnounceRejoined` and `ConfigurePacketRoute`, so both see the
        // completed state. `_resyncing` is cleared only after the announcement has read it.
        State = Phase.Joined;
        // A teleport's entry hit a missing body and the host rebuilt from the
        // world back to the menu. This client was not new: what changed is the
        // world under it, which the checkpoint carried in full.
        if (_resyncing) {
            AnnounceRejoined();
        }

        _resyncing = false;
        _reconnectSince = double.NaN;
        ReconnectStatus = null;
        ConfigurePacketRoute(welcome);
        JoinStatus = Loc.T("Joined");
        // A structure acknowledgement goes out only if an environment refresh was installed with
        // the checkpoint.
        if (_installedEnvironmentRefresh != null) {
            SendStructureAcknowledgement();
        }

        Log?.Invoke($"Joined the world hosted by {HostName} as {PeerId} with an admitted physical checkpoint" +
            viaHint);
        // Runs last, after the state is `Joined`, so the timeline's final stage is stamped at the
        // moment the join completed.
        ReportJoinTiming();
    }

    // Host's `ShowCheckpointProgress`, plus the join timeline's download
    // segment: exactly one stage change for the whole transfer.
    private void ShowCheckpointProgress(CheckpointTransfer transfer) {
        // Progress is shown only for the first join. A route migration replaces the checkpoint
        // silently while play continues.
        if (State != Phase.Connecting || _routeMigration) {
            return;
        }

        // The checks run latest stage first: installed, then fully received, then downloading. A
        // finished transfer never falls back to a download line.
        if (transfer.Installed) {
            JoinStatus = JoinProgressText.Entering;
            return;
        }

        if (transfer.Complete) {
            JoinStatus = JoinProgressText.Installing;
            return;
        }

        // An unknown or empty total shows nothing, which also keeps the percent from being
        // computed over zero.
        if (transfer.TotalBytes <= 0) {
            return;
        }

        double now = RealTime();
        // At most one download line every 0.5 s. The first passes at once because of the
        // negative-infinity reset.
        if (now - _checkpointProgressShownAt < CheckpointProgressIntervalSeconds) {
            return;
        }

        // Percent and 100 KB are the floor, not measurement: the page shows
        // whole-percent growth, so finer updates would only apply and show an
        // identical line. This also makes it quiet where the floor IS the
        // transfer's full size: a packet checkpoint's ordinary loss repair is
        // a whole 32,584-byte chunk, below one percent of the world, and the
        // loopback's 100 Hz loss model queues an extract survey every few
        // frames; growing the floor would have recorded such repairs as
        // progress and silenced the host's report.
        (int Percent, long Kilobytes) shown = (
            JoinProgressText.Percent(transfer.TransferredBytes, transfer.TotalBytes),
            JoinProgressText.Kilobytes(transfer.TransferredBytes, transfer.TotalBytes));
        if (shown == _checkpointProgressShown) {
            return;
        }

        // Name the transfer only once it has moved bytes: the stage opens when
        // the page applies this, and a download-named entry that never ticks
        // is exactly the confusion the page used to show while a pack rebuilt.
        _checkpointProgressShown = shown;
        _checkpointProgressShownAt = now;
        if (_joinTimeline is { } timeline) {
            // Whole kilobytes by integer division. For example, a total of 5,000,000 bytes shows
            // as 4882 KB.
            timeline.Step = $"download {shown.Kilobytes}/{transfer.TotalBytes / 1024} KB";
        }

        JoinStatus = JoinProgressText.Downloading(transfer.TransferredBytes, transfer.TotalBytes);
    }

    /// <summary>
    /// Empty when either timestamp is not finite, so the join log line simply ends without timing.
    /// The install seconds come from the transition recorded in `PumpAuthorityCheckpoint`.
    /// </summary>
    private string DescribeCheckpointReceived(CheckpointTransfer transfer) {
        double installSeconds = _checkpointInstallSeconds;
        if (!double.IsFinite(transfer.StartedAt) || !double.IsFinite(transfer.FinishedAt)) {
            return "";
        }

        double receiveSeconds = transfer.FinishedAt - transfer.StartedAt;
        // The rate divisor never drops below 0.001 s, so an instant receive cannot divide by zero.
        // For example, 2,097,152 bytes in 1.6 s reads "2048 KB in 1.60 s ... 1280 KB/s".
        return FormattableString.Invariant(
            $" ({transfer.TotalBytes / 1024d:0} KB in {receiveSeconds:0.00} s in {(transfer.LargeFrames ? "large frames" : "packets")}, {transfer.TotalBytes / 1024d / Math.Max(receiveSeconds, RiddenClockSettledSeconds):0} KB/s; installed in {installSeconds:0.00} s)");
    }

    // Installs the received checkpoint on the main thread, recording the
    // install stage and its duration on the join timeline.
    private bool TimedInstall(CheckpointTransfer transfer) {
        JoinTimeline? timeline = _joinTimeline;
        timeline?.Enter(JoinTimeline.Stage.Installing, RealTime());
        if (timeline != null) {
            timeline.CheckpointBytes = transfer.TotalBytes;
            timeline.Step = "install on main thread";
        }

        long started = Stopwatch.GetTimestamp();
        try {
            // The structure revision is 0 when the transfer holds no decoded checkpoint.
            return transfer.TryInstall(bytes =>
                InstallAuthorityCheckpoint(bytes, transfer.Checkpoint?.StructureRevision ?? 0UL));
        } finally {
            if (timeline != null) {
                timeline.InstallMilliseconds = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            }
        }
    }

    // Closes the join timeline once joined and holds its report for the host.
    private void ReportJoinTiming() {
        // The timeline is cleared before encoding, so a join reports its timing only once. The
        // report waits in `_pendingJoinTiming` for the next ordinary message.
        if (_joinTimeline is not { } timeline) {
            return;
        }

        _joinTimeline = null;
        double now = RealTime();
        timeline.Enter(JoinTimeline.Stage.Joined, now);
        JsonObject timing = timeline.Encode(now, null);
        Log?.Invoke("Join timing: " + JoinTimeline.Describe(timing));
        _pendingJoinTiming = timing;
    }

    // Records where an unfinished join attempt stood when it failed.
    private void EndJoinAttempt(string failure) {
        // Nothing is recorded without a running timeline or after the join has completed, so a
        // failure after joining never rewrites a successful join's timing.
        if (_joinTimeline is not { } timeline || State == Phase.Joined) {
            return;
        }

        _joinTimeline = null;
        JsonObject report = timeline.Encode(RealTime(), failure);
        if (_packetSession is { } packetSession) {
            // Packet ages are rounded to whole milliseconds and added only when a packet session
            // exists. Received kilobytes use integer division, so 1500 bytes reads as 1.
            report["replyAgoMs"] = Math.Round(packetSession.SecondsSinceReply * 1000);
            report["packetAgoMs"] = Math.Round(packetSession.SecondsSincePacket * 1000);
        }

        if (_checkpointTransfer is { } transfer) {
            report["receivedKb"] = transfer.TransferredBytes / 1024;
        }

        JoinTimeline.RememberFailure(report);
        Log?.Invoke("Join attempt failed: " + JoinTimeline.Describe(report));
    }
}
