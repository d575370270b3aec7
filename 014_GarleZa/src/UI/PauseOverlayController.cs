/*
 * Builds and wires the pause overlay's content: it keeps references to the overlay's widgets and
 * the callbacks the host supplies, then fills pages from the current WorldState and, when one
 * exists, the shared GameSession. The cheats page either flips save-wide cheat fields (offline) or
 * shows per-player shared cheats limited by what the host allows, and both end with lift controls
 * that move a stuck craft straight up. Cards for the player's craft in other star systems let them
 * fly one directly. Ready must run once after the host has set its dependencies: it binds nodes,
 * themes the overlay, wires the buttons by node path and builds the content last.
 */
using System;
using System.Collections.Generic;

using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;

using Godot;

namespace GarleZa.UI;

internal sealed partial class PauseOverlayController
{
    /// <summary>
    /// Resizes the main window to a device-sized preview. Along the screen's longer side, the
    /// content scale keeps the project's base size for the shorter side and stretches the other to
    /// the requested aspect. With a 1280x720 base, a 390x844 request takes the portrait branch and
    /// gives 1280 by round(1280*844/390) = 2770, while 844x390 gives round(720*844/390) = 1558 by
    /// 720. The Ignore aspect makes the scaled content fill the window exactly. Mobile simulation
    /// is only turned on here, never off.
    /// </summary>
    public void DevPreviewViewport(int width, int height, bool mobile)
    {
        if (mobile) AppTheme.EnableMobileSimulation();
        Window window = _host.GetWindow();
        int baseWidth = (int)ProjectSettings.GetSetting("display/window/size/viewport_width");
        int baseHeight = (int)ProjectSettings.GetSetting("display/window/size/viewport_height");
        window.ContentScaleSize = height > width
            ? new Vector2I(baseWidth, Mathf.RoundToInt(baseWidth * (float)height / width))
            : new Vector2I(Mathf.RoundToInt(baseHeight * (float)width / height), baseHeight);
        window.ContentScaleAspect = Window.ContentScaleAspectEnum.Ignore;
        DisplayServer.WindowSetSize(new Vector2I(width, height), 0);
    }

