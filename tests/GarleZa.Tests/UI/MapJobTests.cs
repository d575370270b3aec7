using GarleZa.Core.Hud;
using GarleZa.Core.Maths;
using GarleZa.Core.Navigation.Manual;
using GarleZa.Core.Orbit;
using GarleZa.Core.Sim;
using GarleZa.Tests.Sim;

namespace GarleZa.Tests.UI;

/// <summary>The map view's jobs (part 001) through the core calls its controller makes: a maneuver node
/// planned on the orbit and its burn, a tap on the drawn trajectory turned into a warp target, and the
/// manual navigation overlay's transfer to a targeted body.</summary>
[Collection("PartCatalog")]
public sealed class MapJobTests
{
    private static readonly double Orbit = SimWorld.EarthRadius + 300_000;

    private readonly SimWorld _parts = new();

    private static KeplerianElements Elements(WorldState world, Vessel vessel) =>
        OrbitSolver.FromStateVector(vessel.State.Position, vessel.State.Velocity, world.EffectiveMu(vessel.PrimaryBody))!;

    /// <summary>MapViewController places the node a quarter orbit ahead, its prograde handle adds delta-v
    /// (ManualManeuverNode.AddDeltaV), the orbit after the burn is drawn from PostBurnState, and the HUD
    /// timeline lists the node with the burn that starts half its length early.</summary>
    [Fact]
    public void ManeuverNodeShowsItsBurnAndTheOrbitAfterIt()
    {
        var world = SimWorld.InOrbit(SimWorld.Rocket(), Orbit, Orbit, 0, out var vessel);
        var elements = Elements(world, vessel);
        double quarter = elements.Period / 4;
        var at = OrbitSolver.StateAtTime(elements, quarter);
        var node = new ManeuverNode
        {
            Id = "node-1", ExecutionTime = world.EvalTime + quarter, PrimaryBodyId = "earth", Prograde = 0, Normal = 0,
            PositionAtNode = at.Position, VelocityAtNode = at.Velocity,
        };
        var burn = ManualManeuverNode.AddDeltaV(node, ManualManeuverNode.HandleDirection(node, ManeuverNodeHandle.Prograde) * 100);
        vessel.UpsertManeuverNode(burn);
        Assert.Equal((100.0, 0.0), (Math.Round(burn.Prograde, 6), Math.Round(burn.Normal, 6)));

        var post = ManualManeuverNode.PostBurnState(burn)!;
        var after = OrbitSolver.FromStateVector(post.Position, post.Velocity, world.EffectiveMu(vessel.PrimaryBody))!;
        double speed = at.Velocity.Length + 100, a = 1 / (2 / Orbit - speed * speed / vessel.PrimaryBody.Mu);
        Assert.Equal(Orbit, after.PeriapsisRadius, 1.0);
        Assert.Equal(2 * a - Orbit, after.ApoapsisRadius, 1.0);

        var timeline = new HudEventTimeline();
        timeline.Refresh(world, vessel, new OrbitSummarySampler().Sample(world, vessel), default);
        Assert.True(timeline.TryFind(HudEventKind.ManeuverNode, out var shown));
        Assert.Equal(burn.ExecutionTime, shown.EvalTime);
        Assert.Equal(100, timeline.NodeDeltaV, 6);
        Assert.Equal(HudEventTimeline.BurnSeconds(vessel, 100), timeline.NodeBurnSeconds);
        Assert.True(timeline.TryFind(HudEventKind.BurnStart, out var start));
        Assert.Equal(burn.ExecutionTime - timeline.NodeBurnSeconds / 2, start.EvalTime, 6);
    }

