using System;
using System.Collections.Generic;
using System.Diagnostics;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Every engine warning and script error of the run, kept in memory for the report bundle.
///
/// Godot already writes the full log to <c>user://logs/godot.log</c>, but a player never finds that
/// file. This ring holds the recent part of the run as values instead, so a report can carry them.
///
/// Godot 4.4 has no logger hook for scripts, so the ring reads what the engine appended to that log
/// file since it was installed, each time it is read; one fixed, bounded buffer behind a lock sees all
/// of it and never allocates past its cap.
///
/// <see cref="Install"/> is idempotent and the buffer is fixed-size.
/// </summary>
internal sealed partial class EngineLogRing : RefCounted
{
    /// <summary>Lines kept: the most recent, which is the part of the run that produced the failure.</summary>
    public const int Capacity = 400;

    /// <summary>Truncate one line early rather than let a single pathological message evict the rest.</summary>
    private const int LineMax = 600;

    private static EngineLogRing _installed;

    private readonly object _gate = new();
    private readonly string[] _lines = new string[Capacity];
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _count;
    private long _problems;
    private long _fileOffset;

    /// <summary>Every <c>ERROR</c> and <c>WARNING</c> line of the run. 0 if not installed.</summary>
    public static long Problems => _installed?._problems ?? 0;

    /// <summary>
    /// Start capturing. Call once, before anything the user might want named; logs emitted beforehand
    /// are gone. Safe to call again.
    /// </summary>
    public static void Install()
    {
        if (_installed is not null)
        {
            return;
        }
        _installed = new EngineLogRing();
        _installed._fileOffset = LogFile() is { Exists: true } file ? file.Length : 0;
    }

    private static System.IO.FileInfo LogFile() => new(ProjectSettings.GlobalizePath(
        ProjectSettings.GetSetting("debug/file_logging/log_path", "user://logs/godot.log").AsString()));

    /// <summary>Feeds the lines the engine wrote to its log file since the last read.</summary>
    private void Pump()
    {
        System.IO.FileInfo file = LogFile();
        if (!file.Exists)
        {
            return;
        }
        using var stream = new System.IO.FileStream(file.FullName, System.IO.FileMode.Open, System.IO.FileAccess.Read,
            System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
        // A shorter file is a new one (the engine rotates its logs at start).
        stream.Seek(stream.Length < _fileOffset ? 0 : _fileOffset, System.IO.SeekOrigin.Begin);
        using var reader = new System.IO.StreamReader(stream);
        for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
        {
            if (line.StartsWith("   at: ", StringComparison.Ordinal))
            {
                continue;
            }
            if (line.Contains("ERROR: ", StringComparison.Ordinal) || line.Contains("WARNING: ", StringComparison.Ordinal))
            {
                bool warning = line.Contains("WARNING: ", StringComparison.Ordinal);
                Add(warning ? "WARNING" : "ERROR", line[(line.IndexOf(": ", StringComparison.Ordinal) + 2)..]);
            }
            else
            {
                _LogMessage(line, false);
            }
        }
        _fileOffset = stream.Length;
    }

    /// <summary>The retained lines, oldest first. Empty if never installed.</summary>
    public static List<string> Recent(bool problemsOnly = false)
    {
        // Read the static once, so the whole call works on a single instance.
        EngineLogRing ring = _installed;
        List<string> lines = new();
        if (ring is null)
        {
            return lines;
        }
        lock (ring._gate)
        {
            ring.Pump();
            // Before the ring first fills, only _count slots hold lines.
            long kept = Math.Min(ring._count, Capacity);
            for (int i = 0; i < kept; i++)
            {
                // With 405 lines written, kept is 400 and i = 0 reads slot 405 % 400 = 5, the
                // oldest surviving line.
                string line = ring._lines[(ring._count - kept + i) % Capacity];
                if (!problemsOnly || IsProblem(line))
                {
                    lines.Add(line);
                }
            }
        }
        return lines;
    }

    /// <summary>
    /// This matches the kind token in the stamped line, so a print line whose text contains " ERROR
    /// " is also listed here, though it was never counted in Problems.
    /// </summary>
    public static bool IsProblem(string line) =>
        line.Contains(" ERROR ", StringComparison.Ordinal) ||
        line.Contains(" WARNING ", StringComparison.Ordinal);

    public void _LogMessage(string message, bool error) =>
        Add(error ? "stderr" : "print", message);

    public void _LogError(string function, string file, int line, string code, string rationale,
        bool editorNotify, int errorType, Godot.Collections.Array scriptBacktraces) =>
        Add(errorType == 1 ? "WARNING" : "ERROR", $"{(string.IsNullOrEmpty(rationale) ? code : rationale + " (" + code + ")")} at {file}:{line} in {function}");

    private void Add(string kind, string message)
    {
        // The text is cut to LineMax after trimming, so the stored line is that plus the time
        // stamp and kind.
        string text = message.TrimEnd();
        if (text.Length > LineMax)
        {
            text = text[..LineMax];
        }
        // UTC wall-clock, so a human can line the ring up against other logs.
        string stamped = $"{DateTime.UtcNow:HH:mm:ss.fff} {kind} {text}";
        lock (_gate)
        {
            // Once the count passes Capacity, this overwrites the oldest slot. The count is a
            // long, so it will not wrap in any realistic run.
            _lines[_count++ % Capacity] = stamped;
            // Only lines from _LogError carry these kinds. _LogMessage lines are tagged stderr or
            // print and never count toward Problems.
            if (kind == "ERROR" || kind == "WARNING")
            {
                _problems++;
            }
        }
    }
}
