/*
 * Splits the vessel's root drawing into a flat display list of root items and moves parts that can
 * animate on their own onto separate canvases, so a change in gimbal angle, wheel spin and the
 * like repaints one canvas instead of the whole hull. RebuildLiftedParts filters candidates
 * through MotionOf, records a quantised motion key for each, lets _liftBudget pick which to lift,
 * and then sizes one LiftedPartSprite plus one RootRunSprite per slot. Each update,
 * UpdateLiftedSprites compares fresh motion keys with the last seen ones, queues redraws for moved
 * parts and may re-choose, re-laying canvases in place when their count is unchanged.
 * EnsureRootItems rebuilds the list lazily while _rootItemsDirty is set, and each draw method
 * calls it before replaying its own range.
 */
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using PartInstance = GarleZa.Core.Rocket.Blueprint.GridPart;
using static GarleZa.Core.Rocket.Blueprint.GridBlueprintPhysics;
using static GarleZa.Core.Rocket.Blueprint.PartRenderOrder;

namespace GarleZa.Engine;

public partial class RocketSprite : Node2D
{
    /// <summary>
    /// Lifting is off only when the variable equals exactly "1"; an unset variable or any other
    /// value leaves it on.
    /// </summary>
    private static bool LiftingDisabled => OS.GetEnvironment("RF_NO_PART_LIFT") == "1";

    /// <summary>
    /// Because of Conditional("DEBUG"), calls to this method and their argument evaluation are
    /// dropped from non-DEBUG builds.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private void RecordPartForChecks(string id, Godot.CanvasItem canvas)
    {
    }

    [System.Diagnostics.Conditional("DEBUG")]
    private void RecordPaintItemForChecks(RootItem item, Godot.CanvasItem canvas)
    {
    }

    /// <summary>
    /// True only for candidates the budget chose; candidates it left out are still painted inside
    /// root runs.
    /// </summary>
    private bool IsLifted(string instanceId) => _liftedMotion.ContainsKey(instanceId);

    /// <summary>
    /// Slots and canvases are numbered separately, so the slot is mapped through the layout before
    /// indexing the node list.
    /// </summary>
    private LiftedPartSprite LiftedAt(int slot) => _liftedNodes[_layout.LiftedCanvasAt(slot)];

    private RootRunSprite RunAt(int slot) => _runNodes[_layout.RunCanvasAt(slot)];

    private LiftedPartSprite LiftedCanvasOf(string partId)
    {
        // The index is cleared on every resize and refilled by EnsureRootItems, so this returns
        // null until the display list has been rebuilt.
        if (!_rootItemIndex.TryGetValue(partId, out int item))
            return null;
        // A negative value means the layout placed this item in a run rather than on a lifted
        // canvas.
        int canvas = _layout.LiftedCanvasOfItem(item);
        return canvas >= 0 ? _liftedNodes[canvas] : null;
    }

    /// <summary>
    /// A candidate passed the filters in RebuildLiftedParts whether or not the budget has lifted
    /// it.
    /// </summary>
    private bool IsLiftCandidate(string instanceId) => _candidateMotion.ContainsKey(instanceId);

    private bool DebugOverlaysOn
    {
        get
        {
            // A null world counts as no overlays; with any overlay on, nothing is lifted and
            // scorch redraws fall back to a full root repaint.
            WorldState world = World;
            return world != null && (world.DebugColliders || world.DebugWindward || world.DebugWeights);
        }
    }

    // "Can this one move on its own?": gimbal, wheels, wing-control surfaces,
    // propellers, deploy rigs, pistons, cabin lights.
    private static LiftMotion MotionOf(PartInstance p, PartDef def)
    {
        // Flags are ORed together, so one part can carry several kinds of motion and each feeds
        // its own term into MotionKey.
        LiftMotion motion = LiftMotion.None;
        if (def.Category == PartCategory.Propulsion && EngineGimbal.RangeRad(p, def) > 0)
            motion |= LiftMotion.Gimbal;
        if (def.Wheel != null)
            motion |= LiftMotion.Wheel;
        if (def.WingControlDeflectionRad > 0)
            motion |= LiftMotion.ControlSurface;
        // A part whose art key has no layered cache entry yields null here and is not treated as a
        // propeller.
        if (LayeredEngineArtCache.For(PartArtKey.For(p))?.Kind == LayeredPartKind.PropellerSpin)
            motion |= LiftMotion.Propeller;
        if (PieceMotionRig.Needed(def.Deploy))
            motion |= LiftMotion.Rig;
        if (def.Deploy != null)
            motion |= LiftMotion.Deploy;
        if (def.Piston != null)
            motion |= LiftMotion.Piston;
        if (BeaconPattern.ModeOf(p) != BeaconMode.Steady)
            motion |= LiftMotion.CabinLights;
        // A part that already moves and has a lit texture gets cabin lights so its light fraction
        // enters its key; a lit part with no other motion and a steady beacon stays None.
        if (motion != LiftMotion.None && def.TextureLitRef != null)
            motion |= LiftMotion.CabinLights;
        return motion;
    }

