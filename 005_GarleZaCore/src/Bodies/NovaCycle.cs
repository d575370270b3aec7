namespace GarleZa.Core.Bodies;

using System;

/// <summary>A recurrent abrupt-brightening event, authored on a star. Only <see cref="CycleSeconds"/> must be positive for a cycle
/// to exist.</summary>
public readonly struct NovaDef
{
    /// <summary>The default length of one displayed cycle.</summary>
    public const double DefaultCycleSeconds = 300;
    /// <summary>The default rise time, long enough never to show as a single-frame flash.</summary>
    public const double DefaultRiseSeconds = 1;
    /// <summary>The default decline time.</summary>
    public const double DefaultDeclineSeconds = 25;
    /// <summary>The default peak brightening, in magnitudes.</summary>
    public const double DefaultPeakBrighteningMagnitudes = 8.0;

    public NovaDef()
    {
    }

    public double RecurrenceYears { get; init; }

    public double LastEruptionYear { get; init; }

    public double CycleSeconds { get; init; } = DefaultCycleSeconds;

    public double RiseSeconds { get; init; } = DefaultRiseSeconds;

    public double DeclineSeconds { get; init; } = DefaultDeclineSeconds;

    public double PeakBrighteningMagnitudes { get; init; } = DefaultPeakBrighteningMagnitudes;

    /// <summary>An offset added to the sample time, shifting where the cycle starts.</summary>
    public double PhaseSeconds { get; init; }
}

/// <summary>The brightness a nova contributes at a time, and its shell front. Exactly reproducible at any time, so a scrubbed or
/// replayed timeline never drifts and needs no record of earlier samples.</summary>
public static class NovaCycle
{
    private const double DeclineEFolds = 4;

    /// <summary>One cycle at <paramref name="seconds"/>: never negative, and <c>Active=false</c> outside the active phase so nothing
    /// renders between outbursts.</summary>
    public static State Sample(in NovaDef nova, double seconds)
    {
        double cycle = nova.CycleSeconds;
        // Rise and decline are floored at a millisecond so the divisions below stay finite for
        // zero or negative authored times.
        double rise = Math.Max(nova.RiseSeconds, 1e-3);
        double decline = Math.Max(nova.DeclineSeconds, 1e-3);
        // The negated test also rejects a NaN cycle.
        if (!(cycle > 0) || !double.IsFinite(seconds)) return new State(0, 0, 0, Since: -1);
        double phase = (seconds + nova.PhaseSeconds) % cycle;
        // The remainder keeps the sign of the dividend, so negative times are wrapped back into
        // [0, cycle).
        if (phase < 0) phase += cycle;
        double activeSeconds = rise + decline;
        // When rise plus decline reaches the cycle length, this return is never taken and the
        // outburst is cut off at the next cycle start.
        if (phase >= activeSeconds) return new State(0, 0, 0, Since: -1);

        double brightness;
        double terminalBrightness = Math.Exp(-DeclineEFolds);
        if (phase < rise)
        {
            double u = phase / rise;
            // This smoothstep starts from the baseline with zero slope and reaches exactly 1 at
            // the end of the rise.
            double ease = u * u * (3 - 2 * u);
            brightness = ease;
        }
        else
        {
            double u = (phase - rise) / decline;
            // The decay is rescaled so it runs from exactly 1 at the peak to exactly 0 at the end
            // of decline, instead of stopping at e^-4, about 0.018. Halfway through, (0.135 -
            // 0.018) / 0.982 gives about 0.119.
            brightness = (Math.Exp(-DeclineEFolds * u) - terminalBrightness) / (1 - terminalBrightness);
        }

        // The shell front moves fastest early and decelerates as it sweeps outward, fading as it goes.
        double travel = phase / activeSeconds;
        // This is a quadratic ease-out: halfway through the active phase the shell is at 0.75 of
        // its expansion.
        double radius = 1 - (1 - travel) * (1 - travel);
        // A bounded early opacity widening: opaque at the event, with 4% of the active phase to thin away rather than go instantly.
        double fade = Math.Min(1, travel / 0.04);
        // A smoothstepped fade-in times a linear fade-out makes alpha 0 at both ends of the active
        // phase.
        double alpha = fade * fade * (3 - 2 * fade) * (1 - travel);
        return new State(brightness, radius, alpha, Since: phase);
    }

    /// <summary>The flux factor a timeline multiplies this star's own brightness by. <see cref="NovaDef.PeakBrighteningMagnitudes"/>
    /// sets the peak; out-of-range brightness clamps rather than asserting.</summary>
    public static double FluxFactor(in NovaDef nova, double brightness)
        => Math.Pow(10, 0.4 * nova.PeakBrighteningMagnitudes * Math.Clamp(brightness, 0, 1));

    /// <param name="Brightness">0 outside the event; 1 at peak.</param>
    /// <param name="ShellRadius">Fraction of the shell's own displayed expansion, its leading edge decelerating.</param>
    /// <param name="ShellAlpha">0 at the event itself, rising over the first part of the active phase, then fading as the shell
    /// expands.</param>
    /// <param name="Since">Seconds into this cycle's own active phase, for a reader that wants to distinguish onset from decline.</param>
    public readonly record struct State(double Brightness, double ShellRadius, double ShellAlpha, double Since)
    {
        /// <summary>
        /// Inactive states carry Since -1, so a phase of exactly 0 still counts as active.
        /// </summary>
        public bool Active => Since >= 0;
    }
}
