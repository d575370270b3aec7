/*
 * Keeps a host-side ledger that admits numbered pilot commands strictly in id order and keeps each
 * one's header, state and payload in a ring of 64 slots. It hands the commands out for execution
 * one at a time. Submit records every id it admits, including ones found too far ahead, too old or
 * out of tick order, so the sender gets a receipt either way. MoveHead then skips finished
 * entries, so _headId marks the oldest pending or executing command. AdvanceTo moves the clock and
 * expires stale work, TryBeginNext and Complete bracket the single in-flight command, and the
 * internal transaction methods snapshot and roll back the ring and counters.
 */
using System;
using System.Runtime.CompilerServices;

namespace GarleZa.Net.Authority;

public sealed class PilotCommandJournal
{
    public const int MaximumLeadTicks = 60;
    public const int MaximumAgeTicks = 600;
    public const int MaximumPending = 32;
    public const int ReceiptHistory = 64;
    public const int MaximumPayloadBytes = 1024;

    /// <summary>
    /// Ids that differ by a multiple of 64 share a slot, so an old receipt stays readable only
    /// until its slot is reused.
    /// </summary>
    private readonly Entry[] _history = new Entry[ReceiptHistory];
    /// <summary>
    /// This is a flat payload store in which slot n owns the bytes from n*1024 up to (n+1)*1024.
    /// </summary>
    private readonly byte[] _payloads = new byte[ReceiptHistory * MaximumPayloadBytes];
    private ulong _nextId = 1;
    /// <summary>
    /// Holds the oldest unfinished id. Every id below it is in a terminal state, and it equals
    /// _nextId when nothing is outstanding.
    /// </summary>
    private ulong _headId = 1;
    private Entry[] _rollbackHistory;
    private TransactionState? _transaction;
    /// <summary>
    /// Zero means nothing is executing. Submit refuses id 0, so zero never names a real command.
    /// </summary>
    private ulong _inFlightId;
    /// <summary>
    /// Holds the tick of the latest pending command. A later submission with an earlier tick is
    /// rejected, which keeps pending ticks non-decreasing by id.
    /// </summary>
    private ulong _lastRequestedTick;
    private int _pendingCount;

    public PilotInputAddress Address { get; }
    public ulong CurrentTick { get; private set; }
    public ulong NextExpectedId => _nextId;
    /// <summary>
    /// While a transaction is open, these two properties report the checkpoint taken at
    /// BeginTransaction, not the tentative state.
    /// </summary>
    public ulong CompletedThrough => (_transaction?.HeadId ?? _headId) - 1;
    public int PendingCount => _transaction?.PendingCount ?? _pendingCount;
    /// <summary>
    /// When this is ahead of CurrentTick, it replaces CurrentTick as the base for the lead limit.
    /// </summary>
    internal ulong ScheduledTick { get; set; }

    public PilotCommandJournal(PilotInputAddress address, ulong firstTick)
    {
        if (!address.IsValid)
            throw new ArgumentException("Command binding is invalid.", nameof(address));

        Address = address;
        CurrentTick = firstTick;
    }

    public bool TrySubmitPacket(
        ReadOnlySpan<byte> packet,
        out CommandAdmission admission,
        out PilotCommandReceipt receipt)
    {
        admission = CommandAdmission.Invalid;
        receipt = default;

        if (!PilotCommandCodec.TryReadCommand(
            packet,
            Address,
            out PilotCommandHeader command,
            out ReadOnlySpan<byte> payload)) return false;

        admission = Submit(command, payload, out receipt);
        return true;
    }

    public PilotCommandAck Acknowledge(ulong id)
    {
        TryGetReceipt(id, out PilotCommandReceipt receipt);
        return new PilotCommandAck(_nextId, CompletedThrough, receipt);
    }

