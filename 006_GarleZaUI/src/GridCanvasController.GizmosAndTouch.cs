using System;
using System.Collections.Generic;
using System.Text;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using Decal = GarleZa.Core.Rocket.Decal.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using Godot;
using GarleZa.UI;

namespace GarleZa.UI
{
    internal sealed partial class GridCanvasController
    {
			private RectGizmoHandle HitTestDecalGizmo(Vector2 screenPos, bool touch = false)
			{
				Decal d;
				if (Builder.DecalGroupScaleHandlesActive || (d = Builder.SelectedDecal()) == null) return RectGizmoHandle.None;
				TryDecalTransformGizmo(d, out var localRect, out var basis);
				if (Builder.DecalDistortMode)
				{
					int mc = HitTestDecalDistortCorner(d, basis, screenPos, touch);
					var rotateCenter = TransformRectGizmo.RotationHandlePosition(localRect, basis, DecalRotationOffsetPx);
					float rotateD2 = rotateCenter.DistanceSquaredTo(screenPos);
					// Rotate wins only inside the grab radius. When a corner was also hit, the
					// rotate knob must be nearer than that corner, so overlapping targets go to
					// the closer one.
					if (rotateD2 <= HandleGrabPx(touch) * HandleGrabPx(touch)
						&& (mc < 0 || rotateD2 < DecalWarpedScreenCorners(d, basis)[mc].DistanceSquaredTo(screenPos)))
						return RectGizmoHandle.Rotate;
					// Any corner hit reports TopLeft; the result carries no corner index.
					return mc < 0 ? RectGizmoHandle.None : RectGizmoHandle.TopLeft;
				}
				// A warped decal shows/grabs its own quad rather than the kept rectangle's box.
				if (d.Warped)
					return TransformRectGizmo.HitTestQuad(DecalWarpedGizmoCorners(d, basis), screenPos, HandleGrabPx(touch),
						showRotationHandle: true, rotationOffsetPx: DecalRotationOffsetPx);
				return TransformRectGizmo.HitTest(localRect, basis, screenPos, HandleGrabPx(touch), showRotationHandle: true,
					rotationOffsetPx: DecalRotationOffsetPx, allowEdges: true);
			}

			// The decal's corners in screen order [NW, NE, SE, SW] WITHOUT the mirror remap, so the
			// distort editor always drives the same screen corner that's being grabbed - mirrored or not.
			private Vector2[] DecalWarpedLocalCorners(Decal d)
			{
				float ppc = BasePxPerCell * _zoom;
				float w = (float)(d.EffW * ppc), h = (float)(d.EffH * ppc);
				var corners = new[] {
					new Vector2(-w * 0.5f, -h * 0.5f), new Vector2(w * 0.5f, -h * 0.5f),
					new Vector2(w * 0.5f, h * 0.5f),   new Vector2(-w * 0.5f, h * 0.5f)
				};
				var o = d.CornerOffsets;
				// Offsets apply only as 8 values, an x,y pair per corner; any other count leaves
				// the plain rect. Y is negated because offsets are Y-up while screen Y is down. At
				// 40px per cell, the pair (0.5, 0.25) moves a corner 20px right and 10px up.
				if (o != null && o.Count == 8)
					for (int i = 0; i < 4; i++)
						corners[i] += new Vector2((float)(o[i * 2] * ppc), -(float)(o[i * 2 + 1] * ppc));

				// The mirror is applied after the offsets, so offsets stay in the unmirrored frame
				// that DecalCornerOffsetAt also uses.
				if (d.MirrorX)
					for (int i = 0; i < 4; i++)
						corners[i].X = -corners[i].X;
				// Only quarter turns are applied here; the free angle comes from the basis built
				// in TryDecalTransformGizmo.
				var rot = new Transform2D(d.Rotation * Mathf.Pi * 0.5f, Vector2.Zero);
				for (int i = 0; i < 4; i++)
					corners[i] = rot * corners[i];
				return corners;
			}

