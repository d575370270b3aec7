using System.Collections.Generic;
using Godot;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.UI;

namespace GarleZa.Engine;

/// <summary>
/// Renders a vessel from its blueprint. This part holds the engine toggle and
/// guidance feedback, the fairing peek latch, the nozzle bell glow, the
/// painter's-order partitions and the piston sprites.
/// </summary>
public partial class RocketSprite : Node2D
{
    /// <summary>
    /// Lazily creates one feedback node per instance id, at layer 5. The two predicates limit its
    /// drawing to that one part and, for a separator, to that separator's sleeves.
    /// </summary>
    private RocketSprite.EngineFlashSprite FeedbackFor(string instanceId)
    {
        if (!_engineFlashes.TryGetValue(instanceId, out var node))
        {
            node = new RocketSprite.EngineFlashSprite
            {
                Host = this,
                EnginePartId = instanceId,
                Name = "EngineFlash",
                ZIndex = 5,
            };
            node.IncludesPart = part => part.InstanceId == instanceId;
            node.IncludesSeparator = id => id == instanceId;
            AddChild(node);
            _engineFlashes[instanceId] = node;
        }
        return node;
    }

    /// <summary>Play the on/off flash on an engine, instigated by a direct player toggle.</summary>
    public void FlashEngineToggle(string instanceId, bool enabled)
    {
        // A repeat toggle restarts the fade at full strength. It reuses any node that already
        // exists for the part instead of stacking a second one.
        var node = FeedbackFor(instanceId);
        node.Enabled = enabled;
        node.Remaining = 1.0;
        // Layer 6 puts a playing flash above the guidance feedback at layer 5.
        // AdvanceEngineFlashes drops it back to 5 once the fade ends.
        node.ZIndex = 6;
        GuidanceFeedbackStyle.ApplyPartTint(node, EngineToggleFlashStyle.Modulate(enabled, node.Remaining));
        node.QueueRedraw();
    }

    /// <summary>
    /// Every guided or highlighted id gets a node each frame, even with no toggle flash. The fade
    /// counts down by wallDelta, and Remaining is clamped at 0, never negative.
    /// </summary>
    private void AdvanceEngineFlashes(double wallDelta)
    {
        _partFeedbackIds.Clear();
        if (GuidancePartIds != null)
            _partFeedbackIds.UnionWith(GuidancePartIds);
        // Highlight picks borrow the engine flash as their lift.
        if (HighlightPartIds != null)
            _partFeedbackIds.UnionWith(HighlightPartIds);

        foreach (var partId in _partFeedbackIds)
            FeedbackFor(partId);

        // With no nodes there is nothing to fade, pulse or retire.
        if (_engineFlashes.Count == 0)
            return;
        // Retired ids are collected first and removed after the loop. Removing from the dictionary
        // while enumerating it would throw.
        _engineFlashDone.Clear();
        foreach (var kv in _engineFlashes)
        {
            var node = kv.Value;
            node.Guided = _partFeedbackIds.Contains(kv.Key);
            node.Remaining = System.Math.Max(0, node.Remaining - wallDelta);
            // The guidance pulse's clock only runs while the fade has
            // ended.
            if (node.Guided && node.Remaining <= 0)
                node.PulseElapsed += wallDelta;
            else
                node.PulseElapsed = 0;
            // A finished, unguided flash or a despawned part has nothing left
            // to paint, so its feedback is retired instead of pulsing as an
            // orphan.
            if (!node.Guided && node.Remaining <= 0
                || _vessel?.Blueprint?.ByInstanceId(kv.Key) == null)
            {
                _engineFlashDone.Add(kv.Key);
                continue;
            }
            // Reaching here with the fade over means the part is guided, so it is either in
            // GuidancePartIds or only a highlight pick. Highlight-only picks take the staging glow
            // instead of the guidance tint.
            if (node.Remaining <= 0 && GuidancePartIds?.Contains(kv.Key) != true)
                GuidanceFeedbackStyle.ApplyPartGlow(node, AppTheme.AccentBrightOnArtwork,
                    GuidanceFeedbackStyle.StagingGlow(node.PulseElapsed));
            else
            {
                // While the flash fades it owns the tint; after it a guided
                // part takes the pulsing guidance tint.
                var until = node.Remaining > 0
                    ? EngineToggleFlashStyle.Modulate(node.Enabled, node.Remaining)
                    : GuidanceFeedbackStyle.PartTint(node.PulseElapsed);
                // The tint takes over from a glow only once the flash has finished.
                GuidanceFeedbackStyle.ApplyPartTint(node, until,
                    force: node.Remaining <= 0);
            }
            // A playing flash sits one layer above the guidance feedback.
            int z = node.Remaining > 0 ? 6 : 5;
            // ZIndex is written only when it changes.
            if (node.ZIndex != z)
                node.ZIndex = z;
        }
        foreach (var id in _engineFlashDone)
        {
            // Hidden at once because QueueFree only frees the node at the end of the frame.
            _engineFlashes[id].Hide();
            _engineFlashes[id].QueueFree();
            _engineFlashes.Remove(id);
        }
    }

