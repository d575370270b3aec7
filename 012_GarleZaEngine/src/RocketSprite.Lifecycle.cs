/*
 * Draws a rocket vessel as a Godot node and drives its per-frame visual lifecycle. _Ready creates
 * the child renderers. _Process advances timers and animations, rebuilds chain groups and lifted
 * parts when their keys change, and queues either a full redraw or only a scorch redraw; setting
 * Vessel forces the full redraw on the next frame. _Draw then either draws the paint partition or
 * replays recorded root items, which dispatch to part, decal, scorch, sleeve and door drawing.
 * DrawPart draws each part in its own centred, unrotated frame and picks a taper, warped-raster,
 * impostor or plain renderer path. The guidance helpers turn part silhouettes into axis-aligned
 * rectangles.
 */
using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Net.Presentation;

namespace GarleZa.Engine;

public partial class RocketSprite : Node2D
{
    /// <summary>
    /// Replays the recorded items in the half-open range [from, to) onto a canvas. A null group
    /// means the root canvas, where parts follow their live pose; otherwise the items draw inside a
    /// chain group whose transform _Process sets from the pose.
    /// </summary>
    private void ReplayRootItems(CanvasItem canvas, List<RootItem> items, int from, int to,
        ChainGroupSprite group = null, bool lifted = false)
    {
        // An empty or inverted range, or a vessel with no blueprint, draws nothing.
        if (from >= to) return;
        GridBlueprint bp = Vessel.Blueprint;
        if (bp == null) return;
        GridBlueprintPhysics bb = Vessel.Physics;
        // Centres the drawing on the physics bounding box. For example, BboxMin.X -1 and BboxMax.X
        // 3 give offX 1.0. With no physics there is no shift.
        double offX = bb == null
                        ? 0.0
                        : (bb.BboxMin.Item1 + bb.BboxMax.Item1) * 0.5;
        double offY = bb == null
                        ? 0.0
                        : (bb.BboxMin.Item2 + bb.BboxMax.Item2) * 0.5;
        // Metres per grid cell, the same 0.2 that DrawRootPart multiplies grid coordinates by.
        const float cell = 0.2f;
        var coveredEngines = VesselFuel.CoveredEngineIds(bp);
        // Scorch inputs are resolved lazily on the first scorch item and then reused for the rest
        // of this replay.
        IReadOnlyList<GridPart> scorchParts = null;
        int scorchSelection = 0;
        for (int i = from; i < to; i++)
        {
            RootItem item = items[i];
            switch (item.Op)
            {
                case RootOp.Part:
                    // Lifted parts draw only in a pass that asks for them, so they are not drawn
                    // twice.
                    if (item.Lifted && !lifted) break;
                    DrawRootPart(canvas, item.Part, item.Def, item.Taper, coveredEngines,
                        offX, offY, cell, group == null);
                    break;
                case RootOp.Decal:
                    DrawDecal(canvas, bp, item.Part, item.Def, item.Decal, offX, offY, cell,
                        group == null);
                    break;
                case RootOp.Scorch:
                    if (scorchParts == null)
                    {
                        // A group scorches only its own parts. The root, or a group with no part
                        // list, uses the whole blueprint render order.
                        scorchParts = (IReadOnlyList<GridPart>)group?.Parts
                            ?? PartRenderOrder.Resolve(bp);
                        scorchSelection = ScorchSelectionVersion();
                    }
                    item.Mesh.Draw(canvas, this, Vessel, scorchParts, item.MinBand,
                        item.MaxBand, group != null, item.Guests, scorchSelection,
                        item.DoorsCovering, item.PlayerLayer);
                    break;
                case RootOp.Sleeves:
                    // Root sleeves are filtered by grouping and guest status. A group draws only
                    // the sleeves of separators it contains.
                    if (group == null)
                    {
                        DrawRootSleeves(canvas, bp, offX, offY, cell, item.PlayerLayer,
                            item.Guests);
                        break;
                    }
                    DrawEngineSleeves(canvas, bp,
                        EngineSleeveResolver.Resolve(bp), offX, offY, cell,
                        sepId => GroupContainsPart(group, sepId), item.PlayerLayer);
                    break;
                case RootOp.OpenDoors:
                    DrawOpenCargoDoors(canvas, bp, offX, offY, cell);
                    break;
            }
        }
    }

