/*
 * Turns a body's kind string into a display label and passes every fixed label through T. Planets
 * are split by whether they have gas and, when they do, by their mass in Earth masses. Other kinds
 * go through KindLabel, which normalizes the string before matching and otherwise falls back to
 * the raw kind with its first letter capitalized.
 */
using static GarleZa.Loc;
namespace GarleZa.Core.Bodies;

using System;

/// <summary>Display names for a body's kind and class.</summary>
public static class BodyClass
{
    /// <summary>
    /// Gas planets below this many Earth masses are labelled ice giants, and those at or above it
    /// gas giants.
    /// </summary>
    public const double IceGiantMaximumEarthMasses = 40;

    public static string Label(CelestialBody body)
    {
        // For example, a gas planet with Mu 5.8e15 is about 14.6 Earth masses, so it is labelled
        // an ice giant.
        return body.Kind switch
        {
            // Earth's gravitational parameter turns Mu into Earth masses.
            "planet" => body.Gas is null ? T("Rocky planet")
                : body.Mu / 3.986004418e14 < IceGiantMaximumEarthMasses ? T("Ice giant")
                : T("Gas giant"),
            _ => KindLabel(body.Kind),
        };
    }

    /// <summary>Whether the body is a star of some kind (black holes excluded).</summary>
    public static bool IsStellar(CelestialBody body) =>
        !body.IsBlackHole &&
        body.Kind is "star" or "white dwarf" or "brown dwarf" or "neutron star";

    /// <summary>Display wording for the catalogue's fixed kind vocabulary.</summary>
    public static string KindLabel(string kind)
    {
        // Null becomes empty, and underscores and hyphens become spaces before lowercasing, so
        // 'White_Dwarf' and 'white-dwarf' both match 'white dwarf'.
        var key = (kind ?? "").Replace('_', ' ').Replace('-', ' ').Trim().ToLowerInvariant();
        return key switch
        {
            "planet" => T("Planet"),
            "moon" => T("Moon"),
            "dwarf planet" => T("Dwarf planet"),
            "asteroid" => T("Asteroid"),
            "comet" => T("Comet"),
            "centaur" => T("Centaur"),
            "kuiper belt object" => T("Kuiper belt object"),
            "detached object" => T("Detached object"),
            "star" => T("Star"),
            "white dwarf" => T("White dwarf"),
            "brown dwarf" => T("Brown dwarf"),
            "neutron star" => T("Neutron star"),
            "black hole" => T("Black hole"),
            "barycenter" => T("Binary pair"),
            _ => SentenceCase(kind ?? ""),
        };
    }

    private static string SentenceCase(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var head = char.ToUpperInvariant(text[0]);
        // Only the first character is raised. The rest keeps its original form, underscores
        // included, because the fallback is passed kind rather than the normalized key.
        return head + text[1..];
    }
}
