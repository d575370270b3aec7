using System;
using System.Collections.Generic;
using Godot;
using GarleZa;
using GarleZa.Core.Hud;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Net;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>Mission-script status panel: shows the running automation's progress, readouts and signal
/// keys, and lets the pilot pause, take over, reboot or adjust it.</summary>
public partial class ScriptStatusPanel : Control
{
    public WorldState World;
    public Simulator Simulator;

    DeckCard _panel;
    Label _title;
    Label _subtitle;
    VBoxContainer _rows;
    BaseButton _close;
    bool _closedByUser;
    bool _manualPlacement;
    bool _dragging;
    Vector2 _dragOffset;
    string _lastScriptName;
    VBoxContainer _displays;
    HBoxContainer _controls;
    HFlowContainer _signals;
    DeckKey _adjustBtn;
    FlightProgram _inputsProgram;
    bool _hasAdjustable;
    int _signalCount;
    bool _signalWidthsDirty;
    float _signalCellWidth;
    string _inputsVesselId;
    /// <summary>
    /// Godot's Range does no snapping when Step is zero, so a typed value is kept exactly as
    /// entered.
    /// </summary>
    const double AdjustInputResolution = 0d;
    DeckKey _pauseBtn;
    DeckKey _takeOverBtn;
    DeckKey _rebootBtn;
    DeckKey _logBtn;
    DeckKey _valuesBtn;
    bool _lastControlsVisible;
    const float ConsoleButtonMinWidth = 76f;
    const float ValuesContentHeightFraction = 0.5f;
    string _subtitleStatus;
    bool _subtitleLinkLocked;

    /// <summary>Set by a host that already shows this panel's content elsewhere; while it answers true
    /// the floating panel stays hidden.</summary>
    public Func<bool> HostedElsewhere;

    public bool ClosedByUser => _closedByUser;

    /// <summary>While set, the program's controls are blocked and its inputs are dropped.
    /// <see cref="LinkLocked"/> is set by whoever hosts the panel.</summary>
    public bool LinkLocked { get; set; }

    /// <summary>Set by the host while the clock is paused; pause and take over stay usable then even
    /// under <see cref="LinkLocked"/>.</summary>
    public bool ClockPaused { get; set; }

    /// <summary>PAUSE/TAKE OVER are locked out while the link is locked, unless the clock is
    /// paused.</summary>
    public bool StopLocked => LinkLocked && !ClockPaused;

    /// <summary>True when the loaded program has at least one adjustable parameter.</summary>
    public bool HasAdjustable => _hasAdjustable;

    public System.Action<string, UiColor?> NoticeSink { get => _playerInput.NoticeSink; set => _playerInput.NoticeSink = value; }

    readonly ScriptPlayerInput _playerInput = new();
    readonly ScriptAskPrompt _askPrompt = new();

