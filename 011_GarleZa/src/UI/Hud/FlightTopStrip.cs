using System.Collections.Generic;
using Godot;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>
/// Top command strip of the flight deck, built in code: shared flight settings on the left, now-critical
/// controls among the time readings in the centre, the burn flow on the right.  The strip fits a
/// laptop-width viewport by clearing its key-hint badges — only those — so every readout keeps its place
/// and every word its meaning.
/// </summary>
public partial class FlightTopStrip : Container
{
    private const float PadX = 8;
    public const float PadY = 4;
    private const float SlotGap = 16;
    public HBoxContainer Left { get; } = new() { MouseFilter = MouseFilterEnum.Ignore };
    public HBoxContainer Centre { get; } = new() { MouseFilter = MouseFilterEnum.Ignore };
    public HBoxContainer Right { get; } = new() { MouseFilter = MouseFilterEnum.Ignore };
    /// <summary>Key badges whose hints the strip clears when it runs out of width.</summary>
    public List<DeckKey> CompactHintKeys { get; } = new();
    /// <summary>
    /// How far the deck's edges sit in from the screen:
    /// the strip starts its own padding there, so it still reads as running across the top of the column.
    /// </summary>
    public float EdgeInset { get; set; }

    private readonly List<string> _compactHints = new();
    // Collapse is transient and two-way: compact exists only while the slots are over-wide, and width
    // changes (deck resize, the open editor shrinking the column) flip back the moment full labels fit again.
    private bool _compact;         // the CURRENT state of the labels; sorting flips it, _compactSaving tracks it
    private float _compactSaving;  // how much compacting was for; restoring repeats the same measure

    public override void _Ready()
    {
        Name = nameof(FlightTopStrip);
        // The strip itself takes clicks. The slots ignore them, but their children still receive
        // them.
        MouseFilter = MouseFilterEnum.Stop;
        AddToGroup("deck_edge_strips");
        TooltipPlacement.MarkBand(this, vertical: false);
        foreach (var slot in new[] { Left, Centre, Right })
        {
            slot.Alignment = BoxContainer.AlignmentMode.Center;
            AddChild(slot);
        }
        // Every command's keycap is added to Right through the shared factory, which cannot know the
        // strip's separation (that depends on deck scale); a late arrival must pick it up too, or on a
        // bare-theme layout, where the property reads 0, its keycap would touch its neighbour's.
        Right.ChildEnteredTree += _ => ApplySpacing();
        ApplySpacing();
    }

    public override void _EnterTree()
    {
        // Subscribed on entering and removed on exit, so a node out of the tree gets no deck
        // changes.
        AppTheme.Deck.Changed += OnDeckChanged;
    }

    public override void _ExitTree()
    {
        AppTheme.Deck.Changed -= OnDeckChanged;
    }

    private void OnDeckChanged()
    {
        ApplySpacing();
        UpdateMinimumSize();
        QueueSort();
        QueueRedraw();
    }

    private void ApplySpacing()
    {
        int sep = Mathf.RoundToInt(AppTheme.Deck.S(4));
        Left.AddThemeConstantOverride("separation", sep);
        Right.AddThemeConstantOverride("separation", sep);
        Centre.AddThemeConstantOverride("separation", Mathf.RoundToInt(AppTheme.Deck.S(10)));
        // Nested keycap groups inside Right get the same gap as Right itself.
        foreach (Node child in Right.GetChildren())
        {
            if (child is BoxContainer box)
                box.AddThemeConstantOverride("separation", sep);
        }
    }

    public override void _Notification(int what)
    {
        if ((long)what != NotificationSortChildren)
            return;
        SortSlots();
    }

    public override Vector2 _GetMinimumSize()
    {
        // The strip claims no width: its slots fit wherever there is room for them, and over-wide slots
        // drop their key hints rather than push the deck off the screen.
        float rowH = 0;
        foreach (Control slot in new[] { Left, Centre, Right })
            rowH = Mathf.Max(rowH, slot.GetCombinedMinimumSize().Y);
        // Tallest slot plus padding above and below. Example: a 24 px slot with S(PadY) = 4 gives
        // 32.
        return new Vector2(0, Mathf.Ceil(rowH + 2 * AppTheme.Deck.S(PadY)));
    }

