using System;
using GarleZa.Engine;
using Godot;

namespace GarleZa.UI;

// A keycap card that can receive a tap from anywhere inside its visible region, not only on the
// label text. Presses are read in _Input, so they are seen even where child controls would stop
// them; a visible, pointer-responsive nested button under the pointer keeps its own press.
// Mouse events emulated from touch are ignored so one touch is not counted twice.
public partial class TapActionPanel : KeycapPanel
{
	private const float TapSlopPx = 10f;
	private const int NoPointer = -1;
	/// <summary>
	/// Touch indices are non-negative, so these negative ids never clash with a finger.
	/// </summary>
	private const int MousePointer = -2;
	private int _pointerId = NoPointer;
	private Vector2 _pressPosition;
	private bool _cancelled;
	private bool _touchGesture;

	public event Action Activated;

	/// <summary>Raised with (pressed, touch) when a finger or the left mouse button goes down on the card,
	/// and again when that press is released, cancelled by a drag or reset. The second bool tells whether
	/// the press came from touch.</summary>
	public event Action<bool, bool> PressStateChanged;

	public override void _Input(InputEvent @event)
	{
		if (PointerInput.IsEmulatedMouse(@event))
		{
			return;
		}

		switch (@event)
		{
		case InputEventMouseButton mouse when mouse.ButtonIndex == MouseButton.Left:
			if (mouse.Pressed && PointerInsideVisibleRegion(mouse.Position) && !InteractiveDescendantAt(mouse.Position))
			{
				Begin(MousePointer, mouse.Position, false);
			}
			else if (!mouse.Pressed && _pointerId == MousePointer)
			{
				Finish(MousePointer, mouse.Position);
			}
			break;
		case InputEventMouseMotion mouseMotion when _pointerId == MousePointer:
			Track(mouseMotion.Position);
			break;
		case InputEventScreenTouch touch:
			if (touch.Pressed && PointerInsideVisibleRegion(touch.Position) && !InteractiveDescendantAt(touch.Position))
			{
				Begin(touch.Index, touch.Position, true);
			}
			else if (!touch.Pressed && touch.Index == _pointerId)
			{
				Finish(touch.Index, touch.Position);
			}
			break;
		case InputEventScreenDrag drag when drag.Index == _pointerId:
			Track(drag.Position);
			break;
		}
	}

	public override void _Notification(int what)
	{
		// Hiding the card or leaving the tree with a press still captured must not leave the gesture
		// open, nor should one physical press leak into the next visit to the page.
		if (what == CanvasItem.NotificationVisibilityChanged || what == Node.NotificationExitTree)
		{
			Reset();
		}

		base._Notification(what);
	}

	private void Begin(int pointerId, Vector2 globalPosition, bool touch)
	{
		// Only one pointer is captured at a time. A second finger or the mouse is ignored until
		// Reset.
		if (_pointerId != NoPointer || !IsVisibleInTree())
		{
			return;
		}

		_pointerId = pointerId;
		_pressPosition = globalPosition;
		_cancelled = false;
		_touchGesture = touch;
		PressStateChanged?.Invoke(true, touch);
	}

	private bool PointerInsideVisibleRegion(Vector2 viewportPosition)
	{
		if (!IsVisibleInTree() || !UiModal.OwnsTopmostBlockingInput(this) || !GetGlobalRect().HasPoint(viewportPosition))
		{
			return false;
		}

		// A clipping ancestor hides any part of the card outside its rect, so a press there is not
		// on the card.
		for (Node parent = GetParent(); parent != null; parent = parent.GetParent())
		{
			if (parent is Control { ClipContents: true } clip && !clip.GetGlobalRect().HasPoint(viewportPosition))
			{
				return false;
			}
		}

		return TouchOcclusion.IsTopmostAt(this, viewportPosition);
	}

	// A nested BaseButton must keep handling its own press even inside a tappable card. The check
	// walks the children on demand, so the card keeps no record of which children to look at.
	private bool InteractiveDescendantAt(Vector2 viewportPosition)
	{
		foreach (Node child in GetChildren())
		{
			if (InteractiveDescendantAt(child, viewportPosition))
			{
				return true;
			}
		}

		return false;
	}

	private static bool InteractiveDescendantAt(Node node, Vector2 viewportPosition)
	{
		if (node is BaseButton button && button.IsVisibleInTree() && button.MouseFilter != Control.MouseFilterEnum.Ignore)
		{
			// A visible, pointer-responsive button the finger is over still needs its press; do not
			// start this outer card's gesture on top of it.
			if (button.GetGlobalRect().HasPoint(viewportPosition) && InsideClipAncestors(button, viewportPosition))
			{
				return true;
			}
		}

		foreach (Node child in node.GetChildren())
		{
			if (InteractiveDescendantAt(child, viewportPosition))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>GetGlobalRect is not clip-aware, so check the clipping ancestors directly.</summary>
	private static bool InsideClipAncestors(Control control, Vector2 viewportPosition)
	{
		for (Node parent = control.GetParent(); parent != null; parent = parent.GetParent())
		{
			if (parent is Control { ClipContents: true } clip && !clip.GetGlobalRect().HasPoint(viewportPosition))
			{
				return false;
			}
		}

		return true;
	}

	private void Track(Vector2 globalPosition)
	{
		// Movement under TapSlopPx still counts as a tap. Once exceeded, the press stays cancelled
		// until Reset, even if the finger comes back.
		if (_cancelled || globalPosition.DistanceTo(_pressPosition) < TapSlopPx)
		{
			return;
		}

		// A finger that started a menu scroll or drag is no longer a button press, neither
		// pressed on screen against it nor activated on release.
		_cancelled = true;
		PressStateChanged?.Invoke(false, _touchGesture);
	}

	private void Finish(int pointerId, Vector2 globalPosition)
	{
		if (pointerId != _pointerId)
		{
			return;
		}

		// The release rechecks region, occlusion and nested buttons, because the layout may have
		// changed during the press. Distance is measured from the press point, not from the last
		// move.
		bool activate = !_cancelled && globalPosition.DistanceTo(_pressPosition) < TapSlopPx && PointerInsideVisibleRegion(globalPosition) && !InteractiveDescendantAt(globalPosition);
		// Reset runs before Activated, so listeners see the release first. A handler that hides
		// the card then finds the panel idle, and the notification Reset returns early.
		Reset();
		if (activate)
		{
			Activated?.Invoke();
		}
	}

	private void Reset()
	{
		// With nothing captured there is nothing to release, so a second Reset raises no extra
		// event.
		if (_pointerId == NoPointer)
		{
			return;
		}

		// Read before clearing so the release reports the kind of press it ends.
		bool wasTouch = _touchGesture;
		_pointerId = NoPointer;
		_cancelled = false;
		_touchGesture = false;
		PressStateChanged?.Invoke(false, wasTouch);
	}
}
