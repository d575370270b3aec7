using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Hud;
using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Readout;
using GarleZa.Engine;
using GarleZa.Persistence;

namespace GarleZa.UI.Hud;

// Owns the windowable instruments: which of them exist, when they are visible, how they are laid
// out, and whether the layout is being changed. HudWindowLayer keeps the rest.
//
// An instrument only becomes visible when it can show anything and it is enabled for the vessel's
// context. HUD edit mode shows every window enabled for the edited context so it can be rearranged
// or closed.
internal sealed class HudWindowManagerController
{
	public const string DevSampleId = "ascent-watch";
	private const double ClassifySeconds = 0.1;
	private const double SaveDelaySeconds = 0.6;
	private const float SnapThreshold = 8f;
	private const float EditGridStep = 16f;

	private readonly HudWindowLayer _host;
	private readonly Dictionary<string, Slot> _slots = new Dictionary<string, Slot>();
	private readonly List<Slot> _ordered = new List<Slot>();

	public HudWindowManagerController(HudWindowLayer host)
	{
		_host = host;
	}

	public HudLayout Layout { get; set; } = new HudLayout(false);
	/// <summary>
	/// Delegates, so each read follows the current theme scale.
	/// </summary>
	public System.Func<float> ColumnTop { get; set; } = () => AppTheme.S(56f);
	public System.Func<float> ScreenGutter { get; set; } = () => AppTheme.S(12f);
	public System.Func<float> RightReserve { get; set; } = () => AppTheme.S(72f);
	public System.Func<bool> HotkeysYieldToEva { get; set; } = () => false;

	// Short messages for the player; the owner decides how they are shown.
	public System.Action<string> Notice { get; set; }

	/// <summary>
	/// Falls back to the HUD canvas when there is no modal host or it returns null.
	/// </summary>
	private Godot.Node ModalHost() => Services.ModalHost?.Invoke() ?? _host;

	public bool IsShowing(string instrumentId) =>
		_slots.TryGetValue(instrumentId, out var slot) && slot.Desired && slot.Window.Visible
		&& _host.IsVisibleInTree();

	// Menu buttons set state this way instead of reaching into the private lists. Turning an
	// instrument on leaves Simple mode and expands a collapsed window.
	public void ShowWindow(string instrumentId)
	{
		_ = _editing ? _editContext : _context;
		if (Layout.Simple) Layout.Simple = false;
		Layout.SetShown(instrumentId, true);
		var state = Layout.Window(instrumentId);
		if (state is not null && state.Collapsed) Layout.SetWindow(state with { Collapsed = false });
		ScheduleSave();
	}

	public void SyncCustomWindows() =>
		CustomInstrumentRegistry.Sync(Layout.CustomWindows, ModWindows());

	// Windows whose catalog entry changed or went away are dropped; EnsureSlot builds them again.
	private void OnCatalogChanged()
	{
		// Runs backwards because DropSlot removes from _ordered during the loop.
		for (int i = _ordered.Count - 1; i >= 0; i--)
		{
			var slot = _ordered[i];
			// Identity is compared, not equality. A catalog entry replaced by a new object counts
			// as changed even if its fields match, and a missing entry (null) always counts.
			if (!ReferenceEquals(HudInstrumentCatalog.TryGet(slot.Info.Id), slot.Info))
				DropSlot(slot);
		}

		_editBar?.BuildWindowRows(HudInstrumentCatalog.All);
		_layoutDirty = true;
	}

	private void DropSlot(Slot slot)
	{
		slot.Instrument.Teardown();
		_ordered.Remove(slot);
		_slots.Remove(slot.Info.Id);
		// Teardown and bookkeeping run first so a window freed elsewhere still leaves no stale
		// slot behind.
		if (!GodotObject.IsInstanceValid(slot.Window)) return;
		_host.RemoveChild(slot.Window);
		slot.Window.QueueFree();
	}

	// Player-made windows get an edit action that opens their definition in the editor.
	private void AttachCustomWindow(Slot slot)
	{
		if (!CustomInstrumentRegistry.IsPlayerWindow(slot.Info.Id)) return;
		slot.Window.EditRequested = custom =>
		{
			// Player window ids are "custom:" followed by the definition id, for example
			// "custom:abc" gives "abc", which is what Layout.CustomWindow looks up.
			string id = custom.InstrumentId.Substring("custom:".Length);
			var def = Layout.CustomWindow(id);
			if (def is not null) OpenWindowEditor(def);
		};
	}

	// Layout.CustomWindows is the single source of truth. Edits replace one entry and keep
	// the rest.
	private void OpenWindowEditor(CustomInstrumentDef existing)
	{
		_ = _editing ? _editContext : _context;
		HudWindowEditorDialog.Open(ModalHost(), existing, Layout, Services,
			def =>
			{
				// Captured before SetCustomWindow, which stores the definition. Only a new window
				// is switched on; an edited one keeps its visibility.
				bool created = existing is null;
				// A false result means the definition was not stored. Nothing is shown, synced or
				// saved in that case.
				if (!Layout.SetCustomWindow(def))
				{
					Notice?.Invoke(Loc.F("A HUD holds at most {0} windows of your own.", 16));
					return;
				}

				if (created) Layout.SetShown(def.InstrumentId, true);
				SyncCustomWindows();
				ScheduleSave();
			},
			existing is null
				? null
				: () =>
				{
					Layout.RemoveCustomWindow(existing.Id);
					SyncCustomWindows();
					ScheduleSave();
				});
	}

	private void CopyLayoutCode()
	{
		DisplayServer.ClipboardSet(HudLayoutCodec.EncodeShareCode(Layout));
		Notice?.Invoke(Loc.T("HUD code copied. Paste it in another game's HUD edit bar."));
	}

	// A pasted layout brings its own windows and wins on a shared id. Windows the pasted layout
	// does not mention are kept, so two sets combine instead of one erasing the other.
	private void OpenPasteCode() =>
		HudShareCodeDialog.OpenPaste(ModalHost(), Layout.Touch, pasted =>
		{
			// Copied before CopyFrom replaces the list. Afterwards only ids the pasted layout
			// lacks are added back, so the pasted definition wins on a shared id.
			var keep = new List<CustomInstrumentDef>(Layout.CustomWindows);
			Layout.CopyFrom(pasted);
			foreach (var def in keep)
				if (Layout.CustomWindow(def.Id) is null) Layout.SetCustomWindow(def);
			SyncCustomWindows();
			ScheduleSave();
			Notice?.Invoke(Loc.T("HUD layout applied."));
		});

	// The editor's own example: one of every row kind and a few buttons. Public so dev
	// commands can build the same instrument.
	public static CustomInstrumentDef DevSampleWindow() => new()
	{
		Id = DevSampleId,
		Title = "Ascent watch",
		Rows =
		[
			new() { Kind = CustomRowKind.Stat, Stat = ReadoutStat.BurnTime },
			new()
			{
				Kind = CustomRowKind.Formula, Label = "Ap minus Pe",
				Formula = "apoapsis_altitude - periapsis_altitude", Unit = "km",
			},
			new()
			{
				Kind = CustomRowKind.Formula, Label = "Speed to orbit",
				Formula = "circular_orbit_speed - speed",
			},
			new() { Kind = CustomRowKind.Bar, Label = "Throttle", Formula = "throttle", MaxValue = 1 },
			new() { Kind = CustomRowKind.Bar, Label = "Fuel", Formula = "fuel_fraction", MaxValue = 1 },
			new() { Kind = CustomRowKind.Text,
				Text = "Stage at 45 km, then hold prograde to the edge of space." },
		],
		Buttons =
		[
			new() { Label = "Stage", Action = HudActionKind.Stage },
			new() { Label = "Warp Ap", Action = HudActionKind.WarpTo,
				WarpTarget = HudEventKind.Apoapsis },
			new() { Label = "SAS", Action = HudActionKind.ToggleSas },
			new() { Label = "Map", Action = HudActionKind.OpenMap },
		],
	};

