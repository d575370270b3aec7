using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Navigation.Manual;

/// <summary>
/// The resolved routing from a target to the attractor the route announces as its arrival body,
/// classified by <see cref="ManualGeometryRules.Classify"/>.
/// </summary>
/// <param name="Block">
/// The specific refusal, or <see cref="ManualNavBlock.None"/>; when it isn't <see
/// cref="ManualNavBlock.None"/> the geometry is <see cref="ManualGeometry.Unsupported"/> and the other fields hold nil.
/// </param>
/// <param name="Geometry">Which worked geometry applies, or <see cref="ManualGeometry.Unsupported"/>.</param>
/// <param name="ArrivalBody">
/// The body the report describes. It need not be where the burn is played out: a same-parent hop
/// is staged through the origin's own parent.
/// </param>
/// <param name="Via">
/// The body found by walking up the target's chain, or nil when the geometry was classified directly.
/// </param>
/// <param name="TargetCraft">Non-nil when the target is another vessel and the geometry was classified directly.</param>
public readonly record struct ManualRoute(
    ManualNavBlock Block,
    ManualGeometry Geometry,
    CelestialBody? ArrivalBody,
    CelestialBody? Via,
    Vessel? TargetCraft)
{
    /// <summary>A route that refuses altogether.</summary>
    public static ManualRoute Blocked(ManualNavBlock block) => new(block, ManualGeometry.Unsupported, null, null, null);
}

/// <summary>
/// The world-facing solves of manual navigation: the route (target → arrival body and coplanar
/// helper), the transfer request build, and the vessel-approach request.
/// </summary>
public static class ManualNavigationRequests
{
    /// <summary>
    /// The shortest real-time orbit the ejection is still refined for — below it
    /// <see cref="ManualTransferRequest.RefineEjection"/> is withheld.
    /// </summary>
    private const double MinRealOrbitSeconds = 0.6;

    /// <summary>
    /// Resolves the active navigation target into a route for <paramref name="craft"/>, or into the
    /// reason manual navigation is refused.
    /// </summary>
    public static ManualRoute Route(WorldState world, Vessel craft)
    {
        // Lagrange and stellar targets are refused before the body or vessel target ids are read.
        if (world.Navigation.LagrangeTarget != null || world.StellarTarget != null)
        {
            return ManualRoute.Blocked(ManualNavBlock.UnsupportedTarget);
        }

        CelestialBody? target = world.NavTargetBodyId is { } id ? world.SolarSystem.TryById(id) : null;
        // A target vessel is consulted only when no target body resolves, so a body target takes
        // precedence.
        Vessel? targetCraft = target == null && world.NavTargetVesselId is { } vid ? world.VesselAnywhere(vid) : null;
        // A craft targeting itself counts as having no target.
        if (target == null && (targetCraft == null || targetCraft == craft))
        {
            return ManualRoute.Blocked(ManualNavBlock.NoTarget);
        }

        if (world.GravityModel == GravityModel.NBody)
        {
            return ManualRoute.Blocked(ManualNavBlock.FullGravity);
        }

        if (world.Galaxy.IsInterstellar(craft.Id)
            || (targetCraft != null && world.Galaxy.IsInterstellar(targetCraft.Id)))
        {
            return ManualRoute.Blocked(ManualNavBlock.UnsupportedTarget);
        }

        CelestialBody origin = craft.PrimaryBody;
        if (VesselSituation.Classify(craft, world.Gravity.Mu(origin)) == VesselSituationKind.Landed)
        {
            return ManualRoute.Blocked(ManualNavBlock.OnTheGround);
        }

        CelestialBody? originParent = origin.Parent;
        // A target vessel's primary stands in as its parent, so the vessel is classified like a
        // moon of that body.
        CelestialBody? targetParent = target?.Parent ?? targetCraft?.PrimaryBody;
        ManualGeometry geometry = ManualGeometryRules.Classify(origin.Id, originParent?.Id, target?.Id, targetParent?.Id);

        // A directly classified geometry names its arrival body, unless its return would be staged
        // through a barycentre.
        bool barycentric = geometry switch
        {
            ManualGeometry.ReturnToBody => origin.IsBarycenter,
            ManualGeometry.ReturnFromMoon => originParent?.IsBarycenter ?? false,
            _ => false
        };
        // A barycentric return is not answered directly; it falls through to the walk below.
        if (geometry != ManualGeometry.Unsupported && !barycentric)
        {
            CelestialBody? arrival = geometry switch
            {
                ManualGeometry.ReturnToBody => origin,
                ManualGeometry.ReturnFromMoon => originParent,
                _ => target
            };
            return new ManualRoute(ManualNavBlock.None, geometry, arrival, null, targetCraft);
        }

        // The walk: the target's parent, then each real ancestor, asks whether this body is reachable
        // by a supported geometry; the first that is becomes both the arrival body and Via.
        for (CelestialBody? u = targetParent; u != null; u = u.Parent)
        {
            // Barycentres and bodies orbiting a barycentre are never chosen as arrival bodies.
            if (u.IsBarycenter || u.Parent is { IsBarycenter: true })
            {
                continue;
            }

            ManualGeometry coplanar = ManualGeometryRules.Classify(origin.Id, originParent?.Id, u.Id, u.Parent?.Id);
            // Only these two geometries are accepted, and the first match wins, so the nearest
            // qualifying ancestor is used.
            if (coplanar is ManualGeometry.FromChildBody or ManualGeometry.ReturnToBody)
            {
                // TargetCraft is nil here, so TryBuild takes the target conic from the arrival
                // body's orbit.
                return new ManualRoute(ManualNavBlock.None, coplanar, u, u, null);
            }
        }

        // Nothing on the target's chain holds the solve; the hop is staged through the origin's own
        // parent when that is a real body with a parent of its own.
        if (originParent is { IsBarycenter: false, Parent: not null })
        {
            return new ManualRoute(ManualNavBlock.None, ManualGeometry.ReturnFromMoon, originParent, originParent, null);
        }

        return ManualRoute.Blocked(ManualNavBlock.UnsupportedTarget);
    }

