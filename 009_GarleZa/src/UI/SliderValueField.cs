/*
 * A LineEdit tied to an HSlider that shows the slider's formatted value and, while focused, lets
 * the user type a number or an expression that is parsed, converted back to slider units, rounded,
 * clamped and applied. Bind hooks the slider's ValueChanged to Apply, so dragging refreshes the
 * text and abandons any edit in progress. Gaining focus snapshots the value and shows it in input
 * units. Losing focus or pressing Enter runs Commit, and Escape restores the shown text without
 * committing.
 */
using System;
using System.Globalization;
using Godot;
using GarleZa;
using GarleZa.UI;

namespace GarleZa.UI;

/// <summary>Shows a slider's value; focus this field to type an exact value. Escape keeps the original.</summary>
public partial class SliderValueField : LineEdit {
    HSlider _slider;
    double _typedStep;
    /// <summary>
    /// NaN means no typed bound, so Commit falls back to the slider's own MinValue or MaxValue.
    /// </summary>
    double _typedMin = double.NaN, _typedMax = double.NaN;
    bool _editing, _mixed;
    double _originalValue;
    string _display = "", _originalText = "";
    Action<double> _changed, _exactChanged;
    Func<double, string> _format;
    /// <summary>
    /// These convert between slider units and typed units. Bind replaces them with scaling by
    /// inputScale unless custom converters are given, so with scale 100 a value of 0.25 is typed as
    /// 25.
    /// </summary>
    Func<double, double> _toInput = v => v, _fromInput = v => v;
    Func<bool> _canCommit;
    public event Action ExactCommitted;
    public double Value { get; private set; }

    public SliderValueField() {
        Alignment = HorizontalAlignment.Right;
        SelectAllOnFocus = true;
        VirtualKeyboardType = VirtualKeyboardTypeEnum.NumberDecimal;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        UiKit.ApplyLineEdit(this, new Vector2(76, 30), 13);
        AddThemeFontOverride("font", AppTheme.SansFont);
        TooltipText = Loc.T("Type an exact value or a calculation such as 1/3");
        FocusEntered += BeginEdit;
        FocusExited += () => Commit();
        // Commit runs callbacks that may free this field or detach it, so it is checked again
        // before releasing focus.
        TextSubmitted += _ => { Commit(true); if (GodotObject.IsInstanceValid(this) && IsInsideTree()) ReleaseFocus(); };
    }

    public void Bind(
        HSlider slider, double initial, Action<double> changed, Func<double, string> format = null,
        double inputScale = 1, Func<double, double> toInput = null, Func<double, double> fromInput = null,
        double typedStep = 0, Func<bool> canCommit = null, Action<double> exactChanged = null,
        double? typedMin = null, double? typedMax = null
    ) {
        _slider = slider;
        _changed = changed;
        _exactChanged = exactChanged;
        _format = format;
        _toInput = toInput ?? (v => v * inputScale);
        _fromInput = fromInput ?? (v => v / inputScale);
        _typedStep = typedStep;
        _typedMin = typedMin ?? double.NaN;
        _typedMax = typedMax ?? double.NaN;
        if (typedMin.HasValue || typedMax.HasValue) TooltipText = Loc.T("Type an exact value or a calculation such as 1/3. It may go past the slider's range.");
        VirtualKeyboardType = Math.Min(_toInput(slider.MinValue), _toInput(slider.MaxValue)) < 0
            ? VirtualKeyboardTypeEnum.Default : VirtualKeyboardTypeEnum.NumberDecimal;
        _canCommit = canCommit;
        SetValueNoSignal(initial);
        slider.ValueChanged += value => Apply(value);
    }

    public void SetValueNoSignal(double value, string display = null) {
        Value = value;
        _slider?.SetValueNoSignal(value);
        // The display text comes from an explicit display first, then the formatter, and otherwise
        // stays as the current text.
        _display = display ?? _format?.Invoke(value) ?? Text;
        if (!_editing) Text = _display;
    }

