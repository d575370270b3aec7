using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Sim;

/// <summary>
/// Point-mass gravity shared by the coast integrator.
/// </summary>
internal static class NBodyGravity
{
    /// <summary>
    /// The acceleration toward a point mass, `d × μ/(r·r·r)`. Zero for a non-positive mass or at
    /// one metre or closer.
    /// </summary>
    internal static Vec2D Pull(double mu, Vec2D delta)
    {
        var r2 = delta.LengthSquared;
        // Written as !(…) so a NaN μ or distance also gives zero.
        return !(mu > 0 && r2 > 1.0)
            ? Vec2D.Zero : delta * (mu / (Math.Sqrt(r2) * r2));
    }

    /// <summary>
    /// The mass-weighted pull of a source on a binary's two members, i.e. the acceleration of their
    /// barycenter. A member exerts no pull on itself.
    /// </summary>
    internal static Vec2D BinaryFramePull(
        CelestialBody pair, CelestialBody source, double mu,
        Vec2D sourcePosition, Vec2D aPosition, Vec2D bPosition)
    {
        var a = pair.BinaryPrimary!;
        var b = pair.BinarySecondary!;
        // Example: μa = 3 and μb = 1 give 0.75 of the pull on a plus 0.25 of the pull on b.
        double fraction = a.Mu / (a.Mu + b.Mu);
        return (ReferenceEquals(source, a) ? Vec2D.Zero : Pull(mu, sourcePosition - aPosition)) * fraction
            + (ReferenceEquals(source, b) ? Vec2D.Zero : Pull(mu, sourcePosition - bPosition)) * (1.0 - fraction);
    }
}
