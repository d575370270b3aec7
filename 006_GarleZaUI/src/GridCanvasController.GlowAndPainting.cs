using System;
using System.Linq;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Decal.Paint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Engine;
using GarleZa.Core.Sim;
using GodotColor = Godot.Color;
using GodotColors = Godot.Colors;
using GodotCursor = Godot.DisplayServer.CursorShape;
using GodotKey = Godot.Key;
using GodotMouseButton = Godot.MouseButton;
using GodotMouseMode = Godot.Input.MouseModeEnum;
using GodotTime = Godot.Time;
using GodotTransform = Godot.Transform2D;

namespace GarleZa.UI;
/// <summary>The blueprint canvas's pointer, layout, and draw machinery, split out of
/// <see cref="GridCanvas"/>: gestures and hit-testing, viewport / part frames, draw helpers,
/// painting, light window glow, and piston ghosts.</summary>
internal sealed partial class GridCanvasController {
    private void StepLightGlow(double delta) {
        if (SnapshotMode || _partsLayer is null) return;    // the overview pass draws no glow
        var bp = Builder?.Blueprint;                        // no blueprint yet → window-less (below)
        // Once the glow nodes exist this never returns early. A blueprint that goes away still
        // runs Begin/End with an empty id set, which clears the old glows.
        if (_windowGlow is null && (bp is null || _cabinLightsParts.Count == 0)) {
            return;                                          // nothing lit to draw nor to process
        }
        EnsureGlowNodes();
        _windowGlow!.Begin();
        _lampGlow!.Begin();
        // Ids are added before the skip checks below, so a part skipped this frame (unlit, hidden
        // or being moved) still reaches Retain. Only parts gone from the lit list are dropped.
        _glowPartIds.Clear();
        if (bp is not null) {
            // The same pppx scales the lamp node and the part basis. Lamp positions are divided
            // back by it, so they are set in the node's unscaled space.
            float pppx = BasePxPerCell * _zoom / IssueFrameMarginFraction;
            var lampScale = new Godot.Vector2(pppx, pppx);           // bulbs match the windows' glow scale
            // The scale is assigned only when it differs, so an unchanged zoom leaves the node's
            // transform untouched.
            if (_lampGlow.Scale != lampScale) _lampGlow.Scale = lampScale;
            for (int i = 0; i < _cabinLightsParts.Count; i++) {
                var part = _cabinLightsParts[i];
                _glowPartIds.Add(part.InstanceId);
                if (!_cabinLightFractions.TryGetValue(part.InstanceId, out double fraction)
                    || fraction <= 0.0 || PartHidden(part)) continue;
                var def = PartCatalog.Resolve(part);
                if (def is null) continue;
                if (_movingPart && Builder!.IsSelectedInstance(part.InstanceId)) continue; // gesture's transform wins

                // Lamps and windows share the part's frame transform and draw basis.
                var xf = PartFrameXf(part);
                var rect = PartDrawRect(part, def);       // canvas px — incl. mirrored art centring
                var basis = BlueprintPartPainter.PartBasis(rect.GetCenter(), part.Rotation, part.FreeAngleDeg, part.Mirrored, pppx);
                var mapped = xf * basis;
                // Lamp vs window: any part with a lamp glass ref uses the lamp renderer;
                // windows carry no lamp ref and use the windowpane.
                var (freeW, freeH) = FreeMetresOf(part, def);
                // An unset free size falls back to the catalog width or height.
                float freeWidth = (float)(freeW ?? def.Width), freeHeight = (float)(freeH ?? def.Height);
                if (def.LampGlassRef is not null) {
                    _lampGlow.Set(part.InstanceId,
                        mapped.Origin / pppx, Math.Max(freeWidth, freeHeight),
                        part.TintRgb ?? 0xFF2A2A,
                        (float)fraction, (float)delta, 1f);
                    continue;
                }
                var overlay = Engine.PartVisualRenderer.LitOverlayTexture(def, part.BaseStyleId);
                var mask = overlay is null ? null : WindowGlowMask.For(overlay);
                if (mask is null) continue;             // no lit overlay for this pane
                int tw = mask.Texture.GetWidth(), th = mask.Texture.GetHeight();
                // The mask shares the pane's basis: grow it by the mask's transparent margin
                // and scale it to the free-scaled pane size, centred on the pane.
                float pw = freeWidth * (1f + 2f * mask.Pad.X), ph = freeHeight * (1f + 2f * mask.Pad.Y);
                var maskXf = new GodotTransform(
                    new Godot.Vector2(pw / tw, 0f),
                    new Godot.Vector2(0f, ph / th),
                    new Godot.Vector2(-pw * 0.5f, -ph * 0.5f));
                // A part with a lit glow colour uses it; otherwise the mask's glass colour.
                var glassColour = def.LitGlowRgb is int glowRgb
                    ? GodotColor.Color8((byte)(glowRgb >> 16), (byte)(glowRgb >> 8), (byte)glowRgb)
                    : mask.GlassColor;
                _windowGlow!.Set(part.InstanceId, mask, mapped * maskXf, glassColour, (float)fraction * WindowGlowGain);
            }
        }
        _windowGlow!.End();
        _lampGlow!.End();
        _windowGlow.Retain(_glowPartIds);
    }

