using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using GarleZa.Net;
using GarleZa.UI.Hud;
using static GarleZa.Loc;

namespace GarleZa.UI;

internal sealed class StagingPanelController
{
    private readonly StagingPanel _host;

    private const float CardWidth = 58f;
    internal static float Px(float value) =>
        AppTheme.UseDesktopFlightHud ? AppTheme.Deck.S(value) : AppTheme.S(value);
    private const float CardHeaderHeight = 15f;
    private const float ActionButtonSide = 32f;
    private const float EdgeInset = 12f;
    private const float BottomInset = 18f;
    private const float TopRightButtonSide = 48f;
    private const float TopRightButtonGap = 8f;
    private const float TopRightStagingClearance = TopRightButtonSide + TopRightButtonGap;
    private const int TopRightReservedButtonCount = 5;
    private const float MobileMaxListScreenFraction = 0.30f;
    private const float DesktopMaxListScreenFraction = 0.36f;
    private const float WidestChildOverhang = 8f;
    private VBoxContainer _column;
    private BaseButton _addButton, _autoButton;
    private Label _hint;
    private PanelContainer _emptyCard;
    private ScrollContainer _scroll;
    private VBoxContainer _cards;
    private VBoxContainer _footer;
    private BaseButton _closeButton;
    private BaseButton _fireButton;  // persistent FIRE next-stage — docked in the footer
    private VBoxContainer _actionCluster;  // per-stage quick actions for the selected card
    private BaseButton _actFire, _actDelete;
    public StagingPanelController(StagingPanel host) => _host = host;
    public Vessel Vessel { get; set; }
    public Action OnStage { get; set; }
    public Action<int> OnFireStage { get; set; }
    public Action<bool> OnDrawerToggled { get; set; }
    public bool Locked { get; set; }

    // ---- Live card re-ordering state ----
    private const float DragStartThresholdPx = 10f;  // mouse travel before a press becomes a reorder drag
    private int? _pressIndex;     // the card under the mouse button, while it is held
    private bool _pressCanDrag;   // this press selected its stage first (mobile requires the tap)
    private bool _pressMoved;     // the pointer has travelled past the threshold at some point
    private bool _cardDragActive; // the press has become a live reorder drag
    private float _pressGlobalY, _grabOffsetY;
    private float _dragPointerY;  // latest pointer Y over the column, for the edge auto-scroll

    // ---- Card column and selection state ----
    private Vessel _cardsVessel;
    private GridBlueprint _cardsBlueprint;
    private int? _selectedIndex;
    private bool _drawerOpen;
    private const int ScrollLayoutSettleFrames = 3;
    private int _scrollBottomFrames;
    private int _scrollSelectedFrames;
    private Vessel _lastVessel;
    private List<StageSpec> _lastList;
    private StageSpec _lastFirst;
    private int? _lastSelected;
    private const ulong RefusalNoticeMs = 3000;
    private ulong _lastRefusalNoticeMs;
    private readonly List<PanelContainer> _cardByIndex = new();
    private readonly List<Label> _cardNumByIndex = new();
    private readonly List<StageSpec> _cardStageByIndex = new();
    private int _lastCount = -1;
    private float _lastColumnMinH = -1f;
    private float _lastColumnMinW = -1f;
    private float _lastColumnBottom = -1f;
    private float _lastContentH = -1f;

    /// <summary>Column gutter (lean + separation), used by the hint-box width in FlightHudRail.</summary>
    public static float ColumnGutterPx() => Px(66f) + Px(12f);

    /// <summary>One card/key width. Narrow (not full-width) so the column reads as a rail of
    /// planned stages beside the edge controls instead of a second hand-held FIRE strip.</summary>
    private float CardWidthPx() =>
        _railScroll == null ? Px(CardWidth) : FlightControls.RightStackTilePx();

    // Mobile-only: the same staging column, re-parented into the hand-held right rail. The
    // desktop Ready()-built sizing/behaviour is untouched.
    private ScrollContainer _railScroll;
    private Control _railHeader;
    private ScrollEdgeFade _railFade;
    public void MountMobileRail(ScrollContainer scroll, VBoxContainer footerHost, BoxContainer headerHost = null)
    {
        // Staging now owns its rail lower: the shared heading sits directly over ADD (no gap) and
        // the shared edge fade lets the staging above it scroll under. Any fade Ready() built for
        // the desktop column is retired first — only one mask may sit over the rail.
        var localFade = _scroll.GetNodeOrNull<ScrollEdgeFade>("ScrollEdgeFade");
        if (localFade != null) { _scroll.RemoveChild(localFade); localFade.QueueFree(); }
        if (_railFade != null) { _railFade.GetParent().RemoveChild(_railFade); _railFade.QueueFree(); }
        // The sort handler is subscribed only when the rail changes, so remounting onto the same
        // rail does not stack duplicate handlers.
        if (_railScroll != scroll)
            scroll.SortChildren += PositionActionCluster;
        _railScroll = scroll;
        _column.Reparent(scroll);
        // Bottom-anchored so a few stages read as a compact column beside the knob (not a stranded
        // tab at the screen's top edge); the rail still scrolls once the plan outgrows the middle.
        _column.Alignment = BoxContainer.AlignmentMode.End;
        _column.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _column.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        _footer.Reparent(footerHost);
        _railHeader = headerHost;
        foreach (var b in new BaseButton[] { _addButton, _autoButton })
        {
            // With a header host the keys move into the shared header. Without one they return to
            // the column, and the moves below put them back on top.
            Node parent = headerHost ?? (Node)_column;
            if (b.GetParent() != parent) b.Reparent(parent);
        }
        // The shared header owns the StagingPanel heading. Without it, desktop/tablet keeps the
        // original three-part column.
        if (headerHost == null)
        {
            _column.MoveChild(_addButton, 0);
            _column.MoveChild(_autoButton, 1);
        }
        // Only the rail scrolls. A second scrolling layer inside it would split the gestures
        // between the two.
        _scroll.VerticalScrollMode = ScrollContainer.ScrollMode.Disabled;  // the rail scrolls instead
        _scroll.MouseFilter = Control.MouseFilterEnum.Ignore;  // the card's own wheel handler reads launcher gestures
        _railFade = ScrollEdgeFade.Attach(scroll, _column);    // dissolve into the HUD, no scrubber
        _hint.AutowrapMode = TextServer.AutowrapMode.Off;      // EMPTY is a short fixed label:
                                                               // wrapping its granular minimum width
                                                               // left a height-for-width overflow
                                                               // clipped into a ragged right edge
        ApplyLayout();
        // An already-open drawer settles its scroll once after the move: onto the open card if
        // there is one, otherwise to the bottom.
        if (_drawerOpen)
        {
            if (_selectedIndex.HasValue)
                _scrollSelectedFrames = ScrollLayoutSettleFrames;
            else
                _scrollBottomFrames = ScrollLayoutSettleFrames;
        }
    }
    // In drawer mode the list is only shown while the drawer is open.
    private static bool DrawerMode => FlightHudRail.UseStagingDrawer;
    private bool ListShown => !DrawerMode || _drawerOpen;

