using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Which body fills an astronaut's seat. The set is closed.
/// </summary>
public static class CrewSpecies {
    public const string Human = "astronaut";
    public const string Alien = "alien";

    public static readonly string[] All = { Human, Alien };

    public static bool IsSpecies(string id) => id == Human || id == Alien;

    /// <summary>
    /// Anything but the alien id reads as astronaut.
    /// </summary>
    public static string Normalize(string id) => id == Alien ? Alien : Human;

    public static string DisplayName(string id) => Normalize(id) == Alien ? Loc.T("Alien") : Loc.T("Astronaut");

    /// <summary>The catalog part for a species - the astronaut, unless the species is alien and the catalog has the alien part.</summary>
    public static string SuitPartId(string species) =>
        Normalize(species) == Alien && PartCatalog.AtSize(Alien, 0.8, 1.8) is not null ? Alien : Human;

    /// <summary>The wearer an EVA vessel carries, astronaut when it has no parts.</summary>
    public static string OfSuit(Vessel suit) {
        if (suit.Blueprint is not { Parts: { Count: > 0 } parts }) return Human;
        // The wearer is read from the first part's catalog id.
        return Normalize(parts[0].CatalogId);
    }

    /// <summary>One letter per seat.</summary>
    public static char CodeOf(string id) => Normalize(id) == Alien ? 'a' : 'h';

    /// <summary>
    /// Any code but 'a' reads as astronaut.
    /// </summary>
    public static string FromCode(char code) => code == 'a' ? Alien : Human;

    /// <summary>The species of one seat from the blueprint's string, astronaut when out of range.</summary>
    public static string ForSeat(string? codes, int seat) =>
        codes is not null && seat >= 0 && seat < codes.Length ? FromCode(codes[seat]) : Human;

    /// <summary>Canonical form: unknown characters become astronaut, and trailing astronauts - the
    /// default - are dropped.</summary>
    public static string NormalizeCodes(string? codes) {
        if (string.IsNullOrEmpty(codes)) return "";
        var chars = codes.ToCharArray();
        for (var i = 0; i < chars.Length; i++) chars[i] = chars[i] == 'a' ? 'a' : 'h';
        var end = chars.Length;
        while (end > 0 && chars[end - 1] == 'h') end--;
        return new string(chars, 0, end);
    }

    /// <summary>The string with one seat replaced, padding with astronauts up to it.</summary>
    public static string WithSeat(string? codes, int seat, string species) {
        // Padding reaches `seat` but never shortens a longer string. Example: WithSeat("a", 2,
        // Alien) gives "aha".
        var chars = (codes ?? "").PadRight(Math.Max(seat + 1, codes?.Length ?? 0), 'h').ToCharArray();
        chars[seat] = CodeOf(species);
        return NormalizeCodes(new string(chars));
    }
}
