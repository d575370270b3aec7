/*
 * Runs a two-process packet transport check: a host listens on a loopback TCP port, a guest
 * connects to it, and the socket then carries relay configuration followed by peer signaling
 * frames. Once the peer reaches Open, the code checks that the chosen route is UDP of the expected
 * kind and not loopback. The host then times round trips per lane while the guest echoes every
 * packet back, and a 255 byte from each side ends the run. Every wait goes through Wait, which
 * pumps Signaling, fails fast when the peer fails or closes, and enforces the shared 30-second
 * Timeout.
 */
using GarleZa.Net.Transport;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GarleZa.Dev;

public static class TransportDeviceExercise
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private const int EchoCount = 100;

    /// <summary>
    /// Returns 0 after logging a pass marker, or 1 after logging the exception and a fail marker.
    /// The guest leaves listener null, so its using and Start calls do nothing.
    /// </summary>
    public static int Run(bool host, int signalingPort, Action<string> log, string? relayServer = null)
    {
        try
        {
            using TcpListener? listener = host ? new TcpListener(IPAddress.Loopback, signalingPort) : null;
            listener?.Start();
            if (host) log($"RTC_DEVICE_HOST_READY {signalingPort}");
            using TcpClient socket = host ? listener!.AcceptTcpClientAsync().WaitAsync(Timeout).GetAwaiter().GetResult() : Connect(signalingPort);
            // Signaling frames are only a few bytes, so Nagle batching would only delay handshake
            // messages.
            socket.NoDelay = true;
            // This must finish before Signaling is constructed, because Signaling starts its
            // background reader at once and would otherwise consume the configuration bytes as
            // signal frames.
            RtcPeerOptions options = ExchangeConfiguration(socket, host, relayServer);
            using RtcPacketPeer peer = new(options);
            using Signaling signaling = new(socket, peer, log);
            if (host) peer.StartOffer();
            Wait(() => peer.State == PacketPeerState.Open, signaling, peer, "device handshake");
            var route = peer.SelectedCandidates();
            // With a relay configured, both ends must be TURN relay candidates; without one, both
            // must be host, prflx or srflx.
            Check(route is not null && (options.RelayOnly
                    ? IsRelayUdp(route.Value.Local) && IsRelayUdp(route.Value.Remote)
                    : IsDirectUdp(route.Value.Local) && IsDirectUdp(route.Value.Remote)),
                "Unexpected device UDP route.");
            Check(!route!.Value.Remote.Contains(" 127.0.0.1 ") && !route.Value.Remote.Contains(" ::1 "), "Device exercise must connect separate machines.");
            log($"RTC_DEVICE_ROUTE {(options.RelayOnly ? "TURN" : "direct")} UDP local={CandidateKind(route.Value.Local)} remote={CandidateKind(route.Value.Remote)}");
            if (host)
            {
                Exchange(peer, signaling, log);
            }
            else
            {
                Echo(peer, signaling, log);
            }
            log("RTC_DEVICE_SMOKE_PASS true");
            return 0;
        }
        catch (Exception failure)
        {
            log(failure.ToString());
            log("RTC_DEVICE_SMOKE_PASS false");
            return 1;
        }
    }

    /// <summary>
    /// Disposes the client if the connect fails or takes longer than Timeout, then rethrows.
    /// </summary>
    private static TcpClient Connect(int port)
    {
        TcpClient client = new();
        try
        {
            client.ConnectAsync(IPAddress.Loopback, port).WaitAsync(Timeout).GetAwaiter().GetResult();
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Frame: a 4-byte little-endian length, then that many UTF-8 bytes. An empty string (the host
    /// sends one when relayServer is null) gives default options; any other value forces relay-only
    /// mode with that single ICE server. Both sides end up with the same options.
    /// </summary>
    private static RtcPeerOptions ExchangeConfiguration(TcpClient socket, bool host, string? relayServer)
    {
        NetworkStream stream = socket.GetStream();
        stream.WriteTimeout = (int)Timeout.TotalMilliseconds;
        byte[] header = new byte[sizeof(int)];
        if (host)
        {
            byte[] text = Encoding.UTF8.GetBytes(relayServer ?? "");
            Check(text.Length <= 4096, "Device relay configuration too large.");
            BinaryPrimitives.WriteInt32LittleEndian(header, text.Length);
            stream.Write(header);
            stream.Write(text);
        }
        else
        {
            stream.ReadExactlyAsync(header).AsTask().WaitAsync(Timeout).GetAwaiter().GetResult();
            int length = BinaryPrimitives.ReadInt32LittleEndian(header);
            // A negative length from a corrupt header is rejected here before it can reach the
            // allocation.
            Check(length is >= 0 and <= 4096, "Device relay configuration too large.");
            byte[] text = new byte[length];
            stream.ReadExactlyAsync(text).AsTask().WaitAsync(Timeout).GetAwaiter().GetResult();
            relayServer = Encoding.UTF8.GetString(text);
        }
        return string.IsNullOrEmpty(relayServer)
            ? new RtcPeerOptions()
            : new RtcPeerOptions { RelayOnly = true, IceServers = new[] { relayServer } };
    }

    internal static bool IsDirectUdp(string candidate) => candidate.Contains(" udp ", StringComparison.OrdinalIgnoreCase) &&
        CandidateKind(candidate) is "host" or "prflx" or "srflx";

    internal static bool IsRelayUdp(string candidate) => candidate.Contains(" udp ", StringComparison.OrdinalIgnoreCase) && CandidateKind(candidate) == "relay";

    /// <summary>
    /// Returns the token after "typ", e.g. "typ srflx raddr" gives "srflx", or "unknown" when "typ"
    /// is absent or is the last token.
    /// </summary>
    private static string CandidateKind(string candidate)
    {
        string[] parts = candidate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int type = Array.IndexOf(parts, "typ");
        return type >= 0 && type + 1 < parts.Length ? parts[type + 1] : "unknown";
    }

    /// <summary>
    /// The payload is filled once from a fixed seed, and only its first four bytes change per
    /// packet, so both runs produce the same bytes and a stale echo fails the comparison.
    /// </summary>
    private static void Exchange(RtcPacketPeer peer, Signaling signaling, Action<string> log)
    {
        byte[] sent = new byte[1200];
        byte[] received = new byte[sent.Length];
        double[] samples = new double[EchoCount];
        new Random(3051).NextBytes(sent);
        foreach (PacketLane lane in Enum.GetValues<PacketLane>())
        {
            for (int index = 0; index < EchoCount; index++)
            {
                // Stamping the index makes each packet in a lane distinct.
                BinaryPrimitives.WriteInt32LittleEndian(sent, index);
                // The timed span includes retries until the send is accepted as well as the wait
                // for the reply.
                long started = Stopwatch.GetTimestamp();
                Wait(() => peer.TrySend(lane, sent) == PacketSendResult.Sent, signaling, peer, "device send");
                PacketLane receivedLane = default;
                int length = 0;
                Wait(() => peer.TryReceive(received, out receivedLane, out length), signaling, peer, "device echo");
                samples[index] = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                Check(receivedLane == lane && length == sent.Length && sent.AsSpan().SequenceEqual(received), "Device echo payload mismatch.");
            }
            // With 100 ascending samples, indexes 49, 94 and 98 are the 50th, 95th and 99th
            // values.
            Array.Sort(samples);
            log(FormattableString.Invariant($"RTC_DEVICE_ECHO {lane} count={EchoCount} bytes={sent.Length} p50Ms={samples[49]:F2} p95Ms={samples[94]:F2} p99Ms={samples[98]:F2}"));
        }
        // Only after the host sends its finish marker does the guest leave its echo loop and reply
        // with its own marker, which this wait observes.
        signaling.SendFinished();
        Wait(() => signaling.Finished, signaling, peer, "device finish acknowledgement");
    }

    /// <summary>
    /// Echoes each packet on the lane it arrived on, sending only the received length, until the
    /// host's finish marker arrives.
    /// </summary>
    private static void Echo(RtcPacketPeer peer, Signaling signaling, Action<string> log)
    {
        byte[] packet = new byte[1200];
        int echoed = 0;
        Wait(() =>
        {
            if (peer.TryReceive(packet, out PacketLane lane, out int length))
            {
                // The nested Wait retries the send, which keeps pumping signaling and shares the
                // timeout check.
                Wait(() => peer.TrySend(lane, packet.AsSpan(0, length)) == PacketSendResult.Sent, signaling, peer, "device echo send");
                echoed++;
            }
            return signaling.Finished;
        }, signaling, peer, "device exchange");
        Check(echoed == 300, "Device echo count mismatch.");
        signaling.SendFinished();
        log($"RTC_DEVICE_ECHO_RECEIVED {echoed}");
    }

    /// <summary>
    /// Each pass pumps signaling, then throws if the peer is Failed or Closed (using its
    /// FailureReason when set) or once Timeout has elapsed since the call began.
    /// </summary>
    private static void Wait(Func<bool> predicate, Signaling signaling, RtcPacketPeer peer, string operation)
    {
        long started = Stopwatch.GetTimestamp();
        while (!predicate())
        {
            signaling.Pump();
            PacketPeerState state = peer.State;
            Check(state is not (PacketPeerState.Failed or PacketPeerState.Closed), peer.FailureReason ?? "Device connection closed.");
            if (Stopwatch.GetElapsedTime(started) >= Timeout) throw new TimeoutException(operation);
            Thread.Sleep(1);
        }
    }

    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Frame format in both directions: one kind byte, then value and mid, each as an int32 length
    /// and UTF-8 bytes. A kind byte of 255 means finished. Writes happen on the caller's thread in
    /// Pump; reads run on the task started in the constructor.
    /// </summary>
    private sealed class Signaling : IDisposable
    {
        private const int MaxTextBytes = 128 * 1024;
        private readonly TcpClient _socket;
        private readonly RtcPacketPeer _peer;
        private readonly NetworkStream _stream;
        private readonly BinaryWriter _writer;
        private readonly Task _reader;
        private readonly Action<string> _log;
        private readonly CancellationTokenSource _stop = new();
        private PacketPeerState? _lastState;
        private int _finished;
        public bool Finished => Volatile.Read(ref _finished) != 0;

        public Signaling(TcpClient socket, RtcPacketPeer peer, Action<string> log)
        {
            _socket = socket;
            _peer = peer;
            _log = log;
            _stream = socket.GetStream();
            _stream.WriteTimeout = (int)Timeout.TotalMilliseconds;
            // leaveOpen is true, so disposing the writer leaves the stream to be closed by
            // disposing the socket.
            _writer = new BinaryWriter(_stream, Encoding.UTF8, true);
            _reader = ReadAsync();
        }

        public void Pump()
        {
            PacketPeerState state = _peer.State;
            if (_lastState != state)
            {
                _lastState = state;
                _log($"RTC_DEVICE_STATE {state}");
            }
            // Rethrows the reader's exception on the pumping thread, so a rejected or malformed
            // incoming signal fails the current Wait.
            if (_reader.IsFaulted) _reader.GetAwaiter().GetResult();
            while (_peer.TryTakeSignal(out RtcSignal signal))
            {
                _writer.Write((byte)signal.Kind);
                WriteText(signal.Value);
                WriteText(signal.Mid);
                _writer.Flush();
                // For candidates the log shows only the candidate kind, not the full candidate
                // text.
                _log($"RTC_DEVICE_SIGNAL_SENT {signal.Kind} {(signal.Kind == RtcSignalKind.Candidate ? CandidateKind(signal.Value) : "")}");
            }
        }

        public void SendFinished()
        {
            _writer.Write((byte)255);
            _writer.Flush();
        }

        private async Task ReadAsync()
        {
            byte[] kind = new byte[1];
            while (!_stop.IsCancellationRequested)
            {
                await _stream.ReadExactlyAsync(kind, _stop.Token).ConfigureAwait(false);
                // The reader stops for good after the finish marker, so any frames after it are
                // never read.
                if (kind[0] == 255) { Volatile.Write(ref _finished, 1); return; }
                // Bytes from Candidate+1 up to 254 are invalid kinds and fault the reader task.
                Check(kind[0] <= (byte)RtcSignalKind.Candidate, "Invalid device signaling kind.");
                string value = await ReadText().ConfigureAwait(false);
                string mid = await ReadText().ConfigureAwait(false);
                Check(_peer.ApplySignal(new RtcSignal((RtcSignalKind)kind[0], value, mid)), "Device signal rejected.");
                _log($"RTC_DEVICE_SIGNAL_RECEIVED {(RtcSignalKind)kind[0]} {(kind[0] == (byte)RtcSignalKind.Candidate ? CandidateKind(value) : "")}");
            }
        }

        private async Task<string> ReadText()
        {
            byte[] header = new byte[sizeof(int)];
            await _stream.ReadExactlyAsync(header, _stop.Token).ConfigureAwait(false);
            int length = BinaryPrimitives.ReadInt32LittleEndian(header);
            Check(length is >= 0 and <= MaxTextBytes, "Device signaling text too large.");
            byte[] bytes = new byte[length];
            await _stream.ReadExactlyAsync(bytes, _stop.Token).ConfigureAwait(false);
            return Encoding.UTF8.GetString(bytes);
        }

        private void WriteText(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            Check(bytes.Length <= MaxTextBytes, "Device signaling text too large.");
            // BinaryWriter writes the int32 little-endian, which matches ReadInt32LittleEndian on
            // the receiving side.
            _writer.Write(bytes.Length);
            _writer.Write(bytes);
        }

        /// <summary>
        /// Cancelling and closing the socket unblocks a pending read, so waiting on the reader
        /// cannot hang. Cancellation and closed-stream exceptions are expected here and ignored.
        /// </summary>
        public void Dispose()
        {
            _stop.Cancel();
            _writer.Dispose();
            _socket.Dispose();
            try { _reader.GetAwaiter().GetResult(); }
            catch (Exception failure) when (failure is OperationCanceledException or IOException or ObjectDisposedException) { }
            _stop.Dispose();
        }
    }
}
