using System.Buffers;
using System.Buffers.Binary;

namespace GarleZa.Net.Transport;

/// <summary>
/// One exact preserved epoch awaiting its larger checkpoint behind a zero-credit transition capsule.
/// </summary>
internal interface IContinuationAwarePacketPeer
{
    bool SendingContinuation { get; set; }
}

internal interface ILargeFramePacketPeer
{
    /// <summary>
    /// This can be set by callers, so large-frame acceptance can change while the peer is live.
    /// </summary>
    bool AcceptsLargeFrames { get; set; }

    int LargeFrameBytes { get; }

    PacketSendResult TrySendLarge(ReadOnlySpan<byte> frame);

    bool TryReceiveLarge(out byte[] frame);
}