    /// <summary>
    /// When set, the shared cheats page is drawn as a guest would see it: full access is withheld
    /// and the allowed set comes from the world's shared rules rather than the session's own
    /// availability.
    /// </summary>
    internal bool DevViewCheatsAsGuest;
    /// <summary>
    /// The overlay node this controller builds into, adds to groups, wires buttons under and whose
    /// window and tree it uses; fixed at construction.
    /// </summary>
    private readonly PauseOverlay _host;
    //Dependencies below are set by the host (PauseOverlay.cs) before Ready.
    public WorldState? World;
    /// <summary>
    /// Given a rewind span in seconds, answers whether that rewind is currently possible.
    /// </summary>
    public Func<double, bool>? CanRewind;
    public Func<bool>? CanOpenBuilder;
    public Func<string?>? RelaunchElsewhere;
    public Func<Vessel, bool>? MayRebuildOrRelaunch;
    public Func<string?>? RelaunchRefusal;
    public Func<bool>? CanUseManualSaves;
    //A story mission run threw the player into their own isolated save. The pause menu offers no
    //Leave: that would drop the save they came for; the way out is to finish or abandon the mission.
    public bool IsIsolatedMission;
    //This isolated save is a demo mission, so it also offers the way back into the campaign.
    public bool IsDemoSession;
    //Set when the host scene is a Build-tab test flight rather than a flight-scene mission; hides
    //mission-only actions (Edit, Retry, Builder, Mission Manager, program back-stack "Back").
    public bool IsBuilderTestFlight;
    //Raised when a Build test flight's overlay offers the way back into an open builder draft.
    public Action? OnReturnToBuilderTest;
    public Func<string>? SaveName;
    public Action<double>? OnRewind;
    //Return the running vessel to the build it was launched from (discards all flight progress).
    public Func<bool>? CanRevertToLaunch;
    //Return the running vessel to the last manual build in the VAB (discards flight progress too).
    public Func<bool>? CanRevertToBuild;
    public Action? OnRevertToLaunch;
    public Action? OnRevertToBuild;
    public Action<bool>? OnPausedChanged;
    public Action<Vessel>? OnDebrisRemoved;
    public Action? OnReturnToProgram;
    public Func<Vessel, string?>? OnRecover;
    //The id of the body the pad stands on, naming the home the flyer comes back to. Null before the host sets it.
    public Func<string>? LaunchBodyId;
    private ColorRect _backdrop = null!;
    private CanvasLayer _buttonLayer = null!;
    private MarginContainer _safeMargin = null!;
    private PanelContainer _shell = null!;
    private VBoxContainer _frame = null!;
    private HBoxContainer _header = null!;
    private VBoxContainer _titleBlock = null!;
    private Label _title = null!;
    private Label _context = null!;
    private Label _running = null!;
    private HBoxContainer _headerActions = null!;
    private Button _roomCode = null!;
    private Button _exitButton = null!;
    private Button _resume = null!;
    private DragScroll _tabsScroll = null!;
    private ColorRect _tabsRule = null!;
    private HBoxContainer _tabs = null!;
    private HBoxContainer _body = null!;
    private DragScroll _navScroll = null!;
    private VBoxContainer _nav = null!;
    private ColorRect _railRule = null!;
    private DragScroll _scroll = null!;
    private VBoxContainer _pageColumn = null!;
    private MarginContainer _scrollPad = null!;
    private MarginContainer _contentPad = null!;
    private ColorRect _headerRule = null!;
    private VBoxContainer _content = null!;
    private VBoxContainer _flightPage = null!;
    private Label _flightTitle = null!;
    private Label _flightSummary = null!;
    private GridContainer _groups = null!;
    private VBoxContainer _craftStatus = null!;
    private VBoxContainer _pageFooter = null!;
    private VBoxContainer _pageSlot = null!;
    private VBoxContainer _menuColumn = null!;
    private string _roomCodeToCopy = null!;
    private UiModal? _sharingModal;
    private bool _publishingRoom;
    private Button? _publishRoomButton;
    private UiModal? _renameModal;
    private Button _rewind10 = null!;
    private Button _rewind30 = null!;
    private Button _clearDebris = null!;
    private Button _mirrorVessel = null!;
    private Button _restoreTerrain = null!;
    private Control? _settings;
    private UiModal? _screenshotInfo;
    private UiModal? _restoreTerrainConfirm;
    private UiModal? _restartConfirm;
    private Control? _recoveryDialog;
    private bool _shownCraftActions;
    private Section _section;
    private bool _showDebug;
    private bool _clearDebrisUiRunning;
    private bool? _lastCanRewind10;
    private bool? _lastCanRewind30;
    private bool _wide;
    private bool _rail;
    private const int ClearDebrisCandidatesPerFrame = 8;
    private const float WideMinWidth = 820f;
    private const float HeaderKeySide = 40f;
    private const float DeckRowGap = 2f;
    private const string ResumeHintName = "ResumeHint";
    private const float WideMinHeight = 470f;
    private const float NavWidth = 212f;
    private const float ShellMaxWidth = 1000f;
    private const float ShellHeight = 740f;
    private bool _bound;
    private SharedSettings? _shownSettings;
    private const int ActionTileGlyph = 16;
    private const string RoomCodeContentName = "RoomCodeContent";
    private const int RoomCodeGlyph = 14;
    private const int RoomCodeFont = 13;
    private bool _rebuildQueued;
    private bool _pageEndsAtBottom;
    private Control? _savesDialog;

    //Two Escapes this close together (mouse on a mobile emulator, or two back-gesture edges) close
    //the overlay: pressing the one that closed it re-enters the tree before its release is drained.
    private const ulong EmergencyEscapeWindowMsec = 400;
    //How long the emergency close wins: past this an Escape is one normal press and needs its own release.
    private const ulong EmergencyEscapeLockoutMsec = 1000;
    private ulong _lastEscapeMsec;
    private ulong _escapeLockedUntilMsec;
    private bool _pausedState;
    private string? _livePageKey;
    private double _liveElapsed;
    //Card name currently expanded on each navigable page, so a live rebuild keeps it open.
    private string? _openPowersFor;
    //Live: whether the log surface keeps itself pinned to the newest line.
    private bool _followLog;
    private const double LiveRefreshSeconds = 0.5;
    //The running world clock, in the Flights rows (PageVessels). Null outside Flights.
    private Label? _worldClockLabel;
    //The Flights player list's rows from the last build, refreshed on a timer (RefreshPlayers) instead.
    private readonly Dictionary<string, Label> _playerRows = new();
    //The global chat box and whether it had focus, so a live rebuild keeps both (see BuildEarthChat).
    private LineEdit? _chatInput;
    private bool _chatHadFocus;
    private bool _enteredSection = true;
    private string _chatDraft = "";

