using System.Collections.Generic;
using Godot;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using static GarleZa.Loc;

namespace GarleZa.UI;

/// <summary>The flight program's mid-flight question (<c>ask</c>), shown as a live centred modal over
/// an untouched flight.</summary>
///
/// <remarks>
/// <para>
/// The app keeps one of these and <see cref="Update"/>s it every frame over the running scene.
/// It polls the vessel's <see cref="FlightProgramRunner"/> for a pending question, opens a
/// <see cref="UiModal"/> carrying the answer control, and submits the answer as program input.
/// Closing the modal any other way, such as pressing Escape, sends the script a cancel.
/// </para>
/// <para>
/// When the script asks for the pause and the game is not networked, the prompt holds time warp
/// while it is live. Closing the modal releases the warp hold.
/// </para>
/// </remarks>
internal sealed class ScriptAskPrompt
{
    /// <summary>Spin box step of zero, so the control does not round the program input.</summary>
    private const double AdjustInputResolution = 0;

    /// <summary>Bound used in place of an infinite minimum or maximum.</summary>
    private const double UnboundedInput = 1e12;

    private UiModal _modal;
    private string _shownBlockId;
    private double _shownAskedAt;
    private bool _resolved;

    /// <summary>The last prompt this screen answered, cancelled or stopped, remembered so the modal's
    /// mid-close frame cannot paint the same prompt a second time before the runner moves on.</summary>
    private (string blockId, double askedAt)? _answered;

    /// <summary>Warp index the prompt suspended, when the script asked for the pause and the sim was running.</summary>
    private int? _heldWarpIndex;
    private Simulator _heldSimulator;

    /// <summary>Whether the prompt currently owns the screen.</summary>
    public bool IsOpen => _modal != null;

    /// <summary>
    /// Bring the prompt in step with the runner each frame: open it over the supplied host
    /// when the script is waiting on the player, leave it be while the modal is up, and
    /// withdraw it the moment the runner has no pending question.
    /// </summary>
    public void Update(FlightProgramRunner runner, Simulator simulator, Node modalHost,
        ProgramInputQueue inputs, string vesselId, bool networked)
    {
        // A freed or closing modal is dropped first, so a prompt whose modal is mid-close is not
        // mistaken for one still showing, and any warp hold goes with it.
        if (_modal != null && (!GodotObject.IsInstanceValid(_modal) || _modal.IsClosing))
            ReleaseModal();

        if (runner is null || !runner.TryGetPendingAsk(out var request))
        {
            // With no question pending, the answered prompt is forgotten, so a later prompt with
            // the same block id and ask time can open again.
            _answered = null;
            if (_modal != null) Withdraw();
            return;
        }
        // The prompt the modal is already showing stays up.
        if (_modal != null && _shownBlockId == request.BlockId && _shownAskedAt == request.AskedAt)
            return;
        // This screen already answered, cancelled or stopped this prompt, and its input has not
        // been consumed yet, so the runner still reports it pending. Reopening the prompt would
        // warp a second time. A networked screen keeps offering it.
        if (_modal is null && !networked && _answered is var (blockId, askedAt)
                && blockId == request.BlockId && askedAt == request.AskedAt
            && (inputs.Count > 0 || simulator?.Input.ProgramParameterName != null
                || simulator?.Input.ProgramTakeOverRequested == true))
        {
            return;
        }
        // A modal for a different prompt is up: replace it with a fresh one.
        if (_modal != null) Withdraw();
        Open(request, runner, simulator, modalHost, inputs, vesselId, networked);
    }

    /// <summary>Take the prompt down without sending the script an answer.</summary>
    public void Withdraw()
    {
        // Set before closing, so the Closing handler sends the script no cancel.
        _resolved = true;
        // Kept in a local because ReleaseModal clears the field before the modal is closed.
        var modal = _modal;
        ReleaseModal();
        if (modal != null && GodotObject.IsInstanceValid(modal) && !modal.IsClosing)
            modal.Close();
    }

