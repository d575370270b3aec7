using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Core.Hud;
using GarleZa.Core.Sim.Readout;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Persistence;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// Flight HUD runtime: mounts and updates the rail's own widgets — the top-deck cockpit strip on
/// desktop, control clusters, modal spectator lock (ControlsLocked / SpectatorLocked).
/// </summary>
internal sealed partial class FlightControlsController
{
    /// <summary>
    /// The host is the Control every cluster, rail, strip and dock is mounted under. Ready must run
    /// before any other call, because it creates the widgets that the other members read.
    /// </summary>
    public FlightControlsController(FlightControls host)
    {
        _host = host;
    }

    internal ManualNavigationControls ManualNavigation { get; set; }
    internal SasAimControls SasAim { get; set; }

    /// <summary>Hides the right-hand rail keys.</summary>
    internal bool RailKeysHidden { get; set; }

    /// <summary>Desktop shows the cockpit strip in place of the touch rail and pads.</summary>
    private bool DesktopHudActive => _desktopCluster != null && AppTheme.UseDesktopFlightHud;

    public bool MapVisible { get; set; }
    public bool ControlsLocked { get; set; }
    public bool SpectatorLocked { get; set; }
    public bool LinkLocked { get; set; }
    /// <summary>
    /// Any one of the three locks zeroes every axis and disables the keys. The map key is the
    /// exception: it yields only to ControlsLocked.
    /// </summary>
    private bool Locked => ControlsLocked || SpectatorLocked || LinkLocked;
    public bool StagingDrawerOpen { get; set; }

    public event System.Action ToggleMapRequested;
    public event System.Action<string> GuidanceAction;

    /// <summary>
    /// Null when the key is unknown or its control is hidden, so a guidance overlay never points at
    /// a stale rect.
    /// </summary>
    public Rect2? GuidanceRect(string key)
        => GuidanceControl(key)?.GetGlobalRect();

    public Control GuidanceControl(string key)
    {
        // Maps a guidance key to the widget that currently shows it. On desktop the cockpit-strip
        // twin replaces the rail key. "altitude" exists only on the strip, so it is null on touch.
        Control control = key switch
        {
            "rcs" => DesktopHudActive ? _desktopRcs : _rcsButton,
            "translate" => _rcsCluster,
            "engine_on" or "engine" or "engine_off" => DesktopHudActive ? _desktopIgnition : _engineButton,
            "throttle" or "throttle_up" or "throttle_down" => DesktopHudActive ? _desktopThrottle : _throttleBar,
            "rotate_left" => _rotateLeft,
            "rotate_right" => _rotateRight,
            "sas_ascent" or "sas_target"
                or "sas_prograde" or "sas_maneuver" or "sas_retrograde" =>
                DesktopHudActive ? _desktopDial : _sasButton,
            "altitude" => DesktopHudActive ? _desktopAltitude : null,
            "map" or "map_close" or "map_open" => _mapButton,
            "stage" => DesktopHudActive ? _deckStage : _stagingButton,
            _ => null
        };
        // Visible is the node's own flag. IsVisibleInTree also fails when an ancestor, such as the
        // hidden rail or strip host, is hidden.
        return control is { Visible: true } && control.IsVisibleInTree() ? control : null;
    }

    public event System.Action ToggleStagingRequested;

    /// <summary>Adds the GLOBAL screen rects of every VISIBLE control cluster to
    /// <paramref name="into"/> — the right stack, the rotation cluster, the RCS pad, the
    /// cockpit strip, the joint strip and the EVA dock keys — so screen gestures can tell a
    /// control press from a chart drag.</summary>
    public void CollectOccupiedRects(System.Collections.Generic.List<Rect2> into)
    {
        // AddVisible tests IsVisibleInTree, so a cluster inside a hidden parent adds no rect. The
        // deck panel is added only when the desktop strip was built.
        AddVisible(into, _rightStack);
        AddVisible(into, _rotationCluster);
        AddVisible(into, _rcsCluster);
        if (_desktopCluster != null) AddVisible(into, (Control)_deckPanel);
        AddVisible(into, _jointRow);
        AddVisible(into, _evaDockKeys);
    }

    /// <summary>True when <paramref name="rect"/> meets any visible control cluster.</summary>
    public bool ClustersOverlap(Rect2 rect)
        => Overlaps(_rightStack, rect) || Overlaps(_rotationCluster, rect)
           || Overlaps(_rcsCluster, rect) || Overlaps(_jointRow, rect) || Overlaps(_evaDockKeys, rect);

