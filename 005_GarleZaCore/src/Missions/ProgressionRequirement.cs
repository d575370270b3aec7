using System;
using System.Collections.Generic;
using GarleZa.Core.Career;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Missions;

/// <summary>A mission's progression gate: what the player must have
/// reached before an objective can be accepted. Every clause must
/// hold; an empty gate is always met. Part availability is supplied
/// by the caller.</summary>
public sealed class ProgressionRequirement
{
    /// <summary>Research XP the career has to have accrued before
    /// the objective opens; 0 is no XP requirement.</summary>
    public int MinimumResearchXp { get; init; }

    /// <summary>Discovery keys the career has to have earned
    /// before the objective opens. Empty is no discovery
    /// requirement.</summary>
    public IReadOnlyList<string> RequiredDiscoveryKeys { get; init; } =
        Array.Empty<string>();

    /// <summary>Ids of parts the player has to have available.
    /// Empty means no part requirement.</summary>
    public IReadOnlyList<string> RequiredPartIds { get; init; } =
        Array.Empty<string>();

    /// <summary>Part choices that must each be available. Empty
    /// means no choice requirement.</summary>
    public IReadOnlyList<PartChoice> RequiredPartChoices { get; init; } =
        Array.Empty<PartChoice>();

    /// <summary>The text shown when the gate refuses an accept
    /// ("Unlock after reaching orbit").</summary>
    public string? LockDescription { get; init; }

    /// <summary>True when any clause is set.</summary>
    public bool HasRequirements =>
        MinimumResearchXp > 0 || RequiredDiscoveryKeys.Count > 0 ||
        RequiredPartIds.Count > 0 || RequiredPartChoices.Count > 0;

    /// <summary>Whether every clause holds at this career.
    /// <paramref name="isPartAvailable"/> answers whether a part is
    /// available to the player for the part-id clause.</summary>
    public bool IsMet(
        ProgressionState progression,
        Func<string, bool> isPartAvailable)
    {
        // Clauses are checked in order and the first failure returns, so isPartAvailable is never
        // called when the XP or discovery clauses fail. A zero minimum passes any XP of 0 or more.
        if (progression.ResearchXp < MinimumResearchXp)
        {
            return false;
        }

        // Each listed key must be present. Repeated keys are simply checked again, and an empty
        // list skips the loop.
        for (var i = 0; i < RequiredDiscoveryKeys.Count; i++)
        {
            if (!progression.DiscoveryKeys.Contains(RequiredDiscoveryKeys[i]))
            {
                return false;
            }
        }

        for (var i = 0; i < RequiredPartIds.Count; i++)
        {
            if (!isPartAvailable(RequiredPartIds[i]))
            {
                return false;
            }
        }

        // Choices do not go through isPartAvailable. They are checked against the stock career
        // catalog's progression for this career.
        foreach (var choice in RequiredPartChoices)
        {
            if (!CareerCatalog.Stock.Progression.IsChoiceAvailable(choice, progression, null, null))
            {
                return false;
            }
        }

        // Reached only when every clause held, so an empty gate lands here and is met.
        return true;
    }
}