    /// <summary>True while a stage card is open for assignment edits. The prelaunch editor scopes
    /// its part clicks / ghost / re-pick snap-back / remove behaviour to this, so with no card open
    /// the editor behaves exactly as it did before the staging list existed.</summary>
    public bool EditorAssignActive => _host.Visible && ListShown && _selectedIndex.HasValue;

    /// <summary>Part instance ids the open stage card currently owns, for the preview bloom.</summary>
    public IReadOnlyCollection<string> SelectedStagePartIds
    {
        get
        {
            var stages = Vessel?.Stages;
            // The index is range-checked because the selection can outlive a shrinking plan until
            // the next Sync clamps it.
            if (!EditorAssignActive || stages is null || _selectedIndex is not { } i
                || i < 0 || i >= stages.Count)
                return null;
            return stages[i].PartIds;
        }
    }

    /// <summary>Whether a global point is over the visible staging rail, footer, or card actions.</summary>
    public bool IsPointOverPanel(Vector2 globalPoint)
    {
        if (!_host.Visible) return false;
        // On the mobile rail the whole rail viewport counts, not just the column's content.
        if (_column.IsVisibleInTree() && (_railScroll ?? (Control)_column).GetGlobalRect().HasPoint(globalPoint))
            return true;
        if (_footer.IsVisibleInTree() && _footer.GetGlobalRect().HasPoint(globalPoint))
            return true;
        if (_railHeader != null && _railHeader.IsVisibleInTree() && _railHeader.GetGlobalRect().HasPoint(globalPoint))
            return true;
        return _actionCluster.Visible && _actionCluster.GetGlobalRect().HasPoint(globalPoint);
    }

    /// <summary>Mobile rail columns join the shared floated right-rail owner for overlap clear space.</summary>
    public void CollectOccupiedRects(List<Rect2> into)
    {
        if (!_host.IsVisibleInTree()) return;
        if (_column.IsVisibleInTree())
            into.Add((_railScroll ?? (Control)_column).GetGlobalRect());
        if (_footer.IsVisibleInTree())
            into.Add(_footer.GetGlobalRect());
        if (_railHeader != null && _railHeader.IsVisibleInTree())
            into.Add(_railHeader.GetGlobalRect());
        if (_actionCluster.IsVisibleInTree())
            into.Add(_actionCluster.GetGlobalRect());
    }

    /// <summary>Closes the open card when a point outside the panel is tapped.</summary>
    public void DeselectIfOutside(Vector2 globalPoint)
    {
        if (!EditorAssignActive || IsPointOverPanel(globalPoint)) return;
        Select(null);
    }

    /// <summary>Taps ONLY deselect when released where they started — a 3D orbit swipe,
    /// which GUI can't see, must not close the open card or re-plant the overlay.</summary>
    private const float OutsideTapSlopPx = 12f;
    private Vector2? _outsidePressAt;

    /// <summary>Screen areas whose taps keep the open card selected.</summary>
    public Func<Vector2, bool> TapKeepsSelection { get; set; }

    public void HandleInput(InputEvent ev)
    {
        if (ev is not InputEventMouseButton mb || mb.ButtonIndex != MouseButton.Left) return;
        // A press is remembered only while a card is open; a release without a remembered press is
        // ignored.
        if (mb.Pressed) { _outsidePressAt = EditorAssignActive ? mb.Position : (Vector2?)null; return; }  // press, left button
        if (_outsidePressAt is not Vector2 pressAt) return;
        _outsidePressAt = null;
        // A release farther than the slop from its press is a swipe, not a tap, and keeps the
        // selection.
        if (mb.Position.DistanceTo(pressAt) > AppTheme.S(OutsideTapSlopPx)) return;
        // Modal dialogs and the caller's exempt areas also keep the card open.
        if (UiModal.IsBlockingInput || TapKeepsSelection?.Invoke(mb.Position) == true) return;
        DeselectIfOutside(mb.Position);  // release
    }

    /// <summary>FIRE button's global rect, or null when not visible, for the tutorial's tap gate.
    /// Fire Stage has two surfaces (this persistent footer button + the action cluster's
    /// contextual FIRE).</summary>
    public Rect2? GuidanceFireRect() =>
        GuidanceFireButton()?.GetGlobalRect();

    /// <summary>The persistent footer FIRE button, or null when not visible (same gating as
    /// GuidanceFireRect). Exposed so the first-launch tour can read the button's true on-screen rect
    /// each frame and re-anchor its cue onto it — the footer is panned as a whole by the edge-fade
    /// on mobile, so its controls must not be cached at wiring time.</summary>
    public BaseButton GuidanceFireButton()
    {
        if (!ListShown || _fireButton is not { Visible: true }) return null;
        return _fireButton;
    }

    /// <summary>Cycles the staged action of the tapped icon group on the selected stage's card.
    /// Returns false for taps outside the group column of the already-selected stage, so the
    /// caller falls through to selection/deselection.</summary>
    private bool TrySwitchGroup(StagePartIconColumn icons, int index, Vector2 globalPos)
    {
        if (_selectedIndex != index) return false;  // only the stage whose batch is being edited
        if (Vessel is not { Blueprint: not null, Remote: false } v) return false;
        // The group lookup works in the icon column's local coordinates.
        var local = globalPos - icons.GetGlobalRect().Position;
        if (!icons.TryGroupAt(local, out var ids, out var action)) return false;
        if (ids.Count == 0) return false;
        // The first id of the group decides whether the group's action can cycle and which action
        // comes next.
        var first = v.Blueprint.ByInstanceId(ids[0]);
        var def = first == null ? null : PartCatalog.Resolve(first);
        // An unresolved part, or one whose action cannot cycle, falls through to normal selection.
        if (def == null || !StageOps.CanCycleAction(def, first)) return false;
        var next = StageOps.NextAction(def, action);
        Commit(v, StageEdit.SetGroupAction(index, ids[0], next));
        return true;
    }

    /// <summary>Called by the editor's part-click handler while a stage card is open: moves the part
    /// into/out of the selected stage. Parts that cannot be staged are ignored.</summary>
    public void TogglePartInSelectedStage(string instanceId)
    {
        if (Vessel?.Blueprint == null) return;
        // Reads the raw selection rather than SelectedStagePartIds, which also requires the list
        // to be shown.
        if (_selectedIndex is not { } selected) return;
        // Unknown instance ids and parts without a catalog entry are ignored.
        var part = Vessel.Blueprint.ByInstanceId(instanceId);
        if (part == null) return;
        var def = PartCatalog.Resolve(part);
        if (def == null || !StageOps.IsStageable(def)) return;
        Commit(Vessel, StageEdit.TogglePart(selected, instanceId));
    }