    /// <summary>
    /// Build the <see cref="ManualTransferRequest"/> for the current route: the ship's own conic,
    /// the bodies' figures, the committed altitude and the target's conic.
    /// </summary>
    public static ManualNavBlock TryBuild(
        WorldState world, Vessel craft, ManualTransferMode mode,
        IReadOnlyDictionary<string, double> altitudes, double warpRate, out ManualTransferRequest? request)
    {
        ManualRoute route = Route(world, craft);
        return TryBuild(world, craft, in route, mode, altitudes, warpRate, out request);
    }

    /// <summary>
    /// Build the request for an already-resolved <paramref name="route"/>; a blocked route returns its
    /// block and no request. <c>TryBuild(world, craft, …)</c> is the one-call form.
    /// </summary>
    public static ManualNavBlock TryBuild(
        WorldState world, Vessel craft, in ManualRoute route, ManualTransferMode mode,
        IReadOnlyDictionary<string, double> altitudes, double warpRate, out ManualTransferRequest? request)
    {
        request = null;
        if (route.Block != ManualNavBlock.None)
        {
            return route.Block;
        }

        GravityParameters gravity = world.Gravity;
        CelestialBody origin = craft.PrimaryBody;
        CelestialBody? originParent = origin.Parent;
        ManualGeometry geometry = route.Geometry;
        double now = world.SimTime;

        // Any failure to form the craft's conic is reported as OnTheGround.
        if (!ConicTrack.TryFromState(craft.State.Position, craft.State.Velocity, gravity.Mu(origin), now, out ConicTrack craftTrack))
        {
            return ManualNavBlock.OnTheGround;
        }

        ConicTrack originTrack = default;
        // The origin's own track is needed only when the burn ejects from the origin; otherwise it
        // stays default.
        bool ejection = geometry is ManualGeometry.FromChildBody or ManualGeometry.ReturnFromMoon;
        if (ejection && !TryBodyTrack(world, origin, out originTrack))
        {
            return ManualNavBlock.UnsupportedTarget;
        }

        ConicTrack target = default;
        if (geometry is ManualGeometry.Local or ManualGeometry.FromChildBody or ManualGeometry.ReturnToBody)
        {
            Vessel? targetCraft = route.TargetCraft;
            if (!(targetCraft != null
                    ? ConicTrack.TryFromState(targetCraft.State.Position, targetCraft.State.Velocity, gravity.Mu(targetCraft.PrimaryBody), now, out target)
                    : TryBodyTrack(world, route.ArrivalBody!, out target)))
            {
                return ManualNavBlock.UnsupportedTarget;
            }
        }

        CelestialBody? arrival = route.ArrivalBody;
        // The ejection is refined only while the orbit lasts at least MinRealOrbitSeconds of real time
        // at the current warp rate; open orbits are always refined.
        bool refineEjection = !craftTrack.IsClosed || craftTrack.Period / Math.Max(1.0, warpRate) >= MinRealOrbitSeconds;
        request = new ManualTransferRequest
        {
            Geometry = geometry,
            Mode = mode,
            Now = now,
            Craft = craftTrack,
            OriginBody = Figures(gravity, origin),
            ParentBody = originParent == null ? default : Figures(gravity, originParent),
            OriginTrack = originTrack,
            Target = target,
            TargetBody = arrival == null ? null : Figures(gravity, arrival),
            TargetAltitude = arrival != null ? AltitudeFor(arrival, altitudes) : 0d,
            RefineEjection = refineEjection,
        };
        return ManualNavBlock.None;
    }

