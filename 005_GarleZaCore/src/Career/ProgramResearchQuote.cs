using System.Collections.Generic;

namespace GarleZa.Core.Career;

/// <summary>One bounded question: can this technology be bought with the present reserve?</summary>
public sealed record ProgramResearchQuote(
    string TechnologyId,
    int ScienceCost,
    int AvailableScience,
    IReadOnlyList<string> MissingPrerequisiteIds,
    ProgramResearchRefusal Refusal)
{
    /// <summary>
    /// Only a None refusal permits buying; the costs and missing prerequisites are not consulted
    /// here.
    /// </summary>
    public bool CanPurchase => Refusal == ProgramResearchRefusal.None;
}
