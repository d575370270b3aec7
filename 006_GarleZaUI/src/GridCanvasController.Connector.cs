using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine.Audio;

namespace GarleZa.UI;

internal sealed partial class GridCanvasController
    {
        /// <summary>
        /// A part's anchor from a centre point, through the footprint it covers on the grid.
        /// </summary>
        private static (double, double) AnchorFromCentre(GridPart p, PartDef def, double cxMetres, double cyMetres)
        {
            (long W, long H) = VirtualFootprint(p, def);
            return BuilderFinePlacement.VirtualAnchor(cxMetres, cyMetres, W, H);
        }

        private static (long, long) VirtualFootprint(GridPart p, PartDef def)
        {
            var (width, height) = FreeMetresOf(p, def);
            long w = BuilderController.FootprintCells(null, width, BuilderController.WidthCells(def));
            long h = BuilderController.FootprintCells(null, height, BuilderController.HeightCells(def));
            // An odd rotation value swaps the axes, so the footprint's width and height trade
            // places.
            return (p.Rotation & 1) != 0 ? (h, w) : (w, h);
        }

        /// <summary>A precise part's metres along its two axes, else its own stored sizes,
        /// null where a caller falls back to the registry's shape.</summary>
        private static (double?, double?) FreeMetresOf(GridPart p, PartDef def)
        {
            return p.Precise ? PartOrientation.EffectiveMetres(def, p) : (p.WidthMetres, p.HeightMetres);
        }
        /// <summary>The rectangle a part actually draws into, for culling and hit-testing.</summary>
        private Rect2 PartDrawRect(GridPart p, PartDef def)
        {
            (double cx, double cy) = PartAnchor(p, def);
            var (width, height) = FreeMetresOf(p, def);
            long wc = BuilderController.FootprintCells(null, width, BuilderController.WidthCells(def));
            long hc = BuilderController.FootprintCells(null, height, BuilderController.HeightCells(def));
            return CellRect(cx, cy, def, p.Rotation, wc, hc);
        }

        /// <summary>
        /// Example: 32 px per cell at zoom 2 with 0.5 m cells gives 128 px per metre.
        /// </summary>
        private double PxPerMetre => BasePxPerCell * _zoom / CellMetresD;

        /// <summary>A placement's metre-precise position, from the point the pointer is over.</summary>
        private (double x, double y) ScreenToMetres(Vector2 pos)
        {
            Vec2D c = ScreenToCellD(pos);
            return (c.X * CellMetresD, c.Y * CellMetresD);
        }


        /// <summary>
        /// Drops the magnet set a precise drag is snapping to. It is gathered once per
        /// drag, so it goes whenever the drag does.
        /// </summary>
        private void ClearFineDragCache() => _fineMagnetTargets = null;

        /// <summary>Shows a precisely-carried part where it would land, snapped to the magnets around it.</summary>
        private void UpdateFinePartDragPreview(Vector2 pointer, GridPart part)
        {
            PartDef def = PartCatalog.Resolve(part);
            if (def is null) return;
            (double cx, double cy) = ScreenToMetres(pointer);
            (double pw, double ph) = PartPlacement.RotatedMetres(def, part);
            double px = cx + _fineGrabOffsetMetres.X;
            double py = cy + _fineGrabOffsetMetres.Y;
            // The not-yet-moving parts stay still while a selection slides, so they are what
            // the dragged ones snap to; like every other magnet this runs once per drag.
            _fineMagnetTargets ??= Builder.MagnetTargets(Builder.MovePreviewParts().Ghosted);
            (double x, double y) = BuilderFinePlacement.Solve(px, py, pw, ph, Builder.PrecisionStepMetres, _fineMagnetTargets, BuilderController.MagnetThresholdMetres(PxPerMetre));
            // The drag delta the history and the move command share is free-hand in metres,
            // so it settles the same way: on the micrometre grid, within float noise of where
            // the click landed - neither a snap to squares nor a drag that never lands back.
            (double lx, double ly) = BuilderFinePlacement.TrueOrigin(part, def);
            Vec2D delta = new(x - lx, y - ly);
            Vec2D unmoved = PartDragDeltaMetres;
            // A drag the constraint refuses leaves the last preview in place.
            if (!Builder.ConstrainEmbeddedDrag(ref delta, unmoved, section: false, Builder.PrecisionStepMetres, new Vec2D(-lx, -ly))) return;
            ApplyPartDragPreviewDelta(delta, true, 0, 0);
        }

        /// <summary>The visible minor grid step, in cells.</summary>
        private double MinorGridStepCells() => BuilderFinePlacement.MinorLineStepMetres(Builder.Precision, PxPerMetre) / CellMetresD;

        /// <summary>
        /// Resizes a freely-sized part from its centre shift in local axes and its new size,
        /// pushing one undo step as soon as it first changes.
        /// </summary>
        private void ApplyFineFreeResize(double localCenterX, double localCenterY, double widthM, double heightM)
        {
            Transform2D basis = _partFreeResizeBasisStart;
            // The length of the basis's Y axis is its scale. Dividing each component by it leaves
            // only the direction. A zero-length basis has no direction, so nothing is resized.
            double inverseScale = basis.Y.Length();
            if (inverseScale <= 0) return;
            double cx = BuilderFinePlacement.CleanAxisComponent(basis.X.X / inverseScale) * localCenterX
                + BuilderFinePlacement.CleanAxisComponent(basis.Y.X / inverseScale) * localCenterY;
            // The y component is negated, unlike x, when the local shift is turned into a
            // blueprint shift.
            double cy = -(BuilderFinePlacement.CleanAxisComponent(basis.X.Y / inverseScale) * localCenterX
                + BuilderFinePlacement.CleanAxisComponent(basis.Y.Y / inverseScale) * localCenterY);
            var (ox, oy) = BuilderFinePlacement.ResizedOrigin(
                _partFreeResizeStartCentreMetres.X, _partFreeResizeStartCentreMetres.Y, cx, cy,
                _partFreeResizeRotation, widthM, heightM);
            // Below 1e-6 on every size and shift counts as no change, so float noise from a still
            // finger pushes no undo step.
            bool changed = Math.Abs(widthM - _partFreeResizeStartW) > 1e-6
                || Math.Abs(heightM - _partFreeResizeStartH) > 1e-6
                || Math.Abs(cx) > 1e-6 || Math.Abs(cy) > 1e-6;
            // Nothing is resized until the first real change. A gesture that never changes leaves
            // the blueprint and the history untouched.
            if (!_moveUndoPushed && changed)
            {
                Builder.PushUndoForMove();
                _moveUndoPushed = true;
            }
            // Every call resizes from the blueprint captured when the gesture started, so repeated
            // calls do not compound.
            if (_moveUndoPushed)
                Builder.ResizeSelectedPartFreeFine(widthM, heightM, ox, oy, _partFreeResizeStartBlueprint);
        }

        /// <summary>The geometry a ghost snaps to. Gathered once per blueprint, frame and mirror setup, since a magnet query walks the whole craft.</summary>
        private List<FineRect> GhostTargets()
        {
            var key = (Builder.Blueprint, ActiveFrame, PartCatalog.Generation, Builder.MirrorMode, Builder.MirrorPlacementAxisX);
            if (_ghostTargets == null || _ghostTargetsKey != key)
            {
                _ghostTargets = Builder.MagnetTargets(null);
                _ghostTargetsKey = key;
            }
            return _ghostTargets;
        }

        /// <summary>Where a carried part would go at the pointer, snapped to the magnets near it.</summary>
        private GridPart FineGhostPlacement(PartDef def, (int rotation, bool mirrored) orientation, Vector2 pos)
        {
            (double px, double py) = ScreenToMetres(pos);
            GridPart ghost = Builder.FinePlacementFor(def, orientation, px, py, BuilderController.MagnetThresholdMetres(PxPerMetre), GhostTargets());
            // The ghost is stamped with the active frame, which is null in snapshot mode.
            return ghost is null ? null : new GridPart(ghost) { FrameId = ActiveFrame };
        }

        /// <summary>
        /// Draws the ghost of a carried part where it would land, or nothing when there is
        /// no spot for one. In mirror mode the mirror copy is drawn where it really lands.
        /// </summary>
        private bool DrawFineGhost(PartDef def, int rotation, bool mirrored, Vector2 pos)
        {
            // A palette drag draws only an already resolved fine topology preview. Until one
            // exists it draws nothing.
            GridPart ghost = _paletteDragPart is null
                ? FineGhostPlacement(def, (rotation, mirrored), pos)
                : _paletteResolvedFine && _palettePartTopologyPreview is { } topologyPreview ? topologyPreview.Item2 : null;
            if (ghost is null) return false;
            DrawFineGhostPart(def, ghost, PartsLayerOverscan);
            if (Builder.MirrorMode)
            {
                GridPart mirror = _paletteDragPart is null ? Builder.FineMirrorGhost(ghost, def) : _palettePartTopologyPreview?.Item3;
                if (mirror is not null) DrawFineGhostPart(def, mirror, SizeArrowChevronArm);
            }
            return true;
        }
        /// <summary>One ghost part: red and tinted wherever something is there, the
        /// category colour where it can be built.</summary>
        private void DrawFineGhostPart(PartDef def, GridPart ghost, float fillAlpha)
        {
            (double anchorX, double anchorY) = AnchorOf(ghost, def);
            (double? freeWidth, double? freeHeight) = FreeMetresOf(ghost, def);
            var (wx, wy, ww, wh) = PartPlacement.RectMetres(def, ghost);
            // A part that cannot be built stays on the pointer too, so the player sees what
            // they will get and where.
            bool blocked = !PalettePartInReach() || Builder.CollidesWithExistingMetres(wx, wy, ww, wh, ignoreInstance: null, candidateDef: def, candidate: ghost);
            var fill = PaletteTile.FillColourFor(def.Category);
            fill.A = fillAlpha;
            // Blocked replaces the category colour but keeps the requested alpha.
            if (blocked) fill = AppTheme.WithA(CollisionRed, fillAlpha);

            DrawPart(anchorX, anchorY, def, ghost.Rotation, fill, null, ghost.Mirrored, null, 0, 0, null, null,
                freeWidth, freeHeight, 0, null, null, null, null, false, null, null, null, false, 0, false, blocked, false, 0);
            DrawConnectionEdges(anchorX, anchorY, def, ghost.Rotation, ghost.Mirrored, ConnectionEdgePixels, freeWidthMetres: freeWidth, freeHeightMetres: freeHeight);
        }


        /// <summary>
        /// The active frame's id, or null in snapshot mode.
        /// </summary>
        private string ActiveFrame => SnapshotMode ? null : Builder.ActiveFrameId;

        /// <summary>Whether a part sits off the building plane, on one of the craft's separate objects.</summary>
        private bool IsOffGrid(GridPart part) => part.FrameId != ActiveFrame;

        private Transform2D FrameXfOf(string frameId)
        {
             GridBlueprint bp = Builder.Blueprint;
             string active = ActiveFrame;
             // Parts on the active frame, and every part of a blueprint without frames, draw
             // untransformed and are never cached.
             if (!bp.HasFrames || frameId == active) return Transform2D.Identity;
             // Every cached transform is in screen space, so any change of blueprint, pan, zoom,
             // canvas size or active frame drops the whole cache.
             var key = (bp, _panCells, _zoom, Size, active);
             if (!key.Equals(_frameXfKey))
             {
                _frameXfCache.Clear();
                _frameXfKey = key;
             }
             // A part on the building plane may have a null frame id, which a dictionary cannot
             // take as a key, so it is stored under the empty string.
             var cacheKey = frameId ?? "";
             if (_frameXfCache.TryGetValue(cacheKey, out var cached)) return cached;
             // Compose once from the current body: `active -> frameId`, continuous through pivots.
             FramePose t = bp.PoseOfFrame(active).Inverse().After(bp.PoseOfFrame(frameId)).InCells();
             var rot = new Transform2D((float)t.AngleRad, Vector2.Zero);
             // About a pivot, so offset to leave the frame's own pivot put. At 1:1 with no
             // pan both sides are the same point and this is the identity.
             Vector2 p0 = CellPointToScreen(Vector2.Zero), p1 = CellPointToScreen(t.OffsetX, t.OffsetY);
             // The translation carries the rotated origin p0 onto p1. With no turn, p0 = (100,
             // 100) and p1 = (130, 100) give a shift of (30, 0).
             return _frameXfCache[cacheKey] = new Transform2D((float)t.AngleRad, p1 - rot * p0);
        }


        /// <summary>A live separation gesture draws its frame already carried by the pending move, so the part slides with the finger; the blueprint itself only changes on release.</summary>
        private bool SectionPreviewLive => _sectionGesture is SectionGesture.Move or SectionGesture.Turn && _sectionMoved;


        /// <summary>Where a part's own frame draws on the body plane: active-frame-local to a part swinging at a pivot. During a live separation gesture the selected frame's share of the pending move rides in too, so the parts slide with the finger instead of waiting for release. Identity on the building plane.</summary>
        private Transform2D PartFrameXf(GridPart p)
        {
            Transform2D framePose = FrameXfOf(p.FrameId);
            // The section preview is applied after the frame pose, so the pending move rides on
            // top of where the frame already puts the part.
            return SectionPreviewLive && Builder.IsSelectedInstance(p.InstanceId) ? _sectionPreviewXf * framePose : framePose;
        }

        /// <summary>
        /// Re-expresses the camera for a new active frame: the same point on the body is
        /// kept on the same pixel, so the building plane never appears to shift.
        /// </summary>
        public void RebasePan(FramePose from, FramePose to)
        {
            FramePose a = from.InCells(), b = to.InCells();
            _panCells = b.ApplyInverse(a.Apply(new Vec2D(_panCells.X, _panCells.Y)));
            if (_turnPivotMetres is { } pv)
            {
                // The pivot is kept in metres while the pan is kept in cells, so the pivot goes
                // through the metre poses rather than the cell ones.
                Vec2D moved = to.ApplyInverse(from.Apply(new Vec2D(pv.Item1, pv.Item2)));
                _turnPivotMetres = (moved.X, moved.Y);
            }
            _host.QueueRedraw();
        }
				private Vector2 FromGlobal(Vector2 global) => _host.GetGlobalTransform().AffineInverse() * global;
        private Vector2 ToGlobal(Vector2 local) => _host.GetGlobalTransform() * local;
        private Godot.Rect2 FromGlobal(Godot.Rect2 global)
        {
            Vector2 size = global.Size;
            float angle = _host.GetGlobalTransform().Rotation;
            // A rotated canvas takes the enclosing unrotated rectangle, not the corner transforms.
            if (angle != 0f && size.X > 0f && size.Y > 0f)
            {
                float cos = Mathf.Abs(Mathf.Cos(angle));
                float sin = Mathf.Abs(Mathf.Sin(angle));
                // Scales the size so that, once turned by the canvas angle, it still fits inside
                // the global one. At 90 degrees a 200 by 100 rectangle gives min(200/100, 100/200)
                // = 0.5, so 100 by 50, which turned is 50 by 100 and fits.
                size *= Mathf.Min(size.X / (cos * size.X + sin * size.Y), size.Y / (sin * size.X + cos * size.Y));
            }
            return new Godot.Rect2(FromGlobal(global.GetCenter()) - size * 0.5f, size);
        }
        private Rect2 VisibleCanvasRect() => _host.GetGlobalTransform().Rotation == 0f ? new Rect2(Vector2.Zero, Size) : FromGlobal(_host.GetViewportRect());

        /// <summary>Keeps active touches attached while the canvas's parent rotates it underneath the fingers.</summary>
        private void RebaseTouchPoints(bool toGlobal)
        {
            // Called in pairs: true stores each touch globally before the parent turns, false maps
            // them back into the new local space. The list is emptied either way, so a pair never
            // mixes with an older one.
            if (toGlobal) { _touchRebase.Clear(); foreach (var (id, pos) in _touchPoints) _touchRebase.Add((id, ToGlobal(pos))); return; }
            foreach (var (id, pos) in _touchRebase) _touchPoints[id] = FromGlobal(pos);
            _touchRebase.Clear();
        }
        private Godot.Rect2 ToGlobal(Godot.Rect2 local) => new(ToGlobal(local.GetCenter()) - local.Size * 0.5f, local.Size);

        /// <summary>Taps a part, toggling it in or out of the selection. A quick second tap on the same part instead selects the whole flight-connected craft.</summary>
        private void TapPart(string id)
        {
            // Read before the toggle changes it, so a part that was just dropped can still play
            // its own sound.
            bool wasSelected = Builder.IsSelectedInstance(id);   // deselecting is a different sound
            ulong now = Time.GetTicksMsec();
            // A second tap counts only on the same part within 400 ms, and only with the
            // connected-select setting on.
            bool repeated = BuilderController.DoubleTapSelectsConnected && id == _lastPartTapId
                            && now - _lastPartTapMs <= 400;
            // A repeated tap clears the remembered part, so a third quick tap starts a new pair
            // instead of chaining.
            _lastPartTapId = repeated ? null : id;
            _lastPartTapMs = now;
            // When the connected selection cannot be made, the tap falls back to a plain toggle.
            if (!repeated || !Builder.SelectConnectedVessel(id)) Builder.ToggleSelect(id);
            // Picking up and putting down sound different: the metallic close is the gesture.
            if (Builder.IsSelectedInstance(id)) UiAudio.Instance?.PlayClick();
            else if (wasSelected) UiAudio.Instance?.PlayClack();
        }


        /// <summary>Drops a section gesture, live or not, without committing anything.</summary>
        private void CancelSectionGesture()
        {
            if (_sectionGesture == SectionGesture.None) return;
            _sectionGesture = SectionGesture.None;
            _sectionMoved = false;
            _sectionPreviewXf = Transform2D.Identity;
            _host.QueueRedraw();
        }


        /// <summary>Draws the next part in its own frame: its geometry is authored in its part-local metres, and the frame rotates about that part's pivot - so the part draws swung exactly where frame hit-testing puts it, however far it has turned.</summary>
        private void SetFrame(GridPart p)
        {
            _frameXf = PartFrameXf(p);             // its own frame, swung at its pivot
            // Flagged only when a transform is really set, so clearing can skip resetting the draw
            // matrix.
            _framed = _frameXf != Transform2D.Identity;
        }

        private void ClearFrame()
        {
            if (!_framed) return;
            _framed = false;
            _frameXf = Transform2D.Identity;
            _drawTarget.DrawSetTransformMatrix(Transform2D.Identity);
        }

        /// <summary>
        /// The whole grid's pending carry for the live turn gesture: the cosine and sine of
        /// the applied turn and the pivot less the given shift. Identity while no turn
        /// carrying the grid is running.
        /// </summary>
        private Vector4 LiveGridTurn(double shiftX, double shiftY)
        {
            if (_sectionGesture != SectionGesture.Turn || !_sectionMoved || !_turnCarriesGrid)
                return new Vector4(1, 0, 0, 0);
            // Turns the applied degrees into radians. The identity above is cos 1, sin 0 and no
            // offset.
            double rad = _turnAppliedDeg * System.Math.PI / 180.0;
            return new Vector4((float)System.Math.Cos(rad), (float)System.Math.Sin(rad),
                (float)(_turnPivotCells.X - shiftX), (float)(_turnPivotCells.Y - shiftY));
        }

        /// <summary>
        /// The transform-by-circle gizmo for the current selection: the screen rectangle its
        /// parts draw in (spanning every selected one already carried with its own frame, so
        /// the circle tracks an animating or detached subassembly), the pivot it turns about
        /// and the knob that reads as a drag handle. A custom pivot is dropped whenever the
        /// selection changes.
        /// </summary>
        private bool TryTurnGizmo(out Godot.Rect2 bounds, out Vector2 pivot, out Vector2 knob)
        {
            bounds = default;
            pivot = knob = default;
            if (SnapshotMode || !Builder.SelectionTurnAvailable) return false;

            Vector2 lo = new(float.PositiveInfinity, float.PositiveInfinity);
            Vector2 hi = new(float.NegativeInfinity, float.NegativeInfinity);
            foreach (GridPart p in Builder.Blueprint.Parts)
            {
                if (!Builder.IsSelectedInstance(p.InstanceId)) continue;
                PartDef def = PartCatalog.Resolve(p);
                if (def is null) continue;
                Godot.Rect2 r = PartDrawRect(p, def);
                Transform2D xf = FrameXfOf(p.FrameId);
                for (int i = 0; i < 4; i++)
                {
                    // The two low bits of i pick the corner: 0 is top-left, 1 top-right, 2
                    // bottom-left, 3 bottom-right. All four are transformed because a frame can
                    // turn the rectangle.
                    Vector2 c = xf * new Vector2((i & 1) == 0 ? r.Position.X : r.End.X, (i & 2) == 0 ? r.Position.Y : r.End.Y);
                    lo = new Vector2(Mathf.Min(lo.X, c.X), Mathf.Min(lo.Y, c.Y));
                    hi = new Vector2(Mathf.Max(hi.X, c.X), Mathf.Max(hi.Y, c.Y));
                }
            }
            // Still infinite means no selected part resolved to a definition, so there is nothing
            // to draw a gizmo around.
            if (float.IsPositiveInfinity(lo.X)) return false;
            bounds = new Godot.Rect2(lo, hi - lo).Grow(AppTheme.S(6f));

            // A change of primary part or of selection size counts as a new selection, and drops
            // the custom pivot.
            if (_turnPivotOwner != Builder.SelectedInstanceId || _turnPivotCount != Builder.SelectedInstanceIds.Count)
            {
                _turnPivotMetres = null;
                _turnPivotOwner = Builder.SelectedInstanceId;
                _turnPivotCount = Builder.SelectedInstanceIds.Count;
            }
            // The stored pivot is in metres and is turned into cells before going to screen.
            pivot = _turnPivotMetres is { } pv
                ? CellPointToScreen(pv.Item1 / CellMetresD, pv.Item2 / CellMetresD)
                : bounds.GetCenter();
            knob = TurnKnobFor(bounds, out _);
            return true;
        }

        /// <summary>
        /// Where the gizmo draws its knob and where its stem meets the bounds: above, below,
        /// right or left, the first side whose point lies in the free screen area, else
        /// clamped into that area.
        /// </summary>
        private Vector2 TurnKnobFor(Godot.Rect2 bounds, out Vector2 stem)
        {
            float off = KnobOffsetPx();
            float breathe = AppTheme.S(22f);
            Godot.Rect2 free = KnobFreeGlobalRect().Grow(-breathe);
            bool Fits(Vector2 point) => free.HasPoint(ToGlobal(point));
            var mid = bounds.GetCenter();
            float x = mid.X;
            // Clamping x into the free area only holds when the canvas is not turned. Max keeps
            // the clamp valid when that area is inverted.
            if (_host.GetGlobalTransform().Rotation == 0f && free.Size.X > 0f)
            {
                Godot.Rect2 canvas = FromGlobal(free);
                x = Mathf.Clamp(x, canvas.Position.X, Mathf.Max(canvas.Position.X, canvas.End.X));
            }
            Vector2 above = new(x, bounds.Position.Y - off);
            if (Fits(above)) { stem = new Vector2(x, bounds.Position.Y); return above; }
            Vector2 below = new(x, bounds.End.Y + off);
            if (Fits(below)) { stem = new Vector2(x, bounds.End.Y); return below; }
            Vector2 right = new(bounds.End.X + off, mid.Y);
            if (Fits(right)) { stem = new Vector2(bounds.End.X, mid.Y); return right; }
            Vector2 left = new(bounds.Position.X - off, mid.Y);
            if (Fits(left)) { stem = new Vector2(bounds.Position.X, mid.Y); return left; }

            // No side fits: the knob is clamped into the free area, or into the visible canvas
            // when there is no free area. Max guards an empty band.
            Godot.Rect2 band = free.Size.X > 0f ? FromGlobal(free) : VisibleCanvasRect();
            float y = Mathf.Clamp(bounds.Position.Y + off, band.Position.Y, Mathf.Max(band.Position.Y, band.End.Y));
            x = Mathf.Clamp(mid.X, band.Position.X, Mathf.Max(band.Position.X, band.End.X));
            stem = new Vector2(x, Mathf.Max(bounds.Position.Y, band.Position.Y - breathe));
            return new Vector2(x, y);
        }

        private Godot.Rect2 KnobFreeGlobalRect()
        {
            var rect = SnapshotMode ? new Godot.Rect2() : Builder.CanvasFreeGlobalRect;
            // A free area under a pixel on either axis, or snapshot mode, falls back to the whole
            // viewport.
            return rect.Size.X < 1f || rect.Size.Y < 1f ? _host.GetViewportRect() : rect;
        }

        /// <summary>The live transform gizmo in global coordinates: selection box, drag knob and pivot handle.</summary>
        public bool TryTransformGizmoGlobal(out Godot.Rect2 box, out Godot.Rect2 knob, out Godot.Rect2 pivot)
        {
            if (!TryTurnGizmo(out var local, out var pivotLocal, out var knobLocal))
            { pivot = knob = box = default; return false; }
            float knobRadius = AppTheme.S(TurnKnobRadiusPx), pivotRadius = AppTheme.S(6f);
            box = GlobalBounds(local);
            knob = new Godot.Rect2(ToGlobal(knobLocal) - new Vector2(knobRadius, knobRadius), new Vector2(knobRadius * 2, knobRadius * 2));
            pivot = new Godot.Rect2(ToGlobal(pivotLocal) - new Vector2(pivotRadius, pivotRadius), new Vector2(pivotRadius * 2, pivotRadius * 2));
            return true;
        }
        /// <summary>
        /// All four corners are expanded in, because a turned canvas makes any one of them the
        /// extreme.
        /// </summary>
        private Godot.Rect2 GlobalBounds(Godot.Rect2 local)
        {
            Vector2 first = ToGlobal(local.Position);
            var global = new Godot.Rect2(first, Vector2.Zero);
            global = global.Expand(ToGlobal(new Vector2(local.End.X, local.Position.Y)));
            global = global.Expand(ToGlobal(local.End));
            return global.Expand(ToGlobal(new Vector2(local.Position.X, local.End.Y)));
        }

        /// <summary>Asks the view to shift just far enough that the gizmo around the selection fits the free screen, once that screen area has settled.</summary>
        public void RequestFrameTransformInView() { _pendingTransformFit = true; _transformFitFree = default; }
        private void StepPendingTransformFit()
        {
            if (!_pendingTransformFit) return;
            Godot.Rect2 free = Builder.CanvasFreeGlobalRect;
            // A free area that has not been laid out yet keeps the request pending.
            if (free.Size.X < 1f || free.Size.Y < 1f) return;
            // The free area has to read the same on two steps in a row before the fit runs. A
            // fresh request resets it, so the first step only records it.
            if (free != _transformFitFree) { _transformFitFree = free; return; }
            _pendingTransformFit = false;
            // The request is used up even when there is no gizmo, so it does not fire later on
            // some other selection.
            if (!TryTurnGizmo(out var bounds, out var pivot, out var knob)) return;
            float reach = KnobOffsetPx() + AppTheme.S(22f);
            Godot.Rect2 screen = FromGlobal(free).Grow(-AppTheme.S(12f));
            // Grown by the knob's reach, so the knob sitting outside the bounds lands on screen
            // too.
            Godot.Rect2 needed = bounds.Grow(reach);
            Vector2 push = new(
                PanOnlyShift(needed.Position.X, needed.End.X, bounds.Position.X, bounds.End.X, screen.Position.X, screen.End.X),
                PanOnlyShift(needed.Position.Y, needed.End.Y, bounds.Position.Y, bounds.End.Y, screen.Position.Y, screen.End.Y));
            if (push == Vector2.Zero) return;
            float ppc = BasePxPerCell * _zoom;
            // Pixels become cells at BasePxPerCell times zoom. At 40 px per cell, a push of (80,
            // -20) px pans by (-2, -0.5) cells; only the x component is negated.
            PanByCells(-push.X / (double)ppc, push.Y / (double)ppc);
            QueuePanRedraw();
        }
        /// <summary>The shift along one axis that brings the needed span into the screen span; when it cannot fit, a selection already on screen stays put and one off screen is brought to the middle.</summary>
        private static float PanOnlyShift(float needLo, float needHi, float lo, float hi, float min, float max)
        {
            // Example of the off-screen case: a selection spanning -300 to -100 on a 0 to 800
            // screen gets (0 + 800 + 300 + 100) / 2 = 600, moving its centre from -200 to 400.
            if (needHi - needLo <= max - min) return ShiftIntoSpan(needLo, needHi, min, max);
            // Too big to fit but partly on screen: moving it would only trade one cut edge for
            // another.
            if (hi >= min && lo <= max) return 0f;
            return (min + max - lo - hi) * 0.5f;
        }

        /// <summary>The gizmo's pivot as the blueprint stores it - relative to the active frame, so it survives that frame animating; null when the current selection has no pivot of its own.</summary>
        public Vec2D? TurnPivotOnCraft() =>
            _turnPivotMetres is { } pv && _turnPivotOwner == Builder.SelectedInstanceId && _turnPivotCount == Builder.SelectedInstanceIds.Count
                ? Builder.Blueprint.PoseOfFrame(ActiveFrame).Apply(new Vec2D(pv.Item1, pv.Item2)) : null;

        /// <summary>Puts the gizmo back on the selection's own centre.</summary>
        public void ResetTurnPivot() { _turnPivotMetres = null; QueueOverlayRedraw(); }

        /// <summary>How far the knob clears the gizmo bounds: at least far enough to keep clear of a handle's touch target.</summary>
        private static float KnobOffsetPx() => Mathf.Max(AppTheme.S(TurnKnobOffsetPx), Mathf.Max(KnobMinClearancePx, 2f * EditorHandleTargets.Radius(true) + AppTheme.S(4f) - AppTheme.S(6f)));

        /// <summary>Ends a section gesture before the camera takes over: a moved one is committed, one that never moved is dropped.</summary>
        private void FinishSectionGestureForCamera()
        {
            if (_sectionGesture == SectionGesture.None) return;
            // A gesture that never moved commits nothing and is dropped; a moved one is ended and
            // committed.
            if (!_sectionMoved) CancelSectionGesture();
            else EndSectionGesture();
        }
    }
