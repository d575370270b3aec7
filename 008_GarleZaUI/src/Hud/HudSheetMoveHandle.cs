using Godot;

namespace GarleZa.UI.Hud;

/// <summary>The move grip for a floating instrument sheet. A real touch target (48 dp;
/// dense ~30x40 so it fits next to the sheet's other headers), never mouse-only: drag past
/// the threshold to move the sheet.</summary>
public partial class HudSheetMoveHandle : Control, ITouchHitArea
{
    private readonly HudTouchGesture _gesture = new();
    private bool _dragging;

    internal System.Action<Vector2>? DragStarted, Dragged, DragEnded;
    internal System.Action? DragCancelled;

    private const float DenseWidth = 30f;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.Move;
        TooltipText = Loc.T("Drag to move instruments");
    }

    /// <summary>
    /// Sizes scale with the deck theme; unsubscribing on exit keeps the theme from calling a
    /// removed node.
    /// </summary>
    public override void _EnterTree() => AppTheme.Deck.Changed += Changed;
    public override void _ExitTree() => AppTheme.Deck.Changed -= Changed;
    private void Changed()
    {
        UpdateMinimumSize();
        QueueRedraw();
    }

    private bool _dense;
    /// <summary>A compact sheet header's move lane (30x40) when an embedding or pane header
    /// cannot spend a full 48 dp lane.
    /// Never mouse-only: the same gesture wiring, an 8 dp leftward slop and visual feedback.</summary>
    public bool Dense
    {
        get => _dense;
        set
        {
            if (_dense == value) return;
            _dense = value;
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    public override Vector2 _GetMinimumSize() => Dense
        ? new Vector2(AppTheme.DenseTouchHeight(DenseWidth), AppTheme.DenseTouchHeight(40))
        : AppTheme.TouchMin(new Vector2(48f, 48f));

    // Dense: the hit area reaches the touch slop above and below the content,
    // and 8 dp past its left edge.
    public override bool _HasPoint(Vector2 point) => Hits(point);

    bool ITouchHitArea.HitsLocal(Vector2 local) => _HasPoint(local);

    private bool Hits(Vector2 local)
    {
        if (!_dense)
            return new Rect2(Vector2.Zero, Size).HasPoint(local);
        float slop = AppTheme.DenseTouchSlop(Size.Y);
        // With an S scale of 1, x = -8 still hits and x = -9 misses.
        return local.X >= -AppTheme.Deck.S(8f) && local.X < Size.X
            && local.Y >= -slop && local.Y < Size.Y + slop;
    }

    /// <summary>Position of a local point including the canvas transform.</summary>
    private Vector2 GlobalOf(Vector2 point) => GetGlobalTransformWithCanvas() * point;

    public override void _GuiInput(InputEvent @event)
    {
        switch (_gesture.Feed(@event))
        {
            case HudTouchGesture.Phase.Down:
                // Accepted from the press on, so the sheet or game view behind never sees this
                // touch.
                AcceptEvent();
                QueueRedraw();
                break;
            case HudTouchGesture.Phase.Move:
                AcceptEvent();
                if (_gesture.Dragged)
                {
                    // _gesture.Dragged stays true for every Held event past the threshold; this
                    // flag makes DragStarted fire once per gesture.
                    if (!_dragging)
                    {
                        _dragging = true;
                        // Reports the press point, not the point where the threshold was crossed,
                        // so the sheet keeps its grab offset.
                        DragStarted?.Invoke(GlobalOf(_gesture.Start));
                    }
                    Dragged?.Invoke(GlobalOf(_gesture.Position));
                }
                break;
            case HudTouchGesture.Phase.Up:
                AcceptEvent();
                // A tap that never passed the threshold ends with no drag callbacks.
                if (_dragging) DragEnded?.Invoke(GlobalOf(_gesture.Position));
                _dragging = false;
                QueueRedraw();
                break;
        }
    }

    // Leaving the tree or hiding cancels an in-flight drag so it cannot stay owned
    // by a vanished touch.
    public override void _Notification(int what)
    {
        if (what != NotificationVisibilityChanged && what != NotificationExitTree)
            return;
        // A visibility change also fires on show; only a hide (or an invisible ancestor) may
        // cancel.
        if (what == NotificationVisibilityChanged && IsVisibleInTree())
            return;
        // Cancel is raised only if DragStarted was raised, so listeners always see a matched pair.
        if (_dragging) DragCancelled?.Invoke();
        _dragging = false;
        _gesture.Cancel();
    }

    public override void _Draw()
    {
        // Two columns of three dots = a universal grip; ink while a gesture is live.
        float r = AppTheme.Deck.S(5f), d = AppTheme.Deck.S(1.3f);
        Color c = _gesture.Active ? AppTheme.Deck.Ink : AppTheme.Deck.Label;
        // With r = 5, dots sit 2.5 left and right of centre, in rows at -5, 0 and 5.
        for (int row = -1; row <= 1; row++)
            for (int col = 0; col < 2; col++)
                DrawCircle(Size / 2 + new Vector2((col - 0.5f) * r, row * r), d, c);
    }
}
