using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Orbit;

/// <summary>Navigation target for one of a two-body pair's five equilibrium points.</summary>
public sealed record LagrangeTarget(string PrimaryId, string SecondaryId, int Number)
{
    public string Key => $"lagrange:{PrimaryId}:{SecondaryId}:{Number}"; //: Unique key for UI dictionaries/radio buttons; distinct from bare body ids.
    public string Name(SolarSystem system) => $"{system.TryById(SecondaryId)?.DisplayName ?? SecondaryId} L{Number}"; //: The display name used by UI/API.

    // Pair = a binary's secondary and its primary, else the body and its parent. A barycenter has no pair.
    public static CelestialBody? PrimaryOf(CelestialBody secondary) => //: Compute the primary for this body, returning null when unavailable.
        secondary.IsBarycenter ? null
        : (secondary.BinaryMemberOf switch { var p when p != null => secondary == p.BinarySecondary ? p.BinaryPrimary : null, _ => secondary.Parent }) is { IsBarycenter: false } primary ? primary //: Binary member: only the secondary pairs, with its binary primary. Otherwise the parent.
        : null;

    public CelestialBody? Frame(SolarSystem system) => //: The pair's frame; null when the target is invalid.
        system.TryById(SecondaryId) is not { } body || Number is < 1 or > 5 || PrimaryOf(body)?.Id != PrimaryId ? null //: Invalid data: missing body, invalid number, or inconsistent hierarchy.
        : body.BinaryMemberOf ?? body.Parent; //: Frame = the shared binary barycenter, else the body's ordinary parent system.

    /// <summary>True when both bodies exist, linked as a valid pair, and positions were written.</summary>
    public bool TryPoint(SolarSystem system, GravityParameters gravity, double time, IBodyMotionSource? motion, out LagrangePoint point)
    {
        point = default; //: Default first so every exit leaves `point` valid.
        if (Frame(system) == null) { return false; } //: Stale target or save from another build.
        // Frame has already confirmed both bodies exist and form this pair, so these throwing
        // lookups succeed.
        CelestialBody primary = system.ById(PrimaryId);
        // The secondary's moons are folded in, giving their combined centre and gravitational
        // parameter instead of the bare body's.
        var secondary = SecondaryCentre(system, gravity, system.ById(SecondaryId), time, motion, out double mu);
        // A stack buffer avoids a heap allocation on every call.
        Span<LagrangePoint> all = stackalloc LagrangePoint[5];
        if (!LagrangePoints.TryCalculate(primary.StateAtTime(time, motion), secondary, gravity.Mu(primary), mu, all)) { return false; }
        // Frame rejected numbers outside 1..5, so this index is always in range.
        point = all[Number - 1]; //: Number 1..5 indexes the five points: L1..L5.
        return true;
    }

    /// <summary>Barycentric pair centre: secondary's own state plus every body orbiting that secondary.</summary>
    public static OrbitState SecondaryCentre(SolarSystem system, GravityParameters gravity, CelestialBody secondary, double time, IBodyMotionSource? motion, out double mu)
    {
        var centre = secondary.StateAtTime(time, motion);
        mu = gravity.Mu(secondary);
        // Scans every body on each call, so the cost grows with the size of the system.
        foreach (var satellite in system.Bodies) //: Only bodies orbiting the secondary contribute.
        {
            if (IsSatelliteOf(satellite, secondary))
            {
                // centre and mu accumulate in place, starting from the secondary alone.
                LagrangePoints.AddSatellite(ref centre, ref mu, satellite.StateAtTime(time, motion), gravity.Mu(satellite));
            }
        }
        return centre;
    }

    /// <summary>True when <paramref name="secondary"/> is one of <paramref name="body"/>'s ancestors; barycenters never count.</summary>
    public static bool IsSatelliteOf(CelestialBody body, CelestialBody secondary)
    {
        if (body.IsBarycenter) { return false; }
        // Starting at the parent means a body is never its own satellite, while moons of moons
        // still count.
        for (var parent = body.Parent; parent != null; parent = parent.Parent) //: Walk parent chain.
        {
            if (parent == secondary) { return true; }
        }
        return false;
    }

    /// <summary>
    /// The state is in the same frame as the bodies' own states, and default when this returns
    /// false.
    /// </summary>
    public bool TryState(SolarSystem system, GravityParameters gravity, double time, IBodyMotionSource? motion, out OrbitState state)
    {
        var found = TryPoint(system, gravity, time, motion, out var point);
        state = point.State; //: `point` is valid even when TryPoint fails and writes default(LagrangePoint).
        return found;
    }

    /// <summary>The point's state relative to <paramref name="vessel"/>; only under N-body gravity and outside interstellar space.</summary>
    public bool TryRelativeState(WorldState world, Vessel vessel, out OrbitState relative)
    {
        relative = default;
        // The cheap mode checks run before the point is computed.
        if (world.GravityModel != GravityModel.NBody || world.Galaxy.IsInterstellar(vessel.Id) || !TryState(world.SolarSystem, world.Gravity, world.EvalTime, world.BodyMotion, out var local)) { return false; }
        OrbitState centre = vessel.PrimaryBody.StateAtTime(world.EvalTime, world.BodyMotion); //: The vessel's state is relative to its primary body.
        // Example: point at (100,0), primary at (40,0) and vessel at (10,0) from its primary gives
        // (50,0).
        relative = new OrbitState(local.Position - centre.Position - vessel.State.Position,
            local.Velocity - centre.Velocity - vessel.State.Velocity);
        return true;
    }
}
