using GarleZa.Core.Sim;
using GarleZa.Net;
using GarleZa.UI;

namespace GarleZa.Engine;

/// <summary>
/// The map view's colony half of the story, decided in one place so the drawing and the counting cannot disagree
/// about whose colonies are on screen.
/// </summary>
public static class ColonyViewer
{
    /// <summary>
    /// The key of the player whose colonies the map shows, or "null" on a solo run, where there is nothing to keep
    /// apart. The host uses its own hosting key; a client uses its owner key, or a placeholder while it has none.
    /// </summary>
    public static string Key(WorldState world)
    {
        // A solo run has no other players, so null means "don't filter".
        if (!world.SharedWorld)
            return null;
        GameSession session = FrontendHost.Current?.Session;
        SessionHost host = session?.Host;
        // A host's own key takes precedence over any client state.
        if (host != null)
            return host.HostingPlayerKey;
        string owner = session?.Client?.OwnerKey;
        // A keyless client gets a non-empty placeholder, so it still filters instead of falling
        // back to the solo-run null.
        return string.IsNullOrEmpty(owner) ? "\0nobody" : owner;
    }
}
