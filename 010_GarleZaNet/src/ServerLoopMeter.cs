namespace GarleZa.Net;

/// <summary>
/// The server loop's pass rate and work time, aggregated over one interval --
/// for judging whether the server's own loop is keeping 60 a second under
/// load, and how long its passes take.
/// </summary>
/// <remarks>
/// Observer-only, by design: nothing here feeds back into the loop's own
/// pacing, so enabling it changes nothing about what it measures.
/// </remarks>
public sealed class ServerLoopMeter
{
    private double _windowStart = double.NaN;
    private int _passes;
    private double _worstMs;
    private double _totalMs;

    public void Observe(double nowSeconds, double passMs)
    {
        // NaN marks that no pass has been seen since construction.
        if (double.IsNaN(_windowStart))
        {
            // The first window opens at the first pass observed.
            _windowStart = nowSeconds;
        }

        _passes++;
        _totalMs += passMs;
        if (passMs > _worstMs)
        {
            _worstMs = passMs;
        }
    }

    public Sample Take(double nowSeconds)
    {
        // Before any pass this gives zeros. Example: 300 passes over 5.0 s is 60 a second.
        var seconds = double.IsNaN(_windowStart) ? 0.0 : nowSeconds - _windowStart;
        var sample = new Sample(
            PassesPerSecond: seconds > 0 ? _passes / seconds : 0,
            WorstMs: _worstMs,
            MeanMs: _passes > 0 ? _totalMs / _passes : 0,
            Seconds: seconds);

        _passes = 0;
        _worstMs = 0;
        _totalMs = 0;
        // The next window opens at Take, not at the next pass, so idle time before it is counted.
        _windowStart = nowSeconds;
        return sample;
    }

    public readonly record struct Sample(
        double PassesPerSecond, double WorstMs, double MeanMs, double Seconds);
}
