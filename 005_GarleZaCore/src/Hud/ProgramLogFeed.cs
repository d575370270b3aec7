namespace GarleZa.Core.Hud;

using System.Collections.Generic;

using GarleZa.Core.Scripting;

/// <summary>
/// Mirrors a runner's log, or its trace, as display lines. It rebuilds only when the key recorded
/// in Sync changes, so an unchanged feed costs a comparison per call.
/// </summary>
public sealed class ProgramLogFeed
{
    public static string OmittedText(long omitted) =>
        Loc.F("{0} older trace lines omitted.", omitted);

    public static readonly string EmptyLogText = Loc.Mark("Nothing fired yet.");
    public static readonly string EmptyTraceText =
        Loc.Mark("Nothing traced yet. Turn on a Verbose condition to record this section.");

    private enum Source : byte { None, Program, Legacy }

    private readonly List<ProgramLogLine> _lines = new();
    private readonly List<FlightProgramRunner.LogEntry> _programScratch = new();
    private readonly List<FlightProgramRunner.TraceEntry> _traceScratch = new();
    private readonly List<ProgramRunner.LogEntry> _legacyScratch = new();

    private bool _built;
    private Source _source;
    private int _version;
    private double _start;
    private long _omitted;
    private string _vesselId;

    /// <summary>What <see cref="_lines"/> holds, so <see cref="EmptyText"/> picks the right phrase.
    /// Set by <see cref="Sync"/> only when it rebuilds, because <see cref="Trace"/> can change between
    /// two rebuilds and the empty text must describe what is actually on screen.</summary>
    private bool _builtTrace;

    public bool Trace { get; set; }

    /// <summary>Trace requires a Program section: the fallback script has no verbose conditions.</summary>
    public bool CanTrace => _source == Source.Program;

    /// <summary>The mode the current lines were actually built in — so the screen, not the caller,
    /// decides whether to draw the trace-only omission notice.</summary>
    public bool ShowsTrace => _builtTrace;

    public int Count => _lines.Count;
    public ProgramLogLine this[int index] => _lines[index];

    /// <summary>Incremented whenever <see cref="Sync"/> rebuilds. A virtual list compares this against
    /// its own recorded revision to know its cached wrapped rows are stale.</summary>
    public long Revision { get; private set; }

    public string EmptyText => Loc.T(_builtTrace ? EmptyTraceText : EmptyLogText);

    /// <summary>Mirrors the feed for <paramref name="runner"/>; true when it rebuilt because something
    /// changed — a new runner, a different vessel, a log or trace version bump, or a fresh mission start.</summary>
    public bool Sync(IFlightAutomation runner, string vesselId)
    {
        var source = runner switch
        {
            FlightProgramRunner => Source.Program,
            ProgramRunner => Source.Legacy,
            _ => Source.None,
        };
        // The fallback runner has no trace, so asking it for a trace silently yields its plain
        // log. CanTrace lets the screen hide the toggle in that case.
        bool trace = Trace && source == Source.Program;

        (int version, double start, long omitted) = runner switch
        {
            FlightProgramRunner p => (trace ? p.TraceVersion : p.LogVersion, p.MissionStartSimTime,
                trace ? p.TraceOmitted : 0L),
            ProgramRunner l => (l.LogVersion, l.MissionStartSimTime, 0L),
            _ => (0, double.NaN, 0L),
        };

        // start.Equals is used instead of == because NaN == NaN is false. With no runner, start is
        // NaN, and == would force a rebuild on every call.
        if (_built && source == _source && version == _version && start.Equals(_start) &&
            omitted == _omitted && trace == _builtTrace && vesselId == _vesselId)
        {
            return false;
        }

        _built = true;
        _source = source;
        _version = version;
        _start = start;
        _omitted = omitted;
        _builtTrace = trace;
        _vesselId = vesselId;
        Rebuild(runner, trace, omitted);
        // Bumped only after the lines are complete, so a list that sees the new revision never
        // reads a half-built feed.
        Revision++;
        return true;
    }

    private void Rebuild(IFlightAutomation runner, bool trace, long omitted)
    {
        // A runner of neither kind leaves the list empty, and the screen then shows EmptyText.
        _lines.Clear();

        switch (runner)
        {
            case FlightProgramRunner program:
                if (trace)
                {
                    // These are recorded verbatim - independent of the display language, like the
                    // main log - so translating the screen never rewrites the history.
                    program.CopyTrace(_traceScratch);
                    if (omitted > 0)
                    {
                        // The omission notice goes first, with a NaN time, so it sits above the
                        // oldest kept trace line.
                        _lines.Add(new ProgramLogLine(double.NaN, OmittedText(omitted), ProgramColor.Grey));
                    }

                    for (int i = 0; i < _traceScratch.Count; i++)
                    {
                        var entry = _traceScratch[i];
                        _lines.Add(new ProgramLogLine(
                            SecondsSinceStart(entry.SimTime, program.MissionStartSimTime),
                            WithCount(entry.Text, entry.Count), ProgramColor.Default));
                    }

                    // Only _lines keeps the result. The scratch lists are emptied and reused by
                    // the next rebuild.
                    _traceScratch.Clear();
                }
                else
                {
                    // Copied, not aliased: the runner's buffer is still being written to while the
                    // log is on screen.
                    program.CopyLog(_programScratch);
                    for (int i = 0; i < _programScratch.Count; i++)
                    {
                        var entry = _programScratch[i];
                        _lines.Add(new ProgramLogLine(
                            SecondsSinceStart(entry.SimTime, program.MissionStartSimTime),
                            WithCount(entry.Text, entry.Count), entry.Color));
                    }

                    _programScratch.Clear();
                }

                break;

            case ProgramRunner legacy:
                legacy.CopyLog(_legacyScratch);
                for (int i = 0; i < _legacyScratch.Count; i++)
                {
                    var entry = _legacyScratch[i];
                    _lines.Add(new ProgramLogLine(
                        SecondsSinceStart(entry.SimTime, legacy.MissionStartSimTime),
                        entry.Text, ProgramColor.Default));
                }

                _legacyScratch.Clear();
                break;
        }
    }

    /// <summary>Seconds since the mission started; zero when no mission has started or the time lies
    /// before the start.</summary>
    public static double SecondsSinceStart(double simTime, double missionStart)
    {
        double s = simTime - missionStart;
        // This also catches a NaN start: NaN minus anything is not finite. For example, start 100
        // and sim time 90 give 0, not -10.
        return double.IsFinite(s) && s > 0 ? s : 0;
    }

    /// <summary>"×N" marks a throttled line that fired N times since it was last shown. One and zero
    /// both read as a plain line.</summary>
    public static string WithCount(string text, int count) => count > 1 ? $"{text}  ×{count}" : text;
}
