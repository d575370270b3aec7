/*
 * Turns parachute speed into a pitch scale. It also turns a stream length and a fraction into a
 * playback end time, which FadeGain uses with the current position to fade the sound out over its
 * final 0.12 seconds.
 */
namespace GarleZa.Engine.Audio;

public static class ParachuteAudioMix
{
    public const float MinimumPitchScale = 0.85f;
    public const float MaximumPitchScale = 1.12f;
    public const double FullPitchSpeedMps = 120;
    public const double InitialPlaybackFraction = 1.0;
    public const double FullPlaybackFraction = 0.5;
    public const double FadeOutSourceSeconds = 0.12;

    public static float PitchScale(double speedMps)
    {
        if (!double.IsFinite(speedMps) || speedMps <= 0)
            return MinimumPitchScale;

        double loudness = Math.Clamp(
            speedMps / FullPitchSpeedMps,
            0,
            1);
        // Smoothstep on the clamped ratio: 60 m/s gives 0.5, so pitch is 0.85 + 0.27 × 0.5 =
        // 0.985, and 120 m/s or more gives 1.12.
        double smooth = loudness * loudness * (3 - 2 * loudness);

        return (float)(MinimumPitchScale +
            (MaximumPitchScale - MinimumPitchScale) * smooth);
    }

    public static double PlaybackEndSeconds(
        double streamLengthSeconds,
        double playbackFraction)
    {
        if (!double.IsFinite(streamLengthSeconds) ||
            !double.IsFinite(playbackFraction) ||
            streamLengthSeconds <= 0 || playbackFraction <= 0)
        {
            return 0;
        }

        // Fractions above 1 play the whole stream; a 4 s stream at 0.5 ends at 2 s.
        return streamLengthSeconds * Math.Clamp(playbackFraction, 0, 1);
    }

    public static double FadeGain(
        double playbackPositionSeconds,
        double playbackEndSeconds)
    {
        if (!double.IsFinite(playbackEndSeconds) || playbackEndSeconds <= 0)
            return 0;
        if (!double.IsFinite(playbackPositionSeconds) ||
            playbackPositionSeconds <= 0)
        {
            // A position that is not finite or not yet positive counts as the start, at full gain.
            return 1;
        }

        double fadeStart = Math.Max(
            0,
            playbackEndSeconds - FadeOutSourceSeconds);
        if (playbackPositionSeconds <= fadeStart)
            return 1;
        if (playbackPositionSeconds >= playbackEndSeconds)
            return 0;

        // The remaining share of the fade is smoothstepped: with the end at 2.0 s and the position
        // at 1.94 s, fadeStart is 1.88 and 0.06 / 0.12 = 0.5, so the gain is 0.5.
        double remaining = (playbackEndSeconds - playbackPositionSeconds) /
            (playbackEndSeconds - fadeStart);
        return remaining * remaining * (3 - 2 * remaining);
    }
}