    /// <summary>
    /// Includes separators that belong to no chain group and whose open-bay-guest status matches
    /// the guests flag, and draws them following their live pose.
    /// </summary>
    private void DrawRootSleeves(CanvasItem canvas, GridBlueprint bp,
        double offX, double offY, float cell, int? playerLayer, bool guests)
        => DrawEngineSleeves(canvas, bp, EngineSleeveResolver.Resolve(bp), offX, offY, cell,
            sepId => !_groupedPartIds.Contains(sepId)
                && IsOpenBayGuest(bp, sepId) == guests, playerLayer, applyPose: true);

    /// <summary>
    /// Draws the cargo bay doors for every part whose contents are not sealed.
    /// </summary>
    private void DrawOpenCargoDoors(CanvasItem canvas, GridBlueprint bp,
        double offX, double offY, float cell)
        => DrawCargoBayDoors(canvas, bp, offX, offY, cell,
            true, false,
            part => !IsSealedContents(bp, part.InstanceId));

    /// <summary>
    /// An odd rotation (1 or 3) swaps the effective width and height. Godot's y axis points down,
    /// so the top edge is placed at -(y + h). For example, GridY 5 with no offsets gives y 1.0; a
    /// 0.4 m tall part then starts at -1.4.
    /// </summary>
    private void DrawRootPart(CanvasItem canvas, GridPart p, PartDef def,
        TankTaper taper, IReadOnlySet<string> coveredEngines,
        double offX, double offY, float cell, bool applyPose = true)
    {
        bool rot = (p.Rotation & 1) == 1;
        float w = EffW(def, p, rot), h = EffH(def, p, rot);
        float x = (float)((p.GridX * 0.2) + p.OffsetXMetres - offX);
        float y = (float)((p.GridY * 0.2) + p.OffsetYMetres - offY);
        DrawPart(canvas, p, def, taper, coveredEngines, x, -(y + h), w, h,
            applyPose: applyPose);
    }

    /// <summary>Optional presentation source for moving-part geometry and pose.</summary>
    public MovingPartPresentation MovingParts { get; set; }

    /// <summary>Geometry state from the presentation source, falling back to the vessel's own state.</summary>
    internal VesselState GeometryState
        => MovingParts?.GeometryFor(Vessel) ?? Vessel.State;

    /// <summary>Presentation-clock pose consumed by one complete draw pass.</summary>
    internal VesselPoseSnapshot PresentationPose
        => MovingParts?.PoseFor(Vessel) ?? VesselPoseSnapshot.For(Vessel);

    /// <summary>
    /// A bay with no recorded fraction reads as 0.
    /// </summary>
    private double CargoFraction(string id)
        => GeometryState.CargoBayFraction.GetValueOrDefault(id);

    /// <summary>The drawn vessel; changing it installs a fresh full redraw.</summary>
    public Vessel Vessel
    {
        get => _vessel;
        set
        {
            // Reassigning the same vessel keeps the current drawing and does not force a redraw.
            if (ReferenceEquals(_vessel, value)) return;
            _vessel = value;
            // _Process consumes this flag on the next frame and queues a full redraw.
            _needsInitialRedraw = true;
        }
    }

    /// <summary>Optional live world context used for contact-dependent engine flames.</summary>
    public WorldState World { get; set; }

    /// <summary>
    /// Returns true while the scorch visual version has changed within the last 3 seconds of scaled
    /// time. The first call seeds the quiet time at 3.0, so it returns false. For example, after a
    /// change at 0.5 s frames, quiet time reads 0, 0.5 … 2.5 (true), then 3.0 (false).
    /// </summary>
    private bool ScorchStepping(double delta)
    {
        int stamp = _vessel?.State.PartScorchVisualVersion ?? 0;
        if (!_scorchSeen || stamp == _scorchSeenVersion)
            _scorchQuietSeconds = _scorchSeen ? _scorchQuietSeconds + delta : 3.0;
        else
            _scorchQuietSeconds = 0.0;

        _scorchSeen = true;
        _scorchSeenVersion = stamp;
        return _scorchQuietSeconds < 3.0;
    }

    public IReadOnlyCollection<string> HighlightPartIds { get; set; }

