using System;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Samples transit dips over an absolute schedule: one dip, or the compounded
/// troughs of several. Disabled, the factor is exactly neutral.
/// </summary>
public static class StarDimmingCycle
{
    /// <summary>Gain from a physical occultation depth to the displayed trough.</summary>
    public const double DisplayGain = 2.5;

    /// <summary>Binary light cannot fall to black on the visible star.</summary>
    public const double MaximumDisplayDimming = 0.7;

    /// <summary>
    /// Dimming is 1 minus the product of each dip's remaining light. Dip is the index of the
    /// deepest contribution, or -1 when none. Progress runs from 0 at that dip's ingress start to 1
    /// at its egress end.
    /// </summary>
    public readonly record struct State(double Dimming, int Dip, double Progress);

    public static State Sample(StarDimmingDef dimming, double seconds)
    {
        ArgumentNullException.ThrowIfNull(dimming);
        var cycle = dimming.CycleSeconds;
        var dips = dimming.Dips;
        // A zero, negative or NaN cycle, a non-finite time or an empty dip list gives the neutral
        // state.
        if (!(cycle > 0) || !double.IsFinite(seconds) || dips.Count == 0)
            return new State(0, -1, 0);

        // Wrap keeps the sample point in [0, cycle), including for negative times.
        double at = Wrap(seconds + dimming.PhaseSeconds, cycle);
        double factor = 1, deepest = 0;
        int deepestIndex = -1;
        double deepestProgress = 0;

        for (int i = 0; i < dips.Count; i++)
        {
            var dip = dips[i];
            // Smooth both edges: the in/out tangency has zero area-rate.
            double ingress = Math.Max(dip.IngressSeconds, 0.001);
            double egress = Math.Max(dip.EgressSeconds, 0.001);
            // Shifting by ingress before wrapping lets a dip near 0 begin in the previous period.
            // With cycle 100, a dip at 2 with ingress 5 and a sample at 98: Wrap(101) = 1, minus 5
            // gives -4, which is 1 s into ingress.
            double from = Wrap(at - dip.AtSeconds + ingress, cycle) - ingress;  // [-In, Cycle-In)
            if (from < -ingress || from > egress) continue;
            double coverage = from <= 0 ? Smooth((from + ingress) / ingress)
                                        : Smooth(1 - from / egress);
            double d = Math.Clamp(dip.Depth, 0, 1) * coverage;
            // Overlapping dips compound rather than add, so the total stays below 1. Two full 0.5
            // dips leave 0.25 of the light.
            factor *= 1 - d;
            if (d > deepest)
            {
                deepest = d;
                deepestIndex = i;
                deepestProgress = (from + ingress) / (ingress + egress);
            }
        }
        // For example, full dips of 0.2 and 0.5 report 1 - 0.8·0.5 = 0.6.
        return new State(1 - factor, deepestIndex, deepestProgress);
    }

    /// <summary>The bounded binary trough at a physical occultation depth.</summary>
    public static double DisplayDimming(double dimming) =>
        double.IsFinite(dimming) ? Math.Clamp(dimming * DisplayGain, 0, MaximumDisplayDimming) : 0;

    /// <summary>The bounded binary trough at one mission second.</summary>
    public static double DisplayDimming(StarDimmingDef? dimming, double seconds) =>
        dimming is null ? 0 : DisplayDimming(Sample(dimming, seconds).Dimming);

    /// Null for a coherent schedule, else the first violation.
    public static string? Issue(StarDimmingDef dimming)
    {
        ArgumentNullException.ThrowIfNull(dimming);
        double cycle = dimming.CycleSeconds;
        // The negated form also rejects a NaN cycle.
        if (!(cycle > 0 && cycle <= 3600))
            return "cycleSeconds must be above 0 and at most 3600";
        if (!double.IsFinite(dimming.PhaseSeconds))
            return "phaseSeconds must be a finite number";
        var dips = dimming.Dips;
        if (dips is null || dips.Count == 0) return "dips must list at least one dip";
        if (dips.Count > 16)
            return "dips may list at most 16";
        for (int i = 0; i < dips.Count; i++)
        {
            var dip = dips[i];
            if (!(dip.AtSeconds >= 0 && dip.AtSeconds < cycle))
                return $"dips[{i}].atSeconds must be from 0 to below cycleSeconds";
            if (!(dip.Depth > 0 && dip.Depth < 1))
                return $"dips[{i}].depth must be above 0 and below 1";
            if (!(dip.IngressSeconds > 0 && dip.EgressSeconds > 0))
                return $"dips[{i}].ingressSeconds and egressSeconds must be positive";
            // Ingress plus egress is at most one period.
            if (!(dip.IngressSeconds + dip.EgressSeconds <= cycle))
                return $"dips[{i}]: ingressSeconds + egressSeconds must fit in cycleSeconds";
        }
        return null;
    }

    private static double Wrap(double value, double cycle)
    {
        double w = value % cycle;
        // C# % keeps the dividend's sign, so a negative remainder is lifted by one cycle. -30 in a
        // cycle of 100 becomes 70.
        return w < 0 ? w + cycle : w;
    }

    private static double Smooth(double x)
    {
        x = Math.Clamp(x, 0, 1);
        // Smoothstep 3x² - 2x³ has zero slope at both ends, and 0.5 maps to 0.5.
        return x * x * (3 - 2 * x);
    }
}
