/*
 * Parses, orders and prints mod versions. TryParse accepts two or three dotted numbers with an
 * optional lowercase tag after the first dash. CompareTo orders by the numbers and then by the
 * tag. ToString always writes three numbers, so "1.2" reads back as 1.2.0 and prints as "1.2.0".
 */
namespace GarleZa.Mods;

/// <summary>
/// A mod version: <c>major.minor[.patch][-prerelease]</c>, compared as SemVer. The canonical
/// spelling (<see cref="ToString"/>) always has three numbers and names the version's folder.
/// </summary>
public readonly record struct ModVersion(int Major, int Minor, int Patch, string PreRelease = "") : IComparable<ModVersion>
{
    public static bool TryParse(string? text, out ModVersion version)
    {
        version = default;
        if (string.IsNullOrEmpty(text) || text.Length > 64) return false;
        var dash = text.IndexOf('-');
        var core = dash < 0 ? text : text[..dash];
        var pre = dash < 0 ? "" : text[(dash + 1)..];
        // Text after the first dash must be a non-empty tag of lowercase letters, digits and dots,
        // so "1.0-RC" and "1.0-" both fail.
        if (dash >= 0 && (pre.Length == 0 || !pre.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '.')))
            return false;
        var parts = core.Split('.');
        if (parts.Length is < 2 or > 3) return false;
        var numbers = new int[3];
        // Each part must be 1 to 9 ASCII digits, so int.TryParse cannot overflow. A missing patch
        // stays 0 from the zeroed array.
        for (var i = 0; i < parts.Length; i++)
            if (parts[i].Length is 0 or > 9 || !parts[i].All(char.IsAsciiDigit) || !int.TryParse(parts[i], out numbers[i]))
                return false;
        version = new ModVersion(numbers[0], numbers[1], numbers[2], pre);
        return true;
    }

    /// <summary>A pre-release sorts below its release; pre-release tags compare ordinally.</summary>
    public int CompareTo(ModVersion other)
    {
        var c = Major.CompareTo(other.Major);
        if (c == 0) c = Minor.CompareTo(other.Minor);
        if (c == 0) c = Patch.CompareTo(other.Patch);
        if (c != 0) return c;
        var a = PreRelease ?? "";
        var b = other.PreRelease ?? "";
        // An untagged version ranks above a tagged one with the same numbers: 1.0.0-rc sorts
        // before 1.0.0.
        if (a.Length == 0 || b.Length == 0) return a.Length == b.Length ? 0 : a.Length == 0 ? 1 : -1;
        return Math.Sign(string.CompareOrdinal(a, b));
    }

    public override string ToString() =>
        string.IsNullOrEmpty(PreRelease) ? $"{Major}.{Minor}.{Patch}" : $"{Major}.{Minor}.{Patch}-{PreRelease}";
}
