namespace GarleZa.Core.Career;

/// <summary>Why a contract cannot be accepted.</summary>
public enum ProgramContractRefusal
{
    /// <summary>
    /// None is zero, so a default-initialised refusal value reads as None.
    /// </summary>
    None = 0,
    ContractsDisabled = 1,
    Training = 2,
    UnknownContract = 3,
    SlotsFull = 4,
    AlreadyAccepted = 5,
    Completed = 6,
    ResearchRequired = 7,
    MilestoneRequired = 8,
}
