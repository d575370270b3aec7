/*
 * Scans the trace frames that fall inside a window around the focus time, keeping counts, peaks
 * and the offset of the worst step and stall. It then tests those peaks against fixed thresholds,
 * and adds findings from the server's reply, the engine problem count and keywords in the event
 * log. Each finding carries a severity of 2, 1 or 0. Last, the findings are regrouped by
 * descending severity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GarleZa.Net.Diagnostics;

/// <summary>
/// The findings section of a bug report: what the recordings show around the moment of interest,
/// most telling first (severity 2 a fault, 1 a likely cause, 0 a remark).
/// </summary>
public static class BugReportAnalysis
{
    /// <summary>Reads the frames within the report's window of <paramref name="focusWall"/> (all of them when it is NaN), the event log, the server's answer and the engine's problem count.</summary>
    public static List<BugFinding> Analyze(TraceFrame[] frames, double focusWall,
        IReadOnlyList<string> clientEvents, string? serverText, int engineProblems)
    {
        var findings = new List<BugFinding>();
        bool all = double.IsNaN(focusWall);
        int count = 0, outOfSync = 0, maxQueue = 0;
        double maxDt = 0, maxStep = 0, maxResidualPx = 0, maxRtt = 0, maxBehind = 0;
        double stepAt = double.NaN, dtAt = double.NaN;
        foreach (var frame in frames)
        {
            // t is the frame's offset from the focus in seconds: Wall 10.5 with focus 10 gives
            // +0.5. With a NaN focus every frame gets 0.
            double t = all ? 0 : frame.Wall - focusWall;
            if (t < -BugReportDocument.FramesBeforeSeconds || t > BugReportDocument.FramesAfterSeconds) continue;
            count++;
            if (frame.Dt > maxDt) { maxDt = frame.Dt; dtAt = t; }
            if (frame.ScreenStep > maxStep) { maxStep = frame.ScreenStep; stepAt = t; }
            // Residual times Zoom gives screen pixels: a residual of 0.5 at zoom 8 is 4 px, which
            // passes the 2 px test below. Non-finite residuals are skipped.
            if (float.IsFinite(frame.Residual)) maxResidualPx = Math.Max(maxResidualPx, frame.Residual * frame.Zoom);
            if (frame.Has(TraceFlags.OutOfSync)) outOfSync++;
            if (float.IsFinite(frame.RttMs)) maxRtt = Math.Max(maxRtt, frame.RttMs);
            maxQueue = Math.Max(maxQueue, frame.LinkQueue);
            // Frames without a server time are skipped. A positive difference means the server's
            // state lagged this device's clock.
            if (!double.IsNaN(frame.ServerSim)) maxBehind = Math.Max(maxBehind, frame.Sim - frame.ServerSim);
        }
        // Offsets are left out when every frame was read, since each t is then 0.
        string at(double t) => all ? "" : F($" at {t:+0.000;-0.000} s");
        if (count == 0)
            findings.Add(new(0, "No frames were recorded around the moment, so only the logs below can tell."));
        if (outOfSync > 0)
            findings.Add(new(2, F($"The craft was out of sync with the server in {outOfSync} of {count} frames.")));
        // A 25 px step is severity 2, a 5 px step is 1, and exactly 2 px adds nothing.
        if (maxStep > 2)
            findings.Add(new(maxStep > 20 ? 2 : 1, F($"The view jumped {maxStep:0.0} px in one frame{at(stepAt)}.")));
        // A Dt of 0.3 s reads as 300 ms at severity 2.
        if (maxDt > 0.1)
            findings.Add(new(maxDt > 0.25 ? 2 : 1, F($"A frame took {maxDt * 1000:0} ms{at(dtAt)}: the device stalled.")));
        if (maxResidualPx > 2)
            findings.Add(new(1, F($"Corrections from the server were still {maxResidualPx:0.0} px from done when the next arrived.")));
        if (maxBehind > 1)
            findings.Add(new(1, F($"The server's state was up to {maxBehind:0.0} s behind this device's clock.")));
        if (maxRtt > 250)
            findings.Add(new(1, F($"The round trip to the server reached {maxRtt:0} ms.")));
        if (maxQueue > 0)
            findings.Add(new(0, F($"Up to {maxQueue} packets were waiting on the link.")));
        if (serverText is null)
            findings.Add(new(1, "The server did not answer the report, so its side is missing."));
        if (engineProblems > 0)
            findings.Add(new(1, F($"The engine recorded {engineProblems} errors or warnings; see the engine log.")));
        int troubled = 0;
        // A line counts once even when it holds several of these words. Matching ignores case.
        foreach (var line in clientEvents)
            if (line.Contains("lost", StringComparison.OrdinalIgnoreCase) || line.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                || line.Contains("error", StringComparison.OrdinalIgnoreCase) || line.Contains("disconnect", StringComparison.OrdinalIgnoreCase))
                troubled++;
        if (troubled > 0)
            findings.Add(new(1, F($"{troubled} network events on this device speak of errors, timeouts or lost links.")));
        // This is reached only when frames exist, because an empty window already added its own
        // remark.
        if (findings.Count == 0)
            findings.Add(new(0, "Nothing stands out in the recordings."));
        // Most telling first; a stable sort keeps the order above among equals.
        var ordered = new List<BugFinding>(findings.Count);
        // One pass per severity, from 2 down to 0.
        for (int severity = 2; severity >= 0; severity--)
            foreach (var finding in findings)
                if (finding.Severity == severity) ordered.Add(finding);
        return ordered;
    }

    /// <summary>
    /// The invariant culture keeps a decimal point in the numbers whatever the device's locale.
    /// </summary>
    private static string F(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