    /// <summary>Applies a stage edit to the vessel unless it is remotely controlled or the session
    /// takes the edit over; returns whether the local plan changed.</summary>
    private bool Commit(Vessel vessel, StageEdit edit)
    {
        var session = FrontendHost.Session;
        // With no session the vessel's own Remote flag decides. A remotely controlled vessel is
        // never edited here.
        if (session?.IsRemotelyControlled(vessel) ?? vessel.Remote)
            return false;
        // The edit is applied to a new list first. vessel.Stages is assigned only after the
        // session accepts it, so a refused or null result leaves the plan untouched.
        var stages = edit.Apply(vessel.Stages, vessel.Blueprint);
        if (stages is null) return false;
        if (session?.RouteStageEdit(vessel, ref edit) == StageEditRoute.Refused)
        {
            // The session refuses this edit. Throttled cue so repeated taps / a long-held
            // up/down key cannot stack a toast train.
            ulong now = Time.GetTicksMsec();
            // Unsigned tick math: the toast shows at most once per RefusalNoticeMs. With the stamp
            // starting at zero, a refusal in the first 3000 ms after engine start shows no toast.
            if (now - _lastRefusalNoticeMs >= RefusalNoticeMs)
            {
                _lastRefusalNoticeMs = now;
                session.Notify(T("Staging cannot be changed right now. Try again in a moment."));
            }
            return false;
        }
        vessel.Stages = stages;
        return true;
    }

