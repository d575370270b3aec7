/*
 * Rotate and flip commands for the builder selection. Decal selections go to the decal flip, and
 * part selections go through TransformSelection. That method sends locked imports to a turn about
 * their craft bounds or a flip on the craft, and otherwise tries the mirror-aware transform before
 * the plain rigid one. The rigid transform either remaps cell origins inside the selection's
 * bounding box or hands precise parts to BuilderPreciseEdit and ApplyStagedTransform. Each path
 * that commits replaces _blueprint with a new part list and decals recomputed by DecalsFollowing,
 * then calls RefreshAll and queues a canvas redraw; MirrorImageOf and AddMissingMirrorTwins build
 * twin poses for mirror mode.
 */
namespace GarleZa.UI;

using Godot;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Rocket.Blueprint;

internal sealed partial class BuilderController
{
    // Flip the selection horizontally. Selected decals flip on their own;
    // otherwise the selected parts flip as one group.
    public bool FlipSelected()
    {
        // Any selected decal takes priority, so a mixed selection flips only its decals; false
        // selects the horizontal decal flip.
        return _selectedDecalInstanceIds.Count > 0
            ? FlipSelectedDecals(false)
            : TransformSelection(SelectionTransformKind.FlipHorizontal);
    }

    /// <summary>
    /// Vertical counterpart of FlipSelected, with the same decal-first rule.
    /// </summary>
    public bool FlipSelectedVertical()
    {
        return _selectedDecalInstanceIds.Count > 0
            ? FlipSelectedDecals(true)
            : TransformSelection(SelectionTransformKind.FlipVertical);
    }

    // Apply a rotation or flip to the selected group. A selection holding locked
    // imports turns about the centre of its craft bounds or flips on the craft.
    private bool TransformSelection(SelectionTransformKind kind)
    {
        // Locked imports skip the mirror-aware path entirely, so their twins are not re-placed
        // here.
        if (HasLockedImportSelection)
        {
            // Flips are done on the craft, vertical when the kind is FlipVertical and horizontal
            // otherwise.
            if (!IsRotation(kind)) return FlipSelectionOnCraft(kind == SelectionTransformKind.FlipVertical);
            var lockedBounds = PartFrameOps.CraftBounds(_blueprint, _selectedInstanceIds);
            // No craft bounds for the selection means there is nothing to turn.
            if (!lockedBounds.HasValue) return false;
            // This is the midpoint of the bounds' Min and Max corners, the pivot for the turn;
            // counter-clockwise uses the negated step angle.
            var lockedHalfExtents = (lockedBounds.Value.Min + lockedBounds.Value.Max) * 0.5;
            // A locked import turns as one piece; PlaceGroups leaves its mirror twins alone.
            return PlaceSelection(FramePose.TurnAbout(lockedHalfExtents,
                kind == SelectionTransformKind.RotateClockwise ? ReferenceImageRotationStepDeg : -ReferenceImageRotationStepDeg));
        }
        // The mirror-aware attempt returns false without changing anything in its rejecting cases,
        // and the ordinary rigid transform then runs instead.
        return TryRigidTransformMirroredSelection(kind) || RigidTransformSelection(kind);
    }

