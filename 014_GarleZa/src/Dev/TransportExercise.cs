/*
 * Runs an in-process smoke test of the packet transport by connecting pairs of RtcPacketPeer
 * instances and checking delivery, queue limits, backpressure, signaling failures, disposal races
 * and route replacement. Run executes the scenarios in a fixed order. Each scenario throws through
 * Check or Wait at its first failed expectation, and Run turns that exception into a logged
 * failure marker and exit code 1. Connect drives the offer/answer exchange by forwarding queued
 * signals in both directions until both peers are open, polling every 2 ms up to the shared
 * Timeout. RunMotionDrain and RunRelay are separate entry points: the first measures control-lane
 * round trips under motion load, and the second repeats the basic exchange over a relay-only ICE
 * server.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using GarleZa.Net.Transport;
using RtcNative = GarleZa.Net.Transport.RtcNative;
namespace GarleZa.Dev;

public sealed class TransportExercise
{
    /// <summary>
    /// Shared bound for every Wait poll, for joining the concurrent sender in DisposeDuringTraffic,
    /// and for the socket accept, connect and completion waits in ReplaceRoute.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Receives each scenario's PASS marker and, on failure, the full exception text followed by
    /// the false marker.
    /// </summary>
    private readonly Action<string> _log;

    public TransportExercise(Action<string> log)
    {
        _log = log;
    }

    /// <summary>
    /// Stops at the first exception, so later scenarios don't run after a failure; it returns 0
    /// only when all eight scenarios complete.
    /// </summary>
    public int Run()
    {
        try
        {
            ExchangePackets();
            MotionOverflow();
            ReliableOverflow();
            SendBackpressure();
            FingerprintMismatch();
            InvalidSignaling();
            DisposeDuringTraffic();
            ReplaceRoute();
            _log("RTC_TRANSPORT_SMOKE_PASS true");
            return 0;
        }
        catch (Exception exception)
        {
            _log(exception.ToString());
            _log("RTC_TRANSPORT_SMOKE_PASS false");
            return 1;
        }
    }

    /// <summary>
    /// Measures control-lane round trips in three regimes of 3 seconds each: no motion, one 40 KB
    /// snapshot every 50 ms, and one snapshot every 1 ms. It only logs and always returns 0.
    /// </summary>
    public int RunMotionDrain()
    {
        using var sender = new RtcPacketPeer(new RtcPeerOptions());
        using var receiver = new RtcPacketPeer(new RtcPeerOptions());
        Connect(sender, receiver);
        var ages = new Dictionary<long, double>();
        var rtts = new List<double>();
        // Reads from the sorted rtts list at index floor(q * count), clamped to the last element.
        // With 200 samples, q = 0.95 gives index 190, and q = 1.0 gives 200, which is clamped to
        // 199, the maximum. An empty list yields NaN.
        double Percentile(double q)
        {
            if (rtts.Count == 0)
            {
                return double.NaN;
            }
            return rtts[Math.Min(rtts.Count - 1, (int)(q * rtts.Count))];
        }
        foreach (var regime in new (string, double)[]
        {
            ("no motion", 0),
            ("40 KB frames at 20 Hz", 0.050),
            ("40 KB frames back to back", 0.001),
        })
        {
            rtts.Clear();
            var clock = Stopwatch.StartNew();
            var nextFrame = 0.0; var nextPing = 0.0;
            int attempted = 0, refused = 0;
            var ping = new byte[16];
            long pingSerial = 0;
            var junk = new byte[1200];
            var snapshot = new byte[40 * 1024];
            // The fixed seed makes the snapshot bytes identical across regimes.
            new Random(5).NextBytes(snapshot);
            var piece = new byte[1160];
            ages.Clear();
            while (clock.Elapsed.TotalSeconds < 3.0)
            {
                double now = clock.Elapsed.TotalSeconds;
                // The first regime has an interval of 0 and never sends frames, so it gives the
                // baseline ping timing.
                if (regime.Item2 > 0 && now >= nextFrame)
                {
                    nextFrame = now + regime.Item2;
                    bool ok = true;
                    // The loop stops at the first fragment whose send isn't reported Sent, and the
                    // whole frame is then counted as refused, even if earlier fragments already
                    // went out.
                    for (int index = 0;
                        index < MotionFragments.Count(snapshot.Length) && ok;
                        index++)
                    {
                        // The third argument is attempted + 1, which grows only after a fully sent
                        // frame, so the next frame after a refused one reuses that number.
                        int length = MotionFragments.Write(piece, snapshot,
                            (ulong)attempted + 1, index);
                        // Every fragment after index 0 is flagged as a continuation. The flag is
                        // cleared after the loop so the ping sent below isn't flagged.
                        sender.SendingContinuation = index > 0;
                        ok = sender.TrySend(PacketLane.Motion, piece.AsSpan(0, length))
                            == PacketSendResult.Sent;
                    }
                    sender.SendingContinuation = false;
                    if (ok) attempted++; else refused++;
                }
                if (now >= nextPing)
                {
                    // A ping goes out every 5 ms with its serial in the first 8 bytes of the
                    // 16-byte buffer. Its send time is recorded only if the send is accepted.
                    nextPing = now + 0.005;
                    BinaryPrimitives.WriteInt64LittleEndian(ping, ++pingSerial);
                    if (sender.TrySend(PacketLane.Control, ping) == PacketSendResult.Sent)
                    {
                        ages[pingSerial] = now;
                    }
                }
                // The receiver echoes each control packet back unchanged. It reads and discards
                // motion packets so its receive queue keeps draining.
                while (receiver.TryReceive(junk, out var lane, out var length))
                {
                    if (lane == PacketLane.Control)
                        receiver.TrySend(PacketLane.Control, junk.AsSpan(0, length));
                }
                while (sender.TryReceive(junk, out var lane, out var length))
                {
                    // Only 16-byte control packets are treated as ping echoes. Removing each
                    // answered serial from ages leaves only unanswered pings, which the log
                    // reports as lost.
                    if (lane == PacketLane.Control && length == ping.Length)
                    {
                        if (ages.Remove(BinaryPrimitives.ReadInt64LittleEndian(junk),
                            out var sent))
                        {
                            // The round trip is measured in milliseconds from the send time
                            // recorded for that serial.
                            rtts.Add((clock.Elapsed.TotalSeconds - sent) * 1000.0);
                        }
                    }
                }
                // Yields without a fixed delay, so the 1 ms frame interval and the 5 ms ping
                // interval are kept close to their targets.
                Thread.Sleep(0);
            }
            // Percentile indexes by rank, so the list must be sorted first.
            rtts.Sort();
            _log($"MOTION_DRAIN {regime.Item1}: {attempted} frames sent, " +
                $"{refused} refused at their first fragment, {rtts.Count} pings answered, " +
                $"{ages.Count} lost; round trip ms p50 {Percentile(0.5):0.00} " +
                $"p95 {Percentile(0.95):0.00} max {Percentile(1.0):0.00}");
        }
        return 0;
    }

    /// <summary>
    /// Repeats ExchangePackets with relay-only routing through the given ICE server, reporting
    /// success or failure the same way Run does.
    /// </summary>
    public int RunRelay(string iceServer)
    {
        try
        {
            ExchangePackets(new RtcPeerOptions
            {
                IceServers = new[] { iceServer },
                RelayOnly = true,
            });
            _log("RTC_TURN_SMOKE_PASS true");
            return 0;
        }
        catch (Exception exception)
        {
            _log(exception.ToString());
            _log("RTC_TURN_SMOKE_PASS false");
            return 1;
        }
    }

    /// <summary>
    /// Connects two peers that share the same options. For each lane it checks the channel's
    /// reliability settings and echoes a 1200-byte random payload both ways. Motion must be
    /// unordered and unreliable, every other lane must be ordered and reliable, and every lane must
    /// report zero MaxRetransmits.
    /// </summary>
    private void ExchangePackets(RtcPeerOptions? options = null)
    {
        using var offerer = new RtcPacketPeer(options);
        using var answerer = new RtcPacketPeer(options);
        Connect(offerer, answerer);

        foreach (PacketLane lane in Enum.GetValues<PacketLane>())
        {
            RtcNative.Reliability reliability = offerer.ChannelReliability(lane);
            Check(reliability.Unordered == (lane == PacketLane.Motion ? 1 : 0), "unordered mode");
            Check(reliability.Unreliable == (lane == PacketLane.Motion ? 1 : 0), "reliability mode");
            Check(reliability.MaxRetransmits == 0, "zero retransmissions");

            var from = new byte[1200];
            // The seed is 712 plus the lane's numeric value, so each lane carries different bytes.
            new Random(712 + (byte)lane).NextBytes(from);
            Check(offerer.TrySend(lane, from) == PacketSendResult.Sent, "send A");
            var received = Receive(answerer, out PacketLane receivedLane);
            Check(lane == receivedLane && from.AsSpan().SequenceEqual(received), "payload A to B");
            Check(answerer.TrySend(lane, received) == PacketSendResult.Sent, "send B");
            received = Receive(offerer, out receivedLane);
            Check(lane == receivedLane && from.AsSpan().SequenceEqual(received), "payload B to A");
        }

        // A 1200-byte payload is accepted above, so this bounds the valid size between 1 and 1200.
        // Both rejected sizes return InvalidSize rather than failing the peer.
        Check(offerer.TrySend(PacketLane.Control, new byte[1201]) ==
            PacketSendResult.InvalidSize, "oversized send");
        Check(offerer.TrySend(PacketLane.Control, Array.Empty<byte>()) ==
            PacketSendResult.InvalidSize, "empty send");
        (string Local, string Remote)? selected = offerer.SelectedCandidates();
        Check(selected != null, "selected route");
        // A relay-only run must select relay candidates on both ends, and any other run must
        // select direct UDP candidates on both ends.
        bool relay = options?.RelayOnly == true;
        Check(relay
            ? TransportDeviceExercise.IsRelayUdp(selected!.Value.Local) &&
              TransportDeviceExercise.IsRelayUdp(selected.Value.Remote)
            : TransportDeviceExercise.IsDirectUdp(selected!.Value.Local) &&
              TransportDeviceExercise.IsDirectUdp(selected.Value.Remote),
            "expected ICE route");
        // The offerer sent one 1200-byte payload per lane, so 3 * 1200 holds only with three lanes
        // and only if the two rejected sends added nothing to the count.
        Check(offerer.Statistics.SentBytes == 3 * 1200, "sent byte count");
        Check(answerer.Statistics.ReceivedBytes == 3 * 1200, "received byte count");
        _log($"RTC_EXCHANGE_PASS true (three lanes, bidirectional binary payloads, " +
             $"{(relay ? "TURN" : "direct")} UDP)");
    }

    /// <summary>
    /// The receiver keeps at most 2 motion packets. Twelve numbered packets arrive without being
    /// read, so 10 must be counted as dropped. The two retained packets must be the newest (10 and
    /// 11), leaving 2 * 4 = 8 bytes queued.
    /// </summary>
    private void MotionOverflow()
    {
        using var sender = new RtcPacketPeer(new RtcPeerOptions());
        using var receiver = new RtcPacketPeer(new RtcPeerOptions { MotionPackets = 2 });
        Connect(sender, receiver);
        var packet = new byte[4];
        for (int number = 0; number < 12; number++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(packet, number);
            Check(sender.TrySend(PacketLane.Motion, packet) == PacketSendResult.Sent, "motion send");
            // Waiting for each arrival before the next send makes the arrival order fixed, so the
            // retained pair is exactly the last two packets sent.
            Wait(() => receiver.Statistics.ReceivedPackets >= number + 1, "motion arrival");
        }
        // Dropping motion packets must not change the peer's state.
        Check(receiver.State == PacketPeerState.Open, "motion overflow stays connected");
        Check(receiver.Statistics.DroppedMotionPackets == 10 &&
            receiver.Statistics.QueuedReceiveBytes == 2 * packet.Length, "bounded motion queue");
        Check(BinaryPrimitives.ReadInt32LittleEndian(Receive(receiver, out _)) == 10, "retained motion 10");
        Check(BinaryPrimitives.ReadInt32LittleEndian(Receive(receiver, out _)) == 11, "retained motion 11");
        _log("RTC_MOTION_OVERFLOW_PASS true");
    }

    /// <summary>
    /// The receiver keeps at most 1 control packet. A second unread reliable packet must fail the
    /// peer with a fixed reason instead of being dropped, and the first packet's single byte stays
    /// queued.
    /// </summary>
    private void ReliableOverflow()
    {
        using var sender = new RtcPacketPeer(new RtcPeerOptions());
        using var receiver = new RtcPacketPeer(new RtcPeerOptions { ControlPackets = 1 });
        Connect(sender, receiver);
        Check(sender.TrySend(PacketLane.Control, new byte[] { 1 }) == PacketSendResult.Sent, "control send 1");
        Check(sender.TrySend(PacketLane.Control, new byte[] { 2 }) == PacketSendResult.Sent, "control send 2");
        Wait(() => receiver.State == PacketPeerState.Failed, "overflow fails explicitly");
        Check(receiver.FailureReason == "Reliable WebRTC receive queue full.", "reliable overflow reason");
        Check(receiver.Statistics.QueuedReceiveBytes == 1, "bounded reliable queue");
        _log("RTC_RELIABLE_OVERFLOW_PASS true");
    }

    /// <summary>
    /// A signal containing an embedded NUL must be rejected and move the peer to Failed. The peer
    /// then checks that repeated disposal ends in Closed and that later sends return Closed.
    /// </summary>
    private void InvalidSignaling()
    {
        using var peer = new RtcPacketPeer(new RtcPeerOptions());
        Check(!peer.ApplySignal(new RtcSignal(RtcSignalKind.Offer, "invalid\0sdp", "0")),
            "embedded NUL rejected");
        Check(peer.State == PacketPeerState.Failed, "invalid signal fails peer");
        // These two explicit calls plus the using declaration dispose the peer three times in
        // total.
        peer.Dispose();
        peer.Dispose();
        Check(peer.State == PacketPeerState.Closed, "idempotent disposal");
        Check(peer.TrySend(PacketLane.Control, new byte[] { 1 }) ==
            PacketSendResult.Closed, "send after disposal");
        _log("RTC_INVALID_SIGNAL_PASS true");
    }

    /// <summary>
    /// Sends up to 10,000 unread 1200-byte motion packets. Every result must be Sent or WouldBlock,
    /// and the buffered send amount must stay at or below 4096 bytes after each send. The test
    /// fails if no WouldBlock occurs, and otherwise it polls until a send is accepted again.
    /// </summary>
    private void SendBackpressure()
    {
        using var sender = new RtcPacketPeer(new RtcPeerOptions());
        using var receiver = new RtcPacketPeer(new RtcPeerOptions());
        Connect(sender, receiver);
        var packet = new byte[1200];
        bool refused = false;
        for (int attempt = 0; attempt < 10000; attempt++)
        {
            PacketSendResult result = sender.TrySend(PacketLane.Motion, packet);
            Check(result == PacketSendResult.Sent ||
                  result == PacketSendResult.WouldBlock, "backpressure preserves link");
            Check(sender.Statistics.BufferedSendBytes <= 4096,
                "native application send queue bounded");
            if (result == PacketSendResult.WouldBlock)
            {
                refused = true;
                break;
            }
        }
        Check(refused, "burst exercises native backpressure");
        Wait(() => sender.TrySend(PacketLane.Motion, packet) == PacketSendResult.Sent,
            "send recovers after backpressure");
        _log("RTC_BACKPRESSURE_PASS true");
    }

    /// <summary>
    /// Changes the first character of the offer's sha-256 fingerprint before the answerer sees it.
    /// The answerer must accept the SDP, must never reach Open, and must eventually report Failed.
    /// </summary>
    private void FingerprintMismatch()
    {
        using var offerer = new RtcPacketPeer(new RtcPeerOptions());
        using var answerer = new RtcPacketPeer(new RtcPeerOptions());
        bool altered = false;
        offerer.StartOffer();
        Wait(() =>
        {
            // Offerer signals are forwarded by hand so the offer can be edited in transit, while
            // answerer signals go back through ForwardSignals.
            while (offerer.TryTakeSignal(out RtcSignal signal))
            {
                if (signal.Kind == RtcSignalKind.Offer)
                {
                    const string Prefix = "a=fingerprint:sha-256 ";
                    int start = signal.Value.IndexOf(Prefix, StringComparison.Ordinal);
                    Check(start >= 0, "fingerprint in offer");
                    start += Prefix.Length;
                    char[] characters = signal.Value.ToCharArray();
                    // A '0' becomes '1' and any other character becomes '0', so the digit always
                    // changes. For example, "AB:" becomes "0B:".
                    characters[start] = characters[start] == '0' ? '1' : '0';
                    signal = signal with { Value = new string(characters) };
                    altered = true;
                }
                Check(answerer.ApplySignal(signal), "valid SDP shape accepted before certificate verification");
            }
            ForwardSignals(answerer, offerer);
            // This is checked on every poll, so even a brief Open state fails the scenario.
            Check(answerer.State != PacketPeerState.Open,
                "wrong fingerprint never opens data channels");
            return answerer.State == PacketPeerState.Failed;
        }, "DTLS fingerprint mismatch rejected");
        Check(altered, "fingerprint altered");
        _log("RTC_FINGERPRINT_REJECTION_PASS true");
    }

    /// <summary>
    /// Runs 12 connect-and-tear-down cycles while a background task sends 1000-byte motion packets
    /// as fast as it can. The task must exit within Timeout, and after each cycle the test forces
    /// garbage collection and waits for finalizers before the next cycle starts.
    /// </summary>
    private void DisposeDuringTraffic()
    {
        for (int cycle = 0; cycle < 12; cycle++)
        {
            using var sender = new RtcPacketPeer(new RtcPeerOptions());
            using var receiver = new RtcPacketPeer(new RtcPeerOptions());
            Connect(sender, receiver);
            using var stop = new CancellationTokenSource();
            var task = Task.Run(() =>
            {
                var packet = new byte[1000];
                while (!stop.IsCancellationRequested &&
                       sender.State == PacketPeerState.Open)
                {
                    // The result is ignored because WouldBlock or Closed is expected while
                    // teardown is under way.
                    sender.TrySend(PacketLane.Motion, packet);
                    Thread.Yield();
                }
            });
            Wait(() => receiver.Statistics.ReceivedPackets > 0, "traffic before disposal");
            // Both peers are disposed while the task may still be inside TrySend. The task's loop
            // ends once the sender leaves Open or the token is cancelled.
            receiver.Dispose();
            sender.Dispose();
            stop.Cancel();
            Check(task.Wait(Timeout), "concurrent sender stopped");
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        _log("RTC_DISPOSE_RACE_PASS true (12 connection cycles)");
    }

    /// <summary>
    /// The wired proof of route replacement: a native WebRTC route becomes a
    /// C#-owned WebSocket route through the checkpoint gate, and a record
    /// stamped with the old generation is rejected rather than delivered late.
    /// </summary>
    private void ReplaceRoute()
    {
        var session = Guid.NewGuid();
        // Both sessions share one Guid, and the boolean distinguishes the host from the client.
        using var host = new PacketSession(session, true, 128, 4);
        using var client = new PacketSession(session, false, 128, 4);
        using var offererPeer = new RtcPacketPeer(new RtcPeerOptions());
        using var answererPeer = new RtcPacketPeer(new RtcPeerOptions());
        Connect(offererPeer, answererPeer);
        var timer = Stopwatch.StartNew();
        // Adding to resumeOffset moves the sessions' clock forward without real waiting; 4 seconds
        // are added below to stand for a suspension.
        var resumeOffset = 0.0;
        double Now() => timer.Elapsed.TotalSeconds + resumeOffset;

        // The first route is generation 1, and the host seeds it with a checkpoint whose numeric
        // fields are all zero.
        host.Attach(offererPeer, 1, Now(), new RouteCheckpoint(Guid.NewGuid(), 0, 0, 0));
        client.Attach(answererPeer, 1, Now());

        byte[] received = Array.Empty<byte>();
        PacketHeader header = default;
        int length = 0;
        // Play must stay blocked until the first checkpoint is installed on this route.
        CompleteSession(host, client, Now);

        // A suspension alone does not require recovery while the route is live.
        resumeOffset += 4.0;
        host.Pump(Now());
        client.Pump(Now());
        Check(!host.NeedsRoute && !client.NeedsRoute,
            "a suspension alone keeps a live route");
        // Disposing both native peers removes the route, after which pumping must set NeedsRoute
        // on both sessions.
        offererPeer.Dispose();
        answererPeer.Dispose();
        Wait(() =>
        {
            host.Pump(Now());
            client.Pump(Now());
            return host.NeedsRoute && client.NeedsRoute;
        }, "a route lost during suspension requires recovery");
        Check(!host.CanPlay && !client.CanPlay, "no play without a route");

        // A WebSocket route replaces the lost native one.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var socketClient = new TcpClient();
        var connect = socketClient.ConnectAsync((IPEndPoint)listener.LocalEndpoint);
        using var serverSocket = listener.AcceptTcpClientAsync().WaitAsync(Timeout)
            .GetAwaiter().GetResult();
        connect.WaitAsync(Timeout).GetAwaiter().GetResult();
        using var sourceWebSocket = new WebSocketPacketPeer(
            WebSocket.CreateFromStream(serverSocket.GetStream(), true, null,
                System.Threading.Timeout.InfiniteTimeSpan), 128);
        using var targetWebSocket = new WebSocketPacketPeer(
            WebSocket.CreateFromStream(socketClient.GetStream(), false, null,
                System.Threading.Timeout.InfiniteTimeSpan), 128);

        // The client must later report this exact checkpoint as pending, which shows recovery is
        // gated on the new value rather than the first one.
        var pending = new RouteCheckpoint(Guid.NewGuid(), 71, 12, 0);
        host.Attach(sourceWebSocket, 2, Now(), pending);
        client.Attach(targetWebSocket, 2, Now());
        // Queue a record stamped with the old generation; it must be rejected.
        var oldRoute = new byte[1200];
        // A record stamped with generation 1, the replaced route's number, is written straight
        // onto the new WebSocket peer. That bypasses the session, so the stale record travels over
        // the generation-2 route.
        int oldLength = PacketEnvelope.Write(oldRoute,
            new PacketHeader(session, 1, 999, PacketLane.Motion, PacketKind.Game),
            new byte[] { 99 });
        Check(sourceWebSocket.TrySend(PacketLane.Motion, oldRoute.AsSpan(0, oldLength)) ==
            PacketSendResult.Sent, "queued old route record");

        var checkpoint = CompleteSession(host, client, Now);
        Check(checkpoint == pending, "recovery acknowledgement boundary");

        var payload = new byte[1160];
        new Random(817).NextBytes(payload);
        received = new byte[payload.Length];
        // Game sends are accepted only after CompleteSession has let both ends play.
        Check(host.TrySendGame(PacketLane.Motion, payload) == PacketSendResult.Sent, "send after resync");
        header = default; length = 0;
        Wait(() =>
        {
            host.Pump(Now());
            client.Pump(Now());
            return client.TryReceiveGame(received, out header, out length);
        }, "post-resync game packet");
        // The payload must arrive stamped with generation 2 and byte-for-byte equal to what was
        // sent.
        Check(header.Generation == 2 && length == payload.Length &&
              payload.AsSpan().SequenceEqual(received), "replacement route payload");
        // Exactly one rejection is expected: the stale generation-1 record queued before the
        // resync.
        Check(client.RejectedRoutePackets == 1, "late old-route record rejected");
        // The sessions are disposed first. Then the wait bounds how long both WebSocket peers may
        // take to finish.
        host.Dispose();
        client.Dispose();
        Task.WhenAll(sourceWebSocket.Completion, targetWebSocket.Completion)
            .WaitAsync(Timeout).GetAwaiter().GetResult();
        _log("RTC_ROUTE_REPLACEMENT_PASS true (suspend kept, lost route, native to WebSocket, checkpoint gate, stale generation rejected)");
    }

    /// <summary>
    /// Sends a 4-byte checkpoint from the host and pumps both sessions until the client has a
    /// pending checkpoint and has received its bytes. It then installs the checkpoint with a
    /// validator that compares those bytes, and pumps until both ends can play. It returns the
    /// pending checkpoint so the caller can compare it with the expected one.
    /// </summary>
    private RouteCheckpoint CompleteSession(PacketSession host, PacketSession client,
        Func<double> now)
    {
        Check(!host.CanPlay && !client.CanPlay, "gameplay gated before checkpoint");
        var checkpoint = new byte[] { 1, 2, 3, 4 };
        Check(host.TrySendCheckpoint(checkpoint) == PacketSendResult.Sent, "checkpoint send");
        var received = new byte[1160];
        PacketHeader header = default;
        int length = 0;
        Wait(() =>
        {
            host.Pump(now());
            client.Pump(now());
            // Short-circuiting means TryReceiveCheckpoint is called only once a pending checkpoint
            // exists.
            return client.PendingCheckpoint.HasValue && client.TryReceiveCheckpoint(received, out header, out length);
        }, "checkpoint receive");
        var pending = client.PendingCheckpoint!.Value;
        // The validator compares the received length and bytes with the checkpoint sent, and
        // installation must report success.
        Check(client.InstallCheckpoint(client.Generation, pending, () =>
            length == checkpoint.Length && checkpoint.AsSpan().SequenceEqual(received.AsSpan(0, length))),
            "complete checkpoint installation");
        Wait(() =>
        {
            host.Pump(now());
            client.Pump(now());
            return host.CanPlay && client.CanPlay;
        }, "route committed on both endpoints");
        return pending;
    }

    /// <summary>
    /// Only the offerer starts. Signals are then shuttled both ways on each poll until both peers
    /// are Open.
    /// </summary>
    private void Connect(RtcPacketPeer offerer, RtcPacketPeer answerer)
    {
        offerer.StartOffer();
        Wait(() =>
        {
            ForwardSignals(offerer, answerer);
            ForwardSignals(answerer, offerer);
            // Failing here reports the peer's own reason at once instead of waiting out the
            // timeout.
            Check(offerer.State != PacketPeerState.Failed, offerer.FailureReason ?? "A failed");
            Check(answerer.State != PacketPeerState.Failed, answerer.FailureReason ?? "B failed");
            return offerer.State == PacketPeerState.Open && answerer.State == PacketPeerState.Open;
        }, "peer connection");
    }

    private void ForwardSignals(RtcPacketPeer source, RtcPacketPeer target)
    {
        while (source.TryTakeSignal(out RtcSignal signal))
        {
            // A rejected signal fails with the target's reason when one is set.
            Check(target.ApplySignal(signal), target.FailureReason ?? "signal rejected");
        }
    }

    /// <summary>
    /// Polls until one packet arrives in a 1200-byte buffer. It returns a copy trimmed to the
    /// received length along with the lane it came on.
    /// </summary>
    private byte[] Receive(RtcPacketPeer peer, out PacketLane lane)
    {
        // The initial lane and length values only satisfy definite assignment before the lambda;
        // TryReceive overwrites both.
        byte[] result = new byte[1200]; PacketLane receivedLane = PacketLane.Control; int length = 0;
        Wait(() => peer.TryReceive(result, out receivedLane, out length),
            "packet arrival");
        lane = receivedLane;
        return result[..length];
    }

    /// <summary>
    /// Evaluates the condition at least once and polls every 2 ms. It throws TimeoutException named
    /// after the operation once Timeout elapses, and any exception thrown by Check inside the
    /// condition propagates immediately.
    /// </summary>
    private void Wait(Func<bool> condition, string operation)
    {
        var timer = Stopwatch.StartNew();
        while (!condition())
        {
            if (timer.Elapsed >= Timeout)
            {
                throw new TimeoutException(operation);
            }
            Thread.Sleep(2);
        }
    }

    /// <summary>
    /// Throws InvalidOperationException with the message, which Run or RunRelay logs as the
    /// failure.
    /// </summary>
    private void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
