using System.Globalization;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods;
using GarleZa.Mods.Codec;
using GarleZa.Persistence;
using GarleZa.Tests.Community;
using GarleZa.Tests.Persistence;
using GarleZa.UI;
using static GarleZa.Tests.Mods.ModFolders;

namespace GarleZa.Tests.Mods;

/// <summary>The mods screen, body studio and planet lab (part 015) through the core calls they make: a body
/// edited and applied into its mod, a structure placed on a body, the mods one world is made of, a deep-sky
/// object's form and preview, and a planet exported as a mod of its own.</summary>
[Collection("PartCatalog")]
public sealed class ModsScreenTests : IDisposable
{
    private readonly TestData _data = new();
    private readonly ModFolders _mods;

    public ModsScreenTests() => _mods = new ModFolders(_data.Root);

    public void Dispose()
    {
        try { WorldContent.ActivateStock(); }
        finally { _data.Dispose(); }
    }

    /// <summary>BodyStudioSceneController: the form edits a patch over the body as the other mods leave it,
    /// EvaluateNow decodes the merged body (a bad value shows in VALIDATION), and ApplyNow writes the patch
    /// into the mod's manifest and reapplies the enabled mods.</summary>
    [Fact]
    public void BodyEditedInTheStudioIsValidatedAndAppliedIntoItsMod()
    {
        var store = _mods.Install(_mods.Spacemod(Manifest("test.moons")));
        var stock = BodyCatalogComposition.ResolveBody(store.List(), ["test.moons"], "test.moons", "moon").Effective!;
        var model = new BodyPatchEditorModel(stock, new JsonObject { ["id"] = "moon" });
        BodyDef? Evaluate(out CodecErrors errors)
        {
            errors = new CodecErrors();
            return BodyDefCodec.TryFromJson(model.Effective(), "body", errors);
        }

        model.SetNode("radius", -5);
        Evaluate(out var errors);
        Assert.False(errors.IsEmpty);
        model.SetNode("radius", 300_000);
        model.SetNode("surfaceGravity", stock["surfaceGravity"]!.DeepClone());
        Assert.Equal(300_000, Evaluate(out errors)!.Radius);
        Assert.True(errors.IsEmpty, errors.ToString());
        Assert.Equal(["id", "radius"], model.Patch.Select(p => p.Key));

        var manifest = store.List().Single().Manifest;
        store.WriteManifest(manifest.With(bodies: [model.Patch.DeepClone()]));
        Assert.Empty(ModManager.ApplyAll(store.List(), ["test.moons"]).ParseErrors);
        Assert.Equal(300_000, Catalogs.System.Single(b => b.Id == "moon").Radius);
    }

    /// <summary>The body studio's structure editor (SaveStructure, SaveStructureToMod): the structure placed on
    /// the body is written into the mod's structures and, the mod applied, stands in the catalog on that body;
    /// a second one under the same id is refused.</summary>
    [Fact]
    public void StructurePlacedOnABodyIsSavedIntoItsMod()
    {
        var store = _mods.Install(_mods.Spacemod(Manifest("test.bases")));
        var tower = new StructureDef
        {
            Id = "test.tower", Name = "Tower", BodyId = "moon", Angle = 0.5, TiltRad = 0.05, Width = 20,
            Pieces = [new StructurePieceSpec { Id = "main", Texture = "main", Rect = new StructureRect(-10, 0, 20, 40) }],
        };
        var manifest = store.List().Single().Manifest;
        store.WriteManifest(manifest.With(structures: [StructureDefCodec.ToJson(tower)]));

        Assert.Empty(ModManager.ApplyAll(store.List(), ["test.bases"]).ParseErrors);
        var placed = Assert.Single(Catalogs.Structures.ByBody("moon"), s => s.Id == "test.tower");
        Assert.Equal(("Tower", 0.5, 0.05, 20.0), (placed.Name, placed.Angle, placed.TiltRad, placed.Width));

        Assert.Throws<ArgumentException>(() =>
            store.WriteManifest(manifest.With(structures: [StructureDefCodec.ToJson(tower), StructureDefCodec.ToJson(tower)])));
        Assert.Single(Catalogs.Structures.ByBody("moon"), s => s.Id == "test.tower");
    }

    /// <summary>The mods screen's per-world list: WorldContentPicker's APPLY freezes the chosen mods and
    /// WorldContent.SaveSelection writes them into that world's save alone; clearing them writes none.</summary>
    [Fact]
    public void ModsChosenForOneWorldAreSavedWithItAlone()
    {
        var library = _mods.Install(_mods.Spacemod(Manifest("test.lifters"), Part("test.wide-tank", 250)));
        var retained = new WorldModStore(_data.Root);
        var worlds = new SavegameStore(_data.Root);
        foreach (var name in new[] { "Voyage", "Other" })
            worlds.Save(TestData.Save(TestData.World(out _, out _), name));

        var chosen = WorldContent.Resolve([retained.Freeze(library.List().Single())], library, retained);
        WorldContent.SaveSelection(worlds.Load("Voyage"), chosen, worlds);
        Assert.Equal(["test.lifters"], worlds.Load("Voyage").RequiredMods.Select(m => m.Id));
        Assert.Empty(worlds.Load("Other").RequiredMods);
        Assert.Empty(WorldContent.ActiveMods);
        Assert.Null(PartCatalog.TryById("test.wide-tank"));

        WorldContent.SaveSelection(worlds.Load("Voyage"), WorldContent.Resolve([], library, retained), worlds);
        Assert.Empty(worlds.Load("Voyage").RequiredMods);
    }

