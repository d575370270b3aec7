/*
 * Computes target gains for Earth's green-land, ocean and wind ambience beds from how high the
 * vessel sits above whatever supports it. It also eases applied gains toward their targets and
 * derives loop-crossfade gains. Each biome method rejects a degenerate position and classifies the
 * vessel's angle around its primary with IsOceanAt. It then defers to SurfaceGain, whose clearance
 * is shaped by GainForClearance.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Engine.Audio;

/// <summary>Pure target rules and envelopes for all loaded terrestrial biome beds.</summary>
public static class SurfaceAmbienceMix
{
    public const string EarthBodyId = "earth";
    public const double WindAtmosphereMinSurfaceDensity = 0.01;
    public const double FullVolumeClearanceMetres = 5;
    public const double SilentClearanceMetres = 400;
    public const double FadeInSeconds = 2;
    public const double FadeOutSeconds = 4;
    public const double LoopCrossfadeSeconds = 5;
    public const double UnderwaterFadeInSeconds = 3;
    public const double UnderwaterFadeOutSeconds = 1.5;

    public readonly record struct CrossfadeGains(double Current, double Next);

    public static double EarthGreenBiomeGain(WorldState world, Vessel vessel)
    {
        var body = vessel.PrimaryBody;
        if (body.Id != EarthBodyId) return 0;
        var position = vessel.State.Position;
        var radius = position.Length;
        // A zero or non-finite radius has no usable angle.
        if (radius <= 1e-6 || !double.IsFinite(radius)) return 0;
        // The position is treated as body-centred, since SurfaceGain compares its length with the
        // body's radii.
        var theta = Math.Atan2(position.Y, position.X);
        if (body.IsOceanAt(theta)) return 0;
        return SurfaceGain(world, vessel, theta, radius);
    }

    /// <summary>
    /// Unlike the green bed, this is not limited to Earth: any body whose IsOceanAt reports ocean
    /// at this angle qualifies.
    /// </summary>
    public static double OceanBiomeGain(WorldState world, Vessel vessel)
    {
        var body = vessel.PrimaryBody;
        var position = vessel.State.Position;
        var radius = position.Length;
        if (radius <= 1e-6 || !double.IsFinite(radius)) return 0;
        var theta = Math.Atan2(position.Y, position.X);
        if (!body.IsOceanAt(theta)) return 0;
        return SurfaceGain(world, vessel, theta, radius);
    }

    /// <summary>Wind over solid bodies with enough atmosphere; on Earth only over its
    /// ice or desert land, and never over a gas body.</summary>
    public static double WindBiomeGain(WorldState world, Vessel vessel, bool earthIceOrDesert)
    {
        var body = vessel.PrimaryBody;
        if (body.Gas is not null || body.Atmosphere is not { } atmosphere
            || atmosphere.SurfaceDensity < WindAtmosphereMinSurfaceDensity) return 0;
        var position = vessel.State.Position;
        var radius = position.Length;
        if (radius <= 1e-6 || !double.IsFinite(radius)) return 0;
        var theta = Math.Atan2(position.Y, position.X);
        // On Earth, wind plays only where the caller flags ice or desert and the angle is not
        // ocean. Other bodies ignore the flag.
        if (body.Id == EarthBodyId && (!earthIceOrDesert || body.IsOceanAt(theta))) return 0;
        return SurfaceGain(world, vessel, theta, radius);
    }

    public static double GainForClearance(double clearanceMetres)
    {
        if (!double.IsFinite(clearanceMetres)) return 0;
        if (clearanceMetres <= FullVolumeClearanceMetres) return 1;
        if (clearanceMetres >= SilentClearanceMetres) return 0;
        var progress = (clearanceMetres - FullVolumeClearanceMetres)
            / (SilentClearanceMetres - FullVolumeClearanceMetres);
        // Smoothstep between 5 m and 400 m. At 202.5 m, progress is 0.5, dissolved is 0.5 and the
        // gain is 0.5.
        var dissolved = progress * progress * (3 - 2 * progress);
        return 1 - dissolved;
    }

    public static double AdvanceGain(double current, double target, double deltaSeconds)
    {
        current = Math.Clamp(current, 0, 1);
        target = Math.Clamp(target, 0, 1);
        if (!double.IsFinite(deltaSeconds) || deltaSeconds <= 0) return current;
        // A full fade in takes 2 s and a full fade out takes 4 s.
        return AudioGain.Slew(current, target, deltaSeconds, FadeInSeconds, FadeOutSeconds);
    }

    public static double CrossfadeProgress(double playbackSeconds,
        double streamLengthSeconds)
    {
        if (!double.IsFinite(playbackSeconds) || !double.IsFinite(streamLengthSeconds)
            || streamLengthSeconds <= LoopCrossfadeSeconds) return 0;
        // For a 60 s stream the fade starts at 55 s, so 57.5 s gives progress 0.5. Streams of 5 s
        // or less never crossfade.
        var fadeStart = streamLengthSeconds - LoopCrossfadeSeconds;
        return Math.Clamp((playbackSeconds - fadeStart)
            / LoopCrossfadeSeconds, 0, 1);
    }

    public static CrossfadeGains EqualPowerGains(double progress)
    {
        // Cos² + sin² = 1 keeps the summed power constant. At progress 0.5 both gains are about
        // 0.707.
        var angle = Math.Clamp(progress, 0, 1) * Math.PI * 0.5;
        return new(Math.Cos(angle), Math.Sin(angle));
    }

    static double SurfaceGain(WorldState world, Vessel vessel, double theta, double radius)
    {
        var body = vessel.PrimaryBody;
        // A cheap distance built from the body's maximum surface-radius bound, the highest
        // structure deck and the vessel's half height. When it is already 400 m or more, the
        // detailed SupportClearance query is skipped.
        var proximity = radius - body.MaxSurfaceRadiusUpperBound
            - SurfaceContactResolver.MaxStructureDeckTop(world, body)
            - SurfaceContactResolver.EffectiveContactHalfHeight(vessel);
        if (proximity >= SilentClearanceMetres) return 0;
        var clearance = SurfaceContactResolver.SupportClearance(
            world, vessel, theta, radius);
        // Over ocean the sea surface also counts as support and the smaller clearance wins, so a
        // vessel afloat above a deep seabed still hears the bed.
        if (body.Water is { } water && body.IsOceanAt(theta))
            clearance = Math.Min(clearance,
                radius - body.Radius - water.SeaLevel
                    - SurfaceContactResolver.EffectiveContactHalfHeight(vessel));
        return GainForClearance(clearance);
    }
}