    // While mirroring is on, transform the selection about itself and then
    // re-place every unselected mirror twin as the reflection of its transformed
    // primary, in the same undoable step. Returns false, leaving the ordinary
    // transform to the caller, when mirroring is off, nothing is selected, the
    // selection holds a section, a selected part is missing, a compound part has
    // no twin, a twin is itself selected, or no selected part has a twin.
    private bool TryRigidTransformMirroredSelection(SelectionTransformKind kind)
    {
        // Sectioned selections never take this path, so they fall through to the section handling
        // in RigidTransformSelection.
        if (!_mirrorMode || _selectedInstanceIds.Count == 0 || SelectionHasSection)
        {
            return false;
        }
        var partsById = new Dictionary<string, GridPart>();
        foreach (string instanceId in _selectedInstanceIds)
        {
            // A selected id that is no longer in the blueprint abandons the mirrored path.
            GridPart part = FindByInstanceId(instanceId);
            if (part is null)
            {
                return false;
            }
            PartDef def = PartCatalog.Resolve(part);
            if (def is null || !TryFindMirrorCounterpart(part, def, out GridPart twin, out _, out _) || twin is null)
            {
                // An ordinary part with no twin is simply transformed without a twin, but a
                // compound member without one aborts the mirrored path.
                if (part.CompoundRootId is null)
                {
                    continue;
                }
                return false;
            }
            // A twin that is itself selected would be moved by the rigid transform, so this case
            // is left to the plain transform.
            if (_selectedInstanceIds.Contains(twin.InstanceId))
            {
                return false;
            }
            // Keyed by primary id and holding the twin as it is before the transform; only the
            // twin's InstanceId and carried fields are used later.
            partsById.Add(instanceId, twin);
        }
        // The primaries are transformed and committed first, including the undo push inside
        // RigidTransformSelection, so the twin poses below are computed from the new primary
        // poses.
        if (partsById.Count == 0 || !RigidTransformSelection(kind))
        {
            return false;
        }

        var twinPoses = new Dictionary<string, GridPart>();
        foreach ((string primaryId, GridPart twin) in partsById)
        {
            // Re-read from the updated blueprint so the primary reflects its transformed position
            // and orientation.
            GridPart primary = FindByInstanceId(primaryId);
            PartDef def = PartCatalog.Resolve(primary);
            if (primary.Precise || twin.Precise)
            {
                // Precise pairs take the precise twin pose about the mirror axis, with the gimbal
                // centre mirrored by negation.
                twinPoses[twin.InstanceId] = new GridPart(BuilderPreciseEdit.TwinFrom(primary, twin, def, MirrorAxisSumMetres))
                {
                    GimbalCentreRad = -primary.GimbalCentreRad,
                };
            }
            else
            {
                // The reflected left column depends on the primary's width after rotation; the
                // row, mirrored orientation and negated angles follow the primary.
                long primaryCellWidth = RotatedCellSize(primary, def).w;
                (int mirroredRotation, bool mirroredFlag) = PartOrientation.ComposeScreenFlipH(primary.Rotation, primary.Mirrored);
                twinPoses[twin.InstanceId] = new GridPart(twin)
                {
                    GridX = ReflectedGridX(MirrorPlacementAxisX, primary.GridX, primaryCellWidth),
                    GridY = primary.GridY,
                    Rotation = mirroredRotation,
                    Mirrored = mirroredFlag,
                    FreeAngleDeg = -primary.FreeAngleDeg,
                    GimbalCentreRad = -primary.GimbalCentreRad,
                };
            }
        }

        // Only twins are replaced; every other part, including the primaries just transformed, is
        // carried through unchanged.
        var adjusted = new List<GridPart>(_blueprint.Parts.Count);
        foreach (GridPart part in _blueprint.Parts)
        {
            adjusted.Add(twinPoses.GetValueOrDefault(part.InstanceId, part));
        }
        // There is no PushUndo here, so this twin update joins the undo step already pushed by
        // RigidTransformSelection.
        _blueprint = _blueprint.With(
            parts: adjusted,
            decals: DecalsFollowing(adjusted));
        RefreshAll();
        _canvas.QueueRedraw();
        return true;
    }

    // The mirror counterpart of one part. Null when mirroring is off, the part
    // has no definition, or it has no counterpart.
    private GridPart MirrorTwinOf(GridPart part)
    {
        // With mirroring off, no part has a twin.
        if (!_mirrorMode)
        {
            return null;
        }
        PartDef def = PartCatalog.Resolve(part);
        // Only the twin from TryFindMirrorCounterpart is returned; its other out values are
        // discarded.
        return def is not null && TryFindMirrorCounterpart(part, def, out GridPart twin, out _, out _) ? twin : null;
    }

    // The twin's pose as the reflection of its primary: the orientation composes
    // a horizontal screen flip onto the primary's, and the grid position reflects
    // across the mirror placement axis. Precise parts take the precise twin pose.
    private GridPart MirrorImageOf(GridPart primary, GridPart twin)
    {
        PartDef partDefinition = PartCatalog.Resolve(primary);
        // The precise branch needs a definition; without one, a precise pair falls through to the
        // grid path below.
        if (partDefinition is not null && (primary.Precise || twin.Precise))
        {
            return BuilderPreciseEdit.TwinFrom(primary, twin, partDefinition, MirrorAxisSumMetres);
        }
        // A missing definition falls back to a one-cell width for the reflection.
        long primaryCellWidth = partDefinition is null ? 1L : RotatedCellSize(primary, partDefinition).w;
        (int mirroredRotation, bool mirroredFlag) = PartOrientation.ComposeScreenFlipH(primary.Rotation, primary.Mirrored);
        // The twin keeps its own InstanceId and any fields not listed, including GimbalCentreRad,
        // while catalog id, sizes and corner offsets are copied from the primary.
        GridPart image = new(twin)
        {
            CatalogId = primary.CatalogId,
            GridX = ReflectedGridX(MirrorPlacementAxisX, primary.GridX, primaryCellWidth),
            GridY = primary.GridY,
            Rotation = mirroredRotation,
            Mirrored = mirroredFlag,
            FreeAngleDeg = -primary.FreeAngleDeg,
            WidthMetres = primary.WidthMetres, HeightMetres = primary.HeightMetres,
            PresetWidthMetres = primary.PresetWidthMetres, PresetHeightMetres = primary.PresetHeightMetres,
            CornerOffsetsMetres = primary.CornerOffsetsMetres,
        };
        return image;
    }

