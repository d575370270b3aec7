/*
 * Hosts a touch instrument sheet for the active vessel and runs it from the host's per-frame
 * Process, once Ready has built its controls and Services is set. Each frame it counts down a
 * deferred save, latches the vessel's flight context, rebuilds pages after a deck style change,
 * and recomposes the page list whenever the layout revision, the context or the catalog generation
 * moves. It then eases the open fraction toward its target and lays the sheet out either docked
 * (rising from the region's bottom, or dropping from a handle docked beside the mini cards) or as
 * a movable, resizable floating window. Instrument pages are built lazily by EnsurePage and cached
 * by id; every refresh shares one HudFrame. About four times a second the mini cards and the
 * navigation strip are refreshed, and most user actions zero _cardTimer to pull that refresh
 * forward.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.UI;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Core.Hud;
 
namespace GarleZa.UI.Hud;
 
/// <summary>Runtime host and layout for the touch instrument pages.</summary>
internal sealed class HudPageSheetController
{
    /// <summary>
    /// UpdateContext reclassifies only after this much accumulated frame time, so classification
    /// runs at most about ten times a second.
    /// </summary>
    private const double ClassifySeconds = 0.10;

    /// <summary>
    /// ScheduleSave rearms this countdown, so a burst of pin, page or position changes inside 0.6 s
    /// ends in a single Save call from Process.
    /// </summary>
    private const double SaveDelaySeconds = 0.6;
    /// <summary>
    /// Period of RefreshCards. Setting _cardTimer to zero makes the next Process refresh the cards
    /// and the strip at once.
    /// </summary>
    private const double CardRefreshSeconds = 0.25;
    /// <summary>
    /// Exponential easing rate for the fraction, the shown height and the floating size: each frame
    /// closes 1 - exp(-12·delta) of the gap, about 18% at 60 fps (delta 0.0167).
    /// </summary>
    private const float AnimationRate = 12f;
    /// <summary>
    /// Design pixels, scaled by AppTheme.Deck.S, that WorkingFraction keeps as the smallest default
    /// open height.
    /// </summary>
    private const float MinWorkingDesign = 176f;

    private readonly HudPageSheet _host;
    private readonly HudContextLatch _latch = new();
    /// <summary>
    /// Built pages keyed by instrument id. Entries live until RebuildForStyle tears them all down.
    /// </summary>
    private readonly Dictionary<string, Page> _built = new();
    /// <summary>
    /// Id of the vessel the context latch was last reset for; null before the first active vessel.
    /// </summary>
    private string _latchVesselId;
    /// <summary>
    /// Starts at MaxValue so the first UpdateContext classifies at once; the huge value is then
    /// read as zero elapsed time.
    /// </summary>
    private double _classifyTimer = double.MaxValue;
    private HudContext _context = HudContext.Launch;
    /// <summary>
    /// Snapshot of the inputs the current page list was composed from; Process recomposes when any
    /// of these differs from the live value.
    /// </summary>
    private HudContext _composedContext = HudContext.Launch;
    private bool _composed;
    /// <summary>
    /// -1 can never match a real revision or generation, so the first Process composes.
    /// </summary>
    private int _composedRevision = -1;
    private int _composedGeneration = -1;
    /// <summary>
    /// Set by OpenNavigation so ComposePages keeps the nav page even when the context would leave
    /// it out; cleared when the active vessel changes.
    /// </summary>
    private bool _navigationRequested;
    /// <summary>
    /// Index into _pages, or -1 when no page is selected.
    /// </summary>
    private int _current = -1;
    /// <summary>
    /// Negative means no save is pending.
    /// </summary>
    private double _saveCountdown = -1;
    /// <summary>
    /// Seconds until the next RefreshCards.
    /// </summary>
    private double _cardTimer;

    private Control _clip;
    private DeckPanel _sheet;
    private HudSheetTabs _tabs;
    private HBoxContainer _actions;
    private HudSheetPager _pager;
    private HudSheetHandle _handle;
    private HudSheetGrip _grip;
    private HBoxContainer _floatingHeader;
    private HudSheetMoveHandle _move;
    private DeckIconKey _close;
    private HudSheetResizeGrip _resize;
    /// <summary>
    /// True while the resize grip drags; FloatingSize then uses _floatingSize instead of the saved
    /// size.
    /// </summary>
    private bool _floatingResizing;
    private Vector2 _floatingSize;
    private Vector2 _resizeGrab;
    /// <summary>
    /// Null until the first ApplyFloatingChrome, so the chrome is applied once even while Floating
    /// keeps its default false.
    /// </summary>
    private bool? _floatingApplied;
    private bool _floatingMoving;
    /// <summary>
    /// Orientation at the start of a floating move or resize. If it changes mid-gesture, the
    /// gesture is dropped and nothing is saved.
    /// </summary>
    private bool _floatingDragPortrait;
    private Vector2 _floatingPosition;
    private Vector2 _floatingGrab;
    private DeckAnnunciator _pin;
    private HudActionMenu _menu;

    /// <summary>
    /// Open fraction of screen height as currently animated; _target is where Animate is heading.
    /// Both run from 0 (closed) up to the clamp applied on each path.
    /// </summary>
    private float _fraction;
    private float _target;
    private bool _dragging;
    // At rest the sheet opens at the player's chosen height. A drag records a new choice.
    private float _preferred = float.NaN;
    // The live grab offset and velocity keep the sheet glued to the finger and settle it
    // on the release snap.
    private float _dragGrab;
    /// <summary>
    /// Smoothed drag speed in screen heights per second, positive in the opening direction.
    /// </summary>
    private float _dragVelocity;
    private float _lastDragY;
    private ulong _lastDragMsec;
    /// <summary>
    /// A release more than 80 ms after the last drag sample counts as a rest, and its velocity is
    /// dropped.
    /// </summary>
    private const ulong FlickRestMsec = 80;
    /// <summary>
    /// True while the handle sits in the cards' container, so a drop-down region grows downward
    /// from its tab.
    /// </summary>
    private bool _docked;
    /// <summary>
    /// Latched at drag start, so a mid-drag change of region or docking does not flip the direction
    /// of motion.
    /// </summary>
    private bool _dropDrag;
    /// <summary>
    /// Last rendered sheet height in pixels; a negative value makes the next StepShownHeight snap
    /// straight to the fitted height.
    /// </summary>
    private float _shownHeight = -1f;
    /// <summary>
    /// Height in pixels of the on-screen keyboard band; zero or less means no keyboard.
    /// </summary>
    private int _keyboardInset;

    /// <summary>
    /// Design pixels turned into a screen fraction and passed to HudSheetDetents.Release as the
    /// smallest height a released drag may stay open at.
    /// </summary>
    private const float MinOpenDesign = 96f;
    /// <summary>
    /// Floating-window sizes in design pixels: default width, smallest width, smallest height, and
    /// the height used when a page states no natural height and nothing is saved.
    /// </summary>
    private const float FloatingWidthDesign = 280f;
    private const float FloatingMinWidthDesign = 200f;
    private const float FloatingMinHeightDesign = 150f;
    private const float FloatingFillHeightDesign = 300f;
    /// <summary>
    /// Whether the floating window is currently faded in; LayoutFloating compares against it to run
    /// the fade only on a change.
    /// </summary>
    private bool _floatingShown;
    /// <summary>
    /// Eased floating size; zero means the next frame snaps to the desired size instead of easing.
    /// </summary>
    private Vector2 _floatingShownSize;
    /// <summary>Instrument ids kept on screen so the tab order stays stable.</summary>
    public HashSet<string> OnScreen { get; } = new();

    /// <summary>
    /// Number of readout rows TopOf asks HudSheetRise to keep above a rising handle.
    /// </summary>
    private const int KeptReadoutRows = 2;

    /// <summary>Whether the mini cards are held hidden.</summary>
    public bool CardsSuppressed
    {
        get => _cardsSuppressed;
        set
        {
            // Equal writes return early, so only a real change forces the next card refresh.
            if (_cardsSuppressed == value) return;
            _cardsSuppressed = value;
            // Forces the next Process to refresh the cards with the new suppression.
            _cardTimer = 0;
        }
    }

    /// <summary>The screen region the sheet may occupy.</summary>
    public Func<HudSheetRegion> Region { get; set; } = () => default;

    private bool _cardsSuppressed;

    /// <summary>Whether the handle is hidden; hiding it also closes the sheet.</summary>
    public bool HandleHidden
    {
        get => _handleHidden;
        set
        {
            // Hiding drops any floating move and closes the sheet. Showing it again does not
            // reopen anything.
            if (_handleHidden == value) return;
            _handleHidden = value;
            if (value) _floatingMoving = false;
            if (value) SetTarget(0f);
        }
    }

    private bool _handleHidden;
    private HBoxContainer _top;

    /// <summary>
    /// Theme constant name cached once and reused for every separation override.
    /// </summary>
    private static readonly StringName Separation = "separation";

    /// <summary>Whether the sheet is open or on its way open.</summary>
    public bool SheetOpen => _fraction > 0.001f || _target > 0.001f;

    /// <summary>Id of the selected page, or null when there is none.</summary>
    public string CurrentPage => _current >= 0 && _current < _pages.Count ? _pages[_current] : null;

    /// <summary>
    /// Page ids in tab order, as composed by ComposePages.
    /// </summary>
    public IReadOnlyList<string> Pages => _pages;

    /// <summary>Region mode. False docks the sheet to the bottom edge; true floats a resizable
    /// window above the cockpit, anchored by the user's saved offset.</summary>
    public bool Floating { get; set; }

    public System.Action AppearanceRequested { get; set; }
    /// <summary>
    /// Layout model whose Revision change causes a recompose; pins, last page, simple mode and
    /// saved floating positions are read from it and written to it.
    /// </summary>
    public HudLayout Layout { get; set; } = new(true);
    /// <summary>Fires when a closed sheet starts to open.</summary>
    public Action Opening { get; set; }

    /// <summary>Closes the sheet.</summary>
    public void Close() => SetTarget(0f);
    /// <summary>Collects the bottom edges of the readout rows the rising sheet keeps clear of.</summary>
    public Action<List<float>> ReadoutRowBottoms { get; set; }
    /// <summary>Reports the handle's top edge once the open sheet rises above the region's
    /// top; positive infinity otherwise.</summary>
    public Action<float> ReadoutCovered { get; set; }

    /// <summary>
    /// NaN compares unequal to every value, so the first TellCover always reports.
    /// </summary>
    private float _coverTold = float.NaN;
    private readonly List<float> _rowBottoms = new();

    private void TellCover(float y)
    {
        // Repeated values are dropped, so ReadoutCovered fires only when the covered line actually
        // moves.
        if (y == _coverTold) return;
        _coverTold = y;
        ReadoutCovered?.Invoke(y);
    }

    public Action Save { get; set; }
    public Action<string> Toast { get; set; }
    /// <summary>The latched flight context.</summary>
    public HudContext Context => _context;
    public HudServices Services { get; set; }
    /// <summary>
    /// One frame object refilled before each refresh and shared by every instrument.
    /// </summary>
    private readonly HudFrame _frame = new();
    /// <summary>
    /// Records the deck style the pages were built in; Due reports when the current style differs
    /// and the change has settled.
    /// </summary>
    private readonly HudSettleGate<DeckBuildStyle> _style = new();
    /// <summary>
    /// Instrument state captured by RebuildForStyle, keyed by id and consumed by EnsurePage when
    /// that page is rebuilt.
    /// </summary>
    private readonly Dictionary<string, object> _carry = new();
    /// <summary>
    /// Pager scroll saved across a style rebuild; -1 means nothing to restore.
    /// </summary>
    private float _carryScroll = -1f;
    private readonly List<string> _pages = new();
    /// <summary>
    /// Scratch list filled by HudSheetPages.Compose and then copied into _pages.
    /// </summary>
    private readonly List<string> _composeScratch = new();
    private readonly List<string> _titles = new();
    private readonly List<HudSheetCandidate> _candidates = new();
    public HudMiniCards Cards { get; } = new HudMiniCards { Name = "HudMiniCards" };
    public HudNavStrip NavStrip { get; } = new HudNavStrip { Name = "HudNavStrip", Visible = false };
    /// <summary>
    /// Top of the band the floating window may use below the visible navigation strip; NaN when no
    /// strip takes space.
    /// </summary>
    private float _stripReserve = float.NaN;

    public HudPageSheetController(HudPageSheet host)
    {
        // Only stores the host. Every control is created later in Ready, so Ready must run before
        // any other member is used.
        _host = host;
    }

    /// <summary>Sets the height of the on-screen keyboard band at the bottom of the screen.</summary>
    internal void SetKeyboardInset(int covered)
    {
        // Returns early when the inset is unchanged, so the shown height is not reset every frame.
        if (_keyboardInset == covered) return;
        _keyboardInset = covered;
        // Forces the next layout to snap to the new fitted height instead of easing from the old
        // one.
        _shownHeight = -1;
    }

    /// <summary>The sheet's region, with its bottom raised above the keyboard band.</summary>
    private HudSheetRegion LiveRegion()
    {
        // Example: host height 1000 and inset 300 give keyboardTop 700; a region bottom of 850
        // becomes 700, and a ClosedHandleBottom of 900 also becomes 700, while 0 stays 0.
        var region = Region();
        if (_keyboardInset <= 0) return region;
        var keyboardTop = _host.Size.Y - _keyboardInset;
        // A region already above the keyboard is returned unchanged.
        if (region.Bottom <= keyboardTop) return region;
        var raised = region with { Bottom = keyboardTop };
        raised = raised with { ClosedHandleBottom = region.ClosedHandleBottom > 0f
            ? Math.Min(region.ClosedHandleBottom, keyboardTop) : 0f };
        return raised;
    }

    public void Ready()
    {
        // Builds the tree host → clip → panel → box holding the floating header, top row, rule,
        // pager and grip. The resize grip and the handle are siblings of the clip on the host, so
        // they are not clipped by it.
        _host.Name = "TouchDeck";
        _host.MouseFilter = Control.MouseFilterEnum.Ignore;
        _host.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        // Hidden and clipping; the layout code shows it and sizes it to the visible part of the
        // sheet.
        _clip = new Control
        {
            Name = "InstrumentSheet",
            Visible = false,
            ClipContents = true,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };

        _sheet = new DeckPanel { Fill = AppTheme.Deck.SheetFace };
        var sheetBox = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        sheetBox.AddThemeConstantOverride(Separation, 0);
        _sheet.AddChild(sheetBox);

        // Visible only in floating mode, when it also takes over the tabs and the action row.
        _floatingHeader = new HBoxContainer
        {
            Name = "FloatingHeader",
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _move = new HudSheetMoveHandle { Name = "MoveInstruments" };
        // Move callbacks act only in floating mode; BeginFloatingMove ignores the gesture
        // otherwise.
        _move.DragStarted = v => BeginFloatingMove(v);
        _move.Dragged = v => MoveFloating(v);
        _move.DragEnded = v => EndFloatingMove(v);
        _move.DragCancelled = () => _floatingMoving = false;
        _floatingHeader.AddChild(_move);
        _close = new DeckIconKey { Name = "CloseInstruments", Glyph = LucideIcons.X, Touch = true, TooltipText = Loc.T("Close instruments") };
        // Closing only sets the target to zero, and the normal layout path hides the sheet.
        TouchTapHandler.Attach(_close, Close);
        _floatingHeader.AddChild(_close);
        sheetBox.AddChild(_floatingHeader);

        _top = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _tabs = new HudSheetTabs { Name = "SheetTabs", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // Selecting by index relies on the tab order matching _pages, which ComposePages keeps by
        // setting both together.
        _tabs.TabTapped = i => SelectPage(i);
        _tabs.TabLongPressed = i =>
        {
            // Pinning from a tab is docked-only, because floating mode shows no pinned cards.
            if (!Floating && i >= 0 && i < _pages.Count) TogglePin(_pages[i]);
        };
        // The tab strip carries the instrument grip's vertical drag while docked, so a drag
        // starting on the tabs still moves the sheet.
        _tabs.DragStarted = v => BeginDrag(v);
        _tabs.Dragged = v => Drag(v);
        _tabs.DragEnded = v => EndDrag(v);
        _top.AddChild(_tabs);
        // Holds the action keys contributed by instruments; EnsurePage adds keys here and
        // ApplyCurrent shows only those of the current page.
        _actions = new HBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        _top.AddChild(_actions);
        // Must run after _top, _actions and _floatingHeader exist, since it overrides spacing on
        // all three.
        ApplySpacing();
        _pin = new DeckAnnunciator { Name = "PinCard", Text = Loc.T("PIN"), Touch = true, TooltipText = Loc.T("Pin this instrument's card under the readout"), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        TouchTapHandler.Attach(_pin, () =>
        {
            var current = CurrentPage;
            if (current != null) TogglePin(current);
            // Runs after the tap as well, so the lamp shows the new pin state even when TogglePin
            // returns early.
            SyncPinLamp();
        });
        _top.AddChild(_pin);
        sheetBox.AddChild(_top);
        sheetBox.AddChild(new DeckRule { Vertical = false });

        // A swipe steps the page against the swipe direction. CanTurn allows a turn only to an
        // existing neighbour; with 3 pages and _current 0, d = -1 is refused and d = 1 allowed.
        _pager = new HudSheetPager
        {
            Name = "SheetPager",
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            Swiped = direction => SelectPage(HudSheetDetents.SwipePage(_current, _pages.Count, -direction, 0.5)),
            CanTurn = d => d != 0 && _current + d >= 0 && _current + d < _pages.Count,
        };
        sheetBox.AddChild(_pager);
        // Grip that carries the vertical drag; shown only while docked.
        _grip = new HudSheetGrip { Name = "SheetGrip", Visible = false };
        _grip.DragStarted = v => BeginDrag(v);
        _grip.Dragged = v => Drag(v);
        _grip.DragEnded = v => EndDrag(v);
        sheetBox.AddChild(_grip);
        _clip.AddChild(_sheet);
        _host.AddChild(_clip);

        // Sits on the host, so it can straddle the window's bottom-right corner.
        _resize = new HudSheetResizeGrip { Name = "ResizeInstruments", Visible = false };
        _resize.DragStarted = v => BeginFloatingResize(v);
        _resize.Dragged = v => ResizeFloating(v);
        _resize.DragEnded = v => EndFloatingResize(v);
        _resize.DragCancelled = () => _floatingResizing = false;
        _host.AddChild(_resize);

        _handle = new HudSheetHandle { Name = "InstrumentHandle" };
        // A tap closes an open or opening sheet, and otherwise opens it at the preferred or
        // working height.
        _handle.Tapped = () => SetTarget(SheetOpen ? 0f : OpenFraction(LiveRegion()));
        _handle.LongPressed = () => OpenMenu();
        _handle.DragStarted = v => BeginDrag(v);
        _handle.Dragged = v => Drag(v);
        _handle.DragEnded = v => EndDrag(v);
        _host.AddChild(_handle);

        // A card tap keeps the current target if the sheet is already open, so it does not jump to
        // another height.
        Cards.CardTapped = id => OpenPage(id, _target > 0.001f ? _target : OpenFraction(LiveRegion()));
        NavStrip.Tapped = () => OpenNavigation();
        // Removed in ExitTree, so the theme does not keep calling a dead controller.
        AppTheme.Deck.Changed += OnDeckChanged;
    }

    private void OnDeckChanged()
    {
        ApplySpacing();
        // Marks the style gate so the next Process rebuilds the pages in the new style once it
        // settles.
        _style.Mark();
    }

    private void ApplySpacing()
    {
        _top.AddThemeConstantOverride(Separation, Mathf.RoundToInt(AppTheme.Deck.S(6f)));
        _actions.AddThemeConstantOverride(Separation, Mathf.RoundToInt(AppTheme.Deck.S(4f)));
        _floatingHeader.AddThemeConstantOverride(Separation, Mathf.RoundToInt(AppTheme.Deck.S(4f)));
    }

    /// <summary>Tears down every built page so it is rebuilt in the current deck style,
    /// carrying over each instrument's state and the pager's scroll.</summary>
    private void RebuildForStyle()
    {
        // Records the current style first, so Due stops reporting even when no page is built.
        _style.Built(DeckBuildStyle.Current);
        if (_built.Count == 0) return;
        // Saves the scroll before the pager is emptied, so Process can restore it on the rebuilt
        // page.
        _carryScroll = _pager.ScrollFraction;
        // Detaches the shown page before its content is freed.
        _pager.ShowPage(null, "");
        _carry.Clear();
        foreach (var page in _built.Values)
        {
            if (page.Instrument is IHudCarryState carried)
            {
                // A null capture stores nothing, so that instrument is rebuilt fresh.
                var state = carried.CaptureState();
                if (state != null) _carry[page.Info.Id] = state;
            }
            page.Instrument.Teardown();
            if (GodotObject.IsInstanceValid(page.Content))
            {
                page.Content.GetParent()?.RemoveChild(page.Content);
                page.Content.QueueFree();
            }
            // The action host is created in EnsurePage without being added as a child here, so it
            // is freed directly rather than queued.
            if (page.ActionHost != null && GodotObject.IsInstanceValid(page.ActionHost)) page.ActionHost.Free();
            foreach (var key in page.ActionKeys)
            {
                if (!GodotObject.IsInstanceValid(key)) continue;
                key.GetParent()?.RemoveChild(key);
                key.QueueFree();
            }
        }
        // With _composed false, the next Process recomposes; ApplyCurrent then rebuilds the
        // selected page through EnsurePage, which restores its carried state.
        _built.Clear();
        _composed = false;
    }

    public void ExitTree()
    {
        AppTheme.Deck.Changed -= OnDeckChanged;
        foreach (var entry in _built.Values) entry.Instrument.Teardown();
        // Flushes a pending save immediately instead of losing it.
        if (_saveCountdown >= 0) Save?.Invoke();
        _saveCountdown = -1;
        foreach (var entry in _built.Values)
        {
            if (entry.ActionHost != null && GodotObject.IsInstanceValid(entry.ActionHost)) entry.ActionHost.Free();
        }
        // Cards and NavStrip are created by this controller but parented by others; they are freed
        // here only when no parent took them.
        if (Cards.GetParent() == null && GodotObject.IsInstanceValid(Cards)) Cards.QueueFree();
        if (NavStrip.GetParent() == null && GodotObject.IsInstanceValid(NavStrip)) NavStrip.QueueFree();
    }

    public void Process(double delta)
    {
        // Counts down before the vessel check, so a pending save still fires while no vessel is
        // active.
        if (_saveCountdown >= 0)
        {
            _saveCountdown -= delta;
            if (_saveCountdown < 0) Save?.Invoke();
        }

        var world = Services.World;
        // Without an active vessel nothing further runs: no context, compose, animation or layout.
        if (world == null || !world.HasActiveVessel) return;
        var vessel = world.ActiveVessel;
        UpdateContext(vessel, world, delta);

        // Rebuild before composing, so ComposePages and ApplyCurrent already see the emptied page
        // set.
        if (_style.Due(DeckBuildStyle.Current)) RebuildForStyle();

        if (!_composed || Layout.Revision != _composedRevision || _context != _composedContext
            || HudInstrumentCatalog.Generation != _composedGeneration) ComposePages();

        // Every built page ages, including those off screen, so RefreshPage can report each page's
        // real time since its last refresh.
        foreach (var entry in _built.Values) entry.SinceRefresh += delta;

        // On a hidden host the context and page list stay current, but animation, layout and page
        // refreshes wait.
        if (!_host.IsVisibleInTree()) return;

        Animate(delta);
        // Layout runs after Animate, so this frame is placed at this frame's fraction.
        LayoutSheet((float)delta);

        _frame.World = world;
        _frame.Vessel = vessel;
        _frame.Navigation = Services.Navigation;
        _frame.Context = _context;
        _frame.TouchHud = true;

        // Only a visible sheet refreshes its page each frame; pages shown as cards refresh at the
        // card rate.
        if (_clip.Visible)
        {
            var pageId = CurrentPage;
            if (pageId != null)
            {
                var page = EnsurePage(pageId);
                if (page != null) RefreshPage(page, vessel);
                if (page != null)
                {
                    _pager.ShowPage(page.Instrument.HasContent ? page.Content : null, page.Instrument.EmptyText);
                    // Restores the scroll saved by RebuildForStyle once, on the first page shown
                    // after the rebuild, then clears it.
                    if (_carryScroll >= 0f)
                    {
                        _pager.RestoreScroll(_carryScroll);
                        _carryScroll = -1;
                    }
                }
                SyncActionLamps(page);
            }
        }

        _cardTimer -= delta;
        // A timer zeroed by an action fires on this frame and is then rearmed.
        if (_cardTimer <= 0)
        {
            _cardTimer = CardRefreshSeconds;
            RefreshCards(vessel);
        }
    }

    private void UpdateContext(Vessel vessel, WorldState world, double delta)
    {
        // A vessel switch resets the latch and forces a recompose. The nav request is dropped only
        // when a previous vessel existed, so a request made before the first vessel survives.
        if (_latchVesselId != vessel.Id)
        {
            if (_latchVesselId != null) _navigationRequested = false;
            _composed = false;
            _latchVesselId = vessel.Id;
            _latch.Reset();
            _classifyTimer = double.MaxValue;
        }

        _classifyTimer += delta;
        // Accumulates frame time until the classify period has passed.
        if (_classifyTimer < ClassifySeconds) return;

        // The first pass after a reset reads as zero elapsed; later passes hand the latch the real
        // gap, about 0.10 s.
        var elapsed = _classifyTimer >= double.MaxValue / 2 ? 0d : _classifyTimer;
        _classifyTimer = 0d;
        // The latched context is passed to the classifier only after the latch has started.
        var raw = HudContextClassifier.For(world, vessel, _latch.Started ? _latch.Current : null);
        _context = _latch.Update(raw, elapsed);
    }

    private void RefreshPage(Page page, Vessel vessel)
    {
        // Caps the reported delta at 10 s. A new page's SinceRefresh starts huge, so its first
        // refresh reports exactly 10.
        _frame.RealDelta = Math.Min(page.SinceRefresh, 10);
        // A new page has a null VesselId, so its first refresh always reports a vessel change.
        _frame.VesselChanged = page.VesselId != vessel.Id;
        page.VesselId = vessel.Id;
        page.SinceRefresh = 0d;
        page.Instrument.Refresh(_frame);
    }

    private void RefreshCards(Vessel vessel)
    {
        var pins = Layout.PinnedCards;
        var shown = 0;
        var clipShown = _clip.GetGlobalRect();
        // Cards hide while the open sheet or the handle's tab overlaps them.
        var cardsRect = Cards.GetGlobalRect();
        // Cards of zero height never count as overlapped, so a card row that is not laid out yet
        // still gets filled.
        var overlapsRises = Cards.Size.Y > 0f && (_clip.Visible && clipShown.Intersects(cardsRect)
            || _handle.Visible && _handle.TabGlobalRect.Intersects(cardsRect));
        // Simple mode, an explicit hold, an overlap, or an open floating window all hide every
        // card this pass.
        var suppressed = Layout.Simple || _cardsSuppressed || overlapsRises || (Floating && _clip.Visible);
        // Pinned cards show only when docked; pins that are not sheet instruments, or whose
        // instrument has no content, take no slot.
        for (var index = 0; index < pins.Count && !suppressed && !Floating; index++)
        {
            var info = HudInstrumentCatalog.TryGet(pins[index]);
            if (info == null || (info.Hosts & HudHosts.Sheet) == 0) continue;
            var page = EnsurePage(info.Id);
            if (page == null) continue;
            // Skips the page the visible sheet already refreshed this frame, so it is not
            // refreshed twice.
            if (!_clip.Visible || CurrentPage != info.Id) RefreshPage(page, vessel);
            if (!page.Instrument.HasContent) continue;
            Cards.SetCount(shown + 1);
            Cards.SetCard(shown, info.Id, page.Instrument.Title, page.Instrument.MiniSummary);
            shown++;
        }

        // The automation card fills a spare slot only when fewer than three cards show, and in
        // floating mode or when automation is not pinned, because a pinned automation was already
        // handled by the loop.
        if (!suppressed && shown < 3
            && (Floating || !Layout.IsPinned("automation")))
        {
            var page = EnsurePage("automation");
            if (page != null)
            {
                if (!_clip.Visible || CurrentPage != "automation") RefreshPage(page, vessel);
                // It still takes a slot only while the instrument asks for an automatic card.
                if (page.Instrument is AutomationInstrument auto && auto.WantsAutoCard)
                {
                    Cards.SetCount(shown + 1);
                    Cards.SetCard(shown, page.Info.Id, page.Instrument.Title, page.Instrument.MiniSummary);
                    shown++;
                }
            }
        }
        // Trims any cards left over from a pass that showed more.
        Cards.SetCount(shown);
        RefreshNavStrip(vessel);
    }

    /// <summary>Shows the navigation strip above the floating window while a target or a
    /// manual maneuver exists.</summary>
    private void RefreshNavStrip(Vessel vessel)
    {
        var show = false;
        // In floating mode the strip may update while the window is hidden, or while a strip
        // reserve is already laid out.
        var idle = !_clip.Visible || !float.IsNaN(_stripReserve);
        if (Floating && idle && !_handleHidden && !Layout.Simple)
        {
            // No strip while the nav page itself is open, since it would repeat that page.
            if (!_clip.Visible || CurrentPage != "nav")
            {
                var nav = Services.World;
                if (nav != null && (NavCardComposer.HasTarget(nav) || ManualManeuverNode.Active(vessel) != null))
                {
                    var page = EnsurePage("nav");
                    if (page != null && page.Instrument is NavigationInstrument quick)
                    {
                        RefreshPage(page, vessel);
                        NavStrip.Show(quick.Strip, quick.StripRevision);
                        // Shown only when the instrument has content and the strip has a line to
                        // show.
                        show = quick.HasContent && NavStrip.HasLine;
                    }
                }
            }
        }
        if (NavStrip.Visible != show) NavStrip.Visible = show;
    }

    private void ComposePages()
    {
        // Records the inputs first, so Process does not call back in for the same state.
        _composed = true;
        _composedRevision = Layout.Revision;
        _composedContext = _context;
        _composedGeneration = HudInstrumentCatalog.Generation;
        _candidates.Clear();
        foreach (var info in HudInstrumentCatalog.All)
            _candidates.Add(new HudSheetCandidate(info.Id, (info.Hosts & HudHosts.Sheet) != 0, info.Relevant(_context)));
        // Captured before _pages is rebuilt, so the selection survives a recompose or falls back
        // to the last saved page.
        var wanted = CurrentPage ?? Layout.LastPage;
        HudSheetPages.Compose(Layout.VisibleIn(_context), _candidates, OnScreen, _composeScratch, Layout.PinnedCards);
        // After OpenNavigation the nav page is appended when the composer left it out, provided it
        // can be hosted in the sheet.
        if (_navigationRequested && !_composeScratch.Contains("nav"))
        {
            var nav = HudInstrumentCatalog.TryGet("nav");
            if (nav != null && (nav.Hosts & HudHosts.Sheet) != 0) _composeScratch.Add("nav");
        }

        _pages.Clear();
        _pages.AddRange(_composeScratch);
        _titles.Clear();
        // Falls back to the raw id as the title of an id the catalog does not know.
        foreach (var id in _pages) _titles.Add(Loc.T(HudInstrumentCatalog.TryGet(id)?.Title ?? id));
        _tabs.SetTabs(_titles);
        // A page that is no longer listed gives -1, and the first page takes its place; for
        // example, wanted "fuel" missing from a list of three selects index 0.
        _current = wanted != null ? _pages.IndexOf(wanted) : -1;
        if (_current < 0 && _pages.Count > 0) _current = 0;
        ApplyCurrent();
        // Simple mode shows the compact handle.
        _handle.Compact = Layout.Simple;
    }

    private Page EnsurePage(string id)
    {
        // Pages are built once and then reused from the cache.
        if (_built.TryGetValue(id, out var existing)) return existing;
        var info = HudInstrumentCatalog.TryGet(id);
        if (info == null || (info.Hosts & HudHosts.Sheet) == 0) return null;
        // The first build after an empty cache records the style it is built in, so the style gate
        // compares against it.
        if (_built.Count == 0) _style.Built(DeckBuildStyle.Current);
        var instrument = info.Create(Services);
        var content = instrument.BuildContent();
        // Carried state is consumed on use and applied after BuildContent, so it lands on the new
        // controls.
        if (_carry.Remove(id, out var state) && instrument is IHudCarryState carried) carried.RestoreState(state);
        var page = new Page { Info = info, Instrument = instrument, Content = content };
        // The pager adopts the content before it is ever shown.
        _pager.Adopt(content);
        if (instrument is IHudTitleActions contributor)
        {
            page.ActionHost = new DeckWindow { InstrumentId = id, Title = instrument.Title };
            contributor.AddTitleActions(page.ActionHost);
            foreach (var action in page.ActionHost.TitleActions)
            {
                // Keys start hidden; ApplyCurrent and SyncActionLamps show the current page's
                // keys. Keys without a lamp draw their ink while off.
                var key = new DeckAnnunciator { Text = action.Text, Touch = true, DenseHeight = Floating ? 40f : 0f, InkWhenOff = action.Lamp == null, TooltipText = action.Tooltip, Visible = false };
                // Copied to a local, so the tap handler calls this action's delegate.
                var pressed = action.Pressed;
                TouchTapHandler.Attach(key, () => pressed());
                page.ActionKeys.Add(key);
                _actions.AddChild(key);
            }
        }
        _built[id] = page;
        return page;
    }

    private void SelectPage(int index)
    {
        if (index < 0 || index >= _pages.Count) return;
        // The slide direction is the sign of the index change: moving from 1 to 3 slides with +1,
        // and a first selection or the same page gives 0 and no slide.
        var direction = _current >= 0 && index != _current ? Math.Sign(index - _current) : 0;
        _current = index;
        ApplyCurrent();
        if (direction != 0 && _clip.Visible) _pager.SlideIn(direction);
        _cardTimer = 0;
        // Only a real change of the remembered page schedules a save.
        if (Layout.LastPage != _pages[index])
        {
            Layout.LastPage = _pages[index];
            ScheduleSave();
        }
    }

    private void ApplyCurrent()
    {
        _tabs.SetSelected(_current);
        var current = CurrentPage;
        // Shows the action keys of the current page and hides every other page's keys; a key whose
        // contributed text is empty stays hidden.
        foreach (var page in _built.Values)
        {
            var own = page.Info.Id == current;
            for (var i = 0; i < page.ActionKeys.Count; i++)
            {
                var visible = own && HasActionText(page, i);
                if (page.ActionKeys[i].Visible != visible) page.ActionKeys[i].Visible = visible;
            }
        }
        // With no pages the pager shows an empty-phase message instead of content.
        if (current == null)
        {
            _pager.ShowPage(null, Loc.T("No instruments for this phase"));
            SyncPinLamp();
            return;
        }
        var target = EnsurePage(current);
        if (target == null) return;
        var world = Services.World;
        // Refreshes the new page at once when a vessel exists, so it does not show stale or empty
        // content until the next frame.
        if (world != null && world.HasActiveVessel)
        {
            _frame.World = world;
            _frame.Vessel = world.ActiveVessel;
            _frame.Navigation = Services.Navigation;
            _frame.Context = _context;
            _frame.TouchHud = true;
            RefreshPage(target, world.ActiveVessel);
        }
        _pager.ShowPage(target.Instrument.HasContent ? target.Content : null, target.Instrument.EmptyText);
        SyncPinLamp();
    }

    private void SyncPinLamp()
    {
        var current = CurrentPage;
        // The pin key is hidden in floating mode and when no page is selected.
        var shown = !Floating && current != null;
        if (_pin.Visible != shown) _pin.Visible = shown;
        var state = current != null && Layout.IsPinned(current) ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off;
        if (_pin.State != state) _pin.State = state;
    }

    private void SyncActionLamps(Page page)
    {
        // Pages without contributed actions have no keys to sync.
        if (page?.ActionHost == null) return;
        var contributed = page.ActionHost.TitleActions;
        for (var i = 0; i < contributed.Count && i < page.ActionKeys.Count; i++)
        {
            var key = page.ActionKeys[i];
            // Lamp state is polled each frame for actions that have a lamp; the others keep their
            // state.
            if (contributed[i].Lamp is { } lamp) key.State = lamp();
            var text = contributed[i].Text;
            if (text.Length > 0 && key.Text != text) key.Text = text;
            // Text and visibility follow the contributed actions every frame, so an action can
            // hide itself by giving empty text.
            var visible = text.Length > 0 && CurrentPage == page.Info.Id;
            if (key.Visible != visible) key.Visible = visible;
        }
    }

    /// <summary>
    /// Counts as having text when there is no host, or when the index is past the contributed list.
    /// </summary>
    private static bool HasActionText(Page page, int index) =>
        page.ActionHost == null || index >= page.ActionHost.TitleActions.Count || page.ActionHost.TitleActions[index].Text.Length > 0;

    /// <summary>Opens the named page at its natural working height.</summary>
    public void OpenPage(string id) => OpenPage(id, OpenFraction(LiveRegion()));

    /// <summary>Refreshes the composed page list without replacing the visible instrument.</summary>
    public void RefreshAvailablePages() => ComposePages();

    /// <summary>Opens the navigation page, optionally showing its steps.</summary>
    public void OpenNavigation(bool showSteps = false)
    {
        // The request is set before composing, so ComposePages appends the nav page when the
        // context left it out.
        _navigationRequested = true;
        ComposePages();
        var index = _pages.IndexOf("nav");
        // When nav cannot be hosted, nothing is selected or opened.
        if (index < 0) return;
        _current = index;
        ApplyCurrent();
        SetTarget(OpenFraction(LiveRegion()));
        if (showSteps && EnsurePage("nav")?.Instrument is NavigationInstrument page)
            page.ShowSteps();
    }

    /// <summary>
    /// True while automation shows as a card or as the open page.
    /// </summary>
    public bool ShowsAutomation => Cards.Shows("automation") ||
        _clip.Visible && CurrentPage == "automation";

    /// <summary>Opens the named page at the given fraction of the screen.</summary>
    public void OpenPage(string id, float fraction)
    {
        // Composes on demand, so a page can be opened before the first Process.
        if (!_composed) ComposePages();
        var index = _pages.IndexOf(id);
        if (index < 0) return;
        SelectPage(index);
        SetTarget(fraction);
    }

    public void TogglePin(string id)
    {
        var name = Loc.T(HudInstrumentCatalog.TryGet(id)?.Title ?? id);
        // The toggle's result picks the toast. A full set of pins and any unknown result return
        // before saving.
        switch (Layout.TogglePinned(id))
        {
            case HudPinResult.Pinned: Toast?.Invoke(Loc.F<string>("{0} card pinned", name)); break;
            case HudPinResult.Unpinned: Toast?.Invoke(Loc.F<string>("{0} card unpinned", name)); break;
            case HudPinResult.Full: Toast?.Invoke(Loc.T("Three cards are pinned. Unpin one first.")); return;
            default: return;
        }
        ScheduleSave();
        _cardTimer = 0;
        SyncPinLamp();
    }

    /// <summary>
    /// Rearms the deferred save; Process performs it.
    /// </summary>
    private void ScheduleSave() => _saveCountdown = SaveDelaySeconds;

    private void SetTarget(float fraction)
    {
        // Opening fires only on the step from a closed target to an open one.
        if (fraction > 0f && _target <= 0f) Opening?.Invoke();
        // In floating mode a hidden handle forces the target closed; all other targets pass
        // through the detents' clamp.
        _target = Floating && _handleHidden ? 0f : (float)HudSheetDetents.Clamp(fraction);
        // A floating window has no slide, so its fraction jumps to the target.
        if (Floating) _fraction = _target;
        // Opening before any compose builds the page list first, so the sheet has pages to show.
        if (_target > 0f && !_composed) ComposePages();
        _cardTimer = 0;
    }

    private void Animate(double delta)
    {
        // A drag owns the fraction, so animation pauses until the release sets a new target.
        if (_dragging || Mathf.IsEqualApprox(_fraction, _target)) return;
        _fraction = Mathf.Lerp(_fraction, _target, 1f - Mathf.Exp(-AnimationRate * (float)delta));
        // Snaps the last 0.002 of the gap, so the easing ends in finite time.
        if (Mathf.Abs(_fraction - _target) < 0.002f) _fraction = _target;
    }

    /// <summary>
    /// Never below 1, so divisions by it cannot divide by zero.
    /// </summary>
    private float ScreenHeight => Mathf.Max(1f, _host.Size.Y);

    private void BeginDrag(Vector2 global)
    {
        // Vertical drags are ignored in floating mode; moving and resizing use their own handles.
        if (Floating) return;
        _dragging = true;
        var region = LiveRegion();
        _dropDrag = region.DropDown && _docked;
        // A drag starts where the rendered edge sits, not where a settling animation would
        // have taken it.
        _fraction = Mathf.Min(_fraction, ShownHeight(region) / ScreenHeight);
        // Example: edge at 600 and finger at 620 give a grab of -20, so the edge stays 20 px above
        // the finger throughout the drag.
        _dragGrab = MovingEdge(region) - global.Y;
        _lastDragY = global.Y;
        _lastDragMsec = Time.GetTicksMsec();
        _dragVelocity = 0f;
    }

    private void Drag(Vector2 global)
    {
        if (!_dragging) return;
        var region = LiveRegion();
        // Opening distance in pixels: a drop-down sheet measures from the tab's bottom down to the
        // edge, and a rising sheet from the region's bottom up to the edge.
        var rising = _dropDrag ? global.Y + _dragGrab - DropTop : region.Bottom - global.Y - _dragGrab;
        // Clamped between closed and MaxFraction, so a drag cannot pull the handle out of its
        // band.
        var fraction = Mathf.Clamp(rising / ScreenHeight, 0f, MaxFraction(region));
        // Opening fires when a drag lifts a closed sheet.
        if (_fraction <= 0f && fraction > 0f) Opening?.Invoke();
        _fraction = fraction;

        var now = Time.GetTicksMsec();
        // At least 1 ms, so two samples in the same millisecond do not divide by zero.
        var dt = Mathf.Max(1f, now - _lastDragMsec) / 1000f;
        var velocity = ((_dropDrag ? global.Y - _lastDragY : _lastDragY - global.Y) / ScreenHeight) / dt;
        // Blends half of each new sample into the speed, smoothing jitter between touch events.
        _dragVelocity = Mathf.Lerp(_dragVelocity, velocity, 0.5f);
        _lastDragY = global.Y;
        _lastDragMsec = now;
    }

    private void EndDrag(Vector2 global)
    {
        if (!_dragging) return;
        // A release after the finger has rested carries no flick velocity.
        var recent = Time.GetTicksMsec() - _lastDragMsec <= FlickRestMsec;
        Drag(global);
        if (!recent) _dragVelocity = 0f;
        _dragging = false;
        var region = LiveRegion();
        var minOpen = AppTheme.Deck.S(MinOpenDesign) / ScreenHeight;
        // Release picks the resting fraction from position and flick speed, with minOpen as the
        // smallest open height; the result is capped at MaxFraction.
        var result = (float)HudSheetDetents.Release(_fraction, _dragVelocity, minOpen);
        _target = Mathf.Min(result, MaxFraction(region));
        // Only a release that stays open becomes the preferred height; closing keeps the old
        // preference.
        if (_target > 0.001f) _preferred = _target;
        _cardTimer = 0;
    }

    /// <summary>The player's chosen height, clamped to the maximum, or else the working height;
    /// floating windows open at a fixed fraction.</summary>
    private float OpenFraction(HudSheetRegion region)
    {
        // Floating windows always open at 0.38; their size comes from FloatingSize, not from the
        // fraction.
        if (Floating) return 0.38f;
        if (!float.IsNaN(_preferred)) return Mathf.Min(_preferred, MaxFraction(region));
        return WorkingFraction(region);
    }

    /// <summary>The sheet's chrome plus its page's natural height, or NaN while the page
    /// states none.</summary>
    private float NaturalHeight()
    {
        var page = _pager.NaturalHeight;
        // NaN passes through, so callers can tell that the page states no height.
        return float.IsNaN(page)
            ? float.NaN
            : _sheet.GetCombinedMinimumSize().Y + page;
    }

    /// <summary>The default open height: at most the default fraction and, with a keep-clear
    /// line, not past it, but never below the legible working minimum nor above the maximum.</summary>
    private float WorkingFraction(HudSheetRegion region)
    {
        // Example on a 1000 px screen: bottom 900 with a keep-clear line at 700 gives a rise of
        // 200, so 0.38 falls to 0.2; a minimum of 176 px keeps it at 0.2, and MaxFraction caps it
        // last.
        var fraction = 0.38f;
        if (region.KeepClearY > 0f)
        {
            var rise = DropsDown(region) ? region.KeepClearY - DropTop : region.Bottom - region.KeepClearY;
            fraction = Mathf.Min(fraction, rise / ScreenHeight);
        }

        // The legible floor wins over the keep-clear line, so a sheet can cover the line rather
        // than open unreadably short.
        fraction = Mathf.Max(fraction, Mathf.Max(AppTheme.Deck.S(MinWorkingDesign), MinSheetHeight) / ScreenHeight);
        return Mathf.Min(fraction, MaxFraction(region));
    }

    /// <summary>Height of the handle.</summary>
    private float HandleHeight => _handle.GetCombinedMinimumSize().Y;

    /// <summary>The largest fraction the sheet may cover while its handle stays within the
    /// allowed band, capped at 0.7.</summary>
    private float MaxFraction(HudSheetRegion region) =>
        Mathf.Clamp((DropsDown(region) ? BottomOf(region) - DropTop : region.Bottom - TopOf(region) - HandleHeight) / ScreenHeight, 0f, 0.7f);

    /// <summary>The page's floor height at its current scale.</summary>
    public float PageFloorPx() => _pager.FloorHeight;
    /// <summary>The fitted page's display scale.</summary>
    public float PageScale => _pager.ContentScale;

    /// <summary>Smallest useful sheet: its chrome plus the page floor.</summary>
    private float MinSheetHeight => _sheet.GetCombinedMinimumSize().Y + PageFloorPx();

    /// <summary>The sheet's chrome plus the page floor, shortened for pages that do not fill it.</summary>
    private float RiseHeight => _sheet.GetCombinedMinimumSize().Y + PageFloorPx()
        * (_pager.ShownPageFills ? 1f : 0.6f);

    /// <summary>The highest line the handle may rise to: the region's top when a full sheet
    /// fits below it, otherwise a line that keeps the kept readout rows clear.</summary>
    private float TopOf(HudSheetRegion region)
    {
        // A region tall enough for the handle plus the smallest useful sheet keeps its own top.
        if (region.Bottom - HandleHeight - MinSheetHeight >= region.Top) return region.Top;
        // Otherwise the handle may rise to the shortened sheet height, and HudSheetRise then
        // decides how far the kept readout rows and the screen-top inset allow.
        var tight = Mathf.Min(region.Top, region.Bottom - HandleHeight - RiseHeight);
        _rowBottoms.Clear();
        ReadoutRowBottoms?.Invoke(_rowBottoms);
        // The list is refilled on each call, so row bottoms from an earlier layout do not leak in.
        return (float)HudSheetRise.Top(tight, _rowBottoms, KeptReadoutRows, ScreenTopInset);
    }

    /// <summary>The lowest line a dropped sheet may reach: the region's bottom, or lower when
    /// the smallest useful sheet would not fit, but never into the screen's bottom inset.</summary>
    private float BottomOf(HudSheetRegion region)
    {
        // Example: tab bottom 100 and smallest sheet 200 give a peek of 300; a region bottom of
        // 400 is kept, while a bottom of 250 is lowered to 300, or to the screen bottom less its
        // inset if that is higher.
        var peekTop = DropTop + MinSheetHeight;
        return peekTop <= region.Bottom ? region.Bottom : Mathf.Min(ScreenHeight - FlightControls.BottomEdgeInsetPx(), peekTop);
    }

    /// <summary>The detents' screen-top inset: the safe area, at least 12 design pixels.</summary>
    private static float ScreenTopInset => Mathf.Max((float)UiSafeArea.TopPx(), AppTheme.Deck.S(12f));

    /// <summary>Height the sheet covers at the current fraction.</summary>
    private float SheetHeight(HudSheetRegion region) =>
        Mathf.Min(_fraction, MaxFraction(region)) * ScreenHeight;

    /// <summary>The height last rendered, or the fitted height before any.</summary>
    private float ShownHeight(HudSheetRegion region)
    {
        // The negated comparison also catches NaN along with the -1 "none yet" value.
        if (!(_shownHeight >= 0f)) return FittedHeight(region);
        return _shownHeight;
    }

    /// <summary>The sheet height fitted to the page's natural height; zero while closed.</summary>
    private float FittedHeight(HudSheetRegion region)
    {
        var basis = SheetHeight(region);
        // Less than a pixel counts as closed and gives 0.
        if (basis < 1f) return 0f;
        var natural = NaturalHeight();
        return (float)HudSheetDetents.Fit(basis, natural);
    }

    /// <summary>
    /// Eases the rendered height toward the fitted height, except in the cases below, where it
    /// snaps.
    /// </summary>
    private float StepShownHeight(HudSheetRegion region, float delta)
    {
        var target = FittedHeight(region);
        var settling = !Mathf.IsEqualApprox(_fraction, _target);
        // Snaps while dragging or while the fraction still animates (so the edge tracks them),
        // before any height exists, and when either end is closed; easing applies only to a
        // content-driven change at rest.
        if (_dragging || settling || _shownHeight < 0f || target < 1f || _shownHeight < 1f)
            _shownHeight = target;
        else
        {
            _shownHeight = Mathf.Lerp(_shownHeight, target, 1f - Mathf.Exp(-AnimationRate * delta));
            // Snaps the last half pixel.
            if (Mathf.Abs(_shownHeight - target) < 0.5f) _shownHeight = target;
        }
        return _shownHeight;
    }

    /// <summary>The sheet's moving edge as rendered, for a drag's grab offset.</summary>
    private float MovingEdge(HudSheetRegion region) =>
        DropsDown(region) ? DropTop + ShownHeight(region) : region.Bottom - ShownHeight(region);

    /// <summary>True when the sheet drops down from a docked handle rather than rising.</summary>
    private bool DropsDown(HudSheetRegion region) => region.DropDown && _docked;

    /// <summary>The line the dropped sheet grows down from: the bottom of the handle's tab.</summary>
    private float DropTop => _handle.TabGlobalRect.End.Y - AppTheme.Deck.Hairline;

    // Docked, the handle sits in the cards' container just before the cards; otherwise it
    // lives on the host.
    private void DockHandle(bool dock)
    {
        // A handle can dock only when the cards already have a Container parent; otherwise it
        // returns to the host.
        var container = dock ? Cards.GetParent() as Container : null;
        if (container != null)
        {
            if (_handle.GetParent() != container)
            {
                _handle.Reparent(container);
                // Resets the remembered rectangle so Place writes a position in the new parent's
                // space.
                _laidHandle = new Rect2(-1, -1, -1, -1);
            }
            // Puts the handle just before the cards. With the handle at 2 and the cards at 5,
            // target 4 leaves the cards at 5 after the move; with the handle after the cards, the
            // cards' own index is the target.
            var index = _handle.GetIndex() < Cards.GetIndex() ? Cards.GetIndex() - 1 : Cards.GetIndex();
            if (_handle.GetIndex() != index) container.MoveChild(_handle, index);
        }
        else if (_handle.GetParent() != _host)
        {
            _handle.Reparent(_host);
            _laidHandle = new Rect2(-1, -1, -1, -1);
        }
        _docked = container != null;
        // A docked handle draws its tab at the top, to hang the sheet below it.
        _handle.TabAtTop = _docked;
    }

    private void LayoutSheet(float delta)
    {
        // Runs every frame but only acts on a mode change.
        ApplyFloatingChrome();
        if (Floating)
        {
            LayoutFloating(delta);
            return;
        }
        var region = LiveRegion();
        // Docking follows the region's drop-down flag.
        if (region.DropDown != _docked) DockHandle(region.DropDown);
        if (_grip.Visible != _docked) _grip.Visible = _docked;
        // An empty region (the default Region returns one) or a hidden handle hides both handle
        // and sheet and clears the cover report.
        if (region.Right - region.Left < 1f || _handleHidden)
        {
            TellCover(float.PositiveInfinity);
            if (_handle.Visible) _handle.Visible = false;
            if (_clip.Visible) _clip.Visible = false;
            return;
        }
        // Steps the eased height once per frame, before either docked layout uses it.
        var height = StepShownHeight(region, delta);
        if (DropsDown(region))
        {
            TellCover(float.PositiveInfinity);
            LayoutDropDown(height);
            return;
        }
        var shown = height >= 1f;
        var hairline = AppTheme.Deck.Hairline;
        var handleSize = _handle.GetCombinedMinimumSize();
        var handleX = region.HandleAtRight ? region.Right - handleSize.X : region.Left;
        // The handle sits on the sheet's top edge, overlapping by a hairline while shown, so the
        // two borders merge.
        var handleY = region.Bottom - height - handleSize.Y + (shown ? hairline : 0f);
        // A closed handle may rest below the region's bottom and rises out of there as the sheet opens.
        var below = region.ClosedHandleBottom > region.Bottom ? region.ClosedHandleBottom - region.Bottom : 0f;
        // Example: bottom 800, closed bottom 840 and handle 30 give below 40. Closed, the handle
        // drops 40 px; at height 35 it drops 20; from height 70 on it sits on the sheet.
        if (below > 0f) handleY += below * (1f - Mathf.Clamp(height / (below + handleSize.Y), 0f, 1f));
        Place(_handle, new Rect2(Mathf.Round(handleX), Mathf.Round(handleY), handleSize), ref _laidHandle);
        // Reports the handle's top only while an open sheet pushes it above the region's top;
        // otherwise infinity.
        TellCover(shown && handleY < region.Top - 0.5f ? Mathf.Round(handleY) : float.PositiveInfinity);
        if (!_handle.Visible) _handle.Visible = true;
        _handle.Open = _target > 0.001f;
        if (_clip.Visible != shown) _clip.Visible = shown;
        if (!shown) return;
        var width = Mathf.Round(region.Right - region.Left);
        Place(_clip, new Rect2(Mathf.Round(region.Left), Mathf.Round(region.Bottom - height), width, Mathf.Round(height)), ref _laidSheet);
        // The panel keeps at least its minimum height; the clip cuts what does not fit.
        var sheetSize = new Vector2(width, Mathf.Max(Mathf.Round(height), _sheet.GetCombinedMinimumSize().Y));
        if (_sheet.Size != sheetSize) _sheet.Size = sheetSize;
    }

    /// <summary>Switches the chrome between docked and floating mode.</summary>
    private void ApplyFloatingChrome()
    {
        // The bool? field makes this run once at first and then only on a change of mode.
        if (_floatingApplied == Floating) return;
        _floatingApplied = Floating;
        // Any gesture in progress is dropped, since its coordinates belong to the old layout.
        _dragging = _floatingResizing = _floatingMoving = false;
        var dense = Floating ? 40f : 0f;
        _tabs.DenseHeight = dense;
        _close.DenseHeight = dense;
        _move.Dense = Floating;
        _pager.Dense = Floating;
        foreach (var page in _built.Values)
            foreach (var key in page.ActionKeys)
                key.DenseHeight = dense;
        // Forces the docked height to snap when the sheet returns to docked mode.
        _shownHeight = -1f;
        _floatingHeader.Visible = Floating;
        _top.Visible = !Floating;
        // In floating mode the tabs stop moving the sheet.
        _tabs.DragStarted = Floating ? null! : v => BeginDrag(v);
        _tabs.Dragged = Floating ? null! : v => Drag(v);
        _tabs.DragEnded = Floating ? null! : v => EndDrag(v);
        _tabs.ScrollableStrip = Floating;
        _tabs.FullTouchArrows = false;
        _tabs.SinglePage = false;
        _pager.PreserveRowScaleWhenShort = Floating;
        var owner = Floating ? (Control)_floatingHeader : _top;
        if (_tabs.GetParent() != owner) _tabs.Reparent(owner);
        if (_actions.GetParent() != owner) _actions.Reparent(owner);
        // In floating mode the move handle stays first and the close key last, with tabs and
        // actions between; docked, the pin key stays after tabs and actions.
        owner.MoveChild(_tabs, Floating ? 1 : 0);
        owner.MoveChild(_actions, Floating ? 2 : 1);
        SyncPinLamp();
        // A floating window has no docked handle.
        if (Floating) DockHandle(false);
    }

    private Rect2 FloatingBounds()
    {
        var bounds = AnchorBounds();
        // Without a reserve, or with a reserve above the anchor bounds, the bounds are used as
        // they are.
        if (float.IsNaN(_stripReserve) || _stripReserve <= bounds.Position.Y) return bounds;
        // Example: bounds from y 50 to 800 and a reserve at 120 give a band from 120 to 800; a
        // reserve past 800 leaves zero height.
        var top = Mathf.Min(_stripReserve, bounds.End.Y);
        return new Rect2(bounds.Position.X, top, bounds.Size.X, bounds.End.Y - top);
    }

    private Rect2 AnchorBounds()
    {
        var region = LiveRegion();
        // Clamped to the host, with right never left of left and bottom never above top, so the
        // size is never negative.
        var left = Mathf.Clamp(region.Left, 0f, _host.Size.X);
        var top = Mathf.Clamp(region.Top, 0f, _host.Size.Y);
        var right = Mathf.Clamp(region.Right, left, _host.Size.X);
        var bottom = Mathf.Clamp(region.Bottom, top, _host.Size.Y);
        return new Rect2(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// When the window is wider or taller than the bounds, Max pins it to the bounds' start edge
    /// instead of an inverted clamp.
    /// </summary>
    private Vector2 ClampFloating(Vector2 position, Vector2 size, Rect2 bounds) =>
        new(Mathf.Clamp(position.X, bounds.Position.X, Mathf.Max(bounds.Position.X, bounds.End.X - size.X)),
            Mathf.Clamp(position.Y, bounds.Position.Y, Mathf.Max(bounds.Position.Y, bounds.End.Y - size.Y)));

    /// <summary>
    /// The widest of the design minimum, the panel's chrome and the page's content minimum.
    /// </summary>
    private float FloatingMinWidth => Mathf.Max(Mathf.Max(
        AppTheme.Deck.S(FloatingMinWidthDesign), _sheet.GetCombinedMinimumSize().X),
        _pager.ContentMinWidth);
    private float FloatingMinHeight => Mathf.Max(AppTheme.Deck.S(FloatingMinHeightDesign), _sheet.GetCombinedMinimumSize().Y);

    private Vector2 FloatingSize(Rect2 bounds, TouchSheetPosition saved)
    {
        // Saved sizes are in design units, so a window keeps its relative size when the deck scale
        // changes.
        var unit = AppTheme.Deck.S(1f);
        var width = Mathf.Clamp(_floatingResizing ? _floatingSize.X
            : saved != null && saved.Width > 0 ? (float)saved.Width * unit
            : AppTheme.Deck.S(FloatingWidthDesign),
            Mathf.Min(FloatingMinWidth, bounds.Size.X), bounds.Size.X);
        var natural = NaturalHeight();
        var savedHeight = _floatingResizing ? _floatingSize.Y
            : saved != null && saved.Height > 0 ? (float)saved.Height * unit
            : float.NaN;
        // Without a saved height the window takes its page's natural height, or the fill
        // height when the page states none.
        var desired = float.IsNaN(natural)
            ? (float.IsNaN(savedHeight) ? Mathf.Max(MinSheetHeight, AppTheme.Deck.S(FloatingFillHeightDesign)) : savedHeight)
            // A saved height never exceeds the page's natural height.
            : (float.IsNaN(savedHeight) ? natural : Mathf.Min(savedHeight, natural));
        // The minimum never exceeds the natural height, so a short page is not padded.
        var minHeight = float.IsNaN(natural) ? FloatingMinHeight : Mathf.Min(FloatingMinHeight, natural);
        // The lower clamp itself never exceeds the bounds, so tiny bounds still give a valid
        // range.
        desired = Mathf.Clamp(desired, Mathf.Min(minHeight, bounds.Size.Y), bounds.Size.Y);
        return new Vector2(Mathf.Round(width), Mathf.Round(desired));
    }

    private void LayoutFloating(float delta = 0f)
    {
        // A floating window never covers the readout.
        TellCover(float.PositiveInfinity);
        _handle.Visible = _grip.Visible = false;
        var bounds = FloatingBounds();
        // Shown only with the handle visible, an open target and usable bounds.
        var shown = !_handleHidden && _target > 0.001f && bounds.Size.X > 1f && bounds.Size.Y > 1f;
        if (shown != _floatingShown)
        {
            _floatingShown = shown;
            if (shown)
            {
                // Size the new reveal from the page's natural height, never the shrunken
                // height the window may have last hidden at.
                _floatingShownSize = Vector2.Zero;
                // Fades both in together, so the grip never shows without the window.
                UiFade.Show(_clip);
                UiFade.Show(_resize);
            }
            else
            {
                UiFade.Hide(_clip);
                UiFade.Hide(_resize);
            }
        }
        if (!shown)
        {
            // A hidden window releases the strip reserve, which lets RefreshNavStrip count it as
            // idle.
            _stripReserve = float.NaN;
            return;
        }

        // The navigation strip claims the band above the window; the window fits into what
        // remains below it.
        if (NavStrip.IsVisibleInTree() && NavStrip.Size.Y > 0f && CurrentPage != "nav")
        {
            // The reserve is 8 design pixels below the strip's bottom, in host space.
            var reserve = FloatingLocal(NavStrip.GetGlobalRect().End).Y + AppTheme.Deck.S(8f);
            if (!Mathf.IsEqualApprox(reserve, _stripReserve))
            {
                _stripReserve = reserve;
                bounds = FloatingBounds();
            }
        }

        // Positions are saved per orientation.
        var saved = Layout.SheetPosition(AppTheme.IsPortrait);
        var desired = FloatingSize(bounds, saved);
        // Anchored to the region's top-left plus the saved offset, and clamped inside the bounds.
        if (!_floatingMoving && !_floatingResizing)
            _floatingPosition = AnchorBounds().Position + (saved != null
                ? new Vector2((float)saved.OffsetX, (float)saved.OffsetY) * AppTheme.Deck.S(1f)
                : Vector2.Zero);
        // Rounded after clamping, so the window lands on whole pixels.
        _floatingPosition = ClampFloating(_floatingPosition, desired, bounds).Round();

        // Ease the shown size toward the desired one; snap to it while moving or resizing.
        if (delta <= 0f || _floatingMoving || _floatingResizing || _floatingShownSize.X < 1f || _floatingShownSize.Y < 1f)
            _floatingShownSize = desired;
        else
        {
            // Same easing as the docked height.
            _floatingShownSize = _floatingShownSize.Lerp(desired, 1f - Mathf.Exp(-AnimationRate * delta));
            if ((_floatingShownSize - desired).Length() < 0.5f) _floatingShownSize = desired;
        }
        var size = _floatingShownSize.Round();

        Place(_clip, new Rect2(_floatingPosition, size), ref _laidSheet);
        if (_sheet.Size != size) _sheet.Size = size;
        var grip = _resize.GetCombinedMinimumSize();
        // The grip is centred on the window's bottom-right corner.
        var gripPosition = (_floatingPosition + size - grip * 0.5f).Round();
        if (_resize.Position != gripPosition) _resize.Position = gripPosition;
        if (_resize.Size != grip) _resize.Size = grip;
    }

    private Vector2 FloatingLocal(Vector2 global) =>
        _host.GetGlobalTransformWithCanvas().AffineInverse() * global;

    private void BeginFloatingMove(Vector2 global)
    {
        // Starts only for a visible floating window, with the handle shown and no modal blocking
        // input.
        if (!Floating || _handleHidden || UiModal.IsBlockingInput || !_clip.IsVisibleInTree()) return;
        _floatingMoving = true;
        _floatingDragPortrait = AppTheme.IsPortrait;
        _floatingPosition = _clip.Position;
        // Grab offset from the window's corner, so the window moves without jumping to the finger.
        _floatingGrab = FloatingLocal(global) - _floatingPosition;
    }

    private void MoveFloating(Vector2 global)
    {
        if (!_floatingMoving) return;
        // A hidden handle, a modal or an orientation change cancels the move.
        if (_handleHidden || UiModal.IsBlockingInput || _floatingDragPortrait != AppTheme.IsPortrait)
        {
            _floatingMoving = false;
            return;
        }
        // Clamps with the window's current shown size.
        _floatingPosition = ClampFloating(FloatingLocal(global) - _floatingGrab, _clip.Size, FloatingBounds());
        LayoutFloating();
    }

    private void EndFloatingMove(Vector2 global)
    {
        if (!_floatingMoving) return;
        MoveFloating(global);
        // The final MoveFloating may have cancelled the gesture, in which case nothing is saved.
        if (!_floatingMoving) return;
        _floatingMoving = false;
        if (_floatingDragPortrait != AppTheme.IsPortrait) return;
        var unit = AppTheme.Deck.S(1f);
        // Stored in design units relative to the anchor's top-left; with scale 2, an offset of 40
        // px is saved as 20.
        var offset = (_floatingPosition - AnchorBounds().Position) / unit;
        var old = Layout.SheetPosition(AppTheme.IsPortrait);
        // A move keeps any saved width and height.
        Layout.SetSheetPosition(AppTheme.IsPortrait, new TouchSheetPosition(offset.X, offset.Y, old?.Width ?? 0.0, old?.Height ?? 0.0));
        ScheduleSave();
    }

    private void BeginFloatingResize(Vector2 global)
    {
        if (!Floating || _handleHidden || UiModal.IsBlockingInput || !_clip.IsVisibleInTree()) return;
        _floatingResizing = true;
        _floatingDragPortrait = AppTheme.IsPortrait;
        _floatingPosition = _clip.Position;
        _floatingSize = _clip.Size;
        // Offset from the finger to the bottom-right corner, added back on each move.
        _resizeGrab = _floatingPosition + _floatingSize - FloatingLocal(global);
    }

    private void ResizeFloating(Vector2 global)
    {
        if (!_floatingResizing) return;
        if (_handleHidden || UiModal.IsBlockingInput || _floatingDragPortrait != AppTheme.IsPortrait)
        {
            _floatingResizing = false;
            return;
        }
        var bounds = FloatingBounds();
        var target = FloatingLocal(global) + _resizeGrab;
        // Both axes stay between the minimum and the bounds' far edge, measured from the fixed
        // top-left.
        _floatingSize = new Vector2(
            Mathf.Clamp(target.X - _floatingPosition.X, FloatingMinWidth, bounds.End.X - _floatingPosition.X),
            Mathf.Clamp(target.Y - _floatingPosition.Y, FloatingMinHeight, bounds.End.Y - _floatingPosition.Y));
        LayoutFloating();
    }

    private void EndFloatingResize(Vector2 global)
    {
        if (!_floatingResizing) return;
        ResizeFloating(global);
        // The final ResizeFloating may have cancelled the gesture, in which case nothing is saved.
        if (!_floatingResizing) return;
        _floatingResizing = false;
        if (_floatingDragPortrait != AppTheme.IsPortrait) return;
        var unit = AppTheme.Deck.S(1f);
        var offset = (_floatingPosition - AnchorBounds().Position) / unit;
        var natural = NaturalHeight();
        // A height at or above the natural height (within 0.5 px) is saved as 0, so the window
        // keeps following its page's natural height.
        var height = !float.IsNaN(natural) && _floatingSize.Y >= natural - 0.5f ? 0.0 : _floatingSize.Y / unit;
        Layout.SetSheetPosition(AppTheme.IsPortrait, new TouchSheetPosition(offset.X, offset.Y, _floatingSize.X / unit, height));
        ScheduleSave();
    }

    /// <summary>Lays the sheet out hanging down from the docked handle's tab.</summary>
    private void LayoutDropDown(float height)
    {
        // Mirrors the docked layout, but the sheet hangs from the tab's bottom edge.
        var region = LiveRegion();
        if (!_handle.Visible) _handle.Visible = true;
        _handle.Open = _target > 0.001f;
        var shown = height >= 1f;
        if (_clip.Visible != shown) _clip.Visible = shown;
        if (!shown) return;
        var width = Mathf.Round(region.Right - region.Left);
        Place(_clip, new Rect2(Mathf.Round(region.Left), Mathf.Round(DropTop), width, Mathf.Round(height)), ref _laidSheet);
        var minSize = new Vector2(width, Mathf.Max(Mathf.Round(height), _sheet.GetCombinedMinimumSize().Y));
        if (_sheet.Size != minSize) _sheet.Size = minSize;
    }

    // Change-gated: an assignment is not always free, and these controls repaint
    // every frame. Rounding gives the geometry whole pixels to begin with.
    private Rect2 _laidSheet = new(-1, -1, -1, -1), _laidHandle = new(-1, -1, -1, -1);

    /// <summary>
    /// Writes position and size only when the rectangle changed; the -1 start values force the
    /// first write.
    /// </summary>
    private static void Place(Control control, Rect2 rect, ref Rect2 laid)
    {
        if (rect == laid) return;
        laid = rect;
        control.Position = rect.Position;
        control.Size = rect.Size;
    }

    private void OpenMenu()
    {
        // Closes a menu that is still open before a new one opens.
        if (_menu != null && GodotObject.IsInstanceValid(_menu)) _menu.Close();
        _menu = new HudActionMenu(Loc.T("INSTRUMENTS"), 240f, false, true);
        var id = CurrentPage;
        if (id != null)
        {
            var name = Loc.T(HudInstrumentCatalog.TryGet(id)?.Title ?? id);
            var pinned = Layout.IsPinned(id);
            // The pin entry appears only with a selected page and names the current page.
            _menu.AddItem(pinned ? Loc.F<string>("Unpin {0} card", name) : Loc.F<string>("Pin {0} card", name), () => TogglePin(id), true, false, true);
        }
        _menu.AddItem(Layout.Simple ? Loc.T("Show pinned cards") : Loc.T("Hide pinned cards"), () =>
        {
            Layout.Simple = !Layout.Simple;
            Toast?.Invoke(Layout.Simple ? Loc.T("Pinned cards hidden") : Loc.T("Pinned cards shown"));
            ScheduleSave();
            _cardTimer = 0;
        }, true, false, true);
        _menu.AddItem(Loc.T("Reset instruments"), () =>
        {
            Layout.ResetAll();
            Toast?.Invoke(Loc.T("Instruments reset"));
            ScheduleSave();
            _cardTimer = 0;
        }, true, true, true);
        var anchor = _handle.GetGlobalRect();
        // Docked, the menu opens below the tab; otherwise it opens above the handle by the
        // floating minimum height.
        _menu.ShowAt(_host, _docked
            ? new Vector2(anchor.Position.X, _handle.TabGlobalRect.End.Y)
            : new Vector2(anchor.Position.X, anchor.Position.Y - AppTheme.Deck.S(FloatingMinHeightDesign)));
    }

    /// <summary>
    /// True when the point lies on any visible part of the HUD, on a card, or on the open menu.
    /// </summary>
    public bool IsPointOverHud(Vector2 point) =>
        _handle.IsVisibleInTree() && _handle.GetGlobalRect().HasPoint(point) ||
        _resize.IsVisibleInTree() && _resize.GetGlobalRect().HasPoint(point) ||
        NavStrip.IsVisibleInTree() && NavStrip.GetGlobalRect().HasPoint(point) ||
        _clip.IsVisibleInTree() && _clip.GetGlobalRect().HasPoint(point) ||
        Cards.IsPointOverCard(point) ||
        _menu != null && GodotObject.IsInstanceValid(_menu) && _menu.ContainsPoint(point);

    /// <summary>
    /// Adds the global rectangles of the visible parts, then the cards'.
    /// </summary>
    public void CollectRects(List<Rect2> into)
    {
        if (_handle.IsVisibleInTree()) into.Add(_handle.GetGlobalRect());
        if (_clip.IsVisibleInTree()) into.Add(_clip.GetGlobalRect());
        if (_resize.IsVisibleInTree()) into.Add(_resize.GetGlobalRect());
        if (NavStrip.IsVisibleInTree()) into.Add(NavStrip.GetGlobalRect());
        Cards.CollectRects(into);
    }

    /// <summary>The open sheet's rectangle, or null while it is closed.</summary>
    public Rect2? SheetRect => _clip.IsVisibleInTree() ? _clip.GetGlobalRect() : null;

    /// <summary>The handle's rectangle.</summary>
    public Rect2 HandleRect => _handle.GetGlobalRect();

    /// <summary>The handle's pull tab rectangle alone, or an empty rectangle while the handle
    /// is hidden.</summary>
    public Rect2 HandleTabRect => _handle.IsVisibleInTree() ? _handle.TabGlobalRect : default;

    /// <summary>Whether the handle is docked beside the cards.</summary>
    public bool HandleDocked => _docked;

    /// <summary>The handle's minimum width.</summary>
    public float HandleWidth => _handle.GetCombinedMinimumSize().X;

    /// <summary>Opens a page at an exact fraction at once, for development.</summary>
    public void DevOpen(string id, float fraction)
    {
        // Always recomposes first, so the id is looked up in a fresh page list.
        ComposePages();
        if (id != null)
        {
            var index = _pages.IndexOf(id);
            if (index >= 0) SelectPage(index);
        }
        var clamped = (float)HudSheetDetents.Clamp(fraction);
        // The default fraction stands for the working height a real pull would open to.
        if (!Floating && Mathf.IsEqualApprox(clamped, 0.38f)) clamped = WorkingFraction(LiveRegion());
        // Sets fraction and target together, so the sheet opens without animation.
        _target = _fraction = clamped;
        // Forces the next layout to snap straight to the fitted height.
        _shownHeight = -1f;
        _cardTimer = 0;
    }

    /// <summary>Pins a card for development, never unpinning it.</summary>
    public void DevPin(string id)
    {
        // Toggles only when the page is not yet pinned, so a repeat call leaves the pin in place.
        if (!Layout.IsPinned(id)) TogglePin(id);
        _cardTimer = 0d;
    }

    /// <summary>Opens the handle's long-press menu, for development.</summary>
    public void DevOpenMenu() => OpenMenu();

    /// <summary>
    /// One built instrument page: its catalog entry, the live instrument, its content control, and
    /// its optional action host and keys.
    /// </summary>
    private sealed class Page
    {
        public required HudInstrumentInfo Info;
        public required IHudInstrument Instrument;
        public required Control Content;
        public DeckWindow ActionHost;
        /// <summary>
        /// Vessel of the last refresh, used to report a vessel change to the instrument.
        /// </summary>
        public string VesselId;
        public readonly List<DeckAnnunciator> ActionKeys = new();
        /// <summary>
        /// Starts large so the first refresh reports the 10 s cap, while leaving room to add frame
        /// deltas.
        /// </summary>
        public double SinceRefresh = double.MaxValue / 4;
    }
}
