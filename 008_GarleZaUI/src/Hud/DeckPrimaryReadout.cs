using System;
using Godot;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>
/// The hero readout: a micro caption sitting beside a large tabular value, with the unit set small
/// after it. The value is sized for the rail you put it in — constant height, only the digits move.
/// <para>
/// Its minimum width holds the widest value it has shown, so a counter ticking through more digits
/// walks the captions leftwards rather than reflowing the panel.
/// </para>
/// </summary>
public partial class DeckPrimaryReadout : Control
{
    /// <summary>
    /// Applied in Set before the caption is compared and stored, so a caption differing only in
    /// case does not count as a change.
    /// </summary>
    public bool UppercaseCaption { get; init; } = true;

    /// <summary>
    /// Optional direction shown as a small chrome triangle between caption and value. The arrow
    /// has layout weight only when present, so rows without direction keep their original width.
    /// </summary>
    public DeckChrome.Direction? Arrow
    {
        get => _arrow;
        set
        {
            if (_arrow == value)
                return;
            // Only gaining or losing an arrow changes ArrowSlot and so the width; a new direction
            // only needs a redraw.
            bool toggled = _arrow.HasValue != value.HasValue;
            _arrow = value;
            if (toggled) UpdateMinimumSize();
            QueueRedraw();
        }
    }

