using GarleZa.Core.Codec;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods;
using GarleZa.Tests.Persistence;
using static GarleZa.Tests.Mods.ModFolders;

namespace GarleZa.Tests.Mods;

/// <summary>Importing and installing mods through ModPack and ModStore, the selection rules of ModManager, and
/// the per-body composer Body Studio shows: none of these needs the game's stock content.</summary>
[Collection("PartCatalog")]
public sealed class ModTests : IDisposable
{
    private readonly TestData _data = new();
    private readonly ModFolders _mods;

    public ModTests() => _mods = new ModFolders(_data.Root);

    public void Dispose() => _data.Dispose();

    [Theory]
    [InlineData("""{ "schemaVersion": 4, "id": "test.x", "name": "X" }""", "version is required")]
    [InlineData("""{ "schemaVersion": 5, "id": "test.x", "name": "X", "version": "1.0.0" }""", "schemaVersion must be 4 (got 5)")]
    [InlineData("""{ "schemaVersion": 4, "id": "Test X", "name": "X", "version": "1.0.0" }""", "lowercase")]
    [InlineData("""{ "schemaVersion": 4, "id": "test.x", "name": "X", "version": "1.0.0", "parts": [] }""", "put each item in parts/<id>/part.json")]
    [InlineData("""{ "schemaVersion": 4, "id": "test.x", "name": "X", "version": "1.0.0", "replaceSolarSystem": true }""", "needs a homeBodyId")]
    public void MalformedManifestIsRefusedWithItsReason(string manifest, string reason)
    {
        var errors = new CodecErrors();

        Assert.Null(ModPack.TryUnpackForImport(_mods.Spacemod(manifest, Part("test.tank", 100)), errors));
        Assert.Contains(errors.ToList(), e => e.Contains(reason, StringComparison.Ordinal));
    }

    [Fact]
    public void ReleasedVersionIsReinstalledOnlyWithIdenticalContent()
    {
        var original = _mods.Spacemod(Manifest("test.lifters"), Part("test.wide-tank", 250));
        var store = _mods.Install(original);
        Assert.Equal("1.0.0", store.ActiveVersion("test.lifters"));

        store.Install(ModPack.Unpack(original));
        var changed = ModPack.Unpack(_mods.Spacemod(Manifest("test.lifters"), Part("test.wide-tank", 260)));
        var error = Assert.Throws<InvalidOperationException>(() => store.Install(changed, overwrite: true));

        Assert.Contains("bump the version", error.Message);
        Assert.Equal(250, Assert.Single(store.List()).Manifest.Parts[0]!["dryMass"]!.GetValue<double>());
    }

    /// <summary>World content must resolve exactly: a selection naming a mod twice or one not installed is refused
    /// whole and nothing is published.</summary>
    [Fact]
    public void ExactSelectionWithAMissingOrRepeatedModIsRefusedAndPublishesNothing()
    {
        var store = _mods.Install(_mods.Spacemod(Manifest("test.lifters"), Part("test.wide-tank", 250)));

        var report = ModManager.ApplyExact(store.List(), ["test.lifters", "test.missing", "test.lifters"]);

        Assert.Empty(report.AppliedModIds);
        Assert.Contains(report.ParseErrors, e => e.Contains("'test.missing' must resolve to one exact installed copy"));
        Assert.Contains(report.ParseErrors, e => e.Contains("'test.lifters' is selected more than once"));
        Assert.Null(PartCatalog.TryById("test.wide-tank"));
        Assert.Empty(ModManager.AppliedSnapshot);
    }

    /// <summary>A body patch merges onto the stock body: the composer names the mod as the source of the leaf it
    /// changed and stock for the rest, and shows the stock value with the mod left out.</summary>
    [Fact]
    public void BodyPatchMergesOntoStockAndIsAttributedToItsMod()
    {
        var store = _mods.Install(_mods.Spacemod(Manifest("test.bigmoon"),
            ("bodies/moon/body.json", """{ "id": "moon", "radius": 250000 }""")));
        var installed = store.List();

        var composed = BodyCatalogComposition.ResolveBody(installed, ["test.bigmoon"], null, "moon");
        var without = BodyCatalogComposition.ResolveBody(installed, ["test.bigmoon"], "test.bigmoon", "moon");

        Assert.Equal(250_000, composed.Effective!["radius"]!.GetValue<double>());
        Assert.Equal("test.bigmoon", composed.Provenance["radius"]);
        Assert.Equal("stock", composed.Provenance["surfaceGravity"]);
        Assert.Equal(new[] { "test.bigmoon" }, composed.AppliedModIds);
        Assert.Equal(StockMoonRadius, without.Effective!["radius"]!.GetValue<double>());
    }

    /// <summary>An image written under a valid name with a hyphen and an inner dot reads back by that same name.</summary>
    [Fact]
    public void LibraryImageReadsBackByTheNameItWasWrittenUnder()
    {
        var store = _mods.Install(_mods.Spacemod(Manifest("test.pictures")));
        byte[] png = [1, 2, 3];

        store.WriteImage("test.pictures", "my-pic.v2.png", png);

        Assert.Equal(png, store.ReadImage("test.pictures", "my-pic.v2.png"));
    }

    /// <summary>A body patch that changes the terrain's kind and leaves the appearance alone still merges onto
    /// the stock body.</summary>
    [Fact]
    public void BodyPatchChangingTheTerrainKindWithoutAnAppearanceMerges()
    {
        var store = _mods.Install(_mods.Spacemod(Manifest("test.rockmoon"),
            ("bodies/moon/body.json", """{ "id": "moon", "terrain": { "kind": "sampledRadial" } }""")));

        var composed = BodyCatalogComposition.ResolveBody(store.List(), ["test.rockmoon"], null, "moon");

        Assert.Equal("sampledRadial", composed.Effective!["terrain"]!["kind"]!.GetValue<string>());
        Assert.NotNull(composed.Effective["appearance"]);
    }
}
