using GarleZa.Core.Galaxy;

namespace GarleZa.Core.Bodies;

/// <summary>
/// The star direction in the ring's frame for a given squash: <see cref="Cos"/> is the
/// complementary tilt term, and <see cref="Lz"/> the star's height above the ring plane.
/// </summary>
public readonly struct RingLight
{
    /// <summary>
    /// Squash² + Cos² = 1, so a unit (sunX, sunY) gives a unit (Lx, Ly, Lz). For example, squash
    /// 0.6 gives Cos 0.8, and sun (0, 1) becomes (0, 0.6, −0.8).
    /// </summary>
    public RingLight(double squash, double sunX, double sunY, bool hasStar)
    {
        Squash = squash;
        // Max keeps the root real if squash exceeds 1 in magnitude.
        Cos = Math.Sqrt(Math.Max(0d, 1 - squash * squash));
        HasStar = hasStar;
        // Without a star, Lx, Ly and Lz stay zero.
        if (hasStar)
        {
            Lx = sunX;
            Ly = sunY * squash;
            Lz = -Cos * sunY;
        }
    }

    public double Squash { get; }
    public double Cos { get; }
    public bool HasStar { get; }
    public double Lx { get; }
    public double Ly { get; }
    public double Lz { get; }
}

/// <summary>
/// Ring lighting: the ring's brightness by star elevation, the elevation gate on the ring's
/// shadow, the planet's shadow on the ring and the ring's shadow on the planet.
/// </summary>
public static class RingShading
{
    /// <summary>Lowest squash <see cref="ClampSquash"/> returns.</summary>
    public const double MinSquash = 0.05;

    /// <summary>Highest squash <see cref="ClampSquash"/> returns.</summary>
    public const double MaxSquash = 1.0;

    /// <summary>Star elevation below which the ring casts no shadow.</summary>
    public const double ShadowMinElevation = 0.03;

    /// <summary>Star elevation at which the ring's shadow reaches full strength.</summary>
    public const double ShadowFullElevation = 0.12;

    /// <summary>Front sprite z-index.</summary>
    public const int FrontZIndex = 4;

    /// <summary>Cloud sprite z-index.</summary>
    public const int CloudZIndex = 3;

    /// <summary>Lowest vessel z-index.</summary>
    public const int VesselMinZIndex = 9;

    /// <summary>Minimum facing for a ring-shadow point on the planet to count as visible.</summary>
    private const double VisibleLimbEpsilon = 0.02;

    /// <summary>Inner edge of the planet-shadow penumbra on the ring, in planet radii.</summary>
    private const double ShadowEdgeInner = 0.93;

    /// <summary>Outer edge of the planet-shadow penumbra on the ring, in planet radii.</summary>
    private const double ShadowEdgeOuter = 1.07;

    private const double ElevationBrightnessSpan = 0.7;
    private const double DimBrightness = 0.82;
    private const double LitBrightness = 1.05;
    private const double UnlitFaceBrightness = 0.78;
    private const double UnlitFaceSpan = 0.15;

    /// <summary>Clamp a tilt squash into [<see cref="MinSquash"/>, 1]; non-finite gives 0.35.</summary>
    public static double ClampSquash(double tiltSquash) => !double.IsFinite(tiltSquash) ? 0.35 : Math.Clamp(tiltSquash, MinSquash, 1d);

    /// <summary>A light with no star.</summary>
    public static RingLight Unlit(double tiltSquash) => new(ClampSquash(tiltSquash), 0, 0, false);

    /// <summary>The ring light for a screen-space star direction; unlit when the direction is unusable.</summary>
    public static RingLight Light(double tiltSquash, double sunX, double sunY)
    {
        var length = Math.Sqrt(sunX * sunX + sunY * sunY);
        // A zero, NaN or infinite length cannot be normalised. Normalising keeps the RingLight
        // vector unit length, which the ray test in TryRingShadowOnPlanet relies on.
        if (!double.IsFinite(length) || length < 1e-12) return Unlit(tiltSquash);
        return new RingLight(ClampSquash(tiltSquash), sunX / length, sunY / length, true);
    }

    /// <summary>Whether a ring azimuth lies on the near (front) half.</summary>
    public static bool IsNearAngle(double azimuth) => Math.Sin(azimuth) > 0;

    /// <summary>Ring brightness: brighter as the star climbs, dimmer when the star lights the far face.</summary>
    public static double Brightness(in RingLight light)
    {
        if (!light.HasStar) return 1;
        // Lz of −0.7 gives lit 1.05 and unlitFace 1, so the brightness is 1.05 × 0.78 ≈ 0.82. Lz
        // of +0.7 gives 1.05.
        var elevation = Math.Min(1, Math.Abs(light.Lz) / ElevationBrightnessSpan);
        var lit = DimBrightness + (LitBrightness - DimBrightness) * Smooth(elevation);
        var unlitFace = Smooth(Math.Clamp(-light.Lz / UnlitFaceSpan, 0, 1));
        return lit * (1 + (UnlitFaceBrightness - 1) * unlitFace);
    }

