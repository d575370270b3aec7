using System;

namespace GarleZa.Net
{
    /// <summary>
    /// Estimates the owner's clock offset from the stamps on ordered snapshots.
    /// </summary>
    public sealed class PeerClock
    {
        public const Double Smoothing = 0.2;

        Double _offset;
        Boolean _has;
        Int32 _samples;
        public const Int32 WarmUpSamples = 8;

        public const Double TimelineSlackSeconds = 1.0;

        /// <summary>Owner clock minus the observer's, in seconds. Zero until the first observation.</summary>
        public Double Offset => _has ? _offset : 0.0;

        public Boolean Measured => _has;

        /// <summary>Forget everything — a fresh session measures its own clock again.</summary>
        internal void Reset()
        {
            _offset = 0.0;
            _has = false;
            _samples = 0;
        }

        /// <summary>
        /// Feeds one frame's offset estimate. `stamp` is the owner clock that the frame was stamped
        /// with; `localNext` is the local clock matched to that stamp. A positive `oneWaySeconds`
        /// is added to the estimate for the transit latency.
        /// </summary>
        public void Observe(Double stamp, Double localNext, Double oneWaySeconds)
        {
            // Negative latency is clamped to zero. A non-finite result is ignored and leaves the
            // estimate unchanged.
            var estimate = stamp - localNext + Math.Max(0.0, oneWaySeconds);
            if (!Double.IsFinite(estimate)) return;

            // The first sample, or one more than a second away from the current estimate, replaces
            // the estimate outright. The sample count is not reset.
            if (!_has || Math.Abs(estimate - _offset) > TimelineSlackSeconds)
            {
                _offset = estimate;
                _has = true;
                return;
            }

            _samples = Math.Min(_samples + 1, WarmUpSamples);
            // The gain falls through 1/2, 1/3 and 1/4, then holds at 0.2. Example: offset 0.3,
            // estimate 0.5 and gain 0.5 give 0.4.
            var gain = Math.Max(Smoothing, 1.0 / (_samples + 1));
            _offset += (estimate - _offset) * gain;
        }

        /// <summary>Estimates from a round trip, taking its midpoint as the moment of the owner's stamp.</summary>
        public void ObserveExchange(Double remote, Double sentAt, Double receivedAt)
        {
            // Example: sent at 10.0, received at 10.2 and a remote stamp of 15.0 give an offset of
            // 4.9.
            Observe(remote, (sentAt + receivedAt) * 0.5, 0.0);
        }

        /// <summary>
        /// Ships keep authoritative owner-clock simulation time; they do not run on the observer's
        /// mapped timeline.
        /// </summary>
        public Double OwnerNow(Double simTime)
        {
            return simTime;
        }
    }
}
