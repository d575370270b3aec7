using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Engine;

namespace GarleZa.UI;
internal sealed partial class GridCanvasController
{
    private static readonly Dictionary<string, bool> NoDecalAutoTargets = new();
    private static readonly Godot.Color GizmoAccent = new Color(0.35f, 0.85f, 1f, 1f);
    private static readonly Godot.Color CollisionRed = new Color(0.95f, 0.40f, 0.35f, 1f);
    /// <summary>The outline around a part that overlaps another.</summary>
    private static readonly Godot.Color OverlapOutlineRed = new Color(1f, 0.25f, 0.18f, 1f);
    private static readonly Godot.Color LassoFill = MarqueeChrome.Fill;
    /// <summary>Border of the collider overlay.</summary>
    private static readonly Godot.Color ColliderOverlayGreen = new Color(0.54f, 1f, 0.42f, 0.95f);
    private static readonly Godot.Color ThrustCentreMarker = AppTheme.Deck.Magenta;
    private static readonly UiColor AttachEdgeColour = AppTheme.Green;
    private static readonly UiColor DisconnectedEdgeColour = AppTheme.Danger;
    /// <summary>The grid shader, loaded on first use.</summary>
    private static readonly LazyResource<Shader> GridShaderResource = new("res://assets/shaders/builder_grid.gdshader");
    /// <summary>The vacuum variant of <see cref="GridShaderResource"/>.</summary>
    private static readonly LazyResource<Shader> EvaGridShaderResource = new("res://assets/shaders/builder_grid_eva.gdshader");
    private static readonly Godot.StringName SnPanCells = "pan_cells";
    private static readonly Godot.StringName SnFineStepCells = "fine_step_cells";
    private static readonly Godot.StringName SnPxPerCell = "px_per_cell";
    private static readonly Godot.StringName SnCanvasSize = "canvas_size";
    private static readonly Godot.StringName SnClipCircle = "clip_circle";
    private static readonly Godot.StringName SnReveal = "reveal";
    private static readonly Godot.StringName SnRevealReach = "reveal_reach";
    private static readonly Godot.StringName SnLiveTurn = "live_turn";

    public void Process(double delta)
    {
        if (Builder.ExternalWorldView)
        {
            Builder.SyncExternalWorldView();
            // The pointer is only stepped while the grid is not closing.
            if (_gridCloseDone == null)
                StepExternalWorldPointer();

            StepGridReveal();

            // Redraw the preview as soon as the reach circle moves a cell or
            // changes radius.
            if (Builder.TryEmbeddedReachCells(out var reachNow, out var reachR)
                && (Math.Abs(reachNow.X - _gridReachSeen.X) > ReachRedrawCells
                    || Math.Abs(reachNow.Y - _gridReachSeen.Y) > ReachRedrawCells
                    || reachR != _gridReachRadiusSeen))
            {
                _gridReachSeen = reachNow;
                _gridReachRadiusSeen = reachR;
                QueuePanRedraw();
            }

            // The backdrop redraws when the mirror line moves.
            if (Builder.MirrorLineXOnActiveGrid is var mirror && mirror != _drawnMirrorAxis)
            {
                _drawnMirrorAxis = mirror;
                _backdrop?.QueueRedraw();
            }
        }
        else
        {
            StepPendingFrameInView();
            StepPendingFramePartsInView();
            StepPendingKeepSelectionInView();
            StepPendingTransformFit();
        }

        StepDeployPreviewTween(delta);
        StepCabinLightsPreviewTween(delta);
        StepLightGlow(delta);
        StepEngineToggleFlashes(delta);

        // A drag can begin off canvas yet reach the edge, so the pointer is
        // sampled rather than trusted to a `MouseMotion` event arriving the
        // instant it leaves the canvas.
        if (Input.IsMouseButtonPressed(MouseButton.Left)
            || Input.IsMouseButtonPressed(MouseButton.Right)
            || Input.IsMouseButtonPressed(MouseButton.Middle))
            HandlePointerMotion(_host.GetLocalMousePosition());

        // Dragging to the window edge pans the canvas.
        if (!Builder.ExternalWorldView) StepDragAutoPan(delta);
        StepPartsLayerSettle();
        StepArtworkArrivals();
        TickPaint();

        // A press held still on a part opens its info.
        if (_pendingPartPressId != null && !_pendingPartMoved
            && !_pendingPartInfoShown
            && !_touchPinching
            && LongPressOpensPartInfo
            && Time.GetTicksMsec() - _pendingPartPressTickMs >= 400)
        {
            var onPart = Builder.FindPartForInfo(_pendingPartPressId);
            var info = onPart == null ? null : PartCatalog.Resolve(onPart);
            if (info != null)
            {
                // The selection from before the touch comes back, so the press does not leave it
                // changed.
                Builder.RestoreSelection(_preTouchSelection);
                // The move and resize are cancelled, so the drag does not continue under the
                // panel.
                _movingPart = false;
                _resizingTank = false;
                // The panel is placed from the press point converted to global canvas coordinates.
                var global = _host.GetGlobalTransformWithCanvas() * _pendingPartPressPos;
                Builder.ShowPartInfo(info, global, onPart);
                // One long-press, one panel.
                _pendingPartInfoShown = true;
            }
        }
    }
    private GridCanvas.EngineFlashSprite FeedbackFor(string instanceId)
    {
        // There is at most one feedback node per instance id, and it is reused while it lives.
        if (!_engineFlashes.TryGetValue(instanceId, out var burst))
        {
            burst = new GridCanvas.EngineFlashSprite { Controller = this, EnginePartId = instanceId, Name = "EngineFlash" };
            _host.AddChild(burst);
            _engineFlashes[instanceId] = burst;
        }
        return burst;
    }