    /// <summary>Which guidance tint a part's feedback carries.</summary>
    internal Color PartFeedbackTint(string id)
        => _engineFlashes.TryGetValue(id, out var node) ? node.Modulate : Colors.Transparent;

    /// <summary>
    /// Everything the engine flash consumes: the flash draws the part via
    /// <see cref="DrawPart"/>, so its repaint fingerprint is the part sprite's.
    /// </summary>
    private (GridBlueprint Bp, VesselPoseSnapshot Pose, int CatalogGeneration, int MotionKey, int VesselDraw) FeedbackKey(
        GridPart p, PartDef def) =>
        (Vessel!.Blueprint, PresentationPose, PartCatalog.Generation, MotionKey(p.InstanceId, MotionOf(p, def)),
         _lastDynamicDrawHash);

    /// <summary>
    /// Shows or hides each feedback node by its part's sealed state and queues
    /// a redraw where its repaint key moved since its last paint.
    /// </summary>
    private void RefreshPartFeedback()
    {
        // Nodes for despawned or unresolvable parts are left untouched here.
        foreach (var (id, node) in _engineFlashes)
        {
            // A flash whose part despawned is retired by the flash prune.
            var part = Vessel!.Blueprint?.ByInstanceId(id);
            var partDef = part == null ? null : PartCatalog.Resolve(part);
            if (part == null || partDef == null)
                continue;
            // A sealed part's tint is hidden.
            bool showTint = !IsSealedContents(Vessel.Blueprint, id);
            if (node.Visible != showTint)
                node.Visible = showTint;
            if (!showTint)
                continue;
            // Painted counts only a completed draw at the recorded key — a
            // flag set but never drawn repaints rather than strands.
            if (node.Painted)
            {
                var (bp, pose, gen, key, draw) = node.PaintedKey;
                // The blueprint and pose are compared by reference, so a new snapshot repaints
                // even if its contents are equal. These checks must stay field-for-field in step
                // with FeedbackKey.
                if (ReferenceEquals(bp, Vessel.Blueprint) && ReferenceEquals(pose, PresentationPose)
                    && gen == PartCatalog.Generation && key == MotionKey(id, MotionOf(part, partDef))
                    && draw == _lastDynamicDrawHash)
                    continue;
            }
            node.QueueRedraw();
        }

    }

