using GarleZa.Core.Maths;
using GarleZa.Engine;
using Godot;

namespace GarleZa.UI;

// Mobile touch gesture handling for a TextEdit. Raw touch events are consumed; the mouse events
// emulated from touch are run through a TouchTextGesture instead of Godot's own handling: a still
// tap places the caret, a drag scrolls the content with kinetic flick and hands leftover vertical
// motion to the enclosing DragScroll, double-tap selects a word, and a press-and-hold drag selects
// text.
internal sealed class TextEditTouchScroll
{
	/// <summary>
	/// Membership marks an attached edit. Attach uses it to stay idempotent, and OwnsPress scans
	/// it.
	/// </summary>
	public const string Group = "text_touch_scroll";
	private const float SlopDp = 10f;

	private readonly TextEdit _edit;
	private readonly TouchTextGesture _gesture;
	private TextEditTouchScrollDriver _driver;
	private bool _driving;
	private bool _tracking;
	private bool _restoreSmooth;
	private double _accX;
	private double _carryAccY;
	private (int line, int column) _anchorFrom, _anchorTo;

	private TextEditTouchScroll(TextEdit edit)
	{
		_edit = edit;
		_gesture = new TouchTextGesture(AppTheme.S(SlopDp));
	}

	/// <summary>Attaches touch scrolling to a TextEdit once, idempotently. Returns the edit so
	/// callers can chain it.</summary>
	public static TextEdit Attach(TextEdit edit)
	{
		if (edit.IsInGroup(Group))
		{
			return edit;
		}

		TextEditTouchScroll owner = new(edit);
		edit.AddToGroup(Group);
		// Always lets a fling keep moving while the tree is paused. Processing stays off until a
		// gesture needs per-frame steps.
		TextEditTouchScrollDriver driver = new() { Controller = owner, ProcessMode = Node.ProcessModeEnum.Always };
		driver.SetProcess(false);
		owner._driver = driver;
		// Added as an internal child, so the edit's ordinary child list stays unchanged.
		edit.AddChild(driver, false, Node.InternalMode.Back);
		edit.GuiInput += owner.OnGuiInput;
		edit.VisibilityChanged += owner.OnVisibilityChanged;
		return edit;
	}

	/// <summary>True when a visible, pointer-receiving edit with touch scrolling attached, which owns
	/// the topmost blocking input, lies under the given viewport point.</summary>
	public static bool OwnsPress(SceneTree tree, Vector2 viewportPos)
	{
		foreach (Node node in tree.GetNodesInGroup(Group))
		{
			if (node is TextEdit edit && edit.IsVisibleInTree() && edit.MouseFilter != Control.MouseFilterEnum.Ignore && UiModal.OwnsTopmostBlockingInput(edit) && edit.GetGlobalRect().HasPoint(viewportPos))
			{
				return true;
			}
		}

		return false;
	}

	private void OnVisibilityChanged()
	{
		if (_edit.IsVisibleInTree())
		{
			return;
		}

		Stop();
	}