    // Add the missing twin of every unpaired mirrorable part that just moved, so
    // turning mirroring on and then dragging produces a mirrored copy of the new
    // position. Returns moved-part-id -> counterpart-id for the parts it paired,
    // null when mirroring is off or nothing was missing.
    private Dictionary<string, string> AddMissingMirrorTwins(List<GridPart> parts, IEnumerable<string> movedIds)
    {
        // Returns null rather than an empty map, so callers must null-check the result.
        if (!_mirrorMode)
        {
            return null;
        }
        Dictionary<string, GridPart> partsById = new(parts.Count);
        foreach (GridPart part in parts)
        {
            // Indexer assignment rather than Add, so a duplicate id keeps the last part instead of
            // throwing.
            partsById[part.InstanceId] = part;
        }
        List<GridPart> missing = null;
        Dictionary<string, string> pairs = null;
        foreach (string movedId in movedIds)
        {
            // Locked imports, ids not in the list, compound members and parts in a frame never get
            // an automatic twin.
            if (IsLockedImportPart(movedId) || !partsById.TryGetValue(movedId, out GridPart move) || move.CompoundRootId is not null || move.FrameId is not null)
            {
                continue;
            }

            PartDef movedDef = PartCatalog.Resolve(move);
            if (movedDef is null) continue;
            if (move.Precise)
            {
                GridPart reflected = BuilderPreciseEdit.Reflect(move, movedDef, MirrorAxisSumMetres);
                // A precise part whose reflection has the same origin X lies on the axis and is
                // its own mirror, and one that already has a twin is left alone.
                if (reflected.OriginXMetres != move.OriginXMetres && !BuilderPreciseEdit.TryFindTwin(move, movedDef, parts, MirrorAxisSumMetres, out _))
                {
                    // Each new twin takes the next value of the shared _instanceCounter, so ids
                    // stay unique across calls.
                    GridPart clone = new(reflected) { InstanceId = $"p{_instanceCounter++}" };
                    missing ??= new List<GridPart>();
                    missing.Add(clone);
                    pairs ??= new Dictionary<string, string>();
                    pairs[move.InstanceId] = clone.InstanceId;
                }
                continue;
            }

            long cellWidth = RotatedCellSize(move, movedDef).w;
            long reflectedLeft = ReflectedGridX(MirrorPlacementAxisX, move.GridX, cellWidth);
            // A reflected left column equal to the part's own lies on the axis, so no twin is
            // added, and none is added when a counterpart already sits at the reflected column.
            if (reflectedLeft == move.GridX || TryChooseMirrorCounterpart(move, parts, reflectedLeft, out _, null))
            {
                continue;
            }
            // The gimbal centre is negated here because MirrorImageOf copies GimbalCentreRad from
            // this clone rather than setting it.
            GridPart counterpartClone = new(move) { InstanceId = $"p{_instanceCounter++}", GimbalCentreRad = -move.GimbalCentreRad };
            GridPart mirrored = MirrorImageOf(move, counterpartClone);
            missing ??= new List<GridPart>();
            missing.Add(mirrored);
            pairs ??= new Dictionary<string, string>();
            pairs[move.InstanceId] = mirrored.InstanceId;
        }
        if (missing is not null)
        {
            // The caller's list is mutated in place; the returned pairs map each moved id to the
            // id of its new twin.
            parts.AddRange(missing);
        }
        return pairs;
    }

