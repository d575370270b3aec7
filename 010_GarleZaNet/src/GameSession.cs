using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Persistence;

namespace GarleZa.Net;

/// <summary>The live session the game holds: the world, its simulator and, when shared, the host or client link.</summary>
public sealed partial class GameSession
{
    /// <summary>The session most recently made; Bootstrap.Session is the one the screens show.</summary>
    public static GameSession? Current { get; private set; }

    /// <summary>Runs surface warm-up work off the main thread; null warms no surface ahead.</summary>
    public static Func<Action, Task>? SurfaceWarmupRunner { get; set; }

    /// <summary>The bodies whose surfaces this session warmed ahead of a touchdown.</summary>
    private SurfaceWarmup? _surfaceWarmup;

    /// <summary>Where network diagnostics lines go; null drops them.</summary>
    public static Action<string>? DiagnosticsConsole { get; set; }

    public const string OnlyYourOwnCraft = "You can only do that to your own craft.";

    public GameSession(Simulator sim)
    {
        Sim = sim;
        Current = this;
    }

    public GameSession(WorldState world, GravityModel gravityModel = default, MissionCatalog? catalog = null,
        bool forceNBody = false)
        : this(NewSimulator(world, forceNBody ? GravityModel.NBody : gravityModel, catalog))
    {
    }

    private static Simulator NewSimulator(WorldState world, GravityModel gravityModel, MissionCatalog? catalog)
    {
        world.InitializeGravityModel(gravityModel);
        return new Simulator(world, catalog);
    }

    /// <summary>
    /// Opens a save as a session; the save's launch and player records come with it. A server
    /// (<paramref name="simulateOtherVessels"/>) simulates every player's craft: its world is a shared
    /// one, as the host hands it to joiners. A session that is not the world's single active player
    /// keeps its focus on its own craft and never falls back onto a craft flown elsewhere.
    /// </summary>
    public static GameSession LoadSavegame(Savegame save, GravityModel gravityModel, string hostName,
        bool singleActivePlayer = true, MissionCatalog? catalog = null, bool forceNBody = false,
        bool simulateOtherVessels = false)
    {
        // A hosted world's restart checkpoint resumes its exact session when its content matches the simulator
        // built from the save; on changed content the journeys a save requires come back with the host that
        // readmits them, and otherwise the world opens from its saved state. Damaged bytes refuse.
        var restart = save.AuthorityRestart is { } encoded ? Convert.FromBase64String(encoded) : null;
        var admitted = NewSimulator(SavegameAdapter.FromSavegame(restart == null ? save
                : save with { AuthorityRestart = null, AuthorityRestartRequired = false }),
            forceNBody ? GravityModel.NBody : gravityModel, catalog);
        SessionRestartCheckpoint? checkpoint = null;
        IReadOnlyList<RestartJourneyCheckpoint>? journeys = null;
        if (restart != null)
            try { checkpoint = SessionRestartCheckpointCodec.Decode(restart, admitted); }
            catch (InvalidDataException e) when (SessionRestartCheckpointCodec.IsContentChanged(e))
            {
                if (save.AuthorityRestartRequired) journeys = SessionRestartCheckpointCodec.DecodeJourneysAcrossContent(restart);
            }
        var session = new GameSession(checkpoint == null ? admitted : SessionHost.RootSimulator(checkpoint))
        {
            SaveName = save.Name,
            StartBodyId = save.StartBodyId,
            StartStructureId = save.StartStructureId,
            StartOrbit = save.StartOrbit,
            LaunchBlueprint = save.LaunchBlueprint,
            LaunchAutomation = save.LaunchAutomation,
            MyName = hostName,
            DiscardedRestartReason = save.RejectedAuthorityRestart,
        };
        foreach (var (key, site) in save.PlayerLaunchSites) session.PlayerLaunchSites[key] = site;
        foreach (var (id, key) in save.PlayerIdentityKeys) session.PlayerIdentityKeys[id] = key;
        if (save.UntouchedStarters is { } starters) session.AdoptUntouchedStarters(starters);
        if (simulateOtherVessels) session.World.SharedWorld = true;
        session.World.OwnFocusOnly = !singleActivePlayer;
        session.LastAutosaveSimTime = session.World.SimTime;
        if (checkpoint != null) _ = new SessionHost(session, hostName, checkpoint, simulateOtherVessels);
        else if (journeys != null) SessionHost.ReadmittingJourneys(session, hostName, journeys, simulateOtherVessels);
        return session;
    }

    public Simulator Sim { get; private set; }

    /// <summary>Why the save's multiplayer restart was not resumed (its rejection marker), or null.</summary>
    public string? DiscardedRestartReason { get; private init; }

    public WorldState World => Sim.State;

