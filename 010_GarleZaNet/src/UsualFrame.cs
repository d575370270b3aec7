namespace GarleZa.Net;

/// <summary>
/// Frame time spent in whole 60 Hz frames: what a frame leaves unspent carries into the next, so 15 fps still
/// accounts for 60 frames a second. <see cref="Excess"/> is the part still due.
/// </summary>
internal sealed class UsualFrame
{
    internal const double Seconds = 1.0 / 60.0;
    private double _carry;

    /// <summary>Adds the frame's time to the carried allowance and returns what whole frames leave of it.</summary>
    internal double Excess(double wallDt)
    {
        _carry += wallDt;
        _carry -= Math.Floor(_carry / Seconds) * Seconds;
        return _carry;
    }
}