	private void OnGuiInput(InputEvent e)
	{
		switch (e)
		{
		case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } emulatedPress when PointerInput.IsEmulatedMouse(emulatedPress):
			// Accepting the emulated event keeps TextEdit's built-in press handling from also
			// moving the caret or selection.
			_edit.AcceptEvent();
			OnPress(emulatedPress.Position);
			break;
		case InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left } emulatedRelease when PointerInput.IsEmulatedMouse(emulatedRelease):
			_edit.AcceptEvent();
			OnRelease(emulatedRelease.Position);
			break;
		case InputEventMouseMotion emulatedMotion when PointerInput.IsEmulatedMouse(emulatedMotion):
			_edit.AcceptEvent();
			if (_tracking)
			{
				Apply(_gesture.Move(emulatedMotion.Position.X, emulatedMotion.Position.Y, Now));
			}
			break;
		// Raw touches are swallowed so only the emulated mouse path above acts on a finger.
		case InputEventScreenTouch or InputEventScreenDrag:
			_edit.AcceptEvent();
			break;
		}
	}

	private static double Now => Time.GetTicksUsec() / 1_000_000.0;

	private void OnPress(Vector2 pos)
	{
		// A new press while still tracking abandons the previous gesture first.
		if (_tracking)
		{
			Stop();
		}

		FinishScrollSmooth(restore: false);
		_gesture.Press(pos.X, pos.Y, Now);
		_tracking = _gesture.IsActive;
		// Seeded from the real offset so fractional horizontal motion accumulates from where the
		// text is.
		_accX = _edit.ScrollHorizontal;
		_carryAccY = 0;
		SetDriving(_tracking);
	}

	private void OnRelease(Vector2 pos)
	{
		if (!_tracking)
		{
			return;
		}

		_tracking = false;
		Apply(_gesture.Release(pos.X, pos.Y, Now));
		// Per-frame processing continues only if the release started a fling.
		SetDriving(_gesture.IsFlinging);

		if (!_gesture.IsFlinging)
		{
			FinishScrollSmooth(restore: true);
		}
	}

	internal void Process(double delta)
	{
		if (!GodotObject.IsInstanceValid(_edit) || !_edit.IsVisibleInTree())
		{
			Stop();
			return;
		}

		if (_gesture.IsFlinging)
		{
			Apply(_gesture.Step(delta));

			if (!_gesture.IsFlinging)
			{
				SetDriving(false);
				FinishScrollSmooth(restore: true);
			}
		}
		else if (_tracking)
		{
			// A finger held still sends no motion events, so the gesture is polled each frame with
			// the current time.
			Apply(_gesture.Tick(Now));
		}
	}

	// Routes a gesture event to scrolling, caret placement or selection.
	private void Apply(TouchTextEvent ev)
	{
		switch (ev.Kind)
		{
		case TouchTextEventKind.ScrollBy:
			BeginScrollSmooth();
			ScrollBy(ev.X, ev.Y);
			break;
		case TouchTextEventKind.Tap:
			PlaceCaret(ev.X, ev.Y, selectWord: false);
			break;
		case TouchTextEventKind.DoubleTap:
			PlaceCaret(ev.X, ev.Y, selectWord: true);
			break;
		case TouchTextEventKind.SelectWord:
			PlaceCaret(ev.X, ev.Y, selectWord: true);
			BeginSelection();
			break;
		case TouchTextEventKind.ExtendSelection:
			ExtendSelection(ev.X, ev.Y);
			break;
		}
	}

	private void ScrollBy(double dx, double dy)
	{
		if (dy != 0)
		{
			// ScrollVertical is in lines. At 20 px per line, dy = 30 px moves 1.5 lines. Max(1)
			// avoids dividing by zero.
			int lineHeight = Mathf.Max(1, _edit.GetLineHeight());
			double target = _edit.ScrollVertical + dy / lineHeight;
			_edit.ScrollVertical = target;
			// The edit clamps the offset. At a last line of 10, a target of 11.5 lines leaves
			// (11.5 - 10) × 20 = 30 px.
			double leftover = (target - _edit.ScrollVertical) * lineHeight;
			if (Mathf.Abs(leftover) > 0.001)
			{
				HandOver(leftover);
			}
		}

		// Horizontal offset is only applied when lines do not wrap.
		if (dx != 0 && _edit.WrapMode == TextEdit.LineWrappingMode.None)
		{
			_accX += dx;
			// ScrollHorizontal is whole pixels. Sub-pixel dx builds up here, and re-reading the
			// clamped value stops buildup past an edge.
			int rounded = (int)Mathf.Round(_accX);
			_edit.ScrollHorizontal = rounded;
			_accX = _edit.ScrollHorizontal;
		}
	}

	// Scrolling past the edit's range leaves a remainder. While the finger drags, that remainder is
	// carried over in whole pixels to the nearest enclosing vertical DragScroll; a fling that reaches
	// the edge just stops.
	private void HandOver(double pixels)
	{
		if (_gesture.IsFlinging)
		{
			_gesture.StopFling();
			return;
		}

		// Only a finger drag hands motion on.
		if (!_gesture.IsScrolling)
		{
			return;
		}

		DragScroll vertical = null;
		for (Node parent = _edit.GetParent(); parent != null; parent = parent.GetParent())
		{
			if (parent is DragScroll candidate && !candidate.Horizontal)
			{
				vertical = candidate;
				break;
			}
		}

		if (vertical == null)
		{
			return;
		}

		_carryAccY += pixels;
		// The rounding remainder is kept: 0.4 + 0.4 = 0.8 sends 1 px and leaves -0.2 for the next
		// step.
		int whole = (int)Mathf.Round(_carryAccY);
		if (whole == 0)
		{
			return;
		}

		_carryAccY -= whole;
		vertical.CarryOver(whole);
	}

	private void PlaceCaret(double x, double y, bool selectWord)
	{
		if (!_edit.HasFocus())
		{
			_edit.GrabFocus();
		}

		Vector2I caret = _edit.GetLineColumnAtPos(new Vector2I((int)x, (int)y));
		// Drop any existing selection while the caret moves to the tapped spot; a double-tap
		// re-selects the word under the new caret below.
		_edit.Deselect();
		_edit.SetCaretLine(caret.Y, true, true, 0);
		_edit.SetCaretColumn(caret.X);
		if (selectWord && _edit.SelectingEnabled)
		{
			_edit.SelectWordUnderCaret();
		}

		ShowKeyboard();
	}

	private void ShowKeyboard()
	{
		// Opens the on-screen keyboard for an editable field when the display server has one.
		if (!_edit.Editable || !_edit.VirtualKeyboardEnabled || !DisplayServer.HasFeature(DisplayServer.Feature.VirtualKeyboard))
		{
			return;
		}

		DisplayServer.VirtualKeyboardShow(_edit.Text, _edit.GetGlobalRect(), DisplayServer.VirtualKeyboardType.Multiline);
	}

	private void BeginSelection()
	{
		// Anchor the drag selection on the current selection, or on the caret when nothing is selected.
		if (_edit.HasSelection())
		{
			_anchorFrom = (_edit.GetSelectionFromLine(), _edit.GetSelectionFromColumn());
			_anchorTo = (_edit.GetSelectionToLine(), _edit.GetSelectionToColumn());
		}
		else
		{
			_anchorFrom = _anchorTo = (_edit.GetCaretLine(), _edit.GetCaretColumn());
		}
	}

	private void ExtendSelection(double x, double y)
	{
		if (!_edit.SelectingEnabled)
		{
			return;
		}

		Vector2I caret = _edit.GetLineColumnAtPos(new Vector2I((int)x, (int)y));
		// Dragging before the anchor selects from the anchor's end back to the finger. Otherwise
		// it runs from the anchor's start forward, so the first selected word stays selected.
		bool beforeAnchor = caret.Y < _anchorFrom.line || (caret.Y == _anchorFrom.line && caret.X < _anchorFrom.column);
		(int line, int column) = beforeAnchor ? _anchorTo : _anchorFrom;
		_edit.Select(line, column, caret.Y, caret.X);
	}

	// Smooth scrolling animates between offsets; while the finger drives the scroll it must be off
	// so the text keeps up with the finger. Only a change this gesture made is restored.
	private void BeginScrollSmooth()
	{
		if (_restoreSmooth || !_edit.ScrollSmooth)
		{
			return;
		}

		_restoreSmooth = true;
		_edit.ScrollSmooth = false;
	}

	private void FinishScrollSmooth(bool restore)
	{
		if (!_restoreSmooth || !restore)
		{
			return;
		}

		_restoreSmooth = false;
		_edit.ScrollSmooth = true;
	}

	private void SetDriving(bool on)
	{
		// Idempotent, and a no-op before Attach has set the driver.
		if (_driving == on || _driver == null)
		{
			return;
		}

		_driving = on;
		_driver.SetProcess(on);
	}

	private void Stop()
	{
		_tracking = false;
		_gesture.Cancel();
		SetDriving(false);
		FinishScrollSmooth(restore: true);
	}
}