    public EngineVolumetricPlumeTrail VolumetricPlumeTrail { get; set; }

    /// <summary>
    /// The ZIndex values layer bay interiors behind the hull, and cargo doors and then parachutes
    /// in front of it. The flame renderer shares this sprite's burn clocks.
    /// </summary>
    public override void _Ready()
    {
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        _bayInteriors = new BayInteriorSprite { Host = this, Name = "BayInteriors",
            ZIndex = -2 };
        AddChild(_bayInteriors);
        _flames = new EngineFlameRenderer
        {
            Name = "EngineFlames",
            TextureFilter = TextureFilterEnum.Linear,
            BurnClocks = _burnClocks
        };
        AddChild(_flames);
        _lampGlow = new LampGlowRenderer { Name = "LampGlow" };
        AddChild(_lampGlow);
        _cargoDoors = new CargoDoorsSprite { Host = this, Name = "CargoBayDoors",
            ZIndex = 2 };
        AddChild(_cargoDoors);
        _parachutes = new ParachuteVisual { Name = "Parachutes", ZIndex = 3 };
        AddChild(_parachutes);
    }

    /// <summary>Refresh flame visibility and colour. Always-live entry; prefer the culled overload from the live loop.</summary>
    public void SyncFlames()
    {
        // Before _Ready there is no flame renderer, so the call does nothing.
        if (_flames == null) return;
        _flames.World = World;
        _flames.VolumetricTrail = VolumetricPlumeTrail;
        using PerfProbe.Scope s = PerfProbe.Measure("EngineFlame.Sync");
        // This entry always requests the full visual update, with no view gate.
        _flames.Sync(Vessel, true);
    }

    /// <summary>
    /// Refresh flame visibility and colour, skipping the geometry and material work when the
    /// exhaust cannot be read at the current framing. The engine still burns and still feeds
    /// its plume trail; only the exhaust fan is elided. The screen-size gate is
    /// <see cref="ExhaustVisibility.InUsefulView(Vec2D,double,double,double,double,double)"/>.
    /// </summary>
    /// <remarks><paramref name="worldShown"/> is false when the world is not shown, so the
    /// exhaust needs no geometry.</remarks>
    public void SyncFlames(bool worldShown, Vector2 cameraRelative,
        Vector2 viewportPixels, double pixelsPerMetre)
    {
        if (_flames == null) return;
        _flames.World = World;
        _flames.VolumetricTrail = VolumetricPlumeTrail;
        using PerfProbe.Scope s = PerfProbe.Measure("EngineFlame.Sync");
        // An exhaust extent of zero or less has nothing to elide, so that case counts as visual.
        double extent = _flames.ExhaustExtentMetres(Vessel);
        bool visual = extent <= 0.0
            || (worldShown && ExhaustVisibility.InUsefulView(
                new Vec2D(cameraRelative.X, cameraRelative.Y), extent,
                VesselRuntimePhysics.BoundingRadius(Vessel),
                viewportPixels.X, viewportPixels.Y, pixelsPerMetre))
            // The trail carries the exhaust outside the useful-view gate.
            || _flames.FeedsTrail(Vessel);
        _flames.Sync(Vessel, visual);
    }

    /// <summary>True when unseen work still has time-driven visual state.</summary>
    internal bool KeepsWorkingUnseen(Vessel vessel)
        => _engineFlashes.Count > 0
            || (_flames != null
                && (_flames.ExhaustExtentMetres(vessel) > 0.0
                    || _flames.FeedsTrail(vessel)));

    /// <summary>Runs one frame's update with no elapsed time, bypassing the off-screen cull.</summary>
    internal void CatchUp()
    {
        // _catchingUp lets _Process skip its off-screen early return. The finally block clears the
        // flag even if _Process throws. A zero delta leaves the timers unadvanced.
        _catchingUp = true;
        try { _Process(0.0); }
        finally { _catchingUp = false; }
    }

    /// <summary>Local guidance rectangle for this vessel's parachute components.</summary>
    public Rect2? ParachuteGuidanceRect()
        => ComponentGuidanceRect(def => def.Parachute != null);

    /// <summary>Local guidance rectangle for this vessel's solar components.</summary>
    public Rect2? SolarGuidanceRect()
        => ComponentGuidanceRect(def => def.Solar != null);