    /// <summary>Forget the modal and put the time warp back, once the prompt no longer owns the screen.</summary>
    private void ReleaseModal()
    {
        _modal = null;
        _shownBlockId = null;
        ResumeWarp();
    }

    /// <summary>Open the centred modal asking <paramref name="request"/>'s question, with its answer control and its answer/cancel actions.</summary>
    private void Open(FlightProgramRunner.AskRequest request, FlightProgramRunner runner,
        Simulator simulator, Node modalHost, ProgramInputQueue inputs, string vesselId, bool networked)
    {
        _resolved = false;
        _shownBlockId = request.BlockId;
        _shownAskedAt = request.AskedAt;
        // Hold time warp while the script waits for its answer, unless networked: networked
        // time is shared by every client, so a local hold would move a shared clock out from
        // under the other players.
        if (request.PauseGame && !networked && simulator is not null)
            HoldWarp(simulator);
        var modal = UiModal.Open(modalHost, request.Label.ToUpperInvariant());
        _modal = modal;
        if (!string.IsNullOrWhiteSpace(request.Prompt))
        {
            var promptLabel = UiKit.BodyLabel(request.Prompt, 11, AppTheme.TextSecondary);
            promptLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            modal.Content.AddChild(promptLabel);
        }
        // Every answer path reads this local, in program units. A bool is carried as 1 or 0.
        double value = request.Current;
        if (request.Type.Kind == ProgramValueKind.Boolean)
        {
            modal.Content.AddChild(UiKit.ToggleRow(request.Label, value != 0, enabled => value = enabled ? 1 : 0));
        }
        else
        {
            var unit = request.Type.Unit;
            if (unit != ProgramUnit.Scalar)
                modal.Content.AddChild(UiKit.SectionLabel(T(ProgramUnitDisplay.Label(unit)).ToUpperInvariant()));
            var input = new SpinBox
            {
                Step = AdjustInputResolution,
                MinValue = double.IsFinite(request.Minimum) ? ProgramUnitDisplay.ToDisplay(request.Minimum, unit) : -UnboundedInput,
                MaxValue = double.IsFinite(request.Maximum) ? ProgramUnitDisplay.ToDisplay(request.Maximum, unit) : UnboundedInput,
                // The display-unit step the arrows advance by, then the display unit the
                // control shows the value in.
                CustomArrowStep = ProgramUnitDisplay.ArrowStep(unit),
                Suffix = ProgramUnitDisplay.Suffix(unit).Trim(),
                Value = ProgramUnitDisplay.ToDisplay(value, unit),
                CustomMinimumSize = AppTheme.Size(0, 44),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SelectAllOnFocus = true,
            };
            UiKit.ApplyLineEdit(input.GetLineEdit(), fontSize: 14);
            // The spin box works in display units. Converting back keeps the answer in the
            // script's own unit.
            input.ValueChanged += changed => value = ProgramUnitDisplay.FromDisplay(changed, unit);
            modal.Content.AddChild(input);
            // Deferred so the line edit can take focus once it is in the tree. The guard covers a
            // modal freed before then.
            Callable.From(() => { if (GodotObject.IsInstanceValid(input)) input.GetLineEdit().GrabFocus(); }).CallDeferred();
        }
        string answerName = "ask:answer";
        // Escape and CANCEL both end here. An unresolved close sends the script a cancel with
        // value 0.
        modal.Closing += () =>
        {
            if (_resolved) return;
            _resolved = true;
            _answered = (request.BlockId, request.AskedAt);
            ResumeWarp();
            inputs.EnqueueParameter(vesselId, runner, "ask:cancel", 0);
        };
        // Stopping sends no program input. Marking the prompt resolved first keeps the Closing
        // handler from also sending a cancel.
        modal.AddAction(T("STOP PROGRAM"), () =>
        {
            _resolved = true;
            _answered = (request.BlockId, request.AskedAt);
            ResumeWarp();
            if (simulator is not null)
                simulator.Input.ProgramTakeOverRequested = true;
            modal.Close();
        }, destructive: true);
        // Closes only. The Closing handler sends the cancel.
        modal.AddAction(T("CANCEL"), modal.Close);
        modal.AddAction(T("ANSWER"), () =>
        {
            // Marked resolved first, so the closing handler does not also send a cancel.
            _resolved = true;
            _answered = (request.BlockId, request.AskedAt);
            ResumeWarp();
            inputs.EnqueueParameter(vesselId, runner, answerName, value);
            modal.Close();
        }, primary: true);
    }

