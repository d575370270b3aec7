using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;

namespace GarleZa.Tests.Sim;

/// <summary>A blueprint launched from the surface, flown through the simulator as the flight screen
/// ticks it, and the staging and fuel rules that flight rests on.</summary>
[Collection("PartCatalog")]
public sealed class LaunchTests : IDisposable
{
    private readonly SimWorld _parts = new();

    public void Dispose() => _parts.Dispose();

    // Engine, tank, decoupler, second engine (off until staged), tank, pod; the stage lights the
    // upper engine and fires the decoupler.
    private static GridBlueprint TwoStage(params StageSpec[] stages) => new()
    {
        Name = "Two stage",
        Parts =
        [
            SimWorld.Part("eng1", SimWorld.Engine, 0), SimWorld.Part("tank1", SimWorld.Tank, 10),
            SimWorld.Part("dec", SimWorld.Decoupler, 26),
            new GridPart(SimWorld.Part("eng2", SimWorld.Engine, 28)) { EngineEnabled = false },
            SimWorld.Part("tank2", SimWorld.Tank, 38), SimWorld.Part("pod", SimWorld.Pod, 54),
        ],
        Stages = stages,
    };

    private static StageSpec Stage(params string[] ids) => new() { PartIds = ids, ForceOnIds = new HashSet<string>(ids) };

    private static double Fuel(Vessel vessel, string tank) => vessel.State.TankFuelKg[tank];

    private static double RadialSpeed(Vessel vessel)
    {
        Vec2D p = vessel.State.Position, v = vessel.State.Velocity;
        return (p.X * v.X + p.Y * v.Y) / p.Length;
    }

    [Fact]
    public void RocketClimbsUnderThrustCoastsAtBurnoutThenStagesAndBurnsAgain()
    {
        var world = SimWorld.OnPad(TwoStage(Stage("dec", "eng2")), out var vessel);
        var sim = SimWorld.Flight(world);
        double pad = SimWorld.Altitude(vessel);
        Assert.Equal(480, VesselFuel.PropellantKg(vessel), 6);

        sim.Input.PressEngineToggle(vessel.State, ignitionFullThrottle: true);
        SimWorld.Run(sim, 4);
        Assert.True(vessel.State.EngineOn);
        Assert.True(SimWorld.Altitude(vessel) > pad + 50, $"altitude {SimWorld.Altitude(vessel) - pad} m after 4 s");
        // 30 kg/s from the lower tank only: the decoupler splits the fuel networks.
        Assert.InRange(Fuel(vessel, "tank1"), 240 - 4 * 30 * 1.05, 240 - 4 * 30 * 0.95);
        Assert.Equal(240, Fuel(vessel, "tank2"), 6);

        SimWorld.Run(sim, 5);
        Assert.Equal(0, Fuel(vessel, "tank1"), 6);
        Assert.False(VesselFuel.CanThrust(vessel));
        double before = RadialSpeed(vessel);
        SimWorld.Run(sim, 1);
        // Burnt out: the stack only falls back, at about g.
        Assert.Equal(-9.81, RadialSpeed(vessel) - before, 0.3);

        sim.Input.StageNextSeparator = true;
        SimWorld.Run(sim, 0.5);
        Assert.Equal(2, world.Vessels.Count);
        var upper = world.ActiveVessel;
        Assert.NotNull(upper.Blueprint!.ByInstanceId("pod"));
        Assert.Null(upper.Blueprint.ByInstanceId("eng1"));
        Assert.False(upper.State.DisabledEngineIds.Contains("eng2"));
        before = RadialSpeed(upper);
        SimWorld.Run(sim, 2);
        Assert.True(Fuel(upper, "tank2") < 240 - 2 * 30 * 0.95);
        Assert.True(RadialSpeed(upper) > before, "the upper stage accelerates");
    }

    [Fact]
    public void StagingTakesTheStageQueueBeforeTheLowestSeparator()
    {
        var world = SimWorld.OnPad(TwoStage(Stage("eng2")), out var vessel);
        var sim = SimWorld.Flight(world);
        Assert.True(vessel.State.DisabledEngineIds.Contains("eng2"));

        sim.Input.StageNextSeparator = true;
        sim.Tick(1.0 / 60);
        Assert.False(vessel.State.DisabledEngineIds.Contains("eng2"));
        Assert.Empty(vessel.Stages);
        Assert.Single(world.Vessels);

        sim.Input.StageNextSeparator = true;
        sim.Tick(1.0 / 60);
        Assert.Equal(2, world.Vessels.Count);
    }

    [Fact]
    public void EngineKeyIsRefusedOnACraftWithoutEngines()
    {
        var bp = new GridBlueprint { Name = "No engine", Parts = [SimWorld.Part("tank", SimWorld.Tank, 0), SimWorld.Part("pod", SimWorld.Pod, 16)] };
        var world = SimWorld.OnPad(bp, out var vessel);
        var sim = SimWorld.Flight(world);
        sim.Input.PressEngineToggle(vessel.State, ignitionFullThrottle: true);
        sim.Tick(1.0 / 60);
        Assert.False(vessel.State.EngineOn);
        Assert.Equal(240, VesselFuel.PropellantKg(vessel), 6);
    }
}