    // The glow renderers are internal children of the host, created once on first use.
    private void EnsureGlowNodes() {
        // Both renderers are created together, so checking one covers both. This is why _lampGlow
        // is dereferenced without its own check.
        if (_windowGlow is not null) return;
        _windowGlow = new GarleZa.Engine.WindowGlowRenderer { Name = "WindowGlow", ShowBehindParent = true };
        _host.AddChild(_windowGlow, false, global::Godot.Node.InternalMode.Front);
        _lampGlow = new GarleZa.Engine.LampGlowRenderer { Name = "LampGlow", ShowBehindParent = true, ZIndex = -3 };
        _host.AddChild(_lampGlow, false, global::Godot.Node.InternalMode.Front);
    }


    /// <summary>Screen point to the paint layer's local canvas pixels.</summary>
    internal Godot.Vector2 PaintCellAt(Godot.Vector2 pos) {
        var cell = ScreenToCellD(pos);
        var (lx, ly) = Builder.PaintLayer.ToLocal(cell.X, cell.Y);
        return new Godot.Vector2((float)lx, (float)ly);
    }
    internal Vec2D? HoverCell() {
        var hovered = _host.GetViewport()?.GuiGetHoveredControl();
        bool overSelf = hovered is not null && (hovered == (Godot.Control)_host || _host.IsAncestorOf((global::Godot.Node)hovered));
        if (!overSelf) return null;    // mirror the select highlight: no target while a modal or sibling is over us
        var mp = _host.GetLocalMousePosition();
        return IsInside(mp) ? ScreenToCellD(mp) : null;
    }
    /// <summary>Stylus-seen gate: only a partial pressure or a tilt marks a stylus as seen.
    /// A live pressure is remembered, so samples without pressure keep the last one.</summary>
    internal void NotePenPressure(float pressure, Godot.Vector2 tilt) {
        // A sample at full pressure or at zero, with no tilt, does not mark a stylus. A
        // zero-pressure sample keeps the last remembered pressure.
        if ((pressure > 0f && pressure < 0.999f) || tilt != Godot.Vector2.Zero) _stylusSeen = true;
        if (pressure > 0f) _penPressure = pressure;
    }
    /// <summary>The same remembered-pressure latch for the touch path; only a tilt marks a
    /// stylus as seen.</summary>
    internal void NoteTouchPressure(float pressure, Godot.Vector2 tilt) {
        if (tilt != Godot.Vector2.Zero) _stylusSeen = true;
        if (pressure > 0f) _penPressure = pressure;
    }
    private double CurrentPressure => _stylusSeen && Builder.PaintTools.Prefs.UsePressure
        ? Math.Clamp(_penPressure, 0.02, 1.0) : 1.0;
    internal bool TryBeginPaintGesture(Godot.Vector2 screenPos) {
        // while the eyedropper is armed the tap samples the colour instead of stamping
        if (Builder.EyedropperArmed) { Builder.SampleColorAtCanvasPoint(screenPos); return true; }
        // Any open stroke is closed first, so two gestures are never open at once.
        if (_paintPointerDown) HandlePaintRelease(screenPos); // stray double-dispatch; never two gestures
        var layer = Builder.PaintLayer;
        Builder.PreparePaintSession();
        layer.Tools.ConstrainShapes = Godot.Input.IsKeyPressed(GodotKey.Shift);
        var cellD = ScreenToCellD(screenPos);
        // The layer is anchored before the point is converted through the layer's local frame.
        layer.AnchorNear(cellD.X, cellD.Y);
        var p = PaintCellAt(screenPos);
        // A refused start leaves the pointer state and accumulated input unchanged.
        if (!layer.PointerDown(p, CurrentPressure, GodotTime.GetTicksMsec(), BasePxPerCell * _zoom)) return false;
        _paintPointerDown = true;
        // only the MOUSE may drop its gesture when Input drops pressed-button state; a touch
        // finger releasing must not end a stroke that never received its own release
        _paintFromMouse = !_touchActive;
        // The setting is saved before it is overridden, so release and cancel can restore it.
        _accumulatedInputWas = Godot.Input.UseAccumulatedInput;
        Godot.Input.UseAccumulatedInput = false; // crisp point sequence at low FPS: no motion smoothing
        _host.QueueRedraw();
        return true;
    }
    /// <summary>Pointer motion during a paint stroke; the per-tick poll covers events
    /// this misses.</summary>
    internal bool HandlePaintMotionEvent(Godot.InputEventMouseMotion motion) {
        if (!_paintPointerDown) return false;
        _hoverPos = motion.Position;
        if (_paintFromMouse && (motion.ButtonMask & Godot.MouseButtonMask.Left) == 0) {
            // missed release (focus loss, lost capture): end the gesture rather
            // than strand an open one
            HandlePaintRelease(motion.Position);
            return true;
        }
        HandlePaintMotion(motion.Position);
        return true;
    }
    internal void HandlePaintMotion(Godot.Vector2 position) {
        var layer = Builder.PaintLayerIfCreated;
        if (layer is null) return;
        layer.Tools.ConstrainShapes = Godot.Input.IsKeyPressed(GodotKey.Shift); // squares/circles
        layer.PointerMove(PaintCellAt(position), CurrentPressure, GodotTime.GetTicksMsec());
    }
    internal void HandlePaintRelease(Godot.Vector2 position) {
        _paintPointerDown = false;
        // Accumulated input is restored even when there is no layer to release into.
        Godot.Input.UseAccumulatedInput = _accumulatedInputWas;
        var layer = Builder.PaintLayerIfCreated;
        if (layer is null) return;
        layer.PointerUp(PaintCellAt(position), CurrentPressure, GodotTime.GetTicksMsec());
        Builder.RefreshFabVisibility(); // a fresh shape / cleared drawing may flip the Draw FAB's gate
        _host.QueueRedraw();
    }
    /// <summary>Cancels an open stroke, leaving the layer to undo it, and restores the
    /// accumulated-input setting.</summary>
    internal void CancelPaintGesture() {
        if (!_paintPointerDown) return;
        _paintPointerDown = false;
        Godot.Input.UseAccumulatedInput = _accumulatedInputWas;
        Builder.PaintLayerIfCreated?.CancelGesture();
    }
    internal void TickPaint() {
        Builder.SyncPaintSessionBar();
        var layer = Builder.PaintLayerIfCreated;
        if (layer is null) return;
        bool drawing = Builder.IsDecalDrawModeActive;
        if (_paintPointerDown) {
            // a stroke must never outlive its input (OS menus, alt-tab, tool switch): a
            // mouse stroke whose button is no longer held is closed here, and leaving
            // draw mode cancels it
            bool mouseReleased = drawing && _paintFromMouse && !Godot.Input.IsMouseButtonPressed(GodotMouseButton.Left);
            if (!drawing || mouseReleased) {
                // The release point is the current mouse position, since the actual release event
                // was missed.
                if (drawing) HandlePaintRelease(_host.GetLocalMousePosition()); // close the stroke, don't abort it
                else CancelPaintGesture();
            }
        }
        if (drawing) layer.Tick(GodotTime.GetTicksMsec());
        Builder.TickPaintPrefs();
        if (SnapshotMode) return;
        float ppx = BasePxPerCell * _zoom;
        float cx = Size.X * 0.5f, cy = Size.Y * 0.5f;
        var (ox, oy) = layer.Origin;
        // Cell y grows upward and screen y downward, hence the minus. For example, with a width of
        // 800, ppx 20, ox 5 and pan.X 3, x = 400 + 2·20 = 440.
        var origin = new Godot.Vector2((float)(cx + (ox - _panCells.X) * ppx), (float)(cy - (oy - _panCells.Y) * ppx));
        // This converts the layer's own pixels per cell to screen pixels.
        layer.UpdateView(origin, ppx / layer.PixelsPerCell, new Godot.Rect2(Godot.Vector2.Zero, Size),
            drawing, (GodotColor)AppTheme.Accent);
    }
    /// <summary>A touch finger went down — starts a tap candidate unless one is armed inside
    /// the window; records the largest finger count seen.</summary>
    internal void NoteMultiTouchStart() {
        ulong now = GodotTime.GetTicksMsec();
        // A finger landing while a tap is armed and inside the window joins that tap instead of
        // restarting it.
        if (!_multiTapArmed || now - _multiTapStartMs > MultiTapMaxMs) {
            _multiTapArmed = true;
            _multiTapMoved = false;
            _multiTapFingers = 0;
            _multiTapStartMs = now;
            // With fewer than two fingers down, the focal point and distance keep their previous
            // values.
            if (TryTouchPair(out var a, out var b)) {
                _multiTapFocal = (a + b) * 0.5f;
                _multiTapDistance = a.DistanceTo(b);
            }
        }
        // The maximum is kept, so lifting fingers one at a time never lowers the count.
        _multiTapFingers = Math.Max(_multiTapFingers, _touchPoints.Count);
    }
    /// <summary>A drag between the paired fingers disqualifies the tap: either the focal point
    /// translated beyond the slop or the separation changed beyond it.</summary>
    internal void NoteMultiTouchMove(Godot.Vector2 focal, double distance) {
        if (!_multiTapArmed) return;
        float slop = AppTheme.S(14);
        if ((focal - _multiTapFocal).Length() > slop
            || Math.Abs(distance - _multiTapDistance) > slop) _multiTapMoved = true;
    }
    /// <summary>The last finger lifted — an unmoved tap within the window undoes with two
    /// fingers and redoes with three or more.</summary>
    internal void TryFinishMultiTouchTap() {
        if (!_multiTapArmed) return;
        // The tap is disarmed before any check, so every early return still ends the candidate.
        _multiTapArmed = false;
        if (_multiTapMoved) return;
        if (GodotTime.GetTicksMsec() - _multiTapStartMs > MultiTapMaxMs) return;
        if (!Builder.IsDecalDrawModeActive) return; // no decal toolset, nothing to undo/redo
        // A single-finger tap does nothing; exactly two undoes.
        if (_multiTapFingers == 2) Builder.PaintUndo();
        else if (_multiTapFingers >= 3) Builder.PaintRedo();
    }
    internal void DrawPaintOverlay(Godot.CanvasItem target) {
        var layer = Builder.PaintLayerIfCreated;
        if (layer is null || SnapshotMode || !Builder.IsDecalDrawModeActive) return;
        float ppx = BasePxPerCell * _zoom;
        float cx = Size.X * 0.5f, cy = Size.Y * 0.5f;
        var symT = layer.Tools;
        if (symT.Prefs.Symmetry != SymmetryMode.Off) {
            var axisLine = AppTheme.WithA(AppTheme.Accent, 0.55f);
            if (symT.Prefs.Symmetry is SymmetryMode.Vertical or SymmetryMode.Quad) {
                // The mirror axis is a vertical line at the layer origin plus the axis offset, in
                // screen space.
                float ax = (float)(cx + (layer.Origin.X - _panCells.X + layer.SymmetryAxisX) * ppx);
                target.DrawDashedLine(new Godot.Vector2(ax, 0f), new Godot.Vector2(ax, Size.Y), (GodotColor)axisLine, 1f, AppTheme.S(8));
            }
            if (symT.Prefs.Symmetry is SymmetryMode.Horizontal or SymmetryMode.Quad) {
                float ay = (float)(cy - (layer.Origin.Y - _panCells.Y + layer.SymmetryAxisY) * ppx);
                target.DrawDashedLine(new Godot.Vector2(0f, ay), new Godot.Vector2(Size.X, ay), (GodotColor)axisLine, 1f, AppTheme.S(8));
            }
        }
        if (_hoverPos is Godot.Vector2 h && IsInside(h)) {
            // eyedropper armed: a black-and-white ring marks the sample point, no brush ring
            if (Builder.EyedropperArmed) {
                float pickR = AppTheme.S(10f);
                target.DrawArc(h, pickR, 0, MathF.Tau, 32, GodotColors.Black, 3f);
                target.DrawArc(h, pickR, 0, MathF.Tau, 32, GodotColors.White, 1.2f);
                // The early return skips the brush ring while sampling.
                return;
            }
            var ps = symT;
            // Touch has no hover, so no brush ring is drawn.
            if (!ps.Prefs.ShowBrushCursor || !ps.ToolUsesBrush || _touchActive) return;
            // black+white sandwich in screen space: contrasts over any paint and the grid
            // without an accent tint competing with the palette's own swatch colours
            float rpx = (float)ps.CursorRadiusPx(ppx);
            target.DrawArc(h, rpx, 0, MathF.Tau, 64, AppTheme.WithA(GodotColors.Black, 0.6f), 2.4f);
            target.DrawArc(h, rpx, 0, MathF.Tau, 64, AppTheme.WithA(GodotColors.White, 0.9f), 1.1f);
            if (ps.Tool == PaintTool.Fill) {
                // a constant-size cross at the tap point, so flood fill keeps a visible hand-off point
                float fr = AppTheme.S(4);
                target.DrawLine(h - new Godot.Vector2(fr, fr), h + new Godot.Vector2(fr, fr), GodotColors.White, 1f);
                target.DrawLine(h - new Godot.Vector2(fr, -fr), h + new Godot.Vector2(fr, -fr), GodotColors.White, 1f);
            }
        }
    }

