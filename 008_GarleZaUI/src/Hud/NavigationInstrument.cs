using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Hud;
using GarleZa.Core.Maths;
using GarleZa.Core.Navigation.Manual;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>
/// The navigation card: what the vessel is going after and the short sequence of moves
/// that gets it there, composed from gameplay state by <see cref="NavCardComposer"/>.
/// </summary>
/// <remarks>
/// <para>
/// This file builds and refreshes the instrument; <see cref="ComposeStrip"/> derives the HUD's
/// single-line strip from exactly the values the rows and the primary readout show, so the strip
/// can never disagree with the card. Both computed and Manual-Transfer presentations run
/// inside this card.
/// </para>
/// </remarks>
public sealed class NavigationInstrument : IHudInstrument
{
    /// <summary>
    /// Kind picks the formatter. Now shows a word instead of a number.
    /// </summary>
    enum Kind { Duration, Speed, Length, Now }

    /// <summary>
    /// A fixed pool of step lines, so the sheet never allocates after build.
    /// </summary>
    const int StepPool = 8;
    const float WrapWidth = 232f;

    readonly HudServices _services;

    // The card's pieces, each hidden or shown to match the phase rather than torn down and
    // rebuilt: the display never allocates after it is built.
    VBoxContainer _root;
    DeckRowWriter _head;
    int _targetRow, _viaRow, _nextRow;
    HBoxContainer _keys;
    DeckAnnunciator _stepsKey, _manualKey;
    VBoxContainer _standardBox;
    ManualNavFace _manualFace;
    Control _manualRoot;
    string _manualBody, _manualVessel;
    DeckRule _rowsRule;
    DeckPrimaryReadout _primary;
    DeckRowWriter _point;
    int _pointRow;
    DeckPrimaryReadout _direction;
    NavCardRows _rows;
    MarginContainer _suggestionBox;
    DeckParagraph _suggestion;
    DeckRule _assistRule;
    DeckRowWriter _assistRows;
    int _assistStateRow, _assistViaRow, _assistSavesRow;
    HBoxContainer _assistKeys;
    DeckKey _useKey, _ignoreKey, _cancelKey;
    VBoxContainer _steps;
    DeckParagraph _goal, _route;

    NavCard _card;
    string _cardBody;
    string _cardVessel;
    string _cardNode;
    LagrangeTarget _cardPoint;
    object _cardStar;
    bool _hasContent;
    bool _stepsOpen;
    bool _stepsAvailable;

    // Throttles. At real time the composer would otherwise run every frame; readouts stay
    // under ~10 Hz, card identity changes stay near 5 Hz, and the step sheet updates only
    // while it is open.
    const double RefreshSeconds = 0.1;
    const double CardSeconds = 0.2;
    const double StepsSeconds = 0.5;

    /// <summary>
    /// MaxValue makes the very first Refresh pass every throttle. Adding a frame delta to MaxValue
    /// leaves it at MaxValue, so it stays expired until reset.
    /// </summary>
    double _sinceRefresh = double.MaxValue, _cardAge = double.MaxValue, _stepsAge = double.MaxValue;
    // Held how the current search ended, so its result line can stay on one beat.
    GravityAssistSearchStatus _assistStatus;
    double _assistElapsed;
    /// <summary>
    /// -1 means the first non-negative generation read counts as new and resets the hold timer.
    /// </summary>
    long _assistGeneration = -1L;
    const double AssistVerdictHoldSeconds = 3.0;

    const double BurnLeadMinSeconds = 3.0;
    const double MinThrottleForBurnTime = 0.01;
    const double ManeuverRowMinLeadSeconds = 30.0;
    const double ManeuverRowNearSeconds = 60.0;

    readonly DeckParagraph[] _stepLines = new DeckParagraph[StepPool];
    string _miniSummary = "";
    /// <summary>
    /// MinValue cannot match a real countdown key, so the first summary is always written.
    /// </summary>
    long _miniKey = long.MinValue;
    WorldState _world;
    string _miniTitle;

    // PRIMARY READOUT, as values rather than composed text, so the strip can join them with
    // labels of its own.
    int _primaryState;
    long _primaryKey = long.MinValue;
    Color _primaryColor;
    string _primaryCaption = "";
    string _primaryDigits = "";
    string _primaryUnit = "";
    /// <summary>
    /// NaN means no Δv is known. ComposeStrip then adds no chained Δv.
    /// </summary>
    double _stripDeltaV = double.NaN;
    readonly NavTargetSoiEntryCache _entryCache = new();

    /// <summary>
    /// The card arranged for the HUD strip: one label segment and that many fields, in order,
    /// each its quiet unit already split off (`value · unit`, the rows' own composition).
    /// While Manual Transfer owns the card it holds that face's summary. Recomposed only when
    /// a row's value changes -- a small list of prebuilt strings, so reading it afresh every
    /// frame is free.
    /// </summary>
    public IReadOnlyList<NavStripPart> Strip => _strip;
    readonly List<NavStripPart> _strip = new();
    /// <summary>
    /// -1 differs from state 0 ("no primary"), so the first standard compose always builds.
    /// </summary>
    int _stripState = -1;
    string _stripLead;
    Color _stripLeadColor;
    string _stripDigits;
    Color _stripColor;
    long _stripDeltaVKey = long.MinValue;
    string _stripManual;
    /// <summary>
    /// Counts the card's own content changes. A HUD that skips a frame with no game refresh
    /// still compares this between frames, so the strip cannot freeze between throttled
    /// refreshes of its own.
    /// </summary>
    public int StripRevision { get; private set; }

