namespace GarleZa.Core.Galaxy;

using System;
using System.Globalization;
using Maths;
using Sim;

/// <summary>
/// The anchor of the vessel's local frame between stars, and offsets measured from it.
/// </summary>
public static class InterstellarFrame
{
    public const double AnchorDistanceMetres = 1e12;
    public static readonly Vec2D Anchor = new(AnchorDistanceMetres, 0);

    public static Vec2D LocalOffset(Vec2D position) => position - Anchor;
}

/// <summary>When interstellar travel and world sharing are allowed.</summary>
public static class InterstellarPolicy
{
    /// <summary>
    /// A null rejection means travel is allowed.
    /// </summary>
    public static bool Allows(WorldState world) => Rejection(world) is null;

    public static string Rejection(WorldState world)
    {
        // A shared world passes only when it keeps both a private timeline and private
        // interstellar authority. Canonical bodies always block travel.
        if (world.CanonicalBodies is not null || (world.SharedWorld && (!world.PrivateTimeline || !world.PrivateInterstellarAuthority)))
            return Loc.T("Interstellar travel is not available in multiplayer.");
        return ContentRejection(world);
    }

    /// <summary>Content and capability checks, independent of the transport mode.</summary>
    public static string ContentRejection(WorldState world)
    {
        if (world.Progression.IsAssignment)
            return Loc.T("Finish this sponsored flight before starting an interstellar expedition.");
        if (!Career.ProgramPolicy.Allows(world.Progression, Career.ProgramCapability.InterstellarTravel))
            return Loc.T("Research Interstellar flight to travel beyond this system.");
        if (!GalaxyOverlay.Current.HasStarsBeyondHome)
            return Loc.T("This world has no stars beyond its home system.");
        return null;
    }

    /// <summary>The message for a world that must stay singleplayer because of interstellar travel.</summary>
    public static string SingleplayerTravelRefusal =>
        Loc.T("Worlds away from their home star or with craft between stars are singleplayer. Fly a craft at home first, then share it.");

    /// <summary>Why a world cannot be shared, or null when it can. A world away from its home star,
    /// or with craft between stars, stays singleplayer.</summary>
    public static string SharingRefusal(WorldState world)
    {
        if (world.Progression.IsTraining || world.Progression.IsAssignment)
            return Loc.T("Isolated lessons and sponsored flights cannot be shared as multiplayer worlds.");
        // Any one of these holds the world to singleplayer.
        if (world.Galaxy.CurrentSystemId != world.Galaxy.HomeSystemId
            || world.Galaxy.InterstellarVessels.Count > 0
            || world.Galaxy.DormantFormations.Count > 0)
            return SingleplayerTravelRefusal;
        return null;
    }
}

