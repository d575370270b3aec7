using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;

namespace GarleZa.Tests.Sim;

/// <summary>The flight controls (part 011) as they reach the simulation's control input: the throttle bar,
/// the SAS dial's mode requests, the warp keys and the staging panel's edits and fire key.</summary>
[Collection("PartCatalog")]
public sealed class FlightControlTests
{
    private static readonly double Orbit = SimWorld.EarthRadius + 300_000;

    private readonly SimWorld _parts = new();

    private static Simulator Circling(out Vessel vessel) =>
        SimWorld.Flight(SimWorld.InOrbit(SimWorld.Rocket(), Orbit, Orbit, 0, out vessel));

    [Fact]
    public void ThrottleBarAndSasDialReachTheCraft()
    {
        var sim = Circling(out var vessel);
        void Press(Action<ControlInput> key) { key(sim.Input); sim.Tick(1.0 / 60); }

        Press(input => input.ThrottleAbsolute = 1.5);
        Assert.Equal(1.0, vessel.State.Throttle);
        Press(input => input.ThrottleAbsolute = 0.4);
        Assert.Equal(0.4, vessel.State.Throttle, 9);

        // A triangle engages SAS on its mode; the same one again drops back to holding the attitude.
        Press(input => input.SasModeRequest = SasHoldMode.Prograde);
        Assert.Equal((true, SasHoldMode.Prograde, true), (vessel.State.SasEnabled, vessel.State.SasMode, vessel.State.SasTargetValid));
        Press(input => input.SasModeRequest = SasHoldMode.Prograde);
        Assert.Equal((true, SasHoldMode.Hold), (vessel.State.SasEnabled, vessel.State.SasMode));
        // Off switches SAS off, with no target left to hold, and asking again keeps it off.
        for (int i = 0; i < 2; i++)
        {
            Press(input => input.SasModeRequest = SasHoldMode.Off);
            Assert.Equal((false, SasHoldMode.Hold, false), (vessel.State.SasEnabled, vessel.State.SasMode, vessel.State.SasTargetValid));
        }
    }

    [Fact]
    public void WarpStepsUpToTheCapOfWhatTheCraftIsDoing()
    {
        var sim = Circling(out var vessel);
        for (int i = 0; i < 10; i++) sim.TimeWarp.PilotStep(1);
        sim.Tick(1.0 / 60);
        Assert.Equal(10, sim.TimeWarp.CommandedIndex);
        Assert.Equal(TimeWarpClampReason.None, sim.TimeWarp.ClampReason);
        Assert.Equal(sim.TimeWarp.RateAt(10), sim.TimeWarp.EffectiveRate);

        // The engine lights only at a rate the physical controls work at; a burn then caps the warp and
        // the commanded rung stays down once the engine is off.
        sim.Input.PressEngineToggle(vessel.State, ignitionFullThrottle: true);
        sim.Tick(1.0 / 60);
        Assert.False(vessel.State.EngineOn);
        for (int i = 0; i < 10; i++) sim.TimeWarp.PilotStep(-1);
        sim.Input.PressEngineToggle(vessel.State, ignitionFullThrottle: true);
        sim.Tick(1.0 / 60);
        Assert.True(vessel.State.EngineOn);
        for (int i = 0; i < 10; i++) sim.TimeWarp.PilotStep(1);
        sim.Tick(1.0 / 60);
        Assert.Equal(TimeWarpClampReason.Thrust, sim.TimeWarp.ClampReason);
        int capped = sim.TimeWarp.CommandedIndex;
        Assert.InRange(capped, TimeWarp.RealTimeIndex + 1, 9);
        sim.Input.EngineForceOff = true;
        sim.Tick(1.0 / 60);
        Assert.Equal((TimeWarpClampReason.None, capped), (sim.TimeWarp.ClampReason, sim.TimeWarp.CommandedIndex));

        // In the air the atmosphere caps it; a craft resting on the pad is not held back.
        var air = SimWorld.Flight(SimWorld.InOrbit(SimWorld.Rocket(), SimWorld.EarthRadius + 20_000, Orbit, 0, out _));
        var pad = SimWorld.Flight(SimWorld.OnPad(SimWorld.Rocket(), out _));
        foreach (var flight in new[] { air, pad })
        {
            for (int i = 0; i < 10; i++) flight.TimeWarp.PilotStep(1);
            flight.Tick(1.0 / 60);
        }
        Assert.Equal((TimeWarp.AtmosphereMaxIndex, TimeWarpClampReason.Atmosphere), (air.TimeWarp.CommandedIndex, air.TimeWarp.ClampReason));
        Assert.Equal(10, pad.TimeWarp.CommandedIndex);
    }

    /// <summary>StagingPanelController commits each edit through StageEdit.Apply and the fire key of a card sets
    /// ActivateStageIndex: the reordered separator stage fires first.</summary>
    [Fact]
    public void StagingPanelReordersTheStagesAndFiresTheChosenOne()
    {
        var rocket = LaunchTests.TwoStage(false,
            new StageSpec { PartIds = ["eng2"], ForceOnIds = new HashSet<string> { "eng2" } },
            new StageSpec { PartIds = ["sep"] });
        var world = SimWorld.OnPad(rocket, out var vessel);
        var sim = SimWorld.Flight(world);

        var swapped = StageEdit.SwapWithNext(0).Apply(vessel.Stages, vessel.Blueprint!);
        Assert.Equal(["sep", "eng2"], swapped!.Select(s => s.PartIds.Single()));
        Assert.Equal(["eng2"], vessel.Stages[0].PartIds); // the panel's list is left alone until it commits
        // Edits with nothing to act on are refused whole.
        Assert.Null(StageEdit.SwapWithNext(1).Apply(vessel.Stages, vessel.Blueprint!));
        Assert.Null(StageEdit.Delete(2).Apply(vessel.Stages, vessel.Blueprint!));
        Assert.Null(StageEdit.TogglePart(0, "tank1").Apply(vessel.Stages, vessel.Blueprint!));
        vessel.Stages = swapped;

        sim.Input.ActivateStageIndex = 0;
        sim.Tick(1.0 / 60);
        Assert.Equal(2, world.Vessels.Count);
        var upper = world.ActiveVessel;
        Assert.Equal(["eng2"], upper.Stages.Single().PartIds);
        Assert.True(upper.State.DisabledEngineIds.Contains("eng2"));
    }

    /// <summary>SimulationLoadGovernor, which holds the flight scene's warp to what the machine can tick: a first tick
    /// timed at zero wall time must not leave it blind, so heavy ticks after it still cap the warp.</summary>
    [Fact]
    public void WarpLoadGovernorStillCapsAfterAFirstTickTimedAtZero()
    {
        var governor = new SimulationLoadGovernor();
        governor.Begin(1.0 / 60, 8);
        governor.End(8.0 / 60, 0);
        for (int i = 0; i < 10; i++)
        {
            governor.Begin(1.0 / 60, 8);
            governor.End(8.0 / 60, 0.05);
        }
        Assert.True(governor.Begin(1.0 / 60, 8) < 8.0 / 60);
    }
}
