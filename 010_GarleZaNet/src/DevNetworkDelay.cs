using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using GarleZa.Net.Transport;

namespace GarleZa.Net;

/// <summary>
/// Development-only latency applied on top of a peer link, for measuring
/// interpolation against round trips a LAN lobby cannot produce. Turned on
/// with RF_MP_DELAY_MS; does nothing without it or in a release build.
/// </summary>
public static class DevNetworkDelay
{
    /// <summary>
    /// <paramref name="link"/>, delayed by RF_MP_DELAY_MS milliseconds each
    /// way, or unchanged when the variable is missing, empty, or not positive.
    /// </summary>
    public static IPeerLink Wrap(IPeerLink link, bool debugBuild)
    {
        if (!debugBuild
            || !double.TryParse(
                Environment.GetEnvironmentVariable("RF_MP_DELAY_MS"),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var milliseconds)
            || milliseconds <= 0)
        {
            return link;
        }

        // 150 ms becomes 0.15 s each way, adding about 0.3 s to a round trip.
        return new DelayedPeerLink(link, milliseconds / 1000.0);
    }

    /// <summary>
    /// A reconnect that wraps what it connects, so a client rejoining
    /// mid-match is delayed the same as one who joined first. Passes the
    /// delegate through unchanged when there is none.
    /// </summary>
    public static Func<System.Threading.Tasks.Task<IPeerLink>>? Wrap(
        Func<System.Threading.Tasks.Task<IPeerLink>>? reconnect, bool debugBuild)
        => reconnect is null ? null : (async () => Wrap(await reconnect(), debugBuild));

    /// <summary>Queues every message for <c>delay</c> seconds before it crosses.</summary>
    private sealed class DelayedPeerLink : IPeerLink
    {
        /// <summary>
        /// Times are measured from when this link was wrapped.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Queue<(double At, string Message)> _outgoing = new();
        private readonly Queue<(double At, string Message)> _incoming = new();
        private readonly object _gate = new();
        private IPeerLink _inner;
        private double _delay;

        public DelayedPeerLink(IPeerLink inner, double delaySeconds)
        {
            _inner = inner;
            _delay = delaySeconds;
        }

        public string Label => _inner.Label;
        public bool IsOpen => _inner.IsOpen;

        public string VerifiedIdentity => _inner.VerifiedIdentity;
        public string RemoteAddress => _inner.RemoteAddress;
        public void LimitReceive(int maximumBytes) => _inner.LimitReceive(maximumBytes);
        public System.Threading.Tasks.Task<RtcPeerOptions> PrepareRtcAsync() => _inner.PrepareRtcAsync();
        /// <summary>
        /// These report only the inner link's queue, not messages still held by the delay.
        /// </summary>
        public int QueuedSendCharacters => _inner.QueuedSendCharacters;
        public double QueuedSendSeconds => _inner.QueuedSendSeconds;
        public bool SharesSendQueue => _inner.SharesSendQueue;
        public double BatchSeconds => _inner.BatchSeconds;
        public bool CarriesBinary => _inner.CarriesBinary;

        public void Send(string message)
        {
            lock (_gate)
            {
                // The delay is constant, so due times never decrease and checking the head of the
                // queue is enough.
                _outgoing.Enqueue((_clock.Elapsed.TotalSeconds + _delay, message));
            }
            // Due messages cross only when Send or TryReceive runs; nothing sends them on a timer.
            Flush();
        }

        public bool TryReceive(out string message)
        {
            Flush();
            var now = _clock.Elapsed.TotalSeconds;
            lock (_gate)
            {
                // Drain the inner link into the timed queue every time, so a
                // message is never held back by relying on being pulled later.
                while (_inner.TryReceive(out var received))
                {
                    // Everything drained in one call gets the same due time, keeping arrival
                    // order.
                    _incoming.Enqueue((now + _delay, received));
                }
                // At most one message is returned per call.
                if (_incoming.Count > 0 && _incoming.Peek().At <= now)
                {
                    message = _incoming.Dequeue().Message;
                    return true;
                }
            }
            message = "";
            return false;
        }

        private void Flush()
        {
            var now = _clock.Elapsed.TotalSeconds;
            lock (_gate)
            {
                while (_outgoing.Count > 0 && _outgoing.Peek().At <= now)
                {
                    // The inner Send runs while the gate is held.
                    _inner.Send(_outgoing.Dequeue().Message);
                }
            }
        }

        public void Close() => _inner.Close();
        public bool WaitUntilClosed(TimeSpan timeout) => _inner.WaitUntilClosed(timeout);
    }
}