    private void DrawEngineFlash(EngineFlashSprite node)
    {
        var bp = _vessel?.Blueprint;
        if (bp == null)
            return;
        var part = bp.ByInstanceId(node.EnginePartId);
        if (part == null)
            return;
        var def = PartCatalog.Resolve(part);
        if (def == null)
            return;
        // The key is stamped before the sealed check. That way a sealed part counts as painted at
        // this key and is not requeued every frame.
        node.PaintedKey = FeedbackKey(part, def);
        node.Painted = true;
        if (IsSealedContents(bp, part.InstanceId))
            return;
        // Tint-only feedback: the engine art is drawn as the part sprite
        // draws it and the brightness rides Modulate alone, so the highlight
        // reads its engine's true silhouette, transparent art included.
        var physics = Vessel.Physics;
        // Parts are placed relative to the centre of the physics bounding box. Without physics the
        // origin is 0.
        double cx = physics != null ? (physics.BboxMin.Item1 + physics.BboxMax.Item1) * 0.5 : 0;
        double cy = physics != null ? (physics.BboxMin.Item2 + physics.BboxMax.Item2) * 0.5 : 0;
        float m = 0.2f;
        // An open cargo wall draws only its bay doors, shell tops without and then with the hatch,
        // and returns before the part art.
        if (IsOpenCargoWall(part))
        {
            DrawCargoBayDoors(node, bp, cx, cy, m,
                true, false, node.IncludesPart);
            DrawCargoBayDoors(node, bp, cx, cy, m,
                true, true, node.IncludesPart);
            return;
        }
        // An odd rotation step swaps the effective width and height.
        bool swap = (part.Rotation & 1) == 1;
        float wWorld = EffW(def, part, swap), hWorld = EffH(def, part, swap);
        // The grid pitch is 0.2 m. For example, GridX 10 with offset 0.05 and cx 1.0 gives 2.05 −
        // 1.0 = 1.05.
        float localX = (float)(part.GridX * 0.2 + part.OffsetXMetres - cx);
        float localY = (float)(part.GridY * 0.2 + part.OffsetYMetres - cy);
        // Fairings read the fairing taper map and every other part reads the tank taper map. A
        // part with no entry draws untapered.
        var taper = (def.Category == PartCategory.Fairing
            ? FairingVisualTaperResolver.Resolve(bp) : TankTaperResolver.Resolve(bp))
            .TryGetValue(part.InstanceId, out var t) ? (TankTaper?)t : null;
        // The flash draws exactly what the part sprite draws.
        DrawPart(node, part, def, taper, VesselFuel.CoveredEngineIds(bp),
            localX, -(localY + hWorld), wWorld, hWorld, applyPose: true);
        // A separator also draws its engine sleeves.
        if (def.ActsAsSeparator)
            DrawEngineSleeves(node, bp, EngineSleeveResolver.Resolve(bp), cx, cy, m,
                includeSeparator: node.IncludesSeparator);
    }

    /// <summary>
    /// Whether a fairing shell is peeked: drawn see-through at
    /// <c>FairingPeekAlpha</c> instead of at its own opacity.
    /// </summary>
    internal bool IsFairingPeeked(string instanceId)
        => _peekFairingIds.Count > 0 && _peekFairingIds.Contains(instanceId);

    /// <summary>The peeked fairing shells.</summary>
    internal IReadOnlySet<string> PeekedFairingIds => _peekFairingIds;

    /// <summary>Set or clear the peek latch on a fairing's shell parts.</summary>
    internal void SetFairingPeek(IEnumerable<string> shellIds, bool on)
    {
        foreach (var id in shellIds)
        {
            if (on) _peekFairingIds.Add(id);
            else _peekFairingIds.Remove(id);
        }
    }

    /// <summary>
    /// A part's effective alpha: its own opacity, unless the peek latch
    /// shows its fairing.
    /// </summary>
    private float PartAlphaOf(GridPart p)
        => (float)p.EffectiveOpacity
           * (IsFairingPeeked(p.InstanceId) && !IsOpenCargoWall(p) ? FairingPeekAlpha : 1f);

    // ---- Nozzle bell glow ---------------------------------------------------
    //
    // One additive NozzleGlowRenderer child draws each engine's heat mask,
    // tinted by its thermal state.