    private void RebuildLiftedParts()
    {
        _liftedMotion.Clear();
        _gimbalRepaintsRoot = false;
        _doorsLifted = false;
        // Overlay state is captured here and decides lifting until the next rebuild.
        _liftDebugOverlays = DebugOverlaysOn;
        GridBlueprint bp = _vessel?.Blueprint;
        // Lifting needs a blueprint, no debug overlays, no environment switch and no "lift" perf
        // probe hiding; when it is false, gimbal parts set _gimbalRepaintsRoot instead.
        bool canLift = bp != null && !_liftDebugOverlays && !LiftingDisabled && !PerfProbe.Hidden("lift");
        _liftCandidates.Clear();
        _candidateMotion.Clear();
        if (bp != null)
        {
            for (int i = 0; i < bp.Parts.Count; i++)
            {
                PartInstance p = bp.Parts[i];
                // Any cargo bay fairing requests a door canvas, and this is checked before the
                // definition lookup, so it happens even for parts that are skipped below.
                if (canLift && p.FairingIsCargoBay)
                    _doorsLifted = true;
                PartDef def = PartCatalog.Resolve(p);
                if (def == null)
                    continue;
                LiftMotion motion = MotionOf(p, def);
                if (motion == LiftMotion.None)
                    continue;
                // Piston-sprite parts, ropes, cargo bays and parts with warped corners stay in the
                // root even though they move.
                if (canLift && !PaintsInPistonSprite(p) && def.Category != PartCategory.Rope
                    && !p.FairingIsCargoBay && !PartWarp.HasWarp(p.CornerOffsetsMetres))
                {
                    _liftCandidates.Add(p.InstanceId);
                    _candidateMotion[p.InstanceId] = motion;
                }
                else if ((motion & LiftMotion.Gimbal) != 0)
                {
                    // A gimbal part that cannot be lifted is painted in the root, so the root
                    // itself has to repaint when the gimbal turns.
                    _gimbalRepaintsRoot = true;
                }
            }
        }
        // Seeding the seen keys with current values stops the first update from treating every
        // candidate as having moved.
        _seenMotionKeys.Clear();
        for (int i = 0; i < _liftCandidates.Count; i++)
            _seenMotionKeys[_liftCandidates[i]] = MotionKey(_liftCandidates[i], _candidateMotion[_liftCandidates[i]]);
        ChooseLiftedParts();
        // Lifting scorch also needs the request flag, at least ScorchLiftMinParts parts and the
        // "scorchlift" probe not hidden; canLift already implies bp is non-null.
        _scorchLifted = canLift && _scorchLiftWanted && bp.Parts.Count >= ScorchLiftMinParts && !PerfProbe.Hidden("scorchlift");
        RebuildPaintPartitions();
        // Resizing runs last because it clears the layout, marks the root items dirty and empties
        // the item index.
        ResizeRootLiftCanvases();
    }

    private int RootLiftCanvasCount()
    {
        // With root slices present, no lifted canvases are made at all.
        if (_rootSlices.Count > 0)
            return 0;
        int parts = 0;
        foreach (string id in _liftedMotion.Keys)
        {
            if (!_groupedPartIds.Contains(id))
                parts++;
        }
        int scorch = 0;
        // Scorch needs four canvases per body layer plus two; for example 2 ungrouped lifted
        // parts, doors and 3 layers give 2 + 1 + 14 = 17.
        if (_scorchLifted && Vessel.Blueprint is { } bp)
            scorch = 4 * BodyLayers(bp).Count + 2;
        return parts + (_doorsLifted ? 1 : 0) + scorch;
    }

