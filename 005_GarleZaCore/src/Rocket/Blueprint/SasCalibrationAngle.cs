using System.Globalization;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// The SAS calibration angle, normalised to (-π, π], and the conversions between the radians a
/// blueprint stores and the degrees a player reads: <see cref="FromPointer"/> resolves a pointer
/// to an angle, snapping it onto a detent within <see cref="DetentCaptureDegrees"/>, and
/// <see cref="ToDegrees"/> / <see cref="FromDegrees"/> / <see cref="ParseDegrees"/> / <see cref="Format"/>
/// convert between angles and text.
/// </summary>
public static class SasCalibrationAngle
{
    /// <summary>The spacing of the detents, in degrees.</summary>
    public const double DetentDegrees = 45.0;

    /// <summary>
    /// How close an angle has to be to a detent, in degrees, to snap onto it.
    /// </summary>
    public const double DetentCaptureDegrees = 6.0;

    public static double Normalize(double radians)
    {
        // A non-finite angle becomes 0.
        if (!double.IsFinite(radians)) return 0.0;
        var remainder = Math.IEEERemainder(radians, Math.Tau);
        // IEEERemainder can return exactly -π. Moving it to +π keeps the range half-open.
        return remainder <= -Math.PI ? remainder + Math.Tau : remainder;
    }

    /// <summary>
    /// The angle in whole degrees, in the range (-180, 180].
    /// </summary>
    public static int ToDegrees(double radians)
    {
        var degrees = (int)Math.Round(Normalize(radians) * 180.0 / Math.PI);
        // An angle just above -π, such as -179.6°, rounds to -180. It is reported as 180 to stay
        // in (-180, 180].
        return degrees == -180 ? 180 : degrees;
    }

    /// <summary>
    /// A degrees value, rounded to whole degrees, as the angle a blueprint stores.
    /// </summary>
    public static double FromDegrees(double degrees) =>
        Normalize(Math.Round(degrees) * Math.PI / 180.0);

    /// <summary>
    /// The calibration angle a pointer at (dx, dy) from a thruster's centre asks for, snapped
    /// onto a detent when one is within <see cref="DetentCaptureDegrees"/>. Null when the offset
    /// is not finite or lies inside the dead zone.
    /// </summary>
    public static double? FromPointer(double dx, double dy, double deadZone)
    {
        if (!double.IsFinite(dx) || !double.IsFinite(dy)) return null;
        // A pointer exactly on the dead-zone edge counts as inside it.
        if (dx * dx + dy * dy <= deadZone * deadZone) return null;

        // Zero lies along -dy, and 90° lies at +dx. The angle is rounded to whole degrees before
        // snapping.
        return SnapToDetent(FromDegrees(Math.Atan2(dx, -dy) * 180.0 / Math.PI));
    }

    /// <summary>
    /// The angle snapped to the nearest detent when it is within <see cref="DetentCaptureDegrees"/>
    /// of it, otherwise the normalised angle itself.
    /// </summary>
    public static double SnapToDetent(double radians)
    {
        var degrees = Normalize(radians) * 180.0 / Math.PI;
        // For example, 50° is 5° from 45°, within capture, and snaps. 52° stays. Near ±180°, -177°
        // snaps to -180°, which normalises to +π.
        var nearest = Math.Round(degrees / DetentDegrees) * DetentDegrees;
        return Math.Abs(degrees - nearest) <= DetentCaptureDegrees ? FromDegrees(nearest) : Normalize(radians);
    }

    /// <summary>
    /// A degrees field's text back into the angle a blueprint stores. Null for text that is not a
    /// number at all.
    /// </summary>
    public static double? ParseDegrees(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Accepts a trailing degree sign and a comma as the decimal separator.
        var s = text.Trim().TrimEnd('°').Trim().Replace(',', '.');
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var degrees)
               && double.IsFinite(degrees)
            ? FromDegrees(degrees)
            : null;
    }

    /// <summary>
    /// An angle as signed, whole degrees with the degree sign.
    /// </summary>
    public static string Format(double radians) =>
        ToDegrees(radians).ToString("+0;-0;0", CultureInfo.InvariantCulture) + "°";
}
