/*
 * Computes a 64-bit fingerprint of a vessel's structure from its blueprint parts, blueprint dock
 * bonds and structure bonds. Each group is turned into strings, sorted and folded into one FNV-1a
 * style hash, so the result does not depend on list order. Results are memoised per blueprint and
 * reused only while the vessel's Structure is the same object.
 */
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>Stable structural identity of a Vessel, built from its parts,
/// dock bonds and assembly bonds.</summary>
internal static class VesselTopology
{
    private static readonly GarleZa.Core.Rocket.BlueprintMemo<Shape> Cache = new();

    private sealed record Shape(Assembly Structure, ulong Value);

    /// <summary>
    /// A vessel without a blueprint always yields 1.
    /// </summary>
    internal static ulong Of(Vessel vessel)
    {
        var blueprint = vessel.Blueprint;
        if (blueprint is null) return 1UL;
        var structure = vessel.Structure;
        // A cached Shape counts as valid only if it was built from this exact Structure instance.
        // A different Assembly object, even an equal one, forces Hash to run again.
        return Cache.Get(blueprint, structure,
            static (cached, s) => ReferenceEquals(cached.Structure, s),
            static (bp, s) => new Shape(s, Hash(bp, s))).Value;
    }

    /// <summary>
    /// Starts from the 64-bit FNV offset basis. The part count is mixed in before the part strings,
    /// while dock and bond groups add only their strings. A final 0 is turned into 1, so this never
    /// returns 0.
    /// </summary>
    private static ulong Hash(GridBlueprint blueprint, Assembly structure)
    {
        ulong h = 14695981039346656037UL;
        var parts = new string[blueprint.Parts.Count];
        for (int i = 0; i < parts.Length; i++) parts[i] = blueprint.Parts[i].InstanceId + "\x01" + blueprint.Parts[i].CatalogId;
        Array.Sort(parts, StringComparer.Ordinal);
        Mix(ref h, (ulong)parts.Length);
        foreach (var text in parts) Mix(ref h, text);

        var docks = new string[blueprint.DockBonds.Count];
        for (int i = 0; i < docks.Length; i++) docks[i] = Pair(blueprint.DockBonds[i].A, blueprint.DockBonds[i].B);
        Array.Sort(docks, StringComparer.Ordinal);
        foreach (var text in docks) Mix(ref h, text);

        var bonds = new string[structure.Bonds.Count];
        for (int i = 0; i < bonds.Length; i++)
            bonds[i] = ((int)structure.Bonds[i].Kind).ToString() + "\x01" + Pair(structure.Bonds[i].ParentPartId, structure.Bonds[i].ChildPartId);
        Array.Sort(bonds, StringComparer.Ordinal);
        foreach (var text in bonds) Mix(ref h, text);
        return h == 0UL ? 1UL : h;
    }

    /// <summary>
    /// Orders the two ids ordinally so a bond is direction-free. For example, Pair("b", "a") and
    /// Pair("a", "b") both give "a\x02b".
    /// </summary>
    private static string Pair(string a, string b) =>
        string.CompareOrdinal(a, b) <= 0 ? a + "\x02" + b : b + "\x02" + a;

    /// <summary>
    /// Mixes each UTF-16 char as one value, then a 254 terminator. Because of the terminator, "ab"
    /// followed by "c" hashes differently from "a" followed by "bc". A null string mixes 255
    /// instead.
    /// </summary>
    private static void Mix(ref ulong hash, string? text)
    {
        if (text is null) { Mix(ref hash, 255UL); return; }
        foreach (char ch in text) Mix(ref hash, ch);
        Mix(ref hash, 254UL);
    }
    /// <summary>
    /// This is one FNV-1a step: XOR with the value, then multiply by the 64-bit FNV prime, wrapping
    /// on overflow.
    /// </summary>
    private static void Mix(ref ulong hash, ulong value) { hash ^= value; hash *= 1099511628211UL; }
}
