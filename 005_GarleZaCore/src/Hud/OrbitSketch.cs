using System;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Hud;

/// <summary>
/// The orbit-map trace as math: the ellipse, or an open conic cut at the draw radius, ended where
/// the orbit meets the body. Pure geometry; the part inside the SOI is marked as solid.
/// </summary>
public static class OrbitSketch
{
    /// <summary>
    /// Multiple of the current radius that frames an open orbit in <see cref="FrameRadius"/>.
    /// </summary>
    public const double OpenDrawFactor = 1.6;

    /// <summary>Eccentric anomaly from the true anomaly (atan2 form, <c>e &lt; 1</c>).</summary>
    public static double EccentricFromTrue(double theta, double e)
    {
        // The half-angle atan2 keeps θ's quadrant with no sign fix-up. The result lies in (−2π,
        // 2π].
        return 2.0 * Math.Atan2(Math.Sqrt(1.0 - e) * Math.Sin(theta * 0.5),
                                Math.Sqrt(1.0 + e) * Math.Cos(theta * 0.5));
    }

    /// <summary>True anomaly from eccentric anomaly (atan2 form, <c>e &lt; 1</c>); <c>θ = E</c> at
    /// <c>e = 0</c>.</summary>
    public static double TrueFromEccentric(double eccentric, double e)
    {
        return 2.0 * Math.Atan2(Math.Sqrt(1.0 + e) * Math.Sin(eccentric * 0.5),
                                Math.Sqrt(1.0 - e) * Math.Cos(eccentric * 0.5));
    }

    /// <summary>Signed hyperbolic anomaly from the true anomaly (<c>e > 1</c>). Inverse of
    /// <see cref="TrueFromHyperbolic"/>; the argument is clamped just inside <c>±1</c> so the
    /// result stays finite at the asymptote.</summary>
    public static double HyperbolicFromTrue(double theta, double e)
    {
        double x = Math.Sqrt((e - 1.0) / (e + 1.0)) * Math.Tan(theta * 0.5);
        // At the asymptote x reaches ±1 and atanh diverges. With this clamp the anomaly stays
        // within about ±21.4.
        x = Math.Clamp(x, -(1.0 - 1e-9), 1.0 - 1e-9);
        return 2.0 * Atanh(x);
    }

    /// <summary>True anomaly from the signed hyperbolic anomaly (<c>e > 1</c>).</summary>
    public static double TrueFromHyperbolic(double hyperbolic, double e)
    {
        // Atan keeps the result inside (−π, π), that is, between the asymptotes.
        return 2.0 * Math.Atan(Math.Sqrt((e + 1.0) / (e - 1.0)) * Math.Tanh(hyperbolic * 0.5));
    }