    /// <summary>
    /// The vessel-approach request over the built <paramref name="request"/>, or nil when its geometry
    /// has no approach target. The body clock offset is the evaluation clock minus the simulation clock.
    /// </summary>
    public static ManualApproachRequest? ApproachRequest(
        WorldState world, Vessel craft, in ManualRoute route,
        ManualTransferRequest request, int maxTurns, ApproachNode node)
    {
        if (request.Geometry is not (ManualGeometry.Local or ManualGeometry.FromChildBody or ManualGeometry.ReturnToBody))
        {
            return null;
        }

        return new ManualApproachRequest
        {
            Geometry = request.Geometry,
            Now = request.Now,
            BodyClockOffset = world.EvalTime - world.SimTime,
            Craft = request.Craft,
            Origin = craft.PrimaryBody,
            Target = request.Target,
            TargetValidUntil = request.TargetValidUntil,
            TargetBody = route.ArrivalBody!,
            TargetIsFinal = route.Via == null,
            Bodies = world.SolarSystem.Bodies,
            Gravity = world.Gravity,
            MaxTurns = maxTurns,
            Node = node,
        };
    }

    /// <summary>
    /// The target's position and velocity relative to the craft: a target vessel on the craft's own
    /// primary, or a target body orbiting that primary at the evaluation clock. False otherwise.
    /// </summary>
    public static bool TryTargetRelative(WorldState world, Vessel craft, out Vec2D offset, out Vec2D velocity)
    {
        offset = velocity = default;
        CelestialBody primary = craft.PrimaryBody;

        // A resolved target vessel is checked first here, and a vessel on another primary returns
        // false without falling back to a body target.
        if (world.NavTargetVesselId is { } id && world.VesselAnywhere(id) is { } targetCraft)
        {
            if (targetCraft == craft || targetCraft.PrimaryBody != primary)
            {
                return false;
            }

            offset = targetCraft.State.Position - craft.State.Position;
            velocity = targetCraft.State.Velocity - craft.State.Velocity;
            return true;
        }

        if (world.NavTargetBodyId is not { } bodyId || world.SolarSystem.TryById(bodyId) is not { } body
            || body.Parent != primary)
        {
            return false;
        }

        double now = world.EvalTime;
        OrbitState target = body.StateAtTime(now, world.BodyMotion);
        OrbitState basis = primary.StateAtTime(now, world.BodyMotion);
        // Subtracting the primary's state puts the body in the primary's frame, the same frame as
        // the craft's state.
        offset = target.Position - basis.Position - craft.State.Position;
        velocity = target.Velocity - basis.Velocity - craft.State.Velocity;
        return true;
    }

    /// <summary>
    /// The arrival body of the active vessel's route, or nil when no craft is active.
    /// </summary>
    public static CelestialBody? ArrivalBody(WorldState world)
    {
        if (!world.HasActiveVessel)
        {
            return null;
        }

        ManualRoute route = Route(world, world.ActiveVessel);
        return route.ArrivalBody;
    }

    /// <summary>
    /// One body's committed altitude, clamped into its admissible band, or <see cref="DefaultAltitude"/>
    /// when none is committed. The ladder is {1.0, 1.2, 1.5, 2.0, 2.5, 3.0, 4.0, 5.0, 7.0} × 10^k.
    /// </summary>
    public static double AltitudeFor(CelestialBody body, IReadOnlyDictionary<string, double>? altitudes) =>
        altitudes is not null && altitudes.TryGetValue(body.Id, out double commitment) && commitment > 0
            ? Math.Clamp(commitment, MinAltitude(body), MaxAltitude(body))
            : DefaultAltitude(body);

    /// <summary>
    /// <paramref name="metres"/> clamped into <paramref name="body"/>'s admissible band
    /// (<see cref="AltitudeFor"/>'s floor and ceiling).
    /// </summary>
    public static double ClampAltitude(CelestialBody body, double metres) =>
        Math.Clamp(metres, MinAltitude(body), MaxAltitude(body));

    /// <summary>
    /// The resting altitude: <paramref name="body"/>'s lowest admissible altitude, snapped to the next
    /// value on the <see cref="AltitudeLadder"/> at or above it (the floor itself when it sits on a rung).
    /// </summary>
    public static double DefaultAltitude(CelestialBody body) => LadderAtOrAbove(MinAltitude(body));

