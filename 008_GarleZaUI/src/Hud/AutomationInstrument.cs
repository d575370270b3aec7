/*
 * Shows a running flight program on the HUD. BuildContent creates a column of Godot controls once,
 * and Refresh must only run after it, because every refresh step dereferences those nodes. On a
 * throttled cadence, Refresh reads the automation status panel and its active runner, then writes
 * the status rows, step list, display readouts and gauges, signal keys and command keys. Each step
 * caches what it last wrote (row keys, texts, lock flags) and touches a node only when that value
 * changes. Key presses go through the panel's own actions and force the next frame to refresh.
 * TrackFinished and WantsAutoCard together keep the card up briefly after the program completes.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Hud;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.UI.Hud;

/// <summary>The flying program's block: status, step list, live readouts, program gauges, the
/// program's signal keys and the player's controls. Controls reuse the status panel's own
/// actions so a key press and the panel cannot drift apart.</summary>
public sealed class AutomationInstrument : IHudInstrument
{
    /// <summary>
    /// Kept as untranslated source strings and passed through Loc.T where they are applied, so
    /// RefreshControls can restore them after a blocked-command tooltip replaced them.
    /// </summary>
    private static readonly string PauseTooltip = Loc.Mark("Pause, resume or reboot the program");
    private static readonly string TakeOverTooltip = Loc.Mark("Stop the program for good and fly by hand");
    private static readonly string AdjustTooltip = Loc.Mark("Change the program's adjustable settings for this flight");
    private static readonly string RebootTooltip = Loc.Mark("Run the program again from the start");

    /// <summary>
    /// Throttle in real seconds: at 0.1 the block redraws at most about ten times a second, unless
    /// the vessel changes or a key press forces a refresh.
    /// </summary>
    private const double RefreshSeconds = 0.1;
    /// <summary>
    /// Seconds a completed program's card keeps wanting to show, counted by TrackFinished.
    /// </summary>
    private const double FinishedCardSeconds = 4d;

    /// <summary>One progress line: label and state lamp, over its detail note. The detail
    /// carries the script's description of the step and stays empty when the step is not
    /// expanded.</summary>
    private sealed class EventRow
    {
        public required VBoxContainer Root;
        public required DeckReadoutGrid Line;
        public required DeckNote Detail;
        /// <summary>
        /// Last drawn key, packed label hash and state. A real key is (long)hash &lt;&lt; 4 |
        /// state, and even hash int.MinValue gives -2^35, so a real key never equals long.MinValue
        /// and a new row always draws on its first pass.
        /// </summary>
        public long Key = long.MinValue;
        /// <summary>
        /// Cached so the note's text is only reassigned when the detail actually changes.
        /// </summary>
        public string DetailText = "";
    }

    private readonly HudServices _services;
    private readonly List<EventRow> _eventRows = [];
    /// <summary>
    /// Grid row index in _displayValues plus the last drawn value key; slots grow on demand and are
    /// hidden, not removed, when unused.
    /// </summary>
    private readonly List<(int Row, long Key)> _displayRows = [];
    /// <summary>
    /// Per gauge bar: last value key, last formatted value text and last name, compared on each
    /// refresh to skip reformatting and width growth.
    /// </summary>
    private readonly List<(DeckBar Bar, long Key, string Value, string DisplayName)> _gaugeBars = [];
    /// <summary>
    /// Each signal key with the signal name it was built from, used as its text when the program
    /// sets no button text.
    /// </summary>
    private readonly List<(DeckSignalKey Key, string Text)> _signalKeys = [];
    private VBoxContainer? _column;
    private DeckReadoutGrid? _status;
    private int _programRow;
    private int _stateRow;
    private int _linkRow;
    /// <summary>
    /// Lock states last written into the command keys' tooltips and the link row, so that pass only
    /// runs on a change.
    /// </summary>
    private bool _keysShowLinkLock;
    private bool _keysShowStopLock;
    /// <summary>
    /// Link lock last written into the signal keys' tooltips.
    /// </summary>
    private bool _signalKeysLinkLock;
    private VBoxContainer? _events;
    private DeckNote? _eventDetail;
    private DeckRule? _displaysRule;
    private DeckReadoutGrid? _displayValues;
    private VBoxContainer? _gauges;
    private DeckRule? _keysRule;
    private DeckRule? _eventsRule;
    private DeckRule? _controlsRule;
    private HFlowContainer? _signals;
    private HFlowContainer? _controls;
    private DeckKey? _pause;
    private DeckKey? _takeOver;
    private DeckKey? _adjust;
    private DeckKey? _values;
    private DeckAnnunciator? _log;
    private DeckKey? _reboot;
    /// <summary>
    /// Program instance and vessel the signal keys were built for; a change in either rebuilds
    /// them.
    /// </summary>
    private FlightProgram? _signalsProgram;
    private string? _signalsVessel;
    /// <summary>
    /// Completed runner being timed and seconds since TrackFinished first saw it completed.
    /// </summary>
    private IFlightAutomation? _finishedRunner;
    private double _finishedFor;
    /// <summary>
    /// Starts at MaxValue so the first Refresh runs at once; Wire sets it back to MaxValue after
    /// every press.
    /// </summary>
    private double _sinceRefresh = double.MaxValue;
    private string _programName = "";
    private string _stateText = "";
    /// <summary>
    /// Signal key count last given tooltips. -1 forces that pass after a rebuild, even one that
    /// yields zero keys.
    /// </summary>
    private int _signalKeysTooltipped = -1;
    /// <summary>
    /// Growth-only column widths shared by all gauge bars, widened by GrowGaugeColumn and handed to
    /// each new bar.
    /// </summary>
    private float _gaugeLabelWidth = 72f;
    private float _gaugeValueWidth = 56f;

    public AutomationInstrument(HudServices services) => _services = services;

    public string Id => "automation";
    public string Title => Loc.T("Automation");

    /// <summary>One-line automation state for the tabs: the program's state, plus the step
    /// holding the clock while it runs. Updated on the block's refresh cadence.</summary>
    public string MiniSummary => _miniSummary;
    /// <summary>
    /// State text and step label the summary was built from. When both match the current ones, the
    /// summary string is not rebuilt.
    /// </summary>
    private string _summaryState = "";
    private string _summaryNow = "";
    private string _miniSummary = "";
    private string _nowLabel = "";

    public string EmptyText => Loc.T("Shows while a Mission Lab program flies the craft");

    /// <summary>Whether a program is loaded at all.</summary>
    public bool HasContent => _services.Automation() is { ActiveRunner: not null };

    /// <summary>Whether the card should show on its own: while a program runs, and for a few
    /// seconds after it has finished.</summary>
    public bool WantsAutoCard =>
        _services.Automation()?.ActiveRunner is { } runner
        && (!runner.Completed || !ReferenceEquals(runner, _finishedRunner) || _finishedFor < FinishedCardSeconds);

    /// <summary>Always relevant; <see cref="HasContent"/> decides whether there is anything to
    /// show.</summary>
    public bool IsRelevant(HudContext context) => true;

    /// <summary>
    /// Order matters: Rule() and Flow() add to _column, so _column is created first, and Wire adds
    /// every key to _controls, so _controls must exist before the keys are made. Keys appear in
    /// creation order.
    /// </summary>
    public Control BuildContent()
    {
        _column = new VBoxContainer { Name = "Automation", MouseFilter = Control.MouseFilterEnum.Ignore };
        _column.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(2f)));

        _status = new DeckReadoutGrid { MinValueWidth = 96f };
        _programRow = _status.AddRow(Loc.T("Program"));
        _stateRow = _status.AddRow(Loc.T("State"));

        // The link row is built with fixed "No link" text and starts hidden; RefreshControls only
        // toggles its visibility.
        _linkRow = _status.AddRow(Loc.T("Link"), dim: true);
        _status.SetText(_linkRow, Loc.T("No link"), AppTheme.Deck.Red);
        _status.SetRowVisible(_linkRow, false);
        _column.AddChild(_status);

        _eventsRule = Rule();
        _events = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _events.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(2f)));
        _column.AddChild(_events);

        // The shared footnote is shown only on the desktop profile; on the other profile each
        // row's own detail note shows instead.
        _eventDetail = new DeckNote { ReservedLines = 3, ClipContents = true, Visible = AppTheme.UseDesktopFlightHud };
        _column.AddChild(_eventDetail);

        _displaysRule = Rule();
        _displayValues = new DeckReadoutGrid { Visible = false };
        _column.AddChild(_displayValues);
        _gauges = new VBoxContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        _gauges.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(2f)));
        _column.AddChild(_gauges);

        _keysRule = Rule();
        _signals = Flow();
        _signals.Visible = false;
        _column.AddChild(_signals);

        _controlsRule = Rule();
        _controls = Flow();
        _column.AddChild(_controls);

        // After completion the same key reboots. That matches the "Reboot" label RefreshControls
        // gives it on the desktop profile.
        _pause = Key(Loc.T("Pause"), Loc.T(PauseTooltip), panel =>
        {
            if (panel.ActiveRunner is { Completed: true })
                panel.OnRebootPressed();
            else
                panel.OnPausePressed();
        });
        _pause.CustomMinimumSize = new Vector2(AppTheme.Deck.S(72f), 0f);
        _takeOver = Key(Loc.T("Take over"), Loc.T(TakeOverTooltip), panel => panel.OnTakeOverPressed());
        _adjust = Key(Loc.T("Adjust"), Loc.T(AdjustTooltip), panel => panel.OpenAdjustModal());
        _values = Key(Loc.T("Values"), Loc.T("Show the program's variables and parameters"), panel => panel.OpenValuesModal());
        _log = new DeckAnnunciator
        {
            Text = Loc.T("Log"),
            InkWhenOff = true,
            TooltipText = Loc.T("Show or hide the program's log window"),
        };
        // The log annunciator uses the same wiring as the keys, so it joins _controls and a press
        // also forces a refresh.
        Wire(_log, panel => panel.OpenLog());
        _reboot = Key(Loc.T("Reboot"), Loc.T(RebootTooltip), panel => panel.OnRebootPressed());
        // Desktop: the signal keys, displays and gauges move below the controls.
        if (AppTheme.UseDesktopFlightHud)
            foreach (var node in (Node[])
            [
                _keysRule, _signals, _displaysRule, _displayValues, _gauges,
            ])
            {
                _column.MoveChild(node, _column.GetChildCount() - 1);
            }

        return _column;
    }

    /// <summary>
    /// The rule's place in the column is fixed by when it is called, which is why BuildContent
    /// calls it just before adding each section.
    /// </summary>
    private DeckRule Rule()
    {
        var rule = new DeckRule { Vertical = false, Visible = false };
        _column!.AddChild(rule);
        return rule;
    }

    private static HFlowContainer Flow()
    {
        var flow = new HFlowContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        var space = Mathf.RoundToInt(AppTheme.Deck.S(6f));
        flow.AddThemeConstantOverride("h_separation", space);
        flow.AddThemeConstantOverride("v_separation", space);
        return flow;
    }

    /// <summary>
    /// Besides creating the key, this appends it to _controls through Wire.
    /// </summary>
    private DeckKey Key(string text, string tooltip, Action<ScriptStatusPanel> press)
    {
        var key = new DeckKey { Text = text, TooltipText = tooltip };
        Wire(key, press);
        return key;
    }

    /// <summary>
    /// If no panel is present the press does nothing, but the next frame still refreshes.
    /// </summary>
    private void Wire(DeckKey key, Action<ScriptStatusPanel> press)
    {
        key.Pressed += () =>
        {
            if (_services.Automation() is { } panel)
                press(panel);
            _sinceRefresh = double.MaxValue;
        };
        _controls!.AddChild(key);
    }

    public void Refresh(HudFrame frame)
    {
        // Runs before the throttle, so the finished timer advances on every frame and not only on
        // redraw frames.
        TrackFinished(frame.RealDelta);
        _sinceRefresh += frame.RealDelta;
        // A vessel change bypasses the throttle, so the block never shows the previous craft for
        // up to 0.1 s.
        if (_sinceRefresh < RefreshSeconds && !frame.VesselChanged)
            return;
        _sinceRefresh = 0d;
        // With no panel or no runner, nothing is rewritten and the nodes keep their last values.
        if (_services.Automation() is not { ActiveRunner: { } runner } panel)
            return;
        // Null for runners that are not FlightProgramRunner; signals, displays, Adjust and Values
        // treat that as having none.
        var visual = runner as FlightProgramRunner;
        RefreshStatus(runner);
        // Runs before RefreshControls, which reads _signals.Visible to show or hide the keys rule.
        RefreshSignals(visual, frame.World.ActiveVesselId);
        RefreshControls(panel, runner, visual);
        RefreshEvents(runner, frame.World);
        RefreshDisplays(visual);
        // _stateText is only reassigned when its text differs, so a reference comparison is enough
        // to detect a state change. Example summary: "Paused · Ascent". Once the runner is
        // completed, the summary is the state alone.
        if (!ReferenceEquals(_summaryState, _stateText) || _summaryNow != _nowLabel)
        {
            _summaryState = _stateText;
            _summaryNow = _nowLabel;
            _miniSummary = _nowLabel.Length > 0 && !runner.Completed
                ? _stateText + " · " + _nowLabel
                : _stateText;
        }
    }

    /// <summary>
    /// No completed runner clears the record. A newly completed runner, or a different one,
    /// restarts the count at zero. The same completed runner accumulates real time.
    /// </summary>
    private void TrackFinished(double delta)
    {
        var runner = _services.Automation()?.ActiveRunner;
        if (runner is not { Completed: true })
        {
            _finishedRunner = null;
            _finishedFor = 0d;
        }
        else if (!ReferenceEquals(runner, _finishedRunner))
        {
            _finishedRunner = runner;
            _finishedFor = 0d;
        }
        else
        {
            _finishedFor += delta;
        }
    }

    private void RefreshStatus(IFlightAutomation runner)
    {
        // Cached so the grid cell is only rewritten when the program name changes.
        if (_programName != runner.Name)
        {
            _programName = runner.Name;
            _status!.SetText(_programRow, runner.Name, AppTheme.Deck.Ink);
        }

        ScriptStatusPanel.StatusText(runner, out var failed, out var paused);
        // Running and unpaused is green, split by whether player control is locked. Paused is
        // amber. A completed program reads Failed (red) or Complete. Each text has one colour, so
        // comparing the text alone decides the redraw.
        var (text, color) = !runner.Completed
            ? !paused
                ? runner.LocksPlayerControl
                    ? (Loc.T("Autopilot flying, controls locked"), AppTheme.Deck.Green)
                    : (Loc.T("Automation active"), AppTheme.Deck.Green)
                : (Loc.T("Paused"), AppTheme.Deck.Amber)
            : failed
                ? (Loc.T("Failed"), AppTheme.Deck.Red)
                : (Loc.T("Complete"), AppTheme.Deck.Label);
        if (_stateText != text)
        {
            _stateText = text;
            _status!.SetText(_stateRow, text, color);
        }
    }

    /// <summary>The step list as the player watches it execute, one row per progress item, lit
    /// green on the step holding the clock. The running step's detail expands under its row,
    /// and so does the first pending step's; the first detail also feeds the block's
    /// footnote.</summary>
    private void RefreshEvents(IFlightAutomation runner, WorldState world)
    {
        var items = runner.ProgressItems(world);
        ScriptStatusPanel.StatusText(runner, out var failed, out _);
        // Rows only grow. Rows beyond the current item count are hidden below and reused later.
        while (_eventRows.Count < items.Count)
            _eventRows.Add(NewEventRow());

        var armed = false;
        var nowLabel = "";
        var footnote = "";
        for (var i = 0; i < _eventRows.Count; i++)
        {
            var row = _eventRows[i];
            var active = i < items.Count;
            Show(row.Root, active);
            if (!active)
                continue;

            var item = items[i];
            // 0 done, 1 failed, 2 now, 3 skipped, 4 armed.
            var state = item.State switch
            {
                FlightScriptProgressState.Complete => 0,
                FlightScriptProgressState.Active => failed ? 1 : runner.Completed ? 0 : 2,
                _ => runner.Completed ? 3 : 4,
            };

            // The Active step and only the first Pending one expand. For Complete, Active,
            // Pending, Pending, rows 1 and 2 expand and row 3 does not, because armed is set by
            // then.
            var expand = item.State == FlightScriptProgressState.Active
                || (item.State == FlightScriptProgressState.Pending && !armed);
            if (item.State == FlightScriptProgressState.Pending && expand)
                armed = true;
            // Details are dropped once the runner is completed, so finished programs show no
            // notes.
            var detail = expand && !runner.Completed && !string.IsNullOrWhiteSpace(item.Detail)
                ? item.Detail : "";
            if (row.DetailText != detail)
            {
                row.DetailText = detail;
                row.Detail.Text = detail;
            }
            Show(row.Detail, !AppTheme.UseDesktopFlightHud && detail.Length > 0);
            // The footnote takes the first non-empty detail in list order.
            if (footnote.Length == 0 && detail.Length > 0)
                footnote = detail;
            if (nowLabel.Length == 0 && item.State == FlightScriptProgressState.Active)
                nowLabel = item.Label;

            // State 0–4 fits the low 4 bits. Example: label hash 5 with state 2 gives 5 << 4 | 2 =
            // 82.
            var key = ((long)item.Label.GetHashCode() << 4) | state;
            if (row.Key == key)
                continue;
            row.Key = key;
            row.Line.SetLabel(0, item.Label);
            var (word, color) = state switch
            {
                0 => (Loc.T("Done"), AppTheme.Deck.Label),
                1 => (Loc.T("Failed"), AppTheme.Deck.Red),
                2 => (Loc.T("Now"), AppTheme.Deck.Green),
                3 => (Loc.T("Skipped"), AppTheme.Deck.Unit),
                _ => (Loc.T("Armed"), AppTheme.Deck.Unit),
            };
            row.Line.SetValue(0, word, "", color);
        }

        if (_nowLabel != nowLabel)
            _nowLabel = nowLabel;

        _eventDetail!.Text = footnote;
        _eventDetail.TooltipText = footnote;
        // The list and its rule hide together when the program reports no steps.
        Show(_events!, items.Count > 0);
        Show(_eventsRule!, items.Count > 0);
    }

    /// <summary>One step line: its label and lamp row over a hidden detail note.</summary>
    private EventRow NewEventRow()
    {
        var root = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        root.AddThemeConstantOverride("separation", 0);
        var line = new DeckReadoutGrid { MinValueWidth = 40f };
        line.AddRow("");
        root.AddChild(line);
        var detail = new DeckNote { Visible = false };
        root.AddChild(detail);
        _events!.AddChild(root);
        return new EventRow { Root = root, Line = line, Detail = detail };
    }

    /// <summary>Plain displays render as key-value readouts, gauge displays as bars, both in
    /// script order; both leave the block when the program has none.</summary>
    private void RefreshDisplays(FlightProgramRunner? visual)
    {
        // Zero when no FlightProgramRunner, which hides every readout and gauge below.
        var count = visual?.DisplayCount ?? 0;
        var rowIndex = 0;
        var gaugeIndex = 0;
        var name = "";
        var type = default(ProgramType);
        var value = 0d;
        var gauge = false;
        var max = 0d;
        for (var i = 0; i < count; i++)
        {
            // A display that fails to read consumes no row or gauge slot, so later displays move
            // up.
            if (!visual!.TryGetDisplay(
                    i, out name, out type, out value, out gauge, out max))
                continue;
            if (gauge)
                SetGauge(gaugeIndex++, name, type, value, max);
            else
                SetDisplayValue(rowIndex++, name, type, value);
        }

        // Retire rows the program no longer has.
        for (var i = rowIndex; i < _displayRows.Count; i++)
            _displayValues!.SetRowVisible(_displayRows[i].Row, false);
        for (var i = gaugeIndex; i < _gaugeBars.Count; i++)
            Show(_gaugeBars[i].Bar, false);
        Show(_displayValues!, rowIndex > 0);
        Show(_gauges!, gaugeIndex > 0);
        Show(_displaysRule!, rowIndex + gaugeIndex > 0);
    }

    private void SetDisplayValue(int index, string name, ProgramType type, double value)
    {
        // Grid rows are created on demand and never removed; surplus rows are hidden after the
        // loop.
        while (_displayRows.Count <= index)
            _displayRows.Add((_displayValues!.AddRow(""), long.MinValue));
        var (row, key) = _displayRows[index];
        _displayValues!.SetRowVisible(row, true);
        // The name's hash goes into the high bits, so either a new value or a renamed display
        // forces a redraw.
        var valueKey = HudValueFormat.Key(value, type) ^ ((long)name.GetHashCode() << 32);
        if (valueKey == key)
            return;
        _displayRows[index] = (row, valueKey);
        _displayValues.SetLabel(row, name);
        HudValueFormat.Format(value, type, null, null, out var amount, out var unit);
        // Non-finite values are drawn in the dim label colour instead of ink.
        _displayValues.SetValue(row, amount, unit, double.IsFinite(value) ? AppTheme.Deck.Ink : AppTheme.Deck.Label);
    }

    private void SetGauge(int index, string name, ProgramType type, double value, double max)
    {
        while (_gaugeBars.Count <= index)
        {
            var bar = new DeckBar
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                LabelWidth = _gaugeLabelWidth,
                ValueWidth = _gaugeValueWidth
            };
            _gauges!.AddChild(bar);
            _gaugeBars.Add((bar, long.MinValue, "", ""));
        }

        var (gauge, key, text, label) = _gaugeBars[index];
        Show(gauge, true);
        // The reference check is a fast path; the string comparison decides.
        if (!ReferenceEquals(label, name) && label != name)
        {
            GrowGaugeColumn(ref _gaugeLabelWidth, DeckBar.DesignWidth(name), label: true);
            _gaugeBars[index] = (gauge, key, text, name);
        }
        var valueKey = HudValueFormat.Key(value, type);
        if (valueKey != key)
        {
            HudValueFormat.Format(value, type, null, null, out var amount, out var unit);
            // The unit follows the amount after a space; with no unit, the amount stands alone.
            text = unit.Length > 0 ? amount + " " + unit : amount;
            _gaugeBars[index] = (gauge, valueKey, text, name);
            GrowGaugeColumn(ref _gaugeValueWidth, DeckBar.DesignWidth(text) + 4f, label: false);
        }
        // For example, value 30 and max 120 give 0.25, value 150 clamps to 1, and a non-finite
        // value or max of 0 or below gives an empty bar.
        var fraction = double.IsFinite(value) && max > 0d
            ? (float)Math.Clamp(value / max, 0d, 1d)
            : 0f;
        gauge.Set(name, text, fraction, AppTheme.Deck.Ink);
    }

    /// <summary>Growth-only column width for the gauge bars: a wider name or value re-lays every
    /// live bar, so no bar's text can clip.</summary>
    private void GrowGaugeColumn(ref float column, float needed, bool label)
    {
        if (needed <= column)
            return;
        // Rounded up, e.g. a needed 80.3 becomes 81, and every existing bar is resized so all
        // columns line up.
        column = Mathf.Ceil(needed);
        foreach (var (bar, _, _, _) in _gaugeBars)
        {
            if (label)
                bar.LabelWidth = column;
            else
                bar.ValueWidth = column;
            bar.UpdateMinimumSize();
            bar.QueueRedraw();
        }
    }

    /// <summary>The program's signal keys: rebuilt only when the program instance or the vessel
    /// changes; each refresh relabels and recolours key i from the program's button i, and
    /// disables the keys while the program is finished or the link is lost.</summary>
    private void RefreshSignals(FlightProgramRunner? visual, string vesselId)
    {
        var program = visual?.Program;
        if (!ReferenceEquals(program, _signalsProgram) || vesselId != _signalsVessel)
        {
            _signalsProgram = program;
            _signalsVessel = vesselId;
            // Old keys are detached and queued for freeing before new ones are built.
            foreach (var (key, _) in _signalKeys)
            {
                _signals!.RemoveChild(key);
                key.QueueFree();
            }
            _signalKeys.Clear();
            _signalKeysTooltipped = -1;
            if (visual is not null)
                foreach (var signal in visual.PlayerSignals)
                {
                    var key = new DeckSignalKey { Text = signal };
                    // Copied into a per-iteration local so each key's handler sends its own signal
                    // name.
                    var text = signal;
                    key.Pressed += () => _services.Automation()?.PressSignal(text);
                    _signals!.AddChild(key);
                    _signalKeys.Add((key, signal));
                }
        }
        var relevant = visual is not null && !visual.Completed;
        var linkLocked = _services.Automation()?.LinkLocked ?? false;
        for (var i = 0; i < _signalKeys.Count; i++)
        {
            var (key, template) = _signalKeys[i];
            // Keys only exist while visual was non-null for the same program. A null visual
            // changes the program to null, which rebuilds the list empty, so the loop never runs
            // with visual null.
            key.Text = visual!.ButtonText(i) ?? template;
            var color = visual.ButtonColor(i);
            key.Muted = color == ProgramColor.Default;
            key.Lamp = LampOf(color);
            // Keys stay in place but are disabled once the program has finished or the link is
            // lost.
            SetDisabled(key, !relevant || linkLocked);
        }
        // Tooltips are rewritten only when the link lock flips or the key set was rebuilt.
        if (linkLocked != _signalKeysLinkLock || _signalKeys.Count != _signalKeysTooltipped)
        {
            _signalKeysLinkLock = linkLocked;
            _signalKeysTooltipped = _signalKeys.Count;
            var tip = linkLocked ? CommLinkText.ProgramCommandsBlocked : "";
            for (var i = 0; i < _signalKeys.Count; i++)
                _signalKeys[i].Key.TooltipText = tip;
        }
        // On the desktop profile the keys stay visible, disabled, after the program finishes.
        Show(_signals!, _signalKeys.Count > 0 && (relevant || AppTheme.UseDesktopFlightHud));
    }

    /// <summary>Sets the disabled state only when it changes.</summary>
    private static void SetDisabled(DeckKey key, bool disabled)
    {
        if (key.Disabled != disabled)
            key.Disabled = disabled;
    }

    /// <summary>The deck swatch for a signal's programmed colour, transparent (lamp off) for
    /// <c>unchanged</c> and colours without a swatch.</summary>
    private static Color LampOf(ProgramColor color) =>
        color == ProgramColor.Default ? Colors.Transparent : ProgramColorStyle.DeckOf(color) ?? Colors.Transparent;

    /// <summary>The player's own command keys: Pause/Resume, Take over, Adjust, Values, Log and
    /// Reboot, shown and enabled by the program's state, the link and the stop lock.</summary>
    private void RefreshControls(ScriptStatusPanel panel, IFlightAutomation runner, FlightProgramRunner? visual)
    {
        // Only these two runner types get controls at all.
        var live = runner is ProgramRunner or FlightProgramRunner;
        var relevant = live && !runner.Completed;
        ScriptStatusPanel.StatusText(runner, out _, out var paused);

        // On desktop the pause key turns into Reboot once the program has finished, so the
        // separate Reboot key only shows on the other profile.
        var pause = AppTheme.UseDesktopFlightHud;
        var linkLocked = panel.LinkLocked;
        _pause!.Text = runner.Completed && pause
            ? Loc.T("Reboot")
            : paused
                ? Loc.T("Resume")
                : Loc.T("Pause");
        Show(_pause!, relevant || (pause && visual is not null));
        // Pause is blocked by the stop lock only, not by a lost link.
        SetDisabled(_pause, panel.StopLocked);
        Show(_takeOver!, relevant || pause);
        SetDisabled(_takeOver!, !relevant || panel.StopLocked);
        Show(_adjust!, visual is not null && panel.HasAdjustable && (relevant || pause));
        SetDisabled(_adjust!, !relevant || linkLocked);
        SetDisabled(_reboot!, linkLocked);
        var stopLocked = panel.StopLocked;
        // The tooltips and the link row change together, only when either lock flips.
        if (linkLocked != _keysShowLinkLock || stopLocked != _keysShowStopLock)
        {
            _keysShowLinkLock = linkLocked;
            _keysShowStopLock = stopLocked;
            _pause.TooltipText = stopLocked ? CommLinkText.ProgramCommandsBlocked : Loc.T(PauseTooltip);
            _takeOver!.TooltipText = stopLocked ? CommLinkText.ProgramCommandsBlocked : Loc.T(TakeOverTooltip);
            _adjust!.TooltipText = linkLocked ? CommLinkText.ProgramCommandsBlocked : Loc.T(AdjustTooltip);
            _reboot!.TooltipText = linkLocked ? CommLinkText.ProgramCommandsBlocked : Loc.T(RebootTooltip);
            _status!.SetRowVisible(_linkRow, linkLocked);
        }
        Show(_values!, visual is not null && visual.WatchCount > 0);
        Show(_log!, live && panel.ProgramLogRequested is not null);
        // An unset ProgramLogShown callback reads as lamp off.
        var lit = panel.ProgramLogShown?.Invoke() == true
            ? DeckAnnunciator.Lamp.On
            : DeckAnnunciator.Lamp.Off;
        if (_log!.State != lit)
            _log.State = lit;
        Show(_reboot!, !pause && visual is { Completed: true });
        Show(_controls!, live);
        Show(_controlsRule!, live);
        // Depends on RefreshSignals having already set _signals.Visible this refresh.
        Show(_keysRule!, _signals!.Visible);
    }

    /// <summary>
    /// Writing Visible only on a change avoids needless updates on the node.
    /// </summary>
    private static void Show(CanvasItem item, bool visible)
    {
        if (item.Visible != visible)
            item.Visible = visible;
    }
}
