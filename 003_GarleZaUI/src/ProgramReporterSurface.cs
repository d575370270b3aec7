/*
 * Draws a filled reporter outline behind a MarginContainer's children and passes click, drag and
 * drop to callbacks its owner assigns. The outline is a capsule for most shapes and a hexagon for
 * Boolean. For Conversion it is drawn around the Tag control's rectangle, mapped into this
 * control's space, rather than its own bounds. A press and release counts as a click only if the
 * pointer never moved AppTheme.S(5f) away and no drag began. Outline vertices are built in a
 * thread-static scratch list and cached until the rectangle or shape kind changes.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace GarleZa.UI;

public enum ProgramReporterShape : byte {
	Number,
	Boolean,
	Literal,
	Conversion
}

public partial class ProgramReporterSurface : MarginContainer {
	public const float Inset = 8f;
	const float BooleanInset = 13f;
	const float VerticalInset = 3f;
	/// <summary>
	/// Each end cap takes CapSegments + 1 points, so 11 per cap before duplicates are dropped.
	/// </summary>
	const int CapSegments = 10;
	const float BooleanPoint = 12f;

	public ProgramReporterShape Shape { get; set; }
	public bool Selected { get; set; }
	public bool Nested { get; set; }
	public bool Zebra { get; set; }
	public UiColor Tint { get; set; } = AppTheme.Accent;
	public UiColor Surround { get; set; } = ProgramBlockPalette.Action;
	/// <summary>
	/// An unselected Literal is filled with SocketOn(Surround) rather than Tint, so its text colour
	/// is based on Surround.
	/// </summary>
	public UiColor InkColor => ProgramBlockPalette.TextOn(Shape == ProgramReporterShape.Literal && !Selected ? Surround : Tint);
	public string PreviewText { get; set; } = "";
	/// <summary>
	/// Subscribing to the tag's rect changes lets a Conversion outline follow the tag when it moves
	/// or resizes.
	/// </summary>
	public Control Tag { get => _tag; set {
		_tag = value;
		if (value != null)
			value.ItemRectChanged += QueueRedraw;
	} }
	public Func<Variant>? DragData { get; set; }
	public Func<Variant, bool>? CanDrop { get; set; }
	public Action<Variant>? Drop { get; set; }
	public Action? Clicked { get; set; }
	public Action? DragEnded { get; set; }

	Control? _tag;
	bool _pointerDown;
	bool _pointerMoved;
	bool _dropHover;
	bool _dragging;
	Vector2 _pointerOrigin;
	[ThreadStatic]
	static List<Vector2>? _scratch;
	Rect2 _pointsRect;
	bool _pointsCapsule;
	Vector2[] _points = System.Array.Empty<Vector2>();
	/// <summary>
	/// Holds the outline with its first point repeated at the end, so DrawPolyline draws a closed
	/// loop.
	/// </summary>
	Vector2[] _closed = System.Array.Empty<Vector2>();

	public override void _Ready() {
		MouseFilter = MouseFilterEnum.Stop;
		// Boolean gets a 13-unit side margin instead of 8, leaving room for hexagon points up to
		// 12 units deep. Conversion gets no margin because its outline follows Tag.
		var side = Shape switch {
			ProgramReporterShape.Boolean => Mathf.RoundToInt(AppTheme.S(BooleanInset)),
			ProgramReporterShape.Conversion => 0,
			_ => Mathf.RoundToInt(AppTheme.S(Inset))
		};
		var vertical = Shape == ProgramReporterShape.Conversion ? 0 : Mathf.RoundToInt(AppTheme.S(VerticalInset));
		AddThemeConstantOverride("margin_left", side);
		AddThemeConstantOverride("margin_right", side);
		AddThemeConstantOverride("margin_top", vertical);
		AddThemeConstantOverride("margin_bottom", vertical);
		// This is read only once, so DragData must be set before the node is ready for the cursor
		// to reflect it.
		MouseDefaultCursorShape = DragData != null ? CursorShape.PointingHand : CursorShape.Arrow;
	}
	public override void _GuiInput(InputEvent inputEvent) {
		switch (inputEvent) {
			// Accepting both press and release stops them from reaching parent controls.
			case InputEventMouseButton { ButtonIndex: MouseButton.Left } button:
				if (button.Pressed) {
					_pointerDown = true;
					_pointerMoved = false;
					_pointerOrigin = button.Position;
				} else {
					if (_pointerDown && !_pointerMoved)
						Clicked?.Invoke();
					_pointerDown = false;
				}
				AcceptEvent();
				break;
			case InputEventMouseMotion motion when _pointerDown:
				if (motion.Position.DistanceTo(_pointerOrigin) >= AppTheme.S(5f))
					_pointerMoved = true;
				AcceptEvent();
				break;
			case InputEventScreenTouch or InputEventScreenDrag:
				AcceptEvent();
				break;
		}
	}
	/// <summary>
	/// Returning a nil Variant refuses the drag. Setting _pointerMoved here prevents a click on
	/// release.
	/// </summary>
	public override Variant _GetDragData(Vector2 atPosition) {
		if (DragData == null)
			return default;
		_pointerMoved = true;
		_dragging = true;
		// Conversion becomes Number because the preview has no Tag, so TagRect would fail and
		// nothing would be drawn.
		var preview = new ProgramReporterSurface {
			Shape = Shape == ProgramReporterShape.Conversion ? ProgramReporterShape.Number : Shape,
			Tint = Tint,
			MouseFilter = MouseFilterEnum.Ignore
		};
		var label = UiKit.SansLabel(PreviewText, 11, ProgramBlockPalette.TextOn(Tint));
		label.AddThemeFontOverride("font", AppTheme.SansMediumFont);
		label.MouseFilter = MouseFilterEnum.Ignore;
		preview.AddChild(label);
		// The preview is offset by the clamped grab point. A grab at (100, 4) gives roughly (-60,
		// -8) before scaling.
		preview.Position = new Vector2(
			-Mathf.Clamp(atPosition.X, AppTheme.S(10f), AppTheme.S(60f)),
			-Mathf.Clamp(atPosition.Y, AppTheme.S(8f), AppTheme.S(20f)));
		SetDragPreview(preview);
		return DragData();
	}
	public override bool _CanDropData(Vector2 atPosition, Variant data) {
		var allowed = CanDrop?.Invoke(data) ?? false;
		// The control redraws only when the hover state flips, not on every drag motion.
		if (allowed != _dropHover) {
			_dropHover = allowed;
			QueueRedraw();
		}
		return allowed;
	}
	public override void _DropData(Vector2 atPosition, Variant data) {
		_dropHover = false;
		QueueRedraw();
		Drop?.Invoke(data);
	}
	public override void _Notification(int what) {
		if (what == NotificationResized) {
			QueueRedraw();
			return;
		}
		if (what == NotificationMouseExit) {
			if (_dropHover) {
				_dropHover = false;
				QueueRedraw();
			}
			return;
		}
		if (what != NotificationDragEnd)
			return;
		_pointerDown = false;
		if (_dropHover) {
			_dropHover = false;
			QueueRedraw();
		}
		// _dragging is set only in _GetDragData, so DragEnded fires only for the surface that
		// began the drag.
		if (!_dragging)
			return;
		_dragging = false;
		DragEnded?.Invoke();
	}
	public override void _Draw() {
		if (Size.X <= 1f || Size.Y <= 1f)
			return;
		if (Shape == ProgramReporterShape.Conversion) {
			// Nothing is drawn until Tag is valid, inside the tree and larger than 1 unit each
			// way.
			if (!TagRect(out var cond))
				return;
			UpdatePoints(cond, true);
			Fill(Selected ? ProgramBlockPalette.SelectedFace(Tint) : Zebra ? ProgramBlockPalette.ZebraFace(Tint) : Tint);
			if (_dropHover)
				Fill(DropHighlight);
			return;
		}
		UpdatePoints(new Rect2(Vector2.Zero, Size), Shape != ProgramReporterShape.Boolean);
		var color = Selected
			? ProgramBlockPalette.SelectedFace(Tint)
			: Shape == ProgramReporterShape.Literal
				? ProgramBlockPalette.SocketOn(Surround)
				: Zebra ? ProgramBlockPalette.ZebraFace(Tint) : Tint;
		Fill(color);
		if (_dropHover)
			Fill(DropHighlight);
	}
	void Fill(Color color) {
		if (_points.Length < 3)
			return;
		DrawColoredPolygon(_points, color);
		// An antialiased 1-pixel outline in the same colour is drawn over the polygon's edge.
		DrawPolyline(_closed, color, 1f, true);
	}

	internal static UiColor DropHighlight => AppTheme.WithA(AppTheme.AccentBright, 0.42f);

	bool TagRect(out Rect2 rect) {
		rect = default;
		if (_tag == null || !GodotObject.IsInstanceValid(_tag) || !_tag.IsInsideTree())
			return false;
		var toSelf = GetGlobalTransform().AffineInverse() * _tag.GetGlobalTransform();
		var min = toSelf * Vector2.Zero;
		var max = toSelf * _tag.Size;
		if (max.X - min.X <= 1f || max.Y - min.Y <= 1f)
			return false;
		rect = new Rect2(min, max - min);
		return true;
	}
	void UpdatePoints(Rect2 rect, bool capsule) {
		// Rect2 equality is exact, so any change in size or position rebuilds the points.
		if (_points.Length != 0 && rect == _pointsRect && capsule == _pointsCapsule)
			return;
		_pointsRect = rect;
		_pointsCapsule = capsule;
		var points = _scratch ??= new List<Vector2>(32);
		points.Clear();
		if (capsule)
			CapsulePoints(points, rect);
		else
			HexagonPoints(points, rect);
		// The arrays are replaced only when the vertex count changes; otherwise they are
		// overwritten in place.
		if (_points.Length != points.Count) {
			_points = new Vector2[points.Count];
			_closed = new Vector2[points.Count + 1];
		}
		points.CopyTo(_points);
		points.CopyTo(_closed);
		if (points.Count > 0)
			_closed[^1] = points[0];
	}
	static void CapsulePoints(List<Vector2> points, Rect2 rect) {
		// For a 100×20 rectangle, radius = 10 and the caps are centred at x = 10 and x = 90. The
		// right cap runs from the top (90, 0) to the bottom (90, 20), and the left cap runs from
		// (10, 20) back up to (10, 0).
		var radius = Mathf.Min(rect.Size.Y, rect.Size.X) * 0.5f;
		var left = rect.Position.X + radius;
		var right = rect.End.X - radius;
		var middle = rect.Position.Y + rect.Size.Y * 0.5f;
		for (var i = 0; i <= CapSegments; i++) {
			var angle = -MathF.PI / 2f + MathF.PI * i / CapSegments;
			Add(points, new Vector2(right + Mathf.Cos(angle) * radius, middle + Mathf.Sin(angle) * radius));
		}
		for (var i = 0; i <= CapSegments; i++) {
			var angle = MathF.PI / 2f + MathF.PI * i / CapSegments;
			Add(points, new Vector2(left + Mathf.Cos(angle) * radius, middle + Mathf.Sin(angle) * radius));
		}
		// For a 20×20 square both caps share a centre. The first left point matches the last right
		// point and is skipped by Add, and the final point matches the first and is removed here,
		// leaving 20 points.
		if (points.Count > 1 && points[0].DistanceSquaredTo(points[points.Count - 1]) <= 0.01f)
			points.RemoveAt(points.Count - 1);
	}
	static void HexagonPoints(List<Vector2> points, Rect2 rect) {
		// The point depth is capped at half the height, so a 20-unit-tall rectangle has points no
		// deeper than 10. Vertices run clockwise from the top-left.
		var point = Mathf.Min(rect.Size.Y * 0.5f, AppTheme.S(BooleanPoint));
		var top = rect.Position.Y;
		var bottom = rect.End.Y;
		var middle = top + rect.Size.Y * 0.5f;
		points.Add(new Vector2(rect.Position.X + point, top));
		points.Add(new Vector2(rect.End.X - point, top));
		points.Add(new Vector2(rect.End.X, middle));
		points.Add(new Vector2(rect.End.X - point, bottom));
		points.Add(new Vector2(rect.Position.X + point, bottom));
		points.Add(new Vector2(rect.Position.X, middle));
	}
	static void Add(List<Vector2> points, Vector2 point) {
		// A point within 0.1 units of the previous one (squared distance 0.01) is skipped.
		if (points.Count > 0 && points[^1].DistanceSquaredTo(point) <= 0.01f)
			return;
		points.Add(point);
	}
}