    /// <summary>
    /// Only the control's own Visible flag counts here. A null control never overlaps.
    /// </summary>
    private static bool Overlaps(Control control, Rect2 rect)
        => control is { Visible: true } && control.GetGlobalRect().Intersects(rect);

    private static void AddVisible(System.Collections.Generic.List<Rect2> into, Control control)
    {
        if (control != null && control.IsVisibleInTree()) into.Add(control.GetGlobalRect());
    }

    /// <summary>True when the GLOBAL point <paramref name="globalPoint"/> lands on any
    /// visible control cluster, or on the SAS mode menu.</summary>
    public bool IsPointOverControls(Vector2 globalPoint)
    {
        // The SAS mode menu counts as a control here, so a press on the open menu is not read as a
        // chart gesture. The deck panel joins only when the strip exists.
        foreach (var control in new Control[] { _rightStack, _rotationCluster, _rcsCluster,
                     _desktopCluster != null ? _deckPanel : null, _jointRow, _sasModeMenu, _evaDockKeys })
            if (control != null && control.Visible && control.GetGlobalRect().HasPoint(globalPoint))
                return true;
        return false;
    }

    public void Bind(Simulator sim, Vessel activeVessel)
    {
        _sim = sim;
        // A different craft drops the run latch and any buffered jump, so neither carries over.
        // Rebinding the same craft keeps both.
        if (activeVessel != _activeVessel)
        {
            _runLatched = false;
            JumpBuffer.Clear();
        }
        _activeVessel = activeVessel;
        // Held keys are always dropped on bind, even for the same craft.
        ClearHeldInput();
    }

    /// <summary>
    /// The latch itself survives a lock but reads false while any lock holds.
    /// </summary>
    public bool RunLatched => _runLatched && !Locked;

    public EvaJumpBuffer JumpBuffer { get; } = new();

    public void Ready()
    {
        // With MouseFilter Ignore the full-rect host takes no pointer events itself, so presses on
        // empty HUD area reach what lies beneath.
        _host.AddToGroup("responsive_ui");
        _host.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _host.MouseFilter = Control.MouseFilterEnum.Ignore;

        // These layout figures are static and shared. Resetting them before building keeps one
        // flight view's figures out of the next.
        CentreClusterIsTwoRows = false;
        DesktopClusterLeftPx = 0;
        CentreActionsHeightPx = 0;
        DeckStripHeightPx = 0;
        DeckStripRectPx = default;
        // Must reset alongside DeckStripHeightPx so a stale placement never survives a view rebuild.
        DeckStripPlacement = 0;
        // The clusters and the rail must exist before RefreshResponsiveLayout sizes them. The
        // strip is built only on desktop, so _desktopCluster stays null elsewhere and every strip
        // path checks for that.
        BuildRotationCluster();
        BuildRcsCluster();
        BuildRightStack();
        if (AppTheme.IsDesktop) BuildDeckStrip();
        BuildJointControls();
        RefreshResponsiveLayout();
    }

    /// <summary>Bottom padding that keeps absolute-anchored flight HUD (control groups and map
    /// chrome) clear of the phone's gesture/home bar.</summary>
    public static float BottomEdgeInsetPx()
        => Mathf.Max(AppTheme.S(AppTheme.IsCompact ? 20f : 18f), UiSafeArea.InsetsPx().Bottom);

    /// <summary>Side of one stacked right-rail key.</summary>
    public static float RightStackTilePx() => AppTheme.S(48);

    public static float HudControlPx() => HudRailLayout.ControlPx();

    /// <summary>Height of the staging drawer above the bottom edge.</summary>
    public static float StagingDrawerBottomInsetPx()
        => BottomEdgeInsetPx() + RightStackTilePx() * 2f + AppTheme.S(16f);

    /// <summary>
    /// 1.5 tiles is half of the three-tile RCS pad; the factor equals PortraitThrottleHeightScale.
    /// Example: a 60 px tile gives a 90 px half width.
    /// </summary>
    public static float CentreClusterHalfWidthPx()
        => TouchCentralButtonPx() * PortraitThrottleHeightScale;

    /// <summary>
    /// The rotation pad is two tiles wide, so its half width is one tile; the RCS pad's is 1.5.
    /// </summary>
    public static float ShownCentreClusterHalfWidthPx()
        => TouchCentralButtonPx() * (RcsPadShown ? PortraitThrottleHeightScale : 1f);