    private const float SectionSwipeSlopLogical = 10f;
    private const float SectionSwipeCommitFraction = 0.35f;
    private const float SectionSwipeFlickLogicalPerSecond = 450f;
    private const float SectionSwipeFullSeconds = 0.30f;
    private const float SectionSwipeMinSeconds = 0.12f;
    private const float SectionSwipeEdgeResistance = 0.3f;
    private const int SectionSwipeRevealFrames = 2;
    private const int SectionSwipeMousePointer = -2;
    private const float SectionTapSlideSeconds = 0.26f;
    private int _swipePointer = -1;
    private SectionSwipePhase _swipePhase;
    private Vector2 _swipeStart;
    private float _swipeDx;
    private int _swipeDirection;
    private Section? _swipeFrom;
    private int _swipeFromScroll;
    private Rect2 _swipeColumn;
    private int _swipeBaseLeft;
    private int _swipeBaseRight;
    private float _swipeFrom0;
    private float _swipeTo;
    private float _swipeElapsed;
    private float _swipeDuration;
    private bool _swipeCommit;
    private int _swipeFramesLeft;
    private readonly SwipeSpeed _swipeSpeed = new();
    private ScreenSnapshot? _swipeOld;
    private Control? _swipeStrip;
    private TextureRect? _swipePhoto;

    private const float TeleportVisitedPriority = 1000f;
    private const float TeleportSearchListHeight = 360f;
    private const float TeleportSearchListHeightCompact = 320f;
    private const float TeleportSearchListHeightShort = 220f;
    private const float TeleportSearchFieldHeight = 40f;
    private const double TeleportRevealDelaySeconds = 0.26;
    private const int TeleportBackNameMaxLength = 18;
    private string _teleportQuery = "";
    private bool _teleportOthersOpen;
    private bool _teleportRevealOthers;
    /// <summary>
    /// Both lists are readonly with starting capacities, so the same instances are reused each time
    /// the chooser fills them.
    /// </summary>
    private readonly List<GalacticDesignation.Candidate> _teleportDesignations = new(32);
    private readonly List<GalacticIndexEntry> _teleportElsewhere = new(16);
    private TeleportSystemChoice _teleportChoice;

    //The charted galaxy each chooser visit's frozen candidates came from, so a rebuild triggered while
    //the galaxy changes underneath (a session replacing the save) builds them again rather than showing
    //bodies that no longer exist. Null means none; unchanged, so a rebuild reuses the candidates.
    private (string Seed, SolarSystemScale Scale, TerrainGeneration Terrain, SolarSystem System)? _teleportCharted;
    private const int TeleportElsewhereRows = 8;
    private Control? _commNetworkConfirm;
    private Control? _flightLog;
    //The world's performance numbers, for the Diagnostics screen. Null means not fetched yet.
    private Control? _diagnostics;
    private Control? _bugReport;
    private bool _vesselRowsPending;
    private const int VesselIncidentLimit = 8;
    private const float VesselSearchFieldHeight = 40f;
    //Vessels drawn under a query below this many of them, so a short list sits in full.
    private const int VesselSearchMinimum = 6;
    /// <summary>
    /// Starts at one batch, so a fresh vessel list draws 24 rows before any growth.
    /// </summary>
    private int _vesselRowBudget = VesselRowBatch;
    //How many rows a grow and each frame's drain build: enough to land well ahead of a scroll, few enough
    //to stay hidden inside one frame.
    private const int VesselRowBatch = 24;
    //How close to the drawn rows' end the reader has to scroll before the next batch is drawn.
    private const float VesselRowGrowMarginPx = 600f;
    private bool _vesselRowGrowthAttached;
    private Label? _vesselNoMatches;
    /// <summary>
    /// A Julian year: 365.25 days of 86,400 seconds, 31,557,600 seconds.
    /// </summary>
    private const double SecondsPerYear = 365.25 * 24 * 3600;
    private (SessionClient Client, ulong Generation, int Total, bool AlreadyArrived, bool RemoteRoute) _shownWaitingJourney;