	public void DevAddSampleWindow()
	{
		var def = DevSampleWindow();
		if (Layout.CustomWindow(def.Id) is null) Layout.SetCustomWindow(def);
		Layout.SetShown(def.InstrumentId, true);
		SyncCustomWindows();
	}

	public void DevOpenEditor(bool sample) =>
		OpenWindowEditor(sample ? Layout.CustomWindow(DevSampleId) : null);

	public void DevOpenPaste()
	{
		OpenPasteCode();
		// Set the code as typed so the dev command exercises the dialog's validation path,
		// not just its presence.
		string code = HudLayoutCodec.EncodeShareCode(Layout);
		// Deferred so the dialog opened above is in the tree before it is searched for. The code
		// is captured beforehand. owned: false is needed because nodes built in code have no
		// owner.
		Callable.From(() =>
		{
			if (_host.GetTree().Root.FindChild("CodeField", recursive: true, owned: false)
				is LineEdit code_field)
			{
				code_field.Text = code;
				// Assigning Text does not emit text_changed in Godot, so the signal is raised by
				// hand to run the dialog's handler.
				code_field.EmitSignal(LineEdit.SignalName.TextChanged, code);
			}
		}).CallDeferred();
	}

	// A window with both dimensions saved is exact on purpose: its author set the number.
	private static bool HasFixedSize(HudWindowState saved) =>
		saved is { Stacked: false, Width: not null, Height: not null };

	// A free-sized window is at least its stock default size; collapsed, square and
	// viewport-scaled windows keep their natural size.
	private static Vector2 InitialWindowSize(DeckWindow window, Vector2 natural)
	{
		if (window.Collapsed || window.SquareBody || window.ScalesBody) return natural;
		var preferred = HudWindowDefaults.Size(window.InstrumentId);
		// The scroll gutter is added to the natural width before comparing. For example, natural
		// 280 + gutter 12 against a default of 260 gives 292.
		return new Vector2(Mathf.Max(natural.X + window.ScrollGutter, AppTheme.Deck.S((float)preferred.Item1)),
			Mathf.Max(natural.Y, AppTheme.Deck.S((float)preferred.Item2)));
	}

	// Records where each open, settled pinned window ended up so the layout restores it.
	private void RememberWindowGeometry()
	{
		foreach (var slot in _ordered)
		{
			var window = slot.Window;
			var saved = Layout.Window(slot.Info.Id);
			// Windows mid-gesture are skipped because their rectangle is not final. Collapsed ones
			// are skipped because their height is not the open height.
			if (!window.Visible || window.Collapsed || window.IsDragging || window.IsResizing) continue;
			// A fixed size is theirs; reflowing it defeats the length they asked for.
			if (HasFixedSize(saved) && saved!.GeometryDensity is not null) continue;
			// Stacked windows belong to their column and keep their stacked state.
			if (!IsPinned(saved)) continue;

			var screen = _host.Size;
			var rect = RectOf(window);
			var anchor = HudSnap.NearestAnchor(rect, screen.X, screen.Y);
			(double x, double y) = HudSnap.OffsetFor(anchor, rect, screen.X, screen.Y);
			// Every open, settled pinned window is written unstacked at its nearest anchor.
			Layout.SetWindow((saved ?? new HudWindowState { InstrumentId = slot.Info.Id }) with
			{
				Stacked = false,
				Anchor = anchor,
				OffsetX = System.Math.Round(x / DesignScale, 2),
				OffsetY = System.Math.Round(y / DesignScale, 2),
				Width = System.Math.Round(rect.Width / DesignScale, 2),
				Height = System.Math.Round(rect.Height / DesignScale, 2),
				GeometryDensity = AppTheme.Deck.Density,
				ClipHeight = true,
			});
			ScheduleSave();
		}
	}

	// Menu queries.
	public enum WindowListState { Hidden, HiddenEmpty, Shown, ShownEmpty }

	/// <summary>
	/// ShownEmpty means shown but with nothing to display yet. HiddenEmpty means hidden and not
	/// relevant in the context.
	/// </summary>
	public WindowListState WindowStateOf(string id)
	{
		var context = _editing ? _editContext : _context;
		// In Simple mode nothing reads as shown.
		if (!Layout.Simple && Layout.IsVisible(context, id))
			return _slots.TryGetValue(id, out var slot) && slot.Desired && !slot.Instrument.HasContent
				? WindowListState.ShownEmpty
				: WindowListState.Shown;

		var info = HudInstrumentCatalog.TryGet(id);
		if (info is not null && !info.Relevant(context)) return WindowListState.HiddenEmpty;
		return WindowListState.Hidden;
	}

	public void ToggleWindow(string id)
	{
		var context = _editing ? _editContext : _context;
		// In Simple mode nothing reads as shown, so every toggle is a show and leaves Simple.
		bool show = Layout.Simple || !Layout.IsVisible(context, id);
		if (show)
		{
			if (Layout.Simple) Layout.Simple = false;
			// Editing a single context changes only that context; otherwise the instrument-wide
			// setting changes.
			if (_editing && !_allContexts)
				Layout.SetVisible(context, id, true);
			else
				Layout.SetShown(id, true);
			var state = Layout.Window(id);
			if (state is not null && state.Collapsed) Layout.SetWindow(state with { Collapsed = false });
			// Let a fresh window appear in front of — not behind — one already placed there.
			if (_slots.TryGetValue(id, out var slot))
			{
				slot.Window.Collapsed = false;
				// The last child draws over the others, so the window comes to the front, then the
				// edit bar is raised above it.
				_host.MoveChild(slot.Window, _host.GetChildCount() - 1);
				KeepEditBarOnTop();
			}
		}
		else if (_editing && !_allContexts)
		{
			Layout.SetVisible(context, id, false);
		}
		else
		{
			Layout.SetShown(id, false);
		}

		ScheduleSave();
	}

	// The guard means setting the value it already has does not write the save again.
	public void SetScalePercent(int percent)
	{
		if (Layout.ScalePercent == percent) return;
		Layout.ScalePercent = percent;
		SyncEditBar();
		ScheduleSave();
	}

	// Opens the editor with no pre-filled fields.
	public void NewCustomWindow() => OpenWindowEditor(null);

	// Mod windows are supplied per call. Empty while no mods are loaded.
	public System.Func<IReadOnlyList<CustomInstrumentDef>> ModWindows { get; set; } =
		() => System.Array.Empty<CustomInstrumentDef>();

	private readonly List<HudRect> _others = new List<HudRect>();
	private readonly List<HudRect> _fixedObstacles = new List<HudRect>();
	private readonly List<HudRect> _obstacleProbe = new List<HudRect>();
	private readonly List<HudRect> _chrome = new List<HudRect>();
	private readonly List<HudRect> _stackRects = new List<HudRect>();
	private readonly List<HudColumnWindow> _stackWindows = new List<HudColumnWindow>();
	private readonly List<bool> _stackScrolls = new List<bool>();
	private readonly List<Slot> _stackSlots = new List<Slot>();

	/// <summary>
	/// Starts at MaxValue so the very first Process classifies at once.
	/// </summary>
	private double _classifyTimer = double.MaxValue;
	private double _obstacleTimer;

	private readonly HudFrame _frame = new HudFrame();

	// HUD edit mode: whether toggles change every context or only the edited one.
	private bool _allContexts = true;

	private readonly HudSettleGate<DeckBuildStyle> _style = new();
	private readonly Dictionary<string, (object state, float scroll)> _carry = new();
	private readonly List<HudInstrumentInfo> _rebuilt = new();

	/// <summary>
	/// -1 never matches a real revision or generation, so the first Process applies visibility.
	/// </summary>
	private int _appliedRevision = -1;
	private int _appliedGeneration = -1;
	private bool _layoutDirty = true;

	private Window _root;

	private bool _hideFramePacing;

	private HudRect _resizeStartRect;

	public void DevHideFramePacing()
	{
		_hideFramePacing = true;
		FlightData?.HideFramePacing();
	}

	public HudContext Context => _context;
	public bool Editing => _editing;

	public FlightDataInstrument FlightData =>
		_slots.TryGetValue("flight", out var slot) ? slot.Instrument as FlightDataInstrument : null;