    /// <summary>
    /// Flash a part just switched on or off from the right panel, so the
    /// change shows on canvas.
    /// </summary>
    public void FlashEngineToggle(string instanceId, bool enabled)
    {
        var burst = FeedbackFor(instanceId);
        burst.Enabled = enabled;
        // A plain toggle flash lasts 1 second of Remaining.
        burst.Remaining = 1.0;
        // Moving the node to the last child index draws it above its siblings.
        _host.MoveChild(burst, -1);
        GuidanceFeedbackStyle.ApplyPartTint(burst,
            EngineToggleFlashStyle.Modulate(enabled, burst.Remaining), force: false);
        burst.QueueRedraw();
    }

    /// <summary>
    /// Flash every part of a retained section as switched on, for longer than
    /// a plain toggle flash.
    /// </summary>
    public void FlashRetainedSection(IEnumerable<string> partIds)
    {
        foreach (var id in partIds)
        {
            FlashEngineToggle(id, enabled: true);
            // This must come after FlashEngineToggle, which resets Remaining to 1.0. The next step
            // recomputes the tint for the longer flash.
            FeedbackFor(id).Remaining = 3.0;
        }
    }

    private void StepEngineToggleFlashes(double delta)
    {
        _partFeedbackIds.Clear();
        _stagingGlowScratch.Clear();

        string active = null;
        // In snapshot mode both lists stay empty. Held nodes then expire, and the shared staging
        // glow hides.
        if (!SnapshotMode)
        {
            // The guidance part.
            var guidance = Builder.GuidancePart;
            if (guidance is not null)
            {
                active = guidance.InstanceId;
                _partFeedbackIds.Add(active);
            }

            // Parts flagged by the issue list.
            Builder.AddIssueHighlightIds(_partFeedbackIds);

            // Staging highlights: a part still flashing keeps its own node,
            // the rest go to the shared staging glow.
            var staging = Builder.StagingHighlightIds;
            if (staging != null)
            {
                for (int i = 0; i < staging.Count; i++)
                {
                    var id = staging[i];
                    // An id that is already guidance or issue feedback is skipped, so it never
                    // glows twice.
                    if (!_partFeedbackIds.Contains(id))
                    {
                        if (_engineFlashes.TryGetValue(id, out var flashing)
                            && flashing.Remaining > 0.0)
                        {
                            _partFeedbackIds.Add(id);
                        }
                        else
                        {
                            _stagingGlowScratch.Add(id);
                        }
                    }
                }
            }
        }
        // This reads _stagingGlowScratch, so it must run after the scratch is filled above.
        StepStagingGlow(delta);

        // Every held id gets a node, which is created on first need, before the flashes are
        // stepped.
        foreach (var id in _partFeedbackIds)
            FeedbackFor(id);

        if (_engineFlashes.Count == 0) return;
        _engineFlashDone.Clear();
        foreach (var (instanceId, burst) in _engineFlashes)
        {
            burst.Remaining = Math.Max(0, burst.Remaining - delta);
            var feedback = _partFeedbackIds.Contains(instanceId);
            // The pulse only runs while a feedback part's flash is over. Any other state resets
            // it, so the pulse starts from zero when a flash ends.
            if (feedback && burst.Remaining <= 0.0) burst.PulseElapsed += delta;
            else burst.PulseElapsed = 0.0;
            // The node is released once its flash is spent and no feedback holds it, or as soon as
            // its part has left the blueprint.
            if ((burst.Remaining <= 0.0 && !feedback)
                || Builder.Blueprint.ByInstanceId(instanceId) == null)
            {
                _engineFlashDone.Add(instanceId);
            }
            else if (burst.Remaining <= 0.0 && instanceId != active)
            {
                if (Builder.IsIssueHighlighted(instanceId))
                {
                    // Issue highlight in the issue's own colour.
                    GuidanceFeedbackStyle.ApplyPartGlow(burst,
                        (Color)Builder.IssueHighlightTint, GuidanceFeedbackStyle.IssueGlow(burst.PulseElapsed,
                            Builder.IssueHighlightIsError));
                }
                else
                {
                    GuidanceFeedbackStyle.ApplyPartGlow(burst,
                        (Color)AppTheme.AccentBrightOnArtwork,
                        GuidanceFeedbackStyle.StagingGlow(burst.PulseElapsed));
                }
            }
            else
            {
                // During a flash the toggle colour fades with Remaining. After it, the feedback
                // pulse takes over, and the tint is forced only then.
                var tint = burst.Remaining > 0.0
                    ? EngineToggleFlashStyle.Modulate(burst.Enabled, burst.Remaining)
                    : GuidanceFeedbackStyle.PartTint(burst.PulseElapsed);
                GuidanceFeedbackStyle.ApplyPartTint(burst, tint,
                    burst.Remaining <= 0.0);
            }
        }
        // Removal waits until the loop ends, because changing a Dictionary while it is being
        // enumerated throws.
        foreach (var id in _engineFlashDone)
        {
            _engineFlashes[id].Hide();
            _engineFlashes[id].QueueFree();
            _engineFlashes.Remove(id);
        }
    }