    /// <summary>
    /// Index into TeleportPlacement.LiftPresetsMetres. It starts at the second preset and lives on
    /// the controller, so the chosen height survives page rebuilds. BuildLiftControls clamps it
    /// before use.
    /// </summary>
    private int _liftPreset = 1;
    private bool _worldFrozen = true;
    private string _vesselQuery = "";
    private readonly List<VesselRow> _vesselRows = new();
    private readonly List<(Control, int, int)> _vesselGroups = new();

    /// <summary>
    /// The host is the only dependency taken here. Everything else is assigned by the host as
    /// public fields before Ready.
    /// </summary>
    public PauseOverlayController(PauseOverlay host)
    {
        _host = host;
    }

    /// <summary>
    /// False with no world loaded, and in story or assignment progressions, whatever the session
    /// allows.
    /// </summary>
    private bool CheatsAvailable =>
        World != null && !World.Progression.IsStory && !World.Progression.IsAssignment;

    /// <summary>
    /// Picks the page by connection: a networked session gets the per-player shared cheats, while
    /// no session or an offline one edits the save's own cheats. The lift controls follow in both
    /// cases, with the session passed on even when null.
    /// </summary>
    private void BuildCheatsContent()
    {
        if (World == null) return;
        GameSession? session = Bootstrap.Session;
        if (session != null && session.IsNetworked)
            BuildSharedCheatsContent(session);
        else
            BuildSaveCheatsContent();
        BuildLiftControls(session);
    }

    /// <summary>
    /// Each Toggle gets the world's current value and a static lambda that returns a copy of the
    /// cheats value with one field changed via a with expression. Being static, the lambdas capture
    /// nothing and read only the value handed to them.
    /// </summary>
    private void BuildSaveCheatsContent()
    {
        AddPageHeading(Loc.T("CHEATS"), Loc.T("Change the rules of this save until you switch them off."));
        GridContainer craft = CheatGrid(PageGroup(Loc.T("CRAFT")));
        Toggle(craft, Loc.T("Infinite fuel"), World!.InfiniteFuel, static (cheats, on) => cheats with { InfiniteFuel = on });
        Toggle(craft, Loc.T("Infinite oxygen"), World.InfiniteOxygen, static (cheats, on) => cheats with { InfiniteOxygen = on });
        Toggle(craft, Loc.T("Indestructible parts"), World.IndestructibleParts, static (cheats, on) => cheats with { IndestructibleParts = on });
        Toggle(craft, Loc.T("Disable heat damage"), World.NoHeatDamage, static (cheats, on) => cheats with { NoHeatDamage = on });
        // The probes cheat is listed while it is on even if the comm network is disabled, so a
        // cheat already switched on can still be switched off.
        if (ProbesCheatShown(World.ProbesAlwaysConnected))
            Toggle(craft, Loc.T("Probes always connected"), World.ProbesAlwaysConnected, static (cheats, on) => cheats with { ProbesAlwaysConnected = on });

        GridContainer world = CheatGrid(PageGroup(Loc.T("WORLD")));
        Toggle(world, Loc.T("Disable gravity"), World.NoGravity, static (cheats, on) => cheats with { NoGravity = on });
        Toggle(world, Loc.T("Disable burn marks"), World.NoScorchMarks, static (cheats, on) => cheats with { NoScorchMarks = on });
        Toggle(world, Loc.T("Unlimited resources"), World.UnlimitedResources, static (cheats, on) => cheats with { UnlimitedResources = on });
        Toggle(world, Loc.T("Reveal ore regions"), World.RevealDeposits, static (cheats, on) => cheats with { RevealDeposits = on });
    }

    private bool ProbesCheatShown(bool on) => on || (World != null && CommNetwork.Enabled(World));

    private void BuildSharedCheatsContent(GameSession session)
    {
        // Only an admin who is not previewing as a guest counts as having every cheat. This
        // decides the heading text and whether the grayed-out note can appear.
        bool fullAccess = session.IsAdmin && !DevViewCheatsAsGuest;
        AddPageHeading(Loc.T("CHEATS"), fullAccess
            ? Loc.T("Your own cheats: they act only on the craft you fly and the craft you built. As host or co-host you may use every cheat.")
            : Loc.T("Your own cheats: they act only on the craft you fly and the craft you built. The host decides which ones players may use."));
        var mine = session.MyCheats;
        var available = DevViewCheatsAsGuest ? session.World.SharedRules.AllowedCheats : session.CheatsAvailable;

        GridContainer craftGrid = CheatGrid(PageGroup(Loc.T("YOUR CRAFT")));
        foreach (string cheat in SharedCraftCheats)
            AddSharedCheat(craftGrid, cheat, session, mine, available);

        GridContainer buildGrid = CheatGrid(PageGroup(Loc.T("YOUR EVA AND COLONIES")));
        foreach (string cheat in SharedBuildCheats)
            AddSharedCheat(buildGrid, cheat, session, mine, available);

        // The note is added only for players without full access when at least one cheat is
        // withheld. Its wording depends on whether the allowed set is empty or only partial.
        if (!fullAccess && !WorldCheats.All.Except(available).IsNone)
        {
            _pageSlot.AddChild(UiKit.BodyLabel(available.IsNone
                ? Loc.T("The host has not allowed any cheats yet, so they are grayed out.")
                : Loc.T("Grayed out cheats are ones the host has not allowed."), 12, AppTheme.TextSecondary));
        }
    }

