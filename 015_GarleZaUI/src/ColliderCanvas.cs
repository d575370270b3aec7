/*
 * Draws a part's outline, grid, collider polygons and centre-of-mass marker in a zoomable,
 * pannable view, and turns mouse and touch input into calls on the shared ColliderEditor. Screen
 * pixels and part-local metres are linked by ToScreen and ToLocal, which both read PxPerMetre (a
 * fit-to-art scale times _zoom) and Centre (canvas middle plus _pan), so any zoom or pan change
 * moves every mapping. A press goes through BeginPrimaryPress, which either grabs the nearest
 * point or acts on the editor's current mode; HandleMotion carries the drag and FinishLeftDrag
 * ends it, committing a box if one is open. Coordinates handed to the editor come from
 * LocalForEdit, which applies corner snap, grid snap and axis lock in that order. A second finger
 * switches to pinch zoom and cancels the single-pointer drag.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>
/// Interactive polygon editor. Left-drag a point to move it; a press elsewhere acts on the current
/// mode. Mouse wheel and pinch zoom; middle- or right-drag pans. Carries no editing logic of its
/// own — every gesture routes into <see cref="ColliderEditor"/> (add or move a polygon point, set
/// the centre of mass, add a box).
/// View pan/zoom/drag state is instance-local and unshared.
/// </summary>
public partial class ColliderCanvas : Control
{
	/// <summary>
	/// Indexed by polygon number modulo four, so the fifth polygon reuses the first colour.
	/// </summary>
	static readonly Color[] PolyColors =
	{
		AppTheme.AccentBright,
		AppTheme.Success,
		AppTheme.Warning,
		AppTheme.DangerBright
	};

	private readonly ColliderEditor _editor;

	// Active drag, if any.
	int _dragPoly = -1, _dragVert = -1, _dragPendingVert = -1;
	bool _draggingCom;
	/// <summary>
	/// Position of the grabbed point at press time, which AxisLock locks against; null turns axis
	/// lock off.
	/// </summary>
	Vec2D? _dragStart;
	// Offset from the cursor to the grabbed point, in screen px. Keeps the point under the pointer
	// where it was grabbed instead of snapping it onto the press position. Zero for a press that
	// doesn't grab a point.
	Vector2 _pointGrabOffset = Vector2.Zero;
	/// <summary>
	/// While true, a rubber-band box is open between the two local-metre corners below;
	/// FinishLeftDrag commits it.
	/// </summary>
	bool _boxing;
	Vec2D _boxStartLocal, _boxCurrentLocal;
	/// <summary>
	/// Measured in screen pixels, so the snap reach in metres shrinks as zoom grows.
	/// </summary>
	const float CornerSnapPx = 16f;

	/// <summary>Vertex picking radius; depends on whether a touch is active.</summary>
	float VertexGrabPx => EditorHandleTargets.Radius(_activeTouch >= 0);

	/// <summary>Free snap increment in metres (Qt <c>_snap_step</c>). Points and boxes drag along this
	/// grid unless it is zero.</summary>
	public double SnapStepMetres { get; set; }

	/// <summary>
	/// Multiplies the fit scale; ZoomBy keeps it between MinZoom and MaxZoom and ResetView restores
	/// 1.
	/// </summary>
	float _zoom = 1f;
	/// <summary>
	/// Fallback scale used when the fit works out non-positive, such as a zero-size control before
	/// layout.
	/// </summary>
	const float MinPxPerMetre = 8f;
	const float MinZoom = 0.25f, MaxZoom = 8f;
	/// <summary>
	/// An empty readout draws nothing; _readoutAt is the screen position it hangs from.
	/// </summary>
	string _readout = "";
	Vector2 _readoutAt;
	Vec2D _hoverLocal;
	bool _hasHover;
	/// <summary>
	/// Written by SnapToPartCorners on each LocalForEdit call and drawn as the snap hint.
	/// </summary>
	Vec2D _snapLocal;
	bool _hasSnap;
	// Multi-touch (Qt touchEvent): two fingers pinch-zoom; otherwise one finger edits and mouse wheel zooms.
	readonly Dictionary<int, Vector2> _touches = new();
	/// <summary>
	/// Index of the finger doing single-pointer editing, or -1 if none.
	/// </summary>
	int _activeTouch = -1;
	bool _pinching;
	/// <summary>
	/// Finger distance at the last pinch update, floored at 1 px so the zoom ratio stays finite.
	/// </summary>
	float _pinchDistance;
	Vector2 _pinchCentroid;
	Vector2 _pan = Vector2.Zero;
	bool _panning;
	Vector2 _panLastScreen;

	// Mouse button held for the current pan/edit drag (Qt grabs the pointer). Handled inputs arrive as
	// events, but a button released outside the canvas never does — polled in _Process until let go.
	MouseButton _dragButton = MouseButton.None;
	/// <summary>
	/// Cached tooltip box, rebuilt in DrawReadout when UI scale or light mode changes.
	/// </summary>
	UiStyleBox _readoutBox;
	float _readoutBoxScale;
	bool _readoutBoxLight;

	public ColliderCanvas(ColliderEditor editor)
	{
		_editor = editor;
		SizeFlagsHorizontal = SizeFlags.ExpandFill;
		SizeFlagsVertical = SizeFlags.ExpandFill;
		MouseFilter = MouseFilterEnum.Stop;
		ClipContents = true;
	}

	/// <summary>
	/// Scales so the merged art fits in the canvas with its extent times 2.2. Example: a 400x300
	/// canvas and a 2 m by 1 m extent give min(400/4.4, 300/2.2) ≈ 90.9 px per metre, then times
	/// _zoom. Extents are floored at 0.01 m to avoid dividing by zero.
	/// </summary>
	float PxPerMetre()
	{
		var size = Size;
		var (artW, artH) = MergedArtExtent();
		var halfW = Math.Max(artW, 0.01);
		var halfH = Math.Max(artH, 0.01);
		var fit = Math.Min(size.X / (halfW * 2.2), size.Y / (halfH * 2.2));
		if (fit <= 0)
			fit = MinPxPerMetre;
		return (float)fit * _zoom;
	}

	/// <summary>Merged art extent in local metres for zoom framing (Qt ramp-merge pass).</summary>
	(double Width, double Height) MergedArtExtent()
	{
		PartDef def = _editor.Def;
		var width = def.Width;
		var height = def.Height;
		var deploy = def.Deploy;
		// With no deploy pieces, the plain part size is the extent.
		if (deploy == null || deploy.Pieces.Count == 0)
			return (width, height);

		var halfW = width * 0.5;
		var halfH = height * 0.5;
		var resolved = DeployableGeometry.Resolve(deploy, 0.0);
		foreach (DeployableGeometry.ResolvedPiece piece in resolved)
		{
			var corners = new[] { piece.TopLeft, piece.TopRight, piece.BottomRight, piece.BottomLeft };
			foreach (Vec2D corner in corners)
			{
				// Uses the largest absolute corner coordinate, so the extent is symmetric about
				// the origin: a piece reaching x = -3 on a 2 m wide part gives a width of 6 m.
				halfW = Math.Max(halfW, Math.Abs(corner.X));
				halfH = Math.Max(halfH, Math.Abs(corner.Y));
			}
		}

		return (halfW * 2.0, halfH * 2.0);
	}

	/// <summary>
	/// True during a pan, a point or COM drag, a pending-point drag, or a box drag.
	/// </summary>
	bool Dragging => _panning || _dragPoly >= 0 || _dragPendingVert >= 0 || _draggingCom || _boxing;

	public override void _Process(double delta)
	{
		if (!Dragging)
			return;
		// Touch presses store MouseButton.None, so touch drags skip this polling and are driven by
		// screen-drag events.
		if (_dragButton == MouseButton.None)
			return;
		if (_dragButton != MouseButton.None && !Input.IsMouseButtonPressed(_dragButton))
		{
			FinishLeftDrag();
			return;
		}

		// Feeds the current mouse position in each frame, so a drag keeps following the pointer
		// even outside the canvas.
		HandleMotion(GetLocalMousePosition());
	}

	public void ResetView()
	{
		_zoom = 1f;
		_pan = Vector2.Zero;
		QueueRedraw();
	}

	/// <summary>
	/// Screen position of the local origin.
	/// </summary>
	Vector2 Centre => Size * 0.5f + _pan;

	Vector2 ToScreen(Vec2D local)
	{
		var s = PxPerMetre();
		// Y is negated because screen Y grows downward while local Y grows upward.
		return Centre + new Vector2((float)local.X * s, -(float)local.Y * s);
	}

	Vec2D ToLocal(Vector2 screen)
	{
		var s = PxPerMetre();
		var v = screen - Centre;
		return new Vec2D(v.X / s, -v.Y / s);
	}

	public override void _Draw()
	{
		// Drawn back to front: grid, part sprite, colliders, COM marker, and the readout last so
		// it sits on top.
		var pxPerMetre = PxPerMetre();
		DrawGrid(pxPerMetre);
		DrawPartSprite();
		DrawColliders();
		DrawCom();
		DrawReadout();
	}

	void DrawReadout()
	{
		if (_readout.Length == 0)
			return;
		// Tooltip-styled box with the X/Y position in metres.
		if (_readoutBox is null || _readoutBoxScale != AppTheme.UiScale || _readoutBoxLight != AppTheme.IsLightMode)
		{
			_readoutBox = AppTheme.Tooltip.Box();
			_readoutBoxScale = AppTheme.UiScale;
			_readoutBoxLight = AppTheme.IsLightMode;
		}

		var font = AppTheme.HudFont;
		var fontSize = AppTheme.Tooltip.FontSize();
		var measured = font.GetStringSize(_readout, fontSize: fontSize);
		var boxPad = new Vector2(_readoutBox.ContentMarginLeft, _readoutBox.ContentMarginTop);
		var boxSize = new Vector2(Mathf.Ceil(measured.X), Mathf.Ceil(AppTheme.LayoutFont(font).GetHeight(fontSize)))
					+ boxPad * 2;
		// Places the box 14 scaled pixels up and right of the pointer, then clamps it inside the
		// canvas horizontally and below the top margin.
		var at = _readoutAt + new Vector2(AppTheme.S(14f), -AppTheme.S(14f) - boxSize.Y);
		var canvasMargin = AppTheme.S(8f);
		at.X = Mathf.Max(canvasMargin, Mathf.Min(at.X, Size.X - boxSize.X - canvasMargin));
		at.Y = Mathf.Max(at.Y, canvasMargin);
		at = at.Round();

		DrawStyleBox(_readoutBox, new Rect2(at, boxSize));
		DrawString(font, at + new Vector2(boxPad.X, boxPad.Y + AppTheme.LayoutFont(font).GetAscent(fontSize)), _readout, fontSize: fontSize,
			modulate: AppTheme.Tooltip.Ink);
	}

	void DrawGrid(float pxPerMetre)
	{
		var lineColor = AppTheme.WithA(AppTheme.TextPrimary, 0.06f);
		var axisColor = AppTheme.WithA(AppTheme.Accent, 0.25f);
		var size = Size;
		// LineSpacing returns a spacing in metres for the snap step and scale, converted here to
		// pixels.
		var step = pxPerMetre * (float)PartEditSnap.LineSpacing(SnapStepMetres, pxPerMetre);

		var centre = Centre;
		// Lines step outward from Centre in both directions so they stay aligned with the axes
		// under any pan.
		for (var x = centre.X; x < size.X; x += step)
			DrawLine(new Vector2(x, 0f), new Vector2(x, size.Y), lineColor);
		for (var x = centre.X; x > 0f; x -= step)
			DrawLine(new Vector2(x, 0f), new Vector2(x, size.Y), lineColor);
		for (var y = centre.Y; y < size.Y; y += step)
			DrawLine(new Vector2(0f, y), new Vector2(size.X, y), lineColor);
		for (var y = centre.Y; y > 0f; y -= step)
			DrawLine(new Vector2(0f, y), new Vector2(size.X, y), lineColor);
		DrawLine(new Vector2(centre.X, 0f), new Vector2(centre.X, size.Y), axisColor, width: 1.5f);
		DrawLine(new Vector2(0f, centre.Y), new Vector2(size.X, centre.Y), axisColor, width: 1.5f);
	}

	void DrawPartSprite()
	{
		var s = PxPerMetre();
		// Sized from the part's own width and height, not the merged art extent, centred on the
		// origin.
		var half = new Vector2((float)_editor.Def.Width * s * 0.5f, (float)_editor.Def.Height * s * 0.5f);
		var rect = new Rect2(Centre - half, half * 2);
		PartVisualRenderer.Draw(this, rect, _editor.Def, PartRenderState.Editor);
		DrawRect(rect, AppTheme.WithA(AppTheme.TextPrimary, 0.18f), filled: false, width: 1f);
	}

	void DrawColliders()
	{
		for (var i = 0; i < _editor.Polygons.Count; i++)
			DrawPolygonOutline(_editor.Polygons[i], PolyColors[i % PolyColors.Length], closed: true);

		var pending = _editor.Pending;
		if (pending is not null && pending.Count > 0)
		{
			DrawPolygonOutline(pending, AppTheme.WithA(AppTheme.TextPrimary, 0.9f), closed: false);
			// The hover segment from the last pending point to the cursor appears only while
			// adding a polygon.
			if (_editor.CurrentMode == ColliderEditor.Mode.AddPolygon && _hasHover)
			{
				var last = ToScreen(pending[^1]);
				var hover = ToScreen(_hoverLocal);
				DrawLine(last, hover, AppTheme.WithA(AppTheme.TextPrimary, 0.42f), width: 1.5f, antialiased: true);
			}
		}

		DrawBoxPreview();
		DrawSnapHint();
	}

	/// <summary>Rubber-band preview while an Add-box drag is in progress.</summary>
	void DrawBoxPreview()
	{
		if (!_boxing)
			return;
		var a = ToScreen(_boxStartLocal);
		var b = ToScreen(_boxCurrentLocal);
		var tl = new Vector2(Mathf.Min(a.X, b.X), Mathf.Min(a.Y, b.Y));
		var br = new Vector2(Mathf.Max(a.X, b.X), Mathf.Max(a.Y, b.Y));
		var rect = new Rect2(tl, br - tl);
		var accent = AppTheme.AccentBright;
		DrawRect(rect, AppTheme.WithA(accent, 0.16f));
		DrawRect(rect, accent, filled: false, width: 2f);
		DrawCircle(rect.Position, 4f, accent);
		DrawCircle(rect.Position + new Vector2(rect.Size.X, 0f), 4f, accent);
		DrawCircle(rect.Position + rect.Size, 4f, accent);
		DrawCircle(rect.Position + new Vector2(0f, rect.Size.Y), 4f, accent);
	}

	/// <summary>Highlight near the part’s corners while snapping a point onto one (Qt <c>_snap_hint</c>).</summary>
	void DrawSnapHint()
	{
		if (!_hasSnap)
			return;
		var sp = ToScreen(_snapLocal);
		var color = AppTheme.WarningBright;
		DrawLine(sp + new Vector2(-7f, 0f), sp + new Vector2(7f, 0f), color, width: 1.5f);
		DrawLine(sp + new Vector2(0f, -7f), sp + new Vector2(0f, 7f), color, width: 1.5f);
		DrawArc(sp, 8f, 0f, Mathf.Tau, 18, color, width: 1.5f, antialiased: true);
	}

	void DrawPolygonOutline(IReadOnlyList<Vec2D> poly, Color color, bool closed)
	{
		if (poly.Count == 0)
			return;
		var fill = AppTheme.WithA(color, 0.14f);
		// Fewer than three points cannot form an area, so only lines and dots are drawn.
		if (poly.Count >= 3)
		{
			var pts = new Vector2[poly.Count];
			for (var i = 0; i < poly.Count; i++)
				pts[i] = ToScreen(poly[i]);
			DrawColoredPolygon(pts, fill);
		}

		// A closed outline adds the segment from the last point back to the first; the open
		// pending outline omits it.
		var segs = closed ? poly.Count : poly.Count - 1;
		for (var i = 0; i < segs; i++)
		{
			var a = ToScreen(poly[i]);
			var b = ToScreen(poly[(i + 1) % poly.Count]);
			DrawLine(a, b, color, width: 2.0f, antialiased: true);
		}

		foreach (var p in poly)
		{
			DrawCircle(ToScreen(p), 5.0f, color);
			DrawCircle(ToScreen(p), 2.5f, AppTheme.Canvas);
		}
	}

	void DrawCom()
	{
		// With no COM set, the marker sits at the origin in a dimmed colour.
		var com = _editor.Com ?? Vec2D.Zero;
		var s = ToScreen(com);
		var color = _editor.Com is null ? AppTheme.WithA(AppTheme.TextPrimary, 0.35f) : AppTheme.Warning;
		DrawArc(s, 9f, 0f, Mathf.Tau, 24, color, width: 2f, antialiased: true);
		DrawLine(s + new Vector2(-9f, 0f), s + new Vector2(9f, 0f), color, width: 1.5f);
		DrawLine(s + new Vector2(0f, -9f), s + new Vector2(0f, 9f), color, width: 1.5f);
	}

	public override void _GuiInput(InputEvent @event)
	{
		switch (@event)
		{
			case InputEventMouseButton mb:
				HandleButton(mb);
				break;
			case InputEventMouseMotion mm:
				HandleHover(mm.Position);
				break;
			case InputEventScreenTouch touch:
				HandleTouch(touch);
				break;
			case InputEventScreenDrag drag:
				HandleTouchDrag(drag);
				break;
			case InputEventMagnifyGesture magnify:
				if (magnify.Factor > 0)
				{
					ZoomBy((float)magnify.Factor, GetLocalMousePosition());
					AcceptEvent();
				}
				break;
		}
	}

	/// <summary>
	/// Keeps the local point under the anchor fixed: it records that point, changes zoom, then pans
	/// by however far the point drifted on screen.
	/// </summary>
	void ZoomBy(float factor, Vector2? anchor = null)
	{
		var point = anchor ?? Size * 0.5f;
		var oldLocal = ToLocal(point);
		_zoom = Mathf.Clamp(_zoom * factor, MinZoom, MaxZoom);
		var newScreen = ToScreen(oldLocal);
		_pan += point - newScreen;
		QueueRedraw();
	}

	void HandleButton(InputEventMouseButton mb)
	{
		// Each wheel notch zooms by 10% around the cursor.
		if (mb.Pressed && mb.ButtonIndex == MouseButton.WheelUp)
		{
			ZoomBy(1.1f, mb.Position);
			AcceptEvent();
			return;
		}

		if (mb.Pressed && mb.ButtonIndex == MouseButton.WheelDown)
		{
			ZoomBy(1f / 1.1f, mb.Position);
			AcceptEvent();
			return;
		}

		// Middle and right buttons pan; releasing either runs FinishLeftDrag, which also clears
		// any other drag state.
		if (mb.ButtonIndex is MouseButton.Middle or MouseButton.Right)
		{
			if (mb.Pressed)
			{
				_panning = true;
				_panLastScreen = mb.Position;
				_dragButton = mb.ButtonIndex;
			}
			else if (_panning)
			{
				FinishLeftDrag();
			}

			AcceptEvent();
			return;
		}

		// Other buttons are neither handled nor accepted.
		if (mb.ButtonIndex != MouseButton.Left)
			return;

		if (mb.Pressed)
			BeginPrimaryPress(mb.Position, MouseButton.Left);
		else
			FinishLeftDrag();

		AcceptEvent();
	}

	void HandleTouch(InputEventScreenTouch touch)
	{
		if (touch.Pressed)
		{
			_touches[touch.Index] = touch.Position;
			// A second finger drops the single-finger edit without committing a box and starts a
			// pinch.
			if (_touches.Count >= 2)
			{
				CancelActivePointerDrag();
				BeginPinch();
				AcceptEvent();
				return;
			}

			_activeTouch = touch.Index;
			BeginPrimaryPress(touch.Position, MouseButton.None);
		}
		else
		{
			_touches.Remove(touch.Index);
			// Lifting a finger during a pinch rebases on the remaining two, or ends the pinch if
			// fewer than two remain.
			if (_pinching)
			{
				if (_touches.Count >= 2)
					BeginPinch();
				else
					_pinching = false;
			}

			if (touch.Index == _activeTouch)
			{
				FinishLeftDrag();
				_activeTouch = -1;
			}
		}

		AcceptEvent();
	}

	void HandleTouchDrag(InputEventScreenDrag drag)
	{
		// Drags from fingers never registered by a press are ignored.
		if (!_touches.ContainsKey(drag.Index))
			return;
		_touches[drag.Index] = drag.Position;
		if (_touches.Count >= 2)
		{
			UpdatePinch();
			AcceptEvent();
			return;
		}

		if (drag.Index == _activeTouch)
		{
			HandleMotion(drag.Position);
			AcceptEvent();
		}
	}

	void BeginPrimaryPress(Vector2 pos, MouseButton dragButton)
	{
		_dragButton = dragButton;
		_hasHover = true;
		_hoverLocal = LocalForEdit(pos);

		// A press that grabs an existing point keeps that point under the cursor; a drag then moves
		// it by the cursor's delta rather than snapping it onto the press position.
		_pointGrabOffset = Vector2.Zero;
		if (TryGrabPoint(pos))
		{
			// Pressing the first pending point once it has three or more points closes the polygon
			// instead of starting a drag.
			if (_dragPendingVert == 0
			    && _editor.CurrentMode == ColliderEditor.Mode.AddPolygon
			    && _editor.Pending is { Count: >= 3 })
			{
				_dragPendingVert = -1;
				_editor.FinishPendingPolygon();
				return;
			}

			// The undo step opens before the drag so the whole move undoes as one step.
			_editor.BeginUndoStep();
			// Reads the grabbed point's actual position, not the snapped cursor, so axis lock and
			// the grab offset measure from the point itself.
			_dragStart = _dragPoly >= 0 ? _editor.Polygons[_dragPoly][_dragVert]
				: (_dragPendingVert >= 0 ? _editor.Pending![_dragPendingVert] : (_editor.Com ?? Vec2D.Zero));
			_pointGrabOffset = ToScreen(_dragStart.Value) - pos;
			ShowReadout(_dragStart.Value, pos);
			return;
		}

		// Not on a point: the press acts on the mode, and any mode other than AddBox or SetCom
		// adds a polygon point.
		var local = LocalForEdit(pos);
		switch (_editor.CurrentMode)
		{
			case ColliderEditor.Mode.AddBox:
				_boxStartLocal = local;
				_boxCurrentLocal = local;
				_boxing = true;
				ShowReadout(local, pos);
				QueueRedraw();
				break;
			case ColliderEditor.Mode.SetCom:
				// The COM jumps to the press position and then follows the drag.
				_editor.BeginUndoStep();
				_editor.SetCom(local);
				_draggingCom = true;
				_dragStart = local;
				ShowReadout(local, pos);
				break;
			default:
				_editor.AddPolygonPoint(local);
				ShowReadout(local, pos);
				break;
		}
	}

	void FinishLeftDrag()
	{
		if (_boxing)
		{
			// Commits the corners as they stand; a release without motion passes two equal corners
			// to AddBox.
			_editor.AddBox(_boxStartLocal, _boxCurrentLocal);
			_boxing = false;
		}

		_dragPoly = -1; _dragVert = -1; _dragPendingVert = -1; _draggingCom = false; _panning = false;
		_dragStart = null;
		_dragButton = MouseButton.None;
		_readout = "";
		QueueRedraw();
	}

	void HandleMotion(Vector2 screen)
	{
		if (_panning)
		{
			_pan += screen - _panLastScreen;
			_panLastScreen = screen;
			QueueRedraw();
			return;
		}

		// Adding the grab offset makes the grabbed point follow the cursor from where it was
		// picked up.
		var local = LocalForEdit(screen + _pointGrabOffset);
		if (_dragPoly >= 0)
		{
			_editor.MoveVertex(_dragPoly, _dragVert, local);
			ShowReadout(local, screen);
		}
		else if (_dragPendingVert >= 0)
		{
			_editor.MovePendingVertex(_dragPendingVert, local);
			ShowReadout(local, screen);
		}
		else if (_draggingCom)
		{
			_editor.SetCom(local);
			ShowReadout(local, screen);
		}
		else if (_boxing)
		{
			_boxCurrentLocal = local;
			ShowReadout(local, screen);
			QueueRedraw();
		}
	}

	/// <summary>Lock a dragged point to the horizontal axis while Shift is held, or to the vertical
	/// axis while Ctrl/Meta is held.</summary>
	Vec2D AxisLock(Vec2D p)
	{
		// Box drags and hover have no _dragStart, so they are never locked.
		if (_dragStart is not { } start)
			return p;
		// Shift is checked first, so it wins when both modifiers are held.
		if (Input.IsKeyPressed(Key.Shift))
			return new Vec2D(p.X, start.Y); // horizontal movement only
		if (Input.IsKeyPressed(Key.Ctrl) || Input.IsKeyPressed(Key.Meta))
			return new Vec2D(start.X, p.Y); // vertical movement only
		return p;
	}

	/// <summary>Real-time edit grid (Qt <c>_local_for_edit</c>): part-corner snap first, else free snap.</summary>
	Vec2D LocalForEdit(Vector2 screen)
	{
		// Axis lock runs last, so it can pull a point off a snapped corner or grid line.
		Vec2D local = SnapToPartCorners(ToLocal(screen), screen);
		if (!_hasSnap && SnapStepMetres > 0)
			local = new Vec2D(PartEditSnap.Snap(local.X, SnapStepMetres), PartEditSnap.Snap(local.Y, SnapStepMetres));
		return AxisLock(local);
	}

	/// <summary>Snaps to the nearest part corner within <see cref="CornerSnapPx"/> screen pixels,
	/// if there is one.</summary>
	Vec2D SnapToPartCorners(Vec2D local, Vector2 screen)
	{
		_hasSnap = false;
		var halfW = _editor.Def.Width * 0.5;
		var halfH = _editor.Def.Height * 0.5;
		var corners = new[]
		{
			new Vec2D(-halfW, -halfH), new Vec2D(halfW, -halfH),
			new Vec2D(halfW, halfH), new Vec2D(-halfW, halfH)
		};
		var best = double.MaxValue;
		var snapped = local;
		foreach (var corner in corners)
		{
			var d = ToScreen(corner).DistanceTo(screen);
			// Only corners strictly within CornerSnapPx qualify, and the nearest one wins.
			if (d < CornerSnapPx && d < best)
			{
				best = d;
				snapped = corner;
			}
		}

		if (best < double.MaxValue)
		{
			_hasSnap = true;
			_snapLocal = snapped;
			return snapped;
		}

		return local;
	}

	void ShowReadout(Vec2D local, Vector2 at)
	{
		// Shows three decimals, a millimetre.
		_readout = $"({local.X:0.000}, {local.Y:0.000}) m";
		_readoutAt = at;
		QueueRedraw();
	}

	bool TryGrabPoint(Vector2 pos)
	{
		// Clears all grab state first, so a miss leaves nothing grabbed.
		_dragPoly = -1; _dragVert = -1; _dragPendingVert = -1; _draggingCom = false;
		var grab = VertexGrabPx;

		// Nearest point wins across EVERY polygon and the pending one (Qt): on a filled array part the
		// second polygon's first vertex would otherwise shadow — and instantly close — the first.
		for (var i = 0; i < _editor.Polygons.Count; i++)
		{
			var poly = _editor.Polygons[i];
			for (var j = 0; j < poly.Count; j++)
			{
				var d = ToScreen(poly[j]).DistanceTo(pos);
				// The radius shrinks to each hit's distance, so the nearest point wins; with <=, a
				// later point at an equal distance takes over, and pending points win ties with
				// polygon points.
				if (d <= grab)
				{
					grab = d;
					_dragPoly = i;
					_dragVert = j;
				}
			}
		}

		if (_editor.Pending is { } pending)
		{
			for (var i = 0; i < pending.Count; i++)
			{
				var d = ToScreen(pending[i]).DistanceTo(pos);
				if (d <= grab)
				{
					grab = d;
					_dragPoly = -1;
					_dragVert = -1;
					_dragPendingVert = i;
				}
			}
		}

		// The COM must be strictly nearer than the best point; an unset COM is still grabbable at
		// the origin.
		if (ToScreen(_editor.Com ?? Vec2D.Zero).DistanceTo(pos) < grab)
		{
			_dragPoly = -1; _dragVert = -1; _dragPendingVert = -1;
			_draggingCom = true;
		}

		return _dragPoly >= 0 || _dragPendingVert >= 0 || _draggingCom;
	}

	bool NearCom(Vector2 pos)
	{
		return ToScreen(_editor.Com ?? Vec2D.Zero).DistanceTo(pos) < VertexGrabPx;
	}

	void HandleHover(Vector2 pos)
	{
		// Hover is frozen during drags so the cursor shape and preview don't change mid-drag.
		if (Dragging)
			return;
		// Hover tracks the cursor for the rubber-band preview and the snap hint.
		_hoverLocal = LocalForEdit(pos);
		_hasHover = true;
		MouseDefaultCursorShape = TryHoverVertex(pos) || NearCom(pos) ? CursorShape.Drag : CursorShape.Cross;
		QueueRedraw();
	}

	/// <summary>
	/// Any polygon or pending point within the radius counts; the first match returns.
	/// </summary>
	bool TryHoverVertex(Vector2 pos)
	{
		for (var i = 0; i < _editor.Polygons.Count; i++)
		{
			var poly = _editor.Polygons[i];
			for (var j = 0; j < poly.Count; j++)
				if (ToScreen(poly[j]).DistanceTo(pos) < VertexGrabPx)
					return true;
		}

		if (_editor.Pending is not null)
		{
			foreach (var p in _editor.Pending)
				if (ToScreen(p).DistanceTo(pos) < VertexGrabPx)
					return true;
		}

		return false;
	}

	void CancelActivePointerDrag()
	{
		_dragPoly = -1; _dragVert = -1; _dragPendingVert = -1; _draggingCom = false;
		// Unlike FinishLeftDrag, an open box is dropped without calling AddBox.
		_boxing = false; _panning = false;
		_dragStart = null;
		_dragButton = MouseButton.None;
		_readout = "";
		QueueRedraw();
	}

	void BeginPinch()
	{
		if (_touches.Count < 2)
			return;
		// Stores the starting distance and midpoint that UpdatePinch measures against.
		var (p, q) = FirstTwoTouches();
		_pinching = true;
		_pinchDistance = Mathf.Max(1f, p.DistanceTo(q));
		_pinchCentroid = (p + q) * 0.5f;
	}

	void UpdatePinch()
	{
		if (_touches.Count < 2)
			return;
		var (p, q) = FirstTwoTouches();
		var distance = Mathf.Max(1f, p.DistanceTo(q));
		var centroid = (p + q) * 0.5f;
		if (_pinching)
		{
			// Pans by how far the finger midpoint moved, then zooms around the new midpoint by the
			// distance ratio; fingers spreading from 100 to 150 px zoom by 1.5, within the clamp.
			_pan += centroid - _pinchCentroid;
			ZoomBy(distance / _pinchDistance, centroid);
		}

		_pinchDistance = distance;
		_pinchCentroid = centroid;
		_pinching = true;
		QueueRedraw();
	}

	(Vector2 P, Vector2 Q) FirstTwoTouches()
	{
		// Takes the first two values the dictionary enumerates; callers first check that there are
		// at least two.
		using var it = _touches.Values.GetEnumerator();
		it.MoveNext();
		var p = it.Current;
		it.MoveNext();
		return (p, it.Current);
	}
}
