/*
 * For a primary body, picks the bodies relevant to its radiation: its children, itself and its
 * ancestors, plus its siblings when its parent is not a root. Results are cached per primary and
 * reused while the same list instance is passed.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Sim;

/// <summary>Bounded nearby-body sets for radiation. Retained slots remain valid
/// while their exact source list is unchanged.</summary>
public static class RadiationNeighbourhood
{
    /// <summary>
    /// Weak keys let a cached entry disappear along with its body.
    /// </summary>
    private static readonly ConditionalWeakTable<CelestialBody, Slot> Cache = new();

    public static IReadOnlyList<CelestialBody> Of(CelestialBody primary, IReadOnlyList<CelestialBody> bodies)
    {
        // The hit test compares the list by reference only; its contents are not rechecked.
        if (Cache.TryGetValue(primary, out var cached) && ReferenceEquals(cached.Source, bodies)) return cached.Bodies;
        cached = new(bodies, Collect(primary, bodies));
        Cache.AddOrUpdate(primary, cached);
        return cached.Bodies;
    }

    private static CelestialBody[] Collect(CelestialBody primary, IReadOnlyList<CelestialBody> bodies)
    {
        // Siblings are included only when the primary's parent itself has a parent. A moon of a
        // planet gets its siblings; a planet of a root star does not.
        var origin = primary.Parent; bool localFamily = origin?.Parent != null;
        var nearby = new List<CelestialBody>();
        for (int i = 0; i < bodies.Count; i++)
        {
            var body = bodies[i]; bool include = ReferenceEquals(body.Parent, primary) || (localFamily && ReferenceEquals(body.Parent, origin));
            // Walks up from the primary, so the primary and each ancestor present in the list are
            // included. The output keeps the list's order.
            for (var node = primary; !include && node != null; node = node.Parent) include = ReferenceEquals(body, node);
            if (include) nearby.Add(body);
        }
        return nearby.ToArray();
    }

    private sealed class Slot(IReadOnlyList<CelestialBody> source, CelestialBody[] bodies)
    {
        public readonly IReadOnlyList<CelestialBody> Source = source; public readonly CelestialBody[] Bodies = bodies;
    }
}
