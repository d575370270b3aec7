/*
 * Runs the client-side sender for reliable pilot commands. It numbers each action, encodes it into
 * one of 32 ring slots and resends it until the host reports a finished state. TryWriteNext picks
 * the oldest outstanding command whose retry interval has lapsed, the caller sends it and then
 * calls MarkSent, and Pump does this for up to four packets per call. Host acknowledgements update
 * the stored receipts, raise the host progress markers and move _headId past finished commands,
 * which frees their slots. Every time value passed in must be finite and must not go backwards.
 */
using System;
using GarleZa.Core.Sim;
using GarleZa.Net.Transport;

namespace GarleZa.Net.Authority;

public sealed class PilotCommandOutbox
{
    public const int MaximumPending = 32;
    public const int MaximumSendsPerPump = 4;
    public const double RetrySeconds = 0.25;

    private readonly Entry[] _entries = new Entry[MaximumPending];
    /// <summary>
    /// Each slot owns a fixed 1070-byte region for its encoded action.
    /// </summary>
    private readonly byte[] _payloads =
        new byte[MaximumPending * 1070];
    /// <summary>
    /// This scratch packet is used only by Pump, which builds and sends one packet at a time.
    /// </summary>
    private readonly byte[] _packet =
        new byte[1138];
    private ulong _nextId = 1;
    /// <summary>
    /// Holds the oldest command without a finished receipt; _nextId minus _headId is the number of
    /// occupied slots.
    /// </summary>
    private ulong _headId = 1;
    private ulong _lastRequestedTick;
    /// <summary>
    /// Holds the latest time seen, which ValidateTime uses to refuse time running backwards.
    /// </summary>
    private double _now;

    public PilotInputAddress Address { get; }
    public int PendingCount { get; private set; }
    public ulong HostCompletedThrough { get; private set; }
    public ulong HostNextExpectedId { get; private set; } = 1;
    public bool Revoked { get; private set; }

    internal Action<string> Trace { get; set; }

    public PilotCommandOutbox(PilotInputAddress address)
    {
        if (!address.IsValid)
            throw new ArgumentException("Command binding is invalid.", nameof(address));
        Address = address;
    }

    public bool TryEnqueue(
        ulong tick,
        ulong requiredInputSequence,
        ulong topologyRevision,
        in PilotAction action,
        out ulong id)
    {
        id = 0;
        // Once 32 commands are outstanding, enqueueing is refused even if later ones have
        // finished, because slots are freed only from the head. Ticks must also not go backwards.
        if (Revoked || _nextId == ulong.MaxValue || _nextId - _headId >= (ulong)MaximumPending ||
            tick < _lastRequestedTick || topologyRevision == 0 ||
            !PilotActionCodec.IsReliableAction(action)) return false;

        int slot = Slot(_nextId);
        int length = PilotActionCodec.Write(Payload(slot), action);
        id = _nextId++;
        _entries[slot] = new Entry
        {
            Header = new PilotCommandHeader(
                id,
                tick,
                requiredInputSequence,
                topologyRevision),
            Receipt = new PilotCommandReceipt(id, CommandState.Pending, 0),
            Length = length,
            LastSent = double.NegativeInfinity,
        };
        _lastRequestedTick = tick;
        PendingCount++;
        Trace?.Invoke($"command {id} {action.Kind} queued (tick {tick}, hull {topologyRevision}, pending {PendingCount})");
        return true;
    }

    public bool TryWriteNext(
        double now,
        Span<byte> destination,
        out ulong id,
        out int length)
    {
        ValidateTime(now);
        id = 0;
        length = 0;
        if (!Revoked)
        {
            for (ulong candidate = _headId; candidate < _nextId; candidate++)
            {
                ref Entry entry = ref _entries[Slot(candidate)];
                // Example: a command last sent at 10.0 is skipped at 10.2 (0.2 < 0.25) and picked
                // at 10.25.
                if (Terminal(entry.Receipt.State) || now - entry.LastSent < RetrySeconds) continue;

                length = PilotCommandCodec.WriteCommand(
                    destination,
                    Address,
                    entry.Header,
                    Payload(Slot(candidate))[..entry.Length]);
                // The entry is not marked sent here, so it stays due until MarkSent records a real
                // send.
                id = candidate;
                _now = now;
                return true;
            }
        }

        _now = now;
        return false;
    }

    public void MarkSent(ulong id, double now)
    {
        ValidateTime(now);
        if (Revoked || id < _headId || id >= _nextId ||
            _entries[Slot(id)].Header.Id != id ||
            Terminal(_entries[Slot(id)].Receipt.State))
            throw new ArgumentException("Command is not pending.", nameof(id));

        _entries[Slot(id)].LastSent = now;
        _now = now;
    }

