using System;
using System.Collections.Generic;
using Godot;
using GarleZa.UI.Hud;
using static GarleZa.UI.Hud.DeckChrome;

namespace GarleZa.UI;

/// <summary>
/// Armed-flight(mobile) only: the communications column projected onto the right side, kept
/// visibly apart from FlightHud(the HUD) because the HUD itself reads left to right.
/// Everything landscape keeps in a corner—the row of manoeuvre keys, the Staging drawer and its
/// Arm, the planning Action, the Pause disclosure—together becomes one stack down the portrait
/// phone's right edge, the retrograde/prograde style layout. Each control keeps its own key and
/// geometry; this reuses all of it rather than inventing a duplicate column, and only ever holds
/// controls it adopts(FlightControls.MountMobileRail), never the keyboard layout's.
/// </summary>
public partial class FlightHudRail : MarginContainer
{
    private FlightControls _controls;
    private BoxContainer _actions;
    private Control _pause;
    private Control _supplementaryKey;
    private Control _supplementaryAction;
    private BoxContainer _layout;
    private ScrollContainer _scroll;
    private VBoxContainer _utilities;
    private ScrollEdgeFade _fade;
    private ScrollContainer _stageScroll;
    private VBoxContainer _stageFooter;
    private VBoxContainer _stageHeader;
    private VBoxContainer _controlsColumn;
    private VBoxContainer _leftColumn;
    private StagingPanel _staging;
    private bool _stagingOpen;
    private bool _split;
    private HBoxContainer _topRow;
    private HBoxContainer _rowHost;
    private DeckKey _overflowKey;
    private bool _rowShowsStart;
    private Vector2 _actionRowSize = new(-1f, -1f);
    private float _actionRowNatural = -1f;
    private bool _pauseOnly;

    public static bool UseStagingDrawer => HudRailLayout.UseStagingDrawer;

    public static bool SplitColumns => HudRailLayout.SplitColumns;

    public static float InstrumentRightInsetPx() => HudRailLayout.InstrumentRightInsetPx();

    public static float ActionColumnInsetPx() => HudRailLayout.ActionColumnInsetPx();

    public static float TopRowBottomPx() => HudRailLayout.TopRowBottomPx();

    public static int TopEdgePx() => HudRailLayout.TopEdgePx();

    // The action column's share of a split tray is capped so the flight services keep a whole key row.
    private const float PortraitActionsMaxScreenFraction = 0.40f;

    private static readonly StringName MarginRight = "margin_right";
    private static readonly StringName Separation = "separation";

    private float _topBandLimit;

    public override void _Ready()
    {
        AddToGroup("responsive_ui");
        AddToGroup("deck_edge_strips");
        MouseFilter = MouseFilterEnum.Ignore;
        // Shown only on mobile.
        Visible = AppTheme.IsMobile;
        MinimumSizeChanged += FitWidth;
    }

    // Sidebar actions(Stage / Action on mobile) move out of the keyboard sidebar into the rail;
    // the Arm slot is just another child of that container. Staging stays attached to its panel
    // and only docks — nothing is duplicated or reparented.
    public void Configure(BoxContainer actions, Control pause, FlightControls controls, StagingPanel staging)
    {
        _actions = actions;
        _pause = pause;
        _controls = controls;
        _staging = staging;
        _actions.MinimumSizeChanged += FitActionRow;
        Rebuild();
        RefreshResponsiveLayout();
    }

    // Crew or Fuel reach the rail only when no muted control in the landscape corner can take
    // its key(FlightControls.CorneredPane/CanHostPane): dropping back to the keyboard layout
    // demotes that control to reach, so the service rides the rail in its landscape place rather
    // than a sheet that has to open twice per decision.
    public void SetSupplementaryKey(Control key)
    {
        if (_supplementaryKey == key) return;
        DetachFromRail(_supplementaryKey);
        _supplementaryKey = key;
        Rebuild();
        RefreshResponsiveLayout();
    }