    // Clamps a palette placement to the embedded reach circle; false when it can't be placed.
    private bool ConstrainPalettePlacement(PartDef def, ref GridPart primary, bool fine) {
        // With no reach constraint, any placement is accepted unchanged.
        if (!Builder.HasEmbeddedReachConstraint) return true;
        var egroup = Builder.EmbeddedReachCircle;
        // There is a reach constraint but no circle, so the placement is rejected rather than
        // accepted unchecked.
        if (egroup is not (var center, var radius)) return false;
        var blueprint = Builder.Blueprint;
        bool mirrored = fine ? Builder.FineMirrorGhost(primary, def) is not null
            : Builder.TryGetMirrorPlacement(def, primary.GridX, out _, primary.Rotation);
        // The cached reach constraint is rebuilt whenever any field of this tuple changes. The
        // value tuple compares field by field, so a new blueprint instance, catalog generation,
        // frame or rotation each count as a change.
        var key = (blueprint, def, ActiveFrame, PartCatalog.Generation, fine, Builder.FineMode,
            mirrored, Builder.MirrorPlacementAxisX, primary.Rotation, primary.Mirrored);
        if (_paletteReachKey != key) {
            var seed = new GridPart(PartVariants.Template(def)) { InstanceId = "__eva_palette_seed", Rotation = primary.Rotation, Mirrored = primary.Mirrored };
            // The mirrored flag comes from the real column. If column 0 gives no mirror placement,
            // the seed moves to column 1 so the trial set still holds a mirror copy.
            if (mirrored && !Builder.TryGetMirrorPlacement(def, 0, out _, primary.Rotation)) seed = new GridPart(seed) { GridX = 1 };
            if (fine) seed = Builder.FineMode ? BuilderFinePlacement.PlaceAt(seed, def, seed.GridX * CellMetresD, 0)
                : BuilderPreciseEdit.Canonical(seed, def);
            int counter = 0;
            var parts = mirrored ? Builder.CatalogPlacementParts(def, seed, fine, ref counter, "p")
                : CompoundParts.Instantiate(seed);
            var originals = CompoundParts.Instantiate(seed).Select(part => part.InstanceId).ToHashSet();
            // The placed set is the parts the mirror placement adds on top of the seed's own
            // compound parts.
            var placed = parts.Where(part => !originals.Contains(part.InstanceId)).Select(part => part.InstanceId).ToHashSet();
            var trial = blueprint.With(parts: parts);
            _paletteReachConstraint = EvaDragReachConstraint.Create(trial, parts.Select(part => part.InstanceId).ToHashSet(),
                placed, FramePose.Identity);
            var origin = fine ? BuilderFinePlacement.TrueOrigin(seed, def)
                : (X: seed.GridX * CellMetresD, Y: seed.GridY * CellMetresD);
            // The seed origin is cached, so each later call only clamps the offset of the current
            // placement from it.
            _paletteReachOrigin = new Vec2D(origin.X, origin.Y);
            _paletteReachKey = key;
        }
        var trueOrigin = fine ? BuilderFinePlacement.TrueOrigin(primary, def)
            : (X: primary.GridX * CellMetresD, Y: primary.GridY * CellMetresD);
        var delta = new Vec2D(trueOrigin.X, trueOrigin.Y) - _paletteReachOrigin;
        // The reach circle centre is expressed in the active frame, where the trial parts live.
        var local = blueprint.PoseOfFrame(ActiveFrame).ApplyInverse(center);
        double step = fine ? Builder.PrecisionStepMetres : CellMetresD;
        var max = fine && Builder.FineMode ? -_paletteReachOrigin : Vec2D.Zero;
        Vec2D clamped = default;
        if (!_paletteReachConstraint.TryClampPlacement(delta, local, radius, out clamped, step, max)) return false;
        // An unclamped placement is left exactly as given, with no re-snap.
        if (clamped.Equals(delta)) return true;
        var correction = clamped - delta;
        primary = fine ? BuilderFinePlacement.Translate(primary, def, correction.X, correction.Y)
            : new GridPart(primary) { GridX = primary.GridX + (long)Math.Round(correction.X / CellMetresD), GridY = primary.GridY + (long)Math.Round(correction.Y / CellMetresD) };
        return true;
    }

