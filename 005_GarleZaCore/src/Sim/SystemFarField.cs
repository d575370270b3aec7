using System;
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Sim;

/// <summary>The far-field screen for a registered system: the radius past which a sleeping vessel's material field is provably not reachable, at any
/// time in the vessel's future rest. A function of the body tree alone — orbit apoapses and sphere-of-influence radii — so it is reusable by
/// every rest-state check on that system across the whole session. Keyed weakly on the system, which nothing but its body tree mutates, so the radius
/// holds across every vessel of the world and is rebuilt only when the system object itself is replaced.</summary>
public static class SystemFarField
{
    private static readonly ConditionalWeakTable<SolarSystem, Box> Cache =
        new ConditionalWeakTable<SolarSystem, Box>();

    public static double RadiusMetres(SolarSystem system)
    {
        // Results are cached per system, including an infinite radius.
        if (Cache.TryGetValue(system, out Box box))
        {
            return box.Radius;
        }

        var radius = 0.0;
        foreach (CelestialBody body in system.Bodies)
        {
            // The root adds nothing itself. A system with only a root yields 0.
            if (body.Parent == null)
            {
                continue;
            }

            var chain = 0.0;
            // Apoapses are summed up to the root, as if every orbit stood at its farthest point on
            // one line. Example: moon 4e5 around planet 1.5e8 gives 1.504e8.
            for (CelestialBody step = body; step.Parent != null; step = step.Parent)
            {
                chain += step.Orbit?.ApoapsisRadius ?? 0.0;
            }

            // A non-finite apoapsis makes the whole system unbounded.
            if (!double.IsFinite(chain))
            {
                return Store(system, double.PositiveInfinity);
            }

            // A non-finite SOI counts as 0, so the body's own radius is the fallback extent.
            var self = double.IsFinite(body.SoiRadius) ? body.SoiRadius : 0.0;
            radius = Math.Max(radius, chain + Math.Max(self, body.Radius));
        }

        // The widest reach is scaled by eight; 2e8 stores 1.6e9.
        return Store(system, 8 * radius);
    }

    private static double Store(SolarSystem system, double radius)
    {
        // AddOrUpdate lets two threads computing at once both store without throwing.
        Cache.AddOrUpdate(system, new Box { Radius = radius });
        return radius;
    }

    /// <summary>A boxed double: the cache stores numbers but <see cref="ConditionalWeakTable{TKey,TValue}"/> wants reference values.</summary>
    private sealed class Box
    {
        public double Radius;
    }
}
