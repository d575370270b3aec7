using System.Runtime.InteropServices;

namespace GarleZa.Net.Transport;

/// <summary>Opening the connection and its three negotiated channels, and sending on them.</summary>
public sealed partial class RtcPacketPeer
{
    private static readonly string[] LaneLabels = ["control", "motion", "bulk"];

    /// <summary>Creates the native connection with one pre-negotiated channel per lane: control and bulk reliable and
    /// ordered, motion unordered with no retransmits.</summary>
    public unsafe RtcPacketPeer(RtcPeerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        _options = options;
        _channels = new int[LaneCount];
        _inboxes =
        [
            new PacketQueue(options.ControlPackets, IPacketPeer.MaxPacketBytes, false, RtcPeerOptions.InitialReliablePackets),
            new PacketQueue(options.MotionPackets, IPacketPeer.MaxPacketBytes, true),
            new PacketQueue(options.BulkPackets, IPacketPeer.MaxPacketBytes, false, RtcPeerOptions.InitialReliablePackets),
        ];
        // The handle's pointer is handed to every native object as its user pointer, so the static
        // callbacks can find this instance.
        _self = GCHandle.Alloc(this);
        try
        {
            CreatePeer();
            nint self = GCHandle.ToIntPtr(_self);
            RtcNative.rtcSetUserPointer(_peer, self);
            Check(RtcNative.rtcSetLocalDescriptionCallback(_peer, &OnDescription));
            Check(RtcNative.rtcSetLocalCandidateCallback(_peer, &OnCandidate));
            Check(RtcNative.rtcSetStateChangeCallback(_peer, &OnState));
            // All three channels are pre-negotiated, so any channel the remote announces is not
            // one of the lanes.
            Check(RtcNative.rtcSetDataChannelCallback(_peer, &OnUnexpectedChannel));
            for (int lane = 0; lane < LaneCount; lane++)
            {
                // A negotiated channel on a fixed stream id equal to the lane index: both ends
                // must create the same channels on the same ids, as nothing announces them
                // in-band.
                var init = new RtcNative.ChannelInit { Negotiated = 1, ManualStream = 1, Stream = (ushort)lane };
                // Only motion is unordered and unreliable, so a lost motion packet is never
                // retransmitted. The other lanes keep the default reliable, ordered delivery.
                if (lane == (int)PacketLane.Motion) init.Reliability = new RtcNative.Reliability { Unordered = 1, Unreliable = 1 };
                int channel = Check(RtcNative.rtcCreateDataChannelEx(_peer, LaneLabels[lane], in init));
                _channels[lane] = channel;
                RtcNative.rtcSetUserPointer(channel, self);
                Check(RtcNative.rtcSetOpenCallback(channel, &OnOpen));
                Check(RtcNative.rtcSetClosedCallback(channel, &OnClosed));
                Check(RtcNative.rtcSetErrorCallback(channel, &OnError));
                Check(RtcNative.rtcSetMessageCallback(channel, &OnMessage));
            }
        }
        catch
        {
            // Any failed Check disposes the partly built peer before the exception goes on.
            Dispose();
            throw;
        }
    }

    /// <summary>Sends on the lane's channel while the buffered bytes leave room for it under the options' budget.</summary>
    public unsafe PacketSendResult TrySend(PacketLane lane, ReadOnlySpan<byte> packet)
    {
        // A bad lane throws, while a bad size only reports InvalidSize.
        if ((int)lane >= LaneCount) throw new ArgumentOutOfRangeException(nameof(lane));
        if (packet.Length == 0 || packet.Length > IPacketPeer.MaxPacketBytes) return PacketSendResult.InvalidSize;
        lock (_lifetime)
        {
            PacketPeerState state = State;
            if (state is PacketPeerState.Failed or PacketPeerState.Closed) return PacketSendResult.Closed;
            // States before Open report WouldBlock, so the caller may retry; only Failed and
            // Closed are final.
            if (state != PacketPeerState.Open) return PacketSendResult.WouldBlock;
            if (!BufferedBytes(out int motion, out int others)) return PacketSendResult.Closed;
            // The budget is judged on the bytes already buffered, motion counted apart from the
            // other lanes.
            if (!_options.Admits(lane, SendingContinuation, motion, others, packet.Length)) return PacketSendResult.WouldBlock;
            fixed (byte* data = packet)
            {
                // A native send error fails the whole peer, not just this packet.
                if (RtcNative.rtcSendMessage(_channels[(int)lane], data, packet.Length) < 0)
                {
                    Fail("WebRTC send failed.");
                    return PacketSendResult.Closed;
                }
            }
            // Counters move only after a successful send.
            Interlocked.Increment(ref _sentPackets);
            Interlocked.Add(ref _sentBytes, packet.Length);
            return PacketSendResult.Sent;
        }
    }
}
