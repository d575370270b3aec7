/*
 * Holds one computed departure burn toward another system: burn time and position, velocities
 * before and after, the legs, and boundary data at the root. Delta-v comes from the two
 * velocities, and GuidanceFor chooses a steering direction from the flags and that delta-v.
 * ForSystem returns a copy whose leg primaries are bodies of another SolarSystem, or this same
 * instance when no leg changes.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

public sealed record StellarDepartureSolution
{
    public required string ActiveVesselId { get; init; }
    public required string TargetSystemId { get; init; }

    public required double BurnTime { get; init; }
    public required Vec2D BurnPosition { get; init; }
    public required Vec2D PreBurnVelocity { get; init; }
    public required Vec2D PostBurnVelocity { get; init; }
    public required Vec2D GuidanceDirection { get; init; }
    public required IReadOnlyList<StellarDepartureLeg> Legs { get; init; }

    public required Vec2D RootAsymptoticVelocity { get; init; }
    public required Vec2D RootBoundaryPosition { get; init; }
    public required double RootBoundaryEvalTime { get; init; }

    public required bool IsOnCourse { get; init; }
    public required bool BurnNow { get; init; }

    public required double ProtectionSeconds { get; init; }
    public required double CruiseSpeedMetresPerSecond { get; init; }

    public Vec2D DeltaV => PostBurnVelocity - PreBurnVelocity;
    public double DeltaVMetresPerSecond => DeltaV.Length;

    /// <summary>
    /// Both ends count: with BurnTime 100 and ProtectionSeconds 5, times 95 through 105 are in the
    /// window.
    /// </summary>
    internal bool InWindow(double evalTime) =>
        Math.Abs(evalTime - BurnTime) <= ProtectionSeconds;

    public Vec2D GuidanceFor(Vec2D velocity)
    {
        // The stored direction is used while burning, when on course, or when velocity is zero or
        // NaN, since the negated comparison is also false for NaN.
        if (BurnNow || IsOnCourse || !(velocity.LengthSquared > 0.0))
        {
            return GuidanceDirection;
        }

        Vec2D heading = velocity.Normalized();
        // Otherwise steer along the current velocity if delta-v points with the pre-burn velocity,
        // and against it if not.
        return DeltaV.Dot(PreBurnVelocity) >= 0.0 ? heading : -heading;
    }

    // Remap each leg's primary onto the given system's bodies; unchanged legs are shared.
    internal StellarDepartureSolution ForSystem(SolarSystem system)
    {
        // Stays null until a leg actually changes, so no array is allocated when every primary
        // maps to itself.
        StellarDepartureLeg[]? remapped = null;
        for (int i = 0; i < Legs.Count; i++)
        {
            StellarDepartureLeg leg = Legs[i];
            CelestialBody body = system.RemapBody(leg.Primary);
            if (!ReferenceEquals(body, leg.Primary))
            {
                // The first changed leg copies all legs once, and later ones overwrite only their
                // own slot.
                remapped ??= CopyLegs();
                remapped[i] = leg with { Primary = body };
            }
        }

        if (remapped is null)
        {
            return this;
        }

        return this with { Legs = System.Array.AsReadOnly(remapped) };

        StellarDepartureLeg[] CopyLegs()
        {
            StellarDepartureLeg[] copy = new StellarDepartureLeg[Legs.Count];
            for (int j = 0; j < Legs.Count; j++)
            {
                copy[j] = Legs[j];
            }

            return copy;
        }
    }
}
