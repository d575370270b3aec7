using System;
using GarleZa;

namespace GarleZa.UI;

/// <summary>Hinge display formatters. Hinge values are stored in radians and
/// radians/second, but are shown in degrees and degrees/second - so every hinge
/// control reads in degrees through here.</summary>
internal static class HingeSettingText
{
    public const double DegreesPerRadian = 180.0 / Math.PI;

    public const double AngleStepDeg = 1.0;
    public const double SpeedStepDeg = 0.5;
    public const double SpeedSliderMinDeg = 1.0;

    private const double FineSpeedDeg = 0.1;   // below this, deg/s keeps more decimals
    private const double ZeroAngleDeg = 0.05;

    public static string Angle(double rad)
    {
        // Direction is carried by the CW/CCW suffix, with positive meaning CW, so the number is
        // unsigned.
        double deg = Math.Abs(rad) * DegreesPerRadian;
        // Values under 0.05° would round to 0 anyway, so they show as "0°" with no direction.
        if (deg < ZeroAngleDeg)
        {
            return "0°";
        }

        return rad > 0 ? Loc.F("{0:0.#}° CW", deg) : Loc.F("{0:0.#}° CCW", deg);
    }

    public static string Limit(double rad) => $"{rad * DegreesPerRadian:0.#}°";

    public static string Speed(double radPerSec)
    {
        double deg = radPerSec * DegreesPerRadian;
        // Below 0.1°/s, up to four decimals are kept so slow speeds don't read as 0. Negative
        // speeds also take this branch.
        return deg < FineSpeedDeg ? $"{deg:0.####}°/s" : $"{deg:0.#}°/s";
    }
}
