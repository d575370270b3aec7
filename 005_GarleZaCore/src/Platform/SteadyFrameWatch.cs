namespace GarleZa.Core.Platform;

/// <summary>
/// Decides when a benchmark is steady enough to end: <b>both</b> 10 seconds and 120 frames elapsed.
/// The conjunction is the point — a slow GPU reaches the frame count only after far more than ten
/// seconds, and a fast one reaches the time only after far more than a hundred and twenty frames.
/// </summary>
public sealed class SteadyFrameWatch
{
    public const double SteadySeconds = 10.0;
    public const int SteadyFrames = 120;

    // A delta this long is suspension or a debugger pause, not slow rendering, so the clock restarts
    // rather than letting one stall complete the run.
    public const double StallSeconds = 3.0;

    private double _seconds;
    private int _frames;

    /// <summary>Begins a fresh observation. Call at the top of the run.</summary>
    public void Arm()
    {
        Armed = true;
        _seconds = 0;
        _frames = 0;
    }

    /// <summary>True on the call that completes the observation.</summary>
    public bool Tick(double delta)
    {
        if (!Armed)
            return false;

        // The stalled frame is not counted and the watch stays armed. A delta of exactly 3 s still
        // counts.
        if (delta > StallSeconds)
        {
            _seconds = 0;
            _frames = 0;
            return false;
        }

        _seconds += delta;
        _frames++;

        // Both limits must hold. At 60 frames per second the frame count is met after 2 s, so the
        // run ends on the 600th frame, at 10 s.
        if (_seconds < SteadySeconds || _frames < SteadyFrames)
            return false;

        // Later ticks return false, so true comes only once per Arm.
        Armed = false;
        return true;
    }

    /// <summary>
    /// A run ended for a reason of its own — the window closed, the device was lost — and the partial
    /// measurement is still worth recording. Reports whether one was in progress; a watch with no
    /// counted frames has nothing to publish.
    /// </summary>
    public bool EndOnPurpose()
    {
        if (!Armed || _frames == 0)
            return false;
        Armed = false;
        return true;
    }

    /// <summary>
    /// Starts armed, so a new watch counts frames even if Arm is never called.
    /// </summary>
    public bool Armed { get; private set; } = true;
}