    /// <param name="services">The seams a tap reaches; nothing else is retained.</param>
    public NavigationInstrument(HudServices services) => _services = services;

    /// <inheritdoc />
    public string Id => "nav";
    /// <inheritdoc />
    public string Title => Loc.T("Navigation");
    /// <inheritdoc />
    public bool HasContent => _hasContent;
    /// <inheritdoc />
    public string EmptyText => Loc.T("Shows with a target or a maneuver node");

    /// <inheritdoc />
    public string MiniSummary => _miniSummary;

    /// <inheritdoc />
    /// <remarks>
    /// Alongside the flight scenes, Mission Control: setting a target and reading the plan
    /// are both things a player does in Mission Control, and the card is the window onto it there.
    /// </remarks>
    public bool IsRelevant(HudContext context) =>
        context is HudContext.Orbit or HudContext.Transfer or HudContext.Rendezvous
            or HudContext.Docking or HudContext.Descent or HudContext.Interstellar;

    /// <summary>
    /// Opens the step list.
    /// </summary>
    public void ShowSteps()
    {
        _stepsOpen = true;
        _stepsAge = double.MaxValue;
        _sinceRefresh = double.MaxValue;   // recompose now, not at the next readout cadence
        SyncSteps();
    }

    /// <inheritdoc />
    public Control BuildContent()
    {
        _root = new VBoxContainer { Name = "Navigation", MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(3)));

        // HEAD -- what the vessel is going after, and its move, in the instrument's own rows.
        _head = new DeckRowWriter(new DeckReadoutGrid { MinValueWidth = 96f });
        _targetRow = _head.Add(Loc.T("Target"));
        _viaRow = _head.Add(Loc.T("Via"));
        _nextRow = _head.Add(Loc.T("Next move"));
        _root.AddChild(_head.Grid);

        // ACTIONS
        _keys = KeyRow();
        _keys.Alignment = BoxContainer.AlignmentMode.End;
        // Keys stretch to fill the row except on the desktop flight HUD.
        bool fillKeys = !AppTheme.UseDesktopFlightHud;
        _stepsKey = new DeckAnnunciator
        {
            Text = Loc.T("Steps"),
            SizeFlagsHorizontal = FillFlag(fillKeys),
        };
        // Toggling does not force a recompose. SyncSteps works from the last refreshed world.
        _stepsKey.Pressed += () =>
        {
            _stepsOpen = !_stepsOpen;
            _stepsAge = double.MaxValue;
            SyncSteps();
        };
        _keys.AddChild(_stepsKey);
        _manualKey = new DeckAnnunciator
        {
            Text = Loc.T("Manual"),
            Visible = false,
            SizeFlagsHorizontal = FillFlag(fillKeys),
        };
        _manualKey.Pressed += ToggleManual;
        _keys.AddChild(_manualKey);
        DeckAnnunciator cancelKey = new()
        {
            Text = Loc.T("Cancel"),
            SizeFlagsHorizontal = FillFlag(fillKeys),
        };
        cancelKey.Pressed += CancelNavigation;
        _keys.AddChild(cancelKey);
        _root.AddChild(_keys);

