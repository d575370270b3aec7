/*
 * Records snapshots of memory and world counts. Offer throttles samples to one per
 * SampleIntervalSeconds of session time, while Record accepts any sample. Record updates the
 * latest sample, the peaks and the largest increase between successive samples. It also keeps a
 * timeline of at most MaxTimelinePoints, which thins itself by half and doubles its spacing
 * whenever it overflows.
 */
namespace GarleZa.Core.Sim;

public readonly struct MemorySample
{
    public double SimTime { get; init; }
    public double SessionSeconds { get; init; }
    public long ManagedBytes { get; init; }
    public long EngineStaticBytes { get; init; }
    public long TotalAllocatedBytes { get; init; }
    public int Gen0Collections { get; init; }
    public int Gen1Collections { get; init; }
    public int Gen2Collections { get; init; }
    public int VesselCount { get; init; }
    public int DebrisCount { get; init; }
    public int PartCount { get; init; }
    public int RewindShortCount { get; init; }
    public int RewindLongCount { get; init; }
    public string? PrimaryBodyId { get; init; }
    public double TimeScale { get; init; }
}

public sealed class MemoryRecorder
{
    public const int MaxTimelinePoints = 60;
    public const double SampleIntervalSeconds = 5;
    private readonly List<MemorySample> _timeline = new();
    private double _timelineSpacing = SampleIntervalSeconds;
    private double _nextSampleAt;

    public IReadOnlyList<MemorySample> Timeline => _timeline;
    public MemorySample? Latest { get; private set; }
    public MemorySample? PeakManaged { get; private set; }
    public MemorySample? PeakVessels { get; private set; }
    /// <summary>
    /// Only increases count. This starts at 0, so a run where memory only falls never sets
    /// LargestJumpAt.
    /// </summary>
    public long LargestJumpBytes { get; private set; }
    public MemorySample? LargestJumpAt { get; private set; }
    public int SampleCount { get; private set; }

    /// <summary>
    /// The first sample is always accepted.
    /// </summary>
    public bool ShouldSample(double sessionSeconds) =>
        SampleCount == 0 || sessionSeconds >= _nextSampleAt;

    public void Offer(in MemorySample sample)
    {
        if (!ShouldSample(sample.SessionSeconds)) return;
        Record(in sample);
    }

    public void Record(in MemorySample sample)
    {
        MemorySample? previous = Latest;
        SampleCount++;
        Latest = sample;
        _nextSampleAt = sample.SessionSeconds + SampleIntervalSeconds;

        if (PeakManaged is not { } peakManaged || sample.ManagedBytes > peakManaged.ManagedBytes)
            PeakManaged = sample;
        if (PeakVessels is not { } peakVessels || sample.VesselCount > peakVessels.VesselCount)
            PeakVessels = sample;
        if (previous is { } back)
        {
            long change = sample.ManagedBytes - back.ManagedBytes;
            if (change > LargestJumpBytes)
            {
                LargestJumpBytes = change;
                LargestJumpAt = sample;
            }
        }

        AppendToTimeline(in sample);
    }

    private void AppendToTimeline(in MemorySample sample)
    {
        // A sample closer than the current spacing to the last timeline point is skipped. The 1e-9
        // tolerance absorbs rounding in the session times.
        if (_timeline.Count > 0 &&
            sample.SessionSeconds - _timeline[^1].SessionSeconds < _timelineSpacing - 1e-9)
            return;

        _timeline.Add(sample);
        if (_timeline.Count <= MaxTimelinePoints) return;

        // Keeps the points at even indices. With 61 points, slots 1–30 receive points 2–60, slot
        // 31 finds source 62 out of range, and the tail is removed, leaving 31 points.
        for (int i = 1; i < _timeline.Count; i++)
        {
            int source = i * 2;
            if (source >= _timeline.Count)
            {
                _timeline.RemoveRange(i, _timeline.Count - i);
                break;
            }
            _timeline[i] = _timeline[source];
        }
        // Doubling the spacing keeps new points about as sparse as the thinned ones.
        _timelineSpacing *= 2.0;
    }

    public void Clear()
    {
        _timeline.Clear();
        _timelineSpacing = SampleIntervalSeconds;
        _nextSampleAt = 0;
        SampleCount = 0;
        Latest = null;
        PeakManaged = null;
        PeakVessels = null;
        LargestJumpBytes = 0;
        LargestJumpAt = null;
    }
}
