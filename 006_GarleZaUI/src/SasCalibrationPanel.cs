using System;
using System.Globalization;
using Godot;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.UI;

/// <summary>
/// The SAS calibration editor: a dial and a degree box. The dial snaps to 45°, the
/// box is exact, and the buttons serve whoever uses the panel without a pointer.
///
/// The panel holds only what the player is typing. Where the value is shown, and
/// which value they are editing, are asked for afresh as <see cref="Context"/>: the
/// stage can change between frames, and a panel that remembered it would show a
/// vehicle that is no longer there.
/// </summary>
public partial class SasCalibrationPanel : VBoxContainer
{
    /// <summary>Where the vehicle is, and the calibration that is being edited.</summary>
    /// <remarks>
    /// <paramref name="ResetValue"/> is the angle RESET puts the arrow back to, for
    /// an in-flight edit. Outside flight a stage only holds a calibration it set on
    /// purpose, and RESET clears that rather than restoring one it inherited, so the
    /// context has to say which of the two it is.
    /// </remarks>
    public readonly record struct Context(int? StageIndex, double Value, bool StageOverrides,
        bool InFlight = false, double ResetValue = 0);

    /// <summary>Called before the value is shown, and to show a value from code.</summary>
    public Func<Context> GetContext = null!;
    /// <summary>
    /// Takes a normalized angle in radians. Null clears the stage's own calibration, so the stage
    /// keeps the previous one.
    /// </summary>
    public Action<double?> SetCalibration = null!;
    /// <summary>Called at the first value one drag of the dial sends.</summary>
    public Action? OnEditGestureStarted;
    /// <summary>Called when the pointer lets go of the dial after a drag.</summary>
    public Action? OnEditGestureEnded;

    /// <summary>
    /// Step sizes are in degrees and are converted to radians only when a step is applied.
    /// </summary>
    private const double FineStepDegrees = 1;
    private const double CoarseStepDegrees = 10;

