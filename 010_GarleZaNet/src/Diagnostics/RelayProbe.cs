/*
 * Measures one relay room by acting as both of its members: it creates a room, joins it first as
 * host and then as guest on two sockets, and times each step. Two background readers share
 * per-side Counters with the measuring code. The host reader answers pings and counts bulk chunks;
 * the guest reader records pong round trips. After the host sees the guest join, the code runs an
 * idle ping series, asks for a UDP relay lease and then runs an upload with pings alongside it.
 * The finally block cancels both readers and waits briefly for them before the sockets are
 * disposed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Net.Transport;

namespace GarleZa.Net.Diagnostics;

/// <summary>
/// Measures the host↔guest leg of a rendezvous session through the actual relay. The
/// probe opens its own room (host and guest are separate sockets in one process), so it
/// needs no game to be running. Three numbers matter: how long joining the room takes,
/// how long a message takes there and back on an idle line, and how much data that line
/// really carries at once.
/// </summary>
public static class RelayProbe
{
    /// <summary>
    /// Shared by every run in the process and advanced with Interlocked, so each ping gets a
    /// distinct number and its pong cannot be confused with one from another phase.
    /// </summary>
    private static int _pingNumber;
    private const int PingIntervalMs = 100;
    private const int IdlePings = 30;
    internal const int LoadMilliseconds = 3000;
    private const int ChunkChars = 32768;
    /// <summary>
    /// At 32768 characters per chunk, this cap allows at most 256 chunks per load run.
    /// </summary>
    private const long MaximumLoadChars = 8 * 1024 * 1024;
    private const string ChunkPrefix = "bulk|";
    private const string PingPrefix = "ping|";
    private const string PongPrefix = "pong|";

    /// <summary>
    /// The reader tasks write these fields while the measuring code reads them, so every access
    /// goes through Interlocked or the concurrent dictionary; a chunk timestamp of 0 means no chunk
    /// has arrived yet.
    /// </summary>
    private sealed class Counters
    {
        public long Chars;
        public long FirstChunkTicks;
        public long LastChunkTicks;
        public readonly ConcurrentDictionary<int, long> Pongs = new();
    }

    /// <summary>
    /// Returns a failed measurement instead of throwing on most errors; the filters let an
    /// exception through only when it is OutOfMemoryException or when the caller's token was
    /// cancelled.
    /// </summary>
    public static async Task<RelayMeasurement> RunAsync(
        RelayClient client, Action<string>? stage, CancellationToken cancellation,
        Func<CancellationToken, Task<LatencyStats>>? sidePings = null)
    {
        var total = Stopwatch.StartNew();
        string code;
        try { stage?.Invoke(Loc.T("Opening a test room on the relay")); code = await client.CreateRoomAsync().ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OutOfMemoryException && !cancellation.IsCancellationRequested)
        { return RelayMeasurement.Failed(Loc.F("could not open a room: {0}", Describe(exception)), double.NaN); }
        // Covers only room creation, because the stopwatch starts just before CreateRoomAsync.
        double creation = total.Elapsed.TotalMilliseconds;
        // Declared with using so both sockets are disposed after the finally block has waited for
        // the readers.
        using var host = new ProbeSocket("host");
        using var guest = new ProbeSocket("guest");
        double hostJoin, guestJoin;
        try
        {
            stage?.Invoke(Loc.T("Connecting to the room"));
            var hostStart = total.Elapsed;
            await host.ConnectAsync(client.RoomUri(code, "host", "diag-host", false),
                o => client.ConfigureRoomSocket(o, code), cancellation).ConfigureAwait(false);
            hostJoin = (total.Elapsed - hostStart).TotalMilliseconds;
            var guestStart = total.Elapsed;
            await guest.ConnectAsync(client.RoomUri(code, "guest", "diag-guest", true),
                o => client.ConfigureRoomSocket(o, code), cancellation).ConfigureAwait(false);
            guestJoin = (total.Elapsed - guestStart).TotalMilliseconds;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException && !cancellation.IsCancellationRequested)
        { return RelayMeasurement.Failed(Loc.F("could not connect to the room: {0}", Describe(exception)), creation); }

        // A linked source lets the finally block stop the readers without cancelling the caller's
        // token.
        using var session = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        var hostCounters = new Counters();
        var guestCounters = new Counters();
        // Continuations run asynchronously, so TrySetResult in the host reader never runs the rest
        // of RunAsync inline on that reader.
        var guestId = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var serveTask = Task.Run(() => ServeHostAsync(host, hostCounters, guestId, session.Token), session.Token);
        var readTask = Task.Run(() => ReadGuestAsync(guest, guestCounters, session.Token), session.Token);
        RelayMeasurement result;
        try
        {
            // If the host does not see a join within 6 seconds, the TimeoutException becomes a
            // failed result that Describe words as "did not answer in time".
            await guestId.Task.WaitAsync(TimeSpan.FromSeconds(6), cancellation).ConfigureAwait(false);
            stage?.Invoke(Loc.T("Measuring delay on an idle line"));
            // Thirty pings at 100 ms intervals take about 3 seconds, plus up to 1.5 seconds to
            // collect the pongs.
            LatencyStats idle = await PingAsync(guest, guestCounters, IdlePings, cancellation).ConfigureAwait(false);
            TurnLease? turn = null; double turnMilliseconds = double.NaN;
            stage?.Invoke(Loc.T("Requesting UDP relay credentials"));
            var turnStart = total.Elapsed;
            (turn, string turnFailure) = await client.RequestTurnLeaseWithReasonAsync(code).ConfigureAwait(false);
            // A missing lease does not fail the run; its time stays NaN, and the reason is passed
            // on as turnFailure.
            if (turn is not null) turnMilliseconds = (total.Elapsed - turnStart).TotalMilliseconds;

            stage?.Invoke(Loc.T("Measuring speed and delay while uploading"));
            // Chat reconnects every few seconds, and the acknowledgement those joins wait
            // for has to cross this same line; started after the ping run so the best of
            // the idle delay is not skewed.
            Task<LatencyStats>? joiningNow = sidePings?.Invoke(cancellation);
            (double loadMbps, LatencyStats midLoad) = await LoadAsync(guest, guestCounters, hostCounters, cancellation)
                .ConfigureAwait(false);
            // Errors of these two kinds from the side pings are dropped and leave joins as None,
            // so the relay measurement still completes.
            LatencyStats joins = LatencyStats.None;
            if (joiningNow is not null)
            {
                try { joins = await joiningNow.ConfigureAwait(false); }
                catch (Exception exception) when (exception is SocketException or InvalidOperationException) { }
            }
            result = new RelayMeasurement(creation, hostJoin, guestJoin, idle, midLoad, joins, loadMbps,
                turn, turnMilliseconds, null, turnFailure);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException && !cancellation.IsCancellationRequested)
        { result = RelayMeasurement.Failed(Describe(exception), creation); }
        finally
        {
            // Ends ReadAllAsync in both readers.
            session.Cancel();
            // Both readers should be gone before the sockets close; a reader still stuck
            // after the grace period is released when the sockets are disposed.
            try { await Task.WhenAll(serveTask, readTask).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch (Exception) { }
        }
        return result;
    }

    /// <summary>
    /// The outcome in the words the user was shown. When nothing came back, the only
    /// truthful description of the result is that the relay did not answer in time.
    /// </summary>
    internal static string Describe(Exception exception)
    {
        // A timeout and a cancellation get the same wording, because in both cases no answer came
        // back.
        return exception is TimeoutException or OperationCanceledException
            ? Loc.T("the relay did not answer in time")
            : exception.Message;
    }

    /// <summary>
    /// Handles relay envelopes seen by the host. Bulk chunks are found by a text scan so that 32 KB
    /// envelopes are never parsed as JSON. The count adds the whole envelope length, not just the
    /// payload.
    /// </summary>
    private static async Task ServeHostAsync(ProbeSocket host, Counters counters,
        TaskCompletionSource<string> guestId, CancellationToken cancellation)
    {
        await foreach (string message in host.Messages.ReadAllAsync(cancellation).ConfigureAwait(false))
        {
            if (IsBulk(message, 90))
            {
                long stamp = Stopwatch.GetTimestamp();
                // Sets the first-chunk time only while it is still 0, so later chunks cannot move
                // it.
                Interlocked.CompareExchange(ref counters.FirstChunkTicks, stamp, 0);
                Interlocked.Exchange(ref counters.LastChunkTicks, stamp);
                Interlocked.Add(ref counters.Chars, message.Length);
                continue;
            }
            if (JsonNode.Parse(message) is not JsonObject envelope) continue;
            string? relay = envelope["relay"]?.GetValue<string>();
            // Only the first join completes the source; if the envelope has no id, the fallback is
            // "g1".
            if (relay == "join") guestId.TrySetResult(envelope["id"]?.GetValue<string>() ?? "g1");
            else if (relay == "msg")
            {
                string? data = envelope["data"]?.GetValue<string>();
                if (data?.StartsWith(PingPrefix, StringComparison.Ordinal) != true) continue;
                string? sender = envelope["from"]?.GetValue<string>();
                if (sender == null) continue;
                // The number and send timestamp go back unchanged, so the guest measures the round
                // trip against its own clock. For example, "ping|7|123456" comes back as
                // "pong|7|123456".
                var reply = new JsonObject { ["to"] = sender, ["data"] = PongPrefix + data[PingPrefix.Length..] };
                await host.SendAsync(reply.ToJsonString(), cancellation).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// A round may overlap an earlier one on the wire; the sequence number tells which
    /// send each pong answers, so the overlap costs nothing but resolution.
    /// </summary>
    private static async Task ReadGuestAsync(ProbeSocket guest, Counters counters, CancellationToken cancellation)
    {
        // Guest messages are checked against the prefixes directly, without parsing an envelope.
        // The timestamp is taken before any string work, so parsing time is not counted in the
        // round trip.
        await foreach (string message in guest.Messages.ReadAllAsync(cancellation).ConfigureAwait(false))
        {
            long stamp = Stopwatch.GetTimestamp();
            if (message.StartsWith(ChunkPrefix, StringComparison.Ordinal))
            {
                Interlocked.CompareExchange(ref counters.FirstChunkTicks, stamp, 0);
                Interlocked.Exchange(ref counters.LastChunkTicks, stamp);
                Interlocked.Add(ref counters.Chars, message.Length);
            }
            else if (message.StartsWith(PongPrefix, StringComparison.Ordinal))
            {
                // For example, "pong|7|123456" splits into three parts, and the entry for 7 is
                // stamp minus 123456 in Stopwatch ticks; a malformed pong is ignored.
                string[] parts = message.Split('|');
                if (parts.Length == 3 && int.TryParse(parts[1], out int number) && long.TryParse(parts[2], out long started))
                    counters.Pongs[number] = stamp - started;
            }
        }
    }

    /// <summary>
    /// The window keeps the search to the start of the text, which matters for envelopes that carry
    /// 32 KB payloads.
    /// </summary>
    private static bool IsBulk(string text, int window)
    {
        // Only the start of the envelope is searched; the payload's prefix appears there.
        return text.AsSpan(0, Math.Min(window, text.Length)).IndexOf("\"data\":\"bulk|".AsSpan()) >= 0;
    }

    /// <summary>
    /// Pings are sent on a fixed schedule without waiting for each pong; all the answers are
    /// gathered at the end.
    /// </summary>
    private static async Task<LatencyStats> PingAsync(ProbeSocket guest, Counters counters, int count,
        CancellationToken cancellation)
    {
        var numbers = new List<int>(count);
        for (int i = 0; i < count; i++)
        {
            int number = Interlocked.Increment(ref _pingNumber);
            numbers.Add(number);
            await SendPingAsync(guest, number, cancellation).ConfigureAwait(false);
            await Task.Delay(PingIntervalMs, cancellation).ConfigureAwait(false);
        }
        return await CollectAsync(counters, numbers, cancellation).ConfigureAwait(false);
    }

    private static Task SendPingAsync(ProbeSocket socket, int number, CancellationToken cancellation)
    {
        return socket.SendAsync($"{PingPrefix}{number}|{Stopwatch.GetTimestamp()}", cancellation);
    }

    private static async Task<LatencyStats> CollectAsync(Counters counters, IReadOnlyList<int> numbers,
        CancellationToken cancellation)
    {
        // Polls every 20 ms for up to 1.5 seconds until every pong is in. Pongs still missing are
        // left out, while From receives the number of pings sent.
        var deadline = Stopwatch.StartNew();
        while (deadline.ElapsedMilliseconds < 1500 && !numbers.All(counters.Pongs.ContainsKey))
            await Task.Delay(20, cancellation).ConfigureAwait(false);
        var samples = new List<double>(numbers.Count);
        foreach (int number in numbers)
            if (counters.Pongs.TryGetValue(number, out long ticks)) samples.Add(ticks * 1000.0 / Stopwatch.Frequency);
        return LatencyStats.From(samples, numbers.Count);
    }

    private static async Task<(double Mbps, LatencyStats MidLoad)> LoadAsync(ProbeSocket sender,
        Counters senderCounters, Counters receiverCounters, CancellationToken cancellation)
    {
        // The payload is exactly ChunkChars long: a 5-character prefix followed by 32763 filler
        // characters.
        string payload = ChunkPrefix + new string('x', ChunkChars - ChunkPrefix.Length);
        // Clears counts from earlier traffic before the first chunk is sent, so throughput
        // reflects only this run.
        Interlocked.Exchange(ref receiverCounters.Chars, 0);
        Interlocked.Exchange(ref receiverCounters.FirstChunkTicks, 0);
        Interlocked.Exchange(ref receiverCounters.LastChunkTicks, 0);
        // Delay while the sender is filling the relay, sent over the line being loaded.
        var mid = new List<int>();
        var clock = Stopwatch.StartNew();
        long sentChars = 0;
        // Sends a numbered ping about every 100 ms over the same socket that carries the upload,
        // which gives roughly 30 pings during load.
        var pings = Task.Run(async () =>
        {
            while (clock.ElapsedMilliseconds < LoadMilliseconds)
            {
                await Task.Delay(PingIntervalMs, cancellation).ConfigureAwait(false);
                int number = Interlocked.Increment(ref _pingNumber);
                lock (mid) mid.Add(number);
                _ = SendPingAsync(sender, number, cancellation); // Timestamped at enqueue, not at this await.
            }
        }, cancellation);
        // Stops after LoadMilliseconds or after 8 MiB of characters, whichever comes first.
        while (clock.ElapsedMilliseconds < LoadMilliseconds && sentChars < MaximumLoadChars)
        {
            await sender.SendAsync(payload, cancellation).ConfigureAwait(false);
            sentChars += payload.Length;
        }
        await pings.ConfigureAwait(false);
        // Give the relay time to deliver what was handed in.
        var drain = Stopwatch.StartNew();
        // Waits up to 4 seconds, polling every 25 ms, for the receiver's count to reach the amount
        // sent.
        while (drain.ElapsedMilliseconds < 4000 && Interlocked.Read(ref receiverCounters.Chars) < sentChars)
            await Task.Delay(25, cancellation).ConfigureAwait(false);
        long received = Interlocked.Read(ref receiverCounters.Chars);
        long first = Interlocked.Read(ref receiverCounters.FirstChunkTicks);
        long last = Interlocked.Read(ref receiverCounters.LastChunkTicks);
        // The time span runs from the first chunk's arrival to the last. A single chunk gives a
        // span of 0, so the speed becomes NaN.
        double seconds = first == 0 || last <= first ? 0 : (last - first) / (double)Stopwatch.Frequency;
        // Counts one byte per character. For example, 8,388,608 characters over 2 seconds give
        // 33.55 Mbps; spans of 50 ms or less give NaN.
        double mbps = seconds > 0.05 ? received * 8.0 / seconds / 1e6 : double.NaN;
        int[] midNumbers;
        lock (mid) midNumbers = mid.ToArray();
        // The pongs return to the sending socket, so they are read from the sender's counters.
        LatencyStats midLoad = await CollectAsync(senderCounters, midNumbers, cancellation).ConfigureAwait(false);
        return (mbps, midLoad);
    }
}
