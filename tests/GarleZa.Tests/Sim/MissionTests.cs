/*
 * Checks the simulator's mission pass in Story mode against a craft already in a 200 km circular
 * orbit of the earth. Each test builds its world and simulator through Story, ticks, then reads
 * world.MissionStates and world.Progression.
 */
using GarleZa.Core.Missions;
using GarleZa.Core.Sim;

namespace GarleZa.Tests.Sim;

/// <summary>A story mission met in flight: the simulator's mission pass marks it done, counts it
/// once and lets go of it as the accepted mission.</summary>
[Collection("PartCatalog")]
public sealed class MissionTests
{
    private readonly SimWorld _parts = new();

    /// <summary>
    /// The single objective asks for a periapsis at least 70 km up, which Story's orbit always
    /// meets, so only prerequisites or phases can hold a mission back.
    /// </summary>
    private static MissionDef Orbit(string id, params string[] prerequisites) => new()
    {
        Id = id, Title = "Orbit", Summary = "Reach orbit",
        Objectives = [new AchieveOrbitObjective { Id = "orbit", BodyId = "earth", MinPeriapsisAltitudeMetres = 70_000 }],
        PrerequisiteIds = prerequisites,
    };

    private static (WorldState World, Simulator Sim) Story(params MissionDef[] missions)
    {
        // Passing r as both apsides makes the orbit circular, 200 km above the surface.
        double r = SimWorld.EarthRadius + 200_000;
        var world = SimWorld.InOrbit(SimWorld.Rocket(), r, r, 0, out _);
        world.Progression.Mode = GameMode.Story;
        return (world, new Simulator(world, new MissionCatalog(missions)));
    }

    [Fact]
    public void OrbitMissionIsCompletedCountedOnceAndReleased()
    {
        var (world, sim) = Story(Orbit("first_orbit"));
        world.Progression.AcceptedMissionId = "first_orbit";
        sim.Tick(1.0 / 60);

        var state = world.MissionStates["first_orbit"];
        Assert.True(state.IsCompleted);
        Assert.Equal(1, state.CompletionCount);
        Assert.Null(world.Progression.AcceptedMissionId);
        Assert.Contains(world.SimEvents, e => e is MissionCompletedEvent { MissionId: "first_orbit" });

        // Another second of ticks leaves the count at 1: the completed, released mission is not
        // counted again.
        SimWorld.Run(sim, 1);
        Assert.Equal(1, world.MissionStates["first_orbit"].CompletionCount);
    }

    [Fact]
    public void MissionWaitsForItsPrerequisiteEvenWhenItsObjectiveIsMet()
    {
        // "second" is listed before its prerequisite "first": the first tick completes only
        // "first", and "second" completes on the next tick.
        var (world, sim) = Story(Orbit("second", "first"), Orbit("first"));
        sim.Tick(1.0 / 60);
        Assert.True(world.MissionStates["first"].IsCompleted);
        Assert.False(world.MissionStates["second"].IsCompleted);

        sim.Tick(1.0 / 60);
        Assert.True(world.MissionStates["second"].IsCompleted);
    }

    [Fact]
    public void MissionSavedAtAPhasePastItsLastStillCompletes()
    {
        var def = new MissionDef
        {
            Id = "phased", Title = "Orbit", Summary = "Reach orbit", Objectives = [],
            Phases = [new MissionPhaseDef { Id = "reach", Title = "Reach orbit", Objectives = Orbit("x").Objectives }],
        };
        var (world, sim) = Story(def);
        world.Progression.AcceptedMissionId = "phased";
        // Saved while the mission still had three phases.
        world.MissionStates = new Dictionary<string, MissionState> { ["phased"] = new() { MissionId = "phased", CurrentPhaseIndex = 2 } };
        // The saved phase index 2 lies past the only phase (index 0), yet the tick still completes
        // the mission and records "reach".
        sim.Tick(1.0 / 60);

        Assert.True(world.MissionStates["phased"].IsCompleted);
        Assert.Contains("reach", world.MissionStates["phased"].CompletedPhaseIds);
    }
}
