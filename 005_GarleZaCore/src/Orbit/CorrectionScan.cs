/*
 * Provides helpers for scanning correction burns. They space burn times along a span and pick a
 * lead time. They find the best delta-v at one time by coarse sampling plus golden-section
 * refinement, and they apply a burn along the velocity.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

internal static class CorrectionScan
{
    private const int RefineIterations = 24;
    private const double RefineToleranceMps = 1e-4;

    private const double LeadFraction = 0.02;
    private const double MinimumLeadSeconds = 30.0;
    private const double MaximumLeadSeconds = 300.0;

    private const double MinimumSpeed = 1e-6;
    internal const double FragileCostBase = 1e12;

    internal static double Lead(double span)
    {
        // Lead is 2% of the span, clamped to 30–300 seconds, and never more than half the span. A
        // span of 1000 gives 30, and a span of 40 gives 20.
        return Math.Min(
            Math.Clamp(span * LeadFraction, MinimumLeadSeconds, MaximumLeadSeconds),
            span * 0.5);
    }

    internal static double BurnTime(double first, double last, int i, int count)
    {
        // The spacing is quadratic, so times crowd toward first. With first 0, last 100, count 5
        // and i 2, u is 0.5 and the time is 25. The count must be at least 2.
        double u = i / (double)(count - 1);
        return first + ((last - first) * u * u);
    }

    internal static Candidate BestAt<TCost>(
        TCost cost,
        double time,
        double bound,
        int samplesPerSense,
        CancellationToken cancellationToken = default)
        where TCost : struct, IScalarCost
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Samples run from k = -samplesPerSense to +samplesPerSense, 2·samplesPerSense+1 values in
        // all, and a tie keeps the earlier k.
        int best = -samplesPerSense;
        double bestCost = cost.Evaluate(SampleDeltaV(bound, best, samplesPerSense));

        for (int k = 1 - samplesPerSense; k <= samplesPerSense; k++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            double value = cost.Evaluate(SampleDeltaV(bound, k, samplesPerSense));
            if (value < bestCost)
            {
                bestCost = value;
                best = k;
            }
        }

        // Refinement is bracketed by the best sample's neighbours, clamped to the end samples.
        double argument = GoldenSection.MinimizeArgument(
            cost,
            SampleDeltaV(bound, Math.Max(-samplesPerSense, best - 1), samplesPerSense),
            SampleDeltaV(bound, Math.Min(samplesPerSense, best + 1), samplesPerSense),
            RefineIterations,
            RefineToleranceMps,
            cancellationToken);
        double refined = cost.Evaluate(argument);

        // The refined value is used only if it is no worse than the best coarse sample.
        return refined <= bestCost
            ? new Candidate(time, argument, refined)
            : new Candidate(time, SampleDeltaV(bound, best, samplesPerSense), bestCost);
    }

    private static double SampleDeltaV(double bound, int k, int samplesPerSense)
    {
        double u = k / (double)samplesPerSense;
        // The signed square mapping packs samples near zero: with bound 100, samplesPerSense 4 and
        // k -2, u is -0.5 and delta-v is -25.
        return bound * u * Math.Abs(u);
    }

    internal static Vec2D? AfterBurn(Vec2D velocity, double deltaV)
    {
        double speed = velocity.Length;
        double target = speed + deltaV;

        // Speed changes along the current direction: speed 10 with delta-v -3 scales velocity by
        // 0.7. A near-zero speed or a non-positive result gives null.
        return speed > MinimumSpeed && target > 0.0
            ? velocity * (target / speed)
            : null;
    }

    internal static double MovedApsis(KeplerianElements after, double radius)
    {
        // Returns the apsis farther from radius, and apoapsis on a tie.
        return Math.Abs(after.ApoapsisRadius - radius) >= Math.Abs(after.PeriapsisRadius - radius)
            ? after.ApoapsisRadius
            : after.PeriapsisRadius;
    }

    internal readonly record struct Candidate(double Time, double DeltaV, double Cost);
}