    public SessionHost? Host { get; private set; }

    public SessionClient? Client { get; private set; }

    public bool IsNetworked => Host != null || Client != null;

    public bool IsHost => Host != null;

    public bool IsClient => Client != null;

    public Action<string>? Log { get; set; }

    public string? SaveName { get; set; }

    public string MyName { get; set; } = "";

    public string StartBodyId { get; set; } = "earth";

    public string? StartStructureId { get; set; }

    public OrbitSpawn? StartOrbit { get; set; }

    public bool InBuilder { get; set; }

    public double LastWallDt { get; private set; }

    public ChatLog Chat { get; private set; } = new();

    public SpawnSafeZones SafeZones { get; private set; } = new();

    public SessionFocusSignal FocusSignal { get; } = new();

    public SimulationLoadGovernor? LoadGovernor { get; set; }

    // ---- launch ----
    public TeleportDestination? OwnLaunchSite { get; set; }
    public GridBlueprint? LaunchBlueprint { get; set; }
    public string? LaunchVesselId { get; set; }
    public GarleZa.Core.Colony.ColonyPad? LaunchColonyPad { get; set; }
    public string? LaunchReplacedVesselId { get; set; }
    public FlightProgramLaunch? LaunchAutomation { get; set; }
    public bool LaunchAutomationRecorded { get; set; }

    /// <summary>Raised after this session put a new craft on a pad (or in orbit).</summary>
    public event Action<SavegameAdapter.LiveLaunchResult>? Launched;

    /// <summary>Craft a launch must not clear from the pad; set by the host.</summary>
    public Func<IReadOnlySet<string>>? ProtectedLaunchVessels { get; set; }

