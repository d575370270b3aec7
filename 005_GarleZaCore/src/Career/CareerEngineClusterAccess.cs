using GarleZa.Core.Sim;

namespace GarleZa.Core.Career;

/// <summary>The common scope for clustered engines and radial additions.</summary>
public static class CareerEngineClusterAccess
{
    /// <summary>
    /// Unlike cargo bays, there is no fallback when Program is null; the policy alone decides.
    /// </summary>
    public static bool CanConfigure(ProgressionState progression)
        => ProgramPolicy.Allows(progression, ProgramCapability.EngineClusters);
}