    public int Pump(PacketSession session, double now)
    {
        ArgumentNullException.ThrowIfNull(session);
        int sent = 0;
        // A send not reported as Sent ends the loop without MarkSent, so the same command is
        // retried on the next call.
        while (sent < MaximumSendsPerPump &&
            TryWriteNext(now, _packet, out ulong id, out int length) &&
            session.TrySendGame(PacketLane.Control, _packet.AsSpan(0, length)) ==
                PacketSendResult.Sent)
        {
            MarkSent(id, now);
            sent++;
        }

        return sent;
    }

    public bool TryAcknowledgePacket(ReadOnlySpan<byte> packet) =>
        PilotCommandCodec.TryReadAck(packet, Address, out PilotCommandAck ack) && TryAcknowledge(ack);

    public bool TryAcknowledge(in PilotCommandAck ack)
    {
        // An ack that names ids this outbox never issued is refused as a whole.
        if (!ack.IsValid || ack.NextExpectedId > _nextId || ack.CompletedThrough >= _nextId)
            return false;

        PilotCommandReceipt receipt = ack.Receipt;
        // A State of None means the ack carries no receipt.
        if (receipt.State != CommandState.None)
        {
            ref Entry entry = ref _entries[Slot(receipt.Id)];
            if (entry.Header.Id == receipt.Id)
            {
                if (Terminal(entry.Receipt.State))
                {
                    // A finished command that receives a different finished outcome is
                    // contradictory, and the whole ack is refused. Repeats and non-terminal echoes
                    // are ignored.
                    if (Terminal(receipt.State) && entry.Receipt != receipt)
                        return false;
                }
                else
                {
                    if (Terminal(receipt.State))
                    {
                        PendingCount--;
                        Trace?.Invoke($"command {receipt.Id} answered by host: {receipt.State} (pending {PendingCount})");
                    }
                    // A non-terminal receipt replaces the stored one only when its state value is
                    // higher, so a reordered older report is ignored.
                    if (Terminal(receipt.State) || receipt.State > entry.Receipt.State)
                        entry.Receipt = receipt;
                }
            }
            else if (receipt.Id >= _headId)
                return false;
        }

        // Retry the command the host needs next immediately instead of waiting for the normal timer.
        if (ack.NextExpectedId >= HostNextExpectedId && ack.NextExpectedId < _nextId)
        {
            ref Entry requested = ref _entries[Slot(ack.NextExpectedId)];
            if (requested.Header.Id == ack.NextExpectedId &&
                !Terminal(requested.Receipt.State))
                requested.LastSent = double.NegativeInfinity;
        }
        // Both host markers only grow, so a reordered older ack cannot move them back.
        HostNextExpectedId = Math.Max(HostNextExpectedId, ack.NextExpectedId);
        HostCompletedThrough = Math.Max(HostCompletedThrough, ack.CompletedThrough);
        // The head passes finished commands in order, which frees their slots for reuse.
        while (_headId < _nextId && Terminal(_entries[Slot(_headId)].Receipt.State))
            _headId++;
        return true;
    }

    public bool TryGetReceipt(ulong id, out PilotCommandReceipt receipt)
    {
        receipt = default;
        // Once a slot has been overwritten by a newer id, the older id reports no receipt.
        if (id == 0 || id >= _nextId || _entries[Slot(id)].Header.Id != id) return false;
        receipt = _entries[Slot(id)].Receipt;
        return true;
    }

    public void ResetRetrySchedule()
    {
        // Makes every outstanding command due on the next write.
        for (ulong id = _headId; id < _nextId; id++)
            _entries[Slot(id)].LastSent = double.NegativeInfinity;
    }

    /// <summary>
    /// Revocation is permanent: enqueueing and writing stop, and MarkSent throws from then on.
    /// </summary>
    public void Revoke() => Revoked = true;

    private void ValidateTime(double now)
    {
        if (!double.IsFinite(now) || now < _now)
            throw new ArgumentOutOfRangeException(nameof(now));
    }

    private Span<byte> Payload(int slot) =>
        _payloads.AsSpan(slot * 1070, 1070);

    private static int Slot(ulong id) => (int)(id % (ulong)MaximumPending);

    /// <summary>
    /// Any state other than these three counts as outstanding.
    /// </summary>
    private static bool Terminal(CommandState state) =>
        state is CommandState.Applied or CommandState.Rejected or CommandState.Expired;

    private struct Entry
    {
        public PilotCommandHeader Header;
        public PilotCommandReceipt Receipt;
        public int Length;
        public double LastSent;
    }
}