    /// <summary>
    /// Advances every layered engine's thermal state and redraws the glow child.
    /// </summary>
    private void AdvanceNozzleGlow(double frameDelta)
    {
        var bp = _vessel?.Blueprint;
        var world = World;
        if (world == null || bp == null)
        {
            HideNozzleGlow();
            return;
        }

        // Rebuilds only when the blueprint instance or the catalog generation changes.
        if (!ReferenceEquals(_glowBp, bp) || _glowCatalogGen != PartCatalog.Generation)
            RebuildNozzleGlowEngines(bp, world);
        if (_glowEngines.Count == 0)
        {
            HideNozzleGlow();
            return;
        }

        var simTime = world.SimTime;
        // The first frame, while _glowSimTime is NaN, steps with dt 0.
        double dt = double.IsNaN(_glowSimTime) ? 0 : simTime - _glowSimTime;
        // The clock is recorded before the early-outs below. After a hidden stretch, the next step
        // covers only the last frame instead of the whole gap.
        _glowSimTime = simTime;
        if (dt < 0)
        {
            // Sim time ran backwards: the engines fall back to ambient.
            for (int i = 0; i < _glowEngines.Count; i++)
                _glowEngines[i].TemperatureK = 290.0;
            _anyGlowHot = false;
            dt = 0;
        }

        var vessel = Vessel!.State;
        bool lit = (vessel.EngineOn && vessel.Throttle > 0)
                   || vessel.LitSolidIds.Count > 0;
        if (!_anyGlowHot && !lit)
        {
            HideNozzleGlow();
            return;
        }

        // Ambient pressure in atmospheres. 101325 Pa is 1, and 50662.5 Pa gives 0.5. A body
        // without an atmosphere gives 0.
        double p = Vessel.PrimaryBody.Atmosphere == null
            ? 0 : EngineAirFailureResolver.AmbientPressurePa(Vessel) / 101325.0;
        var covered = VesselFuel.CoveredEngineIds(bp);
        _nozzleGlow ??= CreateNozzleGlowRenderer();
        // Only engines Set between Begin and End are drawn this frame. An empty Begin/End blanks
        // the child, which is how HideNozzleGlow works.
        _nozzleGlow.Begin();
        bool anyHot = false;
        for (int i = 0; i < _glowEngines.Count; i++)
        {
            var eng = _glowEngines[i];
            // An unlit vessel steps every engine at level 0, so they cool toward ambient.
            double level = !lit ? 0
                : EngineFlameRenderer.DebugIgnoreFuel ? VesselFuel.MasterThrottle(vessel)
                : VesselFuel.EngineFiringLevel(Vessel, eng.Part.InstanceId, eng.Def, true);
            // Every engine is stepped, covered and sealed ones included, so their heat keeps
            // evolving while they are not drawn.
            eng.TemperatureK = NozzleGlowThermal.Step(eng.TemperatureK, dt, level, p, eng.Spec);
            if (!NozzleGlowThermal.Glows(eng.TemperatureK))
                continue;
            // This is set before the visibility skips. A hot but hidden engine still keeps the
            // glow loop from taking the early-out next frame.
            anyHot = true;
            if (covered.Contains(eng.Part.InstanceId)
                || IsSealedContents(bp, eng.Part.InstanceId))
                continue;
            var mask = NozzleGlowArtCache.For(eng.ArtKey);
            if (mask == null)
                continue;
            var art = LayeredEngineArtCache.For(eng.ArtKey);
            if (art == null)
                continue;
            // Under the peek latch the glow fades with the engine it
            // would otherwise float in front of.
            float a = PartAlphaOf(eng.Part);
            if (a <= 0)
                continue;
            _nozzleGlow.Set(eng.Part.InstanceId, eng.MaterialKey, mask,
                art.RotorTexture, new Rect2((float)eng.Spec.Rect.X, (float)eng.Spec.Rect.Y, (float)eng.Spec.Rect.W, (float)eng.Spec.Rect.H),
                GlowTransform(eng, art, mask, a),
                eng.TemperatureK, a);
        }
        _nozzleGlow.End();
        // The next frame reads this to decide whether the early-out above may skip the step.
        _anyGlowHot = anyHot;
    }

