/*
 * Finds vessels whose engine is on with throttle and fuel and that still hold ignition-detach
 * pistons, then fires each piston in the hull that holds it now. Vessels freed by a detach join
 * the set of hulls, so later pistons and the hinge retry reach them. The armed list is memoized
 * per blueprint, so Tick costs little for vessels with nothing armed.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Releases the pistons set to detach at ignition once their vessel's engine is on with
/// throttle and fuel, then lets every hull involved retry its turned-rigid hinges.
/// </summary>
public static class PistonIgnitionResolver
{
    static readonly BlueprintMemo<string[]> Cache = new(ComputeArmed, false, false);

    /// <summary>The ignition-detachable pistons not yet released, memoized on the blueprint.</summary>
    public static IReadOnlyList<string> Armed(GridBlueprint blueprint)
    {
        return Cache.Get(blueprint);
    }

    static string[] ComputeArmed(GridBlueprint blueprint)
    {
        List<string> armed = null;
        foreach (GridPart part in blueprint.Parts)
        {
            // Pistons already released or set to another detach mode are not armed.
            if (part.PistonDetach != PistonDetachMode.AtIgnition || part.PistonHeadReleased)
            {
                continue;
            }
            PartDef def = PartCatalog.Resolve(part);
            if (def?.Piston == null)
            {
                continue;
            }
            (armed ??= new List<string>()).Add(part.InstanceId);
        }
        return armed?.ToArray() ?? Array.Empty<string>();
    }

    public static void Tick(WorldState world)
    {
        // A null dormant set means every vessel is checked.
        Tick(world, null);
    }

    internal static void Tick(WorldState world, DormantOrbits dormant)
    {
        WorldVesselCollection vessels = world.Vessels;
        for (int index = 0; index < vessels.Count; index++)
        {
            // Index and vessel go to SkipsUnchanged, which decides whether this vessel can be
            // passed over.
            if (dormant != null && dormant.SkipsUnchanged(index, vessels[index]))
            {
                continue;
            }
            Vessel vessel = vessels[index];
            if (vessel.Blueprint is not { } blueprint
                || vessel.Remote
                || !vessel.State.EngineOn
                || vessel.State.Throttle <= 0
                || Armed(blueprint).Count == 0
                || !VesselFuel.CanThrust(vessel))
            {
                continue;
            }
            Fire(world, vessel);
        }
    }

    static void Fire(WorldState world, Vessel vessel)
    {
        // Copies the memoized array into a list owned by this call before it is handed to
        // DetachTogether.
        List<string> armed = new(Armed(vessel.Blueprint));
        List<Vessel> hulls = new() { vessel };
        // Ganged members leave together; every hull involved retries its turned-rigid hinges afterwards.
        hulls.AddRange(PistonControl.DetachTogether(world, vessel, armed));
        foreach (string id in armed)
        {
            // After the ganged detach a piston may sit in a newly split hull, so the first hull
            // whose blueprint holds the id is taken; ids found in none are skipped.
            Vessel host = null;
            foreach (Vessel hull in hulls)
            {
                if (hull.Blueprint?.ByInstanceId(id) != null)
                {
                    host = hull;
                    break;
                }
            }
            if (host != null)
            {
                // Only events raised by this Trigger call are scanned, starting from the count
                // before it.
                int first = world.SimEvents.Count;
                PistonControl.Trigger(world, host, id, true);
                for (int index = first; index < world.SimEvents.Count; index++)
                {
                    if (world.SimEvents[index] is PistonDetachedEvent { FreedVesselId: { } freed }
                        && world.ById(freed) is { } departure && !hulls.Contains(departure))
                    {
                        hulls.Add(departure);
                    }
                }
            }
        }
        foreach (Vessel departure in hulls)
        {
            // Hulls no longer in the world are skipped before their hinges are retried.
            if (world.ContainsVessel(departure))
            {
                HingeControl.RetryTurnedRigid(world, departure);
            }
        }
    }
}
