/*
 * Sizes map-camera capture radii for vessels and bodies, and re-expresses a stored camera offset
 * when the reference star system changes. A body's capture radius is a multiple of its sphere of
 * influence, with a scaled minimum and a four-radius floor. When the body orbits, that value is
 * capped by its periapsis, or for a binary pair whose sphere encloses the barycentre, by its own
 * sphere plus 45% of the gap to the partner's.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Engine;

internal static class MapCameraLockRules
{
    const double VesselCaptureMaximumMetres = 75_000;
    const double VesselCapturePrimaryRadiusFraction = 0.25;
    const double HeliocentricCaptureSoiFraction = 6;
    const double SatelliteCaptureSoiFraction = 2.5;
    const double HeliocentricCaptureMinSoiMetres = 1.12e8;
    const double SatelliteCaptureMinSoiMetres = 8e6;
    const double BodyRadiusCaptureFloor = 4;
    const double SatelliteOrbitCapFraction = 0.5;
    const double BinaryMemberOrbitCapFraction = 0.95;
    const double WidenedBinaryGapShare = 0.45;

    internal static PreciseVec2 RebaseStellarOffset(PreciseVec2 offset,
        Vec2D anchorFromRoot, Vec2D previousSystemLightYears, Vec2D nextSystemLightYears)
    {
        // Metres in one light year, used to turn system positions given in light years into
        // metres.
        const double metresPerLightYear = 9.4607304725808e15;
        offset = offset.Add(anchorFromRoot);
        offset = offset.Add(PreciseVec2.Scaled(previousSystemLightYears, metresPerLightYear));
        // The offset is moved to the root, shifted by the old system's position, then shifted back
        // by the new one.
        return offset.Add(PreciseVec2.Scaled(-nextSystemLightYears, metresPerLightYear));
    }

    /// <summary>
    /// A 100 km body gives 25 km; any body of 300 km radius or more gives the 75 km cap.
    /// Barycentres and bodies of zero radius always get 75 km.
    /// </summary>
    public static double VesselCaptureRadiusMetres(CelestialBody primary)
        => !primary.IsBarycenter && primary.Radius > 0
            ? Math.Min(VesselCaptureMaximumMetres,
                primary.Radius * VesselCapturePrimaryRadiusFraction)
            : VesselCaptureMaximumMetres;

    public static double CaptureRadiusMetres(CelestialBody body)
    {
        // A body is heliocentric when its parent has no parent.
        var heliocentric = body.Parent is { Parent: null };
        var minimum = (heliocentric ? HeliocentricCaptureMinSoiMetres
            : SatelliteCaptureMinSoiMetres) * body.SystemScale.LengthFactor;
        var soiFraction = heliocentric ? HeliocentricCaptureSoiFraction
            : SatelliteCaptureSoiFraction;
        // For a satellite with a 5,000 km sphere and scale factor 1, the result is max(5e6, 8e6) ×
        // 2.5 = 20,000 km, unless four body radii are larger.
        var radius = Math.Max(Math.Max(body.SoiRadius, minimum) * soiFraction,
            body.Radius * BodyRadiusCaptureFloor);
        if (body.Orbit is not null)
        {
            if (body.BinaryPartner?.Orbit is { } partnerOrbit
                && (body.SoiEnclosesBarycenter || body.BinaryPartner.SoiEnclosesBarycenter))
            {
                // The separation is the sum of both periapsis radii minus both spheres, the gap
                // between the spheres' edges.
                var separation = body.Orbit.PeriapsisRadius + partnerOrbit.PeriapsisRadius
                    - body.SoiRadius - body.BinaryPartner.SoiRadius;
                return Math.Min(radius, body.SoiRadius + separation * WidenedBinaryGapShare);
            }
            var fraction = body.BinaryMemberOf is null
                ? SatelliteOrbitCapFraction : BinaryMemberOrbitCapFraction;
            // Plain satellites are capped at half their periapsis and binary members at 95% of it.
            radius = Math.Min(radius, body.Orbit.PeriapsisRadius * fraction);
        }
        return radius;
    }
}
