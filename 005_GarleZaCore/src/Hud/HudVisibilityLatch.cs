namespace GarleZa.Core.Hud;

/// <summary>
/// Small real-time presence hysteresis for HUD presentation. Availability
/// changes become visible only after one steady interval, so condition-gated
/// content does not flicker for a single frame or scaled batch.
/// </summary>
public struct HudVisibilityLatch
{
    public const double HoldSeconds = 0.8;

    private bool _started;
    private bool _visible;
    private double _pendingSeconds;

    /// <summary>
    /// The first call shows the state at once; later changes must persist HoldSeconds, and any
    /// frame back at the shown state restarts the wait. Non-finite or negative steps add nothing.
    /// </summary>
    public bool Update(bool available, double realSeconds)
    {
        if (!_started)
        {
            _started = true;
            _visible = available;
        }
        if (available == _visible)
            _pendingSeconds = 0;
        else
        {
            if (double.IsFinite(realSeconds))
                _pendingSeconds += Math.Max(0, realSeconds);
            if (_pendingSeconds >= HoldSeconds)
            {
                _visible = available;
                _pendingSeconds = 0;
            }
        }
        return _visible;
    }
}