    // Apply an orientation transform to the selection as one rigid body.
    // Sectioned selections turn about their cell-snapped craft-space centre or
    // flip on the craft; selections holding precise parts take the precise path.
    // Otherwise each part's cell origin is remapped inside the selection's cell
    // bounding box, which a rotation keeps centred, and its orientation is
    // composed with the same transform. One undoable step.
    private bool RigidTransformSelection(SelectionTransformKind kind)
    {
        if (_selectedInstanceIds.Count == 0)
        {
            return false;
        }

        if (SelectionHasSection)
        {
            // Sectioned flips go to the craft; rotations turn by the fixed step about a
            // cell-snapped centre.
            if (!IsRotation(kind)) return FlipSelectionOnCraft(kind == SelectionTransformKind.FlipVertical);
            var sectionBounds = PartFrameOps.CraftBounds(_blueprint, _selectedInstanceIds);
            if (!sectionBounds.HasValue) return false;
            double step = CellMetres;
            // Each coordinate of the midpoint is rounded to the nearest multiple of CellMetres;
            // for a step of 0.5, a midpoint X of 2.3 snaps to 2.5.
            var half = (sectionBounds.Value.Min + sectionBounds.Value.Max) * 0.5;
            var centre = new GarleZa.Core.Maths.Vec2D(
                System.Math.Round(half.X / step) * step,
                System.Math.Round(half.Y / step) * step);
            return PlaceSelection(FramePose.TurnAbout(centre,
                kind == SelectionTransformKind.RotateClockwise ? ReferenceImageRotationStepDeg : -ReferenceImageRotationStepDeg));
        }

        var selectedParts = new List<GridPart>(_selectedInstanceIds.Count);
        foreach (GridPart part in _blueprint.Parts)
        {
            if (_selectedInstanceIds.Contains(part.InstanceId))
            {
                selectedParts.Add(part);
            }
        }
        // A single precise part sends the whole group through the precise transform, which stages
        // poses for ApplyStagedTransform.
        if (BuilderPreciseEdit.AnyPrecise(selectedParts))
        {
            return ApplyStagedTransform(BuilderPreciseEdit.TransformGroup(selectedParts, PreciseKindOf(kind), PrecisionStepMetres));
        }

        // The cell bounding box covers only selected parts whose definition resolves; the others
        // are skipped here and are not moved later.
        long minGridX = long.MaxValue;
        long minGridY = long.MaxValue;
        long maxGridRight = long.MinValue;
        long maxGridBottom = long.MinValue;
        foreach (GridPart part in _blueprint.Parts)
        {
            if (_selectedInstanceIds.Contains(part.InstanceId))
            {
                PartDef def = PartCatalog.Resolve(part);
                if (def is null)
                {
                    continue;
                }
                (long cellWidth, long cellHeight) = RotatedCellSize(part, def);
                minGridX = System.Math.Min(minGridX, part.GridX);
                minGridY = System.Math.Min(minGridY, part.GridY);
                maxGridRight = System.Math.Max(maxGridRight, part.GridX + cellWidth);
                maxGridBottom = System.Math.Max(maxGridBottom, part.GridY + cellHeight);
            }
        }
        // If no selected part resolved, the sentinels are still in place and this test rejects the
        // empty box.
        if (minGridX >= maxGridRight || minGridY >= maxGridBottom)
        {
            return false;
        }
        long bboxWidth = maxGridRight - minGridX;
        long bboxHeight = maxGridBottom - minGridY;
        bool isRotation = IsRotation(kind);
        // A rotation swaps the box's width and height and shifts its corner by half the difference
        // to keep it centred, with integer division; a 4×2 box at (10,20) becomes 2×4 at (11,19).
        // An odd difference truncates toward zero, so a 3×2 box at (10,20) becomes 2×3 at (10,20).
        long newBboxWidth = isRotation ? bboxHeight : bboxWidth;
        long newBboxHeight = isRotation ? bboxWidth : bboxHeight;
        long newMinGridX = isRotation ? minGridX + (bboxWidth - newBboxWidth) / 2 : minGridX;
        long newMinGridY = isRotation ? minGridY + (bboxHeight - newBboxHeight) / 2 : minGridY;

        var computed = new Dictionary<string, (long X, long Y, int Rot, bool Mir, double FreeDeg, double Gimbal)>();
        foreach (GridPart part in _blueprint.Parts)
        {
            if (_selectedInstanceIds.Contains(part.InstanceId))
            {
                PartDef def = PartCatalog.Resolve(part);
                if (def is null)
                {
                    continue;
                }
                (long cellWidth, long cellHeight) = RotatedCellSize(part, def);
                long localGridX = part.GridX - minGridX;
                long localGridY = part.GridY - minGridY;
                long localRight = localGridX + cellWidth;
                long localBottom = localGridY + cellHeight;
                long newLocalGridX;
                long newLocalGridY;
                (int mappedRot, bool mappedMir) mapped;
                switch (kind)
                {
                    case SelectionTransformKind.RotateClockwise:
                        // The new x is the old local y, and the new y is measured back from the
                        // box width using the part's right edge; a 1×1 part at local (0,0) in a
                        // box 4 wide lands at (0,3).
                        newLocalGridX = localGridY;
                        newLocalGridY = bboxWidth - localRight;
                        mapped = PartOrientation.ComposeRotateCW(part.Rotation, part.Mirrored);
                        break;
                    case SelectionTransformKind.RotateCounterClockwise:
                        // The mirror of the clockwise case: the new x is counted back from the box
                        // height using the bottom edge, and the new y is the old local x.
                        newLocalGridX = bboxHeight - localBottom;
                        newLocalGridY = localGridX;
                        mapped = PartOrientation.ComposeRotateCCW(part.Rotation, part.Mirrored);
                        break;
                    case SelectionTransformKind.FlipVertical:
                        // Flips are delegated to GridBlueprintMirror across the box's edges, which
                        // also supply the flipped free angle and gimbal centre.
                        GridPart vertical = GridBlueprintMirror.VerticalPart(part, def, minGridY, maxGridBottom);
                        computed[part.InstanceId] = (vertical.GridX, vertical.GridY, vertical.Rotation,
                            vertical.Mirrored, vertical.FreeAngleDeg, vertical.GimbalCentreRad);
                        continue;
                    default:
                        GridPart horizontal = GridBlueprintMirror.HorizontalPart(part, def, minGridX, maxGridRight);
                        computed[part.InstanceId] = (horizontal.GridX, horizontal.GridY, horizontal.Rotation,
                            horizontal.Mirrored, horizontal.FreeAngleDeg, horizontal.GimbalCentreRad);
                        continue;
                }

                // Rotations keep each part's free angle and gimbal centre unchanged.
                computed[part.InstanceId] = (
                    newMinGridX + newLocalGridX,
                    newMinGridY + newLocalGridY,
                    mapped.mappedRot,
                    mapped.mappedMir,
                    part.FreeAngleDeg,
                    part.GimbalCentreRad);
            }
        }

        // Reached when no selected part resolved to a definition; nothing is committed and no undo
        // entry is pushed.
        if (computed.Count == 0)
        {
            return false;
        }
        // The undo snapshot is taken before _blueprint is replaced, so the whole group transform
        // reverts in one step.
        PushUndo();
        var adjusted = new List<GridPart>();
        foreach (GridPart part in _blueprint.Parts)
        {
            if (!computed.TryGetValue(part.InstanceId, out var m))
            {
                adjusted.Add(part);
                continue;
            }
            adjusted.Add(new GridPart(part)
            {
                GridX = m.X,
                GridY = m.Y,
                Rotation = m.Rot,
                Mirrored = m.Mir,
                FreeAngleDeg = m.FreeDeg,
                GimbalCentreRad = m.Gimbal,
            });
        }
        _blueprint = _blueprint.With(
            parts: adjusted,
            decals: DecalsFollowing(adjusted));
        RefreshAll();
        _canvas.QueueRedraw();
        return true;
    }

