/*
 * Turns Godot GUI input on this rect into three events: rotation deltas (Dragged), pan deltas
 * (Panned) and multiplicative zoom factors (Zoomed). Button presses and releases set flags that
 * later motion events read, and touch press, release and drag events keep a per-finger position
 * map. Switch cases are tried in order, so the first matching pattern handles an event.
 * Emulated-mouse events return without AcceptEvent, so they are left for other handlers.
 */
using System.Collections.Generic;
using Godot;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>
/// Captures drag-to-rotate gestures for the planet sphere preview. Mouse
/// left-drag and single-touch drags rotate; right- or middle-drag and
/// two-finger drags pan; the wheel, pinches and trackpad gestures zoom.
/// The view only tracks pointer state - it forwards deltas to its owner,
/// which decides how to apply them to the sphere.
/// </summary>
public partial class PlanetSphereDragView : ColorRect
{
    public event System.Action<Vector2>? Dragged;
    public event System.Action<Vector2>? Panned;
    public event System.Action<float>? Zoomed;

    private bool _mouseDown;
    /// <summary>
    /// Checked before _mouseDown in the motion cases, so panning wins when both buttons are held.
    /// </summary>
    private bool _panDown;
    /// <summary>
    /// Last known position per touch index; its count picks one-finger rotate or two-finger pinch
    /// and pan.
    /// </summary>
    private readonly Dictionary<int, Vector2> _touches = new();
    /// <summary>
    /// Finger spread from the previous two-finger drag; 0 means there is no baseline yet.
    /// </summary>
    private float _pinchDistance;

    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton button when button.ButtonIndex is MouseButton.Left:
                if (PointerInput.IsEmulatedMouse(button)) return;
                _mouseDown = button.Pressed;
                AcceptEvent();
                break;
            case InputEventMouseButton button when button.ButtonIndex is MouseButton.Right or MouseButton.Middle:
                if (PointerInput.IsEmulatedMouse(button)) return;
                _panDown = button.Pressed;
                AcceptEvent();
                break;
            case InputEventMouseMotion motion when _panDown && !PointerInput.IsEmulatedMouse(motion):
                Panned?.Invoke(motion.Relative);
                AcceptEvent();
                break;
            case InputEventMouseMotion motion when _mouseDown:
                if (PointerInput.IsEmulatedMouse(motion))
                {
                    return;
                }
                Dragged?.Invoke(motion.Relative);
                AcceptEvent();
                break;
            case InputEventScreenTouch touch:
                if (touch.Pressed) _touches[touch.Index] = touch.Position;
                else _touches.Remove(touch.Index);
                // Any finger change resets the baseline, so the next drag only records a spread
                // instead of comparing against a stale one.
                _pinchDistance = 0f;
                AcceptEvent();
                break;
            case InputEventScreenDrag drag:
                _touches[drag.Index] = drag.Position;
                if (_touches.Count == 1)
                {
                    Dragged?.Invoke(drag.Relative);
                }
                else if (_touches.Count == 2)
                {
                    // With exactly two entries the loop leaves the distance between them, whatever
                    // their order.
                    float spread = 0f;
                    bool first = true;
                    Vector2 last = default;
                    foreach (Vector2 position in _touches.Values)
                    {
                        if (!first) spread = last.DistanceTo(position);
                        last = position;
                        first = false;
                    }
                    // Example: a spread of 220 after 200 emits 1.1; the guard keeps near-zero
                    // spreads out of the division.
                    if (_pinchDistance > 1f && spread > 1f)
                    {
                        Zoomed?.Invoke(spread / _pinchDistance);
                    }
                    // Halved, presumably because each finger reports its own drag events.
                    Panned?.Invoke(drag.Relative * 0.5f);
                    _pinchDistance = spread;
                }
                AcceptEvent();
                break;
            // Wheel releases match no case and are not accepted.
            case InputEventMouseButton button when button.Pressed && button.ButtonIndex == MouseButton.WheelUp:
                Zoomed?.Invoke(1.1f);
                AcceptEvent();
                break;
            case InputEventMouseButton button when button.Pressed && button.ButtonIndex == MouseButton.WheelDown:
                Zoomed?.Invoke(1f / 1.1f);
                AcceptEvent();
                break;
            case InputEventMagnifyGesture magnify when magnify.Factor > 0f:
                Zoomed?.Invoke((float)magnify.Factor);
                AcceptEvent();
                break;
            case InputEventPanGesture pan:
                // Delta.Y of 2 gives 1.1^-2, about 0.83; negative Y gives factors above 1.
                Zoomed?.Invoke(Mathf.Pow(1.1f, -pan.Delta.Y));
                AcceptEvent();
                break;
        }
    }
}
