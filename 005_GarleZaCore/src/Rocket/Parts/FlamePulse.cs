namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// Flame pulse animation, timed against the simulation clock, and how it is softened while the
/// simulation runs under time warp.
/// </summary>
public static class FlamePulse
{
    /// <summary>Lit time assumed when a length is left unset.</summary>
    public const double DefaultLength = 0.3d;

    /// <summary>Shortest flash cadence honoured, in seconds.</summary>
    public const double MinInterval = 0.05d;

    /// <summary>Shortest lit time of a flash, in seconds.</summary>
    public const double MinLength = 0.05d;

    /// <summary>Age reported between flashes, when the flash is out of sight.</summary>
    public const float Idle = 2f;

    /// <summary>Hardest a plume's flash cadence renders while warping, however fast its engine flashes.</summary>
    public const double MaxWarpedFlashesPerSecond = 3d;

    /// <summary>
    /// The least of a flashing flame left glowing once a warp smears it, so the plume holds a thin
    /// continuous glow instead of going dark mid-warp.
    /// </summary>
    public const float MinSmearGlow = 0.3f;

    /// <summary>Mean of the flash curve over a whole period, for the profile with no floor.</summary>
    public const float MeanFlashBrightness = 0.30451f;

    /// <summary>
    /// Position of a plume's flash at <paramref name="seconds"/>: 0 to 1 through the lit part of each
    /// interval, <see cref="Idle"/> between flashes, or <c>-1</c> when the style does not pulse.
    /// </summary>
    public static float Age(FlameStyle style, double seconds)
    {
        if (!style.IsPulsed)
        {
            return -1f;
        }

        var interval = Math.Max(style.PulseInterval, MinInterval);
        // The lit time never exceeds the interval, so a flash fills at most the whole period.
        var pulseLength = Math.Clamp(style.PulseLength, MinLength, interval);
        // % keeps the sign of negative times. The shift below puts local in [0, interval), e.g.
        // -0.25 with interval 1 becomes 0.75.
        var local = (seconds + style.PulseOffset) % interval;
        if (local < 0d)
        {
            local += interval;
        }

        // Interval 1 and length 0.3: local 0.15 gives age 0.5, local 0.5 gives Idle.
        return local < pulseLength ? (float)(local / pulseLength) : Idle;
    }

    /// <summary>Shortest flash cadence among the plumes rendered with a pulsed style, or infinity if none pulses.</summary>
    public static double ShortestInterval(FlameStyle engineStyle)
    {
        var result = double.PositiveInfinity;
        foreach (var outlet in engineStyle.Plumes)
        {
            var style = engineStyle.StyleOf(outlet);
            if (style.IsPulsed)
            {
                // Uses the same 0.05 s floor as Age, so the cadence matches what renders.
                result = Math.Min(result, Math.Max(style.PulseInterval, MinInterval));
            }
        }

        return result;
    }

    /// <summary>
    /// The flash speedup a warp renders for a flash cadence: 1 unwarped, otherwise the warp rate capped
    /// so the flashes stay at or below <see cref="MaxWarpedFlashesPerSecond"/>. A non-finite interval
    /// leaves it at 1.
    /// </summary>
    public static double WarpSpeedup(double interval, double warpRate)
    {
        // Written as a negation so a NaN warp rate also counts as unwarped.
        if (!(warpRate > 1d))
        {
            return 1d;
        }

        if (double.IsInfinity(interval) || double.IsNaN(interval))
        {
            return 1d;
        }

        // Caps the speedup at 3 flashes per real second, e.g. interval 0.5 caps at 1.5. A cadence
        // already faster than 3 per second, such as 0.1 s, is not sped up at all.
        var cap = Math.Max(1d, MaxWarpedFlashesPerSecond * Math.Max(interval, MinInterval));
        return Math.Min(warpRate, cap);
    }

