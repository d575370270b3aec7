using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using GarleZa.Core.Sim;
using GarleZa.Net.Transport;
namespace GarleZa.Net;

/// <summary>
/// One end of a link: a reliable, ordered message pair over WebSocket.
///
/// Receive runs on its own task assembling messages from fragments. Send runs
/// on its own task draining a queue, so a caller never waits on a network
/// buffer and one slow player cannot stall the others.
/// </summary>
public sealed class WebSocketLink : IPeerLink
{
    /// <summary>
    /// A message may not outgrow this in transit.
    /// </summary>
    public const int MaxMessageBytes = 16 * 1024 * 1024;

    /// <summary>
    /// How much received text may wait for <see cref="TryReceive"/> before the
    /// receive loop stops reading.
    /// </summary>
    public const int MaxInboxCharacters = 32 * 1024 * 1024;

    /// <summary>
    /// How long the receive loop waits while over MaxInboxCharacters before
    /// looking again. It isn't reading, so TCP backpressure holds back the
    /// sender for as long as the backlog lasts.
    /// </summary>
    private const int InboxWaitMilliseconds = 5;

    /// <summary>
    /// Filled only by the receive loop. The reader in TryReceive takes the size back off
    /// _inboxCharacters.
    /// </summary>
    private readonly ConcurrentQueue<string> _inbox = new();

    private readonly WebSocket _socket;
    /// <summary>
    /// Each entry carries either Text or Bytes. Length counts characters for text and bytes for
    /// binary, since a rented buffer can be longer than its contents.
    /// </summary>
    private readonly ConcurrentQueue<(string? Text, byte[]? Bytes, int Length, long QueuedAt)> _outbox = new();
    private readonly SemaphoreSlim _outboxSignal = new(0);
    private readonly CancellationTokenSource _cts = new();
    private volatile bool _open = true;
    /// <summary>
    /// Read once per fragment, so a later LimitReceive also applies to a message already being
    /// assembled.
    /// </summary>
    private volatile int _receiveLimit = MaxMessageBytes;
    private readonly long _openedAt = Stopwatch.GetTimestamp();
    /// <summary>
    /// Set only once, by the first Fail, so OpenSeconds stops growing from then on.
    /// </summary>
    private long? _endedAt;
    private int _inboxCharacters;
    /// <summary>
    /// Zero means nothing is waiting to be sent.
    /// </summary>
    private long _oldestQueuedAt;
    private readonly Task _sendTask;
    /// <summary>
    /// 0 until Close runs, then 1. It makes Close run once, however many threads call it.
    /// </summary>
    private int _closing;
    private int _queuedCharacters;
    private Task? _closeTask;

    public string Label { get; }

    /// <summary>What the socket reported itself as, captured at accept. Null for outbound links.</summary>
    public string? RemoteAddress { get; init; }

    /// <summary>
    /// Drop the connection under the socket, for when disposing the socket
    /// alone would not release it.
    /// </summary>
    public System.Action? AbortConnection { get; init; }

    /// <summary>The peer can talk and listen.</summary>
    public bool IsOpen => _open;

    /// <summary>
    /// Refuse an inbound message longer than this, for the rest of the link's
    /// life. Clamped to the transport maximum.
    /// </summary>
    public void LimitReceive(int maximumBytes) => _receiveLimit = Math.Clamp(maximumBytes, 1, MaxMessageBytes);

    public double BatchSeconds { get; set; }
    public int QueuedSendCharacters => Volatile.Read(ref _queuedCharacters);
    public double QueuedSendSeconds
    {
        get
        {
            long queuedAt = Volatile.Read(ref _oldestQueuedAt);
            // If the oldest entry was queued 2 × Frequency ticks ago, this reads 2.0 seconds.
            return queuedAt == 0 ? 0.0 : Math.Max(0.0, (double)(Stopwatch.GetTimestamp() - queuedAt) / Stopwatch.Frequency);
        }
    }

    internal RelayIceConfiguration? IceConfiguration { get; set; }

    /// <summary>The RTC options from the configured relay, or defaults when there is none.</summary>
    public Task<RtcPeerOptions?> PrepareRtcAsync() =>
        IceConfiguration?.PrepareAsync() ?? Task.FromResult<RtcPeerOptions?>(new RtcPeerOptions());
    public string? FailureReason { get; private set; }
    public string? EndedBecause { get; private set; }
    public bool CarriesBinary => true;
    public bool AllowBinaryFrames { get; set; } = true;
    public double OpenSeconds => ((_endedAt ?? Stopwatch.GetTimestamp()) - _openedAt) / (double)Stopwatch.Frequency;

    public WebSocketLink(WebSocket socket, string label, int receiveLimit = MaxMessageBytes)
    {
        // Clamped up front: never past the transport maximum.
        _receiveLimit = Math.Clamp(receiveLimit, 1, MaxMessageBytes);
        _socket = socket;
        Label = label;
        // The send task is kept so Close can wait for the backlog. The receive task is left to end
        // by itself.
        _sendTask = Task.Run(() => SendLoop());
        _ = Task.Run(() => ReceiveLoop());
    }

