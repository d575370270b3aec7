namespace GarleZa.Net;

/// <summary>
/// The advertised server, and the failure messages it justifies.
/// </summary>
public static class OfficialServer
{
    /// <summary>The official server's room, as the client dials it.</summary>
    public const string RoomCode = "LBE3W7";

    /// <summary>What to call it when the client cannot call it by its proper name.</summary>
    public const string DisplayName = "the official server";

    /// <summary>
    /// What to tell a player whose dial definitively failed, or <c>null</c> when
    /// the refusal was not definitive and the caller should keep its own words.
    ///
    /// The codes read differently: a 404 means nothing is hosting right now,
    /// a 409 that the room is full, and a 400 that the room could not be found.
    /// </summary>
    public static string? DefinitiveRefusal(Exception failure) => JoinInput.UpgradeStatus(failure) switch
    {
        404 => Loc.T("The official server is offline right now. Try again in a few minutes."),
        409 => Loc.T("The official server is full. Try again in a few minutes."),
        400 => Loc.T("The official server could not be found. Update the game and try again."),
        _ => JoinInput.DefinitiveRoomRefusal(failure, RoomCode),
    };
}
