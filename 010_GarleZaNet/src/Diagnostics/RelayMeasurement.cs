using GarleZa.Net.Transport;

namespace GarleZa.Net.Diagnostics;

/// <summary>What relay discovery measured: signalling round-trips over WSS, and the same datachannel
/// measured over two different paths so the report can say whether TCP+TLS is the thing that lags.</summary>
public sealed record RelayMeasurement(
    double RoomCreateMs,
    double HostConnectMs,
    double GuestConnectMs,
    LatencyStats Idle,
    LatencyStats UnderUpload,
    LatencyStats UdpUnderUpload,
    double UploadMbps,
    TurnLease? Lease,
    double TurnLeaseMs,
    string? Error,
    string? LeaseReason = null)
{
    /// <summary>A relay that could not be exercised.</summary>
    public static RelayMeasurement Failed(string error, double roomCreateMs = double.NaN)
        => new(roomCreateMs, double.NaN, double.NaN, LatencyStats.None, LatencyStats.None, LatencyStats.None,
            double.NaN, null, double.NaN, error, null);
}
