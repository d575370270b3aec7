using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>
/// Whether a vessel's present state is predicted to carry it out of its body's zone:
/// past the edge of the sphere of influence to a parent body, or into a body of its own.
/// </summary>
public static class SyncTrajectory
{
    public static bool LeavesSphere(WorldState world, Vessel vessel)
    {
        // Sleeping vessels, and vessels outside orbital vacuum, are never predicted to leave.
        if (vessel.Sleeping ||
            !OrbitalContactResolver.IsOrbitalVacuum(vessel))
            return false;
        CelestialBody body = vessel.PrimaryBody;
        KeplerianElements elements = OrbitSolver.FromStateVector(
            vessel.State.Position, vessel.State.Velocity, world.EffectiveMu(body));
        // When no orbit can be formed from the state, no exit or entry is predicted.
        if (elements == null)
            return false;
        GravityParameters model = world.Gravity;
        // An exit is only looked for when the body has a parent to exit into.
        if (body.Parent != null &&
            PatchedConicsPredictor.PredictExit(
                elements, body, world.EvalTime, model) != null)
            return true;
        // Only direct children of the body are considered. With none, entry is not predicted at
        // all.
        var children = new List<CelestialBody>();
        foreach (CelestialBody candidate in world.SolarSystem.Bodies)
            if (candidate.Parent == body)
                children.Add(candidate);
        return children.Count > 0 &&
               PatchedConicsPredictor.PredictEntry(
                   elements, body, world.EvalTime, children,
                   null, model) != null;
    }
}