    private void ResizeRootLiftCanvases()
    {
        int count = RootLiftCanvasCount();
        // Surplus pairs are removed from the end, cleared first so their draw callbacks find
        // nothing if they still run before the deferred free.
        while (_liftedNodes.Count > count)
        {
            Clear(_liftedNodes[_liftedNodes.Count - 1], _runNodes[_runNodes.Count - 1]);
            _liftedNodes[_liftedNodes.Count - 1].QueueFree();
            _liftedNodes.RemoveAt(_liftedNodes.Count - 1);
            _runNodes[_runNodes.Count - 1].QueueFree();
            _runNodes.RemoveAt(_runNodes.Count - 1);
        }
        while (_liftedNodes.Count < count)
        {
            int index = _liftedNodes.Count;
            var lifted = new LiftedPartSprite { Host = this, Name = "Lifted" + index };
            var run = new RootRunSprite { Host = this, Name = "RootRun" + index };
            AddChild(lifted);
            AddChild(run);
            _liftedNodes.Add(lifted);
            _runNodes.Add(run);
        }
        // Children are interleaved as lifted 0, run 0, lifted 1, run 1 at the front of the child
        // list, which sets their draw order.
        for (int i = 0; i < count; i++)
        {
            MoveChild(_liftedNodes[i], i * 2);
            MoveChild(_runNodes[i], i * 2 + 1);
            Clear(_liftedNodes[i], _runNodes[i]);
        }
        _layout.Reset(count);
        // Every canvas was just cleared, so the display list must be rebuilt before anything is
        // drawn.
        _rootItemsDirty = true;
        _rootItemIndex.Clear();
    }

    private void ChooseLiftedParts()
    {
        // Only parts whose lifted state flips are recorded in _liftChanged, which
        // RelayoutLiftedParts uses to update LiftWanted on existing items.
        _liftBudget.Choose(_liftCandidates);
        _liftChanged.Clear();
        for (int i = 0; i < _liftCandidates.Count; i++)
        {
            string id = _liftCandidates[i];
            bool lifted = _liftBudget.IsLifted(id);
            if (lifted == _liftedMotion.ContainsKey(id))
                continue;
            _liftChanged.Add(id);
            if (lifted)
                _liftedMotion[id] = _candidateMotion[id];
            else
                _liftedMotion.Remove(id);
        }
    }

    private void UpdateLiftedSprites(bool repaint)
    {
        // While the root items are dirty a full rebuild repaints everything, so per-canvas redraws
        // are skipped.
        bool redrawLifted = repaint && !_rootItemsDirty;
        double now = Time.GetTicksUsec() * 1e-6;
        if (redrawLifted)
        {
            for (int slot = 0; slot < _layout.SlotsUsed; slot++)
            {
                LiftedPartSprite sprite = LiftedAt(slot);
                // A door canvas redraws only when the quantised bay fractions differ from what it
                // last painted.
                if (sprite.Doors && DoorsKey() != sprite.PaintedKey)
                {
                    sprite.QueueRedraw();
                    _cargoDoors?.QueueRedraw();
                }
            }
        }
        for (int i = 0; i < _liftCandidates.Count; i++)
        {
            string id = _liftCandidates[i];
            int key = MotionKey(id, _candidateMotion[id]);
            // An unchanged key can still leave a canvas stale, for example after a relayout moved
            // the part, so partitions get the key to compare and lifted canvases check PaintedKey
            // and that they still hold this part.
            if (_seenMotionKeys.TryGetValue(id, out int seen) && seen == key)
            {
                if (repaint && _paintPartitionByPart.TryGetValue(id, out PaintPartition partition))
                {
                    partition.RepaintPart(id, key);
                }
                else if (redrawLifted)
                {
                    LiftedPartSprite sprite = LiftedCanvasOf(id);
                    if (sprite != null && sprite.PaintedKey != key && sprite.PartId == id)
                        sprite.QueueRedraw();
                }
            }
            else
            {
                // A changed key is remembered, reported to the budget with the current time in
                // seconds, and queued for repaint below.
                _seenMotionKeys[id] = key;
                _liftBudget.NoteMoved(id, now);
                _movedNow.Add(id);
            }
        }
        // When the canvas count changes, a full resize and redraw replaces the per-part redraws;
        // otherwise canvases are re-laid in place if the items are current.
        if (_liftBudget.ShouldChooseAgain(now))
        {
            ChooseLiftedParts();
            if (_liftedNodes.Count != RootLiftCanvasCount())
            {
                ResizeRootLiftCanvases();
                QueueRedraw();
                redrawLifted = false;
            }
            else if (!_rootItemsDirty)
            {
                RelayoutLiftedParts();
            }
            foreach (PaintPartition partition in _paintPartitions.Values)
                partition.Relayout();
        }
        if (repaint)
        {
            // A moved part goes to its partition if it has one, else to its lifted canvas, else to
            // whichever run or root head holds its item.
            for (int i = 0; i < _movedNow.Count; i++)
            {
                string id = _movedNow[i];
                if (_paintPartitionByPart.TryGetValue(id, out PaintPartition partition))
                {
                    partition.RepaintPart(id, MotionKey(id, _candidateMotion[id]));
                }
                else if (redrawLifted)
                {
                    LiftedPartSprite sprite = LiftedCanvasOf(id);
                    if (sprite != null)
                        sprite.QueueRedraw();
                    else
                        QueueRedrawRunHolding(id);
                }
            }
        }
        // Moves are cleared every call, including calls with repaint off.
        _movedNow.Clear();
        foreach (PaintPartition partition in _paintPartitions.Values)
        {
            partition.Prepare();
            if (repaint)
                partition.RepaintDoors();
        }
    }

