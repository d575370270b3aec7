/*
 * Plans a warp to a HUD event. It computes where the warp should stop before the event and refuses
 * requests it cannot honour. Otherwise it records on the world the stop time, the vessel's
 * predicted position relative to its primary body, and that body's id. IsFor, CanStop, Settling
 * and TryWantedEvent read that record back to match it against timeline events, and Cancel clears
 * it. Start only raises a negative commanded warp index to 0.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;

namespace GarleZa.Core.Hud;

public static class WarpToPlanner
{
    /// <summary>
    /// Impacts, periapses and SOI changes are stopped at exactly; other events stop burnLeadSeconds
    /// early. For example, an event at 1000 s stops at 970 s with the default lead.
    /// </summary>
    public static double LeadSeconds(HudEventKind kind, double burnLeadSeconds = 30.0)
    {
        return kind is HudEventKind.Impact or HudEventKind.Periapsis or HudEventKind.SoiChange
            ? 0.0
            : burnLeadSeconds;
    }

    public static double StopTime(in HudEvent target, double burnLeadSeconds = 30.0)
    {
        return target.EvalTime - LeadSeconds(target.Kind, burnLeadSeconds);
    }

    /// <summary>
    /// Refuses when no vessel is active, when engines are on or a burn cannot be stopped, or when
    /// the stop time is 5 s or less away. For example, a stop at 1004 with now at 1000 gives
    /// TooSoon.
    /// </summary>
    public static WarpToRefusal Check(WorldState world, in HudEvent target,
        double burnLeadSeconds = 30.0)
    {
        if (!world.HasActiveVessel)
        {
            return WarpToRefusal.NoCraft;
        }

        Vessel vessel = world.ActiveVessel;
        if (vessel.State.EngineOn || VesselFuel.HasUnstoppableBurn(vessel))
        {
            return WarpToRefusal.EnginesFiring;
        }

        return StopTime(in target, burnLeadSeconds) - world.EvalTime > 5.0
            ? WarpToRefusal.None
            : WarpToRefusal.TooSoon;
    }

    public static WarpToRefusal TryRequest(WorldState world, TimeWarp warp, in HudEvent target,
        double burnLeadSeconds = 30.0)
    {
        WarpToRefusal refusal = Check(world, in target, burnLeadSeconds);
        if (refusal != WarpToRefusal.None)
        {
            return refusal;
        }

        // Check has already confirmed there is an active vessel, so ActiveVessel is read without
        // testing again.
        Vessel vessel = world.ActiveVessel;
        double stopEvalTime = StopTime(in target, burnLeadSeconds);
        Start(world, warp,
            stopEvalTime, PositionAt(world, vessel, stopEvalTime),
            vessel.PrimaryBody.Id);
        return WarpToRefusal.None;
    }

    public static void Start(WorldState world, TimeWarp warp, double stopEvalTime,
        Vec2D? primaryRel, string primaryId)
    {
        // primaryRel is null when propagation found no state; the stop time is recorded either
        // way.
        world.OrbitTapWarpTargetEvalTime = stopEvalTime;
        world.OrbitTapWarpTargetPrimaryRel = primaryRel;
        world.OrbitTapWarpTargetPrimaryId = primaryId;
        // Only a negative commanded index is raised to 0. A null warp, or one already commanding a
        // rung, is left unchanged.
        if (warp is { CommandedIndex: < 0 })
        {
            warp.SetCommandedIndex(0);
        }
    }

    public static void Cancel(WorldState world)
    {
        world.OrbitTapWarpTargetEvalTime = null;
        world.OrbitTapWarpTargetPrimaryRel = null;
        world.OrbitTapWarpTargetPrimaryId = null;
    }

    /// <summary>Whether the recorded warp target is this event's stop time, within a second.</summary>
    public static bool IsFor(WorldState world, in HudEvent target, double burnLeadSeconds = 30.0)
        => world.OrbitTapWarpTargetEvalTime is { } stop
            && Math.Abs(stop - StopTime(in target, burnLeadSeconds)) <= 1.0;

    /// <summary>Whether a warp target is recorded and not yet reached.</summary>
    public static bool CanStop(WorldState world)
        => world.OrbitTapWarpTargetEvalTime is { } stop && stop > world.EvalTime;

    /// <summary>Whether the recorded warp target stops at this event, ahead of now, and the warp is
    /// stepping down toward real time to stop there.</summary>
    public static bool Settling(WorldState world, TimeWarp? warp, in HudEvent target, double burnLeadSeconds = 30.0)
        => IsFor(world, in target, burnLeadSeconds) && CanStop(world) && warp is { OrbitTapDescentActive: true };

    /// <summary>The timeline's event that the recorded warp target stops at, if any.</summary>
    public static bool TryWantedEvent(WorldState world, HudEventTimeline timeline, double burnLeadSeconds,
        out HudEvent wanted)
    {
        // Returns the first matching event in timeline order. If several events lie within a
        // second of the stop, the later ones are not reported.
        for (int i = 0; i < timeline.Count; i++)
        {
            if (IsFor(world, timeline[i], burnLeadSeconds)) { wanted = timeline[i]; return true; }
        }
        wanted = default;
        return false;
    }
    /// <summary>
    /// Propagates the current position and velocity forward by the time remaining until the stop.
    /// If the solver returns no state, the position is null.
    /// </summary>
    private static Vec2D? PositionAt(WorldState world, Vessel vessel, double evalTime)
    {
        double mu = world.EffectiveMu(vessel.PrimaryBody);
        return OrbitSolver.PropagateUniversal(vessel.State.Position, vessel.State.Velocity,
            mu, evalTime - world.EvalTime) is { } state
            ? state.Position
            : null;
    }
}
