using Godot;

namespace GarleZa.UI.Hud;

/// <summary>
/// A DECK's edge-strip band, drawn bottom-docked, with its own padding (7dt vertical, 14dt horizontal) around its children. Joins the
/// `deck_edge_strips` group when ready and marks itself as a tooltip band. Every pixel of it is interactive, so it consumes the button
/// presses that would otherwise fall through to what lies beneath it.
/// </summary>
public partial class DeckStripPanel : Container
{
    private const float PadX = 14, PadY = 7;

    public override void _Ready()
    {
        // Stop, not Ignore, so presses on the band's own background reach _GuiInput and are
        // consumed there.
        MouseFilter = MouseFilterEnum.Stop;
        AddToGroup("deck_edge_strips");
        TooltipPlacement.MarkBand(this, false);
    }

    public override void _EnterTree() => AppTheme.Deck.Changed += OnDeckChanged;
    public override void _ExitTree() => AppTheme.Deck.Changed -= OnDeckChanged;

    private void OnDeckChanged() { UpdateMinimumSize(); QueueSort(); QueueRedraw(); }

    public override Vector2 _GetMinimumSize()
    {
        var size = Vector2.Zero;
        for (int i = 0; i < GetChildCount(); i++)
            if (GetChild(i) is Control c && c.Visible) size = size.Max(c.GetCombinedMinimumSize());
        // Children share one content rect, so the size is the per-axis maximum plus padding on
        // both sides. Children of 100x20 and 80x30 at scale 1 give 128x44.
        return new Vector2(Mathf.Ceil(size.X + 2 * AppTheme.Deck.S(PadX)), Mathf.Ceil(size.Y + 2 * AppTheme.Deck.S(PadY)));
    }

    public override void _Notification(int what)
    {
        if (what != NotificationSortChildren) return;
        float px = AppTheme.Deck.S(PadX), py = AppTheme.Deck.S(PadY);
        // Clamped so a panel smaller than its padding gives an empty rect rather than a negative
        // size.
        var content = new Rect2(px, py, Mathf.Max(0f, Size.X - 2f * px), Mathf.Max(0f, Size.Y - 2f * py));
        for (int i = 0; i < GetChildCount(); i++)
            if (GetChild(i) is Control c) FitChildInRect(c, content);
    }

    public override void _Draw()
    {
        var band = DeckChrome.Snap(this, new Rect2(Vector2.Zero, Size));
        DeckChrome.BottomDockedBand(this, band, AppTheme.Deck.Glass, AppTheme.Deck.Line);
    }

    // Consume mouse button presses that no child handled, so they don't pass through the band.
    public override void _GuiInput(InputEvent @event) { if (@event is InputEventMouseButton) AcceptEvent(); }
}
