/*
 * Buffers the input frames received from one pilot and releases them one simulation tick at a
 * time. Submit admits a frame only if it falls inside the lead and age windows and agrees with the
 * applied and buffered frames in sequence, tick and throttle order. ApplyNext consumes every
 * buffered frame due by NextTick and keeps the highest sequence as the active input. It writes
 * that input's axes, and any throttle edit not yet applied, into the ControlInput, then advances
 * NextTick. A pilot silent for longer than SilenceSeconds of network time is treated as neutral
 * and its throttle may be cut to zero; if the pilot returns within SilenceResumeSeconds, the cut
 * throttle is restored. BeginTransaction snapshots the applied state so CancelTransaction can roll
 * it back, and Submit and network-time changes are refused while a transaction is open.
 */
using GarleZa.Core.Sim;

namespace GarleZa.Net.Authority;

public sealed class PilotInputTimeline
{
    /// <summary>
    /// A frame may lead the committed tick by at most this many ticks.
    /// </summary>
    public const int MaximumLeadTicks = 12;
    /// <summary>
    /// Floor of the age window, which is the larger of this and SilenceSeconds at 60 ticks per
    /// second: 0.5 s gives ceil(30) = 30 ticks, and 2 s gives 120.
    /// </summary>
    public const int MaximumAgeTicks = 30;
    public const double MaximumSilenceSeconds = 0.5;
    public const double MaximumSilenceAllowanceSeconds = 2;
    /// <summary>
    /// After a silence cut, a pilot who resumes within this many seconds gets the cut throttle
    /// restored.
    /// </summary>
    public const double SilenceResumeSeconds = 10;
    public const int MaximumBufferedFrames = 64;

    private readonly PilotInputFrame[] _frames = new PilotInputFrame[MaximumBufferedFrames];
    /// <summary>
    /// Parallel to _frames: the NetworkTime each buffered frame was submitted at. A slot is empty
    /// when its frame's Sequence is 0.
    /// </summary>
    private readonly double[] _receivedTimes = new double[MaximumBufferedFrames];
    /// <summary>
    /// Allocated on the first transaction and reused afterwards.
    /// </summary>
    private PilotInputFrame[]? _rollbackFrames;
    private double[]? _rollbackReceivedTimes;
    private double _lastAppliedReceivedTime;
    /// <summary>
    /// Frames evicted from a full buffer up to this sequence are refused afterwards as stale.
    /// </summary>
    private ulong _retiredThroughSequence;
    /// <summary>
    /// Throttle edits up to this sequence were retired during neutral ticks and are never
    /// reapplied.
    /// </summary>
    private ulong _retiredThrottleSequence;
    /// <summary>
    /// NaN means no pending cut or no binding time yet; negative infinity means no silence hold.
    /// </summary>
    private double _silenceCutAt = double.NaN, _boundAt = double.NaN, _silenceHeldUntil = double.NegativeInfinity;
    private TransactionState? _transaction;
    private PilotInputFrame _lastApplied;
    /// <summary>
    /// Keeps the zero-throttle cut to the first silent tick instead of rewriting it every tick.
    /// </summary>
    private bool _neutralThrottleApplied;
    private double _throttleAtCut;

    /// <summary>Silence budget the authority should grant a pilot whose
    /// round trip takes <paramref name="roundTripSeconds"/>: half a second plus
    /// twice the round trip, capped at <see cref="MaximumSilenceAllowanceSeconds"/>.
    /// Without a usable measurement the default allowance applies.</summary>
    public static double SilenceAllowance(double roundTripSeconds) =>
        double.IsFinite(roundTripSeconds) && roundTripSeconds > 0
            ? Math.Min(0.5 + 2 * roundTripSeconds, MaximumSilenceAllowanceSeconds)
            : MaximumSilenceSeconds;

    /// <summary>Width of the gap that last drew a silence cut, and the
    /// allowance in force at that moment.</summary>
    public double LastSilenceGapSeconds { get; private set; }
    public double LastSilenceAllowanceSeconds { get; private set; }