    /// <summary>Test/diagnostic shim: how many panel-driven staging glows are
    /// live right now.</summary>
    internal int DevStagingGlowCount => _stagingGlowIds.Count;

    /// <summary>
    /// One pulsing glow node shared by every concurrently staging slot.
    /// Spawned once and kept; a change of ids, blueprint, frame or catalog
    /// generation redraws it, otherwise it is carried with the view.
    /// </summary>
    private void StepStagingGlow(double delta)
    {
        var next = _stagingGlowScratch;
        // The comparison is by position, so reordered ids also count as a change.
        bool dirty = next.Count != _stagingGlowIds.Count;
        for (int i = 0; !dirty && i < next.Count; i++)
        {
            if (next[i] != _stagingGlowIds[i]) dirty = true;
        }
        if (dirty)
        {
            // The pulse restarts only when going from no ids to some, so changing the set mid-glow
            // does not jump the breathing.
            if (_stagingGlowIds.Count == 0) _stagingGlowPulse = 0.0; // a fresh build breathes anew
            _stagingGlowIds.Clear();
            _stagingGlowIds.AddRange(next);
            _stagingGlowDirty = true;
        }

        // The node is hidden rather than freed, so it can be reused later.
        if (_stagingGlowIds.Count == 0)
        {
            if (_stagingGlow is { Visible: true }) _stagingGlow.Visible = false;
            return;
        }

        if (_stagingGlow == null)
        {
            _stagingGlow = new GridCanvas.EngineFlashSprite { Controller = this, Name = "StagingGlow" };
            _host.AddChild(_stagingGlow);
            _stagingGlowDirty = true;
        }
        var node = _stagingGlow;
        // Content drawn before the node was hidden may be stale, so becoming visible forces a
        // redraw.
        if (!node.Visible) { node.Visible = true; _stagingGlowDirty = true; }

        _stagingGlowPulse += delta;
        GuidanceFeedbackStyle.ApplyPartGlow(node, (Color)AppTheme.AccentBrightOnArtwork,
            GuidanceFeedbackStyle.StagingGlow(_stagingGlowPulse));

        // A new blueprint, frame or catalog generation can reuse every id
        // while the silhouettes change, so it is redrawn.
        if (!ReferenceEquals(Builder.Blueprint, _stagingGlowBlueprint)
            || ActiveFrame != _stagingGlowFrame
            || PartCatalog.Generation != _stagingGlowGeneration)
        {
            _stagingGlowDirty = true;
        }

        // The glow shares the parts layer's local space, so the same
        // transform carries it.
        var glowView = CurrentView();
        // When nothing changed but the view, the node is moved and scaled from the recorded view
        // rather than redrawn.
        if (!_stagingGlowDirty && _stagingGlowRecorded
            && _stagingGlowView.CanCarryTo(glowView, 0.0, false, false))
        {
            // When a settle is due, the node is redrawn instead of carried.
            bool watched = !DevHoldCarry
                && _settle.Due(_stagingGlowView, glowView, Time.GetTicksMsec(), ViewGestureHeld);
            if (!watched)
            {
                var (ss, px, py) = _stagingGlowView.CarryTo(glowView);
                var p = new Vector2((float)px, (float)py);
                var s = new Vector2((float)ss, (float)ss);
                if (node.Position != p) node.Position = p;
                if (node.Scale != s) node.Scale = s;
                return;
            }
        }

        node.QueueRedraw();
    }