    private void QueueRedrawRunHolding(string partId)
    {
        if (!_rootItemIndex.TryGetValue(partId, out int item))
            return;
        // A negative slot means no run holds the item, so this node itself redraws.
        int slot = _layout.RunSlotHolding(item);
        if (slot < 0)
        {
            QueueRedraw();
            return;
        }
        RunAt(slot).QueueRedraw();
    }

    private int DoorsKey()
    {
        // Each cargo bay fraction is rounded to 1/200 steps and folded into a 17/31 hash;
        // fractions 0.5 and 0.503 give 100 and 101.
        int key = 17;
        foreach (var (_, fraction) in GeometryState.CargoBayFraction)
            key = key * 31 + (int)System.Math.Round(fraction * 200);
        return key;
    }

    /// <summary>
    /// Each active motion folds one rounded value into the hash, so the key changes only when a
    /// value crosses a bin; a gimbal angle of 0.01234 rad gives 123 and a key of 17 * 31 + 123 =
    /// 650.
    /// </summary>
    private int MotionKey(string partId, LiftMotion motion)
    {
        VesselState state = GeometryState;
        int key = 17;
        if ((motion & LiftMotion.Gimbal) != 0)
            key = key * 31 + (int)System.Math.Round(state.GimbalAngle * 10000);
        if ((motion & LiftMotion.Wheel) != 0)
        {
            // TryGetValue leaves missing entries at zero, so a part absent from a state map hashes
            // as if at rest.
            state.WheelCompression.TryGetValue(partId, out double compression);
            state.WheelSpinAngle.TryGetValue(partId, out double spin);
            key = key * 31 + (int)System.Math.Round(compression * PistonRepaintBinsPerMetre);
            key = key * 31 + (int)System.Math.Round(spin * 100);
        }
        if ((motion & LiftMotion.ControlSurface) != 0)
        {
            state.WingControlDeflection.TryGetValue(partId, out double deflection);
            key = key * 31 + (int)System.Math.Round(deflection * 10000);
        }
        if ((motion & LiftMotion.Deploy) != 0)
        {
            state.DeployableFraction.TryGetValue(partId, out double fraction);
            key = key * 31 + (int)System.Math.Round(fraction * DeployKeyBins);
        }
        if ((motion & LiftMotion.Piston) != 0)
        {
            state.JointAngle.TryGetValue(partId, out double joint);
            key = key * 31 + (int)System.Math.Round(joint * PistonRepaintBinsPerMetre);
        }
        if ((motion & LiftMotion.Propeller) != 0 && _propellerSpin.TryGetValue(partId, out var propeller))
            key = key * 31 + propeller.Item1.GetHashCode();
        if ((motion & LiftMotion.Rig) != 0 && _pieceMotionRigs.TryGetValue(partId, out PieceMotionRig rig))
            key = key * 31 + rig.Version;
        if ((motion & LiftMotion.CabinLights) != 0 && _cabinLightFractions.TryGetValue(partId, out double lights))
            key = key * 31 + lights.GetHashCode();
        return key;
    }