    /// <summary>
    /// Raising this also deepens the age window, so frames from a longer forgiven silence are still
    /// admitted.
    /// </summary>
    public double SilenceSeconds { get; set; } = MaximumSilenceSeconds;
    public PilotInputAddress Address { get; }
    public ulong NextTick { get; private set; }
    public double NetworkTime { get; private set; }
    public bool IsNeutral { get; private set; } = true;
    public ulong LastAppliedThrottleSequence { get; private set; }
    public ulong LastAppliedSequence => _lastApplied.Sequence;
    /// <summary>
    /// The cut throttle while the resume window is open, otherwise NaN.
    /// </summary>
    internal double PendingResumeThrottle => !double.IsNaN(_silenceCutAt) &&
        NetworkTime - _silenceCutAt <= SilenceResumeSeconds
        ? _throttleAtCut
        : double.NaN;
    /// <summary>Times the authority drove a pilot's engines back to a throttle
    /// set before they fell silent. Without this the craft holds the cut it drew
    /// from the silence.</summary>
    public long SilenceResumes { get; private set; }
    /// <summary>
    /// Null until a frame has been applied, since sequence 0 marks none.
    /// </summary>
    public ulong? LastAppliedTick => _lastApplied.Sequence == 0 ? null : _lastApplied.Tick;
    /// <summary>Kept at least as deep as the silence the timeline forgives;
    /// frames older than this are discarded.</summary>
    private ulong AgeWindowTicks => (ulong)Math.Max(MaximumAgeTicks,
        Math.Ceiling(SilenceSeconds / (1.0 / 60)));
    public long TooOldFrames { get; private set; }
    /// <summary>Tick the host has committed through.</summary>
    internal ulong ScheduledTick { get; set; }

    /// <summary>
    /// firstTick is the first tick ApplyNext will consume.
    /// </summary>
    public PilotInputTimeline(PilotInputAddress address, ulong firstTick)
    {
        if (!address.IsValid)
            throw new ArgumentException("Input binding is invalid.", nameof(address));
        Address = address;
        NextTick = firstTick;
    }

    internal void ValidateNetworkTime(double networkTime)
    {
        if (_transaction is not null)
            throw new InvalidOperationException("Input transaction is active.");
        // Network time must be finite and may stay equal, but never go backwards.
        if (!double.IsFinite(networkTime) || networkTime < NetworkTime)
            throw new ArgumentOutOfRangeException(nameof(networkTime));
    }

    internal void ObserveNetworkTime(double networkTime)
    {
        ValidateNetworkTime(networkTime);
        NetworkTime = networkTime;
        // The first observed time starts the silence clock for a pilot that has not sent anything
        // yet.
        if (double.IsNaN(_boundAt))
            _boundAt = networkTime;
    }

    internal void ForgiveStall(double seconds)
    {
        // The negated comparison also ignores NaN.
        if (!(seconds > 0) || _transaction is not null)
            return;
        // Shifts every silence reference forward so a host stall does not count as pilot silence.
        // With a last frame received at 10.0 and a 1.0 s stall, at 11.4 the gap is 0.4, under the
        // 0.5 limit.
        _lastAppliedReceivedTime += seconds;
        if (!double.IsNaN(_boundAt))
            _boundAt += seconds;
        for (int i = 0; i < _frames.Length; i++)
            if (_frames[i].Sequence != 0)
                _receivedTimes[i] += seconds;
    }

    /// <summary>Silence up to <paramref name="networkTime"/> does not make the
    /// pilot neutral.</summary>
    internal void HoldSilenceUntil(double networkTime)
    {
        // A hold can only be extended, never shortened.
        if (double.IsFinite(networkTime) && networkTime > _silenceHeldUntil)
            _silenceHeldUntil = networkTime;
    }

    public bool TrySubmitPacket(ReadOnlySpan<byte> packet,
        out int acceptedFrames) =>
        TrySubmitPacket(packet, default, out acceptedFrames);

