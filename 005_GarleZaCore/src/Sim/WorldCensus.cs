using GarleZa.Core.Bodies;

namespace GarleZa.Core.Sim;

/// <summary>
/// What a world holds right now, as the host's World page shows it: flyable craft and craft
/// without a command pod, astronauts on EVA, debris, the parts in every hull, craft the host has
/// frozen, and the bodies whose terrain has been dug or cratered. Record equality lets a page tell
/// when any count changed.
/// </summary>
public sealed record WorldCensus(int Craft, int Uncrewed, int Astronauts, int Debris, int Parts, int Frozen, int EditedBodies)
{
    public static WorldCensus Of(WorldState world)
    {
        int craft = 0, uncrewed = 0, astronauts = 0, debris = 0, parts = 0, frozen = 0;
        foreach (Vessel vessel in world.Vessels)
        {
            switch (vessel.Kind)
            {
                case VesselKind.Player:
                    if (VesselKindPolicy.HasCommandPod(vessel)) craft++;
                    else uncrewed++;
                    parts += vessel.Structure.PartCount;
                    break;
                case VesselKind.Debris:
                    debris++;
                    parts += vessel.Structure.PartCount;
                    break;
                case VesselKind.Astronaut:
                    astronauts++;
                    break;
            }
            if (vessel.FrozenByHost) frozen++;
        }
        int edited = 0;
        foreach (CelestialBody body in world.SolarSystem.Bodies)
            if (body.Craters.Count > 0 || body.HasDigs) edited++;
        return new WorldCensus(craft, uncrewed, astronauts, debris, parts, frozen, edited);
    }
}
