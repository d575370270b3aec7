/*
 * Satisfied only when the vessel passes the catalog's orbit state check for BodyId and the flight
 * program runner steering it last reported a guidance outcome of Done.
 */
using GarleZa.Core.Missions;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Career;

/// <summary>Requires outcome, not merely a running script.</summary>
public sealed class ProgramGuidedOrbitObjective : ProgramStateObjective
{
    public required string BodyId { get; init; }

    public override string Describe() => Loc.T("Complete an automated guidance task and achieve a safe orbit");

    public override bool IsSatisfied(WorldState world, Vessel? candidate)
    {
        if (candidate == null || !MissionEvaluator.CheckState(
            ProgramContractCatalog.OrbitObjective(BodyId), world, candidate)) return false;
        var active = world.ActiveScript as FlightProgramRunner;
        // The world's active script is used when it is a runner driving this vessel; otherwise the
        // vessel's autopilot is used. If neither is a FlightProgramRunner, the result is false.
        var runner = active != null && active.VesselId == candidate.Id
            ? active
            : candidate.Autopilot as FlightProgramRunner;
        return runner?.LastGuidanceOutcome is GuidanceOutcome.Done;
    }
}
