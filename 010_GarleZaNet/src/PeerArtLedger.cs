using System;
using System.Collections.Generic;

namespace GarleZa.Net
{
    /// <summary>
    /// What a peer has been told about, and what it is still waiting for. Owned by the transport and
    /// touched only from the main thread.
    ///
    /// Nothing here touches disk. The ledger records which craft hashes were confirmed, which were
    /// offered, and which a peer asked for again, and it keeps those resends within a byte budget.
    /// </summary>
    internal sealed class PeerArtLedger
    {
        internal Int64 ResentBytes { get; private set; }

        /// <summary>Hashes whose file our cache confirmed we hold, or whose transfer completed.</summary>
        internal HashSet<String> Confirmed { get; } = new HashSet<String>(StringComparer.Ordinal);

        /// <summary>
        /// Hashes already offered or confirmed. This is the suppression that keeps retransmits from
        /// re-offering the same craft.
        /// </summary>
        internal HashSet<String> Sent { get; } = new HashSet<String>(StringComparer.Ordinal);

        internal HashSet<String> Wanted { get; } = new HashSet<String>(StringComparer.Ordinal);
        internal Dictionary<String, String> WantedVessel { get; } =
            new Dictionary<String, String>(StringComparer.Ordinal);
        internal const Int32 MaximumRemembered = 4096;

        /// <summary>
        /// Kept in arrival order. When the list is full the oldest entry is dropped, and its hashes
        /// are then never confirmed by a later acknowledgement.
        /// </summary>
        readonly List<(UInt64 Revision, String[] Hashes)> _awaitingAcknowledgement =
            new List<(UInt64, String[])>();

        internal const Int32 MaximumWanted = 256;
        internal const Int32 MaximumRequestHashes = 64;
        readonly Queue<String> _wantedOrder = new Queue<String>();
        readonly Dictionary<String, Double> _resentAt =
            new Dictionary<String, Double>(StringComparer.Ordinal);
        /// <summary>
        /// The budget starts full, so the first resends can burst up to 4 MiB before the 256 KiB/s
        /// rate applies.
        /// </summary>
        Double _budget = ResendBurstBytes;
        Double _budgetAt = Double.NaN;

        internal const Double ResendBytesPerSecond = 256.0 * 1024.0;
        internal const Double ResendBurstBytes = 4.0 * 1024.0 * 1024.0;

        internal const Double ResendCooldownSeconds = 2.0;

        /// <summary>Drop the negotiation state for a new session.</summary>
        internal void Reset()
        {
            Sent.Clear();
            Confirmed.Clear();
            _awaitingAcknowledgement.Clear();
        }

        internal void AwaitAcknowledgement(UInt64 revision, String[] hashes)
        {
            if (hashes.Length == 0) return;
            if (_awaitingAcknowledgement.Count >= MaximumRemembered)
                _awaitingAcknowledgement.RemoveAt(0);

            _awaitingAcknowledgement.Add((revision, hashes));
        }

        internal void Acknowledged(UInt64 revision)
        {
            var retained = 0;
            for (var index = 0; index < _awaitingAcknowledgement.Count; index++)
            {
                var entry = _awaitingAcknowledgement[index];
                // Acknowledgement is cumulative: every entry at or below the revision is
                // confirmed. Surviving entries are compacted in place and keep their order.
                if (entry.Revision <= revision)
                {
                    Confirm(entry.Hashes);
                    continue;
                }

                _awaitingAcknowledgement[retained++] = entry;
            }

            // Drops the tail left over after compaction.
            _awaitingAcknowledgement.RemoveRange(retained,
                _awaitingAcknowledgement.Count - retained);
        }

        /// <summary>
        /// The peer acknowledged these files, so they count as confirmed and need no further offer.
        /// </summary>
        internal void Confirm(IReadOnlyList<String> hashes)
        {
            for (var i = 0; i < hashes.Count; i++)
            {
                Remember(Confirmed, hashes[i]);
                Remember(Sent, hashes[i]);
            }
        }

