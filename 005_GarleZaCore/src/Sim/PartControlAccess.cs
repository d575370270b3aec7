namespace GarleZa.Core.Sim;

/// <summary>
/// The one authority for whether a player may command a vessel's parts.
/// </summary>
public static class PartControlAccess
{
    /// <summary>
    /// <paramref name="spectatorLocked"/> covers a spectator lock on the vessel;
    /// <paramref name="flownByOtherPlayer"/> covers a vessel another player is
    /// flying. Either refuses the command.
    /// </summary>
    public static bool CanCommandParts(bool spectatorLocked, bool flownByOtherPlayer)
        => !spectatorLocked && !flownByOtherPlayer;

    /// <summary>
    /// Whether the articulated-arm joint controls should be shown: a vessel with an
    /// active arm whose player may command its parts.
    /// </summary>
    public static bool ShowsJointControls(
        Vessel? vessel, bool spectatorLocked, bool flownByOtherPlayer)
        => vessel != null
            && CanCommandParts(spectatorLocked, flownByOtherPlayer)
            && ArticulatedJointControl.IsArmControlActive(vessel);

    /// <summary>
    /// Whether a tap on a part is accepted: always when it opens a cabin menu,
    /// otherwise only when no other player is flying the vessel.
    /// </summary>
    public static bool AcceptsPartTap(bool flownByOtherPlayer, bool opensCabinMenu)
        => !flownByOtherPlayer || opensCabinMenu;
}