    public override void _Ready()
    {
        AddToGroup("responsive_ui");
        AppTheme.ApplyTo(this);
        AnchorLeft = 0f; AnchorRight = 0f; AnchorTop = 0f; AnchorBottom = 0f;
        // The root only places the card; the card itself takes the clicks.
        MouseFilter = MouseFilterEnum.Ignore;

        _panel = new DeckCard { MouseFilter = MouseFilterEnum.Stop };
        _panel.GuiInput += OnPanelGuiInput;
        AddChild(_panel);
        var outer = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        outer.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(5)));
        _panel.AddChild(outer);

        var head = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        head.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(6)));
        outer.AddChild(head);
        _title = DeckLabel(Loc.T("AUTOMATION"), true, AppTheme.FontCaption, AppTheme.Deck.Title);
        _title.VerticalAlignment = VerticalAlignment.Center;
        _title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(_title);
        _close = new DeckIconKey { Glyph = LucideIcons.X, Touch = AppTheme.IsMobile,
            TooltipText = Loc.T("Close automation status"), MouseFilter = MouseFilterEnum.Stop,
            SizeFlagsVertical = SizeFlags.ShrinkCenter };
        TouchTapHandler.Attach(_close, ClosePanel);
        head.AddChild(_close);

        _subtitle = DeckLabel("", false, AppTheme.FontSmall, AppTheme.Deck.Label);
        outer.AddChild(_subtitle);
        outer.AddChild(new DeckRule { Vertical = false });

        _rows = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _rows.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(3)));
        outer.AddChild(_rows);

        _displays = new VBoxContainer { Visible = false, MouseFilter = MouseFilterEnum.Ignore };
        _displays.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(3)));
        outer.AddChild(_displays);

        _signals = new HFlowContainer { Visible = false, MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill, Alignment = FlowContainer.AlignmentMode.Begin };
        _signals.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
        _signals.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
        outer.AddChild(_signals);

        _controls = new HBoxContainer { Visible = false, MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Begin };
        _controls.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));
        outer.AddChild(_controls);

        _pauseBtn = MakeConsoleButton(Loc.T("PAUSE"), OnPausePressed);
        _controls.AddChild(_pauseBtn);
        _takeOverBtn = MakeConsoleButton(Loc.T("TAKE OVER"), OnTakeOverPressed);
        _controls.AddChild(_takeOverBtn);
        _rebootBtn = MakeConsoleButton(Loc.T("REBOOT"), OnRebootPressed);
        _rebootBtn.Visible = false;      // only once the program has completed
        _controls.AddChild(_rebootBtn);
        _adjustBtn = MakeConsoleButton(Loc.T("ADJUST"), OpenAdjustModal);
        _adjustBtn.Visible = false;      // only for programs with adjustable parameters
        _controls.AddChild(_adjustBtn);
        _logBtn = MakeConsoleButton(Loc.T("LOG"), OpenLog);
        _logBtn.Visible = false;         // only once the host has wired a log it can show
        _controls.AddChild(_logBtn);
        _valuesBtn = MakeConsoleButton(Loc.T("VALUES"), OpenValuesModal);
        _valuesBtn.Visible = false;      // only once the program declared something to watch
        _controls.AddChild(_valuesBtn);

        Visible = false;
        SetProcess(true);
    }

    void RefreshDisplays(FlightProgramRunner visual)
    {
        var count = visual?.DisplayCount ?? 0;
        // Rows only ever grow. Surplus rows are hidden and reused when the count rises again.
        while (_displayRows.Count < count)
        {
            var root = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            root.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(2)));
            var head = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            head.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(16)));
            var name = DeckLabel("", false, AppTheme.FontSmall, AppTheme.Deck.Label);
            name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            head.AddChild(name);
            var value = DeckLabel("", false, AppTheme.FontMedium, AppTheme.Deck.Ink);
            value.HorizontalAlignment = HorizontalAlignment.Right;
            head.AddChild(value);
            root.AddChild(head);
            var bar = new DeckTrack();
            root.AddChild(bar);
            _displays.AddChild(root);
            _displayRows.Add(new DisplayRowView { Root = root, Name = name, Value = value, Bar = bar });
        }

        for (var i = 0; i < _displayRows.Count; i++)
        {
            var row = _displayRows[i];
            // The i >= count test must come first: count is 0 when visual is null, so
            // TryGetDisplay is only ever called on a non-null runner.
            if (i >= count || visual.TryGetDisplay(i, out var label, out var type, out var value, out var bounded,
                    out var fraction) == false)
            {
                SetVisible(row.Root, false);
                continue;
            }
            SetVisible(row.Root, true);
            if (row.NameText != label) { row.NameText = label; row.Name.Text = label; }
            SetVisible(row.Bar, bounded);
            if (bounded)
            {
                // The bar fills to value over the fraction argument, clamped to 0..1; for example
                // 30 over 120 gives 0.25. A non-finite value, or a zero or negative divisor, shows
                // an empty bar.
                var ratio = double.IsFinite(value) && fraction > 0d
                    ? Math.Clamp(value / fraction, 0d, 1d) : 0d;
                row.Bar.Fraction = (float)ratio;
            }
            // Formatting allocates, so it reruns only when the value's format key moves.
            var numberKey = HudValueFormat.Key(value, type, null);
            if (numberKey != row.Key)
            {
                row.Key = numberKey;
                HudValueFormat.Format(value, type, null, null, out var number, out var unit);
                // An empty unit shows the number alone, with no trailing space.
                row.Value.Text = unit.Length > 0 ? number + " " + unit : number;
            }
        }
        // The whole readout section hides when the runner declares no displays.
        SetVisible(_displays, count > 0);
    }

    /// <summary>A console key with the given label and action.</summary>
    static DeckKey MakeConsoleButton(string text, Action action) => MakeConsoleKey(new DeckKey(), text, action);

    /// <summary>Give any deck key the console's label, touch mode and tap handling.</summary>
    static T MakeConsoleKey<T>(T btn, string text, Action action) where T : DeckKey
    {
        btn.Text = text;
        btn.Touch = AppTheme.IsMobile;
        btn.MouseFilter = MouseFilterEnum.Stop;
        TouchTapHandler.Attach(btn, action);
        return btn;
    }

    static Label DeckLabel(string text, bool bold, int token, Color color)
    {
        var l = new Label { Text = text, MouseFilter = MouseFilterEnum.Ignore };
        l.AddThemeFontOverride("font", bold ? AppTheme.HudBoldFont : AppTheme.HudFont);
        l.AddThemeFontSizeOverride("font_size", AppTheme.Deck.FontSize(token));
        l.AddUiColorOverride("font_color", color);
        return l;
    }

    /// <summary>The authored color as a lamp; Gray, and colours without a deck shade, light
    /// none.</summary>
    static Color LampOf(ProgramColor color) =>
        color == ProgramColor.Grey ? Colors.Transparent : ProgramColorStyle.DeckOf(color) ?? Colors.Transparent;

    /// <summary>Modals open on this panel's parent, else on the current scene.</summary>
    Node ModalHost() => GetParent() ?? (GetTree().CurrentScene as Node ?? this);

    /// <summary>The automation engine this panel reports: the active vessel's autopilot, else the
    /// world's active script when it belongs to that vessel.</summary>
    public IFlightAutomation ActiveRunner => Runner;

    /// <summary>Send the named signal as the pilot would, matched case-insensitively against the
    /// program's signals. False while the link is locked or no live program declares it.</summary>
    public bool PressSignal(string name)
    {
        if (LinkLocked) return false;
        var signal = SignalNamed(name);
        if (signal is null) return false;
        // The authored spelling found by SignalNamed is what gets queued, not the caller's casing.
        _programInputs.EnqueueSignal(World?.ActiveVesselId, Runner, signal);
        return true;
    }

    public bool HasSignal(string name) => SignalNamed(name) is not null;

    string SignalNamed(string name)
    {
        // A completed program exposes no signals, so PressSignal and HasSignal both fail once it
        // finishes.
        if (Runner is not FlightProgramRunner runner || runner.Completed) return null;
        var signals = runner.PlayerSignals;
        for (var i = 0; i < signals.Count; i++)
            if (string.Equals(signals[i], name, StringComparison.OrdinalIgnoreCase)) return signals[i];
        return null;
    }

    /// <summary>The one-line state of an automation, with whether it failed and whether it is
    /// paused.</summary>
    public static string StatusText(IFlightAutomation runner, out bool failed, out bool paused)
    {
        var raw = runner as ProgramRunner;
        var flight = runner as FlightProgramRunner;
        // An automation of any other type reports neither failed nor paused.
        failed = raw?.Failed == true || flight?.Failed == true;
        paused = raw?.Paused == true || flight?.Paused == true;
        // Completion is checked before pause, so a program that finished while paused reads
        // COMPLETE or FAILED, not PAUSED.
        if (runner.Completed) return failed ? Loc.T("FAILED") : Loc.T("COMPLETE");
        if (paused) return Loc.T("PAUSED");
        return runner.LocksPlayerControl ? Loc.T("AUTOPILOT FLYING, CONTROLS LOCKED") : Loc.T("AUTOMATION ACTIVE");
    }

    IFlightAutomation Runner
    {
        get
        {
            var world = World;
            if (world is null) return null;
            var vessel = world.ActiveVessel;
            // This expects World to have an active vessel whenever it is set; the vessel's
            // autopilot takes precedence over any world script.
            var autopilot = vessel.Autopilot;
            if (autopilot is not null) return autopilot;
            // A script bound to another vessel is not this vessel's automation.
            return world.ActiveScript switch
            {
                FlightProgramRunner flight => flight.VesselId is null || flight.VesselId == vessel.Id ? flight : null,
                ProgramRunner raw => raw.VesselId is null || raw.VesselId == vessel.Id ? raw : null,
                _ => null,
            };
        }
    }

    public void OnPausePressed()
    {
        var automation = Runner;
        // The press only requests the opposite of the current pause state; the simulator acts on
        // it.
        if (StopLocked || automation is null || automation.Completed || Simulator is null) return;
        // `is var` always matches here. It only binds the current paused state so the request can
        // be its inverse. A ProgramRunner is checked before a FlightProgramRunner.
        if (automation is ProgramRunner raw && raw.Paused is var paused)
            Simulator.Input.ProgramPauseRequest = !paused;
        else if (automation is FlightProgramRunner flight && flight.Paused is var off)
            Simulator.Input.ProgramPauseRequest = !off;
    }

    /// <summary>Hand a running program's control back to the player for good, after a
    /// confirmation. A finished program has nothing left to surrender, so the button idles then.</summary>
    public void OnTakeOverPressed()
    {
        var automation = Runner;
        // A finished or missing automation ignores the press, so no confirm sheet opens.
        if (StopLocked || automation is null || automation.Completed) return;
        // Confirm first: this is the one control that ends a mission's automation for good, and the
        // instrument is easy to hit.
        var vessel = World?.ActiveVessel;
        UiModal.Confirm(ModalHost(), Loc.T("Take over?"),
            Loc.T("The autopilot program stops for good and you fly manually."), Loc.T("TAKE OVER"),
            () =>
            {
                // Re-check everything the press established: the sheet may have sat open past any
                // of it changing, and a stale confirm must not fire against another situation.
                if (Simulator is null || StopLocked) return;
                if (!ReferenceEquals(World?.ActiveVessel, vessel)) return;
                // The automation is the one captured at press time. An autopilot of any other
                // automation type gets no take-over request.
                if (automation is not (ProgramRunner or FlightProgramRunner)) return;
                Simulator.Input.ProgramTakeOverRequested = true;
            }, destructive: false);
    }

    /// <summary>Restart a completed program by sending it the <c>rf:reboot</c> signal. The button
    /// idles while the link is locked or the program still runs.</summary>
    public void OnRebootPressed()
    {
        // Reboot is sent as an ordinary queued signal, so it goes through the same queue and
        // vessel routing as the pilot's keys.
        if (LinkLocked || Runner is not FlightProgramRunner flight || !flight.Completed) return;
        _programInputs.EnqueueSignal(World?.ActiveVesselId, flight, "rf:reboot");
    }

    /// <summary>The program's declared values sheet, held only while it is open.</summary>
    UiModal _valuesModal;
    Label _valuesEmpty;
    FlightProgramRunner _valuesRunner;

    public void OpenValuesModal()
    {
        // A second press while the sheet is open closes it. IsInstanceValid guards against a sheet
        // that has already been freed.
        if (_valuesModal is not null && GodotObject.IsInstanceValid(_valuesModal) && !_valuesModal.IsClosing)
        { _valuesModal.Close(); return; }
        if (Runner is not FlightProgramRunner runner) return;
        // Non-blocking: flight and map actions stay clickable under the sheet.
        var modal = UiModal.OpenNonBlocking(ModalHost(), Loc.T("PROGRAM VALUES"), 440f, true,
            UiModal.Placement.Center, ValuesContentHeightFraction, null, ValuesContentHeightFraction);
        if (AppTheme.IsMobile)
            modal.KeepClearOfRightEdge(FlightHudRail.InstrumentRightInsetPx());
        modal.UseCompactHeaderSpacing();
        // Drag by its own bar, like the automation panel's.
        modal.EnableHeaderDrag();
        _valuesModal = modal;
        // Rows built for an earlier sheet are dropped, so new rows get created inside this sheet's
        // content.
        _valueRows.Clear();
        _valuesEmpty = UiKit.SansLabel(Loc.T("This program has no variables or parameters."), AppTheme.FontCaption, AppTheme.TextSecondary);
        modal.Content.AddChild(_valuesEmpty);
        FillValues(runner);
    }

    /// <summary>Keep an open values sheet in step with the live runner; forget it once it has
    /// closed.</summary>
    void RefreshValuesModal()
    {
        if (_valuesModal is null) return;
        if (!GodotObject.IsInstanceValid(_valuesModal) || _valuesModal.IsClosing)
        { _valuesModal = null; _valuesEmpty = null; _valueRows.Clear(); return; }
        if (Runner is FlightProgramRunner runner) FillValues(runner);
    }

    /// <summary>Each row re-formats only when its value bits or type change; a new runner makes
    /// every row re-format.</summary>
    void FillValues(FlightProgramRunner runner)
    {
        var modal = _valuesModal;
        if (modal is null) return;
        if (_valuesRunner != runner)
        {
            _valuesRunner = runner;
            // A different runner clears every row's HasValue, so rows are re-formatted even when
            // the bits happen to match.
            foreach (var stale in _valueRows) stale.HasValue = false;
        }
        var count = runner.WatchCount;
        while (_valueRows.Count < count)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));
            var name = UiKit.SansLabel("", AppTheme.FontCaption, AppTheme.TextSecondary);
            name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            row.AddChild(name);
            var value = UiKit.MonoLabel("", AppTheme.FontCaption, AppTheme.TextPrimary);
            value.HorizontalAlignment = HorizontalAlignment.Right;
            row.AddChild(value);
            modal.Content.AddChild(row);
            _valueRows.Add(new ValueRowView { Root = row, Name = name, Value = value });
        }
        for (var i = 0; i < _valueRows.Count; i++)
        {
            var row = _valueRows[i];
            if (i >= count || runner.TryGetWatchValue(i, out var label, out var type, out var value) == false)
            { SetVisible(row.Root, false); continue; }
            SetVisible(row.Root, true);
            if (row.NameText != label) { row.NameText = label; row.Name.Text = label; }
            // Comparing the raw 64 bits rather than the doubles makes NaN match itself, so a NaN
            // watch is not re-formatted every frame, while 0.0 and -0.0 count as different and do
            // re-format.
            var bits = BitConverter.DoubleToInt64Bits(value);
            if (row.HasValue && row.ValueBits == bits && row.Type == type)
                continue;
            row.HasValue = true;
            row.Type = type;
            row.ValueBits = bits;
            var text = FlightProgramRunner.FormatWatchValue(value, type);
            if (row.ValueText != text) { row.ValueText = text; row.Value.Text = text; }
        }
        // The empty note shows only when the program declares no watches.
        if (_valuesEmpty is not null) SetVisible(_valuesEmpty, count == 0);
    }

    /// <summary>Set by the host to open the program's log and to report whether it is showing; the
    /// LOG button appears only while a request handler is wired.</summary>
    public System.Action ProgramLogRequested { get; set; }
    public System.Func<bool> ProgramLogShown { get; set; }

    public void OpenLog() => ProgramLogRequested?.Invoke();

    void PumpProgramInputs(bool networked)
    {
        if (_programInputs.Count == 0) return;
        // Offline, inputs stay queued while the warp rate is zero or below and go out when the
        // clock runs again. When networked they are always pumped.
        if (!networked && Simulator?.TimeWarp is { EffectiveRate: <= 0d })
            return;
        _programInputs.Pump(Simulator?.Input, World?.ActiveVesselId, Runner);
    }

    void RebuildProgramInputs(FlightProgramRunner visual)
    {
        var program = visual?.Program;
        var vesselId = World?.ActiveVesselId;
        // Keys and queued inputs are kept for as long as the same program object runs on the same
        // vessel. A different program instance or vessel rebuilds everything.
        if (ReferenceEquals(program, _inputsProgram) && vesselId == _inputsVesselId) return;
        // Anything still queued for the old program or vessel is dropped rather than delivered to
        // the new one.
        _programInputs.Clear();
        _inputsProgram = program;
        _inputsVesselId = vesselId;
        // QueueFree is deferred, so old keys stay in the tree until the end of the frame.
        foreach (Node child in _signals.GetChildren(false)) child.QueueFree();
        _hasAdjustable = false;
        _signalCount = 0;
        _signalButtons.Clear();
        _signalCellWidth = 0f;
        _signalWidthsDirty = true;
        // With no flight program, the signal row is left empty and Adjust stays off.
        if (visual is null || program is null) return;

        // One key per authored signal, in authored order, with its colour lamp.
        var signals = visual.PlayerSignals;
        _signalCount = signals.Count;
        for (var i = 0; i < signals.Count; i++)
        {
            var name = signals[i];                 // the authored case: the signal's own identity
            var button = MakeConsoleKey(new DeckSignalKey(), name.ToUpperInvariant(),
                () => _programInputs.EnqueueSignal(World?.ActiveVesselId, Runner, name));
            var color = visual.ButtonColor(i);
            button.Lamp = LampOf(color);
            button.Muted = color == ProgramColor.Grey;
            // A published label replaces the authored name on the key.
            var text = visual.ButtonText(i);
            if (text is not null) button.Text = text.ToUpperInvariant();
            // Authored is stored upper-cased for display, while Text stays raw so it can be
            // compared with the next published label.
            _signalButtons.Add(new SignalButtonView { Authored = name.ToUpperInvariant(), Color = color, Text = text, Button = button });
            // An equal-width row is a row of keys one hand can find again; the widest label sets it.
            button.MinimumSizeChanged += MarkSignalWidthsDirty;
            _signals.AddChild(button);
        }
        // Adjust shows only for programs with an adjustable parameter.
        for (var i = 0; i < program.Parameters.Count; i++) _hasAdjustable |= program.Parameters[i].Adjustable;
    }

    /// <summary>The lamps track the published colour, and the row's widths re-lay whenever a label
    /// grows or shrinks, since the equal width is computed from all of them.</summary>
    void RefreshSignalButtons(FlightProgramRunner visual)
    {
        if (visual is null) return;
        // The loop is bounded by both lists in case the runner's signal list is now shorter than
        // the keys that were built.
        for (var i = 0; i < _signalButtons.Count && i < visual.PlayerSignals.Count; i++)
        {
            var row = _signalButtons[i];
            SetDisabled(row.Button, LinkLocked);
            var color = visual.ButtonColor(i);
            if (color != row.Color)
            {
                row.Color = color;
                row.Button.Lamp = LampOf(color);
                row.Button.Muted = color == ProgramColor.Grey;
            }
            var text = visual.ButtonText(i);
            if (text != row.Text)
            {
                row.Text = text;
                // A null published label falls back to the authored name.
                row.Button.Text = (text ?? row.Authored).ToUpperInvariant();
                _signalWidthsDirty = true;
            }
        }
        EqualizeSignalWidths();
    }

    void MarkSignalWidthsDirty() => _signalWidthsDirty = true;

    void EqualizeSignalWidths()
    {
        // Skipped unless a label or the key set changed since the last pass.
        if (_signalWidthsDirty == false) return;
        _signalWidthsDirty = false;
        // The width never drops below the scaled console minimum, and the widest key raises it.
        // For example, a widest key of 93.2 gives a cell width of 94 after the ceiling.
        var width = AppTheme.Deck.S(ConsoleButtonMinWidth);
        for (var i = 0; i < _signalButtons.Count; i++)
            width = Mathf.Max(width, _signalButtons[i].Button.GetMinimumSize().X);
        // Whole pixels, so the remainder never opens a seam between keys.
        width = Mathf.Ceil(width);
        // No key is touched unless the rounded width actually moved.
        if (Mathf.IsEqualApprox(width, _signalCellWidth)) return;
        _signalCellWidth = width;
        for (var i = 0; i < _signalButtons.Count; i++)
        {
            var button = _signalButtons[i].Button;
            // Only the width is forced; each key keeps its own minimum height.
            button.CustomMinimumSize = new Vector2(width, button.CustomMinimumSize.Y);
        }
    }

    /// <summary>Keyboard shortcuts for the program's signals; ignored while the link is locked or a
    /// text field owns the keyboard.</summary>
    public override void _Input(InputEvent @event)
    {
        if (@event is not InputEventKey key) return;
        // A focused LineEdit or TextEdit keeps its typing from firing signals.
        if (LinkLocked || GetViewport()?.GuiGetFocusOwner() is LineEdit or TextEdit) return;
        var signal = _playerInput.SignalFor(key);
        if (signal is null) return;
        _programInputs.EnqueueSignal(World?.ActiveVesselId, Runner, signal);
    }

    public override void _ExitTree()
    {
        _askPrompt.Withdraw();
        _playerInput.Release();
    }


    public void OpenAdjustModal()
    {
        if (LinkLocked || Runner is not FlightProgramRunner flight || flight.Completed) return;
        var program = flight.Program;
        var modal = UiModal.Open(ModalHost(), Loc.T("ADJUST PROGRAM"), 440f);
        var hint = UiKit.BodyLabel(Loc.T("Changes apply to this flight while the program runs."), AppTheme.FontCaption, AppTheme.TextSecondary);
        hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        modal.Content.AddChild(hint);
        // current is the value snapshot taken at open; values holds the edits. Both key on the
        // exact parameter name.
        var current = new Dictionary<string, double>(StringComparer.Ordinal);
        var values = new Dictionary<string, double>(StringComparer.Ordinal);
        for (var i = 0; i < program.Parameters.Count; i++)
        {
            var parameter = program.Parameters[i];
            if (parameter.Adjustable == false) continue;
            var name = parameter.Name;
            // The snapshot lets Apply send only the values that were actually changed.
            current[name] = values[name] = flight.ParameterValue(i);
            if (parameter.Type.Kind == ProgramValueKind.Boolean)
            {
                // Booleans get a toggle row rather than a spinbox.
                modal.Content.AddChild(UiKit.ToggleRow(parameter.Label, values[name] != 0d,
                    enabled => values[name] = enabled ? 1d : 0d));
                continue;
            }
            var unit = parameter.Type.Unit;
            modal.Content.AddChild(UiKit.SectionLabel(unit == ProgramUnit.Scalar
                ? parameter.Label.ToUpperInvariant()
                : Loc.F("{0}  ·  {1}", parameter.Label.ToUpperInvariant(), Loc.T(ProgramUnitDisplay.Label(unit)))));
            // Spin in the display unit; open ranges get a wide finite bound.
            var input = new SpinBox
            {
                MinValue = double.IsFinite(parameter.Minimum) ? ProgramUnitDisplay.ToDisplay(parameter.Minimum, unit) : -1e12,
                MaxValue = double.IsFinite(parameter.Maximum) ? ProgramUnitDisplay.ToDisplay(parameter.Maximum, unit) : 1e12,
                Step = AdjustInputResolution,   // free-typed values keep full precision; the arrows take the humane step
                CustomArrowStep = ProgramUnitDisplay.ArrowStep(unit),
                Suffix = ProgramUnitDisplay.Suffix(unit).Trim(),
                Value = ProgramUnitDisplay.ToDisplay(values[name], unit),
                CustomMinimumSize = AppTheme.Size(0f, 44f),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SelectAllOnFocus = true,
            };
            UiKit.ApplyLineEdit(input.GetLineEdit(), fontSize: AppTheme.FontMedium);
            // Edits are converted back from the display unit before they are stored.
            input.ValueChanged += value => values[name] = ProgramUnitDisplay.FromDisplay(value, unit);
            modal.Content.AddChild(input);
        }
        modal.AddAction(Loc.T("CANCEL"), modal.Close);
        var vesselId = World?.ActiveVesselId;
        // vesselId is taken when the sheet opens, but Runner is read when APPLY is pressed.
        modal.AddAction(Loc.T("APPLY"), () =>
        {
            foreach (var (name, value) in values)
                if (value.Equals(current[name]) == false)
                    _programInputs.EnqueueParameter(vesselId, Runner, name, value);
            modal.Close();
        }, primary: true);
    }

    public override void _Process(double delta)
    {
        var status = Runner;
        var networked = FrontendHost.Session?.IsNetworked == true;
        // Godot runs _Input before _Process, so pumping after the prompt update lets a key or
        // prompt answer from this frame go out in the same frame.
        _playerInput.Update(status);
        _askPrompt.Update(status as FlightProgramRunner, Simulator, ModalHost(), _programInputs,
            World?.ActiveVesselId, networked);
        PumpProgramInputs(networked);
        Refresh();
        RefreshValuesModal();
        // Repositioning every visible frame keeps the panel clamped when the viewport resizes and
        // keeps the automatic spot in step with its size.
        if (Visible) Reposition();
    }

    /// <summary>Re-applies the theme and the panel's placement after a screen-scale change.</summary>
    public void RefreshResponsiveLayout()
    {
        AppTheme.ApplyTo(this);
        Reposition();
    }

    void Refresh()
    {
        var status = Runner;
        // With no automation, the user-close flag is cleared so the next automation shows the
        // panel again.
        if (status is null)
        {
            SetVisible(this, false);
            _closedByUser = false;
            _lastScriptName = null;
            return;
        }

        // A new script name brings the panel back even after the player closed the previous run.
        if (_lastScriptName != status.Name) { _lastScriptName = status.Name; _closedByUser = false; _manualPlacement = false; }

        var items = status.ProgressItems(World);
        // A flight program keeps the panel even without progress items; any other automation with
        // nothing to show hides it.
        if (items.Count == 0 && status is not FlightProgramRunner)
        {
            SetVisible(this, false);
            return;
        }

        // A null HostedElsewhere counts as not hosted.
        SetVisible(this, _closedByUser == false && HostedElsewhere?.Invoke() != true);
        SetText(_title, Loc.T("AUTOMATION"));
        var failed = (status as ProgramRunner)?.Failed == true || (status as FlightProgramRunner)?.Failed == true;
        var paused = (status as ProgramRunner)?.Paused == true || (status as FlightProgramRunner)?.Paused == true;
        var stateText = StatusText(status, out _, out _);
        // The subtitle is rebuilt only when the state text or the link lock changes.
        if (stateText != _subtitleStatus || LinkLocked != _subtitleLinkLocked)
        {
            _subtitleStatus = stateText;
            _subtitleLinkLocked = LinkLocked;
            SetText(_subtitle, LinkLocked ? stateText + "  ·  " + CommLinkText.Title : stateText);
        }

        var flight = status as FlightProgramRunner;
        RebuildProgramInputs(flight);
        RefreshSignalButtons(flight);

        // Pause and take over follow StopLocked; reboot and adjust follow the link lock.
        SetDisabled(_pauseBtn, StopLocked);
        SetDisabled(_takeOverBtn, StopLocked);
        SetDisabled(_rebootBtn, LinkLocked);
        SetDisabled(_adjustBtn, LinkLocked);

        // Readouts are only refreshed while the panel shows.
        if (Visible) RefreshDisplays(flight);
        var live = flight is not null && flight.Completed == false;
        SetVisible(_signals, live && _signalCount > 0);
        SetVisible(_adjustBtn, live && _hasAdjustable);
        var hasControls = status is ProgramRunner || flight is not null;
        if (hasControls != _lastControlsVisible) { _lastControlsVisible = hasControls; _controls.Visible = hasControls; }
        if (status is ProgramRunner || flight is not null)
        {
            // The label follows the runner's own paused state.
            var pauseText = paused ? Loc.T("RESUME") : Loc.T("PAUSE");
            if (_pauseBtn.Text != pauseText) _pauseBtn.Text = pauseText;
            // A finished program hides both pause and take over: there is no clock left to hold and
            // no autopilot left to surrender.
            var computing = status.Completed == false;
            // Pause and take over are toggled together, keyed on the pause button's visibility.
            if (_pauseBtn.Visible != computing)
            {
                _pauseBtn.Visible = computing;
                _takeOverBtn.Visible = computing;
            }
        }
        // Only a finished program can be rebooted.
        SetVisible(_rebootBtn, flight is { Completed: true });
        SetVisible(_valuesBtn, flight is not null && flight.WatchCount > 0);
        // LOG shows only once the host handles log requests.
        SetVisible(_logBtn, ProgramLogRequested is not null);

        EnsureRows(items.Count);
        SetVisible(_rows, items.Count > 0);
        bool foundCurrent = false;
        for (int i = 0; i < _rowViews.Count; i++)
        {
            var row = _rowViews[i];
            SetVisible(row.Root, i < items.Count);
            if (i >= items.Count) continue;
            var item = items[i];
            Color stateColor = ColorFor(item.State, failed, status.Completed);
            // Every Active item is bold, and so is the first Pending item. Later Pending items are
            // not, because only a Pending item sets foundCurrent; for example Pending, Pending,
            // Active bolds the first and the third.
            var bold = item.State == FlightScriptProgressState.Active || (item.State == FlightScriptProgressState.Pending && !foundCurrent);
            if (item.State == FlightScriptProgressState.Pending && bold) foundCurrent = true;
            SetText(row.State, StateText(item.State, failed, status.Completed));
            SetText(row.Label, item.Label);
            // Detail text shows only on bold rows, and only when it has visible characters.
            SetText(row.Detail, bold ? item.Detail : "");
            SetVisible(row.Detail, bold && !string.IsNullOrWhiteSpace(item.Detail));
            SetFontColor(row.State, stateColor);
            // The label is drawn in ink only for the current item of a program still running.
            SetFontColor(row.Label, item.State == FlightScriptProgressState.Active && !status.Completed ? AppTheme.Deck.Ink : AppTheme.Deck.Label);
            SetFontColor(row.Detail, AppTheme.Deck.Label);
        }
    }

    readonly List<RowView> _rowViews = new();
    readonly List<DisplayRowView> _displayRows = new();
    readonly List<SignalButtonView> _signalButtons = new();
    readonly ProgramInputQueue _programInputs = new();
    readonly List<ValueRowView> _valueRows = new();
    static readonly StringName FontColorName = "font_color";

    sealed class RowView
    {
        public HBoxContainer Root;
        public Label State, Label, Detail;
    }

    sealed class DisplayRowView
    {
        public VBoxContainer Root;
        public Label Name;
        public Label Value;
        public DeckTrack Bar;
        // Last shown label text and format key, so unchanged rows skip relabelling.
        public string NameText = "";
        public long Key = long.MinValue;
    }

    sealed class SignalButtonView
    {
        public DeckSignalKey Button;
        public string Authored = "";
        public ProgramColor Color;
        public string Text;
    }

    sealed class ValueRowView
    {
        public HBoxContainer Root;
        public Label Name;
        public Label Value;
        public string NameText = "";
        public string ValueText = "";
        // The double's 64 bits, rather than a floating compare.
        public long ValueBits;
        public bool HasValue;
        public ProgramType? Type;
    }

    /// <summary>
    /// Per-label caches, so writes to the engine happen only when the text or colour actually
    /// changes.
    /// </summary>
    readonly Dictionary<Label, string> _textCache = new();
    readonly Dictionary<Label, Color> _colorCache = new();

    private void SetText(Label label, string value)
    {
        if (_textCache.TryGetValue(label, out var current) && current == value) return;
        _textCache[label] = value;
        label.Text = value;
    }
    private static void SetVisible(CanvasItem item, bool visible)
    {
        if (item.Visible != visible) item.Visible = visible;
    }

    private static void SetDisabled(BaseButton button, bool disabled)
    {
        if (button.Disabled != disabled) button.Disabled = disabled;
    }
    private void SetFontColor(Label label, Color value)
    {
        if (_colorCache.TryGetValue(label, out var cur) && cur == value) return;
        _colorCache[label] = value;
        label.AddUiColorOverride(FontColorName, value);
    }

    /// <summary>Reopen the panel after a user close. Normal reopening is automatic when a new script
    /// loads.</summary>
    public void ShowFull()
    {
        // With no automation this does nothing. The next Refresh can still hide the panel again if
        // a host shows it elsewhere or there is nothing to list.
        if (Runner is null) return;
        _closedByUser = false;
        Visible = true;
        Reposition();
    }

    /// <summary>Dev helper: toggle the same values sheet the VALUES button opens.</summary>
    public void DevOpenValues() => OpenValuesModal();

    /// <summary>User closed the panel. The player can reopen it; a future script load resets this.</summary>
    public void ClosePanel() { _closedByUser = true; _dragging = false; Visible = false; }

    /// <summary>True when the screen point lies over the visible panel.</summary>
    public bool IsPointOverPanel(Vector2 point) =>
        Visible && _panel is not null && _panel.GetGlobalRect().HasPoint(point);

    /// <summary>The panel's footprint in screen space while it is showing, for keeping the map from
    /// placing its own controls where the pilot's work is (null while hidden).</summary>
    public Rect2? PanelGlobalRect => IsVisibleInTree() && _panel is not null ? _panel.GetGlobalRect() : null;

    void EnsureRows(int count)
    {
        while (_rowViews.Count < count)
        {
            var root = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            root.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(8)));
            _rows.AddChild(root);
            var st = DeckLabel("", true, AppTheme.FontCaption, AppTheme.Deck.Unit);
            st.CustomMinimumSize = new Vector2(AppTheme.Deck.S(52), 0);
            st.VerticalAlignment = VerticalAlignment.Top;
            root.AddChild(st);
            var body = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            body.AddThemeConstantOverride("separation", 0);
            root.AddChild(body);
            var lb = DeckLabel("", false, AppTheme.FontSmall, AppTheme.Deck.Ink);
            lb.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            body.AddChild(lb);
            var dt = DeckLabel("", false, AppTheme.FontSmall, AppTheme.Deck.Label);
            dt.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            body.AddChild(dt);
            _rowViews.Add(new RowView { Root = root, State = st, Label = lb, Detail = dt });
        }
    }

    void Reposition()
    {
        if (_panel is null) return;
        // The minimum width is 280 on compact layouts and 320 otherwise, both scaled.
        var minSize = AppTheme.Deck.S(AppTheme.IsCompact ? 280 : 320);
        var minimum = new Vector2(minSize, 0f);
        if (_panel.CustomMinimumSize != minimum) _panel.CustomMinimumSize = minimum;
        var panelSize = PanelSize();
        // Under manual placement the current offsets are kept and only re-clamped to the viewport.
        var left = OffsetLeft;
        var top = OffsetTop;
        if (_manualPlacement == false)
        {
            var vp = GetViewportRect().Size;
            // Top-right, clear of the rightmost toggle column.
            var right = AppTheme.S(72);
            // For example, with a 1920-wide viewport at scale 1 and a 320-wide panel, left is 1920
            // - 12 - 72 - 320 = 1516.
            left = vp.X - AppTheme.S(12) - right - panelSize.X;
            top = AppTheme.S(132) + UiSafeArea.TopPx();
        }
        PlaceClamped(left, top, panelSize);
    }

    void OnPanelGuiInput(InputEvent ev)
    {
        switch (ev)
        {
            case InputEventMouseButton mb when mb.ButtonIndex == MouseButton.Left:
                if (mb.Pressed)
                {
                    // Any press switches to manual placement, which stays until a new script name
                    // resets it.
                    _dragging = true; _manualPlacement = true;
                    // The pointer's offset from the top-left corner is kept, so the panel moves
                    // with the pointer instead of snapping its corner under it.
                    _dragOffset = PanelToParent(mb.Position) - new Vector2(OffsetLeft, OffsetTop);
                    AcceptEvent();
                } else if (_dragging) { _dragging = false; AcceptEvent(); }
                break;
            case InputEventMouseMotion mm when _dragging:
                MoveTo(PanelToParent(mm.Position) - _dragOffset);
                AcceptEvent();
                break;
            // Touch events are not filtered by finger index, so any finger starts or ends a drag.
            case InputEventScreenTouch touch:
                if (touch.Pressed)
                {
                    _dragging = true; _manualPlacement = true;
                    _dragOffset = PanelToParent(touch.Position) - new Vector2(OffsetLeft, OffsetTop);
                    AcceptEvent();
                } else if (_dragging) { _dragging = false; AcceptEvent(); }
                break;
            case InputEventScreenDrag drag when _dragging:
                MoveTo(PanelToParent(drag.Position) - _dragOffset);
                AcceptEvent();
                break;
        }
    }

    /// <summary>Panel-local point to this node's parent space, so dragging still works if the
    /// layer is ever rotated or scaled.</summary>
    Vector2 PanelToParent(Vector2 panelLocal)
    {
        var screen = _panel.GetGlobalTransformWithCanvas() * panelLocal;
        return GetTransform() * (GetGlobalTransformWithCanvas().AffineInverse() * screen);
    }

    void MoveTo(Vector2 topLeft) => PlaceClamped(topLeft.X, topLeft.Y, PanelSize());

    Vector2 PanelSize()
    {
        var actual = _panel.Size;
        // Before the first layout pass Size can still be zero, so the combined minimum stands in
        // for it.
        if (actual.X < 1f || actual.Y < 1f) actual = _panel.GetCombinedMinimumSize();
        return actual;
    }

    void PlaceClamped(float left, float top, Vector2 size)
    {
        var vp = GetViewportRect().Size;
        var margin = AppTheme.S(8);
        // Max keeps the upper bound at or above the margin when the panel is wider than the
        // viewport. For example, with viewport 300, panel 320 and margin 8, the result is Max(8,
        // -28) = 8, so the panel pins to the left margin.
        left = Mathf.Clamp(left, margin, Mathf.Max(margin, vp.X - size.X - margin));
        // The vertical clamp starts below the safe-area inset as well as the margin.
        top = Mathf.Clamp(top, UiSafeArea.TopPx() + margin, Mathf.Max(UiSafeArea.TopPx() + margin, vp.Y - size.Y - margin));
        if (OffsetLeft != left) OffsetLeft = left;
        if (OffsetRight != left + size.X) OffsetRight = left + size.X;
        if (OffsetTop != top) OffsetTop = top;
        if (OffsetBottom != top + size.Y) OffsetBottom = top + size.Y;
    }

    /// <summary>
    /// An Active item that failed reads FAILED even after completion. Other non-Complete items read
    /// SKIPPED once the program is done, and ARMED until then.
    /// </summary>
    static string StateText(FlightScriptProgressState state, bool failed, bool completed) => state switch
    {
        FlightScriptProgressState.Complete => Loc.T("DONE"),
        FlightScriptProgressState.Active => failed ? Loc.T("FAILED") : completed ? Loc.T("DONE") : Loc.T("NOW"),
        _ => completed ? Loc.T("SKIPPED") : Loc.T("ARMED"),
    };

    static Color ColorFor(FlightScriptProgressState state, bool failed, bool completed) => state switch
    {
        FlightScriptProgressState.Complete => AppTheme.Deck.Label,
        FlightScriptProgressState.Active => failed ? AppTheme.Deck.Red : completed ? AppTheme.Deck.Label : AppTheme.Deck.Green,
        _ => AppTheme.Deck.Unit,
    };
}
