/*
 * Shows a popup panel for choosing the vessel's SAS hold mode, editing its angle offset and
 * setting an ascent target altitude. OpenAbove must run first: it captures the world and vessel,
 * rebuilds every child control, and defers placement until layout has run. Selections never change
 * vessel state directly; they are reported through the public delegate fields, and the panel then
 * polls state in _Process to relight mode rows and refill the fields. The panel closes itself when
 * the vessel can no longer be commanded, on Escape, or on a press outside its rectangle.
 * PlaceAbove sizes the scroll area and clamps the panel inside safe areas, HUD insets and any
 * on-screen keyboard.
 */
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.UI.Hud;
using Orbit = GarleZa.Core.Orbit;
using System; using System.Collections.Generic; using System.Globalization; using System.Linq;
namespace GarleZa.UI;
public partial class SasModeMenu : DeckPanel, IKeyboardInsetHost
{
    /// <summary>
    /// Candidate rows in display order; OpenAbove drops those with no usable direction for the
    /// current vessel.
    /// </summary>
    static readonly SasHoldMode[] Rows = [
        SasHoldMode.Hold, SasHoldMode.Ascent, SasHoldMode.Prograde,
        SasHoldMode.Retrograde, SasHoldMode.RadialOut, SasHoldMode.RadialIn,
        SasHoldMode.Target, SasHoldMode.AntiTarget,
        SasHoldMode.Maneuver, SasHoldMode.Node,
        SasHoldMode.SailAccelerate, SasHoldMode.SailBrake];
    /// <summary>
    /// Ascent altitude is reported and read in metres; zero means Auto. With no getter, the vessel
    /// state's stored value is read instead.
    /// </summary>
    public Action<double>? AscentAltitudeSelected; public Func<double>? AscentAltitudeGetter;
    /// <summary>
    /// NaN never compares equal, so it forces the next RefreshAscentAltitude to rewrite the field
    /// text.
    /// </summary>
    VBoxContainer? _ascentSection; LineEdit? _ascentAltitude; double _displayedAscentAltitude = double.NaN;
    public Action<SasHoldMode>? ModeSelected;
    public Action? TurnedOff;
    /// <summary>
    /// Optional override for the maneuver direction; when null, Orbit.ManeuverDirection.Of(world)
    /// is used.
    /// </summary>
    public Func<Vec2D?>? ManeuverDirection;
    public Action<double>? OffsetSelected;
    public Func<double>? OffsetGetter;
    public Func<bool>? Locked;   // Stage precedence: lock the whole panel for its stage.
    public AttitudeDial? ExpandedDialSource;   // Top-left dial being expanded.
    bool _expanded; int _keyboardPx;        // Expanded view + on-screen keyboard height.
    VBoxContainer? _settingsColumn; // Mode/offset controls; right column when expanded.
    VBoxContainer? _column; ScrollContainer? _scroll; Container? _rows; Control? _rowsHost; LineEdit? _offset;
    /// <summary>
    /// Mode rows paired with their buttons, kept so RefreshState can relight them without searching
    /// the tree.
    /// </summary>
    readonly List<(SasHoldMode Mode, DeckSasRow Button)> _modeButtons = [];
    readonly List<DeckKey> _offsetButtons = [];
    /// <summary>
    /// _vesselId is captured at open; CanInteract compares it with the active vessel, so switching
    /// vessels closes the panel.
    /// </summary>
    WorldState? _world; string _vesselId = ""; Rect2 _anchor;
    double _displayedOffset = double.NaN;
    // Reenabling SAS can require more than one command, while immediate
    // reconciliation has not yet replaced this observed value.
    (bool Enabled, SasHoldMode Mode)? _displayedMode;
    /// <summary>
    /// Null until the first RefreshState, which forces the editable state to be applied once.
    /// </summary>
    bool? _offsetEditable;
    ulong _offRequestedAtMsec;              // When this panel first issued OFF for that display.
    const ulong OffRequestSettleMsec = 1000; // Suppress repeat taps locally until echoed state arrives.
    const double DegreesPerRadian = 180 / Math.PI;
    /// <summary>
    /// Offset step sizes in degrees; the buttons convert them to radians before adding.
    /// </summary>
    const double FineStepDegrees = 1, CoarseStepDegrees = 10;
    const float StepKeyWidth = 44;
    const float LandscapeBottomRow = 40;            // Ordinary desktop bottom-row height.
    /// <summary>
    /// Rebuilds the ascent section inside the settings column; between stars it leaves both fields
    /// null, so later refreshes and commits do nothing.
    /// </summary>
    void BuildAscentAltitude(bool betweenStars)
    {
        _ascentAltitude = null; _ascentSection = null;
        _displayedAscentAltitude = double.NaN;
        if (betweenStars) return;
        // Starts hidden when ascent guidance has no direction; RefreshState shows or hides it as
        // support changes.
        _ascentSection = new VBoxContainer { Visible = AscentGuidance.SasDirection(_world!, _world!.ActiveVessel).HasValue };
        _ascentSection.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(6)));
        _settingsColumn!.AddChild(_ascentSection);
        _ascentSection.AddChild(new DeckRule { Vertical = false });
        _ascentSection.AddChild(new DeckText { Text = Loc.T("Ascent altitude (km)"), FontToken = 12 });
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
        _ascentSection.AddChild(row);
        _ascentAltitude = new LineEdit { Name = "AscentAltitude", SelectAllOnFocus = true,
            VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.NumberDecimal,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            PlaceholderText = Loc.F("Auto ({0:0.###})", AscentGuidance.HoldAltitude(_world!.ActiveVessel.PrimaryBody) / 1000),
            TooltipText = Loc.F("Altitude above the body's reference surface in kilometers. Minimum: {0:0.###} km. Empty or 0 restores Auto.",
                AscentGuidance.MinimumTargetAltitude(_world!.ActiveVessel.PrimaryBody) / 1000) };
        DeckFieldStyle.Apply(_ascentAltitude, 120);
        row.AddChild(_ascentAltitude);
        _ascentAltitude.TextSubmitted += _ => { CommitAscentAltitude(); _ascentAltitude.ReleaseFocus(); };
        // Leaving the field commits it, so releasing focus elsewhere (Wire, Close) also applies a
        // typed value.
        _ascentAltitude.FocusExited += CommitAscentAltitude;
        var auto = MakeButton(Loc.T("AUTO"), () => SetAscentAltitude(0));
        auto.Name = "AutomaticAscentAltitude";
        auto.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        row.AddChild(auto);
    }
    double CurrentAscentAltitude => AscentAltitudeGetter?.Invoke()
        ?? _world!.ActiveVessel.State.SasAscentAltitudeMetres;
    /// <summary>
    /// Empty or whitespace text restores Auto; text that fails to parse sends nothing, and the NaN
    /// reset then puts the current value back in the field.
    /// </summary>
    void CommitAscentAltitude()
    {
        if (_ascentAltitude is null || !CanInteract()) return;
        if (string.IsNullOrWhiteSpace(_ascentAltitude.Text)) SetAscentAltitude(0);
        else if (NumberInput.TryParseMath(_ascentAltitude.Text, out double kilometers))
            SetAscentAltitude(kilometers * 1000);
        _displayedAscentAltitude = double.NaN;
        RefreshAscentAltitude();
    }
    void SetAscentAltitude(double metres)
    {
        // Values that fail ValidTargetAltitude are dropped with no feedback other than the refresh
        // from the caller.
        if (!CanInteract() || !AscentGuidance.ValidTargetAltitude(metres))
            return;
        // Zero stays zero (Auto); other values are raised to the body's minimum, e.g. with a 70000
        // m minimum a request of 50000 becomes 70000.
        double selected = metres == 0 ? 0 : Math.Max(metres,
            AscentGuidance.MinimumTargetAltitude(_world!.ActiveVessel.PrimaryBody));
        // The delegate fires only on a real change, so repeated commits of the same value are
        // silent.
        if (selected != CurrentAscentAltitude) AscentAltitudeSelected?.Invoke(selected);
        RefreshAscentAltitude();
    }
    void RefreshAscentAltitude()
    {
        if (_ascentAltitude is null) return;
        double selected = CurrentAscentAltitude;
        // Skips rewriting the text when the value is unchanged, which keeps the caret stable.
        if (_displayedAscentAltitude == selected) return;
        _displayedAscentAltitude = selected;
        // Shows km with up to 15 significant digits; Auto (zero) clears the field so the
        // placeholder shows.
        _ascentAltitude.Text = selected > 0
            ? (selected / 1000).ToString("G15", CultureInfo.CurrentCulture) : "";
    }
    public SasModeMenu()
    {
        // Uses the scrim colour with full alpha so the map or dial behind does not show through.
        var opaque = AppTheme.Deck.ScrimSolid; opaque.A = 1; Fill = opaque;
    }
    public override void _Ready()
    {
        base._Ready();
        Visible = false; MouseFilter = MouseFilterEnum.Stop;
        // Joins responsive_ui so RefreshResponsiveLayout reaches it; a layout change simply closes
        // the panel, and the next open rebuilds for the new layout.
        AddToGroup("responsive_ui");
    }
    public void RefreshResponsiveLayout() => Close();
    public override void _Input(InputEvent? @event)
    {
        // Ignored while hidden or while a modal owns input.
        if (!IsVisibleInTree() || UiModal.IsBlockingInput)
            return;
        if (@event!.IsActionPressed("ui_cancel", allowEcho: false))
        {
            Close();
            GetViewport().SetInputAsHandled();
            return;
        }
        // Only new presses count; emulated mouse events from touch are dropped so a touch is
        // handled once through its InputEventScreenTouch.
        Vector2? position = @event switch
        {
            InputEventScreenTouch { Pressed: true } touch => touch.Position,
            InputEventMouseButton { Pressed: true } mouse
                when mouse.ButtonIndex is MouseButton.Left or MouseButton.Right or MouseButton.Middle
                     && !PointerInput.IsEmulatedMouse(mouse) => mouse.Position,
            _ => null
        };
        // Presses inside the panel fall through to its controls; a press outside closes the panel
        // and is consumed.
        if (position is not Vector2 point || GetGlobalRect().HasPoint(point)) return;
        Close();
        GetViewport().SetInputAsHandled();
    }
    public void OpenAbove(Rect2 anchorGlobalRect, WorldState world)
    {
        // A locked panel refuses to open at all.
        if (Locked?.Invoke() == true) return;   // Stage precedence: the panel is locked.
        // The expanded layout exists only on mobile when the dial source is a compact key, which
        // also guarantees ExpandedDialSource is non-null for BuildExpandedDial.
        _expanded = AppTheme.IsMobile && ExpandedDialSource?.CompactKey == true;
        _world = world; _vesselId = world.ActiveVessel.Id; _anchor = anchorGlobalRect;
        // Clearing the cached display values forces RefreshState to apply everything to the fresh
        // controls.
        _displayedOffset = double.NaN; _displayedMode = null; _offsetEditable = null;
        _offRequestedAtMsec = 0;
        // Every open rebuilds from scratch; the button lists are cleared too so RefreshState never
        // touches freed rows.
        foreach (var child in GetChildren()) { RemoveChild(child); child.QueueFree(); }
        _modeButtons.Clear(); _offsetButtons.Clear();
        _column = new VBoxContainer();
        _column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(6)));
        AddChild(_column);
        var header = new HBoxContainer();
        _column.AddChild(header);
        if (_expanded && AppTheme.IsPortrait)   // Landscape has a corner-anchored copy.
            header.AddChild(BuildExpandedDial());
        header.AddChild(new DeckText { Text = Loc.T("SAS HOLD"),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            Bold = true, FontToken = 11, Color = AppTheme.Deck.Title });
        if (_expanded)
        {
            var close = new DeckIconKey { Name = "CloseSasMenu", Glyph = LucideIcons.X, Touch = true,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
                TooltipText = Loc.T("Close SAS controls") };
            Wire(close, Close);
            header.AddChild(close);
        }
        _column.AddChild(new DeckRule { Vertical = false });
        _scroll = new DragScroll { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _column.AddChild(_scroll);
        int sep = Mathf.RoundToInt(AppTheme.Deck.S(4));
        // Mobile uses a two-column grid, desktop a single column. Both separation names and the
        // grid's h/v names are set because each container type reads different constants.
        _rows = AppTheme.IsMobile ? new GridContainer { Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill }
                                  : new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _rows.AddThemeConstantOverride("separation", sep);
        _rows.AddThemeConstantOverride("h_separation", sep);
        _rows.AddThemeConstantOverride("v_separation", sep);
        var settings = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        settings.AddThemeConstantOverride("separation", sep);
        if (_expanded && !AppTheme.IsPortrait)
        {
            // Landscape: dial keeps its top-left place; menu sits to its right.
            var paired = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            paired.AddThemeConstantOverride("separation", sep);
            _scroll.AddChild(paired);
            paired.AddChild(BuildExpandedDial());
            paired.AddChild(settings);
            _rowsHost = paired;
        }
        else
        {
            _scroll.AddChild(settings);
            _rowsHost = settings;
        }
        // When expanded, ascent and offset controls sit inside the scroll beside the rows;
        // otherwise they go in the outer column below the scroll and stay fixed.
        _settingsColumn = _expanded ? settings : _column;
        settings.AddChild(_rows);
        bool interstellar = world.Galaxy.IsInterstellar(world.ActiveVessel.Id);
        foreach (var mode in Rows)
        {
            // The pattern binds as `mode is (RadialOut or RadialIn)`, so both rows are dropped
            // between stars.
            if (interstellar && mode is SasHoldMode.RadialOut or SasHoldMode.RadialIn)
                continue;
            // The Maneuver row needs a maneuver direction, but it stays while Maneuver is already
            // the shown mode so it can still be tapped off.
            if (mode == SasHoldMode.Maneuver
                && (ManeuverDirection is not null ? ManeuverDirection() : Orbit.ManeuverDirection.Of(world)) is null
                && SasAimControls.Shown(world!.ActiveVessel) != SasHoldMode.Maneuver)
                continue;   // No selected node: retain only a live Maneuver latch.
            // Node needs a node direction for the active vessel.
            if (mode == SasHoldMode.Node
                && SasAimControls.NodeDirection(world!.ActiveVessel) is null)
                continue;
            if ((mode is SasHoldMode.Target or SasHoldMode.AntiTarget)
                && Orbit.NavTargetDirection.Of(world) is null)
                continue;   // No NAV target: no axis to hold.
            // Sail modes need a sail on the vessel and are dropped between stars.
            if (mode is SasHoldMode.SailAccelerate or SasHoldMode.SailBrake
                && (interstellar || !SolarSail.HasSail(world.ActiveVessel)))
                continue;
            var button = new DeckSasRow { Mode = mode, Text = SasModeStyle.LabelOf(mode),
                AlignStart = true, Touch = AppTheme.IsMobile,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(
                    AppTheme.Deck.S(AppTheme.IsMobile ? (_expanded ? 130 : 150) : 200), 0) };
            Wire(button, () => Select(mode));
            _rows.AddChild(button); _modeButtons.Add((mode, button));
        }
        ScrollEdgeFade.Attach(_scroll, _rowsHost);
        BuildAscentAltitude(interstellar);
        var offsetDivider = new DeckRule { Vertical = false };
        var offsetRow = new VBoxContainer();
        offsetRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(6)));
        UiDisclosureRegion? offsetRegion = null;
        if (AppTheme.IsMobile)
        {
            // On mobile the offset section is folded behind a toggle, opening at start only in the
            // compact layout when a non-zero offset is set.
            bool open = !_expanded && CurrentOffset != 0;
            var toggle = new DeckDisclosureKey { Text = Loc.T("ANGLE OFFSET"), Touch = true,
                InkWhenOff = true, AlignStart = true,
                SizeFlagsHorizontal = SizeFlags.ExpandFill, Open = open,
                TooltipText = Loc.T("Positive angles turn clockwise from the selected direction. Keep Steady ignores the offset.") };
            var region = offsetRegion = new UiDisclosureRegion(open);
            region.Body.AddThemeConstantOverride("separation",
                _settingsColumn!.GetThemeConstant("separation"));
            // Folding changes the panel height, so placement is redone.
            region.MinimumSizeChanged += QueuePlaceAbove;
            Wire(toggle, () =>
            {
                toggle.Open = !toggle.Open;
                region.SetExpanded(toggle.Open);
            });
            _rows.AddChild(toggle);
            // Moves the toggle to the second slot, next to the first mode in the grid; with no
            // mode rows it stays at index 0.
            _rows.MoveChild(toggle, Math.Min(1, _rows.GetChildCount() - 1));
        }
        else offsetRow.AddChild(new DeckFoldRow { Title = Loc.T("Angle offset"), Foldable = false,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            TooltipText = Loc.T("Positive angles turn clockwise from the selected direction. Keep Steady ignores the offset.") });
        if (offsetRegion is not null)
        {
            offsetRegion.Body.AddChild(offsetDivider);
            offsetRegion.Body.AddChild(offsetRow);
            _settingsColumn!.AddChild(offsetRegion);
        }
        else
        {
            _settingsColumn!.AddChild(offsetDivider);
            _settingsColumn.AddChild(offsetRow);
        }
        var fine = new HBoxContainer();
        fine.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
        offsetRow.AddChild(fine);
        // Keys run -10, -1, field, +1, +10 from left to right.
        AddStep(fine, -CoarseStepDegrees);
        AddStep(fine, -FineStepDegrees);
        _offset = new LineEdit { Name = "AngleOffset", Alignment = HorizontalAlignment.Center,
            SizeFlagsHorizontal = SizeFlags.ExpandFill, ExpandToTextLength = false, MaxLength = 16,
            VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.Number,
            TooltipText = Loc.T("Angle in degrees. Positive turns clockwise; negative turns counterclockwise.") };
        DeckFieldStyle.Apply(_offset, 56);
        fine.AddChild(_offset);
        // Enter commits and drops focus; losing focus by other means also commits.
        _offset.TextSubmitted += _ => { CommitText(); _offset.ReleaseFocus(); };
        _offset.FocusExited += CommitText;
        AddStep(fine, FineStepDegrees);
        AddStep(fine, CoarseStepDegrees);
        var quick = new HBoxContainer();
        quick.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
        offsetRow.AddChild(quick);
        AddOffsetButton(quick, Loc.T("RESET"), () => SetOffset(0));
        AddOffsetButton(quick, Loc.T("ROTATE 90°"),
            () => SetOffset(CurrentOffset + Math.PI / 2));
        // RefreshState runs before the fade so lamps and fields are correct on first show.
        RefreshState(); UiFade.Show(this);
        // Lay out first for exact stacked height, then clamp the gap upward.
        Callable.From(PlaceAbove).CallDeferred();
    }
    /// <summary>
    /// Builds a larger copy of the source dial that reads through the source's own getters, so both
    /// show the same data. Taps are forwarded only while CanInteract holds.
    /// </summary>
    AttitudeDial BuildExpandedDial()
    {
        var source = ExpandedDialSource!;
        float side = AppTheme.Deck.S(96);
        return new AttitudeDial
        {
            Name = "ExpandedSasDial", ReleaseTap = true,
            CustomMinimumSize = new Vector2(side, side),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
            VesselGetter = source.VesselGetter,
            NavigationVelocityGetter = source.NavigationVelocityGetter,
            BetweenStarsGetter = source.BetweenStarsGetter,
            ManeuverDirectionGetter = source.ManeuverDirectionGetter,
            NodeDirectionGetter = source.NodeDirectionGetter,
            TargetDirectionGetter = source.TargetDirectionGetter,
            ShowTargetPairGetter = source.ShowTargetPairGetter,
            AscentDirectionGetter = source.AscentDirectionGetter,
            DotClicked = mode => { if (CanInteract()) source.DotClicked?.Invoke(mode); },
            OutsideClicked = () => { if (CanInteract()) source.OutsideClicked?.Invoke(); }
        };
    }
    void Select(SasHoldMode mode)
    {
        // Selecting (or tapping off) a lit mode clears SAS; otherwise engage.
        if (!_world!.ActiveVessel.State.SasEnabled
            || SasAimControls.Shown(_world.ActiveVessel) != mode)
        {
            ModeSelected?.Invoke(mode);
            return;
        }
        // Repeated OFF taps within OffRequestSettleMsec are ignored, e.g. OFF at 5000 ms blocks a
        // tap at 5600 ms but allows one at 6100 ms; RefreshState clears the mark once SAS reads
        // off.
        ulong now = Time.GetTicksMsec();
        if (_offRequestedAtMsec != 0 && now - _offRequestedAtMsec < OffRequestSettleMsec) return;
        _offRequestedAtMsec = now;
        TurnedOff?.Invoke();
    }
    DeckKey MakeButton(string text, Action action)
    {
        var button = new DeckKey { Text = text, Touch = AppTheme.IsMobile,
            MouseFilter = MouseFilterEnum.Stop,
            SizeFlagsHorizontal = SizeFlags.ExpandFill };
        Wire(button, action);
        return button;
    }
    /// <summary>
    /// Each tap runs through a TouchTapHandler child and is ignored while interaction is blocked or
    /// the button is disabled.
    /// </summary>
    void Wire(BaseButton button, Action action)
    {
        button.AddChild(new TouchTapHandler(button, () =>
        {
            if (!CanInteract() || button.Disabled) return;
            // Pending typed text is committed first so a step or reset applies to what the user
            // typed; releasing ascent focus commits that field through FocusExited.
            if (_offset!.HasFocus()) { CommitText(); _offset.ReleaseFocus(); }
            if (_ascentAltitude?.HasFocus() == true) _ascentAltitude.ReleaseFocus();
            UiAudio.Instance?.PlayClick(); action();
        }));
        UiFocus.DisableFor(button);
    }
    void AddStep(HBoxContainer row, double degrees)
    {
        // Labels are explicitly signed with the invariant culture, e.g. 10 gives "+10" and -1
        // gives "-1"; the step converts degrees to radians.
        AddOffsetButton(row, degrees.ToString("+0;-0", CultureInfo.InvariantCulture),
            () => SetOffset(CurrentOffset + degrees / DegreesPerRadian));
        // _offsetButtons[^1] is the key AddOffsetButton just appended.
        _offsetButtons[^1].CustomMinimumSize = new Vector2(AppTheme.Deck.S(StepKeyWidth), 0);
    }
    void AddOffsetButton(HBoxContainer row, string text, Action action)
    {
        var button = MakeButton(text, action);
        row.AddChild(button); _offsetButtons.Add(button);
    }
    /// <summary>
    /// The offset is held in radians; with no getter, the vessel state's value is read.
    /// </summary>
    double CurrentOffset => OffsetGetter?.Invoke() ?? _world!.ActiveVessel.State.SasAngleOffset;
    /// <summary>
    /// All of these must hold for any command to be sent; _Process closes the panel as soon as one
    /// fails.
    /// </summary>
    bool CanInteract() => !UiModal.IsBlockingInput
        && _world is not null && _world.ActiveVesselId == _vesselId
        && _world.ById(_vesselId) is { } v && !v.Remote
        && v.Kind != VesselKind.Debris && VesselKindPolicy.IsControllable(v)
        // Dead bus freezes the held direction; a dark command switch is the
        // other silence.
        && VesselPower.HasElectricPower(v) && !CommandSwitch.IsDark(v)
        && Locked?.Invoke() != true;
    void SetOffset(double angle)
    {
        // Offsets are refused while Hold is active or SAS is off (_offsetEditable), and for
        // non-finite input.
        if (!CanInteract() || _offsetEditable != true || !double.IsFinite(angle))
            return;
        OffsetSelected?.Invoke(GuidanceAttitudeController.ShortestAngleError(angle, 0));
        RefreshOffset();
    }
    void CommitText()
    {
        if (!CanInteract())
            return;
        if (NumberInput.TryParse(_offset!.Text, out double degrees))
            SetOffset(degrees % 360 / DegreesPerRadian);
        // The NaN reset makes RefreshOffset rewrite the text, replacing rejected input with the
        // current value.
        _displayedOffset = double.NaN; RefreshOffset();
    }
    void RefreshOffset()
    {
        double radians = CurrentOffset;
        if (radians == _displayedOffset) return;
        _displayedOffset = radians;
        // Shows degrees with up to three decimals, e.g. π/2 radians shows as "90".
        _offset!.Text = (radians * DegreesPerRadian).ToString("0.###",
            CultureInfo.CurrentCulture);
    }
    public override void _Process(double delta)
    {
        if (!IsVisibleInTree())
            return;
        if (!CanInteract()) { Close(); return; }   // Only the highlight goes stale; poll.
        RefreshState();
    }
    void RefreshState()
    {
        var state = _world!.ActiveVessel.State;
        // Ascent support can change mid-flight, so its row and section visibility are polled every
        // refresh.
        foreach (var (rowMode, row) in _modeButtons)
            if (rowMode == SasHoldMode.Ascent)
            {
                bool supported = AscentGuidance.SasDirection(_world, _world.ActiveVessel).HasValue;
                if (_ascentSection is not null && _ascentSection.Visible != supported)
                    _ascentSection.Visible = supported;
                if (row.Visible != supported)
                {
                    // Keep adjacent rows aligned when Ascent enters or leaves view.
                    row.Visible = supported;
                    // A visibility change alters the panel height, so placement is redone after
                    // layout.
                    Callable.From(PlaceAbove).CallDeferred();
                }
            }
        // Once SAS reads off, the OFF throttle is cleared so a later OFF after re-enabling is not
        // suppressed.
        if (!state.SasEnabled) _offRequestedAtMsec = 0;
        var mode = SasAimControls.Shown(_world.ActiveVessel);
        var display = (state.SasEnabled, mode);
        // Lamps are rewritten only when the enabled flag or shown mode changes.
        if (_displayedMode != display)
        {
            _displayedMode = display;
            foreach (var (row, button) in _modeButtons)
            {
                bool on = state.SasEnabled && mode == row;
                button.State = on ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off;
                // Keep inactive rows distinct.
                button.InkWhenOff = true;
            }
        }
        // Uses the state's own mode rather than the shown one; in Hold the offset field and every
        // offset key are disabled.
        bool editable = state.SasEnabled && state.SasMode != SasHoldMode.Hold;
        if (_offsetEditable != editable)
        {
            _offsetEditable = editable;
            _offset!.Editable = editable;
            foreach (var button in _offsetButtons) button.Disabled = !editable;
        }
        // Fields being edited are left alone so polling does not overwrite the user's typing.
        if (!_offset!.HasFocus()) RefreshOffset();
        if (_ascentAltitude?.HasFocus() != true) RefreshAscentAltitude();
    }
    /// <summary>Observes on-screen keyboard height without hosting focus.</summary>
    public void ApplyKeyboardInset(int keyboardPx)
    {
        // Repeated reports of the same height do nothing.
        if (_keyboardPx == keyboardPx) return;
        _keyboardPx = keyboardPx;
        QueuePlaceAbove();   // One post-layout pass for many observer calls.
    }
    bool _placeQueued;
    /// <summary>
    /// Coalesces many requests in one frame into a single deferred PlaceAbove, skipped if the panel
    /// was freed or hidden meanwhile.
    /// </summary>
    void QueuePlaceAbove()
    {
        if (_placeQueued) return;
        _placeQueued = true;
        Callable.From(() =>
        {
            _placeQueued = false;
            if (GodotObject.IsInstanceValid(this) && Visible) PlaceAbove();
        }).CallDeferred();
    }

    /// <summary>
    /// Sizes the scroll to the free height, then positions and clamps the panel. Mobile hangs it
    /// below the anchor; desktop centres it above the anchor.
    /// </summary>
    void PlaceAbove()
    {
        var viewport = GetViewportRect().Size;
        float gap = AppTheme.S(8);
        bool mobile = AppTheme.IsMobile;
        // When a side opens over the CAG, keep the top directly below the
        // anchor so the dependent dial remains on screen.
        float top = mobile ? _anchor.End.Y + gap : gap;
        // The bottom limit clears the central controls in mobile portrait, the bottom inset plus a
        // row in mobile landscape, or just the gap on desktop.
        float bottomLimit = !mobile ? viewport.Y - gap
            : AppTheme.IsPortrait
                ? viewport.Y - FlightControls.CentralControlTopClearancePx(false) - gap
                : viewport.Y - FlightControls.BottomEdgeInsetPx()
                    - AppTheme.S(LandscapeBottomRow) - gap;
        if (_expanded)   // Its multi-row dial footprint must not overlap the Fn pad.
            bottomLimit = Math.Min(bottomLimit,
                viewport.Y - FlightControls.CentralControlTopClearancePx(FlightControls.RcsPadShown) - gap);
        if (_keyboardPx > 0)   // The keyboard is an external bottom edge.
            bottomLimit = Math.Min(bottomLimit, viewport.Y - _keyboardPx - gap);
        // Measuring with a zero scroll minimum gives the height of everything except the scroll.
        _scroll!.CustomMinimumSize = new Vector2(0, 0);
        float stable = GetCombinedMinimumSize().Y;
        // Fill the clear space left after `top` and the gap below us.
        _scroll.CustomMinimumSize = new Vector2(0, Mathf.Min(
            _rowsHost!.GetCombinedMinimumSize().Y, Mathf.Max(
            _expanded ? 1f : AppTheme.S(LandscapeBottomRow), bottomLimit - top - stable)));
        var size = GetCombinedMinimumSize(); Size = size;
        Vector2 origin;
        if (mobile)
        {
            float leftLimit = UiSafeArea.InsetsPx().Item1 + AppTheme.S(12);
            float rightAnchor = viewport.X - FlightHudRail.ActionColumnInsetPx() - gap;
            // Right-aligns against the action column when the panel fits left of it; otherwise it
            // uses the anchor's right edge.
            float x = rightAnchor - size.X >= leftLimit ? rightAnchor : _anchor.End.X;
            origin = _expanded
                ? new Vector2(x - size.X, top)
                : new Vector2(Mathf.Min(leftLimit,
                        viewport.X - FlightHudRail.InstrumentRightInsetPx() - size.X),
                    top);
        }
        else
        {
            origin = new Vector2(_anchor.Position.X + (_anchor.Size.X - size.X) * 0.5f,
                _anchor.Position.Y - size.Y - gap);
        }
        // A desktop header must remain visible; attachment beats later width
        // clamping when a right-edge anchor changes the menu width.
        if (!AppTheme.IsMobile && origin.Y < gap) origin.Y = _anchor.End.Y + gap;
        var (safeLeft, safeTop, safeRight, safeBottom) = UiSafeArea.InsetsPx();
        float leftBound = mobile ? safeLeft + gap : gap;
        float rightBound = viewport.X - (mobile ? safeRight : 0) - size.X - gap;
        float topBound = mobile ? safeTop + gap : gap;
        float bottomBound = viewport.Y - (mobile ? safeBottom : 0) - size.Y - gap;
        // Max keeps each clamp range valid when the panel is larger than the space, pinning it to
        // the left or top bound.
        GlobalPosition = new Vector2(Mathf.Clamp(origin.X, leftBound,
            Mathf.Max(leftBound, rightBound)),
            Mathf.Clamp(origin.Y, topBound, Mathf.Max(topBound, bottomBound)));
    }
    /// <summary>
    /// Releasing focus first triggers the fields' FocusExited commits before the fade.
    /// IsInstanceValid also covers fields that are null or were freed by a rebuild.
    /// </summary>
    public void Close()
    {
        if (GodotObject.IsInstanceValid(_offset) && _offset!.HasFocus()) _offset.ReleaseFocus();
        if (GodotObject.IsInstanceValid(_ascentAltitude) && _ascentAltitude!.HasFocus()) _ascentAltitude.ReleaseFocus();
        UiFade.Hide(this);
    }
}
