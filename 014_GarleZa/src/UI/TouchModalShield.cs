#nullable enable

using Godot;

namespace GarleZa.UI;

/// <summary>
/// While a modal's gate Control is visible, marks every screen touch/drag
/// input event as handled so it never reaches _UnhandledInput listeners such
/// as the 3D view's touch-look. Mouse events are deliberately left untouched.
/// When the gate is not visible this no-ops on every event.
/// </summary>
[ScriptPath("res://scripts/ui/TouchModalShield.cs")]
internal partial class TouchModalShield : Node
{
    private readonly Control _gate;

    public TouchModalShield(Control gate)
    {
        _gate = gate;
    }

    /// <summary>
    /// Attaches a shield inside <paramref name="modalRoot"/>, gated on
    /// <paramref name="gate"/>'s own visibility, and moves it to child index 0.
    /// </summary>
    internal static void Attach(Node modalRoot, Control gate)
    {
        var shield = new TouchModalShield(gate);
        modalRoot.AddChild(shield);
        // Index 0 puts the shield first among the modal's children, whatever order it was attached
        // in.
        modalRoot.MoveChild(shield, 0);
    }

    public override void _Input(InputEvent @event)
    {
        if (@event is not (InputEventScreenTouch or InputEventScreenDrag))
        {
            return;
        }
        // This also turns false when any ancestor of the gate is hidden, so hiding the modal ends
        // the blocking.
        if (!_gate.IsVisibleInTree())
        {
            return;
        }
        // Mark every screen/touch event handled while the gated modal is open.
        GetViewport().SetInputAsHandled();
    }
}
