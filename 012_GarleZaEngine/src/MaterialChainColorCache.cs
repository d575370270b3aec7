using System;
using System.Runtime.CompilerServices;
using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// <summary>
/// The ground colour along a body's material boundary chain, one colour per boundary segment:
/// the body's ground-colour ring (<see cref="GroundColorRingCache"/>, sampled from its picture)
/// read at each segment's middle. Built per body and per boundary set (the field's own or a
/// render geometry's), dropped with the body or by <see cref="Clear"/> when the art changes.
/// </summary>
public static class MaterialChainColorCache
{
    private sealed class Sets
    {
        public Color[]? Field;
        public readonly ConditionalWeakTable<object, Color[]> ByGeometry = new();
    }

    private static ConditionalWeakTable<CelestialBody, Sets> _bodies = new();

    /// <summary>Colours for the boundaries of the body's material field; null without a field or ground ring.</summary>
    public static Color[]? For(CelestialBody body)
    {
        MaterialField2D? field = body.MaterialField;
        if (field == null) return null;
        Sets sets = _bodies.GetValue(body, static _ => new Sets());
        if (sets.Field is { } cached && cached.Length == field.Boundaries.Length) return cached;
        return sets.Field = Build(body, field.Boundaries);
    }

    /// <summary>Colours for the boundaries of one render geometry of the body.</summary>
    internal static Color[]? For(CelestialBody body, MaterialRenderGeometry2D geometry)
    {
        Sets sets = _bodies.GetValue(body, static _ => new Sets());
        if (sets.ByGeometry.TryGetValue(geometry, out Color[]? cached) && cached.Length == geometry.Boundaries.Length)
            return cached;
        Color[]? built = Build(body, geometry.Boundaries);
        if (built != null) sets.ByGeometry.AddOrUpdate(geometry, built);
        return built;
    }

    /// <summary>Drops every cached chain; the next draw samples the ring again.</summary>
    public static void Clear() => _bodies = new ConditionalWeakTable<CelestialBody, Sets>();

    private static Color[]? Build(CelestialBody body, ReadOnlySpan<MaterialBoundary2D> boundaries)
    {
        if (boundaries.Length == 0) return null;
        Color[]? ring = GroundColorRingCache.For(body);
        if (ring == null || ring.Length == 0) return null;
        int n = ring.Length;
        var colors = new Color[boundaries.Length];
        for (int i = 0; i < boundaries.Length; i++)
        {
            MaterialBoundary2D segment = boundaries[i];
            double x = (segment.A.X + segment.B.X) * 0.5, y = (segment.A.Y + segment.B.Y) * 0.5;
            // The ring runs counter-clockwise from +X in the body's frame, n samples a turn.
            double t = Math.Atan2(y, x) / (2.0 * Math.PI);
            if (t < 0) t += 1.0;
            t *= n;
            int i0 = (int)t % n;
            colors[i] = ring[i0].Lerp(ring[(i0 + 1) % n], (float)(t - Math.Floor(t)));
        }
        return colors;
    }
}