    // Portrait: the throttle bar extends its draggable height upward by this factor, giving the
    // thumb a tall field to work with.
    private const float PortraitThrottleHeightScale = 1.5f;

    private static float TouchCentralButtonPx()
        => AppTheme.S(AppTheme.IsMobile ? 58 : AppTheme.IsCompact ? 64 : 60);

    /// <summary>
    /// With WarpHud on the top band the block sits on the bottom inset. Otherwise it is lifted one
    /// rail tile plus a 16 px gap above it.
    /// </summary>
    private static float TouchCentralBottomPx()
        => WarpHud.OnTopBand ? BottomEdgeInsetPx() : BottomEdgeInsetPx() + RightStackTilePx() + AppTheme.S(16f);

    /// <summary>Bottom frame of the touch control block — the clearance every HUD element
    /// anchors clear of.</summary>
    public static float CentralControlBottomInsetPx() => TouchCentralBottomPx();

    /// <summary>Set by each layout pass: the centre cluster sits on two rows (rotation above
    /// drive) rather than one.</summary>
    public static bool CentreClusterIsTwoRows { get; private set; }

    /// <summary>Global left edge of the desktop cockpit strip panel; 0 while it isn't shown.</summary>
    public static float DesktopClusterLeftPx { get; private set; }

    /// <summary>Height of the centre action column above the control block (joint strip and
    /// any added strips); 0 while it is empty.</summary>
    internal static float CentreActionsHeightPx { get; private set; }

    /// <summary>Clearance from the bottom of the screen to anything anchored clear of the flight
    /// controls: the centre block or the astronaut column, whichever reaches higher.</summary>
    public static float CentralControlTopClearancePx(bool rcsExpanded)
        => Mathf.Max(CentreBlockTopClearancePx(rcsExpanded), AstronautHud.ColumnTopPx);

    /// <summary>Top of the control block plus the centre actions and the astronaut and
    /// find-craft panels stacked above it.</summary>
    public static float CentreBlockTopClearancePx(bool rcsExpanded)
        => ControlBlockTopPx(rcsExpanded) + CentreActionsHeightPx
           + AstronautHud.OccupiedHeightPx + FindCraftHud.OccupiedHeightPx;

    /// <summary>True while the RCS pad is shown above the base control block.</summary>
    public static bool RcsPadShown { get; private set; }

    /// <summary>Top of the control block for the pad currently shown.</summary>
    public static float CentralControlBaseClearancePx() => ControlBlockTopPx(RcsPadShown);

    // Top frame of that block. On desktop the block IS the cockpit strip: everything anchors to
    // its measured height.
    private static float ControlBlockTopPx(bool rcsExpanded)
    {
        // Two tile rows whenever the two-row RCS pad shows or the centre cluster is combined.
        // Example: bottom 18 + 48 + 16 = 82 with a 60 px tile gives a top of 202 px. On desktop
        // this is the strip height, which is 0 until the panel publishes its rect.
        bool combined = rcsExpanded || CentreClusterIsTwoRows;
        if (!AppTheme.UseDesktopFlightHud)
            return TouchCentralBottomPx() + TouchCentralButtonPx() * (combined ? 2f : 1f);
        return DeckStripHeightPx;
    }

    /// <summary>Mobile landscape rail: moves the right-stack keys into <paramref name="primaryHost"/>;
    /// when split, the action keys go to <paramref name="actions"/>.</summary>
    public void MountMobileRail(BoxContainer primaryHost, BoxContainer actions, bool split)
    {
        // Once mounted, RefreshResponsiveLayout stops writing the rail's anchors, because the host
        // container places it.
        _mobileRailMounted = true;
        _splitMobileRail = split;
        _rightStack.Reparent(primaryHost);
        // Process re-shows the spacer only on a split rail while the throttle bar is hidden.
        _rightStackTopSpacer.Visible = false;
        foreach (var control in new Control[]
                 {
                     _fireButton, _sidearmButton, _sasButton, _rcsButton, _stagingButton,
                     _throttleBar, _engineButton, _runButton, _jumpButton, _mapButton
                 })
        {
            // Only when split do these keys move to the actions box. Throttle, engine and map stay
            // in the rail.
            bool toActions = split && (control == _sasButton || control == _rcsButton
                || control == _stagingButton || control == _runButton || control == _jumpButton
                || control == _sidearmButton || control == _fireButton);
            BoxContainer target = toActions ? actions : _rightStack;
            if (control.GetParent() != target)
                control.Reparent(target);
            // Appending with -1 in array order leaves each box holding its keys in this listed
            // order, whatever order they were built in.
            target.MoveChild(control, -1);
        }
        // A split rail stretches to fill its host. A single rail shrinks to its end, so the keys
        // sit at the bottom.
        _rightStack.SizeFlagsVertical = split ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkEnd;
    }

