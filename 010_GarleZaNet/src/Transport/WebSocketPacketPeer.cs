/*
 * Carries lane-tagged packets over one open WebSocket: each binary message is one lane byte
 * followed by 1 to 1,200 payload bytes. TrySend enqueues into a per-lane outgoing queue and wakes
 * a background SendLoop through a one-slot semaphore. ReceiveLoop reassembles messages and pushes
 * payloads into per-lane incoming queues that TryReceive drains. Both loops start in the
 * constructor and stop through the shared cancellation source when Dispose runs, whether it is
 * called directly, triggered by a close message, or triggered by Fail, which records the first
 * failure reason. Completion finishes after both loops have ended and Dispose has completed, and
 * only then disposes the semaphore and cancellation source.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace GarleZa.Net.Transport;

/// <summary>
/// Last-resort packet transport over one Worker WebSocket. Each input is wrapped in a tiny fixed
/// envelope and bounded with the same lane rules used by WebRTC and the Worker room server.
/// </summary>
public sealed class WebSocketPacketPeer : IPacketPeer
{
    private readonly WebSocket _socket;
    private readonly PacketQueue[] _incoming;
    private readonly PacketQueue[] _outgoing;
    /// <summary>
    /// Holds at most one wake-up signal; _sendPending keeps TrySend from releasing it twice, which
    /// would exceed the maximum count.
    /// </summary>
    private readonly SemaphoreSlim _sendReady = new(0, 1);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Continuations run asynchronously, so CompleteAsync's cleanup does not run inline inside
    /// Dispose.
    /// </summary>
    private readonly TaskCompletionSource _disposed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// _sendPending is 1 while a wake-up is outstanding; _closed is set to 1 exactly once by
    /// Dispose.
    /// </summary>
    private int _sendPending, _closed;
    private string? _failureReason;
    private long _sentPackets, _sentBytes, _receivedPackets, _receivedBytes;
    /// <summary>
    /// Payload size of the packet currently inside SendAsync, counted in Statistics as outgoing
    /// queued bytes.
    /// </summary>
    private int _inFlightBytes;

    public WebSocketPacketPeer(WebSocket socket, int packetsPerLane = 128)
    {
        if (socket.State != WebSocketState.Open)
            throw new ArgumentException("WebSocket must be connected.", nameof(socket));
        // Each lane queue holds between 1 and 1,024 packets.
        if (packetsPerLane < 1 || packetsPerLane > 1_024)
            throw new ArgumentOutOfRangeException(nameof(packetsPerLane));
        _socket = socket;
        _incoming = CreateQueues(packetsPerLane);
        _outgoing = CreateQueues(packetsPerLane);
        Completion = CompleteAsync(Task.Run((Func<Task>)SendLoop), Task.Run((Func<Task>)ReceiveLoop));
    }

    public Task Completion { get; }
    public string? FailureReason => Volatile.Read(ref _failureReason);
    /// <summary>
    /// Failed takes precedence over Closed because Fail stores its reason before calling Dispose.
    /// </summary>
    public PacketPeerState State => FailureReason != null
        ? PacketPeerState.Failed
        : Volatile.Read(ref _closed) != 0 ? PacketPeerState.Closed : PacketPeerState.Open;

    public PacketSendResult TrySend(PacketLane lane, ReadOnlySpan<byte> packet)
    {
        // An unknown lane is a caller error and throws, whereas a bad size or a full queue is
        // reported through the result.
        if ((int)lane >= _outgoing.Length)
            throw new ArgumentOutOfRangeException(nameof(lane));
        if (packet.Length == 0 || packet.Length > 1_200)
            return PacketSendResult.InvalidSize;
        if (Volatile.Read(ref _closed) != 0)
            return PacketSendResult.Closed;
        if (!_outgoing[(int)lane].TryEnqueue(packet, Stopwatch.GetTimestamp()))
            return PacketSendResult.WouldBlock;
        // Dispose may run between the first check and the enqueue; clearing again keeps packets
        // from lingering in a queue that no loop will drain.
        if (Volatile.Read(ref _closed) != 0)
        {
            _outgoing[(int)lane].Clear();
            return PacketSendResult.Closed;
        }
        // Only the caller that flips the flag from 0 to 1 releases the semaphore, and SendLoop
        // resets the flag when it wakes.
        if (Interlocked.Exchange(ref _sendPending, 1) == 0)
        {
            // The semaphore is disposed by CompleteAsync after shutdown, so a late sender sees
            // Closed.
            try { _sendReady.Release(); } catch (ObjectDisposedException) { return PacketSendResult.Closed; }
        }
        return PacketSendResult.Sent;
    }

    public bool TryReceive(Span<byte> destination, out PacketLane lane, out int length)
    {
        lane = PacketLane.Control;
        length = 0;
        // A closed peer reports nothing even if packets are still queued.
        return Volatile.Read(ref _closed) == 0 && TryDequeue(_incoming, destination, out lane, out length);
    }

    public PacketPeerStatistics Statistics
    {
        get
        {
            // Finds the oldest enqueue time across incoming lanes; a timestamp of 0 is treated as
            // an empty queue.
            long oldest = long.MaxValue;
            foreach (PacketQueue queue in _incoming)
            {
                long timestamp = queue.OldestTimestamp;
                if (timestamp != 0)
                    oldest = Math.Min(oldest, timestamp);
            }
            return new PacketPeerStatistics(
                Interlocked.Read(ref _sentPackets),
                Interlocked.Read(ref _sentBytes),
                Interlocked.Read(ref _receivedPackets),
                Interlocked.Read(ref _receivedBytes),
                _incoming[1].Dropped + _outgoing[1].Dropped,
                QueueBytes(_incoming),
                QueueBytes(_outgoing) + Volatile.Read(ref _inFlightBytes),
                oldest == long.MaxValue
                    ? 0.0
                    : (Stopwatch.GetTimestamp() - oldest) / (double)Stopwatch.Frequency);
        }
    }

    public void Dispose()
    {
        // Only the first caller tears down; later calls, including those from the loops, return at
        // once.
        if (Interlocked.Exchange(ref _closed, 1) != 0)
            return;
        try
        {
            // Cancelling the token and aborting the socket end any pending receive or send in the
            // loops.
            _stop.Cancel();
            _socket.Abort();
            _socket.Dispose();
            foreach (PacketQueue queue in _incoming) queue.Clear();
            foreach (PacketQueue queue in _outgoing) queue.Clear();
        }
        finally
        {
            // In a finally block so that Completion can still finish if aborting or disposing the
            // socket throws.
            _disposed.TrySetResult();
        }
    }

    private async Task ReceiveLoop()
    {
        // Exactly room for the lane byte plus the largest payload.
        byte[] frame = new byte[1 + 1_200];
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                int length = 0;
                // Accumulates fragments of one message at increasing offsets until EndOfMessage.
                while (true)
                {
                    ValueWebSocketReceiveResult result = await _socket
                        .ReceiveAsync(frame.AsMemory(length), _stop.Token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // A close message from the remote side ends the peer cleanly, without a
                        // failure reason.
                        Dispose();
                        return;
                    }
                    if (result.MessageType != WebSocketMessageType.Binary)
                    {
                        Fail("Expected a binary game packet.");
                        return;
                    }
                    length += result.Count;
                    // A message that fills all 1,201 bytes and still is not finished is too large;
                    // one that ends exactly at 1,201 bytes is accepted.
                    if (length == frame.Length && !result.EndOfMessage)
                    {
                        Fail("WebSocket packet too large.");
                        return;
                    }
                    if (result.EndOfMessage)
                        break;
                }
                // Requires at least one payload byte and a lane byte that indexes one of the three
                // queues.
                if (length < 2 || frame[0] >= _incoming.Length)
                {
                    Fail("Invalid WebSocket packet.");
                    return;
                }
                // Dispose may already have cleared the queues, so nothing more is added.
                if (Volatile.Read(ref _closed) != 0) return;
                Interlocked.Increment(ref _receivedPackets);
                Interlocked.Add(ref _receivedBytes, length - 1);
                // A queue that refuses a packet fails the whole peer instead of silently losing
                // it.
                if (!_incoming[frame[0]].TryEnqueue(frame.AsSpan(1, length - 1), Stopwatch.GetTimestamp()))
                {
                    Fail("Reliable WebSocket receive queue full.");
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception)
        {
            // Errors after close are expected because Abort interrupts the pending receive.
            if (Volatile.Read(ref _closed) == 0)
                Fail("WebSocket receive failed.");
        }
    }

    private async Task SendLoop()
    {
        byte[] frame = new byte[1 + 1_200];
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                await _sendReady.WaitAsync(_stop.Token).ConfigureAwait(false);
                // Reset before draining so that a TrySend arriving during the drain signals again
                // and is not missed.
                Volatile.Write(ref _sendPending, 0);
                // Sends one packet per message, reusing the buffer, and always picks the
                // lowest-numbered non-empty lane first.
                while (TryDequeue(_outgoing, frame.AsSpan(1), out PacketLane lane, out int length))
                {
                    frame[0] = (byte)lane;
                    Volatile.Write(ref _inFlightBytes, length);
                    await _socket.SendAsync(frame.AsMemory(0, length + 1), WebSocketMessageType.Binary, true, _stop.Token)
                        .ConfigureAwait(false);
                    Interlocked.Increment(ref _sentPackets);
                    Interlocked.Add(ref _sentBytes, length);
                    Volatile.Write(ref _inFlightBytes, 0);
                }
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception)
        {
            // As in ReceiveLoop, errors after close are shutdown side effects rather than
            // failures.
            if (Volatile.Read(ref _closed) == 0) Fail("WebSocket send failed.");
        }
        finally { Volatile.Write(ref _inFlightBytes, 0); }
    }

    private async Task CompleteAsync(Task send, Task receive)
    {
        // Waiting on _disposed as well ensures that resources are released only after Dispose has
        // run.
        await Task.WhenAll(send, receive).ConfigureAwait(false);
        await _disposed.Task.ConfigureAwait(false);
        foreach (PacketQueue queue in _incoming) queue.Clear();
        foreach (PacketQueue queue in _outgoing) queue.Clear();
        _stop.Dispose();
        // Disposing the semaphore here is why TrySend catches ObjectDisposedException.
        _sendReady.Dispose();
    }

    private void Fail(string message)
    {
        // Keeps only the first reason; later failures cannot overwrite it.
        Interlocked.CompareExchange(ref _failureReason, message, null!);
        Dispose();
    }

    /// <summary>
    /// Three lanes indexed by PacketLane: lanes 0 and 2 refuse new packets when full, while lane 1
    /// is capped at 64 and replaces its oldest packets. Example: capacity 128 gives 128, 64 and 128
    /// slots.
    /// </summary>
    private static PacketQueue[] CreateQueues(int capacity) =>
    [
        new(capacity, 1_200, replaceOldest: false),
        new(Math.Min(capacity, 64), 1_200, replaceOldest: true),
        new(capacity, 1_200, replaceOldest: false),
    ];

    private static bool TryDequeue(PacketQueue[] queues, Span<byte> destination, out PacketLane lane, out int length)
    {
        // Scanning in index order gives lower lanes strict priority on both send and receive.
        for (int index = 0; index < queues.Length; ++index)
        {
            if (queues[index].TryDequeue(destination, out length, out _))
            {
                lane = (PacketLane)index;
                return true;
            }
        }
        lane = PacketLane.Control;
        length = 0;
        return false;
    }

    private static int QueueBytes(PacketQueue[] queues)
    {
        int bytes = 0;
        foreach (PacketQueue queue in queues) bytes += queue.Bytes;
        return bytes;
    }
}
