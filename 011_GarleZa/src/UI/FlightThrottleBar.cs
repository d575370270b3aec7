/*
 * A Godot control that shows a throttle value from 0 to 1 and lets the user change it with the
 * mouse or touch. The vertical form is drawn as a graduated tape by DrawLever, and the horizontal
 * form is drawn as a filled bar. Input arrives two ways: through _GuiInput for presses, touches
 * and touch drags, and through _Process, which polls the held mouse button so a drag keeps working
 * outside the control. All of it ends in SetValue, which clamps the value, updates the label and
 * raises ValueChanged unless the value came through SetValueNoSignal. During a drag, _dragStartPos
 * holds a position on a curved scale and is null the rest of the time. CancelPointerDrag clears
 * the mouse, touch and drag state together whenever the control is locked, hidden, blocked by a
 * modal or loses focus.
 */
using System;
using Godot;
using GarleZa.Core.Hud;
using GarleZa.Engine;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>Draggable throttle control: a vertical tape lever or a horizontal bar.</summary>
public partial class FlightThrottleBar : Control
{
	readonly Label _label = new();
	/// <summary>
	/// Current throttle, kept within 0..1 by SetValue; it starts at full.
	/// </summary>
	double _value = 1;
	bool _thrustAvailable;
	bool _interactionLocked;
	/// <summary>
	/// Fade from 0 to 1 between the idle and thrust-available colours, eased toward ThrustAvailable
	/// in _Process.
	/// </summary>
	float _thrustBlend;
	/// <summary>
	/// Exponent linking drag position to throttle as throttle = pos^1.65, so the lower throttle
	/// range gets more travel; for example, drag position 0.5 gives about 0.32.
	/// </summary>
	const double DragCurveExp = 1.65;
	/// <summary>
	/// Holds the current drag position on the curved scale and is rewritten on every move; null
	/// means no drag is in progress, and DrawLever uses that to pick the strong frame line.
	/// </summary>
	double? _dragStartPos;
	readonly MouseDrag _mouseDrag = new();
	bool _touchDragging;
	Vector2 _lastTouch;
	/// <summary>
	/// Index of the single finger being tracked, or -1 when none is; other fingers are ignored.
	/// </summary>
	int _touchIndex = -1;
	int _valueFontSize;
	/// <summary>
	/// Width the cached readout font size was fitted to; -1 forces the fit on the first draw.
	/// </summary>
	float _valueFontWidth = -1f;

	const int CornerRadius = 0;

	/// <summary>
	/// Lever sizes in unscaled units, always passed through AppTheme.Deck.S before use.
	/// </summary>
	const float LeverTrack = 8;
	const float LeverCaret = 7;
	const float LeverMinorTick = 3;
	const float LeverMajorTick = 5;
	const float LeverPad = 4;

	public bool Horizontal { get; set; } = false;

	/// <summary>
	/// When true, a press or drag maps the pointer's position on the bar directly to the value, instead
	/// of nudging from the current value.
	/// </summary>
	public bool ClickSetsValue { get; set; } = false;

	/// <summary>Fires after the user drags. Use <see cref="SetValueNoSignal"/> from code.</summary>
	public event System.Action<double>? ValueChanged;

	public double Value
	{
		get => _value;
		set => SetValue(value);
	}

	public bool ThrustAvailable
	{
		get => _thrustAvailable;
		set
		{
			if (_thrustAvailable == value) return;
			_thrustAvailable = value;
			QueueRedraw();
		}
	}

	public bool InteractionLocked
	{
		get => _interactionLocked;
		set
		{
			if (_interactionLocked == value) return;
			_interactionLocked = value;
			this.SetUiModulate(value ? AppTheme.ForModes(AppTheme.WithA(Colors.White, 0.35f), Colors.White) : Colors.White);
			_label.AddUiColorOverride("font_color", value ? AppTheme.DisabledColor(AppTheme.TextPrimary, 0.35f) : AppTheme.TextPrimary);
			// Ending a drag on lock stops a held pointer from going on to change the value.
			if (value) CancelPointerDrag();
			QueueRedraw();
		}
	}