    public void SetSupplementaryAction(Control key)
    {
        if (_supplementaryAction == key) return;
        DetachFromRail(_supplementaryAction);
        _supplementaryAction = key;
        Rebuild();
        RefreshResponsiveLayout();
    }

    // A control the rail no longer holds leaves the rail's own containers, so it neither lingers
    // in the reused action row nor goes with the previous layout when that is freed.
    private void DetachFromRail(Control control)
    {
        var parent = control?.GetParent();
        if (parent != null && (parent == _actions || parent == _utilities))
            parent.RemoveChild(control);
    }

    private void Rebuild()
    {
        // Does nothing until Configure has provided the row, Pause and controls.
        if (_actions == null || _pause == null || _controls == null)
            return;

        if (_fade != null)
        {
            // The fade belongs to the previous scroller, so it is removed from the tree now
            // instead of staying there until the queued free runs.
            _fade.GetParent().RemoveChild(_fade);
            _fade.QueueFree();
        }

        _split = SplitColumns;

        // Reused controls are detached before the new layout is built. The previous layout is
        // queued for freeing below, and its children would go with it.
        _actions.GetParent()?.RemoveChild(_actions);
        _pause.GetParent()?.RemoveChild(_pause);
        _supplementaryKey?.GetParent()?.RemoveChild(_supplementaryKey);
        _supplementaryAction?.GetParent()?.RemoveChild(_supplementaryAction);

        // The old layout stays in the tree until the new one is fully mounted, and only then is it
        // removed.
        var previous = _layout;
        _layout = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_layout);

