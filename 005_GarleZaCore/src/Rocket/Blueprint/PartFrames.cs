using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// Part frames: each is one <see cref="BlueprintFrame"/>, and parts and decals point at it
/// through <see cref="GridPart.FrameId"/> / <see cref="Decal.Decal.FrameId"/>. Parts read
/// their placement through <see cref="GridBlueprintAssemblies.PoseOf(GridPart)"/>; a part
/// without a frame id belongs to the craft.
/// </summary>
public static class PartFrames
{
    /// <summary>Prefix marking a pinned frame id.</summary>
    public const string PinnedFramePrefix = "pin:";

    /// <summary>
    /// Ordinal comparison, so the prefix match does not depend on culture.
    /// </summary>
    public static bool IsPinned(string frameId) =>
        frameId.StartsWith(PinnedFramePrefix, StringComparison.Ordinal);

    public static string Unpinned(string frameId) =>
        IsPinned(frameId) ? frameId[PinnedFramePrefix.Length..] : frameId;

    /// <summary>
    /// Strips the pinned prefix from every pinned frame id, adding a -N suffix when the
    /// stripped id collides with an existing one, and re-points parts and decals to the
    /// renamed frames.
    /// </summary>
    public static GridBlueprint WithoutPins(GridBlueprint blueprint)
    {
        var any = false;
        foreach (var frame in blueprint.Frames)
        {
            any |= IsPinned(frame.Id);
        }
        if (!any)
        {
            return blueprint;
        }
        var taken = new HashSet<string>();
        // Only unpinned ids are reserved first, so they keep their names and stripped pinned ids
        // yield. Example: "pin:f1" next to an existing "f1" becomes "f1-2".
        foreach (var frame in blueprint.Frames)
        {
            if (!IsPinned(frame.Id))
            {
                taken.Add(frame.Id);
            }
        }
        var renames = new Dictionary<string, string>();
        var frames = new List<BlueprintFrame>(blueprint.Frames.Count);
        foreach (var frame in blueprint.Frames)
        {
            if (!IsPinned(frame.Id))
            {
                frames.Add(frame);
                continue;
            }
            var stripped = Unpinned(frame.Id);
            var name = stripped;
            // Suffixes start at 2. Two pinned frames that strip to the same id also end up with
            // distinct names.
            for (var i = 2; !taken.Add(name); i++)
            {
                name = stripped + "-" + i;
            }
            // Parts and decals are re-pointed through this map. Unpinned frames are left out, so
            // their references stay as they are.
            renames[frame.Id] = name;
            frames.Add(new BlueprintFrame
            {
                Id = name,
                AngleDeg = frame.AngleDeg,
                OffsetXMetres = frame.OffsetXMetres,
                OffsetYMetres = frame.OffsetYMetres,
            });
        }
        var parts = new List<GridPart>(blueprint.Parts.Count);
        foreach (var part in blueprint.Parts)
        {
            parts.Add(part.FrameId is { } id && renames.TryGetValue(id, out var renamed)
                ? new GridPart(part) { FrameId = renamed }
                : part);
        }
        var decals = new List<Decal.Decal>(blueprint.Decals.Count);
        foreach (var decal in blueprint.Decals)
        {
            decals.Add(decal.FrameId is { } fid && renames.TryGetValue(fid, out var renamed)
                ? new Decal.Decal(decal) { FrameId = renamed }
                : decal);
        }
        return blueprint.With(parts: parts, decals: decals, frames: frames);
    }

