using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

/// <summary>A body's silhouette: an ellipse with the equatorial semi-axis <see cref="EquatorialRadius"/>
/// and a polar semi-axis <c>Aspect · EquatorialRadius</c>, oriented along the rotation of the body's
/// picture.</summary>
public readonly record struct BodyGlowEllipse(double EquatorialRadius, double Aspect)
{
    /// <summary>The most flattened aspect a silhouette may take.</summary>
    public const double MinAspect = 0.3;

    /// <summary>Fitted aspects at or above this are reported as the round disc.</summary>
    public const double OvalThreshold = 0.95;

    /// <summary>The number of bearings sampled when fitting a silhouette to terrain.</summary>
    public const int FitSamples = 256;

    /// <summary>Whether this silhouette is flattened rather than round.</summary>
    public bool IsOval => Aspect < 1.0;

    /// <summary>The polar semi-axis (<c>a · R</c>).</summary>
    public double PolarRadius => EquatorialRadius * Aspect;

    /// <summary>The bare disc ellipse of a body whose silhouette is its radius.</summary>
    public static BodyGlowEllipse Round(double radius) => new(radius, 1.0);

    /// <summary>The distance from the centre to the silhouette toward the offset (<paramref name="x"/>,
    /// <paramref name="y"/>), with the ellipse rotated by the given cosine and sine.</summary>
    public double RadiusToward(double x, double y, double cos, double sin)
    {
        // A zero or NaN offset has no direction, so the polar radius is returned.
        double length = Math.Sqrt(x * x + y * y);
        if (!(length > 0))
            return PolarRadius;
        // The offset is rotated into the ellipse frame and scaled by the semi-axes; the length
        // divided by the scaled length is the boundary distance. With R = 10, aspect 0.5 and
        // offset (0, 3): 3 / 0.6 = 5, the polar radius.
        double rectified = (x * cos + y * sin) / EquatorialRadius;
        double transverse = (-x * sin + y * cos) / PolarRadius;
        double toBoundary = Math.Sqrt(rectified * rectified + transverse * transverse);
        return toBoundary > 0 ? length / toBoundary : PolarRadius;
    }

    /// <summary>The silhouette of <paramref name="body"/>.</summary>
    public static BodyGlowEllipse For(CelestialBody body)
    {
        ArgumentNullException.ThrowIfNull(body);
        return body.GlowEllipse;
    }

    internal static BodyGlowEllipse Compute(CelestialBody body)
    {
        double radius = body.Radius;
        var picture = body.Appearance.Picture;
        double authored = picture?.MapGlowAspect ?? 1.0;
        // An authored aspect below 1 wins and is clamped to [MinAspect, 1]. Values of 1 or more,
        // or non-finite ones, fall through to the terrain fit.
        if (double.IsFinite(authored) && authored < 1.0)
            return new BodyGlowEllipse(radius, Math.Clamp(
                authored,
                MinAspect,
                1.0));

        // With R = 1000, the fit is skipped when heights stay under 25. Radii then lie within
        // 975–1025, a ratio near 0.951, which would already be reported as round.
        if (!(radius > 0)
            || !double.IsFinite(radius)
            || body.AuthoredTerrain.MaxAbsHeightUpperBound < radius * (1.05 - 1.0) * 0.5)
            return Round(radius);

        var ground = body.AuthoredTerrain;
        // Heights are sampled at latitude 0, with bearings measured from the picture rotation so
        // the fitted axes follow it.
        var (equatorial, polar) = Fit(theta => radius + ground.HeightAt(theta, 0), picture?.RotationRad ?? 0, FitSamples);
        return FromFit(radius, equatorial, polar);
    }

    /// <summary>Turns fit semi-axes into a silhouette: an aspect at or above <see cref="OvalThreshold"/>
    /// is the disc of <paramref name="radius"/>, a non-finite or non-positive fit falls back to that
    /// disc, and a flattening below <see cref="MinAspect"/> is clamped to it.</summary>
    public static BodyGlowEllipse FromFit(double radius, double equatorial, double polar)
    {
        if (!(equatorial > 0) || !(polar > 0)
            || !double.IsFinite(equatorial) || !double.IsFinite(polar))
            return Round(radius);
        double aspect = polar / equatorial;
        // An oval keeps the fitted equatorial radius, not the body radius.
        return aspect >= OvalThreshold ? Round(radius) : new BodyGlowEllipse(equatorial, Math.Max(aspect, MinAspect));
    }

    /// <summary>The least-squares fit of <c>1/r² = A·cos²u + B·sin²u</c> to <paramref name="radiusAt"/>
    /// over <paramref name="samples"/> bearings, measured from <paramref name="axisAngle"/>.
    /// Returns <c>(equatorial, polar)</c>, either as NaN when the fit is singular.</summary>
    public static (double Equatorial, double Polar) Fit(Func<double, double> radiusAt, double axisAngle, int samples)
    {
        ArgumentNullException.ThrowIfNull(radiusAt);
        if (samples < 4)
            throw new ArgumentOutOfRangeException(nameof(samples));
        double qq = 0, qs = 0, ss = 0, qy = 0, sy = 0;
        for (int k = 0; k < samples; k++)
        {
            double bearing = 2 * Math.PI * k / samples;
            double radius = radiusAt(axisAngle + bearing);
            // Skipped samples only weaken the system. If all are skipped, det is 0 and NaN is
            // returned.
            if (radius <= 0 || !double.IsFinite(radius))
                continue;
            // q = cos²u and s = sin²u. The sums form the normal equations of the linear fit in A
            // and B.
            double q = Math.Cos(bearing) * Math.Cos(bearing);
            double s = 1 - q;
            double funnel = 1.0 / (radius * radius);
            qq += q * q; qs += q * s; ss += s * s;
            qy += q * funnel; sy += s * funnel;
        }
        double det = qq * ss - qs * qs;
        if (!(Math.Abs(det) > 1e-12))
            return (double.NaN, double.NaN);
        double a = (qy * ss - qs * sy) / det;
        double b = (qq * sy - qs * qy) / det;
        // A = 1/a², so a circle of radius 2 gives A = B = 0.25 and returns (2, 2). A non-positive
        // coefficient yields NaN, which FromFit maps to the disc.
        return (a > 0 ? 1.0 / Math.Sqrt(a) : double.NaN, b > 0 ? 1.0 / Math.Sqrt(b) : double.NaN);
    }

    internal sealed class Cached
    {
        public readonly BodyGlowEllipse Value;

        public readonly double Cos, Sin;

        public Cached(CelestialBody body)
        {
            Value = Compute(body);
            double rotation = body.Appearance.Picture?.RotationRad ?? 0;
            // A non-finite rotation is treated as unrotated.
            if (!double.IsFinite(rotation))
                rotation = 0;
            Cos = Math.Cos(rotation);
            Sin = Math.Sin(rotation);
        }
    }
}