    internal bool TrySubmitPacket(ReadOnlySpan<byte> packet,
        Span<PilotInputFrame> accepted, out int acceptedFrames)
    {
        acceptedFrames = 0;
        Span<PilotInputFrame> frames = stackalloc PilotInputFrame[4];
        if (!PilotInputCodec.TryRead(packet, Address, frames, out int count))
            return false;
        for (int i = 0; i < count; i++)
        {
            var admission = Submit(frames[i]);
            // acceptedFrames counts every admitted frame, but only the first accepted.Length are
            // copied. The method returns true whenever the packet parses, even if no frame was
            // admitted.
            if (admission is InputAdmission.Accepted or InputAdmission.Replaced)
            {
                if (acceptedFrames < accepted.Length)
                    accepted[acceptedFrames] = frames[i];
                acceptedFrames++;
            }
        }
        return true;
    }

    /// <summary>Tick a submitted frame will be consumed on.</summary>
    internal ulong AppliedTick(in PilotInputFrame frame) =>
        Math.Max(frame.Tick, NextTick);

    /// <summary>Seconds the pilot led the authority by (negative when late).</summary>
    internal double ArrivalSlackSeconds(ulong tick) =>
        (tick >= NextTick ? (double)(tick - NextTick) : -(double)(NextTick - tick)) *
        (1.0 / 60);

    public InputAdmission Submit(in PilotInputFrame frame)
    {
        if (_transaction is not null || !frame.IsValid)
            return InputAdmission.Invalid;
        // Lead is measured from the later of NextTick and ScheduledTick. With NextTick 100 and
        // ScheduledTick 105, tick 117 passes and tick 118 is TooFarAhead.
        ulong committedTick = Math.Max(NextTick, ScheduledTick);
        if (frame.Tick > committedTick && frame.Tick - committedTick > MaximumLeadTicks)
            return InputAdmission.TooFarAhead;
        // Age is measured from NextTick only. Late frames within the window are admitted and are
        // applied on the next tick.
        if (frame.Tick < NextTick && NextTick - frame.Tick > AgeWindowTicks)
        {
            TooOldFrames++;
            return InputAdmission.TooOld;
        }

        // Against the applied frame: a resent copy is a Duplicate, a lower sequence is stale, and
        // tick or throttle order may not go backwards.
        if (_lastApplied.Sequence != 0)
        {
            if (frame.Sequence == _lastApplied.Sequence)
                return frame == _lastApplied
                    ? InputAdmission.Duplicate
                    : InputAdmission.ConflictingSequence;
            if (frame.Sequence < _lastApplied.Sequence)
                return InputAdmission.StaleSequence;
            if (frame.Tick < _lastApplied.Tick ||
                frame.ThrottleSequence < _lastApplied.ThrottleSequence)
                return InputAdmission.InvalidOrder;
            // One throttle sequence names exactly one throttle value.
            if (frame.ThrottleSequence == _lastApplied.ThrottleSequence &&
                frame.Throttle != _lastApplied.Throttle)
                return InputAdmission.ConflictingThrottle;
        }
        int empty = -1, sameTick = -1;
        bool replacing = false, staleTimeOrder = false, invalidOrder = false;
        for (int i = 0; i < _frames.Length; i++)
        {
            var candidate = _frames[i];
            if (candidate.Sequence == 0)
            {
                if (empty < 0) empty = i;
                continue;
            }
            if (candidate.Sequence == frame.Sequence)
                return frame == candidate
                    ? InputAdmission.Duplicate
                    : InputAdmission.ConflictingSequence;
            if (candidate.ThrottleSequence == frame.ThrottleSequence &&
                candidate.Throttle != frame.Throttle)
                return InputAdmission.ConflictingThrottle;
            // At a shared tick, a newer sequence reports Replaced; both frames stay buffered, and
            // ApplyNext keeps the higher sequence. An older sequence is stale.
            if (candidate.Tick == frame.Tick)
            {
                if (candidate.Sequence > frame.Sequence)
                    staleTimeOrder = true;
                else
                    replacing = true;
            }
            // Across the buffer, sequence order must agree with both tick order and
            // throttle-sequence order.
            if ((candidate.Sequence < frame.Sequence && candidate.Tick > frame.Tick) ||
                (candidate.Sequence > frame.Sequence && candidate.Tick < frame.Tick) ||
                (candidate.Sequence < frame.Sequence &&
                    candidate.ThrottleSequence > frame.ThrottleSequence) ||
                (candidate.Sequence > frame.Sequence &&
                    candidate.ThrottleSequence < frame.ThrottleSequence))
                invalidOrder = true;
        }
        if (staleTimeOrder)
            return InputAdmission.StaleSequence;
        if (invalidOrder)
            return InputAdmission.InvalidOrder;
        // Frames evicted earlier cannot be resubmitted.
        if (frame.Sequence <= _retiredThroughSequence)
            return InputAdmission.StaleSequence;

        // With the buffer full, the evicted frame is the lowest sequence already superseded at its
        // tick by a higher sequence, possibly the incoming frame. If no such frame exists, the
        // buffer reports Full.
        if (empty < 0)
        {
            ulong selected = ulong.MaxValue;
            for (int i = 0; i < _frames.Length; i++)
            {
                var candidate = _frames[i];
                if (candidate.Sequence >= selected)
                    continue;
                bool latest = candidate.Tick == frame.Tick &&
                    candidate.Sequence < frame.Sequence;
                for (int j = 0; !latest && j < _frames.Length; j++)
                    latest = _frames[j].Tick == candidate.Tick &&
                        _frames[j].Sequence > candidate.Sequence;
                if (latest)
                {
                    selected = candidate.Sequence;
                    empty = i;
                }
            }
            if (empty < 0)
                return InputAdmission.Full;
            _retiredThroughSequence = Math.Max(_retiredThroughSequence, selected);
        }

        _frames[empty] = frame;
        // This time drives silence detection once the frame is applied.
        _receivedTimes[empty] = NetworkTime;
        return replacing ? InputAdmission.Replaced : InputAdmission.Accepted;
    }