    // Apply a staged replacement set (part instance id keyed to its new pose),
    // carrying every other part and the decals pinned to a moved one along, as
    // one undoable step.
    private bool ApplyStagedTransform(Dictionary<string, GridPart> staged)
    {
        // An empty staging set commits nothing and pushes no undo entry.
        if (staged.Count == 0)
        {
            return false;
        }
        PushUndo();
        var adjusted = new List<GridPart>(_blueprint.Parts.Count);
        foreach (GridPart part in _blueprint.Parts)
        {
            // Parts keep their list order, and decals are then recomputed from the adjusted parts.
            adjusted.Add(staged.TryGetValue(part.InstanceId, out GridPart next) ? next : part);
        }
        _blueprint = _blueprint.With(
            parts: adjusted,
            decals: DecalsFollowing(adjusted));
        RefreshAll();
        _canvas.QueueRedraw();
        return true;
    }

    private static PreciseTransformKind PreciseKindOf(SelectionTransformKind kind)
    {
        // Any kind not listed, FlipHorizontal included, maps to the precise horizontal flip.
        return kind switch
        {
            SelectionTransformKind.RotateClockwise => PreciseTransformKind.RotateClockwise,
            SelectionTransformKind.RotateCounterClockwise => PreciseTransformKind.RotateCounterClockwise,
            SelectionTransformKind.FlipVertical => PreciseTransformKind.FlipVertical,
            _ => PreciseTransformKind.FlipHorizontal,
        };
    }

    private static bool IsRotation(SelectionTransformKind kind)
    {
        // Only the two rotation kinds count; both flips return false.
        return kind is SelectionTransformKind.RotateClockwise or SelectionTransformKind.RotateCounterClockwise;
    }
}
