using GarleZa.Net;
using GarleZa.Persistence;
using GarleZa.Tests.Persistence;

namespace GarleZa.Tests.Net;

/// <summary>The session's autosave, whose answer the pause menu's "World saved." reports.</summary>
[Collection("PartCatalog")]
public class AutosaveTests
{
    [Fact]
    public void AutosaveReportsSuccessOnlyOnceItsWriteHasEnded()
    {
        using var data = new TestData();
        var session = GameSession.LoadSavegame(TestData.Save(TestData.World(out _, out _), "Voyage"), default, "Pilot");
        session.Store = new SavegameStore(data.Root);
        // A background write has not run when the call returns: no success is reported for it.
        Assert.False(session.Autosave(false, 100));
        Assert.True(session.FlushPendingSaveWrites());
        Assert.True(session.Store.Exists("Voyage"));
        Assert.True(session.Autosave(true, 200));
        // A store whose folder cannot be made: the synchronous save reports the failed write.
        string blocked = Path.Combine(data.Root, "blocked");
        File.WriteAllText(blocked, "");
        session.Store = new SavegameStore(blocked);
        Assert.False(session.Autosave(true, 300));
    }
}
