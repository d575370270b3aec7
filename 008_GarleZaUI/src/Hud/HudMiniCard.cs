using System;
using Godot;
using GarleZa.Engine.Audio;
using static GarleZa.UI.AppTheme;

namespace GarleZa.UI.Hud;

/// <summary>One rounded mini tile of the HUD: an UPPERCASE title and an
/// optional value, painted with the active <see cref="Deck"/>'s chrome.
/// <para>The title's column is one width shared across the tiles
/// (<see cref="TitleColumn"/>): every value starts at the same x. When a
/// <see cref="MaximumWidthPx"/> bound is set, title and value are shortened
/// with an ellipsis to fit, and the tooltip carries the whole line.</para>
/// <para>A press that is released as a tap on the tile fires
/// <see cref="Tapped"/> with its <see cref="Id"/>.</para></summary>
public partial class HudMiniCard : Control
{
    private const float Height = 36f, PadX = 10f, Gap = 10f;

    private readonly HudTouchGesture _gesture = new();
    private string _id = "", _title = "", _summary = "";

    /// <summary>Fired once for a clean press-and-release on this tile, carrying
    /// its <see cref="Id"/>.</summary>
    internal Action<string> Tapped;

    public string Id => _id;

    /// <summary>The widest this tile may be drawn. <c>0</c> (the default) is no
    /// bound: the tile is the width it wants. Past the bound the title and value
    /// shorten to fit, and the tooltip carries the whole line.</summary>
    public float MaximumWidthPx
    {
        get => _maximumWidthPx;
        set
        {
            // A negative bound is treated as 0, which means no bound.
            value = Mathf.Max(0f, value);
            if (Mathf.IsEqualApprox(_maximumWidthPx, value)) return;
            _maximumWidthPx = value;
            // The tooltip exists only while a bound can shorten the text, and is cleared when the
            // bound is removed.
            TooltipText = value > 0f ? Loc.F("{0}: {1}", _title, _summary) : "";
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
        SizeFlagsHorizontal = SizeFlags.Fill;
    }

    /// <summary>Shows an entry. The title is upper-cased and re-measured only
    /// when it changes; the minimum size is re-requested only when the tile may
    /// have grown wider.</summary>
    public void Set(string id, string title, string summary)
    {
        // The id is stored before the early return, so a reused tile reports its new id even when
        // its text is unchanged.
        _id = id;
        var upper = title.ToUpperInvariant();
        if (_title == upper && _summary == summary) return;
        // A shorter value cannot need a wider tile, because _heldWidth keeps the earlier width
        // anyway. Only a new title or a longer value asks for a new minimum.
        var widens = _title != upper || summary.Length > _summary.Length;
        // A new title resets the held width so the tile may shrink to fit it.
        if (_title != upper) { _title = upper; MeasureTitle(); _heldWidth = 0f; }
        _summary = summary;
        if (MaximumWidthPx > 0f) TooltipText = Loc.F("{0}: {1}", _title, _summary);
        if (widens) UpdateMinimumSize();
        QueueRedraw();
    }

    private static int TitleSize => Deck.FontSize(11);
    private static int ValueSize => Deck.FontSize(12);

    public override Vector2 _GetMinimumSize()
    {
        var pad = Deck.S(PadX);
        var wanted = 2f * pad + TitleSlot;
        if (_summary.Length > 0)
            wanted += Deck.S(Gap) + HudFont.GetStringSize(_summary, HorizontalAlignment.Left, fontSize: ValueSize).X;
        // Ratchet: the minimum only grows between resets, so the tile does not jitter as the value
        // changes.
        _heldWidth = Mathf.Max(_heldWidth, Mathf.Ceil(wanted));
        return new Vector2(MaximumWidthPx > 0f ? Mathf.Min(_heldWidth, MaximumWidthPx) : _heldWidth,
                           Mathf.Ceil(MaximumWidthPx > 0f && IsMobile
                               ? Mathf.Max(Deck.S(Height), TouchMin(new Vector2(48f, 48f)).Y)
                               : Deck.S(Height)));
    }

    /// <summary>Follows the active <see cref="Deck"/> and unsubscribes when the
    /// tile leaves the tree.</summary>
    public override void _EnterTree() => AppTheme.Deck.Changed += OnDeckChanged;
    public override void _ExitTree() => AppTheme.Deck.Changed -= OnDeckChanged;

    private void OnDeckChanged()
    {
        // A deck change can rescale the font sizes, so the title is measured again and the held
        // width is dropped.
        MeasureTitle();
        _heldWidth = 0f;
        UpdateMinimumSize();
        QueueRedraw();
    }

    public override void _GuiInput(InputEvent @event)
    {
        switch (_gesture.Feed(@event))
        {
            case HudTouchGesture.Phase.Down:
                AcceptEvent(); QueueRedraw(); break;
            case HudTouchGesture.Phase.Move:
                AcceptEvent(); break;
            case HudTouchGesture.Phase.Up:
                AcceptEvent();
                QueueRedraw();
                // A tile without an id plays no click and reports nothing.
                if (_gesture.WasTap && _id.Length > 0)
                {
                    UiAudio.Instance?.PlayClick();
                    Tapped?.Invoke(_id);
                }
                break;
        }
    }

    public override void _Notification(int what)
    {
        // && binds tighter than ||, so leaving the tree always cancels, while a visibility change
        // cancels only when the tile is now hidden. Either way a press cannot stay active and keep
        // the lift drawn.
        if (what == NotificationExitTree || what == NotificationVisibilityChanged && !IsVisibleInTree()) _gesture.Cancel();
    }

    /// <summary>How wide this tile's title draws at <see cref="TitleSize"/> —
    /// measured when the title or the active deck changes.</summary>
    public float TitleWidth => _titleWidth;
    private float _titleWidth;

    /// <summary>The column every title shares, so every value starts at one x.
    /// Zero — the default — falls back to the tile's own title width.</summary>
    public float TitleColumn { get => _titleColumn; set { if (!Mathf.IsEqualApprox(_titleColumn, value)) { _titleColumn = value; UpdateMinimumSize(); QueueRedraw(); } } }
    /// <summary>
    /// A column narrower than this tile's own title falls back to the title's width, so the value
    /// never starts over the title.
    /// </summary>
    private float TitleSlot => Mathf.Max(_titleColumn, TitleWidth);
    private float _titleColumn;

    private float _maximumWidthPx;
    /// <summary>The widest minimum wanted so far; reset only when the title or
    /// the active deck changes, so the tile does not shrink as its value does.</summary>
    private float _heldWidth;

    /// <summary>Sizes <see cref="_titleWidth"/> at the current title font size.</summary>
    private void MeasureTitle() => _titleWidth = HudBoldFont.GetStringSize(_title,
        HorizontalAlignment.Left, fontSize: TitleSize).X;

    public override void _Draw()
    {
        var bounded = MaximumWidthPx > 0f;
        var width = bounded ? Mathf.Min(Size.X, MaximumWidthPx) : Size.X;
        // The pane's shared parts (see `DeckChrome.Frame` and its `Snap` rule).
        // width, not Size.X: past the bound the draw and the clip share the edge.
        var body = DeckChrome.Snap(this, new Rect2(Vector2.Zero, new Vector2(width, Size.Y)));
        DeckChrome.Frame(this, body, Deck.Glass, Deck.Line);
        if (_gesture.Active) DeckChrome.Frame(this, body, Deck.PressLift, Colors.Transparent);

        var pad = Deck.S(PadX);
        var boldFont = HudBoldFont;
        var font = HudFont;
        var ascent = Mathf.Round(DeckChrome.CenteredBaseline(font, ValueSize, body.Position.Y, body.Size.Y));
        var title = bounded ? FitText(_title, boldFont, TitleSize, Mathf.Max(0f, body.Size.X - 2f * pad)) : _title;
        DrawString(boldFont, new Vector2(Mathf.Round(body.Position.X + pad), ascent), title, HorizontalAlignment.Left, fontSize: TitleSize, modulate: Deck.Label);
        if (_summary.Length == 0) return;

        // The value starts at TitleSlot, not at the shortened title's width, so values stay
        // aligned across tiles.
        var x = body.Position.X + pad + TitleSlot + Deck.S(Gap);
        var value = bounded ? FitText(_summary, font, ValueSize, Mathf.Max(0f, body.End.X - pad - x)) : _summary;
        DrawString(font, new Vector2(Mathf.Round(x), ascent), value, HorizontalAlignment.Left, fontSize: ValueSize, modulate: Deck.Ink);
    }

    /// <summary>Shortens <paramref name="text"/> with a trailing ellipsis so it
    /// fits <paramref name="width"/> at <paramref name="size"/>, cutting only
    /// between text elements.</summary>
    private static string FitText(string text, Font font, int size, float width)
    {
        if (font.GetStringSize(text, HorizontalAlignment.Left, fontSize: size).X <= width) return text;
        // If even the ellipsis alone is too wide, nothing is drawn rather than overflowing the
        // width.
        if (font.GetStringSize("…", HorizontalAlignment.Left, fontSize: size).X > width) return "";
        // These are the start indices of each text element, so cuts never split a surrogate pair
        // or a combining sequence.
        var breaks = System.Globalization.StringInfo.ParseCombiningCharacters(text);
        var lo = 0;
        var hi = breaks.Length;
        while (lo < hi)
        {
            // Rounding mid up keeps the loop moving: with lo=2 and hi=3, mid is 3, whereas (2+3)/2
            // = 2 would leave lo unchanged forever. The invariant is that the first lo text
            // elements plus "…" fit; lo=0 is the bare ellipsis, already known to fit.
            var mid = (lo + hi + 1) / 2;
            // A mid past the last element start means the whole text, which never fits here
            // because the first check returned it when it did.
            var stop = mid < breaks.Length ? breaks[mid] : text.Length;
            var candidate = text[..stop] + "…";
            if (font.GetStringSize(candidate, HorizontalAlignment.Left, fontSize: size).X <= width) lo = mid; else hi = mid - 1;
        }

        var stopAt = lo < breaks.Length ? breaks[lo] : text.Length;
        return text[..stopAt] + "…";
    }

}
