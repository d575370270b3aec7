/*
 * A corner handle that turns pointer or touch input, filtered through a HudTouchGesture, into drag
 * callbacks in canvas-global coordinates for whoever resizes the sheet. Each input event is fed to
 * the gesture. The first Move after the gesture reports Dragged fires DragStarted with the start
 * point, and every Move then fires Dragged. Up fires DragEnded only if a drag had started. Exiting
 * the tree or being hidden mid-drag fires DragCancelled instead. Theme changes refresh the grip's
 * size and drawing.
 */
using System;
using Godot;
using GarleZa.UI;
namespace GarleZa.UI.Hud;

/// Corner grip on the instruments sheet. Drag it to resize the sheet.
public partial class HudSheetResizeGrip : Control
{
    private readonly HudTouchGesture _gesture = new();
    /// <summary>
    /// Makes DragStarted fire once per drag, and ensures DragEnded or DragCancelled are sent only
    /// after a start.
    /// </summary>
    private bool _dragging;

    internal Action<Vector2>? DragStarted;
    internal Action<Vector2>? Dragged;
    internal Action<Vector2>? DragEnded;
    internal Action? DragCancelled;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.Fdiagsize;
        TooltipText = Loc.T("Drag to resize instruments");
    }

    /// <summary>
    /// Subscribing on enter and unsubscribing on exit means a grip outside the tree ignores theme
    /// changes.
    /// </summary>
    public override void _EnterTree() => AppTheme.Deck.Changed += Changed;
    public override void _ExitTree() => AppTheme.Deck.Changed -= Changed;

    private void Changed()
    {
        UpdateMinimumSize();
        QueueRedraw();
    }

    /// Side length of the handle, and its minimum width: a hand-sized hit target.
    public static float Side => AppTheme.TouchMin(new Vector2(48, 48)).X;

    public override Vector2 _GetMinimumSize() => new(Side, Side);

    /// <summary>
    /// Callbacks get canvas-global points, so listeners need not know the grip's own transform.
    /// </summary>
    private Vector2 GlobalOf(Vector2 point) => GetGlobalTransformWithCanvas() * point;

    public override void _GuiInput(InputEvent @event)
    {
        switch (_gesture.Feed(@event))
        {
            case HudTouchGesture.Phase.Down: AcceptEvent(); QueueRedraw(); break;
            case HudTouchGesture.Phase.Move:
                AcceptEvent();
                if (_gesture.Dragged)
                {
                    if (!_dragging)
                    {
                        _dragging = true;
                        DragStarted?.Invoke(GlobalOf(_gesture.Start));
                    }
                    Dragged?.Invoke(GlobalOf(_gesture.Position));
                }
                break;
            case HudTouchGesture.Phase.Up:
                AcceptEvent();
                if (_dragging) DragEnded?.Invoke(GlobalOf(_gesture.Position));
                _dragging = false;
                QueueRedraw();
                break;
        }
    }

    public override void _Notification(int what)
    {
        // Returns unless the node is exiting the tree or has just become invisible; becoming
        // visible is ignored.
        if (what != (int)NotificationExitTree
            && (what != (int)NotificationVisibilityChanged || IsVisibleInTree())) return;
        if (_dragging) DragCancelled?.Invoke();
        _dragging = false;
        _gesture.Cancel();
    }

    public override void _Draw()
    {
        // Three parallel strokes falling away toward the corner — a grip, not a grin.
        var c = (Size * 0.5f).Round();
        float inset = AppTheme.Deck.S(2.5f), step = AppTheme.Deck.S(4.5f);
        float width = Mathf.Max(1f, AppTheme.Deck.Hairline * 2);
        // Full ink while a gesture is active, slightly faded otherwise.
        var color = _gesture.Active ? AppTheme.Deck.Ink : AppTheme.Deck.Ink with { A = 0.85f };
        for (int i = 1; i <= 3; i++)
        {
            // Each stroke runs from (-o, -inset) to (-inset, -o) relative to the centre, so larger
            // i draws a longer diagonal farther up and left.
            float o = inset + step * i;
            DrawLine(c + new Vector2(-o, -inset), c + new Vector2(-inset, -o), color, width, true);
        }
    }
}