/// <summary>
/// What the pilot reads while in deep space, derived entirely from the stored proper velocity.
/// </summary>
public readonly record struct InterstellarReadout(Vec2D ProperVelocity, double ShipElapsedSeconds, double UniverseElapsedSeconds)
{
    private const double C = 299792458.0;
    public const double SecondsPerYear = 31557600.0;

    /// <summary>Below this fraction of the speed of light a speed reads in kilometres per second.</summary>
    public const double FractionOfLightDisplayThreshold = 0.01;
    public const double GammaDisplayThreshold = 1.0001;

    // Decimal places shown for the fraction of light: two beyond the leading nines, at least four,
    // and at most twelve before the display steps into powers-of-ten form.
    private const int MinimumBetaDigits = 4;
    private const int MaximumBetaDigits = 12;

    // A non-breaking space keeps a number and its unit together.
    private const string UnitSpace = "\u00A0";
    private const double NearLightFraction = 0.99;
    private const double MetresPerAstronomicalUnit = 1.495978707e11;
    /// <summary>
    /// This is c times the Julian year of 31557600 s, exactly 9.4607304725808e15.
    /// </summary>
    private const double MetresPerLightYear = 9.4607304725808e15;

    public double Gamma => RelativisticMotion.Gamma(ProperVelocity);

    public double Speed => ProperVelocity.Length / Gamma;

    /// <summary>The gap to light, computed from the proper velocity without cancellation.</summary>
    public double OneMinusBeta
    {
        get
        {
            // The proper velocity is γ·v, so γ = √(1 + (u/c)²). Then 1 − β = (γ − u/c)/γ = 1/(γ(γ
            // + u/c)), which never subtracts two nearly equal numbers. At u/c = 1e8 this gives
            // about 5e-17, where Speed / C would round to exactly 1.
            var properFraction = ProperVelocity.Length / C;
            var gamma = Math.Sqrt(1 + properFraction * properFraction);
            return 1 / (gamma * (gamma + properFraction));
        }
    }

    public bool CanArrive => InterstellarFlightResolver.CanArriveAt(Speed);

    /// <summary>Builds the readout for a vessel between stars, or returns false when it is not.</summary>
    public static bool TryFor(WorldState world, Vessel vessel, out InterstellarReadout readout)
    {
        if (!world.Galaxy.IsInterstellar(vessel.Id))
        {
            readout = default;
            return false;
        }
        // The stored transit proper velocity is combined with the vessel's local velocity.
        var properVelocity = RelativisticMotion.Boost(world.Galaxy.TransitProperVelocity, vessel.State.Velocity);
        var shipSeconds = world.SimTime - world.Galaxy.TransitDepartureSimTime;
        var universeSeconds = world.UniverseTime.Minus(world.Galaxy.TransitDepartureUniverseTime);
        // If the clock reads before departure, the elapsed times show zero rather than a negative
        // value.
        readout = new InterstellarReadout(properVelocity, Math.Max(0, shipSeconds), Math.Max(0, universeSeconds));
        return true;
    }

    // The closed forms the planner uses, so a prediction and the running flight agree to the tick.

    /// <summary>Distance a drive at <paramref name="properAcceleration"/> covers while cutting from
    /// <paramref name="gamma"/> to <paramref name="goalSpeed"/>.</summary>
    public static double BrakingDistanceMetres(double gamma, double properAcceleration, double goalSpeed)
    {
        var goal = GammaOf(goalSpeed);
        if (gamma <= goal) return 0;
        // The negated test also sends NaN accelerations to infinity instead of through the
        // division.
        if (!(properAcceleration > 0)) return double.PositiveInfinity;
        // Hyperbolic motion covers c²/a per unit of γ shed. At a = 9.81 m/s² that is about 9.16e15
        // m, roughly 0.97 light years for each unit of gamma.
        return C * C / properAcceleration * (gamma - goal);
    }

    /// <summary>Ship time of that cut.</summary>
    public static double BrakingShipSeconds(double gamma, double properAcceleration, double goalSpeed)
    {
        var goal = GammaOf(goalSpeed);
        if (gamma <= goal) return 0;
        if (!(properAcceleration > 0)) return double.PositiveInfinity;
        // Proper time is c/a times the change in rapidity. At a = 9.81 m/s², c/a is about 3.06e7
        // s, close to 0.97 years per unit of rapidity.
        return C / properAcceleration * (Acosh(gamma) - Acosh(goal));
    }

    /// <summary>
    /// The speed must stay below C. At C gamma is infinite, and above C the root is of a negative
    /// number and gives NaN.
    /// </summary>
    private static double GammaOf(double speed)
    {
        var beta = speed / C;
        return 1 / Math.Sqrt(1 - beta * beta);
    }

    // Written out as log(x + sqrt(x²−1)).
    private static double Acosh(double x) => Math.Log(x + Math.Sqrt(x * x - 1));

    /// <summary>The speed as a fraction of the speed of light: "0.99999999".</summary>
    public string FormatFractionOfLight() => FormatFractionOfLight(OneMinusBeta);

    /// <summary>(1 − β) rendered as a fraction of light, or as a gap past the double's resolution.</summary>
    public static string FormatFractionOfLight(double oneMinusBeta)
    {
        if (!double.IsFinite(oneMinusBeta)) return "--";
        // The lower clamp keeps Log10 finite when the gap is zero.
        oneMinusBeta = Math.Clamp(oneMinusBeta, 1e-300, 1d);
        // Two digits beyond the leading nines. For 1 − β = 4e-8, −log10 is 7.4, rounded up to 8,
        // plus 2 gives 10, so it shows "0.9999999600 c". A gap of 1e-11 needs 13 digits and
        // switches to the powers-of-ten form.
        var wholeDigits = (int)Math.Ceiling(-System.Math.Log10(oneMinusBeta)) + 2;
        if (wholeDigits > MaximumBetaDigits) return FormatGapToLight(oneMinusBeta);
        var digits = Math.Max(wholeDigits, MinimumBetaDigits);
        var scale = Math.Pow(10, digits);
        // truncate: the true value is always below light
        var displayed = Math.Floor((1 - oneMinusBeta) * scale) / scale;
        // Rounding in 1 − oneMinusBeta can reach 1. The readout then holds at the largest value
        // below light at this scale.
        if (displayed >= 1) displayed = 1 - 1 / scale;
        // The digit count is formatted invariantly so the specifier is always "F<n>"; the number
        // itself follows the current culture.
        return displayed.ToString("F" + digits.ToString(CultureInfo.InvariantCulture), Culture) + UnitSpace + "c";
    }

    /// <summary>Past the double's resolution the digit readout would print a truncation artifact, so
    /// the gap keeps its significant digit and moves to powers of ten.</summary>
    private static string FormatGapToLight(double oneMinusBeta)
    {
        var exponent = (int)Math.Floor(System.Math.Log10(oneMinusBeta));
        // The leading digits are rounded up to one decimal so the implied speed never reads above
        // the true one. The 1e-6 keeps an exact 2.9 from being pushed to 3.0 by floating error.
        // For example, 2.94e-14 gives "1 − 3e-14 c".
        var digit = Math.Ceiling(oneMinusBeta / Math.Pow(10, exponent) * 10 - 1e-6) / 10;
        // A value like 9.97 rounds up to 10.0, so it becomes 1 of the next power of ten.
        if (digit >= 10) { digit = 1; exponent++; }
        return "1" + UnitSpace + "−" + UnitSpace + digit.ToString("0.#", Culture) + "e" +
               exponent.ToString(CultureInfo.InvariantCulture) + UnitSpace + "c";
    }

    /// <summary>A speed for text: kilometres per second below 0.01c, then values such as
    /// "0.99999996 c", or "1 − 2.9e-14 c" past where the digit readout stops being truthful.</summary>
    public static string FormatSpeed(double metresPerSecond)
    {
        if (!double.IsFinite(metresPerSecond)) return "--";
        var fraction = metresPerSecond / C;
        if (fraction < FractionOfLightDisplayThreshold)
            return (metresPerSecond / 1000).ToString("#,0.#", Culture) + UnitSpace + "km/s";
        // This path takes 1 − fraction after the division and so loses digits near light. The
        // instance readout uses OneMinusBeta instead.
        if (fraction >= NearLightFraction && fraction < 1) return FormatFractionOfLight(1 - fraction);
        return fraction.ToString("0.0#", Culture) + UnitSpace + "c";
    }

    /// <summary>The vessel's speed: kilometres per second below 0.01c, otherwise as a gap to light or a
    /// fraction, whichever reads truthfully at the speed reached.</summary>
    public string FormatSpeedShort() =>
        Speed / C >= NearLightFraction ? FormatFractionOfLight() : FormatSpeed(Speed);

    /// <summary>Gamma for text, or "--" when it is not finite.</summary>
    public static string FormatGamma(double gamma)
    {
        if (!double.IsFinite(gamma)) return "--";
        if (gamma < 10) return gamma.ToString("0.000", Culture);
        if (gamma < 1e3) return gamma.ToString("0.0", Culture);
        if (gamma < 1e6) return gamma.ToString("#,0", Culture);
        // Millions and beyond in words: order of magnitude is all the panel needs.
        return Large(gamma, "");
    }

    /// <summary>A duration by its single largest unit; years grade into millions and then orders of magnitude.</summary>
    public static string FormatDuration(double seconds)
    {
        if (!double.IsFinite(seconds)) return "--";
        // Negative durations read as zero.
        seconds = Math.Max(0, seconds);
        if (seconds < 60) return seconds.ToString("0", Culture) + UnitSpace + "s";
        if (seconds < 3600) return (seconds / 60).ToString("0", Culture) + UnitSpace + "min";
        if (seconds < 86400) return (seconds / 3600).ToString("0.0", Culture) + UnitSpace + "h";
        if (seconds < SecondsPerYear) return (seconds / 86400).ToString("0.0", Culture) + UnitSpace + "d";
        var years = seconds / SecondsPerYear;
        if (years < 100) return years.ToString("0.00", Culture) + UnitSpace + "y";
        if (years < 1e6) return years.ToString("#,0", Culture) + UnitSpace + "y";
        return Large(years, UnitSpace + "y");
    }

    /// <summary>A distance for text: metres near the ship, kilometres up to a tenth of an astronomical
    /// unit, astronomical units, then light years from a tenth of a light year.</summary>
    public static string FormatDistanceMetres(double metres)
    {
        if (!double.IsFinite(metres)) return "--";
        metres = Math.Max(0, metres);
        if (metres < 1e3) return metres.ToString("0", Culture) + UnitSpace + "m";
        if (metres < 1e5) return (metres / 1e3).ToString("0.#", Culture) + UnitSpace + "km";
        // This bound is a tenth of an astronomical unit. Below it kilometres are shown with group
        // separators.
        if (metres < 1.495978707e10)
            return (metres / 1e3).ToString("#,0", Culture) + UnitSpace + "km";
        var lightYears = metres / MetresPerLightYear;
        // Astronomical units are used below a tenth of a light year.
        return lightYears < 0.1 ? (metres / MetresPerAstronomicalUnit).ToString("#,0.#", Culture) + UnitSpace + "AU"
             : FormatLightYears(lightYears);
    }

    /// <summary>Light years as digits, graduating into millions and orders of magnitude.</summary>
    public static string FormatLightYears(double lightYears)
    {
        if (!double.IsFinite(lightYears)) return "--";
        lightYears = Math.Max(0, lightYears);
        if (lightYears < 1e3) return lightYears.ToString("0.000", Culture) + UnitSpace + "ly";
        if (lightYears < 1e6) return lightYears.ToString("#,0", Culture) + UnitSpace + "ly";
        return Large(lightYears, UnitSpace + "ly");
    }

    /// <summary>A light-year figure for a map scale label: the nearest stars need their decimal.</summary>
    public static string FormatMapLightYears(double lightYears)
    {
        if (!double.IsFinite(lightYears)) return "--";
        lightYears = Math.Max(0, lightYears);
        if (lightYears < 10) return lightYears.ToString("0.##", Culture) + UnitSpace + "ly";
        if (lightYears < 100) return lightYears.ToString("0.#", Culture) + UnitSpace + "ly";
        if (lightYears < 1e6) return lightYears.ToString("#,0", Culture) + UnitSpace + "ly";
        return Large(lightYears, UnitSpace + "ly");
    }

    /// <summary>The same readout with its spelled-out magnitudes reduced to single letters.</summary>
    public static string Compact(string text) => text.Replace("\u00A0million", "M")
        .Replace("\u00A0billion", "B").Replace("\u00A0trillion", "T");

    private static string Large(double value, string unit)
    {
        if (value < 1e9) return (value / 1e6).ToString("0.##", Culture) + UnitSpace + "million" + unit;
        if (value < 1e12) return (value / 1e9).ToString("0.##", Culture) + UnitSpace + "billion" + unit;
        if (value < 1e15) return (value / 1e12).ToString("0.##", Culture) + UnitSpace + "trillion" + unit;
        // From 1e15 on, words stop and the value is shown as a mantissa and exponent, such as
        // "2.5e15".
        return value.ToString("0.##e0", Culture) + unit;
    }

    private static CultureInfo Culture => CultureInfo.CurrentCulture;
}

