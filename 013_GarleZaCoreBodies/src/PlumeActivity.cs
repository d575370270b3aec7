using System;

namespace GarleZa.Core.Bodies
{
    /// <summary>Whether a plume is continuously lit or comes and goes on its own.</summary>
    public enum PlumeActivityMode
    {
        /// <summary>Always fully lit — the source you aimed at the body.</summary>
        Steady = 0,
        /// <summary>Brief eruptions on a slow beat, quiet in between.</summary>
        Episodic = 1,
    }

    /// <summary>How bright a plume is right now. Pure data, handed to the renderer.</summary>
    public readonly record struct PlumeState(float Intensity, float Strength)
    {
        public static readonly PlumeState Full = new(1f, 1f);
        public static readonly PlumeState Quiet = new(0f, 0f);
    }

    /// <summary>
    /// When a plume is lit. Steady is what a plume without activity is: it never
    /// checks the clock, so its pixels are exactly what they always were.
    /// Episodic splits time into fixed cycles and gives each one its own eruption,
    /// so a plume can stay quiet for half an hour between jets.
    /// </summary>
    public sealed record PlumeActivity
    {
        public const double MinPeriodSeconds = 10.0;
        public const double MaxPeriodSeconds = 1e7;
        public const double MinActiveFraction = 0.01;
        public const double MaxRampSeconds = 1e6;
        public const double MaxStrengthVariation = 0.9;
        public const double MaxQuietLevel = 0.95;

        public static readonly PlumeActivity Steady = new();

        /// <summary>Steady, or Episodic.</summary>
        public PlumeActivityMode Mode { get; init; } = PlumeActivityMode.Steady;

        /// <summary>Seconds between starts of successive cycles. Clamped to at least 10s so
        /// a runaway value cannot turn a plume into a strobe.</summary>
        public double PeriodSeconds { get; init; } = 3600.0;

        /// <summary>Length of an eruption as a fraction of the period, 0–1.</summary>
        public double ActiveFraction { get; init; } = 0.3;

        /// <summary>Chance 0–1 that any given cycle erupts at all.</summary>
        public double Chance { get; init; } = 1.0;

        /// <summary>0 = metronome regular; 1 = each cycle's length and when it starts vary most.</summary>
        public double Randomness { get; init; } = 0.5;

        /// <summary>Fade in/out at each end of an eruption, in seconds.</summary>
        public double RampSeconds { get; init; } = 60.0;

        /// <summary>How much each eruption's strength may drift from configured strength (0–1).</summary>
        public double StrengthVariation { get; init; } = 0.3;

        /// <summary>Brightness while a plume is between eruptions (0 off, 1 steady).</summary>
        public double QuietLevel { get; init; } = 0.0;

        public bool IsEpisodic => Mode == PlumeActivityMode.Episodic;

        /// <summary>
        /// This uses the same offset and floor as Episode, so the index names the cycle whose
        /// eruption Evaluate shows.
        /// </summary>
        public long CycleIndex(double simSeconds, ulong key)
        {
            if (!IsEpisodic)
            {
                return 0;
            }
            double period = ClampedPeriod;
            double offset = PlumeHash.Unit(key, PlumeHash.OffsetSalt) * period;
            return (long)Math.Floor((simSeconds + offset) / period);
        }

        public PlumeState Evaluate(double simSeconds, ulong key)
        {
            if (!IsEpisodic)
            {
                return PlumeState.Full;
            }
            double quiet = double.IsFinite(QuietLevel) ? Math.Clamp(QuietLevel, 0.0, 1.0) : 0;
            PlumeState episode = Episode(simSeconds, key);
            if (quiet <= 0)
            {
                return episode;
            }
            // The quiet level lifts the floor without capping the peak. For example, quiet 0.2
            // with episode intensity 0.5 gives 0.6. Strength passes through unchanged, so it stays
            // 0 between eruptions.
            return new PlumeState((float)(quiet + (1.0 - quiet) * episode.Intensity), episode.Strength);
        }

