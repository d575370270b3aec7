/*
 * Draws a small centred bar and turns pointer input on it into drag callbacks that resize a sheet.
 * Raw events pass through a HudTouchGesture that reports Down, Move and Up phases. The grip raises
 * DragStarted once, when the gesture first counts as dragged, then Dragged on each move, and
 * DragEnded on release. Leaving the tree or becoming hidden mid‑drag also raises DragEnded and
 * cancels the gesture. Sizes scale through AppTheme.Deck and are recomputed when it changes.
 */
using Godot;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>
/// The top‑centre grip on a phone bottom sheet: a small drawn handle that is
/// dragged to resize the sheet.
/// </summary>
public partial class HudSheetGrip : Control
{
    private const float HeightDesign = 22f;
    private const float BarWidthDesign = 40f;
    private const float BarHeightDesign = 4f;

    private readonly HudTouchGesture _gesture = new();
    /// <summary>
    /// True between DragStarted and DragEnded, so DragStarted fires only once per gesture.
    /// </summary>
    private bool _dragging;

    /// <summary>First confirmed drag sample (global coordinates).</summary>
    internal System.Action<Vector2>? DragStarted;

    /// <summary>Drag moved while the sheet resizes.</summary>
    internal System.Action<Vector2>? Dragged;

    /// <summary>Drag released, or the gesture was cancelled while dragging.</summary>
    internal System.Action<Vector2>? DragEnded;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.Vsize;
        TooltipText = Loc.T("Drag to resize");
    }

    /// <summary>
    /// The handler is attached only while the grip is in the tree.
    /// </summary>
    public override void _EnterTree() => AppTheme.Deck.Changed += OnDeckChanged;
    public override void _ExitTree() => AppTheme.Deck.Changed -= OnDeckChanged;

    private void OnDeckChanged()
    {
        UpdateMinimumSize();
        QueueRedraw();
    }

    /// <summary>
    /// Width 0 leaves the width to the parent; the scaled height is rounded up, so a scaled 22.4
    /// becomes 23.
    /// </summary>
    public override Vector2 _GetMinimumSize() => new(0, Mathf.Ceil(AppTheme.Deck.S(HeightDesign)));

    public override void _GuiInput(InputEvent @event)
    {
        switch (_gesture.Feed(@event))
        {
            case HudTouchGesture.Phase.Down:
                AcceptEvent();
                QueueRedraw();
                break;

            case HudTouchGesture.Phase.Move:
                AcceptEvent();
                // A move before the gesture counts as dragged is consumed but reports nothing, so
                // a short tap never resizes the sheet.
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
                if (_dragging)
                    DragEnded?.Invoke(GlobalOf(_gesture.Position));
                _dragging = false;
                QueueRedraw();
                break;
        }
    }

    public override void _Notification(int what)
    {
        // Returns early unless the grip is leaving the tree or a visibility change has left it
        // hidden.
        if (what != NotificationExitTree
            && (what != NotificationVisibilityChanged || IsVisibleInTree()))
        {
            return;
        }

        if (_dragging)
            DragEnded?.Invoke(GlobalOf(_gesture.Position));
        _dragging = false;
        _gesture.Cancel();
    }

    /// <summary>
    /// Converts a local position to global canvas coordinates, so every
    /// consumer works in the same space.
    /// </summary>
    private Vector2 GlobalOf(Vector2 local) => GetGlobalTransformWithCanvas() * local;

    public override void _Draw()
    {
        var barWidth = AppTheme.Deck.S(BarWidthDesign);
        // The height is snapped to the pixel grid, and the position is rounded, so the bar lands
        // on whole pixels.
        var barHeight = AppTheme.Deck.SnapToPixel(AppTheme.Deck.S(BarHeightDesign));
        var bar = new Rect2(
            Mathf.Round((Size.X - barWidth) * 0.5f),
            Mathf.Round((Size.Y - barHeight) * 0.5f),
            barWidth, barHeight);

        // Ink shows while the gesture is active; the Down and Up phases queue redraws to switch
        // the colour.
        DrawRect(bar,
            _gesture.Active ? AppTheme.Deck.Ink : AppTheme.Deck.LineStrong,
            true, -1f, false);
    }
}
