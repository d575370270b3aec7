using System.Collections.Generic;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Clears hover left behind by touch input.
///
/// Tracks the fingers currently down and the real (non-emulated) mouse buttons held.
/// Once the last finger lifts and no real mouse button is held, it posts an emulated
/// mouse motion far off-screen on the next frame, so touching never leaves a control
/// looking hovered.
/// </summary>
public partial class TouchHoverReset : Node
{
    /// <summary>
    /// This point is far outside any window, so no control is under the pointer.
    /// </summary>
    private static readonly Vector2 OffScreen = new(-4096f, -4096f);

    private readonly HashSet<int> _fingers = new();
    private MouseButtonMask _realMouseButtons;
    private bool _resetQueued;

    public override void _Ready()
    {
        GetWindow().WindowInput += OnWindowInput;
    }

    public override void _ExitTree()
    {
        if (GodotObject.IsInstanceValid(GetWindow()))
            GetWindow().WindowInput -= OnWindowInput;
    }

    public override void _Notification(int what)
    {
        // After focus is lost, release events may never arrive. Clearing here keeps a stuck finger
        // or button from blocking every later reset.
        if (what == NotificationApplicationFocusOut || what == NotificationWMWindowFocusOut)
        {
            _realMouseButtons = 0;
            _fingers.Clear();
        }
    }

    private void OnWindowInput(InputEvent @event)
    {
        // Device -1 marks emulated events, including touch-emulated clicks and this class's own
        // motion, so only real mouse buttons are tracked.
        if (@event is InputEventMouseButton mouseButton && mouseButton.Device != -1)
        {
            int buttonIndex = (int)mouseButton.ButtonIndex;
            if (buttonIndex is >= 1 and <= 9)
            {
                // Button 1 maps to bit 0 (value 1) and button 3 to value 4. Only indices 1 to 9
                // fit the mask.
                var bit = (MouseButtonMask)(1 << (buttonIndex - 1));
                _realMouseButtons = mouseButton.Pressed
                    ? _realMouseButtons | bit
                    : _realMouseButtons & ~bit;
                return;
            }
        }

        if (@event is not InputEventScreenTouch touch)
            return;
        if (touch.Pressed)
        {
            _fingers.Add(touch.Index);
            return;
        }

        _fingers.Remove(touch.Index);
        if (_fingers.Count > 0)
            return;
        if (_realMouseButtons != 0)
            return;
        // At most one reset is queued until the deferred call runs.
        if (_resetQueued)
            return;

        _resetQueued = true;
        Callable.From(ResetHoverDeferred).CallDeferred();
    }

    private void ResetHoverDeferred()
    {
        _resetQueued = false;
        // A finger or button may have gone down, or the node may have left the tree, before this
        // deferred call ran.
        if (_fingers.Count > 0 || _realMouseButtons != 0 || !IsInsideTree())
            return;

        var motion = new InputEventMouseMotion();
        motion.Position = OffScreen;
        motion.GlobalPosition = OffScreen;
        motion.Device = -1;
        Input.ParseInputEvent(motion);
    }
}
