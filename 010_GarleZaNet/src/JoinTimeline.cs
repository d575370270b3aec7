using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace GarleZa.Net;

/// <summary>How joining a journey went: the stages it passed through, how long it spent in each, and how long the game
/// went without drawing a frame while it did. On a phone a frame that stops for more than a moment reads to its owner as
/// a freeze. Every failure carries this, so a problem is reported with what it actually was rather than with "I tried to
/// join and nothing happened".</summary>
internal sealed class JoinTimeline
{
    /// <summary>
    /// Clip stops at this many characters and turns control characters into spaces, so a failure
    /// text cannot stretch a report or break it across lines.
    /// </summary>
    private const int MaximumFailureCharacters = 160;
    /// <summary>More than this between two frames is a freeze. Below it is an ordinary slow frame and does not count.</summary>
    private const double StallSeconds = 1.0;

    internal enum Stage { Welcome, Mods, Building, Checkpoint, Installing, Joined }
    /// <summary>
    /// Indexed by (int)Stage, so this list must keep the enum's order and length. _stageSeconds is
    /// sized from it, so adding a stage means adding it to both.
    /// </summary>
    private static readonly string[] StageNames = ["welcome", "mods", "building", "checkpoint", "installing", "joined"];
    private readonly double _startedAt;
    private readonly double[] _stageSeconds = new double[StageNames.Length];
    private Stage _stage;
    private double _stageStartedAt;
    /// <summary>
    /// The stage at the previous frame. Pumped charges each gap to it rather than to the stage the
    /// join has just moved into.
    /// </summary>
    private Stage _pumpStage;

    /// <summary>
    /// The stage clock and the total clock start together. The first stage is Welcome, the enum's
    /// default value.
    /// </summary>
    internal JoinTimeline(double now) => _startedAt = _stageStartedAt = now;
    internal Stage Current => _stage;
    /// <summary>
    /// A clock reading earlier than the stage start yields zero, never a negative span.
    /// </summary>
    internal double SecondsInStage(double now) => Math.Max(0, now - _stageStartedAt);
    /// <summary>The longest span between two frames, and the stage the join was in when it began. Zero until a frame
    /// gap has been reported.</summary>
    internal double LongestGapSeconds { get; private set; }
    internal Stage LongestGapStage { get; private set; }
    /// <summary>Spans over <see cref="StallSeconds"/>, not merely the longest one: a player who sees the screen stop
    /// twice reports something different from one who saw it stop once.</summary>
    internal int Stalls { get; private set; }
    /// <summary>How long the world took to build, in milliseconds, or NaN when it is not known.</summary>
    internal double BuildMilliseconds { get; set; } = double.NaN;
    /// <summary>How long the received checkpoint took to install, and how much of that was spent on the main thread.
    /// Without these the wait for the checkpoint and the wait while it is installed are the same phase on the clock.</summary>
    internal double InstallMilliseconds { get; set; } = double.NaN;
    internal double InstallMainMilliseconds { get; set; } = double.NaN;
    internal int CheckpointBytes { get; set; }

    /// <summary>Which step of the join was being performed when a failure cut it short, recorded as the step begins.</summary>
    internal string? Step { get; set; }

    /// <summary>Moves the clock to another stage, adding the time spent in the current one.</summary>
    internal void Enter(Stage stage, double now)
    {
        // Entering the current stage again does nothing, so its start time is kept and its time
        // keeps accruing.
        if (stage == _stage)
            return;
        // A negative span is added as zero, so a clock that steps backwards never reduces a
        // stage's total.
        _stageSeconds[(int)_stage] += Math.Max(0, now - _stageStartedAt);
        _stage = stage;
        _stageStartedAt = now;
    }

    /// <summary>A frame was drawn after <paramref name="gapSeconds"/> without one. The gap is charged to the stage the
    /// join was in at the previous frame.</summary>
    internal void Pumped(double gapSeconds)
    {
        // NaN, infinite, zero and negative gaps are ignored. The stage is still noted below, so
        // the next gap is charged correctly.
        if (double.IsFinite(gapSeconds) && gapSeconds > 0)
        {
            // Strictly greater: a gap of exactly 1.0 s is not a stall.
            if (gapSeconds > StallSeconds)
                Stalls++;
            // Strictly greater: on a tie the earlier gap's stage is kept.
            if (gapSeconds > LongestGapSeconds)
            {
                LongestGapSeconds = gapSeconds;
                LongestGapStage = _pumpStage;
            }
        }
        // Noted after the gap is charged, so the next gap falls to the stage the join is in at
        // this frame.
        _pumpStage = _stage;
    }

