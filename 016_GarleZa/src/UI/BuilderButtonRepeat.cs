namespace GarleZa.UI;

/// <summary>
/// Hold-down repeat for continuous builder buttons. A press fires once; while held, after a short grace
/// delay it keeps firing faster and faster so a long hold climbs to a large change.
///
/// Timing model — the pure policy lives here, time arrives through <see cref="Tick"/> so every schedule
/// stays unit-testable without a clock:
///
/// <list type="bullet">
/// <item>The grace delay means a quick tap fires exactly once — the first repeat comes
/// <see cref="GraceSeconds"/> after the press.</item>
/// <item>During a repeat run the interval shrinks linearly from <see cref="InitialIntervalSeconds"/> to
/// <see cref="FastestIntervalSeconds"/> over <see cref="AccelerationSeconds"/>, and holds that floor.</item>
/// <item>Backlog is never replayed: each repeat fires once and schedules the next interval forward from
/// "now", so a long frame yields one repeat instead of a burst.</item>
/// </list>
///
/// The host forwards pointer down/up as <see cref="Press"/> and <see cref="Release"/>, and calls
/// <see cref="Tick"/> once per frame with the frame delta (<see cref="Tick"/> returns true each time a
/// repeat comes due).
/// </summary>
internal sealed class BuilderButtonRepeat
{
    /// <summary>
    /// With these values a steady hold repeats at 0.55 s, then at about 0.83 s. The interval
    /// reaches its 0.13 s floor once the hold passes 2.35 s.
    /// </summary>
    internal const double GraceSeconds = 0.55;
    internal const double InitialIntervalSeconds = 0.28;
    internal const double FastestIntervalSeconds = 0.13;
    internal const double AccelerationSeconds = 1.8;

    private double _heldSeconds;
    private double _secondsUntilRepeat;

    public bool IsHeld { get; private set; }

    public void Press()
    {
        IsHeld = true;
        _heldSeconds = 0;
        // Press reports nothing itself. The first true from Tick comes only after GraceSeconds of
        // deltas.
        _secondsUntilRepeat = GraceSeconds;
    }

    public void Release()
    {
        IsHeld = false;
        _heldSeconds = 0;
        _secondsUntilRepeat = 0;
    }

    /// <summary>
    /// Advance by <paramref name="delta"/> seconds; true when a repeat is due (the host fires the
    /// button's bumper). A frame that outlasts several intervals schedules the next repeat from now, so
    /// a multi-second hitch yields one repeat, not the whole backlog.
    /// </summary>
    public bool Tick(double delta)
    {
        // A zero or negative delta advances neither clock, and a released button never fires.
        if (!IsHeld || delta <= 0) return false;

        _heldSeconds += delta;
        _secondsUntilRepeat -= delta;
        if (_secondsUntilRepeat > 0) return false;

        // Max pins the first repeat's acceleration at zero. Min holds it at one once
        // AccelerationSeconds have passed.
        double repeating = Math.Max(0, _heldSeconds - GraceSeconds);
        double acceleration = Math.Min(1, repeating / AccelerationSeconds);
        // Assigning rather than adding drops any overshoot, which keeps a long frame to one
        // repeat.
        _secondsUntilRepeat = InitialIntervalSeconds
            + (FastestIntervalSeconds - InitialIntervalSeconds) * acceleration;
        return true;
    }
}
