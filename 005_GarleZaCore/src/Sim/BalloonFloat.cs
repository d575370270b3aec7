using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Whether a craft's balloons give it net lift at its launch altitude, and the altitude where that lift exactly balances its
/// mass (the vessel is assumed to stand still).
/// </summary>
public static class BalloonFloat
{
    /// <summary>Bisection budget: 60 halvings collapse any sane altitude bracket to sub-millimetre width.</summary>
    private const int BisectionSteps = 60;

    /// <summary>Bracket width at which the bisection stops.</summary>
    private const double AltitudeResolutionMetres = 0.5;

    /// <summary>Predicts how the build's balloons carry it on this body's atmosphere.</summary>
    public static BalloonFloatPrediction Predict(GridBlueprint blueprint, CelestialBody body, double launchAltitudeMetres = 0.0)
    {
        // A body without an atmosphere passes null here, which the overload below reports as
        // NoAtmosphere.
        return Predict(blueprint, body.Atmosphere, launchAltitudeMetres);
    }

    /// <summary>Predicts how the build's balloons carry it on the given atmosphere: floats (with the altitude where the ascent stalls), won't lift off, has no balloon, or has no atmosphere to float in.</summary>
    public static BalloonFloatPrediction Predict(GridBlueprint blueprint, Atmosphere atmosphere, double launchAltitudeMetres = 0.0)
    {
        var parts = FluidDisplacementParts.Of(blueprint);
        var mass = GridBlueprintPhysics.Of(blueprint).TotalMass;
        if (!parts.HasBalloons) return new BalloonFloatPrediction(BalloonFloatKind.NoBalloon, double.NaN, 0.0, mass);
        // The negated comparisons reject NaN as well as zero or negative values, so an unset
        // multiplier or density also counts as no atmosphere.
        if (atmosphere == null || !(atmosphere.BuoyancyMultiplier > 0.0) || !(atmosphere.SurfaceDensity > 0.0)) return new BalloonFloatPrediction(BalloonFloatKind.NoAtmosphere, double.NaN, 0.0, mass);
        // A launch altitude below zero is clamped to the surface.
        var lowerBound = Math.Max(0.0, launchAltitudeMetres);
        var liftAtLower = LiftKg(parts, atmosphere, lowerBound);
        // Lift that only equals the mass, or is NaN, counts as won't lift.
        if (!(liftAtLower > mass)) return new BalloonFloatPrediction(BalloonFloatKind.WontLift, double.NaN, liftAtLower, mass);
        var upperBound = atmosphere.TopAltitude;
        // Invariant: lift exceeds mass at lowerBound, while upperBound only ever moves to
        // altitudes without net lift. For example, a 60,000 m bracket narrows below 0.5 m after 17
        // halvings (60,000 / 2^17 ≈ 0.46 m), well inside the 60-step budget.
        for (var step = 0; step < BisectionSteps && upperBound - lowerBound > AltitudeResolutionMetres; step++)
        {
            var middle = 0.5 * (lowerBound + upperBound);
            if (LiftKg(parts, atmosphere, middle) > mass) lowerBound = middle;
            else upperBound = middle;
        }
        // Reports the midpoint of the final bracket. The lift reported is the lift at launch
        // altitude, not at the float altitude.
        return new BalloonFloatPrediction(BalloonFloatKind.Floats, 0.5 * (lowerBound + upperBound), liftAtLower, mass);
    }

    /// <summary>The altitude a craft gets airborne from: a gas giant has no ground, so it is zero; a solid body's is the pad's own surface height, or the default spawn site's surface when the pad is on another body.</summary>
    public static double LaunchAltitude(CelestialBody body, StructureDef pad)
    {
        if (body.Gas != null) return 0.0;
        var onThisBody = pad != null && pad.BodyId == body.Id;
        var angle = onThisBody ? pad.Angle : SurfaceSpawnSite.DefaultAngle(body);
        // On its own body the pad's height adds the terrain offset and the top of its collision
        // shape to the surface radius.
        var surfaceRadius = onThisBody
            ? body.SurfaceRadiusAt(angle) + pad.TerrainOffsetMetres + StructureCollisionGeometry.Of(pad).Top
            : body.SurfaceRadiusAt(angle);
        // An oval atmosphere is measured from the actual point, rebuilt from the angle and radius,
        // instead of from the mean radius.
        if (body.AtmosphereFollowsOval)
            return body.AtmosphereAltitudeAt(new Vec2D(Math.Cos(angle) * surfaceRadius, Math.Sin(angle) * surfaceRadius));
        return Math.Max(0.0, surfaceRadius - body.Radius);
    }

    /// <summary>Buoyant lift in kilograms at the given altitude: the air mass each part displaces (gas envelopes by their gas moles), scaled by the atmosphere's buoyancy multiplier.</summary>
    internal static double LiftKg(FluidDisplacementParts parts, Atmosphere atmosphere, double altitude)
    {
        var density = atmosphere.DensityAtAltitude(altitude);
        // Zero, negative or NaN density gives no lift, so the bisection treats such altitudes as
        // too high.
        if (!(density > 0.0)) return 0.0;
        var molarMass = atmosphere.MeanMolarMassKgPerMol;
        var displaced = 0.0;
        for (var i = 0; i < parts.Count; i++)
        {
            var envelope = parts.EnvelopeVolume(i);
            // Parts with a gas envelope lift by the air their gas displaces. Any other part
            // displaces its own volume of air.
            displaced += envelope > 0.0
                ? BalloonGas.DisplacedAirMass(envelope, parts.GasMoles(i), density, molarMass)
                : parts.Volume(i) * density;
        }
        return displaced * atmosphere.BuoyancyMultiplier;
    }
}
