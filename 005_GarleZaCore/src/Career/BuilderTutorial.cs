using GarleZa.Core.Missions;

namespace GarleZa.Core.Career;

/// <summary>Launch gate for missions with builder-guidance prompts.</summary>
public static class BuilderTutorial
{
    /// <summary>True when every required builder-guidance step, other than the
    /// launch button prompt, is completed.</summary>
    /// <param name="completed">The ids of the completed guidance prompts.</param>
    public static bool CanLaunch(MissionDef? mission, IReadOnlySet<string> completed)
    {
        // With no mission there is nothing to gate, so launch is allowed.
        if (mission == null)
        {
            return true;
        }
        foreach (var phase in mission.Phases)
        {
            foreach (var step in phase.GuidanceSteps)
            {
                // Non-builder steps and the launch button prompt never block, and neither do
                // optional steps.
                if (!step.IsBuilderGuidance || step.FocusKind == GuidanceFocusKind.LaunchButton)
                {
                    continue;
                }
                if (!step.Optional && !completed.Contains(step.Id))
                {
                    return false;
                }
            }
        }
        return true;
    }
}
