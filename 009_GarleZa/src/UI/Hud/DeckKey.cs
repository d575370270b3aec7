using Godot;

namespace GarleZa.UI.Hud;

// A deck key: a glass chip with an upper-case name, optionally a destination hint chip ('i', '?'),
// a sort caret or a direction arrow, and a lamp that a subclass may light on its legend band.
public partial class DeckKey : BaseButton, ITouchHitArea, ISelectionGlider
{
    private string _text = "";
    private string _hint = "";
    private bool _touch;               // a *touch* key grows to the touch minimum height
    private bool _hintSuppressed;
    private System.Nullable<DeckChrome.Direction> _arrow;
    private bool _dropCaret;           // the table's column sorter: an ink ▾ to its right at rest
    private float _denseHeight;        // > 0: the key used to be a Button (30 dp deck height)
    private SelectionGlideFrom _glide;
    private bool _externalHeld;
    private bool _held;

    /// Always drawn upper-case — the engineering-log voice.
    public string Text
    {
        get => _text;
        set
        {
            // Upper-casing before the comparison makes a value that differs only in case a no-op.
            // The invariant culture keeps letters from changing with the user's locale. A null
            // value throws here.
            string u = value.ToUpperInvariant();
            if (_text == u) return;
            _text = u;
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    /// The action's *destination* — a small chip beside the name. Empty: the key is just its name.
    public string Hint
    {
        get => _hint;
        set
        {
            if (_hint == value) return;
            _hint = value;
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    /// The hint vanishes when suppressed — the key paints silent.
    public bool HintSuppressed
    {
        get => _hintSuppressed;
        set
        {
            if (_hintSuppressed == value) return;
            _hintSuppressed = value;
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    /// <summary>
    /// Suppressing keeps _hint, so clearing HintSuppressed brings the same chip back.
    /// </summary>
    private string ShownHint => _hintSuppressed ? "" : _hint;

    /// A *directional* key: the glyph (◀▶▲▼) is the whole key — the arrow keys. The same-value guard
    /// keeps repeated assignments of the same arrow from relayouting and repainting.
    public System.Nullable<DeckChrome.Direction> Arrow
    {
        get => _arrow;
        set
        {
            if (_arrow == value) return;
            _arrow = value;
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    /// The sort caret — a key whose target is *down* draws a ▾ to its right.
    public bool DropCaret
    {
        get => _dropCaret;
        set
        {
            if (_dropCaret == value) return;
            _dropCaret = value;
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    private static float CaretSize => AppTheme.Deck.S(5f);

    public bool Touch
    {
        get => _touch;
        set
        {
            if (_touch == value) return;
            _touch = value;
            UpdateMinimumSize();
        }
    }

    /// The replaced Button's height in template pt (the deck headRow's 30). The key keeps its minimum
    /// at that dense height, and its hit area extends past it (clickable, not drawn — `_HasPoint`).
    public float DenseHeight
    {
        get => _denseHeight;
        set
        {
            if (Mathf.IsEqualApprox(_denseHeight, value)) return;
            _denseHeight = value;
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    /// <summary>
    /// A dense height wins over Touch, and Touch wins over the 24-unit deck default.
    /// </summary>
    protected float KeyHeightPx => _denseHeight > 0f ? AppTheme.DenseTouchHeight(_denseHeight)
        : _touch ? AppTheme.TouchMin(new Vector2(0f, 48f)).Y : AppTheme.Deck.S(24f);

    public override bool _HasPoint(Vector2 point) => Hits(point);
    bool ITouchHitArea.HitsLocal(Vector2 local) => _HasPoint(local);

    private bool Hits(Vector2 local)
    {
        // A dense key's taps land a slop above/below its drawn face.
        float slop = _denseHeight > 0f ? AppTheme.DenseTouchSlop(Size.Y) : 0f;
        // X stays inside the key. Y only reaches past the face for a dense key, and the touch-area
        // test shares this rule.
        return local.X >= 0f && local.X < Size.X && local.Y >= -slop && local.Y < Size.Y + slop;
    }

    public override void _Ready()
    {
        SetProcess(false);      // processes only while a glide is live (SelectionGlide.cs)
        FocusMode = FocusModeEnum.None;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        MouseEntered += QueueRedraw;
        MouseExited += QueueRedraw;
        // The pointer hold and the external Held are tracked apart. The key looks pressed while
        // either one is set.
        ButtonDown += () => SetHeld(true);
        ButtonUp += () => SetHeld(false);
        // A toggle repaints the key.
        Toggled += _ => QueueRedraw();
    }

    public override void _Notification(int what)
    {
        // A touch scroll that begins over the key releases any lingering hold.
        if ((long)what == NotificationScrollBegin)
            SetHeld(false);
    }

    /// <summary>
    /// This pairs with the unsubscribe in _ExitTree. Without it, the deck's event keeps calling a
    /// key that has left the tree.
    /// </summary>
    public override void _EnterTree()   => AppTheme.Deck.Changed += OnDeckChanged;
    public override void _ExitTree()    => AppTheme.Deck.Changed -= OnDeckChanged;
    private void OnDeckChanged() { UpdateMinimumSize(); QueueRedraw(); }

    protected virtual Color TextColor => Disabled ? AppTheme.Deck.Unit : AppTheme.Deck.Ink;

    // ---- the annunciator legend (DeckChrome.LegendArea): a *lit* key paints a bar on its legend band --

    /// The lit color — transparent: no lamp. A subclass never draws its legend; it reports the color
    /// and LegendRect lands the foot.
    protected virtual Color LampColor => Colors.Transparent;

    /// Where the legend band begins: the full rect for a plain key; below the face for a lamp key.
    protected Rect2 LegendRect(Rect2 rect, Color lamp, float contentHeight) =>
        lamp.A <= 0f ? rect : DeckChrome.LegendArea(rect, _touch, contentHeight);

    /// The label packs to the key's left instead of centering.
    public bool AlignStart { get; set; }

    /// The LED slot a subclass animates — width 0: no slot, and the label takes the key's center.
    /// The slot width joins MinimumSize only when > 0, so it should be a stable value.
    protected virtual float LeadingWidth => 0f;
    protected virtual void DrawLeading(Rect2 slot, Color color) { }

    // The trailing slot — drawn right after the label. Width 0 contributes nothing; a width > 0
    // shrinks the label room and is reserved in the minimum size.
    protected virtual float TrailingWidth => 0f;
    protected virtual void DrawTrailing(Rect2 slot, float baseline) { }

    public override Vector2 _GetMinimumSize()
    {
        Font font = AppTheme.HudBoldFont;
        int fontSize = AppTheme.Deck.FontSize(11);
        float h = KeyHeightPx;
        if (_arrow != null)
            return new Vector2(Mathf.Ceil(h), Mathf.Ceil(h));      // the arrow key is square
        // Every width term here must match the pads and gaps _Draw uses, or the label, caret and
        // chip overrun the key. With S(x)=x, a 40-wide name gives 56; a 14-wide chip makes it 76;
        // the caret adds 5 + 12 for 93.
        float w = font.GetStringSize(_text, HorizontalAlignment.Left, -1f, fontSize).X + 2f * AppTheme.Deck.S(8f);
        string hint = ShownHint;
        if (hint.Length > 0)
            w += DeckChrome.ChipSize(hint).X + AppTheme.Deck.S(6f);
        if (LeadingWidth > 0f)
            w += LeadingWidth + AppTheme.Deck.S(6f);
        if (TrailingWidth > 0f)
            w += TrailingWidth + AppTheme.Deck.S(6f);
        if (_dropCaret)                                             // the sort caret + its little pad
            w += CaretSize + 2f * AppTheme.Deck.S(6f);
        return new Vector2(Mathf.Ceil(w), Mathf.Ceil(h));
    }

    /// The shared key *frame*: the plate, the border, and — for a lit key (LampColor.A > 0) — its
    /// lamp on the legend. Returns the key face rect for subclass glyphs.
    protected Rect2 DrawKeyFace(out Color lamp)
    {
        Rect2 r = DeckChrome.Snap(this, new Rect2(Vector2.Zero, Size));
        bool hover = IsHovered();
        // The strong hover border shows only on an enabled key.
        DeckChrome.Frame(this, r, Face, hover && !Disabled ? AppTheme.Deck.LineStrong : FrameColor);
        // The press lift is painted over the plate and border, after the frame.
        if (_held || IsPressedLook)
            DeckChrome.Frame(this, r, AppTheme.Deck.PressLift, Colors.Transparent);   // the depressed keycap
        lamp = LampColor;
        if (lamp.A > 0f)
        {
            // While a glide runs, the lamp is painted at the glided rect rather than the key's own
            // rect.
            Rect2 legend = _glide.Active ? DeckChrome.Snap(this, _glide.Place(this, r)) : r;
            DeckChrome.LitLegend(this, legend, lamp, DeckChrome.KeyBarThickness(_touch), DeckChrome.BarEdge.Bottom);
        }
        return r;
    }

    // ---- the lamp's glide -------------------------------------------------------------------------

    /// Glide the lamp in from `fromGlobal`; no-op when the glide doesn't start. The selection light's
    /// idiom (SelectionGlide.cs).
    public void GlideFrom(Rect2 fromGlobal)
    {
        // A key outside the tree never starts a glide or turns on processing.
        if (!IsInsideTree() || !_glide.Start(fromGlobal)) return;
        SetProcess(true);
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // One more redraw follows the final step, so the resting lamp is painted after processing
        // stops.
        if (!_glide.Step(delta))
            SetProcess(false);          // repose — idle keys never tick
        QueueRedraw();
    }

    // The face is DeckKey's own glass; subclasses may override it.
    protected virtual Color Face => AppTheme.Deck.Glass;
    protected virtual Color FrameColor => AppTheme.Deck.Line;

    // ---- external depression — keys driven by a hardware input press them via Held; the
    //      ButtonDown/Up path stays the key's own pointer hold.
    public bool Held
    {
        get => _externalHeld;
        set
        {
            if (_externalHeld == value) return;
            _externalHeld = value;
            QueueRedraw();
        }
    }

    // The external depression only; the key's own pointer hold is tracked in _held.
    private bool IsPressedLook => _externalHeld;

    public override void _Draw()
    {
        Rect2 r = DrawKeyFace(out Color lamp);
        // An arrow key paints only its frame and triangle.
        if (_arrow is DeckChrome.Direction dir)
        {
            DeckChrome.Triangle(this, r.GetCenter(), AppTheme.Deck.S(Touch ? 10f : 6f), dir,
                Disabled ? AppTheme.Deck.Unit : AppTheme.Deck.Ink);
            return;
        }
        Font font = AppTheme.HudBoldFont;
        int fontSize = AppTheme.Deck.FontSize(11);
        float pad = AppTheme.Deck.S(8f);
        string hint = ShownHint;
        Vector2 chip = hint.Length > 0 ? DeckChrome.ChipSize(hint) : Vector2.Zero;
        float textW = font.GetStringSize(_text, HorizontalAlignment.Left, -1f, fontSize).X;
        Rect2 legend = LegendRect(r, lamp, DeckChrome.CapHeight(fontSize));
        float top = legend.Position.Y, bottom = legend.End.Y;      // the one legend band's cap floor + baseline

        float lead = LeadingWidth;
        if (lead > 0f)
        {
            DrawLeading(new Rect2(r.Position.X + pad, top, lead, bottom - top), TextColor);
            lead += AppTheme.Deck.S(6f);
        }
        // The sort caret is an ink glyph ON the legend — reserved width, never a tinted glow.
        float caretW = _dropCaret ? CaretSize + 2f * AppTheme.Deck.S(6f) : 0f;
        float trail = TrailingWidth > 0f ? TrailingWidth + AppTheme.Deck.S(6f) : 0f;
        float labelRoom = r.Size.X - 2f * pad - lead - caretW - trail - (chip.X > 0f ? chip.X + AppTheme.Deck.S(6f) : 0f);
        // labelRoom can go negative on a key narrower than its minimum. The Max clamps the
        // centering offset to 0, so the name starts at the left pad instead of sliding left.
        float textX = r.Position.X + pad + lead + (AlignStart ? 0f : Mathf.Max(0f, (labelRoom - textW) * 0.5f));
        // The name is centered on the whole key only when the chip is the only extra part. With
        // S(x)=x, a key 100 wide, a name 40 wide and a 14-wide chip: centered = 30 and chipLeft =
        // 100 - 8 - 14 - 6 = 72. The name ends at 70 ≤ 72, so it stays centered.
        if (!AlignStart && chip.X > 0f && lead <= 0f && caretW <= 0f && trail <= 0f)
        {
            // Center the NAME on the key — unless that would run it under the chip: then pack it left.
            float centered = r.Position.X + (r.Size.X - textW) * 0.5f;
            float chipLeft = r.End.X - pad - chip.X - AppTheme.Deck.S(6f);
            if (centered + textW <= chipLeft) textX = centered;
        }

        float baseline = DeckChrome.CapCenteredBaseline(fontSize, top, bottom - top);
        // Rounding puts the text origin on whole pixels.
        DrawString(font, new Vector2(Mathf.Round(textX), Mathf.Round(baseline)),
            _text, HorizontalAlignment.Left, -1f, fontSize, TextColor);
        if (trail > 0f)
            DrawTrailing(new Rect2(textX + textW + AppTheme.Deck.S(6f), top, TrailingWidth, bottom - top),
                Mathf.Round(baseline));
        if (_dropCaret)
        {
            // The caret's center is raised 0.35 of the font size above the baseline, beside the
            // capitals.
            float cy = baseline - fontSize * 0.35f;                 // the cap mid: a caret sits beside the CAP, not the band
            DeckChrome.Triangle(this, new Vector2(Mathf.Round(textX + textW + AppTheme.Deck.S(6f) + CaretSize * 0.5f), cy),
                CaretSize, DeckChrome.Direction.Down, TextColor);
        }
        if (chip.X > 0f)
        {
            // The chip sits at the key's right, inside the padding, centered on the legend band.
            Rect2 chipRect = DeckChrome.Snap(this, new Rect2(r.End.X - pad - chip.X, top + (bottom - top - chip.Y) * 0.5f, chip.X, chip.Y));
            DeckChrome.Chip(this, chipRect, hint, AppTheme.Deck.Unit);
        }
    }

    private void SetHeld(bool held)
    {
        // The guard skips redraws when the same held state repeats.
        if (_held == held) return;
        _held = held;
        QueueRedraw();
    }
}