			private static (double X, double Y) DecalCornerOffsetAt(Decal d, int corner, double cellX, double cellY)
			{
				double anchorX = d.GridX + d.SubX + d.GridEffW * 0.5;
				double anchorY = d.GridY + d.SubY + d.GridEffH * 0.5;
				double dx = cellX - anchorX;
				double dy = anchorY - cellY;
				// This inverts the forward corner placement. It undoes the quarter turns and free
				// angle, then the mirror, then subtracts the nominal corner. dy points down the
				// screen because cell Y grows upward, so a positive stored Y offset means up. For
				// example, on an unrotated 2x1 decal, corner 2 has sx 1 and sy 0.5; a point 1.5
				// right of and 0.75 below the anchor gives (0.5, -0.25).
				double theta = -(d.Rotation * Math.PI * 0.5 + d.FreeAngleDeg * Math.PI / 180.0);
				double co = Math.Cos(theta), si = Math.Sin(theta);
				double rx = dx * co - dy * si;
				double ry = dx * si + dy * co;
				if (d.MirrorX) rx = -rx;
				double sx = (corner == 1 || corner == 2 ? 0.5 : -0.5) * d.EffW;
				double sy = (corner >= 2 ? 0.5 : -0.5) * d.EffH;
				// Rounding to 6 places drops trig noise, such as a 1e-16 residue on an offset that
				// should be zero.
				return (Math.Round(rx - sx, 6), Math.Round(sy - ry, 6));
			}

			// The per-corner-warped footprint in screen space, in the same [NW, NE, SE, SW] order.
			private Vector2[] DecalWarpedScreenCorners(Decal d, Transform2D basis)
			{
				var local = DecalWarpedLocalCorners(d);
				var corners = new Vector2[4];
				for (int i = 0; i < 4; i++)
					corners[i] = basis * local[i];
				return corners;
			}

			private Vector2[] DecalWarpedGizmoCorners(Decal d, Transform2D basis)
			{
				var screen = DecalWarpedScreenCorners(d, basis);
				// The double modulo keeps negative turn counts in 0..3, so Rotation -1 becomes 3.
				int visualTurns = ((d.Rotation % 4) + 4) % 4;
				var gizmo = new Vector2[4];
				for (int i = 0; i < 4; i++)
				{
					// The mirror swaps left and right handles through i ^ 1 (0<->1, 2<->3), then
					// quarter turns shift the slot. With MirrorX and Rotation 1, screen corner 0
					// becomes handle 1 and lands in slot 2.
					int handle = d.MirrorX ? i ^ 1 : i;
					gizmo[(handle + visualTurns) % 4] = screen[i];
				}
				return gizmo;
			}

			/// <summary>After a decal's completed size/rotation/corner change, recapture the selected
			/// decals' targets with the frozen effort, then drop it.</summary>
			private void FinishDecalGeometryGesture()
			{
				// A distort-only gesture (offsets only, rect resize skipped as a no-op) still
				// changes geometry, so it recaptures too - not just when resizing/rotating.
				if (_moveUndoPushed)
					Builder.RecaptureSelectedDecalTargets(_decalGestureAutoTargets ?? NoDecalAutoTargets);
				// The targets are cleared only after the recapture has used them.
				_decalGestureAutoTargets = null;
				_moveUndoPushed = false;
			}

			/// <summary>Hit a draggable corner of the selected decal's warped footprint (distort mode).</summary>
			private int HitTestDecalDistortCorner(Decal d, Transform2D basis, Vector2 screenPos, bool touch = false)
			{
				var screen = DecalWarpedScreenCorners(d, basis);
				return TransformRectGizmo.HitTestWarpedCorner(screen, screenPos, HandleGrabPx(touch));
			}