    private void QueueScorchRedraw()
    {
        // When the display list is stale or overlays are on, the whole root repaints; otherwise
        // only canvases whose range holds a scorch item do.
        if ((_rootSlices.Count == 0 && _rootItemsDirty) || DebugOverlaysOn)
        {
            QueueRootRedraw();
        }
        else if (_rootSlices.Count == 0)
        {
            // The root node draws items from 0 up to HeadEnd itself.
            if (HasScorchItem(0, _layout.HeadEnd))
                QueueRedraw();
            for (int slot = 0; slot < _layout.SlotsUsed; slot++)
            {
                LiftedPartSprite lifted = LiftedAt(slot);
                if (lifted.ItemIndex < 0)
                    continue;
                if (HasScorchItem(lifted.ItemIndex, lifted.ItemIndex + lifted.ItemCount))
                    lifted.QueueRedraw();
                RootRunSprite run = RunAt(slot);
                if (HasScorchItem(run.From, run.To))
                    run.QueueRedraw();
            }
        }
        // Partitions and cargo doors redraw their scorch on every path.
        foreach (PaintPartition partition in _paintPartitions.Values)
            partition.RedrawScorch();
        _cargoDoors?.QueueRedraw();
    }

    private bool HasScorchItem(int from, int to)
    {
        // The range is half-open and clamped to the list, so a negative start or an end past the
        // list is accepted.
        for (int i = System.Math.Max(0, from); i < to && i < _rootItems.Count; i++)
        {
            if (_rootItems[i].Op == RootOp.Scorch)
                return true;
        }
        return false;
    }

    private void QueueRootRedraw()
    {
        _rootItemsDirty = true;
        foreach (var (canvas, partition) in _paintPartitions)
        {
            // Chain group partitions are left valid; all other partitions are invalidated.
            if (canvas is not ChainGroupSprite)
                partition.Invalidate();
        }
        QueueRedraw();
        foreach (RootSliceSprite slice in _rootSlices)
            slice.QueueRedraw();
        for (int i = 0; i < _liftedNodes.Count; i++)
        {
            _liftedNodes[i].QueueRedraw();
            _runNodes[i].QueueRedraw();
        }
    }

    private void EnsureRootItems()
    {
        if (!_rootItemsDirty)
            return;
        // The flag is cleared before building, so a draw callback reached during the build does
        // not rebuild again.
        _rootItemsDirty = false;
        BuildLiftedDisplayList(_rootItems);
        _layout.Rebuild(_rootItems);
        for (int slot = 0; slot < _layout.Canvases; slot++)
        {
            if (slot < _layout.SlotsUsed)
                Assign(LiftedAt(slot), RunAt(slot), slot);
            else
                Clear(LiftedAt(slot), RunAt(slot));
        }
        _rootItemIndex.Clear();
        for (int i = 0; i < _rootItems.Count; i++)
        {
            // Only Part items are indexed; if an instance id appears twice the later item wins.
            if (_rootItems[i].Op == RootOp.Part)
                _rootItemIndex[_rootItems[i].Part.InstanceId] = i;
        }
    }

    private void BuildLiftedDisplayList(List<RootItem> items)
    {
        items.Clear();
        GridBlueprint bp = _vessel?.Blueprint;
        if (bp != null)
            BuildRootItems(items, 0, BodyLayers(bp).Count, RootTop.All, _liftedNodes.Count > 0);
    }

    private void Assign(LiftedPartSprite lifted, RootRunSprite run, int slot)
    {
        RootCanvasLayout.Range range = _layout.Ranges[slot];
        // The first item of a slot's range decides whether the canvas draws doors, scorch or a
        // part.
        RootItem first = _rootItems[range.From];
        lifted.ItemIndex = range.From;
        lifted.ItemCount = range.To - range.From;
        lifted.Doors = first.Op == RootOp.OpenDoors;
        lifted.Scorch = first.Op == RootOp.Scorch;
        lifted.PartId = first.Op == RootOp.Part ? first.Part.InstanceId : null;
        // The indexer expects a part that opens a slot to be in _liftedMotion.
        lifted.Motion = lifted.PartId != null ? _liftedMotion[lifted.PartId] : LiftMotion.None;
        // The run canvas takes the items between this slot's range and the next slot's.
        RootCanvasLayout.Range after = RootCanvasLayout.RunAfter(_layout.Ranges, slot, _rootItems.Count);
        run.From = after.From;
        run.To = after.To;
    }