    public void Ready()
    {
        _host.Visible = false;
        _host.AddToGroup("responsive_ui");
        _host.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _host.MouseFilter = Control.MouseFilterEnum.Ignore;

        _column = new VBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.End,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _host.AddChild(_column);
        _column.SortChildren += PositionActionCluster;

        _addButton = StageKey(T("ADD"), LucideIcons.Plus, T("Add a stage above the selected one"));
        TouchTapHandler.Attach(_addButton, AddStage);
        _column.AddChild(_addButton);
        _autoButton = new DeckKey
        {
            Text = T("AUTO"),
            TooltipText = T("Generate the classic sequence from the rocket's layout"),
            Touch = AppTheme.IsMobile,
        };
        TouchTapHandler.Attach(_autoButton, () =>
        {
            if (Vessel?.Blueprint != null)
                Commit(Vessel, StageEdit.AutoGenerate());
            Select(null);
        });
        _column.AddChild(_autoButton);
        // Deck popovers keep clear of the add/auto keys.
        _addButton.AddToGroup("deck_popover_keepclear");
        _autoButton.AddToGroup("deck_popover_keepclear");

        _emptyCard = new PanelContainer { Name = "EmptyStageCard", MouseFilter = Control.MouseFilterEnum.Stop };
        _hint = UiKit.MonoLabel(T("EMPTY"), 11, AppTheme.Deck.Label);
        _hint.AddThemeFontOverride("font", AppTheme.HudFont);
        _hint.MouseFilter = Control.MouseFilterEnum.Ignore;
        _hint.HorizontalAlignment = HorizontalAlignment.Center;
        _hint.VerticalAlignment = VerticalAlignment.Center;
        _hint.AutowrapMode = TextServer.AutowrapMode.Off;
        _emptyCard.AddChild(_hint);
        _column.AddChild(_emptyCard);

        _scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.ShowNever,  // no visible desktop scrollbar
            MouseFilter = Control.MouseFilterEnum.Stop,  // keep wheel from reaching the tab switcher behind the rail
        };
        _column.AddChild(_scroll);
        // An edge fade stands in for a visible scrollbar.
        _cards = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
        // The fade is attached here. MountMobileRail later looks it up by node name and frees it.
        ScrollEdgeFade.Attach(_scroll, _cards);
        _cards.SortChildren += () =>
        {
            if (_cardDragActive) ApplyCardFloat();
            PositionActionCluster();  // keeps the actions pinned beside the selected card across scroll steps
        };
        _scroll.AddChild(_cards);
        _footer = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass };
        _column.AddChild(_footer);
        _fireButton = StageKey(T("STAGE"), LucideIcons.Play, T("Fire next stage"));
        _fireButton.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        TouchTapHandler.Attach(_fireButton, () => OnStage?.Invoke());
        _footer.AddChild(_fireButton);
        _closeButton = StageKey(T("CLOSE"), LucideIcons.X, T("Close staging"));
        _closeButton.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        TouchTapHandler.Attach(_closeButton, ToggleDrawer);
        _footer.AddChild(_closeButton);

        BuildActionCluster();
        ApplyLayout();

        AppTheme.Deck.Changed += ApplyLayout;
        // AppTheme.Deck.Changed is a static event. Unsubscribing on exit stops it from calling
        // into a freed panel.
        _host.TreeExiting += () => AppTheme.Deck.Changed -= ApplyLayout;
    }

    /// <summary>Builds the per-stage quick-action column: fire-this-stage / delete, pinned beside
    /// the selected card by <see cref="PositionActionCluster"/>.</summary>
    private void BuildActionCluster()
    {
        _actionCluster = new VBoxContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Pass };
        _host.AddChild(_actionCluster);
        _actFire = ActionKey(LucideIcons.Play, T("Fire this stage"), () =>
        {
            if (_selectedIndex is { } i) OnFireStage?.Invoke(i);
        });
        _actDelete = ActionKey(LucideIcons.X, T("Delete stage"), DeleteSelected, danger: true);
    }

    /// <summary>Tooltipped staging key: an icon key on mobile, where the right rail is hand-held,
    /// and a text key elsewhere.</summary>
    private static BaseButton StageKey(string label, string glyph, string tooltip) =>
        AppTheme.IsMobile
            ? new DeckIconKey { Glyph = glyph, TooltipText = tooltip }
            : new DeckKey { Text = label, TooltipText = tooltip };

    // ---- Stage operations (undoable through vessel.Stages' setter) ----

    /// <summary>Adds an empty stage above the selected one (no valid selection leaves the placement
    /// to the plan) and opens it for editing, scrolling it into view.</summary>
    private void AddStage()
    {
        if (Vessel is not Vessel v) return;
        // A selection past the current list is treated as no selection.
        int? above = _selectedIndex is { } i && i >= 0 && i < v.Stages.Count ? i : null;
        // The new stage's index is computed against the current list before committing, so the
        // card can be selected and scrolled to once the commit succeeds.
        int added = StageOps.InsertEmptyAbove(v.Stages, above).Item2;
        if (!Commit(v, StageEdit.InsertAbove(above))) return;
        Select(added);
        // Scrolling to the new card takes over from any pending bottom pin.
        _scrollBottomFrames = 0;
        _scrollSelectedFrames = ScrollLayoutSettleFrames;
    }

    /// <summary>Drops the selected stage and selects its nearest remaining neighbour.</summary>
    private void DeleteSelected()
    {
        if (Vessel is not Vessel v || _selectedIndex is not { } i || i < 0 || i >= v.Stages.Count) return;
        if (Commit(v, StageEdit.Delete(i)) is not true) return;
        var stages = v.Stages;
        // The neighbour is clamped to the new last index. Deleting index 2 of 3 stages selects
        // index 1, and deleting the only stage clears the selection.
        Select(stages.Count == 0 ? null : Math.Min(i, stages.Count - 1));
    }

    private void Select(int? index)
    {
        _selectedIndex = index;
    }

    /// <summary>Opens or closes the flight drawer — rail toggle and the panel's own CLOSE button.</summary>
    public void ToggleDrawer()
    {
        _drawerOpen = !_drawerOpen;
        // Closing clears the selection, so EditorAssignActive turns false with the drawer.
        if (!_drawerOpen) Select(null);   // selection only means anything while the drawer is open
        ApplyLayout();
        UiFade.Retrigger(_host);  // fade the panel back in after the swap
        // Listeners only ever see true while in drawer mode.
        OnDrawerToggled?.Invoke(DrawerMode && _drawerOpen);
    }

    /// <summary>Dev helper: opens the drawer in drawer mode, as tapping the rail toggle would.</summary>
    public void DevOpenDrawer()
    {
        if (DrawerMode && !_drawerOpen) ToggleDrawer();
    }

    /// <summary>Dev helper: adds a stage above the selected one — same path as tapping ADD.</summary>
    public void DevAddStage() => AddStage();

    /// <summary>Dev helper: fires the selected stage (open its card first) — the same path as
    /// tapping the card's FIRE button.</summary>
    public void DevFireSelectedStage()
    {
        if (_selectedIndex is { } i) OnFireStage?.Invoke(i);
    }

    /// <summary>Dev helper: the desktop staging column's global rect while it has geometry, or
    /// null on the mobile rail or when hidden.</summary>
    public Rect2? ColumnRectPx() =>
        _railScroll == null && _column.IsVisibleInTree() && _column.Size.Y > 1f
            ? _column.GetGlobalRect()
            : null;

    /// <summary>Dev helper: opens the drawer and selects the second stage (or the only one) so the
    /// transient editor controls are directly addressable.</summary>
    public void DevOpenEditor()
    {
        DevOpenDrawer();
        var stages = Vessel?.Stages;
        // Selects index 1 when there are two or more stages, 0 when there is one, and nothing when
        // there are none.
        Select(stages is null ? null : stages.Count > 1 ? 1 : stages.Count == 1 ? 0 : null);
    }

    public void RefreshResponsiveLayout()
    {
        ApplyLayout();
        OnDrawerToggled?.Invoke(DrawerMode && _drawerOpen);
    }

    private void ApplyLayout()
    {
        _hint.AddThemeFontSizeOverride("font_size", AppTheme.Deck.FontSize(11));
        UiThemeBinding.AddUiStyleboxOverride(_emptyCard, "panel", StageCardStyle(false));
        _closeButton.Visible = DrawerMode;
        _column.AddThemeConstantOverride(Separation, (int)AppTheme.S(8));
        _cards.AddThemeConstantOverride(Separation, (int)Px(5));
        _footer.AddThemeConstantOverride(Separation, (int)AppTheme.S(4));
        _actionCluster.AddThemeConstantOverride(Separation, (int)AppTheme.S(4));
        // The footer FIRE key is hidden on the desktop flight HUD.
        _fireButton.Visible = !AppTheme.UseDesktopFlightHud;
        float cw = CardWidthPx();
        // Zero height lets the card size to its label.
        _emptyCard.CustomMinimumSize = new Vector2(cw, 0);
        float key = AppTheme.UseDesktopFlightHud
            ? Mathf.Ceil(AppTheme.Deck.S(24f))
            : FlightControls.HudControlPx();
        _addButton.CustomMinimumSize = new Vector2(cw, key);
        _autoButton.CustomMinimumSize = new Vector2(cw, key);
        // The column has no fixed width unless a shared header is mounted; then it matches the
        // card width.
        _column.CustomMinimumSize = new Vector2(_railHeader == null ? 0 : cw, 0);
        _closeButton.CustomMinimumSize = new Vector2(0, key);
        _fireButton.CustomMinimumSize = new Vector2(0, key);
        foreach (var b in new[] { _actFire, _actDelete })
            b.CustomMinimumSize = AppTheme.UseDesktopFlightHud
                ? Vector2.Zero
                : new Vector2(Px(ActionButtonSide), Px(ActionButtonSide));
        // The -1 and null values cannot match the live state, so the next Sync rebuilds every
        // card.
        _lastCount = -1;  // force a rebuild under the new theme; Sync compares against these
        _lastList = null;
        _lastColumnMinH = -1f;
        _lastColumnMinW = -1f;
        _lastContentH = -1f;
        // DO NOT force _scrollBottomFrames here. ApplyLayout runs on every responsive rebuild (the
        // rail column opening/closing, System Settings, rotation, auto-hide) and on the panel's own
        // open, and it cannot tell a rebuild from a fresh scroll intent; forcing it would re-snap
        // the rail to the bottom on every one and fight the player's own scrolling.
    }

    // ---------------------------- Lifecycle ----------------------------

    public void Process(double delta)
    {
        Sync();
        PollCardDrag();
        if (_scrollBottomFrames > 0 && _host.IsVisibleInTree())
        {
            // Pin the rail exactly at its bottom extent, re-asserting for a few frames while the
            // layout settles, so a late relayout cannot leave the view short of the end.
            var sc = _railScroll ?? _scroll;
            var vbar = sc.GetVScrollBar();
            // The bottom is the bar's max minus its page, floored at 0 for content shorter than
            // the view. Example: max 600 and page 250 gives 350.
            int atBottom = (int)Math.Max(0, vbar.MaxValue - vbar.Page);
            // Written only when different, so settled frames do not re-trigger scroll handling.
            if (sc.ScrollVertical != atBottom) sc.ScrollVertical = atBottom;
            _scrollBottomFrames--;
        }
        if (_scrollSelectedFrames > 0 && _host.IsVisibleInTree() && _selectedIndex is { } sel
            && sel < _cardByIndex.Count)
        {
            (_railScroll ?? _scroll).EnsureControlVisible(_cardByIndex[sel]);
            _scrollSelectedFrames--;
        }
    }

    /// <summary>Frame-polled live reorder: while a press is held, this polls the mouse — a press
    /// that moves is promoted to a live drag that swaps adjacent cards as the pointer crosses their
    /// midlines, so the list eases into its new order mid-gesture. An unmoved tap does nothing
    /// here; the UP handler decides it.</summary>
    private void PollCardDrag()
    {
        if (_pressIndex is not { } from) return;
        if (!_host.Visible || from >= _cardByIndex.Count || !Input.IsMouseButtonPressed(MouseButton.Left))
        {
            EndCardDrag();
            return;
        }
        float y = _host.GetGlobalMousePosition().Y;
        if (!_cardDragActive)
        {
            // Until the pointer has moved the threshold, the press may still resolve as a tap.
            if (Math.Abs(y - _pressGlobalY) < DragStartThresholdPx) return;
            _pressMoved = true;  // any real movement ends the press as a drag, never a selection
            // Movement still marks the press as moved, so its release will not select.
            if (!_pressCanDrag) return;  // unselected stage on mobile: the tap selects, not drags
            _cardDragActive = true;
            // Raised only for a real drag. EndCardDrag resets the Z index under the same
            // condition.
            _cardByIndex[from].ZIndex = 1;  // render the held card above its group
            RestyleCards();                 // press-highlight on the grabbed card
        }
        _dragPointerY = y;
        float center = ApplyCardFloat();  // card follows the cursor
        // Higher stage indices sit higher on screen, so the next stage's card is above the held
        // one. Dragging up past that card's midline swaps with from + 1, and dragging down past
        // the previous card's midline swaps with from - 1. Taking the min or max of the card
        // centre and the pointer lets either one trigger the swap.
        if (from < _cardByIndex.Count - 1 && Math.Min(center, y) < CardMidY(from + 1))
            SwapAdjacent(from, from + 1);
        else if (from > 0 && Math.Max(center, y) > CardMidY(from - 1))
            SwapAdjacent(from, from - 1);
        EdgeAutoScroll(y);
    }

    /// <summary>Slides the held card under the cursor, clamped inside the column, and returns its
    /// live on-screen center. VBoxContainer.SortChildren keeps writing every card's top-left back
    /// to its synced slot between calls; the dragged card overrides its own position until
    /// EndCardDrag restores it.</summary>
    private float ApplyCardFloat()
    {
        if (_pressIndex is not int from || from >= _cardByIndex.Count) return 0f;
        var card = _cardByIndex[from];
        float top = _cards.GetGlobalRect().Position.Y;
        // The card's top is held between 0 and the free height below it. Example: cards box 300
        // tall, card 60 tall, so top is clamped to 0..240. The Math.Max(0, ...) keeps the upper
        // bound from going negative, since Math.Clamp throws when min exceeds max.
        float want = Math.Clamp(_dragPointerY - _grabOffsetY - top, 0f, Math.Max(0, _cards.Size.Y - card.Size.Y));
        card.Position = new Vector2(card.Position.X, want);
        return top + want + card.Size.Y * 0.5f;
    }

    private float CardMidY(int index)
    {
        var r = _cardByIndex[index].GetGlobalRect();
        return r.Position.Y + r.Size.Y * 0.5f;
    }

    private void EndCardDrag()
    {
        // Captured first, because the resets below clear _cardDragActive.
        bool wasDragging = _cardDragActive;
        if (wasDragging && _pressIndex is int from && from < _cardByIndex.Count) _cardByIndex[from].ZIndex = 0;
        _pressIndex = null;
        _pressCanDrag = false;
        _pressMoved = false;
        _cardDragActive = false;
        // Re-sorting puts the dragged card back into its synced slot, and restyling drops the
        // lift highlight.
        if (wasDragging)
        {
            _cards.QueueSort();
            RestyleCards();
        }
    }

    /// <summary>Keeps an in-progress card drag aimed at cards that are currently out of view: near
    /// the scroll viewport's top or bottom edge the scroll steps along with the held card, so any
    /// stage is reachable by dragging to the rail's end regardless of its current scroll position.</summary>
    private void EdgeAutoScroll(float y)
    {
        var scroll = _railScroll ?? _scroll;
        var vp = scroll.GetGlobalRect();
        float zone = AppTheme.S(24f);
        int step = Mathf.CeilToInt(AppTheme.S(6f));
        // Within 24 scaled px of either edge the view steps 6 scaled px per frame, rounded up so
        // it always moves.
        if (y < vp.Position.Y + zone) scroll.ScrollVertical -= step;
        else if (y > vp.End.Y - zone) scroll.ScrollVertical += step;
    }

    /// <summary>Swaps two adjacent stages as one committed edit and moves their two cards in place;
    /// the open card's selection follows the stage being edited.</summary>
    private void SwapAdjacent(int from, int to)
    {
        if (Vessel is not Vessel v) return;
        if (from < 0 || from >= v.Stages.Count) return;
        if (to < 0 || to >= v.Stages.Count || Math.Abs(from - to) != 1) return;
        // A swap of from and to is the same as swapping the lower index with its next one.
        if (Commit(v, StageEdit.SwapWithNext(Math.Min(from, to))) is not true) return;
        var stages = v.Stages;
        // Later polls in the same gesture measure from the card's new slot, so each further
        // midline crossing swaps one step more.
        _pressIndex = to;   // the held card follows its stage to the new slot
        // Swap the index→card maps, move the two cards and relabel them, instead of rebuilding the
        // column and reconnecting every touch handler.
        (_cardByIndex[from], _cardByIndex[to]) = (_cardByIndex[to], _cardByIndex[from]);
        (_cardNumByIndex[from], _cardNumByIndex[to]) = (_cardNumByIndex[to], _cardNumByIndex[from]);
        (_cardStageByIndex[from], _cardStageByIndex[to]) = (_cardStageByIndex[to], _cardStageByIndex[from]);
        // Cards sit in the container in reverse, so stage index i is child Count - 1 - i. With 4
        // stages, stage index 0 is child 3 (the bottom) and index 3 is child 0.
        _cards.MoveChild(_cardByIndex[from], stages.Count - 1 - from);  // cards are in reverse order
        _cards.MoveChild(_cardByIndex[to], stages.Count - 1 - to);
        _cardNumByIndex[from].Text = (from + 1).ToString();
        _cardNumByIndex[to].Text = (to + 1).ToString();
        if (_selectedIndex == from) _selectedIndex = to;
        else if (_selectedIndex == to) _selectedIndex = from;
        // Refresh the change-detection snapshot to what we just did in place, so the next Sync
        // doesn't see the swap as an unhandled change and rebuild the whole column from scratch.
        _lastVessel = v;
        _lastList = stages;
        _lastCount = stages.Count;
        _lastFirst = stages.Count > 0 ? stages[0] : null;
        _lastSelected = _selectedIndex;
        ApplyCardStyle(_cardByIndex[from], _cardNumByIndex[from], from);
        ApplyCardStyle(_cardByIndex[to], _cardNumByIndex[to], to);
    }

    // -------------------------- Synchronisation --------------------------

    private void Sync()
    {
        var v = Vessel;
        var bp = v?.Blueprint;
        // One part or fewer leaves nothing to stage, so an open drawer is closed and its listeners
        // told. A lock or missing blueprint does the same.
        if (Locked || bp == null || bp.Parts.Count <= 1)
        {
            if (_drawerOpen) { _drawerOpen = false; Select(null); OnDrawerToggled?.Invoke(false); }  // nothing to stage any more
        }
        if (v == null || bp == null || bp.Parts.Count <= 1 || Locked || !ListShown)
        {
            SetVisibleIfChanged(_host, false);
            // Force a body rebuild on the next shown frame so the hint re-resolves the active
            // language.
            _lastList = null;
            _lastCount = -1;
            return;
        }
        SetVisibleIfChanged(_host, true);

        var stages = v.Stages;
        var firstStage = stages.Count > 0 ? stages[0] : null;
        // A selection past the end, for example after stages fired, moves to the new last stage,
        // or clears when the plan is empty.
        if (_selectedIndex is { } selectedForClamp && selectedForClamp >= stages.Count)
            Select(stages.Count == 0 ? null : stages.Count - 1);

        // These are reference and count checks only. Edits that replace the list object, change
        // its length, or replace the first stage count as content changes.
        bool contentChanged = v != _lastVessel
            || stages != _lastList                                // add / delete / reorder
            || stages.Count != _lastCount                         // load / rebuild
            || !ReferenceEquals(firstStage, _lastFirst);          // edit reconcile / rebuild
        bool selectionChanged = _selectedIndex != _lastSelected;

        if (contentChanged || selectionChanged)
        {
            _lastVessel = v; _lastList = stages; _lastCount = stages.Count; _lastFirst = firstStage;
            _lastSelected = _selectedIndex;
            // Fired cards are dropped from the front; a change that keeps the same card set is
            // refitted in place; anything else rebuilds the column.
            if (contentChanged && !TryDropFiredCards(v, stages) && !TryUpdateCardsInPlace(v, stages)) RebuildCards(v, stages);
            // Re-apply the selected/unselected card styling (NOT a rebuild — rebuilding the
            // column for a selection change tore down and recreated every card and its
            // TouchTapHandler wiring, the mobile tap/drag bug).
            else RestyleCards();
        }
        bool empty = stages.Count == 0;
        SetVisibleIfChanged(_autoButton, empty);
        // The empty card shows only off the desktop HUD. On desktop an empty plan shows just the
        // keys.
        SetVisibleIfChanged(_emptyCard, empty && !AppTheme.UseDesktopFlightHud);
        SetVisibleIfChanged(_scroll, !empty);

        SizeAndDockColumn();
        PositionActionCluster();
    }

    private void SizeAndDockColumn()
    {
        // Fit the list's scroll height to its content, capped at a share of the screen height.
        float natural = _cards.GetCombinedMinimumSize().Y;
        float fraction = AppTheme.UseDesktopFlightHud
            ? DesktopMaxListScreenFraction
            : MobileMaxListScreenFraction;
        // The cap is a share of the viewport height. Example: 1080 px on desktop gives 1080 × 0.36
        // = 388.8 px.
        float maxListH = (float)(AppTheme.ViewportSize.Y * fraction);
        float contentH = Math.Min(natural, maxListH);

        // A change of more than half a pixel counts as new content. The bottom follow is deferred
        // so it runs after the new size has been laid out.
        if (Math.Abs(natural - _lastContentH) > 0.5f)
        {
            _lastContentH = natural;
            // The content height changed: follow it to the bottom after layout, unless a card
            // is open.
            if (_selectedIndex == null) Callable.From((Action)ScrollToBottom).CallDeferred();
        }
        if (_railScroll != null)
        {
            // Mobile flight rail: the list takes its full content height and the rail itself scrolls.
            SetScrollMinimum(CardWidthPx(), natural);
            return;  // the generic bottom-right docking below is desktop-only
        }
        // The list grows UP only as far as fits between the bottom inset and the top limit; the
        // column is then sized and anchored to its own content at the bottom-right.
        float availableH = Math.Max(0f, AppTheme.ViewportSize.Y - ColumnBottomInsetPx() - ColumnTopLimitPx());
        var natColumn = _column.GetCombinedMinimumSize();
        // The column's minimum height minus the scroll's own minimum is the height the keys, the
        // empty card and the footer need. The list gets what is left.
        float hintNeededH = Math.Max(0f, natColumn.Y - _scroll.CustomMinimumSize.Y);  // 0 when empty
        contentH = Math.Min(contentH, Math.Max(0f, availableH - hintNeededH));
        SetScrollMinimum(CardWidthPx(), contentH);
        var s = _column.GetCombinedMinimumSize();
        float colH = s.Y;
        float colW = Math.Max(CardWidthPx(), s.X);
        float bottom = ColumnBottomInsetPx();
        // Re-anchoring is skipped unless size or inset moved by half a pixel or more, so the
        // column is not re-laid out every frame.
        if (Math.Abs(colH - _lastColumnMinH) < 0.5f && Math.Abs(colW - _lastColumnMinW) < 0.5f && Math.Abs(bottom - _lastColumnBottom) < 0.5f) return;
        _lastColumnMinH = colH; _lastColumnMinW = colW; _lastColumnBottom = bottom;
        // Clear the deck frame's inset, except on the desktop HUD or with the drawer open.
        float leftClear = AppTheme.UseDesktopFlightHud || (DrawerMode && _drawerOpen) ? 0f : 78f;
        _column.Size = new Vector2(colW, colH);
        _column.AnchorLeft = 1f; _column.AnchorRight = 1f;
        _column.AnchorTop = 1f;  _column.AnchorBottom = 1f;
        // Both anchors sit at the bottom-right corner, so the negative offsets place the column
        // colW wide and colH tall, up and left of that corner.
        _column.OffsetRight = -Px(12f + leftClear);
        _column.OffsetLeft = -Px(12f + leftClear) - colW;
        _column.OffsetBottom = -bottom;
        _column.OffsetTop = -bottom - colH;
    }

    /// <summary>Bottom-edge inset for the bottom-anchored staging column: the open drawer uses the
    /// flight controls' drawer inset; otherwise the column clears the deck strip, at least by
    /// <see cref="BottomInset"/>.</summary>
    private float ColumnBottomInsetPx()
    {
        if (DrawerMode && _drawerOpen) return FlightControls.StagingDrawerBottomInsetPx();
        return Math.Max(Px(BottomInset), FlightControlsController.DeckStripLiftPx(false));
    }

    /// <summary>Top bound for the bottom-docked staging column: its height may grow until its top
    /// reaches this limit, so a long rocket's column cannot grow past the viewport or over the
    /// top-right buttons.</summary>
    private static float ColumnTopLimitPx()
    {
        // Drawer mode: the open drawer must stay below the top controls row.
        if (!DrawerMode) return Px(EdgeInset);
        float topInsetPx = Math.Max(AppTheme.S(12f), (float)UiSafeArea.TopPx());
        float browserPanelH = AppTheme.S(272f);  // part browser panel height
        // In drawer mode the column must stay below the top inset, the part browser and one row of
        // top-right buttons.
        return topInsetPx + browserPanelH + AppTheme.S(TopRightStagingClearance);
    }

    private void SetScrollMinimum(float width, float height)
    {
        var next = new Vector2(width, height);
        // A squared distance of 0.25 means a change of at least 0.5 px, which avoids re-sorting on
        // sub-pixel noise.
        if (_scroll.CustomMinimumSize.DistanceSquaredTo(next) > 0.25f)
            _scroll.CustomMinimumSize = next;
    }

    /// <summary>Lets a freshly built card or staging list settle over several frames, then pins
    /// the scroll view at its real bottom rather than the pre-relayout estimate.</summary>
    private void ScrollToBottom() => _scrollBottomFrames = ScrollLayoutSettleFrames;

    /// <summary>
    /// Pins the selected stage's quick actions as one column to the left of its card, vertically
    /// centred on the card's visible part and clamped between the top limit and the bottom inset.
    /// Hidden while too little of the card is in view.
    /// </summary>
    private void PositionActionCluster()
    {
        if (_selectedIndex is not int sel || sel < 0 || sel >= _cardByIndex.Count)
        {
            SetVisibleIfChanged(_actionCluster, false);
            return;
        }
        var card = _cardByIndex[sel];
        // Returns without hiding, leaving the last visibility until a sort with real geometry
        // arrives.
        if (card.Size.Y <= 1f) return;  // the first deferred sort-callback runs pre-layout
        var r = card.GetGlobalRect();
        // Clip to the visible (scrolled) part of the card within the staging scroll view.
        var view = (_railScroll ?? (Control)_scroll).GetGlobalRect();
        float visTop = Math.Max(r.Position.Y, view.Position.Y), visBottom = Math.Min(r.End.Y, view.End.Y);
        // The cluster is hidden once less than the scaled bottom inset of the card is inside the
        // scroll view, so it never points at a card that is nearly scrolled away.
        if (visBottom - visTop < AppTheme.S(BottomInset))
        {
            SetVisibleIfChanged(_actionCluster, false);
            return;
        }
        SetVisibleIfChanged(_actionCluster, true);
        var cs = _actionCluster.GetCombinedMinimumSize();
        // The cluster sits left of the card, with extra room for the widest child's overhang.
        float x = r.Position.X - cs.X - AppTheme.S(WidestChildOverhang);
        float y = (visTop + visBottom - cs.Y) * 0.5f;
        // Keep the cluster between the top bound and the bottom inset.
        float topBound = _railScroll != null ? Math.Max(AppTheme.S(12f), (float)UiSafeArea.TopPx()) : ColumnTopLimitPx();
        // maxY is floored at topBound so Math.Clamp never gets min > max (it throws) when the
        // viewport is too short for the cluster.
        float maxY = Math.Max(topBound, AppTheme.ViewportSize.Y
            - (_railScroll != null ? FlightControls.BottomEdgeInsetPx() : ColumnBottomInsetPx()) - cs.Y);
        y = Math.Clamp(y, topBound, maxY);
        var wanted = new Vector2(x, y);
        if (_actionCluster.GlobalPosition.DistanceSquaredTo(wanted) > 0.25f)
            _actionCluster.GlobalPosition = wanted;
    }

    private static void SetVisibleIfChanged(CanvasItem item, bool visible)
    {
        if (item.Visible != visible) item.Visible = visible;
    }

    // ---------------------------- Card column ----------------------------

    /// <summary>Full rebuild of the cards: one card per stage with its own touch wiring, added to
    /// the container in reverse so stage one sits at the bottom. Slow path — used when structure
    /// changed.</summary>
    private void RebuildCards(Vessel vessel, IReadOnlyList<StageSpec> stages)
    {
        // Each card is detached before QueueFree, so the container's children and minimum size
        // drop it at once rather than at the end of the frame.
        foreach (var c in _cards.GetChildren())
        {
            _cards.RemoveChild(c);
            c.QueueFree();
        }
        _cardByIndex.Clear();
        _cardNumByIndex.Clear();
        _cardStageByIndex.Clear();
        _cardsVessel = vessel;
        // The blueprint reference is stored so TryUpdateCardsInPlace can refuse a swapped
        // blueprint and force a rebuild.
        _cardsBlueprint = vessel.Blueprint;  // the cards read icons/parts from the blueprint: rebuild when it's swapped
        for (int i = 0; i < stages.Count; i++)
        {
            _cardByIndex.Add(BuildCard(vessel, stages[i], i));
            _cardStageByIndex.Add(stages[i]);
        }
        // Built in stage order so _cardByIndex[i] is stage i, then added in reverse so stage one
        // sits at the bottom.
        for (int i = stages.Count - 1; i >= 0; i--)
            _cards.AddChild(_cardByIndex[i]);  // reverse order: stage one sits at the bottom
    }

    /// <summary>Fast path when the plan lost stages from its front (fired stages): drops those
    /// cards and renumbers the rest. Returns false unless the remaining stages show the same as
    /// the remaining cards.</summary>
    private bool TryDropFiredCards(Vessel vessel, IReadOnlyList<StageSpec> stages)
    {
        if (vessel != _cardsVessel) return false;
        // Fired stages leave the front of the plan. Example: 5 cards and 3 stages gives drop = 2,
        // and card j + 2 must show the same as stage j for every j before anything is removed.
        int drop = _cardByIndex.Count - stages.Count;
        if (drop <= 0 || _cardStageByIndex.Count != _cardByIndex.Count) return false;
        for (int j = 0; j < stages.Count; j++)
            if (!ShowsSame(_cardStageByIndex[j + drop], stages[j])) return false;
        for (int d = 0; d < drop; d++)
        {
            // The dropped cards are the lowest indices, which are the last children (the bottom of
            // the column).
            _cards.RemoveChild(_cardByIndex[d]);
            _cardByIndex[d].QueueFree();
        }
        _cardByIndex.RemoveRange(0, drop);
        _cardNumByIndex.RemoveRange(0, drop);
        _cardStageByIndex.RemoveRange(0, drop);
        for (int i = 0; i < stages.Count; i++)
        {
            // The surviving cards keep their widgets but take the new stage objects and numbers
            // 1..Count.
            _cardStageByIndex[i] = stages[i];
            _cardNumByIndex[i].Text = (i + 1).ToString();
        }
        return true;
    }

    /// <summary>In-place update when the card set is unchanged (same vessel, blueprint and stage
    /// count): reconfigures the icon column of each card whose stage shows differently. Returns
    /// false when a rebuild is needed.</summary>
    private bool TryUpdateCardsInPlace(Vessel vessel, IReadOnlyList<StageSpec> stages)
    {
        if (vessel != _cardsVessel || vessel.Blueprint != _cardsBlueprint) return false;
        if (stages.Count != _cardByIndex.Count || _cardStageByIndex.Count != _cardByIndex.Count) return false;
        // A card built empty (built before its blueprint loaded) has no column to refit — rebuild.
        for (int i = 0; i < stages.Count; i++)
            if (ColumnOf(_cardByIndex[i]) == null) return false;
        for (int i = 0; i < stages.Count; i++)
        {
            if (!ShowsSame(_cardStageByIndex[i], stages[i]))
                ConfigureIcons(ColumnOf(_cardByIndex[i]), vessel, stages[i]);
            _cardStageByIndex[i] = stages[i];
        }
        return true;
    }

    private void ConfigureIcons(StagePartIconColumn icons, Vessel vessel, StageSpec stage)
    {
        icons.Configure(
            stage.PartIds,
            stage.OffIds,
            stage.ForceOnIds,
            stage.Actions,
            id => { var i = vessel.Blueprint?.ByInstanceId(id); return i == null ? null : PartCatalog.Resolve(i); },
            CardWidthPx() - Px(5) * 2,
            id => vessel.Blueprint?.ByInstanceId(id)?.HingeFreeSwing == true);
    }

    /// <summary>Same parts, same OFF / force-on choices, same SAS calibration and same per-part
    /// actions — everything the icon column draws.</summary>
    private static bool ShowsSame(StageSpec a, StageSpec b)
    {
        if (ReferenceEquals(a, b)) return true;
        // Part ids are compared in order, because the column draws them in that order. OFF and
        // force-on are compared as sets.
        if (a.PartIds.Count != b.PartIds.Count
            || !a.OffIds.SetEquals(b.OffIds)
            || !a.ForceOnIds.SetEquals(b.ForceOnIds)
            || a.SasCalibration != b.SasCalibration) return false;
        for (int i = 0; i < a.PartIds.Count; i++)
            if (a.PartIds[i] != b.PartIds[i] || a.ActionFor(a.PartIds[i]) != b.ActionFor(b.PartIds[i])) return false;
        return true;
    }

    /// <summary>Applies one card's selected / held styling, its number colour, and its swipe
    /// opt-out on the mobile rail.</summary>
    private void ApplyCardStyle(PanelContainer card, Label num, int index)
    {
        // Index 0 is the next stage to fire; it keeps the brighter number when it is not selected.
        bool opened = index == 0;
        bool selected = _selectedIndex == index;
        var icons = ColumnOf(card);
        if (icons != null)
            icons.Highlighted = selected;
        // The card being dragged gets the same highlight as the selected one.
        bool held = _cardDragActive && _pressIndex == index;
        // On the mobile rail the open card opts out of drag-scrolling.
        bool railOpenCard = _railScroll != null && selected;
        if (railOpenCard && !card.IsInGroup("drag_scroll_opt_out"))
            card.AddToGroup("drag_scroll_opt_out");
        else if (!railOpenCard && card.IsInGroup("drag_scroll_opt_out"))
            card.RemoveFromGroup("drag_scroll_opt_out");
        UiThemeBinding.AddUiStyleboxOverride(card, "panel", StageCardStyle(selected || held));
        UiThemeBinding.AddUiColorOverride(num, "font_color", selected ? AppTheme.Deck.Cyan : (opened ? AppTheme.Deck.Ink : AppTheme.Deck.Label));
    }

    /// <summary>Rounded glass card box with a 1px border, cyan when highlighted; margins are
    /// scaled to the current density.</summary>
    private static UiStyleBox StageCardStyle(bool highlighted)
    {
        // Margins are divided by density; the 0.01 floor keeps the divisor positive if the scale
        // reports zero.
        float density = Mathf.Max(0.01f, AppTheme.S(1));
        return UiKit.RoundBox(AppTheme.Deck.Glass, highlighted ? AppTheme.Deck.Cyan : AppTheme.Deck.Line, 1,
            Px(5) / density, Px(4) / density, null, 0f, 2f);
    }

    /// <summary>Re-applies stage-card styling without rebuilding anything (touch-ownership-safe).</summary>
    private void RestyleCards()
    {
        for (int i = 0; i < _cardByIndex.Count && i < _cardNumByIndex.Count; i++)
            ApplyCardStyle(_cardByIndex[i], _cardNumByIndex[i], i);
    }

    /// <summary>The icon column inside a card, or null if a card's column is absent (a card that was
    /// built empty because its blueprint wasn't loaded yet and not repaired since).</summary>
    private static StagePartIconColumn ColumnOf(PanelContainer card)
    {
        // The card's layout is card → VBox → [number label, icon column]. This looks inside the
        // first child for the column.
        if (card.GetChildCount() == 0) return null;
        foreach (var c in card.GetChild(0).GetChildren())
            if (c is StagePartIconColumn icons) return icons;
        return null;
    }

    /// <summary>
    /// One stage card: a small order number over its icon column. A tap opens or closes the card
    /// (or cycles a group's action on the open card); a held press-and-drag re-orders the card.
    /// </summary>
    private PanelContainer BuildCard(Vessel vessel, StageSpec stage, int index)
    {
        var card = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Pass, UseParentMaterial = true };
        var box = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, UseParentMaterial = true };
        box.AddThemeConstantOverride("separation", (int)Px(2));
        card.AddChild(box);

        var num = UiKit.MonoLabel((index + 1).ToString(), 11, AppTheme.Deck.Ink);
        num.AddThemeFontOverride("font", AppTheme.HudBoldFont);
        num.AddThemeFontSizeOverride("font_size", AppTheme.Deck.FontSize(11));
        num.HorizontalAlignment = HorizontalAlignment.Center;
        num.UseParentMaterial = true;
        num.CustomMinimumSize = new Vector2(0, Px(CardHeaderHeight));
        box.AddChild(num);
        _cardNumByIndex.Add(num);
        ApplyCardStyle(card, num, index);

        var icons = new StagePartIconColumn { Highlighted = _selectedIndex == index, MouseFilter = Control.MouseFilterEnum.Ignore, UseParentMaterial = true };
        ConfigureIcons(icons, vessel, stage);
        box.AddChild(icons);

        card.GuiInput += ev =>
        {
            // While a press may drag, the card swallows mouse motion; PollCardDrag does the
            // moving. Button events still fall through below so a release always ends the drag.
            if (ev is InputEventMouseMotion && _pressCanDrag) { card.AcceptEvent(); return; }

            if (ev is not InputEventMouseButton mb || mb.ButtonIndex != MouseButton.Left) return;

            if (mb.Pressed)
            {
                // The first press records the pointer. On mobile only the already-open card can
                // be dragged; switching the open card takes a tap. Desktop can drag any card.
                if (_pressIndex == null)
                {
                    // The index is looked up from the card rather than captured from the build
                    // loop. SwapAdjacent moves cards between slots without rebuilding them, so the
                    // build-time index can be stale.
                    _pressIndex = _cardByIndex.IndexOf(card);
                    _pressCanDrag = !AppTheme.IsMobile || _selectedIndex == _pressIndex;
                    _pressMoved = false;
                    _cardDragActive = false;
                    _pressGlobalY = mb.GlobalPosition.Y;
                    _grabOffsetY = mb.GlobalPosition.Y - card.GetGlobalRect().Position.Y;
                }
                // Only a draggable press is consumed, so the rail still receives presses that can
                // only become taps.
                if (_pressCanDrag) card.AcceptEvent();
                return;
            }

            // A press that moved becomes a reorder drag, which must never read as a selection tap;
            // PollCardDrag swaps adjacent cards while the mouse button stays held.
            if (!_cardDragActive && !_pressMoved && _pressIndex is int pressed)
            {
                UiAudio.Instance?.PlayTapFallback();
                // A tap on a group of the open card cycles that group's action instead of
                // toggling the selection.
                if (!TrySwitchGroup(icons, pressed, mb.GlobalPosition))
                    Select(_selectedIndex == pressed ? (int?)null : pressed);
            }
            // Read before EndCardDrag, which clears _pressCanDrag; the release is consumed exactly
            // when the press was.
            bool consumeUp = _pressCanDrag;
            EndCardDrag();
            if (consumeUp) card.AcceptEvent();
        };
        return card;
    }

    // ---------------------------- Helpers ----------------------------

    private static readonly StringName Separation = "separation";
    private BaseButton ActionKey(string icon, string tooltip, Action onPressed, bool danger = false)
    {
        // Quick-action keys are icon keys, added to the action cluster.
        var b = new DeckIconKey { Glyph = icon, TooltipText = tooltip };
        TouchTapHandler.Attach(b, onPressed);
        _actionCluster.AddChild(b);
        return b;
    }
}
