using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Scripting;
using GarleZa.Core.Sim;

namespace GarleZa.Tests.Sim;

/// <summary>What turns a craft beside its reaction wheels: the control surfaces of its wings, which the pilot's
/// rotation and the SAS hold steer with in the air, RCS nozzles, of which a side-mounted block keeps still
/// those that would blow into its mount, and a thrusting engine's gimbal. The stock wings have no control surface
/// and the stock RCS block no mount, so each of their tests adds its part to the stock roster, as a mod part would be.</summary>
[Collection("PartCatalog")]
public sealed class SteeringTests : IDisposable
{
    private readonly SimWorld _parts = new();

    public void Dispose() => PartCatalog.ResetToStock();

    private static PartDef Stock(string id) => SimWorld.StockParts.Single(p => p.Id == id);

    // A tank and a probe core (no wheel torque) with an elevon on the tail, climbing at 200 m/s through the
    // air 3 km up, nose along its flight.
    private static WorldState Climbing(out Vessel vessel)
    {
        var wing = Stock("wing");
        PartCatalog.ReplaceAll([.. SimWorld.StockParts, wing with
        {
            Id = "test.elevon", Sizes = [], Wing = new WingSpec { LiftAreaM2 = wing.Wing!.LiftAreaM2, ControlDeflectionRad = 0.35 },
        }]);
        var stack = SimWorld.Stack("Glider", SimWorld.Part("tank", "fuel_tank", 0), SimWorld.Part("core", "probe_core", 0));
        var bp = new GridBlueprint
        {
            Name = stack.Name,
            Parts = [.. stack.Parts, new GridPart(SimWorld.Part("elevon", "test.elevon", 0)) { GridX = 4 }],
        };
        var world = SimWorld.OnPad(bp, out vessel);
        vessel.State.Position = new Vec2D(vessel.PrimaryBody.Radius + 3000, 0);
        vessel.State.Velocity = new Vec2D(200, 0);
        return world;
    }

    private static double SpinAfterFullRotation(bool surfaces)
    {
        var world = Climbing(out var vessel);
        if (!surfaces) ControlSurfaceControl.SetEnabled(vessel, "elevon", false);
        var sim = SimWorld.Flight(world);
        sim.Input.Rotation = 1;
        SimWorld.Run(sim, 0.25);
        return vessel.State.AngularVelocity;
    }

    [Fact]
    public void ControlSurfacesTurnTheCraftInTheAirAndTheSasCountsAndTrimsWithThem()
    {
        var world = Climbing(out var vessel);
        var actuators = PoweredFlightIntegrator.SasActuatorAuthorityFor(world, vessel);
        Assert.True(actuators.WingControlAngularAcceleration > 0);
        Assert.Equal(0, actuators.WheelAngularAcceleration);
        // Held 0.2 rad off its flight, the air pushes the craft back, and the surfaces still bite there.
        var trim = PoweredFlightIntegrator.WingTrimAt(vessel, actuators, vessel.State.Angle + 0.2);
        Assert.NotEqual(0, trim.Acceleration);
        Assert.True(trim.Lag > 0);

        ControlSurfaceControl.SetEnabled(vessel, "elevon", false);
        actuators = PoweredFlightIntegrator.SasActuatorAuthorityFor(world, vessel);
        Assert.Equal(0, actuators.WingControlAngularAcceleration);
        Assert.Equal((0.0, 0.0), PoweredFlightIntegrator.WingTrimAt(vessel, actuators, vessel.State.Angle + 0.2));

        // The pilot's full rotation turns the craft through its surfaces; without them nothing turns it.
        double steered = SpinAfterFullRotation(true), loose = SpinAfterFullRotation(false);
        Assert.True(steered > 10 * Math.Abs(loose), $"spin {steered} rad/s with the surfaces, {loose} without");
    }

    /// <summary>SasControlResolver latching a hold on the turning glider leads it by the swing its surfaces need to stop
    /// the turn; between stars no air reaches them, and with nothing else to turn the craft there is no lead.</summary>
    [Fact]
    public void BetweenStarsTheControlSurfacesGiveTheSasNoAuthority()
    {
        static double Lead(bool betweenStars)
        {
            var world = Climbing(out var vessel);
            if (betweenStars)
                world.Galaxy.PutInterstellar(new InterstellarVesselState { VesselId = vessel.Id, DepartedSystemId = "sol" });
            vessel.State.SasEnabled = true;
            vessel.State.AngularVelocity = 0.2;
            SasControlResolver.Tick(world, vessel, new ControlInput(), true, 1.0 / 60, null);
            return vessel.State.SasTargetAngle - vessel.State.Angle;
        }

        Assert.True(Lead(false) > 0);
        Assert.Equal(0, Lead(true));
    }

    /// <summary>The stock lifter has no wheels and no RCS on: coasting, the pilot's rotation turns nothing; thrusting, the
    /// flight step swings the Kestrel's gimbal (ThrustGimbal.PredictTorqueCancel) and the swing turns the craft, and the
    /// GimbalAngle program sensor reads the engine off its centre.</summary>
    [Fact]
    public void ThrustingEngineTurnsTheCraftWithItsGimbalUnderThePilotsRotation()
    {
        double orbit = SimWorld.EarthRadius + 300_000;
        var sim = SimWorld.Flight(SimWorld.InOrbit(SimWorld.Rocket(), orbit, orbit, 0, out var vessel));
        var engine = vessel.Blueprint!.ByInstanceId("eng")!;
        var def = PartCatalog.ByIdRequired("engine_kestrel");
        sim.Input.Rotation = -1;
        SimWorld.Run(sim, 0.25);
        Assert.Equal(0, vessel.State.AngularVelocity);

        sim.Input.PressEngineToggle(vessel.State, ignitionFullThrottle: true);
        SimWorld.Run(sim, 0.25);
        Assert.True(vessel.State.AngularVelocity < -0.1, $"spin {vessel.State.AngularVelocity} rad/s under thrust");
        Assert.True(ProgramPartSensors.TryRead(ProgramSensorKind.GimbalAngle, vessel, engine, def, out double swing));
        Assert.True(swing > EngineGimbal.CentreRad(engine, def), $"gimbal {swing} rad");
    }

