using System;
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;
namespace GarleZa.Engine;
/// <summary>
/// Derives one big-boom visual from resolved physical terms. Chain START and
/// END events, played by every client, produce the same profile and therefore
/// the same generated cloud onset.
/// </summary>
public static class ExplosionVisualProfile
{
    /// <summary>Renderer cap, not a yield-cube limit.</summary>
    public const double MaximumDiameterMetres = 160.0;
    /// <summary>
    /// Multiplies lifetime and burst time in air; vacuum uses 1, so an airborne cloud of the same
    /// diameter lasts three times as long.
    /// </summary>
    public const float AtmosphericLifetimeScale = 3f;

    /// <param name="inVacuum">
    /// The vessel is above the declared atmosphere when it blows. An explosion
    /// Produces its own oxidiser, so its combustion lasts to expand to the cap
    /// Instead of to the rocket's span; with no air to burn in there is nothing
    /// To end that expansion early, so the cap is reached and the cloud sits at it.
    /// </param>
    public static Profile For(double spanMetres, double impactSpeed, double fuelMassKg, bool inVacuum = false)
    {
        // Only NaN or infinity take the fallback. A negative input clamps to zero, so a negative
        // span contributes nothing rather than .5.
        double span = FinitePositive(spanMetres, .5);
        double speed = FinitePositive(impactSpeed, 0);
        double fuel = FinitePositive(fuelMassKg, 0);
        // Saturating impact term in 0..1: 0 at rest, 0.5 at 120 m/s, 0.8 at 480 m/s.
        double impact = speed / (speed + 120);
        // Example: span 10, speed 120 and fuel 1000 kg give 10 × 1.775 + 1.8 × 10 = 35.75.
        double scale = span * (1.45 + impact * .65) + 1.8 * Math.Cbrt(fuel);
        // Soft cap: 160 × 35.75 / 195.75 ≈ 29.2 m. The curve approaches 160 without reaching it,
        // and tiny inputs floor at 1.2.
        double diameter = Math.Max(1.2,
            MaximumDiameterMetres * (scale / (MaximumDiameterMetres + scale)));
        // 0 with no fuel, 0.5 at 512 kg (cube root 8).
        double fuelUnit = Math.Cbrt(fuel) / (Math.Cbrt(fuel) + 8);
        // inVacuum changes only these time scales; the diameter is the same either way.
        var stretch = inVacuum ? 1f : AtmosphericLifetimeScale;
        // Before the stretch, lifetime runs from 0.75 s toward 2.4 s. Heat stays within 0.75..1.2
        // and shock within 0.22..0.85. Combustion is all-or-nothing on fuel.
        return new(
            diameter,
            (.75 + 1.65 * diameter / (diameter + 24)) * stretch,
            stretch,
            (float)(.75 + impact * .15 + fuelUnit * .30),
            (float)(.22 + impact * .38 + fuelUnit * .25),
            fuel > 0 ? 1f : 0f);
    }

    /// <summary>
    /// The span whose <see cref="For"/> diameter is <paramref name="diameterMetres"/>
    /// At this impact and fuel. Letting the planned blast be set in the unit that is
    /// Meant track the cloud it produces, where the span was the only reachable handle.
    /// </summary>
    public static double SpanForDiameter(double diameterMetres, double impactSpeed,
        double fuelMassKg)
    {
        // Capping at 95% of the maximum keeps the denominator at 8 or more. The forward curve
        // reaches 160 only at infinite scale.
        double cloud = Math.Clamp(FinitePositive(diameterMetres, 1.2), 1.2,
            .95 * MaximumDiameterMetres);
        double speed = FinitePositive(impactSpeed, 0);
        double impact = speed / (speed + 120);
        // Inverts the soft cap: a 29.2 m cloud maps back to about 35.7.
        double scale = MaximumDiameterMetres * cloud
            / (MaximumDiameterMetres - cloud);
        // When fuel alone already exceeds the target, the span floors at .1, and For then yields a
        // larger cloud than asked.
        return Math.Max(.1,
            (scale - 1.8 * Math.Cbrt(FinitePositive(fuelMassKg, 0)))
            / (1.45 + impact * .65));
    }

