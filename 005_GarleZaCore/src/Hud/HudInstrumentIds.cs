namespace GarleZa.Core.Hud;

/// <summary>
/// Stable schedule identifiers. Resource instrument names are intentionally part of the authored
/// placement name: evolving the resource widget must not orphan a pilot's intentional separation of
/// main propellant, power or heat.
/// </summary>
public static class HudInstrumentIds
{
    // Built-in widgets
    public const string Flight = "flight";
    public const string Orbit = "orbit";
    public const string Stages = "stages";
    public const string Resources = "resources";
    public const string Nav = "nav";
    public const string Rendezvous = "rendezvous";
    public const string Docking = "docking";
    public const string Minimap = "minimap";
    public const string Clock = "clock";
    public const string Landing = "landing";
    public const string Log = "log";
    public const string Heat = "heat";
    public const string Automation = "automation";
    public const string Body = "body";
    public const string Chat = "chat";
    public const string Procedure = "procedure";
    public const string Colony = "colony";
    public const string ProgramLog = "programlog";

    // Formula instruments
    public const string CustomPrefix = "custom:";

    /// <summary>
    /// Applies to the whole id, including any prefix such as "custom:".
    /// </summary>
    public const int MaxLength = 64;

    /// <summary>
    /// An id is one or two segments split by a single colon. Each segment starts with a-z or 0-9
    /// and continues with those or - . _. "custom:fuel-2" passes, while "Orbit", ":x", "a:b:c" and
    /// "custom:" fail.
    /// </summary>
    public static bool IsValid(string id)
    {
        if (string.IsNullOrEmpty(id) || id.Length > MaxLength) return false;
        int colons = 0;
        bool start = true;
        foreach (char c in id)
        {
            if (c == ':')
            {
                // Rejects a second colon, a leading colon, and a colon straight after another.
                if (++colons > 1 || start) return false;
                start = true;
                continue;
            }
            bool token = c is >= 'a' and <= 'z' or >= '0' and <= '9';
            if (start && !token) return false;
            if (!token && c is not ('-' or '.' or '_')) return false;
            start = false;
        }
        // An id ending in a colon leaves an empty final segment.
        return !start;
    }
}
