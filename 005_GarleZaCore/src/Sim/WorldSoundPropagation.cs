namespace GarleZa.Core.Sim;

/// <summary>
/// Pure math behind how a world's sound travels: whether it does at all, how far it carries where it
/// does, and how loud, muffled and reverberant it arrives. Kept free of any engine type.
/// </summary>
/// <remarks>
/// <para>
/// Sound needs a gas to move through. Air thinner than <see cref="MinPropagatingDensityKgM3"/> carries
/// none at all.
/// </para>
/// <para>
/// Past that point, how far audible sound projects scales with a quarter power of the density ratio, so
/// sea-level air (<see cref="ReferenceAirDensityKgM3"/>) is the unit case and thicker atmospheres reach
/// further without the range growing in proportion. Distance also shapes the sound's tone
/// (<see cref="DistantMuffleCutoffHz"/>) and how much of its reverb tail carries
/// (<see cref="DistantReverbWet"/>).
/// </para>
/// </remarks>
public static class WorldSoundPropagation
{
    /// <summary>Speed of sound used for arrival delays and Doppler pitch.</summary>
    public const double SpeedOfSoundMps = 340.0;

    /// <summary>Air below this density propagates no sound at all.</summary>
    public const double MinPropagatingDensityKgM3 = 0.001;

    /// <summary>Earth sea-level air density — the surface every world's propagation factor is a ratio of.</summary>
    public const double ReferenceAirDensityKgM3 = 1.225;

    /// <summary>Distance inside which an <i>engine</i> reads as its full recording.</summary>
    public const double EngineFullLoudnessDistanceMetres = 180.0;

    /// <summary>The engine distance band's nominal reference range at sea-level air density.</summary>
    public const double EngineReferenceRangeMetres = 22000.0;

    /// <summary>Distance inside which an <i>explosion</i> reads as its full recording.</summary>
    public const double ExplosionFullLoudnessDistanceMetres = 600.0;

    /// <summary>The fuelled-mishap blast distance band's nominal reference range at sea-level air density.</summary>
    public const double FueledExplosionReferenceRangeMetres = 45000.0;

    /// <summary>The crewed-thing blast distance band's nominal reference range at sea-level air density.</summary>
    public const double ThingExplosionReferenceRangeMetres = 12000.0;

    /// <summary>Loudness below this is not played at all.</summary>
    public const double MinAudibleGain = 0.01;

    /// <summary>The lowest level the engine band's volume drops to, at zero throttle.</summary>
    public const double EngineMinThrottleLevel = 0.35;

    /// <summary>Low-pass cutoff of distant sound at or inside <see cref="DistantMuffleOpenDistanceMetres"/> — no muffling.</summary>
    public const double DistantMuffleOpenCutoffHz = 21000.0;

    /// <summary>Low-pass cutoff of distant sound at or beyond <see cref="DistantMuffleFloorDistanceMetres"/>.</summary>
    public const double DistantMuffleFloorCutoffHz = 800.0;

    /// <summary>Distance at which distant muffling begins — nothing is muffled yet at or below this.</summary>
    public const double DistantMuffleOpenDistanceMetres = 100.0;

    /// <summary>Distance at which distant muffling reaches its full <see cref="DistantMuffleFloorCutoffHz"/>.</summary>
    public const double DistantMuffleFloorDistanceMetres = 6000.0;

    /// <summary>Reverb wet mix of distant sound at or beyond <see cref="DistantMuffleFloorDistanceMetres"/>.</summary>
    public const double DistantReverbMaxWet = 0.5;

    /// <summary>Least and most a source's pitch (see <see cref="DopplerPitchScale"/>) is ever scaled by.</summary>
    public const double DopplerMinPitchScale = 0.85;

    public const double DopplerMaxPitchScale = 1.15;

    /// <summary>
    /// Whether any audible sound propagates through air of this density at all. A NaN or negative
    /// density never does.
    /// </summary>
    public static bool Propagates(double airDensityKgM3) =>
        airDensityKgM3 >= MinPropagatingDensityKgM3;

    /// <summary>
    /// Quarter power of density over sea-level density, and 0 wherever no sound propagates,
    /// including NaN. Example: 4.9 kg/m³ is four times the reference and gives about 1.41; 0.0766
    /// kg/m³, a sixteenth of it, gives 0.5.
    /// </summary>
    public static double RangeFactor(double airDensityKgM3) =>
        Propagates(airDensityKgM3) ? Math.Pow(airDensityKgM3 / ReferenceAirDensityKgM3, 0.25) : 0.0;

    /// <summary>
    /// A source's effective audible distance — its reference-density range scaled by how much air
    /// there is to carry it (see <see cref="RangeFactor"/>).
    /// </summary>
    public static double AudibleRangeMetres(double referenceRangeMetres, double airDensityKgM3) =>
        referenceRangeMetres * RangeFactor(airDensityKgM3);

    /// <summary>
    /// Negative distances count as zero, so the delay is never negative; 680 m arrives 2 s late.
    /// </summary>
    public static double ArrivalDelaySeconds(double distanceMetres) =>
        Math.Max(distanceMetres, 0.0) / SpeedOfSoundMps;