			// A decal corner handle as its index (NW0/NE1/SE2/SW3); -1 for edge/rotate handles.
			private static int GizmoCornerIndexFor(RectGizmoHandle handle)
			{
				switch (handle)
				{
					case RectGizmoHandle.TopLeft: return 0;
					case RectGizmoHandle.TopRight: return 1;
					case RectGizmoHandle.BottomRight: return 2;
					case RectGizmoHandle.BottomLeft: return 3;
					default: return -1;
				}
			}

			/// <summary>Kept rectangle + basis for a decal's editor gizmo. The rect is centred on the
			/// decal's drawn rect and the basis carries its free angle, so grab handles, outline and
			/// hit testing agree with the drawn result.</summary>
			private void TryDecalTransformGizmo(Decal decal, out Rect2 localRect, out Transform2D basis)
			{
				var drawRect = DecalRectFor(decal);
				localRect = new Rect2(-drawRect.Size * 0.5f, drawRect.Size);
				basis = new Transform2D((float)(decal.FreeAngleDeg * Math.PI / 180.0),
					drawRect.Position + drawRect.Size * 0.5f);
			}

		private Decal HitTestDecalAtScreen(Vector2 screenPos, bool touch)
		{
			var decals = Builder.Blueprint.Decals;
			GridPart hitPart = null;
			bool partKnown = false;
			// Scanning from the end tests later decals first.
			for (int i = decals.Count - 1; i >= 0; i--)
			{
				if (Builder.IsSectionDecal(decals[i])) continue;
				if (!DecalContainsScreenPoint(decals[i], screenPos)) continue;
				// The part pick runs once, and only after some decal actually contains the point.
				if (!partKnown)
				{
					// Square view projects any decal onto its footprint, reaching parts that
					// face away and can sit in front. Defer to an exposed part where one
					// outranks the decals (engines, cylindrical sections).
					hitPart = PickPartAtScreen(screenPos, false, false, true, false);
					// Outside the Decals tab, any part under the point blocks decal picking
					// entirely.
					if (hitPart != null && !Builder.IsDecalsTabActive) return null;
					// Parts that pick last never hide a decal.
					if (hitPart != null && PartRenderOrder.PicksLast(PartCatalog.Resolve(hitPart), hitPart))
						hitPart = null;
					partKnown = true;
				}
				// A part covering this decal hides it at this point; the scan moves on to the
				// decals below.
				if (hitPart != null && PartCoversDecal(hitPart, decals[i])) continue;
				if (DecalShowsAtScreen(decals[i], screenPos, touch)) return decals[i];
			}
			return null;
		}

		/// <summary>Dev only: grid readout of how a decal resolves at a screen position - one
		/// cell per pick sample, D = the decal itself, d = another decal, P = a part, . = empty.
		/// The first line gives the decal, its screen span and whether the Decals tab is active.
		/// Uses HitTestDecalAtScreen, including the Decals-tab gate.</summary>
		public string DevDecalPickMap(int index, int cols, int rows, bool touch)
		{
			var decals = Builder.Blueprint.Decals;
			if (index < 0 || index >= decals.Count) return "no decal";
			var d = decals[index];
			TryDecalTransformGizmo(d, out var localRect, out var basis);
			// Grow pads every side by 8% of the width, so the map also samples just outside the
			// decal. Samples sit at cell centres; with 10 columns the first falls at 5% of the
			// padded width.
			var expanded = localRect.Grow(localRect.Size.X * 0.08f);
			var sb = new StringBuilder();
			var a = basis * expanded.Position;
			var c = basis * (expanded.Position + expanded.Size);
			sb.Append($"decal {d.InstanceId} {d.AssetId} screen {a} to {c} tab={Builder.IsDecalsTabActive}\n");
			for (int row = 0; row < rows; row++)
			{
				for (int col = 0; col < cols; col++)
				{
					var local = expanded.Position + new Vector2(
						expanded.Size.X * (col + 0.5f) / cols,
						expanded.Size.Y * (row + 0.5f) / rows);
					var screen = basis * local;
					var hit = HitTestDecalAtScreen(screen, touch);
					sb.Append(hit == null
						? (PickPartAtScreen(screen, false, false, true, false) != null ? 'P' : '.')
						: (hit.InstanceId == d.InstanceId ? 'D' : 'd'));
				}
				sb.Append('\n');
			}
			return sb.ToString();
		}