    /// <summary>Rendered component silhouette for the tutorial's one-arrow-per-thing guide.</summary>
    public Rect2? PartGuidanceRect(string instanceId)
    {
        // Returns null when there is no vessel, no blueprint, no part with that id, or no catalog
        // definition.
        var blueprint = _vessel?.Blueprint;
        var part = blueprint?.ByInstanceId(instanceId);
        if (part == null) return null;
        var def = PartCatalog.Resolve(part);
        return def == null ? null : GuidanceRect(part, def);
    }

    /// <summary>
    /// Unites the rectangles of every part whose definition matches, and returns null when none
    /// match.
    /// </summary>
    private Rect2? ComponentGuidanceRect(Func<PartDef, bool> match)
    {
        var blueprint = _vessel?.Blueprint;
        if (blueprint == null) return null;
        Rect2? result = null;
        for (int i = 0; i < blueprint.Parts.Count; i++)
        {
            var part = blueprint.Parts[i];
            var def = PartCatalog.Resolve(part);
            if (def == null || !match(def)) continue;
            var local = GuidanceRect(part, def);
            result = result.HasValue
                ? result.Value.Merge(local)
                : local;
        }
        return result;
    }

    /// <summary>
    /// Maps the four corners of the part's centred rectangle through the canvas transform and the
    /// part basis, then takes their bounds. A rotated part therefore gets the axis-aligned box that
    /// encloses it.
    /// </summary>
    private Rect2 GuidanceRect(GridPart part, PartDef def)
    {
        var (width, height) = PartOrientation.EffectiveMetres(def, part);
        var xform = GetGlobalTransformWithCanvas() * ScorchPartBasis(part, def, true);
        var half = new Vector2((float)width, (float)height) * 0.5f;
        var a = xform * new Vector2(-half.X, -half.Y);
        var b = xform * new Vector2(half.X, -half.Y);
        var c = xform * new Vector2(half.X, half.Y);
        var d = xform * new Vector2(-half.X, half.Y);
        var minimum = new Vector2(Mathf.Min(a.X, Mathf.Min(b.X, Mathf.Min(c.X, d.X))),
            Mathf.Min(a.Y, Mathf.Min(b.Y, Mathf.Min(c.Y, d.Y))));
        var maximum = new Vector2(Mathf.Max(a.X, Mathf.Max(b.X, Mathf.Max(c.X, d.X))),
            Mathf.Max(a.Y, Mathf.Max(b.Y, Mathf.Max(c.Y, d.Y))));
        return new Rect2(minimum, maximum - minimum);
    }

    /// <summary>True when the vessel's draw reach plus <see cref="OffScreenPixelMargin"/> lies wholly outside the viewport.</summary>
    private bool OffScreen()
    {
        var v = _vessel;
        // Without a vessel or physics the sprite is never culled.
        if (v == null || v.Physics == null) return false;
        // Origin-to-farthest-rendered-content reach, not the centre-to-corner circumradius:
        // the sprite draws about the local origin and some decorations reach past the outline.
        double metres = VesselDrawReach.RadiusMetres(v);
        var xform = GetGlobalTransformWithCanvas();
        // Converts the reach to pixels using the x-axis scale, then adds the margin. For example,
        // 10 m at 4 px/m plus a 20 px margin gives 60 px.
        float circumradius = (float)metres * xform.X.Length() + OffScreenPixelMargin;
        // A non-finite radius, such as from a degenerate transform, disables culling rather than
        // hiding the vessel.
        if (!float.IsFinite(circumradius)) return false;
        var view = GetViewportRect();
        var o = xform.Origin;
        // Culls only when the square around the origin with that half-size lies entirely past one
        // edge of the viewport.
        return o.X + circumradius < view.Position.X
            || o.X - circumradius > view.End.X
            || o.Y + circumradius < view.Position.Y
            || o.Y - circumradius > view.End.Y;
    }

