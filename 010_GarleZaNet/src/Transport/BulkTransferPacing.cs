namespace GarleZa.Net.Transport;

/// <summary>
/// Transfer-specific rates for the live peer. Quality-mode legs create and pump their own <see cref="LobbySession"/>,
/// and local loopback uses https:, so neither can reach this immutable connection-level budget.
/// </summary>
internal static class BulkTransferPacing
{
    // Checkpoints and large content receipts share 1 MiB/s. Motion packets remain unaffected regardless of lane.
    internal const int WindowPackets = 128;
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes per second; the live value 1 &lt;&lt; 19 is exactly half
    /// that.
    /// </summary>
    internal const int BytesPerSecond = 1 << 20;
    internal const int MaxPacketsPerPump = 32;

    // Startup bootstrap reduces bulk/control contention while the visible flight waits for its first checkpoint.
    internal const int LiveWindowPackets = 32;
    /// <summary>
    /// The live window and pump limits are a quarter of the normal ones: 32 against 128, and 8
    /// against 32.
    /// </summary>
    internal const int LiveBytesPerSecond = 1 << 19;
    internal const int LiveMaxPacketsPerPump = 8;

    // Encounter terrain reports an actual per-payload limit in bytes so unsplittable content retains a hard cap.
    internal const int MaximumLargeFrameBytes = 32 * 1024;
    /// <summary>
    /// The 12 KiB shared frame size stays below the 32 KiB maximum.
    /// </summary>
    internal const int SharedLargeFrameBytes = 12 * 1024;
}

internal enum SessionMessageReceive
{
    NotMessage,
    Partial,
    Complete,
    Invalid,
    Consumed
}

internal enum RuntimeContentReceive
{
    NotContent,
    Partial,
    Admitted,
    Rejected,
    Acknowledged,
    Invalid
}
