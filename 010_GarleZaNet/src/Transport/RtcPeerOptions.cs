/*
 * Holds the configuration for a native peer and decides whether a packet may be sent, given the
 * bytes still buffered in native channels. Validate checks the ICE servers, the bind address, the
 * per-lane capacities and the order of the send budgets. SendBudget picks a lane's byte budget,
 * widened for motion continuations, and Admits compares buffered bytes plus the packet against it.
 */
namespace GarleZa.Net.Transport;

public sealed class RtcPeerOptions
{
    internal const int InitialReliablePackets = 64;

    /// <summary>Room for the fragments of a complete 40 KiB keyframe.</summary>
    internal static readonly int MotionContinuationBytes = MotionFragments.Count(40960) * 1200;
    public bool RelayOnly { get; init; }
    public string? BindAddress { get; init; }
    public string[] IceServers { get; init; } = [];

    internal double RenewAfterSeconds { get; init; } = double.PositiveInfinity;
    public int ControlPackets { get; init; } = 1024;
    public int MotionPackets { get; init; } = 128;
    public int BulkPackets { get; init; } = 1024;
    public int MaxBufferedSendBytes { get; init; } = 32 * 1024;
    public int MaxMotionBufferedBytes { get; init; } = 4 * 1024;
    public int MaxBulkBufferedBytes { get; init; } = 2 * 1024;

    internal int SendBudget(PacketLane lane, bool continuation) => lane switch
    {
        PacketLane.Motion => continuation ? MaxMotionBufferedBytes + MotionContinuationBytes : MaxMotionBufferedBytes,
        PacketLane.Bulk => MaxBulkBufferedBytes, _ => MaxBufferedSendBytes
    };
    /// <summary>
    /// Motion counts all buffered bytes, while other lanes count the motion backlog only up to
    /// MaxMotionBufferedBytes. With defaults, 6000 motion, 500 other and a 1200-byte packet: Bulk
    /// sees 4096+500=4596 &gt; 848 and is refused, Control sees 4596 ≤ 31568 and is admitted, and
    /// Motion sees 6500 &gt; 2896 and is refused.
    /// </summary>
    internal bool Admits(PacketLane lane, bool continuation, int motionBuffered, int otherBuffered, int packetLength) =>
        (lane == PacketLane.Motion ? motionBuffered + otherBuffered : Math.Min(motionBuffered, MaxMotionBufferedBytes) + otherBuffered)
        <= SendBudget(lane, continuation) - packetLength;
    internal void Validate()
    {
        if (IceServers == null || IceServers.Length > 8)
            throw new ArgumentException("At most eight ICE servers are supported.");
        bool hasTurn = false;
        foreach (string server in IceServers)
        {
            if (string.IsNullOrWhiteSpace(server) || server.Length > 4096 || server.IndexOf('\0') >= 0)
                throw new ArgumentException("Invalid ICE server.");
            bool turn = server.StartsWith("turn:", StringComparison.OrdinalIgnoreCase);
            if (!turn && !server.StartsWith("stun:", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The native transport supports STUN and TURN over UDP.");
            int query = server.IndexOf('?');
            // Any query part must be exactly transport=udp, ignoring case.
            if (query >= 0 && !server.AsSpan(query + 1).Equals("transport=udp", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The native transport supports only UDP ICE servers.");
            hasTurn |= turn;
        }
        if (RelayOnly && !hasTurn) throw new ArgumentException("Relay-only connections need a TURN server.");
        if (BindAddress?.IndexOf('\0') >= 0 || BindAddress?.Length > 256) throw new ArgumentException("Invalid bind address.");
        ValidateCapacity(ControlPackets); ValidateCapacity(MotionPackets); ValidateCapacity(BulkPackets);
        // Each budget must fit one 1200-byte packet, with Bulk ≤ Motion ≤ total ≤ 1 MiB; the
        // defaults 2048, 4096 and 32768 pass.
        if (MaxBufferedSendBytes < 1200 || MaxBufferedSendBytes > 1024 * 1024 ||
            MaxMotionBufferedBytes < 1200 || MaxMotionBufferedBytes > MaxBufferedSendBytes ||
            MaxBulkBufferedBytes < 1200 || MaxBulkBufferedBytes > MaxMotionBufferedBytes)
            throw new ArgumentException("Invalid native send budgets.");
    }
    private static void ValidateCapacity(int count)
    {
        // Inbox capacities range from 1 to 1024 packets.
        if (count is < 1 or > 1024) throw new ArgumentOutOfRangeException(nameof(count));
    }
}