    /// <summary>
    /// The shared staging glow: the silhouette of every staging part, each
    /// drawn at its own transform, recording the view and build it was drawn
    /// for.
    /// </summary>
    private void DrawStagingGlow(GridCanvas.EngineFlashSprite node)
    {
        var bp = Builder.Blueprint;
        _stagingGlowView = CurrentView();
        _stagingGlowRecorded = true;
        _stagingGlowDirty = false;
        _stagingGlowBlueprint = bp;
        _stagingGlowFrame = ActiveFrame;
        _stagingGlowGeneration = PartCatalog.Generation;

        // A redraw draws at the current view, so the carry starts again from an identity
        // transform.
        node.Position = Vector2.Zero;
        node.Scale = Vector2.One;

        for (int i = 0; i < _stagingGlowIds.Count; i++)
        {
            var p = bp.ByInstanceId(_stagingGlowIds[i]);
            if (p == null || PartHidden(p)) continue;
            var def = PartCatalog.Resolve(p);
            if (def == null) continue;
            // Each part starts from identity, because drawing a silhouette can leave a transform
            // set on the node.
            node.DrawSetTransformMatrix(Transform2D.Identity);
            DrawPartSilhouette(node, p, def);
        }
        // Leave the node's transform identity for the next frame's carry.
        node.DrawSetTransformMatrix(Transform2D.Identity);
    }

    internal void DrawEngineFlash(GridCanvas.EngineFlashSprite node)
    {
        BeginDrawSize();
        // The finally block pairs EndDrawSize with BeginDrawSize even on the staging glow's early
        // return.
        try
        {
            if (ReferenceEquals(node, _stagingGlow))
            {
                DrawStagingGlow(node);
                return;
            }
            DrawPartFeedback(node);
        }
        finally
        {
            EndDrawSize();
        }
    }

    /// <summary>Draws the silhouette of the part a feedback node belongs to.</summary>
    private void DrawPartFeedback(GridCanvas.EngineFlashSprite node)
    {
        PartDef def=null;
        var p=Builder.Blueprint.ByInstanceId(node.EnginePartId);
        if (p == null || PartHidden(p)) return;
        def=PartCatalog.Resolve(p);
        if (def == null) return;
        DrawPartSilhouette(node, p, def);
    }

