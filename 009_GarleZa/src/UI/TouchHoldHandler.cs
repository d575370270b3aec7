using System.Collections.Generic;
using Godot;
using GarleZa.Engine;

namespace GarleZa.UI
{
    /// Drives a button's held state from the raw pointer stream: real screen touches,
    /// and real left mouse button events (emulated mouse events are skipped). A press
    /// inside the button holds while the pointer stays over it.
    internal partial class TouchHoldHandler : Node
    {
        private const int MouseIndex = -1;

        private readonly BaseButton _owner;
        private readonly System.Action<bool> _setHeld;
        // Finger indices currently held; mouse is tracked as `MouseIndex`.
        private readonly HashSet<int> _fingersInside = new();

        public TouchHoldHandler(BaseButton owner, System.Action<bool> setHeld)
        {
            _owner = owner;
            _setHeld = setHeld;
        }

        /// <summary>
        /// This runs every frame, but it does work only while at least one pointer holds the
        /// button.
        /// </summary>
        public override void _Process(double delta)
        {
            // A visibility change without a pointer event or a modal opening over the
            // button must not leave the hold stuck. Checked once per frame while any
            // finger is down.
            if (_fingersInside.Count > 0 && (
                    !_owner.IsVisibleInTree()
                    || _owner.Disabled
                    || !UiModal.OwnsTopmostBlockingInput(_owner)))
            {
                _fingersInside.Clear();
                _setHeld(false);
            }
        }

        public override void _Input(InputEvent @event)
        {
            if (PointerInput.IsEmulatedMouse(@event)) return;
            switch (@event)
            {
                case InputEventScreenTouch st: HandlePress(st.Index, st.Position, st.Pressed, consume: true); break;
                case InputEventScreenDrag sd: HandleMove(sd.Index, sd.Position); break;
                // Real mouse press/drag drive the hold directly.
                case InputEventMouseButton mb when mb.ButtonIndex == MouseButton.Left:
                    HandlePress(MouseIndex, mb.Position, mb.Pressed, consume: false); break;
                case InputEventMouseMotion m:
                    HandleMove(MouseIndex, m.Position); break;
                default: return;
            }
        }

        public override void _Notification(int what)
        {
            // Leaving the tree or losing focus cancels the gesture (no release will arrive).
            if (what == NotificationExitTree || what == NotificationApplicationFocusOut || what == NotificationWMWindowFocusOut)
            {
                // The held state is reported as released only if something was actually held, so
                // an idle button gets no extra callback.
                if (_fingersInside.Count > 0) _setHeld(false);
                _fingersInside.Clear();
            }
        }

        private void HandlePress(int index, Vector2 position, bool pressed, bool consume)
        {
            // Only the plain global rectangle is tested here, with no ITouchHitArea shape and no
            // clipping ancestors.
            bool inside = _owner.GetGlobalRect().HasPoint(position);
            if (pressed && inside)
            {
                // Hidden, disabled or modal-covered buttons take no hold.
                if (!_owner.IsVisibleInTree() || _owner.Disabled || !UiModal.OwnsTopmostBlockingInput(_owner)
                    // Visually occluded buttons take no touch hold either.
                    || (index != MouseIndex && !TouchOcclusion.IsTopmostAt(_owner, position)))
                    return;

                // The held state switches on only when the first pointer arrives. A second finger
                // does not report it again, and the hold ends only when the last pointer leaves.
                bool wasIdle = _fingersInside.Count == 0;
                _fingersInside.Add(index);
                if (wasIdle) _setHeld(true);
                // Mouse (index=MouseIndex) path doesn't consume so Godot's _GuiInput still sees the press.
                if (consume) GetViewport().SetInputAsHandled();
            }
            else if (!pressed && _fingersInside.Remove(index))
            {
                if (_fingersInside.Count == 0) _setHeld(false);
            }
        }

        private void HandleMove(int index, Vector2 position)
        {
            if (!_fingersInside.Contains(index)) return;
            // A pointer that leaves the rectangle stops holding and does not resume if it comes
            // back. Only a new press can hold again.
            if (!_owner.GetGlobalRect().HasPoint(position))
            {
                _fingersInside.Remove(index);
                if (_fingersInside.Count == 0) _setHeld(false);
            }
        }
    }
}
