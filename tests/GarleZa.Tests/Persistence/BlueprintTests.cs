using System.IO.Compression;
using System.Text;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Scripting;
using GarleZa.Persistence;

namespace GarleZa.Tests.Persistence;

/// <summary>Rocket designs kept by BlueprintStore and passed on as share codes, as the builder saves, lists,
/// opens, copies, pastes and files them in folders.</summary>
[Collection("PartCatalog")]
public sealed class BlueprintTests : IDisposable
{
    private readonly TestData _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public void DesignSavedListedLoadedAndPastedFromItsShareCode()
    {
        var store = new BlueprintStore(_data.Root);
        store.Save(new CraftBlueprint(TestData.Rocket("Lifter")));

        var listing = Assert.Single(store.ScanListings());
        Assert.Equal(("Lifter", 3), (listing.Name, listing.PartCount));
        var craft = store.LoadCraft("Lifter");
        Assert.Equal(new[] { "eng", "tank", "pod" }, craft.Blueprint.Parts.Select(p => p.InstanceId));
        Assert.Equal("fuel_tank", craft.Blueprint.Parts[1].CatalogId);

        var code = BlueprintShareCode.Encode(craft);
        Assert.StartsWith(BlueprintShareCode.Magic, code);
        var pasted = BlueprintShareCode.DecodeCraft(code, long.MaxValue);
        store.Save(pasted with { Blueprint = pasted.Blueprint.With(name: "Lifter (2)") });

        Assert.Equal(new[] { "Lifter", "Lifter (2)" }, store.List().Select(b => b.Name));
        Assert.Equal(1.6, store.Load("Lifter (2)").Parts[1].HeightMetres);
    }

    private static string Gzipped(string text)
    {
        using var buffer = new MemoryStream();
        using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
            gzip.Write(Encoding.UTF8.GetBytes(text));
        return BlueprintShareCode.Magic + Convert.ToBase64String(buffer.ToArray());
    }

    [Fact]
    public void PastedTextThatIsNoRocketIsRefusedWithItsReason()
    {
        string Refusal(string code) => Assert.Throws<BlueprintShareCodeException>(() => BlueprintShareCode.DecodeCraft(code)).Message;

        Assert.Contains("does not look like", Refusal("hello"));
        Assert.Contains("truncated", Refusal(BlueprintShareCode.Magic + "@@@"));
        Assert.Contains("gzip", Refusal(BlueprintShareCode.Magic + Convert.ToBase64String(new byte[] { 1, 2, 3, 4 })));
        Assert.Contains("not a valid rocket", Refusal(Gzipped("""{"name": 5}""")));
        // A tiny code inflating past the 4 MiB floor is a zip bomb, not a rocket.
        Assert.Contains("expands far more", Refusal(Gzipped(new string(' ', 5 << 20))));
        // Whitespace and line breaks of a pasted code are ignored.
        var code = BlueprintShareCode.Encode(TestData.Rocket());
        Assert.Equal("Lifter", BlueprintShareCode.Decode(code[..10] + "\n  " + code[10..]).Name);
    }

    [Fact]
    public void OverwrittenOrDeletedDesignIsBackedUpKeepingTheNewestFive()
    {
        var store = new BlueprintStore(_data.Root);
        var rocket = TestData.Rocket("Lifter");
        store.Save(rocket);
        store.Save(rocket);
        Assert.Empty(store.BackupFilesOf("Lifter"));

        for (int i = 1; i <= 6; i++)
            store.Save(rocket.With(sasCalibration: i / 10.0));
        Assert.Equal(BlueprintStore.BackupsPerRocket, store.BackupFilesOf("Lifter").Count);

        store.Delete("Lifter");
        Assert.False(store.Exists("Lifter"));
        var newest = store.BackupFilesOf("Lifter")[0];
        Assert.Equal(0.6, BlueprintCodec.Decode(File.ReadAllText(newest)).SasCalibration, 9);
    }

    /// <summary>Bootstrap's part-size migration at start: an old design is upgraded with a backup and its record; put
    /// back from that backup, it is upgraded again at the next start, the backup and record reused.</summary>
    [Fact]
    public void AnOldDesignPutBackFromItsMigrationBackupIsUpgradedAgain()
    {
        var file = Path.Combine(_data.Root, "blueprints", "Old.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        const string old = """{"schemaVersion": 20, "name": "Old", "parts": [{"id": "tank", "catalog": "fuel_tank", "x": 0, "y": 0, "wCells": 8, "hCells": 8}]}""";
        File.WriteAllText(file, old);

        Assert.Equal(1, PartSizeFileMigration.Run(_data.Root));
        File.WriteAllText(file, old);
        Assert.Equal(1, PartSizeFileMigration.Run(_data.Root));
        Assert.Equal(1.6, new BlueprintStore(_data.Root).Load("Old").Parts[0].WidthMetres);
    }

    /// <summary>BuilderController.ImportShareCodeFromClipboard: a shared rocket carrying a mod part this game
    /// lacks and a flight program is saved whole, and the import names the missing part.</summary>
    [Fact]
    public void ImportedRocketKeepsItsProgramAndNamesThePartsTheCatalogLacks()
    {
        var rocket = TestData.Rocket("Modded");
        rocket = rocket.With(parts: [.. rocket.Parts, new GridPart(rocket.Parts[1]) { InstanceId = "extra", CatalogId = "mod.big-tank", GridY = 40 }]);
        var program = new FlightProgram("Auto", [new ProgramEventStack("start", "Start", ProgramEventKind.OnStart,
            [new ProgramBlock("light", ProgramBlockKind.Action, new ProgramAction(ActionKind.EngineOn))])]);
        var store = new BlueprintStore(_data.Root);

        var imported = BlueprintShareCode.DecodeCraft(BlueprintShareCode.Encode(new CraftBlueprint(rocket, program)), long.MaxValue);
        store.Save(imported);
        Assert.Equal(["mod.big-tank"], BlueprintPartCheck.MissingPartIds(imported.Blueprint));

        var saved = store.LoadCraft("Modded");
        Assert.Equal(4, saved.Blueprint.Parts.Count);
        Assert.Equal(FlightProgramCodec.Encode(program), FlightProgramCodec.Encode(saved.Program!));
    }

    /// <summary>The saved-rockets page's folder dialog: FolderNameError refuses a bad or taken name as it is
    /// typed, lets a folder keep its own name in another case, and a rocket moved into a folder goes with
    /// it when the folder is renamed.</summary>
    [Fact]
    public void FolderNamesAreCheckedAsTypedAndARenamedFolderKeepsItsRockets()
    {
        var store = new BlueprintStore(_data.Root);
        Assert.Equal("Probes", store.CreateFolder("  Probes "));
        store.Save(TestData.Rocket("Scout"));
        store.MoveToFolder("Scout", "Probes");

        Assert.NotNull(store.FolderNameError(" ", null));
        Assert.NotNull(store.FolderNameError("a/b", null));
        Assert.NotNull(store.FolderNameError("con.txt", null));
        Assert.Contains("already exists", store.FolderNameError("probes", null));
        Assert.Null(store.FolderNameError("probes", "Probes"));
        Assert.Null(store.FolderNameError("Landers", null));

        Assert.Equal("Deep Probes", store.RenameFolder("Probes", "Deep Probes"));
        Assert.Equal(["Deep Probes"], store.Folders());
        Assert.Equal("Deep Probes", store.FolderOf("Scout"));
        Assert.Equal(3, store.Load("Scout").Parts.Count);
    }
}
