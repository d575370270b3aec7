using System.Collections.Generic;
using Godot;
using Godot.Collections;

namespace GarleZa.Engine;

/// <summary>
/// Records the shader problems the Godot logger reports while a temporary shader is compiled.
/// The Logger virtual receives them with errorType = ERROR_TYPE_SHADER. The message is taken
/// from RATIONALE when it is non-empty, and from CODE otherwise. Entries are captured only
/// between Begin and End.
/// </summary>
internal sealed partial class ShaderProblemLogger : Godot.Logger
{
    private readonly object _gate = new();
    private readonly List<(int Line, string Message)> _found = new();
    private bool _listening;

    internal void Begin()
    {
        lock (_gate)
        {
            // Each Begin starts with an empty list, even if End was never called for the previous
            // run.
            _found.Clear();
            _listening = true;
        }
    }

    internal List<(int Line, string Message)> End()
    {
        lock (_gate)
        {
            _listening = false;
            // Returns a copy, so later logging never alters the list the caller holds.
            return new List<(int Line, string Message)>(_found);
        }
    }

    public override void _LogError(
        string function, string file, int line, string code, string rationale,
        bool editorNotify, int errorType, Array<ScriptBacktrace> scriptBacktraces)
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