    /// <summary>Draw one part's full silhouette at its authored transform — the
    /// shape the staging glow and feedback nodes are drawn with.</summary>
    private void DrawPartSilhouette(CanvasItem node, GridPart p, PartDef def)
    {
        // A running tween wins. Otherwise the part shows fully deployed or folded according to its
        // spawn state.
        double fraction = _deployFractions.TryGetValue(p.InstanceId, out var animated)
            ? animated
            : p.DeployedAtSpawn ? 1.0 : 0.0;
        var (x, y) = PartAnchor(p, def);
        var (wOverride, hOverride) = FreeMetresOf(p, def);
        // Fairings take their visual taper, other parts their tank taper.
        (def.Category == PartCategory.Fairing
            ? FairingVisualTaperResolver.Resolve(Builder.Blueprint)
            : TankTaperResolver.Resolve(Builder.Blueprint)).TryGetValue(p.InstanceId, out TankTaper taper);
        // A cargo bay with open doors draws those instead of a closed door.
        SetFrame(p);
        if (p.FairingIsCargoBay && OpenBayOf(Builder.Blueprint, p) is { } bay)
        {
            // The open-bay draw goes to _drawTarget, so it is pointed at this node and then put
            // back.
            var target = _drawTarget;
            _drawTarget = node;
            DrawOpenBayDoors(p, def, bay, taper, BlueprintPartPainter.BodyAlpha(def));
            _drawTarget = target;
        }
        else DrawPart(x, y, def, p.Rotation,
            Colors.White, taper, p.Mirrored, p.SkinId, fraction,
            _cabinLightFractions.GetValueOrDefault(p.InstanceId),
            null, null, wOverride, hOverride,
            p.FreeAngleDeg,
            p.TintRgb, p.MarkingStyleId, p.SurfaceStyleId, p.BaseStyleId,
            FairingHalves.HidesCentreSeam(p), node,
            p.CornerOffsetsMetres, p.InstanceId,
            SolidPropellant.IsSolidLoaded(p, def),
            def.Piston != null ? PistonTravel.TravelLength(def, p) : 0.0,
            def.Crew is { OpenSeat: true } && CrewSeats.EffectiveLaunchCount(def, p) > 0,
            false,
            CrewSpecies.ForSeat(p.CrewSpeciesCodes, 0) == "alien",
            EngineGimbal.CentreRad(p, def));
        _framed = false;
        _frameXf = Transform2D.Identity;
        // A separator also draws the engine sleeves over its silhouette.
        if (def.ActsAsSeparator)
        {
            node.DrawSetTransformMatrix(Transform2D.Identity);
            DrawEngineSleeves(Builder.Blueprint, EngineSleeveResolver.Resolve(Builder.Blueprint),
                null, node, p.InstanceId);
        }
    }

