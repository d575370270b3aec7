/*
 * Remembers, for each BodyDef instance, the water it had before it was changed. Callers can test
 * for the change, carry the mark onto scaled copies, or rebuild a list with the earlier water.
 */
using System.Runtime.CompilerServices;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Methane replaces the equatorial prairie with oceans. An authored Titan keeps that
/// transform even when <see cref="PolarCap"/> has changed only the presentation.
/// </summary>
public static class TitanSeas
{
    /// <summary>
    /// ConditionalWeakTable matches keys by reference and does not keep them alive, so a copy made
    /// with `with` stays unmarked unless it is marked itself.
    /// </summary>
    private static readonly ConditionalWeakTable<BodyDef, Before> Changed = new();

    private sealed class Before
    {
        public required WaterDef? Water { get; init; }
    }

    public static bool IsChanged(BodyDef body) => Changed.TryGetValue(body, out _);

    internal static void MarkChanged(BodyDef body, WaterDef? before) => Changed.AddOrUpdate(body, new Before { Water = before });

    internal static void CarryMark(
        BodyDef source,
        BodyDef scaled,
        double lengthScale,
        double atmosphereFactor)
    {
        if (!Changed.TryGetValue(source, out Before? before))
        {
            return;
        }

        // The old water is scaled by projecting a copy of the source that carries it, so its
        // lengths match the scaled body.
        WaterDef? beforeScaled = before.Water is null
            ? null
            : SolarSystemScale.ProjectLengths(source with { Water = before.Water }, lengthScale, atmosphereFactor).Water;
        MarkChanged(scaled, beforeScaled);
    }

    public static IReadOnlyList<BodyDef> AsBefore(IReadOnlyList<BodyDef> bodies)
    {
        List<BodyDef>? copy = null;
        for (int index = 0; index < bodies.Count; index++)
        {
            if (Changed.TryGetValue(bodies[index], out Before? before))
            {
                // The list is copied only when the first marked body is found, so if no body is
                // marked the input list itself is returned.
                copy ??= new List<BodyDef>(bodies);
                copy[index] = bodies[index] with { Water = before.Water };
            }
        }

        return copy ?? bodies;
    }
}
