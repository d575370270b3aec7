using System.Globalization;
using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.Tests.Persistence;

namespace GarleZa.Tests.Net;

/// <summary>The backup a dedicated server takes of its world before it starts (DedicatedWorld.Open's first step).</summary>
[Collection("PartCatalog")]
public class DedicatedBackupTests
{
    [Fact]
    public void StartBacksUpPrunesToTheNewestAndOnePerRecentDayAndSkipsAnUnchangedWorld()
    {
        using var data = new TestData();
        var store = new SavegameStore();
        store.Save(TestData.Save(TestData.World(out _, out _), "served"));
        // Earlier start backups of another state: yesterday noon; three days ago at noon and at
        // eleven (the same day); ten days ago.
        var today = DateTime.UtcNow.Date;
        string Older(DateTime at)
        {
            var path = Path.Combine(data.Root, SavegameStore.BackupFolderName,
                "served.start-" + at.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture) + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "{}");
            return path;
        }
        string yesterday = Older(today.AddDays(-1).AddHours(12)), day3Noon = Older(today.AddDays(-3).AddHours(12)),
            day3Eleven = Older(today.AddDays(-3).AddHours(11)), day10 = Older(today.AddDays(-10).AddHours(12));
        var log = new List<string>();

        string? taken = DedicatedWorld.BackupOnStart(store, "served", 2, log.Add);

        Assert.NotNull(taken);
        Assert.True(store.StoredBytesEqual("served", taken));
        var kept = store.LabelledArchives("served", DedicatedWorld.StartBackupLabel).Select(a => a.Path).ToList();
        Assert.Equal([day3Noon, yesterday, taken], kept);
        Assert.False(File.Exists(day3Eleven) || File.Exists(day10));

        // Started again with the world as it was: the last backup already holds it.
        Assert.Equal(taken, DedicatedWorld.BackupOnStart(store, "served", 2, log.Add));
        Assert.Equal(3, store.LabelledArchives("served", DedicatedWorld.StartBackupLabel).Count);
    }
}
