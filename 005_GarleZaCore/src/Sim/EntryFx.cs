/*
 * Turns a vessel's speed and its primary body's atmosphere into an effect strength and a 0–1
 * plasma state. Evaluate feeds State and RawScalar into TargetStrength. RibbonAlphaRamp and
 * RimHaloLevel derive shader levels from that strength and state, and Smooth eases a shown
 * strength toward a target over dt. EntryFxNoise gives repeatable smooth noise for each channel.
 */
using System;
using GarleZa.Core.Bodies;

namespace GarleZa.Core.Sim;

public static class EntryFxModel
{
    public const double StrengthBase = 2800;
    public const double ShaderScale = 4000;
    public const double TrailOnsetStrength = 50;
    public const double BowshockOnsetStrength = 1000;
    public const double BowshockFullStrength = 2200;
    public const double RimVeilGain = .35;

    // A merely supersonic craft creates no incandescent shock.
    public const double SpeedOfSoundMps = 340;
    public const double StateStartMach = 6, StateFullMach = 9;
    public const double MachFxStartMach = 1, MachFxFullMach = 2.5;
    public const double MachFadeDensityLow = .0875, MachFadeDensityHigh = .25;
    public const double CondensationDamping = .13;
    public const double DynamicPressureBoostPerPa = .01;
    public const double DynamicPressureBoostMax = .2;

    public readonly record struct Sample(
        double Strength, double State, double EntrySpeedMps, double DynamicPressurePa);

    /// <summary>
    /// Without an atmosphere every field is zero. The heating flag picks whether speed is rescaled
    /// from the body's system scale or from full scale. Dynamic pressure uses the raw speed and the
    /// local density, not the rescaled speed.
    /// </summary>
    public static Sample Evaluate(Vessel vessel)
    {
        var body = vessel.PrimaryBody;
        var atmosphere = body.Atmosphere;
        if (atmosphere is null)
            return new(0, 0, 0, 0);

        double altitude = body.AtmosphereAltitudeAt(vessel.State.Position);
        double localDensity = atmosphere.DensityAtAltitude(altitude);
        double physicalDensity = ReentryHeatingModel.AtmosphericTraceDensity(
            atmosphere, altitude);
        var referenceScale = vessel.State.AtmosphericEntryHeatingActive
            ? body.SystemScale
            : SolarSystemScale.Full;
        double speed = vessel.State.Velocity.Length;
        double entrySpeed = ReentryHeatingModel.EquivalentFullScaleEntrySpeedMps(
            speed, referenceScale);
        double dynamicPressure = .5 * localDensity * speed * speed;
        double state = State(entrySpeed);
        double strength = TargetStrength(
            RawScalar(physicalDensity, localDensity, entrySpeed),
            state,
            dynamicPressure,
            atmosphere.EntryFx);

        return new(strength, state, entrySpeed, dynamicPressure);
    }

    /// <summary>
    /// Mach 6 is 2040 m/s and Mach 9 is 3060 m/s, so 2550 m/s sits halfway and gives a state of
    /// 0.5.
    /// </summary>
    public static double State(double entrySpeedMps) =>
        Smoothstep(StateStartMach * SpeedOfSoundMps,
            StateFullMach * SpeedOfSoundMps, entrySpeedMps);

    // The luminosity model knows nothing about sound.
    public static double RawScalar(
        double traceDensity, double density, double entrySpeedMps) =>
        Clamp01(ReentryHeatingModel.LuminousIntensity(traceDensity, entrySpeedMps) +
            Smoothstep(SpeedOfSoundMps, 850, entrySpeedMps) *
            Smoothstep(MachFadeDensityLow, MachFadeDensityHigh, density));

    /// <summary>
    /// At state 0 the base term is damped to 13%: raw 0.5 gives 0.065, which is 182 before the
    /// config multiplier. At state 1 the transition offset is added in full, and the pressure boost
    /// adds 0.01 per Pa up to a cap of 0.2, reached at 20 Pa. The sum is capped at 1, so strength
    /// never exceeds 2800 times the multiplier.
    /// </summary>
    public static double TargetStrength(
        double rawScalar, double state, double dynamicPressurePa,
        EntryFxConfig config) =>
        Math.Min(
            (rawScalar + config.TransitionOffset * state) *
                (CondensationDamping + (1 - CondensationDamping) * state) +
            Math.Min(dynamicPressurePa *
                    DynamicPressureBoostPerPa, DynamicPressureBoostMax) * state,
            1) *
            StrengthBase * config.StrengthMultiplier;

