using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>Choosing a star: alone the world takes the target, in a shared world the client asks for a journey.</summary>
public sealed partial class GameSession
{
    /// <summary>The star the map shows as chosen: a client's pending journey target, else the world's.</summary>
    public InterstellarTarget? PresentedStellarTarget => Client?.PendingJourneyTarget ?? World.StellarTarget;

    public string? InterstellarTargetRejection(string systemId, string objectId) =>
        Client != null ? Client.JourneyTargetRejection(systemId, objectId) : World.InterstellarTargetRejection(systemId, objectId);

    public bool TrySetInterstellarTarget(string systemId, string objectId, double cruiseSpeed, out string? rejection)
    {
        if (Client != null)
        {
            bool requested = Client.TryRequestJourneyTarget(systemId, objectId, cruiseSpeed, out string clientRejection);
            rejection = clientRejection;
            return requested;
        }
        if (!World.TrySetInterstellarTarget(systemId, objectId, out rejection)) return false;
        World.Navigation.StellarCruiseSpeed = cruiseSpeed;
        return true;
    }

    public void ClearInterstellarTarget()
    {
        if (Client != null) Client.ClearJourneyTarget();
        else World.ClearInterstellarTarget();
    }
}

/// <summary>Where the other players are, and watching one of them in another star system through the host.</summary>
public sealed partial class GameSession
{
    /// <summary>The player's last known place when it is not this world's star system, else null.</summary>
    public PlayerGalacticPosition? PlayerElsewhere(string peerId)
    {
        PlayerGalacticPosition? position = null;
        if (Client != null) position = Client.PlayerPositionOf(peerId);
        else if (Host != null)
        {
            var all = new List<PlayerGalacticPosition>();
            Host.CollectPlayerPositions(all);
            foreach (var entry in all)
                if (entry.PeerId == peerId) position = entry;
        }
        return position is { } found && (found.Interstellar || found.SystemId != World.Galaxy.CurrentSystemId) ? found : null;
    }

    public bool FliesInAnotherSystem(string peerId) => PlayerElsewhere(peerId) != null;

    /// <summary>The other player's craft in this world, the one a visit goes to.</summary>
    public Vessel? CraftToVisitOf(string peerId) => FliesInAnotherSystem(peerId) ? null : ActiveVesselOf(peerId);

    /// <summary>Why this player cannot go to the other one, or null when their craft can be visited.</summary>
    public string? VisitUnavailableReason(string peerId) =>
        CraftToVisitOf(peerId) != null ? null
            : FliesInAnotherSystem(peerId) ? Loc.Wire("They are in another star system.")
            : Loc.Wire("They have no craft to go to.");

    /// <summary>One line for the players list: the body they are near, or the star system they are in.</summary>
    public string PlayerLocation(string peerId)
    {
        if (PlayerElsewhere(peerId) is { } elsewhere)
            return elsewhere.Interstellar ? Loc.Wire("Between the stars") : elsewhere.SystemId;
        var craft = ActiveVesselOf(peerId);
        // The host keeps who builds, who watches another player and which craft is home on its peers, and tells a client.
        var peer = Host?.Peers.FirstOrDefault(p => p.Id == peerId);
        (bool Building, bool Watching, string? Home)? facts = Client is { } client
            ? (client.PeerInBuilder(peerId), client.PeerWatching(peerId), client.PeerHomeVesselId(peerId))
            : peer != null ? (peer.InBuilder, Host!.IsWatching(peer), Host.OwnCraftOf(peer)) : null;
        if (facts is var (building, watching, home))
        {
            if (building) return Loc.Wire("In the builder");
            if (watching && craft != null) return Loc.Wire("Watching {0}", craft.Name);
            if (craft == null)
                return home is not null && World.ById(home) is { } own ? own.PrimaryBody.DisplayName : Loc.Wire("No craft");
        }
        return craft != null ? craft.PrimaryBody.DisplayName : Loc.Wire("In the builder");
    }

    /// <summary>Only a client watches across systems: the host moves its view to the watched player's system.</summary>
    public bool CanSpectateAcrossSystems(string peerId) => Client != null && FliesInAnotherSystem(peerId);

    /// <summary>Asks the host to show the player's star system; an error line, or null once asked.</summary>
    public string? SpectateAcrossSystems(string peerId)
    {
        if (!CanSpectateAcrossSystems(peerId)) return Loc.Wire("That player is not in another star system.");
        SpectateReturnVesselId ??= World.ActiveVesselId;
        SpectatingPeerId = peerId;
        Client!.RequestSpectate(peerId, SpectateReturnVesselId);
        return null;
    }

    /// <summary>Ends a watch across systems through the host; false when there was none.</summary>
    public bool StopSpectatingAcrossSystems()
    {
        if (!SpectatingAcrossSystems || Client == null) return false;
        Client.RequestSpectate("", SpectateReturnVesselId);
        return true;
    }
}