    /// <summary>
    /// Screen y grows downward while metres grow upward, hence the subtraction. For example, origin
    /// (100, 200) at 10 px/m maps (1, 2) to (110, 180).
    /// </summary>
    private static Vector2 ToScreen(double mx, double my, ref ScreenMapping mapping)
    {
        return new Vector2((float)(mapping.originPx.X + mx * mapping.pxPerMetre),
            (float)(mapping.originPx.Y - my * mapping.pxPerMetre));
    }
    /// <summary>
    /// One edge test of parametric segment clipping. t0 and t1 bound the visible part of the
    /// segment. A negative p raises t0, a positive p lowers t1, and false means the segment misses.
    /// For example, p = -2 and q = -1 give t = 0.5, which lifts t0 to 0.5 if t1 is at least 0.5.
    /// </summary>
    internal static bool ClipEdge(double p, double q, ref double t0, ref double t1)
    {
        if (p == 0.0) return q >= 0.0; // parallel: inside only if q is non-negative
        double t = q / p;
        if (p < 0.0)
        {
            if (t > t1) return false;
            if (t > t0) t0 = t; // entering here
        }
        else
        {
            if (t < t0) return false;
            if (t < t1) t1 = t;
        }
        return true;
    }
    private static void AddLocalPoint(Vec2D localUp, ref OutlineSink sink, ref OutlinePart part)
    {
        // A mirrored part mirrors the direction as well.
        if (part.p.Mirrored) localUp = new Vec2D(-localUp.X, localUp.Y);
        // Mirroring is applied before the turn and the frame, so it happens in the part's own
        // axes.
        var world = part.frame.Apply(part.centre + part.turn.Turn(localUp));
        // Points that are not finite are dropped.
        if (double.IsFinite(world.X) && double.IsFinite(world.Y)) sink.points.Add(world);
    }
    private static void AddTaperedPoint(double x, double y, ref OutlineSink sink, ref OutlinePart part)
    {
        // On a tapered part the point follows the tapered sides.
        if (part.taper is not null && part.w > 0.0 && part.h > 0.0)
        {
            // t runs from 0 at y = -h/2 to 1 at y = +h/2, blending the top insets into the bottom
            // ones. For example, with w = 2, top insets 0 and bottom insets 0.2, the point at y =
            // h/2 maps x = -1 to -0.8 and x = 1 to 0.8.
            double t = (y + part.h * 0.5) / part.h;
            double inset = part.taper.TopLeftInset +
                (part.taper.BottomLeftInset - part.taper.TopLeftInset) * t;
            double outInset = part.taper.TopRightInset +
                (part.taper.BottomRightInset - part.taper.TopRightInset) * t;
            x = -part.w * 0.5 + inset
                + (x / part.w + 0.5) * (part.w - inset - outInset);
        }
        AddLocalPoint(new Vec2D(x, -y), ref sink, ref part);
    }
    private static void AddPiecePoint(double u, double v, ref OutlineSink sink, ref OutlinePart part, ref OutlinePiece art)
    {
        // Mirrored art reads from its own right.
        if (art.piece.MirroredArt) u = 1.0 - u;
        // u runs along the top edge and v down the left edge, so (u, v) spans the piece's
        // parallelogram. Y is negated to point up and then scaled.
        var local = art.piece.TopLeft
            + (art.piece.TopRight - art.piece.TopLeft) * u
            + (art.piece.BottomLeft - art.piece.TopLeft) * v;
        AddLocalPoint(new Vec2D(local.X * part.sx, -local.Y * part.sy), ref sink, ref part);
    }

    /// <summary>
    /// Owner-side cache state for a <see cref="GridCanvas.GridPartsLayer"/>.
    /// </summary>
    private sealed class PartsLayerState
    {
        public readonly GridCanvas.GridPartsLayer Node;
        public bool Recorded;
        public PartsLayerView View;
        public bool BakesPixels;
        public GridBlueprint Blueprint;
        public string Frame;
        public int CatalogGeneration;
        public PartsSegment Segment;
        /// <summary>
        /// The topology the overlap set was maintained against; null when
        /// never derived.
        /// </summary>
        public GridBlueprint Topology;
        /// <summary>
        /// The drag stamp the <see cref="Overlaps"/> set was synced at, or 0
        /// when it has not been synced.
        /// </summary>
        public int DragStamp;
        /// <summary>
        /// A new state starts as culled.
        /// </summary>
        public bool Culled = true;
        /// <summary>
        /// The ids of overlapping parts.
        /// </summary>
        public readonly HashSet<string> Overlaps = [];

        public PartsLayerState(GridCanvas.GridPartsLayer node)
        {
            Node = node;
        }
    }

    private readonly struct SizeArrowLayout
    {
        public required Vector2 Shrink { get; init; }
        public required Vector2 Grow { get; init; }
        public required float Radius { get; init; }
        public required Rect2 Visible { get; init; }
        public required Transform2D CanvasToViewport { get; init; }
        public required bool QuarterTurned { get; init; }
        public required PartDef ShrinkTo { get; init; }
        public required PartDef GrowTo { get; init; }
    }

    private sealed partial record ImportOutline(GridPart[] Parts, TankTaper[] Tapers, Vec2D[] Hull);