    // Draws a dashed outline of the piston's full travel: the built footprint stretched along
    // the stroke axis to its travel length, growing away from the fixed end. A no-op when the
    // piston is already at full length.
    private void DrawPistonTravelGhost(GridBlueprint bp, GridPart piston, PartDef def, double gx, double gy) {
        double travel = PistonTravel.TravelLength(def, piston), built = PistonTravel.BuiltLength(def, piston);
        // Travel and built length within 1e-6 m are treated as equal, so no ghost is drawn.
        if (Math.Abs(travel - built) < 1e-6) return;
        var (fpx, fpy) = VirtualFootprint(piston, def);
        var (wlx, wsz) = PartPlacement.RotatedMetres(def, piston);
        double widthCells = wlx / CellMetresD, heightCells = wsz / CellMetresD;
        double extendCells = travel / CellMetresD;
        int lead = PartOrientation.WorldDirOfLocalFace(piston.Rotation, piston.Mirrored, 0);
        bool headFixed = JointTopology.PistonEndsOf(bp, piston.InstanceId).HeadFixed;
        bool alongY = lead is 0 or 2;
        // The XOR picks the end the ghost grows from. For example, with lead face 0 and the head
        // fixed, true ^ true is false, so the bottom edge moves to top - extendCells and the top
        // edge stays put.
        bool headOnLeftOrBottom = headFixed ^ (lead is 0 or 1);
        // The rotated footprint is centred within the virtual footprint. For example, fpx 3 and
        // widthCells 1 give left = gx + 1.
        double left = gx + (fpx - widthCells) * 0.5, bottom = gy + (fpy - heightCells) * 0.5;
        double right = left + widthCells, top = bottom + heightCells;
        if (alongY) {
            if (headOnLeftOrBottom) top = bottom + extendCells;
            else bottom = top - extendCells;
        } else {
            if (headOnLeftOrBottom) right = left + extendCells;
            else left = right - extendCells;
        }
        var sz = Size;
        float ppx = BasePxPerCell * _zoom;
        float x0 = (float)(sz.X * 0.5f + (left - _panCells.X) * ppx), x1 = (float)(sz.X * 0.5f + (right - _panCells.X) * ppx);
        // Screen y is flipped, so the top edge maps to the smaller y.
        float y0 = (float)(sz.Y * 0.5f - (top - _panCells.Y) * ppx), y1 = (float)(sz.Y * 0.5f - (bottom - _panCells.Y) * ppx);
        var col = AppTheme.WithA(AppTheme.Accent, 0.85f);
        float orbW = AppTheme.S(1.5f), orbDash = AppTheme.S(6f);
        _host.DrawDashedLine(new Godot.Vector2(x0, y0), new Godot.Vector2(x1, y0), (GodotColor)col, orbW, orbDash);
        _host.DrawDashedLine(new Godot.Vector2(x1, y0), new Godot.Vector2(x1, y1), (GodotColor)col, orbW, orbDash);
        _host.DrawDashedLine(new Godot.Vector2(x1, y1), new Godot.Vector2(x0, y1), (GodotColor)col, orbW, orbDash);
        _host.DrawDashedLine(new Godot.Vector2(x0, y1), new Godot.Vector2(x0, y0), (GodotColor)col, orbW, orbDash);
    }
}
