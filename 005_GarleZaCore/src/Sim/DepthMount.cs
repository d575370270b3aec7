using System;
using System.Collections.Generic;
using System.Numerics;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Places a booster (a separator and the parts it carries) beside its core, or copies it in
/// front of or behind the core, and describes the boosters mounted around a core.
/// </summary>
public static class DepthMount
{
    /// <summary>
    /// Slack for comparing rectangle edges, in metres.
    /// </summary>
    private const double Touch = 1e-6;
    /// <summary>
    /// The least share of the booster body's height that the core must span beside it.
    /// </summary>
    private const double MinBesideFraction = 0.3;

    /// <summary>
    /// The most parts a selection may hold and still be a booster.
    /// </summary>
    private const int MaxBoosterParts = 64;

    /// <summary>
    /// The most separators a booster may hold.
    /// </summary>
    private const int MaxSelectedSeparators = 4;

    /// <summary>
    /// A part's footprint on the floor, in metres.
    /// </summary>
    private static Rect RectOf(GridPart part, PartDef def)
    {
        (double left, double top, double width, double height) = PartPlacement.RectMetres(def, part);
        return new Rect(left, top, left + width, top + height);
    }

    /// <summary>
    /// Null when the part's definition does not resolve; callers skip such parts.
    /// </summary>
    private static Rect? RectOf(GridPart part)
    {
        PartDef? def = PartCatalog.Resolve(part);
        return def is null ? null : RectOf(part, def);
    }

    /// <summary>
    /// This part presses the bodies it touches into one another rather than hanging what it
    /// touches off its own back.
    /// </summary>
    public static bool BridgesDepths(GridPart part, PartDef def)
    {
        // The two group bits are the booster's own group and the core group the separator joins.
        // PlaceOver writes its separators in this form.
        return def.ActsAsSeparator
               && part.OverlapWeld == OverlapWeldMode.ByGroup
               && part.ColliderDisabled
               && BitOperations.PopCount((uint)part.CollisionGroups) >= 2;
    }

    /// <summary>
    /// Describes the booster the selection resolves to, or null if it is none.
    /// </summary>
    public static DepthBooster? Describe(GridBlueprint blueprint, IReadOnlyCollection<string> selection)
    {
        // Any refusal, whatever its reason, gives null.
        if (Resolve(blueprint, selection, out Booster booster) is not null)
        {
            return null;
        }
        return Describe(booster);
    }

    private static DepthBooster Describe(Booster booster)
    {
        var parts = new List<string>(booster.Parts.Count);
        foreach (GridPart part in booster.Parts)
        {
            parts.Add(part.InstanceId);
        }
        var separators = new List<string>(booster.Separators.Count);
        foreach (GridPart separator in booster.Separators)
        {
            separators.Add(separator.InstanceId);
        }
        return new DepthBooster(parts, separators, booster.Core.InstanceId, PositionOf(booster),
            WeldedIntoCore(booster));
    }

    /// <summary>
    /// The boosters mounted in front of or behind a ship's core, each described as a whole,
    /// sorted by position.
    /// </summary>
    public static List<DepthBooster> MountedAround(GridBlueprint blueprint, string coreId)
    {
        var boosters = new List<DepthBooster>();
        GridPart? core = blueprint.ByInstanceId(coreId);
        PartDef? coreDef = core is null ? null : PartCatalog.Resolve(core);
        // A blueprint without its core has no boosters around it.
        if (core is null || coreDef is null)
        {
            return boosters;
        }
        Rect coreRect = RectOf(core, coreDef);

        var claimed = new HashSet<string>(StringComparer.Ordinal);
        foreach (GridPart part in blueprint.Parts)
        {
            if (claimed.Contains(part.InstanceId)
                || part.OverlapWeld != OverlapWeldMode.ByGroup
                || part.FrameId != core.FrameId)
            {
                continue;
            }
            PartDef? def = PartCatalog.Resolve(part);
            // A separator in front of or behind the core overlaps the core's footprint; one beside
            // it only meets the core's edge.
            if (def is null || !def.ActsAsSeparator || !RectOf(part, def).Overlaps(coreRect))
            {
                continue;
            }
            // A separator over this core may still resolve to a larger core elsewhere; such
            // boosters are skipped.
            if (Resolve(blueprint, new[] { part.InstanceId }, out Booster booster) is not null
                || booster.Core.InstanceId != coreId)
            {
                continue;
            }
            foreach (GridPart member in booster.Parts)
            {
                claimed.Add(member.InstanceId);
            }
            // claimed holds every member of a booster already found. A booster with several
            // separators over the core is therefore described once, through its first separator in
            // list order. Boosters that resolve as Side are dropped here.
            if (Describe(booster) is { Position: not DepthPosition.Side } state)
            {
                boosters.Add(state);
            }
        }
        // Ordered by the underlying values of DepthPosition.
        boosters.Sort((a, b) => a.Position.CompareTo(b.Position));
        return boosters;
    }