    public Dictionary<string, TeleportDestination> PlayerLaunchSites { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> PlayerIdentityKeys { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, UntouchedStarter> UntouchedStarters { get; } = new(StringComparer.Ordinal);
    public bool UntouchedStartersRecorded { get; set; }

    public void AdoptUntouchedStarters(IReadOnlyDictionary<string, UntouchedStarter>? starters)
    {
        if (starters is null) return;
        foreach (var (id, starter) in starters) UntouchedStarters[id] = starter;
        UntouchedStartersRecorded = true;
    }

    /// <summary>The save with this session's launch sites, identity keys and starters written in.</summary>
    public Savegame WithLaunchSites(Savegame save) => save with
    {
        PlayerLaunchSites = new Dictionary<string, TeleportDestination>(PlayerLaunchSites),
        PlayerIdentityKeys = new Dictionary<string, string>(PlayerIdentityKeys),
        UntouchedStarters = new Dictionary<string, UntouchedStarter>(UntouchedStarters),
        LaunchAutomation = LaunchAutomation ?? save.LaunchAutomation,
    };

    internal void RaiseLaunched(SavegameAdapter.LiveLaunchResult result) => Launched?.Invoke(result);

    /// <summary>A launch the program or the colony refused: its message is shown to the player as is.</summary>
    public static bool IsRefusedLaunch(InvalidOperationException e) =>
        e is GarleZa.Core.Career.ProgramLaunchRefusedException or GarleZa.Core.Colony.ColonyLaunchRefusedException;

    /// <summary>
    /// Puts a new craft of <paramref name="blueprint"/> on a pad (or in orbit) of this world and flies it; the previous
    /// craft keeps flying unless it is the one the launch replaces. Throws what the launch refuses.
    /// </summary>
    public SavegameAdapter.LiveLaunchResult LaunchNewRocket(GridBlueprint blueprint, string? bodyId = null,
        string? structureId = null, OrbitSpawn? spawn = null, string? replaceVesselId = null)
    {
        var result = SavegameAdapter.LaunchIntoWorld(World, SaveName ?? "", StartBodyId,
            LaunchBlueprint ?? GridBlueprint.Empty, StartStructureId, blueprint, bodyId, structureId,
            ProtectedLaunchVessels?.Invoke(), spawn, replaceVesselId);
        StartBodyId = result.StartBodyId;
        StartStructureId = result.StartStructureId;
        LaunchBlueprint = result.LaunchBlueprint;
        LaunchVesselId = World.ActiveVesselId;
        LaunchReplacedVesselId = replaceVesselId;
        LaunchColonyPad = GarleZa.Core.Colony.ColonyPad.TryDecode(bodyId ?? result.StartBodyId, structureId!, out var pad) ? pad : null;
        ForgetDeletedFlight();
        EndSpectateForOwnLaunch();
        RaiseLaunched(result);
        return result;
    }

    public static string TeleportRefusal(TeleportOutcome outcome) => outcome switch
    {
        TeleportOutcome.UnknownBody => Loc.Wire("That body is not in this world."),
        TeleportOutcome.UnknownSite => Loc.Wire("That site is not in this world."),
        TeleportOutcome.NoSurface => Loc.Wire("There is no ground to set the craft on there."),
        TeleportOutcome.Occupied => Loc.Wire("Something is already there."),
        _ => Loc.Wire("The craft could not be moved there."),
    };

    /// <summary>Puts a fresh copy of the craft on its pad in place of the one flying (alone or as host), with its launch automation.</summary>
    public SavegameAdapter.LiveLaunchResult RelaunchFromPad(GridBlueprint design, string bodyId, FlightProgramLaunch? automation = null)
    {
        var result = SavegameAdapter.RelaunchIntoWorld(World, SaveName ?? "", StartBodyId,
            LaunchBlueprint ?? GridBlueprint.Empty, StartStructureId, design, bodyId, ProtectedLaunchVessels?.Invoke());
        StartBodyId = result.StartBodyId;
        StartStructureId = result.StartStructureId;
        LaunchBlueprint = result.LaunchBlueprint;
        LaunchVesselId = World.ActiveVesselId;
        LaunchAutomation = automation;
        LaunchAutomationRecorded = automation != null;
        ForgetDeletedFlight();
        RaiseLaunched(result);
        return result;
    }

    /// <summary>A client asks the host for the relaunch; the host answers with the new craft.</summary>
    public void RequestRelaunch(GridBlueprint design, string bodyId, string? structureId, FlightProgramLaunch? automation = null) =>
        Client?.RequestRelaunch(design, bodyId, structureId, null, automation);

    // ---- links ----
    public void AttachHost(SessionHost host) { Host = host; Client = null; host.Diagnostics = Diagnostics = OpenDiagnostics("host"); }

    /// <summary>A client moving to a fresh session keeps the diagnostics its first session opened.</summary>
    public void AttachClient(SessionClient client) { Client = client; Host = null; Diagnostics = client.Session?.Diagnostics ?? OpenDiagnostics("client"); }

    /// <summary>This side's network diagnostics in the data folder, mirrored to <see cref="DiagnosticsConsole"/>.</summary>
    private static NetDiagnostics OpenDiagnostics(string side)
    {
        var diagnostics = NetDiagnostics.Open(AppPaths.Root, side);
        diagnostics.Mirror = DiagnosticsConsole;
        return diagnostics;
    }

    public void TakeChatFrom(GameSession old) => Chat = old.Chat;

    /// <summary>Swaps in the world of a fresh authority welcome; the safe zones follow it.</summary>
    public void RestoreReplica(WorldState state)
    {
        Sim = new Simulator(state, Sim.MissionCatalog);
        SafeZones = SafeZones.CopyFor(state);
        ReplicaSceneRevision++;
    }

    /// <summary>Bumped each time the world object is replaced, so scenes bound to it rebind.</summary>
    public int ReplicaSceneRevision { get; private set; }

    /// <summary>Called back with the shift when the session moves the world clock.</summary>
    public Action<double>? ClockShifted { get; set; }

    public Func<string>? DiagnosticsScene { get; set; }
    public Func<string>? BugReportFlight { get; set; }

    /// <summary>One frame: a shared world pumps its link and steps the authority frame; alone, the simulator steps.</summary>
    public void Tick(double dt)
    {
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        LastWallDt = dt;
        PruneCues();
        if (Host != null)
        {
            Host.Pump();
            Host.TickAuthority(dt);
            Host.RefreshSafeZones();
            Host.AfterTick();
        }
        else if (Client != null)
        {
            Client.Pump();
            Client.TickAuthority(dt);
        }
        else Sim.Tick(dt);
        if (SurfaceWarmupRunner is { } runner)
        {
            _surfaceWarmup ??= new SurfaceWarmup(runner);
            if (Host != null) Host.WarmSurfaces(_surfaceWarmup, Log, false);
            else _surfaceWarmup.Update(World, Log);
        }
        if (Diagnostics is not { } diagnostics) return;
        diagnostics.NoteFrame(dt, System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalSeconds);
        if (!diagnostics.SampleDue()) return;
        if (Host != null) Host.WriteDiagnostics(diagnostics);
        else Client?.WriteDiagnostics(diagnostics);
    }

    /// <summary>Network pumping only: the world is held still while nobody plays.</summary>
    public void PumpIdle()
    {
        PruneCues();
        Host?.HoldEmptyWorldStill();
        Host?.Pump();
        Host?.AfterTick();
        Client?.Pump();
    }

    public void Disconnect()
    {
        Client?.Leave();
        Host?.Close();
        Diagnostics?.Dispose();
        Host = null;
        Client = null;
        Diagnostics = null;
    }

    public void NotifyAuthorityRestored() => ReplicaSceneRevision++;
}
