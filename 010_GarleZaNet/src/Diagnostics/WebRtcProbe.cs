using System.Diagnostics;
using GarleZa.Net.Transport;

namespace GarleZa.Net.Diagnostics;

/// What candidate gathering found: the count of each kind, the time to the first reflexive and relay candidate, and the public addresses.
public sealed record IceGathering(
	int Host,
	int ServerReflexive,
	int Relay,
	double FirstServerReflexiveMs,
	double FirstRelayMs,
	IReadOnlyList<string> PublicAddresses,
	string? Error);

/// A measured path: how long the connection took, how fast motion makes a round trip, and how much throughput the bulk lane has.
public sealed record WebRtcPath(double ConnectMs, LatencyStats Latency, double BulkMbps, string? Error);

/// Tests of the transport stack: whether the native library loads, which candidates can be gathered, and what a connection between two peers measures.
///
/// Both measurements use the same native library and encryption the client uses. `LoopbackAsync` connects two peers within this process, measuring the library and the encryption themselves. `RelayedAsync` forces both peers through a leased TURN relay, measuring connection time, round-trip latency and throughput of that path.
public static class WebRtcProbe
{
	// The size of the packets the probes send.
	const int PacketBytes = 1200;

	/// Check whether the library loads on this machine, without a network.
	public static WebRtcLibraryStatus CheckLibrary()
	{
		// The path is located before the try, so it is reported even when loading fails.
		string path = RtcRuntime.LocateLibrary();

		try
		{
			// Creating and disposing one peer is enough to load the native library.
			using var client = new RtcPacketPeer(new RtcPeerOptions());
			return new WebRtcLibraryStatus(true, path, null);
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			// Load failures get their own message naming the native file; other errors pass their
			// message through.
			return new WebRtcLibraryStatus(false, path, ex is DllNotFoundException or BadImageFormatException
				? Loc.F("The native library ({0}) could not be loaded: {1}", RtcRuntime.NativeFileName, ex.Message)
				: ex.Message);
		}
	}

	/// Gather candidates against a public STUN server and, when a lease is given, its TURN relay, for up to 7 seconds, and count them by kind.
	public static async Task<IceGathering> GatherAsync(TurnLease? lease, CancellationToken cancellation)
	{
		var servers = new List<string> { "stun:stun.cloudflare.com:3478" };
		// Only the first ICE server from the lease's options is added next to the STUN server.
		if (lease != null) servers.Add(lease.CreatePeerOptions(false, RelayIceConfiguration.Now()).IceServers[0]);

		int hosts = 0, direct = 0, relayed = 0;
		// NaN means no candidate of that kind arrived, and it stays NaN in the result if none
		// does.
		double firstDirect = Double.NaN, firstRelayed = Double.NaN;
		var addresses = new List<string>();

		try
		{
			using var gatherer = new RtcPacketPeer(new RtcPeerOptions { IceServers = servers.ToArray() });
			var clock = Stopwatch.StartNew();
			gatherer.StartOffer();

			// Stop early once a reflexive candidate, and a relay candidate when a lease is given, has arrived.
			while (clock.Elapsed < TimeSpan.FromSeconds(7))
			{
				cancellation.ThrowIfCancellationRequested();

				while (gatherer.TryTakeSignal(out var signal))
				{
					if (signal.Kind != RtcSignalKind.Candidate || !TryParseCandidate(signal.Value, out var type, out var address)) continue;

					switch (type)
					{
						case "host": hosts++; break;
						case "srflx":
							direct++;
							if (Double.IsNaN(firstDirect)) firstDirect = clock.Elapsed.TotalMilliseconds;
							// Every reflexive or relay candidate adds its address, so repeats stay
							// in the list.
							addresses.Add(address!);
							break;
						case "relay":
							relayed++;
							if (Double.IsNaN(firstRelayed)) firstRelayed = clock.Elapsed.TotalMilliseconds;
							addresses.Add(address!);
							break;
					}
				}

				// Without a lease no relay candidate is expected, so one reflexive candidate ends
				// the wait.
				if (direct > 0 && (lease == null || relayed > 0)) break;

				// If 7 seconds pass without this exit, the counts so far are returned with no
				// error.
				await Task.Delay(25, cancellation).ConfigureAwait(false);
			}
		}
		catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
		{
			return new IceGathering(hosts, direct, relayed, firstDirect, firstRelayed, addresses, ex.Message);
		}

		return new IceGathering(hosts, direct, relayed, firstDirect, firstRelayed, addresses, null);
	}

