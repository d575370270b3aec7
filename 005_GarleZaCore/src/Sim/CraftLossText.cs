using System.Globalization;

namespace GarleZa.Core.Sim;

/// <summary>
/// The words that describe how a craft met its end.
/// </summary>
public static class CraftLossText {
    /// <summary>
    /// Below this an impact says nothing about how hard it was.
    /// </summary>
    public const double MinimumReportedSpeedMps = 0.5;
    /// <summary>
    /// This is a threshold, not a conversion factor. Speeds of 10,000 m/s and above are shown in
    /// km/s. Example: 12,345 reads "12.3 km/s", and 9,999.6 rounds to "10,000 m/s".
    /// </summary>
    public const double KilometresPerSecondFromMps = 10_000.0;

    public static string Summary(SignalLossCause cause, double impactSpeedMps) {
        // NaN, infinities and speeds below 0.5 m/s leave the speed out of the text.
        var known = double.IsFinite(impactSpeedMps) && impactSpeedMps >= MinimumReportedSpeedMps;
        return cause switch {
            ImpactWithBody i when known => Loc.F("Hit {0} at {1}", i.BodyName, Speed(impactSpeedMps)),
            ImpactWithBody i => Loc.F("Hit {0}", i.BodyName),
            ImpactWithVessel i when known => Loc.F("Collided with {0} at {1}", i.OtherVesselName, Speed(impactSpeedMps)),
            ImpactWithVessel i => Loc.F("Collided with {0}", i.OtherVesselName),
            _ => Capitalize(SignalLossText.Describe(cause))
        };
    }

    /// <summary>Metres a second, or km/s from 10 km/s up.</summary>
    public static string Speed(double metresPerSecond) => metresPerSecond >= KilometresPerSecondFromMps
        ? (metresPerSecond / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " km/s"
        : Math.Round(metresPerSecond).ToString("#,0", CultureInfo.InvariantCulture) + " m/s";

    /// <summary>
    /// Empty text stays empty; only the first UTF-16 unit is upper-cased.
    /// </summary>
    static string Capitalize(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}