    public override void _Process(double delta)
    {
        using var pm = PerfProbe.Measure("RocketSprite._Process");
        // Reports how many parts the previous draw recorded, then resets the counter that DrawPart
        // increments.
        PerfProbe.Count("RocketSprite.recordedPartsPerFrame", _recordedPartCount);
        _recordedPartCount = 0;
        // Flashes advance with the raw delta and before the visibility check, so they keep
        // counting while hidden.
        AdvanceEngineFlashes(delta);
        // Hidden: the flash timers above keep running.
        if (!IsVisibleInTree()) return;
        // Everything after this point runs on the visual time scale.
        delta *= VisualClock.TimeScale;
        _flameClock += delta;
        // Parachutes and piece motions advance even while the vessel is off-screen.
        _parachutes?.Sync(_vessel, World, delta);
        AdvancePieceMotions(delta);
        // Off-screen vessels skip the remaining visual work.
        if (!_catchingUp && OffScreen()) return;
        AdvancePropellerSpin(delta);
        AdvanceCabinLights(delta);
        AdvanceNozzleGlow(delta);
        // Presentation pose, only when the vessel has a blueprint.
        VesselPoseSnapshot pose = _vessel?.Blueprint == null ? null : PresentationPose;
        // The tuple compares each element with its own equality. A new blueprint or structure, a
        // new catalog generation or a new live-joints key triggers a chain rebuild.
        var chainKey = (_vessel?.Blueprint, _vessel?.Structure,
            PartCatalog.Generation, pose?.LiveJointsKey ?? 0);
        bool chainsChanged = chainKey != _chainGroupKey;
        if (chainsChanged)
        {
            _chainGroupKey = chainKey;
            RebuildChainGroups(pose);
            RebuildPistonSprites();
            // A rebuild abandons every transform it touched: re-apply the pose unconditionally.
            _appliedPose = null;
        }
        // A flip in scorch stepping rebuilds the lifted parts and forces a full redraw.
        bool scorchStepping = ScorchStepping(delta);
        if (chainsChanged
            || DebugOverlaysOn != _liftDebugOverlays
            || scorchStepping != _scorchLiftWanted)
        {
            if (scorchStepping != _scorchLiftWanted) _needsInitialRedraw = true;
            _scorchLiftWanted = scorchStepping;
            RebuildLiftedParts();
        }
        _fadedByModulate = Modulate.A < 1f;
        // These three are evaluated every frame, before the redraw decision, so that the band and
        // culling state keep stepping.
        int liveHash = DynamicDrawHash(pose);
        bool bandChanged = StepImpostorBand();
        bool cullingChanged = StepCulling();
        // Pistons update per frame, so they stay out of the redraw hash
        // that a piston animation would invalidate every frame.
        bool dynamicChanged = _needsInitialRedraw || bandChanged || cullingChanged
            || chainsChanged
            || _propellerAnimating || _pieceMotionAnimating
            || _cabinLightsAnimating
            || liveHash != _lastDynamicDrawHash;
        // A full redraw resets the impostor range and culling and records the hash and scorch
        // version. A group that has a paint partition invalidates it instead of queuing its own
        // redraw.
        if (dynamicChanged)
        {
            _needsInitialRedraw = false;
            _impostorRange = PartImpostors.Range.All;
            ResetCulling();
            _lastDynamicDrawHash = liveHash;
            _lastScorchVersion = _vessel?.State.PartScorchVisualVersion ?? 0;
            QueueRootRedraw();
            _bayInteriors?.QueueRedraw();
            _cargoDoors?.QueueRedraw();
            foreach (var group in _chainGroups.Values)
            {
                if (_paintPartitions.TryGetValue(group, out var paintPartition))
                    paintPartition.Invalidate();
                else
                    group.QueueRedraw();
            }
            UpdatePistonSprites(repaintAll: true);
        }
        else
        {
            // Without a full redraw, only a new scorch version queues the cheaper scorch redraw.
            int scorchVersion = _vessel?.State.PartScorchVisualVersion ?? 0;
            if (scorchVersion != _lastScorchVersion)
            {
                _lastScorchVersion = scorchVersion;
                QueueScorchRedraw();
            }
            UpdatePistonSprites(repaintAll: false);
        }
        // Lifted sprites are asked to repaint only on frames that skipped the full redraw.
        UpdateLiftedSprites(repaint: !dynamicChanged);
        // Each pose snapshot is applied once, compared by reference. Clearing _appliedPose after a
        // chain rebuild forces it through again.
        if (pose != null && !ReferenceEquals(_appliedPose, pose))
        {
            _appliedPose = pose;
            foreach (var group in _chainGroups.Values)
                group.Transform = ChainTransform(
                    pose.AppliedChainForPart(group.AnchorPartId));
            // Door and bay drawing read the cargo fractions from the pose's geometry, so any open
            // bay needs those layers redrawn.
            if (GeometryState.CargoBayFraction.Count > 0)
            {
                _bayInteriors?.QueueRedraw();
                _cargoDoors?.QueueRedraw();
                QueueRootRedraw();
            }
        }
        RefreshPartFeedback();
    }