    private void SortSlots()
    {
        float pad = AppTheme.Deck.S(PadX) + EdgeInset;
        Vector2 leftMin = Left.GetCombinedMinimumSize();
        Vector2 rightMin = Right.GetCombinedMinimumSize();
        Vector2 centreMin = Centre.GetCombinedMinimumSize();
        // Slots are placed around this horizontal centre line, each offset by half its own height
        // and rounded to whole pixels.
        float rowY = Size.Y * 0.5f;
        float slotGap = AppTheme.Deck.S(SlotGap);
        // Compact is transient: collapse the badge labels only while the slots are over-wide, and restore
        // them the moment full labels fit again — on a roomier viewport or, on the same one, after the open
        // editor (or code panel) shrank the strip's width. The decision always uses the unshrunk gaps, so
        // it flips back cleanly; restoring repeats the measure taken when compacting happened.
        float totalMoved = 2 * pad + leftMin.X + centreMin.X + rightMin.X + 2 * slotGap;
        // With no keys to clear, compacting would save nothing, so the flag stays off.
        if (!_compact && totalMoved > Size.X && CompactHintKeys.Count > 0)
        {
            SetCompact(true);
            // This is measured right after the hints are cleared, so it is the left slot's shrink.
            // Example: 900 full, 840 compact gives a saving of 60, so labels return once the strip
            // is 900 wide again.
            _compactSaving = leftMin.X - Left.GetCombinedMinimumSize().X;
            // Re-read the minimum so the slots are placed at their compact width in this same
            // sort.
            leftMin = Left.GetCombinedMinimumSize();
        }
        else if (_compact && totalMoved + _compactSaving <= Size.X)
        {
            SetCompact(false);
            leftMin = Left.GetCombinedMinimumSize();
        }
        // Width is what a slot takes — the side slots get their full minimum width.
        FitChildInRect(Left, new Rect2(pad, Mathf.Round(rowY - leftMin.Y * 0.5f), leftMin.X, leftMin.Y));
        FitChildInRect(Right, new Rect2(Size.X - pad - rightMin.X, Mathf.Round(rowY - rightMin.Y * 0.5f), rightMin.X, rightMin.Y));
        // The centre block is positioned for its own, full size — and shrunk only when the side slots (at full width)
        // leave it no room.
        float availCentre = Size.X - 2 * pad - leftMin.X - rightMin.X - 2 * slotGap;
        // Scaling is only used when 0 < availCentre < centreMin.X, so s stays between 0 and 1.
        // With no room at all, the centre keeps its full size and the clamps below decide its
        // place.
        if (centreMin.X <= availCentre || availCentre <= 0)
        {
            float cx = (Size.X - centreMin.X) * 0.5f;                                 // center the readout…
            cx = Mathf.Max(cx, pad + leftMin.X + slotGap);                  // …unless the left slot eats into it
            cx = Mathf.Min(cx, Size.X - pad - rightMin.X - slotGap - centreMin.X);          // …or the right slot does
            FitChildInRect(Centre, new Rect2(Mathf.Round(cx), Mathf.Round(rowY - centreMin.Y * 0.5f), centreMin.X, centreMin.Y));
        }
        else
        {
            // The centre keeps its full size and is scaled down to fit between the side slots.
            float s = availCentre / centreMin.X;
            // The scaled block is centred on its scaled height, because Scale shrinks the block
            // toward its top-left corner.
            FitChildInRect(Centre, new Rect2(Mathf.Round(pad + leftMin.X + slotGap), Mathf.Round(rowY - centreMin.Y * s * 0.5f), centreMin.X, centreMin.Y));
            Centre.Scale = new Vector2(s, s);
        }
    }

    private void SetCompact(bool compact)
    {
        _compact = compact;
        if (compact)
        {
            // Cleared first so the saved hints stay index-aligned with CompactHintKeys.
            _compactHints.Clear();
            foreach (DeckKey key in CompactHintKeys)
            {
                _compactHints.Add(key.Hint);
                key.Hint = "";
            }
        }
        else
        {
            // Restored by index. The bound covers keys added since compacting, which keep their
            // own hint.
            for (int i = 0; i < CompactHintKeys.Count && i < _compactHints.Count; i++)
                CompactHintKeys[i].Hint = _compactHints[i];
        }
    }

    public override void _Draw()
    {
        var r = DeckChrome.Snap(this, new Rect2(Vector2.Zero, Size));      // snapped: glass + rule share one pixel
        DrawRect(r, AppTheme.Deck.Glass);
        // Hairline drawn inside the bottom edge of the snapped glass.
        DeckChrome.HLine(this, r.Position.X, r.End.X, r.End.Y - AppTheme.Deck.Hairline, AppTheme.Deck.Line);
    }

    /// <summary>Vertical rule between flow clusters in a strip row.</summary>
    public static Control Separator()
    {
        return new DeckStripSeparator();
    }
}