		private bool DecalShowsAtScreen(Decal decal, Vector2 screenPos, bool touch)
		{
			var blueprint = Builder.Blueprint;
			float px = BasePxPerCell * _zoom / IssueFrameMarginFraction;
			// Touch samples a wider area than the 3px mouse radius; dividing by px at the call
			// converts it to part-local units.
			float samplePx = touch ? AppTheme.S(MaxZoom) * 0.5f : 3f;
			// The decal's projections onto parts come from the shared painter order, so
			// what a press picks matches what is drawn.
			RefreshDecalProjection(blueprint);
			IReadOnlyDictionary<string, TankTaper> cargoTaper = null;
			IReadOnlyDictionary<string, TankTaper> fairingTaper = null;
			bool anyOnPart = false;
			bool partHidden = false;
			foreach (var entry in _decalPaintOrder)
			{
				var d = entry.Decal;
				if (d == null || d.SourceDecalInstanceId != decal.InstanceId) continue;
				var part = entry.Part;
				if (PartHidden(part)) { partHidden = true; continue; }
				var def = PartCatalog.Resolve(part);
				if (def == null || def.AllowsPartOverlap) continue;
				// A decal projected onto an open cargo bay counts as shown anywhere inside it.
				if (part.FairingIsCargoBay && OpenBayOf(blueprint, part) != null)
					return true;
				anyOnPart = true;
				if (cargoTaper == null) cargoTaper = TankTaperResolver.Resolve(blueprint);
				if (fairingTaper == null) fairingTaper = FairingVisualTaperResolver.Resolve(blueprint);
				var (footW, footH) = FreeMetresOf(part, def);
				var partRect = PartDrawRect(part, def);
				var partBasis = BlueprintPartPainter.PartBasis(partRect.GetCenter(), part.Rotation, part.FreeAngleDeg, part.Mirrored, px);
				var frameXf = PartFrameXf(part);
				if (frameXf != Transform2D.Identity) partBasis = frameXf * partBasis;
				if (DecalPick.PartDecalShowsAt(_host, d, def,
					(float)(footW ?? def.Width), (float)(footH ?? def.Height),
					BlueprintPartPainter.TaperFor(part, def, cargoTaper, fairingTaper),
					part.CornerOffsetsMetres, partBasis.AffineInverse() * screenPos,
					samplePx / px, decal.Text != null))
					return true;
			}
			// A decal with no projection onto any part shows wherever its own rect does. A decal
			// whose only projections fall on hidden parts shows nowhere.
			return !anyOnPart && !partHidden;
 		}

		private bool DecalContainsScreenPoint(Decal decal, Vector2 screenPos)
		{
			TryDecalTransformGizmo(decal, out var localRect, out var basis);
			// A warped decal's true (and clickable) footprint is its per-corner quad, not the rect.
			if (decal.Warped)
				return TransformRectGizmo.QuadHasPoint(DecalWarpedGizmoCorners(decal, basis), screenPos);
			return localRect.HasPoint(basis.AffineInverse() * screenPos);
		}

		private static float HandleGrabPx(bool touch)
		{
			return EditorHandleTargets.Radius(touch);
		}