    /// <summary>Queues the message for the send task; does nothing once the link has ended.</summary>
    public void Send(string message)
    {
        if (!_open) return;
        if (AllowBinaryFrames && LinkBytes.Is(message))
        {
            // One copy, no intermediate byte[], and the buffer comes back once
            // the send task has written it.
            byte[] buffer = ArrayPool<byte>.Shared.Rent(Math.Max(1, message.Length));
            // The byte count returned here, not the rented size, is what gets sent.
            int length = Encoding.Latin1.GetBytes(message, buffer);
            Enqueue(null, buffer, length);
        }
        else Enqueue(message, null, message.Length);
    }

    public void SendBytes(ReadOnlySpan<byte> frame)
    {
        if (!_open) return;
        if (!AllowBinaryFrames)
        {
            // Binary frames are turned off, so the bytes travel as a text message built one
            // character per byte.
            Send(Encoding.Latin1.GetString(frame));
            return;
        }
        byte[] buffer = ArrayPool<byte>.Shared.Rent(Math.Max(1, frame.Length));
        frame.CopyTo(buffer);
        Enqueue(null, buffer, frame.Length);
    }

    /// <summary>
    /// Queues a frame for the send task, which writes it and returns a rented
    /// buffer to the pool.
    /// </summary>
    private void Enqueue(string? text, byte[]? bytes, int length)
    {
        long queuedAt = Stopwatch.GetTimestamp();
        // The count goes up before the entry becomes visible. The send loop subtracts only after
        // dequeuing, so the count never goes negative.
        Interlocked.Add(ref _queuedCharacters, length);
        _outbox.Enqueue((text, bytes, length, queuedAt));
        // This only fills an empty slot, so a newer entry never hides an older one still waiting.
        Interlocked.CompareExchange(ref _oldestQueuedAt, queuedAt, 0);
        // One release per entry. Close adds one more so the send loop wakes up and sees the link
        // is shut.
        _outboxSignal.Release();
    }

    /// <summary>False when nothing has arrived.</summary>
    public bool TryReceive(out string? message)
    {
        if (!_inbox.TryDequeue(out message)) return false;
        // Freeing this space lets a receive loop that stopped at MaxInboxCharacters start reading
        // again.
        Interlocked.Add(ref _inboxCharacters, -message!.Length);
        return true;
    }

    public void Close()
    {
        // Exactly once, graceful: whatever is still queued gets to go out first.
        if (Interlocked.Exchange(ref _closing, 1) != 0) return;
        _open = false;
        _outboxSignal.Release();
        _closeTask = Task.Run(async () =>
        {
            try
            {
                // The send task ends via _open and the signal, not via
                // cancellation, so the backlog is sent before the socket closes.
                await _sendTask.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                // A socket already closed or aborted would throw here. Checking first skips that.
                if (_socket.State == WebSocketState.Open)
                {
                    // The whole handshake: what the peer still sends is read off until its close,
                    // so the dispose below never resets a socket holding unread data, a reset that
                    // can cost the peer our last messages (a "bye") before it has read them.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // Best effort: the peer may already be gone.
            }
            finally
            {
                // Cancellation comes only after the backlog is sent or the wait times out. It
                // unblocks the receive loop, which treats it as a normal close.
                _cts.Cancel();
                _socket.Dispose();
                try { AbortConnection?.Invoke(); }
                catch (Exception) { }
            }
        });
    }

    public bool WaitUntilClosed(TimeSpan timeout)
    {
        var task = Volatile.Read(ref _closeTask);
        // No close has started yet, so the answer comes straight from _open.
        if (task == null) return !_open;
        try
        {
            return task.Wait(timeout);
        }
        catch (AggregateException)
        {
            // A close task that faulted has still finished.
            return true;
        }
    }

    /// <summary>
    /// Dial a host as a client link. <paramref name="configure"/> may adjust
    /// the socket options before connecting.
    /// </summary>
    public static async Task<WebSocketLink> ConnectAsync(
        Uri uri,
        string label,
        TimeSpan timeout,
        Action<ClientWebSocketOptions>? configure = null)
    {
        var socket = new ClientWebSocket();
        // Proxies and NATs drop idle sockets; a peer that cannot be told apart
        // from a dead one looks exactly like a host that left.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        configure?.Invoke(socket.Options);
        using var cts = new CancellationTokenSource(timeout);
        await socket.ConnectAsync(uri, HappyEyeballs.WebSocketInvoker, cts.Token).ConfigureAwait(false);
        return new WebSocketLink(socket, label, MaxMessageBytes);
    }

    private async Task ReceiveLoop()
    {
        byte[] buffer = new byte[64 * 1024];
        var assembly = new MemoryStream();
        try
        {
            while (_open && !_cts.IsCancellationRequested)
            {
                // This checks _open so Close is not held up. The delay throws once _cts is
                // cancelled.
                while (Volatile.Read(ref _inboxCharacters) > MaxInboxCharacters && _open)
                    await Task.Delay(InboxWaitMilliseconds, _cts.Token).ConfigureAwait(false);
                assembly.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // Only the first close says why.
                        EndedBecause ??= "closed by the other side: code " + (int)(result.CloseStatus ?? 0) +
                            (string.IsNullOrEmpty(result.CloseStatusDescription) ? "" : " \"" + result.CloseStatusDescription + "\"");
                        Fail(null);
                        return;
                    }
                    // The limit covers the whole message, checked before each fragment is written.
                    // At 65536, 60000 bytes already buffered plus an 8000-byte fragment gives
                    // 68000, and the link is dropped.
                    if (assembly.Length + result.Count > _receiveLimit)
                    {
                        // Drop the connection outright rather than reading the
                        // rest of an oversized message.
                        try
                        {
                            _socket.Abort();
                            AbortConnection?.Invoke();
                        }
                        catch (Exception) { }
                        Fail("message too large");
                        return;
                    }
                    assembly.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                // The buffer can be longer than the data, so only Length bytes are decoded.
                var data = assembly.GetBuffer();
                // Binary frames are decoded one byte per character, matching the Latin1 encoding
                // on the send side.
                string text = result.MessageType == WebSocketMessageType.Binary
                    ? Encoding.Latin1.GetString(data, 0, (int)assembly.Length)
                    : Encoding.UTF8.GetString(data, 0, (int)assembly.Length);
                Interlocked.Add(ref _inboxCharacters, text.Length);
                _inbox.Enqueue(text);
                // A single huge message would otherwise pin its buffer for the
                // life of the connection.
                if (assembly.Capacity > buffer.Length * 4)
                    assembly = new MemoryStream();
            }
        }
        catch (OperationCanceledException e) when (!_cts.IsCancellationRequested)
        {
            // Cancelled without Close(): the transport gave up underneath.
            Fail(AbortReason(e));
        }
        catch (OperationCanceledException)
        {
            // Close() was called; nothing failed.
        }
        catch (Exception e)
        {
            Fail(e.Message);
        }
    }

