using Godot;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>
/// Sub-note text under a control. Any Control with this script may be the note.
/// Its height can be reserved so the note never shifts what it explains.
/// </summary>
public partial class DeckNote : Control
{
    /// <summary>Box width the text wraps to.</summary>
    public float WrapWidth { get; set; } = 220f;

    /// <summary>A fixed note block of this many lines: the height is reserved even while
    /// the text is empty. A reserved block uses mouse filter PASS, otherwise IGNORE.</summary>
    public int ReservedLines { get; set; }

    private string _text = "";

    public string Text
    {
        get => _text;
        // Minimum height depends on the text, so a change must redo the size as well as the
        // drawing.
        set { if (_text == value) return; _text = value; UpdateMinimumSize(); QueueRedraw(); }
    }

    private Color _color = AppTheme.Deck.Label;

    public Color Color
    {
        get => _color;
        set { if (_color == value) return; _color = value; QueueRedraw(); }
    }

    public override void _Ready()
    {
        // Read only here, so ReservedLines must be set before the note enters the tree; a later
        // change keeps the old filter.
        MouseFilter = ReservedLines > 0 ? MouseFilterEnum.Pass : MouseFilterEnum.Ignore;
        Resized += OnResized;
    }

    /// <summary>
    /// Subscribed only while in the tree, so a removed note gets no theme updates.
    /// </summary>
    public override void _EnterTree() => AppTheme.Deck.Changed += OnDeckChanged;

    public override void _ExitTree() => AppTheme.Deck.Changed -= OnDeckChanged;

    private void OnDeckChanged()
    {
        UpdateMinimumSize();
        QueueRedraw();
    }

    private float _laidOutWidth;

    private void OnResized()
    {
        // Only a width change alters wrapping; skipping height-only resizes keeps the size update
        // from retriggering itself.
        if (Mathf.IsEqualApprox(_laidOutWidth, Size.X)) return;
        _laidOutWidth = Size.X;
        UpdateMinimumSize();
        QueueRedraw();
    }

    private static int FontSize => AppTheme.Deck.FontSize(12);

    /// <summary>
    /// Never narrower than the scaled wrap width: with a scale of 1 and Size.X of 180, lines wrap
    /// at 220.
    /// </summary>
    private float LineWidth => Mathf.Max(AppTheme.Deck.S(WrapWidth), Size.X);

    public override Vector2 _GetMinimumSize()
    {
        // A fixed block keeps its height whatever it holds.
        if (ReservedLines > 0)
            return new Vector2(AppTheme.Deck.S(WrapWidth), Mathf.Ceil(AppTheme.LayoutFont(AppTheme.HudFont).GetHeight(FontSize) * ReservedLines));
        if (_text.Length == 0) return Vector2.Zero;
        var f = AppTheme.HudFont;
        float natural = f.GetStringSize(_text, HorizontalAlignment.Left, -1f, FontSize).X;
        float wrap = AppTheme.Deck.S(WrapWidth);
        var size = f.GetMultilineStringSize(_text, HorizontalAlignment.Left, LineWidth, FontSize);
        // A short line claims only its own width: natural 90 against wrap 220 gives width 90.
        return new Vector2(Mathf.Ceil(Mathf.Min(natural, wrap)), Mathf.Ceil(size.Y));
    }

    public override void _Draw()
    {
        if (_text.Length == 0) return;
        var f = AppTheme.HudFont;
        // The first baseline sits at the layout font's ascent, rounded.
        DrawMultilineString(f, new Vector2(0f, Mathf.Round(AppTheme.LayoutFont(f).GetAscent(FontSize))), _text,
            HorizontalAlignment.Left, Mathf.Max(1f, Size.X), FontSize, modulate: _color);
    }
}
