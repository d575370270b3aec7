/*
 * Decides whether the player may switch control to a target vessel during story play. Two
 * accepted-mission rules are checked in order. The first one that fails returns a refusal with its
 * translated message; otherwise the switch is allowed with an empty message.
 */
namespace GarleZa.Core.Sim;

public static class ActiveVesselSelectionPolicy
{
    public const string LongApproachMissionId = "long_approach";
    public const string LongApproachPilotVesselId = "approach-chaser";
    public const string FirstEvaMissionId = "first_eva";
    static readonly string LongApproachMessage = Loc.Mark("This mission must be flown from the Courier.");
    static readonly string FirstEvaMessage = Loc.Mark("Change vessels in this mission by EVA and boarding.");

    public static ActiveVesselSelectionPolicyResult Evaluate(WorldState world, Vessel target)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(target);
        if (world.Progression.IsStory && world.Progression.AcceptedMissionId == LongApproachMissionId && target.Id != LongApproachPilotVesselId)
            return new(false, Loc.T(LongApproachMessage));
        // In first_eva the only permitted target is the vessel that is already active, so
        // reselecting it passes.
        if (world.Progression.IsStory && world.Progression.AcceptedMissionId == FirstEvaMissionId && target.Id != world.ActiveVesselId)
            return new(false, Loc.T(FirstEvaMessage));
        return new(true, string.Empty);
    }
}

public readonly record struct ActiveVesselSelectionPolicyResult(bool Allowed, string Message);
