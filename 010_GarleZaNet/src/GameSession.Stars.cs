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
