namespace GarleZa.Net.Diagnostics;

/// <summary>
/// The outcome of one <see cref="HttpLatencyProbe"/> run: how long the lookup, the connect and the
/// first request took, the summary of all timed requests, and the per-family connect results.
/// </summary>
public sealed record HttpLatency(
    double DnsMs,
    double ConnectMs,
    double FirstRequestMs,
    LatencyStats Requests,
    string Address,
    string Error,
    FamilyConnect? Ipv4 = null,
    FamilyConnect? Ipv6 = null);
