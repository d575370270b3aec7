namespace GarleZa.Core.Bodies;

/// <summary>
/// Day/night lighting for a procedural body. <see cref="DayLengthSeconds"/> sets the rotation period,
/// <see cref="PhaseRad"/> where in the day cycle the camera looks from.
/// </summary>
public sealed record BodyLighting
{
    /// <summary>The default for <see cref="DayLengthSeconds"/>. Zero means the body never rotates.</summary>
    public const double DefaultDayLengthSeconds = 0d;

    /// <summary>The default for <see cref="NightBrightness"/>: the night side's fraction of day brightness.</summary>
    public const double DefaultNightBrightness = 0.02;

    /// <summary>The default for <see cref="GroundNightBrightness"/>: the ground's night fraction.</summary>
    public const double DefaultGroundNightBrightness = 0.3;

    /// <summary>The default for <see cref="TerminatorSoftness"/>: the width of the terminator twilight.</summary>
    public const double DefaultTerminatorSoftness = 0.12;

    /// <summary>The shortest day length that is accepted, in seconds.</summary>
    public const double MinimumDayLengthSeconds = 60.0;

    /// <summary>The longest day the lit side clock counts, thirty days.</summary>
    public const double MaximumVisualDayLengthSeconds = 2_592_000.0;

    /// <summary>The default: lighting and terminator on, no rotation, default brightness and softness.</summary>
    public static BodyLighting Default { get; } = new();

    /// <summary>Whether lighting applies at all.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Whether the terminator twilight band is drawn.</summary>
    public bool Terminator { get; init; } = true;

    /// <summary>
    /// The body's own day in seconds: positive turns one way, negative the other, and zero (the default) is a
    /// body that never spins.
    /// </summary>
    public double DayLengthSeconds { get; init; } = DefaultDayLengthSeconds;

    /// <summary>Where in the body's day the camera looks from.</summary>
    public double PhaseRad { get; init; }

    /// <summary>The darkest the night side lets the colors go, as a fraction of what day brings, <c>0..1</c>.</summary>
    public double NightBrightness { get; init; } = DefaultNightBrightness;

    /// <summary>The darkest the ground lets the colors go, as a fraction of what day brings, <c>0..1</c>.</summary>
    public double GroundNightBrightness { get; init; } = DefaultGroundNightBrightness;

    /// <summary>The width of the terminator twilight, <c>0</c> (hard line) to <c>1</c> (half the body).</summary>
    public double TerminatorSoftness { get; init; } = DefaultTerminatorSoftness;

    /// <summary>
    /// Day length as the lit side clock counts it, in seconds: zero or a non-finite length is zero; other
    /// magnitudes are clamped between <see cref="MinimumDayLengthSeconds"/> and
    /// <see cref="MaximumVisualDayLengthSeconds"/>, keeping the sign.
    /// </summary>
    public double VisualDayLengthSeconds
    {
        get
        {
            var length = DayLengthSeconds;

            // Zero must stay zero, because clamping would raise it to MinimumDayLengthSeconds and
            // spin a body meant to stay still. NaN and the infinities also map to zero here, since
            // Math.Clamp would pass NaN through.
            if (!double.IsFinite(length) || length == 0.0)
            {
                return 0.0;
            }

            // The magnitude is clamped so both spin directions get the same range. For example,
            // -30 becomes -60, and 5,000,000 becomes 2,592,000.
            var magnitude = Math.Clamp(
                Math.Abs(length),
                MinimumDayLengthSeconds,
                MaximumVisualDayLengthSeconds
            );

            // The sign was dropped for the clamp and is restored here, so the turning direction
            // survives.
            return length < 0.0 ? -magnitude : magnitude;
        }
    }

    /// <summary>The first plain-language problem with these values, keyed the way the wire spells them, or nothing when they are all fine.</summary>
    public (string Key, string Message)? Issue()
    {
        // Checks run in a fixed order and only the first failure is reported. Nonzero lengths
        // under a minute are rejected here, while lengths over thirty days pass and are only
        // clamped in VisualDayLengthSeconds.
        if (!double.IsFinite(DayLengthSeconds) || (DayLengthSeconds != 0.0 && Math.Abs(DayLengthSeconds) < MinimumDayLengthSeconds))
        {
            return ("dayLengthSeconds", $"must be 0 (face the star) or at least {MinimumDayLengthSeconds:0} seconds either way (negative turns the other way)");
        }

        if (!double.IsFinite(PhaseRad))
        {
            return ("phaseRad", "must be a finite number");
        }

        if (!InUnit(NightBrightness))
        {
            return ("nightBrightness", "must be between 0 and 1");
        }

        if (!InUnit(GroundNightBrightness))
        {
            return ("groundNightBrightness", "must be between 0 and 1");
        }

        if (!InUnit(TerminatorSoftness))
        {
            return ("terminatorSoftness", "must be between 0 and 1");
        }

        return null;
    }

    /// <summary>
    /// NaN fails both comparisons, so it counts as out of range, as do the infinities.
    /// </summary>
    private static bool InUnit(double value) =>
        value is >= 0.0 and <= 1.0;
}