    internal void BeginTransaction()
    {
        if (_transaction is not null)
            throw new InvalidOperationException("Input transaction already active.");
        // Only frames and received times are copied; the remaining applied state goes into
        // TransactionState.
        _rollbackFrames ??= new PilotInputFrame[MaximumBufferedFrames];
        _frames.CopyTo(_rollbackFrames, 0);
        _rollbackReceivedTimes ??= new double[MaximumBufferedFrames];
        _receivedTimes.CopyTo(_rollbackReceivedTimes, 0);
        _transaction = new TransactionState(_lastApplied, _lastAppliedReceivedTime,
            _retiredThrottleSequence, _neutralThrottleApplied, NextTick,
            LastAppliedThrottleSequence, IsNeutral, _silenceCutAt, _throttleAtCut,
            SilenceResumes);
    }

    internal void ValidateTransactionCommit()
    {
        if (_transaction is null)
            throw new InvalidOperationException("Input transaction is missing.");
    }

    internal void CommitTransaction()
    {
        ValidateTransactionCommit();
        _transaction = null;
    }

    internal void CancelTransaction()
    {
        // Does nothing when no transaction is open.
        if (_transaction is not { } state)
            return;
        _rollbackFrames!.CopyTo(_frames, 0);
        _rollbackReceivedTimes!.CopyTo(_receivedTimes, 0);
        _lastAppliedReceivedTime = state.LastAppliedReceivedTime;
        _retiredThrottleSequence = state.RetiredThrottleSequence;
        _lastApplied = state.LastApplied;
        _neutralThrottleApplied = state.NeutralThrottleApplied;
        NextTick = state.NextTick;
        LastAppliedThrottleSequence = state.ThrottleSequence;
        IsNeutral = state.IsNeutral;
        _silenceCutAt = state.SilenceCutAt;
        _throttleAtCut = state.ThrottleAtCut;
        SilenceResumes = state.SilenceResumes;
        _transaction = null;
    }

