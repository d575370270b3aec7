using System;
using System.Diagnostics;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.UI;

namespace GarleZa.Engine;

internal sealed partial class MapViewController
{
	public void Process(double delta)
	{
		if (World?.ActiveVessel == null) return;

		// The remote-star preview either follows the world clock or advances
		// at the current time scale while a remote star is shown, or while
		// the preview was visible on the last draw.
		if (_remotePreviewUsesWorldTime)
			_remotePreviewEvalTime = World.EvalTime;
		else if (_cameraRemoteStar != null || (_host.IsVisibleInTree() && _remotePreviewVisibleLastDraw))
			_remotePreviewEvalTime += delta * World.TimeScale;

		// This and the fades below run even while the map is hidden, so they stay current while
		// the tab is away.
		LockAnchorWorld(World.EvalTime);

		StepCategoryFades(delta);
		StepMapNameFades(delta);
		StepLagrangeMarkerFades(delta);

		if (!_host.IsVisibleInTree()) return;

		// Advance the water glow of every visible planet each frame. Hidden
		// glows skip the update.
		foreach (var kvp in _waterPlanets)
		{
			if (kvp.Value.Visible) kvp.Value.SetTime(World.EvalTime);
		}

		// Cleared only after the preview clock above has read it; it stays false for the next
		// frame unless it is set again before then.
		_remotePreviewVisibleLastDraw = false;

		// A modal screen on top: the map behind is frozen, no panning and no
		// animations; only the pending redraw is flushed.
		if (Presenting) { FlushRedraw(); return; }

		PollMousePan();

		StepWheelZoom(delta);
		StepFindCraftGlide(delta);

		UpdateCameraLock();
		UpdateCameraAngle(delta);

		// Hold-to-drop-marker timing: a stationary press past the
		// threshold drops a marker at the press position.
		if (_touchPanning && !_touchMoved && !_touchPinching && !_touchHoldFired
		    && Time.GetTicksMsec() - _touchPressMs >= 500)
		{
			// Set before dropping so a single press drops at most one marker, however long it is
			// held.
			_touchHoldFired = true;
			DropMarkerAt(_touchStartScreen);
		}

		// Redraw cadence: accumulate the engine delta and flush on the
		// MapRedrawInterval tick, or immediately when a redraw was requested.
		_redrawAccum += delta;
		// A star whose mesh was awaiting upload gets one corrective redraw.
		if (_starMeshAwaitingUpload)
		{
			// The flag is cleared first so this corrective redraw is requested only once.
			_starMeshAwaitingUpload = false;
			RequestRedraw();
		}

		// With 144 Hz frames (about 6.9 ms each) and a 1/60 s interval, the accumulator passes the
		// interval on every third frame (about 20.8 ms).
		if (_redrawRequested || _redrawAccum >= MapRedrawInterval) FlushRedraw();
	}

	// Input Ingestion

	public void Input(InputEvent @event)
	{
		if (PerfProbe.NonInteractive || Presenting) return;
		if (!_host.IsVisibleInTree())
		{
			// Don't leave pan/tap/zoom state armed while the tab is
			// hidden; the explicit `_mouseDrag.End()` releases the
			// captured mouse so the system cursor doesn't get stuck.
			if (_panning || _touchPanning || _mouseDrag.Active)
			{
				_mouseDrag.End();
				ResetPointerState();
			}
			return;
		}

		// Modal screens own input — the world map is frozen under them, and a click
		// on a button must never reach the map beneath.
		if (UiModal.IsBlockingInput) return;

		// Info panel open? Swallow world picks while it's up so its buttons work.
		if (_infoPanel != null)
		{
			if (GodotObject.IsInstanceValid(_infoPanel)) return;
			// The panel was freed; drop the stale reference so map input resumes from this event
			// on.
			_infoPanel = null;
		}

		// Maneuver tool open? It owns the input.
		if (ManeuverInfoPanel.AnyOpen) return;

		if (HandleBulkSelectionInput(@event)) return;

		// Tap-info card open? Swallow taps on it so its buttons work
		// (close-on-outside-tap still lets the pick reach the map below).
		if (@event is InputEventMouseButton mbCard
			&& mbCard.Pressed
			&& IsPointOverTapCard(mbCard.Position))
			return;
		if (@event is InputEventScreenTouch stCard
			&& stCard.Pressed
			&& IsPointOverTapCard(stCard.Position))
			return;

		// Any input that isn't over the card drops its keep-out — the card
		// is about to dismiss.
		if (@event is InputEventMouseButton
			or InputEventScreenTouch
			or InputEventScreenDrag
			or InputEventGesture
			or InputEventMouseMotion { ButtonMask: not 0 })
			_tapCardKeepOut = null;

		// Touch path: single-finger drag pans, two-finger pinch
		// zooms + pans, single tap runs the tap action path.
		if (@event is InputEventScreenTouch touch)
		{
			_mouseHoverScreen = null;
			HandleTouch(touch);
			return;
		}
		if (@event is InputEventScreenDrag drag)
		{
			_mouseHoverScreen = null;
			HandleTouchDrag(drag);
			return;
		}

		if (@event is InputEventMouseMotion hover && !PointerInput.IsEmulatedMouse(hover))
		{
			// ---- Maneuver node drag ----
			// Claims the motion only while a mouse drag is live, so hover
			// keeps reaching tooltips otherwise.
			if (_maneuverNodeDrag?.PointerId == -1)
			{
				// A pointer id of -1 marks a mouse-driven drag; with no drag in progress the
				// comparison is false.
				UpdateManeuverNodeDrag(hover.Position);
				_host.GetViewport().SetInputAsHandled();
				return;
			}
			_mouseHoverScreen = _panning ? null : hover.Position;
		}

		// Emulated-mouse events mirror touches — the touch handler owns them.
		if (PointerInput.IsEmulatedMouse(@event)) return;

		// Mouse path: left or right click begins/ends map pan.
		if (@event is InputEventMouseButton mb
			&& (mb.ButtonIndex == MouseButton.Left || mb.ButtonIndex == MouseButton.Right))
		{
			HandleMousePanButton(mb);
		}
	}

