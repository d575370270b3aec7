using Godot;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>
/// A collapsible section header: an uppercase title with a triangle caret,
/// for rail sections whose body takes vertical room (CHANNEL, DATA).
///
/// A plain button: focus is off, so it never shows a focus ring, and the
/// mouse drives it.
/// </summary>
public partial class DeckFoldRow : BaseButton
{
    /// <summary>The section name, stored and drawn in uppercase.</summary>
    public string Title
    {
        // Uppercased with the invariant culture so the title does not change with the player's
        // locale. Comparing the uppercased form means a change in letter case alone triggers no
        // measure or redraw.
        get => _title;
        set
        {
            var up = value.ToUpperInvariant();
            if (_title == up) return;
            _title = up; UpdateMinimumSize(); QueueRedraw();
        }
    }
    private string _title = "";

    private bool _folded;            // closed caret
    public bool Folded
    {
        get => _folded;
        set { if (_folded == value) return; _folded = value; QueueRedraw(); }
    }

    /// <summary>An identity tint for the label (CHANNEL's channel). The caret and
    /// label turn to it; null leaves the hover ink / title colour.</summary>
    private Color? _tint;
    public Color? Tint
    {
        get => _tint;
        set { if (_tint == value) return; _tint = value; QueueRedraw(); }
    }

    /// <summary>
    /// Whether the section folds. False draws a static label, no caret, and
    /// no press: the header-only sections (VISUAL, AUDIO) that are plain but
    /// must sit flush in the same column as the collapsible ones beside them.
    /// </summary>
    private bool _foldable = true;
    public bool Foldable
    {
        get => _foldable;
        set
        {
            // Before the node is ready the setter always applies, even with an unchanged value, so
            // the call in _Ready sets Disabled, the mouse filter and the cursor for the default
            // value too.
            if (_foldable == value && IsNodeReady()) return;
            _foldable = value;
            Disabled = !value;
            MouseFilter = value ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
            MouseDefaultCursorShape = value ? CursorShape.PointingHand : CursorShape.Arrow;
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    public override void _Ready()
    {
        FocusMode = FocusModeEnum.None;
        // Routes the stored value back through the setter so the input state matches it.
        Foldable = _foldable;
        MouseEntered += QueueRedraw;
        MouseExited += QueueRedraw;
    }

    /// <summary>
    /// Subscribed only while in the tree, so a detached row is neither remeasured nor redrawn by
    /// deck changes. Re-entering the tree subscribes again.
    /// </summary>
    public override void _EnterTree() => AppTheme.Deck.Changed += OnDeckChanged;
    public override void _ExitTree() => AppTheme.Deck.Changed -= OnDeckChanged;
    private void OnDeckChanged() { UpdateMinimumSize(); QueueRedraw(); }

    /// <summary>The width the caret occupies, shared by _Draw and the measure;
    /// zero when the section never folds (the label starts at the column's edge too).</summary>
    private float CaretSlot => _foldable ? AppTheme.Deck.S(5f) + AppTheme.Deck.S(6f) : 0f;

    public override Vector2 _GetMinimumSize()
    {
        var font = AppTheme.HudBoldFont;
        var fontSize = AppTheme.Deck.FontSize(11);
        // a foldable header on touch gets a finger-sized target height
        var h = _foldable && AppTheme.IsMobile ? AppTheme.TouchMin(new Vector2(0f, 48f)).Y : AppTheme.Deck.S(22f);
        return new Vector2(
            Mathf.Ceil(CaretSlot + font.GetStringSize(_title, HorizontalAlignment.Left, -1f, fontSize).X),
            Mathf.Ceil(h));
    }

    public override void _Draw()
    {
        var font = AppTheme.HudBoldFont;
        var fontSize = AppTheme.Deck.FontSize(11);
        // A tint wins over hover. Hover ink appears only on a foldable header, since a static
        // label never reacts.
        var ink = Tint ?? (_foldable && IsHovered() ? AppTheme.Deck.Ink : AppTheme.Deck.Title);

        var x = 0f;
        if (_foldable)
        {
            // triangle caret: right when closed, down when open
            var s = AppTheme.Deck.S(5f);
            // Centred half a caret in from the left edge, so the caret starts at x = 0.
            DeckChrome.Triangle(this, new Vector2(s * 0.5f, Size.Y * 0.5f), s, _folded ? DeckChrome.Direction.Right : DeckChrome.Direction.Down, ink);
            x = CaretSlot;
        }

        // Rounded to a whole pixel so the text stays crisp.
        var baseline = Mathf.Round(DeckChrome.CenteredBaseline(font, fontSize, 0f, Size.Y));
        // the label after the caret slot, on a whole-pixel baseline
        DrawString(font, new Vector2(Mathf.Round(x), baseline), _title, HorizontalAlignment.Left, -1f, fontSize, ink);
    }
}
