/*
 * Debug helpers for a two-player orbit scenario. They find a docking port's centre, hand warp
 * requests to the warp planner, and predict rendezvous passes against the synced vessel target.
 * They also dump world, vessel, close-pair and player state to the log as MP_ORBIT lines.
 * Environment variables gate the scenario and its options.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Hud;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.Net;

namespace GarleZa.Dev;

/// <summary>
/// Drives MP_PLAY (docs/testing-multiplayer.md) through genuine two-player operation:
/// node-and-confirm warp, vessel-targeted intercept, a predicted rendezvous confirmed,
/// a hard dock and an EVA hand-give to the partner in orbit.
/// </summary>
public partial class MultiplayerOrbitPlay : Node
{
    // The docking port's world centre, from its body-local corners.
    private static bool PortCentre(Vessel vessel, int index, out Vec2D centre)
    {
        // Zero out the result first, so every early false return still leaves a defined centre.
        centre = default;
        GridBlueprint? blueprint = vessel.Blueprint;
        if (blueprint is null) return false;
        // Four corners live on the stack, and PartRectCornersBodyLocal fills them in place.
        Span<Vec2D> corners = stackalloc Vec2D[4];
        var pose = VesselPoseSnapshot.For(vessel);
        IReadOnlyList<VesselBlueprintRuntimeInfo.PartEntry> ports =
            VesselBlueprintRuntimeInfo.Of(blueprint).DockingParts;
        // The index counts only docking parts, not all parts; out of range returns false with
        // centre left at zero.
        if (index < 0 || index >= ports.Count) return false;
        pose.PartRectCornersBodyLocal(ports[index].Part, ports[index].Def, corners);
        // The mean of the four corners, e.g. (0,0), (2,0), (2,2), (0,2) gives (1,1).
        centre = (corners[0] + corners[1] + corners[2] + corners[3]) * 0.25;
        return true;
    }

    private static void WarpTo(GameSession session, double evalTime, Vec2D primaryRel, string? primaryId)
    {
        // Passes the session's time-warp controller along, so the planner drives the same warp the
        // sim uses.
        WarpToPlanner.Start(session.World, session.Sim.TimeWarp, evalTime, primaryRel, primaryId);
    }

    /// <summary>Active vessel's rendezvous passes against the synced nav target, with the
    /// shared-epoch math applied.</summary>
    private static List<RendezvousPass>? PassesToTarget(WorldState world, Vessel? active, out string? why)
    {
        // Each failure sets a reason in why and returns null; success leaves why null.
        why = null;
        if (active is null) { why = "no craft"; return null; }
        Vessel? target = world.NavTargetVesselId is { } id ? world.ById(id) : null;
        if (target is null) { why = "no vessel target"; return null; }
        // Both conics are built with one mu, which only holds when both craft orbit the same body
        // object.
        if (!ReferenceEquals(target.PrimaryBody, active.PrimaryBody))
        { why = $"target orbits {target.PrimaryBody.Id}, we orbit {active.PrimaryBody.Id}"; return null; }
        double mu = world.EffectiveMu(active.PrimaryBody);
        KeplerianElements? a = OrbitSolver.FromStateVector(active.State.Position, active.State.Velocity, mu);
        KeplerianElements? b = OrbitSolver.FromStateVector(target.State.Position, target.State.Velocity, mu);
        if (a is null || b is null) { why = "no conic"; return null; }
        // The target's own timeline time is its elements' epoch; a non-finite value falls back to
        // the current sim time.
        double bEpoch = double.IsFinite(target.TimelineTime) ? target.TimelineTime : world.SimTime;
        // The window is six times the longer period, e.g. 5400 s and 6000 s give 36000 s.
        return RendezvousPredictor.UpcomingPasses(a, world.SimTime, b, bEpoch, world.SimTime,
            Math.Max(a.Period, b.Period) * 6d, 3);
    }

    /// <summary>
    /// Writes one world line, one line per vessel, one line per close same-body pair and one line
    /// per player.
    /// </summary>
    private static void PrintInfo(GameSession session)
    {
        WorldState world = session.World;
        // Invariant formatting keeps '.' as the decimal mark whatever the machine locale, so the
        // lines read the same everywhere.
        GD.Print(FormattableString.Invariant(
            $"MP_ORBIT info t={world.SimTime:0.00} idx={session.Sim.TimeWarp.CommandedIndex} rate={session.Sim.TimeWarp.EffectiveRate:R} sync={session.SyncState} ahead={session.SecondsAheadOfServer:0.0} active={world.ActiveVesselId} resolved={(world.HasActiveVessel ? world.ActiveVessel.Id : "-")} navVessel={world.NavTargetVesselId ?? "-"} navBody={world.NavTargetBodyId ?? "-"} passenger={session.IsPassenger} controlTime={session.CanControlTime} system={world.Galaxy.CurrentSystemId} launchError=[{session.Client?.LastLaunchError ?? "-"}]"));
        foreach (Vessel v in world.Vessels)
        {
            // Height above the body's radius, unlike agl below, which uses the terrain surface
            // altitude.
            double alt = v.State.Position.Length - v.PrimaryBody.Radius;
            int crewCount = 0;
            int mine = 0;
            // Counts crew across every part roster plus any EVA astronaut; mine counts those
            // IsMyCrew accepts.
            foreach (IReadOnlyList<CrewMember> roster in v.State.CrewByPart.Values)
                foreach (CrewMember member in roster)
                {
                    crewCount++;
                    if (session.IsMyCrew(member.Id)) mine++;
                }
            if (v.State.Astronaut is { } eva)
            {
                crewCount++;
                if (session.IsMyCrew(eva.CrewMemberId)) mine++;
            }
            // Radial unit vector; at the body centre it falls back to (0,-1) rather than divide by
            // zero.
            Vec2D up = v.State.Position.Length > 0 ? v.State.Position / v.State.Position.Length : new Vec2D(0, -1);
            // Dot of the heading (sin a, -cos a) with up, clamped against rounding before Acos.
            // The result is in degrees: 0 when the nose points up, 90 when sideways.
            double lean = Math.Acos(Math.Clamp(
                Math.Sin(v.State.Angle) * up.X - Math.Cos(v.State.Angle) * up.Y, -1, 1)) * 180.0 / Math.PI;
            // Atan2(x, -y) is the position's angle from the -Y axis, and times the radius it gives
            // arc length, e.g. (0,-R) gives 0.
            string terrain = FormattableString.Invariant(
                $" agl={v.PrimaryBody.SurfaceAltitudeAt(v.State.Position):0.00} lean={lean:0.0} along={Math.Atan2(v.State.Position.X, -v.State.Position.Y) * v.PrimaryBody.Radius:0.0}");
            GD.Print(FormattableString.Invariant(
                $"MP_ORBIT info   {v.Id} {v.Kind} name=[{v.Name}] body={v.PrimaryBody.Id} alt={alt:0} speed={v.State.Velocity.Length:0.0} remote={v.Remote} ghost={v.Ghost} seeThrough={world.HasActiveVessel && session.DrawnSeeThrough(v, world.ActiveVessel)} clearing={session.ClearingAfterSync(v)} sleeping={v.Sleeping} rails={v.Rails is not null} frozen={v.FrozenByHost} hidden={v.PresentationHidden} owner={session.PlayerNameOf(v) ?? "-"} pilot={session.PilotOf(v) ?? "-"} lease={v.LeaseOwnerId ?? "-"} crew={crewCount} mine={mine} timeline={v.TimelineTime:0.0} parts={v.Blueprint?.Parts.Count ?? 0} omega={v.State.AngularVelocity:R} vel={v.State.Velocity.Length:R} fuel={v.State.TankFuelKg.Values.Sum():0.#}/{v.State.TankFuelKg.Count}{(v.State.Astronaut is { } kerbal ? $" dead={kerbal.IsDead} o2={kerbal.OxygenSeconds:0.0}" : "")}{terrain}"));
        }
        // Visits each unordered pair once, since j starts past i.
        for (int i = 0; i < world.Vessels.Count; i++)
        for (int j = i + 1; j < world.Vessels.Count; j++)
        {
            Vessel a = world.Vessels[i], b = world.Vessels[j];
            if (!ReferenceEquals(a.PrimaryBody, b.PrimaryBody)) continue;
            double centres = (a.State.Position - b.State.Position).Length;
            // Only pairs whose centres are within 200 m are printed.
            if (centres > 200.0) continue;
            GD.Print(FormattableString.Invariant(
                $"MP_ORBIT info   pair {a.Id}+{b.Id} centres={centres:0.00} m penetration={OrbitalContactResolver.HullPenetration(a, b):0.000} m passThrough={OrbitalContactResolver.PassesThrough(world, a.Id, b.Id)} radii={VesselCollisionGeometry.BoundingRadius(a):0.0}/{VesselCollisionGeometry.BoundingRadius(b):0.0} protected={session.SafeZones.IsProtected(a.Id)}/{session.SafeZones.IsProtected(b.Id)} optedOut={session.SafeZones.IsOptedOut(a.Id)}/{session.SafeZones.IsOptedOut(b.Id)}"));
        }
        // Ping is converted from seconds to milliseconds for the log.
        foreach (GameSession.PlayerRow row in session.Players())
            GD.Print(FormattableString.Invariant(
                $"MP_ORBIT info   player {row.Name} id={row.Id} self={row.IsSelf} host={row.IsHost} cohost={row.IsCoHost} outOfSync={row.OutOfSync} ahead={row.SecondsAhead:0.0} away={row.Away} ping={row.PingSeconds * 1000.0:0} ms at={session.PlayerLocation(row.Id)}"));
    }

    /// <summary>True when MP_PLAY_ORBIT_KM holds a positive number.</summary>
    private static bool InOrbit =>
        double.TryParse(OS.GetEnvironment("MP_PLAY_ORBIT_KM"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out double v) && v > 0;

    /// <summary>
    /// All three must hold: a debug build, scenario "orbit" and a non-empty RF_DATA_ROOT.
    /// </summary>
    private static bool Enabled =>
        OS.IsDebugBuild()
        && OS.GetEnvironment("MP_PLAY_SCENARIO") == "orbit"
        && !string.IsNullOrEmpty(OS.GetEnvironment("RF_DATA_ROOT"));

    // The current scene as the Flight scene. The scene swaps, so read it live.
    private FlightScene? Flight => GetTree().CurrentScene as FlightScene;

    /// <summary>
    /// Only the exact string "1" counts; any other value, or none, is false.
    /// </summary>
    private static bool StayAsLanded => OS.GetEnvironment("MP_PLAY_STAY") == "1";
}