    private async Task SendLoop()
    {
        try
        {
            while (true)
            {
                await _outboxSignal.WaitAsync(_cts.Token).ConfigureAwait(false);
                while (_outbox.TryPeek(out var message))
                {
                    // The timestamp is published before the dequeue, so QueuedSendSeconds covers
                    // the message still being sent.
                    Volatile.Write(ref _oldestQueuedAt, message.QueuedAt);
                    _outbox.TryDequeue(out _);
                    if (message.Bytes != null)
                    {
                        try { await _socket.SendAsync(new ArraySegment<byte>(message.Bytes, 0, message.Length), WebSocketMessageType.Binary, true, _cts.Token).ConfigureAwait(false); }
                        finally { ArrayPool<byte>.Shared.Return(message.Bytes); }
                    }
                    else
                    {
                        var sent = Encoding.UTF8.GetBytes(message.Text!);
                        await _socket.SendAsync(new ArraySegment<byte>(sent), WebSocketMessageType.Text, true, _cts.Token).ConfigureAwait(false);
                    }
                    // The count drops only after the send, so in-flight data stays counted.
                    Interlocked.Add(ref _queuedCharacters, -message.Length);
                }
                Volatile.Write(ref _oldestQueuedAt, 0L);
                // The loop leaves only after the queue is drained, which is what lets Close flush
                // the backlog.
                if (!_open) break;
            }
        }
        catch (OperationCanceledException)
        {
            // Closed.
        }
        catch (Exception e)
        {
            Fail(e.Message);
        }
    }

    /// <summary>
    /// The words of whatever the cancelled wait wrapped, falling back to the
    /// cancellation's own message.
    /// </summary>
    private static string AbortReason(OperationCanceledException e)
    {
        // A cancelled wait that wraps several errors reports the first one.
        string detail = (e.InnerException as AggregateException)?.InnerExceptions is { Count: > 0 }
            ? ((AggregateException)e.InnerException!).InnerExceptions[0].Message
            : e.InnerException?.Message ?? e.Message;
        return detail;
    }

    /// <summary>
    /// Stop everything and say why. The first reason given is the one kept.
    /// </summary>
    private void Fail(string? reason)
    {
        FailureReason ??= reason;
        if (reason != null) EndedBecause ??= "transport error: " + reason;
        // The first end fixes how long the link was open.
        long now = _endedAt ?? Stopwatch.GetTimestamp();
        _endedAt ??= now;
        // Fail after Close, or a second Fail, records its reason but does not close again.
        if (!_open) return;
        _open = false;
        Close();
    }
}
