using GarleZa.Core.Career;
using GarleZa.Core.Missions;
using GarleZa.Core.Sim;
using GarleZa.Core.Training;
using GarleZa.Mods;
using GarleZa.Persistence;
using GarleZa.Tests.Persistence;
using GarleZa.Tests.Sim;

namespace GarleZa.Tests.UI;

/// <summary>The menu screens' jobs (part 014's src/UI) through the core calls they make: a new save from the
/// main menu, the career hub's research, and a training lesson started, resumed and completed.</summary>
[Collection("PartCatalog")]
public sealed class MenuJobTests : IDisposable
{
    private readonly TestData _data = new();

    public void Dispose() => _data.Dispose();

    /// <summary>MainMenu.CreateSave: a sandbox with research switched on, on the home world of its (stock)
    /// content, saved before the flight; Continue then offers the save written last.</summary>
    [Fact]
    public void NewSaveStartsOnTheHomeWorldAndIsTheOneToContinue()
    {
        var store = new SavegameStore(_data.Root);
        var older = store.Save(TestData.Save(TestData.World(out _, out _), "Older"));
        File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddHours(-1));

        var selection = WorldContent.Resolve([], startOfNewWorld: true);
        var draft = Savegame.PreFlight("Fresh", GameMode.Sandbox, VehicleBalance.Standard, 1.0) with
        {
            RequiredMods = selection.Mods,
            Program = ProgramSave.Capture(ProgramSetup.Create(ProgramRules.Sandbox with { Research = true })),
        };
        var fresh = WorldContent.WithContentStart(draft, selection);
        WorldContent.ValidateSavedReferences(fresh, selection.Catalog);
        store.Save(fresh);

        var continued = store.ListWithLastWrite().OrderByDescending(s => s.LastWriteUtc).First().Save;
        Assert.Equal(("Fresh", "earth", true), (continued.Name, continued.StartBodyId, continued.IsPreFlight));
        var world = SavegameAdapter.FromSavegame(continued);
        Assert.Equal(GameMode.Sandbox, world.Progression.Mode);
        Assert.True(world.Progression.Program!.Rules.Research);
    }

    /// <summary>CareerHubScene: the RESEARCH key quotes the technology and runs ProgramActions.Apply on the world
    /// made from the save (ProgramPreviewWorld), then SaveProgram writes the program back.</summary>
    [Fact]
    public void CareerHubBuysResearchWithScienceAndSavesIt()
    {
        var catalog = ProgramResearchCatalog.Stock;
        var first = catalog.All.First(t => t.PrerequisiteIds.Count == 0 && t.ScienceCost > 0);
        var next = catalog.All.First(t => t.PrerequisiteIds.SequenceEqual([first.Id]));
        var world = TestData.World(out _, out _);
        world.Progression.Mode = GameMode.Story;
        world.Progression.Program = new ProgramState(ProgramRules.Career, new ProgramEconomy(funds: 0, science: first.ScienceCost));
        var store = new SavegameStore(_data.Root);
        store.Save(TestData.Save(world, "Career"));

        var save = store.Load("Career");
        var hub = SavegameAdapter.FromSavegame(save);
        hub.Progression.Program = save.Program!.Restore();
        var economy = hub.Progression.Program.Economy;
        Assert.Equal(ProgramResearchRefusal.PrerequisitesMissing, ProgramResearch.Quote(ProgramRules.Career, economy, next.Id).Refusal);
        Assert.True(ProgramResearch.Quote(ProgramRules.Career, economy, first.Id).CanPurchase);

        Assert.True(ProgramActions.Apply(hub, ProgramActionKind.PurchaseResearch, first.Id).Succeeded);
        Assert.False(ProgramActions.Apply(hub, ProgramActionKind.PurchaseResearch, first.Id).Succeeded);
        Assert.Equal(ProgramResearchRefusal.NotEnoughScience,
            ProgramResearch.Quote(ProgramRules.Career, hub.Progression.Program.Economy, next.Id).Refusal);
        store.Save(save with { Program = ProgramSave.Capture(hub.Progression.Program) });

        var bought = store.Load("Career").Program!.Restore().Economy;
        Assert.Equal(0, bought.Science);
        Assert.Contains(first.Id, bought.ResearchedTechnologyIds);
        // A training world keeps no program to spend on.
        hub.Progression.Mode = GameMode.Training;
        Assert.False(ProgramActions.Apply(hub, ProgramActionKind.PurchaseResearch, next.Id).Succeeded);
    }

    /// <summary>TrainingScene: a lesson that starts in flight opens a fresh attempt (StartScenario), LEAVE keeps a
    /// checkpoint that CONTINUE resumes, and the flight scene commits the lesson once its mission is met.</summary>
    [Fact]
    public void TrainingLessonStartsResumesAndCompletes()
    {
        var lesson = TrainingCatalog.Stock.Lessons.First(l => !l.StartsInBuilder && l.Mission.StartKind == MissionStartKind.Scenario);
        Assert.Throws<InvalidOperationException>(() => TrainingSession.BeginGuidedBuild(lesson.Id, _data.Root));

        var session = TrainingSession.StartScenario(lesson.Id, _data.Root);
        Assert.Equal((GameMode.Training, lesson.Id), (session.World.Progression.Mode, session.World.Progression.AcceptedMissionId));
        var sim = new Simulator(session.World, TrainingCatalog.Stock.Missions);
        SimWorld.Run(sim, 0.5);
        session.Leave();

        var resumed = TrainingSession.Resume(lesson.Id, _data.Root);
        Assert.Equal(session.World.SimTime, resumed.World.SimTime, 9);
        Assert.False(resumed.CommitIfCompleted());
        resumed.World.MissionStates = new Dictionary<string, MissionState>
        {
            [lesson.Id] = new() { MissionId = lesson.Id, Status = MissionStatus.Completed },
        };
        Assert.True(resumed.CommitIfCompleted());
        Assert.Contains(lesson.Id, new TrainingStore(_data.Root).LoadProgress().CompletedLessonIds);
        Assert.Throws<InvalidOperationException>(() => TrainingSession.Resume(lesson.Id, _data.Root));
    }
}
