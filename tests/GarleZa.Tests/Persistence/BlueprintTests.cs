using System.IO.Compression;
using System.Text;
using GarleZa.Persistence;

namespace GarleZa.Tests.Persistence;

/// <summary>Rocket designs kept by BlueprintStore and passed on as share codes, as the builder saves, lists,
/// opens, copies and pastes them.</summary>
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
}