    /// <summary>Elevation gate on the ring's shadow: 0 below <see cref="ShadowMinElevation"/>, 1 from <see cref="ShadowFullElevation"/>.</summary>
    public static double ShadowStrength(in RingLight light)
    {
        if (!light.HasStar) return 0;
        // An |Lz| of 0.075, midway between the limits, gives 0.5.
        return Smooth(Math.Clamp((Math.Abs(light.Lz) - ShadowMinElevation) / (ShadowFullElevation - ShadowMinElevation), 0, 1));
    }

    /// <summary>The planet's shadow on the ring at ring-plane point (x, y), in planet radii: 0 lit, 1 full shadow.</summary>
    public static double PlanetShadowOnRing(in RingLight light, double x, double y)
    {
        if (!light.HasStar) return 0;
        var planar = light.Lx * light.Lx + light.Ly * light.Ly;
        // A star straight above or below the ring plane throws the planet's shadow onto no part of
        // the ring.
        if (planar < 1e-12) return 0;
        var length = Math.Sqrt(planar);
        var along = (x * light.Lx + y * light.Ly) / length;
        // Points on the star's side of the planet are never shadowed.
        if (along >= 0) return 0;
        // "along" and "across" are the point's coordinates along and across the in-plane star
        // direction. Points within 0.93 radii of the axis are fully dark, and points beyond 1.07
        // radii are fully lit.
        var across = (-x * light.Ly + y * light.Lx) / length;
        var lifted = along * light.Lz;
        var distance = Math.Sqrt(lifted * lifted + across * across);
        return 1 - Smooth(Math.Clamp((distance - ShadowEdgeInner) / (ShadowEdgeOuter - ShadowEdgeInner), 0, 1));
    }

    /// <summary>Where the ring point at (radius, azimuth) casts its shadow on the planet, in screen units.</summary>
    public static bool TryRingShadowOnPlanet(in RingLight light, double radius, double azimuth, out double screenX, out double screenY)
        => TryRingShadowOnPlanet(in light, radius, azimuth, out screenX, out screenY, out _);

    /// <summary>As above, also giving how squarely the shadow point faces the viewer.</summary>
    public static bool TryRingShadowOnPlanet(in RingLight light, double radius, double azimuth, out double screenX, out double screenY, out double facing)
    {
        screenX = screenY = facing = 0;
        if (!light.HasStar) return false;
        var px = radius * Math.Cos(azimuth);
        var py = radius * Math.Sin(azimuth);
        // Follow the star ray back from the ring point to where it meets the unit planet.
        var half = -(px * light.Lx + py * light.Ly);
        // This solves |p − dL|² = 1 with unit L and p in the plane, which reduces to d² + 2·half·d
        // + (r² − 1) = 0. The nearer root is used. When half ≥ 0, the ray moves away from the
        // planet.
        var discriminant = half * half - (radius * radius - 1);
        if (discriminant < 0 || half >= 0) return false;
        var distance = -half - Math.Sqrt(discriminant);
        // For a point inside the planet (r < 1) the root is negative, so it is rejected here.
        if (distance <= 0) return false;
        var sx = px - distance * light.Lx;
        var sy = py - distance * light.Ly;
        var sz = -distance * light.Lz;
        // This projects onto the view direction (0, Cos, Squash). Points too close to the limb or
        // behind it are dropped.
        var toward = light.Cos * sy + light.Squash * sz;
        if (toward <= VisibleLimbEpsilon) return false;
        facing = Math.Min(1, toward);
        screenX = sx;
        screenY = sy * light.Squash - sz * light.Cos;
        return true;
    }

    /// <summary>Unit direction from <paramref name="body"/> to its nearest stellar ancestor at time <paramref name="t"/>.</summary>
    public static bool TryStarDirection(CelestialBody body, double t, out double x, out double y)
    {
        x = y = 0;
        // A star has no star direction of its own.
        if (StarLook.IsStellarKind(body.Kind)) return false;
        var star = body.Parent;
        while (star != null && !StarLook.IsStellarKind(star.Kind)) star = star.Parent;
        if (star == null) return false;
        // Only X and Y are used, because the direction is a planar screen-style vector.
        var delta = star.PositionAtTime(t, null) - body.PositionAtTime(t, null);
        var length = delta.Length;
        // A length below 1e-9 means the positions coincide, and no direction can be formed from
        // them.
        if (!double.IsFinite(length) || length < 1e-9) return false;
        x = delta.X / length;
        y = delta.Y / length;
        return true;
    }

    /// <summary>
    /// This is 3v² − 2v³ and expects v in [0, 1], which is why callers clamp first. For example,
    /// 0.5 maps to 0.5.
    /// </summary>
    private static double Smooth(double v) => v * v * (3 - 2 * v);
}