    /// <summary>Show that the inspected items don't agree on a value (e.g. a multi-selection).</summary>
    public void ShowMixed() {
        _mixed = true;
        _display = Loc.T("Mixed");
        if (!_editing) Text = _display;
    }

    void BeginEdit() {
        if (_slider == null) return;
        _display = Text;
        _originalValue = Value;
        // This text is shown for editing and later compared in Commit to detect an entry the user
        // left untouched.
        _originalText = _toInput(Value).ToString("G15", CultureInfo.InvariantCulture);
        _editing = true;
        Text = _originalText;
        SelectAll();
    }

    bool OwnerIsLive() {
        if (!IsInsideTree() || !IsVisibleInTree() || _canCommit?.Invoke() == false) return false;
        for (Node node = this; node != null; node = node.GetParent())
            if (node.IsQueuedForDeletion() || (node is UiModal modal && modal.IsClosing)
                || (node is BuilderInspectorDock dock && dock.IsClosing)) return false;
        return _slider != null && GodotObject.IsInstanceValid(_slider) && _slider.Editable;
    }

    void Commit(bool submitted = false) {
        if (!_editing) return;
        _editing = false;
        string typed = Text;
        Text = _display;

        // A Value different from the snapshot means something else set the value during the edit.
        // Unchanged text is still committed on Enter while mixed, so one value can be applied to
        // all items.
        if (!OwnerIsLive() || Value != _originalValue || (typed == _originalText && (!_mixed || !submitted))
            || !Core.Maths.NumberInput.TryParseMath(typed, out double input)) return;

        // Example: slider 0..1, scale 100, step 0.05; typing "1/3" gives 33.33, which stays within
        // 0..100, becomes raw 0.3333, and rounds to 0.35. Min and Max are used because converters
        // may reverse the order of the ends.
        double min = double.IsNaN(_typedMin) ? _slider.MinValue : _typedMin;
        double max = double.IsNaN(_typedMax) ? _slider.MaxValue : _typedMax;
        double minInput = _toInput(min), maxInput = _toInput(max);
        input = Math.Clamp(input, Math.Min(minInput, maxInput), Math.Max(minInput, maxInput));
        double raw = _fromInput(input);
        if (!double.IsFinite(raw)) return;
        if (_typedStep > 0) raw = Math.Round(raw / _typedStep) * _typedStep;
        // Rounding to the step can land past a bound, so raw is clamped again.
        raw = Math.Clamp(raw, Math.Min(min, max), Math.Max(min, max));
        if (raw == Value && !_mixed) return;
        if (_slider is ScrollFriendlySlider slider) slider.EditExact(() => Apply(raw, true));
        else Apply(raw, true);
        ExactCommitted?.Invoke();
    }

    void Apply(double value, bool exact = false) {
        if (!OwnerIsLive()) return;
        // A slider-driven change while typing drops the typed text. Because _editing is cleared
        // first, the Commit from FocusExited returns at once.
        if (!exact && _editing) {
            _editing = false;
            ReleaseFocus();
        }
        _mixed = false;
        Value = value;
        _slider.SetValueNoSignal(value);
        (exact ? _exactChanged ?? _changed : _changed)(value);
        // The callback may free this field or close its owner, so this is rechecked before Text is
        // updated.
        if (!GodotObject.IsInstanceValid(this) || !OwnerIsLive()) return;
        _display = _format?.Invoke(Value) ?? Text;
        if (!_editing) Text = _display;
    }

    // Escape cancels the typed number.
    public override void _GuiInput(InputEvent @event) {
        if (_editing && @event is InputEventKey key && key.Pressed && key.Keycode == Key.Escape) {
            // Clearing _editing first makes the Commit triggered by ReleaseFocus do nothing.
            _editing = false;
            Text = _display;
            ReleaseFocus();
            AcceptEvent();
        } else {
            base._GuiInput(@event);
        }
    }
}