	public override void _Ready()
	{
		FocusMode = FocusModeEnum.None;
		MouseFilter = MouseFilterEnum.Stop;
		_label.Text = "100%";
		_label.Visible = false;
		_label.HorizontalAlignment = HorizontalAlignment.Center;
		_label.VerticalAlignment = VerticalAlignment.Center;
		_label.MouseFilter = MouseFilterEnum.Ignore;
		_label.AddThemeFontOverride("font", AppTheme.MonoFont);
		_label.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(11));
		_label.AddUiColorOverride("font_color", _interactionLocked ? AppTheme.DisabledColor(AppTheme.TextPrimary, 0.35f) : AppTheme.TextPrimary);
		AddChild(_label);
		_label.SetAnchorsAndOffsetsPreset(LayoutPreset.TopWide);
		_label.OffsetLeft = 0;
		_label.OffsetTop = AppTheme.S(4);
		_label.OffsetRight = 0;
		_label.OffsetBottom = AppTheme.S(28);
	}

	public void RefreshResponsiveLayout()
	{
		// Drag deltas are divided by the control's size, so a drag in progress is dropped before a
		// layout change alters that mapping.
		CancelPointerDrag();
		_label.AddThemeFontSizeOverride("font_size", AppTheme.FontSize(11));
		_label.OffsetTop = AppTheme.S(4);
		_label.OffsetBottom = AppTheme.S(28);
		QueueRedraw();
	}

	public void SetValueNoSignal(double value) => SetValue(value, emit: false);

	/// <inheritdoc />
	public override void _GuiInput(InputEvent @event)
	{
		// While locked, blocked or hidden, events are swallowed so they don't fall through to
		// controls underneath.
		if (_interactionLocked || UiModal.IsBlockingInput || !IsVisibleInTree())
		{
			CancelPointerDrag();
			AcceptEvent();
			return;
		}

		// Mouse events emulated from touch are swallowed because the touch branch below already
		// handles the same gesture.
		if (PointerInput.IsEmulatedMouse(@event))
		{
			AcceptEvent();
			return;
		}

		if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
		{
			if (mb.Pressed)
			{
				// In click-to-value mode the press jumps straight to the pointer; otherwise the
				// press only records the drag start, and the value changes once the pointer moves.
				if (ClickSetsValue) SetValue(ValueAtLocalPoint(mb.Position));
				else BeginDrag();
				_mouseDrag.Begin(GetGlobalMousePosition());
			}
			else { _mouseDrag.End(); EndDrag(); }
			AcceptEvent();
			return;
		}

		if (@event is InputEventScreenTouch tc)
		{
			if (tc.Pressed && !tc.Canceled)
			{
				// A second finger, or a touch outside the bounds, is left unaccepted so it can
				// reach other controls.
				if (_touchIndex >= 0 || !new Rect2(Vector2.Zero, Size).HasPoint(tc.Position)) return;
				// A touch takes over from any mouse drag so the two don't both move the value.
				_mouseDrag.End();
				BeginDrag();
				_touchDragging = true;
				_touchIndex = tc.Index;
				_lastTouch = tc.Position;
			}
			else if (tc.Index == _touchIndex)
			{
				_touchDragging = false;
				_touchIndex = -1;
				EndDrag();
			}
			else return;

			AcceptEvent();
			return;
		}

		if (@event is InputEventScreenDrag sd && _touchDragging && sd.Index == _touchIndex)
		{
			// Pixel movement since the last drag event along the active axis; _lastTouch is then
			// advanced so deltas don't accumulate twice.
			ApplyDragDeltaPixels(Horizontal ? sd.Position.X - _lastTouch.X : sd.Position.Y - _lastTouch.Y);
			_lastTouch = sd.Position;
			AcceptEvent();
		}
	}

	public override void _Process(double delta)
	{
		float thrustTarget = _thrustAvailable ? 1f : 0f;
		if (Mathf.Abs(_thrustBlend - thrustTarget) > 0.0001f)
		{
			// Moves at 1/0.18 per second, so a full colour change takes about 0.18 s; at 60 fps
			// that is about 0.093 per frame.
			_thrustBlend = Mathf.MoveToward(_thrustBlend, thrustTarget, (float)delta / 0.18f);
			QueueRedraw();
		}

		if (_interactionLocked || UiModal.IsBlockingInput || !IsVisibleInTree())
		{
			CancelPointerDrag();
			return;
		}

		// A press that starts on the lever can release outside it, so poll the button while it is held.
		Vector2? pointerDelta = _mouseDrag.Poll(GetGlobalMousePosition());
		if (pointerDelta is { } movedBy)
		{
			// Click-to-value: the lever moves straight to the pointer; otherwise the drag nudges the value.
			if (ClickSetsValue) SetValue(ValueAtLocalPoint(GetLocalMousePosition()));
			else ApplyDragDeltaPixels(Horizontal ? movedBy.X : movedBy.Y);
			// A frame with pointer movement is fully handled here, so the release check below
			// waits for a later frame.
			return;
		}

		if (ClickSetsValue && _mouseDrag.Active)
		{
			SetValue(ValueAtLocalPoint(GetLocalMousePosition()));
			return;
		}

		// A mouse release seen only by polling, for example one outside the control, finishes the
		// drag here; touch drags are ended by their own touch events instead.
		if (!_mouseDrag.Active && _dragStartPos != null && !_touchDragging)
			EndDrag();
	}

	/// <summary>Map a point inside this control straight to the 0..1 value (click-to-value mode).</summary>
	double ValueAtLocalPoint(Vector2 local) => Horizontal
		? (Size.X > 0f ? Math.Clamp(local.X / Size.X, 0.0, 1.0) : 0.0)
		: (Size.Y > 0f ? Math.Clamp(1.0 - local.Y / Size.Y, 0.0, 1.0) : 0.0);

	/// <inheritdoc />
	public override void _Draw()
	{
		if (!Horizontal)
		{
			DrawLever();
			return;
		}

		var outer = new Rect2(Vector2.Zero, Size);
		// Idle in the HUD text colour, blending toward danger red while thrust is available.
		UiColor idleTint = AppTheme.HudText;
		UiColor fillTint = idleTint.Lerp(AppTheme.Danger, _thrustBlend);
		float inset = AppTheme.S(6);
		float thick = (float)Math.Max(1.0, AppTheme.S(1.25));
		Color trackFill = AppTheme.ForModes(AppTheme.WithA(AppTheme.SurfaceRaised, 0.32f), AppTheme.SurfaceBright);
		DrawColoredPolygon(HudChrome.RoundedRect(outer, inset), trackFill);

		float axes = Horizontal ? Size.X : Size.Y;
		float translucentCorners = (float)Math.Max(1.0, AppTheme.S(1.5));
		// Fill length in pixels is proportional to the value along the bar's length.
		float fillAmount = (float)(axes * _value);

		// The fill sits inside the border, never over it.
		if (fillAmount > translucentCorners)
		{
			float topBound = Math.Max(Size.Y - fillAmount, translucentCorners);
			Rect2 fillBand = Horizontal
				? new Rect2(translucentCorners, translucentCorners, Math.Min(fillAmount, Size.X - translucentCorners) - translucentCorners, Size.Y - translucentCorners * 2f)
				: new Rect2(translucentCorners, topBound, Size.X - translucentCorners * 2f, Size.Y - topBound - translucentCorners);
			if (fillBand.Size.Y > 0f && fillBand.Size.X > 0f)
			{
				var container = (float)Math.Max(0.0, inset - translucentCorners);
				// The fill is faint when locked, stronger when thrust is available, and in between
				// otherwise.
				float alpha = _interactionLocked ? 0.18f : (_thrustAvailable ? 0.45f : 0.28f);
				Color barrelFill = AppTheme.ForModes(AppTheme.WithA(fillTint, alpha), fillTint.Lightened(0.8f));
				DrawColoredPolygon(HudChrome.RoundedRect(fillBand, container), barrelFill);
			}
		}

		// Quarter ticks down the bar's long side, so the eye can read how full it is without the number.
		if (Horizontal && Size.X > 40f)
		{
			Color tickInk = AppTheme.ForModes(AppTheme.WithA(AppTheme.TextPrimary, 0.25f), AppTheme.TextDim);
			float tickInset = (float)Math.Max(3.0, AppTheme.S(4));
			for (int quarter = 1; quarter <= 3; quarter++)
			{
				// Ticks fall at 25, 50 and 75 percent of the width, rounded to whole pixels so
				// they stay crisp.
				float tickX = Mathf.Round(Size.X * quarter / 4f);
				DrawLine(new Vector2(tickX, tickInset), new Vector2(tickX, Size.Y - tickInset), tickInk, 1f);
			}
		}

		float outlineAlpha = _interactionLocked ? 0.2f : 0.35f;
		// The panel is drawn last with a transparent fill, so only its outline lands on top of the
		// fill.
		HudChrome.DrawPanel(
			this,
			outer,
			inset,
			new Color(0, 0, 0, 0),
			AppTheme.ForModes(AppTheme.WithA(fillTint, outlineAlpha),
				_interactionLocked ? AppTheme.Stroke : AppTheme.Stroke.Lerp(AppTheme.Danger, _thrustBlend)),
			strokeWidth: thick);
	}

	// ----- Tape lever (vertical form) -------------------------------------------

	/// <summary>
	/// The vertical form as a graduated tape: the live percent on top, a track filled to the value,
	/// a 0/50/100 scale and a caret pointer at the current value.
	/// </summary>
	void DrawLever()
	{
		var open = DeckChrome.Snap(this, new Rect2(Vector2.Zero, Size));
		// A control smaller than 8 px on either side draws nothing at all.
		if (open.Size.X < 8f || open.Size.Y < 8f) return;

		float hairline = AppTheme.Deck.Hairline;
		DeckChrome.Frame(this, open, AppTheme.Deck.Glass, _dragStartPos != null ? AppTheme.Deck.LineStrong : AppTheme.Deck.Line);

		float pad = AppTheme.Deck.S(LeverPad);
		Font face = AppTheme.HudFont;
		// The readout is a whole percent; for example, 0.456 shows as 46.
		string valueText = ((int)Math.Round(_value * 100.0)).ToString();
		float byWidth = open.Size.X - 2f * pad;
		// The font size is refitted only when the width changes: it starts at 26 and shrinks one
		// step at a time, no lower than 14, until "100" fits.
		if (!Mathf.IsEqualApprox(_valueFontWidth, byWidth))
		{
			_valueFontWidth = byWidth;
			_valueFontSize = AppTheme.Deck.FontSize(26);
			while (_valueFontSize > AppTheme.Deck.FontSize(14)
				&& face.GetStringSize("100", HorizontalAlignment.Left, -1, _valueFontSize).X > byWidth)
				_valueFontSize--;
		}
		int readoutSize = _valueFontSize;
		int unitSize = AppTheme.Deck.FontSize(11);
		float readoutTop = open.Position.Y + pad;
		float readoutWidth = face.GetStringSize(valueText, HorizontalAlignment.Left, -1, readoutSize).X;
		float readoutAscent = Mathf.Round(readoutTop + AppTheme.LayoutFont(face).GetAscent(readoutSize));
		DrawString(face, new Vector2(Mathf.Round(open.GetCenter().X - readoutWidth * 0.5f), readoutAscent), valueText, HorizontalAlignment.Left, -1, readoutSize, AppTheme.Deck.Ink);

		float unitWidth = face.GetStringSize("%", HorizontalAlignment.Left, -1, unitSize).X;
		float unitAscent = Mathf.Round(readoutAscent + AppTheme.LayoutFont(face).GetHeight(unitSize));
		DrawString(face, new Vector2(Mathf.Round(open.GetCenter().X - unitWidth * 0.5f), unitAscent), "%", HorizontalAlignment.Left, -1, unitSize, AppTheme.Deck.Label);

		int axisSize = AppTheme.Deck.FontSize(10);
		float scaleTop = unitAscent + AppTheme.LayoutFont(face).GetHeight(axisSize);
		float scaleBottom = open.End.Y - pad - AppTheme.LayoutFont(face).GetHeight(axisSize) * 0.5f;
		// With under 12 px left for the scale, only the readout and the unit are drawn.
		if (scaleBottom - scaleTop < 12f) return;

		float caretLength = AppTheme.Deck.S(LeverCaret);
		float trackWidth = AppTheme.Deck.SnapToPixel(AppTheme.Deck.S(LeverTrack));
		float axisStrap = AppTheme.Deck.S(LeverMajorTick) + AppTheme.Deck.S(2f);
		float tickGutter = AppTheme.Deck.S(3f);
		// Width left for the 0/50/100 labels once the pad, gutter, track, caret and tick strap are
		// taken out.
		float scaleBudget = open.Size.X - pad - tickGutter - trackWidth - caretLength - axisStrap;
		int scaleFit = Mathf.Max(1, Mathf.RoundToInt(axisSize * 0.7f));
		while (axisSize > scaleFit && face.GetStringSize("100", HorizontalAlignment.Left, -1, axisSize).X > scaleBudget) axisSize--;
		float scaleWidth = face.GetStringSize("100", HorizontalAlignment.Left, -1, axisSize).X + axisStrap;
		bool scaleFits = scaleWidth - axisStrap <= scaleBudget;
		// Without labels, the strip is centred using only the tick strap to the left of the track.
		float stripOuter = (scaleFits ? scaleWidth : axisStrap) + trackWidth + caretLength;
		float stripLeft = scaleFits
			? Mathf.Min(open.End.X - pad - caretLength - trackWidth, open.GetCenter().X - stripOuter * 0.5f + scaleWidth + (pad - tickGutter) * 0.5f)
			: open.GetCenter().X - stripOuter * 0.5f + axisStrap;

		var track = DeckChrome.Snap(this, new Rect2(stripLeft, scaleTop, trackWidth, scaleBottom - scaleTop));
		DrawRect(track, AppTheme.Deck.Track, true);
		if (_value > 0.0)
		{
			var rod = track.Grow(-hairline);
			// The fill grows up from the bottom; for example, a 200 px rod at value 0.25 fills the
			// lowest 50 px.
			float fillLength = rod.Size.Y * (float)_value;
			Color rodFill = _interactionLocked
				? AppTheme.Deck.Unit
				: _thrustBlend > 0.5f ? AppTheme.Deck.TapeFill : AppTheme.Deck.Label;
			DrawRect(new Rect2(rod.Position.X, rod.End.Y - fillLength, rod.Size.X, fillLength), rodFill, true);
		}
		DeckChrome.Frame(this, track, Colors.Transparent, AppTheme.Deck.Line);
		DeckChrome.Ticks(this, track, horizontal: false, AppTheme.Deck.S(3f), AppTheme.Deck.S(LeverMajorTick));
		if (scaleFits)
			for (int anchor = 0; anchor <= 2; anchor++)
			{
				string annotation = anchor == 2 ? "100" : anchor == 1 ? "50" : "0";
				float annotationWidth = face.GetStringSize(annotation, HorizontalAlignment.Left, -1, axisSize).X;
				// Anchors 0, 1 and 2 sit at the bottom, the middle and the top of the track.
				float anchorY = track.End.Y - anchor * 0.5f * track.Size.Y;
				DrawString(face,
					new Vector2(Mathf.Round(track.Position.X - AppTheme.Deck.S(LeverMajorTick) - AppTheme.Deck.S(2f) - annotationWidth),
						Mathf.Round(anchorY + AppTheme.LayoutFont(face).GetAscent(axisSize) * 0.5f - hairline)),
					annotation, HorizontalAlignment.Left, -1, axisSize, AppTheme.Deck.Unit);
			}

		float tipLength = AppTheme.Deck.S(LeverCaret);
		// The caret's y uses the same bottom-up mapping as the fill, so the caret points at the
		// fill's edge.
		float poleY = track.End.Y - (float)_value * track.Size.Y;
		DeckChrome.Triangle(this, new Vector2(track.End.X + tipLength * 0.42f, poleY), tipLength, DeckChrome.Direction.Left, _interactionLocked ? AppTheme.Deck.Unit : AppTheme.Deck.Ink);
	}

	void BeginDrag()
	{
		// The inverse curve turns the current throttle into a drag position, so a drag picks up
		// where the value is without a jump; for example, 0.32 maps back to about 0.5.
		_dragStartPos = ThrottleToDragPos(_value);
		QueueRedraw();
	}

	void CancelPointerDrag()
	{
		_mouseDrag.End();
		_touchDragging = false;
		_touchIndex = -1;
		EndDrag();
	}

	public override void _Notification(int what)
	{
		// Losing the tree, window focus or visibility ends any drag, since no release event may
		// follow.
		if (what == NotificationExitTree || what == NotificationApplicationFocusOut
			|| what == NotificationWMWindowFocusOut || (what == NotificationVisibilityChanged && !IsVisibleInTree()))
		{
			CancelPointerDrag();
		}
	}

	void EndDrag()
	{
		// Calling this more than once does no harm; a redraw is queued only when a drag actually
		// ends.
		if (_dragStartPos == null) return;
		_dragStartPos = null;
		QueueRedraw();
	}

	void ApplyDragDeltaPixels(float delta)
	{
		// Deltas that arrive without an active drag are ignored.
		if (_dragStartPos is not double start) return;

		float axis = Horizontal ? Size.X : Size.Y;
		if (axis <= 0f) return;

		// Vertically, moving up gives a negative delta and raises the value; for example, on a
		// height of 200, moving up 40 px adds 0.2, taking position 0.5 to 0.7 and the throttle
		// from about 0.32 to about 0.55.
		double posDelta = Horizontal ? delta / Size.X : -delta / Size.Y;
		double newPos = Math.Clamp(start + posDelta, 0.0, 1.0);
		// The clamped position is stored, so travel past either end isn't remembered and reversing
		// direction moves the value at once.
		_dragStartPos = newPos;

		double newThrottle = DragPosToThrottle(newPos);
		SetValue(newThrottle);
	}

	static double ThrottleToDragPos(double throttle) => Math.Pow(Math.Clamp(throttle, 0.0, 1.0), 1.0 / DragCurveExp);
	static double DragPosToThrottle(double dragPos) => Math.Pow(Math.Clamp(dragPos, 0.0, 1.0), DragCurveExp);

	void SetValue(double value, bool emit = true)
	{
		// Input outside 0..1 is clamped, so 1.5 becomes 1. Changes under 0.0001 are ignored, which
		// means no redraw and no event.
		double next = Math.Clamp(value, 0, 1);
		if (Math.Abs(_value - next) < 0.0001) return;
		_value = next;
		_label.Text = ThrottleScale.Percent(_value) + "%";
		QueueRedraw();
		// ValueChanged fires only for a real change, and only when the caller hasn't asked for
		// silence.
		if (emit) ValueChanged?.Invoke(_value);
	}
}