    /// <summary>Hold the warp off for the prompt's lifetime. Holding an already-held warp is a no-op and never moves the saved index.</summary>
    private void HoldWarp(Simulator simulator)
    {
        var warp = simulator.TimeWarp;
        // An already-held warp keeps its saved index, so the later resume restores the index from
        // before the first hold.
        if (warp.CommandedIndex == -4) return;
        _heldSimulator = simulator;
        _heldWarpIndex = warp.CommandedIndex;
        warp.SetCommandedIndex(-4);
    }

    private void ResumeWarp()
    {
        // Restores only while the warp is still at the held index. A warp the player changed
        // during the prompt is left as it is.
        if (_heldWarpIndex is int index
            && _heldSimulator is not null
            && _heldSimulator.TimeWarp.CommandedIndex == -4)
        {
            _heldSimulator.TimeWarp.SetCommandedIndex(index);
        }
        // Cleared either way, so a second call does nothing.
        _heldWarpIndex = null;
        _heldSimulator = null;
    }
}

/// <summary>
/// A vessel's keyboard: the script's hotkeys, asked each frame from the foregrounded vessel's
/// runner and mapped onto physical keys.
/// </summary>
/// <remarks>
/// <para>
/// The vessel holds only the abstract side: the script's key NAME and the signal its press shows
/// as (<see cref="ProgramHotkeys"/>). The physical Godot key is bound here from the name. Keys are
/// bound only for a running, unpaused program.
/// </para>
/// <para>
/// Consumption: an intercepted key's default action is unmapped (<c>GameKeyMap.SetSuppressedKeys</c>)
/// while bound, so the app's global action handling never sees that key.
/// </para>
/// </remarks>
internal sealed class ScriptPlayerInput
{
    /// <summary>
    /// Presses with any of these modifiers never raise a script signal.
    /// </summary>
    private const KeyModifierMask SystemModifiers = KeyModifierMask.MaskCtrl
        | KeyModifierMask.MaskMeta | KeyModifierMask.MaskAlt;

    private readonly List<Key> _keys = [];
    private readonly List<string> _signals = [];
    private readonly HashSet<Key> _intercepted = [];
    private FlightProgramRunner _keyRunner;
    private FlightProgramRunner _noticeRunner;
    private int _noticesSeen;

    /// <summary>
    /// Announce one foregrounded script notice, with the tint the script's color maps to.
    /// Left unset, notices are not announced.
    /// </summary>
    public System.Action<string, UiColor?> NoticeSink;

    /// <summary>Map a <c>keymap.Key</c> name onto Godot's physical key.</summary>
    public static bool TryMapKey(string name, out Key key)
    {
        key = Key.None;
        // Digits are named Key0..Key9 on Godot's side.
        if (name.Length == 1 && name[0] is >= '0' and <= '9')
        {
            // Godot's digit keys are consecutive, so "7" maps to Key0 + 7 = Key7.
            key = Key.Key0 + (name[0] - '0');
            return true;
        }
        // Godot spells these two keycaps differently than the script does.
        switch (name)
        {
            case "Quote":
                key = Key.Apostrophe;
                return true;
            case "Backtick":
                key = Key.Quoteleft;
                return true;
        }
        // A name that parses to Key.None counts as unmapped.
        return System.Enum.TryParse(name, out key) && key != Key.None;
    }

