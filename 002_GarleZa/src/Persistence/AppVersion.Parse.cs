namespace GarleZa.Persistence;

public readonly partial record struct AppVersion
{
    /// <summary>
    /// "1.2.3" or "1.2.3.4", trimmed, with any leading v/V; a missing revision is 0. Every part
    /// must be a non-negative integer.
    /// </summary>
    public static bool TryParse(string? text, out AppVersion version)
    {
        version = default;
        var parts = text?.Trim().TrimStart('v', 'V').Split('.');
        if (parts is null || parts.Length is < 3 or > 4) return false;
        var numbers = new int[4];
        for (var i = 0; i < parts.Length; i++)
            if (parts[i].Length == 0 || !parts[i].All(char.IsAsciiDigit) || !int.TryParse(parts[i], out numbers[i]))
                return false;
        version = new AppVersion(numbers[0], numbers[1], numbers[2], numbers[3]);
        return true;
    }
}