    /// <summary>
    /// Momentum component rolling around the ground circle from above (+) or below
    /// (-), unit-capped; zero where <paramref name="surfaceNormal"/> is unknown.
    /// The clamps keep the returned <see cref="float"/> finite: a state component
    /// holding <see cref="double.MaxValue"/> survives <see cref="Vec2D.IsFinite"/>
    /// (which only rejects NaN/Inf), so the squared terms below would otherwise
    /// overflow to a float <see cref="float.PositiveInfinity"/>, which departs
    /// serialization (strict JSON has no Infinity literal). A diverged but
    /// Otherwise-finite vessel is exactly when the composite snapshot runs, so
    /// This runs on live long simulations rather than only guarded tests.
    /// </summary>
    public static float GroundInertia(Vec2D velocity, Vec2D? surfaceNormal)
    {
        if (surfaceNormal is not { } normalValue
            || !double.IsFinite(normalValue.X) || !double.IsFinite(normalValue.Y)
            || normalValue.LengthSquared < 1e-12
            || !double.IsFinite(normalValue.LengthSquared)
            || !double.IsFinite(velocity.X) || !double.IsFinite(velocity.Y)) return 0f;
        var normal = normalValue.Normalized();
        velocity = new(
            Math.Clamp(velocity.X, -1e9, 1e9),
            Math.Clamp(velocity.Y, -1e9, 1e9));
        // The tangent is the unit normal turned a quarter turn; its sign sets the sign of the
        // result.
        double tangential = velocity.Dot(new Vec2D(-normal.Y, normal.X));
        // The .001 floor keeps a resting vessel from dividing by zero. Share is the absolute
        // cosine between velocity and the tangent.
        double share = Math.Abs(tangential) / Math.Max(velocity.Length, .001);
        // Saturates: 45 m/s of purely tangential motion gives 0.5, and the result stays strictly
        // within -1..1.
        return (float)(tangential / (Math.Abs(tangential) + 45) * share);
    }

    static double FinitePositive(double value, double fallback) => !double.IsFinite(value) ? fallback
        : Math.Clamp(value, 0, 1e12);

    /// <summary>
    /// Ram force per unit volume of the medium, so a flow meeting a denser medium sets
    /// The debris to the surface at any scale. Air is about 1.2; the stretch therefore
    /// Saturates in the sea and tends to vanish above the atmosphere. Density in
    /// Kilograms per cubic metre: <see cref="Body"/>'s unit.
    /// </summary>
    public static Vec2D AirStretch(Vec2D velocity, Vec2D up, double density)
    {
        if (!double.IsFinite(density) || density <= 0
            || !double.IsFinite(velocity.X) || !double.IsFinite(velocity.Y)) return Vec2D.Zero;
        velocity = new(
            Math.Clamp(velocity.X, -1e9, 1e9),
            Math.Clamp(velocity.Y, -1e9, 1e9));
        double speed = velocity.Length;
        if (speed < 1e-9) return Vec2D.Zero;
        // Infinite radial up yields a zero direction and a silently dead stretch.
        up = double.IsFinite(up.LengthSquared) && up.LengthSquared > 1e-9
            ? up.Normalized() : new(0, -1);
        // Half strength at 80 m/s. Density 1.2 gives 1.2 / 1.225 ≈ 0.98, so air is nearly
        // saturated, while 0.025 kg/m³ halves it.
        double ramShare = speed / (speed + 80) * (density / (density + .025));
        var direction = velocity / speed;
        // X is the flow across up and Y is minus the flow along up. The basis is orthonormal, so
        // the length equals ramShare.
        return new Vec2D(direction.Dot(new Vec2D(-up.Y, up.X)), -direction.Dot(up)) * ramShare;
    }

    /// <summary>
    /// The air puff's extent along and across the flow. Planes whose quad shares this
    /// Are the same planes the shader displaces, so the stretched image and its
    /// Placement cannot disagree.
    /// </summary>
    public static Vec2D AirExtent(Vec2D stretch)
    {
        double along = stretch.Length;
        if (along < 1e-9) return new(1.7, 1.7);
        var unit = stretch / along;
        // Example: stretch (0.5, 0) gives gain 1.8 and extent (3.06, 1.7); only the flow axis
        // grows.
        double gain = 1 + 1.6 * along;
        return new(
            1.7 * Math.Sqrt(unit.X * unit.X * gain * gain + unit.Y * unit.Y),
            1.7 * Math.Sqrt(unit.Y * unit.Y * gain * gain + unit.X * unit.X));
    }

    /// <param name="Combustion">
    /// Share of the motor's propellant released now, 0..1. The burst's energy
    /// Enters as heat, so this delays its release rather than diluting it: a
    /// Half-charge burst is hotter than several full ones. Flame evidence still
    /// Scales on <see cref="Heat"/>, which carries no metre unit.
    /// </param>
    public readonly record struct Profile(double DiameterMetres, double LifetimeSeconds,
        float BurstTimeScale, float Heat, float ShockStrength, float Combustion);
}
