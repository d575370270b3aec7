/*
 * A horizontal inspector row holds one clamped double value, which can be edited in three ways:
 * typing into the box, pressing Up/Down, or dragging the caption sideways. Typed text is parsed by
 * NumberInput.TryParseMath and committed on submit or when focus leaves the box. Key presses and
 * scrubbing go through Nudge, which snaps the value to the step grid. Every path clamps to the
 * min–max range and raises Committed only when the value really changes, while SetValueNoSignal
 * updates the field without raising any event.
 */
using System;
using System.Globalization;
using Godot;
using GarleZa;

namespace GarleZa.UI;

/// <summary>A numeric field for the inspector rows: caption (drag it sideways to scrub),
/// an editable box, optional unit.</summary>
public partial class InspectorNumberField : HBoxContainer
{
    private readonly Label _caption;
    private readonly LineEdit _edit;
    private readonly Label _unit;
    private readonly double _step, _min, _max;
    private readonly string _format;
    private double _value;
    private bool _scrubbing;
    private float _scrubAccum;

    private const float PixelsPerStep = 4f;

    public event Action<double>? Committed;
    public event Action? ScrubStarted;

    public InspectorNumberField(string caption, double value, double step,
        double min = double.NegativeInfinity, double max = double.PositiveInfinity,
        string unit = "", int decimals = 2)
    {
        _step = step; _min = min; _max = max;
        // With decimals 2 this gives "0.##", so 1.5 shows as "1.5" and 2.0 as "2".
        _format = "0." + new string('#', Math.Max(0, decimals));

        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(4)));

        _caption = UiKit.MonoLabel(caption, 11, AppTheme.TextSecondary);
        // Without Stop the label would not receive mouse events, so GuiInput would never see the
        // drag.
        _caption.MouseFilter = MouseFilterEnum.Stop;
        _caption.MouseDefaultCursorShape = CursorShape.Hsize;
        _caption.VerticalAlignment = VerticalAlignment.Center;
        _caption.CustomMinimumSize = new Vector2(AppTheme.S(16), 0);
        _caption.TooltipText = Loc.T("Drag sideways to adjust");
        _caption.GuiInput += OnCaptionInput;
        AddChild(_caption);

        _edit = new LineEdit
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SelectAllOnFocus = true,
            Alignment = HorizontalAlignment.Right,
        };
        UiKit.ApplyLineEdit(_edit, new Vector2(56, 34), 12);
        _edit.AddThemeFontOverride("font", AppTheme.MonoFont);
        _edit.TooltipText = BodyNumberText.CalculationHint;
        _edit.TextSubmitted += _ => CommitText();
        _edit.FocusExited += CommitText;
        _edit.GuiInput += OnEditInput;
        AddChild(_edit);

        if (unit.Length > 0)
        {
            _unit = UiKit.MonoLabel(unit, 11, AppTheme.TextDim);
            _unit.VerticalAlignment = VerticalAlignment.Center;
            AddChild(_unit);
        }

        SetValueNoSignal(value);
    }

    public double Value => _value;

    public void SetValueNoSignal(double value)
    {
        _value = Clamp(value);
        if (Math.Abs(_value) < 1e-9) _value = 0.0; // no "-0.00" rows
        // While the box has focus the text is left alone, so an outside refresh does not overwrite
        // what the user is typing.
        if (!_edit.HasFocus())
            _edit.Text = _value.ToString(_format, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A NaN or infinite input keeps the current value rather than being clamped.
    /// </summary>
    private double Clamp(double v) =>
        double.IsFinite(v) ? Math.Clamp(v, _min, _max) : _value;

    private void CommitText()
    {
        if (!GarleZa.Core.Maths.NumberInput.TryParseMath(_edit.Text, out double parsed))
        {
            _edit.Text = _value.ToString(_format, CultureInfo.InvariantCulture); // revert
            return;
        }
        parsed = Clamp(parsed);
        if (Math.Abs(parsed) < 1e-9) parsed = 0.0;
        _edit.Text = parsed.ToString(_format, CultureInfo.InvariantCulture);
        // The comparison uses a tolerance, so tiny floating-point differences do not raise
        // Committed.
        if (Math.Abs(parsed - _value) < 1e-12) return;  // unchanged → no command
        _value = parsed;
        Committed?.Invoke(_value);
    }

    private void Nudge(double steps)
    {
        double v = Clamp(_value + steps * _step);
        // The check runs before snapping, so nudging past a bound the value already sits on raises
        // nothing.
        if (Math.Abs(v - _value) < 1e-12) return;
        // For example, with step 0.5 and max 1.9, 1.3 plus one step gives 1.8, which snaps to 2.0,
        // and the next line clamps it back to 1.9.
        _value = Math.Round(v / _step) * _step;  // snap to the step grid
        _value = Clamp(_value);
        _edit.Text = _value.ToString(_format, CultureInfo.InvariantCulture);
        Committed?.Invoke(_value);
    }

    private void OnEditInput(InputEvent e)
    {
        if (e is not InputEventKey k || !k.Pressed) return;
        int mult = k.ShiftPressed ? 10 : 1;
        // The typed text is committed first so the nudge starts from what the user entered, and
        // AcceptEvent stops the LineEdit from also handling the arrow key. Holding Shift moves ten
        // steps.
        if (k.Keycode == Key.Up) { CommitText(); Nudge(mult); AcceptEvent(); }
        else if (k.Keycode == Key.Down) { CommitText(); Nudge(-mult); AcceptEvent(); }
    }

    private void OnCaptionInput(InputEvent e)
    {
        switch (e)
        {
            case InputEventMouseButton mb when mb.ButtonIndex == MouseButton.Left:
                // A press starts scrubbing and a release ends it, and both discard leftover
                // sub-step motion.
                _scrubbing = mb.Pressed; _scrubAccum = 0;
                if (mb.Pressed) ScrubStarted?.Invoke();
                _caption.AcceptEvent();
                break;
            case InputEventScreenTouch st:
                _scrubbing = st.Pressed; _scrubAccum = 0;
                if (st.Pressed) ScrubStarted?.Invoke();
                _caption.AcceptEvent();
                break;
            case InputEventMouseMotion mm when _scrubbing:
                Scrub(mm.Relative.X, mm.ShiftPressed);
                _caption.AcceptEvent();
                break;
            case InputEventScreenDrag sd when _scrubbing:
                Scrub(sd.Relative.X, false);
                _caption.AcceptEvent();
                break;
        }
    }

    private void Scrub(float dx, bool coarse)
    {
        _scrubAccum += dx;
        float pixels = AppTheme.S(PixelsPerStep);
        // The cast truncates toward zero and the remainder is carried over. With 4 scaled pixels
        // per step, 10 px gives 2 steps and keeps 2 px; -6 px gives -1 step and keeps -2 px.
        int steps = (int)(_scrubAccum / pixels);
        if (steps == 0) return;
        _scrubAccum -= steps * pixels;
        Nudge(steps * (coarse ? 10 : 1));
    }
}