    /// <summary>
    /// The part-local placement for a glow mask — the same part basis and
    /// rotor pivot the engine art is drawn with, and the gimbal swing of an
    /// articulated bell.
    /// </summary>
    private Transform2D GlowTransform(NozzleGlowEngine e, LayeredPartArt art,
        Texture2D mask, float alpha)
    {
        var part = e.Part;
        PartDef def = e.Def;
        float wWorld = EffW(def, part, false), hWorld = EffH(def, part, false);
        var basis = ScorchPartBasis(part, def, applyPose: true);
        // The seam overlap grows the art, as the part sprite's does.
        if (SeamsOverlap(alpha) && PartSeamOverlap.Fits(def))
            basis *= PartSeamOverlap.Scale(wWorld, hWorld);
        var parentRect = new Rect2(-wWorld / 2, -hWorld / 2, wWorld, hWorld);
        var state = GeometryState;
        double centre = EngineGimbal.CentreFor(state.GimbalCentreRad, part, def);
        // A disabled engine's bell rests at its gimbal centre instead of swinging.
        double angle = !Vessel!.State.DisabledEngineIds.Contains(part.InstanceId)
            ? EngineGimbal.TotalFor(state.GimbalAngle, EngineGimbal.RangeRad(part, def), centre)
            : centre;
        // The swing is negated, and a mirrored part negates it once more.
        double yaw = -angle * (part.Mirrored ? -1 : 1);
        var rotor = PartVisualRenderer.LayeredRotorTransform(parentRect, art, yaw, 0);
        var rotorRect = new Rect2(parentRect.Position + parentRect.Size * art.RotorRect.Position,
            parentRect.Size * art.RotorRect.Size);
        var r = e.Spec.Rect;
        var origin = rotorRect.Position + rotorRect.Size * new Vector2((float)r.X, (float)r.Y);
        var size = rotorRect.Size * new Vector2((float)r.W, (float)r.H);
        // Maps mask pixels into the glow rect within the rotor. For example, a rotor 0.4 wide with
        // spec width 0.5 gives 0.2, so a 64 px mask scales by 0.003125 per pixel.
        var artToGlow = new Transform2D(new Vector2(size.X / mask.GetWidth(), 0),
            new Vector2(0, size.Y / mask.GetHeight()), origin);
        // Applied right to left: mask to rotor space, then the rotor swing, then the part basis.
        return basis * rotor * artToGlow;
    }

    /// <summary>
    /// Rebuilds the ordered layered-engine list, carrying temperatures across by
    /// instance id, and drops the render cache on a re-autotile or part switch.
    /// </summary>
    private void RebuildNozzleGlowEngines(GridBlueprint bp, WorldState world)
    {
        _glowBp = bp;
        _glowCatalogGen = PartCatalog.Generation;
        // Matched engines are removed from this copy. Whatever is left afterwards has left the
        // blueprint.
        var previous = new Dictionary<string, NozzleGlowEngine>(_glowById);
        _glowEngines.Clear();
        _glowById.Clear();
        foreach (var p in bp.Parts)
        {
            var def = PartCatalog.Resolve(p);
            if (def?.Engine == null)
                continue;
            var spec = def.LayeredArt?.Glow;
            if (spec == null)
                continue;
            // Reusing the old entry carries its temperature across the rebuild.
            var e = previous.Remove(p.InstanceId, out var old) ? old : new NozzleGlowEngine();
            e.Part = p;
            e.Def = def;
            e.Spec = spec;
            e.ArtKey = PartArtKey.For(p);
            // The catalog generation in the key keeps a part switch from reusing a stale material.
            e.MaterialKey = e.ArtKey + "#" + PartCatalog.Generation;
            // A split-off vessel's engines carry their heat in, so the bell
            // glow does not pop dark for a tick.
            if (old == null && GlowHandoff.Remove(p.InstanceId, out var h)
                && ReferenceEquals(h.World, world)
                && h.SourceVesselId == _vessel?.SplitSourceId
                && System.Math.Abs(world.SimTime - h.SimTime) <= 2)
            {
                e.TemperatureK = h.TemperatureK;
                // This lets the next AdvanceNozzleGlow step an inherited hot engine even while
                // nothing is lit.
                _anyGlowHot |= NozzleGlowThermal.Glows(e.TemperatureK);
            }
            _glowEngines.Add(e);
            _glowById[p.InstanceId] = e;
        }
        // Engines no longer on the blueprint hand their heat off.
        foreach (var (id, e) in previous)
            HandOffGlow(id, e.TemperatureK, world, _vessel?.Id);
        if (_nozzleGlow != null)
        {
            _glowIdScratch.Clear();
            foreach (var id in _glowById.Keys)
                _glowIdScratch.Add(id);
            // Drops renderer cache entries for ids no longer on the blueprint.
            _nozzleGlow.Retain(_glowIdScratch);
        }
    }

