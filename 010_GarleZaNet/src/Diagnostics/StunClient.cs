using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace GarleZa.Net.Diagnostics;

/// <summary>What one STUN server reported for our public address.</summary>
public sealed record StunMapping(string Server, IPEndPoint? Mapped, double RoundTripMs, string? Error)
{
	/// <summary>Whether the server answered.</summary>
	public bool Succeeded => this.Mapped is not null;
}

/// <summary>
/// A STUN Binding (RFC 5389): the cheapest possible answer to "what does this network
/// look like from the outside?". One small packet out, our mapped address back.
///
/// The packet format is trivial and we are not a STUN library, so this is enough to
/// know whether some side has a public address, and nothing more.
/// </summary>
public static class StunClient
{
	const uint MagicCookie = 0x2112A442;
	const ushort BindingRequest = 0x0001;
	const ushort BindingSuccess = 0x0101;
	const ushort AttrMappedAddress = 0x0001;
	const ushort AttrXorMappedAddress = 0x0020;
	const int HeaderBytes = 20;

	/// <summary>Build a binding request carrying the given transaction id.</summary>
	internal static byte[] BuildRequest(ReadOnlySpan<byte> transactionId)
	{
		// The id fills bytes 8 to 19, right after the magic cookie.
		if (transactionId.Length != 12)
			throw new ArgumentException("A transaction id is 12 bytes.", nameof(transactionId));

		var packet = new byte[HeaderBytes];
		BinaryPrimitives.WriteUInt16BigEndian(packet, BindingRequest);
		// Message length zero: the request carries no attributes.
		BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), 0);
		BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), MagicCookie);
		transactionId.CopyTo(packet.AsSpan(8));
		return packet;
	}

	/// <summary>Pull the mapped address out of a response, preferring the XOR form.</summary>
	internal static bool TryParseResponse(ReadOnlySpan<byte> packet, ReadOnlySpan<byte> transactionId, out IPEndPoint? mapped)
	{
		mapped = null;
		if (packet.Length < HeaderBytes) return false;
		if (BinaryPrimitives.ReadUInt16BigEndian(packet) != BindingSuccess) return false;
		if (BinaryPrimitives.ReadUInt32BigEndian(packet[4..]) != MagicCookie) return false;
		// Rejects an answer to any other request, including a late one from an earlier series.
		if (!packet.Slice(8, 12).SequenceEqual(transactionId)) return false;

		var length = BinaryPrimitives.ReadUInt16BigEndian(packet[2..]);
		// A declared length longer than the bytes received means a truncated datagram.
		if (length > packet.Length - HeaderBytes) return false;

		var attributes = packet.Slice(HeaderBytes, length);
		IPEndPoint? fallback = null;
		while (attributes.Length >= 4)
		{
			var type = BinaryPrimitives.ReadUInt16BigEndian(attributes);
			var size = BinaryPrimitives.ReadUInt16BigEndian(attributes[2..]);
			// A truncated attribute rejects the whole response, discarding any fallback already
			// found.
			if (attributes.Length < 4 + size) return false;
			var value = attributes.Slice(4, size);

			if (type == AttrXorMappedAddress && TryReadAddress(value, xor: true, packet.Slice(8, 12), out var exact))
			{
				// The only one a NAT in the path cannot have rewritten behind our back.
				mapped = exact;
				return true;
			}

			if (type == AttrMappedAddress && TryReadAddress(value, false, packet.Slice(8, 12), out var legacy))
				fallback = legacy;

			// Attributes are padded to a four byte boundary.
			var padded = 4 + size + 3 & ~3;
			// A last attribute sent without its padding ends the walk instead of failing it.
			if (padded > attributes.Length) break;
			attributes = attributes[padded..];
		}

		// Reached only when no XOR-MAPPED-ADDRESS parsed; null if neither form was found.
		mapped = fallback;
		return fallback is not null;
	}

	/// <summary>An address attribute, IPv4 or IPv6, optionally obfuscated.</summary>
	static bool TryReadAddress(ReadOnlySpan<byte> value, bool xor, ReadOnlySpan<byte> transactionId, out IPEndPoint? endpoint)
	{
		endpoint = null;
		if (value.Length < 8) return false;

		// Byte 0 is reserved; byte 1 holds the family code.
		var family = value[1];
		var port = BinaryPrimitives.ReadUInt16BigEndian(value[2..]);
		// The XOR form masks the port with the top 16 bits of the cookie.
		if (xor) port ^= (ushort)(MagicCookie >> 16);

		if (family == 0x01 && value.Length >= 8)
		{
			var octets = value.Slice(4, 4).ToArray();
			if (xor)
			{
				Span<byte> key = stackalloc byte[4];
				BinaryPrimitives.WriteUInt32BigEndian(key, MagicCookie);
				// IPv4 is masked with the four cookie bytes.
				for (var i = 0; i < 4; i++) octets[i] ^= key[i];
			}

			endpoint = new IPEndPoint(new IPAddress(octets), port);
			return true;
		}

		// 20 here is 4 bytes of family and port plus 16 address bytes, not the header size.
		if (family == 0x02 && value.Length >= HeaderBytes)
		{
			var octets = value.Slice(4, 16).ToArray();
			if (xor)
			{
				Span<byte> key = stackalloc byte[16];
				// IPv6 is masked with the cookie followed by the 12 byte transaction id.
				BinaryPrimitives.WriteUInt32BigEndian(key, MagicCookie);
				transactionId.CopyTo(key[4..]);
				for (var i = 0; i < 16; i++) octets[i] ^= key[i];
			}

			endpoint = new IPEndPoint(new IPAddress(octets), port);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Resolve a server to a specific family first.
	/// On a dual-stack box a server with both records would otherwise be reached by
	/// whichever the resolver hands back first, and the address probed was not the
	/// family being measured.
	/// </summary>
	public static async Task<IPEndPoint?> ResolveAsync(string server, int port, AddressFamily family, CancellationToken cancellation)
	{
		try
		{
			var addresses = await Dns.GetHostAddressesAsync(server, family, cancellation).ConfigureAwait(false);
			// Null when the name has no record of that family; only the first address is used.
			return addresses.Length == 0 ? null : new IPEndPoint(addresses[0], port);
		}
		catch (Exception e) when (e is SocketException or ArgumentException)
		{
			return null;
		}
	}

	/// <summary>
	/// A run of echo rounds, each carrying its number, so a late one from round three
	/// cannot be credited to round ten and a loss is known from its position.
	///
	/// The schedule is absolute. Sending by sleeping a fixed step after the previous
	/// datagram left turns every millisecond the scheduler or the send call cost into
	/// extra spacing, and what comes back is then a measure of our own stack rather
	/// than of the path or the server.
	/// </summary>
	public static async Task<LatencyStats> EchoSeriesAsync(Socket socket, IPEndPoint target, int count, TimeSpan interval, TimeSpan drain, CancellationToken cancellation)
	{
		var series = new byte[8];
		RandomNumberGenerator.Fill(series);

		var sentTicks = new long[count];
		var replyMs = new double[count];
		Array.Fill(replyMs, double.NaN);

		using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
		// Started before the first send so no early reply goes unread.
		var receiver = Task.Run(() => ReceiveSeriesAsync(socket, series, sentTicks, replyMs, stop.Token), stop.Token);

		var id = new byte[12];
		// Bytes 0 to 3 take the round number and 4 to 11 the series tag.
		series.CopyTo(id, 4);

		var clock = Stopwatch.StartNew();
		try
		{
			for (var i = 0; i < count; i++)
			{
				// Hold the time we promised, not the time after a variable sleep.
				var wait = interval * i - clock.Elapsed;
				if (wait > TimeSpan.Zero)
					await Task.Delay(wait, cancellation).ConfigureAwait(false);

				BinaryPrimitives.WriteInt32BigEndian(id.AsSpan(), i);
				// Published before sending, since the reply can arrive before SendToAsync returns.
				Volatile.Write(ref sentTicks[i], Stopwatch.GetTimestamp());
				// A failed send leaves that round unanswered, so it counts as lost.
				try { await socket.SendToAsync(BuildRequest(id), SocketFlags.None, target, cancellation).ConfigureAwait(false); }
				catch (SocketException) { }
			}

			var deadline = Stopwatch.StartNew();
			// The drain ends early once every round has a reply.
			while (deadline.Elapsed < drain && Missing(replyMs) > 0)
				await Task.Delay(20, cancellation).ConfigureAwait(false);
		}
		finally
		{
			// Stops the receiver even when sending threw; its cancellation is swallowed below.
			stop.Cancel();
			try { await receiver.ConfigureAwait(false); } catch (OperationCanceledException) { }
		}

		var samples = new List<double>(count);
		// Lost rounds stay NaN and are left out; the samples keep round order.
		foreach (var value in replyMs)
			if (!double.IsNaN(value)) samples.Add(value);

		return LatencyStats.From(samples, count);
	}

	static int Missing(double[] replyMs)
	{
		var missing = 0;
		for (var i = 0; i < replyMs.Length; i++)
			if (double.IsNaN(Volatile.Read(ref replyMs[i]))) missing++;
		return missing;
	}

	/// <summary>
	/// Reads every sequenced echo, for as long as it lives.
	/// A receive buffer that misses a reply leaves the sample absent, which is the
	/// truth: silence is loss, not a number someone forgot to fill in.
	/// </summary>
	static async Task ReceiveSeriesAsync(Socket socket, byte[] series, long[] sentTicks, double[] replyMs, CancellationToken cancellation)
	{
		var buffer = new byte[1500];
		var any = new IPEndPoint(
			socket.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);

		while (!cancellation.IsCancellationRequested)
		{
			SocketReceiveFromResult result;
			// A failed receive does not end the listener; it keeps reading until cancelled.
			try { result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, cancellation).ConfigureAwait(false); }
			catch (SocketException) { continue; }

			var arrived = Stopwatch.GetTimestamp();
			if (!TryReadSeriesNumber(buffer.AsSpan(0, result.ReceivedBytes), series, out var number)) continue;
			if (number < 0 || number >= sentTicks.Length) continue;
			// Only the first reply for a round counts; duplicates are dropped.
			if (!double.IsNaN(replyMs[number])) continue;

			var sent = Volatile.Read(ref sentTicks[number]);
			// Zero means that round has not been sent yet, so a reply naming it is skipped.
			if (sent <= 0) continue;

			// Stopwatch ticks to milliseconds: 5,000 ticks at a 10 MHz frequency give 0.5 ms.
			Volatile.Write(ref replyMs[number], (arrived - sent) * 1000d / Stopwatch.Frequency);
		}
	}

	/// <summary>
	/// The round the server echoed. False when it is not one of ours - a reply still in
	/// flight from the previous series must not be credited to this one.
	/// </summary>
	internal static bool TryReadSeriesNumber(ReadOnlySpan<byte> packet, ReadOnlySpan<byte> series, out int number)
	{
		number = -1;
		if (packet.Length < HeaderBytes) return false;
		if (BinaryPrimitives.ReadUInt16BigEndian(packet) != BindingSuccess) return false;
		if (BinaryPrimitives.ReadUInt32BigEndian(packet[4..]) != MagicCookie) return false;
		// The series tag sits at bytes 12 to 19 and the round number at 8 to 11, as
		// EchoSeriesAsync wrote them.
		if (!packet.Slice(12, 8).SequenceEqual(series)) return false;

		// May be negative or out of range for a foreign packet; the caller bounds-checks it.
		number = BinaryPrimitives.ReadInt32BigEndian(packet[8..]);
		return true;
	}

	/// <summary>
	/// Windows past the fourth repeat the last: with a 3 s timeout, datagrams leave at about 0,
	/// 250, 750 and 1750 ms.
	/// </summary>
	static readonly int[] RetryMilliseconds = [250, 500, 1000, 1500];

	/// <summary>
	/// Ask a server for our mapping, trying until it answers or time runs out.
	///
	/// UDP gets lost, so this retries on a backing-off schedule (250, 500, 1000,
	/// 1500 ms), up to the caller's timeout.
	/// </summary>
	public static async Task<StunMapping> BindAsync(Socket socket, string server, int port, TimeSpan timeout, CancellationToken cancellation)
	{
		var label = $"{server}:{port}";
		IPEndPoint target;
		try
		{
			var addresses = await Dns.GetHostAddressesAsync(server, socket.AddressFamily, cancellation).ConfigureAwait(false);
			if (addresses.Length == 0)
				return new StunMapping(label, null, 0, Loc.T("no address of the right family"));
			target = new IPEndPoint(addresses[0], port);
		}
		catch (Exception e) when (e is SocketException or ArgumentException)
		{
			return new StunMapping(label, null, 0, Loc.F("DNS lookup failed: {0}", e.Message));
		}

		var id = new byte[12];
		// One id serves every retry, so a late answer to an earlier attempt still matches.
		RandomNumberGenerator.Fill(id);
		var request = BuildRequest(id);
		var buffer = new byte[1500];

		var clock = Stopwatch.StartNew();
		var deadline = clock.Elapsed + timeout;
		var attempt = 0;
		var sentAt = clock.Elapsed;

		while (clock.Elapsed < deadline)
		{
			cancellation.ThrowIfCancellationRequested();

			await socket.SendToAsync(request, SocketFlags.None, target, cancellation).ConfigureAwait(false);
			sentAt = clock.Elapsed;

			// Wait out this attempt's window before firing another datagram.
			var wait = TimeSpan.FromMilliseconds(RetryMilliseconds[Math.Min(attempt++, RetryMilliseconds.Length - 1)]);
			var until = sentAt + wait;

			while (clock.Elapsed < until && clock.Elapsed < deadline)
			{
				using var receiveCancel = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
				// Bounds this receive to what remains of the current window.
				receiveCancel.CancelAfter(until - clock.Elapsed);

				SocketReceiveFromResult result;
				try
				{
					result = await socket.ReceiveFromAsync(buffer, SocketFlags.None,
						new IPEndPoint(target.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0),
						receiveCancel.Token).ConfigureAwait(false);
				}
				catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
				{
					break; // this window is spent; the next datagram goes out
				}

				// The round trip is timed from the most recent send.
				if (TryParseResponse(buffer.AsSpan(0, result.ReceivedBytes), id, out var mapped))
					return new StunMapping(label, mapped, (clock.Elapsed - sentAt).TotalMilliseconds, null);

				// A stray datagram (ours, late, or anyone's) - keep listening in this window.
			}
		}

		return new StunMapping(label, null, 0, Loc.T("no answer (UDP may be blocked)"));
	}
}