	/// <summary>
	/// Negative means no save is pending. Zero or more is the seconds left.
	/// </summary>
	private double _saveCountdown = -1;

	public bool IsInstrumentShown(string id) =>
		_slots.TryGetValue(id, out var s) && s.Desired && s.Window.Visible && _host.IsVisibleInTree();

	public bool ShowInstrument(string id)
	{
		// Outside edit mode Simple refuses, and so does an instrument that cannot be hosted in a
		// window.
		if (Layout.Simple && !_editing) return false;
		var info = HudInstrumentCatalog.TryGet(id);
		if (info is null || (info.Hosts & HudHosts.Window) == 0) return false;
		var slot = EnsureSlot(info);
		var context = _editing ? _editContext : _context;
		if (!Layout.IsVisible(context, id))
		{
			Layout.SetShown(id, true);
			ScheduleSave();
		}

		var state = Layout.Window(id);
		if (state is not null && state.Collapsed)
		{
			Layout.SetWindow(state with { Collapsed = false });
			ScheduleSave();
		}

		_host.MoveChild(slot.Window, _host.GetChildCount() - 1);
		KeepEditBarOnTop();
		return true;
	}

	public IHudInstrument Instrument(string id)
	{
		var info = HudInstrumentCatalog.TryGet(id);
		return info is null ? null : EnsureSlot(info).Instrument;
	}

	public HudServices Services { get; set; }
	public System.Action<List<HudRect>> CollectObstacles { get; set; }
	public System.Action<List<HudRect>> CollectChrome { get; set; }
	public System.Action Save { get; set; }
	public System.Action<bool> SimpleChanged { get; set; }