    /// <summary>
    /// Banks a glowing engine's heat in GlowHandoff, read by whichever vessel
    /// brings the part's id back within two seconds of sim time.
    /// </summary>
    private static void HandOffGlow(string id, double temperatureK, WorldState world,
        string sourceVesselId)
    {
        // Nothing is banked without a source vessel id or for an engine too cool to glow.
        if (sourceVesselId == null || !NozzleGlowThermal.Glows(temperatureK))
            return;
        // Stale entries are pruned only once the bank holds more than 64. An entry is stale if it
        // is from another world or more than 2 s of sim time away.
        if (GlowHandoff.Count > 64)
        {
            var stale = new List<string>();
            foreach (var (k, v) in GlowHandoff)
                if (!ReferenceEquals(v.World, world) || System.Math.Abs(world.SimTime - v.SimTime) > 2)
                    stale.Add(k);
            foreach (var k in stale)
                GlowHandoff.Remove(k);
        }
        // A later handoff for the same id overwrites the earlier one.
        GlowHandoff[id] = (temperatureK, world.SimTime, world, sourceVesselId);
    }

    /// <summary>Blanks the glow child when no engine is glowing or rendered.</summary>
    private void HideNozzleGlow()
    {
        if (_nozzleGlow == null)
            return;
        _nozzleGlow.Begin();
        _nozzleGlow.End();
    }

    /// <summary>The glow child, <b>created on demand</b>.</summary>
    private NozzleGlowRenderer CreateNozzleGlowRenderer()
    {
        // The glow child sits at layer 1, under the feedback nodes at 5 and 6.
        var node = new NozzleGlowRenderer { Name = "NozzleGlow", ZIndex = 1 };
        AddChild(node);
        return node;
    }

    /// <summary>Hands off every glowing engine's heat as the sprite leaves the tree.</summary>
    public override void _ExitTree()
    {
        // Heat is banked before the base exit, while World and the vessel are still reachable.
        HandOffAllGlow();
        base._ExitTree();
    }

    /// <summary>
    /// Banks every glowing engine of this sprite into <see cref="GlowHandoff"/>.
    /// Cool engines are skipped.
    /// </summary>
    private void HandOffAllGlow()
    {
        var world = World;
        if (world == null)
            return;
        foreach (var e in _glowEngines)
            HandOffGlow(e.Part.InstanceId, e.TemperatureK, world,
                _vessel?.Id);
    }

    // ---- Partition-aware painting ------------------------------------------
    //
    // With root slices in force the root sprite and each slice get a paint
    // partition over their range of body decks; each chain group gets one
    // of its own.

    private void RebuildPaintPartitions()
    {
        // Old partitions are retired before the maps are cleared.
        foreach (var partition in _paintPartitions.Values)
            partition.Retire();
        _paintPartitions.Clear();
        _paintPartitionByPart.Clear();

        var bp = Vessel!.Blueprint;
        if (bp == null)
            return;

        if (_rootSlices.Count > 0)
        {
            int deckCount = PartRenderOrder.BodyLayers(bp).Count;
            // The root partition covers body decks [0, 1).
            _paintPartitions[this] = new PaintPartition(this, this,
                0, 1, RootTop.None, null);
            foreach (var slice in _rootSlices)
            {
                // Slice ranges are clamped to the deck count. With 3 decks, slice 1 covers [1, 2)
                // and slice 5 covers the empty [3, 3).
                int from = System.Math.Min(slice.Slice, deckCount);
                int to = slice.Slice < deckCount ? slice.Slice + 1 : deckCount;
                var top = slice.Slice == PartRenderOrder.SplitGuestCanvas(bp)
                    ? RootTop.Guests
                    : slice.Slice == PartRenderOrder.SplitShellCanvas(bp)
                        ? RootTop.Shells : RootTop.None;
                _paintPartitions[slice] = new PaintPartition(this, slice,
                    from, to, top, null);
            }
        }
        // A chain group's partition carries no deck range. It paints the group's own items.
        foreach (var group in _chainGroups.Values)
            _paintPartitions[group] = new PaintPartition(this, group, 0, 0,
                RootTop.None, group);
    }

