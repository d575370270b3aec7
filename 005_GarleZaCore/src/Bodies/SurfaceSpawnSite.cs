/*
 * Picks the rim angle where a craft spawns on a body. DefaultAngle uses an authored angle if there
 * is one. Otherwise, for a solid body drawn from generated art without a drawable picture, it
 * looks for a site in the painted tropics: first a shore strip beside water, then the flattest dry
 * spot near the art's rim equator or on the opposite side. Failing that, it takes the flattest dry
 * angle searched outward from PreferredAngle. Every search uses the same tests: coverage above
 * 0.02 counts as wet, slope is measured over a 20 m footprint, and an open plain stays within 0.15
 * m over ±150 m.
 */
using System;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

public static class SurfaceSpawnSite
{
    /// <summary>
    /// The default centre of the outward search in FlattestDryAngle.
    /// </summary>
    public const double PreferredAngle = -0.5 * Math.PI;

    /// <summary>
    /// An angle is in the tropics when the absolute value of RimLatitudeSine is at most this value.
    /// </summary>
    public const double PaintedTropicsLatitudeSine = 0.34;

    private const double ShoreFreeboardMetres = 1.0;
    private const double ShoreStepMetres = 40.0;
    private const double MaxShoreInlandMetres = 3000.0;
    private const int MaxShoreCandidates = 32;
    private const int ShoreBisections = 24;
    private const double FlatEnoughSlopeTan = 0.05;
    private const double FootprintHalfArcMetres = 10.0;
    /// <summary>
    /// Each scan step is 2π/4096, about 0.00153 rad, which is roughly 1.5 km on a body of 1,000 km
    /// radius.
    /// </summary>
    private const int ScanSteps = 4096;
    private const double MaxWaterCoverage = 0.02;
    private const double PlainHalfSpanMetres = 150.0;
    private const double PlainToleranceMetres = 0.15;
    private const int PlainProbes = 6;
    private const int RandomCandidates = 64;

    public static double DefaultAngle(CelestialBody body)
    {
        if (body.AuthoredSpawnAngleRad is { } authored) return authored;
        // PaintedWorldAngle is null for bodies that fail LandsOnPaintedTropics, which sends them
        // to the plain flatness search.
        return PaintedWorldAngle(body) ?? FlattestDryAngle(body);
    }

    public static double? PaintedWorldAngle(CelestialBody body)
    {
        if (!LandsOnPaintedTropics(body)) return null;

        var appearance = body.Appearance;
        var art = appearance.GeneratedArt;
        double spin = appearance.Picture?.RotationRad ?? 0.0;
        // The rim point nearest the art's equator centres the dry search, and nearest + π is the
        // fallback centre on the far side.
        double nearest = PlanetArtBaker.RimEquatorAngle(art, spin);

        if (body.Water is not null)
        {
            if (ShoreAngle(body, art, spin) is { } shore) return shore;
        }

        double dry = FlattestDryAngle(body, nearest);

        // The far-side search result is returned without a latitude check, so this method always
        // returns a value once the tropics test passes.
        return InTropics(art, spin, dry)
            ? dry
            : FlattestDryAngle(body, nearest + Math.PI);
    }

    public static bool LandsOnPaintedTropics(CelestialBody body)
    {
        if (body.Gas != null || body.IsBarycenter || body.IsBlackHole) return false;
        var drawable = body.Appearance.Picture?.IsDrawable == true;

        // Gas bodies, barycentres and black holes are rejected above. A drawable picture also
        // disqualifies a body even when generated art exists.
        return !drawable && PlanetArtBaker.HasGeneratedArt(body.Appearance);
    }

    private static bool InTropics(BodyGeneratedArt? art, double spin, double angle)
    {
        var latitude = PlanetArtBaker.RimLatitudeSine(art, spin, angle);

        return Math.Abs(latitude) <= PaintedTropicsLatitudeSine;
    }

    private static double? ShoreAngle(CelestialBody body, BodyGeneratedArt? art, double spin)
    {
        var step = 2.0 * Math.PI / ScanSteps;
        // Samples wetness once around the whole ring, so neighbour checks below are plain array
        // lookups.
        var wet = new bool[ScanSteps];
        for (int index = 0; index < ScanSteps; index++)
            wet[index] = body.WaterCoverageAt(index * step) > MaxWaterCoverage;

        var transitions = new System.Collections.Generic.List<(double Magnitude, int Step, int WetNeighbour)>();
        // Holds one entry for each dry, in-tropics step per wet neighbour, so a dry step between
        // two wet steps yields two entries.
        for (int index = 0; index < ScanSteps; index++)
        {
            if (wet[index]) continue;

            var magnitude = Math.Abs(PlanetArtBaker.RimLatitudeSine(art, spin, index * step));
            if (magnitude > PaintedTropicsLatitudeSine) continue;

            var before = (index + ScanSteps - 1) % ScanSteps;
            var after = (index + 1) % ScanSteps;
            if (wet[before]) transitions.Add((magnitude, index, before));
            if (wet[after]) transitions.Add((magnitude, index, after));
        }

        // Sorting by latitude magnitude tries the shores nearest the painted equator first, and
        // only the first 32 of them are walked.
        transitions.Sort((a, b) => a.Magnitude.CompareTo(b.Magnitude));

        double? fallback = null;
        for (int queued = 0;
             queued < transitions.Count && queued < MaxShoreCandidates;
             queued++)
        {
            var transition = transitions[queued];
            var dry = transition.Step;
            var seaSide = transition.WetNeighbour;
            // When the dry step follows the sea step, inland means increasing angle. For example,
            // seaSide 10 and dry 11 gives +1, while seaSide 12 and dry 11 gives -1.
            var outward = dry == (seaSide + 1) % ScanSteps ? 1.0 : -1.0;
            // Brackets the coastline between the dry sample and the adjacent wet sample one step
            // seaward.
            var shoreline = Shoreline(body, dry * step, dry * step - outward * step);

            var arcPerMetre = 1.0 / Math.Max(body.Radius, 1.0);
            // Walks inland in 40 m strides up to 3 km, which is at most 75 points per shore.
            for (double inland = ShoreStepMetres;
                 inland <= MaxShoreInlandMetres;
                 inland += ShoreStepMetres)
            {
                var angle = shoreline + outward * inland * arcPerMetre;
                // Leaving the tropics or reaching water ends this shore's walk entirely, rather
                // than skipping the point.
                if (!InTropics(art, spin, angle)
                    || body.WaterCoverageAt(angle) > MaxWaterCoverage) break;

                var water = body.Water;
                // Points less than 1 m above sea level are skipped but the walk continues further
                // inland.
                if (water is not null
                    && body.SurfaceRadiusAt(angle) - body.Radius - water.SeaLevel
                       < ShoreFreeboardMetres) continue;

                if (SlopeTanAt(body, angle) > FlatEnoughSlopeTan) continue;

                if (IsOpenPlain(body, angle))
                    return GarleZa.Core.Maths.Angles.WrapPi(angle);
                // The first flat-enough point that is not an open plain is kept, in case no shore
                // yields a plain.
                fallback ??= GarleZa.Core.Maths.Angles.WrapPi(angle);
            }
        }

        return fallback;
    }

