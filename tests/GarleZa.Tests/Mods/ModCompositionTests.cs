using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods;
using GarleZa.Mods.Codec;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.Tests.Persistence;
using static GarleZa.Tests.Mods.ModFolders;

namespace GarleZa.Tests.Mods;

/// <summary>Installed mods enabled for a world (WorldContent, as a dedicated server's new world does) or applied by ModManager
/// (as the Mods screen and Body Studio do) and published into Catalogs. Catalogs starts from the game's stock
/// content: its stock missions name the stock part roster, which TestData loads from assets/parts/stock as the
/// game's StockPartFolderLoader loads it.</summary>
[Collection("PartCatalog")]
public sealed class ModCompositionTests : IDisposable
{
    private readonly TestData _data = new();
    private readonly ModFolders _mods;

    public ModCompositionTests() => _mods = new ModFolders(_data.Root);

    public void Dispose()
    {
        try { WorldContent.ActivateStock(); }
        finally { _data.Dispose(); }
    }

    /// <summary>DedicatedWorld.Open making a new world with a mod added: the world is saved with the mod and
    /// its part is in the catalogs; a mod that is not installed refuses the world.</summary>
    [Fact]
    public void ModInstalledAndEnabledForAWorldPutsItsPartInTheCatalogs()
    {
        var store = _mods.Install(_mods.Spacemod(Manifest("test.lifters"), Part("test.wide-tank", 250)));
        var mod = Assert.Single(store.List());
        Assert.Null(mod.IdentityError);
        var worlds = new SavegameStore(_data.Root);
        var retained = new WorldModStore(_data.Root);

        DedicatedWorld.Open(worlds, "Served", DedicatedWorld.StartMode.New, "Host", _ => { },
            mods: new(["test.lifters"], [], []), library: store, retained: retained);

        Assert.Equal(["test.lifters"], worlds.Load("Served").RequiredMods.Select(m => m.Id));
        Assert.Equal(250, Assert.Single(Catalogs.Parts, p => p.Id == "test.wide-tank").DryMass);
        Assert.NotNull(PartCatalog.TryById("test.wide-tank"));
        Assert.Throws<DedicatedWorld.WorldContentException>(() => DedicatedWorld.Open(worlds, "Other",
            DedicatedWorld.StartMode.New, "Host", _ => { }, mods: new(["test.missing"], [], []), library: store, retained: retained));
    }

    [Fact]
    public void HigherLoadOrderWinsASharedPartAndABrokenModIsLeftOutAlone()
    {
        _mods.Install(_mods.Spacemod(Manifest("test.base", loadOrder: 200), Part("test.tank", 300)));
        _mods.Install(_mods.Spacemod(Manifest("test.patch", loadOrder: 100), Part("test.tank", 100), Part("test.fin", 20)));
        var store = _mods.Install(_mods.Spacemod(Manifest("test.broken"), Part("test.bad", -5)));

        var report = ModManager.ApplyAll(store.List(), ["test.base", "test.broken", "test.patch"]);

        Assert.Equal(300, PartCatalog.ById["test.tank"].DryMass);
        Assert.Contains("test.tank", report.ShadowedIds);
        Assert.NotNull(PartCatalog.TryById("test.fin"));
        Assert.Null(PartCatalog.TryById("test.bad"));
        var broken = Assert.Single(report.ModStatuses, s => !s.Applied);
        Assert.Equal("test.broken", broken.Id);
        Assert.Contains(broken.Errors, e => e.Contains("dryMass", StringComparison.Ordinal));
        Assert.Equal(new[] { "test.base", "test.patch" }, report.AppliedModIds.Order());
    }

    /// <summary>Body Studio's inherited rocks: the stock rock and two enabled belt mods declare more asteroids than a
    /// world holds, and the set comes back trimmed to the world's cap, the last mod's newest rocks left out.</summary>
    [Fact]
    public void InheritedAsteroidsPastTheWorldCapAreTrimmedAsTheWorldIs()
    {
        InstalledMod Belt(string id) => new()
        {
            Manifest = new ModManifest
            {
                Id = id, Name = id, Version = "1.0.0", Author = "Tester",
                Asteroids = [.. Enumerable.Range(0, AsteroidComposer.MaxPerMod).Select(i => JsonNode.Parse($$"""
                    { "id": "{{id}}.rock-{{i}}", "name": "Rock {{i}}", "partId": "asteroid_leo_1", "bodyId": "earth",
                      "orbit": { "periapsisAltitudeMetres": 500000, "apoapsisAltitudeMetres": 520000 } }
                    """))],
            },
        };

        var rocks = AsteroidCatalogComposition.Resolve([Belt("test.belt-a"), Belt("test.belt-b")], ["test.belt-a", "test.belt-b"], null);

        Assert.Equal(AsteroidComposer.MaxPerWorld, rocks.Count);
        Assert.Equal((AsteroidCatalogComposition.StockSource, "test.belt-b"), (rocks[0].SourceModId, rocks[^1].SourceModId));
    }
}
