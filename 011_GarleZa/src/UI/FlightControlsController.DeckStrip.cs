/*
 * BuildDeckStrip assembles the desktop cockpit strip once, as a row of groups inside a panel.
 * ApplyDeckStripSpacing and PlaceDeckStripClear then size it: the placement step measures all four
 * compact levels, chooses a placement through HudStripFit.Choose and, in the tightest placement,
 * scales the strip down. Each frame UpdateDesktopCluster writes the lamps, throttle, SAS word,
 * tilt and stage count, and UpdateDeckReadouts writes speed and altitude. Most labels remember a
 * last-shown key, so their text changes only when the rounded value does. The panel's rect, height
 * and placement are published as static properties for other HUD pieces to anchor against.
 */
using System;
using GarleZa.Core.Hud;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Core.Sim.Readout;
using GarleZa.Core.Galaxy;
using GarleZa.Engine;
using GarleZa.Engine.Audio;
using GarleZa.UI.Hud;
using Godot;

namespace GarleZa.UI;

// The desktop flight deck's cockpit strip: velocity / altitude / throttle / ignition + RCS + SAS /
// attitude / staging, fitted into the bottom column and stepped down through compact levels until
// it fits. It writes the velocity (with its reference-frame caption) and altitude readouts itself.
internal sealed partial class FlightControlsController
{
    /// <summary>
    /// Unscaled side of the square attitude dial; ApplyDeckStripSpacing scales it through
    /// AppTheme.Deck.S and rounds it.
    /// </summary>
    const float DeckDialSide = 46f;

    Control _desktopCluster;        // strip host, anchored across the bottom
    DeckStripPanel _deckPanel;      // the strip's panel body
    HBoxContainer _deckRow;
    DeckText _speedCaption;         // "SPEED"
    DeckText _speedFrame;           // SRF / ORB / TGT / GAL
    DeckPrimaryValue _desktopVelocity;
    DeckText _altitudeCaption;      // ALTITUDE / ALTITUDE AGL / FROM <star>
    DeckPrimaryValue _desktopAltitude;
    Control _throttleGroup;
    DeckTape _desktopThrottle;
    DeckPrimaryValue _throttleValue;
    DeckAnnunciator _desktopIgnition, _desktopRcs, _desktopSas;
    Control _engineGroup;              // IGN+RCS+SAS block
    Control _engineSeparator;          // throttle ↔ engine
    Control _throttleSeparator;        // altitude ↔ throttle
    Control _stageGroup;               // staging counter + STAGE key
    Control _stageSeparator;           // attitude ↔ staging
    Control _attitudeGroup;
    Control _attitudeSeparator;        // engine ↔ attitude
    DeckText _sasWord;                 // MANUAL / the held mode's name
    DeckText _tiltValue;               // signed angle shown by the dial
    AttitudeDial _desktopDial;
    DeckKey _deckStage;
    DeckText _stageCaption;

    Control _attitudeWords;            // the state word + angle, hidden at the smallest level
    /// Sentinels for the once-per-value label updates.
    int _shownStageCount = -1;
    (bool Enabled, SasHoldMode Mode)? _shownSas;   // name + color: one word lane, both facts
    long _tiltKey = long.MinValue;                 // rounded angle, whole degrees
    /// <summary>
    /// int.MinValue never matches a real readout key, so the first percentage is always written.
    /// </summary>
    int _shownPercent = int.MinValue;
    string _shownSpeedFrame;
    string _shownAltCaption;
    /// <summary>
    /// Null until the first update, so the astronaut visibility pass always runs once.
    /// </summary>
    bool? _shownAstronaut;
    /// <summary>
    /// Starts false, matching an unlocked tape, so the lock tint is only written on the first lock.
    /// </summary>
    bool _throttleLockShown;

    const float DeckTapeLength = 150f;
    // Shorter throttle tape for the compact levels.
    const float DeckTapeLengthCompact = 96f;
    const float DeckRowGap = 12f;           // gap between the strip's groups
    const float DeckRowGapCompact = 8f;
    /// <summary>
    /// Highest compact level. Levels 0 through this value are measured, which fills all four width
    /// slots.
    /// </summary>
    const int DeckCompactMax = 3;
    // A craft within this range of the navigation target reads its speed relative to it.
    const double TargetFrameRangeMetres = 2000d;

    /// <summary>
    /// Panel height in pixels, 0 while the strip is hidden. ControlBlockTopPx uses it as the top of
    /// the desktop control block.
    /// </summary>
    public static float DeckStripHeightPx { get; private set; }