    /// <summary>The timeline as a report.</summary>
    /// <param name="failure">The error that ended the join, already worded for its reader, or null when the join
    /// succeeded and only the timeline is being stored.</param>
    internal JsonObject Encode(double now, string? failure = null)
    {
        JsonObject report = new()
        {
            ["stage"] = StageNames[(int)_stage],
            ["seconds"] = Round(now - _startedAt),
            ["gapMs"] = Math.Round(LongestGapSeconds * 1000),
            ["gapStage"] = StageNames[(int)LongestGapStage],
            ["stalls"] = Stalls,
        };
        JsonObject stages = new();
        for (int i = 0; i < StageNames.Length; i++)
        {
            // The current stage's open span is added here without being stored, so encoding never
            // changes the timeline. E.g. 3 s stored plus 1.5 s still running gives 4.5.
            double seconds = _stageSeconds[i] + (i == (int)_stage ? Math.Max(0, now - _stageStartedAt) : 0);
            // Stages never entered, or left at once, are left out of the report.
            if (seconds > 0)
                stages[StageNames[i]] = Round(seconds);
        }
        report["stages"] = stages;
        if (double.IsFinite(BuildMilliseconds)) report["buildMs"] = Math.Round(BuildMilliseconds);
        if (double.IsFinite(InstallMilliseconds)) report["installMs"] = Math.Round(InstallMilliseconds);
        if (double.IsFinite(InstallMainMilliseconds)) report["installMainMs"] = Math.Round(InstallMainMilliseconds);
        // Integer division truncates: 1535 bytes gives 1, and 1 to 1023 bytes gives 0.
        if (CheckpointBytes > 0) report["checkpointKb"] = CheckpointBytes / 1024;
        if (Step is not null) report["step"] = Clip(Step);
        if (failure is not null)
        {
            report["failure"] = Clip(failure);
            // The device class is written only with a failure. A stored success timeline carries
            // none.
            report["device"] = DeviceClass();
        }
        return report;
    }

    /// <summary>The little that separates reports: the platform, the process architecture and the processor count.</summary>
    internal static string DeviceClass()
    {
        string platform = OperatingSystem.IsAndroid() ? "android"
            : OperatingSystem.IsIOS() ? "ios"
            : OperatingSystem.IsWindows() ? "windows"
            : OperatingSystem.IsMacOS() ? "macos"
            : OperatingSystem.IsLinux() ? "linux"
            : "other";
        // Invariant formatting gives a fixed shape, e.g. "android-arm64/8": platform, lowercase
        // architecture, processor count.
        return FormattableString.Invariant($"{platform}-{System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()}/{Environment.ProcessorCount}");
    }

