namespace GarleZa.Core.Career;

/// <summary>The outcome of a research purchase, with the quote it was decided on.</summary>
public readonly record struct ProgramResearchPurchaseResult(
    bool Purchased,
    ProgramResearchQuote Quote);