		/// <summary>The selected part's kept footprint (in metres, centred) and its screen basis, for its
		/// size gizmo/hit test and drag - or false when none exists.</summary>
		private bool TryPartSizeGizmo(out Rect2 localRect, out Transform2D basis)
		{
			localRect = default;
			basis = Transform2D.Identity;
			if (!Builder.PartSizeHandlesActive) return false;
			var part = TransformPart();
			if (part == null) return false;
			var def = PartCatalog.Resolve(part);
			if (def == null) return false;
			var drawRect = PartDrawRect(part, def);
			var visualCenter = drawRect.Position + drawRect.Size * 0.5f;
			var (footW, footH) = PartOrientation.EffectiveMetres(def, part);
			localRect = new Rect2((float)(-footW * 0.5), (float)(-footH * 0.5), (float)footW, (float)footH);
			float cellRotation = part.Rotation * Mathf.Pi * 0.5f + (float)(part.FreeAngleDeg * Math.PI / 180.0);
			float cos = (float)Math.Cos(cellRotation);
			float sin = (float)Math.Sin(cellRotation);
			float px = BasePxPerCell * _zoom / IssueFrameMarginFraction;
			float mirror = part.Mirrored ? -1f : 1f;
			// Only the X column carries the mirror, so a mirrored part flips across its local X.
			// px scales the metre footprint to pixels at the current zoom.
			basis = new Transform2D(new Vector2(cos * px * mirror, sin * px * mirror), new Vector2(-sin * px, cos * px), visualCenter);
			return true;
		}

		/// <summary>The selected part's size gizmo, excluding the rotate arc - but a distort-mode part
		/// grabs only its warped corners instead.</summary>
		private RectGizmoHandle HitTestPartSizeGizmo(Vector2 screenPos, bool touch = false)
		{
			if (!TryPartSizeGizmo(out var localRect, out var basis)) return RectGizmoHandle.None;
		if (Builder.PartDistortMode)
		{
			var distortPart = TransformPart();
			if (distortPart != null)
			{
				int mc = TransformRectGizmo.HitTestWarpedCorner(PartWarpedScreenCorners(distortPart, localRect, basis), screenPos, HandleGrabPx(touch));
				// Distort mode returns a corner handle; with no part, it falls through to the
				// plain size hit test.
				return mc < 0 ? RectGizmoHandle.None : CornerHandle(mc);
			}
		}
		return TransformRectGizmo.HitTest(localRect, basis, screenPos, HandleGrabPx(touch), showRotationHandle: false, rotationOffsetPx: 0f, allowEdges: true);
		}

		/// <summary>Hit test for the multi-part scale gizmo: the 8 handles around the bounds of the
		/// selected parts, in screen space. Stretch follows GroupStretchAvailable. None when the group
		/// handles aren't active.</summary>
		private RectGizmoHandle HitTestGroupScaleGizmo(Vector2 screenPos, bool touch = false)
		{
			if (!Builder.GroupScaleHandlesActive || !TryTurnGizmo(out var bounds, out _, out _))
				return RectGizmoHandle.None;
			return TransformRectGizmo.HitTest(bounds, Transform2D.Identity, screenPos, HandleGrabPx(touch),
				showRotationHandle: false, rotationOffsetPx: SizeArrowDesktopDiameter, allowEdges: Builder.GroupStretchAvailable);
		}

		private RectGizmoHandle HitTestDecalGroupScaleGizmo(Vector2 screenPos, bool touch = false)
		{
			if (!TryDecalGroupScaleGizmo(out var bounds)) return RectGizmoHandle.None;
			return TransformRectGizmo.HitTest(bounds, Transform2D.Identity, screenPos, HandleGrabPx(touch),
				showRotationHandle: false, rotationOffsetPx: SizeArrowDesktopDiameter, allowEdges: Builder.DecalGroupStretchAvailable);
		}

		private bool TryDecalGroupScaleGizmo(out Rect2 bounds)
		{
			bounds = default;
			if (SnapshotMode || !Builder.DecalGroupScaleHandlesActive || !Builder.TryDecalGroupBox(out var b)) return false;
			// Cell Y grows upward, so MaxY is the top edge on screen.
			var topLeft = CellPointToScreen(b.MinX, b.MaxY);
			var bottomRight = CellPointToScreen(b.MaxX, b.MinY);
			bounds = new Rect2(topLeft, bottomRight - topLeft);
			return true;
		}