    /// <summary>
    /// Shown only when a world with an active vessel exists and teleporting is offered at all.
    /// Offline play (no session, or one that is not networked) may always teleport, while a
    /// networked player needs the session's teleport permission.
    /// </summary>
    private void BuildLiftControls(GameSession? session)
    {
        if (World == null || !World.HasActiveVessel || !TeleportAvailable) return;
        bool canTeleport = session == null || !session.IsNetworked || session.CanTeleport;
        double[] presets = TeleportPlacement.LiftPresetsMetres;
        _liftPreset = Math.Clamp(_liftPreset, 0, presets.Length - 1);
        string[] labels = new string[presets.Length];
        for (int i = 0; i < presets.Length; i++)
            labels[i] = LiftHeightLabel(presets[i]);

        VBoxContainer group = PageGroup(Loc.T("STUCK CRAFT"));
        // Declared before the height row so the row's callback can relabel the button. The button
        // is assigned only after the row is built, so the callback checks for null.
        Button? lift = null;
        if (canTeleport)
        {
            // The height chooser appears only when teleporting is allowed. Picking index 2, for
            // example, stores 2 and renames the button to that preset's height.
            group.AddChild(UiKit.ChoiceRow(Loc.T("Height"), labels, _liftPreset, i =>
            {
                _liftPreset = i;
                if (lift != null) SetButtonLabel(lift, LiftActionLabel(presets[i]));
            }));
        }
        GridContainer actions = ActionGrid(group, 2);
        // The press reads _liftPreset when clicked, not when built, so a height chosen afterwards
        // is the one used.
        lift = AddActionRow(actions, LucideIcons.ArrowUp, LiftActionLabel(presets[_liftPreset]),
            () => LiftActiveCraft(presets[_liftPreset]), false);
        lift.TooltipText = canTeleport
            ? Loc.T("Moves your craft straight up to free it from the ground or another craft. It settles back down gently.")
            : Loc.T("The host has not allowed teleporting.");
        // When teleporting is not allowed, the row stays visible but disabled, and the tooltip
        // gives the host's refusal instead of the description.
        SetRowEnabled(lift, canTeleport);
    }

    private static string LiftHeightLabel(double metres) => Loc.F("", metres);

    private static string LiftActionLabel(double metres) => Loc.F("Teleport up {0}", LiftHeightLabel(metres));

    /// <summary>
    /// Asks the enclosing flight scene's controller to lift the active craft. Without one it falls
    /// back to the shared session with a warning, and with neither it produces a local refusal. Any
    /// refusal is shown and the overlay stays open; only success resumes play.
    /// </summary>
    private void LiftActiveCraft(double metres)
    {
        FlightScene? flight = FindFlightScene();
        string? refusal;
        if (flight != null)
        {
            refusal = flight.Controller.LiftActive(metres);
        }
        else
        {
            GameSession? session = Bootstrap.Session;
            if (session != null)
            {
                GD.PushWarning("Teleport up: no FlightScene ancestor; using the shared session.");
                refusal = session.LiftUp(metres);
            }
            else
            {
                refusal = Loc.T("Teleporting is not available here.");
            }
        }
        if (refusal != null)
        {
            ShowTeleportRefusal(refusal);
            return;
        }
        SetPaused(false);
    }