    /// <summary>
    /// The number of boosters standing off the sides of a core. A part shared between two
    /// separators counts once.
    /// </summary>
    public static int SideBoostersAround(GridBlueprint blueprint, string coreId)
    {
        GridPart? core = blueprint.ByInstanceId(coreId);
        PartDef? coreDef = core is null ? null : PartCatalog.Resolve(core);
        if (core is null || coreDef is null)
        {
            return 0;
        }
        Rect coreRect = RectOf(core, coreDef);

        var counted = new HashSet<string>(StringComparer.Ordinal);
        int count = 0;
        foreach (GridPart part in blueprint.Parts)
        {
            if (counted.Contains(part.InstanceId) || part.FrameId != core.FrameId)
            {
                continue;
            }
            PartDef? def = PartCatalog.Resolve(part);
            // Touching, not only overlapping: a booster beside its core meets it edge to edge.
            if (def is null || !def.ActsAsSeparator || !RectOf(part, def).Touches(coreRect))
            {
                continue;
            }
            if (Resolve(blueprint, new[] { part.InstanceId }, out Booster booster) is not null
                || booster.Core.InstanceId != coreId)
            {
                continue;
            }
            // Every member is marked, so the booster's other separators do not count it again.
            foreach (GridPart member in booster.Parts)
            {
                counted.Add(member.InstanceId);
            }
            if (Describe(booster).Position == DepthPosition.Side)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Where a booster's frame sits, from its outline and layers alone: beside means at the core's
    /// layer with the part to the side.
    /// </summary>
    private static DepthPosition PositionOf(Booster booster)
    {
        bool overheadOfCore = false;
        int lowestLayer = int.MaxValue;
        foreach (GridPart part in booster.Body)
        {
            if (RectOf(part) is { } rect && rect.Overlaps(booster.CoreRect))
            {
                overheadOfCore = true;
            }
            // A body not welded in its own group, or sharing a group with the core, sits beside it.
            if (part.OverlapWeld != OverlapWeldMode.ByGroup || (part.CollisionGroups & booster.Core.CollisionGroups) != 0)
            {
                return DepthPosition.Side;
            }
            lowestLayer = Math.Min(lowestLayer, part.Layer);
        }
        // Only the lowest body layer is compared with the core's. Example: with the core on layer
        // 0, a body on 2 and 3 is Front, and a body on -3 and 1 is Back because -3 is below 0. A
        // body over the core whose lowest layer equals the core's counts as Side.
        return !overheadOfCore ? DepthPosition.Side
            : lowestLayer < booster.Core.Layer ? DepthPosition.Back
            : lowestLayer > booster.Core.Layer ? DepthPosition.Front
            : DepthPosition.Side;
    }

    /// <summary>
    /// Whether a body part of the booster overlaps the core and is welded to it.
    /// </summary>
    private static bool WeldedIntoCore(Booster booster)
    {
        PartDef? coreDef = PartCatalog.Resolve(booster.Core);
        foreach (GridPart part in booster.Body)
        {
            PartDef? def = PartCatalog.Resolve(part);
            if (def is null)
            {
                continue;
            }
            Rect rect = RectOf(part, def);
            if (rect.Overlaps(booster.CoreRect)
                && OverlapWeld.Joins(part, def, booster.Core, coreDef))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Places a <b>copy</b> of the booster the selection names in front of its core, then
    /// another copy behind it, planned on the blueprint the first placement produced.
    /// </summary>
    public static DepthMountResult PlanFrontAndBack(
        GridBlueprint blueprint,
        IReadOnlyCollection<string> selection,
        Func<string> newId)
    {
        DepthMountResult front = Plan(blueprint, selection, DepthPosition.Front, copy: true, newId);
        if (front.Refusal is not null)
        {
            return front;
        }
        // The back copy is planned against a blueprint that already holds the front copy. The
        // front copy's groups therefore count as taken, and the two copies get distinct groups.
        // The selection still names the original, which stays in place because both plans copy.
        GridBlueprint afterFront = blueprint.With(parts: front.Parts);
        DepthMountResult back = Plan(afterFront, selection, DepthPosition.Back, copy: true, newId);
        if (back.Refusal is not null)
        {
            return back;
        }
        var ids = new List<string>(front.MountedIds);
        ids.AddRange(back.MountedIds);
        // Each copying plan returns exactly one id map, so index 0 is that plan's map.
        return new DepthMountResult(back.Parts, ids, new[] { front.Copies![0], back.Copies![0] }, null);
    }

    public static DepthMountResult Plan(
        GridBlueprint blueprint,
        IReadOnlyCollection<string> selection,
        DepthPosition target,
        bool copy,
        Func<string> newId)
    {
        if (Resolve(blueprint, selection, out Booster booster) is { } refusal)
        {
            return DepthMountResult.Refused(refusal);
        }

        // When not copying, the map stays empty and Renamed returns each part as it is.
        var ids = new Dictionary<string, string>(booster.Parts.Count);
        if (copy)
        {
            foreach (GridPart part in booster.Parts)
            {
                ids[part.InstanceId] = newId();
            }
        }

        var refused = DepthMountRefusal.StaysAttached;
        List<GridPart>? placed = target == DepthPosition.Side
            ? PlaceBeside(blueprint, booster, copy, ids, out refused)
            : PlaceOver(blueprint, booster, target, copy, ids, out refused);
        if (placed is null)
        {
            return DepthMountResult.Refused(refused);
        }
        if (target != DepthPosition.Side)
        {
            // In front of or behind the core, the separators lead the booster's parts in the
            // list; beside keeps the order the booster already has.
            placed = SeparatorsFirst(placed);
        }

        var parts = new List<GridPart>(blueprint.Parts.Count + (copy ? placed.Count : 0));
        if (copy)
        {
            parts.AddRange(blueprint.Parts);
            parts.AddRange(placed);
        }
        else
        {
            // A moved booster keeps its slots in the part list and fills them in its new order,
            // unless the list's first part is one of them: then every part keeps its own slot.
            var placedIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (GridPart part in placed)
            {
                placedIds.Add(part.InstanceId);
            }
            // headerLeads keeps the blueprint's first part the same part. Example: booster parts
            // in slots 3, 7 and 9, reordered to separator, body, body, fill those slots in that
            // order. If slot 0 is one of them, each placed part instead returns to the slot its
            // own id held.
            bool headerLeads = blueprint.Parts.Count > 0 && placedIds.Contains(blueprint.Parts[0].InstanceId);
            var byId = new Dictionary<string, GridPart>(placed.Count, StringComparer.Ordinal);
            foreach (GridPart part in placed)
            {
                byId[part.InstanceId] = part;
            }
            int next = 0;
            foreach (GridPart part in blueprint.Parts)
            {
                if (!placedIds.Contains(part.InstanceId))
                {
                    parts.Add(part);
                }
                else
                {
                    // placed holds one entry per booster part, and every booster part came from
                    // blueprint.Parts, so next never runs past the end of placed.
                    parts.Add(headerLeads ? byId[part.InstanceId] : placed[next++]);
                }
            }
        }

        // A placed separator whose release would stay attached, or would carry the core off with
        // the booster, is refused.
        var candidate = blueprint.With(parts: parts);
        foreach (GridPart separator in placed)
        {
            PartDef? def = PartCatalog.Resolve(separator);
            if (def is null || !def.ActsAsSeparator)
            {
                continue;
            }
            SeparatorResolver.RetentionPreview? preview = SeparatorResolver.PreviewRetention(candidate, separator.InstanceId);
            if (preview is null)
            {
                continue;
            }
            // An unblocked release whose carriers include the core would take the core away with
            // the booster.
            if (preview.Blocked == SeparatorFireBlockedReason.StillAttached
                || (preview.Blocked is null && preview.CarrierPartIds.Contains(booster.Core.InstanceId)))
            {
                return DepthMountResult.Refused(DepthMountRefusal.StaysAttached);
            }
        }

        var mountedIds = new List<string>(placed.Count);
        foreach (GridPart part in placed)
        {
            mountedIds.Add(part.InstanceId);
        }
        List<GridPart> placedParts = parts;
        List<string> placedMountedIds = mountedIds;
        // PlanFrontAndBack reads index 0 of this array.
        IReadOnlyDictionary<string, string>[] placedCopies = copy
            ? new IReadOnlyDictionary<string, string>[] { ids }
            : Array.Empty<IReadOnlyDictionary<string, string>>();
        return new DepthMountResult(placedParts, placedMountedIds, placedCopies, null);
    }

    /// <summary>
    /// The part under its new id, with its references remapped; unchanged when no ids are given.
    /// </summary>
    private static GridPart Renamed(GridPart part, Dictionary<string, string> ids)
    {
        // When copying, every booster part has an entry, so the indexer finds each id.
        return ids.Count == 0
            ? part
            : new GridPart(CompoundParts.RemapId(part, ids)) { InstanceId = ids[part.InstanceId] };
    }

    /// <summary>
    /// Lays the booster over the core, in front of or behind it: the body in a free collision
    /// group of its own, the separators joining that group to the core's.
    /// </summary>
    private static List<GridPart>? PlaceOver(
        GridBlueprint blueprint, Booster booster, DepthPosition side, bool copy,
        Dictionary<string, string> ids, out DepthMountRefusal refused)
    {
        refused = DepthMountRefusal.StaysAttached;
        double newX = booster.CoreRect.CenterX;
        // The body is centred on the core by its largest part.
        double deltaX = newX - RectOf(MainPart(booster.Body))!.Value.CenterX;

        var translated = new List<GridPart>(booster.Parts.Count);
        var isSeparator = new List<bool>(booster.Parts.Count);
        foreach (GridPart part in booster.Parts)
        {
            PartDef def = PartCatalog.Resolve(part)!;
            // Separators are centred on the core each on their own.
            double dx = deltaX;
            if (def.ActsAsSeparator)
            {
                // Example: a core centre of 5 and a separator centre of 2 give dx 3.
                dx = booster.CoreRect.CenterX - RectOf(part, def).CenterX;
            }
            translated.Add(PartPlacement.Translated(Renamed(part, ids), def, dx, 0));
            isSeparator.Add(def.ActsAsSeparator);
        }
        var rects = new Rect[translated.Count];
        for (int i = 0; i < translated.Count; i++)
        {
            rects[i] = RectOf(translated[i])!.Value;
        }

        var selected = new HashSet<string>(StringComparer.Ordinal);
        foreach (GridPart part in booster.Parts)
        {
            selected.Add(part.InstanceId);
        }
        Rect footprint = rects[0];
        for (int i = 1; i < rects.Length; i++)
        {
            footprint = footprint.Union(rects[i]);
        }
        int taken = 0;
        int lowestTaken = int.MaxValue;
        int highestTaken = int.MinValue;
        // Per separator, the collision groups of the parts it touches.
        var cluster = new int[translated.Count];
        foreach (GridPart other in blueprint.Parts)
        {
            // When copying, the original booster stays, so its groups are taken as well.
            if (!copy && selected.Contains(other.InstanceId))
            {
                continue;
            }
            if (other.FrameId != booster.Core.FrameId)
            {
                continue;
            }
            Rect? candidateRect = RectOf(other);
            if (candidateRect is null)
            {
                continue;
            }
            // Any part across the booster's horizontal span takes its groups out of the choice.
            if (candidateRect.Value.X0 < footprint.X1 - Touch
                && footprint.X0 < candidateRect.Value.X1 - Touch)
            {
                taken |= other.CollisionGroups;
            }
            for (int i = 0; i < translated.Count; i++)
            {
                if (!rects[i].Touches(candidateRect.Value))
                {
                    continue;
                }
                taken |= other.CollisionGroups;
                if (isSeparator[i])
                {
                    cluster[i] |= other.CollisionGroups;
                }
                // Only parts whose interiors overlap the booster set the layer range it must
                // clear. Parts that merely touch contribute groups only.
                if (rects[i].Overlaps(candidateRect.Value))
                {
                    lowestTaken = Math.Min(lowestTaken, other.Layer);
                    highestTaken = Math.Max(highestTaken, other.Layer);
                }
            }
        }

        // Example: taken 0b0111 gives group 0b1000.
        byte group = LowestFreeGroup(taken);
        if (group == 0)
        {
            refused = DepthMountRefusal.NoFreeGroup;
            return null;
        }
        if (lowestTaken == int.MaxValue)
        {
            // Nothing overlapped: stand off the core's own layer.
            lowestTaken = highestTaken = booster.Core.Layer;
        }
        int lowestPlacedLayer = int.MaxValue;
        int highestPlacedLayer = int.MinValue;
        foreach (GridPart body in booster.Body)
        {
            lowestPlacedLayer = Math.Min(lowestPlacedLayer, body.Layer);
            highestPlacedLayer = Math.Max(highestPlacedLayer, body.Layer);
        }
        // Front puts the body's lowest layer one above the highest layer it overlaps; back puts
        // its highest layer one below the lowest. Example: overlapped layers 1..3 and body layers
        // 0..2 give a front delta of 4 (body on 4..6) and a back delta of -3 (body on -3..-1).
        int delta = side == DepthPosition.Front
            ? highestTaken + 1 - lowestPlacedLayer
            : lowestTaken - 1 - highestPlacedLayer;
        // Going past the layer range would clamp some parts and not others, so it is refused.
        if (side == DepthPosition.Front ? highestPlacedLayer + delta > 16 : lowestPlacedLayer + delta < -16)
        {
            refused = DepthMountRefusal.NoLayer;
            return null;
        }

        var placed = new List<GridPart>(translated.Count);
        for (int i = 0; i < translated.Count; i++)
        {
            GridPart part = translated[i];
            if (!isSeparator[i])
            {
                placed.Add(new GridPart(part)
                {
                    Layer = GridPart.ClampLayer(part.Layer + delta),
                    CollisionGroups = group,
                    OverlapWeld = OverlapWeldMode.ByGroup
                });
                continue;
            }
            // A separator joins the booster's group to the core's groups it touches; one that
            // touches none of them misses the core.
            int space = cluster[i] & booster.Core.CollisionGroups;
            if (space == 0)
            {
                refused = DepthMountRefusal.MissesCore;
                return null;
            }
            // The separator gets the core groups it touches plus the booster's new group. The new
            // group lies outside every bit in taken, and every bit of space is in taken, so the
            // result always has at least two bits. Together with ByGroup and ColliderDisabled,
            // this is exactly what BridgesDepths recognises.
            placed.Add(new GridPart(part)
            {
                Layer = GridPart.ClampLayer(part.Layer + delta),
                CollisionGroups = (byte)(space | group),
                OverlapWeld = OverlapWeldMode.ByGroup,
                SeparationImpulseScale = 0,
                ColliderDisabled = true
            });
        }
        return placed;
    }

    /// <summary>
    /// The separator to one side of the core, the body beside it at the core's layer. The side
    /// the separator's orientation favours is tried first, then the other, mirrored on a
    /// spanwise separator.
    /// </summary>
    private static List<GridPart>? PlaceBeside(
        GridBlueprint blueprint, Booster booster, bool copy, Dictionary<string, string> ids,
        out DepthMountRefusal refused)
    {
        refused = DepthMountRefusal.NoRoomBeside;
        // Fill only accepts sections with at least one separator.
        GridPart separator = booster.Separators[0];
        bool spanwiseFace = (separator.Rotation & 1) == 0;
        // True only for even rotations where Mirrored matches whether Rotation is 2. So rotation 0
        // unmirrored and rotation 2 mirrored both try the right side first; odd rotations never
        // do.
        bool sternAtTheirSpanEnd = spanwiseFace && separator.Mirrored == (separator.Rotation == 2);
        var selected = new HashSet<string>(StringComparer.Ordinal);
        foreach (GridPart part in booster.Parts)
        {
            selected.Add(part.InstanceId);
        }
        var placed = new List<Rect>();
        foreach (GridPart other in blueprint.Parts)
        {
            // && binds tighter than ||. When moving, the booster's own parts are skipped; parts on
            // another frame are always skipped. A copy must also clear the original.
            if (!copy && selected.Contains(other.InstanceId) || other.FrameId != booster.Core.FrameId)
            {
                continue;
            }
            if (RectOf(other) is { } rect)
            {
                placed.Add(rect);
            }
        }

        foreach (bool right in new[] { sternAtTheirSpanEnd, !sternAtTheirSpanEnd })
        {
            // Only the second, non-favoured side mirrors the booster, and only for a spanwise
            // separator.
            bool flip = right != sternAtTheirSpanEnd && spanwiseFace;
            List<GridPart> beside = Beside(booster, ids, right, flip);
            bool fits = true;
            foreach (GridPart part in beside)
            {
                Rect rect = RectOf(part)!.Value;
                foreach (Rect p in placed)
                {
                    // The test is Overlaps rather than Touches, so a placed part may meet an
                    // existing one edge to edge.
                    if (rect.Overlaps(p))
                    {
                        fits = false;
                        break;
                    }
                }
                if (!fits)
                {
                    break;
                }
            }
            if (fits)
            {
                return beside;
            }
        }
        return null;
    }

    private static List<GridPart> Beside(Booster booster, Dictionary<string, string> ids, bool right, bool flip)
    {
        GridPart core = booster.Core;
        Rect bodyBounds = BoundsOf(booster.Body);
        // Between the core and the body: the width of the widest separator.
        double gap = 0;
        foreach (GridPart separator in booster.Separators)
        {
            Rect rect = RectOf(separator)!.Value;
            gap = Math.Max(gap, rect.X1 - rect.X0);
        }
        // The body stands one separator width off the core's edge. Example: core right edge 10,
        // gap 1 and body left edge 2 give deltaX 9, so the body starts at 11.
        double deltaX = right
            ? booster.CoreRect.X1 + gap - bodyBounds.X0
            : booster.CoreRect.X0 - gap - bodyBounds.X1;
        int lowestLocal = int.MaxValue;
        foreach (GridPart part in booster.Body)
        {
            lowestLocal = Math.Min(lowestLocal, part.Layer);
        }
        // Beside the core, by the core's layer and weld.
        int layerDelta = core.Layer - lowestLocal;
        OverlapWeldMode frameWeld = core.OverlapWeld;

        var placed = new List<GridPart>(booster.Parts.Count);
        foreach (GridPart part in booster.Parts)
        {
            PartDef def = PartCatalog.Resolve(part)!;
            GridPart renamed = Renamed(part, ids);
            if (!def.ActsAsSeparator)
            {
                // A flipped body's rear end lands where the front end was.
                double bodyDeltaX = deltaX;
                if (flip)
                {
                    Rect sourceRect = RectOf(part, def);
                    // Mirrors the part within the body's bounds. Example: with bounds 0..10, a
                    // part on 0..2 gains 10 - 2 = 8 and lands on 8..10.
                    bodyDeltaX += bodyBounds.X0 + bodyBounds.X1 - sourceRect.X1 - sourceRect.X0;
                }
                placed.Add(new GridPart(PartPlacement.Translated(renamed, def, bodyDeltaX, 0))
                {
                    Mirrored = flip ? !part.Mirrored : part.Mirrored,
                    Layer = GridPart.ClampLayer(part.Layer + layerDelta),
                    // The core's groups and weld, not the body's own.
                    CollisionGroups = core.CollisionGroups,
                    OverlapWeld = frameWeld
                });
            }
            else
            {
                // The separator sits against the core's edge, in the core's layer and groups.
                Rect sourceRect = RectOf(part, def);
                // The separator's own edge meets the core's edge, filling the gap left between the
                // core and the body.
                double separatorDeltaX = right
                    ? booster.CoreRect.X1 - sourceRect.X0
                    : booster.CoreRect.X0 - sourceRect.X1;
                // Unlike separators placed over the core, these keep their collider and a full
                // impulse, so BridgesDepths never matches them.
                placed.Add(new GridPart(PartPlacement.Translated(renamed, def, separatorDeltaX, 0))
                {
                    Mirrored = flip ? !part.Mirrored : part.Mirrored,
                    Layer = core.Layer,
                    CollisionGroups = core.CollisionGroups,
                    OverlapWeld = frameWeld,
                    SeparationImpulseScale = 1,
                    ColliderDisabled = false
                });
            }
        }
        return placed;
    }

    private static GridPart MainPart(List<GridPart> parts)
    {
        GridPart largest = parts[0];
        // Starting at -1 lets a zero-area part be chosen, and ties keep the earlier part. An empty
        // list throws on parts[0].
        double largestArea = -1;
        foreach (GridPart part in parts)
        {
            if (RectOf(part) is { } rect && rect.Area > largestArea)
            {
                largestArea = rect.Area;
                largest = part;
            }
        }
        return largest;
    }

    /// <summary>
    /// The members in order, separators first, each group keeping its own order.
    /// </summary>
    private static List<GridPart> SeparatorsFirst(List<GridPart> parts)
    {
        var ordered = new List<GridPart>(parts.Count);
        foreach (GridPart part in parts)
        {
            PartDef? def = PartCatalog.Resolve(part);
            if (def is not null && def.ActsAsSeparator)
            {
                ordered.Add(part);
            }
        }
        foreach (GridPart part in parts)
        {
            PartDef? def = PartCatalog.Resolve(part);
            if (def is null || !def.ActsAsSeparator)
            {
                ordered.Add(part);
            }
        }
        return ordered;
    }

    /// <summary>
    /// The lowest collision group bit not in <paramref name="taken"/>, or 0 if all eight are taken.
    /// </summary>
    private static byte LowestFreeGroup(int taken)
    {
        for (int bit = 0; bit < 8; bit++)
        {
            int groupBit = 1 << bit;
            if ((taken & groupBit) == 0)
            {
                return (byte)groupBit;
            }
        }
        return 0;
    }

    private static Rect BoundsOf(List<GridPart> parts)
    {
        Rect? bounds = null;
        foreach (GridPart part in parts)
        {
            if (RectOf(part) is not { } rect)
            {
                continue;
            }
            bounds = bounds is { } a ? a.Union(rect) : rect;
        }
        // With no resolvable part, this is the default Rect.
        return bounds.GetValueOrDefault();
    }

    private static DepthMountRefusal? Resolve(
        GridBlueprint blueprint, IReadOnlyCollection<string> selection, out Booster booster)
    {
        booster = new Booster();
        if (selection.Count == 0)
        {
            return DepthMountRefusal.NothingSelected;
        }
        // Duplicate ids collapse here. found must match the distinct count, so any id absent from
        // the blueprint refuses the selection.
        var asked = new HashSet<string>(selection, StringComparer.Ordinal);

        int found = 0;
        var separators = new List<GridPart>();
        foreach (GridPart part in blueprint.Parts)
        {
            if (!asked.Contains(part.InstanceId))
            {
                continue;
            }
            found++;
            PartDef? def = PartCatalog.Resolve(part);
            if (def is not null && def.ActsAsSeparator)
            {
                separators.Add(part);
            }
        }
        if (found != asked.Count)
        {
            return DepthMountRefusal.NothingSelected;
        }
        if (asked.Count > MaxBoosterParts || separators.Count > MaxSelectedSeparators)
        {
            return DepthMountRefusal.NotABooster;
        }

        // A selection without a separator resolves through the separators holding it.
        if (separators.Count == 0)
        {
            separators = SeparatorsHolding(blueprint, asked);
            if (separators.Count > MaxSelectedSeparators)
            {
                return DepthMountRefusal.NotABooster;
            }
        }

        // Separators are tried in order, and the first that yields a booster wins.
        foreach (GridPart separator in separators)
        {
            HashSet<string>? section = SectionCarrying(
                blueprint, separator.InstanceId, asked, out bool planned);
            if (section is not null)
            {
                if (Fill(blueprint, section, booster, planned) && booster.Parts.Count > 0)
                {
                    return null;
                }
                // A candidate that did not hold is dropped, so its partial fill cannot leak into
                // the next one.
                booster = new Booster();
            }
        }
        return DepthMountRefusal.NotABooster;
    }

    /// <summary>
    /// The separators met by walking out from the selected parts through bonded, welded body
    /// contacts, in the order they are met.
    /// </summary>
    private static List<GridPart> SeparatorsHolding(GridBlueprint blueprint, HashSet<string> selected)
    {
        BlueprintContactGraph graph = BlueprintContactGraph.Of(blueprint);
        var preferred = new bool[graph.Parts.Count];
        var queue = new Queue<int>();
        for (int i = 0; i < graph.Parts.Count; i++)
        {
            if (selected.Contains(graph.Parts[i].Part.InstanceId))
            {
                preferred[i] = true;
                queue.Enqueue(i);
            }
        }
        var found = new List<GridPart>();
        var seenFollowers = new HashSet<int>();
        List<int>[] neighbours = Neighbours(graph);
        while (queue.Count > 0)
        {
            int current = queue.Dequeue();
            foreach (int contact in neighbours[current])
            {
                BlueprintContactGraph.Contact join = graph.Contacts[contact];
                int other = join.A == current ? join.B : join.A;
                // Selected parts, and parts already reached, are not walked again.
                if (preferred[other])
                {
                    continue;
                }
                BlueprintContactGraph.PartInfo a = graph.Parts[join.A];
                BlueprintContactGraph.PartInfo b = graph.Parts[join.B];
                PartDef? otherDef = graph.Parts[other].Def;
                // A separator ends the walk at that contact: it is recorded once and never walked
                // through.
                if (otherDef is { ActsAsSeparator: true })
                {
                    if (seenFollowers.Add(other))
                    {
                        found.Add(graph.Parts[other].Part);
                    }
                    continue;
                }
                // Only two body parts welded to one another carry the walk on.
                if (a.Def is null || b.Def is null || a.Def.ActsAsSeparator || b.Def.ActsAsSeparator
                    || !OverlapWeld.Joins(a.Part, a.Def, b.Part, b.Def))
                {
                    continue;
                }
                // Unlike FlushJoined, an overlap contact here carries the walk on.
                if (join.Overlap
                    || VesselPartitioner.FacesBond(a.Def, a.Part, join.AFace, b.Def, b.Part, join.BFace))
                {
                    preferred[other] = true;
                    queue.Enqueue(other);
                }
            }
        }
        return found;
    }

    private static List<int>[] Neighbours(BlueprintContactGraph graph)
    {
        var neighbours = new List<int>[graph.Parts.Count];
        for (int i = 0; i < neighbours.Length; i++)
        {
            neighbours[i] = new List<int>();
        }
        for (int i = 0; i < graph.Contacts.Count; i++)
        {
            neighbours[graph.Contacts[i].A].Add(i);
            neighbours[graph.Contacts[i].B].Add(i);
        }
        return neighbours;
    }

    /// <summary>
    /// The parts the separator would carry off: the carrier parts of its release preview when
    /// nothing blocks it (or null if that leaves a selected part behind), otherwise the parts
    /// <see cref="FlushJoined"/> finds.
    /// </summary>
    private static HashSet<string>? SectionCarrying(
        GridBlueprint blueprint, string separatorId, HashSet<string> selected, out bool planned)
    {
        SeparatorResolver.RetentionPreview? retention = SeparatorResolver.PreviewRetention(blueprint, separatorId);
        planned = retention is not null && retention.Blocked is null;
        if (planned)
        {
            foreach (string chosen in selected)
            {
                // If any selected part would stay behind when the separator fires, this separator
                // cannot carry the selection.
                if (!retention!.CarrierPartIds.Contains(chosen))
                {
                    return null;
                }
            }
            return new HashSet<string>(retention!.CarrierPartIds, StringComparer.Ordinal);
        }
        return FlushJoined(blueprint, separatorId, selected);
    }

    /// <summary>
    /// The selection and the separator, grown through non-overlap contacts between body parts
    /// whose faces bond and that weld to one another.
    /// </summary>
    private static HashSet<string> FlushJoined(
        GridBlueprint blueprint, string separatorId, HashSet<string> selected)
    {
        BlueprintContactGraph graph = BlueprintContactGraph.Of(blueprint);
        var unit = new HashSet<string>(selected, StringComparer.Ordinal) { separatorId };
        var added = new bool[graph.Parts.Count];
        var queue = new Queue<int>();
        for (int i = 0; i < graph.Parts.Count; i++)
        {
            if (unit.Contains(graph.Parts[i].Part.InstanceId))
            {
                added[i] = true;
                queue.Enqueue(i);
            }
        }
        List<int>[]? neighbours = null;
        while (queue.Count > 0)
        {
            int current = queue.Dequeue();
            neighbours ??= Neighbours(graph);
            foreach (int contact in neighbours[current])
            {
                BlueprintContactGraph.Contact join = graph.Contacts[contact];
                // Overlapping contacts do not extend the section.
                if (join.Overlap)
                {
                    continue;
                }
                int other = join.A == current ? join.B : join.A;
                if (added[other])
                {
                    continue;
                }
                BlueprintContactGraph.PartInfo a = graph.Parts[join.A];
                BlueprintContactGraph.PartInfo b = graph.Parts[join.B];
                // Any contact involving a separator is skipped, so the walk never crosses one,
                // including the starting separator.
                if (a.Def is null || b.Def is null || a.Def.ActsAsSeparator || b.Def.ActsAsSeparator
                    || !VesselPartitioner.FacesBond(a.Def, a.Part, join.AFace, b.Def, b.Part, join.BFace)
                    || !OverlapWeld.Joins(a.Part, a.Def, b.Part, b.Def))
                {
                    continue;
                }
                added[other] = true;
                unit.Add(graph.Parts[other].Part.InstanceId);
                queue.Enqueue(other);
            }
        }
        return unit;
    }

    /// <summary>
    /// Fills the booster from a section: its parts, separators and body, and the core it stands
    /// around. False if the section is no booster.
    /// </summary>
    private static bool Fill(GridBlueprint blueprint, HashSet<string> section, Booster booster, bool planned)
    {
        string? frame = null;
        bool first = true;
        // Parts are taken in blueprint order, so Parts, Separators and Body keep that order.
        // Returning false leaves a partial fill, which Resolve discards.
        foreach (GridPart part in blueprint.Parts)
        {
            if (!section.Contains(part.InstanceId))
            {
                continue;
            }
            PartDef? def = PartCatalog.Resolve(part);
            if (def is null)
            {
                return false;
            }
            if (first)
            {
                frame = part.FrameId;
                first = false;
            }
            else if (part.FrameId != frame)
            {
                // A booster lies within one frame.
                return false;
            }
            booster.Parts.Add(part);
            if (def.ActsAsSeparator)
            {
                booster.Separators.Add(part);
            }
            else
            {
                booster.Body.Add(part);
            }
        }
        if (booster.Separators.Count == 0 || booster.Body.Count == 0)
        {
            return false;
        }

        // The core is the largest body part outside the section that a separator touches and
        // welds to.
        GridPart? core = null;
        // Starting at 0 means a core must have positive area. A larger area must be strictly
        // greater, so ties keep the earlier part.
        double bestArea = 0;
        Rect coreRect = default;
        foreach (GridPart other in blueprint.Parts)
        {
            if (section.Contains(other.InstanceId) || other.FrameId != frame)
            {
                continue;
            }
            PartDef? def = PartCatalog.Resolve(other);
            if (def is null || def.ActsAsSeparator)
            {
                continue;
            }
            Rect rect = RectOf(other, def);
            foreach (GridPart separator in booster.Separators)
            {
                PartDef separatorDef = PartCatalog.Resolve(separator)!;
                if (RectOf(separator, separatorDef).Touches(rect)
                    && OverlapWeld.Joins(separator, separatorDef, other, def))
                {
                    if (rect.Area > bestArea)
                    {
                        core = other;
                        bestArea = rect.Area;
                        coreRect = rect;
                    }
                    // One joining separator is enough to qualify this part.
                    break;
                }
            }
        }
        if (core is null)
        {
            return false;
        }
        if (!planned)
        {
            // Unplanned, the section must cover less area than the rest of its frame.
            double section2 = 0;
            double rest = 0;
            foreach (GridPart other in blueprint.Parts)
            {
                if (other.FrameId != frame)
                {
                    continue;
                }
                if (RectOf(other) is not { } rect)
                {
                    continue;
                }
                if (section.Contains(other.InstanceId))
                {
                    section2 += rect.Area;
                }
                else
                {
                    rest += rect.Area;
                }
            }
            // Example: a section of 4 m² against a rest of 4 m² is refused; the section must be
            // strictly smaller.
            if (section2 >= rest)
            {
                return false;
            }
        }
        // The core must span enough of the body's height to stand beside it.
        Rect bodyBounds = BoundsOf(booster.Body);
        // Example: for a body 10 m tall, a core spanning 2 m of its height gives 2 < 3, so it is
        // no booster.
        if (Math.Min(bodyBounds.Y1, coreRect.Y1) - Math.Max(bodyBounds.Y0, coreRect.Y0)
            < MinBesideFraction * (bodyBounds.Y1 - bodyBounds.Y0))
        {
            return false;
        }
        booster.Core = core;
        booster.CoreRect = coreRect;
        return true;
    }

    /// <summary>
    /// What a selection resolves to: its parts, separators and body, and the core it stands
    /// around.
    /// </summary>
    private sealed class Booster
    {
        public GridPart Core = null!;
        public Rect CoreRect;
        public readonly List<GridPart> Parts = new();
        public readonly List<GridPart> Separators = new();
        public readonly List<GridPart> Body = new();
    }

    /// <summary>
    /// A floor footprint, compared with <see cref="Touch"/> slack for shared edges.
    /// </summary>
    private readonly record struct Rect(double X0, double Y0, double X1, double Y1)
    {
        public double Area => (X1 - X0) * (Y1 - Y0);
        public double CenterX => (X0 + X1) * 0.5;

        /// <summary>
        /// Example: [0,1] and [1,2] along X touch but do not overlap, because Overlaps needs more
        /// than Touch of shared interior.
        /// </summary>
        public bool Touches(in Rect o) => X0 <= o.X1 + Touch && o.X0 <= X1 + Touch
                                           && Y0 <= o.Y1 + Touch && o.Y0 <= Y1 + Touch;

        public bool Overlaps(in Rect o) => X0 < o.X1 - Touch && o.X0 < X1 - Touch
                                            && Y0 < o.Y1 - Touch && o.Y0 < Y1 - Touch;

        public Rect Union(in Rect o) => new(Math.Min(X0, o.X0), Math.Min(Y0, o.Y0), Math.Max(X1, o.X1), Math.Max(Y1, o.Y1));
    }
}