    /// <summary>
    /// The painter's-order item list for one chain group: its parts and
    /// scorch shells bin by bin, per body layer, with the engine sleeves
    /// between the lower and upper bins.
    /// </summary>
    private void BuildGroupItems(List<RootItem> items, ChainGroupSprite group)
    {
        items.Clear();
        var bp = Vessel!.Blueprint;
        if (bp == null)
            return;
        var tankTapers = TankTaperResolver.Resolve(bp);
        var fairingTapers = FairingVisualTaperResolver.Resolve(bp);
        var paint = new ChainGroupPaintContext { items = items, group = group, bp = bp, tankTapers = tankTapers, fairingTapers = fairingTapers };
        void Add(int from, int to, int? playerLayer) => enqueueGroupParts(from, to, playerLayer, ref paint);
        void AddScorchShells(ScorchOverlayMesh mesh, int from, int to, int? playerLayer) => enqueueScorch(mesh, from, to, playerLayer, ref paint);
        // A shell-drawing group paints only layers 200 and above, and nothing per body layer.
        if (group.DrawsShells)
        {
            Add(200, int.MaxValue, null);
            AddScorchShells(group.ScorchShells, 200, int.MaxValue, null);
            return;
        }
        // The group's own slice, or every body layer when it has none.
        var tops = PartRenderOrder.BodyLayers(bp);
        int slice = group.Slice < 0 ? 0 : group.Slice;
        int to = group.Slice < 0 ? tops.Count : group.Slice + 1;
        for (int s = slice; s < to && s < tops.Count; s++)
        {
            // With a single body layer the chain filter is null, which matches parts outside any
            // chain layer.
            int? layer = tops.Count == 1 ? null : tops[s];
            // The slice's scorch overlay splits around the engine sleeves:
            // the under half with the lower bins, the over half with the upper.
            var over = group.ScorchSlice(s);
            // Layers below 50 paint under the sleeves and layers 50 to 199 paint over them.
            Add(int.MinValue, 50, layer);
            AddScorchShells(over.Bits, int.MinValue, 50, layer);
            if (EngineSleeveResolver.Resolve(bp).Count > 0)
                items.Add(new RootItem { Op = RootOp.Sleeves, PlayerLayer = layer });
            Add(50, 200, layer);
            AddScorchShells(over.Shells, 50, 200, layer);
        }
    }

    private bool PaintsInPistonSprite(GridPart p)
        => _pistonSprites.ContainsKey(p.InstanceId);

    private static bool IsPiston(GridPart p)
        => PistonTravel.IsPiston(PartCatalog.Resolve(p));

    /// <summary>
    /// One <see cref="PistonSprite"/> per piston part. A grouped piston parents
    /// under its chain group's sprite; an ungrouped one under partitioned paint
    /// parents under the root canvas its column joins. Swept when the
    /// structure changes.
    /// </summary>
    private void RebuildPistonSprites()
    {
        var bp = _vessel?.Blueprint;
        // With no blueprint the id list is empty, so every piston sprite is swept.
        var ids = bp != null ? PistonTravel.PistonIds(bp) : System.Array.Empty<string>();
        // Under partitioned paint an ungrouped piston draws in its column's
        // painter slice.
        bool partitioned = _rootSlices.Count > 0;

        _stalePistonScratch.Clear();
        foreach (var id in _pistonSprites.Keys)
        {
            bool keep = false;
            for (int i = 0; i < ids.Count; i++)
                if (ids[i] == id) { keep = partitioned || _groupedPartIds.Contains(id); break; }
            if (!keep)
                _stalePistonScratch.Add(id);
        }
        foreach (var id in _stalePistonScratch)
        {
            _pistonSprites[id].QueueFree();
            _pistonSprites.Remove(id);
        }

        for (int i = 0; i < ids.Count; i++)
        {
            string id = ids[i];
            Node2D parent = null;
            bool grouped = _groupedPartIds.Contains(id);
            if (grouped)
            {
                foreach (var group in _chainGroups.Values)
                {
                    if (GroupContainsPart(group, id)) { parent = group; break; }
                }
            }
            else if (partitioned)
            {
                var part = bp.ByInstanceId(id);
                if (part != null)
                    parent = SplitRootCanvasFor(bp, part);
            }
            // A piston with no parent canvas loses its sprite.
            if (parent == null)
            {
                if (_pistonSprites.Remove(id, out var stale))
                    stale.QueueFree();
                continue;
            }
            if (!_pistonSprites.TryGetValue(id, out var sprite))
            {
                sprite = new PistonSprite { Host = this, PartId = id,
                    Name = "Piston " + id };
                parent.AddChild(sprite);
                _pistonSprites[id] = sprite;
            }
            else if (!ReferenceEquals(sprite.GetParent(), parent))
            {
                sprite.GetParent()?.RemoveChild(sprite);
                parent.AddChild(sprite);
            }
            if (ReferenceEquals(parent, this))
                MoveChild(sprite, 0); // body layers: under the root slices
            sprite.Grouped = grouped;
            // MinValue never matches a real bin, so UpdatePistonSprites keeps requeuing it until a
            // draw records the bin.
            sprite.PaintedBin = long.MinValue;
            sprite.QueueRedraw();
        }
    }

