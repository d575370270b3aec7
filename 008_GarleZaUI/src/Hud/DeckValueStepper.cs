using System;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Engine.Audio;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>One deck value: a − key, the figure, and a + key. Tap + or − to step it.
/// Tap the figure to type an exact number of your own.</summary>
public partial class DeckValueStepper : HBoxContainer
{
    readonly DeckStepKey _minus;
    readonly DeckStepKey _plus;
    readonly LineEdit _field;

    bool _editing;
    bool _wholeNumbers;
    string _display = "";
    string _editText = "";

    /// <summary>The figure's room.</summary>
    public float FieldWidth
    {
        get => _fieldWidth;
        set { _fieldWidth = value; ApplyFieldStyle(); }
    }
    float _fieldWidth = 72f;

    void ApplyFieldStyle() => DeckFieldStyle.ApplyFrameless(_field, _fieldWidth);

    /// <summary>No fraction: the field takes whole numbers only.</summary>
    public bool WholeNumbers
    {
        get => _wholeNumbers;
        set { _wholeNumbers = value; _field.VirtualKeyboardType = value ? LineEdit.VirtualKeyboardTypeEnum.Number : LineEdit.VirtualKeyboardTypeEnum.NumberDecimal; }
    }

    /// <summary>A key was tapped: −1 for the − key, +1 for the + key.</summary>
    public Action<int> Stepped { get; set; }

    /// <summary>A field was typed and committed, with the number it read as.</summary>
    public Action<double> Committed { get; set; }

    public string MinusTooltip { set => _minus.TooltipText = value; }
    public string PlusTooltip { set => _plus.TooltipText = value; }
    public string FieldTooltip { set => _field.TooltipText = value; }

    public DeckValueStepper()
    {
        MouseFilter = MouseFilterEnum.Ignore;   // keys are focusable buttons; pass empties through
        SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(4)));

        _minus = new DeckStepKey { Text = "−", SizeFlagsVertical = SizeFlags.ShrinkCenter };
        _minus.Pressed += () => Step(-1);
        AddChild(_minus);

        _field = new LineEdit
        {
            Alignment = HorizontalAlignment.Center,
            SelectAllOnFocus = true,
            ContextMenuEnabled = false,
            VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.NumberDecimal,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        ApplyFieldStyle();
        _field.FocusEntered += BeginEdit;
        _field.FocusExited += Commit;
        _field.TextChanged += KeepNumbersOnly;
        // The Committed handler runs first and may free or detach the field, so it is checked
        // before ReleaseFocus.
        _field.TextSubmitted += _ => { Commit(); if (GodotObject.IsInstanceValid(_field) && _field.IsInsideTree()) _field.ReleaseFocus(); };
        _field.GuiInput += OnFieldInput;
        AddChild(_field);

        _plus = new DeckStepKey { Text = "+", SizeFlagsVertical = SizeFlags.ShrinkCenter };
        _plus.Pressed += () => Step(1);
        AddChild(_plus);
    }

    /// <summary>Show the live value. It must not trample a field someone is in the
    /// middle of typing.</summary>
    public void SetValue(string display, string editText)
    {
        _display = display;
        _editText = editText;
        // _display is still stored while editing, so Commit or Escape restores the latest value.
        if (!_editing && _field.Text != display) _field.Text = display;
    }

    void Step(int direction)
    {
        UiAudio.Instance?.PlayClick();
        // Releasing focus commits any typed entry before the step is reported.
        if (_editing) _field.ReleaseFocus();   // commit what was typed, then step
        Stepped?.Invoke(direction);
    }

    void BeginEdit()
    {
        _editing = true;
        _field.Text = _editText;
        _field.SelectAll();
    }

    void Commit()
    {
        // Guards against a second commit: releasing focus after Enter, a step key or Escape fires
        // FocusExited, which calls this again.
        if (!_editing) return;
        _editing = false;
        var text = NumbersOnly(_field.Text);
        // The field shows the stored display even if parsing fails. An unchanged entry raises no
        // Committed.
        _field.Text = _display;
        if (text != _editText && NumberInput.TryParse(text, out var value)) Committed?.Invoke(value);
    }

    void OnFieldInput(InputEvent @event)
    {
        if (_editing && @event is InputEventKey { Pressed: true, Keycode: Key.Escape })
        {
            // Cleared before ReleaseFocus so the FocusExited handler, Commit, returns at once and
            // the typed text is dropped rather than committed.
            _editing = false;
            _field.Text = _display;
            _field.ReleaseFocus();
            _field.AcceptEvent();
        }
    }

    /// <summary>A numeric field, not a sentence box — nothing else gets to type into one.</summary>
    void KeepNumbersOnly(string text)
    {
        if (!_editing) return;
        var filtered = NumbersOnly(text);
        if (filtered == text) return;
        // Moves the caret back by the number of characters removed. For example, typing "a" into
        // "12|3" gives "12a|3" with the caret at 3, which filters to "123" with the caret at 2.
        var caret = Math.Max(0, _field.CaretColumn - (text.Length - filtered.Length));
        _field.Text = filtered;
        _field.CaretColumn = Math.Min(caret, filtered.Length);
    }

    /// <summary>Keeps digits and at most one point (a comma reads as one) — and only a
    /// point where the number takes fractions.</summary>
    string NumbersOnly(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        var point = false;
        foreach (var c in text)
        {
            if (char.IsAsciiDigit(c)) sb.Append(c);
            else if (!_wholeNumbers && !point && (c == '.' || c == ',')) { point = true; sb.Append('.'); }
        }
        return sb.ToString();
    }
}