		// X/Y axis direction for a group-scale handle; the side NOT pulled holds still.
		private static (int, int) GroupHandleSides(RectGizmoHandle handle)
		{
			switch (handle)
			{
				// +1 on Y is the top side because cell Y grows upward.
				case RectGizmoHandle.TopLeft: return (-1, +1);
				case RectGizmoHandle.Top: return (0, +1);
				case RectGizmoHandle.TopRight: return (+1, +1);
				case RectGizmoHandle.Right: return (+1, 0);
				case RectGizmoHandle.BottomRight: return (+1, -1);
				case RectGizmoHandle.Bottom: return (0, -1);
				case RectGizmoHandle.BottomLeft: return (-1, -1);
				case RectGizmoHandle.Left: return (-1, 0);
			}
			return (0, 0);
		}

		// Warped-corner gesture handle for a hit-tested corner index (NW0/NE1/SE2/SW3).
		private static RectGizmoHandle CornerHandle(int index)
		{
			switch (index)
			{
				case 0: return RectGizmoHandle.TopLeft;
				case 1: return RectGizmoHandle.TopRight;
				case 2: return RectGizmoHandle.BottomRight;
				// Callers drop negative indices first; any index above 2 maps to BottomLeft.
				default: return RectGizmoHandle.BottomLeft;
			}
		}

		// A part's size handle as its corner index (NW0/NE1/SE2/SW3); -1 for edge/rotate handles.
		private static int CornerIndex(RectGizmoHandle handle)
		{
			switch (handle)
			{
				case RectGizmoHandle.TopLeft: return 0;
				case RectGizmoHandle.TopRight: return 1;
				case RectGizmoHandle.BottomRight: return 2;
				case RectGizmoHandle.BottomLeft: return 3;
				default: return -1;
			}
		}

		// Screen corners of a part (per-corner offsets when warped), [NW,NE,SE,SW].
		private static Vector2[] PartWarpedScreenCorners(GridPart part, Rect2 localRect, Transform2D basis)
		{
			var local = PartWarp.HasWarp(part.CornerOffsetsMetres)
				? WarpedPartRaster.LocalCorners(localRect, part.CornerOffsetsMetres)
				: new[] { localRect.Position, new Vector2(localRect.End.X, localRect.Position.Y), localRect.End, new Vector2(localRect.Position.X, localRect.End.Y) };
			var corners = new Vector2[4];
			for (int i = 0; i < 4; i++) corners[i] = basis * local[i];
			return corners;
		}

		// Free-resize helpers: which axes a handle grabs, and whether it sits on the
		// left or top edge.
		private static bool FreeHandleAffectsWidth(RectGizmoHandle handle)
		{
			return handle == RectGizmoHandle.TopLeft || handle == RectGizmoHandle.TopRight
				|| handle == RectGizmoHandle.Right || handle == RectGizmoHandle.BottomRight
				|| handle == RectGizmoHandle.BottomLeft || handle == RectGizmoHandle.Left;
		}
		private static bool FreeHandleAffectsHeight(RectGizmoHandle handle)
		{
			return handle == RectGizmoHandle.TopLeft || handle == RectGizmoHandle.Top
				|| handle == RectGizmoHandle.TopRight || handle == RectGizmoHandle.BottomRight
				|| handle == RectGizmoHandle.Bottom || handle == RectGizmoHandle.BottomLeft;
		}
		private static bool FreeHandleIsLeft(RectGizmoHandle handle)
		{
			return handle == RectGizmoHandle.TopLeft || handle == RectGizmoHandle.Left || handle == RectGizmoHandle.BottomLeft;
		}
		private static bool FreeHandleIsTop(RectGizmoHandle handle)
		{
			return handle == RectGizmoHandle.TopLeft || handle == RectGizmoHandle.Top || handle == RectGizmoHandle.TopRight;
		}