        private PlumeState Episode(double simSeconds, ulong key)
        {
            // Non-finite time reads as quiet rather than letting NaN reach the renderer.
            if (!double.IsFinite(simSeconds))
            {
                return PlumeState.Quiet;
            }
            double period = ClampedPeriod;
            // A per-key offset in [0, period) shifts where cycles begin, so plumes with different
            // keys do not erupt in step. This must match CycleIndex exactly.
            double offset = PlumeHash.Unit(key, PlumeHash.OffsetSalt) * period;
            // Floor keeps cycle numbering continuous below zero. For example, with period 3600,
            // offset 900 and t 3000, the cycle is 1 and it starts at 2700.
            long cycle = (long)Math.Floor((simSeconds + offset) / period);
            double cycleStart = cycle * period - offset;
            // Mixing the cycle into the key gives each cycle its own draws for chance, length,
            // start and strength.
            ulong identity = PlumeHash.Mix(key, (ulong)cycle);
            // Unit is below 1, so Chance 1 always erupts and Chance 0 never does.
            if (PlumeHash.Unit(identity, PlumeHash.ChanceSalt) >= Math.Clamp(Chance, 0.0, 1.0))
            {
                return PlumeState.Quiet;
            }
            double randomness = Math.Clamp(Randomness, 0.0, 1.0);
            double fraction = Math.Clamp(ActiveFraction, 0.0, 1.0);
            // The jitter lies in [-0.8r, 0.8r). For example, fraction 0.3 with r 0.5 gives a
            // length between 0.18 and 0.42 of the period.
            double lengthJitter = (PlumeHash.Unit(identity, PlumeHash.LengthSalt) * 2.0 - 1.0) * 0.8 * randomness;
            double episodeLength = Math.Clamp(fraction * (1.0 + lengthJitter), 0.0, 1.0) * period;
            if (episodeLength <= 0.0)
            {
                return PlumeState.Quiet;
            }
            // The start may slide only across the slack left after the eruption's length, so an
            // eruption never crosses into the next cycle. With randomness 0, every eruption begins
            // at its cycle start.
            double position = cycleStart + randomness * PlumeHash.Unit(identity, PlumeHash.StartSalt) * (period - episodeLength);
            double end = position + episodeLength;
            if (simSeconds < position || simSeconds >= end)
            {
                return PlumeState.Quiet;
            }
            // The ramp is capped at half the length, so fade-in and fade-out can meet at the
            // midpoint but never overlap past it.
            double ramp = Math.Clamp(RampSeconds, 0.0, episodeLength * 0.5);
            double fadeIn = ramp > 0.0 ? Smooth((simSeconds - position) / ramp) : 1.0;
            double fadeOut = ramp > 0.0 ? Smooth((end - simSeconds) / ramp) : 1.0;
            // The drawn strength lies in (1 - v, 1]. For example, v 0.3 gives a strength from 0.7
            // to 1.
            double eruptionStrength = 1.0 - Math.Clamp(StrengthVariation, 0.0, 1.0) * PlumeHash.Unit(identity, PlumeHash.StrengthSalt);
            return new PlumeState((float)Math.Min(fadeIn, fadeOut), (float)eruptionStrength);
        }

        private double ClampedPeriod
        {
            get
            {
                // Math.Clamp would let NaN through, so a non-finite period falls back to the
                // minimum.
                if (!double.IsFinite(PeriodSeconds))
                {
                    return MinPeriodSeconds;
                }
                return Math.Clamp(PeriodSeconds, MinPeriodSeconds, MaxPeriodSeconds);
            }
        }

        private static double Smooth(double x)
        {
            x = Math.Clamp(x, 0.0, 1.0);
            // Smoothstep runs from 0 to 1 with zero slope at both ends. For example, 0.5 maps to
            // 0.5.
            return x * x * (3.0 - 2.0 * x);
        }
    }

    /// <summary>
    /// Everything here is a pure function of (time, plume key), so no state is carried
    /// between frames and nothing depends on when a frame happens to be rendered. Two
    /// plumes with the same key have the same cycles.
    /// </summary>
    public static class PlumeHash
    {
        internal const ulong OffsetSalt = 1369956607UL;
        internal const ulong ChanceSalt = 3299462673UL;
        internal const ulong LengthSalt = 2004593UL;
        internal const ulong StartSalt = 358951UL;
        internal const ulong StrengthSalt = 92182039UL;
        internal const ulong AngleSalt = 693779UL;

        /// <summary>Well-mixed 64-bit hash of (a, b).</summary>
        public static ulong Mix(ulong a, ulong b)
        {
            // Adding 1 to b keeps b equal to 0 from dropping the multiplier. The constants are
            // those of the SplitMix64 finalizer.
            ulong x = a + 0x9E3779B97F4A7C15UL * (b + 1UL);
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            return x ^ (x >> 31);
        }

        /// <summary>A deterministic number in [0, 1) for this key and salt.</summary>
        public static double Unit(ulong key, ulong salt)
        {
            const double FromBits = 1.0 / (1UL << 53);
            // The top 53 bits fill a double's mantissa exactly, so the result lies in [0, 1).
            return (Mix(key, salt) >> 11) * FromBits;
        }
    }

    public sealed record PlumeSpec
    {
        public const double MaxTiltRad = 0.6;
        public const int MaxNameLength = 40;

        public string Name { get; init; }
        public string Preset { get; init; }
        public double AngleRad { get; init; }
        public double TiltRad { get; init; }
        public PlumeLook Look { get; init; } = PlumePresets.Prometheus.Look;
        public PlumeActivity Activity { get; init; } = PlumeActivity.Steady;
    }

    public sealed record PlumeScatter
    {
        public const int MaxCount = 64;
        public const double MaxSizeVariation = 0.9;

        public string Preset { get; init; }
        public int Count { get; init; } = 4;
        public int Seed { get; init; } = 1;
        public double MinSpacingRad { get; init; } = 0.2;
        public double? ArcCenterRad { get; init; }
        public double ArcWidthRad { get; init; } = Math.PI * 2.0;
        public double SizeVariation { get; init; } = 0.4;
        public double TiltVariationRad { get; init; } = 0.08;
        public bool Roam { get; init; }
        public PlumeLook Look { get; init; } = PlumePresets.Prometheus.Look;
        public PlumeActivity Activity { get; init; } = PlumeActivity.Steady;

        public (double Center, double Width) Arc
        {
            get
            {
                double? center = ArcCenterRad;
                // The negated comparison also sends a NaN width to the full circle.
                if (!center.HasValue || !double.IsFinite(center.GetValueOrDefault()) || !(ArcWidthRad < 2.0 * Math.PI))
                {
                    return (0.0, 2.0 * Math.PI);
                }
                // A negative width becomes 0.
                return (center.GetValueOrDefault(), Math.Max(0.0, ArcWidthRad));
            }
        }
    }

    public sealed record PlumePreset(string Id, string Label, string Description, PlumeLook Look, PlumeActivity Activity);
}
