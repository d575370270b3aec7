/*
 * Consume fires every pending strike: each listed vessel still found by id detonates at its own
 * position around its primary body, is removed unless HostDetonation.Detonate returns true, and
 * the queue is then emptied.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>Resolves queued detonations beyond ground strike.</summary>
public static class OrbitalStrikeResolver
{
    public const double YieldKilotons = 0.25;
    public const double NeighbourImpulseScale = 0.05;

    public static void Consume(WorldState world)
    {
        var strikes = world.PendingStrikes;
        if (strikes.Count == 0) return;

        for (int k = 0; k < strikes.Count; k++)
        {
            var earner = world.ById(strikes[k]);
            if (earner is null) continue;

            var body = earner.PrimaryBody;
            var centre = earner.State.Position;
            BombDetonationResolver.DetonateStrike(
                world, body, centre, YieldKilotons, earner.Id, NeighbourImpulseScale);

            // The second containment check covers a Detonate call that returns false after the
            // vessel has already left the world.
            if (world.ContainsVessel(earner) && !HostDetonation.Detonate(world, earner) &&
                world.ContainsVessel(earner))
                world.RemoveVessel(earner);
        }

        // Clearing after the loop also drops ids whose vessel was missing.
        strikes.Clear();
    }
}
