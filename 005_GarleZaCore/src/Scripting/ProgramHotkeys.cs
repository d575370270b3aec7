/*
 * Defines the fixed set of key names a program may bind, a separate set of reserved keys, and the
 * "key:" naming that turns a key into a signal name. Lookups are ordinal and case-sensitive, so
 * "a" is neither allowed nor blocked. None of the blocked keys appear in the allowed list.
 */
using System.Collections.Generic;

namespace GarleZa.Core.Scripting;

public static class ProgramHotkeys
{
    public const string SignalPrefix = "key:";

    /// <summary>
    /// Names must stay declared above Allowed, because static initializers run in textual order and
    /// Allowed is built from Names.
    /// </summary>
    private static readonly string[] Names = BuildNames();
    private static readonly HashSet<string> Blocked = new(StringComparer.Ordinal)
    {
        "Escape", "Tab", "F1", "F11", "F12"
    };
    private static readonly HashSet<string> Allowed = new(Names, StringComparer.Ordinal);

    public static IReadOnlyList<string> All => Names;

    public static bool IsAllowed(string key) => key is not null && Allowed.Contains(key);

    public static bool IsBlocked(string key) => key is not null && Blocked.Contains(key);

    public static string SignalName(string key) => SignalPrefix + key;

    /// <summary>
    /// SignalName("A") gives "key:A", which this reports as a key signal.
    /// </summary>
    public static bool IsKeySignal(string name) => name.StartsWith(SignalPrefix, StringComparison.Ordinal);

    private static string[] BuildNames()
    {
        var names = new List<string>();
        for (var c = 'A'; c <= 'Z'; c++) names.Add(c.ToString());
        for (var c = '0'; c <= '9'; c++) names.Add(c.ToString());
        // Only F2 to F10 are added, so F1, F11 and F12 stay out of the allowed list, matching the
        // blocked set.
        for (var i = 2; i <= 10; i++) names.Add("F" + i);
        names.AddRange(
        [
            "Space", "Enter", "Up", "Down", "Left", "Right",
            "Comma", "Period", "Slash", "Semicolon", "Quote",
            "BracketLeft", "BracketRight", "Backslash", "Minus", "Equal", "Backtick"
        ]);
        for (var i = 0; i <= 9; i++) names.Add("Kp" + i.ToString());
        // The order is letters, digits, function keys, named keys, then keypad keys, for 26 + 10 +
        // 9 + 17 + 10 = 72 names.
        return [.. names];
    }
}