    public void ApplyNext(ControlInput input,
        bool neutralizeThrottle = true, double craftThrottle = double.NaN)
    {
        ArgumentNullException.ThrowIfNull(input);
        // NextTick++ below would otherwise overflow.
        if (NextTick == ulong.MaxValue)
            throw new InvalidOperationException("Input timeline tick exhausted.");
        // Every due frame, late ones included, is removed from the buffer; the highest sequence
        // among them and the previous one becomes the applied frame.
        for (int i = 0; i < _frames.Length; i++)
        {
            var frame = _frames[i];
            if (frame.Sequence == 0 || frame.Tick > NextTick)
                continue;
            if (frame.Sequence > _lastApplied.Sequence)
            {
                _lastApplied = frame;
                _lastAppliedReceivedTime = _receivedTimes[i];
            }
            _frames[i] = default;
        }

        // If no network time was ever observed, the binding starts now.
        if (double.IsNaN(_boundAt))
            _boundAt = NetworkTime;
        PilotInputFrame frame1;
        // The silence before a pilot's first frame is held to the same deadline
        // as the silence after its last one, unless silence is being held.
        bool silent = NetworkTime > _silenceHeldUntil && (_lastApplied.Sequence == 0
            ? NetworkTime - _boundAt > SilenceSeconds
            : NetworkTime - _lastAppliedReceivedTime > SilenceSeconds);
        // The pilot is neutral before its first frame or while silent. With a last frame received
        // at 3.0 and SilenceSeconds 0.5, NetworkTime 3.6 is silent.
        IsNeutral = _lastApplied.Sequence == 0 || silent;
        if (!IsNeutral)
            frame1 = _lastApplied;
        else
            frame1 = default;
        // A neutral pilot gets the axes of a default frame.
        frame1.ApplyAxes(input);
        // Throttle stays unset unless a branch below commands one.
        input.ThrottleAbsolute = null;
        if (IsNeutral)
        {
            // A neutral source retires the throttle edits seen so far, so the
            // first frame after the silence does not reapply an old throttle.
            _retiredThrottleSequence =
                Math.Max(_retiredThrottleSequence, _lastApplied.ThrottleSequence);
            // Only silence cuts the throttle; a pilot that has not yet sent anything but is within
            // the deadline is neutral without a cut.
            bool cut = neutralizeThrottle && silent;
            if (cut && !_neutralThrottleApplied)
            {
                input.ThrottleAbsolute = 0;
                // Only a cut of a pilot that has sent input, and of thrust that
                // was actually burning, opens the resume window.
                if (_lastApplied.Sequence != 0 && craftThrottle > 0)
                {
                    LastSilenceGapSeconds = NetworkTime - _lastAppliedReceivedTime;
                    LastSilenceAllowanceSeconds = SilenceSeconds;
                    _silenceCutAt = NetworkTime;
                    // The float cast rounds the stored throttle to single precision.
                    _throttleAtCut = (float)craftThrottle;
                }
            }
            // Without neutralizing there is no cut to resume.
            if (!neutralizeThrottle)
                _silenceCutAt = double.NaN;
            _neutralThrottleApplied = cut;
        }
        else
        {
            _neutralThrottleApplied = false;
            // Only an edit newer than both the applied and retired sequences is written. With
            // applied 5 and retired 7, ThrottleSequence 7 is skipped and 8 is applied.
            if (_lastApplied.ThrottleSequence > Math.Max(
                    LastAppliedThrottleSequence, _retiredThrottleSequence))
            {
                input.ThrottleAbsolute = _lastApplied.Throttle;
                LastAppliedThrottleSequence = _lastApplied.ThrottleSequence;
                // A fresh pilot throttle cancels any pending resume.
                _silenceCutAt = double.NaN;
            }
            else if (!double.IsNaN(_silenceCutAt))
            {
                // With a cut at 20.0, a pilot back at 29.0 gets the throttle restored; one back at
                // 31.0 only clears the pending cut.
                if (neutralizeThrottle &&
                    NetworkTime - _silenceCutAt <= SilenceResumeSeconds)
                {
                    // No pilot throttle command is pending, so restore the
                    // throttle the silence cut.
                    input.ThrottleAbsolute = _throttleAtCut;
                    SilenceResumes++;
                }
                _silenceCutAt = double.NaN;
            }
        }
        // Advances exactly one tick per call, whether or not any frame was due.
        NextTick++;
    }

    /// <summary>
    /// Applied state restored by CancelTransaction; ThrottleSequence holds
    /// LastAppliedThrottleSequence.
    /// </summary>
    private readonly record struct TransactionState(
        PilotInputFrame LastApplied,
        double LastAppliedReceivedTime,
        ulong RetiredThrottleSequence,
        bool NeutralThrottleApplied,
        ulong NextTick,
        ulong ThrottleSequence,
        bool IsNeutral,
        double SilenceCutAt,
        double ThrottleAtCut,
        long SilenceResumes);
}
