namespace GarleZa.Net;

/// <summary>
/// Client-side chat rate limit: at most <see cref="Burst"/> messages per
/// <see cref="WindowSeconds"/>, no two closer than <see cref="MinGapSeconds"/>.
/// </summary>
public sealed class ChatThrottle
{
    // Absorbs floating-point rounding at the boundaries.
    private const double Tolerance = 1e-6;
    public const int Burst = 5;

    public const double WindowSeconds = 10;
    public const double MinGapSeconds = 0.4;
    private readonly double[] _sent = new double[Burst];
    private int _next;
    private int _count;

    /// <summary>Records and allows the send, or refuses without recording.</summary>
    public bool Allow(double now)
    {
        if (_count > 0)
        {
            // The most recent send sits in the slot just before _next.
            double last = _sent[(_next + Burst - 1) % Burst];
            if (now - last < MinGapSeconds - Tolerance) return false;
        }
        // When all slots are used, _sent[_next] is the oldest of the last five sends. A sixth send
        // inside the window is refused.
        if (_count == Burst && now - _sent[_next] < WindowSeconds - Tolerance) return false;

        _sent[_next] = now;
        _next = (_next + 1) % Burst;
        if (_count < Burst) _count++;
        return true;
    }
}