    /// <summary>MapViewController.TryFindDegenerateTrajectoryTapWarpTarget: the tap lands on the nearest drawn
    /// segment within the tolerance, at the time interpolated along it, never before now; StartOrbitTapWarp
    /// hands that to WarpToPlanner.</summary>
    [Fact]
    public void TapOnThePredictedPathSetsTheWarpTarget()
    {
        var world = SimWorld.InOrbit(SimWorld.Rocket(), Orbit, Orbit, 0, out var vessel);
        var elements = Elements(world, vessel);
        // One sample a minute, drawn at one pixel a kilometre.
        var points = new TimedTrajectoryScreenHit.Point[11];
        for (int i = 0; i < points.Length; i++)
        {
            var p = OrbitSolver.PositionAtTime(elements, 60.0 * i);
            points[i] = new(p * 1e-3, p, 60.0 * i);
        }
        var (from, to) = (points[3], points[4]);
        Vec2D along = to.ScreenPosition - from.ScreenPosition, off = new Vec2D(-along.Y, along.X) * (2 / along.Length);
        var tap = (from.ScreenPosition + to.ScreenPosition) * 0.5 + off;

        TimedTrajectoryScreenHit.Hit hit = default;
        Assert.True(TimedTrajectoryScreenHit.TryFindNearest(points, tap, 10, 0, ref hit));
        Assert.Equal(210, hit.SecondsFromEpoch, 1.0);
        Assert.True(((from.TrajectoryPosition + to.TrajectoryPosition) * 0.5 - hit.TrajectoryPosition).Length < 1);
        Assert.False(TimedTrajectoryScreenHit.TryFindNearest(points, tap, 1, 0, ref hit));
        Assert.False(TimedTrajectoryScreenHit.TryFindNearest(points, tap, 10, 300, ref hit));
        // A path that has not moved yet is one point, hit at its own time.
        Assert.True(TimedTrajectoryScreenHit.TryFindNearest([points[5], points[5]], points[5].ScreenPosition + off, 10, 0, ref hit));
        Assert.Equal(points[5].SecondsFromEpoch, hit.SecondsFromEpoch);

        TimedTrajectoryScreenHit.TryFindNearest(points, tap, 10, 0, ref hit);
        var sim = SimWorld.Flight(world);
        sim.TimeWarp.SetCommandedIndex(TimeWarp.PausedIndex);
        WarpToPlanner.Start(world, sim.TimeWarp, world.EvalTime + hit.SecondsFromEpoch, hit.TrajectoryPosition, vessel.PrimaryBody.Id);
        Assert.Equal(world.EvalTime + hit.SecondsFromEpoch, world.OrbitTapWarpTargetEvalTime);
        Assert.Equal(TimeWarp.RealTimeIndex, sim.TimeWarp.CommandedIndex);
    }

    /// <summary>MapViewController bounds the drawn trajectory at the plan's planning target
    /// (TrajectoryBoundaryTargetBodyId): with the moon targeted from orbit, the flight's plan is the transfer burn to
    /// it, names the moon, and keeps its transfer published on every tick.</summary>
    [Fact]
    public void TheFlightPlanKeepsTheTargetedMoonThroughItsTransferBurn()
    {
        var world = SimWorld.InOrbit(SimWorld.Rocket(), Orbit, Orbit, 0, out _);
        var sim = SimWorld.Flight(world);
        world.NavTargetBodyId = "moon";
        for (int i = 0; i < 10; i++)
        {
            sim.Tick(1.0 / 60);
            Assert.Equal((ManeuverPhase.TransferBurn, "moon"), (world.ManeuverPlan!.NextMove, world.ManeuverPlan.PlanningTargetBodyId));
            Assert.NotNull(world.Transfer);
        }
    }

    /// <summary>ManualNavigationControls' session: with no target it plans nothing; once the moon is the nav
    /// target the next update works out a transfer burn that arrives after it departs; a target craft closing
    /// in on its own orbit is a final approach, whose closest point the map marks.</summary>
    [Fact]
    public void ManualNavigationPlansTheTransferToTheTargetedMoon()
    {
        var world = SimWorld.InOrbit(SimWorld.Rocket(), Orbit, Orbit, 0, out var vessel);
        var session = new ManualNavigationSession(background: false) { Enabled = true };
        var altitudes = new Dictionary<string, double>();
        Assert.True(session.ShowsFor(world));

        session.Update(world, vessel, 1, 1, altitudes);
        Assert.Equal(ManualNavBlock.NoTarget, session.Block);
        Assert.Null(session.Transfer);

        world.NavTargetBodyId = "moon";
        session.Update(world, vessel, 1, 1, altitudes);
        Assert.False(session.Searching);
        Assert.Equal((ManualNavBlock.None, ManualPlanStatus.Planned), (session.Block, session.Status));
        var transfer = session.Transfer!;
        Assert.True(transfer.DepartureTime >= world.EvalTime && transfer.ArrivalTime > transfer.DepartureTime);
        Assert.InRange(transfer.StartDeltaV, 2000, 4000);
        Assert.False(session.FinalApproach);

        // A craft 2 km ahead and 300 m above, 40 m/s slower, is a final approach: the point where the two pass
        // is marked, not a transfer.
        double ahead = 2000 / Orbit;
        var partner = new Vessel("partner", vessel.PrimaryBody, new VesselState
        {
            Position = new Vec2D(Math.Cos(ahead), Math.Sin(ahead)) * (Orbit + 300),
            Velocity = new Vec2D(-Math.Sin(ahead), Math.Cos(ahead)) * (vessel.State.Velocity.Length - 40),
        }, SimWorld.Rocket());
        world.AddVessel(partner);
        world.NavTargetBodyId = null;
        world.NavTargetVesselId = partner.Id;
        session.Update(world, vessel, 1, 1, altitudes);
        Assert.True(session.FinalApproach);
        Assert.Null(session.Transfer);
        Assert.Equal(ManualFinalKind.Closest, ManualApproachPlanner.Classify(session.Closest, 50));
        Assert.InRange(session.Closest.Distance, 100, 500);
        Assert.InRange(session.Closest.Time - world.SimTime, 30, 60);
    }
}
