using Godot;

namespace GarleZa.UI.Hud;

/// <summary>
/// A DECK's ordered segments: children are laid out in sequence by their combined minimum sizes, with a hairline rule at each inter-child boundary.
/// Mouse filtering is ignore by default.
/// Generic on purpose -- callers add their own segment controls.
/// </summary>
public partial class DeckSegmentRow : Container
{
    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    /// <summary>
    /// Subscribed only while in the tree, so a detached row stops reacting to theme changes and the
    /// handler never outlives the node.
    /// </summary>
    public override void _EnterTree() => AppTheme.Deck.Changed += OnDeckChanged;
    public override void _ExitTree() => AppTheme.Deck.Changed -= OnDeckChanged;

    /// <summary>
    /// A theme change can alter every scaled size, so minimum size, child layout and the frame and
    /// rules all refresh together.
    /// </summary>
    private void OnDeckChanged() { UpdateMinimumSize(); QueueSort(); QueueRedraw(); }

    public override Vector2 _GetMinimumSize()
    {
        var total = Vector2.Zero;
        for (int i = 0; i < GetChildCount(); i++)
            if (GetChild(i) is Control c && c.Visible)
            {
                var m = c.GetCombinedMinimumSize();
                total.X += m.X;
                total.Y = Mathf.Max(total.Y, m.Y);
            }
        // Rounded up so the reported minimum is never below the children's fractional sum, e.g.
        // 10.4 + 20.3 = 30.7 becomes 31.
        return new Vector2(Mathf.Ceil(total.X), Mathf.Ceil(total.Y));
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized) QueueRedraw();

        if (what == NotificationSortChildren)
        {
            // The first visible child flagged to expand horizontally takes the leftover width.
            float slack = Mathf.Max(0, Size.X - _GetMinimumSize().X);
            float x = 0;
            for (int i = 0; i < GetChildCount(); i++)
                if (GetChild(i) is Control c && c.Visible)
                {
                    float w = c.GetCombinedMinimumSize().X;
                    if ((c.SizeFlagsHorizontal & SizeFlags.Expand) != 0)
                    {
                        // Slack is zeroed after the first expanding child, so any later expanding
                        // child gets only its minimum width.
                        w += slack;
                        slack = 0;
                    }
                    // Rounding is applied per rect while x keeps the unrounded sum, so error
                    // doesn't accumulate: widths of 10.4 give x at 0, 10 and 21.
                    FitChildInRect(c, new Rect2(Mathf.Round(x), 0, Mathf.Round(w), Size.Y));
                    x += w;
                }
            QueueRedraw();
        }
    }

    public override void _Draw()
    {
        var canvas = GetGlobalTransformWithCanvas();
        var plate = DeckChrome.Snap(this, new Rect2(Vector2.Zero, Size));
        DeckChrome.Frame(this, plate, AppTheme.Deck.Glass, AppTheme.Deck.Line);

        // Rules between segments, on the device-pixel grid; placed only where two visible segments actually meet.
        bool seenFirst = false;
        for (int i = 0; i < GetChildCount(); i++)
            if (GetChild(i) is Control c && c.Visible)
            {
                // A rule is drawn only at the left edge of each visible child after the first, so
                // hidden children never leave a rule or a double rule.
                if (seenFirst)
                {
                    // Snapped in canvas space and converted back, so the rule lands on a whole
                    // device pixel even when the row sits at a fractional offset.
                    float x = AppTheme.Deck.SnapToPixel(canvas.Origin.X + c.Position.X) - canvas.Origin.X;
                    DeckChrome.VLine(this, x, plate.Position.Y, plate.End.Y, AppTheme.Deck.Line);
                }
                seenFirst = true;
            }
    }
}
