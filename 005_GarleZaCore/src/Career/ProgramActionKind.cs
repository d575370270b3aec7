namespace GarleZa.Core.Career;

/// <summary>An action the player takes on the space program.</summary>
public enum ProgramActionKind
{
    /// <summary>
    /// PurchaseResearch is zero, so an unset action kind reads as PurchaseResearch.
    /// </summary>
    PurchaseResearch = 0,
    AcceptContract = 1,
    CancelContract = 2,
    TrackContract = 3,
    RequestAdvance = 4,
}
