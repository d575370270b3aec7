using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Where the light falls on a body during play.
///
/// At play the bodies have moved, so the sun is a <em>measurement</em>: the brightest star
/// seen from this body right now - and, measured the same way, whether the body's parent is
/// standing in between.
/// </summary>
public static class BodyDayCycle
{
    /// <summary>On-screen radius, in viewports, at or below which the view counts as space.</summary>
    public const double SpaceFloorRatio = 1;

    /// <summary>On-screen radius, in viewports, at or above which the view counts as ground.</summary>
    public const double GroundFloorRatio = 16;

    /// <summary>
    /// Weight of the Lambert falloff when fully zoomed out. Lambert scales it down to 0 at ground
    /// level.
    /// </summary>
    public const double LambertStrength = 0.8;

    public const double LambertExponent = 0.8;

    public const double MaximumLambertWrap = 0.25;

    public const double MaximumHaloTwilight = 0.6;

    public const double NoLineFarSide = 0.55;

    public const double CloudLiftShare = 0.25;

    /// <summary>The light direction used when no star can be found: starlight from the lower left.</summary>
    public static readonly double FallbackStarAngleRad = Math.Atan2(-0.8, -0.6);

    /// <summary>The night side's tint (R, G, B): cool, so the shadow reads as night rather
    /// than as the brightness turned down. Multipliers, so they darken as well as they
    /// brighten.</summary>
    public static readonly (double R, double G, double B) NightTint = (0.74, 0.86, 1.16);

    public static bool IsLit(CelestialBody body)
    {
        // A barycentre is a coordinate axis, not something a light strikes; a black hole is
        // not lit by a star; a star is what lights everything else.
        if (body.IsBarycenter || body.IsBlackHole || body.Luminosity > 0)
        {
            return false;
        }

        // A body with a star look is not lit; otherwise its resolved lighting decides, or the
        // default lighting when it has no appearance.
        return body.Appearance is { } appearance
            ? appearance is { Star: null, ResolvedLighting.Enabled: true }
            : BodyLighting.Default.Enabled;
    }

    /// <summary>
    /// The star this body's light comes from: the one with the greatest flux at the body, taken
    /// from <paramref name="lightSources"/> when given and otherwise from the root of the body's
    /// system, where a root barycentre stands for its pair's members. Null when there is no
    /// candidate.
    /// </summary>
    public static CelestialBody? DominantStar(
        CelestialBody body,
        double simTime,
        IReadOnlyList<CelestialBody>? lightSources = null,
        IBodyMotionSource? motion = null)
    {
        var here = body.PositionAtTime(simTime, motion);
        CelestialBody? dominant = null;
        // Starting at zero means only a positive, finite flux can win.
        var dimmest = 0.0;

        // The play world's own light sources: the brightest at this point wins.
        if (lightSources is not null)
        {
            for (var i = 0; i < lightSources.Count; i++)
            {
                Consider(lightSources[i], body, here, simTime, motion, ref dominant, ref dimmest);
            }

            // This returns even when nothing qualified. A given list, even an empty one, therefore
            // never falls back to the system root.
            return dominant;
        }

        // Otherwise the light can only come from the system's own root star or stars.
        var root = body;
        while (root.Parent is not null)
        {
            root = root.Parent;
        }

        // Only the root pair's two members are candidates; stars elsewhere in the tree are not
        // considered on this path.
        if (root.IsBarycenter)
        {
            if (root.BinaryPrimary is { } a)
            {
                Consider(a, body, here, simTime, motion, ref dominant, ref dimmest);
            }

            if (root.BinarySecondary is { } b)
            {
                Consider(b, body, here, simTime, motion, ref dominant, ref dimmest);
            }
        }
        else
        {
            Consider(root, body, here, simTime, motion, ref dominant, ref dimmest);
        }

        return dominant;
    }