	/// Pull the type and address from `a=candidate:<foundation> <component> <protocol> <priority> <address> <port> typ <kind> …`.
	internal static bool TryParseCandidate(string candidate, out string kind, out string address)
	{
		kind = "";
		address = "";

		var fields = candidate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		int at = Array.IndexOf(fields, "typ");
		// Six fields are needed for the address and port at 4 and 5, and "typ" must have a field
		// after it.
		if (at < 0 || at + 1 >= fields.Length || fields.Length < 6) return false;

		kind = fields[at + 1];
		address = fields[4] + ":" + fields[5];
		return true;
	}

	/// Test two peers connected within this process, with no servers.
	public static Task<WebRtcPath> LoopbackAsync(CancellationToken cancellation) => MeasureAsync(new RtcPeerOptions(), 100, 10, 1.5, 8, cancellation);

	/// Test a path through a cloud relay.
	public static Task<WebRtcPath> RelayedAsync(TurnLease lease, CancellationToken cancellation)
		=> MeasureAsync(lease.CreatePeerOptions(true, RelayIceConfiguration.Now()), 30, 100, 2, 15, cancellation);

	// Spin until the condition holds or the timeout passes.
	static bool Spin(Func<bool> condition, TimeSpan timeout, CancellationToken cancellation)
	{
		var clock = Stopwatch.StartNew();
		var spinner = new SpinWait();
		while (!condition())
		{
			cancellation.ThrowIfCancellationRequested();
			// The condition is tested before the timeout, so a condition that holds at the
			// deadline still returns true.
			if (clock.Elapsed > timeout) return false;
			spinner.SpinOnce();
		}

		return true;
	}

	static async Task<WebRtcPath> MeasureAsync(RtcPeerOptions options, int pings, int pingIntervalMs, double bulkSeconds, double openTimeoutSeconds, CancellationToken cancellation)
	{
		try
		{
			// Only the servers, relay flag and bind address are kept from the given options; every
			// capacity is replaced.
			options = Widen(options);

			using var controller = new RtcPacketPeer(options);
			// Both peers share the options, but only the controller starts the offer. The other
			// answers through the forwarded signals.
			using var installExtension = new RtcPacketPeer(options);
			var clock = Stopwatch.StartNew();
			controller.StartOffer();

			// The loop waits until both ends are open before it begins sending and calculating.
			while (controller.State != PacketPeerState.Open || installExtension.State != PacketPeerState.Open)
			{
				cancellation.ThrowIfCancellationRequested();

				// Pass the pending signals both ways.
				Forward(controller, installExtension);
				Forward(installExtension, controller);

				if (controller.State == PacketPeerState.Failed || installExtension.State == PacketPeerState.Failed)
				{
					// The controller's failure reason takes precedence over the other peer's.
					return new WebRtcPath(Double.NaN, LatencyStats.None, Double.NaN, controller.FailureReason ?? installExtension.FailureReason ?? Loc.T("the connection failed"));
				}

				if (clock.Elapsed > TimeSpan.FromSeconds(openTimeoutSeconds))
				{
					return new WebRtcPath(Double.NaN, LatencyStats.None, Double.NaN, Loc.F("no connection after {0} s", openTimeoutSeconds));
				}

				await Task.Delay(5, cancellation).ConfigureAwait(false);
			}

			// Connection time includes signal exchange and can be up to one 5 ms poll late.
			double connectMs = clock.Elapsed.TotalMilliseconds;

			// Measure latency and throughput on the thread pool, since both spin.
			var latency = await Task.Run(() => Echo(controller, installExtension, pings, pingIntervalMs, cancellation), cancellation).ConfigureAwait(false);
			// Bulk runs only after Echo has finished, so its traffic does not affect the latency
			// samples.
			double mbps = await Task.Run(() => Bulk(controller, installExtension, bulkSeconds, cancellation), cancellation).ConfigureAwait(false);
			return new WebRtcPath(connectMs, latency, mbps, null);
		}
		catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
		{
			return new WebRtcPath(Double.NaN, LatencyStats.None, Double.NaN, ex.Message);
		}
	}

