/*
 * Ducks distant explosions while the vessel's own engines push, then eases the applied gain toward
 * that target.
 */
namespace GarleZa.Engine.Audio;

/// <summary>Pure mixer decision for distant explosions, including a durable no-fuel shutdown.</summary>
public static class DistantExplosionMix
{
    public static double TargetGain(double thrustNewtons, bool withoutFuel = false)
    {
        // Zero, negative or non-finite thrust leaves explosions at full gain.
        if (!double.IsFinite(thrustNewtons) || thrustNewtons <= 0) return 1;
        var maximumLoss = withoutFuel ? 0.8 : 0.5;
        // The loss curve is 250 kN of thrust: 1 − 0.5·0.5 = 0.75 with fuel. The floor is 0.5 with
        // fuel and 0.2 without.
        return Math.Max(withoutFuel ? 0.2 : 0.5,
            1 - maximumLoss * (thrustNewtons / (thrustNewtons + 250_000)));
    }

    public static double Advance(
        double current, double thrustNewtons, double deltaSeconds,
        bool withoutFuel = false)
    {
        var target = TargetGain(thrustNewtons, withoutFuel);
        current = double.IsFinite(current)
            ? Math.Clamp(current, withoutFuel ? .2 : .5, 1) : target;
        // Slew rises over 0.4 s and falls over 0.12 s per unit of gain.
        return !double.IsFinite(deltaSeconds) || deltaSeconds <= 0
            ? current
            : AudioGain.Slew(current, target, deltaSeconds, .4, .12);
    }
}
