/*
 * Turns left-button mouse drags and single-finger touch drags into moves of a graph element,
 * whether events arrive here directly or are forwarded from another control. A press records the
 * start point. Motion past a scaled threshold marks the gesture as moved, raises the element to
 * the front, then shifts its offset by the pointer delta divided by zoom. A release that never
 * passed the threshold fires Clicked instead.
 */
using System;
using Godot;
using GarleZa.Engine;

namespace GarleZa.UI;

public partial class ProgramEventDragHandle : Button
{
    private const float MouseDragThreshold = 4.0f;
    private const float TouchDragThreshold = 10.0f;

    private bool _mouseDragging;
    /// <summary>
    /// A value of -1 means no touch is tracked, so only the first finger pressed is followed until
    /// it lifts.
    /// </summary>
    private int _touchIndex = -1;
    private Vector2 _pressPointer;
    private Vector2 _lastPointer;
    private bool _moved;

    public GraphElement Target { get; set; } = null!;
    public Func<float> Zoom { get; set; } = () => 1.0f;
    public Action<Vector2>? PositionChanged { get; set; }
    public Action? Clicked { get; set; }
    public Action? MovementStarted { get; set; }

    public override void _GuiInput(InputEvent inputEvent)
    {
        HandlePointer(inputEvent, this);
    }

    public void ForwardPointer(Control source, InputEvent inputEvent)
    {
        HandlePointer(inputEvent, source);
    }

    private void HandlePointer(InputEvent inputEvent, Control source)
    {
        if (PointerInput.IsEmulatedMouse(inputEvent)) { AcceptEvent(); return; }

        switch (inputEvent)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } mouse:
                // The pressed state decides whether later motion is tracked. A release fires
                // Clicked only when the threshold was never crossed.
                _mouseDragging = mouse.Pressed;
                if (mouse.Pressed) BeginPointer(mouse.GlobalPosition);
                else if (!_moved) Clicked?.Invoke();
                AcceptEvent();
                break;
            case InputEventMouseMotion motion when _mouseDragging:
                TrackPointer(motion.GlobalPosition, MouseDragThreshold);
                AcceptEvent();
                break;
            case InputEventScreenTouch touch when touch.Pressed && _touchIndex < 0:
                _touchIndex = touch.Index;
                // Touch positions are local to the source control, so they are mapped into the
                // same canvas space that mouse global positions use.
                BeginPointer(ToCanvas(source, touch.Position));
                AcceptEvent();
                break;
            case InputEventScreenTouch touch when !touch.Pressed && touch.Index == _touchIndex:
                _touchIndex = -1;
                if (!_moved) Clicked?.Invoke();
                AcceptEvent();
                break;
            case InputEventScreenDrag drag when drag.Index == _touchIndex:
                TrackPointer(ToCanvas(source, drag.Position), TouchDragThreshold);
                AcceptEvent();
                break;
        }
    }

    private static Vector2 ToCanvas(Control source, Vector2 local)
    {
        return source.GetGlobalTransformWithCanvas() * local;
    }

    private void BeginPointer(Vector2 pointer)
    {
        _pressPointer = pointer;
        _lastPointer = pointer;
        _moved = false;
    }

    private void TrackPointer(Vector2 pointer, float threshold)
    {
        if (!_moved)
        {
            if (pointer.DistanceTo(_pressPointer) < AppTheme.S(threshold)) return;
            _moved = true;
            Target.MoveToFront();
            MovementStarted?.Invoke();
            // Restarting from the press point makes the first move include the distance covered
            // below the threshold. For example, a pointer 5 px away moves the element 5 px, not 1.
            _lastPointer = _pressPointer;
        }
        MoveBy(pointer - _lastPointer);
        _lastPointer = pointer;
    }

    private void MoveBy(Vector2 screenDelta)
    {
        // Screen deltas are divided by zoom to get graph units, so at zoom 2 a 10 px drag moves
        // the offset by 5. The floor keeps a zero or negative zoom from dividing by zero or
        // flipping direction.
        var zoom = Mathf.Max(Zoom(), 0.001f);
        Target.PositionOffset += screenDelta / zoom;
        PositionChanged?.Invoke(Target.PositionOffset);
    }
}
