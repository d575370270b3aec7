using System;

namespace GarleZa.Net.Transport;

public interface IPacketPeer : IDisposable
{
	/// <summary>
	/// Every TrySend packet must be 1 to 1200 bytes; JoinedLinkPacketPeer returns InvalidSize
	/// outside that range rather than splitting.
	/// </summary>
	public const int MaxPacketBytes = 1200;

	PacketPeerState State { get; }
	string FailureReason { get; }

	PacketSendResult TrySend(PacketLane lane, ReadOnlySpan<byte> packet);
	bool TryReceive(Span<byte> destination, out PacketLane lane, out int length);
	PacketPeerStatistics Statistics { get; }

	// Whether this peer is carried over the supernet session link (joined links) or a PeerLink
	// of its own.
	bool CarriedOnSessionLink => false;
}

public readonly record struct PacketPeerStatistics(long SentPackets, long SentBytes,
	long ReceivedPackets, long ReceivedBytes, long DroppedMotionPackets, int QueuedReceiveBytes,
	int BufferedSendBytes, double OldestReceiveAgeSeconds);