    /// <summary>
    /// Silence when the audible range is not positive or the source is at or past it. Otherwise full
    /// loudness inside <paramref name="fullLoudnessDistanceMetres"/>, then an inverse-distance roll-off
    /// further out, scaled by the square root of the share of the audible range still left, so the
    /// sound fades to silence at its edge.
    /// </summary>
    public static double Loudness(double distanceMetres, double fullLoudnessDistanceMetres, double audibleRangeMetres)
    {
        // Covers air too thin to propagate, where the audible range is 0, and keeps the division
        // below off zero.
        if (audibleRangeMetres <= 0.0)
        {
            return 0.0;
        }
        var distance = Math.Max(distanceMetres, 0.0);
        // Checked after clamping, so a negative distance plays as if the source sat at the
        // listener.
        if (distance >= audibleRangeMetres)
        {
            return 0.0;
        }

        var inverseDistance = distance <= fullLoudnessDistanceMetres
            ? 1.0
            : fullLoudnessDistanceMetres / distance;
        // Example: full loudness at 180 m, range 22000 m, source at 1100 m gives 180/1100 ≈ 0.164
        // times √0.95 ≈ 0.975, about 0.16.
        var remainingCycle = 1.0 - distance / audibleRangeMetres;
        return inverseDistance * Math.Sqrt(remainingCycle);
    }

    /// <summary>The engine band's throttle-driven volume — see <see cref="EngineMinThrottleLevel"/>.</summary>
    public static double EngineThrottleLevel(double throttle) =>
        EngineMinThrottleLevel + 0.65 * Math.Clamp(throttle, 0.0, 1.0);

    /// <summary>
    /// Low-pass cutoff of distant sound, moving geometrically from <see cref="DistantMuffleOpenCutoffHz"/>
    /// to <see cref="DistantMuffleFloorCutoffHz"/> as the distance blend goes from 0 to 1.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The blend is logarithmic in distance rather than linear, so most of the muffling happens over
    /// the first stretch past <see cref="DistantMuffleOpenDistanceMetres"/>.
    /// </para>
    /// <para>
    /// A non-finite <paramref name="distanceMetres"/> lands exactly on
    /// <see cref="DistantMuffleFloorDistanceMetres"/>, so <c>NaN</c> never reaches the returned cutoff.
    /// </para>
    /// </remarks>
    public static double DistantMuffleCutoffHz(double distanceMetres)
    {
        var blend = DistanceBlend(distanceMetres);
        // Example: 100 m keeps 21000 Hz, 6000 m gives 800 Hz, and the blend midpoint near 775 m
        // gives √(21000·800) ≈ 4100 Hz.
        return DistantMuffleOpenCutoffHz * Math.Pow(DistantMuffleFloorCutoffHz / DistantMuffleOpenCutoffHz, blend);
    }

    /// <summary>
    /// Reverb wet mix of distant sound — <see cref="DistantReverbMaxWet"/> scaled by the same distance
    /// blend as <see cref="DistantMuffleCutoffHz"/>.
    /// </summary>
    public static double DistantReverbWet(double distanceMetres) =>
        DistantReverbMaxWet * DistanceBlend(distanceMetres);

    /// <summary>
    /// The shared log blend both distant tonality effects above sample off the <i>same</i> distance:
    /// 0 at or inside <see cref="DistantMuffleOpenDistanceMetres"/>, 1 at or beyond
    /// <see cref="DistantMuffleFloorDistanceMetres"/>; non-finite distances count as the floor.
    /// </summary>
    private static double DistanceBlend(double distanceMetres)
    {
        // Math.Clamp would pass NaN straight through, so non-finite values are routed to the floor
        // first; negative infinity lands there too, not at the open end.
        var clamped = double.IsFinite(distanceMetres)
            ? Math.Clamp(distanceMetres, DistantMuffleOpenDistanceMetres, DistantMuffleFloorDistanceMetres)
            : DistantMuffleFloorDistanceMetres;
        // Ratio of logs: 0 at 100 m, 1 at 6000 m, and 0.5 at about 775 m, the geometric midpoint.
        return Math.Log(clamped / DistantMuffleOpenDistanceMetres) / Math.Log(DistantMuffleFloorDistanceMetres / DistantMuffleOpenDistanceMetres);
    }

    /// <summary>
    /// Playback <c>pitch_scale</c> for a source moving at <paramref name="closingSpeedMps"/> directly
    /// along the listener→source line of sight (positive = approaching, negative = receding), clamped
    /// to [<see cref="DopplerMinPitchScale"/>, <see cref="DopplerMaxPitchScale"/>]. A non-finite speed
    /// leaves the pitch unchanged.
    /// </summary>
    /// <remarks>
    /// A divisor (speed of sound minus closing speed) at or below 17 m/s returns
    /// <see cref="DopplerMaxPitchScale"/> outright, so closing speeds near or past the speed of sound
    /// never divide by zero or turn the pitch negative.
    /// </remarks>
    public static double DopplerPitchScale(double closingSpeedMps)
    {
        // NaN or infinite speeds leave the pitch unchanged rather than pinning it to either clamp.
        if (!double.IsFinite(closingSpeedMps))
        {
            return 1.0;
        }
        var divisor = SpeedOfSoundMps - closingSpeedMps;
        // Any divisor up to about 295.7 m/s would clamp to the maximum anyway, so this early
        // return changes no result above 17 but keeps zero and negative divisors out of the
        // division.
        if (divisor <= 17.0)
        {
            return DopplerMaxPitchScale;
        }
        // Example: approaching at 34 m/s gives 340/306 ≈ 1.11; receding at 60 m/s gives 340/400 =
        // 0.85, exactly the minimum.
        return Math.Clamp(SpeedOfSoundMps / divisor, DopplerMinPitchScale, DopplerMaxPitchScale);
    }
}