    /// <summary>
    /// Builds a toggle grid with ToggleGridColumns columns and separations scaled by AppTheme.S.
    /// The separations are rounded because theme constants are integers. The grid is added to the
    /// given group and returned for the toggles to fill.
    /// </summary>
    private static GridContainer CheatGrid(Container group)
    {
        var grid = new GridContainer
        {
            Columns = ToggleGridColumns,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        grid.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.S(8f)));
        grid.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.S(4f)));
        group.AddChild(grid);
        return grid;
    }

    /// <summary>
    /// Joins the four session values that shape the shared cheats page: admin status, teleport
    /// permission, the player's own cheats and the available cheats. Two keys differ whenever any
    /// of these does. Without a world it is empty.
    /// </summary>
    private string CheatsPageKey(GameSession session)
    {
        if (World == null) return "";
        return $"{session.IsAdmin}:{session.CanTeleport}:{session.MyCheats.ToBits()}:{session.CheatsAvailable.ToBits()}";
    }

    /// <summary>
    /// Groups cards by star system, starting a new group each time a craft's SystemId differs from
    /// the one before it. Crafts are therefore grouped only where they are consecutive: systems A,
    /// A, B, A make three groups. A system missing from the catalog is headed by its raw id.
    /// </summary>
    private void AddCraftsElsewhereCards(SessionClient client, IReadOnlyList<CraftElsewhere> crafts)
    {
        string? systemId = null;
        SystemGroup? group = null;
        foreach (CraftElsewhere craft in crafts)
        {
            if (craft.SystemId != systemId)
            {
                if (group.HasValue) EndVesselGroup(group.Value.Box);
                systemId = craft.SystemId;
                StarSystemDef? def = GalacticCatalog.Default.TryById(craft.SystemId);
                string name = def == null ? craft.SystemId : SystemDisplayName(def);
                group = new SystemGroup(BeginVesselGroup(Loc.F("YOUR CRAFT · {0}", name.ToUpperInvariant())), name);
            }
            AddVesselCard(group.Value.Box, CraftElsewhereCard(client, craft, group.Value.SystemName));
        }
        // Closes the last open group. The loop closes earlier ones only when the system changes.
        if (group.HasValue) EndVesselGroup(group.Value.Box);

        // The list may be shorter than the server's count. With a total of 12 and 8 listed, the
        // footer reports 4 more.
        if (client.CraftsElsewhereTotal > crafts.Count)
        {
            _pageSlot.AddChild(UiKit.BodyLabel(
                Loc.F("{0} more of your craft in other systems are not listed.", client.CraftsElsewhereTotal - crafts.Count),
                12, AppTheme.TextSecondary));
        }
    }

    /// <summary>
    /// Builds one card for a craft in another system and returns it with a search text made of the
    /// craft's name, situation line and system name. A situation string that does not parse as a
    /// VesselSituationKind falls back to just the body name.
    /// </summary>
    private (Control, string) CraftElsewhereCard(SessionClient client, CraftElsewhere craft, string systemName)
    {
        string where = Enum.TryParse(craft.Situation, out VesselSituationKind situation)
            ? SituationText(situation, craft.BodyName)
            : craft.BodyName;
        string line = craft.Pilot != null ? Loc.F("{0} · {1} is flying it", where, craft.Pilot) : where;
        var (card, badges, actions) = VesselCardShell(craft.Name, line, false);
        badges.AddChild(UiKit.StatusBadge(Loc.T("YOURS"), AppTheme.Accent));

        string id = craft.VesselId;
        // A refusal from the client is localized, shown as a notice, and the page is rebuilt later
        // while the overlay stays open. Success resumes play.
        Button fly = RowAction(Loc.T("FLY"), LucideIcons.Rocket, Loc.F("", systemName), () =>
        {
            string? refusal = client.FlyCraftElsewhere(id);
            if (refusal != null)
            {
                Shared?.Notify(Loc.T(refusal));
                RebuildLater();
                return;
            }
            SetPaused(false);
        }, false, false);
        // Flying is disabled while another pilot is named, and also whenever the client is not in
        // the Joined phase, each with its own tooltip.
        if (craft.Pilot != null)
        {
            fly.Disabled = true;
            fly.TooltipText = Loc.F("{0} is flying it.", craft.Pilot);
        }
        else if (client.State != SessionClient.Phase.Joined)
        {
            fly.Disabled = true;
            fly.TooltipText = Loc.T("Reconnecting. Try again once you are back.");
        }
        actions.AddChild(fly);
        EqualizeActions(actions);
        return (card, $"{craft.Name} {line} {systemName}");
    }

    /// <summary>
    /// Adds an ESC chip to the Resume button on desktop only, and hides any existing chip
    /// elsewhere. The chip is found again by name, so later calls reuse it. Every StyleBoxEmpty
    /// state of the button widens its side margins to 14 scaled units plus the chip's room minus
    /// its inset, and the minimum width grows by that room so the label keeps its space.
    /// </summary>
    private void DressResumeHint()
    {
        DeckHintChip? hint = _resume.GetNodeOrNull<DeckHintChip>(ResumeHintName);
        if (!AppTheme.IsDesktop)
        {
            if (hint != null) hint.Visible = false;
            return;
        }
        if (hint == null)
        {
            hint = new DeckHintChip { Name = ResumeHintName, Text = "ESC" };
            _resume.AddChild(hint);
        }
        hint.Visible = true;
        hint.Inset = AppTheme.S(8f);
        float room = hint.Room;
        foreach (StringName state in ResumeStyleStates)
        {
            if (_resume.GetThemeStylebox(state) is StyleBoxEmpty style)
                style.ContentMarginLeft = style.ContentMarginRight = AppTheme.S(14f) + room - hint.Inset;
        }
        _resume.CustomMinimumSize = new Vector2(_resume.CustomMinimumSize.X + room, _resume.CustomMinimumSize.Y);
    }

    private static string ClearDebrisLabel => Loc.T("Clear debris");
    private static string MirrorVesselLabel => Loc.T("Mirror vessel");
    private static string RestoreTerrainLabel => Loc.T("Restore all terrain");

    /// <summary>
    /// BindNodes must come first because every later step uses the bound fields. The overlay starts
    /// hidden. Buttons are found by paths under the header, the groups grid and the header actions,
    /// and BuildContent runs last, once the host's dependencies are in place.
    /// </summary>
    public void Ready()
    {
        BindNodes();
        _host.AddToGroup("responsive_ui");
        ApplyTheme();
        // Godot's Always mode keeps the overlay processing while the scene tree is paused, which
        // it needs to handle input on the pause screen.
        _host.ProcessMode = Node.ProcessModeEnum.Always;
        _host.Visible = false;
        TouchModalShield.Attach(_host, _host);
        ScrollEdgeFade.Attach(_scroll, _content, 28f);
        ScrollEdgeFade.AttachHorizontal(_tabsScroll, _tabs, 28f);
        ScrollEdgeFade.Attach(_navScroll, _nav, 28f);

        BindButton(_header, "Resume", () => SetPaused(false));
        BindButton(_groups, "Side/Session/ManualSaves/Save", OpenSaveDialog);
        BindButton(_groups, "Side/Session/ManualSaves/Load", OpenLoadPicker);
        BindButton(_groups, "Side/Session/Recovery/Undo10", () => Rewind(10d));
        BindButton(_groups, "Side/Session/Recovery/Undo30", () => Rewind(30d));
        BindButton(_groups, "Side/Session/Recovery/RevertFlight", OpenLaunchRevert);
        BindButton(_groups, "Flight/Relaunch", ConfirmRelaunch);
        BindButton(_groups, "Flight/Recover", OpenRecovery);
        // Rebuild and Launch do nothing when no flight scene encloses the overlay, because of the
        // null-conditional call.
        BindButton(_groups, "Flight/Rebuild", () => FindFlightScene()?.Controller.RebuildFromFlight());
        BindButton(_groups, "Flight/Launch", () => FindFlightScene()?.Controller.OpenBuilderFromFlight());
        BindButton(_groups, "Flight/Missions", () =>
        {
            SetPaused(false);
            FindFlightScene()?.Controller.OpenMissions();
        });
        BindButton(_groups, "Flight/ProgramHQ", () => OnReturnToProgram?.Invoke());
        BindButton(_groups, "Flight/MissionLab", () =>
        {
            // The mission Lab edits the mission handed back from the flight, and the stored return
            // mission is consumed in the process.
            MissionLabHandoff.EditMission = MissionLabHandoff.ConsumeReturnMission();
            // The flight is left, so the Studio returns to the Mission Lab's menu when it closes.
            MissionLabHandoff.ReturnScene = "res://scenes/main_menu.tscn";
            SetPaused(false);
            _host.GetTree().ChangeSceneToFile("res://scenes/mission_studio.tscn");
        });
        BindButton(_headerActions, "RoomCode", CopyRoomCode);
        BindButton(_groups, "Side/Leave/MainMenu", RequestExit);
        BuildContent();
    }
}
