using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Engine;

namespace GarleZa.UI
{
    /// Delivers a tap — a touch or real mouse click that began and ended on a button
    /// with (almost) no movement — by invoking the button's tap action. The nearest
    /// ancestor DragScroll gets to claim a gesture before it can become a tap.
    internal partial class TouchTapHandler : Node
    {
        private readonly BaseButton _owner;
        private readonly Action _onTap;
        private readonly Func<Vector2, bool>? _tapFilter;
        // Within this distance (viewport px) of touch-down a release still counts as a tap.
        private const float TapSlopPx = 16f;
        private DragScroll? _scrollParent;
        private const int MouseIndex = -1;

        public override void _EnterTree()
        {
            // Cleared on every tree entry so a reparented button picks up its new enclosing
            // DragScroll. The loop returns on the first match, so the nearest ancestor wins.
            _scrollParent = null;
            for (Node? node = _owner.GetParent(); node != null; node = node.GetParent())
                if (node is DragScroll ds) { _scrollParent = ds; return; }
        }

        internal static void Attach(BaseButton b, Action onTap, Func<Vector2, bool>? tapFilter = null)
            => b.AddChild(new TouchTapHandler(b, onTap, tapFilter));

        public TouchTapHandler(BaseButton owner, Action onTap, Func<Vector2, bool>? tapFilter = null)
        {
            _owner = owner; _onTap = onTap; _tapFilter = tapFilter;
        }

        // Finger index -> global touch-down position for taps owned by this button.
        private readonly Dictionary<int, Vector2> _activeFingers = new();

        public override void _Input(InputEvent @event)
        {
            // Emulated mouse events are skipped so a touch is not tracked a second time under
            // MouseIndex.
            if (PointerInput.IsEmulatedMouse(@event)) return;
            // Scroll arbitration: a touch that starts on the button, or continues a finger
            // this button tracks, is offered to the enclosing DragScroll first. When the
            // scroll claims it, the finger is dropped and the tap never fires.
            if (_scrollParent != null)
            {
                // Godot touch indices are never negative, so -1 marks events other than screen
                // touches and drags here, just as MouseIndex marks the mouse elsewhere.
                int mIndex = @event switch { InputEventScreenTouch t => t.Index, InputEventScreenDrag d => d.Index, _ => -1 };
                bool downInside = @event is InputEventScreenTouch { Pressed: true } down
                    && _owner.IsVisibleInTree() && OwnerContainsPoint(down.Position, down.Index);
                if (mIndex != -1) // screen touches and drags only
                {
                    if ((downInside || _activeFingers.ContainsKey(mIndex)) && _scrollParent.HandleChildTouch(@event))
                        { _activeFingers.Remove(mIndex); return; }
                }
            }

            switch (@event)
            {
                case InputEventScreenTouch st: HandleDown(st.Index, st.Position, st.Pressed, consume: true); break;
                case InputEventScreenDrag sd: HandleMove(sd.Index, sd.Position); break;
                // Real mouse events are tracked as MouseIndex and never consumed, so the
                // Button's own GUI handling still sees them.
                case InputEventMouseButton mb when mb.ButtonIndex == MouseButton.Left:
                    HandleDown(MouseIndex, mb.Position, mb.Pressed, consume: false);
                    break;
                case InputEventMouseMotion m:
                    HandleMove(MouseIndex, m.Position);
                    break;
            }
        }

        // Leaving the tree or losing focus cancels every pending tap (no release will arrive).
        public override void _Notification(int what)
        {
            if (what == NotificationExitTree || what == NotificationApplicationFocusOut || what == NotificationWMWindowFocusOut)
                _activeFingers.Clear();
        }

        // Is the mouse currently over the button (or one of its children)?
        private bool OwnerIsMouseHovered()
        {
            // A covered button is not the hovered control, so for the mouse this check takes the
            // place of the occlusion test.
            Control? hovered = _owner.GetViewport()?.GuiGetHoveredControl();
            return hovered != null && (hovered == _owner || _owner.IsAncestorOf(hovered));
        }

        private bool OwnerContainsPoint(Vector2 point, int index)
        {
            var hit = _owner as ITouchHitArea;
            // An ITouchHitArea is tested in the button's local space. Any other button is tested
            // against its global rectangle.
            if (!(hit != null ? hit.HitsLocal(_owner.GetGlobalTransform().AffineInverse() * point) : _owner.GetGlobalRect().HasPoint(point)))
                return false;
            if (!UiModal.OwnsTopmostBlockingInput(_owner))
                return false;
            // A finger must also be inside the rect of every clipping ancestor: a button
            // scrolled out of its container is clipped away.
            for (Node? n = _owner.GetParent(); n != null; n = n.GetParent())
                if (n is Control c && c.ClipContents && !c.GetGlobalRect().HasPoint(point))
                    return false;
            // A visually occluded button does not receive the touch. Mouse events keep
            // the geometric check only.
            return index == MouseIndex || TouchOcclusion.IsTopmostAt(_owner, point);
        }

        private void HandleDown(int index, Vector2 position, bool pressed, bool consume)
        {
            if (pressed)
            {
                if (!_owner.IsVisibleInTree() || _owner.Disabled) return;
                // A mouse press on a button that the mouse is not over (for example, one that is
                // covered) never starts a tap.
                if (index == MouseIndex && !OwnerIsMouseHovered()) return;
                if (OwnerContainsPoint(position, index))
                {
                    // The press position is stored so that moves and the release can be measured
                    // against it. A second press with the same index overwrites it.
                    _activeFingers[index] = position;
                    // Only touches are consumed. Mouse presses go on to the button's own GUI
                    // handling.
                    if (consume) GetViewport().SetInputAsHandled();
                }
            }
            else
            {
                if (_activeFingers.TryGetValue(index, out var start))
                {
                    // Tracking ends on any release, even one that fires no tap, and the release is
                    // consumed to match its consumed press.
                    _activeFingers.Remove(index);
                    if (consume) GetViewport().SetInputAsHandled();
                    // Every condition is checked again at release, because the button may have
                    // been hidden, disabled, moved or covered while it was held. A mouse release
                    // during a DragScroll mouse drag never taps. The filter runs last and receives
                    // the release position.
                    if (_owner.IsVisibleInTree()
                        && (position - start).Length() <= TapSlopPx
                        && OwnerContainsPoint(position, index)
                        && !_owner.Disabled
                        && !(index == MouseIndex && _scrollParent?.IsMouseDragging == true)
                        && (index != MouseIndex || OwnerIsMouseHovered())
                        && (_tapFilter == null || _tapFilter(position)))
                    {
                        // The tap sound plays before the tap action runs.
                        if (!Engine.Audio.UiAudio.IsPressSoundMuted(_owner))
                            Engine.Audio.UiAudio.Instance?.PlayTapFallback();
                        _onTap.Invoke();
                    }
                }
            }
        }

        private void HandleMove(int index, Vector2 position)
        {
            // Once a pointer passes the slop, it is dropped for good, and moving back does not
            // restore the tap. For example, a press at (100,100) dragged to (110,113) is about
            // 16.4 px away, which exceeds 16.
            if (_activeFingers.TryGetValue(index, out var start) && (position - start).Length() > TapSlopPx)
                _activeFingers.Remove(index);
        }
    }
}
