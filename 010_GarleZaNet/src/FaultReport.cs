using System.Diagnostics;
using System.Reflection;
using GarleZa.Core;

namespace GarleZa.Net;

/// <summary>
/// A short description of an exception without its stack trace, with the message cut to a
/// bounded length.
///
/// This never silences a report for good: the first report of a condition always comes through,
/// and so does its return once <see cref="RepeatSeconds"/> have passed, so an operator can tell a
/// transient failure from one that keeps recurring.
/// </summary>
public sealed class FaultReport
{
    public const double RepeatSeconds = 30.0;
    private const int MaximumMessageChars = 160;
    private const int MaximumRemembered = 256;
    private readonly Dictionary<string, double> _lastShown = new(StringComparer.Ordinal);

    /// <summary>
    /// A one-line description, or null when this same line was already shown within
    /// <see cref="RepeatSeconds"/>.
    /// </summary>
    public string? Describe(Exception error, double now)
    {
        // Example: a 200-character message becomes its first 160 characters plus "...", 163 in
        // all.
        string words = error.Message.Length <= MaximumMessageChars
            ? error.Message : error.Message[..MaximumMessageChars] + "...";
        string line = error.GetType().Name + ": " + words;
        // The key is the type and the cut message without the location. The same error from
        // different places, or one differing only past the cut, counts as one repeat.
        if (_lastShown.TryGetValue(line, out double last) && now - last < RepeatSeconds) return null;

        // The table is bounded: messages that differ every time would otherwise grow it for the
        // whole session.
        if (_lastShown.Count >= MaximumRemembered) _lastShown.Clear();
        _lastShown[line] = now;
        return line + Where(error);
    }

    /// <summary>
    /// The innermost frame of this codebase on the exception's stack, as " (in Class.Method)", or
    /// an empty string when there is none.
    /// </summary>
    private static string Where(Exception error)
    {
        // Only the method is needed, not the source file.
        StackTrace trace = new(error, false);
        // Frames run from the throw point outward, so the first match is the innermost.
        foreach (StackFrame frame in trace.GetFrames())
        {
            MethodBase? method = frame.GetMethod();
            Type? owner = method?.DeclaringType;
            if (owner is null) continue;
            // A null namespace makes the test null, which is not false, so such frames are skipped
            // too.
            if (!owner.Namespace?.StartsWith("GarleZa", StringComparison.Ordinal) != false) continue;

            // A lambda's code lives in a nested, angle-bracketed class (SpawnCatalog+<>c.<Sorted>).
            Type named = owner.DeclaringType is not null && owner.Name.StartsWith('<') ? owner.DeclaringType : owner;
            // The method is non-null here because owner came from it.
            return $" (in {named.Name}.{method!.Name})";
        }
        return "";
    }
}
