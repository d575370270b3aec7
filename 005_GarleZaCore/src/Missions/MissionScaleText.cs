/*
 * Replaces {distance:id} placeholders in mission text with a distance read from the objective that
 * has that id. The distance is scaled by the solar-system scale and formatted in metres or
 * kilometres.
 */
using System.Text.RegularExpressions;

namespace GarleZa.Core.Missions;

/// <summary>
/// Formats optional mission instructions for the active solar-system scale.
/// </summary>
public static class MissionScaleText
{
    private static readonly Regex DistanceReference = new("\\{distance:([a-zA-Z0-9_]+)\\}", RegexOptions.CultureInvariant);

    public static string ForSolarSystemScale(string text, double scale, IReadOnlyList<MissionObjective> objectives)
    {
        // Text without any placeholder is returned as it is, without running the regex.
        if (string.IsNullOrEmpty(text) || !text.Contains("{distance:", StringComparison.Ordinal))
            return text;
        return DistanceReference.Replace(text, match =>
        {
            var id = match.Groups[1].Value;
            foreach (var objective in objectives)
            {
                if (objective.Id != id)
                    continue;
                // Picks the distance field for each objective kind. An orbit objective uses its
                // maximum apoapsis if one is set; otherwise it uses the minimum periapsis, but
                // only when atmosphere clearance is not required. Any other case throws.
                var metres = objective switch
                {
                    ReachAltitudeObjective altitude => altitude.ThresholdMetres,
                    SeparationDistanceObjective separation => separation.DistanceMetres,
                    AchieveOrbitObjective orbit when orbit.MaxApoapsisAltitudeMetres is { } apoapsis => apoapsis,
                    AchieveOrbitObjective orbit when !orbit.RequireAtmosphereClearance => orbit.MinPeriapsisAltitudeMetres,
                    _ => throw new ArgumentException($"Objective '{id}' has no instructional distance."),
                };
                // A ReachAltitudeObjective with ScaleWithSystem false keeps its raw distance. For
                // example, 70000 m at scale 0.5 still prints "70 km".
                var withheldScale = objective is ReachAltitudeObjective { ScaleWithSystem: false } ? 1d : scale;
                return FormatDistance(metres * withheldScale);
            }
            // Reached only when no objective has the id. When several share an id, the first one
            // wins.
            throw new ArgumentException($"Unknown instructional distance objective '{id}'.");
        });
    }

    public static string FormatDistance(double metres)
    {
        // 12500 gives "12.5 km" and 850 gives "850 m". 999.6 gives "1000 m" because the threshold
        // is checked before rounding.
        if (Math.Abs(metres) >= 1_000)
        {
            var kilometres = metres / 1_000.0;
            return $"{kilometres:0.###} km";
        }
        return $"{metres:0} m";
    }
}