    /// <summary>
    /// The painter slice a piston's column joins: the root slice its canvas
    /// tier names, else the full root.
    /// </summary>
    private Node2D SplitRootCanvasFor(GridBlueprint bp, GridPart piston)
    {
        int tier = PartRenderOrder.SplitRootPistonCanvas(
            bp, PartCatalog.Resolve(piston), piston);
        // The tier is 1-based into the root slices. Zero or an out-of-range tier falls back to the
        // full root.
        return tier >= 1 && tier <= _rootSlices.Count ? _rootSlices[tier - 1] : this;
    }

    private void UpdatePistonSprites(bool repaintAll)
    {
        if (_pistonSprites.Count == 0)
            return;
        var state = GeometryState;
        foreach (var sprite in _pistonSprites.Values)
        {
            state.JointAngle.TryGetValue(sprite.PartId, out double extent);
            // A missing joint entry reads as extent 0. The piston repaints only when its extent
            // crosses into a new bin.
            long bin = (long)System.Math.Round(extent * PistonRepaintBinsPerMetre);
            if (!repaintAll && bin == sprite.PaintedBin)
                continue;
            sprite.QueueRedraw();
        }
    }

    private void DrawPistonSprite(PistonSprite sprite)
    {
        var bp = _vessel?.Blueprint;
        var p = bp?.ByInstanceId(sprite.PartId);
        PartDef def = p == null ? null : PartCatalog.Resolve(p);
        if (bp == null || p == null || def == null)
            return;
        GeometryState.JointAngle.TryGetValue(p.InstanceId, out double extent);
        // The bin is recorded before the sealed check, so a sealed piston is not requeued every
        // frame.
        sprite.PaintedBin = (long)System.Math.Round(extent * PistonRepaintBinsPerMetre);
        if (IsSealedContents(bp, p.InstanceId))
            return;

        var physics = Vessel.Physics;
        double cx = physics != null ? (physics.BboxMin.Item1 + physics.BboxMax.Item1) * 0.5 : 0;
        double cy = physics != null ? (physics.BboxMin.Item2 + physics.BboxMax.Item2) * 0.5 : 0;
        float m = 0.2f;
        bool swap = (p.Rotation & 1) == 1;
        float wWorld = EffW(def, p, swap), hWorld = EffH(def, p, swap);
        float localX = (float)(p.GridX * 0.2 + p.OffsetXMetres - cx);
        float localY = (float)(p.GridY * 0.2 + p.OffsetYMetres - cy);
        // An ungrouped piston casts on its own canvas.
        DrawPart(sprite, p, def, null, VesselFuel.CoveredEngineIds(bp),
            localX, -(localY + hWorld), wWorld, hWorld,
            applyPose: !sprite.Grouped);

        // A piston draws its own decals.
        var order = p.Decals is { Count: > 0 }
            ? ResolveDecalPaintOrder(bp) : System.Array.Empty<DecalPainterOrder.Entry>();
        for (int i = 0; i < order.Count; i++)
        {
            var decal = order[i].Decal;
            if (decal == null || order[i].Part.InstanceId != p.InstanceId)
                continue;
            DrawDecal(sprite, bp, p, def, decal, cx, cy, m, applyPose: !sprite.Grouped);
        }
    }
}
