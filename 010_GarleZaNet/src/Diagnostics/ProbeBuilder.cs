/*
 * Collects one check's details, metrics and tags through chained calls, then Build copies them
 * into a ProbeResult. Because Build copies each collection, later calls on the same builder don't
 * change results already built. Empty metric or tag sets become null rather than empty maps.
 */
using System;
using System.Collections.Generic;

namespace GarleZa.Net.Diagnostics;

/// <summary>Small fluent builder so discovery code reads as a declaration of what it found.</summary>
public sealed class ProbeBuilder
{
    private readonly List<ProbeDetail> _details = new();
    private readonly Dictionary<string, double> _metrics = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _tags = new(StringComparer.Ordinal);

    public ProbeBuilder Detail(string label, string value, bool isAddress = false)
    {
        _details.Add(new ProbeDetail(label, value, isAddress));
        return this;
    }

    public ProbeBuilder Metric(string name, double value)
    {
        // NaN and infinities are dropped silently, so ProbeResult.Metric later returns its
        // fallback for that name; a repeated name overwrites the earlier value.
        if (double.IsFinite(value)) _metrics[name] = value;
        return this;
    }

    public ProbeBuilder Tag(string name, string value)
    {
        _tags[name] = value;
        return this;
    }

    public ProbeResult Build(string id, string title, ProbeStatus status, string summary, string? advice = null, double seconds = 0)
        => new(id, title, status, summary, _details.ToArray(), advice, seconds,
            _metrics.Count == 0 ? null : new Dictionary<string, double>(_metrics),
            _tags.Count == 0 ? null : new Dictionary<string, string>(_tags));
}
