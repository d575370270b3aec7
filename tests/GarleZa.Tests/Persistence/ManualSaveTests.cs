/*
 * Checks manual saves kept per world: one is written, found, listed, loaded and deleted under its
 * world's name, and renaming or deleting the world through SavegameStore carries its manual saves
 * along. Both stores work under the same temporary root.
 */
using GarleZa.Persistence;

namespace GarleZa.Tests.Persistence;

/// <summary>Manual saves of a world through ManualSaveStore, as the save prompt and the manual-save picker use
/// it, and how they follow their world through SavegameStore.</summary>
[Collection("PartCatalog")]
public sealed class ManualSaveTests : IDisposable
{
    private readonly TestData _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public void ManualSaveIsListedLoadedAndDeleted()
    {
        var world = TestData.World(out _, out _);
        // A distinct sim time, so the round trip can be checked after the load.
        world.SimTime = 600;
        var store = new ManualSaveStore(_data.Root);

        Assert.False(store.Exists("Voyage", "Before Moon burn"));
        store.Save("Voyage", "Before Moon burn", TestData.Save(world, "Before Moon burn"));
        Assert.True(store.Exists("Voyage", "Before Moon burn"));

        var entry = Assert.Single(store.List("Voyage"));
        Assert.Equal("Before Moon burn", entry.DisplayName);
        Assert.Empty(store.List("Other world"));
        // Save and Exists take the display name, while Load and Delete take the listed entry's
        // FileName.
        Assert.Equal(600, store.Load("Voyage", entry.FileName)!.SimTime);
        Assert.Null(store.LoadWarning);

        store.Delete("Voyage", entry.FileName);
        Assert.Empty(store.List("Voyage"));
        // Loading a deleted save gives null rather than throwing.
        Assert.Null(store.Load("Voyage", entry.FileName));
    }

    [Fact]
    public void ManualSavesMoveWithARenamedWorldAndGoWithADeletedOne()
    {
        var world = TestData.World(out _, out _);
        var worlds = new SavegameStore(_data.Root);
        var manual = new ManualSaveStore(_data.Root);
        // The world itself must be stored so that Rename and Delete find it.
        worlds.Save(TestData.Save(world, "Voyage"));
        manual.Save("Voyage", "Checkpoint", TestData.Save(world, "Checkpoint"));

        worlds.Rename("Voyage", "Odyssey");
        Assert.Empty(manual.List("Voyage"));
        Assert.Equal("Checkpoint", Assert.Single(manual.List("Odyssey")).DisplayName);
        Assert.Equal("Odyssey", worlds.Load("Odyssey").Name);

        worlds.Delete("Odyssey");
        Assert.False(worlds.Exists("Odyssey"));
        // Deleting the world also removed its manual saves.
        Assert.Empty(manual.List("Odyssey"));
    }
}