    /// <summary>Developer reset only: forces the next frame's full content redraw.</summary>
    internal void DevRepaintAll() => _needsInitialRedraw = true;

    /// <summary>
    /// Hiding the "hull" probe suppresses the whole hull draw. A vessel without a blueprint uses
    /// the fallback drawing.
    /// </summary>
    public override void _Draw()
    {
        using var pm = PerfProbe.Measure("RocketSprite._Draw");
        if (Vessel == null || PerfProbe.Hidden("hull")) return;
        GridBlueprint bp = Vessel.Blueprint;
        if (bp == null) { DrawFallback(); return; }

        // The centre and taper maps computed here feed only the debug overlays.
        GridBlueprintPhysics bb = Vessel.Physics;
        double cx = bb == null ? 0 : (bb.BboxMin.Item1 + bb.BboxMax.Item1) * 0.5;
        double cy = bb == null ? 0 : (bb.BboxMin.Item2 + bb.BboxMax.Item2) * 0.5;
        const float cell = 0.2f;

        var coveredEngines = VesselFuel.CoveredEngineIds(bp);
        PerfProbe.Count("RocketSprite.parts", bp.Parts.Count);
        Dictionary<string, TankTaper> taperByStack = TankTaperResolver.Resolve(bp);
        Dictionary<string, TankTaper> fairingTaperByStack =
            FairingVisualTaperResolver.Resolve(bp);
        using (PerfProbe.Measure("RocketSprite.DrawParts"))
        {
            // Root slices, when present, replace the item replay. Otherwise the root items up to
            // the layout's head end are replayed.
            if (_rootSlices.Count > 0)
                DrawPaintPartition(this);
            else
            {
                EnsureRootItems();
                ReplayRootItems(this, _rootItems, 0, _layout.HeadEnd);
            }
            DrawDebugOverlays(bp, cx, cy, cell, taperByStack, fairingTaperByStack);
        }
    }

    /// <summary>
    /// Grows the slice list on demand so any index is valid. Guest and non-guest meshes are kept in
    /// separate lists.
    /// </summary>
    private (ScorchOverlayMesh full, ScorchOverlayMesh core) RootScorchSlice(int slice,
        bool guests = false)
    {
        var slices = guests ? _rootGuestScorchSlices : _rootScorchSlices;
        while (slices.Count <= slice)
            slices.Add((new ScorchOverlayMesh(), new ScorchOverlayMesh()));
        return slices[slice];
    }

    /// <summary>Draws the engine sleeve of each included separator, optionally following that separator's live pose.</summary>
    private void DrawEngineSleeves(CanvasItem canvas, GridBlueprint bp,
        IReadOnlyList<EngineSleeveResolver.Sleeve> sleeves, double offX, double offY,
        float cell, Predicate<string> includeSeparator, int? playerLayer = null,
        bool applyPose = false)
    {
        // The separator lookup is rebuilt from the blueprint on every call.
        _sleeveSepCatalog.Clear();
        foreach (GridPart p in bp.Parts)
        {
            PartDef d = PartCatalog.Resolve(p);
            if (!(d?.ActsAsSeparator ?? false)) continue;
            _sleeveSepCatalog[p.InstanceId] = (d, p.SkinId, p.MarkingStyleId,
                p.SurfaceStyleId, p.TintRgb, PartRenderOrder.PlayerLayerOf(p),
                p.Mirrored, (float)p.EffectiveOpacity);
        }
        // Sleeves draw in grid-cell units. The offset is converted from metres to cells, so offX
        // 1.0 becomes 5 cells.
        canvas.DrawSetTransformMatrix(Transform2D.Identity);
        var off = new Vec2D(offX / 0.2, offY / 0.2);
        // Scales cells to metres and flips y to match the hull's downward screen axis.
        var xform = new Transform2D(new Vector2(cell, 0), new Vector2(0, -cell), Vector2.Zero);
        foreach (var s in sleeves)
        {
            if (!includeSeparator(s.SeparatorInstanceId)) continue;
            if (!_sleeveSepCatalog.TryGetValue(s.SeparatorInstanceId,
                out var sep)) continue;
            // When a player layer is given, only separators on that layer draw.
            if (playerLayer is int root && sep.PlayerLayer != root) continue;
            var art = PartVisualRenderer.ResolveEngineSleeveArt(sep.Def,
                sep.SkinId, sep.MarkingStyleId, sep.SurfaceStyleId, sep.TintRgb,
                sep.Opacity, sep.Mirrored);
            if (art == null) continue;
            // With applyPose, each sleeve is drawn in its separator's live pose basis.
            if (applyPose)
            {
                GridPart part = bp.ByInstanceId(s.SeparatorInstanceId);
                if (part != null)
                    canvas.DrawSetTransformMatrix(LivePoseBasis(part));
            }
            PartVisualRenderer.DrawEngineSleeve(canvas, s, xform, off, art.Value);
        }
    }

