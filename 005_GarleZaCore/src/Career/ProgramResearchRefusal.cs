namespace GarleZa.Core.Career;

/// <summary>Why a technology cannot be researched.</summary>
public enum ProgramResearchRefusal
{
    /// <summary>
    /// None is zero, so a default-initialised refusal value reads as None.
    /// </summary>
    None = 0,
    ResearchDisabled = 1,
    UnknownTechnology = 2,
    AlreadyResearched = 3,
    PrerequisitesMissing = 4,
    NotEnoughScience = 5,
    TransactionRejected = 6,
}
