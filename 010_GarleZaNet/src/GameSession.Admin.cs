using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>Who this player is in a shared world, what they may do, and the moves they ask for.</summary>
public sealed partial class GameSession
{
    /// <summary>The host a local server runs for this machine while the session itself is its client.</summary>
    public SessionHost? HostedHere { get; set; }

    /// <summary>The host and co-hosts administer the world.</summary>
    public bool IsAdmin => Host != null || Client?.IsCoHost == true;
    public bool CanManageBans => IsAdmin;
    public bool CanNameCoHosts => Host != null;
    public bool CanReadServerLog => Client?.IsCoHost == true;
    public bool CanTeleport => !IsNetworked || IsAdmin || World.SharedRules.AllowTeleport;

    public bool IsBoundTo(string? saveName) => saveName != null && string.Equals(SaveName, saveName, StringComparison.Ordinal);

    /// <summary>Where this player launches from: their granted site, else the world's start.</summary>
    public TeleportDestination PlayerLaunchSite => OwnLaunchSite ?? TeleportDestination.Surface(StartBodyId, StartStructureId);

    public string? LocalPlayerKey => Client?.OwnerKey;

    public WorldCheats MyCheats => Host != null ? Host.Cheats
        : Client != null ? World.CheatsOfPlayer(Client.OwnerKey) : WorldCheats.Capture(World);

    public WorldCheats CheatsAvailable => Host != null ? Host.CheatsAvailableTo(NetProtocol.HostPeerId)
        : IsAdmin ? WorldCheats.All : World.SharedRules.AllowedCheats;

    /// <summary>The name of the player flying the craft, when it is another player.</summary>
    public string? PilotOf(Vessel vessel) =>
        Host != null ? Host.PilotOf(vessel.Id)?.Name : PlayerNameOf(vessel);

    /// <summary>The name of the craft's owner as the host published it.</summary>
    public string? OwnerNameOf(Vessel vessel) =>
        Client?.CraftOwnersOf(vessel.Id) is { Count: > 0 } owners ? Client.CraftOwnerName(owners[0]) : PlayerNameOf(vessel);

    public string? PlayerNameOfKey(string key) => Host != null ? Host.NameOfKey(key) : Client?.CraftOwnerName(key);

    // ---- frozen craft ----
    public bool IsFrozen(string peerId) => ActiveVesselOf(peerId)?.FrozenByHost == true;
    public bool AnyFrozen() => World.Vessels.Any(v => v.FrozenByHost);

    public void SetFrozenAll(bool on)
    {
        foreach (var row in Players())
            if (!row.IsSelf && IsFrozen(row.Id) != on) SetFrozen(row.Id, on);
    }

    // ---- moves ----
    public void DropMarker(string bodyId, Vec2D position)
    {
        if (Host != null)
        {
            AddMarker(NetProtocol.HostPeerId, Host.HostName, bodyId, position);
            Host.BroadcastMarker(NetProtocol.HostPeerId, Host.HostName, bodyId, position, null);
        }
        else Client?.SendMarker(bodyId, position);
    }

    public void Rename(string name)
    {
        Client?.RequestRename(name);
        if (Client == null) MyName = name;
    }

    /// <summary>Moves this player's craft beside another player's; a refusal, or null once done or asked.</summary>
    public string? TeleportTo(string peerId)
    {
        string own = World.ActiveVesselId;
        if (Client != null)
        {
            Client.RequestTeleportToPlayer(own, peerId);
            return null;
        }
        if (Host == null) return null;
        if (ActiveVesselOf(peerId) is not { } theirs) return Loc.Wire("That player has no craft to go to.");
        return Host.Teleport(own, theirs.Id, Host.HostName) ? null : Loc.Wire("The craft could not be moved there.");
    }

    /// <summary>Moves this player's craft to a destination; a refusal, or null once done or asked.</summary>
    public string? Teleport(TeleportDestination destination)
    {
        string own = World.ActiveVesselId;
        if (Client != null)
        {
            Client.RequestTeleportTo(own, destination);
            return null;
        }
        if (World.ById(own) is not { } craft) return Loc.Wire("You have no craft to move.");
        var outcome = Host != null ? Host.TeleportTo(own, destination) : TeleportPlacement.Place(World, craft, destination);
        return outcome == TeleportOutcome.Placed ? null : TeleportRefusal(outcome);
    }

    public string? LiftUp(double metres)
    {
        string own = World.ActiveVesselId;
        if (Client != null)
        {
            Client.RequestLiftUp(own, metres);
            return null;
        }
        return Host?.LiftUp(own, metres) == false ? Loc.Wire("The craft could not be lifted.") : null;
    }
}