    /// <summary>The deep-sky editor (ModsScreenController.ShowDeepSkyEditor with DeepSkyForm) on the stock Pleiades: the
    /// note under the preview shows the form's Problem as the values are typed, and the form collects what was typed.</summary>
    [Fact]
    public void DeepSkyFormNamesTheProblemAndCollectsTheTypedObject()
    {
        var pleiades = DeepSkyEditing.BaseComposer([], [], "test.sky").SourceOf(DeepSkyKind.Cluster, "m45")!;
        var form = new DeepSkyForm(DeepSkyKind.Cluster, pleiades, CultureInfo.InvariantCulture);
        string typed = "4";
        form.Add(new DeepSkyForm.Binding
        {
            Path = "plummerRadiusLightYears", Type = DeepSkyForm.FieldType.Number, Label = "Core radius",
            Required = true, Read = () => typed, InitialText = "4",
        });
        Assert.Null(form.Problem);
        typed = "";
        Assert.Contains("Core radius", form.Problem);
        typed = "60";
        Assert.Contains("plummerRadiusLightYears", form.Problem);
        typed = "2";
        Assert.Null(form.Problem);

        Assert.True(form.TryCollect(out var entry, out _));
        Assert.True(DeepSkyEditing.TryParse(DeepSkyKind.Cluster, entry!, out var cluster, out _));
        Assert.Equal(("Pleiades", 2.0), (((StarClusterDef)cluster!).Name, ((StarClusterDef)cluster).PlummerRadiusLightYears));
    }

    /// <summary>PlanetLabExporter's "Make mod": the workbench body becomes a new mod whose body carries the baked
    /// picture in place of the generated art, under an id of its own, and the mod applies.</summary>
    [Fact]
    public void PlanetLabExportsTheBodyAsAModOfItsOwn()
    {
        // The workbench body: the moon dressed in the lab's generated art.
        var workbench = BodyDefCodec.ToJson(SolarSystem.DefaultCatalog().Single(b => b.Id == "moon"));
        var appearance = workbench["appearance"] as JsonObject ?? new JsonObject();
        appearance["generatedArt"] = BodyDefCodec.GeneratedArtToJson(new BodyGeneratedArt { Style = BodyGeneratedArt.Cratered, Seed = 7 });
        workbench["appearance"] = appearance;
        var stock = SolarSystem.DefaultCatalog().Select(b => b.Id).ToHashSet();
        var store = new ModStore(_data.Root, "mods");
        float[] facingUs = [1, 0, 0, 0, 1, 0, 0, 0, 1];

        string id = PlanetLabExport.WriteMod(store, "Red World", workbench, 12345, facingUs, Hangar.Png, stock);

        var mod = Assert.Single(store.List(), m => m.Manifest.Id == id);
        var body = Assert.Single(mod.Manifest.Bodies).AsObject();
        Assert.DoesNotContain(body["id"]!.GetValue<string>(), stock);
        Assert.Equal("Red World", body["name"]!.GetValue<string>());
        Assert.Null(body["appearance"]!["generatedArt"]);
        Assert.NotNull(body["appearance"]!["picture"]!["texture"]);
        Assert.Empty(ModManager.ApplyAll(store.List(), [id]).ParseErrors);
        Assert.Contains(Catalogs.System, b => b.Name == "Red World");
    }

    /// <summary>PlanetLabModel under the planet lab: clearing a replaced list whose new slot was edited afterwards
    /// relaxes the body back to its base, and the body still reads.</summary>
    [Fact]
    public void PlanetLabClearingAReplacedListLeavesTheBodyReadable()
    {
        var moon = SolarSystem.DefaultCatalog().Single(b => b.Id == "moon");
        var lab = PlanetLabModel.Editing(moon, BodyDefCodec.ToJson(moon));
        lab.Set("terrain.features", new JsonArray(new JsonObject { ["widthMetres"] = 1000 }));
        lab.Set("terrain.features[0].widthMetres", 2000);

        lab.Clear("terrain.features");

        Assert.Null(lab.Get("terrain.features"));
        Assert.Equal(moon.Radius, lab.CurrentJson()["radius"]!.GetValue<double>());
    }

    /// <summary>BodyStudioSceneController's form: a number read from a mod's file shows every digit it was
    /// written with, not the nearest single-precision value.</summary>
    [Fact]
    public void BodyStudioShowsAPreciseNumberFromTheFileInFull()
    {
        var model = new BodyPatchEditorModel(null, JsonNode.Parse("""{"id":"moon","radius":1234567.891}""")!.AsObject());
        Assert.Equal(BodyNumberText.Format(1234567.891), model.DisplayValue("radius"));
    }

    /// <summary>StartLocationPicker and the body studio's tree: two barycenters that orbit each other in a
    /// damaged system still give a list instead of hanging the screen.</summary>
    [Fact]
    public void StartListEndsOnBarycentersThatOrbitEachOther()
    {
        var pair = new BodyBinaryDef("a", "b", default);
        BodyDef[] bodies = [new() { Id = "x", ParentId = "y", Binary = pair }, new() { Id = "y", ParentId = "x", Binary = pair },
            new() { Id = "p", ParentId = "x" }];
        Assert.Equal(3, BodyTreeOrder.StartRows(bodies, _ => true).Count);
    }
}