    #region Tick / pan / zoom / drag
    private void StepDragAutoPan(double delta)
    {
        bool paletteDrag = _paletteDragPart != null || _paletteDragDecalAssetId != null;
        // A zero or negative delta, or no drag of any kind, never pans.
        if (delta <= 0 || (!paletteDrag && !_movingPart && !_movingDecal && !_lassoing)) return;

        bool partDrag = BuilderPartDragGate.CanMove(
            _movingPart, _pendingPartPressId != null, _pendingPartMoved);
        // Palette drags use their own pointer sample; part and decal drags
        // the hover position; a lasso its current corner.
        Vector2? pointer;
        if (paletteDrag && _paletteDragPointerPos is { } pp)
            pointer = pp;
        else if ((partDrag || _movingDecal) && _hoverPos is { } hp)
            pointer = hp;
        else if (_lassoing)
            pointer = _lassoCurrent;
        else return;
        // When embedded, the edge test is made in the containing viewport's
        // coordinates.
        bool embedded = _host.GetGlobalTransform().Rotation != 0f;
        Vector2 winPoint = embedded ? ToGlobal(pointer.Value) : pointer.Value;
        Vector2 winSize = embedded ? _host.GetViewportRect().Size : Size;
        // Without desktop auto-pan, a pointer off the canvas never pans.
        if (!_desktopPartDragAutoPan)
        {
            bool onCanvas = embedded ? new Rect2(Vector2.Zero, winSize).HasPoint(winPoint) : IsInside(pointer.Value);
            if (!onCanvas) return;
        }

        var (horizontal, vertical) = BuilderPartDragAutoPan.Velocity(winPoint.X, winPoint.Y, winSize.X, winSize.Y,
            PartDragAutoPanEdgePixels, PartDragAutoPanMaxPixelsPerSecond,
            _desktopPartDragAutoPan ? 3.0 : 1.0);
        if (horizontal == 0 && vertical == 0) return;

        // The step is capped, so a long frame hitch pans no further than one capped step.
        double step = Math.Min(delta, PartDragAutoPanMaxDeltaSeconds);
        var shift = new Vector2((float)(horizontal * step), (float)(vertical * step));
        // Only the basis is inverted, so the shift stays a direction with no translation.
        if (embedded) shift = _host.GetGlobalTransform().BasisXformInv(shift);
        float pixelsPerCell = BasePxPerCell * _zoom;
        // Screen y is flipped into cell y. For example, at 32 px per cell a 64 px shift is 2
        // cells.
        PanByCells((double)shift.X / pixelsPerCell, (double)(-shift.Y) / pixelsPerCell);

        if (_paletteDragPart != null) RefreshPalettePartTopologyPreview();
        else if (partDrag) UpdatePartDragPreview(pointer.Value);
        else if (_movingDecal) UpdateDecalDragMove(pointer.Value);
        else if (_lassoing)
        {
            // The marquee's start moves by the same shift the pan applied, so
            // it stays put on screen while the selection re-sweeps.
            _lassoStart -= shift;
            QueuePanRedraw();
            return;
        }
        _host.QueueRedraw();
    }

