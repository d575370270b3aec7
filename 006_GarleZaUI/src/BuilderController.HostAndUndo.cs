/*
 * Binds the builder controller to its BuilderScene host and keeps the edited blueprint behind a
 * setter that canonicalizes every write and silently refuses writes that fail the reach or
 * locked-import checks. Undo and Redo move CraftBlueprint snapshots between two linked lists used
 * as stacks, and they share markers that let a "clear rocket" step restore or reset the rocket
 * name. A waiting-journey modal lets the player resume or discard a suspended session journey.
 * TickWaitingJourney follows a requested resume on each host tick until the flight scene loads.
 * The file also builds the weapon bolt-color swatch row and answers layout queries about the
 * palette and canvas, and it declares much of the state the other partial files use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Core.Training;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.Net;
using GarleZa.Persistence;
using Decal = GarleZa.Core.Rocket.Decal.Decal;

namespace GarleZa.UI;

internal sealed partial class BuilderController
{
	public BuilderController(BuilderScene host) {
		_host = host;
	}

	/// <summary>
	/// These forward Node calls to the host, so code in the partials can call them as if the
	/// controller were itself the scene node.
	/// </summary>
	private void AddChild(Node child) => _host.AddChild(child);
	private SceneTree GetTree() => _host.GetTree();
	private Viewport GetViewport() => _host.GetViewport();
	private Rect2 GetViewportRect() => _host.GetViewportRect();
	private Vector2 GetGlobalMousePosition() => _host.GetGlobalMousePosition();
	private void SetProcess(bool enabled) => _host.SetProcess(enabled);
	private bool IsInsideTree() => _host.IsInsideTree();

	public bool IsDecalsTabActive => _activeTab == (PaletteTab)BuilderPaletteTab.Decals;
	/// <summary>
	/// Draw mode needs the decals tab with category index 3 selected, and it is off whenever
	/// imports are locked.
	/// </summary>
	public bool IsDecalDrawModeActive => !HasLockedImports && IsDecalsTabActive && _selectedDecalCategory == 3;
	/// <summary>
	/// When no frontend host exists, snapping counts as enabled.
	/// </summary>
	public static bool DecalSnapEnabled => FrontendHost.Current?.Settings.BuilderSnapDecals ?? true;
	/// <summary>
	/// Snapping is always off while draw mode is active, whatever the setting says.
	/// </summary>
	public bool DecalSnap => !IsDecalDrawModeActive && DecalSnapEnabled;
	public uint ShapeTintArgb => _shapeTintArgb;

	// Every blueprint write is canonicalized and must pass the reach and locked-import gates.
	private GridBlueprint _blueprint {
		get => _blueprintState;
		// The new value is first adopted into the active frame relative to the previous state,
		// then canonicalized twice, and then stripped of unmated bonds. If either gate refuses it,
		// the assignment is dropped without an error, so callers cannot assume the write stuck.
		set {
			GridBlueprint next = DockSeamDeriver.DropUnmatedBonds(
				BuilderPreciseEdit.Canonical(PartFrameOps.Canonical(AdoptIntoActiveFrame(value, _blueprintState))));
			if (!AcceptEmbeddedReachEdit(_blueprintState, next) || !AcceptLockedImportEdit(_blueprintState, next)) {
				return;
			}
			// DropDeletedImportArt gets both old and new states, so import art removed by this
			// edit is cleared before the active frame is checked.
			_blueprintState = DropDeletedImportArt(_blueprintState, next);
			DropActiveFrameIfGone();
		}
	}

	private IReadOnlyList<BodyDef> HomeBodies {
		get {
			// The stock system returns the stock catalog directly and never touches the cache.
			if (_homeSystemId == "sol") {
				return Mods.Catalogs.System;
			}
			// The cache is rebuilt only when the system id changes. An id the galactic catalog
			// does not know falls back to the stock catalog, which is still cached under that id
			// so the lookup is not repeated.
			if (_homeBodies == null || _homeBodiesSystemId != _homeSystemId) {
				StarSystemDef system = GalacticCatalog.Default.TryById(_homeSystemId);
				_homeBodies = system is not null ? StarSystemContent.BuildCatalog(system) : Mods.Catalogs.System;
				_homeBodiesSystemId = _homeSystemId;
			}
			return _homeBodies;
		}
	}

	/// <summary>
	/// While a training request is set, missions come from the stock training catalog instead of
	/// the default one.
	/// </summary>
	private MissionCatalog BuilderMissionCatalog =>
		_trainingRequest != null ? TrainingCatalog.Stock.Missions : MissionCatalog.Default;

	public Rect2 PaletteDockGlobalRect => _paletteDock?.GetGlobalRect() ?? default;

	public bool PaletteDropAt(Vector2 globalPos) {
		if (!DropOnPaletteDeletes || _paletteDock == null || !_paletteDock.IsVisibleInTree()) {
			return false;
		}
		// The dock's hit area is widened by 32 scaled pixels on one side: to the right in
		// portrait, upward in landscape. A drop just outside the dock still deletes.
		float slop = AppTheme.S(32f);
		Rect2 dock = PaletteDockGlobalRect;
		return (_builtForPortrait ? dock.GrowIndividual(0f, 0f, slop, 0f) : dock.GrowIndividual(0f, slop, 0f, 0f)).HasPoint(globalPos);
	}

	// The canvas area left of the FAB column (or the landscape rail) when that is showing.
	public Rect2 CanvasFreeGlobalRect {
		get {
			if (_canvasHost == null) {
				return default;
			}
			Rect2 free = _canvasHost.GetGlobalRect();
			VBoxContainer column = _fabColumn;
			if (column == null || !column.IsVisibleInTree()) {
				return free;
			}
			// In the landscape rail layout the rail's left edge bounds the canvas; otherwise the
			// FAB column's left edge does.
			float railLeft = LandscapeFabRail && _fabRail != null
				? _fabRail.GetGlobalRect().Position.X
				: column.GetGlobalRect().Position.X;
			// The rect is trimmed only when that edge lies strictly inside the canvas. For
			// example, a canvas spanning x 0 to 1000 with the rail at 900 becomes 900 wide; a rail
			// at or beyond 1000 leaves it unchanged.
			if (railLeft > free.Position.X && railLeft < free.End.X) {
				free.Size = new Vector2(railLeft - free.Position.X, free.Size.Y);
			}
			return free;
		}
	}

	public bool LaunchOnly => _launchOnly;

	public bool PaletteScrollable {
		get {
			if (_paletteScroll == null) {
				return false;
			}
			// The palette counts as scrollable only when content exceeds the visible page by more
			// than half a pixel. For example, MaxValue 500 with Page 480 leaves 20, so it scrolls.
			if (PaletteScrollsHorizontally) {
				if (_paletteScroll.HorizontalScrollMode == ScrollContainer.ScrollMode.Disabled) {
					return false;
				}
				HScrollBar hbar = _paletteScroll.GetHScrollBar();
				return hbar.MaxValue - hbar.Page > 0.5;
			}
			if (_paletteScroll.VerticalScrollMode == ScrollContainer.ScrollMode.Disabled) {
				return false;
			}
			VScrollBar vbar = _paletteScroll.GetVScrollBar();
			return vbar.MaxValue - vbar.Page > 0.5;
		}
	}

	/// <summary>
	/// The palette scrolls horizontally only in the landscape-phone layout; every other layout
	/// scrolls vertically.
	/// </summary>
	public bool PaletteScrollsHorizontally => _builtForLandscapePhone;

	public void Undo() {
		if (_undoStack.Count == 0) {
			return;
		}

		// The top entry is read, not popped, so a step refused by the reach check leaves both
		// stacks untouched.
		CraftBlueprint entry = _undoStack.Last.Value;
		GridBlueprint restored = HistoryBlueprint(entry);
		if (!AcceptEmbeddedReachEdit(_blueprint, restored)) {
			return;
		}
		GridBlueprint before = _blueprint;
		// The current state is pushed to redo before the undo entry is removed, so Redo can return
		// to exactly this point.
		_redoStack.AddLast(SnapshotBlueprint());
		_undoStack.RemoveLast();
		// The restored blueprint keeps the current stages. ReconcileStagesAfterHistoryStep then
		// merges in the stages recorded in the entry.
		RestoreBlueprint(restored.With(stages: before.Stages));
		ReconcileStagesAfterHistoryStep(before, entry.Blueprint.Stages);
		_flightProgram = entry.Program;
		_flightProgramArmed = entry.ProgramArmed;
		_unreadableProgram = entry.UnreadableProgram;
		// Undoing a clear moves the marker onto the redo snapshot just pushed. The old name comes
		// back only if the field still shows the default name, so a name typed since the clear is
		// kept.
		if (ReferenceEquals(entry, _clearRocketUndoEntry)) {
			_clearRocketUndoEntry = null;
			_clearRocketRedoEntry = _redoStack.Last.Value;
			if (EffectiveRocketName(_nameEdit.Text) == DefaultRocketName) {
				SetNameField(entry.Blueprint.Name);
			}
		}
		// This runs after the restore, so the blueprint name always ends up matching the name
		// field rather than the snapshot.
		ReapplyNameField();
		// The selection is pruned to what exists in the restored blueprint before frames are
		// activated and the UI is refreshed.
		PruneSelectionToBlueprint();
		ActivateFrameOfSelection();
		RefreshAll();
		_canvas.QueueRedraw();
	}

	public void Redo() {
		if (_redoStack.Count == 0) {
			return;
		}

		// Redo mirrors Undo: read the top entry, run the reach check, then push the current state
		// onto undo before popping.
		CraftBlueprint entry = _redoStack.Last.Value;
		GridBlueprint restored = HistoryBlueprint(entry);
		if (!AcceptEmbeddedReachEdit(_blueprint, restored)) {
			return;
		}
		GridBlueprint before = _blueprint;
		_undoStack.AddLast(SnapshotBlueprint());
		_redoStack.RemoveLast();
		RestoreBlueprint(restored.With(stages: before.Stages));
		ReconcileStagesAfterHistoryStep(before, entry.Blueprint.Stages);
		_flightProgram = entry.Program;
		_flightProgramArmed = entry.ProgramArmed;
		_unreadableProgram = entry.UnreadableProgram;
		// Redoing a clear resets the name to the default and re-marks the undo snapshot just
		// pushed, so the clear can be undone again.
		if (ReferenceEquals(entry, _clearRocketRedoEntry)) {
			_clearRocketRedoEntry = null;
			_clearRocketUndoEntry = _undoStack.Last.Value;
			SetNameField(DefaultRocketName);
		}
		ReapplyNameField();
		PruneSelectionToBlueprint();
		ActivateFrameOfSelection();
		RefreshAll();
		_canvas.QueueRedraw();
	}

	// Names the blueprint from the name field (a blank field reads as the default name).
	// A matching name is a no-op.
	private void ReapplyNameField() {
		// A missing name field is treated like a blank one, which gives the default name.
		string typed = _nameEdit?.Text;
		string name = string.IsNullOrWhiteSpace(typed) ? DefaultRocketName : typed;
		if (_blueprint.Name != name) {
			_blueprint = _blueprint.With(name);
		}
	}

	// A suspended journey waits on the session: the builder offers to resume it or to discard it.
	// Never in story mode.
	private bool WaitingJourneyAvailable {
		get {
			if (_storyMode) return false;
			SessionClient client = FrontendHost.Session?.Client;
			// A nonzero suspended-journey clock is what marks a journey as waiting.
			return client != null && client.SuspendedJourneyClock != 0UL;
		}
	}

	// The journey's name and craft count, Discard (behind a confirm) and Resume.
	internal void OpenWaitingJourney() {
		if (!WaitingJourneyAvailable) {
			return;
		}

		SessionClient client = FrontendHost.Session?.Client;
		if (client == null) {
			return;
		}
		// If a modal from an earlier call is still valid and not closing, it is reused instead of
		// opening a second one.
		if (_waitingJourneyModal is { } existing && GodotObject.IsInstanceValid(existing) && !existing.IsClosing) {
			return;
		}

		UiModal modal = UiModal.Open(
			_host,
			Loc.T("WAITING JOURNEY"),
			CategoryPopupBaseWidth);
		modal.CloseOnBackdropTap = true;
		_waitingJourneyModal = modal;
		// The field is cleared only if it still points at this modal, so a later modal is not
		// forgotten when this one closes.
		modal.Closing += () => {
			if (ReferenceEquals(_waitingJourneyModal, modal)) {
				_waitingJourneyModal = null;
			}
		};
		VBoxContainer box = modal.Content;
		// The count selects the plural form; {0} is the craft count and {1} is the journey name,
		// falling back to "Your journey".
		box.AddChild(UiKit.BodyLabel(Loc.P(
			client.SuspendedJourneyCraftCount,
			"{1}: {0} craft waiting on your journey. Resume it to fly them, or discard it to start another.",
			"{1}: {0} craft waiting on your journey. Resume it to fly them, or discard it to start another.",
			client.SuspendedJourneyName ?? Loc.T("Your journey"))));

		// The clock is captured when the modal opens, so Discard targets the journey that was
		// shown.
		ulong clock = client.SuspendedJourneyClock;
		modal.AddAction(Loc.T("DISCARD"), () => {
			UiModal.Confirm(
				_host,
				Loc.T("DISCARD JOURNEY?"),
				Loc.T(JourneyTravelText.DiscardWarning),
				Loc.T("DISCARD"),
				() => {
					client.DiscardSuspendedJourney(clock);
					modal.Close();
				},
				destructive: true);
		});
		// If the resume request fails, the modal stays open. On success the client is remembered,
		// and TickWaitingJourney finishes the scene change.
		Button resume = modal.AddAction(Loc.T("RESUME"), () => {
			if (!client.ResumeSuspendedJourney()) {
				return;
			}
			_resumingJourneyClient = client;
			modal.Close();
		}, primary: true);
		// The disabled state is set once, when the modal opens.
		resume.Disabled = !client.CanResumeSuspendedJourney;
	}

	// The host tick's other half: once the resume this panel asked for takes hold, load the flight
	// scene. Also refreshes the top-bar overflow when the journey's state changes and closes an
	// open dialog once the journey is gone.
	private void TickWaitingJourney() {
		SessionClient client = FrontendHost.Session?.Client;
		ulong clock = client?.SuspendedJourneyClock ?? 0UL;
		bool resumable = client?.CanResumeSuspendedJourney ?? false;
		bool discardable = client?.CanDiscardSuspendedJourney ?? false;
		// The tuple comparison refreshes the top-bar overflow once per change in client, clock or
		// flags, not on every tick.
		var shown = (client, clock, resumable, discardable);
		if (_shownWaitingJourney != shown) {
			_shownWaitingJourney = shown;
			RefreshTopBarOverflow();
			// A clock of zero means the journey is gone, so any open waiting-journey modal is
			// closed.
			if (clock == 0UL && _waitingJourneyModal is { } modal && GodotObject.IsInstanceValid(modal)) {
				modal.Close();
			}
		}

		if (_resumingJourneyClient is not { } pending) {
			return;
		}
		// A pending resume ends in one of three ways: the session client was replaced; the client
		// entered its journey, which loads the flight scene; or it is no longer waiting on the
		// resume. Otherwise the check repeats on the next tick.
		if (!ReferenceEquals(pending, client)) {
			_resumingJourneyClient = null;
		} else if (pending.IsJourney) {
			_resumingJourneyClient = null;
			LoadingCurtain.ChangeScene(_host, "res://scenes/flight.tscn", pending.SuspendedJourneyName ?? "Journey");
		} else if (!pending.SuspendedJourneyResumePending) {
			_resumingJourneyClient = null;
		}
	}

	// ----------------------------------------------------------------- rocket-wide weapon colors
	// A laser bolt's color is a per-instance override stored on the placed part's GridPart.
	private static bool HasWeaponColorSetting(PartDef def) => def?.Laser != null;
	/// <summary>
	/// Returns the first selected part whose definition carries a laser, meaning one that has a
	/// bolt color.
	/// </summary>
	private GridPart SelectedWeaponColorPart() => FirstSelectedPartWhere(static def => HasWeaponColorSetting(def));

	private void AddWeaponColorSetting(VBoxContainer root, GridPart weapon, string labelOverride) {
		string label = Loc.T(labelOverride ?? WeaponColorLabel);
		var setting = SettingRow();
		setting.Name = "WeaponColorSetting";
		setting.AddChild(UiKit.SectionLabel(label.ToUpperInvariant(), false));
		var grid = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		int? current = weapon.WeaponColorRgb;
		// `selected` indexes `swatches` in the order they're added: 0 = Default, then the presets,
		// then "custom".
		var swatches = new List<Button>(WeaponColorPresets.Length + 2);
		// An unset color selects Default at index 0. A set color starts unmatched (-1) until a
		// preset equal to it is found.
		int selected = current == null ? 0 : -1;
		Button defaultSwatch = NewSwatchButton(Loc.T("Default"), true);
		ApplySwatchGlyph(defaultSwatch, LucideIcons.RotateCcw);
		defaultSwatch.Pressed += () => { UiAudio.Instance?.PlayClick(); PickWeaponColor(null); };
		swatches.Add(defaultSwatch);
		foreach ((string swatchLabel, int rgb) in WeaponColorPresets) {
			Button swatch = NewSwatchButton(Loc.T(swatchLabel), true);
			AddSwatchInset(swatch, new ColorRect { Color = DecalDraw.ColorFromArgb(OpaqueArgb(rgb)), MouseFilter = Control.MouseFilterEnum.Ignore });
			int swatchRgb = rgb;
			swatch.Pressed += () => { UiAudio.Instance?.PlayClick(); PickWeaponColor(swatchRgb); };
			if (current == rgb) selected = swatches.Count;
			swatches.Add(swatch);
		}
		// An unmatched color selects Custom, whose index equals the count before it is added. For
		// example, with four presets Default is 0, the presets are 1 to 4, and Custom is 5.
		if (selected < 0) selected = swatches.Count;
		Button customSwatch = NewSwatchButton(Loc.T("Custom color"), true);
		ApplySwatchGlyph(customSwatch, LucideIcons.Plus);
		// The picker opens on the current override, or else the part's authored bolt color, forced
		// opaque. Its result is masked to 24-bit RGB, and a null result clears the override back
		// to Default.
		customSwatch.Pressed += () => BuilderColorPicker.Open(_host, label,
			OpaqueArgb(current ?? AuthoredWeaponColorRgb(weapon)),
			true,
			argb => PickWeaponColor(argb == null ? null : (int)(argb & 0xFFFFFFu)),
			false,
			null);
		swatches.Add(customSwatch);

		foreach (var swatch in swatches) {
			grid.AddChild(swatch);
		}
		ApplySwatchSelection(swatches, i => i == selected);
		FitSwatchGrid(grid);
		setting.AddChild(grid);
		root.AddChild(setting);
	}

	/// <summary>
	/// The authored color is the catalog laser's bolt color, or the default bolt color when the
	/// part does not resolve or has no laser.
	/// </summary>
	private static int AuthoredWeaponColorRgb(GridPart weapon)
		=> (PartCatalog.Resolve(weapon)?.Laser?.BoltColor ?? LaserSpec.DefaultBoltColor).ToRgb();
	/// <summary>
	/// Any high byte of rgb is discarded and alpha is set to FF; for example, 0x123456 becomes
	/// 0xFF123456.
	/// </summary>
	private static uint OpaqueArgb(int rgb) => (uint)(0xFF000000 | ((uint)rgb & 0xFFFFFFu));

	// A symbol swatch face over the LucideIcons font; the colors are UI roles (AppTheme).
	private static void ApplySwatchGlyph(Button button, string glyph) {
		button.AddThemeFontOverride("font", LucideIcons.Font);
		button.Text = glyph;
		button.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(14));
		UiThemeBinding.AddUiColorOverride(button, "font_color", AppTheme.TextPrimary);
		UiThemeBinding.AddUiColorOverride(button, "font_hover_color", AppTheme.AccentBright);
		UiThemeBinding.AddUiColorOverride(button, "font_pressed_color", AppTheme.AccentBright);
	}

	/// <summary>
	/// The settings popup is rebuilt only when some part actually changed. The rebuild is deferred,
	/// so it runs after the current button-press handling has finished.
	/// </summary>
	private void PickWeaponColor(int? rgb) {
		if (SetSelectedWeaponColor(rgb)) {
			Callable.From(RebuildPartSettingsPopup).CallDeferred();
		}
	}

	// Stamps `rgb` on every selected weapon; parts without a bolt color or already at `rgb` are left as they are.
	private bool SetSelectedWeaponColor(int? rgb) => UpdateSelectedParts(p =>
		!HasWeaponColorSetting(PartCatalog.Resolve(p)) || p.WeaponColorRgb == rgb
			? null
			: new GridPart(p) { WeaponColorRgb = rgb });


	private readonly List<string> _leftOutPartIds = [];
	private readonly Dictionary<ResourceKind, BuilderStatReadout> _colonyCosts = [];
	private PaletteTab[] _categoryStripTabs = [];
	private readonly Dictionary<string, DecalAsset> _customDecalAssets = new();
	private double _decalGroupScaleMinX = 1, _decalGroupScaleMinY = 1;
	private readonly Dictionary<string, DecalAsset> _importedAssets = new(StringComparer.Ordinal);
	private readonly List<PaletteTile> _embeddedCostTiles = [];
	private readonly Dictionary<PartChoice, int> _embeddedBagCounts = [];
	private readonly Dictionary<PartChoice, double> _embeddedPaletteDryMass = [];
	private int _embeddedBagCatalogGeneration = -1;
	private IReadOnlySet<string> _embeddedErrorPartIds = new HashSet<string>();
	private readonly Dictionary<ResourceKind, EvaMaterialGauge> _embeddedGauges = [];
	private string _embeddedMaterialsKey = "";
	private Button[] _fabPriority = [];
	private string[] _fabLabels = [];
	private bool[] _fabRelevant = [], _fabOverflowed = [];
	private FramePose _viewPose = FramePose.Identity;
	private double _groupScaleMinX = 1, _groupScaleMinY = 1;
	private int _importPresenceCount = -1; // cache generation the answer was computed at (-1 unknown)
	private string _issuesChipGlyph = IssueAlertGlyph;
	private UiColor _issuesChipTint = AppTheme.Warning;
	private string _issuesChipFullText = "";
	private UiColor _issueHighlightTint = AppTheme.Warning;
	private readonly BuilderLayerVisibility _layerVisibility = new();
	private readonly List<LayerRow> _layerRows = [];
	private int _layersFabGeneration = -1;
	private string _savedFolder = "", _rocketFolder = "";
	private int _editStartIndex = -1;
	private PaintTool _lastShapeTool = PaintTool.Rectangle;   // most recently used shape tool
	private string _paintFlyoutAnchorName = "";
	private ProgressionState _progressionState = new();
	// Per-instance mirror opt-out, keyed by decal instance id.
	private readonly Dictionary<string, bool> _decalMirrorFollowers = new();
	/// <summary>
	/// The reach caches are keyed by a blueprint generation and an import count; -1 means nothing
	/// is cached yet.
	/// </summary>
	private int _reachGeneration = -1, _reachImports = -1;
	private readonly HashSet<string> _dragReachSelection = [];
	private int _dragReachGeneration = -1, _dragReachImports = -1;
	private int _placementReachGeneration = -1;  // -1 = uncached
	private int _farEditsGeneration = -1, _farEditsImports = -1;
	private readonly List<string> _benchErrors = [];
	private readonly List<GalacticDesignation.Candidate> _starDesignations = new(32);
	// The star-select find box's query.
	private string _starQuery = "";
	private int _launchStatFont = -1;
	private bool _transformMeasureSnap = true;
	/// <summary>
	/// Entries are keyed weakly by snapshot, so a stored pose is dropped once its CraftBlueprint is
	/// no longer referenced elsewhere.
	/// </summary>
	private readonly ConditionalWeakTable<CraftBlueprint, object> _embeddedHistoryPoses = new();
	private int _sizeStep = 2;
	/// <summary>
	/// The default shape tint is stored as ARGB with full alpha.
	/// </summary>
	private uint _shapeTintArgb = 0xFFF2F1ECu;
	/// <summary>
	/// The initial state is assigned to the backing field directly, so it skips the canonicalizing
	/// setter.
	/// </summary>
	private GridBlueprint _blueprintState = new() { Name = DefaultRocketName, Parts = [] };
	private readonly HashSet<string> _selectedInstanceIds = [];
	private readonly HashSet<string> _selectedDecalInstanceIds = [];
	private readonly List<GridPart> _partClipboard = [];
	private readonly HashSet<string> _partClipboardPicked = [];
	private readonly Dictionary<string, BlueprintFrame> _partClipboardFrames = [];
	private IReadOnlyList<Decal> _partClipboardDecals = [];
	private readonly List<Decal> _decalClipboard = [];
	private string _spawnBodyId = "earth";
	private string _homeSystemId = "sol";
	private string _careerLaunchBodyId = "earth";
	private PaletteTab _activeTab = BuilderPaletteTab.Commands;
	private double _referenceImageScale = 1.0;
	private float  _referenceImageOpacity = 0.3f;
	private ProgressionSnapshot _progression = ProgressionSnapshot.Sandbox();
	private readonly HashSet<string> _builderGuidanceCompleted = [];
	private readonly HashSet<PaletteTab> _builderGuidanceVisitedTabs = [];
	private readonly BlueprintStore _store = new();
	/// <summary>
	/// Both history lists are used as stacks, with Last as the top; Undo and Redo move entries
	/// between them.
	/// </summary>
	private readonly LinkedList<CraftBlueprint> _undoStack = new();
	private readonly LinkedList<CraftBlueprint> _redoStack = new();
	private readonly BuilderButtonRepeat _historyButtonRepeat = new();
	private List<PaletteTab> _categoryPopupTabs = [];
	private bool _flightProgramArmed = true;
	private List<StageSpec> _stageDrafts = [];
	private readonly StageEditHistory _stageEditHistory = new();
}