    /// <summary>A plain-language account of an encoded timeline, for the report and for the place a <see cref="JoinException"/>
    /// is shown locally. Empty readings become "no timing", never an exception: a report must not fail while describing
    /// another failure.</summary>
    internal static string Describe(JsonNode? node)
    {
        if (node is not JsonObject report)
            return "no timing";
        StringBuilder text = new();
        if (Name(report["stage"]) is { } stage)
            text.Append("stage ").Append(stage);
        if (Number(report["seconds"]) is { } total)
            Append(text, $"{total:0.0} s in all");
        if (report["stages"] is JsonObject stages)
        {
            StringBuilder breakdown = new();
            foreach (string name in StageNames)
                if (Number(stages[name]) is { } seconds)
                    breakdown.Append(breakdown.Length > 0 ? ", " : "").Append(name).Append(' ').Append(seconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).Append(" s");
            if (breakdown.Length > 0)
                text.Append(" (").Append(breakdown).Append(')');
        }
        if (Number(report["buildMs"]) is { } build)
            Append(text, $"world built in {build:0} ms");
        if (Number(report["installMs"]) is { } install)
            Append(text, $"checkpoint installed in {install:0} ms");
        if (Number(report["installMainMs"]) is { } onMain)
            Append(text, $"{onMain:0} ms of it on the main thread");
        if (Number(report["checkpointKb"]) is { } size)
            Append(text, $"checkpoint {size:0} KB");
        if (Number(report["receivedKb"]) is { } received)
            Append(text, $"{received:0} KB of the checkpoint received");
        if (Number(report["replyAgoMs"]) is { } reply)
            Append(text, $"host's last heartbeat answer {reply:0} ms before");
        if (Number(report["packetAgoMs"]) is { } packet)
            Append(text, $"last packet from the host {packet:0} ms before");
        if (Number(report["gapMs"]) is { } gap)
        {
            if (gap > 0)
                Append(text, $"longest frame gap {gap:0} ms{(Name(report["gapStage"]) is { } during ? " during " + during : "")}");
        }
        if (Number(report["stalls"]) is { } freezes)
        {
            if (freezes > 0)
                Append(text, $"{freezes:0} frame gap{(freezes == 1 ? "" : "s")} over 1 s");
        }
        // Strings are clipped again when read, because the node may have been parsed from stored
        // text rather than built by Encode.
        if (report["step"] as JsonValue is { } purging && purging.TryGetValue<string>(out var step))
            Append(text, $"at step {Clip(step)}");
        if (report["device"] as JsonValue is { } hardware && hardware.TryGetValue<string>(out var device))
            Append(text, $"device {Clip(device)}");
        if (report["failure"] as JsonValue is { } failed && failed.TryGetValue<string>(out var failure))
            Append(text, $"failed: {Clip(failure)}");
        return text.Length > 0 ? text.ToString() : "no timing";
    }

    private static void Append(StringBuilder text, FormattableString part)
    {
        if (text.Length > 0)
            text.Append(", ");
        // Invariant formatting keeps '.' as the decimal point whatever the device culture.
        text.Append(FormattableString.Invariant(part));
    }
    /// <summary>
    /// Only a known stage name is accepted. Any other string reads as no stage, never as text to
    /// show.
    /// </summary>
    private static string? Name(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) && Array.IndexOf(StageNames, text) >= 0 ? text : null;

    /// <summary>A node's number, whether it is an integer — which is what the timeline writes — or a float, or nothing
    /// at all. Anything else is ignored rather than thrown: a report is the evidence, and refusing to show what is
    /// there because one field is unexpected would discard the rest of it.</summary>
    private static double? Number(JsonNode? node)
    {
        if (node is not JsonValue value)
            return null;
        double number;
        // A value built in memory keeps its own CLR type, so an int such as the stall count may
        // not convert to double. The long and int attempts catch that case.
        if (value.TryGetValue<double>(out var floating)) number = floating;
        else if (value.TryGetValue<long>(out var integer)) number = integer;
        else if (value.TryGetValue<int>(out var small)) number = small;
        else return null;
        // Negative, non-finite and implausibly large values (1e9 or more) are dropped as
        // unreadable, not shown.
        return double.IsFinite(number) && number is >= 0 and < 1e9 ? number : null;
    }

    private static double Round(double seconds) => Math.Round(Math.Max(0, seconds), 2);
    private static string Clip(string text)
    {
        // Capacity is capped at the limit, so a very long text does not reserve a large buffer.
        StringBuilder cleaned = new(Math.Min(text.Length, MaximumFailureCharacters));
        foreach (char character in text)
        {
            if (cleaned.Length == MaximumFailureCharacters)
                break;
            cleaned.Append(char.IsControl(character) ? ' ' : character);
        }
        return cleaned.ToString();
    }

    /// <summary>The failure that ended this device's last join, held in its encoded form until there is somewhere to
    /// say it.</summary>
    private static string? _lastFailure;
    /// <summary>
    /// Held as a string, so later changes to the caller's JsonObject do not alter it. A newer
    /// failure replaces an older undelivered one.
    /// </summary>
    internal static void RememberFailure(JsonObject report)
        => Volatile.Write(ref _lastFailure, report.ToJsonString());
    /// <summary>The held failure, removed: it is delivered once, so that a later ordinary exception does not inherit
    /// it and is not reported as a second failure that never happened.</summary>
    internal static JsonNode? TakeFailure()
    {
        // The exchange makes the take atomic: with two callers at once, only one receives the
        // failure.
        string? text = Interlocked.Exchange(ref _lastFailure, null);
        return text is null ? null : JsonNode.Parse(text);
    }
}