    public void Update(IFlightAutomation automation)
    {
        var runner = automation as FlightProgramRunner;
        UpdateNotices(runner);
        // A completed or paused runner binds no keys.
        var foreground = runner is { Completed: false, Paused: false } ? runner : null;
        // Keys are rebuilt only when the foreground runner changes, not on every frame.
        if (foreground == _keyRunner) return;
        _keyRunner = foreground;
        _keys.Clear();
        _signals.Clear();
        _intercepted.Clear();
        if (foreground is not null)
        {
            // PlayerKeys and PlayerKeyIntercepts are read in parallel by index. Skipping
            // unmappable names keeps _keys and _signals parallel with each other.
            for (int i = 0; i < foreground.PlayerKeys.Count; i++)
            {
                if (!TryMapKey(foreground.PlayerKeys[i], out var mapped)) continue;
                _keys.Add(mapped);
                _signals.Add(ProgramHotkeys.SignalName(foreground.PlayerKeys[i]));
                if (foreground.PlayerKeyIntercepts[i])
                    _intercepted.Add(mapped);
            }
        }
        // Called even with an empty set, so keys suppressed for the previous runner get their
        // default actions back.
        GameKeyMap.SetSuppressedKeys(FrontendHost.Current?.Settings, _intercepted);
    }

    /// <summary>The signal a bound key press raises, or <c>null</c> for any other press.</summary>
    public string SignalFor(InputEventKey key)
    {
        if (!key.Pressed || key.Echo || _keys.Count == 0
            || (key.GetModifiersMask() & SystemModifiers) != 0) return null;
        // The physical keycode is preferred, so a binding follows the key's position on the
        // keyboard. Keycode is used when no physical code is reported.
        var press = key.PhysicalKeycode != Key.None ? key.PhysicalKeycode : key.Keycode;
        // If a key is bound twice, the first binding's signal wins.
        for (int i = 0; i < _keys.Count; i++)
            if (_keys[i] == press) return _signals[i];
        return null;
    }

    /// <summary>Drop the claims, returning the intercepted keys to their default actions.</summary>
    public void Release()
    {
        _keyRunner = null;
        _keys.Clear();
        _signals.Clear();
        _intercepted.Clear();
        // Passes the now-empty set, which lifts every suppression.
        GameKeyMap.SetSuppressedKeys(FrontendHost.Current?.Settings, _intercepted);
    }

    /// <summary>
    /// Announce each script notice once, in order, as it appears in the runner's log. The first
    /// frame against a runner — unless it continues the same flight as the previous runner —
    /// only remembers where the log stands, so a running program does not replay its whole log.
    /// </summary>
    private void UpdateNotices(FlightProgramRunner runner)
    {
        if (runner is null)
        {
            _noticeRunner = null;
            return;
        }
        if (runner != _noticeRunner)
        {
            // For the first runner, or one from a different flight, announcing starts after the
            // current serial, so the existing log is not replayed.
            if (_noticeRunner is null || !_noticeRunner.SameFlightAs(runner))
                _noticesSeen = runner.NoticeSerial;
            _noticeRunner = runner;
        }
        int latest = runner.NoticeSerial;
        // A serial below what was already announced means the log restarted; rejoin it
        // where it now stands.
        if (latest < _noticesSeen) _noticesSeen = latest;
        for (int serial = _noticesSeen + 1; serial <= latest; serial++)
        {
            // A serial with no retrievable notice is skipped, but still counts as seen.
            if (!runner.TryGetNotice(serial, out var message, out var color)) continue;
            // The script's color maps onto a notice tint.
            NoticeSink?.Invoke(message, ProgramColorStyle.NoticeTint(color));
        }
        _noticesSeen = latest;
    }
}
