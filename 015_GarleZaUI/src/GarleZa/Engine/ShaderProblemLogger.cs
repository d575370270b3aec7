using System.Collections.Generic;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// Records the shader problems the Godot log reports while a temporary shader is compiled.
/// Godot 4.4 has no logger hook for scripts, so the problems are read from what the engine
/// appended to its log file between Begin and End: each "SHADER ERROR: message" line, with the
/// line number of the "at: (file:line)" line after it, reaches _LogError with errorType =
/// ERROR_TYPE_SHADER. The message is taken from RATIONALE when it is non-empty, and from CODE
/// otherwise. Entries are captured only between Begin and End.
/// </summary>
internal sealed partial class ShaderProblemLogger
{
    private readonly object _gate = new();
    private readonly List<(int Line, string Message)> _found = new();
    private bool _listening;
    private long _fileOffset;

    private static System.IO.FileInfo LogFile() => new(ProjectSettings.GlobalizePath(
        ProjectSettings.GetSetting("debug/file_logging/log_path", "user://logs/godot.log").AsString()));

    /// <summary>Feeds the shader errors the engine wrote to its log file since Begin.</summary>
    private void Pump()
    {
        System.IO.FileInfo file = LogFile();
        if (!file.Exists)
        {
            return;
        }
        using var stream = new System.IO.FileStream(file.FullName, System.IO.FileMode.Open, System.IO.FileAccess.Read,
            System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
        stream.Seek(stream.Length < _fileOffset ? 0 : _fileOffset, System.IO.SeekOrigin.Begin);
        using var reader = new System.IO.StreamReader(stream);
        string? pending = null;
        for (string? line = reader.ReadLine(); line != null; line = reader.ReadLine())
        {
            int at = line.IndexOf("SHADER ERROR: ", System.StringComparison.Ordinal);
            if (at >= 0)
            {
                if (pending != null) _LogError("", "", 0, pending, "", false, 3, null);
                pending = line[(at + "SHADER ERROR: ".Length)..].Trim();
                continue;
            }
            if (pending != null && line.TrimStart().StartsWith("at: ", System.StringComparison.Ordinal))
            {
                // "at: function (file:line)": the number after the last colon before the closing paren.
                int close = line.LastIndexOf(')');
                int colon = close > 0 ? line.LastIndexOf(':', close - 1) : -1;
                int.TryParse(colon >= 0 ? line[(colon + 1)..close] : "", out int number);
                _LogError("", "", number, pending, "", false, 3, null);
                pending = null;
            }
        }
        if (pending != null) _LogError("", "", 0, pending, "", false, 3, null);
        _fileOffset = stream.Length;
    }

    internal void Begin()
    {
        lock (_gate)
        {
            // Each Begin starts with an empty list, even if End was never called for the previous
            // run.
            _found.Clear();
            _listening = true;
            _fileOffset = LogFile() is { Exists: true } file ? file.Length : 0;
        }
    }

    internal List<(int Line, string Message)> End()
    {
        lock (_gate)
        {
            Pump();
            _listening = false;
            // Returns a copy, so later logging never alters the list the caller holds.
            return new List<(int Line, string Message)>(_found);
        }
    }

    public void _LogError(
        string function, string file, int line, string code, string rationale,
        bool editorNotify, int errorType, Godot.Collections.Array? scriptBacktraces)
    {
        const int ErrorTypeShader = 3;
        if (errorType != ErrorTypeShader) {
            return;
        }

        lock (_gate)
        {
            // Checked under the lock so no entry is added after End has taken its snapshot.
            if (!_listening) {
                return;
            }

            string message = string.IsNullOrEmpty(rationale) ? code : rationale;
            _found.Add((line, message));
        }
    }
}