    private static void Clear(LiftedPartSprite lifted, RootRunSprite run)
    {
        // An index of -1 and an empty run make DrawLiftedPart and DrawRootRun return without
        // drawing.
        lifted.ItemIndex = -1;
        lifted.PartId = null;
        lifted.Doors = false;
        lifted.Scorch = false;
        run.From = run.To = 0;
    }

    private void RelayoutLiftedParts()
    {
        using (PerfProbe.Measure("RocketSprite.RelayoutLifted"))
        {
            for (int i = 0; i < _liftChanged.Count; i++)
            {
                if (_rootItemIndex.TryGetValue(_liftChanged[i], out int index))
                {
                    RootItem item = _rootItems[index];
                    // The item is read out, updated and written back into the list so the layout
                    // sees the new lift request.
                    item.LiftWanted = IsLifted(item.Part.InstanceId);
                    _rootItems[index] = item;
                }
            }
            // If the layout could not keep everything in place, the root head is redrawn as well.
            bool inPlace = _layout.Relayout(_rootItems);
            Node2D previous = null;
            for (int slot = 0; slot < _layout.Canvases; slot++)
            {
                LiftedPartSprite lifted = LiftedAt(slot);
                RootRunSprite run = RunAt(slot);
                if (slot < _layout.SlotsUsed)
                    Assign(lifted, run, slot);
                else
                    Clear(lifted, run);
                if (_layout.RepaintLifted(slot))
                    lifted.QueueRedraw();
                if (_layout.RepaintRun(slot))
                    run.QueueRedraw();
                // Each canvas is placed right after the one before it, but only when the layout
                // flags it as moved.
                previous = PlaceAfter(lifted, previous, _layout.MoveLifted(slot));
                previous = PlaceAfter(run, previous, _layout.MoveRun(slot));
            }
            if (!inPlace)
                QueueRedraw();
        }
    }

    private Node2D PlaceAfter(Node2D canvas, Node2D previous, bool move)
    {
        if (!move)
            return canvas;
        int target = previous == null ? 0 : previous.GetIndex() + 1;
        int current = canvas.GetIndex();
        // Removing a child that sits before the target shifts the target down one; with previous
        // at 3 and canvas at 1, target 4 becomes 3.
        if (current < target)
            target--;
        if (current != target)
            MoveChild(canvas, target);
        // The canvas is returned even when not moved so it anchors the next placement.
        return canvas;
    }

    private void DrawLiftedPart(LiftedPartSprite sprite)
    {
        EnsureRootItems();
        if (sprite.ItemIndex < 0)
            return;
        if (sprite.Scorch)
        {
            using (PerfProbe.Measure("RocketSprite.DrawScorch"))
            {
                if (PerfProbe.Hidden("hull"))
                    return;
                // A scorch canvas replays only its first item.
                ReplayRootItems(sprite, _rootItems, sprite.ItemIndex, sprite.ItemIndex + 1, null, false);
            }
        }
        else if (sprite.Doors)
        {
            using (PerfProbe.Measure("RocketSprite.DrawLifted"))
            {
                // The key is recorded before the perf probe check so a hidden draw is not retried
                // every update.
                sprite.PaintedKey = DoorsKey();
                if (PerfProbe.Hidden("hull"))
                    return;
                ReplayRootItems(sprite, _rootItems, sprite.ItemIndex, sprite.ItemIndex + sprite.ItemCount, null, false);
            }
        }
        else
        {
            if (sprite.PartId == null)
                return;
            GridBlueprint bp = _vessel?.Blueprint;
            if (bp == null)
                return;
            using (PerfProbe.Measure("RocketSprite.DrawLifted"))
            {
                sprite.PaintedKey = MotionKey(sprite.PartId, sprite.Motion);
                if (PerfProbe.Hidden("hull"))
                    return;
                GridBlueprintPhysics physics = Vessel.Physics;
                // Parts are drawn relative to the centre of the physics bounding box, or the
                // origin when physics is absent.
                double centreX = physics != null ? (physics.BboxMin.Item1 + physics.BboxMax.Item1) * 0.5 : 0;
                double centreY = physics != null ? (physics.BboxMin.Item2 + physics.BboxMax.Item2) * 0.5 : 0;
                IReadOnlySet<string> coveredEngines = VesselFuel.CoveredEngineIds(bp);
                for (int i = sprite.ItemIndex; i < sprite.ItemIndex + sprite.ItemCount; i++)
                {
                    RootItem item = _rootItems[i];
                    DrawRootPart(sprite, item.Part, item.Def, item.Taper, coveredEngines, centreX, centreY, 0.2f, true);
                }
            }
        }
    }

