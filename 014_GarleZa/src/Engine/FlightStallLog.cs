using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Godot;
using GarleZa.Core.Sim;

namespace GarleZa.Engine;

/// <summary>
/// Records sustained stalls inside a flight, together with where the time went.
///
/// It is fed once per flight frame through <see cref="BeginFrame"/> … <see cref="EndFrame"/>. What it finds
/// is written with <see cref="GD.PushWarning(string)"/> and a crash record. A
/// <see cref="ScopeTimeProfiler"/> is installed only when a stall opens and stays for a few windows
/// afterwards, so the time that goes with a stall is known without paying for instrumentation once the
/// flight is running normally again.
/// </summary>
internal sealed class FlightStallLog
{
    /// <summary>
    /// Only the first three stall episodes are written and profiled. Later episodes still request
    /// an automatic lag snapshot.
    /// </summary>
    const int MaxEpisodes = 3;
    /// <summary>
    /// Only the first three distinct exception texts are written. The throw count keeps rising for
    /// every exception.
    /// </summary>
    const int MaxDistinctExceptions = 3;
    // Windows of profiling after a stall opens.
    const int ProfileWindows = 3;
    /// <summary>
    /// Number of scopes listed in the profile summary.
    /// </summary>
    const int ProfileScopes = 15;

    readonly FlightStallDetector _detector = new FlightStallDetector();
    readonly Func<string> _context;

    ScopeTimeProfiler _profiler;
    /// <summary>Simulator the profiler was handed over. Only the instance this set it on is handed back,
    /// so a simulator created after the profiler ended never inherits one that has.</summary>
    Simulator _profiledSim;
    int _profileEndWindows;
    double _profileStartReal;
    int _profileStartFrames;
    readonly HashSet<string> _exceptions = new();

    bool _reporting;
    int _episodes;
    int _exceptionCount;

    long _frameStart;
    long _tickStart;
    double _tickSeconds;
    double _realSeconds;
    double _clockAtStart;
    bool _dropped;

    public FlightStallLog(Func<string>? context)
    {
        _context = context;
    }

    public void BeginFrame(double realSeconds, WorldState? world)
    {
        _frameStart = Stopwatch.GetTimestamp();
        _realSeconds = realSeconds;
        // NaN marks a frame that began without a world, so EndFrame treats its sim progress as
        // zero.
        _clockAtStart = world == null ? double.NaN : Clock(world);
        _tickSeconds = 0;
        _dropped = false;
    }

    /// <summary>This frame was too long to run as steps and its outstanding time was dropped.</summary>
    public void MarkDropped()
    {
        _dropped = true;
    }

    public void BeginTick()
    {
        _tickStart = Stopwatch.GetTimestamp();
    }

    public void EndTick()
    {
        _tickSeconds += Stopwatch.GetElapsedTime(_tickStart).TotalSeconds;
    }

    public void RecordException(Exception error)
    {
        _exceptionCount++;
        // Checked before adding, so the set never holds more than three reports. The count above
        // still numbers every throw, including unreported ones.
        if (_exceptions.Count >= MaxDistinctExceptions)
            return;
        string report = error.ToString();
        // A report identical to one already written is skipped.
        if (!_exceptions.Add(report))
            return;
        Write("flight frame exception",
            $"Throw #{_exceptionCount} this flight. The rest of that frame was skipped; " +
            $"the next frame runs again.\n{report}\n\n{Context()}");
    }

    public void EndFrame(WorldState? world, Simulator? sim, double expectedRate, double maxStepSeconds)
    {
        // In any state, so every flight frame is noted.
        double frameSeconds = Stopwatch.GetElapsedTime(_frameStart).TotalSeconds;
        // Runs before the PerfProbe check, so frames are noted even while the probe is enabled.
        LagSnapshotRecorder.NoteFlight(frameSeconds, _tickSeconds);

        // While PerfProbe is enabled, stall detection, reporting and profiling are all skipped.
        if (PerfProbe.Enabled)
            return;

        double simElapsed = 0;
        if (world != null && !double.IsNaN(_clockAtStart))
            simElapsed = Clock(world) - _clockAtStart;
        // This catches NaN as well as a backward clock. Zeroing the rate too means such a frame
        // shows neither progress nor an expectation of it.
        if (!(simElapsed >= 0))
        {
            simElapsed = 0;
            expectedRate = 0;
        }

        FlightStallDetector.Frame frame = new FlightStallDetector.Frame(
            _realSeconds, frameSeconds, _tickSeconds, _dropped, simElapsed, expectedRate, maxStepSeconds);
        FlightStallDetector.Change change = _detector.Offer(in frame);

        // This is requested for every episode, including those beyond MaxEpisodes.
        if (change == FlightStallDetector.Change.Began)
            LagSnapshotService.RequestAuto("flight stall began");
        if (change == FlightStallDetector.Change.Began && _episodes < MaxEpisodes)
        {
            _episodes++;
            _reporting = true;
            Write("flight stall began", Describe(_detector.Episode) + "\n\n" + Context());
            StartProfile(sim);
        }

        // The profile ends with the episode or after ProfileWindows windows. For example, starting
        // at window 5 it ends at window 8.
        if (_profiler != null)
        {
            if (change == FlightStallDetector.Change.Ended || _detector.Episode.Windows >= _profileEndWindows)
                FinishProfile();
        }

        // Only episodes that were reported as begun get an end message. Any profile is written
        // before this message.
        if (change == FlightStallDetector.Change.Ended && _reporting)
        {
            _reporting = false;
            Write("flight stall ended", Describe(_detector.Episode) + "\n\n" + Context());
        }
    }

