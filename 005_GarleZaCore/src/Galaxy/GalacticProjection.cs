using System;
using GarleZa.Core.Maths;
using static GarleZa.Core.Maths.DeterministicMath;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The one projection from galactic and equatorial coordinates to the galaxy map's
/// drawn positions. Latitude does not affect the drawn position.
/// </summary>
public static class GalacticProjection
{
    /// <summary>
    /// J2000 north galactic pole (RA 192.85948°, dec 27.12825°) and the north
    /// celestial pole's galactic longitude.
    /// </summary>
    private const double NorthGalacticPoleRaDeg = 192.85948;
    private const double NorthGalacticPoleDecDeg = 27.12825;
    private const double NorthCelestialPoleLongitudeDeg = 122.93192;

    /// <summary>
    /// Distance at which the map draws the galactic centre.
    /// </summary>
    public const double GalacticCentreDistanceLightYears = 26996d;

    /// <summary>
    /// The π offset puts longitude 0 along −X, so the centre draws at (−26996, 0).
    /// </summary>
    public static Vec2D GalacticCentre => FromGalactic(0d, 0d, GalacticCentreDistanceLightYears);

    /// <summary>
    /// The drawn angle is π + longitude; the point lies at
    /// <paramref name="distanceLightYears"/> from the origin.
    /// </summary>
    public static Vec2D FromGalactic(double longitudeDeg, double latitudeDeg, double distanceLightYears)
    {
        // Longitude 90° draws at angle 270°, along −Y.
        double angleRad = Math.PI + (longitudeDeg * Math.PI / 180d);
        return new Vec2D(Cos(angleRad), Sin(angleRad)) * distanceLightYears;
    }

    /// <summary>
    /// The galactic longitude, in [0, 360), that <see cref="FromGalactic"/> would
    /// have drawn at <paramref name="positionLightYears"/>.
    /// </summary>
    public static double LongitudeOf(Vec2D positionLightYears) =>
        ((Atan2(positionLightYears.Y, positionLightYears.X) * 180d / Math.PI - 180d) % 360d + 360d) % 360d;

    /// <summary>
    /// Equatorial angles straight to the map: via <see cref="ToGalactic"/>, then
    /// onto the plane.
    /// </summary>
    public static Vec2D FromEquatorial(double rightAscensionDeg, double declinationDeg, double distanceLightYears)
    {
        (double longitude, double latitude) = ToGalactic(rightAscensionDeg, declinationDeg);
        return FromGalactic(longitude, latitude, distanceLightYears);
    }

    /// <summary>
    /// Equatorial RA/dec (degrees) to galactic longitude/latitude (degrees):
    /// the standard spherical rotation against the pole above.
    /// </summary>
    public static (double LongitudeDeg, double LatitudeDeg) ToGalactic(double rightAscensionDeg, double declinationDeg)
    {
        double ra = rightAscensionDeg * (Math.PI / 180d);
        double dec = declinationDeg * (Math.PI / 180d);
        double ra0 = NorthGalacticPoleRaDeg * (Math.PI / 180d);
        double dec0 = NorthGalacticPoleDecDeg * (Math.PI / 180d);

        // The sine of galactic latitude, by the spherical law of cosines against the north
        // galactic pole.
        double sinB = Sin(dec) * Sin(dec0) + Cos(dec) * Cos(dec0) * Cos(ra - ra0);
        double y = Cos(dec) * Sin(ra - ra0);
        double x = Sin(dec) * Cos(dec0) - Cos(dec) * Sin(dec0) * Cos(ra - ra0);

        // Atan2 gives the angle measured from the celestial pole's longitude. Subtracting it
        // yields the longitude in degrees, which can be negative or beyond 360.
        double longitude = NorthCelestialPoleLongitudeDeg - Atan2(y, x) / (Math.PI / 180d);
        // C# % keeps the dividend's sign, so a negative result is shifted into [0, 360) below.
        longitude %= 360d;
        if (longitude < 0d)
        {
            longitude += 360d;
        }

        // The clamp stops rounding past ±1 from making Asin return NaN.
        return (longitude, Asin(Math.Clamp(sinB, -1d, 1d)) / (Math.PI / 180d));
    }
}
