/*
 * Tests a player vessel that has flown against one of four interstellar outcomes chosen by Kind.
 * Departure needs the vessel to be in interstellar transit. Arrival and Landing need the current
 * system to differ from home and the vessel to have left transit, plus either a command pod or a
 * landing on its primary body. Any other Kind is the return case: in the home system, landed on
 * the home body, and proven to be a craft from the completed arrival milestone.
 */
using System.Linq;
using GarleZa.Core.Missions;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Career;

/// <summary>Capstone-specific interstellar states; arbitrary space ownership does not count.</summary>
public sealed class ProgramInterstellarObjective : ProgramStateObjective
{
    public ProgramInterstellarOutcome Kind { get; init; }

    public override string Describe()
        => Kind switch
        {
            ProgramInterstellarOutcome.Departure => Loc.T("Depart the home star on an interstellar voyage"),
            ProgramInterstellarOutcome.Arrival => Loc.T("Arrive with a surviving spacecraft in another star system"),
            ProgramInterstellarOutcome.Landing => Loc.T("Land safely on a world in another star system"),
            _ => Loc.T("Bring an interstellar expedition craft safely home")
        };

    public override bool IsSatisfied(WorldState world, Vessel? candidate)
    {
        if (candidate == null || candidate.Kind != VesselKind.Player || !candidate.HasFlown)
            return false;
        // The vessel is away whenever the current system id differs from the home system id.
        bool away = world.Galaxy.CurrentSystemId != world.Galaxy.HomeSystemId;
        return Kind switch
        {
            ProgramInterstellarOutcome.Departure => world.Galaxy.IsInterstellar(candidate.Id),
            ProgramInterstellarOutcome.Arrival => away
                && !world.Galaxy.IsInterstellar(candidate.Id)
                && VesselKindPolicy.HasCommandPod(candidate),
            ProgramInterstellarOutcome.Landing => away
                && !world.Galaxy.IsInterstellar(candidate.Id)
                && LandingAssessment.IsLandedOn(world, candidate, candidate.PrimaryBody.Id),
            _ => !away
                && LandingAssessment.IsLandedOn(world, candidate, world.HomeBodyId)
                && IsReturningExpedition(world, candidate)
        };
    }

    private static bool IsReturningExpedition(WorldState world, Vessel candidate)
    {
        // Returns false when there is no Program, no milestone data, or no completed arrival
        // milestone.
        var milestones = world.Progression.Program?.Milestones;
        if (milestones == null || !milestones.Completed.TryGetValue("milestone:interstellar_arrival", out var arrival))
            return false;
        // One of the vessel's flight ids matching a proof flight of the arrival is enough.
        return ProgramContentIds.FlightIds(candidate).Any(id => arrival.ProofFlightIds.Contains(id));
    }
}