    /// <summary>
    /// The largest value glyph this readout draws, as a size token (a point size).
    /// The width follows the size, so a digit reserves the room it draws.
    /// </summary>
    public int ValueToken
    {
        get => _valueToken;
        set
        {
            if (_valueToken == value)
                return;
            _valueToken = value;
            // A new size measures digits differently, so the held width restarts and is measured
            // again at the new size.
            _heldValueWidth = 0f;
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    /// <summary>A row of many readouts sits one size step down, so the stack reads as a list.</summary>
    public bool Dense
    {
        get => _dense;
        set
        {
            if (_dense == value)
                return;
            _dense = value;
            _heldValueWidth = 0f;
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    /// <summary>
    /// Centre the caption on the value instead of top-aligning the two. Used for a medium hero
    /// among body rows, where the ascent offset otherwise looks like a layout mistake.
    /// </summary>
    public bool CenterCaption
    {
        get => _centerCaption;
        set
        {
            if (_centerCaption == value)
                return;
            _centerCaption = value;
            // The height padding depends on this flag (6 instead of 3), so the minimum size
            // changes too.
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    private string _caption = "";
    private string _value = "";
    private string _unit = "";
    private Color _color = AppTheme.Deck.Ink;
    private float _heldValueWidth;
    private DeckChrome.Direction? _arrow;
    private int _valueToken = 26;
    private bool _centerCaption;
    private bool _dense;

    /// <summary>
    /// Fraction of the value's ascent, above the baseline, where the arrow and a centred caption
    /// sit.
    /// </summary>
    private const float GlyphMiddle = 0.36f;
    /// <summary>
    /// Triangle size 7 plus a 4 gap, scaled; zero without an arrow so undirected rows keep their
    /// width.
    /// </summary>
    private float ArrowSlot => _arrow is null ? 0f : AppTheme.Deck.S(7f) + AppTheme.Deck.S(4f);
    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    /// <summary>
    /// Paired with _ExitTree so entering the tree again does not subscribe twice.
    /// </summary>
    public override void _EnterTree() => AppTheme.Deck.Changed += OnDeckChanged;

    public override void _ExitTree() => AppTheme.Deck.Changed -= OnDeckChanged;

    private void OnDeckChanged()
    {
        // A theme change can change the scale or font, so the held width is measured again.
        _heldValueWidth = 0f;
        UpdateMinimumSize();
        QueueRedraw();
    }

    public void Set(string caption, string value, string unit, Color color)
    {
        if (UppercaseCaption)
            caption = caption.ToUpperInvariant();

        if (caption == _caption && value == _value && unit == _unit && color == _color)
            return;

        // Same-length values are treated as same-width, so only a length change relayouts; a
        // colour change only redraws.
        bool layoutChanged = caption != _caption || value.Length != _value.Length || unit != _unit;
        _caption = caption;
        _value = value;
        _unit = unit;
        _color = color;
        if (layoutChanged)
            UpdateMinimumSize();
        QueueRedraw();
    }

    private static int CaptionSize => AppTheme.Deck.FontSize(12);
    private int ValueSize => AppTheme.Deck.FontSize(_dense ? DenseToken(_valueToken) : _valueToken);

    // The dense row demotes one scale step.
    private static int DenseToken(int token) => token switch
    {
        18 => 14,
        26 => 18,
        _ => token,
    };

    private static int UnitSize => AppTheme.Deck.FontSize(11);

    private static float Width(Font font, int size, string text) =>
        text.Length == 0 ? 0f : font.GetStringSize(text, fontSize: size).X;

    private float UnitWidth => _unit.Length == 0 ? 0f : Width(AppTheme.HudFont, UnitSize, _unit) + AppTheme.Deck.S(4f);

    public override Vector2 _GetMinimumSize()
    {
        var font = AppTheme.HudFont;
        // The held width only grows, which keeps the width steady. ValueToken, Dense and a theme
        // change reset it.
        _heldValueWidth = Mathf.Max(_heldValueWidth, Width(font, ValueSize, _value));

        // Caption, a 16 gap, optional arrow slot, widest value seen, then the unit with its gap.
        float width = Width(font, CaptionSize, _caption)
                      + AppTheme.Deck.S(16f) + ArrowSlot + _heldValueWidth + UnitWidth;
        // Height padding below the ascent: 2 when dense, 6 when the caption is centred, otherwise
        // 3.
        float height = AppTheme.LayoutFont(font).GetAscent(ValueSize) + AppTheme.Deck.S(_dense ? 2 : (_centerCaption ? 6 : 3));

        return new Vector2(Mathf.Ceil(width), Mathf.Ceil(height));
    }

    public override void _Draw()
    {
        var font = AppTheme.HudFont;
        float baseline = Mathf.Round(AppTheme.LayoutFont(font).GetAscent(ValueSize));
        // Raise the caption by GlyphMiddle of the ascent difference: value ascent 30 and caption
        // ascent 12 give 18 × 0.36 = 6.48, rounded with the baseline.
        float captionBaseline = _centerCaption
            ? Mathf.Round(baseline - (AppTheme.LayoutFont(font).GetAscent(ValueSize)
                          - AppTheme.LayoutFont(font).GetAscent(CaptionSize)) * GlyphMiddle)
            : baseline;

        DrawString(font, new Vector2(0f, captionBaseline), _caption,
            modulate: AppTheme.Deck.Label, fontSize: CaptionSize);

        float unitWidth = UnitWidth;
        float valueWidth = Width(font, ValueSize, _value);
        // The value is right-aligned against the unit, so any width held beyond the current value
        // opens on its left.
        float valueX = Mathf.Round(Size.X - unitWidth - valueWidth);
        DrawString(font, new Vector2(valueX, baseline), _value,
            modulate: _color, fontSize: ValueSize);
        if (_arrow is { } direction)
        {
            float arrowSize = AppTheme.Deck.S(7f);
            var arrowOrigin = new Vector2(valueX - AppTheme.Deck.S(4f) - arrowSize * 0.5f,
                baseline - AppTheme.LayoutFont(font).GetAscent(ValueSize) * GlyphMiddle);
            DeckChrome.Triangle(this, arrowOrigin, arrowSize, direction, _color);
        }

        if (_unit.Length > 0)
        {
            // UnitWidth includes the 4 gap, so the unit starts that far past the value's right
            // edge.
            DrawString(font, new Vector2(Mathf.Round(Size.X - unitWidth + AppTheme.Deck.S(4f)), baseline), _unit,
                modulate: AppTheme.Deck.Unit, fontSize: UnitSize);
        }
    }
}
