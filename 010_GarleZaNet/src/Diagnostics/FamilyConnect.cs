namespace GarleZa.Net.Diagnostics;

/// <summary>
/// What the family servers said when the app asked to be shown to nearby players, measured by the
/// equipment diagnostics rather than decided by the app: whether the request was even attempted
/// (a server without the service has no open port to answer on), how long deciding took and why a
/// refused attempt failed.
/// </summary>
public sealed record FamilyConnect(bool Offered, double Ms, string? Error)
{
    /// <summary>Nothing was attempted: the servers advertised no port for it.</summary>
    public static readonly FamilyConnect NotOffered = new(false, double.NaN, null);

    /// <summary>The server accepted the request; whether anyone is told about the game is up to it.</summary>
    public bool Connected => Offered && Error is null;
}
