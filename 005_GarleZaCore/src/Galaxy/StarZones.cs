/*
 * Computes a star's habitable zone and snow line in AU and turns them into text and world-space
 * distances. Each Of overload gets luminosity and a photosphere temperature from its input (raw
 * values, a runtime CelestialBody or an authored BodyDef) and hands them to the raw overload,
 * which returns an empty result for dark or compact bodies. For a barycentre, AroundHost sums the
 * light of the stars nested under the pair and uses the temperature of the brightest one. Instance
 * methods scale the AU values by the system's length factor and classify an orbit against the two
 * zones.
 */
#nullable enable
using System.Globalization;

using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Either part may be null; the default value, with both null, is what every rejecting path
/// returns.
/// </summary>
public readonly record struct StarZones(HabitableZone.Range? Habitable, double? SnowLineAu)
{
    /// <summary>
    /// Caps recursion through nested binaries: levels past this add no light or mass and offer no
    /// brightest star, so even a cyclic id graph terminates.
    /// </summary>
    private const int MaximumPairDepth = 8;
    private const int LengthSignificantDigits = 3;

    /// <summary>
    /// Ordered largest first, so FormatLengthRange takes the first factor not above the extent;
    /// metres is the fallback below 1 km.
    /// </summary>
    private static readonly (double Factor, string Symbol)[] LengthUnits =
    [
        (1e9, "Gm"),
        (1e6, "Mm"),
        (1e3, "km"),
        (1.0, "m")
    ];

    public bool IsEmpty => Habitable is null && SnowLineAu is null;

    public static StarZones Of(double luminositySolar, double? photosphereK, string? kind)
    {
        // The negated comparison also rejects NaN, while IsFinite rejects infinity.
        if (!(luminositySolar > 0) || !double.IsFinite(luminositySolar))
            return default;

        if (kind is "neutron star" or "black hole")
            return default;

        // A missing, non-positive or non-finite temperature falls back to the Sun's.
        var t = photosphereK is > 0 and var v && double.IsFinite(v) ? v : StellarParameters.Sun.TemperatureK;
        return new StarZones(HabitableZone.Of(luminositySolar, t), SnowLine.Au(luminositySolar));
    }

    public static StarZones Of(CelestialBody star)
    {
        ArgumentNullException.ThrowIfNull(star);

        if (star.IsBarycenter || star.IsBlackHole)
            return default;

        // Radius is held in world units scaled by this factor; dividing recovers true metres, and
        // a non-positive factor gives 0, which makes PhotosphereTemperatureK skip its estimate.
        var lengthFactor = star.SystemScale.LengthFactor;
        var trueRadiusMetres = lengthFactor > 0 ? star.Radius / lengthFactor : 0.0;
        var luminosity = star.Luminosity;
        return Of(luminosity, PhotosphereTemperatureK(luminosity, star.Gas?.OneBarTemperatureK, trueRadiusMetres), star.Kind);
    }

    /// <summary>
    /// True only for a luminous star that is not a barycentre, black hole or neutron star and whose
    /// photosphere temperature HabitableZone.HostsZone rejects.
    /// </summary>
    public static bool TooHotForZone(CelestialBody star)
    {
        ArgumentNullException.ThrowIfNull(star);

        if (star.IsBarycenter || star.IsBlackHole || star.Kind == "neutron star")
            return false;

        var luminosity = star.Luminosity;
        if (!(luminosity > 0) || !double.IsFinite(luminosity))
            return false;

        var lengthFactor = star.SystemScale.LengthFactor;
        var trueRadiusMetres = lengthFactor > 0 ? star.Radius / lengthFactor : 0.0;
        return !HabitableZone.HostsZone(PhotosphereTemperatureK(luminosity, star.Gas?.OneBarTemperatureK, trueRadiusMetres));
    }

    public static StarZones Of(BodyDef star)
    {
        ArgumentNullException.ThrowIfNull(star);

        if (star.IsBarycenter || star.IsBlackHole)
            return default;

        // A missing luminosity becomes 0, which the raw overload turns into an empty result.
        var luminosity = star.Luminosity ?? 0.0;
        // BodyDef.Radius is passed unscaled, as true metres, unlike the CelestialBody overloads.
        return Of(luminosity, PhotosphereTemperatureK(luminosity, star.Gas?.OneBarTemperatureK, star.Radius), star.Kind);
    }

    public static StarZones AroundHost(BodyDef host, IReadOnlyDictionary<string, BodyDef> byId)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(byId);

        if (!host.IsBarycenter)
            return Of(host);

        // Zones follow the pair's combined light but the brightest member's temperature: members
        // of 1.0 and 0.5 L☉ give zones for 1.5 L☉.
        var pairLight = PairLight(host, byId, 0);
        var brightest = Brightest(host, byId, 0);
        // Empty when no luminous, non-black-hole member lies within the depth limit.
        if (brightest is null || !(pairLight > 0))
            return default;

        var photosphereK = PhotosphereTemperatureK(brightest.Luminosity ?? 0.0, brightest.Gas?.OneBarTemperatureK, brightest.Radius);
        return Of(pairLight, photosphereK, brightest.Kind);
    }

    public static StarZones AroundHost(CelestialBody host)
    {
        ArgumentNullException.ThrowIfNull(host);

        if (!host.IsBarycenter)
            return Of(host);

        var pairLight = PairLight(host, 0);
        var brightest = Brightest(host, 0);
        if (brightest is null || !(pairLight > 0))
            return default;

        // Same world-to-true radius conversion as the single-star overload, applied to the
        // brightest member.
        var lengthFactor = brightest.SystemScale.LengthFactor;
        var trueRadiusMetres = lengthFactor > 0 ? brightest.Radius / lengthFactor : 0.0;
        var photosphereK = PhotosphereTemperatureK(brightest.Luminosity, brightest.Gas?.OneBarTemperatureK, trueRadiusMetres);
        return Of(pairLight, photosphereK, brightest.Kind);
    }

    public static (double Inner, double Outer)? MapHabitableMetres(SolarSystem system, CelestialBody host, double boundaryMetres = double.PositiveInfinity)
    {
        var zone = MapHabitableZone(system, host, boundaryMetres);
        // Unstable zones are dropped here; MapHabitableZone keeps them with Stable false.
        return zone is { Stable: true } z ? (z.InnerMetres, z.OuterMetres) : null;
    }

    public static MapZone? MapHabitableZone(SolarSystem system, CelestialBody host, double boundaryMetres = double.PositiveInfinity)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(host);
        // Builds a layout for this boundary on each call; null when the host has no zone in it.
        if (HabitableZoneLayout.Of(system, boundaryMetres).Around(host) is not { } z)
            return null;
        return new MapZone(z.InnerMetres, z.OuterMetres, z.Stable);
    }

    public static string? CircumbinaryHabitableText(SolarSystem? system, CelestialBody pair, IFormatProvider? provider = null)
    {
        ArgumentNullException.ThrowIfNull(pair);
        // Non-barycentres return null before system is touched; for a pair a null system throws in
        // MapHabitableZone.
        var zone = pair.IsBarycenter ? MapHabitableZone(system!, pair) : null;
        if (zone is not { } z)
            return null;
        // Dividing world metres by world metres per AU reports the zone in true AU.
        var metresPerAu = WorldMetresPerAu(pair.SystemScale);
        var text = Loc.F("{0}–{1} AU", FormatAu(z.InnerMetres / metresPerAu, provider), FormatAu(z.OuterMetres / metresPerAu, provider));
        return z.Stable ? text : Loc.F("{0} (unstable)", text);
    }

    /// <summary>
    /// Critical circumbinary distance in AU, or 0 without a binary orbit, separation or mass.
    /// Periapsis plus apoapsis is twice the semi-major axis, so periapsis 0.8e11 m and apoapsis
    /// 1.2e11 m give eccentricity 0.2 and axis 1e11 m; members of mu 3 and 1 give mass ratio 0.25.
    /// </summary>
    public static double CircumbinaryCriticalAu(BodyDef host, IReadOnlyDictionary<string, BodyDef> byId)
    {
        if (host.Binary is not { } orbit)
            return 0;
        var rel = orbit.RelativeOrbit;
        var sum = rel.Periapsis + rel.Apoapsis;
        if (!(sum > 0))
            return 0;
        var muPrimary = byId.TryGetValue(orbit.PrimaryId, out var primary) ? PairMu(primary, byId, 0) : 0.0;
        var muSecondary = byId.TryGetValue(orbit.SecondaryId, out var secondary) ? PairMu(secondary, byId, 0) : 0.0;
        var sum2 = muPrimary + muSecondary;
        if (!(sum2 > 0))
            return 0;
        var ratio = CircumbinaryStability.CriticalRatio((rel.Apoapsis - rel.Periapsis) / sum, Math.Min(muPrimary, muSecondary) / sum2);
        // The ratio scales the semi-major axis in metres, and dividing by metres per AU converts
        // it.
        return (ratio * (0.5 * sum)) / 1.495978707e11;
    }

    /// <summary>
    /// Total mu under a body: a leaf gives its authored mu, a pair sums both members, and missing
    /// ids or levels past the cap add 0.
    /// </summary>
    private static double PairMu(BodyDef body, IReadOnlyDictionary<string, BodyDef> byId, int depth)
    {
        if (body.Binary is not { } orbit)
            return body.AuthoredMu;
        if (depth >= MaximumPairDepth)
            return 0;
        var a = byId.TryGetValue(orbit.PrimaryId, out var primary) ? PairMu(primary, byId, depth + 1) : 0;
        var b = byId.TryGetValue(orbit.SecondaryId, out var secondary) ? PairMu(secondary, byId, depth + 1) : 0.0;
        return a + b;
    }

    /// <summary>
    /// Leaves give their luminosity clamped at 0, and black holes give 0; pairs add both members.
    /// </summary>
    private static double PairLight(BodyDef body, IReadOnlyDictionary<string, BodyDef> byId, int depth)
    {
        if (body.Binary is not { } orbit)
            return body.IsBlackHole ? 0 : Math.Max(body.Luminosity ?? 0, 0);
        if (depth >= MaximumPairDepth)
            return 0;
        var light = 0.0;
        if (byId.TryGetValue(orbit.PrimaryId, out var primary))
            light += PairLight(primary, byId, depth + 1);
        if (byId.TryGetValue(orbit.SecondaryId, out var secondary))
            light += PairLight(secondary, byId, depth + 1);
        return light;
    }

    /// <summary>
    /// A leaf counts only when luminous and not a black hole; a null luminosity compares false and
    /// is skipped.
    /// </summary>
    private static BodyDef? Brightest(BodyDef body, IReadOnlyDictionary<string, BodyDef> byId, int depth)
    {
        if (body.Binary is not { } orbit)
            return body.IsBlackHole is false && body.Luminosity > 0 ? body : null;
        if (depth >= MaximumPairDepth)
            return null;
        var a = byId.TryGetValue(orbit.PrimaryId, out var primary) ? Brightest(primary, byId, depth + 1) : null;
        var b = byId.TryGetValue(orbit.SecondaryId, out var secondary) ? Brightest(secondary, byId, depth + 1) : null;
        if (a is null)
            return b;
        if (b is null)
            return a;
        // The secondary must be strictly brighter to win, so ties keep the primary.
        return b.Luminosity > a.Luminosity ? b : a;
    }

    public static double LightOf(CelestialBody host)
    {
        ArgumentNullException.ThrowIfNull(host);
        return PairLight(host, 0);
    }

    /// <summary>
    /// Same summation as the BodyDef version, following BinaryPrimary and BinarySecondary links
    /// instead of ids.
    /// </summary>
    private static double PairLight(CelestialBody body, int depth)
    {
        if (!body.IsBarycenter)
            return body.IsBlackHole ? 0 : Math.Max(body.Luminosity, 0);

        if (depth >= MaximumPairDepth)
            return 0;

        var a = body.BinaryPrimary is { } primary ? PairLight(primary, depth + 1) : 0.0;
        var b = body.BinarySecondary is { } secondary ? PairLight(secondary, depth + 1) : 0.0;
        return a + b;
    }

    private static CelestialBody? Brightest(CelestialBody body, int depth)
    {
        if (!body.IsBarycenter)
            return body.IsBlackHole is false && body.Luminosity > 0 ? body : null;

        if (depth >= MaximumPairDepth)
            return null;

        var a = body.BinaryPrimary is { } primary ? Brightest(primary, depth + 1) : null;
        var b = body.BinarySecondary is { } secondary ? Brightest(secondary, depth + 1) : null;

        if (a is null)
            return b;
        if (b is null)
            return a;

        return b.Luminosity > a.Luminosity ? b : a;
    }

    /// <summary>
    /// Uses the given temperature if positive and finite; otherwise estimates it from L ∝ R²T⁴ in
    /// solar units, T = T☉·L^¼/√R, so L = 16 at one solar radius gives 2 T☉; otherwise the Sun's
    /// temperature.
    /// </summary>
    public static double PhotosphereTemperatureK(double luminositySolar, double? photosphereK, double trueRadiusMetres)
    {
        if (photosphereK is > 0 and var t && double.IsFinite(t))
            return t;

        // Converts true metres to solar radii.
        var radiusSolar = trueRadiusMetres / 6.9634e8;
        if (luminositySolar > 0 && radiusSolar > 0)
        {
            var estimate = StellarParameters.Sun.TemperatureK * DeterministicMath.Pow(luminositySolar, 0.25) / Math.Sqrt(radiusSolar);
            if (double.IsFinite(estimate) && estimate > 0)
                return estimate;
        }

        return StellarParameters.Sun.TemperatureK;
    }

    public static double WorldMetresPerAu(SolarSystemScale scale)
    {
        // One AU in metres times the length factor, matching how radii are scaled into world
        // units.
        return 1.495978707e11 * scale.LengthFactor;
    }

    public (double Inner, double Outer)? HabitableMetres(SolarSystemScale scale)
    {
        if (Habitable is not { } range)
            return null;

        var metresPerAu = WorldMetresPerAu(scale);
        return (range.InnerAu * metresPerAu, range.OuterAu * metresPerAu);
    }

    /// <summary>
    /// Expects a world-space semi-major axis and converts it to true AU for Describe.
    /// </summary>
    public string? DescribeOrbit(double semiMajorAxisMetres, SolarSystemScale scale)
    {
        return Describe(semiMajorAxisMetres / WorldMetresPerAu(scale));
    }

    public string? HabitableText(IFormatProvider? provider = null)
    {
        if (Habitable is not { } range)
            return null;
        return Loc.F("{0}–{1} AU", FormatAu(range.InnerAu, provider), FormatAu(range.OuterAu, provider));
    }

    public string? SnowLineText(IFormatProvider? provider = null)
    {
        if (SnowLineAu is not { } snow)
            return null;
        return Loc.F("{0} AU", FormatAu(snow, provider));
    }

    public string? HabitableTextAt(SolarSystemScale scale, IFormatProvider? provider = null)
    {
        var text = HabitableText(provider);
        if (text is null || Habitable is not { } range)
            return null;
        // At full scale world and true distances coincide, so only the AU text is shown.
        if (scale == SolarSystemScale.Full)
            return text;

        var metresPerAu = WorldMetresPerAu(scale);
        return Loc.F(
            "{0} at 1:1, {1} in this world",
            text,
            FormatLengthRange(range.InnerAu * metresPerAu, range.OuterAu * metresPerAu, provider));
    }

    public string? SnowLineTextAt(SolarSystemScale scale, IFormatProvider? provider = null)
    {
        var text = SnowLineText(provider);
        if (text is null || SnowLineAu is not { } snow)
            return null;
        if (scale == SolarSystemScale.Full)
            return text;

        var metresPerAu = WorldMetresPerAu(scale);
        // Passing the same value twice makes FormatLengthRange print a single length.
        return Loc.F("{0} at 1:1, {1} in this world", text, FormatLengthRange(snow * metresPerAu, snow * metresPerAu, provider));
    }

    public static string FormatLengthRange(double fromMetres, double toMetres, IFormatProvider? provider = null)
    {
        provider ??= CultureInfo.CurrentCulture;

        // Both ends share the unit chosen from the larger magnitude: 1.5e11 and 3e11 m give extent
        // 3e11, hence Gm and "150–300 Gm".
        var extent = Math.Max(Math.Abs(fromMetres), Math.Abs(toMetres));

        var (factor, symbol) = LengthUnits[^1];
        foreach (var unit in LengthUnits)
        {
            if (!(extent < unit.Factor))
            {
                factor = unit.Factor;
                symbol = unit.Symbol;
                break;
            }
        }

        var fromText = Significant(fromMetres / factor, provider);
        var toText = Significant(toMetres / factor, provider);

        // Ends that round to the same text collapse into one value.
        return fromText == toText
            ? toText + " " + symbol
            : $"{fromText}–{toText} {symbol}";
    }

    /// <summary>
    /// Three significant digits: decimals are 2 minus floor(log10|v|), clamped to 0..12, so 150
    /// prints "150", 1.5 "1.50" and 0.0123 "0.0123"; large values keep every integer digit.
    /// </summary>
    static string Significant(double value, IFormatProvider provider)
    {
        if (!double.IsFinite(value))
            return "?";

        var magnitude = Math.Abs(value);
        var decimals = magnitude == 0
            ? 0
            : Math.Clamp(LengthSignificantDigits - 1 - (int)Math.Floor(Math.Log10(magnitude)), 0, 12);

        return value.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), provider);
    }

    /// <summary>
    /// Checks the habitable range first: inside, then inward, then outward short of the snow line;
    /// orbits at or past the snow line fall through to the snow-line text, and with no snow line
    /// and no matching range the result is null.
    /// </summary>
    public string? Describe(double orbitAu)
    {
        if (!(orbitAu > 0) || !double.IsFinite(orbitAu))
            return null;

        var beyondSnow = SnowLineAu is { } snow && orbitAu >= snow;

        if (Habitable is { } range)
        {
            if (range.Contains(orbitAu))
                return Loc.T("In the habitable zone");
            if (orbitAu < range.InnerAu)
                return Loc.T("Closer to the star than the habitable zone");
            if (!beyondSnow && SnowLineAu is not null)
                return Loc.T("Inside the snow line, beyond the habitable zone");
            if (!beyondSnow)
                return Loc.T("Beyond the habitable zone");
        }

        if (SnowLineAu is null)
            return null;
        return beyondSnow ? Loc.T("Beyond the snow line") : Loc.T("Inside the snow line");
    }

    public static string FormatAu(double au, IFormatProvider? provider = null)
    {
        provider ??= CultureInfo.CurrentCulture;
        if (!double.IsFinite(au))
            return "?";

        var magnitude = Math.Abs(au);
        // Values from 0.1 up, and zero, keep at most two decimals, with '#' dropping trailing
        // zeros; smaller ones keep two significant digits: 0.05 gives three places and 0.0123
        // prints "0.012".
        var digits = magnitude >= 0.1 || magnitude == 0
            ? 2
            : Math.Min(12, 1 - (int)Math.Floor(Math.Log10(magnitude)));
        return au.ToString("0." + new string('#', digits), provider);
    }

    /// <summary>
    /// World-metre zone bounds plus the stability flag reported by the layout.
    /// </summary>
    public readonly record struct MapZone(double InnerMetres, double OuterMetres, bool Stable);
}