    private static void Consider(
        CelestialBody star, CelestialBody body, Vec2D here, double simTime,
        IBodyMotionSource? motion, ref CelestialBody? best, ref double bestFlux)
    {
        // A body never lights itself.
        if (ReferenceEquals(star, body) || star.IsBarycenter)
        {
            return; // a barycentre is the pair, which is its members
        }

        var luminosity = star.Luminosity;
        // !(x > 0) also drops a NaN luminosity.
        if (!(luminosity > 0) || !double.IsFinite(luminosity))
        {
            return; // not a star
        }

        var toStar = star.PositionAtTime(simTime, motion) - here;
        var distanceSquared = toStar.X * toStar.X + toStar.Y * toStar.Y;
        // A star at the body's own position would give an infinite flux, so it is skipped.
        if (!(distanceSquared > 0) || !double.IsFinite(distanceSquared))
        {
            return;
        }

        var flux = luminosity / distanceSquared;
        // The comparison is strictly greater, so on a tie the earlier candidate keeps the light.
        if (flux > bestFlux)
        {
            best = star;
            bestFlux = flux;
        }
    }

    /// <summary>Where the star is, measured from this body around the world's own axes.</summary>
    public static double StarAngle(
        CelestialBody body,
        double simTime,
        IReadOnlyList<CelestialBody>? lightSources = null,
        IBodyMotionSource? motion = null)
    {
        var star = DominantStar(body, simTime, lightSources, motion);
        if (star is null)
        {
            return FallbackStarAngleRad;
        }

        var a = star.PositionAtTime(simTime, motion) - body.PositionAtTime(simTime, motion);
        return Math.Atan2(a.Y, a.X);
    }

    /// <summary>
    /// The sweep angle for a signed sidereal spin from a shared clock epoch. At t=0 this
    /// returns zero exactly; for later instants it is the world's current turn without
    /// accumulating the frame tick by tick.
    /// </summary>
    public static double SweepAngle(BodyLighting lighting, double simTime) =>
        SweepAngle(lighting, PreciseTime.Zero, simTime);

    public static double SweepAngle(BodyLighting lighting, PreciseTime clockEpoch, double simTime)
    {
        var period = lighting.VisualDayLengthSeconds;

        // A zero period means no spin, so the sweep stays at 0.
        if (period == 0)
        {
            return 0;
        }

        var magnitude = Math.Abs(period);

        // Read from the clock epoch rather than the cumulative frame sum, so a body's
        // rotational phase is continuous across save/load segments.
        var cycle = clockEpoch.Modulo(magnitude);

        // The phase lies in [0, 1). For example, with cycle 0, a period of 100 s and simTime 25 s
        // give phase 0.25 and a sweep of -π/2. A period of -100 s gives +π/2.
        var phase = PositiveFraction((cycle + simTime) / Math.Abs(period));
        return (period > 0 ? -1 : 1) * Math.PI * 2 * phase;
    }

    /// <summary>
    /// Where the day/night line is at this instant, in the space <see cref="DayFactorAt"/>
    /// measures in: the star's direction plus the body's spin and its authored phase,
    /// wrapped to half a turn either way.
    /// </summary>
    public static double LightAngle(
        CelestialBody body,
        double simTime,
        IReadOnlyList<CelestialBody>? lightSources = null,
        IBodyMotionSource? motion = null)
    {
        var lighting = body.Appearance?.ResolvedLighting ?? BodyLighting.Default;
        return WrapAngle(
            StarAngle(body, simTime, lightSources, motion)
            + SweepAngle(lighting, body.ClockEpoch, simTime)
            + lighting.PhaseRad);
    }

    /// <summary>The allocation-free form for renderers that already know the star and clock.</summary>
    public static double LightAngle(BodyLighting lighting, double starAngleRad, double simTime) =>
        WrapAngle(
            starAngleRad
            + SweepAngle(lighting, simTime)
            + lighting.PhaseRad);

