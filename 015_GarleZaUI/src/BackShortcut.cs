/*
 * Lets the cancel input press a screen's back button by adding a child node that watches input the
 * GUI has left unhandled.
 */
using Godot;
using GarleZa;

namespace GarleZa.UI
{
    /// <summary>Runtime Esc hook that presses a screen's back button.</summary>
    public sealed partial class BackShortcut : Node
    {
        private static readonly StringName CancelAction = new("ui_cancel");
        private BaseButton _button;

        /// <summary>
        /// The shortcut belongs to screen as a child, so it is freed along with that screen.
        /// </summary>
        public static BackShortcut Attach(Node screen, BaseButton backButton)
        {
            var shortcut = new BackShortcut { Name = "BackShortcut", _button = backButton };
            screen.AddChild(shortcut);
            return shortcut;
        }

        public override void _UnhandledInput(InputEvent @event)
        {
            // Skipped while a modal is blocking input, and when the button has been freed, is
            // hidden in the tree or is disabled.
            if (!@event.IsActionPressed(CancelAction) || UiModal.IsBlockingInput
                || !GodotObject.IsInstanceValid(_button) || !_button.IsVisibleInTree() || _button.Disabled)
            {
                return;
            }
            // Marking the event handled stops other listeners from also reacting to the same
            // cancel press.
            GetViewport().SetInputAsHandled();
            _button.EmitSignal(BaseButton.SignalName.Pressed);
        }
    }
}