    /// <summary>
    /// Whether the blueprint has frames and its parts do not all share one frame id.
    /// </summary>
    public static bool SpansFrames(GridBlueprint blueprint)
    {
        if (blueprint.Frames.Count == 0)
        {
            return false;
        }
        var parts = blueprint.Parts;
        // A single part, or none, cannot span frames.
        if (parts.Count < 2)
        {
            return false;
        }
        var first = parts[0].FrameId;
        for (var i = 1; i < parts.Count; i++)
        {
            // The comparison includes null, so a mix of craft parts and framed parts counts as
            // spanning.
            if (parts[i].FrameId != first)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The y a part occupies on the craft: its origin y under its frame's pose, or as
    /// stored when it has no frame.
    /// </summary>
    public static double CraftY(GridBlueprint blueprint, GridPart part) =>
        blueprint.Frames.Count != 0 && part.FrameId is { } frameId
            ? blueprint.PoseOfFrame(frameId).Apply(new Vec2D(part.OriginXMetres, part.OriginYMetres)).Y
            : part.OriginYMetres;

    /// <summary>
    /// The pose of the first part, or, when the parts span frames, of the first part of the
    /// first compiled segment. Identity with no frames or no parts.
    /// </summary>
    public static FramePose BodyGrid(GridBlueprint blueprint)
    {
        if (blueprint.Frames.Count == 0 || blueprint.Parts.Count == 0)
        {
            return FramePose.Identity;
        }
        var apex = blueprint.Parts[0];
        if (SpansFrames(blueprint))
        {
            var body = AssemblyCompiler.Compile(blueprint).Segments[0];
            if (body.Parts.Count > 0)
            {
                // If the segment's instance id names no part, the first part is used.
                apex = blueprint.ByInstanceId(body.Parts[0].InstanceId) ?? apex;
            }
        }
        return blueprint.PoseOf(apex);
    }

    /// <summary>
    /// World-space bounds of the part silhouettes under their poses. (0,0,0,0) when no part
    /// has a catalog definition.
    /// </summary>
    public static (double MinX, double MinY, double MaxX, double MaxY) CraftSilhouette(GridBlueprint blueprint)
    {
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        foreach (var part in blueprint.Parts)
        {
            if (PartCatalog.Resolve(part) is not { } def)
            {
                continue;
            }
            var (ex0, ey0, ex1, ey1) = GridBlueprintPhysics.PartSilhouetteExtents(part, def);
            var pose = blueprint.PoseOf(part);
            for (var i = 0; i < 4; i++)
            {
                var corner = pose.Apply(new Vec2D(
                    (i & 1) == 0 ? ex0 : ex1,
                    (i & 2) == 0 ? ey0 : ey1));
                if (corner.X < minX)
                {
                    minX = corner.X;
                }
                if (corner.Y < minY)
                {
                    minY = corner.Y;
                }
                if (corner.X > maxX)
                {
                    maxX = corner.X;
                }
                if (corner.Y > maxY)
                {
                    maxY = corner.Y;
                }
            }
        }
        // Unlike CraftBounds, which returns null, an empty result here is a zero-size box at the
        // origin.
        return double.IsFinite(minX) ? (minX, minY, maxX, maxY) : (0, 0, 0, 0);
    }

    /// <summary>
    /// Clears part frame ids that name no frame and drops frames no part uses, keeping the
    /// remaining frames in order. Decal frame ids are cleared when no part uses their frame.
    /// Returns the blueprint itself when nothing changes.
    /// </summary>
    public static GridBlueprint DropUnused(GridBlueprint blueprint)
    {
        // With no frames and no frame id on any part or decal, the same instance is returned.
        if (blueprint.Frames.Count == 0)
        {
            var any = false;
            foreach (var part in blueprint.Parts)
            {
                any |= part.FrameId != null;
            }
            foreach (var decal in blueprint.Decals)
            {
                any |= decal.FrameId != null;
            }
            if (!any)
            {
                return blueprint;
            }
        }
        var known = new HashSet<string>();
        foreach (var frame in blueprint.Frames)
        {
            known.Add(frame.Id);
        }
        var used = new HashSet<string>();
        List<GridPart>? parts = null;
        for (var i = 0; i < blueprint.Parts.Count; i++)
        {
            var part = blueprint.Parts[i];
            if (part.FrameId == null)
            {
                continue;
            }
            // A part frame id that names no frame is cleared, and that part joins the craft.
            if (known.Contains(part.FrameId))
            {
                used.Add(part.FrameId);
            }
            else
            {
                (parts ??= new(blueprint.Parts))[i] = new GridPart(part) { FrameId = null };
            }
        }
        // This snapshot is taken before the Remove calls below empty used. Decals are checked
        // against the snapshot.
        var declared = new HashSet<string>(used);
        List<BlueprintFrame>? frames = null;
        // Equal counts skip rebuilding the frame list.
        if (used.Count != blueprint.Frames.Count)
        {
            frames = new List<BlueprintFrame>(used.Count);
            foreach (var frame in blueprint.Frames)
            {
                // Remove both tests membership and consumes the id, so a frame id listed twice
                // keeps only its first frame.
                if (used.Remove(frame.Id))
                {
                    frames.Add(frame);
                }
            }
        }
        List<Decal.Decal>? decals = null;
        for (var i = 0; i < blueprint.Decals.Count; i++)
        {
            var decal = blueprint.Decals[i];
            // A decal whose frame exists but holds no part is cleared too, so it joins the craft.
            if (decal.FrameId != null && !declared.Contains(decal.FrameId))
            {
                (decals ??= new(blueprint.Decals))[i] = new Decal.Decal(decal) { FrameId = null };
            }
        }
        return parts == null && frames == null && decals == null
            ? blueprint
            : blueprint.With(parts: parts, decals: decals, frames: frames);
    }
}
