using Godot;

namespace GarleZa.UI;

/// <summary>
/// Drives <see cref="TextEditTouchScroll"/> from Godot's per-frame process step, forwarding each
/// frame's delta to the controller.
/// </summary>
internal sealed partial class TextEditTouchScrollDriver : Node
{
    internal TextEditTouchScroll Controller;

    // ReSharper disable once InconsistentNaming
    public override void _Process(double delta)
    {
        // With no controller assigned the node does nothing each frame; it never checks anything
        // else.
        Controller?.Process(delta);
    }
}
