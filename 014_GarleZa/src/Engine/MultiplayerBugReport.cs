using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using GarleZa.Net;
using GarleZa.Net.Diagnostics;
using GarleZa.Persistence;

namespace GarleZa.Engine;

/// <summary>
/// Assembles the "Report bug" file shown from the multiplayer pause menu, and writes it to
/// disk.
///
/// The HOST's own log is half the story, and it only exists on the host. A guest therefore
/// ASKS for it: the client requests the server's half, and the answer is folded into the
/// guest's report together with its own network view, engine log and flight trace.
///
/// The tracker graph is focused on the trace's marked frame when one is set, with the rest of
/// the timeline kept for context.
///
/// The file is plain text: a player pastes it into a bug report or onto the forum.
/// </summary>
public static class MultiplayerBugReport
{
    /// <summary>How long a guest waits for the server's half before completing from its own
    /// report alone, so the guest never sits on a menu behind a stalled connection.</summary>
    public const double ServerWaitSeconds = 6.0;

    /// <summary>The report text, the path it was saved to (null if saving failed), and the
    /// error if the report could not be built.</summary>
    public sealed record Result(string Text, string? Path, string? Error);

    /// <summary>The subfolder of the app's data directory the reports go in.</summary>
    public const string Folder = "bug_reports";
    /// <summary>
    /// Gathers the report. A host builds it at once from its own snapshot; a guest asks the
    /// server for its half and completes when the answer arrives or the wait times out,
    /// whichever comes first. <paramref name="done"/> is called exactly once.
    /// </summary>
    public static void Create(
        Node owner, GameSession session, string? description, Action<Result> done)
    {
        // Shared by the host path, the server's reply and the timeout. The first Finish wins and
        // later calls return at once, which keeps done to a single call.
        bool finished = false;

        SessionHost? host = session.Host;
        if (host != null)
        {
            // The host already has all of it.
            string? text = null;
            string? error = null;
            try
            {
                text = host.BugReportSnapshot("host");
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // The OutOfMemoryException filter lets that one exception propagate. Any other
                // snapshot failure becomes the report's server error.
                error = "the host's own snapshot failed: " + e.Message;
            }

            // The host also goes through Finish, so a failed snapshot still yields a written
            // report carrying the error text.
            Finish(text, error);
            return;
        }

        SessionClient? client = session.Client;
        if (client == null)
        {
            Finish(null, "not in a shared world");
            return;
        }

        // The client's OWN trace is only the fallback; the server's half is requested
        // (SessionHost.BugReportSnapshot).
        client.RequestBugReport((text, error) => Finish(text, error));

        // Either the network is slow, or the server is old and simply never sends the
        // reasons back. Either way the player must not sit on a menu for it.
        owner.GetTree().CreateTimer(ServerWaitSeconds).Timeout += () =>
            Finish(null, Invariant($"no answer within {ServerWaitSeconds:0} s (the server may run an older version, or the connection is stalled)"));

        void Finish(string? serverText, string? serverError)
        {
            if (finished)
                return;
            finished = true;
            Result result;
            try
            {
                string text = Build(session, description, serverText, serverError);
                // A disk failure does not fail the report: Write returns null and the text is
                // still handed back.
                result = new Result(text, Write(text), null);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                GD.PushError($"bug report: could not build the report: {e}");
                // Only a failure to build the text lands here, giving empty text, no path and the
                // message.
                result = new Result("", null, e.Message);
            }
            done(result);
        }
    }

    private static string Build(
        GameSession session, string? description, string? serverText, string? serverError)
    {
        NetDiagnostics? diag = session.Diagnostics;
        FlightTrace trace = session.Trace;

        // Focus on the trace's marked frame. A mark that is not finite or lies before the
        // oldest kept frame means no focus.
        TraceFrame[] frames = trace.CopyFrames();
        double worstWall = trace.MarkWall;
        // Frames older than the oldest kept one are gone from the ring, so such a mark has nothing
        // to focus on. NaN here also makes FocusLabel null below.
        if (frames.Length == 0 || !double.IsFinite(worstWall) || worstWall < frames[0].Wall)
        {
            worstWall = double.NaN;
        }

        // The severity isn't carried by the ring, so count "problem"-looking lines instead.
        List<string> engineLog = EngineLogRing.Recent();
        int problemCount = 0;
        foreach (string line in engineLog)
            if (EngineLogRing.IsProblem(line))
                problemCount++;

        string described;
        try
        {
            // A null callback means not in flight. A throwing callback is recorded in the report
            // instead of aborting it.
            described = session.BugReportFlight?.Invoke() ?? "(not in flight)";
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            described = "(could not describe the flight: " + e.Message + ")";
        }

        string version = UpdateChecker.CurrentVersion;
        return BugReportDocument.Build(new BugReportInput
        {
            CreatedUtc = DateTime.UtcNow,
            AppVersion = string.IsNullOrWhiteSpace(version) ? "unknown" : version,
            Build = OS.IsDebugBuild() ? "debug" : "release",
            Description = description,
            Role = session.IsClient ? "guest" : "host",
            Device = DiagnosticsCollector.BuildReport(),
            Scene = described,
            ClientNetwork = session.Client?.DescribeForBugReport()
                ?? "This device is the host; the SERVER section is its own view.",
            ServerText = serverText,
            ServerError = serverError,
            ClientEvents = diag?.Recent(false) ?? Array.Empty<string>(),
            ClientSamples = diag?.Recent(true) ?? Array.Empty<string>(),
            EngineLog = engineLog,
            EngineProblems = problemCount,
            Frames = frames,
            Seconds = trace.CopySeconds(),
            FocusWall = worstWall,
            FocusLabel = double.IsFinite(worstWall) ? trace.MarkLabel : null,
            ClockZeroUtc = diag?.OpenedUtc ?? default,
        });
    }

    /// <summary>
    /// A file name unique to the current UTC second, so successive reports never overwrite
    /// one another.
    /// </summary>
    public static string SuggestedName(DateTime utc) =>
        $"garleza-bug-report-{utc:yyyyMMdd-HHmmss}.txt";

    /// <summary>Writes the report and returns its path, or null if the disk refused.</summary>
    private static string? Write(string text)
    {
        try
        {
            string folder = Path.Combine(AppPaths.Root, Folder);
            // A no-op when the folder already exists.
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, SuggestedName(DateTime.UtcNow));
            File.WriteAllText(path, text);
            return path;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            GD.PushWarning("bug report: could not save the report: " + e.Message);
            return null;
        }
    }

    private static string Invariant(FormattableString text) =>
        FormattableString.Invariant(text);
}
