using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GarleZa.Net.Diagnostics;

/// The values given to <see cref="BugReportDocument.Build"/> when a bug report is made: everything this
/// device and the server knew at that moment, gathered without any knowledge of the game.
public sealed record BugReportInput
{
    /// When the report was made.
    public required DateTime CreatedUtc { get; init; }

    /// The game version and build as sent to the server.
    public required string AppVersion { get; init; }
    public required string Build { get; init; }

    /// What the player wrote. May be empty.
    public string Description { get; init; } = "";

    /// Who the player is in the session: "player", "new player" or "observer".
    public required string Role { get; init; }

    /// What this device says about itself.
    public string Device { get; init; } = "";

    /// What was flying and where the camera was, at the focus moment.
    public string Scene { get; init; } = "";

    /// This device's view of the connection.
    public string ClientNetwork { get; init; } = "";

    /// The server's answer, or null when it could not be reached at all.
    public string? ServerText { get; init; }

    /// Why the server could not be asked, when it does not answer.
    public string? ServerError { get; init; }

    /// The on-screen network log of this device, newest last.
    public IReadOnlyList<string> ClientEvents { get; init; } = [];

    /// The once-a-second beacon samples of this device, newest last.
    public IReadOnlyList<string> ClientSamples { get; init; } = [];

    /// The tail of the engine's own log, newest last. Each line already begins with
    /// its game-clock stamp, so a crash or error message lines up with what the frame
    /// numbers show.
    public IReadOnlyList<string> EngineLog { get; init; } = [];

    /// How many engine errors and warnings were recorded, the trimmed ones included.
    public int EngineProblems { get; init; }

    /// Whatever the game last wrote under <c>Logs/crashes</c> on this device, or null
    /// when there is none. An unhandled crash is the single most telling thing a bug
    /// report can carry, so the report includes it whatever else happened.
    public string? LastCrash { get; init; }

    /// The frame recordings of this device, oldest first. Each recording keeps its own game clock, so
    /// frames with the same <see cref="TraceFrame.Wall"/> may come from different recordings.
    public TraceFrame[] Frames { get; init; } = [];

    /// The once-a-second statistics of this device, oldest first, in the game clock of each.
    public TraceSecond[] Seconds { get; init; } = [];

    /// The moment the report is about, in the game clock of <see cref="Frames"/>,
    /// or <see cref="double.NaN"/> when there are no frames to speak of.
    public double FocusWall { get; init; } = double.NaN;

    /// Whose clock the frame times of that moment count in. Null when the report is about the
    /// moment it was made.
    public string? FocusLabel { get; init; }

    /// What the game clock reads at <see cref="TraceFrame.Wall"/> zero, in UTC, so each frame
    /// can be logged with a time of day as well as a count of seconds. Default when unknown.
    public DateTime ClockZeroUtc { get; init; }
}

/// Turns what was collected during a session into the text of a bug report. Pure: no files, no clocks, no
/// game types, so the whole document is decided here and tested as a string.
///
/// The shape of the document follows three rules: the analysis comes first because that is what gets
/// read; the frame table holds only what is worth its space, covers the <see cref="FramesBeforeSeconds"/>
/// before the moment of interest and <see cref="FramesAfterSeconds"/> after, quiet frames being thinned
/// out; and every address is hidden before it can leave the device.
public static class BugReportDocument
{
    /// The layout of the whole document; bumps when anything is added or moves.
    public const int FormatVersion = 1;

    /// How far back of the moment of interest the frame table reaches.
    public const double FramesBeforeSeconds = 12;

    /// How far forward of it.
    public const double FramesAfterSeconds = 3;

    // The rate quiet frames are thinned to in the frame table.
    private const double FrameTableRate = 60;

    // A frame that moves the view further than this, or puts it further than this astray, is worth a
    // line of its own rather than being thinned away.
    private const double AnomalyPixels = 2;

    // How much of the per-second history goes into the report: the last two minutes.
    private const double SampleSeconds = 120;