    /// <summary>
    /// How close to ground level the view is: 0 while the body's on-screen radius is at most
    /// one viewport, 1 from <see cref="GroundFloorRatio"/> viewports on.
    /// </summary>
    public static double GroundCloseness(double onScreenRadiusPixels, double viewportPixels)
    {
        // A non-positive or NaN size gives 0.
        if (!(onScreenRadiusPixels > 0) || !(viewportPixels > 0))
        {
            return 0;
        }

        // This is checked before the ratio because an infinite ratio would fail IsFinite below and
        // read as space.
        if (double.IsPositiveInfinity(onScreenRadiusPixels))
        {
            return 1;
        }

        var ratio = onScreenRadiusPixels / viewportPixels;
        if (!double.IsFinite(ratio) || ratio <= SpaceFloorRatio)
        {
            return 0;
        }

        if (ratio >= GroundFloorRatio)
        {
            return 1;
        }

        // Logarithmic progress plus smoothstep avoids a visible plateau.
        var t = Math.Log(ratio / SpaceFloorRatio) / Math.Log(GroundFloorRatio);
        // t runs from 0 to 1 only while SpaceFloorRatio is 1, because the divisor is
        // Log(GroundFloorRatio) alone. For example, a ratio of 4 gives t = 0.5, and smoothstep
        // returns 0.5.
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// The night side's brightness: the lighting's night brightness in space, blending toward
    /// its ground night brightness as the view closes in.
    /// </summary>
    public static double NightFloor(
        BodyLighting lighting,
        double onScreenRadiusPixels,
        double viewportPixels)
    {
        var groundness = GroundCloseness(onScreenRadiusPixels, viewportPixels);

        // A linear blend: for example, night 0.1, ground 0.3 and groundness 0.5 give 0.2.
        return lighting.NightBrightness
            + (lighting.GroundNightBrightness - lighting.NightBrightness) * groundness;
    }

    /// <summary>How far past the terminator, around the centre, a tangent ray still crosses the
    /// surface: measured from this body's own radius and altitude. Zero over vacuum.</summary>
    public static double LitPastTerminatorRad(double altitudeMetres, double radiusMetres)
    {
        if (!(radiusMetres > 0) || !(altitudeMetres > 0) || !double.IsFinite(altitudeMetres))
        {
            return 0;
        }

        // For example, a radius of 6.4e6 m and an altitude of 1e5 m give acos(0.9846) ≈ 0.176 rad.
        return Math.Acos(radiusMetres / (radiusMetres + altitudeMetres));
    }

    /// <summary>This body's light at this moment, for <see cref="DayFactorAt"/>. Unlit when the
    /// body takes no light or no star is found.</summary>
    public static BodyLightState Evaluate(
        CelestialBody body,
        double simTime,
        double onScreenRadiusPixels,
        double viewportPixels,
        IReadOnlyList<CelestialBody>? lightSources = null,
        IBodyMotionSource? motion = null)
    {
        if (!IsLit(body))
        {
            return BodyLightState.Unlit;
        }

        var star = DominantStar(body, simTime, lightSources, motion);
        if (star is null)
        {
            return BodyLightState.Unlit;
        }

        var lighting = body.Appearance?.ResolvedLighting ?? BodyLighting.Default;

        var here = body.PositionAtTime(simTime, motion);
        var toStar = star.PositionAtTime(simTime, motion) - here;
        // This is the same sum as LightAngle, but it reuses the star and position found above.
        // That way the angle and the eclipse refer to the same star.
        var starAngle = WrapAngle(
            Math.Atan2(toStar.Y, toStar.X)
            + SweepAngle(lighting, body.ClockEpoch, simTime)
            + lighting.PhaseRad);

        return new BodyLightState(
            true,
            starAngle,
            NightFloor(lighting, onScreenRadiusPixels, viewportPixels),
            lighting.TerminatorSoftness,
            EclipseVisible(body, star, here, toStar, simTime, motion),
            Lambert(onScreenRadiusPixels, viewportPixels),
            LambertWrap(body),
            lighting.Terminator);
    }

    /// <summary>How strongly the day falls off like a sphere, zoomed out to a whole body; it
    /// fades out as the view closes in on the ground.</summary>
    public static double Lambert(double onScreenRadiusPixels, double viewportPixels) =>
        LambertStrength * (1 - GroundCloseness(onScreenRadiusPixels, viewportPixels));

    /// <summary>How far past the line the day still reaches: a fifth for worlds of gas,
    /// otherwise growing with the cube root of the surface air density and capped at a
    /// quarter; none without air.</summary>
    public static double LambertWrap(CelestialBody body)
    {
        if (body.Gas is not null)
        {
            return 0.2;
        }

        var surfaceDensity = body.Atmosphere?.SurfaceDensity ?? 0;
        if (!(surfaceDensity > 0))
        {
            return 0;
        }

        // A surface density of 1.2 gives 0.1, and the 0.25 cap applies from a density of 18.75
        // upward.
        return Math.Min(0.25, 0.1 * Math.Cbrt(surfaceDensity / 1.2));
    }

    /// <summary>The twilight an atmosphere's halo carries at the given reach, in body radii:
    /// none without air, full for worlds of gas, scaled by the air's thickness otherwise, and
    /// capped at <see cref="MaximumHaloTwilight"/>.</summary>
    public static double HaloTwilight(CelestialBody body, double reachRadii)
    {
        if (!(reachRadii > 0) || !double.IsFinite(reachRadii))
        {
            return 0;
        }

        // Gas worlds take a thickness of 1. Any other air is clamped to [0.2, 1.5], so even thin
        // air counts at least 0.2.
        var thickness = body.Gas is null
            ? (body.Atmosphere is { SurfaceDensity: > 0 } air
                ? Math.Clamp(Math.Cbrt(air.SurfaceDensity / 1.2), 0.2, 1.5)
                : 0)
            : 1;

        // For example, a reach of 0.02 radii with thickness 1 gives sqrt(0.04) = 0.2. Any reach of
        // 0.18 or more hits the 0.6 cap.
        return Math.Min(MaximumHaloTwilight, Math.Sqrt(2 * reachRadii) * thickness);
    }

    /// <summary>
    /// The day's brightness shape at distance <paramref name="d"/> along the light: a smooth
    /// ramp from 0.62 up to 1 over the first 0.75, blended toward a Lambert falloff where the
    /// body is seen whole. Without a terminator, <see cref="NoLineShape"/>.
    /// </summary>
    public static double DayShape(in BodyLightState light, double d)
    {
        if (!light.Terminator)
        {
            return NoLineShape(d);
        }

        // The ramp spans d from 0 to 0.75. A d of 0 or less gives 0.62, d = 0.375 gives 0.81, and
        // d of 0.75 or more gives 1.
        var u = Math.Clamp(d / (0.5 * 1.5), 0, 1);

        var fUmbra = 0.62 + 0.38 * u * u * (3 - 2 * u);

        if (light.Lambert > 0)
        {
            // Positions up to Wrap behind the line still receive light. The falloff is 0 at d =
            // -Wrap and 1 at d = 1.
            var u2 = Math.Pow(
                Math.Clamp((d + light.Wrap) / (1 + light.Wrap), 0, 1), LambertExponent);

            // Lambert weights the blend: 0 keeps the ramp, while 0.8 leans mostly on the falloff.
            return fUmbra + (u2 - fUmbra) * light.Lambert;
        }

        return fUmbra;
    }

    /// <summary>The day shape with no terminator: from <see cref="NoLineFarSide"/> on the far
    /// side up to 1 facing the light.</summary>
    public static double NoLineShape(double d) =>
        NoLineFarSide + (1 - NoLineFarSide) * Math.Clamp((d + 1) * 0.5, 0, 1);

    /// <summary>How much of the star's disc is visible from here with the body's parent in
    /// front: 1 when the parent is not between the body and the star.</summary>
    public static double EclipseVisible(
        CelestialBody body,
        CelestialBody star,
        Vec2D here,
        Vec2D toStar,
        double simTime,
        IBodyMotionSource? motion = null)
    {
        var foreground = body.Parent;
        if (foreground is null
            || ReferenceEquals(foreground, star)
            || foreground.IsBarycenter
            || foreground.Luminosity > 0)
        {
            return 1; // not between, or the parent is a light itself: nothing in front
        }

        var toStarDistance = toStar.Length;
        if (!(toStarDistance > 0))
        {
            return 1; // on top of the star: there is no separation to read
        }

        var delta = foreground.PositionAtTime(simTime, motion) - here;
        var distance = delta.Length;
        // A parent at or beyond the star's distance cannot cover the star.
        if (!(distance > 0) || distance >= toStarDistance)
        {
            return 1; // not nearer than the star from here, so nothing is in front
        }

        var dot = delta.Dot(toStar);
        if (dot <= 0)
        {
            return 1; // the parent is on the side away from the star
        }

        // The last argument is the cosine of the angle between the directions to the parent and to
        // the star.
        var visible = PlanetaryEnvironment.VisibleStellarDisc(
            star.Radius, toStarDistance, foreground.Radius, distance, dot / (distance * toStarDistance));

        return visible;
    }

    /// <summary>How lit the surface is at this unit position on the disc: the floor at night,
    /// the strength by day, shaped across the terminator.</summary>
    public static double DayFactorAt(in BodyLightState light, double xUnit, double yUnit, double lift = 0)
    {
        if (!light.Enabled)
        {
            // Disabled light returns 1, which leaves the surface unshaded rather than dark.
            return 1;
        }

        var amount = DayAmountAt(in light, xUnit, yUnit, lift);
        // The unit position projected onto the light direction, raised by lift for layers above
        // the surface.
        var along = xUnit * Math.Cos(light.AngleRad) + yUnit * Math.Sin(light.AngleRad) + lift;
        var shape = DayShape(in light, along);
        // The result runs from Floor at night to Strength in full day.
        return light.Floor + (light.Strength - light.Floor) * amount * shape;
    }

    /// <summary>The light at this unit position as red, green and blue multipliers: the night
    /// side tinted by <see cref="NightTint"/>, warmed around the terminator's twilight.</summary>
    public static (double, double, double) DayLightRgbAt(
        in BodyLightState light, double xUnit, double yUnit, double lift = 0, double minimumFloor = 0)
    {
        if (!light.Enabled)
        {
            return (1, 1, 1);
        }

        var amount = DayAmountAt(in light, xUnit, yUnit, lift);
        var along = xUnit * Math.Cos(light.AngleRad) + yUnit * Math.Sin(light.AngleRad) + lift;
        var day = amount * DayShape(in light, along);

        // Twilight peaks where the surface is half lit.
        var twilight = light.Terminator ? day * (1 - day) * 4 * 0.45 : 0;
        // A minimumFloor can only raise the night floor, never lower it.
        var floor = Math.Max(light.Floor, minimumFloor);
        var strength = light.Strength;
        // At peak twilight (0.45), red is scaled by 1 + 0.14 × 0.45 ≈ 1.063 and blue by 1 - 0.24 ×
        // 0.45 ≈ 0.892.
        return (
            Channel(floor, strength, day, twilight, NightTint.R, 1.14),
            Channel(floor, strength, day, twilight, NightTint.G, 0.9),
            Channel(floor, strength, day, twilight, NightTint.B, 0.76));
    }

    /// <summary>
    /// The tint applies only to the night floor: day 0 gives floor × tint, and day 1 gives
    /// strength. Warm then scales the whole channel by twilight.
    /// </summary>
    private static double Channel(double floor, double strength, double day, double twilight, double tint, double warm) =>
        (floor * tint + (strength - floor * tint) * day) * (1 + (warm - 1) * twilight);

    /// <summary>How far into the day this unit position is, smoothed across the terminator's
    /// softness: 1 everywhere when there is no terminator.</summary>
    public static double DayAmountAt(in BodyLightState light, double xUnit, double yUnit, double lift = 0)
    {
        if (!light.Enabled || !light.Terminator)
        {
            return 1;
        }

        // This floor keeps the divisor non-zero when Softness is 0, which gives a near-hard step.
        // For example, Softness 0.2 gives 0 at along = -0.1, 0.5 at 0 and 1 at 0.1.
        var halfSoftness = Math.Max(light.Softness * 0.5, 0.0001);
        var u = Math.Clamp(
            (xUnit * Math.Cos(light.AngleRad)
                + yUnit * Math.Sin(light.AngleRad)
                + lift
                + halfSoftness)
            / (2 * halfSoftness),
            0,
            1);

        return u * u * (3 - 2 * u);
    }

    /// <summary>How far a layer at this altitude lifts the terminator: a quarter of the sine
    /// of how far past the line it is still lit.</summary>
    public static double CloudLift(double altitudeMetres, double radiusMetres) =>
        0.25 * Math.Sin(LitPastTerminatorRad(altitudeMetres, radiusMetres));

    // The fractional part in [0, 1); zero for values that are not finite.
    private static double PositiveFraction(double value)
    {
        if (!double.IsFinite(value))
        {
            return 0;
        }

        var fraction = value - Math.Floor(value);
        // This guards against rounding. For a tiny negative value such as -1e-20, value -
        // Floor(value) rounds to exactly 1.0.
        return fraction >= 1.0 ? 0.0 : fraction;
    }

    private static double WrapAngle(double angle)
    {
        if (!double.IsFinite(angle))
        {
            return 0;
        }

        // C#'s % keeps the sign of the dividend, so negative remainders are shifted up. The result
        // lies in [-π, π).
        var wrapped = (angle + Math.PI) % (Math.PI * 2);
        if (wrapped < 0)
        {
            wrapped += Math.PI * 2;
        }

        return wrapped - Math.PI;
    }
}