    /// <summary>
    /// The warp-smear factor, 0 unwarped rising to 1 once the warp rate is twice the rendered flash speedup.
    /// </summary>
    public static float Smear(FlameStyle style, double engineInterval, double warpRate)
    {
        if (!style.IsPulsed || !(warpRate > 1d))
        {
            return 0f;
        }

        var speedup = WarpSpeedup(engineInterval, warpRate);
        // Interval 1 caps the speedup at 3: warp 3 gives 0, warp 4.5 gives 0.5, warp 6 and above
        // gives 1.
        return (float)Math.Clamp(warpRate / speedup - 1d, 0d, 1d);
    }

    /// <summary>
    /// Age to render at <paramref name="seconds"/> under a warp smear: the real age, except for a pulsed
    /// style at full smear, which stays at <see cref="Idle"/>.
    /// </summary>
    public static float WarpedAge(FlameStyle style, double seconds, float smear)
    {
        if (!style.IsPulsed || !(smear >= 1f))
        {
            return Age(style, seconds);
        }

        // Held at Idle, Brightness returns the floor, which WarpedFloor has lifted, so a fully
        // smeared flame glows steadily.
        return Idle;
    }

    /// <summary>
    /// Dimmest the render may leave a flash at smear in [0,1]: the style's floor unwarped, lifted toward
    /// the flash's mean brightness (at least <see cref="MinSmearGlow"/>) as the smear grows.
    /// </summary>
    public static float WarpedFloor(FlameStyle style, float smear)
    {
        if (!style.IsPulsed)
        {
            return 0f;
        }

        var floor = (float)Math.Clamp(style.PulseFloor, 0d, 1d);
        // Zero or NaN smear keeps the unwarped floor.
        if (!(smear > 0f))
        {
            return floor;
        }

        // Mean of the unwarped flash this lift replaces.
        var interval = Math.Max(style.PulseInterval, MinInterval);
        var pulseLength = (float)(Math.Clamp(style.PulseLength, MinLength, interval) / interval);
        // E.g. floor 0, interval 1, length 0.3: the mean is 0.091, raised to the 0.3 glow minimum.
        // Floor 0.5 gives 0.546.
        var open = Math.Clamp(floor + (1f - floor) * pulseLength * MeanFlashBrightness, MinSmearGlow, 1f);
        // Linear in smear: floor 0, open 0.3 and smear 0.5 give 0.15.
        return floor + (open - floor) * Math.Min(smear, 1f);
    }

    /// <summary>
    /// A plume's flash brightness at its age with the given floor; -1 (no pulse) reads 1.
    /// </summary>
    public static float Brightness(float age, float floor)
    {
        if (age < 0f)
        {
            return 1f;
        }

        floor = Math.Clamp(floor, 0f, 1f);
        if (age > 1f)
        {
            // Idle age lands here, so between flashes the flame shows the floor.
            return floor;
        }

        // Linear rise over the first 6% of the flash, then a quadratic fall to the floor at age 1,
        // e.g. age 0.5 with floor 0 gives 0.25.
        var attack = Math.Min(age / 0.06f, 1f);
        var decay = (1f - age) * (1f - age);
        return floor + (1f - floor) * attack * decay;
    }

    /// <summary>
    /// The time-averaged share of a pulsed plume's presence, floor through lit part; 1 for a style that does not pulse.
    /// </summary>
    public static float PresenceShare(FlameStyle style)
    {
        if (!style.IsPulsed)
        {
            return 1f;
        }

        var interval = Math.Max(style.PulseInterval, MinInterval);
        var pulseLength = (float)(Math.Clamp(style.PulseLength, MinLength, interval) / interval);
        var floor = (float)Math.Clamp(style.PulseFloor, 0d, 1d);
        // E.g. floor 0.2 and lit share 0.3 give 0.2 + 0.8 × 0.3 = 0.44.
        return floor + (1f - floor) * pulseLength;
    }
}
