using GarleZa.Core.Maths;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.Tests.Sim;

/// <summary>A blueprint launched from the surface, flown through the simulator as the flight screen
/// ticks it, and the staging and fuel rules that flight rests on.</summary>
[Collection("PartCatalog")]
public sealed class LaunchTests
{
    private readonly SimWorld _parts = new();

    // The stock two-stage stack: Hawk engine, a short tank, stage separator, Kestrel engine (off until
    // staged), tank, probe core; the stage lights the upper engine and fires the separator.
    internal static GridBlueprint TwoStage(bool upperLit, params StageSpec[] stages)
    {
        var rocket = SimWorld.Stack("Two stage",
            SimWorld.Part("eng1", "engine_hawk", 0), SimWorld.Part("tank1", "fuel_tank", 0, 1.6, 0.8),
            SimWorld.Part("sep", "separator", 0), new GridPart(SimWorld.Part("eng2", "engine_kestrel", 0)) { EngineEnabled = upperLit },
            SimWorld.Part("tank2", "fuel_tank", 0, 1.6, 1.6), SimWorld.Part("pod", "command_probe", 0));
        return new GridBlueprint { Name = rocket.Name, Parts = rocket.Parts, Stages = stages };
    }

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
        var world = SimWorld.OnPad(TwoStage(false, Stage("sep", "eng2")), out var vessel);
        var sim = SimWorld.Flight(world);
        sim.Tick(1.0 / 60);
        double pad = SimWorld.Altitude(vessel), lower = Fuel(vessel, "tank1"), upperFull = Fuel(vessel, "tank2");
        Assert.Equal(lower + upperFull, VesselFuel.PropellantKg(vessel), 6);
        double flow = PartCatalog.ByIdRequired("engine_hawk").Engine!.FuelFlowRate;

        sim.Input.PressEngineToggle(vessel.State, ignitionFullThrottle: true);
        SimWorld.Run(sim, 2);
        Assert.True(vessel.State.EngineOn);
        Assert.True(SimWorld.Altitude(vessel) > pad + 10, $"altitude {SimWorld.Altitude(vessel) - pad} m after 2 s");
        // The Hawk's flow from the lower tank only: the separator splits the fuel networks.
        Assert.InRange(Fuel(vessel, "tank1"), lower - 2 * flow * 1.05, lower - 2 * flow * 0.95);
        Assert.Equal(upperFull, Fuel(vessel, "tank2"), 6);

        SimWorld.Run(sim, lower / flow);
        Assert.Equal(0, Fuel(vessel, "tank1"), 6);
        Assert.False(VesselFuel.CanThrust(vessel));
        double before = RadialSpeed(vessel);
        SimWorld.Run(sim, 1);
        // Burnt out: nothing pushes any more; gravity and the air only slow the climb.
        Assert.True(RadialSpeed(vessel) - before < -9.81 * 0.95, $"radial speed change {RadialSpeed(vessel) - before} m/s in 1 s");

        sim.Input.StageNextSeparator = true;
        SimWorld.Run(sim, 0.5);
        Assert.Equal(2, world.Vessels.Count);
        var upper = world.ActiveVessel;
        Assert.NotNull(upper.Blueprint!.ByInstanceId("pod"));
        Assert.Null(upper.Blueprint.ByInstanceId("eng1"));
        Assert.False(upper.State.DisabledEngineIds.Contains("eng2"));
        before = RadialSpeed(upper);
        SimWorld.Run(sim, 2);
        Assert.True(Fuel(upper, "tank2") < upperFull - PartCatalog.ByIdRequired("engine_kestrel").Engine!.FuelFlowRate);
        Assert.True(RadialSpeed(upper) > before, "the upper stage accelerates");
    }

    [Fact]
    public void StagingTakesTheStageQueueBeforeTheLowestSeparator()
    {
        var world = SimWorld.OnPad(TwoStage(false, Stage("eng2")), out var vessel);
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
        var bp = SimWorld.Stack("No engine", SimWorld.Part("tank", "fuel_tank", 0), SimWorld.Part("pod", "command_probe", 0));
        var world = SimWorld.OnPad(bp, out var vessel);
        double fuel = VesselFuel.PropellantKg(vessel);
        var sim = SimWorld.Flight(world);
        sim.Input.PressEngineToggle(vessel.State, ignitionFullThrottle: true);
        sim.Tick(1.0 / 60);
        Assert.False(vessel.State.EngineOn);
        Assert.Equal(fuel, VesselFuel.PropellantKg(vessel), 6);
    }

    /// <summary>Two probe cores of one design standing 8 m apart on no frame, launched as the flight screen's
    /// fresh world launches a design (SetupFreshWorld): each piece spawns 8 m from the other.</summary>
    [Fact]
    public void PiecesOfOneDesignSpawnAsFarApartAsTheyStand()
    {
        var left = SimWorld.Part("a", "command_probe", 0);
        var design = new GridBlueprint { Name = "Pair", Parts = [left, new GridPart(SimWorld.Part("b", "command_probe", 0)) { GridX = left.GridX + 40 }] };
        var world = SavegameAdapter.FreshLaunchWorld(design, "earth");
        Assert.Equal(2, world.Vessels.Count);
        Assert.Equal(8.0, (world.Vessels[0].State.Position - world.Vessels[1].State.Position).Length, 2);
    }

    /// <summary>AssemblyCompiler over the pod set on the tank from a frame at angle 0 and offset 0: the frame
    /// seam is cut and welded back, so the pod's segment rides welded to the tank's, as the frameless stack
    /// is one piece.</summary>
    [Fact]
    public void PodOnAFrameCompilesWeldedToTheTankBelow()
    {
        var bp = SimWorld.Stack("Framed", SimWorld.Part("tank", "fuel_tank", 0), SimWorld.Part("pod", "command_probe", 0));
        Assert.Single(AssemblyCompiler.Compile(bp).Segments);

        var framed = new GridBlueprint
        {
            Name = bp.Name, Parts = [bp.Parts[0], new GridPart(bp.Parts[1]) { FrameId = "f" }],
            Frames = [new BlueprintFrame { Id = "f" }],
        };
        var assembly = AssemblyCompiler.Compile(framed);
        Assert.Equal(2, assembly.Segments.Count);
        Assert.Equal(LinkKind.Fixed, Assert.Single(assembly.Links).Kind);
        var weld = Assert.Single(assembly.Bonds);
        Assert.Equal((BondKind.Weld, "tank", "pod"), (weld.Kind, weld.ParentPartId, weld.ChildPartId));
    }
}
