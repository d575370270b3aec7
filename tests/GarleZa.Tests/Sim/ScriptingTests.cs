using GarleZa.Core.Career;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.Tests.Sim;

/// <summary>A flight program installed at launch, as the flight screen installs it, flying its craft
/// through the simulator, or kept on it to be flown by hand.</summary>
[Collection("PartCatalog")]
public sealed class ScriptingTests
{
    private readonly SimWorld _parts = new();

    private static ProgramBlock Act(string id, ActionKind kind, double value = 0) =>
        new(id, ProgramBlockKind.Action, new ProgramAction(kind, value));

    private static FlightProgram OnStart(params ProgramBlock[] blocks) =>
        new("Test", [new ProgramEventStack("start", "Start", ProgramEventKind.OnStart, blocks)]);

    [Fact]
    public void LaunchProgramStagesLightsTheEngineAndSetsTheThrottle()
    {
        // The engine is off until its stage fires.
        var rocket = SimWorld.Rocket();
        rocket = new GridBlueprint
        {
            Name = rocket.Name,
            Parts = [new GridPart(rocket.Parts[0]) { EngineEnabled = false }, rocket.Parts[1], rocket.Parts[2]],
            Stages = [new StageSpec { PartIds = ["eng"], ForceOnIds = new HashSet<string> { "eng" } }],
        };
        var world = SimWorld.OnPad(rocket, out var vessel);
        var sim = SimWorld.Flight(world);
        double full = VesselFuel.PropellantKg(vessel), flow = PartCatalog.ByIdRequired("engine_kestrel").Engine!.FuelFlowRate;
        var program = OnStart(Act("stage", ActionKind.StageNext), Act("light", ActionKind.EngineOn),
            Act("half", ActionKind.SetThrottle, 0.5));

        Assert.True(new FlightProgramLaunch(program, armed: true).InstallOn(world, vessel));
        Assert.IsType<FlightProgramRunner>(vessel.Autopilot);
        SimWorld.Run(sim, 1);

        Assert.Empty(vessel.Stages);
        Assert.False(vessel.State.DisabledEngineIds.Contains("eng"));
        Assert.True(vessel.State.EngineOn);
        Assert.Equal(0.5, vessel.State.Throttle, 9);
        // Half of the engine's flow for most of the second.
        Assert.InRange(VesselFuel.PropellantKg(vessel), full - flow / 2, full - flow / 2 * 0.8);
    }

    [Fact]
    public void DisarmedLaunchKeepsTheProgramOnTheCraftButFliesItByHand()
    {
        var world = SimWorld.OnPad(SimWorld.Rocket(), out var vessel);
        var program = OnStart(Act("light", ActionKind.EngineOn));
        Assert.False(new FlightProgramLaunch(program, armed: false).InstallOn(world, vessel));
        Assert.Same(program, vessel.FlightProgram);
        Assert.Null(vessel.Autopilot);
    }

    [Fact]
    public void ProgramWaitingOnTheCraftsBodyCompilesAsAVesselReading()
    {
        // The body sensor's selection is a body's id, not a part's name.
        var world = SimWorld.OnPad(SimWorld.Rocket(), out var vessel);
        var wait = new ProgramBlock("wait", ProgramBlockKind.WaitUntil,
            condition: ProgramExpression.SensorValue("body", ProgramSensorKind.PrimaryBodyIs));
        Assert.True(new FlightProgramLaunch(OnStart(wait, Act("light", ActionKind.EngineOn)), armed: true).InstallOn(world, vessel));
        SimWorld.Run(SimWorld.Flight(world), 1);
        Assert.True(vessel.State.EngineOn);
    }

    /// <summary>With the comm network on, a crewed capsule without a dish still reads another craft's beacon, as a
    /// program's beacon sensor reads it (CommNetwork.TryReadBeaconFor): only uncrewed probes need a dish and a link.</summary>
    [Fact]
    public void CrewedCapsuleReadsABeaconWithoutADishWhileTheCommNetworkIsOn()
    {
        var world = SimWorld.OnPad(SimWorld.Stack("Capsule", SimWorld.Part("pod", "command_pallas", 0)), out var capsule);
        CrewSeats.SeedIfNeeded(capsule, world);
        world.Progression.Program = new ProgramState(ProgramRules.Career with { CommNetwork = true });
        var sender = new Vessel("sender", capsule.PrimaryBody,
            new VesselState { Position = capsule.State.Position + new Vec2D(0, 100) }, SimWorld.Rocket());
        world.AddVessel(sender);
        sender.Beacon = VesselBeacon.Of(sender, "mark", 7, world.SimTime);

        Assert.True(CommNetwork.Enabled(world));
        Assert.True(CommNetwork.TryReadBeaconFor(world, capsule, sender, out var offset));
        Assert.Equal(100, offset.Length, 6);
    }
}
