using Godot;
using GarleZa.UI;
using System;

namespace GarleZa.UI;

public partial class UiFrameHook : Node
{
    // Per-frame callback. PROCESS_MODE_ALWAYS keeps it firing while the tree is paused.
    public Action<double> OnFrame;

    public override void _Ready()
    {
        // Set on ready so this node keeps processing even while its ancestors are paused.
        ProcessMode = ProcessModeEnum.Always;
    }

    public override void _Process(double delta)
    {
        // Null-checked, so the hook does nothing until a callback is assigned.
        OnFrame?.Invoke(delta);
    }
}

// Decides whether a wheel / trackpad scroll or pan / magnify gesture should be kept from the world view
// because it is over visible UI that scrolls itself (or a modal is blocking input).
internal static class UiScrollInput
{
    public static bool BlocksWorldScroll(Viewport viewport, InputEvent input, Transform2D? inputToViewport = null)
    {
        Vector2 pos;
        switch (input)
        {
            // Only wheel presses count; the matching releases fall to the default case and are
            // never blocked.
            case InputEventMouseButton mb when mb.Pressed && mb.ButtonIndex is
                    MouseButton.WheelUp or MouseButton.WheelDown or MouseButton.WheelLeft or MouseButton.WheelRight:
                pos = mb.Position;
                break;
            case InputEventPanGesture pan:
                pos = pan.Position;
                break;
            case InputEventMagnifyGesture mg:
                pos = mg.Position;
                break;
            default:
                return false;
        }

        // Checked after the event-type filter, so a modal blocks only scroll-like events here.
        if (UiModal.IsBlockingInput)
        {
            return true;
        }
        if (inputToViewport is { } t)
        {
            pos = t * pos; // input coords → logical viewport coords the Control rects use
        }

        for (Node n = viewport.GuiGetHoveredControl(); n != null && n is not Viewport; n = n.GetParent())
        {
            // Skip rather than stop: ancestors of an invisible or non-Control node are still
            // checked.
            if (n is not Control c || !c.IsVisibleInTree())
            {
                continue;
            }

            bool scrollable;
            if (n is ScrollContainer sc)
            {
                // A ScrollContainer with scrolling disabled on both axes does not count.
                scrollable = sc.HorizontalScrollMode != ScrollContainer.ScrollMode.Disabled || sc.VerticalScrollMode != ScrollContainer.ScrollMode.Disabled;
            }
            else
            {
                scrollable = n is TextEdit or ItemList or Tree or Slider or SpinBox;
            }

            if (scrollable)
            {
                var localRect = new Rect2(Vector2.Zero, c.Size);
                // The position is mapped into the control's own space, so scaled or canvas-layer
                // controls are tested against their drawn rect.
                if (localRect.HasPoint(c.GetGlobalTransformWithCanvas().AffineInverse() * pos))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
