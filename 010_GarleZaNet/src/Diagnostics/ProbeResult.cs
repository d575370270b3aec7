/*
 * Records one check's outcome, with lookups that tolerate absent metric and tag maps and factories
 * for states without details. The factories pass an empty details list, so Details is never null
 * from them.
 */
using System.Collections.Generic;

namespace GarleZa.Net.Diagnostics;

/// <summary>One check's outcome.
/// Prefer the factory helpers over the constructor to keep the discovery code terse.</summary>
public sealed record ProbeResult(
    string Id,
    string Title,
    ProbeStatus Status,
    string Summary,
    IReadOnlyList<ProbeDetail> Details,
    string? Advice = null,
    double Seconds = 0,
    IReadOnlyDictionary<string, double>? Metrics = null,
    IReadOnlyDictionary<string, string>? Tags = null)
{
    /// <summary>
    /// The NaN default separates a missing metric from a stored zero, since ProbeBuilder keeps only
    /// finite values.
    /// </summary>
    public double Metric(string name, double fallback = double.NaN)
        => Metrics is not null && Metrics.TryGetValue(name, out var v) ? v : fallback;

    public string? Tag(string name) => Tags is not null && Tags.TryGetValue(name, out var v) ? v : null;

    public static ProbeResult Pending(string id, string title)
        => new(id, title, ProbeStatus.Pending, "", []);

    public static ProbeResult Running(string id, string title, string summary = "")
        => new(id, title, ProbeStatus.Running, summary, []);

    public static ProbeResult Skip(string id, string title, string reason)
        => new(id, title, ProbeStatus.Skipped, reason, []);

    /// <summary>
    /// Only this factory carries advice; the others leave it null.
    /// </summary>
    public static ProbeResult Failed(string id, string title, string summary, string? advice = null)
        => new(id, title, ProbeStatus.Fail, summary, [], advice);
}