    /// <summary>
    /// Returns zero below strength 50. At state 0 the first factor is full from strength 100. The
    /// second factor is 0.5 until scaled strength reaches 0.25 and is full at 0.375, so strength
    /// 1000 yields 0.5. A higher state lowers scaled strength by up to 0.08 before both ramps.
    /// </summary>
    public static double RibbonAlphaRamp(double strength, double state)
    {
        if (strength < TrailOnsetStrength)
            return 0;

        double scaledStrength = strength / ShaderScale - .08 * state;
        double machContinuity = Clamp01(
            scaledStrength / MachFadeDensityHigh - 1);
        return Clamp01(scaledStrength / .025) *
            Clamp01(machContinuity + .5);
    }

    /// <summary>
    /// The bow-shock term needs a nonzero plasma state and a strength above 1000, and reaches full
    /// at 2200. Below that, the rim still keeps 35% of the ribbon alpha.
    /// </summary>
    public static double RimHaloLevel(double strength, double state) =>
        Math.Max(Clamp01(strength / StrengthBase) * state *
                Smoothstep(BowshockOnsetStrength, BowshockFullStrength, strength),
            RimVeilGain * RibbonAlphaRamp(strength, state));

    /// <summary>
    /// Jumps that are large relative to 2800 close faster: going from 0 toward 2800 with dt 0.1
    /// gives alpha 0.3 and a result of 840. A dt of 1 or more snaps straight to the target, and a
    /// non-positive dt keeps the previous value.
    /// </summary>
    public static double Smooth(double previous, double target, double dt)
    {
        if (dt <= 0)
            return previous;

        double relativeJump = Math.Abs(target - previous) / StrengthBase;
        double alpha = Clamp01(dt * (1 + 2 * relativeJump));
        return previous + (target - previous) * alpha;
    }

    /// <summary>
    /// Equals 1 at radius 2 and grows by 0.15 per unit of radius: radius 6 gives 1.6, and radius 0
    /// gives 0.7.
    /// </summary>
    public static double BaseLengthMultiplier(double boundingRadiusMetres)
    {
        double beyondMetre = boundingRadiusMetres / 2 - 1;
        return 1 + .3 * beyondMetre;
    }

    /// <summary>
    /// The value tests run first, so equal low and high return 0 or 1 without dividing by zero.
    /// </summary>
    public static double Smoothstep(double low, double high, double value)
    {
        if (value <= low)
            return 0;

        if (value >= high)
            return 1;

        double progress = (value - low) / (high - low);
        return progress * progress * (3 - 2 * progress);
    }

    public static double Clamp01(double x) => x < 0 ? 0 : (x > 1 ? 1 : x);
}

// Smooth 2-D value noise; each channel is an independent field.
public static class EntryFxNoise
{
    /// <summary>
    /// Blends the four hashes at the cell corners with smoothstep-eased weights, so the field is
    /// continuous and stays within [0,1).
    /// </summary>
    public static double Value(double x, double y, int channel)
    {
        double cellX = Math.Floor(x);
        double cellY = Math.Floor(y);
        double tx = x - cellX, ty = y - cellY;
        tx = tx * tx * (3 - 2 * tx);
        ty = ty * ty * (3 - 2 * ty);
        double h00 = Hash(cellX, cellY, channel);
        double h10 = Hash(cellX + 1, cellY, channel);
        double h01 = Hash(cellX, cellY + 1, channel);
        double h11 = Hash(cellX + 1, cellY + 1, channel);
        double low = h00 + (h10 - h00) * tx;
        double high = h01 + (h11 - h01) * tx;
        return low * (1 - ty) + high * ty;
    }

    /// <summary>
    /// Wrapping multiplies and shifts mix the cell coordinates and the channel, and dividing the
    /// unsigned 32-bit result by 2^32 gives a value in [0,1).
    /// </summary>
    private static double Hash(double x, double y, int channel)
    {
        unchecked
        {
            int ix = (int)x, iy = (int)y;
            int hash = ix * unchecked((int)0x9E3779B1) ^ iy * unchecked((int)0x85EBCA77) ^
                ((channel + 1) * unchecked((int)0xC2B2AE3D));
            hash = (hash ^ (int)((uint)hash >> 15)) * 0x2C1B3C6D;
            hash = (hash ^ (int)((uint)hash >> 12)) * unchecked((int)0x297A2D39);
            return ((uint)(hash ^ (int)((uint)hash >> 15))) / 4294967296.0;
        }
    }
}
