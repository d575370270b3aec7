/*
 * Decides whether program screens exist: never in training or assignments, otherwise in story
 * mode, after recovered craft, or when any program rule is on.
 */
using GarleZa.Core.Missions;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Career
{
    public static class ProgramAccess
    {
        public static bool HasSurface(WorldState world)
            => !world.Progression.IsTraining && !world.Progression.IsAssignment
               && (world.Progression.IsStory || world.RecoveredCrafts.Count > 0
                   || world.Progression.Program?.Rules is ProgramRules rules
                      && (rules.Research || rules.Contracts || rules.Funding || rules.ResourceLimits));

        /// <summary>
        /// Offline play also needs a non-blank save name.
        /// </summary>
        public static bool CanOpen(WorldState world, bool networked, string saveName)
            => HasSurface(world) && (networked || !string.IsNullOrWhiteSpace(saveName));
    }
}