		/// <summary>Drawn screen rect for a decal/plate, placed inside its snapped cells by its sub-cell
		/// offset. Both the decal's pixel rect and its gizmo follow this rect, so the outline and grab
		/// handles can't lag.</summary>
		private Rect2 DecalRectFor(Decal d)
		{
			var cellRect = DecalRect(d.GridX, d.GridY, d.GridWidthCells, d.GridHeightCells);
			float px = BasePxPerCell * _zoom;
			// SubY counts up from the bottom of the cell block, so the drawn top edge sits
			// GridHeightCells - GridEffH - SubY cells below the block top. A block 3 cells high
			// with an effective height of 2 and SubY 0.25 gives 0.75 cells.
			var pos = cellRect.Position + new Vector2((float)(d.SubX * px), (float)((d.GridHeightCells - d.GridEffH - d.SubY) * px));
			var size = new Vector2((float)(d.GridEffW * px), (float)(d.GridEffH * px));
			return new Rect2(pos, size);
		}

		/// <summary>Centre of the pannable world, in continuous cell coordinates.</summary>
		public Vec2D CentreCell() => _panCells;

		private void HandleTouch(InputEventScreenTouch touch)
		{
			if (touch.Pressed)
			{
				_touchPoints[touch.Index] = touch.Position;
				if (_touchPoints.Count >= 2)
				{
					BeginTouchPinch();
				}
				else
				{
					_touchActive = true;
					_touchIndex = touch.Index;
					_preTouchSelection = Builder.CaptureSelection();
						_firstTouchSelected = true;
					HandleLeftPress(touch.Position, true, null);
				}
				_host.AcceptEvent();
				return;
			}

			// This is read before the touch and pinch state below changes. Only the tracked single
			// finger, released outside a pinch, goes on to HandleLeftRelease.
			bool wasTouchGesture = _touchActive && touch.Index == _touchIndex && !_touchPinching;
			_touchPoints.Remove(touch.Index);
			// All fingers up: let a multi-finger tap settle.
			if (_touchPoints.Count == 0) TryFinishMultiTouchTap();
			if (_touchPoints.Count >= 2)
			{
				BeginTouchPinch();
			}
			else
			{
				_touchPinching = false;
				if (_touchPoints.Count == 1)
				{
					// A two-finger gesture ended but one finger remains: resume panning
					// from that finger's current position rather than dropping the map.
					foreach (var remaining in _touchPoints)
					{
						_touchActive = true;
						_touchIndex = remaining.Key;
						_panning = true;
						_panMoved = true;
						_panLast = remaining.Value;
						break;
					}
				}
				else
				{
					_touchActive = false;
					_touchIndex = -1;
				}
			}

			if (wasTouchGesture)
			{
				if (touch.Canceled) CancelPaintGesture();
				HandleLeftRelease(touch.Position);
			}
			_firstTouchSelected = false;
			_host.AcceptEvent();
		}

		private void HandleTouchDrag(InputEventScreenDrag drag)
		{
			if (!_touchPoints.ContainsKey(drag.Index)) return;
			NoteTouchPressure(drag.Pressure, drag.Tilt);
			_touchPoints[drag.Index] = drag.Position;
			if (_touchPinching && _touchPoints.Count >= 2)
			{
				UpdateTouchPinch();
				_host.AcceptEvent();
			}
			else if (_touchActive && drag.Index == _touchIndex)
			{
				HandlePointerMotion(drag.Position);
				_host.AcceptEvent();
			}
		}

