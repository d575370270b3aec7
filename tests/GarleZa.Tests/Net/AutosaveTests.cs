using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.Tests.Persistence;

namespace GarleZa.Tests.Net;

/// <summary>The session's autosave as a hosted world's close makes it (HostedWorld.Close): its write has ended,
/// and a failed one is reported in the host's log, by the time the close returns.</summary>
[Collection("PartCatalog")]
public class AutosaveTests
{
    [Fact]
    public void ClosingAHostedWorldReportsAFailedSaveBeforeItReturns()
    {
        using var data = new TestData();
        var log = new List<string>();
        var path = new SavegameStore(data.Root).Save(TestData.Save(TestData.World(out _, out _), "Voyage"));
        var hosted = HostedWorld.Open(new SavegameStore(data.Root), "Voyage", "Pilot", data.Root, null, false, log.Add, log.Add);
        // The saves folder cannot be made: a file stands in its place.
        string folder = Path.GetDirectoryName(path)!;
        Directory.Delete(folder, true);
        File.WriteAllText(folder, "");

        hosted.Close(100);

        Assert.Contains(log, line => line.StartsWith("Autosave failed", StringComparison.Ordinal));
    }
}
