/*
 * Reduces each vessel a launch swept off the pad to a name, a design or neither, and then builds
 * one sentence from a list of those. Of runs once per vessel and Notice runs over the whole list.
 * Named craft are listed in sorted order. Stages and plain pieces are counted per design. Entries
 * with no name and no design are counted together.
 */
using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>One craft a launch carried away, reduced to what the complaint says.</summary>
internal readonly record struct PadClearedCraft(string? Name, string? Design, bool Stage = false)
{
    /// <summary>
    /// A vessel whose Name differs from its Id counts as named. If its blueprint carried a "-stage"
    /// suffix, a non-null StagedCraftName result replaces the name as a stage design.
    /// </summary>
    public static PadClearedCraft Of(Vessel vessel)
    {
        string design = vessel.Blueprint?.Name?.Trim() ?? "";

        bool stage = false;
        // Strips repeated suffixes, so "Hopper-stage-stage" becomes "Hopper" with stage set.
        while (design.EndsWith("-stage", StringComparison.Ordinal))
        {
            design = design[..^"-stage".Length].TrimEnd();
            stage = true;
        }

        if (vessel.Name != vessel.Id)
        {
            string? cluster = stage ? SeparatorResolver.StagedCraftName(vessel.Name) : null;
            return cluster is null
                ? new(vessel.Name, null)
                : new(null, cluster, true);
        }

        // An unnamed vessel keeps its design only when that design is non-empty and differs from
        // the Id. Otherwise it becomes an unnamed piece.
        return new(null, design.Length == 0 || design == vessel.Id ? null : design, stage);
    }

    /// <summary>
    /// The sentence that says what the launch carried away - a named craft by its
    /// name, a dropped cluster or stage by its design name, and anything that left
    /// no account by itself - so nobody has to ask what they lost by standing still.
    /// </summary>
    public static string? Notice(IReadOnlyList<PadClearedCraft> cleared)
    {
        if (cleared.Count == 0)
        {
            return null;
        }

        var named = new List<string>();
        // Ordinal sorted maps keep the designs in a stable order within the sentence.
        var stages = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var pieces = new SortedDictionary<string, int>(StringComparer.Ordinal);
        int unnamed = 0;

        foreach (PadClearedCraft c in cleared)
        {
            if (c.Name != null)
            {
                named.Add(c.Name);
            }
            else if (c.Design == null)
            {
                unnamed++;
            }
            else if (c.Stage)
            {
                stages[c.Design] = stages.GetValueOrDefault(c.Design) + 1;
            }
            else
            {
                pieces[c.Design] = pieces.GetValueOrDefault(c.Design) + 1;
            }
        }

        named.Sort(StringComparer.Ordinal);

        var parts = new List<string>();
        if (named.Count > 0)
        {
            parts.Add(Loc.F("your craft {0}", string.Join(", ", named)));
        }

        foreach ((string design, int count) in stages)
        {
            parts.Add(Loc.P(count, "a dropped stage of {1}", "{0} dropped stages of {1}", design));
        }

        foreach ((string design, int count) in pieces)
        {
            parts.Add(Loc.P(count, "a piece of {1}", "{0} pieces of {1}", design));
        }

        if (unnamed > 0)
        {
            parts.Add(Loc.P(unnamed, "a dropped piece of your craft", "{0} dropped pieces of your craft"));
        }

        // The last part is joined to the others through the "{0} and {1}" template, so three parts
        // read "A, B and C".
        string list = parts.Count == 1
            ? parts[0]
            : Loc.F("{0} and {1}", string.Join(", ", parts.GetRange(0, parts.Count - 1)),
                parts[^1]);

        // The pronoun follows the number of cleared craft rather than the number of parts. The
        // first letter is upper-cased to start the sentence.
        return cleared.Count == 1
            ? Loc.F("{0} stood on the pad, so the launch cleared it away.", $"{char.ToUpperInvariant(list[0])}{list[1..]}")
            : Loc.F("{0} stood on the pad, so the launch cleared them away.", $"{char.ToUpperInvariant(list[0])}{list[1..]}");
    }
}