    /// Global rect of the live cockpit strip panel. Empty when the strip isn't in the tree.
    public static Godot.Rect2 DeckStripRectPx { get; private set; }

    /// <summary>
    /// Raised by the STAGE key only while the HUD is not locked.
    /// </summary>
    public System.Action StageRequested { get; set; }

    /// Measured width of each compact level and the room each placement allows.
    private readonly double[] _deckLevelWidths = new double[4];
    /// <summary>
    /// Indexed by placement 0 to 2, while the width array is indexed by compact level 0 to 3.
    /// </summary>
    private readonly double[] _deckRooms = new double[3];

    // Readout state: the value is rewritten only when its rounded key changes.
    long _speedKey = long.MinValue;
    /// <summary>
    /// long.MinValue forces the first write. The branches that show light speed or light years
    /// reset their key, so the next plain value is written even if it is unchanged.
    /// </summary>
    long _altitudeKey = long.MinValue;

    /// Each key's binding hint, for the compact levels to clear and restore.
    private readonly System.Collections.Generic.List<(DeckKey Key, string Hint)> _deckHints = new();
    /// <summary>
    /// Last disabled state written for each deck key, kept apart from the cache SetDisabled uses.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<BaseButton, bool> _deckDisabled = new();

    /// <summary>
    /// Compact level currently applied, from 0 to DeckCompactMax.
    /// </summary>
    int _deckCompact;
    /// <summary>
    /// Blocks re-entry while PlaceDeckStripClear is measuring the levels.
    /// </summary>
    bool _fittingDeckStrip;
    /// <summary>
    /// Keeps at most one deferred placement pending.
    /// </summary>
    bool _placeQueued;
    /// <summary>
    /// Width the strip keeps clear on its left, set through SetDeckStripLeftReserve.
    /// </summary>
    float _deckLeftReserve;
    /// <summary>
    /// Last placement chosen; it is copied into the static DeckStripPlacement only when it changes.
    /// </summary>
    int _deckPlacement;

    /// <summary>
    /// Called once from Ready on desktop. The groups go in left to right as velocity, altitude,
    /// throttle, lamps, attitude and staging. The separators next to the throttle, attitude and
    /// staging groups are kept in fields so the astronaut view can hide them with their groups.
    /// </summary>
    private void BuildDeckStrip()
    {
        _desktopCluster = new HBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center,
            Visible = false, Name = "DeckControlStrip"
        };
        _host.AddChild(_desktopCluster);
        _deckPanel = new DeckStripPanel { SizeFlagsVertical = Control.SizeFlags.ShrinkEnd };
        _desktopCluster.AddChild(_deckPanel);
        // Publish the panel's global rect whenever it moves or resizes, and re-fit the strip
        // whenever its minimum size changes.
        _deckPanel.ItemRectChanged += PublishDeckStripRect;
        _deckPanel.MinimumSizeChanged += PlaceDeckStripClear;
        _desktopCluster.VisibilityChanged += () =>
        {
            // The rect is published from a deferred call rather than from inside the visibility
            // signal.
            Callable.From(PublishDeckStripRect).CallDeferred();
        };
        _deckRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _deckPanel.AddChild(_deckRow);

        // VELOCITY — caption + reference-frame label over the value.
        var velColumn = Primary(out _speedCaption, Loc.T("SPEED"), out _desktopVelocity);
        // The frame label joins the caption's row, which Primary builds as an HBoxContainer so a
        // second word can sit there.
        _speedFrame = new DeckText { FontToken = 12, Color = AppTheme.Deck.Title, Bold = true };
        ((HBoxContainer)_speedCaption.GetParent()).AddChild(_speedFrame);
        _deckRow.AddChild(velColumn);
        _deckRow.AddChild(FlightTopStrip.Separator());

        // ALTITUDE — same caption + primary contract as velocity.
        _deckRow.AddChild(Primary(out _altitudeCaption, Loc.T("ALTITUDE"), out _desktopAltitude));
        _throttleSeparator = FlightTopStrip.Separator();
        _deckRow.AddChild(_throttleSeparator);