    /// <summary>Hands the profiler back. Safe to call when none is installed.</summary>
    public void StopProfile()
    {
        // Only the simulator this profiler was handed to gets it back.
        if (_profiledSim != null && ReferenceEquals(_profiledSim.Profiler, _profiler))
            _profiledSim.Profiler = null;
        // The global slot is cleared only if it still holds this profiler.
        if (ReferenceEquals(PerfProbe.StallProfiler, _profiler))
            PerfProbe.StallProfiler = null;
        _profiledSim = null;
        _profiler = null;
    }

    void StartProfile(Simulator? sim)
    {
        var profiler = new ScopeTimeProfiler();
        _profiler = profiler;
        PerfProbe.StallProfiler = profiler;
        // Only while the simulator has no profiler of its own.
        if (sim != null && sim.Profiler == null)
        {
            sim.Profiler = profiler;
            _profiledSim = sim;
        }
        // For example, a stall opening at window 5 profiles until window 8.
        _profileEndWindows = _detector.Episode.Windows + ProfileWindows;
        _profileStartReal = _detector.Episode.RealSeconds;
        _profileStartFrames = _detector.Episode.Frames;
    }

    void FinishProfile()
    {
        // Kept in a local because StopProfile clears the field.
        ScopeTimeProfiler profiler = _profiler;
        if (profiler == null)
            return;
        StopProfile();

        // These are deltas since the profile started, not episode totals.
        double realSeconds = _detector.Episode.RealSeconds - _profileStartReal;
        int frames = _detector.Episode.Frames - _profileStartFrames;
        Write("flight stall profile",
            I($"Wall time per scope over the next {realSeconds:0.0} s of stall ({frames} frames) ") +
            "(nested scopes include their children; time outside any scope is rendering, engine work " +
            "and OS waits):\n" +
            profiler.Summary(ProfileScopes) + "\n\n" + Context());
    }

    string Context()
    {
        // A throwing or null context callback must not lose the report, so it is replaced by a
        // short note.
        try
        {
            return _context() + I($"\nflight frame exceptions so far: {_exceptionCount}");
        }
        catch (Exception err)
        {
            return "(context unavailable: " + err.Message + ")";
        }
    }

    /// <summary>
    /// Writes through <see cref="GD.PushWarning(string)"/> and pairs it with a <see cref="CrashReporter"/>
    /// record.
    /// </summary>
    static void Write(string title, string body)
    {
        GD.PushWarning(title + ": " + body);
        CrashReporter.Record(title, body);
    }

    static string Describe(FlightStallDetector.Totals t)
    {
        CultureInfo culture = CultureInfo.InvariantCulture;
        // The per-frame averages divide by the frame count, floored at 1 so an empty episode gives
        // 0 rather than NaN.
        int windows = Math.Max(1, t.Frames);
        // Clamped so timing jitter never yields a negative outside-frame time.
        double outsideFrame = Math.Max(0, t.RealSeconds - t.FrameSeconds);
        StringBuilder sb = new StringBuilder()
            .Append(culture, $"Over {t.RealSeconds:0.0} s of stalled windows the world clock moved ")
            .Append(culture, $"{t.SimSeconds:0.###} s of {t.ExpectedSimSeconds:0.###} s expected ")
            .Append(culture, $"({t.Progress * 100:0}%).\n")
            .Append(culture, $"frames {t.Frames}, {t.DroppedFrames} dropped as too long, ")
            .Append(culture, $"longest gap between frames {Ms(t.LongestGapSeconds)} ms\n")
            .Append(culture, $"per frame: sim tick avg {Ms(t.TickSeconds / windows)} ms ")
            .Append(culture, $"(longest {Ms(t.LongestTickSeconds)}), whole flight frame avg ")
            .Append(culture, $"{Ms(t.FrameSeconds / windows)} ms (longest {Ms(t.LongestFrameSeconds)}), ")
            .Append(culture, $"outside flight's frame avg {Ms(outsideFrame / windows)} ms");
        return sb.ToString();
    }

    static string Ms(double seconds)
    {
        // For example, 0.01234 s gives "12.3".
        return (seconds * 1000).ToString("0.0", CultureInfo.InvariantCulture);
    }

    static string I(FormattableString s) => FormattableString.Invariant(s);

    /// <summary>
    /// This is sim time plus the accumulated shift, so a shift applied during a frame moves that
    /// frame's measured elapsed time.
    /// </summary>
    static double Clock(WorldState world) => world.SimTime + world.ClockShiftTotal;
}