        _standardBox = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _standardBox.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(3)));
        _root.AddChild(_standardBox);

        _rowsRule = Rule();

        _primary = new DeckPrimaryReadout
        {
            Visible = false,
            CenterCaption = true,
            UppercaseCaption = false,
        };
        _standardBox.AddChild(AppTheme.UseDesktopFlightHud ? new DeckReadoutSlot(_primary) : _primary);

        // The maneuver point's time uses an ordinary row instead of a second persistent hero.
        _point = new DeckRowWriter(new DeckReadoutGrid());
        _pointRow = _point.Add(Loc.T("Maneuver point in"));
        _point.Hide(_pointRow);
        _standardBox.AddChild(_point.Grid);

        // A maneuver's orientation owns its second hero; keeping the tag and number together
        // prevents another unlabelled pair.
        _direction = new DeckPrimaryReadout
        {
            Visible = false,
            CenterCaption = true,
            UppercaseCaption = false,
            ValueToken = 18,
        };
        _standardBox.AddChild(AppTheme.UseDesktopFlightHud ? new DeckReadoutSlot(_direction) : _direction);

        // The exact distances, speeds and altitudes behind the hero and the HUD strip above.
        _rows = new NavCardRows(new DeckReadoutGrid(), compact: false,
            NavCardRows.HostRows.In | NavCardRows.HostRows.Direction | NavCardRows.HostRows.Via);
        _standardBox.AddChild(_rows.Grid);

        // Advisory only.
        (_suggestionBox, _suggestion) = DeckAdvice.Create(WrapWidth, "");
        _suggestionBox.Visible = false;
        _standardBox.AddChild(_suggestionBox);

        _assistRule = Rule();
        _assistRows = new DeckRowWriter(new DeckReadoutGrid());
        _assistStateRow = _assistRows.Add(Loc.T("Gravity assist"));
        _assistViaRow = _assistRows.Add(Loc.T("Via"));
        _assistSavesRow = _assistRows.Add(Loc.T("Saves"));
        _standardBox.AddChild(_assistRows.Grid);

        // Confirmation is an ordinary choice, not a second route: nothing changes until
        // Use replaces the pending target and its computed route.
        _assistKeys = KeyRow();
        _useKey = Key(_assistKeys, Loc.T("Use assist"), UseAssist);
        _ignoreKey = Key(_assistKeys, Loc.T("Ignore"), IgnoreAssist);
        _cancelKey = Key(_assistKeys, Loc.T("Stop check"), CancelAssist);
        _standardBox.AddChild(_assistKeys);

        // The maneuver sheet, opened from the Steps annunciator.
        _steps = new VBoxContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        _steps.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
        _goal = new DeckParagraph { WrapWidth = WrapWidth, FontToken = 12 };
        _goal.Color = AppTheme.Deck.Ink;
        _steps.AddChild(_goal);
        for (int i = 0; i < StepPool; i++)
        {
            _stepLines[i] = new DeckParagraph { WrapWidth = WrapWidth, Visible = false };
            _steps.AddChild(_stepLines[i]);
        }
        _route = new DeckParagraph { WrapWidth = WrapWidth, Visible = false };
        _route.Color = AppTheme.Deck.Unit;
        _steps.AddChild(_route);
        _standardBox.AddChild(_steps);

        return _root;
    }

    /// <summary>
    /// Rules are appended to _standardBox at call time, so call order decides their place. The box
    /// must already exist.
    /// </summary>
    DeckRule Rule()
    {
        DeckRule rule = new() { Vertical = false };
        _standardBox.AddChild(rule);
        return rule;
    }

    static Control.SizeFlags FillFlag(bool fill) =>
        fill ? Control.SizeFlags.Fill | Control.SizeFlags.Expand : Control.SizeFlags.Fill;

    static HBoxContainer KeyRow()
    {
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
        return row;
    }

    static DeckKey Key(HBoxContainer row, string text, Action action)
    {
        var key = new DeckKey { Text = text, SizeFlagsHorizontal = Control.SizeFlags.Fill | Control.SizeFlags.Expand };
        key.Pressed += action;
        row.AddChild(key);
        return key;
    }

    /// <summary>
    /// Skips redundant assignments, since most refreshes leave visibility unchanged.
    /// </summary>
    static void SetVisible(CanvasItem item, bool visible)
    {
        if (item.Visible != visible)
        {
            item.Visible = visible;
        }
    }

    // ---------------------------------------------------------------- refresh

    /// <inheritdoc />
    public void Refresh(HudFrame frame)
    {
        // All clocks advance even on throttled frames, so each cadence counts real time, not
        // refreshes.
        _sinceRefresh += frame.RealDelta;
        _cardAge += frame.RealDelta;
        _stepsAge += frame.RealDelta;
        _assistElapsed += frame.RealDelta;
        // Skipped frames still update Δv. A vessel switch forces a full pass because every cached
        // value belongs to the old vessel.
        if (_sinceRefresh < RefreshSeconds && !frame.VesselChanged)
        {
            RefreshLiveDeltaV(frame);
            return;
        }
        _sinceRefresh = 0.0;

        WorldState world = frame.World;
        _world = world;
        Vessel vessel = frame.Vessel;
        ManeuverNode node = ManualManeuverNode.Active(vessel);

        // A lander gets no card, and nor does anything without a target or a burn to fly.
        if (
#if GARLEZA_OTHER_VERSION
            vessel.Kind == VesselKind.Lander ||
#endif
            (!NavCardComposer.HasTarget(world) && node == null))
        {
            _card = null;
            _hasContent = false;
            _miniSummary = "";
            ClearStrip();
            return;
        }

        ManualNavigationControls manual = _services.ManualNavigation;
        bool hasTarget = NavCardComposer.HasTarget(world);
        SyncManualKey(world, manual, hasTarget);
        // Manual Transfer replaces the standard body. It returns before ShowStandard, so only one
        // face is visible.
        if (manual != null && hasTarget && manual.ShowsFor(world))
        {
            RefreshManual(world, vessel, manual);
            return;
        }
        ShowStandard();

        // Any change of target body, vessel, node, Lagrange point or star recomposes at once,
        // without waiting for CardSeconds. The star is matched by reference only.
        bool cardStale = _card == null
            || world.NavTargetBodyId != _cardBody
            || world.NavTargetVesselId != _cardVessel
            || !string.Equals(node?.Id, _cardNode, StringComparison.Ordinal)
            || !Equals(world.Navigation.LagrangeTarget, _cardPoint)
            || !ReferenceEquals(world.StellarTarget, _cardStar);
        // Without an identity change, the composed card is still redone every CardSeconds to pick
        // up slower drift.
        if (cardStale || frame.VesselChanged || _cardAge >= CardSeconds)
        {
            _cardAge = 0.0;
            _cardBody = world.NavTargetBodyId;
            _cardVessel = world.NavTargetVesselId;
            _cardNode = node?.Id;
            _cardPoint = world.Navigation.LagrangeTarget;
            _cardStar = world.StellarTarget;
            _card = NavCardComposer.Compose(world, _entryCache);
        }

        NavCard card = _card;
        _hasContent = card != null;
        // The composer may still return null with a target present, and then the card reports no
        // content.
        if (card == null)
        {
            return;
        }

        if (card.ShowsTarget)
        {
            _head.Text(_targetRow, NavCardRows.TargetName(world, vessel), NavCardRows.TargetColor(world, vessel));
        }
        else
        {
            _head.Hide(_targetRow);   // a node the player is flying by hand
        }
        _head.Text(_nextRow, card.Title, NavCardRows.NextMoveColor);

        // Order matters: Write fills the Via text, Direction, InSeconds, DeltaV and Distance. The
        // Via row and WritePrimary both read these afterwards.
        bool hasDetailRows = _rows.Write(world, vessel, card);
        // The desktop HUD always keeps the rule. Elsewhere it shows only above real rows.
        SetVisible(_rowsRule, AppTheme.UseDesktopFlightHud || hasDetailRows);
        _head.Text(_viaRow, _rows.Via, _rows.ViaColor);

        // Must run before ComposeStrip. The strip reads the _primary* and _stripDeltaV fields this
        // call sets.
        double inSeconds = WritePrimary(world, vessel, node, card);
        if (_rows.Direction is { } direction)
        {
            _direction.Set(Loc.T("Direction"), _rows.DirectionText, "", DeckSasGlyph.ColorOf(direction));
        }
        // Shown only while the rows carry a direction.
        SetVisible(_direction, _rows.Direction != null);

        _suggestion.SetText(card.Suggestion);
        _suggestion.Color = NavCardRows.SuggestionColor(card.SuggestionTone);
        SetVisible(_suggestionBox, card.Suggestion.Length > 0);

        SyncAssist(world);

        // The sheet needs a target. A hand-flown node alone hides the key row.
        _stepsAvailable = NavCardComposer.HasTarget(world);
        SyncSteps();
        WriteMiniSummary(card, inSeconds);
        ComposeStrip(card);
    }

    /// <summary>
    /// Between cached card recalculations only the live vector magnitude moves: refresh Δv
    /// without rebuilding the target, event and transfer-chain identity.
    /// </summary>
    void RefreshLiveDeltaV(HudFrame frame)
    {
        NavCard card = _card;
        if (card == null || !card.ShowsTarget)
        {
            return;
        }
        WorldState world = frame.World;
        // A target switch skips the update. The next full refresh sees the stale identity and
        // recomposes the card.
        if (world.NavTargetBodyId != _cardBody || world.NavTargetVesselId != _cardVessel)
        {
            return;
        }
        double deltaV = NavCardComposer.LiveDeltaV(world, card);
        // Also skips when the value is unchanged, so a still Δv causes no rewrite of the primary,
        // the mini summary or the strip.
        if (!double.IsFinite(deltaV) || deltaV.Equals(_rows.DeltaV))
        {
            return;
        }
        _rows.UpdateDeltaV(deltaV);
        // A null node is passed here. This path only runs for cards that show a target, and the
        // node-remaining override applies only when they do not.
        double inSeconds = WritePrimary(world, frame.Vessel, null, card);
        WriteMiniSummary(card, inSeconds);
        ComposeStrip(card);
    }

    // -------------------------------------------------------- state machine

    /// <summary>
    /// Picks the one primary readout -- never two. Returns the seconds until the burn starts
    /// (NaN when none is modelled) so the mini summary shows the very number the panel shows.
    /// </summary>
    double WritePrimary(WorldState world, Vessel vessel, ManeuverNode node, NavCard card)
    {
        double inSeconds = _rows.InSeconds;
        double deltaV = _rows.DeltaV;
        double predictedDistance = _rows.Distance;

        // A coast phase earns a point time only when no countdown exists. Every other phase needs
        // either a countdown or a hold direction. All of them need a finite Δv.
        bool hasPointTime = double.IsFinite(deltaV) &&
            (NavCardComposer.IsCoast(card.Phase)
                ? !double.IsFinite(inSeconds)
                : double.IsFinite(inSeconds) || _rows.Direction != null);
        bool vessel_on = vessel.State.EngineOn && vessel.State.Throttle > 0.0;

        // Count down to the time at which half the burn is spent ahead of the point.
        double burnDuration = hasPointTime
            ? HudEventTimeline.BurnSeconds(vessel, Math.Abs(deltaV))
            : double.NaN;
        // Half the burn leads the point only when that half is at least BurnLeadMinSeconds.
        // Example: a 40 s burn gives a 20 s lead, so a point 100 s away reads "Start burn in 80
        // s". A 4 s burn's 2 s half is dropped, and burnIn equals inSeconds.
        double midBurnThreshold = double.IsFinite(burnDuration) && 0.5 * burnDuration >= BurnLeadMinSeconds
            ? 0.5 * burnDuration
            : 0.0;
        double burnIn = hasPointTime && double.IsFinite(inSeconds) &&
                        double.IsFinite(burnDuration)
            ? inSeconds - midBurnThreshold
            : double.NaN;

        // The magnitude still needed; retained below for the compact strip.
        double deltaVMagnitude = hasPointTime ? Math.Abs(deltaV) : double.NaN;
        Vec2D remainingVector = default;
        double remainingDeltaV = 0.0;
        if (!card.ShowsTarget && node != null &&
            BurnExecution.TryNodeRemaining(world, vessel, node, out remainingVector, out remainingDeltaV))
        {
            // A node-remaining figure that has gone negative is clamped to zero.
            deltaVMagnitude = Math.Max(0.0, remainingDeltaV);
        }
        _stripDeltaV = deltaVMagnitude;

        // The row is hidden while the engine is idle and the burn is still ahead. The exception is
        // a long lead (at least 30 s) whose start is within 60 s. Example: with a 20 s lead the
        // row stays hidden until the burn starts. A NaN burnIn fails "> 0", so the row shows.
        bool showPointRow = !(!vessel_on && burnIn > 0.0) ||
            (midBurnThreshold >= ManeuverRowMinLeadSeconds && burnIn <= ManeuverRowNearSeconds);
        _point.Countdown(_pointRow,
            hasPointTime && showPointRow ? inSeconds : double.NaN, AppTheme.Deck.Ink);

        // The engine is lit with no countdown left, so Δv is the one thing the primary can show.
        if (hasPointTime && vessel_on && double.IsFinite(deltaVMagnitude) &&
            !double.IsFinite(inSeconds))
        {
            // No current countdown remains, so show the delta-v rather than inventing an
            // ignition time.
            _rows.Hide(NavCardRowKind.In);
            // Keyed in tenths, so the text is rebuilt only when the rounded value moves. The
            // signed deltaV is shown, not the clamped remaining magnitude.
            Primary(3, (long)Math.Round(deltaV * 10.0), "Δv",
                    deltaV, Kind.Speed, AppTheme.Deck.Green);
        }
        else if (hasPointTime && vessel_on && double.IsFinite(deltaVMagnitude))
        {
            // The remaining time at THIS throttle, since throttling down spreads the same
            // delta-v over longer.
            double remainingBurn = HudEventTimeline.BurnSeconds(vessel, deltaVMagnitude)
                                   / Math.Max(vessel.State.Throttle, MinThrottleForBurnTime);
            Primary(1, MissionClock.CountdownKey(remainingBurn), Loc.T("Burning"),
                    remainingBurn, Kind.Duration, AppTheme.Deck.Green);
        }
        else if (hasPointTime && double.IsFinite(burnIn))
        {
            if (burnIn > 0.0)
            {
                Primary(2, MissionClock.CountdownKey(burnIn), Loc.T("Start burn in"),
                        burnIn, Kind.Duration, AppTheme.Deck.Magenta);
            }
            else
            {
                // A start that is due or passed shows a fixed "Now" under state 4 with key 0, so
                // it is built once.
                Primary(4, 0L, Loc.T("Start burn in"), 0.0, Kind.Now, AppTheme.Deck.Magenta);
            }
        }
        else if (hasPointTime)
        {
            _rows.Hide(NavCardRowKind.In);
            Primary(5, (long)Math.Round(deltaV * 10.0), "Δv",
                    deltaV, Kind.Speed, AppTheme.Deck.Magenta);
        }
        else if (double.IsFinite(inSeconds))
        {
            // Doubling the key leaves room for a sign bit, so "Event in" and "Event passed" at the
            // same magnitude never share a token. Example: key 40 gives 80 when ahead and 81 when
            // passed.
            Primary(6, MissionClock.CountdownKey(Math.Abs(inSeconds)) * 2L + (inSeconds < 0.0 ? 1 : 0),
                    inSeconds >= 0.0 ? Loc.T("Event in") : Loc.T("Event passed"),
                    Math.Abs(inSeconds), Kind.Duration, AppTheme.Deck.Ink);
        }
        else if (double.IsFinite(predictedDistance))
        {
            // There is no clock to show, only the distance.
            _rows.Hide(NavCardRowKind.Distance);
            Primary(7, (long)Math.Round(predictedDistance), Loc.T("Distance"),
                    predictedDistance, Kind.Length, AppTheme.Deck.Ink);
        }
        else if (_rows.HasVelocity)
        {
            // The vessel's speed is the one thing this instrument has left to offer.
            _rows.Hide(NavCardRowKind.Velocity);
            Vec2D vel = world.NavigationVelocity(vessel);
            double speed = vel.Length;
            Primary(8, (long)Math.Round(speed * 10.0), Loc.T("Speed"),
                    speed, Kind.Speed, AppTheme.Deck.Ink);
        }
        else
        {
            // MinValue cannot equal any real token, so the next Primary call always rewrites.
            // State 0 also tells ComposeStrip to drop the clock.
            _primaryKey = long.MinValue;   // contradictory inputs: say nothing, rather than nonsense
            _primaryState = 0;
            SetVisible(_primary, false);
        }
        // NaN when no burn start is modelled. Negative or zero means the start is due or passed.
        return burnIn;
    }

    void Primary(int state, long key, string caption, double value, Kind kind, Color color)
    {
        SetVisible(_primary, true);
        // Example: key 1234 in state 2 gives 1234 × 16 + 2 = 19746. A negative key still differs
        // by its low four bits, so any state from 0 to 15 stays distinct. An unchanged token skips
        // the rebuild, and that keeps _primaryDigits the same string instance that ComposeStrip
        // compares by reference.
        long token = key * 16 + state;   // state fits in four bits; tokens never collide
        if (token == _primaryKey)
        {
            return;
        }
        _primaryKey = token;
        string text = kind switch
        {
            Kind.Duration => MissionClock.FormatCountdown(value),
            Kind.Speed => TelemetryText.Speed(value),
            Kind.Now => Loc.T("Now"),
            _ => TelemetryText.Length(value),
        };
        DeckReadoutText.SplitUnit(text, out string valueText, out string unit);
        _primary.Set(caption, valueText, unit, color);
        _primaryState = state;
        _primaryCaption = StripCaption(state, kind);
        _primaryDigits = kind == Kind.Now ? Loc.T("now") : valueText;
        _primaryUnit = unit;
        _primaryColor = color;
    }

    /// <summary>
    /// The strip's preposition for a primary state, so the strip reads as one line with the
    /// panel rather than a new vocabulary.
    /// </summary>
    static string StripCaption(int state, Kind kind) => state switch
    {
        1 => Loc.T("burning"),
        2 => Loc.T("in"),
        4 => Loc.T("burn"),       // "Now" reads as "burn now"
        6 => Loc.T("in"),         // "Event in" / "Event passed"
        _ when kind == Kind.Now => Loc.T("burn"),
        3 or 5 => "Δv",
        _ => "",
    };

    void ClearStrip()
    {
        _stripLead = null;
        _stripManual = null;
        _stripState = -1;
        // The revision moves only when parts were actually removed, so repeated empty frames do
        // not look like changes.
        if (_strip.Count == 0)
        {
            return;
        }
        _strip.Clear();
        StripRevision++;
    }

    // ------------------------------------------------------------- HUD strip

    /// <summary>
    /// Assembles the strip from the values the card just showed, in the card's own order:
    /// the hull row's direction first, the one clock second, then -- only where the primary
    /// is not already a Δv -- the chained Δv.
    /// </summary>
    void ComposeStrip(NavCard card)
    {
        string lead = _rows.Direction.HasValue
            ? _rows.DirectionText : card.Title;
        Color leadColor = _rows.Direction is SasHoldMode holdMode
            ? DeckSasGlyph.ColorOf(holdMode) : NavCardRows.NextMoveColor;

        bool hasPrimary = _primaryState != 0 && _primaryDigits.Length > 0;
        int state = hasPrimary ? _primaryState : 0;

        // The chained Δv is added only when the primary is not itself Δv (states 3 and 5), so the
        // value never appears twice.
        bool maneuverBud = hasPrimary && _primaryState is not (3 or 5)
            && double.IsFinite(_stripDeltaV);
        // Rounded to whole units, so the strip rebuilds only when the displayed Δv would change.
        // MinValue marks "no chained Δv".
        long deltaVKey = maneuverBud ? (long)Math.Round(_stripDeltaV) : long.MinValue;

        // Strings are compared by reference. _primaryDigits is replaced only when the primary
        // token changes, so a new instance means a new value. An equal but new string only costs
        // one rebuild. A non-null _stripManual means the manual face wrote the strip last, so a
        // full rebuild is forced.
        if (_stripManual == null && ReferenceEquals(lead, _stripLead) && leadColor == _stripLeadColor &&
            state == _stripState && ReferenceEquals(_primaryDigits, _stripDigits) && _primaryColor == _stripColor &&
            deltaVKey == _stripDeltaVKey)
        {
            return;   // nothing the strip shows has changed
        }
        _stripManual = null;
        _stripLead = lead;
        _stripLeadColor = leadColor;
        _stripState = state;
        _stripDigits = _primaryDigits;
        _stripColor = _primaryColor;
        _stripDeltaVKey = deltaVKey;

        _strip.Clear();
        _strip.Add(new NavStripPart(lead, leadColor, Caption: false, GroupStart: true));
        if (hasPrimary)
        {
            bool gap = true;
            if (_primaryCaption.Length > 0)
            {
                _strip.Add(new NavStripPart(_primaryCaption, AppTheme.Deck.Label, Caption: true, GroupStart: true));
                gap = false;
            }
            _strip.Add(new NavStripPart(_primaryDigits, _primaryColor, Caption: false, GroupStart: gap));
            if (_primaryUnit.Length > 0)
            {
                _strip.Add(new NavStripPart(_primaryUnit, AppTheme.Deck.Unit, Caption: true, GroupStart: false));
            }
        }
        if (maneuverBud)
        {
            // The chained Δv, the value the Δv row already shows.
            DeckReadoutText.SplitUnit(TelemetryText.Speed(_stripDeltaV), out string value, out string unit);
            _strip.Add(new NavStripPart("Δv", AppTheme.Deck.Label, Caption: true, GroupStart: true));
            _strip.Add(new NavStripPart(value, AppTheme.Deck.Ink, Caption: false, GroupStart: false));
            if (unit.Length > 0)
            {
                _strip.Add(new NavStripPart(unit, AppTheme.Deck.Unit, Caption: true, GroupStart: false));
            }
        }
        StripRevision++;
    }

    void WriteMiniSummary(NavCard card, double startIn)
    {
        // Only a burn still ahead gets a countdown. NaN, zero or a passed start falls back to the
        // card title.
        bool burnContext = double.IsFinite(startIn) && startIn > 0.0;
        long key = burnContext ? MissionClock.CountdownKey(startIn) : long.MinValue;
        // The title is compared by reference. The countdown key changes only when the displayed
        // countdown would.
        if (key == _miniKey && ReferenceEquals(_miniTitle, card.Title))
        {
            return;
        }
        _miniKey = key;
        _miniTitle = card.Title;
        _miniSummary = burnContext
            ? Loc.F("Burn in {0}", MissionClock.FormatCountdown(startIn))
            : card.Title;
    }

    void SyncManualKey(WorldState world, ManualNavigationControls manual, bool hasTarget)
    {
        SetVisible(_manualKey,
            manual != null && hasTarget && ManualNavigationSession.Offered(world));
        if (manual != null)
        {
            _manualKey.State = manual.Session.Enabled
                ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off;
        }
    }

    void ToggleManual()
    {
        ManualNavigationControls manual = _services.ManualNavigation;
        if (manual == null)
        {
            return;
        }
        UiAudio.Instance?.PlayClick();
        manual.Toggle();
        // Forces a full refresh on the next frame, so the face switch shows without waiting for
        // the cadence.
        _sinceRefresh = double.MaxValue;
    }

    void RefreshManual(WorldState world, Vessel vessel, ManualNavigationControls manual)
    {
        _hasContent = true;
        _card = null;
        _head.Text(_targetRow, NavCardRows.TargetName(world, vessel),
            NavCardRows.TargetColor(world, vessel));
        if (manual.Session.ViaBodyId is string bodyId)
        {
            CelestialBody body = world.SolarSystem.TryById(bodyId);
            _head.Text(_viaRow, Loc.T(body?.DisplayName ?? bodyId), NavCardRows.BodyColor(world, bodyId));
        }
        else
        {
            _head.Hide(_viaRow);
        }
        SetVisible(_keys, true);
        SetVisible(_stepsKey, false);
        SetVisible(_standardBox, false);
        // The face is built once and reused. Its callbacks are bound to the controls object
        // present at that first build.
        if (_manualFace == null)
        {
            _manualFace = new ManualNavFace(controls: true, WrapWidth, 96f)
            {
                ModeChosen = mode => manual.SetMode(mode),
                HeightStepped = steps =>
                {
                    // _world is read at call time, not captured, so the latest refreshed world is
                    // used. Before the first refresh the input is dropped.
                    if (_world != null) manual.StepAltitude(_world, steps);
                },
                HeightTyped = km =>
                {
                    if (_world != null) manual.SetAltitude(_world, km * 1000.0);
                },
                TurnsStepped = manual.StepTurns,
                TurnsTyped = manual.SetTurns,
                NodeStepped = manual.StepNode,
                TransferToggled = manual.ToggleTransfer,
                TipsToggled = manual.ToggleTips,
                ResetChosen = manual.ResetSettings,
            };
            _manualRoot = _manualFace.Build();
            _root.AddChild(_manualRoot);
        }
        SetVisible(_manualRoot, true);
        // A new target resets the face's own state. The same target keeps what the player entered.
        if (world.NavTargetBodyId != _manualBody || world.NavTargetVesselId != _manualVessel)
        {
            _manualBody = world.NavTargetBodyId;
            _manualVessel = world.NavTargetVesselId;
            _manualFace.Reset();
        }
        _manualFace.Refresh(world, vessel, manual);
        // The mission step, in the same place every flight step reads from.
        if (_manualFace.Headline.Length > 0)
        {
            _head.Text(_nextRow, _manualFace.Headline, _manualFace.HeadlineColor);
        }
        else
        {
            _head.Hide(_nextRow);
        }
        _miniSummary = _manualFace.MiniSummary;
        // Rebuilt only when the face hands back a different string instance. _stripLead is cleared
        // so the next standard ComposeStrip rebuilds.
        if (!ReferenceEquals(_stripManual, _miniSummary))
        {
            _stripManual = _miniSummary;
            _stripLead = null;
            _strip.Clear();
            if (_miniSummary.Length > 0)
            {
                _strip.Add(new NavStripPart(_miniSummary, AppTheme.Deck.Ink, Caption: false, GroupStart: true));
            }
            StripRevision++;
        }
    }

    void ShowStandard()
    {
        SetVisible(_standardBox, true);
        SetVisible(_stepsKey, true);
        if (_manualRoot != null)
        {
            SetVisible(_manualRoot, false);
        }
    }

    void CancelNavigation()
    {
        UiAudio.Instance?.PlayClick();
        _services.ClearNavTarget?.Invoke();
        // The target is gone, so the next frame should drop the card at once, not after the
        // throttle.
        _sinceRefresh = double.MaxValue;
    }

    void SyncAssist(WorldState world)
    {
        GravityAssistProposal proposal = world.GravityAssistProposal;
        GravityAssistSearchStatus status = world.GravityAssistSearchStatus;
        // A new status or a new search generation restarts the hold timer, so each result line
        // gets its full three seconds.
        if (_assistStatus != status || _assistGeneration != world.GravityAssistSearchGeneration)
        {
            _assistStatus = status;
            _assistGeneration = world.GravityAssistSearchGeneration;
            _assistElapsed = 0.0;
        }
        // Assists are offered only for a body target, and only while no assist stage is already
        // being flown.
        bool outbound = world.NavTargetBodyId != null && world.GravityAssistStage == null;
        bool terminal = status is GravityAssistSearchStatus.NoAdvantage
            or GravityAssistSearchStatus.Unfinished;
        // A ready proposal counts only if it was made for this vessel and this target. Otherwise
        // it is left over and is hidden.
        bool proposalCurrent = status == GravityAssistSearchStatus.Available &&
            proposal != null &&
            proposal.ActiveVesselId == world.ActiveVessel.Id &&
            proposal.FinalBodyId == world.NavTargetBodyId;
        bool searchPending = status == GravityAssistSearchStatus.Searching;
        // "Checking" is real work and stays; a result line holds one beat, then goes.
        bool resultHeld = terminal && _assistElapsed <= AssistVerdictHoldSeconds;
        bool visible = outbound && (proposalCurrent || searchPending || resultHeld);
        SetVisible(_assistRule, visible);
        SetVisible(_assistRows.Grid, visible);
        // A held result line gets no keys. Nothing remains to choose or stop.
        SetVisible(_assistKeys, visible && (proposalCurrent || searchPending));
        if (!visible)
        {
            return;
        }

        if (terminal)
        {
            _assistRows.Text(_assistStateRow,
                status == GravityAssistSearchStatus.Unfinished ? Loc.T("Could not finish") : Loc.T("None better"),
                AppTheme.Deck.Label);
        }
        else
        {
            _assistRows.Text(_assistStateRow,
                searchPending ? Loc.T("Checking") : Loc.T("Ready"),
                searchPending ? AppTheme.Deck.Label : AppTheme.Deck.Ink);
        }
        if (proposalCurrent)
        {
            CelestialBody via = world.SolarSystem.TryById(proposal.AssistBodyId);
            _assistRows.Text(_assistViaRow,
                via != null ? Loc.T(via.DisplayName) : proposal.AssistBodyId,
                NavCardRows.BodyColor(world, proposal.AssistBodyId));
            _assistRows.Speed(_assistSavesRow, proposal.DeltaVSaving, AppTheme.Deck.Green);
        }
        else
        {
            _assistRows.Hide(_assistViaRow);
            _assistRows.Hide(_assistSavesRow);
        }
        SetVisible(_useKey, proposalCurrent);
        SetVisible(_ignoreKey, proposalCurrent);
        SetVisible(_cancelKey, searchPending);
    }

    void UseAssist()
    {
        // A refused selection changes nothing, and so it plays no click.
        if (_world == null || !_world.SelectGravityAssist())
        {
            return;
        }
        UiAudio.Instance?.PlayClick();
        _sinceRefresh = double.MaxValue;
    }

    void IgnoreAssist()
    {
        if (_world == null)
        {
            return;
        }
        UiAudio.Instance?.PlayClick();
        _world.DismissGravityAssistProposal();
        _sinceRefresh = double.MaxValue;
    }

    void CancelAssist()
    {
        if (_world == null || !_world.CancelGravityAssistSearch())
        {
            return;
        }
        UiAudio.Instance?.PlayClick();
        _sinceRefresh = double.MaxValue;
    }

    void SyncSteps()
    {
        // ShowSteps can arrive before BuildContent. Only the flag is kept until the controls
        // exist.
        if (_keys == null) return;
        SetVisible(_keys, _stepsAvailable);
        // With no world seen yet there is nothing to guide, so the sheet stays shut even when
        // requested.
        bool open = _stepsOpen && _stepsAvailable && _world != null;
        _stepsKey.State = open ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off;
        SetVisible(_steps, open);
        // The lamp and visibility update at once. The guidance text is redone at most every
        // StepsSeconds while open.
        if (!open || _stepsAge < StepsSeconds) return;
        _stepsAge = 0.0;

        ManeuverGuidance guide = ManeuverGuide.Of(_world);
        _goal.SetText(guide.Goal);
        SetVisible(_goal, guide.Goal.Length > 0);
        // Single-action phases show plain lines without numbers.
        bool numbered = guide.NextMove is not
            (ManeuverPhase.Ignite or ManeuverPhase.CutEngineAfterDirectionMatch
            or ManeuverPhase.CutEngineForDirectionEscape
            or ManeuverPhase.EnableAutopilot or ManeuverPhase.ReorientRetrograde
            or ManeuverPhase.Arrived);
        // Context lines are not steps and never count, however many there are.
        int number = 1;
        // Only the first StepPool lines can show. Any guidance line beyond eight is not displayed.
        for (int i = 0; i < _stepLines.Length; i++)
        {
            DeckParagraph label = _stepLines[i];
            if (i >= guide.Lines.Count)
            {
                SetVisible(label, false);
                continue;
            }
            // The first ContextLineCount lines are context. They are amber and take no number, so
            // steps always start at 1.
            bool isContext = i < guide.ContextLineCount;
            label.SetText((numbered && !isContext ? $"{number++}  " : "") + guide.Lines[i]);
            label.Color = isContext ? AppTheme.Deck.Amber : AppTheme.Deck.Ink;
            SetVisible(label, true);
        }

        // The derived route reads as the guidance's consequence, separated from the goal.
        _route.SetText(guide.RouteLine ?? "");
        SetVisible(_route, guide.RouteLine != null);
    }
}