        _utilities = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };

        _scroll = new DragScroll
        {
            Horizontal = _split,
            HideBar = true,
            SizeFlagsVertical = _split ? SizeFlags.Fill : SizeFlags.ExpandFill,
        };
        _scroll.AddChild(_actions);
        if (_split)
        {
            var scroll = _scroll;
            // The handler keeps its own scroll rather than reading _scroll, because each Rebuild
            // creates a new scroller. A freed one from an earlier layout is ignored. Any change in
            // range snaps the row back to its end, with the arrow pointing right.
            scroll.GetHScrollBar().Changed += () =>
            {
                if (!GodotObject.IsInstanceValid(scroll)) return;
                _rowShowsStart = false;
                if (_overflowKey != null) _overflowKey.Arrow = Direction.Right;
                ShowRowEnd(scroll, start: false);
            };
        }

        // The action keys run across a row in the split layout and down a column otherwise.
        _actions.Vertical = !_split;
        _actions.SizeFlagsHorizontal = _split ? SizeFlags.Fill : SizeFlags.ExpandFill;

        BoxContainer actionsHost;
        if (_split)
        {
            _topRow = new HBoxContainer
            {
                MouseFilter = MouseFilterEnum.Ignore,
                Alignment = BoxContainer.AlignmentMode.End,
                SizeFlagsVertical = SizeFlags.ExpandFill,
            };
            _layout.AddChild(_topRow);

            _leftColumn = new VBoxContainer
            {
                MouseFilter = MouseFilterEnum.Ignore,
                SizeFlagsVertical = SizeFlags.ExpandFill,
            };
            _topRow.AddChild(_leftColumn);

            _scroll.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
            _rowHost = new HBoxContainer
            {
                MouseFilter = MouseFilterEnum.Ignore,
                SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
            };
            _overflowKey = new DeckKey
            {
                Arrow = Direction.Right,
                Touch = true,
                Visible = false,
                TooltipText = Loc.T("More keys"),
            };
            TouchTapHandler.Attach(_overflowKey, ToggleRowEnd);
            _rowHost.AddChild(_overflowKey);
            _rowHost.AddChild(_scroll);
            _leftColumn.AddChild(_rowHost);

            _utilities.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
            _leftColumn.AddChild(_utilities);

            _controlsColumn = new VBoxContainer
            {
                MouseFilter = MouseFilterEnum.Ignore,
                SizeFlagsVertical = SizeFlags.ExpandFill,
            };
            _topRow.AddChild(_controlsColumn);
            _controlsColumn.AddChild(_pause);
            _stageHeader = new VBoxContainer { Visible = _stagingOpen, MouseFilter = MouseFilterEnum.Ignore };
            _controlsColumn.AddChild(_stageHeader);
            actionsHost = _controlsColumn;
        }
        else
        {
            _topRow = null;
            _rowHost = null;
            _overflowKey = null;
            _controlsColumn = null;
            _leftColumn = null;
            _stageHeader = null;
            _layout.AddChild(_utilities);
            _utilities.AddChild(_pause);
            if (_supplementaryKey != null)
                _utilities.AddChild(_supplementaryKey);
            if (_supplementaryAction != null)
                _utilities.AddChild(_supplementaryAction);
            _utilities.AddChild(_scroll);
            actionsHost = _layout;
        }

        _pause.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        _controls.Controller.MountMobileRail(actionsHost, _actions, _split);
        // Both supplementary controls go to index 0 after the controller mounts the row. The
        // action is moved last, so it ends up first and the key second.
        if (_split && _supplementaryKey != null)
        {
            _actions.AddChild(_supplementaryKey);
            _actions.MoveChild(_supplementaryKey, 0);
        }
        if (_split && _supplementaryAction != null)
        {
            _actions.AddChild(_supplementaryAction);
            _actions.MoveChild(_supplementaryAction, 0);
        }
        // The edge fade is only attached to the vertical scroller of the stacked layout.
        _fade = _split ? null : ScrollEdgeFade.Attach(_scroll, _actions);

        _stageScroll = new DragScroll
        {
            Visible = _stagingOpen,
            HideBar = true,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        _utilities.AddChild(_stageScroll);
        _stageFooter = new VBoxContainer { Visible = _stagingOpen, MouseFilter = MouseFilterEnum.Ignore };
        _utilities.AddChild(_stageFooter);
        _staging.Controller.MountMobileRail(_stageScroll, _stageFooter, _stageHeader);

        // The scroller is new, so the cached row size no longer applies to it.
        _actionRowSize = new Vector2(-1f, -1f);

        ApplyStagingVisibility();

        if (previous != null)
        {
            RemoveChild(previous);
            previous.QueueFree();
        }
    }

    // A phone's edge insets, orientation and sizes have no events; ResponsiveUi calls in once
    // the layout changes (landscape move, rotation, safe area). No-op until configured.
    public void RefreshResponsiveLayout()
    {
        if (_controls == null || _layout == null || _utilities == null || _actions == null || _scroll == null)
            return;

        // The tier flips with sw(FlightHudRail.SplitColumns) and the portrait width, neither of
        // which an action-row resize nor this refresh's caller—Sidebar mode, staging open, the
        // owner going demo—touches, so the mount is revalidated before anything measures.
        if (_split != SplitColumns)
            Rebuild();

        var (left, top, right, bottom) = UiSafeArea.InsetsPx();
        SetAnchorsAndOffsetsPreset(LayoutPreset.RightWide);
        GrowHorizontal = GrowDirection.Begin;
        AddThemeConstantOverride("margin_left", 0);
        AddThemeConstantOverride("margin_top", TopEdgePx());
        AddThemeConstantOverride("margin_bottom", Mathf.RoundToInt(FlightControls.BottomEdgeInsetPx()));
        // The right margin is the safe-area inset plus a fixed scaled gap.
        AddThemeConstantOverride("margin_right", right + Mathf.RoundToInt(AppTheme.S(12f)));

        int gap = Mathf.RoundToInt(AppTheme.S(8f));
        _layout.AddThemeConstantOverride("separation", gap);
        _utilities.AddThemeConstantOverride("separation", gap);
        _actions.AddThemeConstantOverride("separation", gap);
        _topRow?.AddThemeConstantOverride("separation", gap);
        _rowHost?.AddThemeConstantOverride("separation", gap);
        _controlsColumn?.AddThemeConstantOverride("separation", gap);
        _stageHeader?.AddThemeConstantOverride("separation", gap);
        _controls.Controller.RefreshResponsiveLayout();
        // Forces a refit, since the gap and margin changes above move the space that is available
        // even when the cached size still matches.
        _actionRowSize = new Vector2(-1f, -1f);
        FitActionRow();
        FitWidth();
    }

    public void SetStagingOpen(bool open)
    {
        if (_stagingOpen == open) return;
        _stagingOpen = open;
        ApplyStagingVisibility();
    }

    private void ApplyStagingVisibility()
    {
        // A portrait phone adjusts to only the functional tray below the disclosure. The Arm,
        // sequence and telemetry remain in their single owners and reappear on disclosure.
        if (_scroll != null && !_split)
            _scroll.SizeFlagsVertical = _stagingOpen ? SizeFlags.Fill : SizeFlags.ExpandFill;
        if (_utilities != null && _split)
            _utilities.Visible = _stagingOpen;
        if (_stageScroll != null)
            _stageScroll.Visible = _stagingOpen;
        if (_stageFooter != null)
            _stageFooter.Visible = _stagingOpen;
        if (_stageHeader != null)
            _stageHeader.Visible = _stagingOpen;
        ApplyPauseOnly();
        FitActionRow();
    }

    public void SetPauseOnly(bool pauseOnly)
    {
        if (_pauseOnly == pauseOnly)
            return;
        _pauseOnly = pauseOnly;
        ApplyStagingVisibility();
        if (!pauseOnly)
        {
            // Forces a refit even if the size matches the cache, so the overflow key state and the
            // scroll position are applied again once the keys return.
            _actionRowSize = new Vector2(-1f, -1f);
            FitActionRow();
        }
    }

    private void ApplyPauseOnly()
    {
        if (_pause == null || _layout == null)
            return;
        if (_controls != null)
            _controls.Controller.RailKeysHidden = _pauseOnly;

        // Hide every sibling between Pause and the rail, except staging pieces that stay hidden
        // while the drawer is closed (see StagingAllows).
        Node child = _pause;
        // Walks up from Pause to the layout, one parent at a time. At each level every sibling of
        // the current branch is shown or hidden, while Pause and its own ancestors stay visible.
        for (var parent = _pause.GetParent(); parent != null && child != _layout; child = parent, parent = parent.GetParent())
        {
            for (int i = 0; i < parent.GetChildCount(); i++)
            {
                if (parent.GetChild(i) is not Control sibling || sibling == child) continue;
                bool visible = !_pauseOnly && StagingAllows(sibling);
                if (sibling.Visible != visible)
                    sibling.Visible = visible;
            }
        }
    }

    /// <summary>
    /// Staging pieces show only while the drawer is open. _utilities counts as one of them only in
    /// the split layout, where it holds nothing but staging.
    /// </summary>
    private bool StagingAllows(Control control) => (control != _stageScroll && control != _stageFooter
        && control != _stageHeader && (control != _utilities || !_split)) || _stagingOpen;

    // The action column claims only the width the whole keys it shows need; once their combined
    // minimum outgrows the share the left column can spare, its own ScrollContainer takes over and
    // reveals the overflow as it gets dragged or toggled.
    private void FitActionRow()
    {
        if (_scroll == null || _actions == null || _pause == null)
            return;
        float reserve = 0f, height = 0f;
        if (_split)
        {
            float sep = AppTheme.S(8f);
            // The row may take half the screen width, less Pause, one gap and the corner margin.
            // Example: width 1080, Pause 96, gap 8, margin 40 gives 540 - 96 - 8 - 40 = 396.
            float space = AppTheme.ViewportSize.X * 0.5f - _pause.GetCombinedMinimumSize().X - sep
                - GetThemeConstant(MarginRight);
            if (_topBandLimit > 0f)
                space = Mathf.Min(space, AppTheme.ViewportSize.X - _topBandLimit - sep - _pause.GetCombinedMinimumSize().X - sep - GetThemeConstant(MarginRight));
            reserve = WholeKeysWidth(Mathf.Max(0f, space));
        }
        else if (_stagingOpen)
        {
            // With staging open the column is capped to a share of the screen height; its
            // scroller owns the rest.
            height = Mathf.Min(_actions.GetCombinedMinimumSize().Y, AppTheme.ViewportSize.Y * PortraitActionsMaxScreenFraction);
        }
        if (_split && _leftColumn != null)
        {
            // With an empty action row the left column drops its gap, so no stray space sits above
            // the utilities.
            int apart = _actions.GetCombinedMinimumSize().X > 0 ? Mathf.RoundToInt(AppTheme.S(8f)) : 0;
            if (_leftColumn.GetThemeConstant(Separation) != apart)
                _leftColumn.AddThemeConstantOverride(Separation, apart);
        }
        var size = new Vector2(reserve, height);
        float natural = _actions.GetCombinedMinimumSize().X;
        // Skips the refit while both the target size and the row's natural width are unchanged.
        // Callers that need a refit anyway reset _actionRowSize to (-1, -1) first, which never
        // equals a computed size.
        if (size.IsEqualApprox(_actionRowSize) && Mathf.IsEqualApprox(natural, _actionRowNatural)) return;
        _actionRowNatural = natural;
        bool overflow = _split && reserve < natural;
        _actionRowSize = size;
        _scroll.CustomMinimumSize = size;
        if (_overflowKey != null)
        {
            if (_overflowKey.Visible != overflow) _overflowKey.Visible = overflow;
            // When everything fits, the toggle state goes back to showing the end. A later
            // overflow then starts from the end.
            if (!overflow) _rowShowsStart = false;
            _overflowKey.Arrow = _rowShowsStart ? Direction.Left : Direction.Right;
            float square = Mathf.Ceil(FlightControls.HudControlPx());
            _overflowKey.CustomMinimumSize = new Vector2(square, square);
        }
        if (overflow)
            Callable.From(() => { if (_scroll != null && GodotObject.IsInstanceValid(_scroll)) ShowRowEnd(_scroll, _rowShowsStart); }).CallDeferred();
    }

    // The width the top right band needs: the corner margin, Pause, the whole keys that fit and,
    // when they do not all fit, the overflow key.
    public float TopRowReservePx()
    {
        if (!_split || _actions == null || _pause == null)
            return 0f;
        float sep = AppTheme.S(8f);
        float pause = _pause.GetCombinedMinimumSize().X;
        int cornerMargin = GetThemeConstant(MarginRight);
        float space = AppTheme.ViewportSize.X * 0.5f - pause - sep - cornerMargin;
        float row = WholeKeysWidth(Mathf.Max(0f, space));
        // The overflow key and its gap are added only when the whole keys don't cover the row's
        // natural width. Example: margin 40 + Pause 96 + gap 8 + row 208 + key 64 + gap 8 = 424.
        if (row < _actions.GetCombinedMinimumSize().X)
            row += Mathf.Ceil(FlightControls.HudControlPx()) + sep;
        return cornerMargin + pause + sep + row;
    }

    private float WholeKeysWidth(float cap)
    {
        if (_actions == null)
            return 0f;
        float whole = _actions.GetCombinedMinimumSize().X;
        if (whole <= cap)
            return whole;
        float sep = _actions.GetThemeConstant(Separation);
        // Reserves room for the overflow key and its gap before counting keys, so a row that
        // doesn't fit still leaves that key a square. Keys are counted from the last child
        // backwards, so the whole keys kept are the trailing ones. Example: cap 300, key 64, gap 8
        // leaves 228, and keys of 64 give 64, 136, 208; a fourth would need 280, so the width is
        // 208.
        cap -= Mathf.Ceil(FlightControls.HudControlPx()) + sep;
        float width = 0f;
        for (int i = _actions.GetChildCount() - 1; i >= 0; i--)
        {
            if (_actions.GetChild(i) is not Control key || !key.Visible)
                continue;
            float next = width + (width > 0f ? sep : 0f) + key.GetCombinedMinimumSize().X;
            if (next > cap)
                break;
            width = next;
        }
        return width;
    }

    private void ToggleRowEnd()
    {
        if (_scroll == null || _overflowKey == null)
            return;
        _rowShowsStart = !_rowShowsStart;
        _overflowKey.Arrow = _rowShowsStart ? Direction.Left : Direction.Right;
        ShowRowEnd(_scroll, _rowShowsStart);
    }

    private void ShowRowEnd(ScrollContainer scroll, bool start)
    {
        var bar = scroll.GetHScrollBar();
        // The end offset is the range less the visible page. Example: max 500 with page 300 gives
        // 200. It is clamped to 0 when the content fits.
        int offset = start ? 0 : (int)Math.Max(0, bar.MaxValue - bar.Page);
        if (scroll.ScrollHorizontal != offset)
            scroll.ScrollHorizontal = offset;
    }

    public void SetTopBandLimit(float x)
    {
        // Near-equal limits are ignored. A real change clears the cached size so the row is
        // refitted against the new bound.
        if (Mathf.IsEqualApprox(_topBandLimit, x))
            return;
        _topBandLimit = x;
        _actionRowSize = new Vector2(-1f, -1f);
        FitActionRow();
    }

    // NavHud touch hit-test: in the split layout only the visible pieces count, not the whole rail.
    public bool IsPointOverControls(Vector2 point)
    {
        if (!IsVisibleInTree())
            return false;
        // In pause-only mode just Pause takes touches, and every other area passes through to the
        // HUD.
        if (_pauseOnly)
            return Hit(_pause, point);
        // In the stacked layout the whole rail rect counts, since FitWidth keeps it as wide as its
        // content.
        if (!_split)
            return GetGlobalRect().HasPoint(point);
        return Hit(_scroll, point) || Hit(_pause, point) || Hit(_utilities, point)
            || Hit(_stageHeader, point) || Hit(_overflowKey, point)
            || Hit(_supplementaryKey, point) || Hit(_supplementaryAction, point);
    }

    public void CollectOccupiedRects(List<Rect2> into)
    {
        if (!IsVisibleInTree())
            return;
        if (_pauseOnly)
        {
            AddVisible(into, _pause);
            return;
        }
        if (!_split)
        {
            into.Add(GetGlobalRect());
            return;
        }
        AddVisible(into, _scroll);
        AddVisible(into, _overflowKey);
        AddVisible(into, _pause);
        AddVisible(into, _supplementaryKey);
        AddVisible(into, _supplementaryAction);
        AddVisible(into, _utilities);
        AddVisible(into, _stageHeader);
    }

    private static bool Hit(Control control, Vector2 point) =>
        control != null && control.IsVisibleInTree() && control.GetGlobalRect().HasPoint(point);

    private static void AddVisible(List<Rect2> into, Control control)
    {
        if (control != null && control.IsVisibleInTree())
            into.Add(control.GetGlobalRect());
    }

    // Grow leftward with the content instead of holding a fixed width whose excess padded with
    // transparent space the input hit-test — which reads raw rects — still ate.
    private void FitWidth()
    {
        // Both offsets assigned only when changed, so neither can ping-pong with MinimumSizeChanged.
        float width = GetCombinedMinimumSize().X;
        // The rail is anchored to the right edge and grows leftwards, so a left offset of minus
        // the content width keeps its rect exactly as wide as the content.
        if (!Mathf.IsEqualApprox(OffsetLeft, -width))
            OffsetLeft = -width;
        if (!Mathf.IsZeroApprox(OffsetRight))
            OffsetRight = 0f;
    }
}
