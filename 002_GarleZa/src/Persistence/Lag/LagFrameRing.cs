namespace GarleZa.Persistence.Lag;

/// <summary>
/// Fixed-size history of recent frames. Written by one thread only; there is no lock, so a lock in the
/// recorder cannot end up being measured instead of the game.
/// </summary>
public sealed class LagFrameRing(int capacity)
{
    /// <summary>
    /// Capacity must be positive; zero or less throws at construction.
    /// </summary>
    private readonly LagFrame[] _frames = new LagFrame[capacity > 0 ? capacity : throw new ArgumentOutOfRangeException(nameof(capacity))];
    private int _next, _count;

    public int Capacity => _frames.Length;
    public int Count => _count;

    public void Add(in LagFrame frame)
    {
        _frames[_next] = frame;
        // Once full, each new frame overwrites the oldest.
        _next = (_next + 1) % _frames.Length;
        if (_count < _frames.Length) _count++;
    }

    /// <summary>Oldest first.</summary>
    public LagFrame[] ToArray()
    {
        LagFrame[] copy = new LagFrame[_count];
        // Oldest slot: with capacity 4 after 6 adds, _next is 2 and _count 4, so first is (2 - 4 +
        // 4) % 4 = 2.
        int first = (_next - _count + _frames.Length) % _frames.Length;
        for (int i = 0; i < _count; i++) copy[i] = _frames[(first + i) % _frames.Length];
        return copy;
    }

    /// <summary>
    /// Old entries stay in the array but are never read, since ToArray only reads _count frames.
    /// </summary>
    public void Clear() => _next = _count = 0;
}

/// <summary>Numbers worth looking at rather than reading off a chart.</summary>
public sealed class LagFrameStats
{
    public int Frames { get; init; }
    public double Seconds { get; init; }
    /// <summary>Frames per second over the whole window.</summary>
    public double AverageFps { get; init; }
    /// <summary>Throughput the worst 1% of frames allow: the figure that is tied to stutter.</summary>
    public double OnePercentLowFps { get; init; }
    public double MedianMs { get; init; }
    public double P95Ms { get; init; }
    public double P99Ms { get; init; }
    public double MaxMs { get; init; }
    public double AverageTickMs { get; init; }
    public double AverageFlightMs { get; init; }
    /// <summary>Past one 30 FPS budget, so coincides with a visibly dropped frame.</summary>
    public int FramesOver33Ms { get; init; }
    /// <summary>Past 100 ms: a hitch the player clearly notices.</summary>
    public int FramesOver100Ms { get; init; }

    public int Gen0Collections { get; init; }
    public int Gen1Collections { get; init; }
    public int Gen2Collections { get; init; }
    public double GcPauseMs { get; init; }
    public double AllocatedKb { get; init; }

    /// <summary>The frames that need explaining, slowest first.</summary>
    public IReadOnlyList<LagFrame> Worst { get; init; } = Array.Empty<LagFrame>();

    public static LagFrameStats Compute(LagFrame[] frames, double windowSeconds, int worstCount)
    {
        // No frames gives all-zero statistics.
        if (frames.Length == 0) return new LagFrameStats();
        double last = frames[^1].Time;
        // The window holds frames within windowSeconds of the last: with the last at 10.0 s and a
        // 5 s window, a frame at 5.0 s is in and one at 4.9 s is out.
        int start = frames.Length - 1;
        while (start > 0 && last - frames[start - 1].Time <= windowSeconds) start--;

        int length = frames.Length - start;
        float[] ascending = new float[length];
        double realSum = 0, tickSum = 0, flightSum = 0, gc = 0, allocated = 0;
        int over33 = 0, over100 = 0;
        for (int i = 0; i < length; i++)
        {
            LagFrame frame = frames[start + i];
            ascending[i] = frame.RealMs;
            realSum += frame.RealMs;
            tickSum += frame.TickMs;
            flightSum += frame.FlightMs;
            gc += frame.GcPauseMs;
            allocated += frame.AllocatedKb;
            // Threshold just above 1000 / 30 ≈ 33.33 ms.
            if (frame.RealMs > 33.4f) over33++;
            if (frame.RealMs > 100f) over100++;
        }
        Array.Sort(ascending);

        // Drawn from the same window, slowest first, cut to worstCount.
        List<LagFrame> worst = new(length);
        for (int i = start; i < frames.Length; i++) worst.Add(frames[i]);
        worst.Sort((left, right) => right.RealMs.CompareTo(left.RealMs));
        if (worst.Count > worstCount) worst.RemoveRange(worstCount, worst.Count - worstCount);

        // At least one frame, so a short window still has a 1% low.
        int lowCount = Math.Max(1, length / 100);
        double worstSum = 0;
        // The slowest 1% are averaged: 250 frames give 2, and fewer than 200 give just the single
        // slowest.
        for (int i = length - lowCount; i < length; i++) worstSum += ascending[i];
        double worstAverageMs = worstSum / lowCount;

        // A one-frame window spans zero seconds.
        double spanSeconds = frames[^1].Time - frames[start].Time;
        return new LagFrameStats
        {
            Frames = length,
            Seconds = spanSeconds,
            // Rates are taken over the same frames the spread is, so a single over-budget frame at the
            // front of the recording cannot make "average" and "1% low" disagree about the same thing.
            AverageFps = realSum > 0 ? length * 1000.0 / realSum : 0,
            OnePercentLowFps = worstAverageMs > 0 ? 1000.0 / worstAverageMs : 0,
            MedianMs = Percentile(ascending, 0.5),
            P95Ms = Percentile(ascending, 0.95),
            P99Ms = Percentile(ascending, 0.99),
            MaxMs = ascending[^1],
            AverageTickMs = tickSum / length,
            AverageFlightMs = flightSum / length,
            FramesOver33Ms = over33,
            FramesOver100Ms = over100,
            Gen0Collections = Math.Max(0, frames[^1].Gen0 - frames[start].Gen0),
            Gen1Collections = Math.Max(0, frames[^1].Gen1 - frames[start].Gen1),
            Gen2Collections = Math.Max(0, frames[^1].Gen2 - frames[start].Gen2),
            GcPauseMs = gc,
            AllocatedKb = allocated,
            Worst = worst,
        };
    }

    /// <summary>
    /// Example: 200 frames at 0.95 gives rank 190, index 189; fraction 0 clamps to the fastest
    /// frame.
    /// </summary>
    public static double Percentile(float[] ascending, double fraction)
    {
        if (ascending.Length == 0) return 0;
        // Nearest rank: the value no fewer than `fraction` of the frames ran at or faster than.
        int rank = (int)Math.Ceiling(Math.Clamp(fraction, 0, 1) * ascending.Length);
        return ascending[Math.Clamp(rank - 1, 0, ascending.Length - 1)];
    }
}