		private void BeginTouchPinch()
		{
			if (!TryTouchPair(out var a, out var b)) return;
			CancelSectionGesture();
			if (_movingPart)
			{
				CommitPartDragPreview();
				Builder.FlushDeferredRefresh();
			}
			if (_firstTouchSelected)
			{
				// The first finger's press may already have changed the selection; once a second
				// finger turns the touch into a pinch, that selection is reverted.
				Builder.RestoreSelection(_preTouchSelection);
				_firstTouchSelected = false;
			}
			_sizeArrowPress = 0;
			_touchPinching = true;
			_touchActive = false;
			_panning = false;
			_movingPart = false;
			ClearPartDragPreview();
			_resizingTank = false;
			_movingDecal = false;
			EndDecalDrag();
			// Each edit in progress is rolled back only if it already pushed undo, meaning it
			// changed the blueprint; otherwise its flags are just cleared.
			if (_resizingPartFree && _moveUndoPushed && _partFreeResizeStartBlueprint != null)
			{
				Builder.RestoreGestureStart(_partFreeResizeStartBlueprint);
				Builder.FlushDeferredRefresh();
			}
			_resizingPartFree = false;
			_partFreeResizeStartBlueprint = null;
			if (_distortingPart && _moveUndoPushed)
			{
				Builder.SetSelectedPartCornerOffsets((double[])_partDistortStartOffsets.Clone());
				Builder.FlushDeferredRefresh();
			}
			_distortingPart = false;
			if (_scalingGroup) { _scalingGroup = false; Builder.CancelGroupScale(); }
			if (_decalResizeGroup) { _decalResizeGroup = false; Builder.CancelDecalGroupScale(); }
			if (_resizingDecal && _moveUndoPushed && _decalResizeStartBlueprint != null)
				Builder.RestoreGestureStart(_decalResizeStartBlueprint);
			_resizingDecal = false;
			_decalResizeStartBlueprint = null;
			_decalResizeGrabOffset = Vector2.Zero;
			// Roll back the decal rotate/distort preview exactly like the size preview above.
			if (_rotatingDecal && _moveUndoPushed)
				Builder.SetSelectedDecalFreeAngle(_decalRotateStartAngleDeg);
			_rotatingDecal = false;
			if (_distortingDecal && _moveUndoPushed)
				Builder.SetSelectedDecalCornerOffsets((double[])_distortStartOffsets.Clone());
			_distortingDecal = false;
			_decalGestureAutoTargets = null;
			CancelPaintGesture();
			NoteMultiTouchStart();
			_lassoing = false;
			_pendingEmptyPress = false;
			_pendingPartPressId = null;
			_pendingPartMoved = false;
			_pendingDecalPressId = null;
			_pendingDecalMoved = false;
			// A 1px floor keeps the zoom ratio in UpdateTouchPinch from dividing by zero when both
			// fingers report the same point.
			_pinchStartDistance = Math.Max(a.DistanceTo(b), 1f);
			_pinchStartZoom = _zoom;
			_pinchLastFocal = (a + b) * 0.5f;
		}

		private void UpdateTouchPinch()
		{
			if (!TryTouchPair(out var a, out var b)) return;
			float distance = Math.Max(a.DistanceTo(b), 1f);
			var focal = (a + b) * 0.5f;
			NoteMultiTouchMove(focal, distance);
			var focalDelta = focal - _pinchLastFocal;
			_pinchLastFocal = focal;
			// The view pans first by the midpoint's movement. X is negated and Y is not because
			// screen Y grows down while cell Y grows up.
			PanByCells((double)(-focalDelta.X) / (BasePxPerCell * _zoom), (double)(focalDelta.Y) / (BasePxPerCell * _zoom));
			// Zoom is anchored at the finger midpoint: the cell under it before the zoom is
			// shifted back under it afterwards.
			var before = ScreenToCellD(focal);
			// Zoom scales from the pinch start rather than the last frame, so per-frame jitter
			// doesn't accumulate. A start zoom of 2 at 100px, now at 150px, gives 3 before
			// clamping to MinZoom..MaxZoom.
			_zoom = (float)Mathf.Clamp(_pinchStartZoom * (float)(distance / _pinchStartDistance), MinZoom, MaxZoom);
			var after = ScreenToCellD(focal);
			_panCells += before - after;
			QueuePanRedraw();
		}

		private bool TryTouchPair(out Vector2 a, out Vector2 b)
		{
			a = Vector2.Zero; b = Vector2.Zero;
			int n = 0;
			foreach (var p in _touchPoints.Values)
			{
				// Only the first two points enumerated are used; any further finger is ignored.
				if (n == 0) a = p; else { b = p; return true; }
				n++;
			}
			return false;
		}
	}
}
