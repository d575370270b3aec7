using System.Text.Json.Nodes;

namespace GarleZa.Net.Transport;

/// <summary>The receiving side: packets and bulk frames arriving on the session link, as bytes or as JSON.</summary>
internal sealed partial class JoinedLinkPacketPeer
{
	/// <summary>A binary link frame: kind 1 is [1, lane, packet…], kind 4 is [4, bulk frame…]. False when not one.</summary>
	internal bool TryDeliverBytes(string frame)
	{
		if (!LinkBytes.Is(frame) || _disposed || _failure is not null) return false;
		var bytes = new byte[frame.Length];
		LinkBytes.CopyTo(frame, bytes);
		if (bytes[0] == LinkBytes.Bulk)
		{
			if (bytes.Length > 1 && bytes.Length - 1 <= MaximumLargeFrameBytes) DeliverLarge(bytes[1..]);
			return true;
		}
		if (bytes[0] == LinkBytes.Packet && bytes.Length > 2) DeliverPacket(bytes[1], bytes.AsSpan(2));
		return true;
	}

	/// <summary>A "packet_v8" or "bulk" message of the JSON form; false for any other message.</summary>
	internal bool TryDeliver(JsonObject message)
	{
		string kind = NetProtocol.TypeOf(message);
		if (kind != NetProtocol.Packet && kind != "bulk") return false;
		if (_disposed || _failure is not null) return true;
		string data = NetProtocol.Str(message, "data");
		bool bulk = kind == "bulk";
		if (data.Length == 0 || data.Length > (bulk ? MaximumLargeBase64Characters : MaximumBase64Characters)) return true;
		byte[] bytes;
		try { bytes = Convert.FromBase64String(data); }
		catch (FormatException) { return true; }
		if (bulk) { if (bytes.Length <= MaximumLargeFrameBytes) DeliverLarge(bytes); }
		else DeliverPacket(NetProtocol.Int(message, "lane", -1), bytes);
		return true;
	}

	private void DeliverPacket(int lane, ReadOnlySpan<byte> packet)
	{
		if (lane is < 0 or >= LaneCount || packet.Length is < 1 or > IPacketPeer.MaxPacketBytes) return;
		if (!_incoming[lane].TryEnqueue(packet, System.Diagnostics.Stopwatch.GetTimestamp()))
		{
			// Motion replaces its oldest; the reliable lanes carry state and may not drop any.
			Fail("Joined-link packets overflowed.");
			return;
		}
		_receivedPackets++;
		_receivedBytes += packet.Length;
	}
}