/// <summary>
/// A galactic-map destination: a body in a specific system.
/// </summary>
public sealed record InterstellarTarget(string StarSystemId, string ObjectId);

/// <summary>
/// Kinematic state for a ballistic vessel between stars: a straight line in light years from an epoch.
/// </summary>
public sealed class InterstellarVesselState
{
    /// <summary>The vessel this state belongs to.</summary>
    public required string VesselId { get; init; }

    /// <summary>The system left behind.</summary>
    public required string DepartedSystemId { get; init; }

    /// <summary>Position in light years at <see cref="EpochSimTime"/>.</summary>
    public Vec2D PositionLightYears;

    public Vec2D VelocityMetresPerSecond;

    /// <summary>The simulation instant captured by PositionLightYears and VelocityMetresPerSecond.</summary>
    public double EpochSimTime;

    /// <summary>
    /// Whether the vessel has cleared the departed system's boundary.
    /// </summary>
    public bool HasClearedDepartureBoundary;

    /// <summary>Position at a simulation instant; earlier times extrapolate backward along the same line.</summary>
    public Vec2D PositionAt(double simTime)
    {
        var elapsed = simTime - EpochSimTime;
        // Metres per second times seconds, divided by metres per light year, gives light years. A
        // negative elapsed time moves back along the same line.
        return PositionLightYears + VelocityMetresPerSecond * (elapsed / 9.4607304725808e15);
    }

    /// <summary>Distance from a star located in the same light-year coordinates.</summary>
    public double DistanceLightYearsFrom(Vec2D starLightYears, double simTime) =>
        (PositionAt(simTime) - starLightYears).Length;

    public void PropagateTo(double simTime)
    {
        // The position must be taken before the epoch moves, or the elapsed time would already be
        // zero.
        PositionLightYears = PositionAt(simTime);
        EpochSimTime = simTime;
    }
}