    public CommandAdmission Submit(
        in PilotCommandHeader command,
        ReadOnlySpan<byte> payload,
        out PilotCommandReceipt receipt)
    {
        receipt = default;
        if (_transaction is not null || command.Id == 0 ||
            payload.Length == 0 || payload.Length > MaximumPayloadBytes)
            return CommandAdmission.Invalid;
        if (command.Id == ulong.MaxValue) return CommandAdmission.Exhausted;

        int slot = Slot(command.Id);
        ref Entry entry = ref _history[slot];
        // For an id already consumed: Retired if the slot now holds a different id, Conflict if
        // the header or payload bytes differ, otherwise Duplicate with the stored receipt and no
        // state change.
        if (command.Id < _nextId)
        {
            if (entry.Header.Id != command.Id) return CommandAdmission.Retired;
            if (entry.Header != command ||
                !payload.SequenceEqual(Payload(slot, entry.Length)))
                return CommandAdmission.Conflict;

            receipt = Receipt(entry);
            return CommandAdmission.Duplicate;
        }

        if (command.Id > _nextId) return CommandAdmission.Gap;
        // A full pending budget, or a slot whose occupant from 64 ids earlier is still unfinished,
        // blocks admission without consuming the id.
        if (_pendingCount == MaximumPending || entry.State is CommandState.Pending or CommandState.Executing)
            return CommandAdmission.Full;

        CommandState state = CommandState.Pending;
        // Example: with CurrentTick 100 and ScheduledTick 90 the base is 100. Tick 160 is
        // accepted, while tick 161 is 61 ahead and Rejected. With CurrentTick 700, tick 99 is 601
        // ticks old and Expired.
        ulong scheduledFrom = Math.Max(CurrentTick, ScheduledTick);
        if (command.Tick > scheduledFrom && command.Tick - scheduledFrom > MaximumLeadTicks)
            state = CommandState.Rejected;
        else if (command.Tick < CurrentTick &&
            CurrentTick - command.Tick > MaximumAgeTicks)
            state = CommandState.Expired;
        // This runs only for commands still pending, and it rejects any command that would run
        // earlier than one already queued.
        if (state == CommandState.Pending && command.Tick < _lastRequestedTick)
            state = CommandState.Rejected;

        entry = new Entry
        {
            Header = command,
            Length = payload.Length,
            State = state,
            CompletionTick = state == CommandState.Pending ? 0 : CurrentTick,
        };
        // Rejected and expired entries also keep their payload and consume the id, so a resend
        // compares equal and gets the same receipt.
        payload.CopyTo(Payload(slot, payload.Length));
        _nextId++;
        if (state == CommandState.Pending)
        {
            _pendingCount++;
            _lastRequestedTick = command.Tick;
        }
        receipt = Receipt(entry);
        // If the new entry was recorded as already finished, the head moves past it at once.
        MoveHead();
        return CommandAdmission.Recorded;
    }

    public void AdvanceTo(ulong tick)
    {
        if (tick < CurrentTick)
            throw new ArgumentOutOfRangeException(nameof(tick));
        // An executing command must complete before the clock moves; advancing to the same tick is
        // still allowed.
        if (_inFlightId != 0 && tick != CurrentTick)
            throw new InvalidOperationException(
                "Complete the in-flight command before advancing its tick.");
        CurrentTick = tick;

        // Only the head is tested, because pending ticks never decrease with id. With no command
        // in flight, the head is Pending, which makes the decrement correct. Example: at tick 1000
        // a head at tick 399 is 601 old and expires, while a head at tick 400 stops the loop.
        while (_headId < _nextId && _inFlightId == 0)
        {
            ref Entry entry = ref _history[Slot(_headId)];
            if (entry.Header.Tick > tick || tick - entry.Header.Tick <= MaximumAgeTicks)
                break;

            entry.State = CommandState.Expired;
            entry.CompletionTick = tick;
            _pendingCount--;
            MoveHead();
        }
    }

    public bool TryBeginNext(
        ulong appliedInputSequence,
        out PilotCommandHeader command,
        out ReadOnlySpan<byte> payload)
    {
        command = default;
        payload = default;
        // Returns false while another command is executing or when nothing is outstanding.
        if (_inFlightId != 0 || _headId == _nextId) return false;

        int slot = Slot(_headId);
        ref Entry entry = ref _history[slot];
        // A head that is not yet due, or whose required input sequence has not been applied,
        // blocks every later command rather than being skipped.
        if (entry.Header.Tick > CurrentTick ||
            entry.Header.RequiredInputSequence > appliedInputSequence)
            return false;

        entry.State = CommandState.Executing;
        _inFlightId = entry.Header.Id;
        command = entry.Header;
        // The returned span points into the internal store and stays meaningful only while the
        // slot still holds this id.
        payload = Payload(slot, entry.Length);
        return true;
    }

