using System.Text.Json.Nodes;
using GarleZa.Core.Career;
using GarleZa.Core.Sim;
using GarleZa.Persistence;
using GarleZa.Tests.Sim;

namespace GarleZa.Tests.Persistence;

/// <summary>A world captured by SavegameAdapter and kept by SavegameStore, as the flight screen autosaves it and
/// the main menu reads it; its restore points; and the migration and refusal rules of a load.</summary>
[Collection("PartCatalog")]
public sealed class SavegameTests : IDisposable
{
    private readonly TestData _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public void SavedWorldLoadsBackWithItsVesselsTimeAndCareer()
    {
        var world = TestData.World(out var pad, out var orbiter);
        world.SimTime = 4321.5;
        var career = world.Progression;
        career.Mode = GameMode.Story;
        career.Program = new ProgramState(ProgramRules.Career, new ProgramEconomy(funds: 42_000, science: 17));
        career.ResearchXp = 120;
        career.LaunchCount = 3;
        career.EarnedBadgeIds.Add("first-orbit");
        career.LandedBodyIds.Add("moon");

        new SavegameStore(_data.Root).Save(TestData.Save(world, "Voyage"));
        var save = new SavegameStore(_data.Root).Load("Voyage");

        Assert.Equal(4321.5, save.SimTime);
        Assert.Equal(pad.Id, save.ActiveVesselId);
        Assert.Equal(new[] { orbiter.Id, pad.Id }, save.Vessels.Select(v => v.Id).Order());
        var back = save.Vessels.Single(v => v.Id == orbiter.Id);
        Assert.Equal((orbiter.State.Position, orbiter.State.Velocity), (back.Position, back.Velocity));
        // The kind is written under its one name, as the first saves wrote it.
        Assert.Equal("Player", back.Kind);
        Assert.Equal(new[] { "eng", "tank", "pod" }, back.Blueprint.Parts.Select(p => p.InstanceId));
        Assert.Equal(("story", 2, 120, 3), (save.Mode, save.CareerVersion, save.ResearchXp, save.LaunchCount));
        var program = save.Program!.Restore();
        Assert.Equal((42_000L, 17), (program.Economy.Funds, program.Economy.Science));
        Assert.Contains("first-orbit", save.EarnedBadgeIds);
        Assert.Contains("moon", save.LandedBodyIds);
    }

    /// <summary>A v60 story save from before the mode, career-version and launch-count keys: it loads as a
    /// career (story, version 2), its XP comes from researchEarned, its launch count is estimated, and the
    /// career migration gives it a program funded from that XP.</summary>
    [Fact]
    public void OldStorySaveMigratesToACareerWithItsEarnedResearch()
    {
        var store = new SavegameStore(_data.Root);
        var path = store.Save(TestData.Save(TestData.World(out _, out _), "Old career"));
        var root = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        foreach (var key in new[] { "mode", "careerVersion", "program", "researchXp", "launchCount", "worldInitialized",
                     "terrainGeneration", "decalImages" })
            root.Remove(key);
        root["schemaVersion"] = 60;
        root["researchEarned"] = 40;
        root["acceptedMissionId"] = "reach-orbit";
        File.WriteAllText(path, root.ToJsonString());

        var save = store.Load("Old career");
        Assert.Equal(("story", 2, 40), (save.Mode, save.CareerVersion, save.ResearchXp));
        Assert.True(save.WorldInitialized);
        // Two flown rockets of two launches count as two.
        Assert.Equal(2, save.LaunchCount);

        // FromSavegame's first step: the story save gains a career program funded from that XP.
        var upgraded = CareerProgramMigration.Upgrade(save);
        Assert.Equal(40, upgraded.Program!.Restore().Economy.Science);
        Assert.Null(upgraded.AcceptedMissionId);
        Assert.Same(upgraded, CareerProgramMigration.Upgrade(upgraded));
    }

    public static TheoryData<string, string> Refusals => new()
    {
        { "", "damaged" },
        { """{ "schemaVersion": 102 }""", "newer version" },
    };

    /// <summary>A save the game cannot trust is refused with a SavegameCodecException (which the menu shows) and
    /// left out of the world list; an empty patch stands for a file cut off mid-write.</summary>
    [Theory]
    [MemberData(nameof(Refusals))]
    public void DamagedOrForeignSaveIsRefusedAndLeftOutOfTheList(string patch, string reason)
    {
        var store = new SavegameStore(_data.Root);
        var path = store.Save(TestData.Save(TestData.World(out _, out _), "Bad"));
        var text = File.ReadAllText(path);
        if (patch.Length == 0) text = text[..(text.Length / 2)];
        else
        {
            var root = JsonNode.Parse(text)!.AsObject();
            foreach (var (key, value) in JsonNode.Parse(patch)!.AsObject()) root[key] = value?.DeepClone();
            text = root.ToJsonString();
        }
        File.WriteAllText(path, text);

        var error = Assert.Throws<SavegameCodecException>(() => store.Load("Bad"));
        Assert.Contains(reason, error.Message, StringComparison.OrdinalIgnoreCase);
        Assert.Empty(store.List());
    }

    [Fact]
    public void WorldAwaitingItsMultiplayerJourneyIsRefusedAlone()
    {
        var save = TestData.Save(TestData.World(out _, out _), "Shared") with { AuthorityRestartRequired = true };

        Assert.Throws<InvalidDataException>(() => SavegameAdapter.FromSavegame(save));
        Assert.Throws<InvalidDataException>(() => save.ForSingleplayer());
    }

    /// <summary>A career world still stored under its legacy filename ("Voyage:2" as "Voyage_2.json") saves
    /// its next launch, and only the launched world is left under the name.</summary>
    [Fact]
    public void LaunchOfAWorldKeptUnderItsLegacyFilenameIsSaved()
    {
        var world = TestData.World(out _, out _);
        world.Progression.Mode = GameMode.Story;
        world.Progression.Program = new ProgramState(ProgramRules.Career, new ProgramEconomy(funds: 42_000, science: 17));
        var before = TestData.Save(world, "Voyage:2");
        var store = new SavegameStore(_data.Root);
        var path = store.Save(before);
        File.Move(path, Path.Combine(Path.GetDirectoryName(path)!, "Voyage_2.json"));

        var launched = store.SaveProgramLaunch(before, before with { NextLaunchOrdinal = before.NextLaunchOrdinal + 1 });

        Assert.Equal(launched.NextLaunchOrdinal, store.Load("Voyage:2").NextLaunchOrdinal);
        Assert.Single(store.List());
    }

    /// <summary>A capsule whose whole crew died (CrewCasualties.KillAll) is saved with its seats empty: the
    /// capture seeds crew only into parts with no crew entry, so nobody is seated in the dead crew's place.</summary>
    [Fact]
    public void CapsuleWhoseCrewDiedIsSavedWithItsSeatsEmpty()
    {
        var world = SimWorld.OnPad(SimWorld.Stack("Capsule", SimWorld.Part("pod", "command_pallas", 0)), out var capsule);
        CrewSeats.SeedIfNeeded(capsule, world);
        Assert.True(CrewSeats.TotalCount(capsule.State) > 0);
        CrewCasualties.KillAll(world, capsule, "impact", wasActive: true);

        var save = TestData.Save(world, "Lost");

        Assert.Empty(save.Vessels.Single().CrewByPart!["pod"]);
    }
}