    private static double Shoreline(CelestialBody body, double dry, double wet)
    {
        // 24 halvings shrink a one-step bracket of about 0.00153 rad to about 9e-11 rad. Only
        // points that test dry replace the dry end, so the returned angle is a dry-tested point.
        for (int iteration = 0; iteration < ShoreBisections; iteration++)
        {
            var middle = 0.5 * (dry + wet);
            if (body.WaterCoverageAt(middle) > MaxWaterCoverage) wet = middle;
            else dry = middle;
        }

        return dry;
    }

    public static double FlattestDryAngle(
        CelestialBody body,
        double preferred = PreferredAngle)
    {
        var step = 2.0 * Math.PI / ScanSteps;
        double? driest = null;
        var smallestTan = double.PositiveInfinity;
        double? fallback = null;
        for (int index = 0; index < ScanSteps; index++)
        {
            // The index alternates sides of the preferred angle with a growing ring: indices 0, 1,
            // 2, 3, 4 give offsets 0, -1, +1, -2, +2 steps. Index 4095 reaches -2048 steps, the
            // point opposite, so the whole ring is covered.
            var ring = (index + 1) / 2;
            var angle = index % 2 == 0
                ? preferred + ring * step
                : preferred - ring * step;
            if (body.WaterCoverageAt(angle) > MaxWaterCoverage) continue;
            var tan = SlopeTanAt(body, angle);
            if (tan <= FlatEnoughSlopeTan)
            {
                if (IsOpenPlain(body, angle)) return angle;
                fallback ??= angle;
            }
            if (tan < smallestTan)
            {
                smallestTan = tan;
                driest = angle;
            }
        }

        // The order of preference is the first flat-enough angle, then the least steep dry angle,
        // then the preferred angle itself when every sample is wet.
        return fallback ?? driest ?? preferred;
    }

    // A site only counts as open when the ground holds level over ±150 m: a
    // gently sloping flank can pass the 10 m slope test yet still be tilted.
    private static bool IsOpenPlain(CelestialBody body, double angle)
    {
        var surface = body.SurfaceRadiusAt(angle);
        var arcPerMetre = 1.0 / Math.Max(surface, 1.0);
        for (int probe = 1; probe <= PlainProbes; probe++)
        {
            // Probes sit at 25, 50, 75, 100, 125 and 150 m on both sides, measured against the
            // local surface radius.
            var arc = PlainHalfSpanMetres * probe / PlainProbes * arcPerMetre;
            if (Math.Abs(body.SurfaceRadiusAt(angle + arc) - surface) > PlainToleranceMetres
                || Math.Abs(body.SurfaceRadiusAt(angle - arc) - surface) > PlainToleranceMetres)
                return false;
        }

        return true;
    }

    public static double RandomAngle(CelestialBody body, Random random)
    {
        double driest = 0.0;
        var smallestTan = double.PositiveInfinity;
        for (int candidate = 0; candidate < RandomCandidates; candidate++)
        {
            var angle = GarleZa.Core.Maths.Angles.WrapPi(
                random.NextDouble() * 2.0 * Math.PI);
            var tan = SlopeTanAt(body, angle);
            // Returns the first of up to 64 random angles that is flat enough, and otherwise the
            // least steep one seen. Only slope is tested here.
            if (tan <= FlatEnoughSlopeTan) return angle;
            if (tan < smallestTan)
            {
                smallestTan = tan;
                driest = angle;
            }
        }

        return driest;
    }

    private static double SlopeTanAt(CelestialBody body, double angle)
    {
        var halfArc = FootprintHalfArcMetres / Math.Max(body.SurfaceRadiusAt(angle), 1.0);
        var east = body.SurfaceRadiusAt(angle + halfArc);
        var west = body.SurfaceRadiusAt(angle - halfArc);
        // Slope is the radius difference across a 20 m span. For example, east standing 1 m above
        // west gives 0.05, exactly the flat-enough limit.
        return Math.Abs(east - west) / (2.0 * FootprintHalfArcMetres);
    }
}