    private void DrawRootRun(RootRunSprite run)
    {
        // The hull perf probe is checked before EnsureRootItems, so a hidden run does not rebuild
        // the list.
        if (PerfProbe.Hidden("hull"))
            return;
        EnsureRootItems();
        if (run.To <= run.From)
            return;
        using (PerfProbe.Measure("RocketSprite.DrawParts"))
        {
            // The end is clamped because the list may have shrunk since this run was assigned.
            ReplayRootItems(run, _rootItems, run.From, System.Math.Min(run.To, _rootItems.Count), null, false);
        }
    }

    private void DrawPaintPartition(Node2D canvas)
    {
        // Canvases without a registered partition draw nothing here.
        if (_paintPartitions.TryGetValue(canvas, out PaintPartition partition))
            partition.DrawHead();
    }

    private void BuildRootItems(List<RootItem> items, int fromSlice, int toSlice, RootTop top, bool lift)
    {
        items.Clear();
        GridBlueprint bp = Vessel.Blueprint;
        if (bp == null)
            return;
        var tankTapers = TankTaperResolver.Resolve(bp);
        var fairingTapers = FairingVisualTaperResolver.Resolve(bp);
        IReadOnlyList<int> layers = BodyLayers(bp);
        var entries = ResolveDecalPaintOrder(bp);
        IReadOnlyList<EngineSleeveResolver.Sleeve> sleeves = EngineSleeveResolver.Resolve(bp);
        bool singleLayer = layers.Count == 1;
        var paint = new RootPaintContext { items = items, bp = bp, tankTapers = tankTapers, fairingTapers = fairingTapers, entries = entries, lift = lift };

        // Each body layer emits parts and scorch in bands split at 50 and 200, with a sleeves
        // marker between the bands when any engine sleeves exist.
        for (int slice = fromSlice; slice < toSlice && slice < layers.Count; slice++)
        {
            // With a single layer the layer is null, so items are not tied to a layer.
            int? layer = singleLayer ? null : layers[slice];
            var (low, high) = RootScorchSlice(slice, false);
            enqueueParts(int.MinValue, 50, false, layer, false, ref paint);
            enqueueScorch(low, int.MinValue, 50, false, null, layer, ref paint);
            if (sleeves.Count > 0)
                items.Add(new RootItem { Op = RootOp.Sleeves, PlayerLayer = layer });
            enqueueParts(50, 200, false, layer, false, ref paint);
            enqueueScorch(high, 50, 200, false, null, layer, ref paint);
            // Every layer except the top adds one more parts pass with the final flag set.
            if (!singleLayer && slice < layers.Count - 1)
                enqueueParts(int.MinValue, 200, false, layer, true, ref paint);
        }

        if ((top & RootTop.Guests) != 0)
        {
            // The door marker carries a lift request only when lifting is on and a cargo bay was
            // found.
            items.Add(new RootItem { Op = RootOp.OpenDoors, LiftWanted = lift && _doorsLifted });
            enqueueScorch(_openDoorScorch, 200, int.MaxValue, false, false, null, ref paint);
            for (int slice = 0; slice < layers.Count; slice++)
            {
                int? layer = singleLayer ? null : layers[slice];
                var (low, high) = RootScorchSlice(slice, true);
                enqueueParts(int.MinValue, 50, true, layer, false, ref paint);
                enqueueScorch(low, int.MinValue, 50, true, null, layer, ref paint);
                if (sleeves.Count > 0)
                    items.Add(new RootItem { Op = RootOp.Sleeves, Guests = true, PlayerLayer = layer });
                enqueueParts(50, 200, true, layer, false, ref paint);
                enqueueScorch(high, 50, 200, true, null, layer, ref paint);
            }
            // The guests block ends with the final-flag pass on the top layer, which the slice
            // loop skipped.
            int? topLayer = singleLayer ? null : layers[layers.Count - 1];
            enqueueParts(int.MinValue, 200, false, topLayer, true, ref paint);
        }

        if ((top & RootTop.Shells) != 0)
        {
            // Shells cover the band from 200 upward with no layer, followed by their own scorch.
            enqueueParts(200, int.MaxValue, false, null, false, ref paint);
            enqueueScorch(_rootScorchShells, 200, int.MaxValue, false, null, null, ref paint);
        }
    }
}
