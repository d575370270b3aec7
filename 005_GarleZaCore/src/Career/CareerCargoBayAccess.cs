/*
 * Decides whether cargo bays may be configured. Without a program, non-story games always may, and
 * story games need the training mission accepted or the qualification badge earned. With a
 * program, program policy decides.
 */
using GarleZa.Core.Sim;

namespace GarleZa.Core.Career;

/// <summary>The staged migration from badge-era access to explicit program rules.</summary>
public static class CareerCargoBayAccess
{
    public const string TrainingMissionId = "io_surface_link";

    public const string QualificationBadgeId = "orbital_logistics";

    public static bool CanConfigure(ProgressionState progression)
    {
        if (progression.Program == null)
        {
            return !progression.IsStory
                || progression.AcceptedMissionId == TrainingMissionId
                || progression.EarnedBadgeIds.Contains(QualificationBadgeId);
        }
        return ProgramPolicy.Allows(progression, ProgramCapability.CargoBays);
    }
}