    /// <summary>
    /// Samples the trace from <paramref name="fromTheta"/> in the direction of motion, evenly in
    /// eccentric (or hyperbolic) anomaly: a full period for a bound orbit, out to
    /// <paramref name="drawRadius"/> for an open one. The walk ends where the orbit enters
    /// <paramref name="groundRadius"/> (with one interpolated point at the crossing) or the buffer
    /// fills; crossing <paramref name="soiRadius"/> outward adds an interpolated point there, and
    /// <paramref name="solid"/> receives the number of points up to it.
    /// Returns 0 for a buffer under two points, a non-positive semi-latus rectum, a parabolic
    /// orbit, a start already below the ground, or an open orbit already past its draw radius.
    /// </summary>
    public static int Sample(
        KeplerianElements el,
        double fromTheta,
        double groundRadius,
        double soiRadius,
        double drawRadius,
        Span<Vec2D> buffer,
        out int solid)
    {
        solid = 0;
        int capacity = buffer.Length;
        // The negated test also rejects a NaN semi-latus rectum.
        if (capacity < 2 || !(el.SemiLatusRectum > 0.0))
            return 0;

        double ecc = el.Eccentricity;
        double prograde = el.Prograde ? 1.0 : -1.0;
        double startEccentric;
        double span;
        bool elliptic = ecc < 1.0;
        if (elliptic)
        {
            // A bounded orbit is traced over one full eccentric period from the pass.
            startEccentric = EccentricFromTrue(fromTheta, ecc);
            span = 2.0 * Math.PI;
        }
        else if (ecc > 1.0)
        {
            startEccentric = HyperbolicFromTrue(fromTheta, ecc);

            // An open orbit is traced out to the anomaly where its radius reaches the draw radius,
            // or just past periapsis if that is farther.
            double semiMajor = Math.Abs(el.SemiMajorAxis);
            // This uses r = a(e cosh H − 1), so cosh H = (r/a + 1)/e. The factor 1.01 makes the
            // span reach a little past periapsis even when the draw radius is below it.
            double halfSpan = Acosh((Math.Max(drawRadius, el.PeriapsisRadius * 1.01) / semiMajor + 1.0) / ecc);
            // Prograde motion runs up to +halfSpan and retrograde down to −halfSpan. For example,
            // a start of −1 with a halfSpan of 2 gives a span of 3.
            span = prograde > 0.0 ? halfSpan - startEccentric : startEccentric - (-halfSpan);
            if (!(span > 0.0))
                return 0; // already beyond the draw radius.
        }
        else
        {
            // An eccentricity of exactly 1 or NaN has no anomaly form here.
            return 0;
        }

        int count = 0;
        bool soiReached = false;
        Vec2D prev = Vec2D.Zero;
        double prevRadius = 0.0;
        for (int i = 0; i < capacity; i++)
        {
            // Dividing by capacity − 1 puts the last sample exactly at the end of the span. The
            // capacity is at least 2, so this never divides by zero.
            double anomaly = startEccentric + prograde * span * i / (capacity - 1);
            double theta = elliptic ? TrueFromEccentric(anomaly, ecc) : TrueFromHyperbolic(anomaly, ecc);
            Vec2D p = OrbitSolver.PositionAtTrueAnomaly(el, theta);
            double radius = p.Length;
            if (!double.IsFinite(radius))
                break;
            if (i > 0 && radius < groundRadius && prevRadius >= groundRadius)
            {
                // The trace ends on the ground ring.
                buffer[count++] = Lerp(prev, p, (prevRadius - groundRadius) / (prevRadius - radius));
                if (!soiReached)
                    solid = count;
                return count;
            }
            // A start below the ground draws nothing.
            if (i == 0 && radius < groundRadius)
                return 0;
            // Solid ends on the SOI wall, interpolated like the ground crossing above.
            if (!soiReached && i > 0 && radius > soiRadius && prevRadius <= soiRadius)
            {
                buffer[count++] = Lerp(prev, p, (soiRadius - prevRadius) / (radius - prevRadius));
                solid = count;
                soiReached = true;
            }
            // The SOI point may have taken the last slot, so this stops before writing past the
            // buffer.
            if (count >= capacity)
                break;
            buffer[count++] = p;
            prev = p;
            prevRadius = radius;
        }

        if (!soiReached)
            solid = count; // never left the SOI: the whole trace is solid.
        return count;
    }

    /// <summary>
    /// The radius an orbit sketch is framed to: the apoapsis of a bound orbit, or for an open one
    /// the larger of <see cref="OpenDrawFactor"/> times the current radius and four times the
    /// periapsis; never below the current radius, and clamped to a positive finite SOI above it.
    /// </summary>
    public static double FrameRadius(KeplerianElements el, double currentRadius, double soiRadius)
    {
        double extent;
        if (el.IsElliptic)
        {
            extent = el.ApoapsisRadius;
        }
        else
        {
            extent = Math.Max(currentRadius * OpenDrawFactor, el.PeriapsisRadius * 4.0);
        }

        // This is applied again after the SOI clamp, so a vessel beyond the SOI radius still
        // frames its own position.
        extent = Math.Max(extent, currentRadius);
        if (!double.IsNaN(soiRadius) && soiRadius > 0.0 && double.IsFinite(soiRadius))
            extent = Math.Min(extent, soiRadius);
        return Math.Max(extent, currentRadius);
    }

    private static Vec2D Lerp(Vec2D a, Vec2D b, double t)
    {
        // The clamp keeps the point between the two samples despite rounding in the fraction.
        t = Math.Clamp(t, 0.0, 1.0);
        return a + (b - a) * t;
    }

    private static double Acosh(double x)
    {
        // An argument rounded just under 1 yields 0 instead of NaN.
        x = Math.Max(1.0, x);
        return Math.Log(x + Math.Sqrt(x * x - 1.0));
    }

    private static double Atanh(double x) => 0.5 * Math.Log((1.0 + x) / (1.0 - x));
}
