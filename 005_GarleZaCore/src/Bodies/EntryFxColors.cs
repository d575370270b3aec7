namespace GarleZa.Core.Bodies;

/// <summary>
/// Base single HDR color sampled by the entry shader. Each channel is in [0, 255];
/// the intensity goes through a 2^intensity scale to recover HDR-range brightness.
/// </summary>
public readonly record struct EntryFxColor(
    double R,
    double G,
    double B,
    double Intensity)
{
    /// <summary>
    /// For example, Intensity 1.4 gives about 2.64, so R 191 becomes 191 / 255 × 2.64 ≈ 1.98.
    /// Intensity 0 leaves the channel unscaled, and negative intensities dim it.
    /// </summary>
    public double Scale => Math.Pow(2, Intensity);
    public double LinearR => R / 255.0 * Scale;
    public double LinearG => G / 255.0 * Scale;
    public double LinearB => B / 255.0 * Scale;
}

/// <summary>
/// Bundle of base plasma colors, kept at full HDR range so the
/// headroom doesn't get silently compressed.
/// </summary>
public sealed record EntryFxColors
{
    /// <summary>
    /// One shared instance; init-only properties keep it unchanged, and `with` expressions produce
    /// modified copies.
    /// </summary>
    public static readonly EntryFxColors Default = new();

    public EntryFxColor Glow { get; init; } = new(191, 80, 50, 1.4);
    public EntryFxColor GlowHot { get; init; } = new(191, 90, 65, 2.5);
    public EntryFxColor TrailPrimary { get; init; } = new(191, 99, 72, 3.0);
    public EntryFxColor TrailSecondary { get; init; } = new(191, 70, 42, 1.5);
    public EntryFxColor TrailTertiary { get; init; } = new(74, 80, 191, 2.0);
    public EntryFxColor TrailStreak { get; init; } = new(74, 80, 191, 2.0);
    public EntryFxColor WrapLayer { get; init; } = new(69, 69, 191, 2.0);
    public EntryFxColor WrapStreak { get; init; } = new(191, 99, 72, 3.0);
    public EntryFxColor Shockwave { get; init; } = new(74, 90, 191, 3.0);
}

/// <summary>
/// Per-body knobs for the entry-shader effect computation.
/// </summary>
public sealed record EntryFxConfig
{
    public static readonly EntryFxConfig Default = new();

    public double StrengthMultiplier { get; init; } = 1.0;
    public double LengthMultiplier { get; init; } = 1.0;
    public double OpacityMultiplier { get; init; } = 1.0;
    public double GlowMultiplier { get; init; } = 1.0;
    public double WrapOpacityMultiplier { get; init; } = 1.0;
    public double WrapFresnelModifier { get; init; }
    public double TransitionOffset { get; init; }
    public double ParticleThreshold { get; init; } = 1800;
    public double StreakProbability { get; init; }
    public double StreakThreshold { get; init; }
    /// <summary>
    /// Every config built without an explicit Colors shares the same default palette instance.
    /// </summary>
    public EntryFxColors Colors { get; init; } = EntryFxColors.Default;

    /// <summary>
    /// Checks that every value is finite and that multipliers and the particle
    /// threshold are non-negative. Reports the first failing constraint message
    /// in <paramref name="error"/>, or <c>null</c> on success.
    /// </summary>
    public bool IsValid(out string? error)
    {
        // The else-if chain stops at the first failing check, so only one message is ever
        // reported, in declaration order.
        error = null;
        // The finiteness test is needed because NaN compares false against 0 and would otherwise
        // pass the sign check.
        if (!Finite(StrengthMultiplier) || StrengthMultiplier < 0)
        {
            error = "strengthMultiplier must be ≥ 0";
        }
        else if (!Finite(LengthMultiplier) || LengthMultiplier < 0)
        {
            error = "lengthMultiplier must be ≥ 0";
        }
        else if (!Finite(OpacityMultiplier) || OpacityMultiplier < 0)
        {
            error = "opacityMultiplier must be ≥ 0";
        }
        else if (!Finite(GlowMultiplier) || GlowMultiplier < 0)
        {
            error = "glowMultiplier must be ≥ 0";
        }
        else if (!Finite(WrapOpacityMultiplier) || WrapOpacityMultiplier < 0)
        {
            error = "wrapOpacityMultiplier must be ≥ 0";
        }
        else if (!Finite(WrapFresnelModifier))
        {
            error = "wrapFresnelModifier must be finite";
        }
        else if (!Finite(TransitionOffset))
        {
            error = "transitionOffset must be finite";
        }
        else if (!Finite(ParticleThreshold) || ParticleThreshold < 0)
        {
            error = "particleThreshold must be ≥ 0";
        }
        else if (!Finite(StreakProbability))
        {
            error = "streakProbability must be finite";
        }
        else if (!Finite(StreakThreshold))
        {
            error = "streakThreshold must be finite";
        }

        return error is null;
    }

    private static bool Finite(double value) => double.IsFinite(value);
}