	public void Ready()
	{
		// Windows hang off this canvas, so everything they measure has to live on it too.
		_host.Name = "FlightDeck";
		// Ignore lets clicks on the empty parts of this full-screen canvas reach the game. The
		// windows take their own input.
		_host.MouseFilter = Control.MouseFilterEnum.Ignore;
		_host.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect,
			Control.LayoutPresetMode.Minsize);
		_host.AddToGroup("responsive_ui");
		// Repack only when the surface changes.
		_host.Resized += MarkLayoutDirty;
		_root = _host.GetTree().Root;
		_root.SizeChanged += OnWindowResized;
		// Build the theme before EnsureSlot creates the first window.
		AppTheme.Deck.Refresh(_root);
		AppTheme.Deck.SetHudScale(Layout.ScalePercent / 100f);
		AppTheme.Deck.Changed += OnDeckChanged;
		SyncCustomWindows();
	}

	public void ExitTree()
	{
		AppTheme.Deck.Changed -= OnDeckChanged;
		foreach (var slot in _ordered) slot.Instrument.Teardown();
		// The root may already be freed at exit, so the handler is removed only from a valid root.
		if (_root is not null && GodotObject.IsInstanceValid(_root)) _root.SizeChanged -= OnWindowResized;
		_root = null;
		// Flush a pending debounce rather than lose the last geometry drag.
		if (_saveCountdown >= 0) Save?.Invoke();
		_saveCountdown = -1;
	}

	public void RefreshResponsiveLayout()
	{
		if (_root is not null) AppTheme.Deck.Refresh(_root);
		_style.Mark();
		MarkLayoutDirty();
	}

	private void OnWindowResized()
	{
		if (_root is not null) AppTheme.Deck.Refresh(_root);
		_style.Mark();
		MarkLayoutDirty();
	}

	private void MarkLayoutDirty() => _layoutDirty = true;

	// -- Per-frame ---------------------------------------------------------------------------------

	public void Process(double delta)
	{
		// The save countdown runs before the vessel check, so pending saves still fire with no
		// active vessel.
		if (_saveCountdown >= 0)
		{
			_saveCountdown -= delta;
			// Fires once, when the countdown first drops below zero. It then stays negative until
			// the next ScheduleSave.
			if (_saveCountdown < 0) Save?.Invoke();
		}

		var world = Services.World;
		if (world is null || !world.HasActiveVessel) return;
		var vessel = world.ActiveVessel;

		bool vesselChanged = UpdateContext(world, vessel, delta);

		// Applied every frame because the edit bar's scale callback writes Layout.ScalePercent
		// directly. For example, 125 becomes 1.25.
		AppTheme.Deck.SetHudScale(Layout.ScalePercent / 100f);
		if (_style.Due(DeckBuildStyle.Current)) RebuildForStyle();

		var context = _editing ? _editContext : _context;
		// Visibility is reapplied only when the layout revision, context, catalog generation or
		// edit mode has changed since the last apply.
		if (Layout.Revision != _appliedRevision || context != _appliedContext
			|| HudInstrumentCatalog.Generation != _appliedGeneration || _editing != _appliedEditing) ApplyVisibility(context);

		// A hidden HUD skips refresh and layout, but visibility has already been brought up to
		// date.
		if (!_host.IsVisibleInTree()) return;

		bool solid = Services.MapOpen();
		_frame.World = world;
		_frame.Vessel = vessel;
		_frame.Navigation = Services.Navigation;
		_frame.Context = context;
		_frame.RealDelta = delta;
		_frame.TouchHud = !AppTheme.UseDesktopFlightHud;
		_frame.VesselChanged = vesselChanged;

		foreach (var slot in _ordered)
		{
			if (!slot.Desired) continue;
			var window = slot.Window;
			window.Solid = solid;
			// Collapsed windows are not refreshed, so HasContent keeps its value from the last
			// refresh.
			if (!window.Collapsed) slot.Instrument.Refresh(_frame);

			bool hasContent = slot.Instrument.HasContent;
			// An explicit show in ShownOverrides keeps a window visible even without content, with
			// a placeholder.
			bool wantExplicit = Layout.ShownOverrides.TryGetValue(slot.Info.Id, out bool explicitShow) && explicitShow;
			bool held = slot.ContentVisibility.Update(hasContent, delta);
			bool visible = _editing || wantExplicit || held;
			// A placeholder appears only when the window is shown without content. Empty EmptyText
			// falls back to the generic message.
			window.Placeholder = held ? "" : _editing || wantExplicit ?
				 slot.Instrument.EmptyText.Length > 0 ? slot.Instrument.EmptyText : Loc.T("No data for this craft") : "";

			// Visible is written only on change, so layout is not dirtied every frame.
			if (window.Visible != visible)
			{
				window.Visible = visible;
				_layoutDirty = true;
			}
		}

		// Catches size changes that arrive without a Resized signal.
		if (_host.Size != _laidOutScreen) _layoutDirty = true;

		// Obstacles are polled on the classify interval rather than every frame.
		_obstacleTimer += delta;
		if (_obstacleTimer >= ClassifySeconds)
		{
			_obstacleTimer = 0;
			if (ObstaclesMoved()) _layoutDirty = true;
		}

		if (_layoutDirty) LayoutWindows();
	}

	// A theme change rebuilds the windows on the next frame that allows it.
	private void OnDeckChanged() => _style.Mark();

	private void RebuildForStyle()
	{
		foreach (var slot in _ordered)
		{
			// A rebuild frees the window, which would end a gesture in progress, so the rebuild
			// waits until no window is being dragged or resized.
			if (slot.Window.IsDragging || slot.Window.IsResizing)
			{
				_style.Defer();
				return;
			}
		}

		// Recorded before the empty check so an empty set does not keep the style due every frame.
		_style.Built(DeckBuildStyle.Current);
		if (_ordered.Count == 0) return;

		_carry.Clear();
		_rebuilt.Clear();
		// Runs backwards because DropSlot removes from _ordered. _rebuilt therefore fills in
		// reverse, and the loop below walks it in reverse again so windows are re-added as
		// children in their original order.
		for (int i = _ordered.Count - 1; i >= 0; i--)
		{
			var slot = _ordered[i];
			_carry[slot.Info.Id] = (
				(slot.Instrument as IHudCarryState)?.CaptureState(),
				slot.Window.ScrollFraction);
			// Rebuilt below through EnsureSlot, which restores the carried state and scroll.
			_rebuilt.Add(slot.Info);
			DropSlot(slot);
		}

		for (int i = _rebuilt.Count - 1; i >= 0; i--) EnsureSlot(_rebuilt[i]);
		_carry.Clear();
		_rebuilt.Clear();
		// Forces ApplyVisibility next frame so the new windows get Desired, EditMode, Hint and
		// Collapsed again.
		_appliedRevision = -1;
		_layoutDirty = true;
	}

	// The latch that decides whether a short change of situation counts as a change of context.
	private HudContextLatch _latch;

	// A different vessel restarts classification.
	private string _latchVesselId;

	// Returns true on the first frame of a vessel.
	private bool UpdateContext(WorldState world, Vessel vessel, double delta)
	{
		bool vesselChanged = _latchVesselId != vessel.Id;
		if (vesselChanged)
		{
			_latchVesselId = vessel.Id;
			// Setting the timer to MaxValue makes the check below pass at once, so a new vessel is
			// classified on its first frame instead of up to 0.1 s later.
			_classifyTimer = double.MaxValue;
		}
		_classifyTimer += delta;
		if (_classifyTimer < ClassifySeconds) return vesselChanged;
		// The sentinel start is reported as zero elapsed time, so the first classification after a
		// vessel change or at startup adds no held time to the latch. Adding a frame's delta to
		// double.MaxValue still leaves it near MaxValue, so the test still holds.
		double elapsed = _classifyTimer >= double.MaxValue / 2 ? 0 : _classifyTimer;
		_classifyTimer = 0;
		// The latched context is passed as the previous one only after the latch has started.
		// Before that the classifier gets null.
		var raw = HudContextClassifier.For(world, vessel, _latch.Started ? _latch.Current : null);
		_context = _latch.Update(raw, elapsed);
		return vesselChanged;
	}

	private HudContext _context;
	private HudContext _editContext;
	private bool _editing;
	private HudContext _appliedContext;
	private bool _appliedEditing;
	private bool _appliedSimple;
	private bool _simpleAnnounced; // false until the first ApplyVisibility, so it fires once at startup
	private HudEditBar _editBar;
	private Vector2 _laidOutScreen;

	private void ApplyVisibility(HudContext context)
	{
		// The catalog change is handled before the generation is recorded, so it runs once per
		// generation.
		if (_appliedGeneration != HudInstrumentCatalog.Generation) OnCatalogChanged();
		_appliedRevision = Layout.Revision;
		_appliedContext = context;
		_appliedGeneration = HudInstrumentCatalog.Generation;
		_appliedEditing = _editing;
		AppTheme.Deck.SetHudScale(Layout.ScalePercent / 100f);

		// Everything is cleared first so instruments no longer visible in this context lose
		// Desired.
		foreach (var slot in _ordered) slot.Desired = false;
		// Simple mode shows no windows except while editing.
		if (!Layout.Simple || _editing)
			foreach (var id in Layout.VisibleIn(context))
			{
				var info = HudInstrumentCatalog.TryGet(id);
				if (info is not null && (info.Hosts & HudHosts.Window) != 0)
					EnsureSlot(info).Desired = true;
			}

		foreach (var slot in _ordered)
		{
			slot.Window.EditMode = _editing;
			slot.Window.Hint = Services.HotkeyLabel(slot.Info.HotkeySlot);
			if (!slot.Desired && slot.Window.Visible) slot.Window.Visible = false;
			// Collapsed is remembered per instrument.
			var state = Layout.Window(slot.Info.Id);
			slot.Window.Collapsed = state?.Collapsed ?? false;
		}

		// Announced whenever Simple changes, and once at startup.
		if (_appliedSimple != Layout.Simple || !_simpleAnnounced)
		{
			_appliedSimple = Layout.Simple;
			_simpleAnnounced = true;
			SimpleChanged?.Invoke(Layout.Simple);
		}

		SyncEditBar();
		_layoutDirty = true;
	}

	// Creates an instrument's window the first time it is needed.
	private Slot EnsureSlot(HudInstrumentInfo info)
	{
		if (_slots.TryGetValue(info.Id, out var existing)) return existing;
		// An empty set adopts the current style here, so creating the first window does not make
		// the style look due and rebuild at once.
		if (_ordered.Count == 0) _style.Built(DeckBuildStyle.Current);

		var instrument = info.Create(Services);
		if (_hideFramePacing && instrument is FlightDataInstrument fd) fd.HideFramePacing();
		var window = new DeckWindow { InstrumentId = info.Id, Title = instrument.Title, Visible = false };
		window.SetContent(instrument.BuildContent());
		if (instrument is IHudTitleActions titleActions) titleActions.AddTitleActions(window);
		if (instrument is IHudWindowScroll fit) window.MaxBodyShare = fit.MaxBodyShare;
		if (instrument is IHudResizable { KeepsSquare: true }) window.SquareBody = true;
		if (instrument is IHudResizable { ScalesToViewport: true }) window.ScalesBody = true;
		// Remove, not read, so carried state is restored only once and only during a rebuild.
		if (_carry.Remove(info.Id, out var carried))
		{
			if (carried.state is not null && instrument is IHudCarryState carry)
				carry.RestoreState(carried.state);
			window.RestoreScroll(carried.scroll);
		}

		window.CollapseToggled = OnCollapseToggled;
		window.CloseRequested = OnCloseRequested;
		window.DragStarted = OnDragStarted;
		window.DragMoved = OnDragMoved;
		window.DragEnded = OnDragEnded;
		window.DragCanceled = _ => _layoutDirty = true;
		window.Resizable = true;
		window.ResizeStarted = OnResizeStarted;
		window.ResizeMoved = OnResizeMoved;
		window.ResizeEnded = OnResizeEnded;
		window.MinimumSizeChanged += MarkLayoutDirty;
		window.NaturalSizeChanged += MarkLayoutDirty;
		_host.AddChild(window, false, Node.InternalMode.Disabled);

		var slot = new Slot { Info = info, Instrument = instrument, Window = window };
		AttachCustomWindow(slot);
		_slots[info.Id] = slot;
		_ordered.Add(slot);
		// Layout and stacking follow this order: column first, then Order within a column.
		// List.Sort is not stable, so windows with equal column and order have no fixed order
		// between them.
		_ordered.Sort((a, b) => a.Info.Column == b.Info.Column
			? a.Info.Order.CompareTo(b.Info.Order)
			: a.Info.Column.CompareTo(b.Info.Column));
		// Windows are created while HUD edit is open; keep the bar above them.
		KeepEditBarOnTop();
		return slot;
	}

	// Saved geometry is in design units, so windows keep their shape across monitor sizes.
	private float DesignScale => Mathf.Max(0.01f, AppTheme.UiScale);

	private static bool IsPinned(HudWindowState saved) => saved is not null && !saved.Stacked;

	private bool ObstaclesMoved()
	{
		_obstacleProbe.Clear();
		CollectChrome?.Invoke(_obstacleProbe);
		bool chrome = !SameRects(_obstacleProbe, _chrome);
		if (chrome)
		{
			_chrome.Clear();
			_chrome.AddRange(_obstacleProbe);
		}

		_obstacleProbe.Clear();
		CollectObstacles?.Invoke(_obstacleProbe);
		// Either list changing counts as moved.
		if (SameRects(_obstacleProbe, _fixedObstacles)) return chrome;
		_fixedObstacles.Clear();
		_fixedObstacles.AddRange(_obstacleProbe);
		return true;
	}

	private static bool SameRects(List<HudRect> a, List<HudRect> b)
	{
		if (a.Count != b.Count) return false;
		for (int i = 0; i < a.Count; i++)
		{
			var x = a[i];
			var y = b[i];
			// A 0.5 px tolerance per edge keeps subpixel jitter from forcing a relayout.
			// Rectangles are compared in list order.
			if (Math.Abs(x.X - y.X) > 0.5 || Math.Abs(x.Y - y.Y) > 0.5
				|| Math.Abs(x.Width - y.Width) > 0.5 || Math.Abs(x.Height - y.Height) > 0.5)
				return false;
		}

		return true;
	}

	// Where the column stacks start: the column top, or below the edit bar while it is shown.
	private float StackTop()
	{
		float top = ColumnTop();
		if (_editing)
		{
			var bar = _editBar;
			if (bar is not null && bar.Visible)
				top = Mathf.Max(top, bar.Position.Y + bar.Size.Y + AppTheme.Deck.S(6));
		}

		return top;
	}

	// The area the column stacks fill: inside the screen gutter, left of the right-hand reserve.
	private HudRect StackArea(Vector2 screen)
	{
		float gutter = ScreenGutter();
		float top = StackTop();
		float right = screen.X - Mathf.Max(gutter, RightReserve());
		// For example, a 1920x1080 screen with gutter 12, reserve 72 and top 56 gives x 12, width
		// 1836 and height 1012.
		return new HudRect(gutter, top, Mathf.Max(0f, right - gutter), Mathf.Max(0f, screen.Y - gutter - top));
	}

	// The area a dragged or resized window may end up in: inside the safe area and below the
	// edit bar while editing.
	private HudRect PinArea(Vector2 screen)
	{
		// Outside edit mode, pinned windows may sit one gutter above the column top.
		float top = _editing ? StackTop() : ColumnTop() - ScreenGutter();
		var insets = UiSafeArea.InsetsPx();
		float left = Mathf.Max(0f, (float)insets.Item1);
		float right = screen.X - Mathf.Max(0f, (float)insets.Item3);
		float bottom = screen.Y - Mathf.Max(0f, (float)insets.Item4);
		return new HudRect(left, top, Mathf.Max(0f, right - left), Mathf.Max(0f, bottom - top));
	}

	private bool IsStacked(Slot slot)
	{
		return slot.Window.Visible && !slot.Window.IsDragging && !slot.Window.IsResizing
			&& !IsPinned(Layout.Window(slot.Info.Id));
	}

	// Places pinned windows first, then stacks the rest in the two columns around them.
	private void LayoutWindows()
	{
		_layoutDirty = false;
		var screen = _host.Size;
		_laidOutScreen = screen;
		// A screen of 1 px or less is not laid out. The size is still recorded, so the next real
		// size marks the layout dirty through the check in Process.
		if (screen.X <= 1 || screen.Y <= 1) return;
		// On the first layout the obstacle lists may not have been polled yet.
		if (_fixedObstacles.Count == 0)
			ObstaclesMoved();

		float gap = AppTheme.Deck.S(6);
		var pinArea = PinArea(screen);

		_others.Clear();
		for (int i = 0; i < _ordered.Count; i++)
		{
			var slot = _ordered[i];
			var window = slot.Window;
			if (!window.Visible) continue;

			// The window the player is acting on is left where the pointer put it.
			if (window.IsDragging || window.IsResizing)
			{
				// A window being resized still counts as an obstacle for the stacks. A dragged one
				// does not.
				if (window.IsResizing) _others.Add(RectOf(window));
				continue;
			}

			// A pinned window keeps the rectangle it was dropped at; it yields only if the screen
			// shrank under it.
			var saved = Layout.Window(slot.Info.Id);
			// Natural, Min and Whole are refreshed for every visible window before the pinned
			// test, because ColumnWindow reads them for stacked windows later.
			slot.Natural = SizeOf(window, saved);
			slot.Min = new Vector2(window.LayoutMinimumSize.X, window.PreferredMinHeight);
			slot.Whole = window.WholeHeight;
			if (!IsPinned(saved)) continue;
			// A square only ever has the height its width gives it, reduced to fit the pin area.
			if (window.SquareBody && !window.Collapsed)
			{
				// A square's height comes from its width alone. It is recomputed against the pin
				// area only when it overflows it.
				slot.Natural = slot.Natural with { Y = SquareSize(window, slot.Natural.X, Unbounded).Y };
				if (slot.Natural.Y > pinArea.Height || slot.Natural.X > pinArea.Width)
					slot.Natural = SquareSize(window, slot.Natural.X, pinArea);
			}
			var rect = HudWindowFit.Fit(
				HudSnap.Place(saved.Anchor, saved.OffsetX * DesignScale, saved.OffsetY * DesignScale,
					slot.Natural.X, slot.Natural.Y, screen.X, screen.Y),
				pinArea, slot.Min.X, slot.Min.Y);
			float stackTop = StackTop();
			// A window below the stack top keeps clear of the chrome within the strip below it.
			var st = rect.Y >= stackTop
				? new HudRect(pinArea.X, stackTop, pinArea.Width, Mathf.Max(0, pinArea.Bottom - stackTop))
				: pinArea;
			rect = HudWindowFit.KeepClearBelow(rect, st, _chrome, gap, slot.Min.Y);
			// A free-sized window whose content would scroll is widened to make room for the
			// scroll bar. Fixed-size and square windows keep their width.
			if (!window.SquareBody && !HasFixedSize(saved)
				&& HudWindowFit.Scrolls(slot.Whole, rect.Height))
				rect = HudWindowFit.Widen(rect, pinArea,
					HudWindowFit.ScrollingWidth(slot.Natural.X, window.NaturalSize.X, window.ScrollGutter));
			Settle(window, rect);
			_others.Add(rect);
		}

		// Fixed obstacles go in after the pinned windows, so the stacks avoid both.
		_others.AddRange(_fixedObstacles);
		float stackedMax = 0;
		foreach (var slot in _ordered)
			if (IsStacked(slot) && slot.Info.Column != HudColumn.Left)
				stackedMax = Mathf.Max(stackedMax, slot.Natural.X);
		var area = StackArea(screen);
		stackedMax = Mathf.Min(stackedMax, (float)Mathf.Max(0, area.Width));
		double rightLimit =
			area.Right - (stackedMax > 0 ? stackedMax + gap : 0);
		StackSide(HudColumn.Left, area, gap, rightLimit);
		// The left column is stacked first and its rectangles are added here, so the right column
		// stacks around them.
		_others.AddRange(_stackRects);
		StackSide(HudColumn.Right, area, gap, area.X);
		RememberWindowGeometry();
	}

	// Stacks one column's windows and returns the column's inner edge.
	private double StackSide(HudColumn side, HudRect area, float gap, double innerLimit)
	{
		_stackRects.Clear();
		_stackScrolls.Clear();
		_stackSlots.Clear();
		_stackWindows.Clear();
		for (int i = 0; i < _ordered.Count; i++)
		{
			var slot = _ordered[i];
			if (slot.Info.Column != side || !IsStacked(slot)) continue;
			_stackSlots.Add(slot);
			_stackWindows.Add(ColumnWindow(slot));
		}

		bool right = side != HudColumn.Left;
		// With no windows the bound is the column's outer edge.
		if (_stackSlots.Count == 0) return right ? area.Right : area.X;

		HudColumnFit.Lay(_stackWindows, right, area, gap, innerLimit,
			_others, right, _stackRects, _stackScrolls, _fixedObstacles);

		double bound = right ? area.Right : area.X;
		for (int i = 0; i < _stackSlots.Count; i++)
		{
			var window = _stackSlots[i].Window;
			var rect = _stackRects[i];
			Settle(window, rect);
			// The bound is the innermost edge any window in the column reached.
			bound = right ? Math.Min(bound, rect.X) : Math.Max(bound, rect.Right);
		}

		return bound;
	}

	private static HudColumnWindow ColumnWindow(Slot slot)
	{
		var window = slot.Window;
		var chrome = window.Chrome;
		return new HudColumnWindow(slot.Natural.X, slot.Natural.Y, slot.Whole, slot.Min.X, slot.Min.Y,
			window.ScrollGutter, window.SquareBody && !window.Collapsed, chrome.X, chrome.Y,
			MinSquareSide(window), window.NaturalSize.X, window.LayoutMinimumSize.Y);
	}

	// The size a window asks for: its exact saved size when it has one, otherwise its natural
	// size widened by what was saved and at least its stock default.
	private Vector2 SizeOf(DeckWindow window, HudWindowState saved)
	{
		var natural = window.NaturalSize;

		if (HasFixedSize(saved))
		{
			(double sw, double sh) = HudWindowSizing.Resolve(saved!, DesignScale, AppTheme.Deck.Density,
				window.Collapsed, natural.Y);
			// An exact size is still never narrower than the content's fit width.
			return new Vector2(Mathf.Max((float)sw, window.ContentFitWidth), (float)sh);
		}

		// Collapsed, non-resizable and never-saved windows use only their natural size and stock
		// default.
		if (window.Collapsed || !window.Resizable || saved is null) return InitialWindowSize(window, natural);
		if (saved.Width is double dw) natural.X = Mathf.Max(natural.X, (float)(dw * DesignScale));
		// A height kept while open is a bound when it clips, and a floor otherwise.
		if (saved.Height is double dh)
		{
			float h = (float)(dh * DesignScale);
			// With ClipHeight the saved height caps the natural height, but never below the grip
			// minimum. Otherwise it is a floor. For example, natural 400 and saved 250 give 250
			// when clipping and 400 when not.
			natural.Y = saved.ClipHeight ? Mathf.Max(window.GripMinimumSize.Y, Mathf.Min(natural.Y, h)) : Mathf.Max(natural.Y, h);
		}

		return InitialWindowSize(window, natural);
	}

	// The biggest square the room holds: the chrome outside it is paid for first, then the
	// window's own floor.
	private static Vector2 SquareSize(DeckWindow window, float width, HudRect room)
	{
		var chrome = window.Chrome;
		(double w, double h) = HudWindowFit.Square(width, window.LayoutMinimumSize.X,
			chrome.X, chrome.Y, MinSquareSide(window), room.Width, room.Height);
		return new Vector2((float)w, (float)h);
	}

	// The floor a square window can't shrink past: its content's minimum width, or 0 for a
	// window without content.
	private static double MinSquareSide(DeckWindow window) =>
		window.Content?.GetCombinedMinimumSize().X ?? 0;

	// Moves and sizes through the deck's own entry point so the window caches what it would
	// otherwise measure on its next own layout pass in the same frame.
	private static void Settle(DeckWindow window, HudRect rect) =>
		window.SettleTo(new Rect2(
			AppTheme.Deck.SnapToPixel((float)rect.X), AppTheme.Deck.SnapToPixel((float)rect.Y),
			Mathf.Round((float)rect.Width), Mathf.Round((float)rect.Height)), false);

	// Both write only when the value changes, so a window that does not move is not relaid.
	private static void Resize(DeckWindow window, HudRect rect)
	{
		var size = new Vector2(Mathf.Round((float)rect.Width), Mathf.Round((float)rect.Height));
		if (window.Size != size) window.Size = size;
	}

	private static void Put(DeckWindow window, HudRect rect)
	{
		var at = new Vector2(AppTheme.Deck.SnapToPixel((float)rect.X), AppTheme.Deck.SnapToPixel((float)rect.Y));
		if (window.Position != at) window.Position = at;
	}

	private static HudRect RectOf(Control control) => new HudRect(
		control.Position.X, control.Position.Y, control.Size.X, control.Size.Y);

	// -- Window actions ----------------------------------------------------------------------------

	private Slot SlotOf(DeckWindow window) => _slots.TryGetValue(window.InstrumentId, out var slot) ? slot : null;

	// The saved state for a window, or a stacked default when the window has none yet.
	private HudWindowState StateFor(DeckWindow window)
	{
		var state = Layout.Window(window.InstrumentId);
		if (state is null)
		{
			state = new HudWindowState { InstrumentId = window.InstrumentId, Stacked = true };
		}
		return state;
	}

	private void OnCollapseToggled(DeckWindow window)
	{
		var state = StateFor(window);
		Layout.SetWindow(state with
		{
			Collapsed = !window.Collapsed,
			Anchor = HudAnchor.TopLeft,
			OffsetX = window.Position.X / DesignScale,
			OffsetY = window.Position.Y / DesignScale,
		});
		window.Collapsed = !window.Collapsed;
		ScheduleSave();
	}

	// Editing a single context hides the window there only; otherwise it is hidden everywhere.
	private void OnCloseRequested(DeckWindow window)
	{
		var context = _editing ? _editContext : _context;
		if (_editing && !_allContexts) Layout.SetVisible(context, window.InstrumentId, false);
		else Layout.SetShown(window.InstrumentId, false);
		ScheduleSave();
	}

	private void OnDragStarted(DeckWindow window)
	{
		_host.MoveChild(window, _host.GetChildCount() - 1);
		// Still above the window being dragged.
		KeepEditBarOnTop();
	}

	// Bounds the grabbed window while it follows the pointer: it snaps to other windows and the
	// screen edge, and stays inside the pin area. Persistence waits for `OnDragEnded`.
	private void OnDragMoved(DeckWindow window, Vector2 topLeft)
	{
		var screen = _host.Size;
		_others.Clear();
		for (int i = 0; i < _ordered.Count; i++)
		{
			var other = _ordered[i].Window;
			if (other != window && other.Visible)
				_others.Add(RectOf(other));
		}

		_others.AddRange(_fixedObstacles);

		float gap = AppTheme.S(SnapThreshold);
		var snapped = HudSnap.Snap(new HudRect(topLeft.X, topLeft.Y, window.Size.X, window.Size.Y),
			screen.X, screen.Y, _others, gap, ScreenGutter(), AppTheme.Deck.S(6));
		float stackTop = StackTop();
		// Within the snap threshold the top edge is pulled onto the stack top.
		if (Math.Abs(snapped.Y - stackTop) <= gap) snapped = snapped.At(snapped.X, stackTop);
		// Clamped after snapping, so a snap can never leave the window outside the pin area.
		Put(window, HudColumnLayout.ClampInto(snapped, PinArea(screen)));
	}

	// A drop persists anchored so the layout survives a resolution change.
	private void OnDragEnded(DeckWindow window)
	{
		var screen = _host.Size;
		var rect = RectOf(window);
		var anchor = HudSnap.NearestAnchor(rect, screen.X, screen.Y);
		(double x, double y) = HudSnap.OffsetFor(anchor, rect, screen.X, screen.Y);
		// A drop ends the stack's say over the window.
		var state = Layout.Window(window.InstrumentId);
		Layout.SetWindow(new HudWindowState
		{
			InstrumentId = window.InstrumentId,
			Anchor = anchor,
			OffsetX = Math.Round(x / DesignScale, 2),
			OffsetY = Math.Round(y / DesignScale, 2),
			Width = window.Size.X / DesignScale,
			Height = window.Collapsed ? state?.Height : window.Size.Y / DesignScale,
			GeometryDensity = AppTheme.Deck.Density,
			ClipHeight = state?.ClipHeight ?? false,
			Collapsed = window.Collapsed,
			Options = state?.Options ?? HudWindowState.EmptyOptions,
		});
		_layoutDirty = true;
		ScheduleSave();
	}

	// True when the window is shorter than its content, so its body scrolls.
	private static bool CutsContent(DeckWindow window) =>
		HudWindowFit.Scrolls(window.NaturalSize.Y, window.Size.Y);

	private void OnResizeStarted(DeckWindow window)
	{
		var rect = RectOf(window);
		// Kept for OnResizeMoved: obstacles below this Y limit growth, and the square offset is
		// measured from it.
		_resizeStartRect = rect;
		var saved = Layout.Window(window.InstrumentId);
		// An already pinned window keeps its state until OnResizeEnded writes the new geometry.
		if (IsPinned(saved)) return;

		// A stacked window is pinned where it stands once a resize starts.
		var screen = _host.Size;
		var anchor = HudSnap.NearestAnchor(rect, screen.X, screen.Y);
		(double x, double y) = HudSnap.OffsetFor(anchor, rect, screen.X, screen.Y);
		Layout.SetWindow(new HudWindowState
		{
			InstrumentId = window.InstrumentId,
			Anchor = anchor,
			OffsetX = Math.Round(x / DesignScale, 2),
			OffsetY = Math.Round(y / DesignScale, 2),
			Width = Math.Round(window.Size.X / DesignScale, 1),
			Height = Math.Round(window.Size.Y / DesignScale, 1),
			GeometryDensity = AppTheme.Deck.Density,
			ClipHeight = CutsContent(window),
			Collapsed = window.Collapsed,
			Options = saved?.Options ?? HudWindowState.EmptyOptions,
		});
	}

	// Only the dragged edges move; a square takes its height from its width.
	private void OnResizeMoved(DeckWindow window, Rect2 wanted)
	{
		var screen = _host.Size;
		float gutter = ScreenGutter();
		float gap = AppTheme.Deck.S(6);
		var area = PinArea(screen);
		// Fixed obstacles below the window's starting position limit how far down it may grow.
		float limit = screen.Y - gutter;
		foreach (var obstacle in _fixedObstacles)
			if (obstacle.Y > _resizeStartRect.Y
				&& obstacle.X < wanted.End.X && obstacle.Right > wanted.Position.X)
				limit = Mathf.Min(limit, (float)obstacle.Y - gap);
		var chromeArea = new HudRect(area.X, area.Y, Mathf.Max(0, screen.X - gutter - area.X),
			Mathf.Max(0, limit - area.Y));
		// No reported edge is treated as the bottom-right grip.
		var constraint = window.ResizingEdges == HudResizeEdges.None ? HudResizeEdges.Right | HudResizeEdges.Bottom
			: window.ResizingEdges;

		_others.Clear();
		foreach (var other in _ordered)
			if (other.Window != window && other.Window.Visible) _others.Add(RectOf(other.Window));
		_others.AddRange(_fixedObstacles);

		var wantedRect = new HudRect(wanted.Position.X, wanted.Position.Y, wanted.Size.X, wanted.Size.Y);
		// Snapping pulls the dragged edge onto a neighbour or the screen edge...
		wantedRect = HudSnap.Resize(wantedRect, screen.X, screen.Y, _others,
			AppTheme.S(SnapThreshold), gutter, gap, constraint);
		// ...and the result is fitted to the room and the window's minimum size.
		var minimum = window.GripMinimumSize;
		wantedRect = HudResizeGeometry.Fit(_resizeStartRect, wantedRect, constraint, chromeArea,
			minimum.X, minimum.Y, window.SquareBody ? _resizeStartRect.Height - _resizeStartRect.Width : null);
		Resize(window, wantedRect);
		Put(window, wantedRect);
	}

	// A stacked window keeps its place in the stack and saves only its size; a pinned one saves
	// its position as well.
	private void OnResizeEnded(DeckWindow window)
	{
		var saved = Layout.Window(window.InstrumentId);
		double w = Math.Round(window.Size.X / DesignScale, 1);
		double h = Math.Round(window.Size.Y / DesignScale, 1);

		if (!IsPinned(saved))
		{
			Layout.SetWindow((saved ?? new HudWindowState { InstrumentId = window.InstrumentId, Stacked = true }) with
			{
				Width = w,
				Height = h,
				GeometryDensity = AppTheme.Deck.Density,
				ClipHeight = CutsContent(window),
				Collapsed = window.Collapsed,
			});
			_layoutDirty = true;
			ScheduleSave();
			return;
		}

		// Anchor and position are written from what the window now shows.
		var screen = _host.Size;
		var rect = RectOf(window);
		var anchor = HudSnap.NearestAnchor(rect, screen.X, screen.Y);
		(double x, double y) = HudSnap.OffsetFor(anchor, rect, screen.X, screen.Y);
		Layout.SetWindow(new HudWindowState
		{
			InstrumentId = window.InstrumentId,
			Anchor = anchor,
			OffsetX = Math.Round(x / DesignScale, 2),
			OffsetY = Math.Round(y / DesignScale, 2),
			Width = w,
			Height = h,
			GeometryDensity = AppTheme.Deck.Density,
			ClipHeight = CutsContent(window),
			Collapsed = window.Collapsed,
			Options = saved.Options,
		});
		_layoutDirty = true;
		ScheduleSave();
	}

	// Save after the user stops adjusting; repeated changes reset the countdown rather than writing every frame.
	private void ScheduleSave() => _saveCountdown = SaveDelaySeconds;

	// The same sequence a grip drag produces, driven from a dev command.
	public void DevGripDrag(string id, float dx, float dy)
	{
		if (!_slots.TryGetValue(id, out var slot) || !slot.Window.Visible)
			return;
		var window = slot.Window;
		OnResizeStarted(window);
		OnResizeMoved(window,
			new Rect2(window.Position, window.Size + new Vector2(dx, dy)));
		OnResizeEnded(window);
		_layoutDirty = true;
	}

	public void DevResize(string id, double width, double height)
	{
		var saved = Layout.Window(id) ?? new HudWindowState { InstrumentId = id, Stacked = true };

		double naturalHeight = _slots.TryGetValue(id, out var slot)
			? slot.Window.NaturalSize.Y / DesignScale
			: double.MaxValue;
		Layout.SetWindow(saved with
		{
			Width = width,
			Height = height,
			GeometryDensity = AppTheme.Deck.Density,
			ClipHeight = height < naturalHeight - 0.5,
		});
		_layoutDirty = true;
	}

	public IHudInstrument InstrumentFor(string id) =>
		_slots.TryGetValue(id, out var slot) ? slot.Instrument : null;

	// Shows an instrument and expands it. Returns false in Simple mode or for an unknown id.
	public bool Reveal(string id)
	{
		if (Layout.Simple || HudInstrumentCatalog.TryGet(id) is null) return false;
		var context = _editing ? _editContext : _context;
		if (!Layout.IsVisible(context, id)) Layout.SetShown(id, true);
		var state = Layout.Window(id);
		if (state is not null && state.Collapsed) Layout.SetWindow(state with { Collapsed = false });
		// Applied right away, not next frame, so the slot exists and is Desired before it is
		// expanded and raised below.
		ApplyVisibility(context);
		// Non-null because the catalog was checked above.
		var slot = EnsureSlot(HudInstrumentCatalog.TryGet(id)!);
		slot.Window.Collapsed = false;
		_host.MoveChild(slot.Window, _host.GetChildCount() - 1);
		KeepEditBarOnTop();
		ScheduleSave();
		return true;
	}

	// Hides an instrument, or only collapses its window.
	public void Conceal(string id, bool hide)
	{
		if (Layout.Simple || HudInstrumentCatalog.TryGet(id) is null) return;
		var context = _editing ? _editContext : _context;
		if (hide)
		{
			Layout.SetShown(id, false);
		}
		else if (_slots.TryGetValue(id, out var slot))
		{
			// A window with no saved state collapses as a stacked default.
			Layout.SetWindow(StateFor(slot.Window) with { Collapsed = true });
			slot.Window.Collapsed = true;
		}

		ApplyVisibility(context);
		ScheduleSave();
	}

	// Set by the bar during boot so its key handler shares the toggle with the mouse.
	public System.Action ToggleMenu { get; set; }

	public bool HandleInput(InputEvent @event)
	{
		// Only fresh presses count. Key repeat (Echo) is ignored, so a held key does not toggle
		// over and over.
		if (@event is not InputEventKey key || !key.Pressed || key.Echo) return false;
		// Cancel is consumed only while editing; otherwise it stays free for other handlers.
		if (_editing && @event.IsActionPressed(ActUiCancel)) 
		{ SetEditing(false); 
		return true; }
		if (@event.IsActionPressed(ActHudArrange)) 
		{
			SetEditing(!_editing);
			return true;
		}
		
		// The edit key opens the menu; edit mode has its own key.
		if (@event.IsActionPressed(ActHudEdit) && !HotkeysYieldToEva())
		{
			if (_editing) SetEditing(false);
			else if (ToggleMenu is not null) ToggleMenu();
			else SetEditing(true); // the menu is not built yet during boot
			return true;
		}

		for (int i = 0; i < ActWindowSlots.Length; i++)
		{
			if (@event.IsActionPressed(ActWindowSlots[i])) 
			{ ToggleSlot(i + 1);
			 return true; }
		}

		return false;
	}

	public void ToggleSlot(int slot)
	{
		var info = HudInstrumentCatalog.ForSlot(slot);
		if (info is null) return;
		ToggleWindow(info.Id);
	}

	public void ToggleEditing() => SetEditing(!_editing);

	public void SetEditing(bool editing)
	{
		// Setting the current state again does nothing, so the edit bar is not re-placed and no
		// save is flushed.
		if (_editing == editing) return;
		_editing = editing;
		if (editing)
		{
			// Edit mode always opens on the live context with all-contexts toggling on.
			_editContext = _context;
			_allContexts = true;
			EnsureEditBar();
		}

		if (_editBar is not null) _editBar.Visible = editing;
		if (editing) PlaceEditBar();
		else EditBarBottomChanged?.Invoke(0f);
		_host.QueueRedraw();
		_layoutDirty = true;
		// What you leave is what you got: no waiting out a later drag.
		if (!editing && _saveCountdown >= 0) _saveCountdown = 0;
	}

	// Built the first time edit opens.
	private void EnsureEditBar()
	{
		if (_editBar is not null) return;
		_editBar = new HudEditBar
		{
			StepContext = StepEditContext,
			ToggleInstrument = ToggleInEditedContext,
			ToggleAllContexts = () => { _allContexts = !_allContexts; SyncEditBar(); },
			ScaleChanged = percent => { Layout.ScalePercent = percent; ScheduleSave(); },
			ToggleSimple = () => { Layout.Simple = !Layout.Simple; ScheduleSave(); },
			Reset = ConfirmReset,
			Done = () => SetEditing(false),
			CopyCode = CopyLayoutCode,
			PasteCode = OpenPasteCode,
			NewWindow = () => OpenWindowEditor(null),
		};
		var settings = FrontendHost.Current?.Settings;
		_editBar.Build(HudInstrumentCatalog.All,
			settings is null ? "" : GameKeyMap.BindingLabelFor(settings, (string)ActHudEdit) ?? "");

		_host.AddChild(_editBar, false, Node.InternalMode.Disabled);
		// The toolbar's height depends on its width, which is only known once it is laid out,
		// so it is placed again whenever either changes.
		_editBar.MinimumSizeChanged += PlaceEditBar;
		_host.Resized += PlaceEditBar;
		PlaceEditBar();
		SyncEditBar();
	}

	// While it is shown the edit bar belongs on top of every window.
	private void KeepEditBarOnTop()
	{
		if (_editBar is not null) _host.MoveChild(_editBar, _host.GetChildCount() - 1);
	}

	// One row across the top of the screen, with the stack starting under it.
	// The bar's height is its content's minimum; its width is whatever the gutters allow.
	private void PlaceEditBar()
	{
		if (_editBar is null) return;
		var screen = _host.Size;
		float gutter = ScreenGutter();
		float width = Mathf.Max(0, screen.X - gutter - Mathf.Max(gutter, RightReserve()));
		var top_left = new Vector2(AppTheme.Deck.SnapToPixel(gutter), AppTheme.Deck.SnapToPixel(ColumnTop()));
		// The width is set first so the bar lays out at that width before its minimum height is
		// read.
		if (_editBar.Size.X != width)
			_editBar.Size = new Vector2(width, _editBar.Size.Y);

		var size = new Vector2(width, _editBar.GetCombinedMinimumSize().Y);
		if (_editBar.Size != size) _editBar.Size = size;
		if (_editBar.Position != top_left) _editBar.Position = top_left;
		_layoutDirty = true;
		EditBarBottomChanged?.Invoke(_editing ? top_left.Y + size.Y : 0f);
	}

	// Reports the edit bar's bottom edge, or 0 when it is not shown.
	public System.Action<float> EditBarBottomChanged { get; set; }

	private void SyncEditBar()
	{
		if (_editBar is null) return;
		_editBar.Sync(_editContext, _editContext == _context, Layout, _allContexts);
	}

	private void StepEditContext(int step)
	{
		var all = HudContexts.All;
		int index = 0;
		for (int i = 0; i < all.Count; i++) if (all[i] == _editContext) index = i;
		// Stepping wraps both ways; for example, -1 from index 0 of 5 contexts gives 4. An edit
		// context that is not in the list counts as index 0.
		_editContext = all[(index + step + all.Count) % all.Count];
		SyncEditBar();
	}
	// In one context the toggle is a simple per-deck exception. In all contexts it changes the
	// instrument-wide default, because a single override would have no visible effect there.
	private void ToggleInEditedContext(string id)
	{
		bool visible = !Layout.IsVisible(_editContext, id);
		if (_allContexts)
			Layout.SetShown(id, visible);
		else
			Layout.SetVisible(_editContext, id, visible);
		ScheduleSave();
	}

	private void ConfirmReset() =>
		UiModal.Confirm(ModalHost(), Loc.T("RESET HUD"),
			Loc.T("Every window goes back to its stock place, size and flight phases."),
			Loc.T("RESET"), () =>
			{
				Layout.ResetAll();
				ScheduleSave();
			}, destructive: true);

	// -- Screen geometry ---------------------------------------------------------------------------

	/// <summary>True when the instrument is open and may be visible.</summary>
	public bool IsShown(string instrumentId) =>
		_slots.TryGetValue(instrumentId, out var slot) && slot.Desired && slot.Window.Visible && _host.IsVisibleInTree();

	public bool IsPointOverHud(Vector2 point)
	{
		if (!_host.IsVisibleInTree()) return false;
		foreach (var slot in _ordered)
		{
			var w = slot.Window;
			if (w.Visible && w.GetGlobalRect().HasPoint(point)) return true;
		}

		// The edit bar counts too while it is shown.
		var bar = _editBar;
		return bar is not null && bar.Visible && bar.GetGlobalRect().HasPoint(point);
	}

	public void CollectRects(List<Rect2> into)
	{
		if (!_host.IsVisibleInTree()) return;
		foreach (var slot in _ordered)
		{
			var w = slot.Window;
			if (w.Visible) into.Add(w.GetGlobalRect());
		}
		var bar = _editBar;
		if (bar is not null && bar.Visible) into.Add(bar.GetGlobalRect());
	}

	private static readonly StringName ActHudEdit = "hud_edit";
	private static readonly StringName ActHudArrange = "hud_arrange";
	private static readonly StringName ActUiCancel = "ui_cancel";

	private static readonly StringName[] ActWindowSlots =
	{
		"hud_window_1", "hud_window_2", "hud_window_3", "hud_window_4", "hud_window_5", "hud_window_6",
		"hud_window_7", "hud_window_8", "hud_window_9", "hud_window_10", "hud_window_11",
	};

	/// <summary>
	/// A room large enough that squares are sized from their width alone.
	/// </summary>
	private static readonly HudRect Unbounded = new HudRect(0, 0, 1e9, 1e9);

	// Draws the edit-mode grid across the whole HUD.
	public void Draw()
	{
		if (!_editing) return;

		var screen = _host.Size;
		float spacing = AppTheme.S(EditGridStep);
		// Spacing under 2 px draws nothing rather than filling the screen with lines.
		if (spacing < 2) return;

		for (float x = spacing; x < screen.X; x += spacing)
			DeckChrome.VLine(_host, AppTheme.Deck.SnapToPixel(x), 0, screen.Y, AppTheme.Deck.Grid);
		for (float y = spacing; y < screen.Y; y += spacing)
			DeckChrome.HLine(_host, 0, screen.X, AppTheme.Deck.SnapToPixel(y), AppTheme.Deck.Grid);
	}

	/// <summary>
	/// One per created instrument window. Natural, Min and Whole are a cache refreshed by each
	/// LayoutWindows.
	/// </summary>
	private sealed class Slot
	{
		public required HudInstrumentInfo Info;
		public required IHudInstrument Instrument;
		public required DeckWindow Window;
		public bool Desired;
		public HudVisibilityLatch ContentVisibility;
		public Vector2 Natural;
		public Vector2 Min;
		public float Whole;
	}
}
