using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Mods;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;
using GarleZa.Persistence;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
    /// <summary>
    /// Settable so another packet peer can be supplied. The default builds an RtcPacketPeer from
    /// the given options.
    /// </summary>
    internal Func<RtcPeerOptions, IRtcPacketPeer> RtcInputFactory { get; set; } = new Func<RtcPeerOptions, IRtcPacketPeer>((RtcPeerOptions a) => new RtcPacketPeer(a));
    /// <summary>
    /// Ordinal keys compare exactly, case-sensitive and independent of the current culture.
    /// </summary>
    private Dictionary<string, DormantStellarSystem> _authorityArchives = new Dictionary<string, DormantStellarSystem>(StringComparer.Ordinal);

    private List<AuthorityDomainRuntime> _authorityDomains = new();
    private Dictionary<string, AuthorityDomainRuntime> _authoritySystems = new(StringComparer.Ordinal);
    private readonly Dictionary<string, AuthorityDomainRuntime> _authorityPilotDomains = new(StringComparer.Ordinal);
    private readonly Dictionary<string, AuthorityDomainRuntime> _authorityPeerDomains = new(StringComparer.Ordinal);
    /// <summary>
    /// Domain ids are issued from 2 upward and only ever increase.
    /// </summary>
    private ulong _nextAuthorityDomainId = 2UL;
    private readonly Dictionary<string, PilotAuthorityBinding> _authorityPilots = new();
    private readonly List<string> _retiredPilots = new();
    private readonly HashSet<PilotInputAddress> _acknowledgedBindings = new();
    private readonly List<SimEvent> _authorityFrameEvents = new();
    private readonly List<SimEvent> _rootPresentationEvents = new();
    /// <summary>
    /// Starting at negative infinity makes the first elapsed-time check always pass. Any finite
    /// time minus negative infinity is positive infinity, which exceeds any interval, so the first
    /// publish is never delayed.
    /// </summary>
    private double _lastAuthorityPublished = double.NegativeInfinity;
    /// <summary>
    /// Starts at negative infinity for the same reason as _lastAuthorityPublished, so the first
    /// clock publication is never delayed.
    /// </summary>
    private double _lastAuthorityClockPublished = double.NegativeInfinity;
    /// <summary>
    /// Begins at 1, so a revision of 0 never matches the host's current structure.
    /// </summary>
    private ulong _authorityStructureRevision = 1UL;
    /// <summary>
    /// Allocated once and reused for every authority packet instead of per send. Anything written
    /// here must fit in 512 bytes.
    /// </summary>
    private readonly byte[] _authorityPacket = new byte[512];
    /// <summary>
    /// Reused route buffer, sized the same as _relayPacket. A packet larger than 1160 bytes cannot
    /// be written into it.
    /// </summary>
    private readonly byte[] _authorityRoutePacket = new byte[1160];
    private readonly List<AuthorityDomainRuntime> _pilotsLeftDomains = new();
    private readonly HashSet<string> _controllerCapacityNotified = new(StringComparer.Ordinal);

    /// <summary>
    /// Defaults give motion five publications for every clock publication: 0.25 / 0.05 = 5.
    /// </summary>
    public double MotionInterval { get; set; } = 0.05;

    public double ClockInterval { get; set; } = 0.25;
    /// <summary>Vessels host removed or left, awaiting DEL until the advertised liveness gap has passed.</summary>
    private readonly HashSet<string> _destroyedCraft = new(StringComparer.Ordinal);
    private readonly List<string> _scratchDestroyed = new();
    /// <summary>
    /// Negative infinity, so the first clock send is never held back by an interval check.
    /// </summary>
    private double _clockSentAt = double.NegativeInfinity;
    private readonly Dictionary<string, double> _programWarpAskedAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Reference comparison means the same event object is counted once, while an equal but
    /// separate event is tracked separately.
    /// </summary>
    private readonly HashSet<SimEvent> _presentedEvents = new(ReferenceEqualityComparer.Instance);
    private readonly List<(WorldState World, SimEvent Event)> _betweenFrameEffects = new();

    private readonly List<AuthorityMotionCandidate> _authorityMotionCandidates = new();
    private readonly List<(double Blindness, int Index, bool Interactive)> _authorityMotionQueue = new();
    /// <summary>
    /// Keyed by instance, not by Vessel equality, so two distinct vessel objects never share an
    /// entry even if they compare equal.
    /// </summary>
    private readonly Dictionary<Vessel, (int Full, int Motion, ulong Fingerprint)> _authorityMotionEncoded = new(ReferenceEqualityComparer.Instance);
    private readonly MotionWriter _motionWriter = new(16 * 1024);
    private readonly StateFrameCodec.Scratch _stateScratch = new();
    private readonly StateFrameShare _stateShare = new();

    private double _lastUnsendableMotionLog = double.NegativeInfinity;

    /// <summary>
    /// Neighbour and motion sets are keyed by vessel instance, so a replaced vessel object is a new
    /// member even under the same id.
    /// </summary>
    private readonly HashSet<Vessel> _hasNeighbour = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<Vessel> _movingCraft = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<Vessel> _neighbourAnchors = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<string> _pilotedCraft = new(StringComparer.Ordinal);
    private readonly HashSet<Vessel> _partsMoving = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Current and previous pose keys are separate dictionaries, so one tick's keys can be compared
    /// with the last.
    /// </summary>
    private Dictionary<Vessel, ulong> _partPoseKeys = new(ReferenceEqualityComparer.Instance);
    private Dictionary<Vessel, ulong> _previousPartPoseKeys = new(ReferenceEqualityComparer.Instance);
    private Dictionary<Vessel, double> _stillAt = new(ReferenceEqualityComparer.Instance);
    private Dictionary<Vessel, double> _previousStillAt = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Vessel, (double HeldUntil, double SetAt)> _pendingHeldUntil =
        new(ReferenceEqualityComparer.Instance);
    private readonly List<Vessel> _pendingHeldUntilScratch = new();
    private readonly List<Vessel> _neighbourScratch = new();
    private readonly Dictionary<string, Bubble> _bubbles = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Bubble> _bubbleVessels = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _bubbleCooldown = new(StringComparer.Ordinal);
    private readonly HashSet<string> _syncGhosts = new(StringComparer.Ordinal);
    private readonly List<string> _bubbleScratch = new();
    private readonly MotionRecord _bubbleRecord = new();

    /// <summary>
    /// TickCount64 is taken once at construction. It is 64-bit, so unlike TickCount it does not
    /// wrap after about 49.7 days of uptime.
    /// </summary>
    private readonly long _hostStartedMs = Environment.TickCount64;

    private readonly Dictionary<string, string> _flownCheatKeys = new(StringComparer.Ordinal);

    private readonly Dictionary<string, BuilderStamp> _builderStamps = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _builderTally = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _colonySharingChangedAt = new(StringComparer.Ordinal);
    private readonly List<string> _colonySharingExpired = new();

    private readonly Dictionary<(string, string), PendingSharingNotice> _sharingNotices = new();
    private readonly List<(string, string)> _sharingNoticesDue = new();

    /// <summary>
    /// Fixed at 300 slots, so at most 300 log lines are held at once.
    /// </summary>
    private readonly string[] _logRing = new string[300];
    private double _lastLogFlush = double.NegativeInfinity;
    private readonly Dictionary<string, double> _lastControlAskAt = new(StringComparer.Ordinal);
    private readonly List<ControlAsk> _controlAsks = new();
    private readonly Dictionary<string, OwnerStamp> _ownerStamps = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _ownerTallyScratch = new(StringComparer.Ordinal);
    private readonly List<string> _ownerOrderScratch = new();
    private readonly Dictionary<string, long> _tagStamps = new(StringComparer.Ordinal);
    private readonly List<string> _tagScratch = new();
    private readonly Dictionary<string, string[]> _suitOwnerArrays = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _lockedHandOverTold = new(StringComparer.Ordinal);
    private readonly JoinRefusalMemory _joinRefusalTold = new();
    private readonly Dictionary<string, string[]> _publishedCraftOwners = new(StringComparer.Ordinal);
    private readonly HashSet<string> _craftOwnersSeen = new(StringComparer.Ordinal);
    private readonly List<string> _craftOwnersGone = new();
    private double _craftOwnersCheckedAt = double.NegativeInfinity;
    private readonly HashSet<DockedEvent> _docksCarried = new(ReferenceEqualityComparer.Instance);
    private readonly List<(WorldState World, DockedEvent Dock)> _docksThisTick = new();
    private readonly Dictionary<string, (string, string)> _dockedProvenance = new(StringComparer.Ordinal);
    private readonly Dictionary<(DockedEvent, string), string> _guestBuilders = new();
    private readonly HashSet<string> _renamedThisTick = new(StringComparer.Ordinal);
    private readonly HashSet<string> _hostSideOwners = new(StringComparer.Ordinal);
    private readonly HashSet<string> _guestSideOwners = new(StringComparer.Ordinal);
    private readonly List<IPeerListener> _listeners = new();
    private readonly List<Peer> _peers = new();
    private readonly Dictionary<string, string> _leases = new();
    private readonly Dictionary<string, int> _ownerTally = new();
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private readonly List<string> _scratchIds = new();
    private int _nextPeerOrdinal = 1;

    private readonly Dictionary<string, double> _syncedWhileAway = new(StringComparer.Ordinal);

    /// <summary>The key each peer's hull is currently published under.</summary>
    private readonly Dictionary<string, VesselWire.HullKey> _publishedHulls = new();

    private readonly HashSet<string> _protectedScratch = new();

    private readonly DebrisExpiry _debrisExpiry = new();

    public bool AutoOwner { get; set; } = true;

    private readonly List<string> _pendingNotices = new();
    private readonly List<MeteorFlight> _meteors = new();

    /// <summary>Colony names that may not join, and the vessel tags an intruder's client may not
    /// wear.</summary>
    public MultiplayerBans Bans { get; set; } = new();

    /// <summary>
    /// Every package hash the cooperative park knows, and the payload behind each.
    /// </summary>
    public WorldModStore ModStore { get; set; } = new(null);

    // Packages are immutable and every craft of one type carries the same reference. Transform, build,
    // flow, ownership and warp frames reuse these bytes instead of reversing base64 and hashing the same
    // package for every touched vessel.
    private readonly Dictionary<string, byte[]> _packedMods = new(StringComparer.Ordinal);

    private readonly HashSet<string> _reclaimsAwaitingPartners = new(StringComparer.Ordinal);
    private readonly List<string> _reclaimRetryScratch = new();
    private double _lastRefusedConnectionLog = double.NegativeInfinity;
    private readonly List<Vessel> _changedHostHulls = new();
    private readonly HashSet<string> _contestedPartKeys = new(StringComparer.Ordinal);
    private readonly List<string> _lineageScratch = new();
    private readonly List<(string Lineage, string PartId)> _retagScratch = new();
    private readonly Dictionary<string, string> _lastFlownByKey = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GarleZa.Core.Sim.WorldState> _publishedHullWorlds = new(StringComparer.Ordinal);
    private readonly Dictionary<GarleZa.Core.Sim.WorldState, EnvironmentPublication> _environmentPublications = new();
    private readonly Dictionary<string, string> _evaBuilders = new(StringComparer.Ordinal);
    private readonly Dictionary<string, JsonObject> _evaDraftReceipts = new(StringComparer.Ordinal);
    private readonly Queue<string> _evaDraftReceiptOrder = new();
    private readonly Dictionary<string, HashSet<string>> _evaBuiltCraft = new(StringComparer.Ordinal);
    private readonly List<(AuthorityDomainRuntime Domain, Vessel Vessel)> _foreignBound = new();
    private readonly PilotInputRelay _inputRelay = new();
    /// <summary>
    /// Room for four accepted input frames. The array is reused rather than reallocated.
    /// </summary>
    private readonly GarleZa.Net.Authority.PilotInputFrame[] _acceptedInputs = new GarleZa.Net.Authority.PilotInputFrame[4];
    private readonly byte[] _relayPacket = new byte[1160];
    /// <summary>How long a returning host gives an established player's checkpoint before choosing the
    /// host seed and refusing late recovery. Tests prove the bounded timeout without an operator.</summary>
    internal double JoinCheckpointPatienceSeconds { get; set; } = 3.0;
    private MultiplayerIdentityKeys _identityKeys = new();
    private readonly Dictionary<string, ServerJourney> _heldJourneys = new(StringComparer.Ordinal);
    private readonly List<RestartJourneyCheckpoint> _undecodedJourneys = new();
    private readonly List<Bubble> _journeyScratch = new();
    private readonly Dictionary<EncounterSimulator, (double Measured, CheckpointSize Size)> _launchMeasures = new(ReferenceEqualityComparer.Instance);
    private readonly List<EncounterSimulator> _retiredMeasures = new();
    private readonly List<(byte[] Configuration, int Cost, GridBlueprint Design)> _launchDesigns = new();
    private readonly List<LaunchPreparation> _launchPreparations = new();
    private readonly List<(Peer Owner, JsonObject Payload, LaunchPreparation Preparation)> _awaitingLaunches = new();
    private readonly HashSet<string> _mergedWhileAway = new(StringComparer.Ordinal);
    public OperatorLogLevel OperatorLog { get; set; } = OperatorLogLevel.Normal;
    /// <summary>Seconds a hosted starter must stay away before its pad clutter is cleaned up. The
    /// ship persists and returns her own cargo; only debris and loose parts are swept away.</summary>
    internal double StarterAbsenceSeconds { get; set; } = 10.0 * 60.0;
    private readonly Dictionary<string, double> _starterOwnerLeftAt = new(StringComparer.Ordinal);
    private readonly List<string> _padClutterScratch = new();
    private double _nextPadClutterSweep = double.NegativeInfinity;
    private bool _provenanceDirty = true;
    private int _provenanceVesselCount = -1;
    /// <summary>
    /// Uses the lineage comparer rather than ordinal, so keys it treats as the same lineage share
    /// one entry.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _provenanceParts = new(ProvenanceKeyPart.Lineage);
    private readonly Stack<HashSet<string>> _provenancePartSets = new();
    private readonly HashSet<string> _provenanceWhole = new(ProvenanceKeyPart.Lineage);
    private readonly HashSet<string> _provenanceCrew = new(StringComparer.Ordinal);
    private readonly List<string> _provenanceDead = new();
    private readonly List<PlayerGalacticPosition> _playerPositions = new();
    private double _nextPlayerPositionsAt = double.NegativeInfinity;
    /// <summary>
    /// Unseeded, so its sequence differs on every run even when an IdSeed is given.
    /// </summary>
    private readonly Random _powerRandom = new();
    private readonly List<PendingStrike> _strikes = new();
    private double _programPublishedAt = double.NegativeInfinity;
    private readonly HashSet<string> _programRecipients = new(StringComparer.Ordinal);
    private readonly Dictionary<Peer, ProgramRequests> _programRequests = new();
    private readonly Dictionary<string, (FlightProgramRunner Runner, int Sent)> _programLogSent = new(StringComparer.Ordinal);
    private readonly List<string> _programLogStale = new();
    /// <summary>Maximum real time the authority replays before declaring catch-up time. The timer prepares
    /// two milliseconds early, so this maximum keeps the process loop awake through the scheduled display
    /// deadline after process entry and final checkpoint work instead of sleeping for one operating-system
    /// quantum. Elapsed host time remains authoritative after an oversleep or a genuine host stall.</summary>
    public double AuthorityCatchUpMilliseconds { get; set; } = 8.0;
    /// <summary>Real-time owner for the currently prepared catch-up boundary.</summary>
    private double _lastPumpAt = double.NaN;
    /// <summary>Real time most recently presented by the authoritative host.</summary>
    private double _lastAuthorityFrameAt = double.NaN;
    private readonly Dictionary<string, SystemWarmup> _systemWarmups = new(StringComparer.Ordinal);
    private readonly List<AwaitingSystem> _awaitingSystems = new();




    internal SessionHost(GameSession session, string hostName,
        GarleZa.Net.Authority.SessionRestartCheckpoint restart,
        bool dedicated, SessionHostOptions options = null,
        IReadOnlyList<GarleZa.Net.Authority.RestartJourneyCheckpoint> journeys = null)
    {
        // This is checked before anything on the session is changed, so a refused restart leaves
        // the session as it was.
        if (session.HasSuspendedHostedRecovery)
        {
            throw new InvalidOperationException(
                "Reopen the complete saved recovery before restarting this hosted world.");
        }
        // A null refusal means the world may be shared. Any other value becomes the exception
        // message unchanged.
        string galaxyRefusal = GarleZa.Core.Galaxy.InterstellarPolicy.SharingRefusal(session.World);
        if (galaxyRefusal != null) throw new InvalidOperationException(galaxyRefusal);
        // An unspecified options value means the established defaults.
        options ??= SessionHostOptions.Default;
        // Both checks run after the null fallback above and before the session is changed. A
        // missing work clock therefore fails construction with nothing half set up.
        _workClock = options.WorkClock ?? throw new ArgumentNullException(nameof(options));
        _spawnSession = options.SpawnSession;
        // With an IdSeed the generator is deterministic, so the same seed yields the same
        // sequence. Without one, _ids stays null.
        _ids = options.IdSeed is { } s ? new Random(s) : null;
        BackgroundWork = options.BackgroundWork;
        // One background resource covers launch design and join checkpoint work.
        LaunchDesignWork = options.BackgroundWork;
        JoinCheckpointWork = options.BackgroundWork;
        // The stopwatch starts when the field is initialised, so RealTime counts seconds from this
        // host's creation, not wall-clock time.
        RealTime = () => _stopwatch.Elapsed.TotalSeconds;
        _session = session;
        _session.SafeZones.ReportsInherited = true;
        HostName = hostName; Dedicated = dedicated;
        if (restart is null)
        {
            // The archives are taken from the world before authority is enabled. If enabling
            // throws, they are handed back before the exception continues, so a failed start does
            // not leave the world without them.
            TakeAuthorityArchives(session.World);
            try
            {
                EnableAuthority();
            }
            catch
            {
                ReturnAuthorityArchives(session.World);
                throw;
            }
        }
        else
        {
            RestoreAuthority(restart);
        }
        session.Launched += OnSessionLaunched;
        // The lambda reads session.World each time it is called, not the world current at
        // construction.
        session.ProtectedLaunchVessels = () => ProtectedLaunchVessels(null, session.World);
        session.AttachHost(this);
        // This runs after AttachHost, so every vessel already published is recorded here with its
        // hull key and world.
        foreach (var v in session.World.Vessels)
        {
            // A freshly created host seeds crew for the island. A restarted host publishes the
            // already-admitted world and trusts the crew facts stored with each vessel.
            if (restart is null) CrewSeats.SeedIfNeeded(v, session.World);
            // AttachHost already sent every vessel before this line could have pinned its identity; the hulls
            // themselves do not move here, so every reference between them survives.
            _publishedHulls[v.Id] = new VesselWire.HullKey(v);
            _publishedHullWorlds[v.Id] = session.World;
            // A world admitted before colony wires marked their crew is completed once by the host; after a
            // restart the owner was already saved and must not be adopted merely because crew are aboard now.
            if (restart is null) TagUntaggedCrew(v, HostPeerId);
        }
        AdoptWorldCheatsAsHosts();
        AdoptCommNetworkFromProgram();
        MoveColonyStockOwner(null, HostKey);
        ApplyRulesToDomains();
        // Journeys are restored last and only when a list was supplied. A null list and an empty
        // list both leave no journeys.
        if (journeys is not null) RestoreJourneys(journeys, null);
    }
}
