/*
 * Removes a vessel from the world. In story mode, a vessel that is not at rest on support at
 * "earth" is treated as lost first: player craft log a Destroyed incident, all crew die, and
 * astronauts also run out of oxygen. DeleteAnywhere looks among live vessels, then formation
 * vessels, then archived ones, and ends an emptied interstellar crossing. EndsCrossing reports
 * whether a live interstellar vessel is the last persistent one.
 */
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static class VesselDeletion
{
    public static bool Delete(WorldState world, Vessel vessel)
    {
        // A vessel object other than the one registered under its id is refused before any side
        // effect.
        if (world.ById(vessel.Id) != vessel)
        {
            return false;
        }

        // Outside story mode, deletion is only removal, with no incident or casualties.
        if (world.Progression.IsStory && !LandingAssessment.IsAtRestOnSupport(world, vessel, "earth"))
        {
            if (vessel.Kind == VesselKind.Player)
            {
                world.Incidents.Add(world.EvalTime, vessel.Name, WorldIncidentKind.Destroyed,
                    vessel.PrimaryBody.Id, vessel.PrimaryBody.DisplayName);
            }
            CrewCasualties.KillAll(world, vessel, Loc.Mark("vessel deleted"),
                world.ActiveVesselId == vessel.Id);
            if (vessel.Kind == VesselKind.Astronaut)
            {
                OxygenResolver.Kill(world, vessel, Loc.Mark("vessel deleted"));
            }
        }

        return world.RemoveVessel(vessel);
    }

    public static bool DeleteAnywhere(WorldState world, string vesselId)
    {
        Vessel? vessel = world.ById(vesselId);
        if (vessel != null)
        {
            // Read before Delete removes the vessel.
            bool wasInterstellar = world.Galaxy.IsInterstellar(vesselId);
            if (!Delete(world, vessel))
            {
                return false;
            }

            if (wasInterstellar)
            {
                world.EndEmptiedCrossing();
            }

            return true;
        }

        // When no live vessel matches, the formation list is tried before the archive; the ||
        // stops at the first removal.
        return world.RemoveFormationVessel(vesselId) || world.RemoveArchivedVessel(vesselId);
    }

    public static bool EndsCrossing(WorldState world, string vesselId)
    {
        Vessel? vessel = world.ById(vesselId);
        if (vessel == null || !world.Galaxy.IsInterstellar(vesselId))
        {
            return false;
        }

        WorldVesselCollection all = world.Vessels;
        for (int i = 0; i < all.Count; i++)
        {
            Vessel other = all[i];
            // Any other persistent vessel keeps the crossing going.
            if (other != vessel && VesselKindPolicy.IsPersistent(other))
            {
                return false;
            }
        }

        return true;
    }

    public static bool AllowsDeletingActiveCraft(WorldState world) => !world.Progression.IsStory;
}
