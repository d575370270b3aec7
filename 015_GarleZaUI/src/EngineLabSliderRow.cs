/*
 * Pairs a slider with a text field so a value can be dragged within Minimum to Maximum or typed
 * in, including as a calculation, and reports each user change through Edited. _Ready fetches the
 * child nodes, sizes the field and copies the range onto the slider. Slider drags are rounded and
 * forwarded, while CommitText parses the typed text, clamps it to the allowed bounds and keeps the
 * slider inside its own range. Value is the shared state, and it can lie outside the slider's
 * range when an overflow flag is on. SetValueNoSignal changes Value and the display without
 * raising Edited.
 */
using System;
using System.Globalization;
using Godot;
using GarleZa.Core.Maths;

namespace GarleZa.UI;

/// <summary>
/// A slider and an exact numeric box for Engine Lab sizing controls.
///
/// The box accepts calculations and never moves the slider's own range.
/// Turning on an overflow swaps in a typed-only bound, so the other side
/// remains bounded by the slider range.
///
/// Typed values and the shown text use the invariant culture, so they do not
/// depend on one platform's decimal separator; non-finite values fall back to
/// the minimum.
/// </summary>
public partial class EngineLabSliderRow : HBoxContainer
{
    /// <summary>
    /// Bound used on a side whose overflow flag is on, so typed values stay within plus or minus
    /// one million.
    /// </summary>
    private const double TypedLimit = 1e6;
    private const string Format = "0.###";
    /// <summary>
    /// Slider values are rounded to this many decimals before they become Value.
    /// </summary>
    private const int SliderDecimals = 5;

    private const float MobileValueWidthScale = 0.8f;

    [Export] public string Key { get; set; } = "";
    [Export] public string LabelText { get; set; } = "";
    public float ValueWidth { get; set; } = 64f;
    public string WidestValue { get; set; } = "";
    [Export] public float Minimum { get; set; }
    [Export] public float Maximum { get; set; } = 1f;
    [Export] public float Step { get; set; }
    [Export] public bool AllowAbove { get; set; }
    [Export] public bool AllowBelow { get; set; }

    public ScrollFriendlySlider Slider { get; private set; }
    public double Value { get; private set; }

    public event Action<double> Edited;

    private LineEdit _edit;

    public override void _Ready()
    {
        var body = GetNode<VBoxContainer>("Body");
        var name = GetNode<Label>("Body/Name");
        _edit = GetNode<LineEdit>("Value");
        Slider = GetNode<ScrollFriendlySlider>("Body/Slider");

        AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.S(8f)));
        body.AddThemeConstantOverride("separation", 0);
        name.Text = LabelText;
        UiKit.ApplySansLabel(name, 11, AppTheme.TextSecondary);
        name.VerticalAlignment = VerticalAlignment.Center;
        name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        // On mobile the requested width is 80% of ValueWidth, so the default 64 asks for 51.2.
        UiKit.ApplyLineEdit(_edit, new Vector2(AppTheme.IsMobile ? ValueWidth * MobileValueWidthScale : ValueWidth, 30f), 11, true);

        _edit.AddThemeFontOverride("font", AppTheme.MonoFont);
        // Add the real text advance and the field's own padding.
        if (WidestValue.Length > 0)
        {
            float width = AppTheme.MonoFont.GetStringSize(
                    WidestValue,
                    HorizontalAlignment.Left,
                    -1,
                    _edit.GetThemeFontSize("font_size"),
                    TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X +
                _edit.GetThemeStylebox("normal").GetMinimumSize().X +
                _edit.GetThemeConstant("caret_width");
            // The measurement can only widen the field, never shrink it below the width
            // ApplyLineEdit set.
            if (width > _edit.CustomMinimumSize.X)
                _edit.CustomMinimumSize = new Vector2(Mathf.Ceil(width),
                    _edit.CustomMinimumSize.Y);
        }
        _edit.Alignment = HorizontalAlignment.Right;
        _edit.SelectAllOnFocus = true;
        _edit.TooltipText = AllowAbove || AllowBelow
            ? "Type an exact value or a calculation such as 1/3. It may go past the slider's range."
            : "Type an exact value or a calculation such as 1/3";
        // Enter commits and then drops focus. The FocusExited call that follows returns early,
        // because the text now matches Value.
        _edit.TextSubmitted += _ => { CommitText(); _edit.ReleaseFocus(); };
        _edit.FocusExited += CommitText;

        Slider.MinValue = Minimum;
        Slider.MaxValue = Maximum;
        // With no positive Step the range is split into 200 increments, so 0 to 1 moves in steps
        // of 0.005.
        Slider.Step = Step > 0f ? Step : (Maximum - Minimum) / 200.0;
        Slider.CustomMinimumSize = new Vector2(0f, AppTheme.S(22f));
        Slider.Scrollable = false;
        UiFocus.DisableFor(Slider);
        Slider.ValueChanged += v =>
        {
            Value = Math.Round(v, SliderDecimals);
            ShowText();
            Edited?.Invoke(Value);
        };
        // Shows any value that was set before the node was ready, since SetValueNoSignal skips the
        // widgets while Slider is null.
        SetValueNoSignal(Value);
    }

    public void SetEditable(bool editable)
    {
        // Before _Ready the child nodes have not been fetched, so the call is ignored.
        if (Slider == null)
            return;
        Slider.Editable = editable;
        _edit.Editable = editable;
    }

    public void SetValueNoSignal(double value)
    {
        // NaN or infinity becomes Minimum. Only the slider copy is clamped, so an out-of-range
        // Value still shows exactly in the text.
        Value = double.IsFinite(value) ? value : Minimum;
        if (Slider == null)
            return;
        Slider.SetValueNoSignal(Math.Clamp(Value, Minimum, Maximum));
        ShowText();
    }

    private void ShowText()
    {
        string text = Value.ToString(Format, CultureInfo.InvariantCulture);
        if (_edit.Text != text)
            _edit.Text = text;
    }

    private void CommitText()
    {
        // Unchanged text does nothing, so leaving focus without editing raises no event.
        if (_edit.Text == Value.ToString(Format, CultureInfo.InvariantCulture))
            return;
        // Text that does not parse is replaced by the current value.
        if (!NumberInput.TryParseMath(_edit.Text, out double typed))
        {
            ShowText();
            return;
        }

        // For example, with Minimum 0, Maximum 1 and only AllowAbove set, a typed 5 stays 5 while
        // the slider sits at 1, and a typed -2 becomes 0.
        double minimum = AllowBelow ? -TypedLimit : Minimum;
        double maximum = AllowAbove ? TypedLimit : Maximum;
        typed = Math.Clamp(typed, minimum, maximum);
        // A result equal to Value within 1e-12 only restores the canonical text and raises no
        // event.
        if (Math.Abs(typed - Value) < 1e-12)
        {
            ShowText();
            return;
        }

        Value = typed;
        Slider.SetValueNoSignal(Math.Clamp(typed, Minimum, Maximum));
        ShowText();
        Edited?.Invoke(typed);
    }
}