	public void GuiInput(InputEvent @event)
	{
		if (PerfProbe.NonInteractive) return;
		// Nothing may reach the map while a modal screen is up —
		// otherwise a map tap leaks past the modal.
		if (Presenting) { _host.AcceptEvent(); return; }
		// Info panel open: swallow world picks so its taps don't reach the map
		// behind it.
		if (_infoPanel != null
			&& GodotObject.IsInstanceValid(_infoPanel))
			return;

		// Touch and emulated-mouse input is left to the input/process path.
		if (PointerInput.IsEmulatedMouse(@event)) { _host.AcceptEvent(); return; }
		// Returned without accepting, so these events still reach the input path.
		if (@event is InputEventScreenTouch or InputEventScreenDrag) return;

		// Magnify gestures, pan gestures and the scroll wheel all zoom.
		if (@event is InputEventMagnifyGesture magnify)
		{
			// Non-positive factors are ignored and the event is left unaccepted.
			if (magnify.Factor > 0f)
			{
				// Any queued wheel zoom is dropped so it doesn't keep stepping on top of the
				// gesture zoom.
				_wheelZoom.Reset();
				ZoomAt(GesturePosition(magnify), 1.0 / ZoomSensitivity.Magnify(magnify.Factor));
				_host.AcceptEvent();
			}
			return;
		}
		if (@event is InputEventPanGesture panGesture)
		{
			double panFactor = Math.Pow(ZoomSensitivity.WheelStep, panGesture.Delta.Y);
			// A zero Delta.Y gives a factor of exactly 1, which this skips; with a step of 1.1 and
			// Delta.Y of 2 the factor is 1.21.
			if (panFactor > 0.0 && Math.Abs(panFactor - 1.0) > 0.0001)
			{
				_wheelZoom.Reset();
				ZoomAt(GesturePosition(panGesture), panFactor);
				_host.AcceptEvent();
			}
			return;
		}

		if (@event is not InputEventMouseButton mb) return;
		if (mb.ButtonIndex == MouseButton.WheelUp && mb.Pressed)
		{
			// Wheel up zooms by the inverse step, wheel down by the step itself; both are applied
			// gradually by StepWheelZoom.
			QueueWheelZoom(mb.Position, 1.0 / ZoomSensitivity.WheelStep);
			_host.AcceptEvent();
		}
		else if (mb.ButtonIndex == MouseButton.WheelDown && mb.Pressed)
		{
			QueueWheelZoom(mb.Position, ZoomSensitivity.WheelStep);
			_host.AcceptEvent();
		}
	}

	public void Draw()
	{
		if (!_host.Visible || World == null) return;
		// Time the whole map repaint so dev DrawStats can show its cost.
		long spanBegin = Stopwatch.GetTimestamp();
		try { DrawMap(); }
		finally
		{
			// Clear the painter's target once the map is drawn.
			_painter.Target = default;
			_devDrawStats.Record(Stopwatch.GetElapsedTime(spanBegin).TotalMilliseconds);
		}
	}
}