    /// <summary>
    /// Wheel clicks on the altitude ladder: from <paramref name="current"/> (or from off the ladder at
    /// the rung above/below it), up <paramref name="steps"/> rungs when positive and down when
    /// negative, clamped into the admissible band — the wheel's stop at either end.
    /// </summary>
    public static double StepAltitude(CelestialBody body, double current, int steps)
    {
        double min = MinAltitude(body), max = MaxAltitude(body);
        double value = current;
        // Each click is applied separately from the running value, so every intermediate result
        // lands on a rung. Zero steps returns current, clamped. Math.Abs throws OverflowException
        // for int.MinValue.
        for (int i = 0; i < Math.Abs(steps); i++)
        {
            value = steps > 0 ? LadderAbove(value) : LadderBelow(value);
        }

        // Only the final value is clamped, so the end of the band can be off the ladder.
        return Math.Clamp(value, min, max);
    }

    /// <summary>
    /// The smallest admissible altitude: the body's minimum safe manoeuvre radius above its surface,
    /// but at least one metre.
    /// </summary>
    private static double MinAltitude(CelestialBody body) => Math.Max(1.0, body.MinSafeManeuverRadius - body.Radius);
    /// <summary>
    /// With a finite sphere of influence the ceiling is 90% of it above the surface and never below
    /// the floor; for example SOI 1e6 and radius 1e5 give 8e5. Otherwise it is 1000 radii.
    /// </summary>
    private static double MaxAltitude(CelestialBody body) => double.IsFinite(body.SoiRadius)
        ? Math.Max(MinAltitude(body), 0.9 * body.SoiRadius - body.Radius)
        : 1000.0 * body.Radius;

    private static readonly double[] AltitudeLadder = [1.0, 1.2, 1.5, 2.0, 2.5, 3.0, 4.0, 5.0, 7.0];

    private static double LadderAtOrAbove(double value)
    {
        // The decade of value sets the rung scale; for example 180 gives 100, and the first rung
        // reaching it is 200. The 0.999999999 factor lets a value a rounding error below a rung
        // count as that rung. The value must be positive, which MinAltitude's one-metre floor
        // ensures.
        double exponent = Math.Pow(10, Math.Floor(Math.Log10(value)));
        foreach (double rung in AltitudeLadder)
        {
            if (rung * exponent >= value * 0.999999999)
            {
                return rung * exponent;
            }
        }

        // Past the 7.0 rung the next decade's 1.0 rung is returned; for example 800 gives 1000.
        return 10 * exponent;
    }

    /// <summary>
    /// The 1e-6 nudge moves a value sitting on a rung to the next one; for example 150 becomes
    /// 150.00015, which gives 200 rather than 150 again.
    /// </summary>
    private static double LadderAbove(double value) => LadderAtOrAbove(value * 1.000001);

    private static double LadderBelow(double value)
    {
        double exponent = Math.Pow(10, Math.Floor(Math.Log10(value)));
        for (int i = AltitudeLadder.Length - 1; i >= 0; i--)
        {
            // A rung must be more than about 1e-6 below the value, so a value on a rung steps to
            // the one beneath; for example 150 gives 120.
            if (AltitudeLadder[i] * exponent < value * 0.999999)
            {
                return AltitudeLadder[i] * exponent;
            }
        }

        // Below the 1.0 rung this drops into the previous decade's 7.0 rung; for example 100 gives
        // 70.
        return AltitudeLadder[^1] * exponent / 10;
    }

    private static ManualBody Figures(GravityParameters gravity, CelestialBody body) =>
        new(gravity.Mu(body), body.Radius, body.SoiRadius);

    /// <summary>
    /// One body's conic about its parent, from their states at the evaluation clock; false when the
    /// body has no parent or no orbit.
    /// </summary>
    private static bool TryBodyTrack(WorldState world, CelestialBody body, out ConicTrack track)
    {
        track = default;
        CelestialBody? parent = body.Parent;
        if (parent is null || body.Orbit is not { } elements)
        {
            return false;
        }

        double now = world.EvalTime;
        OrbitState state = body.StateAtTime(now, world.BodyMotion);
        OrbitState parentState = parent.StateAtTime(now, world.BodyMotion);
        // The states are sampled at the evaluation clock, but the conic is stamped with the
        // simulation clock and uses the orbit elements' own Mu.
        return ConicTrack.TryFromState(state.Position - parentState.Position, state.Velocity - parentState.Velocity,
            elements.Mu, world.SimTime, out track);
    }
}
