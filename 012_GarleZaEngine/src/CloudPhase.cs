using System;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// <summary>
/// Where a generated cloud cover's map sits at one moment: the drift is the whole map's turn
/// around the body (a fraction of a revolution), and differential rotation is drawn from two
/// shear samples that restart half a cycle apart and cross-fade, so the shear never grows without
/// bound. A cover without differential rotation has one sample (WeightA 1).
/// </summary>
public readonly record struct CloudFlowPhases(double Drift, double ShearA, double ShearB, double WeightA);

/// <summary>The cloud cover's motion over time, from its wind speed, its visual speed-up and its
/// differential rotation.</summary>
public static class CloudPhase
{
    /// <summary>Screen pixels a frame below which the motion needs no smear, and at which it is full.</summary>
    private const double SmearStartPixels = 2.0;
    private const double SmearFullPixels = 16.0;

    /// <summary>Seconds for the map to travel once around the body; infinite when it does not move.</summary>
    public static double PeriodSeconds(BodyCloudCover cover, double bodyRadius)
    {
        double speed = cover.SpeedMetresPerSecond * cover.VisualSpeed;
        if (!double.IsFinite(speed) || speed == 0 || !(bodyRadius > 0)) return double.PositiveInfinity;
        // A negative speed turns the map the other way; the period stays positive.
        return 2.0 * Math.PI * bodyRadius / Math.Abs(speed);
    }

    public static CloudFlowPhases Evaluate(BodyCloudCover cover, double bodyRadius, double simTime)
    {
        double period = PeriodSeconds(cover, bodyRadius);
        if (!double.IsFinite(period) || !double.IsFinite(simTime)) return new CloudFlowPhases(0, 0, 0, 1);
        double cycles = simTime / period * Math.Sign(cover.SpeedMetresPerSecond * cover.VisualSpeed);
        double drift = Fraction(cycles);
        if (!(cover.Differential > 0)) return new CloudFlowPhases(drift, 0, 0, 1);
        double a = Fraction(cycles), b = Fraction(cycles + 0.5);
        // Sample A weighs most half-way through its cycle and nothing when it restarts.
        double weightA = 1.0 - Math.Abs(1.0 - 2.0 * a);
        return new CloudFlowPhases(drift, a * cover.Differential, b * cover.Differential, weightA);
    }

    /// <summary>Smear strength 0..1 for a frame: how far the map's rim moved on screen in it.</summary>
    public static double MotionSmear(double elapsedSeconds, double periodSeconds, double radiusPx)
    {
        if (!(elapsedSeconds > 0) || !double.IsFinite(periodSeconds) || !(radiusPx > 0)) return 0;
        double pixels = elapsedSeconds / periodSeconds * 2.0 * Math.PI * radiusPx;
        if (pixels <= SmearStartPixels) return 0;
        if (pixels >= SmearFullPixels) return 1;
        double t = (pixels - SmearStartPixels) / (SmearFullPixels - SmearStartPixels);
        return t * t * (3 - 2 * t);
    }

    private static double Fraction(double value) => value - Math.Floor(value);
}