    public void Complete(ulong id, CommandState state)
    {
        if (state is not (CommandState.Applied or CommandState.Rejected))
            throw new ArgumentException("A dispatched command must be applied or rejected.", nameof(state));
        if (_inFlightId == 0 || id != _inFlightId)
            throw new InvalidOperationException("Only the in-flight command can complete.");

        ref Entry entry = ref _history[Slot(id)];
        entry.State = state;
        entry.CompletionTick = CurrentTick;
        _inFlightId = 0;
        // The executing entry still counted as pending, so finishing it frees one of the 32
        // pending places.
        _pendingCount--;
        MoveHead();
    }

    public bool TryGetReceipt(ulong id, out PilotCommandReceipt receipt)
    {
        receipt = default;
        if (id == 0 || id >= _nextId) return false;

        // While a transaction is open, receipts come from the snapshot, so callers see only
        // committed outcomes.
        Entry[] history = _transaction.HasValue ? _rollbackHistory : _history;
        ref Entry entry = ref history[Slot(id)];
        if (entry.Header.Id != id) return false;

        receipt = Receipt(entry);
        return true;
    }

    internal void BeginTransaction()
    {
        if (_transaction.HasValue || _inFlightId != 0)
            throw new InvalidOperationException("Complete prior command work before starting a transaction.");

        // The snapshot array is allocated once and reused by later transactions.
        _rollbackHistory ??= new Entry[ReceiptHistory];
        _history.CopyTo(_rollbackHistory, 0);
        // Submit refuses work while a transaction is open, so _nextId and the payload bytes cannot
        // change and are not captured.
        _transaction = new TransactionState(CurrentTick, _headId, _pendingCount);
    }

    internal void ValidateTransactionCommit()
    {
        if (_transaction is null || _inFlightId != 0)
            throw new InvalidOperationException("Command transaction is missing or still executing.");
    }

    internal void CommitTransaction()
    {
        ValidateTransactionCommit();
        _transaction = null;
    }

    internal void CancelTransaction()
    {
        // Cancelling when no transaction is open does nothing.
        if (_transaction is not TransactionState checkpoint) return;

        _rollbackHistory.CopyTo(_history, 0);
        CurrentTick = checkpoint.Tick;
        _headId = checkpoint.HeadId;
        _pendingCount = checkpoint.PendingCount;
        // A command begun inside the transaction goes back to its snapshot state and can be handed
        // out again.
        _inFlightId = 0;
        _transaction = null;
    }

    private void MoveHead()
    {
        while (_headId < _nextId)
        {
            CommandState state = _history[Slot(_headId)].State;
            // Stops at the first unfinished entry. Finished entries beyond it are passed only once
            // that entry resolves.
            if (state is CommandState.Pending or CommandState.Executing) break;
            _headId++;
        }
    }

    private Span<byte> Payload(int slot, int length) =>
        _payloads.AsSpan(slot * MaximumPayloadBytes, length);

    /// <summary>
    /// Example: ids 1 and 65 both map to slot 1.
    /// </summary>
    private static int Slot(ulong id) => (int)(id % (ulong)ReceiptHistory);

    private static PilotCommandReceipt Receipt(in Entry entry) =>
        new(entry.Header.Id, entry.State, entry.CompletionTick);

    private readonly record struct TransactionState(
        ulong Tick,
        ulong HeadId,
        int PendingCount);

    /// <summary>
    /// CompletionTick stays 0 while the entry is Pending or Executing and holds the finishing tick
    /// otherwise.
    /// </summary>
    private struct Entry
    {
        public PilotCommandHeader Header;
        public int Length;
        public CommandState State;
        public ulong CompletionTick;
    }
}