    /// <summary>
    /// Linear interpolation: t = 0 gives a and t = 1 gives b.
    /// </summary>
    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// A rotated part reports its native height as its width, and EffH mirrors this.
    /// </summary>
    private static float EffW(PartDef def, GridPart p, bool rotated)
    {
        (double width, double height) = PartOrientation.EffectiveMetres(def, p);
        return (float)(rotated ? height : width);
    }

    private static float EffH(PartDef def, GridPart p, bool rotated)
    {
        (double width, double height) = PartOrientation.EffectiveMetres(def, p);
        return (float)(rotated ? width : height);
    }

    /// <summary>
    /// Draws one part in its native, unrotated frame, centred on the origin; x and y give the
    /// top-left corner of the rotated box. Skips parts that are culled or fully transparent.
    /// </summary>
    private void DrawPart(CanvasItem canvas, GridPart p, PartDef def,
        TankTaper tankTaper, IReadOnlySet<string> coveredEngines,
        float x, float y, float w, float h, bool applyPose, float shade = 1f,
        bool interiorView = false)
    {
        _recordedPartCount++;
        // Rotation pivots about the part's own centre, so the draw anchors there.
        float cx = x + (w * 0.5f), cy = y + (h * 0.5f);
        // The part draws in its native, unrotated frame, centred on the origin.
        float natW = EffW(def, p, false);
        float natH = EffH(def, p, false);
        var r = new Rect2(-natW * 0.5f, -natH * 0.5f, natW, natH);
        // Culling and seam scaling work in this part's unrotated frame.
        var xform = PartDrawBasis(p, cx, cy, applyPose);
        if (CullPart(canvas, def, r, xform)) return;
        float alpha = PartAlphaOf(p);
        if (alpha <= 0f) return;
        // Seam overlap slightly scales the part only when seams overlap at this alpha and the
        // definition fits.
        if (SeamsOverlap(alpha) && PartSeamOverlap.Fits(def))
            xform *= PartSeamOverlap.Scale(natW, natH);
        canvas.DrawSetTransformMatrix(xform);
        // One scratch state is reset and refilled for each part, so its contents are valid only
        // for the current draw.
        PartRenderState snapshot = _scratchRenderState;
        snapshot.Reset();
        FillMotionState(Vessel, p, def, snapshot, this);
        snapshot.TankTaper = tankTaper;
        snapshot.Shade = shade;
        snapshot.Alpha = alpha;
        snapshot.InteriorView = interiorView;
        snapshot.SkinId = p.SkinId;
        snapshot.BaseStyleId = p.BaseStyleId;
        snapshot.MarkingStyleId = p.MarkingStyleId;
        snapshot.SurfaceStyleId = p.SurfaceStyleId;
        snapshot.TintRgb = p.TintRgb;
        snapshot.HideFairingCentreSeam = FairingHalves.HidesCentreSeam(p);
        snapshot.TankFillFraction = LiveTankFillFraction(p, def, tankTaper);
        snapshot.SolidGrain = SolidPropellant.IsSolidLoaded(p, def);
        snapshot.Mirrored = p.Mirrored;
        PartDef look = def;
        snapshot.DockMated = look.Docking?.MatedTexture != null
            && DockedPorts.IsMated(Vessel.Blueprint, p.InstanceId);
        // A parachute counts as expended once it has a recorded state other than Stowed.
        snapshot.ParachuteExpended = def.Parachute != null
            && Vessel.State.ParachuteState.TryGetValue(p.InstanceId, out var canopy)
            && canopy != ParachuteState.Stowed;
        // A corner warp that forms a trapezoid draws through the taper path.
        var warpedTaper = WarpTrapezoidTaper.For(def, p.CornerOffsetsMetres);
        // A trapezoid warp reuses the tank taper drawing by swapping in its own taper.
        if (warpedTaper != null)
        {
            snapshot.TankTaper = warpedTaper;
            PartVisualRenderer.Draw(canvas, r, look, snapshot);
        }
        else if (p.CornerOffsetsMetres is { } corners && PartWarp.HasWarp(corners))
        {
            // Other corner warps are rasterised through their corners, with a
            // render state cached per part.
            var flat = _warpedStates.TryGetValue(p.InstanceId, out var reusable)
                ? reusable : _warpedStates[p.InstanceId] = new PartRenderState();
            snapshot = flat;
            snapshot.CopyFrom(_scratchRenderState);
            // Alpha is applied through the raster's modulate colour rather than inside the
            // rasterised content. The owner key separates vessels, parts, and interior from
            // exterior views.
            snapshot.Alpha = 1f;
            string owner = Vessel.Id + ":" + p.InstanceId + (interiorView ? ":in" : "");
            WarpedPartRaster.Draw(canvas, r,
                WarpedPartRaster.LocalCorners(r, corners),
                owner, HashCode.Combine(look.Id, snapshot.ContentHash()),
                WarpedRasterPxPerMetre, 1024,
                Colors.White with { A = alpha },
                (target, rect) => PartVisualRenderer.Draw(target, rect, look, snapshot));
        }
        else if (!DrawImpostor(canvas, p, r, look, snapshot))
            PartVisualRenderer.Draw(canvas, r, look, snapshot);
        // Resets the transform so later draws on the same canvas are not offset.
        canvas.DrawSetTransformMatrix(Transform2D.Identity);
    }

