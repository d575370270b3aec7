namespace GarleZa.Core.Career;

/// <summary>Where an accepted contract stands.</summary>
public enum ProgramContractStatus
{
    /// <summary>
    /// Active is zero, so a default-initialised status reads as Active.
    /// </summary>
    Active = 0,
    Completed = 1,
    Cancelled = 2,
}