    /// The whole report for one session.
    public static string Build(BugReportInput input)
    {
        // 256 KiB is a starting capacity, not a limit, and the builder grows past it.
        var text = new StringBuilder(256 * 1024);
        // Findings still get the raw FocusWall, which may be NaN. The tables fall back to the
        // newest frame, or to 0 when there are no frames.
        var focus = double.IsFinite(input.FocusWall)
            ? input.FocusWall
            : input.Frames.Length == 0 ? 0 : input.Frames[^1].Wall;

        // --- Header ------------------------------------------------------------------
        text.AppendLine(Invariant($"GARLEZA MULTIPLAYER BUG REPORT (format {FormatVersion})"));
        // The creation time is printed in UTC without conversion, so CreatedUtc must already be
        // UTC.
        text.AppendLine(Invariant($"Created {input.CreatedUtc:yyyy-MM-dd HH:mm:ss} UTC, game {input.AppVersion} ({input.Build}), playing as {input.Role}"));
        // A null FocusLabel means the focus is the moment the report was made.
        text.AppendLine(Invariant($"Report is about {Utc(input, focus)} UTC ({input.FocusLabel ?? "when the report was made"}); frame times below are seconds from that moment."));
        text.AppendLine();

        // --- What the player said ----------------------------------------------------
        text.AppendLine("WHAT THE PLAYER SAID");
        // Continuation lines of a multi-line description are indented to match the first.
        text.AppendLine(string.IsNullOrWhiteSpace(input.Description) ? "  (nothing written)" : "  " + input.Description.Trim().Replace("\n", "\n  "));
        text.AppendLine();

        // --- Analysis ----------------------------------------------------------------
        var findings = BugReportAnalysis.Analyze(input.Frames, input.FocusWall, input.ClientEvents, input.ServerText, input.EngineProblems);
        text.AppendLine("FINDINGS (worked out from the recordings, most telling first)");
        foreach (var finding in findings)
            text.Append(finding.Severity switch { 2 => "  !! ", 1 => "  !  ", _ => "  -  " }).AppendLine(finding.Text);
        text.AppendLine();

        // --- What each side said -----------------------------------------------------
        Section(text, "THIS DEVICE", input.Device);
        Section(text, "FLIGHT AND CAMERA", input.Scene);
        Section(text, "CONNECTION (this device's view)", input.ClientNetwork);
        // Without an answer, the error is shown instead, with "unknown reason" when none was
        // given.
        if (input.ServerText is not null)
            Section(text, "SERVER (its own view of you and itself)", input.ServerText);
        else
            Section(text, "SERVER", $"No answer from the server: {input.ServerError ?? "unknown reason"}");

        // --- The timeline ------------------------------------------------------------
        text.AppendLine("TIMELINE: EVENTS ON THIS DEVICE (oldest first)");
        foreach (var line in input.ClientEvents) text.Append("  ").AppendLine(line);
        text.AppendLine();

        text.AppendLine(Invariant($"TIMELINE: ONCE-A-SECOND SAMPLES ON THIS DEVICE (last {SampleSeconds:0} s)"));
        var sampleCutoff = focus - SampleSeconds;
        foreach (var line in input.ClientSamples)
        {
            // A sample line whose elapsed time can't be read is kept, not dropped. With focus at
            // 300 s, timed samples from 180 s onward are printed.
            if (!SessionHost.TryElapsed(line, out var seconds) || seconds >= sampleCutoff)
                text.Append("  ").AppendLine(line);
        }
        text.AppendLine();

        // --- The engine's own log, so a crash or a warning it wrote lines up with the frames ---
        text.AppendLine("ENGINE LOG (errors, warnings and prints, oldest first)");
        // The marker makes an empty log distinguishable from a missing section.
        if (input.EngineLog.Count == 0) text.AppendLine("  (empty)");
        foreach (var line in input.EngineLog) text.Append("  ").AppendLine(line);
        text.AppendLine();

        // --- The last thing the game itself wrote about dying, when there was one ----
        if (!string.IsNullOrWhiteSpace(input.LastCrash))
            Section(text, "LAST CRASH ON THIS DEVICE", input.LastCrash);

        AppendFrames(text, input.Frames, focus);
        AppendSeconds(text, input.Seconds, focus);

        text.AppendLine("END OF REPORT");
        // Masking runs on the finished text, after the crash, server and engine sections, so no
        // section can carry an address past it.
        return ConnectionTestReport.MaskAddresses(text.ToString());
    }

    private static void Section(StringBuilder text, string title, string body)
    {
        text.AppendLine(title);
        // Trailing blank lines are cut first, and a '\r' left by CRLF text is stripped from each
        // line. An empty body still yields one indented empty line.
        foreach (var line in body.TrimEnd().Split('\n', StringSplitOptions.None))
            text.Append("  ").AppendLine(line.TrimEnd('\r'));
        text.AppendLine();
    }