    [Fact]
    public void SideMountedRcsKeepsStillTheNozzlesThatBlowIntoItsMount()
    {
        var block = Stock("rcs_2_3");
        // Mounted by its left face: the nozzle pushing right blows its exhaust into the hull.
        PartCatalog.ReplaceAll([.. SimWorld.StockParts, block with
        {
            Id = "test.side-rcs",
            Attachments = [new AttachmentPoint { Id = "mount", Position = new Vec2D(-0.2, 0), Facing = new Vec2D(-1, 0) }],
            Rcs = new RcsSpec(block.Rcs!)
            {
                Nozzles =
                [
                    new RcsNozzle { Position = new Vec2D(0.2, 0), ThrustDirection = new Vec2D(1, 0), MaxThrust = 500 },
                    new RcsNozzle { Position = new Vec2D(0.2, 0), ThrustDirection = new Vec2D(-1, 0), MaxThrust = 500 },
                    new RcsNozzle { Position = new Vec2D(0, 0.3), ThrustDirection = new Vec2D(0, 1), MaxThrust = 500 },
                ],
            },
        }]);
        var tank = SimWorld.Part("tank", "fuel_tank", 0);
        var bp = new GridBlueprint
        {
            Parts =
            [
                tank, new GridPart(SimWorld.Part("side", "test.side-rcs", 4)) { GridX = 4 },
                new GridPart(SimWorld.Part("block", "rcs_2_3", 10)) { GridX = 4 },
            ],
        };

        var units = VesselBlueprintRuntimeInfo.Of(bp).RcsNozzleParts;
        Assert.Equal([1, 2], units.Single(u => u.InstanceId == "side").Nozzles.Select(n => n.Index));
        Assert.Equal([0, 1], units.Single(u => u.InstanceId == "block").Nozzles.Select(n => n.Index));
    }

    /// <summary>A powered RCS block firing in orbit draws its power: the flight step keeps the nozzles' intensities,
    /// which the power balance the HUD shows (ElectricSource's published net) charges at the block's draw.</summary>
    [Fact]
    public void FiringPoweredRcsShowsItsDrawInThePowerBalance()
    {
        var sim = IonRcsTugInOrbit(out var vessel);
        SimWorld.Run(sim, 0.1);
        double idle = vessel.State.LastElectricNetKw;
        // Across the screen is along the block's nozzles, for a craft with its nose along its orbit.
        sim.Input.RcsTranslateX = 1;
        SimWorld.Run(sim, 0.1);
        Assert.Equal(idle - 12, vessel.State.LastElectricNetKw, 6);
        sim.Input.RcsTranslateX = 0;
        SimWorld.Run(sim, 0.1);
        Assert.Equal(idle, vessel.State.LastElectricNetKw, 6);
    }

    /// <summary>A tug in a 300 km orbit whose RCS block draws 12 kW, with RCS on.</summary>
    private static Simulator IonRcsTugInOrbit(out Vessel vessel)
    {
        var block = Stock("rcs_2_3");
        PartCatalog.ReplaceAll([.. SimWorld.StockParts, block with
        {
            Id = "test.ion-rcs", Rcs = new RcsSpec(block.Rcs!) { ElectricDrawKw = 12 },
        }]);
        var bp = SimWorld.Stack("Tug", SimWorld.Part("tank", "fuel_tank", 0, 1.6, 0.8),
            SimWorld.Part("battery", "battery_slim", 0), SimWorld.Part("rcs", "test.ion-rcs", 0), SimWorld.Part("core", "command_probe", 0));
        double orbit = SimWorld.EarthRadius + 300_000;
        var sim = SimWorld.Flight(SimWorld.InOrbit(bp, orbit, orbit, 0, out vessel));
        vessel.State.RcsEnabled = true;
        return sim;
    }

    /// <summary>A powered RCS block whose battery holds half a step's draw pushes half as hard that step: the flight
    /// step sums the nozzles' force as RcsResources.Apply scaled them for the charge there was.</summary>
    [Fact]
    public void StarvedRcsPushesOnlyAsTheChargeLetsItFire()
    {
        Vec2D Velocity(double translate, double chargeKwh)
        {
            var sim = IonRcsTugInOrbit(out var vessel);
            vessel.State.BatteryChargeKwh["battery"] = chargeKwh;
            sim.Input.RcsTranslateX = translate;
            sim.Tick(1.0 / 60);
            return vessel.State.Velocity;
        }
        // One 60 Hz step at 12 kW draws 12 / 60 / 3600 kWh.
        double step = 12.0 / 60 / 3600;
        var coast = Velocity(0, 1);
        double full = (Velocity(1, 1) - coast).Length, starved = (Velocity(1, step / 2) - coast).Length;
        Assert.InRange(starved / full, 0.4, 0.6);
    }
}
