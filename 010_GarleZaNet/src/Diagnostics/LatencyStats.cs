using System;
using System.Collections.Generic;
using System.Linq;

namespace GarleZa.Net.Diagnostics;

/// <summary>
/// What a series of round trips to the same host amounts to. Medians and a high percentile,
/// never a single number.
/// </summary>
public readonly record struct LatencyStats(int Sent, int Received, double MinMs, double MedianMs, double P95Ms, double MaxMs, double JitterMs)
{
    /// <summary>
    /// Nothing was sent. Lets a probe that cannot even resolve its target hand back one honest
    /// value instead of null.
    /// </summary>
    public static readonly LatencyStats None = new LatencyStats(0, 0, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);

    /// <summary>At least one round trip completed, so the figures mean something.</summary>
    public bool HasSamples => Received > 0;

    /// <summary>Share of sent packets that never came back.</summary>
    public double LossPercent => Sent > 0 ? 100.0 * (Sent - Received) / Sent : 0;

    /// <summary>One readable summary, ready for the report.</summary>
    public string Describe()
        => HasSamples
            ? Loc.F("median {0:0} ms, 95th {1:0} ms, worst {2:0} ms, jitter {3:0.0} ms, lost {4:0}%",
                MedianMs, P95Ms, MaxMs, JitterMs, LossPercent)
            : Loc.F("no replies ({0} sent)", Sent);

    /// <summary>
    /// Records the figures under <paramref name="prefix"/>, so the exported run is graphable
    /// without redoing the arithmetic.
    /// </summary>
    public ProbeBuilder AddTo(ProbeBuilder builder, string prefix)
    {
        // With no replies only loss is recorded, fixed at 100 even when Sent is 0, where
        // LossPercent would give 0.
        if (!HasSamples)
            return builder.Metric(prefix + "_loss_percent", 100);

        return builder
            .Metric(prefix + "_median_ms", MedianMs)
            .Metric(prefix + "_p95_ms", P95Ms)
            .Metric(prefix + "_max_ms", MaxMs)
            .Metric(prefix + "_jitter_ms", JitterMs)
            .Metric(prefix + "_loss_percent", LossPercent);
    }

    /// <summary>Builds the summary from raw per-sample times. <paramref name="sent"/> is how many were attempted.</summary>
    public static LatencyStats From(IReadOnlyList<double> samplesMs, int sent)
    {
        // The attempted count is kept so that loss reads 100% rather than 0%.
        if (samplesMs.Count == 0)
            return None with { Sent = sent };

        // The sorted copy feeds the percentiles, while jitter must use arrival order, so the input
        // stays unsorted.
        var sorted = samplesMs.ToArray();
        Array.Sort(sorted);

        // Mean absolute difference between consecutive samples is what jitter is commonly
        // quoted as for real-time traffic, and it is what makes a connection feel bad while the
        // average still looks fine.
        double jitter = 0;
        // For example, 30, 50, 40 ms gives (20 + 10) / 2 = 15 ms.
        for (int i = 1; i < samplesMs.Count; i++)
            jitter += Math.Abs(samplesMs[i] - samplesMs[i - 1]);
        jitter = samplesMs.Count > 1 ? jitter / (samplesMs.Count - 1) : 0;

        // Sent is never below Received, so LossPercent never goes negative.
        return new LatencyStats(
            Math.Max(sent, samplesMs.Count),
            samplesMs.Count,
            sorted[0],
            Percentile(sorted, 50),
            Percentile(sorted, 95),
            sorted[^1],
            jitter);
    }

    internal static double Percentile(double[] ascending, double percent)
    {
        // This is nearest rank. With 12 samples, 95% gives ceil(11.4) = 12, which is the maximum,
        // and 50% gives ceil(6) = 6, the lower middle value. The clamp maps 0% (index −1) to the
        // minimum.
        int index = (int)Math.Ceiling(percent / 100.0 * ascending.Length);
        return ascending[Math.Clamp(index - 1, 0, ascending.Length - 1)];
    }
}