    /// <summary>
    /// Walk each part's deploy tween toward its target fraction. Authors the
    /// parts layer's deploy fold list, so touching it redraws that layer.
    /// </summary>
    private void StepDeployPreviewTween(double delta)
    {
        var bp = Builder?.Blueprint;
        if (bp == null) return;
        var generation = PartCatalog.Generation;
        // The deployable parts are collected once per blueprint and catalog
        // generation.
        if (!ReferenceEquals(bp, _deployPartsSource)
            || generation != _deployPartsCatalogGeneration)
        {
            _deployPartsSource = bp;
            _deployPartsCatalogGeneration = generation;
            _deploySettled = false;
            _deployParts.Clear();
            foreach (var p in bp.Parts)
            {
                var def = PartCatalog.Resolve(p);
                if (def?.Deploy != null) _deployParts.Add((p, def));
            }
        }

        // Skip the frame once every tween has reached its target.
        if (_deploySettled) return;
        bool any = false;
        _deploySeenScratch.Clear();
        for (int i = 0; i < _deployParts.Count; i++)
        {
            var (p, def) = _deployParts[i];
            _deploySeenScratch.Add(p.InstanceId);

            double target = p.DeployedAtSpawn ? 1.0 : 0.0;
            if (!_deployFractions.TryGetValue(p.InstanceId, out var fraction))
            {
                // First sight adopts its current state rather than animating.
                _deployFractions[p.InstanceId] = target;
                continue;
            }
            if (fraction == target) continue;
            // Each frame moves the fraction by delta over the deploy time, floored at
            // ReachRedrawCells, so a full swing from 0 to 1 takes that long. For example, a 2 s
            // deploy at 60 fps (delta about 0.0167) moves about 0.0083 a frame, when 2 exceeds the
            // floor.
            double step = delta / Math.Max(ReachRedrawCells, def.Deploy.DeploySeconds);
            fraction = fraction < target
                ? Math.Min(target, fraction + step)
                : Math.Max(target, fraction - step);
            _deployFractions[p.InstanceId] = fraction;
            // A locked import part changing its deploy fraction drops the cached import outline,
            // so that outline is built again.
            if (Builder.IsLockedImportPart(p.InstanceId)) _importOutlineBlueprint = null;
            any = true;
        }
        // Drop tweens of parts no longer in the blueprint.
        if (_deployFractions.Count > _deploySeenScratch.Count)
        {
            _deployPruneScratch.Clear();
            foreach (var id in _deployFractions.Keys)
                if (!_deploySeenScratch.Contains(id)) _deployPruneScratch.Add(id);
            foreach (var id in _deployPruneScratch) _deployFractions.Remove(id);
        }
        // A first-sight entry does not count as movement. Here only a change of blueprint or
        // catalog generation clears this flag again.
        _deploySettled = !any;
        if (any) _host.QueueRedraw();   // authors the deploy fold list (parts layer)
    }

    /// <summary>
    /// Walk each lit part's cabin-light tween toward its target fraction — a
    /// fade rather than a snap. Authors the parts layer's deploy fold list
    /// (cabin lights ride it), so touching it redraws that layer.
    /// </summary>
    private void StepCabinLightsPreviewTween(double delta)
    {
        var bp = Builder?.Blueprint;
        if (bp == null) return;
        var generation = PartCatalog.Generation;
        // Every LIT part, memoised the same way the deploy walk is above.
        if (!ReferenceEquals(bp, _cabinLightsPartsSource)
            || generation != _cabinLightsPartsCatalogGeneration)
        {
            _cabinLightsPartsSource = bp;
            _cabinLightsPartsCatalogGeneration = generation;
            _cabinLightsSettled = false;
            _cabinLightsParts.Clear();
            foreach (var p in bp.Parts)
                if (PartCatalog.Resolve(p)?.TextureLitRef != null)
                    _cabinLightsParts.Add(p);
        }

        if (_cabinLightsSettled) return;   // every fade has landed — nothing to walk
        bool any = false;
        _deploySeenScratch.Clear();          // shared with the deploy walk above (sequential)
        // A full fade from 0 to 1 takes 0.25 s. At 60 fps (delta about 0.0167) that is about 0.067
        // a frame, or roughly 15 frames.
        double step = delta / 0.25;
        for (int i = 0; i < _cabinLightsParts.Count; i++)
        {
            var p = _cabinLightsParts[i];
            _deploySeenScratch.Add(p.InstanceId);
            double target = p.CabinLightsOn ? 1.0 : 0.0;
            if (!_cabinLightFractions.TryGetValue(p.InstanceId, out var fraction))
            {
                // First sight adopts its current state rather than fading in.
                _cabinLightFractions[p.InstanceId] = target;
                continue;
            }
            if (fraction == target) continue;
            fraction = fraction < target
                ? Math.Min(target, fraction + step)
                : Math.Max(target, fraction - step);
            _cabinLightFractions[p.InstanceId] = fraction;
            any = true;
        }
        // Drop entries for parts no longer in the blueprint.
        if (_cabinLightFractions.Count > _deploySeenScratch.Count)
        {
            _deployPruneScratch.Clear();
            foreach (var id in _cabinLightFractions.Keys)
                if (!_deploySeenScratch.Contains(id)) _deployPruneScratch.Add(id);
            foreach (var id in _deployPruneScratch) _cabinLightFractions.Remove(id);
        }
        _cabinLightsSettled = !any;
        if (any) _host.QueueRedraw();   // authors the deploy fold list (parts layer)
    }

    #endregion
}
