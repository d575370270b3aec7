using GarleZa.Net;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>
/// The Career Hub's launch handoff — the save to open, and the one that is not just an id: a
/// multiplayer invite's <b>already-open session</b>, handed across ahead of the flight, so a friend's
/// save plays on the connection the lobby made rather than dialling its own.
///
/// It also carries an optional decoded <see cref="Savegame"/> preview. Callers that only set the id
/// still work — flight decodes the file as before.
/// </summary>
public static class CareerHubHandoff
{
    /// <summary>
    /// The save to open; <see langword="null"/> while the hub opens on the fallback. Consumed (once)
    /// by the flight scene at boot.
    /// </summary>
    public static string? PendingSaveName;

    /// <summary>
    /// When set alongside <see cref="PendingSaveName"/>, flight may use this decoded save without
    /// re-reading disk.
    /// </summary>
    public static Savegame? PendingPreviewSave;

    /// <summary>
    /// Where the hub sends the pending launch.
    /// </summary>
    public static CareerHubDestination PendingDestination;

    /// <summary>
    /// <c>true</c> when <see cref="PendingSharedSession"/> is the whole fleet rather than one
    /// vessel's.
    /// </summary>
    public static bool PendingFleet;

    /// <summary>
    /// The vessel id an invite seeded the flight with.
    /// </summary>
    public static string? PendingFlightVesselId;

    /// <summary>
    /// The connected session a multiplayer invite already holds, handed across ahead of the flight.
    /// <see langword="null"/> in every single-player launch.
    /// </summary>
    public static GameSession? PendingSharedSession;

    /// <summary>
    /// Takes the pending session — once.
    /// </summary>
    public static GameSession? ConsumeSharedSession()
    {
        GameSession? session = PendingSharedSession;
        // A second call returns null, so the invite's session reaches one consumer only and a
        // later launch cannot pick it up.
        PendingSharedSession = null;
        return session;
    }

    /// <summary>
    /// Takes the save name — once, as the flight scene boots (so a relaunch from the pause menu does
    /// not reopen the same save).
    /// </summary>
    public static string? Consume()
    {
        string? name = PendingSaveName;
        // Cleared on read, so a relaunch gets null and boots without a pending save.
        PendingSaveName = null;
        return name;
    }

    /// <summary>
    /// Takes the cached save preview — once.
    /// </summary>
    public static Savegame? ConsumePreview()
    {
        Savegame? save = PendingPreviewSave;
        // Each Consume clears only its own field. Taking the name leaves the preview, session and
        // destination pending until their own calls.
        PendingPreviewSave = null;
        return save;
    }

    /// <summary>
    /// Takes the pending destination and puts the default back, so a later launch never inherits a
    /// leftover destination.
    /// </summary>
    public static CareerHubDestination ConsumeDestination()
    {
        CareerHubDestination destination = PendingDestination;
        // Program is what a launch gets when nothing has set a destination since the last take.
        PendingDestination = CareerHubDestination.Program;
        return destination;
    }
}
