using GarleZa.Net.Transport;

namespace GarleZa.Net;

/// <summary>
/// Counts traffic at the <see cref="MeteredLink"/> single points of send and
/// receive.
/// </summary>
    public sealed class LinkMeter
    {
        /// <summary>
        /// 64-bit counters are read with Interlocked.Read so a reader on a 32-bit runtime never
        /// sees a torn value.
        /// </summary>
        long _sent, _received, _sentFrames, _receivedFrames;

        /// <summary>Payload characters accepted for send on this link; binary frames
        /// count their bytes.</summary>
        public long SentCharacters => Interlocked.Read(ref _sent);
        /// <summary>Characters received on this link; see sent.</summary>
        public long ReceivedCharacters => Interlocked.Read(ref _received);
        /// <summary>Frames admitted for send on this link.</summary>
        public long SentFrames => Interlocked.Read(ref _sentFrames);
        /// <summary>Frames received on this link.</summary>
        public long ReceivedFrames => Interlocked.Read(ref _receivedFrames);
        /// <summary>
        /// The length and frame counters are updated separately, so a reader may see one increment
        /// without the other.
        /// </summary>
        internal void NoteSent(int characters) { Interlocked.Add(ref _sent, characters); Interlocked.Increment(ref _sentFrames); }
        internal void NoteReceived(int characters) { Interlocked.Add(ref _received, characters); Interlocked.Increment(ref _receivedFrames); }
    }

/// <summary>
/// A transparent counting decorator around a peer link.
/// </summary>
    internal sealed class MeteredLink : IPeerLink
    {
        IPeerLink _inner;
        LinkMeter _meter;
        public MeteredLink(IPeerLink inner, LinkMeter meter) { _inner = inner; _meter = meter; }
        /// <summary>
        /// Exposes the wrapped link. Traffic sent through it directly bypasses the meter.
        /// </summary>
        public IPeerLink Inner => _inner;
        public string Label => _inner.Label;
        public bool IsOpen => _inner.IsOpen;
        public string VerifiedIdentity => _inner.VerifiedIdentity;
        public string RemoteAddress => _inner.RemoteAddress;
        public void LimitReceive(int maximumBytes) => _inner.LimitReceive(maximumBytes);
        public Task<RtcPeerOptions> PrepareRtcAsync() => _inner.PrepareRtcAsync();
        public int QueuedSendCharacters => _inner.QueuedSendCharacters;
        public double QueuedSendSeconds => _inner.QueuedSendSeconds;
        public bool SharesSendQueue => _inner.SharesSendQueue;
        public double BatchSeconds => _inner.BatchSeconds;
        public bool CarriesBinary => _inner.CarriesBinary;
        /// <summary>
        /// Counted before the inner send, so a send that then throws is still counted as accepted.
        /// </summary>
        public void Send(string message) { _meter.NoteSent(message.Length); _inner.Send(message); }
        /// <summary>
        /// Binary frames add their byte length to the same counter as text characters.
        /// </summary>
        public void SendBytes(ReadOnlySpan<byte> frame) { _meter.NoteSent(frame.Length); _inner.SendBytes(frame); }
        public bool TryReceive(out string message)
        {
            // Only messages actually received are counted. An empty poll changes nothing.
            if (!_inner.TryReceive(out message)) return false;
            _meter.NoteReceived(message.Length);
            return true;
        }
        public void Close() => _inner.Close();
        public bool WaitUntilClosed(TimeSpan timeout) => _inner.WaitUntilClosed(timeout);
    }
