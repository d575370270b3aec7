/*
 * Builds throwaway blueprint copies for drag previews. Move shifts the dragged parts, by
 * whole-cell offsets or, when fine placement is active, by per-part fine offsets. AddPlacedPart
 * and AddPalettePart append a new primary part and an optional mirror. Each method copies
 * source.Parts into a new list, replaces or appends parts there, and returns source.With over that
 * list. Added parts take their ids from UniqueId, so they never reuse an id already in the source.
 */
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI;

/// <summary>
/// Preview-only topology for direct part drags: the blueprint as it would look with the dragged parts
/// moved or a placed/palette part added, using placeholder instance ids.
/// </summary>
internal static class BuilderPartTopologyPreview
{
    private const string PrimaryIdStem = "__builder_preview_primary";
    private const string MirrorIdStem = "__builder_preview_mirror";

    public static GridBlueprint Move(GridBlueprint source, BuilderPartDragPreview drag)
    {
        // An empty drag, or one with no delta, returns the source instance itself rather than a
        // copy.
        if (drag.Count == 0 || !drag.HasDelta) return source;
        if (drag.FineActive) return MoveFine(source, drag);
        var parts = new List<GridPart>(source.Parts);
        for (int index = 0; index < source.Parts.Count; index++)
        {
            var part = source.Parts[index];
            var offset = drag.OffsetFor(part.InstanceId);
            // A part with a zero offset keeps its original instance in the copied list.
            if (offset.X != 0 || offset.Y != 0)
                parts[index] = new GridPart(part) { GridX = part.GridX + offset.X, GridY = part.GridY + offset.Y };
        }
        return source.With(null, parts, null);
    }

    /// <summary>
    /// The fine-placement drag: each dragged part with a resolvable definition is translated by its own
    /// fine offset (<c>BuilderFinePlacement.Translate</c>).
    /// </summary>
    private static GridBlueprint MoveFine(GridBlueprint source, BuilderPartDragPreview drag)
    {
        var parts = new List<GridPart>(source.Parts);
        for (int index = 0; index < source.Parts.Count; index++)
        {
            var part = source.Parts[index];
            // Only parts whose ids are in the drag are moved, and a part whose definition does not
            // resolve stays where it was.
            if (!drag.InstanceIds.Contains(part.InstanceId)) continue;
            var def = PartCatalog.Resolve(part);
            if (def is null) continue;
            var (dx, dy) = drag.FineOffsetFor(part.InstanceId);
            parts[index] = BuilderFinePlacement.Translate(part, def, dx, dy);
        }
        return source.With(null, parts, null);
    }

    public static (GridBlueprint Blueprint, GridPart Primary, GridPart? Mirror) AddPlacedPart(
        GridBlueprint source, GridPart placed, GridPart? mirrorPlaced)
    {
        // Both ids are checked only against the source, but the two stems differ, so the primary
        // and mirror ids cannot collide with each other.
        var primary = new GridPart(placed) { InstanceId = UniqueId(source, PrimaryIdStem) };
        var parts = new List<GridPart>(source.Parts) { primary };
        GridPart? mirror = null;
        if (mirrorPlaced is not null)
        {
            mirror = new GridPart(mirrorPlaced) { InstanceId = UniqueId(source, MirrorIdStem) };
            parts.Add(mirror);
        }
        return (source.With(null, parts, null), primary, mirror);
    }

    public static (GridBlueprint Blueprint, GridPart Primary, GridPart? Mirror) AddPalettePart(
        GridBlueprint source, string catalogId, long gridX, long gridY, int rotation, long? mirrorGridX, bool mirrored = false)
        => AddPalettePart(source, PartCatalog.TryById(catalogId), gridX, gridY, rotation, mirrorGridX, mirrored);

    public static (GridBlueprint Blueprint, GridPart Primary, GridPart? Mirror) AddPalettePart(
        GridBlueprint source, PartDef? def, long gridX, long gridY, int rotation, long? mirrorGridX,
        bool mirrored = false, string? frameId = null)
    {
        // The part is created with an empty id and position zero, and both are overwritten on the
        // primary and the mirror below.
        var recorded = PartVariants.NewPart(def, "", 0, 0);
        var primary = new GridPart(recorded)
        {
            InstanceId = UniqueId(source, PrimaryIdStem),
            GridX = gridX,
            GridY = gridY,
            Rotation = rotation,
            Mirrored = mirrored,
            FrameId = frameId,
        };
        var parts = new List<GridPart>(source.Parts) { primary };
        GridPart? mirror = null;
        // A mirror is added only when a mirror column is given and differs from gridX. For
        // example, gridX 4 with mirrorGridX 4 adds no mirror, since it would sit on the primary.
        if (mirrorGridX is long mirrorX && mirrorX != gridX)
        {
            // The mirror's orientation comes from composing a horizontal screen flip with the
            // primary's rotation and mirrored flag. It shares the primary's row and frame.
            var mirrorShape = PartOrientation.ComposeScreenFlipH(rotation, mirrored);
            mirror = new GridPart(recorded)
            {
                InstanceId = UniqueId(source, MirrorIdStem), GridX = mirrorX, GridY = gridY,
                Rotation = mirrorShape.Rotation, Mirrored = mirrorShape.Mirrored, FrameId = frameId,
            };
            parts.Add(mirror);
        }
        return (source.With(null, parts, null), primary, mirror);
    }

    private static string UniqueId(GridBlueprint source, string stem)
    {
        var candidate = stem;
        while (source.ByInstanceId(candidate) is not null) candidate += "_";
        return candidate;
    }
}