        // THROTTLE — a label over the tape with its percentage right of it.
        var tapeGroup = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _throttleGroup = tapeGroup;
        tapeGroup.AddChild(new DeckText { Text = Loc.T("THROTTLE"), FontToken = 12 });
        var tapeRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        // Snapping of dragged values is delegated to ThrottleScale.Snap.
        _desktopThrottle = new DeckTape
        {
            Interactive = true, DesignLength = DeckTapeLength,
            SnapValue = v => (float)ThrottleScale.Snap(v),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            TooltipText = KeyHintTooltip(Loc.T("Throttle"), "throttle_up"),
        };
        _desktopThrottle.ValueChanged = v =>
        {
            // Drags while locked or with no vessel are ignored, so no throttle is sent for a
            // missing craft.
            if (Locked || _activeVessel == null) return;
            // Guidance is recorded before the input is written, because RecordThrottleGuidance
            // compares the new value with the vessel's current throttle.
            RecordThrottleGuidance(v);
            _sim.Input.ThrottleAbsolute = v;
        };
        tapeRow.AddChild(_desktopThrottle);
        // ReserveText of 100 reserves room for the widest percentage.
        _throttleValue = new DeckPrimaryValue
        {
            Unit = "%", Value = "0", ReserveText = "100", UnitColor = AppTheme.Deck.Label,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        tapeRow.AddChild(_throttleValue);
        tapeGroup.AddChild(tapeRow);
        _deckRow.AddChild(tapeGroup);
        _engineSeparator = FlightTopStrip.Separator();
        _deckRow.AddChild(_engineSeparator);

        // IGN + RCS + SAS — three lamps, the same states as the rail.
        var engineGroup = new HBoxContainer
        { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        _engineGroup = engineGroup;
        _desktopIgnition = Annunciator(Loc.T("ENG"), "engine_toggle", Loc.T("Engine"), RequestEngineToggle);
        UiAudio.MutePressSound(_desktopIgnition);    // the rail's own mute
        engineGroup.AddChild(_desktopIgnition);
        // The RCS lamp toggles through the simulator input and reports the same guidance action as
        // the rail's RCS key.
        _desktopRcs = Annunciator(Loc.T("RCS"), "rcs_toggle", Loc.T("RCS"),
            () => { _sim.Input.RcsToggle = true; GuidanceAction?.Invoke("rcs"); });
        engineGroup.AddChild(_desktopRcs);
        _desktopSas = Annunciator(Loc.T("SAS"), "sas_toggle", Loc.T("SAS"),
            () => _sim.Input.SasToggle = true);
        engineGroup.AddChild(_desktopSas);
        _deckRow.AddChild(engineGroup);

        // ATTITUDE — caption + angle over the SAS state word, beside the round dial
        // (click = the SAS-mode menu).
        var attGroup = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _attitudeGroup = attGroup;
        var attColumn = new VBoxContainer
        { MouseFilter = Control.MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
        var attReadoutRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        attReadoutRow.AddChild(new DeckText { Text = Loc.T("ATTITUDE"), FontToken = 12 });
        _tiltValue = new DeckText
        {
            FontToken = 12, Color = AppTheme.Deck.Ink, AlignRight = true, HoldWidth = true,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        attReadoutRow.AddChild(_tiltValue);
        attColumn.AddChild(attReadoutRow);
        _sasWord = new DeckText { FontToken = 14, Bold = true, HoldWidth = true };
        attColumn.AddChild(_sasWord);
        attGroup.AddChild(attColumn);
        _attitudeWords = attColumn;
        _desktopDial = new AttitudeDial
        {
            VesselGetter = () => _activeVessel,
            NavigationVelocityGetter = v => _sim?.State.NavigationVelocity(v) ?? v.State.Velocity,
            BetweenStarsGetter = v => _sim?.State.Galaxy.IsInterstellar(v.Id) ?? false,
            ManeuverDirectionGetter = ManeuverBurnDirection,
            NodeDirectionGetter = () => SasAimControls.NodeDirection(_activeVessel),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            TooltipText = Loc.T("SAS hold modes"),
        };
        // A click opens or closes the SAS menu. SasDialInput binds further dial input and routes
        // its mode requests through RequestSasMode.
        _desktopDial.Clicked = OpenSasModeMenu;
        SasDialInput.Bind(_desktopDial, () => _sim, () => _activeVessel, () => Locked, RequestSasMode);
        attGroup.AddChild(_desktopDial);
        _attitudeSeparator = FlightTopStrip.Separator();
        _deckRow.AddChild(_attitudeSeparator);
        _deckRow.AddChild(attGroup);
        _stageSeparator = FlightTopStrip.Separator();
        _deckRow.AddChild(_stageSeparator);

        // STAGING + STAGE — counter above the key; same staging verb.
        var stageGroup = new VBoxContainer
        { MouseFilter = Control.MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
        _stageGroup = stageGroup;
        _stageCaption = new DeckText { FontToken = 12, Text = Loc.T("ALL STAGED") };
        stageGroup.AddChild(_stageCaption);
        _deckStage = new DeckKey { Text = Loc.T("STAGE"), TooltipText = KeyHintTooltip(Loc.T("Fire next stage"), "stage") };
        _deckStage.Hint = BindingHint("stage");
        // A locked HUD swallows the tap instead of raising StageRequested.
        TouchTapHandler.Attach(_deckStage, () => { if (!Locked) StageRequested?.Invoke(); });
        stageGroup.AddChild(_deckStage);
        _deckRow.AddChild(stageGroup);

        // Each key's bound hint is saved once, so compact level 2 and above can blank it and lower
        // levels can restore it.
        foreach (var key in new[] { _desktopIgnition, _desktopRcs, _desktopSas, _deckStage })
            _deckHints.Add((key, key.Hint));
        ApplyDeckStripSpacing();
        // The strip re-spaces whenever the deck theme changes, and unsubscribes when the host
        // leaves the tree so the theme event stops calling into it.
        AppTheme.Deck.Changed += ApplyDeckStripSpacing;
        _host.TreeExiting += () => AppTheme.Deck.Changed -= ApplyDeckStripSpacing;
    }

    void PublishDeckStripRect()
    {
        // Returns if the panel has already been freed.
        if (!GodotObject.IsInstanceValid(_deckPanel)) return;
        // A hidden cluster or panel publishes zero and an empty rect; DeckStripLiftPx and
        // ControlBlockTopPx read that as no strip.
        bool insideTree = _desktopCluster != null
            && _desktopCluster.IsVisibleInTree() && _deckPanel.Visible;
        DesktopClusterLeftPx = insideTree ? _deckPanel.GetGlobalRect().Position.X : 0f;
        DeckStripHeightPx = insideTree ? _deckPanel.GetGlobalRect().Size.Y : 0f;
        DeckStripRectPx = insideTree ? _deckPanel.GetGlobalRect() : default;
    }

    /// <summary>
    /// Caption row over a value aligned to the column's end; both the velocity and altitude groups
    /// use it.
    /// </summary>
    static VBoxContainer Primary(out DeckText caption, string text, out DeckPrimaryValue value)
    {
        var column = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        // A row, so a second caption word can sit on the same line.
        var captionRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        caption = new DeckText { Text = text, FontToken = 12 };
        captionRow.AddChild(caption);
        column.AddChild(captionRow);
        value = new DeckPrimaryValue
        {
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd, UnitColor = AppTheme.Deck.Label,
        };
        column.AddChild(value);
        return column;
    }

    // A lamp key carrying its bound key as hint and tooltip suffix.
    private DeckAnnunciator Annunciator(string text, string action, string label, Action onTap)
    {
        var key = new DeckAnnunciator
        {
            Text = text, Hint = BindingHint(action), TooltipText = KeyHintTooltip(label, action)
        };
        TouchTapHandler.Attach(key, onTap);
        return key;
    }

    /// <summary>
    /// Empty when there is no frontend host or settings, or when the action has no binding label.
    /// </summary>
    static string BindingHint(string action)
    {
        var settings = FrontendHost.Current?.Settings;
        return settings == null
            ? "" : GameKeyMap.BindingLabelFor(settings, action) ?? "";
    }

    void ApplyDeckStripSpacing()
    {
        if (_desktopCluster == null) return;   // touch mode: no strip to space
        _deckRow.AddThemeConstantOverride("separation",
            Mathf.RoundToInt(AppTheme.Deck.S(_deckCompact >= 1 ? DeckRowGapCompact : DeckRowGap)));

        // The lamp block and the attitude group share one gap of six deck units.
        foreach (var group in new[] { _engineGroup, _attitudeGroup })
            group.AddThemeConstantOverride("separation",
                Mathf.RoundToInt(AppTheme.Deck.S(3f + 3f)));

        _throttleGroup.AddThemeConstantOverride("separation", 0);
        _stageGroup.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(2f)));
        // The dial side is rounded to whole pixels; at a deck scale of 1.25 it is 57.5, which
        // becomes 58.
        float dial = Mathf.Round(AppTheme.Deck.S(DeckDialSide));
        _desktopDial.CustomMinimumSize = new Vector2(dial, dial);
        _sasWord.CustomMinimumSize = new Vector2(AppTheme.Deck.S(88f), 0f);
        _deckStage.CustomMinimumSize = new Vector2(0f, Mathf.Round(AppTheme.Deck.S(24f)));
        PublishDeckStripRect();
        // Placement is deferred and coalesced, so any number of spacing passes before the deferred
        // call runs lead to a single PlaceDeckStripQueued.
        if (!_placeQueued) { _placeQueued = true; Callable.From(PlaceDeckStripQueued).CallDeferred(); }
    }

    /// <summary>The fit's measured widths and rooms, for dev probes.</summary>
    internal string DevStripState() =>
        $"placement {_deckPlacement} level {_deckCompact} widths [{string.Join(" ", _deckLevelWidths)}] " +
        $"rooms [{string.Join(" ", _deckRooms)}] reserve {_deckLeftReserve} host {_host.Size.X}";

    /// <summary>
    /// Clears the queue flag first so a later spacing pass can queue again, then re-fits only while
    /// the cluster still exists.
    /// </summary>
    void PlaceDeckStripQueued()
    {
        _placeQueued = false;
        if (_desktopCluster != null && GodotObject.IsInstanceValid(_desktopCluster)) PlaceDeckStripClear();
    }

    /// <summary>
    /// Width the strip must keep clear on its left side; placement floors its left margin at it.
    /// </summary>
    public void SetDeckStripLeftReserve(float px)
    {
        // Changes under half a pixel are ignored, so rounding jitter doesn't trigger a re-fit.
        if (Mathf.Abs(px - _deckLeftReserve) < 0.5f) return;
        _deckLeftReserve = px;
        PlaceDeckStripClear();
    }

    /// <summary>
    /// The strip's settled placement: 0 with full gutters, 1 cramped, 2 cramped to both insets.
    /// </summary>
    public static int DeckStripPlacement { get; private set; }
    /// <summary>
    /// Unscaled inset used by the cramped placements; PlaceDeckStripClear scales it with
    /// AppTheme.S.
    /// </summary>
    const float DeckStripEdgeInset = 12f;

    /// <summary>
    /// Lift for world HUD riding above the cockpit strip: its height plus a small clearance once
    /// the strip has settled at or above the side's floor placement.
    /// </summary>
    public static float DeckStripLiftPx(bool left)
    {
        // The left side lifts only at placement 2, the right side from placement 1. At placement
        // 1, DeckStripLiftPx(true) is 0 and DeckStripLiftPx(false) is the strip height plus 6
        // scaled units.
        int floorLevel = left ? 2 : 1;
        return DeckStripPlacement >= floorLevel && AppTheme.UseDesktopFlightHud && DeckStripHeightPx > 0f
            ? DeckStripHeightPx + AppTheme.Deck.S(6f)
            : 0f;
    }

    /// <summary>
    /// Measures every compact level, picks the placement and level that fit the host's width,
    /// and sets the strip's side margins. The cramped placement may still overflow its room;
    /// then the strip is scaled down about its bottom-left corner.
    /// </summary>
    private void PlaceDeckStripClear()
    {
        // Does nothing before the strip is built or while a fit is already running.
        if (_desktopCluster == null || _fittingDeckStrip) return;

        float sideGutter = StagingPanel.ColumnGutterPx();
        float cramp = AppTheme.S(DeckStripEdgeInset);
        // A host that hasn't been laid out yet has no width, so nothing is placed.
        float c = _host.Size.X;
        if (c <= 0f) return;
        _fittingDeckStrip = true;         // ApplyDeckCompact re-enters through MinimumSizeChanged
        int level;
        try
        {
            // Each level is applied and measured in turn, which leaves level 3 applied until the
            // chosen level is set.
            for (int l = 0; l <= DeckCompactMax; l++)
            {
                ApplyDeckCompact(l);
                _deckLevelWidths[l] = _deckPanel.GetCombinedMinimumSize().X;
            }
            // Rooms for full gutters, cramped insets, and both insets with no left reserve. A 1600
            // px host with a 40 px gutter and a 200 px reserve gives 1600 − 40 − 200 = 1360 for
            // placement 0.
            _deckRooms[0] = c - sideGutter - Mathf.Max(sideGutter, _deckLeftReserve);
            _deckRooms[1] = c - cramp - Mathf.Max(cramp, _deckLeftReserve);
            _deckRooms[2] = c - 2f * cramp;
            // From here on, level holds the chosen placement, 0 to 2, not the compact level.
            var (placement, compact) = HudStripFit.Choose(_deckLevelWidths, _deckRooms);
            level = placement;
            ApplyDeckCompact(compact);
            // QueueSort lays the row out again with the chosen level's sizes.
            _deckPanel.QueueSort();
        } finally { _fittingDeckStrip = false; }

        // The right margin is the gutter at placement 0 and the cramped inset otherwise.
        float right = level == 0 ? sideGutter : cramp;
        float left;
        if (level == 2)
            left = cramp;
        else
        {
            float gap = level == 0 ? sideGutter : cramp;
            // A centred placement keeps its gap unless half the slack is smaller than the left
            // reserve, in which case the left margin grows to the reserve. A 1600 px host and a
            // 1400 px panel give 100 px of half-slack, so a 200 px reserve moves the left edge to
            // 200.
            float halfSlack = (c - _deckPanel.GetCombinedMinimumSize().X) * 0.5f;
            left = halfSlack < _deckLeftReserve ? Mathf.Max(gap, _deckLeftReserve) : gap;
        }
        Vector2 size = _deckPanel.GetCombinedMinimumSize();
        float scale = 1f;
        // Only placement 2 scales, and only when the panel still overflows its room by more than
        // half a pixel. A 1000 px panel in 800 px of room gets scale 0.8. The right offset keeps
        // the unscaled width, so only the drawing shrinks.
        if (level == 2 && size.X > _deckRooms[2] + 0.5)
        {
            scale = (float)_deckRooms[2] / size.X;
            right = c - cramp - size.X;
        }
        if (!Mathf.IsEqualApprox(_desktopCluster.OffsetLeft, left)) _desktopCluster.OffsetLeft = left;
        if (!Mathf.IsEqualApprox(_desktopCluster.OffsetRight, -right)) _desktopCluster.OffsetRight = -right;
        // With the pivot at the bottom-left, the scaled strip stays on the bottom edge at its left
        // inset.
        var pivot = new Vector2(0f, size.Y);
        if (_desktopCluster.PivotOffset != pivot) _desktopCluster.PivotOffset = pivot;
        var squeeze = new Vector2(scale, scale);
        if (_desktopCluster.Scale != squeeze)
        {
            _desktopCluster.Scale = squeeze;
            Callable.From(PublishDeckStripRect).CallDeferred();    // occupancy reads the scaled rect
        }
        // The statics change only when the placement does.
        if (level != _deckPlacement)
        {
            _deckPlacement = level;
            DeckStripPlacement = level;
        }
    }

    /// <summary>
    /// One compact level: 1+ shortens the throttle tape and the group gap, 2+ drops the key
    /// hints, 3 hides the attitude words.
    /// </summary>
    private void ApplyDeckCompact(int level)
    {
        if (level == _deckCompact) return;
        _deckCompact = level;

        _desktopThrottle.DesignLength = level >= 1 ? DeckTapeLengthCompact : DeckTapeLength;
        // UpdateMinimumSize makes the tape report its new length, so the panel's combined minimum
        // size includes it when measured.
        _desktopThrottle.UpdateMinimumSize();

        // Compact levels use the smaller gap between groups.
        float gap = AppTheme.Deck.S(_deckCompact >= 1 ? DeckRowGapCompact : DeckRowGap);
        _deckRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(gap));
        // Level 2 and above blank every key hint; lower levels restore the saved one.
        foreach (var (key, hint) in _deckHints)
            key.Hint = level >= 2 ? "" : hint;

        _attitudeWords.Visible = level < 3;
    }

    /// <summary>
    /// Anchors the cluster across the bottom edge, growing upward, with gutter-wide side offsets
    /// that PlaceDeckStripClear then refines.
    /// </summary>
    private void RefreshDeckStripLayout()
    {
        if (_desktopCluster == null) return;
        float gutter = StagingPanel.ColumnGutterPx();
        _desktopCluster.AnchorLeft = 0f;
        _desktopCluster.AnchorRight = 1f;
        _desktopCluster.AnchorTop = 1f;
        _desktopCluster.AnchorBottom = 1f;
        _desktopCluster.OffsetLeft = gutter;
        _desktopCluster.OffsetRight = -gutter;
        _desktopCluster.GrowVertical = Control.GrowDirection.Begin;
        _desktopCluster.OffsetTop = 0f;
        _desktopCluster.OffsetBottom = 0f;
        ApplyDeckStripSpacing();
        PlaceDeckStripClear();
    }

    /// <summary>
    /// Runs each frame from Process while the desktop HUD is active.
    /// </summary>
    private void UpdateDesktopCluster(Vessel vessel, bool rcsOn, bool hasRcs, bool thrustAvailable)
    {
        VesselState state = vessel.State;
        bool astronaut = vessel.Kind == VesselKind.Astronaut;
        // An astronaut keeps only the readouts and the RCS lamp.
        if (_shownAstronaut != astronaut)
        {
            // Visibility is rewritten only when the vessel switches between astronaut and craft.
            _shownAstronaut = astronaut;
            foreach (var control in new Control[] { _throttleGroup, _throttleSeparator, _desktopIgnition, _desktopSas,
                         _attitudeGroup, _attitudeSeparator, _stageGroup, _stageSeparator })
                control.Visible = !astronaut;
        }
        UpdateDeckReadouts(vessel);
        // RCS lamp: Off when RCS is off, Warning when it can't fire and fuel isn't infinite,
        // otherwise On.
        _desktopRcs.State = !rcsOn ? DeckAnnunciator.Lamp.Off
            : !_sim.State.InfiniteFuelFor(vessel) && !RcsResources.CanFire(vessel) ? DeckAnnunciator.Lamp.Warning
            : DeckAnnunciator.Lamp.On;
        SetKeyDisabled(_desktopRcs, Locked || !hasRcs);
        // An astronaut stops here, so the hidden craft controls keep their last state.
        if (astronaut) return;

        // Off when the engine is off and On while thrust is available. Warning when there is
        // propulsion that can't thrust and fuel isn't infinite. Any other case is Selected.
        _desktopIgnition.State = !state.EngineOn ? DeckAnnunciator.Lamp.Off
            : thrustAvailable ? DeckAnnunciator.Lamp.On
            : VesselFuel.HasAnyPropulsion(vessel) && !VesselFuel.CanThrust(vessel) && !_sim.State.InfiniteFuelFor(vessel) ? DeckAnnunciator.Lamp.Warning
            : DeckAnnunciator.Lamp.Selected;
        _desktopSas.State = state.SasEnabled ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off;
        // Without physical controls ENG stays enabled only while the engine is on, so it can still
        // be shut down.
        SetKeyDisabled(_desktopIgnition, Locked || (!_sim.TimeWarp.PhysicalControlsAvailable && !state.EngineOn));
        SetKeyDisabled(_desktopSas, Locked || !SasAvailable(vessel));
        // STAGE is disabled once no stages remain.
        SetKeyDisabled(_deckStage, Locked || vessel.Stages.Count == 0);

        _desktopThrottle.Value = (float)state.Throttle;
        // The readout key comes from ThrottleScale, so the percentage text changes only when the
        // shown number would.
        int percentKey = ThrottleScale.ReadoutKey(state.Throttle);
        if (percentKey != _shownPercent)
        {
            _shownPercent = percentKey;
            _throttleValue.Value = ThrottleScale.Percent(state.Throttle);
        }
        // A lock also stops the tape from taking mouse input and dims it to DisabledOpacity.
        if (_throttleLockShown != Locked)
        {
            _throttleLockShown = Locked;
            _desktopThrottle.MouseFilter = Locked ? Control.MouseFilterEnum.Ignore : Control.MouseFilterEnum.Stop;
            var tint = Colors.White;
            if (Locked) tint.A = DisabledOpacity;
            _desktopThrottle.Modulate = tint;
        }

        SasHoldMode shownMode = SasAimControls.Shown(vessel);
        var sas = (state.SasEnabled, shownMode);
        // The key pairs SAS on or off with the held mode, so a change to either rewrites both the
        // word and its color.
        if (_shownSas != sas)
        {
            _shownSas = sas;
            _sasWord.Text = state.SasEnabled ? Loc.T(DeckSasGlyph.WordOf(shownMode)) : Loc.T("MANUAL");
            _sasWord.Color = state.SasEnabled ? DeckSasGlyph.ColorOf(shownMode) : AppTheme.Deck.Label;
        }

        double? tilt = _desktopDial.TiltDegrees;
        // Tilt is rounded to whole degrees, and a missing tilt shows "--". For example, 12.6 shows
        // +13 and −0.4 shows 0.
        long tiltKey = tilt is { } degrees ? (long)Math.Round(degrees) : long.MinValue;
        if (tiltKey != _tiltKey)
        {
            _tiltKey = tiltKey;
            _tiltValue.Text = tilt == null ? "--" : $"{tiltKey:+0;-0;0}°";
        }

        int stages = vessel.Stages.Count;
        if (stages != _shownStageCount)
        {
            _shownStageCount = stages;
            // The caption uses the plural form by count, and zero stages reads ALL STAGED.
            _stageCaption.Text = stages == 0
                ? Loc.T("ALL STAGED")
                : Loc.P(stages, "{0} STAGE LEFT", "{0} STAGES LEFT");
        }
    }

    private void UpdateDeckReadouts(Vessel vessel)
    {
        WorldState world = _sim.State;
        string frame;
        InterstellarReadout interstellar = default;
        // Above 1% of light speed between the stars, the speed reads as a fraction of c.
        if (InterstellarReadout.TryFor(world, vessel, out interstellar) && interstellar.Speed >= 2.99792458e6)
        {
            frame = Loc.Mark("GAL");
            string fraction = interstellar.FormatFractionOfLight();
            // The fraction's own trailing c is trimmed because the unit label shows it; "0.05 c"
            // becomes the value 0.05 with unit c.
            _desktopVelocity.Value = fraction.EndsWith('c') ? fraction[..^1].TrimEnd() : fraction;
            _desktopVelocity.Unit = "c";
            // Resetting the key makes the first ordinary speed after this mode get written.
            _speedKey = long.MinValue;
        }
        else
        {
            // Order of frames: a navigation target in range first, then the surface or orbital
            // frame.
            Vessel target = NearTarget(world, vessel);
            if (target != null)
            {
                frame = Loc.Mark("TGT");
                ShowSpeed((vessel.State.Velocity - target.State.Velocity).Length);
            }
            else
            {
                FlightSituation situation = FlightSituationClassifier.For(world, vessel);
                bool surface = situation is FlightSituation.Ground or FlightSituation.Atmosphere;
                // Surface frame on the ground, in the atmosphere, or where the body reads the
                // position as above ground; otherwise orbital.
                frame = surface || vessel.PrimaryBody.ReadoutIsAboveGround(vessel.State.Position)
                    ? Loc.Mark("SRF") : Loc.Mark("ORB");
                ShowSpeed(world.NavigationVelocity(vessel).Length);
            }
        }
        if (frame != _shownSpeedFrame)
        {
            _shownSpeedFrame = frame;
            _speedFrame.Text = Loc.T(frame);
            // The TGT frame shows in cyan; the others use the title color.
            _speedFrame.Color = frame == Loc.Mark("TGT") ? AppTheme.Deck.Cyan : AppTheme.Deck.Title;
        }

        string altCaption;
        string starName = null;
        double lightYears = 0;
        // When a departed-star distance is available, the caption names that star and the value is
        // in light years.
        if (TelemetryPanel.TryDepartedStarDistance(world, vessel, out starName, out lightYears))
        {
            altCaption = Loc.F("FROM {0}", starName);
            var (value, unit) = PrimaryReadoutFormat.LightYears(lightYears);
            _desktopAltitude.Value = value;
            _desktopAltitude.Unit = unit;
            _altitudeKey = long.MinValue;
        }
        else
        {
            var body = vessel.PrimaryBody;
            VesselState state = vessel.State;
            altCaption = body.ReadoutIsAboveGround(state.Position) ? Loc.T("ALTITUDE AGL") : Loc.T("ALTITUDE");
            double altitude = body.ReadoutAltitudeAt(state.Position);
            // The key is in tenths of a metre, and a non-finite altitude maps to long.MaxValue.
            // 1234.56 m gives key 12346.
            long key = double.IsFinite(altitude) ? (long)Math.Round(altitude * 10d) : long.MaxValue;
            if (key != _altitudeKey)
            {
                _altitudeKey = key;
                var (value, unit) = PrimaryReadoutFormat.Length(altitude);
                _desktopAltitude.Value = value;
                _desktopAltitude.Unit = unit;
            }
        }
        if (altCaption != _shownAltCaption)
        {
            _shownAltCaption = altCaption;
            _altitudeCaption.Text = altCaption;
        }
    }

    private void ShowSpeed(double metresPerSecond)
    {
        // Same tenth-of-a-unit key as altitude; 7.84 m/s keys as 78.
        long key = double.IsFinite(metresPerSecond) ? (long)Math.Round(metresPerSecond * 10d) : long.MaxValue;
        if (key == _speedKey) return;
        _speedKey = key;
        var (value, unit) = PrimaryReadoutFormat.Speed(metresPerSecond);
        _desktopVelocity.Value = value;
        _desktopVelocity.Unit = unit;
    }

    /// The navigation target when it orbits the same body within range, else null.
    private static Vessel NearTarget(WorldState world, Vessel vessel)
    {
        // No target id, an unknown id, a target around another primary body, or one farther than
        // 2000 m all give null.
        string id = world.NavTargetVesselId;
        Vessel target = id != null ? world.ById(id) : null;
        if (target == null) return null;
        if (target.PrimaryBody != vessel.PrimaryBody) return null;
        return (target.State.Position - vessel.State.Position).Length <= TargetFrameRangeMetres ? target : null;
    }

    private void SetKeyDisabled(BaseButton key, bool disabled)
    {
        // QueueRedraw makes the key repaint with its new disabled face.
        if (_deckDisabled.TryGetValue(key, out bool shown) && shown == disabled) return;
        _deckDisabled[key] = disabled;
        key.Disabled = disabled;
        key.QueueRedraw();
    }
}