	// Raise the lane and buffer capacities so the measurements are not limited by the defaults.
	static RtcPeerOptions Widen(RtcPeerOptions options) => new()
	{
		IceServers = options.IceServers,
		RelayOnly = options.RelayOnly,
		BindAddress = options.BindAddress,

		ControlPackets = 256,
		MotionPackets = 256,
		BulkPackets = 512,
		MaxBufferedSendBytes = 512 * 1024,
		MaxMotionBufferedBytes = 512 * 1024,
		MaxBulkBufferedBytes = 512 * 1024,
	};

	// Pass every pending signal from one peer to the other.
	static void Forward(RtcPacketPeer source, RtcPacketPeer target)
	{
		while (source.TryTakeSignal(out var signal))
		{
			// A rejected signal throws, and MeasureAsync turns it into the path's error.
			if (!target.ApplySignal(signal)) throw new InvalidOperationException(target.FailureReason ?? "a connection message was rejected");
        }
    }

    /// Motion round trip: the caller sends 64 bytes with a timestamp and waits for the other peer to echo them back.
    static LatencyStats Echo(RtcPacketPeer controller, RtcPacketPeer installExtension, int count, int intervalMs, CancellationToken cancellation)
    {
        var samples = new List<double>(count);
        var message = new byte[PacketBytes];
        var reply = new byte[PacketBytes];

        for (int i = 0; i < count; i++)
        {
            // The timestamp fills the first 8 bytes of the 64 sent. The echo returns them
            // unchanged, so the reply carries the send time.
            BitConverter.TryWriteBytes(message, Stopwatch.GetTimestamp());
            // A failed send drops this ping without a retry, so samples can be fewer than count.
            if (controller.TrySend(PacketLane.Motion, message.AsSpan(0, 64)) != PacketSendResult.Sent) continue;

            // Each ping waits for its reply before the next: the goal is to measure the delay, not the throughput.
            PacketLane lane = PacketLane.Control;
            int length = 0;
            if (!Spin(() => installExtension.TryReceive(reply, out lane, out length), TimeSpan.FromSeconds(1), cancellation)) continue;
            installExtension.TrySend(PacketLane.Motion, reply.AsSpan(0, length));

            if (!Spin(() => controller.TryReceive(reply, out lane, out length), TimeSpan.FromSeconds(1), cancellation)) continue;
            long sentAt = BitConverter.ToInt64(reply, 0);
            // Ticks to milliseconds: with a frequency of 10,000,000, a difference of 25,000 ticks
            // gives 2.5 ms.
            samples.Add((Stopwatch.GetTimestamp() - sentAt) * 1000.0 / Stopwatch.Frequency);

            // Pause between pings.
            Thread.Sleep(intervalMs);
        }

        return LatencyStats.From(samples, count);
    }

	/// Bulk throughput: send packets on the bulk lane for a time and count what arrives.
	static double Bulk(RtcPacketPeer controller, RtcPacketPeer installExtension, double seconds, CancellationToken cancellation)
	{
		var packet = new byte[PacketBytes];
		var receive = new byte[PacketBytes];
		long bytesReceived = 0;

		var window = Stopwatch.StartNew();
		while (window.Elapsed.TotalSeconds < seconds)
		{
			cancellation.ThrowIfCancellationRequested();

			var result = controller.TrySend(PacketLane.Bulk, packet);
			while (installExtension.TryReceive(receive, out _, out int length)) bytesReceived += length;

			// Yielding only when a send is not accepted keeps the loop sending as fast as the lane
			// allows.
			if (result != PacketSendResult.Sent) Thread.Yield();
		}

		// Keep receiving for half a second so packets still in flight are counted.
		window.Stop();
		var drain = Stopwatch.StartNew();
		while (drain.ElapsedMilliseconds < 500)
		{
			if (installExtension.TryReceive(receive, out _, out int length)) bytesReceived += length;
			else Thread.Yield();
		}

		// Bits per second in millions: 1,500,000 bytes over 2 elapsed seconds is 12,000,000 bits,
		// giving 6 Mbps.
		return bytesReceived * 8.0 / window.Elapsed.TotalSeconds / 1_000_000;
	}
}