        internal Boolean MarkSent(String hash)
        {
            if (Sent.Contains(hash)) return false;

            Remember(Sent, hash);
            return true;
        }

        /// <summary>
        /// Negotiation state is advisory, so a peer's ever-fresh hashes cannot grow it without bound.
        /// Losing remembrance costs at most a re-offer.
        /// </summary>
        static void Remember(HashSet<String> set, String hash)
        {
            // When the set is full, a new hash empties the whole set rather than evicting one
            // entry, so the set never holds more than 4096 hashes.
            if (set.Count >= MaximumRemembered && !set.Contains(hash)) set.Clear();
            set.Add(hash);
        }

        /// <summary>Forget these crafts, so they count as neither confirmed nor offered.</summary>
        internal void Forget(IReadOnlyList<String> hashes)
        {
            for (var i = 0; i < hashes.Count; i++)
            {
                Confirmed.Remove(hashes[i]);
                Sent.Remove(hashes[i]);
            }
        }

        /// <summary>
        /// Queue bounded requested resends. A peer's request cannot create unbounded duplicate work.
        /// </summary>
        internal void Want(String vesselId, IReadOnlyList<String> hashes)
        {
            // At most 64 hashes are read from one request, and reading stops once 256 are pending.
            // A hash already wanted is not queued twice and keeps its first vessel id.
            for (var i = 0; i < hashes.Count && i < MaximumRequestHashes; i++)
            {
                if (Wanted.Count >= MaximumWanted) return;
                if (Wanted.Add(hashes[i]))
                {
                    _wantedOrder.Enqueue(hashes[i]);
                    WantedVessel[hashes[i]] = vesselId;
                }
            }
        }

        internal Boolean TryTakeWanted(Double now, out String hash, out String vesselId)
        {
            Refill(now);
            hash = vesselId = "";
            // Queue entries whose hash has left Wanted are stale and are discarded here.
            while (_wantedOrder.Count > 0 && !Wanted.Contains(_wantedOrder.Peek()))
                _wantedOrder.Dequeue();

            // The actual resend is budgeted, so a receiver that keeps asking again cannot turn this
            // into an unbounded loop.
            if (_wantedOrder.Count == 0 || _budget <= 0d) return false;
            hash = _wantedOrder.Dequeue();
            Wanted.Remove(hash);
            WantedVessel.Remove(hash, out vesselId);
            vesselId = vesselId ?? "";
            // A hash resent less than two seconds ago is dropped, not re-queued, and the next one
            // is tried. Each call consumes one queue entry, so the recursion ends.
            if (_resentAt.TryGetValue(hash, out var last) && now - last < ResendCooldownSeconds)
                return TryTakeWanted(now, out hash, out vesselId);
            // Clearing the whole map forgets every cooldown, which at worst permits an early
            // resend.
            if (_resentAt.Count >= MaximumRemembered) _resentAt.Clear();
            _resentAt[hash] = now;
            return true;
        }

        internal void Spend(Double now, Int32 bytes)
        {
            Refill(now);
            // The budget may go negative. TryTakeWanted then refuses until refills lift it above
            // zero. Example: spending 1 MiB from zero leaves -1 MiB, which takes about four
            // seconds at 256 KiB/s to recover.
            _budget -= bytes;
            ResentBytes += bytes;
        }
        void Refill(Double now)
        {
            // With no baseline yet, or when the clock went backwards, the time is re-anchored and
            // no budget is credited.
            if (Double.IsNaN(_budgetAt) || now < _budgetAt)
            {
                _budgetAt = now;
                return;
            }
            // Example: 0.5 s after the last refill adds 128 KiB, capped at the 4 MiB burst.
            _budget = Math.Min(ResendBurstBytes, _budget + (now - _budgetAt) * ResendBytesPerSecond);
            _budgetAt = now;
        }
    }
}