    public void RefreshResponsiveLayout()
    {
        // Zero gaps: pad keys touch each other and the chrome draws the frame around them.
        const float gap = 0f;
        // A horizontal dock of fixed width may clamp the cell below a full tile. Detached, this is
        // the plain tile.
        float controlPx = DockedPadCellPx();
        float bottom = BottomEdgeInsetPx();
        float rotationWidth = controlPx * 2f + gap;
        int centreRows = _centreMode == CentreClusterMode.Combined ? 2 : 1;
        float rotationHeight = controlPx * centreRows;
        float maneuverSidewaysBottom = TouchCentralBottomPx();

        // Detached mode owns these anchors. While docked, the EVA dock box owns their position.
        if (!_evaDocked)
        {
            _rotationCluster.AnchorLeft = 0.5f;
            _rotationCluster.AnchorRight = 0.5f;
            _rotationCluster.AnchorTop = 1f;
            _rotationCluster.AnchorBottom = 1f;
            _rotationCluster.OffsetLeft = -rotationWidth / 2;
            _rotationCluster.OffsetRight = rotationWidth / 2;
            // Offsets are from the bottom-centre anchor, so negative means up. The pad's bottom
            // sits at the central bottom inset.
            _rotationCluster.OffsetTop = -rotationHeight - maneuverSidewaysBottom;
            _rotationCluster.OffsetBottom = -maneuverSidewaysBottom;
        }
        _rotationButtons.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(gap));
        _rotationButtons.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(gap));

        float rcsKeyGap = 0f;
        float rcsWidth = controlPx * 3f + rcsKeyGap * 2f;
        float rcsHeight = controlPx * 2f + rcsKeyGap;
        if (!_evaDocked)
        {
            _rcsCluster.AnchorLeft = 0.5f;
            _rcsCluster.AnchorRight = 0.5f;
            _rcsCluster.AnchorTop = 1f;
            _rcsCluster.AnchorBottom = 1f;
            _rcsCluster.OffsetLeft = -rcsWidth / 2;
            _rcsCluster.OffsetRight = rcsWidth / 2;
            _rcsCluster.OffsetTop = -rcsHeight - maneuverSidewaysBottom;
            _rcsCluster.OffsetBottom = -maneuverSidewaysBottom;
        }
        _rcsButtons.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(rcsKeyGap));
        _rcsButtons.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(rcsKeyGap));

        float rightStackGap = AppTheme.S(8);
        float throttleExtra = AppTheme.IsMobile ? 136 : 180;
        if (AppTheme.IsPortrait)
            throttleExtra *= PortraitThrottleHeightScale;
        float throttleHeight = AppTheme.S(throttleExtra);
        float keyHeight = RightStackTilePx();
        float throttleTileHeight = keyHeight;
        // Depends only on drawer mode here. Process may still hide the key each frame for
        // astronauts or an open drawer.
        _stagingButton.Visible = FlightHudRail.UseStagingDrawer;
        // Keys above the throttle: five on compact layouts, four otherwise, one fewer on mobile.
        int upperKeyCount = AppTheme.IsCompact ? 5 : 4;
        if (AppTheme.IsMobile)
            upperKeyCount--;
        int rightStackItems = upperKeyCount + 1; // + throttle
        // Example where AppTheme.S returns its input, desktop landscape non-compact: 4·48 + 180 +
        // 8·5 = 412 px.
        float rightStackHeight = keyHeight * upperKeyCount + throttleHeight + rightStackGap * rightStackItems;
        float railMargin = AppTheme.S(12);

        // A mounted mobile rail is placed by its parent container, so its anchors are left alone.
        if (!_mobileRailMounted)
        {
            _rightStack.AnchorLeft = 1f;
            _rightStack.AnchorRight = 1f;
            _rightStack.AnchorTop = 1f;
            _rightStack.AnchorBottom = 1f;
            // The rail is one tile wide, and its right edge sits railMargin in from the screen
            // edge.
            _rightStack.OffsetLeft = -throttleTileHeight - railMargin;
            _rightStack.OffsetRight = -railMargin;
            _rightStack.OffsetTop = -rightStackHeight - bottom;
            _rightStack.OffsetBottom = -bottom;
        }
        _rightStack.AddThemeConstantOverride("separation", Mathf.RoundToInt(rightStackGap));

        foreach (var control in new[]
                 {
                     _rotateLeft, _rotateRight, _driveLeft, _driveRight,
                     _rcsTransUp, _rcsTransDown, _rcsTransLeft, _rcsTransRight,
                     _rcsYawLeft, _rcsYawRight
                 })
            SizeControl(control, controlPx);

        foreach (var control in new[]
                 {
                     _sasButton, _engineButton, _rcsButton, _mapButton,
                     _stagingButton, _runButton, _jumpButton, _climbUpButton, _climbDownButton,
                     _sidearmButton, _fireButton
                 })
            SizeControl(control, throttleTileHeight);
        // On a split rail the throttle has a 72 px minimum and expands into the height that
        // remains.
        _throttleBar.CustomMinimumSize = new Vector2(throttleTileHeight,
            _splitMobileRail ? AppTheme.S(72) : throttleHeight);
        _throttleBar.SizeFlagsVertical = _splitMobileRail
            ? Control.SizeFlags.ExpandFill
            : Control.SizeFlags.ShrinkBegin;
        _throttleBar.RefreshResponsiveLayout();

        // The strip and dock layouts read sizes set above, so they run last.
        RefreshDeckStripLayout();
        LayoutEvaDock();
    }

    private static void SizeControl(Control c, float side) => c.CustomMinimumSize = new Vector2(side, side);
    private static void SizeControl(Control c, float w, float h) => c.CustomMinimumSize = new Vector2(w, h);
    /// <summary>
    /// Process calls this every frame for many controls. The guard keeps an unchanged frame to a
    /// comparison.
    /// </summary>
    private static void SetVisibleIfChanged(CanvasItem item, bool visible)
    {
        if (item.Visible != visible) item.Visible = visible;
    }

    /// <summary>
    /// Press mode acts on press rather than release. Both size flags let each key fill its grid
    /// cell.
    /// </summary>
    private static DeckPadKey PadKey(DeckPadKey.Glyph glyph, string tooltip) => new()
    {
        Shape = glyph,
        TooltipText = tooltip,
        MouseFilter = Control.MouseFilterEnum.Stop,
        ActionMode = BaseButton.ActionModeEnum.Press,
        SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        SizeFlagsVertical = Control.SizeFlags.ExpandFill
    };

    /// <summary>
    /// RCS pad: yaw keys in the top corners, translation up/down/left/right along the craft's
    /// own axes. Visible only while RCS is on; otherwise the rotation pad is.
    /// </summary>
    private void BuildRcsCluster()
    {
        // Starts hidden; Process shows it only while RCS is on and the desktop HUD is off.
        _rcsCluster = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _host.AddChild(_rcsCluster);

        // The pad's frame, drawn behind the 3×2 grid.
        var rcsChrome = new HudButtonGroupChrome { Columns = 3, Rows = 2 };
        rcsChrome.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _rcsCluster.AddChild(rcsChrome);

        _rcsButtons = new GridContainer { Columns = 3, MouseFilter = Control.MouseFilterEnum.Ignore };
        _rcsButtons.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _rcsCluster.AddChild(_rcsButtons);

        _rcsYawLeft = PadKey(DeckPadKey.Glyph.RotateCcw, Loc.T("Yaw left"));
        _rcsTransUp = PadKey(DeckPadKey.Glyph.ChevronUp, Loc.T("Translate up"));
        _rcsYawRight = PadKey(DeckPadKey.Glyph.RotateCw, Loc.T("Yaw right"));
        _rcsTransLeft = PadKey(DeckPadKey.Glyph.ChevronLeft, Loc.T("Translate left"));
        _rcsTransDown = PadKey(DeckPadKey.Glyph.ChevronDown, Loc.T("Translate down"));
        _rcsTransRight = PadKey(DeckPadKey.Glyph.ChevronRight, Loc.T("Translate right"));
        // Grid order fills left to right: top row yaw left, up, yaw right; bottom row left, down,
        // right.
        _rcsButtons.AddChild(_rcsYawLeft);
        _rcsButtons.AddChild(_rcsTransUp);
        _rcsButtons.AddChild(_rcsYawRight);
        _rcsButtons.AddChild(_rcsTransLeft);
        _rcsButtons.AddChild(_rcsTransDown);
        _rcsButtons.AddChild(_rcsTransRight);

        Hook(_rcsYawLeft, v =>
        {
            _rcsYawL = v;
            TintHeldArrow(_rcsYawLeft, v);
        });
        Hook(_rcsYawRight, v =>
        {
            _rcsYawR = v;
            TintHeldArrow(_rcsYawRight, v);
        });
        // Only translation presses report "translate" guidance; yaw presses report nothing.
        Hook(_rcsTransUp, v =>
        {
            _rcsTUp = v;
            if (v) GuidanceAction?.Invoke("translate");
            TintHeldArrow(_rcsTransUp, v);
        });
        Hook(_rcsTransDown, v =>
        {
            _rcsTDown = v;
            if (v) GuidanceAction?.Invoke("translate");
            TintHeldArrow(_rcsTransDown, v);
        });
        Hook(_rcsTransLeft, v =>
        {
            _rcsTLeft = v;
            if (v) GuidanceAction?.Invoke("translate");
            TintHeldArrow(_rcsTransLeft, v);
        });
        Hook(_rcsTransRight, v =>
        {
            _rcsTRight = v;
            if (v) GuidanceAction?.Invoke("translate");
            TintHeldArrow(_rcsTransRight, v);
        });
    }

    private void RequestEngineToggle()
    {
        // Without a bound craft the toggle is ignored entirely.
        if (_activeVessel == null) return;
        // Keep the audible "engine can't fire right now" cue when starting an engine that
        // has no propulsion or can't thrust.
        if (!_activeVessel.State.EngineOn &&
            (!VesselFuel.HasAnyPropulsion(_activeVessel) ||
             !VesselFuel.CanThrust(_activeVessel)))
            UiAudio.Instance?.PlayClick();
        // The toggle is sent even when the cue warns; the simulator decides. Full-throttle
        // ignition defaults to true when there is no frontend host.
        _sim.Input.PressEngineToggle(
            _activeVessel.State,
            FrontendHost.Current?.Settings.IgnitionFullThrottle ?? true);
        GuidanceAction?.Invoke("engine");
    }

    /// <summary>
    /// RailKey is a plain key. RailLamp is an annunciator whose lamp state UpdateRailLamps and
    /// Mirror set.
    /// </summary>
    private static DeckKey RailKey(string text, string tooltip) => new()
    {
        Text = text,
        Touch = true,
        TooltipText = tooltip,
        MouseFilter = Control.MouseFilterEnum.Stop,
        ActionMode = BaseButton.ActionModeEnum.Press
    };

    private static DeckAnnunciator RailLamp(string text, string tooltip) => new()
    {
        Text = text,
        Touch = true,
        TooltipText = tooltip,
        MouseFilter = Control.MouseFilterEnum.Stop,
        ActionMode = BaseButton.ActionModeEnum.Press
    };

    /// <summary>Stacked rail key with a direction glyph (the ladder keys).</summary>
    private static DeckStackKey RailStackKey(string text, DeckChrome.Direction glyph, string tooltip) => new()
    {
        Text = text,
        Glyph = glyph,
        Touch = true,
        TooltipText = tooltip,
        MouseFilter = Control.MouseFilterEnum.Stop,
        ActionMode = BaseButton.ActionModeEnum.Press
    };

    // Pointer goes through TouchHoldHandler (press = engage, release = disengage, regardless
    // of distance) rather than Godot's synthesized ButtonDown/ButtonUp. DeckKey.Held drives the
    // held face.
    private static void Hook(BaseButton b, System.Action<bool> setHeld)
    {
        var deck = b as DeckKey;
        var handler = new TouchHoldHandler(b, held =>
        {
            // The held face is set before the callback, so the key looks held as soon as its flag
            // is.
            if (deck != null) deck.Held = held;
            setHeld(held);
        });
        // As a child of the button, the handler is freed together with it.
        b.AddChild(handler);
    }

    /// <summary>
    /// Rotation axis from the on-screen rotate keys: zero while locked, while RCS is on (the
    /// RCS pad owns yaw then) and while the craft has no rotation authority.
    /// </summary>
    public double RotationButtonAxis()
    {
        var vessel = _activeVessel;
        if (Locked) return 0;
        if (vessel == null) return 0;
        if (vessel.State.RcsEnabled) return 0;
        if (!RotationActive(vessel)) return 0;
        // A left mouse button held over the visible, enabled key counts as well as the handler's
        // flag. Right minus left: holding both gives 0.
        bool left = _rotateLeftHeld || MousePollHeld(_rotateLeft);
        bool right = _rotateRightHeld || MousePollHeld(_rotateRight);
        return (right ? 1d : 0d) - (left ? 1d : 0d);
    }

    /// <summary>
    /// Ladder climb axis (+up / −down) from the rail's climb keys, for an astronaut only.
    /// </summary>
    public double ClimbButtonAxis()
    {
        if (Locked) return 0;
        var vessel = _activeVessel;
        if (vessel == null || vessel.Kind != VesselKind.Astronaut)
            return 0;
        bool up = _climbUpHeld || MousePollHeld(_climbUpButton);
        bool down = _climbDownHeld || MousePollHeld(_climbDownButton);
        return (up ? 1d : 0d) - (down ? 1d : 0d);
    }

    public double WheelDriveButtonAxis()
    {
        var vessel = _activeVessel;
        if (Locked) return 0;
        if (vessel == null) return 0;
        if (vessel.State.RcsEnabled) return 0;
        if (!DriveActive(vessel)) return 0;
        bool left = _driveLeftHeld || MousePollHeld(_driveLeft);
        bool right = _driveRightHeld || MousePollHeld(_driveRight);
        return (right ? 1d : 0d) - (left ? 1d : 0d);
    }

    private static bool MousePollHeld(BaseButton b)
    {
        // Disabled or hidden keys never poll as held.
        if (b.Disabled || !b.IsVisibleInTree()) return false;
        if (!Input.IsMouseButtonPressed(MouseButton.Left)) return false;
        return b.GetGlobalRect().HasPoint(b.GetGlobalMousePosition());
    }

    /// <summary>
    /// Per-axis RCS demand from the pad: yaw needs rotation authority, translation needs RCS
    /// parts and physical controls; all zero while locked or with RCS off.
    /// </summary>
    public (double yaw, double translateX, double translateY) RcsButtonAxes()
    {
        // Gated the same way Process gates the RCS axes it writes: yaw by rotation authority,
        // translation by RCS parts and physical controls.
        var vessel = _activeVessel;
        if (Locked) return (0, 0, 0);
        if (vessel == null) return (0, 0, 0);
        if (!vessel.State.RcsEnabled) return (0, 0, 0);
        bool hasRcs = HasPartCategory(vessel, PartCategory.Rcs);
        bool rotationControl = RotationActive(vessel);
        double yaw = rotationControl ? (_rcsYawR ? 1d : 0d) - (_rcsYawL ? 1d : 0d) : 0;
        bool translateControl = hasRcs && _sim.TimeWarp.PhysicalControlsAvailable;
        double tx = translateControl ? (_rcsTRight ? 1d : 0d) - (_rcsTLeft ? 1d : 0d) : 0;
        double ty = translateControl ? (_rcsTUp ? 1d : 0d) - (_rcsTDown ? 1d : 0d) : 0;
        return (yaw, tx, ty);
    }

    private void UpdateRotationClusterIcons(bool rotateIcons)
    {
        // Glyphs are reassigned only when the mode flips.
        if (_rotationUsesCircularIcons == rotateIcons) return;
        _rotationUsesCircularIcons = rotateIcons;
        // With the drive arrows beneath them, the rotate keys take curved glyphs so the two
        // rows read apart.
        _rotateLeft.Shape = rotateIcons ? DeckPadKey.Glyph.RotateCcw : DeckPadKey.Glyph.ChevronLeft;
        _rotateRight.Shape = rotateIcons ? DeckPadKey.Glyph.RotateCw : DeckPadKey.Glyph.ChevronRight;
    }

    /// <summary>True once the active craft's ordered joint control has been selected.</summary>
    private bool JointControlActive => _activeVessel != null
        && ArticulatedJointControl.IsArmControlActive(_activeVessel);

    /// <summary>Leave joint control: toggles the active joint off through the simulator's input.</summary>
    private void ExitJointControl()
    {
        var id = _activeVessel?.State.ActiveJointId;
        // Setting the id makes the simulator toggle that joint off. Nothing is sent when no joint
        // is active.
        if (id != null) _sim.Input.ToggleJointInstanceId = id;
    }

    private void UpdateRailLamps(Vessel vessel, bool ignitionOn, bool thrustAvailable, bool rcsOn, bool sidearmDrawn)
    {
        VesselState state = vessel.State;
        // Off gives Off and thrusting gives On. Propulsion that can't thrust, without
        // infinite fuel, gives Warning. Any other on-but-not-thrusting case gives Selected.
        Lamp(_engineButton, !ignitionOn ? DeckAnnunciator.Lamp.Off
            : thrustAvailable ? DeckAnnunciator.Lamp.On
            : VesselFuel.HasAnyPropulsion(vessel) && !VesselFuel.CanThrust(vessel) && !_sim.State.InfiniteFuelFor(vessel) ? DeckAnnunciator.Lamp.Warning
            : DeckAnnunciator.Lamp.Selected);
        // Infinite fuel counts as able to fire.
        Lamp(_rcsButton, !rcsOn ? DeckAnnunciator.Lamp.Off
            : _sim.State.InfiniteFuelFor(vessel) || RcsResources.CanFire(vessel) ? DeckAnnunciator.Lamp.On
            : DeckAnnunciator.Lamp.Warning);
        Lamp(_sasButton, state.SasEnabled ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off);
        Lamp(_sidearmButton, sidearmDrawn ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off);
        Lamp(_runButton, RunLatched ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off);
        Lamp(_mapButton, MapVisible ? DeckAnnunciator.Lamp.Selected : DeckAnnunciator.Lamp.Off);
    }

    private static void Lamp(DeckKey key, DeckAnnunciator.Lamp lamp)
    {
        // Only annunciator keys carry a lamp; a plain key ignores the call.
        if (key is DeckAnnunciator annunciator) annunciator.State = lamp;
    }

    private readonly System.Collections.Generic.Dictionary<CanvasItem, string> _textCache = new();
    private void SetText(Label label, string value)
    {
        if (_textCache.TryGetValue(label, out string cached) && cached == value) return;
        _textCache[label] = value;
        label.Text = value;
    }

    // What the centre pad shows: rotate keys, drive keys, or both.
    private enum CentreClusterMode { Rotate, Drive, Combined }

    /// <summary>
    /// Alpha used for disabled keys and for the throttle tape while locked.
    /// </summary>
    internal const float DisabledOpacity = 0.35f;
    internal const float IndicatorFadeSeconds = 0.18f;
    private readonly FlightControls _host;
    Simulator _sim;
    Vessel _activeVessel;
    Control _rotationCluster;
    HudButtonGroupChrome _rotationChrome;
    GridContainer _rotationButtons;
    DeckPadKey _rotateLeft, _rotateRight, _driveLeft, _driveRight;
    /// <summary>
    /// Starts in Rotate, matching the drive keys, which are built hidden.
    /// </summary>
    CentreClusterMode _centreMode = CentreClusterMode.Rotate;
    Control _rcsCluster;
    GridContainer _rcsButtons;
    DeckPadKey _rcsTransUp, _rcsTransDown, _rcsTransLeft, _rcsTransRight;
    DeckPadKey _rcsYawLeft, _rcsYawRight;
    VBoxContainer _rightStack;
    DeckKey _sasButton, _engineButton, _jumpButton;
    DeckKey _runButton;
    bool _runLatched;
    DeckKey _climbUpButton, _climbDownButton;
    /// Sidearm toggle, shown to a living astronaut that carries one; the fire key shows only
    /// while it is drawn.
    DeckKey _sidearmButton;
    DeckKey _fireButton;
    DeckKey _rcsButton;
    FlightThrottleBar _throttleBar;
    DeckKey _mapButton;
    DeckKey _stagingButton;
    /// Stretchy filler at the top of the rail that pins the keys to its bottom.
    Control _rightStackTopSpacer;
    SasModeMenu _sasModeMenu;
    bool _rotateLeftHeld, _rotateRightHeld, _driveLeftHeld, _driveRightHeld;
    bool _climbUpHeld, _climbDownHeld;
    /// <summary>
    /// Starts at 0, so the first LadderOffered call probes at once.
    /// </summary>
    int _ladderProbeCountdown;
    bool _ladderNearby;
    /// The rail ticks every frame; a ladder answer a few frames old is good enough.
    const int LadderProbeIntervalFrames = 8;
    bool _rcsTUp, _rcsTDown, _rcsTLeft, _rcsTRight, _rcsYawL, _rcsYawR;
    bool _mobileRailMounted;
    bool _splitMobileRail;
    bool _rotationUsesCircularIcons;
    /// <summary>
    /// Remembers the last Disabled state written per button, so SetDisabled skips repeats.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<BaseButton, bool> _disabledCache = new();
}