    /// <summary>
    /// Returns true only when the impostor pixel band changes and a full redraw is needed.
    /// Disabling impostors clears the band once. The first band is adopted silently. A new band
    /// must stay unchanged for ImpostorZoomSettleMs before it is adopted, so a zoom in progress
    /// does not redraw every frame.
    /// </summary>
    private bool StepImpostorBand()
    {
        if (!PartImpostors.Enabled)
        {
            if (_impostorPx == 0f) return false;
            _impostorPx = 0f;
            return true;
        }
        float target = ImpostorBand(PartImpostors.ScreenPxPerUnit(this, Transform2D.Identity));
        if (_impostorPx <= 0f)
        {
            _impostorPx = target;
            return false;
        }
        // A target equal to the current band, or inside the range the last redraw covered, cancels
        // any pending change.
        if (target == _impostorPx || _impostorRange.Holds(target))
        {
            _pendingImpostorPx = 0f;
            return false;
        }
        ulong now = Time.GetTicksMsec();
        // A different target restarts the settle timer.
        if (target != _pendingImpostorPx)
        {
            _pendingImpostorPx = target;
            _pendingImpostorSinceMs = now;
            return false;
        }
        if (now - _pendingImpostorSinceMs < ImpostorZoomSettleMs) return false;
        _impostorPx = target;
        _pendingImpostorPx = 0f;
        return true;
    }

    /// <summary>
    /// Rounds the scale up to a power of two. For example, 37 px/m gives log2 ≈ 5.21, ceiling 6,
    /// band 64; exactly 32 stays 32. A non-positive or non-finite scale gives 0.
    /// </summary>
    private static float ImpostorBand(float pxPerMetre)
    {
        if (pxPerMetre <= 0f || !float.IsFinite(pxPerMetre)) return 0f;
        return MathF.Pow(2f, MathF.Ceiling(MathF.Log2(pxPerMetre)));
    }
}