    private Label _scope = null!;
    private Label _hint = null!;
    private SasCalibrationDial _dial = null!;
    private LineEdit _degrees = null!;
    /// <remarks>The last thing shown, so <see cref="Refresh"/> runs once a change.</remarks>
    private Context? _shown;
    /// <remarks>
    /// Open between the first value a drag sends and the pointer leaving the dial,
    /// so one drag is one undo step rather than one per frame.
    /// </remarks>
    private bool _gesture;
    /// <remarks>What is in the box is one the player typed, and not yet shown.</remarks>
    private bool _textEdited;
    /// <summary>
    /// Raised while ShowDegrees writes the box, so the TextChanged this causes is not taken for the
    /// player typing.
    /// </summary>
    private bool _settingText;

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8)));

        _scope = UiKit.MonoLabel("", 11, AppTheme.TextSecondary);
        AddChild(_scope);

        _dial = new SasCalibrationDial
        {
            Name = "Dial",
            CustomMinimumSize = AppTheme.Size(168, 168),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            TooltipText = GarleZa.Loc.T("Drag to turn the SAS arrow. It locks at every 45°."),
        };
        _dial.AngleChanged = angle =>
        {
            // The gesture opens at the first value a drag sends, not at the press. A click that
            // never moves the dial opens no undo step.
            if (!_gesture)
            {
                _gesture = true;
                OnEditGestureStarted?.Invoke();
            }
            Apply(angle);
        };
        // EndGesture does nothing unless a drag actually sent a value.
        _dial.DragFinished = EndGesture;
        AddChild(_dial);

        // The degree box with a coarse and a fine step either side.
        var dialRow = new HBoxContainer();
        dialRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        AddChild(dialRow);

        AddStep(dialRow, -CoarseStepDegrees);
        AddStep(dialRow, -FineStepDegrees);

        _degrees = new LineEdit
        {
            Name = "Degrees",
            Alignment = HorizontalAlignment.Center,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ExpandToTextLength = false,
            MaxLength = 16,
            VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.NumberDecimal,
            TooltipText = GarleZa.Loc.T("Arrow angle in degrees. Positive turns clockwise."),
        };
        UiKit.ApplyLineEdit(_degrees, new Vector2(64, 32), 12);
        _degrees.TextChanged += _ =>
        {
            if (!_settingText) _textEdited = true;
        };
        _degrees.TextSubmitted += _ =>
        {
            // Commit comes before ReleaseFocus. The FocusExited that follows then finds
            // _textEdited already cleared, so the value is applied once, not twice.
            CommitText();
            _degrees.ReleaseFocus();
        };
        _degrees.FocusExited += CommitText;
        dialRow.AddChild(_degrees);

        AddStep(dialRow, FineStepDegrees);
        AddStep(dialRow, CoarseStepDegrees);

        var utilityRow = new HBoxContainer();
        utilityRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));
        AddChild(utilityRow);

        AddButton(utilityRow, GarleZa.Loc.T("RESET"), Reset);
        // Angles are in radians, so PI/2 is the 90° turn.
        AddButton(utilityRow, GarleZa.Loc.T("ROTATE 90°"), () => Apply(CurrentValue() + Math.PI / 2));

        _hint = UiKit.SansLabel("", 11, AppTheme.TextSecondary);
        _hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _hint.CustomMinimumSize = new Vector2(AppTheme.S(120), 0);
        AddChild(_hint);

        Refresh(force: true);
    }

    /// <remarks>
    /// A blueprint opens, and a rocket is planned, mid drag, or a new one built.
    /// Polling keeps the panel honest about all of them without the builder raising
    /// an event for each and this panel subscribing to reach it.
    /// </remarks>
    public override void _Process(double delta) => Refresh(force: false);

    /// <summary>
    /// Show the calibration <see cref="GetContext"/> currently names.
    /// </summary>
    /// <param name="force">Show it again even if nothing shown has changed.</param>
    public void Refresh(bool force)
    {
        // GetContext is null until the owner assigns it, including when _Ready first refreshes.
        if (GetContext == null) return;
        var context = GetContext();
        // Record struct equality compares every field. Polling every frame therefore redraws only
        // when the stage, value, override, flight state or reset value changes.
        if (!force && _shown == context) return;
        _shown = context;
        var (stageIndex, value, stageOverrides, inFlight, _) = context;

        // The dial always follows the context, even while the box holds typed text.
        _dial.Angle = value;
        // Text the player is typing is not overwritten, even by polling.
        if (!_textEdited) ShowDegrees(value);

        if (inFlight)
        {
            _scope.Text = GarleZa.Loc.T("IN FLIGHT");
            _hint.Text = GarleZa.Loc.T(
                "Time is held and your craft is shown upright, as built. Turn the arrow to the direction SAS should treat as the nose.");
        }
        else if (stageIndex is { } index)
        {
            // The stage index is zero-based, so it is shown one-based.
            _scope.Text = GarleZa.Loc.F("STAGE {0}", index + 1);
            _hint.Text = stageOverrides
                ? GarleZa.Loc.F(
                    "Stage {0} sets this calibration when it fires, replacing any change made in flight. RESET makes it keep the previous calibration.",
                    index + 1)
                : GarleZa.Loc.F("Stage {0} keeps the previous calibration until you change it.", index + 1);
        }
        else
        {
            _scope.Text = GarleZa.Loc.T("AT LAUNCH");
            _hint.Text = GarleZa.Loc.T(
                "Up is the nose as built. SAS points the arrow at the direction it tracks. Select a stage to change it when that stage fires.");
        }
    }

    /// <summary>
    /// The calibration being edited right now, which the stage and in-flight context
    /// settle per call.
    /// </summary>
    private double CurrentValue() => GetContext().Value;

    /// <summary>
    /// Set the calibration, normalized, and show the result.
    /// </summary>
    private void Apply(double angle)
    {
        // Cleared so the forced Refresh rewrites the box with the committed value.
        _textEdited = false;
        SetCalibration(SasCalibrationAngle.Normalize(angle));
        Refresh(force: true);
    }

    /// <summary>
    /// For a stage outside flight, clear its calibration; otherwise set the value the context resets to.
    /// A typed value that is not yet committed is dropped.
    /// </summary>
    private void Reset()
    {
        var context = GetContext();
        // In flight or with no stage, RESET sets ResetValue, which is 0 unless the context gives
        // one. With a stage outside flight, it clears the stage's calibration.
        if (context.InFlight || context.StageIndex == null) Apply(context.ResetValue);
        else
        {
            // Any uncommitted typed value is dropped, so the box shows what RESET left.
            _textEdited = false;
            SetCalibration(null);
            Refresh(force: true);
        }
    }

    /// <summary>Show a calibration in degrees, without sending it back as an edit.</summary>
    private void ShowDegrees(double value)
    {
        // Invariant culture always writes a point as the decimal separator, whatever the player's
        // locale.
        var text = SasCalibrationAngle.ToDegrees(value).ToString(CultureInfo.InvariantCulture);
        // Skipping equal text avoids a needless write each time the panel refreshes.
        if (_degrees.Text == text) return;
        _settingText = true;
        _degrees.Text = text;
        _settingText = false;
    }

    /// <summary>The pointer has let go of the dial: the drag is one undo step.</summary>
    private void EndGesture()
    {
        if (!_gesture) return;
        _gesture = false;
        OnEditGestureEnded?.Invoke();
    }

    /// <summary>Close an edit the box still holds when the panel itself is hidden.</summary>
    /// <remarks>
    /// Focus losing the box does this already, but closing the panel never moves
    /// focus, so the typed value would otherwise be left uncommitted.
    /// </remarks>
    public void CommitPendingEdit()
    {
        CommitText();
    }

    /// <summary>Use what the degree box holds if the player has typed into it.</summary>
    private void CommitText()
    {
        if (!_textEdited) return;
        // This is cleared before parsing. If the text does not parse, the forced Refresh puts the
        // value in force back into the box instead of leaving the rejected text.
        _textEdited = false;

        if (SasCalibrationAngle.ParseDegrees(_degrees.Text) is { } value) Apply(value);
        else Refresh(force: true);
    }

    /// <summary>One nudge of <paramref name="degrees"/>, from the value in force.</summary>
    private void AddStep(HBoxContainer row, double degrees)
    {
        // "+0;-0" labels the buttons "+10", "+1", "-1", "-10". The step is converted to radians,
        // so +10 adds about 0.1745.
        AddButton(row, degrees.ToString("+0;-0", CultureInfo.InvariantCulture),
            () => Apply(CurrentValue() + degrees * Math.PI / 180))
            .SizeFlagsHorizontal = SizeFlags.Fill;
    }

    private static Button AddButton(HBoxContainer row, string text, Action action)
    {
        var button = UiKit.Button(text, new Vector2(36, 32), null, 12);
        button.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        button.Pressed += () => action();
        row.AddChild(button);
        return button;
    }
}