    // The time of day a game-clock reading points at, when the clock's zero is known; otherwise the
    // reading itself as a count of seconds.
    private static string Utc(BugReportInput input, double wall) => input.ClockZeroUtc != default
        ? input.ClockZeroUtc.AddSeconds(wall).ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)
        : Invariant($"+{wall:0.000} s");

    // One line a frame, and only the ones that say something: a frame that moves the view far, one that
    // puts it far astray on screen, the first frame of every vessel, and otherwise a frame at about the
    // table rate.
    private static void AppendFrames(StringBuilder text, TraceFrame[] frames, double focus)
    {
        text.AppendLine(Invariant($"FRAMES ({FramesBeforeSeconds:0} s before to {FramesAfterSeconds:0} s after the moment, CSV)"));
        text.AppendLine("t,dt_ms,sim,server_sim,warp,vessel,body,pos_x,pos_y,vel_x,vel_y,angle,angvel,scr_x,scr_y,scr_step,cam_rot,zoom_px_m,free_x,free_y,focus_x,focus_y,shake_x,shake_y,corr_x,corr_y,corr_a,residual_m,rtt_ms,link_q,flags");

        // The first frame of each vessel is kept even when it falls inside the thinning interval.
        var lastKept = double.NegativeInfinity;
        string? lastVessel = null;
        foreach (var frame in frames)
        {
            var t = frame.Wall - focus;

            // The window is relative to focus: frames from 12 s before to 3 s after, inclusive at
            // both ends.
            if (t < -FramesBeforeSeconds || t > FramesAfterSeconds) continue;

            // Kept when the view moved far, when it sits far astray, whenever the vessel changes, and
            // otherwise once enough time has passed since the last kept frame.
            var keep = frame.ScreenStep > AnomalyPixels
                       || float.IsFinite(frame.Residual) && frame.Residual * frame.Zoom > AnomalyPixels
                       || frame.VesselId != lastVessel
                       || frame.Wall - lastKept >= 0.9 / FrameTableRate;
            if (!keep) continue;

            lastKept = frame.Wall;
            lastVessel = frame.VesselId;
            // A NaN server sim or a non-finite residual is written as an empty field, so every row
            // keeps the same column count as the header.
            text.AppendLine(string.Create(CultureInfo.InvariantCulture, $"{t:0.000},{frame.Dt * 1000:0.0},{frame.Sim:0.000},{(double.IsNaN(frame.ServerSim) ? "" : frame.ServerSim.ToString("0.000", CultureInfo.InvariantCulture))},{frame.Warp:0.##},{frame.VesselId},{frame.BodyId},{frame.PosX:0.000},{frame.PosY:0.000},{frame.VelX:0.0000},{frame.VelY:0.0000},{frame.Angle:0.00000},{frame.AngularVelocity:0.00000},{frame.ScreenX:0.0},{frame.ScreenY:0.0},{frame.ScreenStep:0.00},{frame.CameraRotation:0.000000},{frame.Zoom:0.###},{frame.FreeLookX:0.00},{frame.FreeLookY:0.00},{frame.FocusX:0.000},{frame.FocusY:0.000},{frame.ShakeX:0.000},{frame.ShakeY:0.000},{frame.CorrectionX:0.0000},{frame.CorrectionY:0.0000},{frame.CorrectionAngle:0.00000},{(float.IsFinite(frame.Residual) ? frame.Residual.ToString("0.0000", CultureInfo.InvariantCulture) : "")},{frame.RttMs:0},{frame.LinkQueue},{Flags(frame.Flags)}"));
        }
        text.AppendLine();
    }

    // The whole recording in one row a second, so how busy a stretch was is readable without a line
    // for every frame: frame counts, what each second shook, and what the link was doing.
    private static void AppendSeconds(StringBuilder text, TraceSecond[] seconds, double focus)
    {
        text.AppendLine("SECONDS (whole recording, one row a second, CSV)");
        text.AppendLine("t,frames,dt_avg_ms,dt_max_ms,scr_path_px,scr_step_max_px,residual_max_m,corr_max_m,rtt_ms,link_q_max,sim_per_s,warp,flags");
        foreach (var ts in seconds)
            text.AppendLine(string.Create(CultureInfo.InvariantCulture, $"{ts.Wall - focus:0},{ts.Frames},{(ts.Frames > 0 ? ts.DtSum / ts.Frames * 1000 : 0):0.0},{ts.DtMax * 1000:0.0},{ts.ScreenPath:0.0},{ts.ScreenStepMax:0.0},{ts.ResidualMax:0.0000},{ts.CorrectionMax:0.0000},{ts.RttMs:0},{ts.LinkQueueMax},{ts.SimAdvance:0.000},{ts.Warp:0.##},{Flags(ts.Flags)}"));
        text.AppendLine();
    }

    /// The letters a frame's <see cref="TraceFlags"/> are written as, or "-" when there are none.
    public static string Flags(TraceFlags flags)
    {
        if (flags == TraceFlags.None) return "-";
        // Twelve slots, one for each flag tested below. A new flag needs a bigger span, or the
        // write past the end throws.
        Span<char> letters = stackalloc char[12];
        var n = 0;
        if ((flags & TraceFlags.Map) != 0) letters[n++] = 'M';
        if ((flags & TraceFlags.Menu) != 0) letters[n++] = 'U';
        if ((flags & TraceFlags.Ghost) != 0) letters[n++] = 'G';
        if ((flags & TraceFlags.Remote) != 0) letters[n++] = 'R';
        if ((flags & TraceFlags.Mine) != 0) letters[n++] = 'O';
        if ((flags & TraceFlags.OutOfSync) != 0) letters[n++] = 'S';
        if ((flags & TraceFlags.Predicted) != 0) letters[n++] = 'P';
        if ((flags & TraceFlags.CameraTransition) != 0) letters[n++] = 'T';
        if ((flags & TraceFlags.Landed) != 0) letters[n++] = 'L';
        if ((flags & TraceFlags.JointsMoving) != 0) letters[n++] = 'J';
        if ((flags & TraceFlags.Thrusting) != 0) letters[n++] = 'E';
        if ((flags & TraceFlags.OrientFrozen) != 0) letters[n++] = 'F';
        return new string(letters[..n]);
    }

    /// <summary>
    /// Formatting is culture-invariant so decimals always use '.', which keeps the CSV commas
    /// unambiguous on any device locale.
    /// </summary>
    private static string Invariant(FormattableString text) => FormattableString.Invariant(text);
}
