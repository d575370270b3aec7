namespace GarleZa.Net;

/// <summary>The words for a craft's comm link shared with, or closed to, other players' networks.</summary>
public static class CommNetworkSharing
{
    /// <summary>The hint on the action that opens a closed link.</summary>
    public static string OpenHint => Loc.T("Let other players' networks relay through this craft again.");

    /// <summary>The hint on the action that closes an open link.</summary>
    public static string CloseHint => Loc.T("Stop other players' networks relaying through this craft.");

    /// <summary>What an owner is told when someone with host powers changed the sharing of their craft.</summary>
    internal static string ChangedNotice(string actor, bool closed, string craft) => closed
        ? Loc.Wire("{0} closed {1} to other networks.", actor, craft)
        : Loc.Wire("{0} opened {1} to other networks.", actor, craft);
}
