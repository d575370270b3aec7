/*
 * Keeps, for each pilot, the last executed control state and turns each newer tick into forwarded
 * entries: a controls keyframe when the axes change, the throttle is edited, or 60 ticks have
 * passed since the last keyframe, plus a command entry when the tick carries a forwardable action.
 * Entries wait in a list capped at 128. TryWrite packs the entries that match a viewer's domain,
 * epoch and vessel set into packets, resuming from a cursor the caller holds. Clear empties the
 * list but keeps the per-pilot state.
 */
using System;
using System.Collections.Generic;
using GarleZa.Net.Authority;

namespace GarleZa.Net
{
    /// <summary>
    /// Collaborator-side finite outbox plus host-side bounded relay queue. Capacity drops never
    /// advance their dedupe state.
    /// </summary>
    internal sealed class PilotInputRelay
    {
        internal const Int32 MaximumPending = 128;
        const Int32 MaximumTrackedPilots = 64;
        internal const UInt64 KeyframeTicks = 60UL;
        readonly List<Pending> _pending = new List<Pending>();
        readonly Dictionary<String, Relayed> _last =
            new Dictionary<String, Relayed>(StringComparer.Ordinal);
        internal Int32 Count => _pending.Count;

        internal Int64 Dropped { get; private set; }

        internal void Capture(PilotAuthorityBinding binding)
        {
            Capture(binding.PilotId, binding.Address, binding.Executed);
        }

        internal void Capture(String pilotId, PilotInputAddress address,
            in ExecutedPilotTick executed)
        {
            if (!executed.Present || !address.IsValid) return;
            var binding = new ForwardedBinding(pilotId, executed.VesselId, address.Pilot, address.Lease);
            // A pilot counts as new when it has no record, or when its vessel, pilot, lease,
            // domain or epoch changed; a new pilot starts from zeroed ticks and always sends a
            // keyframe.
            var first = !_last.TryGetValue(pilotId, out var previous) ||
                previous.Binding != binding ||
                previous.Domain != address.Domain ||
                previous.Epoch != address.Epoch;
            // Ticks at or below the last recorded one are ignored, so replays and out-of-order
            // captures add nothing.
            if (!first && executed.Tick <= previous.Tick) return;

            if (first)
            {
                // Past 64 tracked pilots the whole map is cleared instead of evicting one entry; a
                // forgotten pilot just counts as new and sends a keyframe again.
                if (_last.Count >= MaximumTrackedPilots && !_last.ContainsKey(pilotId))
                    _last.Clear();
                previous = new Relayed(binding, address.Domain, address.Epoch,
                    0UL, 0UL, default, false, 0.0, 0UL);
            }

            // Example: with SentTick 100 and unchanged axes, tick 159 forwards nothing and tick
            // 160 forwards a keyframe.
            var forwardKeyframe = first || executed.Axes != previous.Axes ||
                executed.Tick - previous.SentTick >= KeyframeTicks;
            var next = previous with { Tick = executed.Tick, Axes = executed.Axes };
            // Once edited, the throttle stays known, so every later keyframe carries the last
            // edited value and the tick it was set on.
            if (executed.ThrottleEdited)
            {
                next = next with
                {
                    ThrottleKnown = true,
                    Throttle = executed.Throttle,
                    ThrottleTick = executed.Tick
                };
                forwardKeyframe = true;
            }

            if (forwardKeyframe) next = next with { SentTick = executed.Tick };
            _last[pilotId] = next;
            if (forwardKeyframe)
            {
                var entry = ForwardedPilotEntry.Controls(binding, executed.Tick, executed.Axes,
                    next.ThrottleKnown, next.Throttle, next.ThrottleTick);
                Add(entry, address);
            }

            if (executed.CommandId != 0UL && executed.Action.IsValid &&
                ForwardedPilotInputCodec.Forwards(executed.Action.Kind))
            {
                var entry = ForwardedPilotEntry.Command(binding, executed.Tick,
                    executed.CommandId, executed.Action);
                Add(entry, address);
            }
        }

        void Add(in ForwardedPilotEntry entry, PilotInputAddress address)
        {
            var bytes = ForwardedPilotInputCodec.EntryBytes(entry);
            if (bytes == 0) return;
            // When 128 entries are already waiting, the new entry is counted in Dropped and
            // discarded.
            if (_pending.Count == MaximumPending)
            {
                Dropped++;
                return;
            }
            _pending.Add(new Pending(entry, address.Domain, address.Epoch, bytes));
        }

        internal Boolean TryWrite(String viewerPilotId, UInt64 domain, UInt64 epoch,
            IReadOnlySet<String> members, ref Int32 cursor, Span<Byte> packet, out Int32 length)
        {
            length = 0;
            var count = 0;
            // The first 20 bytes are reserved for the header, which is written last, once the
            // entry count is known.
            var offset = 20;
            while (cursor < _pending.Count)
            {
                var pending = _pending[cursor];
                // Entries for another domain or epoch, for the viewer's own pilot, or for vessels
                // outside members are stepped past and not revisited for this cursor.
                if (pending.Domain != domain || pending.Epoch != epoch ||
                    pending.Entry.Binding.PilotId == viewerPilotId ||
                    !members.Contains(pending.Entry.Binding.VesselId))
                {
                    cursor++;
                    continue;
                }

                // A full packet, or 32 entries, stops the loop without advancing the cursor, so
                // the next call starts at the entry that did not fit.
                if (count == 32 ||
                    offset + pending.Bytes > packet.Length) break;

                offset += ForwardedPilotInputCodec.WriteEntry(packet.Slice(offset), pending.Entry);
                count++;
                cursor++;
            }

            // When no entry was written, no header is written either, length stays 0, and the
            // result is false.
            if (count == 0) return false;
            ForwardedPilotInputCodec.WriteHeader(packet, domain, epoch, count);
            length = offset;
            return true;
        }

        internal void Clear()
        {
            _pending.Clear();
        }

        readonly record struct Pending(ForwardedPilotEntry Entry, UInt64 Domain, UInt64 Epoch, Int32 Bytes);
        readonly record struct Relayed(ForwardedBinding Binding, UInt64 Domain, UInt64 Epoch, UInt64 Tick,
            UInt64 SentTick, PilotControlAxes Axes, Boolean ThrottleKnown, Double Throttle, UInt64 ThrottleTick);
    }
}
