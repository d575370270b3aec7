using System;
using Godot;
using GarleZa.Core.Hud;
using GarleZa.Core.Maths;
using GarleZa.Core.Navigation.Manual;
using GarleZa.Core.Sim;
using GarleZa.Engine.Audio;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>
/// The manual-planning face of the navigation cards: the chosen transfer shown as budgeted figures with
/// a short line of advice - or, once aimed, the final-approach readout. Builds one of two shapes:
/// <i>full</i> carries the Rendezvous / Fly-by keys at the top, the settings rows (arrival height,
/// approach turns, crossing) and the Transfer / Tips / Reset keys under the figures; the compact form
/// has no settings and adds the Via, Burn now and Distance rows to the figures.
/// </summary>
public sealed class ManualNavFace
{
    private readonly bool _controls;
    private readonly float _wrapWidth;
    private readonly float _minValueWidth;
    private VBoxContainer _root = null!;
    private DeckPrimaryReadout _primary = null!;
    private DeckRowWriter _rows = null!;
    /// <summary>
    /// -1 means the row does not exist in this form. AddRows sets the indices, so every use of the
    /// Via, Burn now and Distance rows checks for &gt;= 0 first.
    /// </summary>
    private int _viaRow = -1;
    private int _burnRow = -1;
    private int _aimRow = -1;
    private int _arrivalBurnRow = -1;
    private int _totalRow = -1;
    private int _efficiencyRow = -1;
    private int _distanceRow = -1;
    private int _arrivalRow = -1;
    private int _matchRow = -1;
    private int _closestInRow = -1;
    private DeckParagraph _note = null!;
    private HBoxContainer _modeKeys = null!;
    private DeckAnnunciator _rendezvousKey = null!;
    private DeckAnnunciator _flybyKey = null!;
    private HBoxContainer _heightLine = null!;
    private DeckValueStepper _height = null!;
    private HBoxContainer _turnsLine = null!;
    private DeckValueStepper _turns = null!;
    private HBoxContainer _crossingLine = null!;
    private DeckText _crossing = null!;
    private HBoxContainer _optionKeys = null!;
    private DeckAnnunciator _transferKey = null!;
    private DeckAnnunciator _tipsKey = null!;

    /// <summary>The figures-only form, without settings keys; fixed at construction.</summary>
    private bool Compact => !_controls;

    // The memo key for the primary readout: an unchanged key returns without rewriting it.
    private long _primaryKey = long.MinValue;
    public string MiniSummary { get; private set; } = "";
    public string Headline { get; private set; } = "";
    public Color HeadlineColor { get; private set; } = AppTheme.Deck.Ink;

    // The last values written to the settings rows: they are rewritten only when the session moves.
    private ApproachNode _shownNode = (ApproachNode)(-1);
    private int _shownTurns = -1;
    private long _miniKey = long.MinValue;
    private double _shownHeight = double.NaN;

    // The maneuver name on the headline, rebuilt only when one of the key's inputs changes.
    private string _maneuverName = "";
    private (ManualGeometry, ManualTransferMode, string, string, string) _maneuverKey;

    public ManualNavFace(bool controls, float wrapWidth, float minValueWidth)
    {
        _controls = controls;
        _wrapWidth = wrapWidth;
        _minValueWidth = minValueWidth;
    }

    // Raised by the face's own keys; the parent applies them to the session.
    public Action<ManualTransferMode>? ModeChosen { get; set; }
    public Action<int>? HeightStepped { get; set; }
    public Action<double>? HeightTyped { get; set; }
    public Action<int>? TurnsStepped { get; set; }
    public Action<int>? TurnsTyped { get; set; }
    public Action<int>? NodeStepped { get; set; }
    public Action? TransferToggled { get; set; }
    public Action? TipsToggled { get; set; }
    public Action? ResetChosen { get; set; }

