using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Decal;

/// <summary>
/// Orders parts and their decals into painter passes. Parts that host the same decal at the same depth share
/// a surface. That decal's passes are drawn after the last part of the surface.
/// </summary>
public static class DecalPainterOrder
{
    /// <summary>One painter pass: a part on its own (no decal), or the part with one of its decals.</summary>
    public readonly record struct Entry(GridPart Part, PartDecal? Decal = null);

    /// <summary>
    /// Whether the pass of <paramref name="partInstanceId"/> in <paramref name="order"/> comes after the last
    /// pass of <paramref name="decalInstanceId"/>, so that the part is painted over the decal.
    /// </summary>
    public static bool PartCoversDecal(IReadOnlyList<Entry> order, string partInstanceId, string decalInstanceId)
    {
        // Only the bare part pass counts for the part, and only the last pass of the decal counts.
        // When either is missing, the result is false.
        int part = -1;
        int decal = -1;
        for (int i = 0; i < order.Count; i++)
        {
            Entry entry = order[i];
            if (entry.Decal is { } layer)
            {
                if (layer.SourceDecalInstanceId == decalInstanceId)
                    decal = i;
            }
            else if (entry.Part.InstanceId == partInstanceId)
                part = i;
        }
        return decal >= 0 && part > decal;
    }

    /// <summary>
    /// Lists every part in render order, each followed by the decal passes of the surface it roots.
    /// Throws when two parts share an instance id.
    /// </summary>
    public static IReadOnlyList<Entry> ResolveSurfaces(
        GridBlueprint blueprint,
        Func<GridPart, IReadOnlyList<PartDecal>> decalsForPart)
    {
        IReadOnlyList<GridPart> order = PartRenderOrder.Resolve(blueprint);
        IReadOnlyList<Slice> slices = Resolve(blueprint.Decals, order, decalsForPart);

        // Each part starts as its own surface.
        Dictionary<string, int> indexOf = new(order.Count);
        long[] depth = new long[order.Count];
        int[] surfaces = new int[order.Count];

        int SurfaceRoot(int index)
        {
            // Path halving: each step points a part at its grandparent.
            while (surfaces[index] != index)
                index = surfaces[index] = surfaces[surfaces[index]];
            return index;
        }

        for (int i = 0; i < order.Count; i++)
        {
            indexOf.Add(order[i].InstanceId, i);
            surfaces[i] = i;
            depth[i] = PartRenderOrder.DepthKey(PartCatalog.Resolve(order[i]), order[i]);
        }

        // The first part that hosts a decal at a given depth claims it; any other part there joins its surface.
        Dictionary<(string Decal, long Depth), int> surfaceHost = new();
        foreach ((GridPart part, PartDecal decal) in slices)
        {
            // Slices are built from the same ordered parts, so every slice's part has an index
            // here.
            int host = indexOf[part.InstanceId];
            string? source = decal.SourceDecalInstanceId;
            // A slice without a source decal never merges surfaces. It is still drawn after its
            // part's surface root below.
            if (source is null)
                continue;

            (string, long) level = (source, depth[host]);
            // The same decal on parts at different depths stays on separate surfaces.
            if (surfaceHost.TryGetValue(level, out int earlier))
            {
                int a = SurfaceRoot(earlier);
                int b = SurfaceRoot(host);
                // The later part in render order always becomes the root, so a surface's decals
                // are drawn after its last part. Parts at 2 and 5 both end up rooted at 5.
                surfaces[Math.Min(a, b)] = Math.Max(a, b);
            }
            else
                surfaceHost[level] = host;
        }

        // Every decal pass is drawn right after the root part of its surface, in slice order.
        List<Entry>?[] layered = new List<Entry>?[order.Count];
        foreach ((GridPart part, PartDecal decal) in slices)
        {
            // Appending in slice order keeps each surface's decals in stack order.
            int surface = SurfaceRoot(indexOf[part.InstanceId]);
            (layered[surface] ??= []).Add(new Entry(part, decal));
        }

        // The list holds exactly one pass per part plus one per slice.
        List<Entry> passes = new(order.Count + slices.Count);
        for (int i = 0; i < order.Count; i++)
        {
            passes.Add(new Entry(order[i]));
            if (layered[i] is { } passesOnSurface)
                passes.AddRange(passesOnSurface);
        }
        return passes.ToArray();
    }

    /// <summary>
    /// Groups every part's decals by their logical decal. The groups follow the order of the stack, and decals
    /// missing from the stack follow in the order they are first met. Slices without a source decal go last.
    /// </summary>
    public static IReadOnlyList<Slice> Resolve(
        IReadOnlyList<Decal> logicalDecals,
        IReadOnlyList<GridPart> parts,
        Func<GridPart, IReadOnlyList<PartDecal>> decalsForPart)
    {
        List<string> order = [];
        Dictionary<string, List<Slice>> byLogicalDecal = new();
        foreach (var logical in logicalDecals)
        {
            // TryAdd drops a repeated stack id, so each logical decal forms a single group.
            if (byLogicalDecal.TryAdd(logical.InstanceId, []))
                order.Add(logical.InstanceId);
        }

        List<Slice> skins = [];
        foreach (var part in parts)
        {
            foreach (var partDecal in decalsForPart(part))
            {
                switch (partDecal.SourceDecalInstanceId)
                {
                    case null:
                        skins.Add(new Slice(part, partDecal));
                        break;
                    case var source:
                        // A source missing from the stack gets a group after all stack groups, in
                        // the order it is first met.
                        if (!byLogicalDecal.TryGetValue(source, out var bucket))
                        {
                            bucket = [];
                            byLogicalDecal.Add(source, bucket);
                            order.Add(source);
                        }
                        bucket.Add(new Slice(part, partDecal));
                        break;
                }
            }
        }

        // Decal slices in stack order.
        List<Slice> layered = [];
        foreach (var instanceId in order)
            layered.AddRange(byLogicalDecal[instanceId]);

        // Slices without a source decal go last.
        layered.AddRange(skins);
        return layered;
    }

    /// <summary>One part with one of its decals.</summary>
    public readonly record struct Slice(GridPart Part, PartDecal Decal);
}
