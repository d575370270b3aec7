using System.Threading;
using GarleZa.Net;

namespace GarleZa.UI;

/// <summary>Installed at bootstrap; editors must not construct the autoload router
/// or targets-up menus while dev Editors mode has no arena.</summary>
public static class FrontendHost
{
    /// <summary>
    /// Accessed only through Volatile, so a host installed on one thread is seen by others.
    /// </summary>
    private static IFrontendHost _current;

    /// <summary>Live wire session mirrored from <see cref="GameClient.Autoload.NetService"/>
    /// for <c>ScionUiPanel</c> — it never reads the <c>GameClient</c> autoload.</summary>
    public static GameSession Session { get; set; }

    public static IFrontendHost Current
    {
        get => Volatile.Read(ref _current);
        set => Volatile.Write(ref _current, value);
    }

    /// <summary>Name field value supplied by frontend bootstrap / copy on connect.</summary>
    public static string PlayerName { get; set; } = "Player";
}
