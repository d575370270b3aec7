/*
 * Holds one pilot's authority lease: an input timeline and a command executor built for the same
 * address, with progress, a neutralization flag and an executed-tick snapshot kept alongside them.
 * A frame step wraps its work in BeginTransaction and then CommitTransaction or CancelTransaction.
 * These pass each call on to both children, and a cancel restores the Neutralized flag and
 * Progress saved at begin. CaptureComposed records the pilot's composed controls so
 * PublishExecuted can report them with the applied command. Retire, or a failed RefreshBinding,
 * marks Progress as revoked and neutral.
 */
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

/// <summary>Per-pilot lease state owned by the authoritative universe.</summary>
public sealed class PilotAuthorityBinding
{
    internal readonly PilotInputTimeline Inputs;
    internal readonly PilotCommandExecutor Commands;
    internal EncounterPilot Pilot => Commands.LeasePilot;
    internal readonly ControlInput DiscardedInput = new();
    internal bool Neutralized;

    public string PilotId => Pilot.Id;
    public PilotInputAddress Address => Commands.Address;
    public bool Revoked => Commands.Revoked;
    internal ulong CompletedCommand => Commands.CompletedThrough;
    public PilotAuthorityProgress Progress { get; internal set; }
    internal ExecutedPilotTick Executed { get; private set; }
    private TransactionState? _transaction;
    private PilotControlAxes _composedAxes;
    private double? _composedThrottle;

    internal PilotAuthorityBinding(
        EncounterSimulator encounter,
        EncounterPilot pilot,
        PilotInputAddress address)
    {
        Inputs = new(address, encounter.Tick);
        Commands = new(encounter, pilot.Id, address);
        // A new lease starts at the encounter's current tick with zero input and throttle
        // sequences, marked neutral and not revoked.
        Progress = new(encounter.Tick, 0, 0, true, Commands.TopologyRevision, false);
    }

    public PilotCommandAck Acknowledge(ulong commandId) => Commands.Acknowledge(commandId);

    /// <summary>Journals pilot-binding side effects with the surrounding frame step.</summary>
    internal void BeginTransaction()
    {
        if (_transaction is not null)
            throw new InvalidOperationException("Pilot delivery transaction already active.");
        // Only Neutralized and Progress are saved here; the command executor and input timeline
        // keep their own journals.
        _transaction = new(Neutralized, Progress);
        Commands.BeginTransaction();
        Inputs.BeginTransaction();
    }

    internal void ValidateTransactionCommit()
    {
        if (_transaction is null)
            throw new InvalidOperationException("Pilot delivery transaction is missing.");
        Commands.ValidateTransactionCommit();
        Inputs.ValidateTransactionCommit();
    }

    internal void CommitTransaction()
    {
        // Both children are checked before either commits, so a failed check throws while the
        // transaction is still open and CancelTransaction can still roll it back.
        ValidateTransactionCommit();
        Commands.CommitTransaction();
        Inputs.CommitTransaction();
        _transaction = null;
    }

    internal void CancelTransaction()
    {
        // With no active transaction this returns at once, so failure paths may call it without
        // checking first.
        if (_transaction is not {} state) return;
        Commands.CancelTransaction();
        Inputs.CancelTransaction();
        Neutralized = state.Neutralized;
        Progress = state.Progress;
        _transaction = null;
    }

    internal bool RefreshBinding()
    {
        if (Commands.RefreshBinding()) return true;
        // When the command binding can no longer be refreshed, the lease is reported as revoked
        // and neutral.
        Progress = Progress with { Revoked = true, Neutral = true };
        return false;
    }

    internal void Retire()
    {
        Commands.Revoke();
        Neutralize();
        Progress = Progress with { Revoked = true, Neutral = true };
    }

    internal void CaptureComposed()
    {
        _composedAxes = PilotControlAxes.Of(Pilot.Input);
        _composedThrottle = Pilot.Input.ThrottleAbsolute;
    }

    /// <summary>
    /// Reports the values from the most recent CaptureComposed. If none has been captured, default
    /// axes are used and the throttle flag is false with a value of 0.0.
    /// </summary>
    internal void PublishExecuted(ulong tick)
    {
        // Throttle is either an absolute command or an explicit neutral no-op.
        Executed = new(true, tick, Commands.LeaseVesselId,
            _composedAxes,
            _composedThrottle.HasValue, _composedThrottle ?? 0.0,
            Commands.AppliedCommandId, Commands.AppliedAction);
    }

    internal void Neutralize()
    {
        Pilot.Input.ClearEdges();
        var neutral = new PilotInputFrame();
        neutral.ApplyAxes(Pilot.Input);
        // Throttle is zeroed only on the first neutralization, and only when there is no
        // automation or it has completed. A running automation keeps its throttle.
        if (!Neutralized &&
            Pilot.Automation is not { Completed: false })
            Pilot.Input.ThrottleAbsolute = 0.0;
        Neutralized = true;
    }

    private readonly record struct TransactionState(bool Neutralized, PilotAuthorityProgress Progress);
}

/// <summary>Lease progress; used for compact no-change responses.</summary>
public readonly record struct PilotAuthorityProgress(
    ulong Tick,
    ulong InputSequence,
    ulong ThrottleSequence,
    bool Neutral,
    ulong TopologyRevision,
    bool Revoked)
{
    /// <summary>
    /// These init properties let RefreshBinding and Retire change single fields through with
    /// expressions.
    /// </summary>
    public ulong Tick { get; init; } = Tick;
    public ulong InputSequence { get; init; } = InputSequence;
    public ulong ThrottleSequence { get; init; } = ThrottleSequence;
    public bool Neutral { get; init; } = Neutral;
    public ulong TopologyRevision { get; init; } = TopologyRevision;
    public bool Revoked { get; init; } = Revoked;
}