    /// <summary>
    /// Must run before Refresh or Reset, which use the grid, rows and widgets created here. Top to
    /// bottom, the finished order is: rule, mode keys, primary readout, figure grid, setting lines,
    /// option keys, note.
    /// </summary>
    public Control Build()
    {
        _root = new VBoxContainer { Name = "ManualNavigation", MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(3)));
        _primary = new DeckPrimaryReadout { Visible = false, CenterCaption = true, UppercaseCaption = false };
        _root.AddChild(_primary);
        _rows = new DeckRowWriter(new DeckReadoutGrid { MinValueWidth = _minValueWidth });
        AddRows();
        _root.AddChild(_rows.Grid);
        if (_controls)
        {
            _height = new DeckValueStepper
            {
                FieldWidth = 84f,
                Stepped = steps => HeightStepped?.Invoke(steps),
                Committed = km => HeightTyped?.Invoke(km),
                MinusTooltip = Loc.T("Lower arrival height"),
                PlusTooltip = Loc.T("Higher arrival height"),
                FieldTooltip = Loc.T("Type the arrival height in kilometers, then press Enter")
            };
            // SettingLine appends to the root, so the setting lines land after the grid and before
            // the option keys and note.
            _heightLine = SettingLine(Loc.T("Arrival height"), _height);
            _turns = new DeckValueStepper
            {
                FieldWidth = 48f,
                WholeNumbers = true,
                Stepped = steps => TurnsStepped?.Invoke(steps),
                Committed = turns => TurnsTyped?.Invoke((int)Math.Min(turns, int.MaxValue)),
                MinusTooltip = Loc.T("Look fewer turns ahead: approaches come sooner, but a cheaper one may come later. At 0 the approach lines are hidden."),
                PlusTooltip = Loc.T("Look more turns ahead: a cheaper approach may come later, but you wait longer."),
                FieldTooltip = Loc.T("Type how many turns ahead the approach lines look, then press Enter")
            };
            _turnsLine = SettingLine(Loc.T("Approach turns"), _turns);
            _crossingLine = SettingLine(Loc.T("Crossing"), CrossingPicker());
            _crossingLine.TooltipText = Loc.T("Which crossing of the target's orbit the approach over several turns uses: either, the ascending one (you climb through its orbit there) or the descending one.");
            _crossingLine.MouseFilter = Control.MouseFilterEnum.Pass;

            // The mode keys and a rule above them go to the top of the face.
            _modeKeys = KeyRow();
            _rendezvousKey = new DeckAnnunciator { Text = Loc.T("Rendezvous"), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            _rendezvousKey.Pressed += () => Choose(ManualTransferMode.Rendezvous);
            _modeKeys.AddChild(_rendezvousKey);
            _flybyKey = new DeckAnnunciator { Text = Loc.T("Fly-by"), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            _flybyKey.Pressed += () => Choose(ManualTransferMode.Flyby);
            _modeKeys.AddChild(_flybyKey);
            _root.AddChild(_modeKeys);
            // Moving the keys to index 0 and then the rule to index 0 leaves the rule first and
            // the keys second, both above the primary readout.
            _root.MoveChild(_modeKeys, 0);
            var rule = new DeckRule { Vertical = false };
            _root.AddChild(rule);
            _root.MoveChild(rule, 0);

            _optionKeys = KeyRow();
            _transferKey = new DeckAnnunciator
            {
                Text = Loc.T("Transfer"),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                TooltipText = Loc.T("Show the burn-now transfer. Off leaves only the approach lines.")
            };
            _transferKey.Pressed += () => Press(TransferToggled);
            _optionKeys.AddChild(_transferKey);
            _tipsKey = new DeckAnnunciator
            {
                Text = Loc.T("Tips"),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                TooltipText = Loc.T("Show suggestions on what to do next under the figures.")
            };
            _tipsKey.Pressed += () => Press(TipsToggled);
            _optionKeys.AddChild(_tipsKey);
            Key(_optionKeys, Loc.T("Reset"), () => Press(ResetChosen),
                Loc.T("Back to the defaults: Rendezvous, transfer shown, 12 turns, either crossing, tips on."));
            _root.AddChild(_optionKeys);
        }
        _note = new DeckParagraph { WrapWidth = _wrapWidth, HorizontalAlignment = HorizontalAlignment.Center };
        _root.AddChild(_note);
        return _root;
    }

    /// <summary>Clears the figures for a new focus: a fresh grid (row order differs per request) and the
    /// memo keys cleared so the primary readout and the settings rows are written again.</summary>
    public void Reset()
    {
        _rows.Grid.Clear();
        // The writer starts over on the cleared grid, so AddRows hands out row indices from the
        // start again.
        _rows = new DeckRowWriter(_rows.Grid);
        AddRows();
        // These sentinels never equal a real value (NaN never compares equal), so the next Refresh
        // always rewrites the primary readout and the settings rows.
        _primaryKey = long.MinValue;
        _shownTurns = -1;
        _shownNode = (ApproachNode)(-1);
        _shownHeight = double.NaN;
    }

    /// <summary>The figure rows, in display order; the compact form adds Via, Burn now and Distance.</summary>
    private void AddRows()
    {
        if (Compact)
        {
            _viaRow = _rows.Add(Loc.T("Via"));
            _burnRow = _rows.Add(Loc.T("Burn now"));
        }
        // In the full form the grid order starts here. The rows stay hidden until Refresh fills
        // them.
        _aimRow = _rows.Add(Loc.T("Aim"));
        // This caption is a placeholder. Refresh relabels the row with ArrivalBurnLabel before
        // showing it.
        _arrivalBurnRow = _rows.Add(Loc.T("Match speed"));
        _totalRow = _rows.Add(Loc.T("Total"));
        _efficiencyRow = _rows.Add(Loc.T("Efficiency"));
        _arrivalRow = _rows.Add(Loc.T("Arrival in"));
        if (Compact) _distanceRow = _rows.Add(Loc.T("Distance"));
        _matchRow = _rows.Add(Loc.T("Match speed"));
        _closestInRow = _rows.Add(Loc.T("Closest in"));
    }

    /// <summary>Shows the chosen request for this frame: the settings rows and mode-key latches, then
    /// either the final-approach readout, the reason no transfer is shown, or the transfer's figures,
    /// advice and mini summary.</summary>
    public void Refresh(WorldState world, Vessel vessel, ManualNavigationControls manual)
    {
        ManualNavigationSession session = manual.Session;
        ManualTransfer? selected = session.Transfer;
        if (_viaRow >= 0)
        {
            // The body the transfer starts from, in that body's color.
            if (session.ViaBodyId is { } viaId) _rows.Text(_viaRow, Loc.T(world.SolarSystem.TryById(viaId)?.DisplayName ?? viaId),
                NavCardRows.BodyColor(world, viaId));
            else _rows.Hide(_viaRow);
        }
        // NoTarget does not count as blocked. The keys and settings stay shown, and the note comes
        // from the plan status rather than from Blocked.
        bool blocked = session.Block != ManualNavBlock.None && session.Block != ManualNavBlock.NoTarget;
        SyncModeKeys(session.Mode, shown: !blocked);
        SyncSettings(world, manual, shown: !blocked);
        if (!blocked && session.FinalApproach)
            RefreshFinal(world, vessel, manual);
        else
        {
            HideFinal();
            if (blocked || selected == null)
            {
                HideFigures();
                string text = blocked ? ManualNavText.Blocked(session.Block)
                    : session.Searching ? Loc.T("Working out the transfer.")
                    : ManualNavText.Unplanned(session.Status);
                Note(text, AppTheme.Deck.Label);
                // The negative keys -1 and -2 keep these states apart from each other and from the
                // burn keys, which come from the rounded burn.
                Mini(blocked ? -2 : -1,
                    blocked ? Loc.T("Not available") : Loc.T("No transfer now"));
                Headline = "";
                return;
            }
            bool onCourse = session.Locked;
            Headline = ManualNavText.Headline(selected, onCourse, ManeuverName(world, session, selected));
            HeadlineColor = onCourse ? AppTheme.Deck.Green : NavCardRows.NextMoveColor;
            double toArrival = selected.ArrivalTime - world.SimTime;
            // An infinite arrival time gives an infinite difference. It is folded to NaN, so the
            // countdown row gets one kind of non-finite value.
            double arrivalT = double.IsFinite(toArrival) ? toArrival : double.NaN;
            if (Compact)
            {
                // Compact form: the burn and the arrival countdown as rows.
                if (onCourse) _rows.Hide(_burnRow);
                else _rows.Speed(_burnRow, selected.StartDeltaV, AppTheme.Deck.Magenta);
                _rows.Countdown(_arrivalRow, arrivalT, onCourse ? AppTheme.Deck.Green : AppTheme.Deck.Ink);
            }
            else if (onCourse)
            {
                // On course the departure has passed: the one thing left is WHEN it meets the target.
                Primary(1, MissionClock.CountdownKey(toArrival), Loc.T("Arrival in"), MissionClock.FormatCountdown(toArrival), AppTheme.Deck.Green);
                _rows.Hide(_arrivalRow);
            }
            else
            {
                // Keyed on the burn in tenths, so 12.34 and 12.31 both give 123 and the readout is
                // not rewritten. State 2 keeps this key apart from the other primary readouts.
                Primary(2, (long)Math.Round(selected.StartDeltaV * 10), Loc.T("Burn now"), TelemetryText.Speed(selected.StartDeltaV), AppTheme.Deck.Magenta);
                _rows.Countdown(_arrivalRow, arrivalT, AppTheme.Deck.Ink);
            }
            // The aim line needs an exact transfer whose departure burn is still to come.
            string aim = selected.Exact && !onCourse ? ManualNavText.Aim(selected.BurnDeltaV, vessel.State.Position, vessel.State.Velocity) : "";
            if (aim.Length > 0) _rows.Text(_aimRow, aim, AppTheme.Deck.Magenta);
            else _rows.Hide(_aimRow);
            // Full card only: a rendezvous with an arrival burn shows that burn and the total.
            if (!Compact && session.Mode == ManualTransferMode.Rendezvous && selected.EndDeltaV > 0)
            {
                // The label depends on whether a target altitude is set (finite).
                _rows.Label(_arrivalBurnRow, ManualNavText.ArrivalBurnLabel(selected, double.IsFinite(session.TargetAltitude)));
                _rows.Speed(_arrivalBurnRow, selected.EndDeltaV, AppTheme.Deck.Ink);
                _rows.Speed(_totalRow, selected.TotalDeltaV, AppTheme.Deck.Ink);
            }
            else { _rows.Hide(_arrivalBurnRow); _rows.Hide(_totalRow); }
            if (onCourse) _rows.Hide(_efficiencyRow);
            else _rows.Fixed(_efficiencyRow, selected.Efficiency * 100, 0, "%", ManualNavColors.Efficiency(selected.Efficiency));
            // The advice shows only with tips on; the compact form leaves it out for an exact transfer.
            Note(!manual.ShowTips || (Compact && selected.Exact)
                ? "" : ManualNavText.Advice(selected, onCourse),
                AppTheme.Deck.Label);
            if (onCourse) Mini(-3, Loc.T("On course"));
            else
            {
                // Same tenths key as the primary readout. The mini summary changes only when the
                // displayed burn would.
                long burnKey = (long)Math.Round(selected.StartDeltaV * 10);
                if (burnKey != _miniKey) Mini(burnKey, Loc.F("Burn now {0}", TelemetryText.Speed(selected.StartDeltaV)));
            }
        }
    }

    /// <summary>The final-approach face: a verdict headline, the distance or the closest approach, the
    /// match speed at hand and the time to the closest approach.</summary>
    private void RefreshFinal(WorldState world, Vessel vessel, ManualNavigationControls manual)
    {
        ManualNavigationSession session = manual.Session;
        ManualFinalKind kind = manual.FinalKind(world);
        Color color = kind switch
        {
            ManualFinalKind.Near => AppTheme.Deck.Green,
            ManualFinalKind.Impact => AppTheme.Deck.Red,
            _ => AppTheme.Deck.Amber,
        };
        Headline = ManualNavText.FinalHeadline(kind);
        HeadlineColor = color;
        HideFigures();
        ManualNavigationRequests.TryTargetRelative(world, vessel, out Vec2D relative, out Vec2D relativeVelocity);
        ApproachPoint approach = session.Closest;
        // At capture the live separation is shown. For any other verdict the predicted closest
        // approach is shown.
        double distance = kind == ManualFinalKind.Near ? relative.Length : approach.Distance;
        string distanceCaption = kind == ManualFinalKind.Near ? Loc.T("Distance") : Loc.T("Closest approach");
        if (Compact)
        {
            // Compact form: the distance as a row instead of the primary readout.
            _rows.Label(_distanceRow, distanceCaption);
            _rows.Length(_distanceRow, distance, color);
        }
        else Primary(kind == ManualFinalKind.Near ? 0 : 3, (long)Math.Round(distance), distanceCaption, TelemetryText.Length(distance), color);
        _rows.Speed(_matchRow, relativeVelocity.Length, AppTheme.Deck.Magenta);
        // Without a valid closest approach there is no time to count down to.
        if (approach.Valid) _rows.Countdown(_closestInRow, approach.Time - world.SimTime, color);
        else _rows.Hide(_closestInRow);
        Note(manual.ShowTips ? ManualNavText.FinalAdvice(kind) : "", AppTheme.Deck.Label);
        // Each verdict gets its own key below -3, so it cannot collide with -1, -2, -3 or a burn
        // key.
        Mini(-4 - (int)kind, Headline);
    }

    private void HideFinal()
    {
        // The Distance row exists only in the compact form.
        if (_distanceRow >= 0) _rows.Hide(_distanceRow);
        _rows.Hide(_matchRow);
        _rows.Hide(_closestInRow);
    }

    private void SyncSettings(WorldState world, ManualNavigationControls manual, bool shown)
    {
        // The compact form never builds the settings widgets, so none of the fields below may be
        // touched.
        if (!_controls) return; // compact forms carry no settings
        ManualNavigationSession session = manual.Session;
        SetVisible(_turnsLine, shown);
        SetVisible(_crossingLine, shown);
        SetVisible(_optionKeys, shown);
        // Each settings row is rewritten only when its value moved.
        double altitude = double.NaN;
        // The height line also hides during final approach. altitude starts as NaN because the
        // call may leave it unset when it fails.
        bool heightShown = shown && !session.FinalApproach && manual.TryArrivalAltitude(world, out altitude);
        SetVisible(_heightLine, heightShown);
        // _shownHeight starts and resets as NaN, which differs from every altitude, so the first
        // shown value is always written.
        if (heightShown && altitude != _shownHeight)
        {
            _shownHeight = altitude;
            // The field takes kilometers while the altitude is in meters: 250000 shows as 250 with
            // three decimals.
            _height.SetValue(TelemetryText.Length(altitude), NumberInput.Format(altitude / 1000.0, 3));
        }
        // While hidden, the rows keep their last text and memo and are left untouched until shown
        // again.
        if (!shown) return;
        if (session.MaxTurns != _shownTurns)
        {
            _shownTurns = session.MaxTurns;
            // A look-ahead of 0 reads "Off", but the field still holds "0". The invariant culture
            // keeps the digits independent of the player's locale.
            _turns.SetValue(_shownTurns == 0 ? Loc.T("Off") : _shownTurns.ToString(System.Globalization.CultureInfo.InvariantCulture), _shownTurns.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        if (session.Node != _shownNode) { _shownNode = session.Node; _crossing.Text = CrossingName(_shownNode); }
        _transferKey.State = session.ShowTransfer ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off;
        _tipsKey.State = manual.ShowTips ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off;
    }

    private static string CrossingName(ApproachNode node) => node switch
    {
        ApproachNode.Ascending => Loc.T("Ascending"),
        ApproachNode.Descending => Loc.T("Descending"),
        _ => Loc.T("Either"),
    };

    /// <summary>The maneuver name for the headline, named after the target vessel or else the arrival
    /// body. Rebuilt only when the inputs change.</summary>
    private string ManeuverName(WorldState world, ManualNavigationSession session, ManualTransfer transfer)
    {
        var key = (transfer.Geometry, session.Mode, session.ViaBodyId, world.NavTargetBodyId, world.NavTargetVesselId);
        // An empty cached name is never returned. This covers the default key before the first
        // build, which could otherwise match.
        if (key == _maneuverKey && _maneuverName.Length > 0) return _maneuverName;
        _maneuverKey = key;
        // A target vessel names the maneuver only when the transfer does not go via a body.
        // Otherwise the arrival body does, or an empty name if there is none.
        Vessel? target = session.ViaBodyId == null && world.NavTargetVesselId is { } vid ? world.VesselAnywhere(vid) : null;
        string body = target?.Name ?? Loc.T(ManualNavigationRequests.ArrivalBody(world)?.DisplayName ?? "");
        _maneuverName = ManualNavText.ManeuverName(transfer.Geometry, session.Mode, body, target != null);
        return _maneuverName;
    }

    private void Mini(long key, string text)
    {
        // The summary is replaced only when the key changes, so the same state across frames
        // leaves MiniSummary as it is.
        if (key == _miniKey) return;
        _miniKey = key;
        MiniSummary = text;
    }

    private void HideFigures()
    {
        // Clearing the memo means that, once shown again, the primary readout is rewritten even if
        // its value did not change while hidden.
        _primaryKey = long.MinValue;
        SetVisible(_primary, false);
        if (_burnRow >= 0) _rows.Hide(_burnRow);
        _rows.Hide(_aimRow);
        _rows.Hide(_arrivalBurnRow);
        _rows.Hide(_totalRow);
        _rows.Hide(_efficiencyRow);
        _rows.Hide(_arrivalRow);
    }

    /// <summary>
    /// The key and the state are packed as key * 4 + state, with state 0 to 3 (capture distance,
    /// arrival countdown, burn, closest approach). Burn key 123 in state 2 gives 494, and no other
    /// state can reach that value with the same key.
    /// </summary>
    private void Primary(int state, long key, string caption, string text, Color color)
    {
        SetVisible(_primary, true);
        long full = key * 4 + state;
        if (full == _primaryKey) return;
        _primaryKey = full;
        string digits, unit;
        DeckReadoutText.SplitUnit(text, out digits, out unit);
        _primary.Set(caption, digits, unit, color);
    }

    private void Note(string text, Color color)
    {
        // The note frequently holds the same advice string across many frames: write only when it moved
        // - and ref-compare FIRST, so the ordinal comparison usually never runs.
        if (!ReferenceEquals(text, _noteText) && text != _noteText)
        {
            _noteText = text;
            _note.SetText(text);
        }
        _note.Color = color;
        SetVisible(_note, text.Length > 0);
    }

    private string _noteText = "";

    private void SyncModeKeys(ManualTransferMode mode, bool shown)
    {
        // Only the full form builds the mode keys, so in the compact form the field is still null
        // here.
        if (_modeKeys == null) return;
        SetVisible(_modeKeys, shown);
        _rendezvousKey.State = mode == ManualTransferMode.Rendezvous ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off;
        _flybyKey.State = mode == ManualTransferMode.Flyby ? DeckAnnunciator.Lamp.On : DeckAnnunciator.Lamp.Off;
    }

    /// <summary>
    /// The click plays before the parent applies the mode.
    /// </summary>
    private void Choose(ManualTransferMode mode) { UiAudio.Instance?.PlayClick(); ModeChosen?.Invoke(mode); }

    // --- Widgets ----------------------------------------------------------------------------------

    /// <summary>Plain setting row: a caption and its control(s), appended to the face.</summary>
    private HBoxContainer SettingLine(string label, Control control)
    {
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(16)));
        row.AddChild(new DeckText { Text = label, Color = AppTheme.Deck.Label, FontToken = 12,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
        row.AddChild(control);
        _root.AddChild(row);
        return row;
    }

    private Control CrossingPicker()
    {
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
        var down = new DeckStepKey { Arrow = DeckChrome.Direction.Left, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        down.Pressed += () => Press(() => NodeStepped?.Invoke(-1));
        row.AddChild(down);
        // Sized to the longer crossing name at the text's font size, so the row does not jump.
        _crossing = new DeckText { Color = AppTheme.Deck.Ink, FontToken = 14, AlignCenter = true,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        var navFont = AppTheme.HudFont; int navSize = AppTheme.Deck.FontSize(14);
        // The width is fixed once at build time from the HUD font at the text's size.
        _crossing.CustomMinimumSize = new Vector2(Mathf.Ceil(Math.Max(
            navFont.GetStringSize(CrossingName(ApproachNode.Descending), HorizontalAlignment.Left, -1, navSize).X,
            navFont.GetStringSize(CrossingName(ApproachNode.Ascending), HorizontalAlignment.Left, -1, navSize).X)), 0);
        row.AddChild(_crossing);
        var up = new DeckStepKey { Arrow = DeckChrome.Direction.Right, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        up.Pressed += () => Press(() => NodeStepped?.Invoke(1));
        row.AddChild(up);
        return row;
    }

    private static HBoxContainer KeyRow()
    {
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
        return row;
    }

    /// <summary>
    /// The click plays even when no handler is attached.
    /// </summary>
    private static void Press(Action? action) { UiAudio.Instance?.PlayClick(); action?.Invoke(); }

    private static void Key(HBoxContainer row, string text, Action? action, string? tooltip = null)
    {
        var key = new DeckKey
        {
            Text = text,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        if (tooltip != null) key.TooltipText = tooltip;
        key.Pressed += action!;
        row.AddChild(key);
    }

    private static void SetVisible(CanvasItem? item, bool visible)
    {
        // Visible is written only on a change, since Refresh calls this for every row each frame.
        if (item != null && item.Visible != visible) item.Visible = visible;
    }
}
