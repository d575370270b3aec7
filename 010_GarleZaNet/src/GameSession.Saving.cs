using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Persistence;

namespace GarleZa.Net;

public sealed partial class GameSession
{
    /// <summary>Where autosaves go; the default store unless the opener hands on its own.</summary>
    public SavegameStore Store { get; set; } = new();

    public double LastAutosaveSimTime { get; set; }
    public double LastAutosaveRealTime { get; set; } = double.NegativeInfinity;

    /// <summary>Real seconds that must pass between two autosaves.</summary>
    public double AutosaveRealFloorSeconds { get; set; } = 60.0;

    private Task _pendingWrite = Task.CompletedTask;
    private Savegame? _suspendedRecovery;

    public bool HasSuspendedHostedRecovery => _suspendedRecovery != null;

    /// <summary>Keeps the journey recovery a closing host could not finish; it is what the next autosave writes.</summary>
    public void SuspendHostedRecovery(Savegame save) => _suspendedRecovery = save;

    public bool ShouldAutosave(double now) =>
        SaveName != null && World.SimTime - LastAutosaveSimTime >= 30.0
        && now - LastAutosaveRealTime >= AutosaveRealFloorSeconds;

    /// <summary>The world as a save: the host's full capture when hosting, else the world with this session's records.</summary>
    public Savegame BuildSave(string name, bool withMapState = false)
    {
        var blueprint = LaunchBlueprint ?? GridBlueprint.Empty;
        if (Host != null) return Host.BuildSave(name, blueprint, withMapState);
        return WithLaunchSites(SavegameAdapter.ToSavegame(World, name, StartBodyId, blueprint,
            StartStructureId, withMapState));
    }

    /// <summary>Writes the world under its save name; a background write is chained after the last one.
    /// True only once the write has ended well, so an asynchronous call, whose write has not run yet,
    /// returns false and leaves its outcome to <see cref="FlushPendingSaveWrites"/>.</summary>
    public bool Autosave(bool synchronous, double now)
    {
        if (SaveName is null) return false;
        if (!FlushPendingSaveWrites() && synchronous) return false;
        Savegame save = _suspendedRecovery ?? BuildSave(SaveName, true);
        LastAutosaveSimTime = World.SimTime;
        LastAutosaveRealTime = now;
        var store = Store;
        if (synchronous)
        {
            try { store.Save(save); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log?.Invoke("Autosave failed: " + e.Message);
                return false;
            }
            return true;
        }
        _pendingWrite = _pendingWrite.ContinueWith(_ => store.Save(save), TaskScheduler.Default);
        return false;
    }

    /// <summary>Waits for a background autosave; false when it failed.</summary>
    public bool FlushPendingSaveWrites()
    {
        try { _pendingWrite.Wait(); }
        catch (AggregateException e)
        {
            Log?.Invoke("Autosave failed: " + e.InnerException?.Message);
            _pendingWrite = Task.CompletedTask;
            return false;
        }
        return true;
    }
}
