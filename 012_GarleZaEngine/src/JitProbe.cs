using System;
using System.Runtime;
using Godot;

namespace GarleZa.Engine;

/// <summary>
/// With <c>--jit-probe</c> on the user command line, prints how many methods the just-in-time
/// compiler compiled, and how long it took, at each named phase of the start-up and of screen
/// changes (deltas since the previous phase and totals since the probe started).
/// </summary>
public static class JitProbe
{
    private static bool _active;
    private static long _methodsAtStart;
    private static TimeSpan _timeAtStart;
    private static long _methodsAtLast;
    private static TimeSpan _timeAtLast;

    /// <summary>Starts the probe when <c>--jit-probe</c> was given.</summary>
    public static void StartIfRequested()
    {
        if (_active || Array.IndexOf(OS.GetCmdlineUserArgs(), "--jit-probe") < 0) return;
        _active = true;
        _methodsAtStart = _methodsAtLast = JitInfo.GetCompiledMethodCount();
        _timeAtStart = _timeAtLast = JitInfo.GetCompilationTime();
        GD.Print("JIT probe start methods=", _methodsAtStart, " ms=", _timeAtStart.TotalMilliseconds.ToString("F1"));
    }

    /// <summary>Prints the compilation done since the last phase; nothing unless the probe runs.</summary>
    public static void RecordIfRequested(string phase)
    {
        if (!_active) return;
        long methods = JitInfo.GetCompiledMethodCount();
        TimeSpan time = JitInfo.GetCompilationTime();
        GD.Print("JIT phase=", phase,
            " methods=+", methods - _methodsAtLast, " ms=+", (time - _timeAtLast).TotalMilliseconds.ToString("F1"),
            " total methods=", methods - _methodsAtStart, " ms=", (time - _timeAtStart).TotalMilliseconds.ToString("F1"));
        _methodsAtLast = methods;
        _timeAtLast = time;
    }
}
