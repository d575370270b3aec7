using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>
/// Where a client belongs once its world has settled: stepping out of a launch
/// that never took, or rejoining a session whose remembered craft is gone.
/// "Flight" is also the answer the builder wants back, so leaving the builder
/// for whatever is airborne does not loop straight back into its empty pad.
/// </summary>
public static class NoCraftLanding
{
    /// <summary>
    /// How long a rejoining client waits for its retained craft before the
    /// builder is offered as the consolation. Long enough for an order that is
    /// already in the air; short enough that "no craft" reads as a real answer.
    /// </summary>
    public const double RetainedJourneyWaitSeconds = 20.0;

    /// <summary>
    /// The grace a flight without craft gets before the builder opens, when no
    /// retained craft is awaited.
    /// </summary>
    public const double FlightGraceSeconds = 1.5;

    /// <summary>Where a client belongs on its first settled world frame: a craft, or a wait for its first tick.</summary>
    /// <param name="ridesJourney">
    /// Whether the world contains the journey itself. A rider has no craft of
    /// their own to hold, but a world full of other people's ships is not
    /// "no craft": without this, riding someone's trip would only open the
    /// builder by surprise after twenty seconds.
    /// </param>
    public static JoinLanding OnJoin(bool awaitingRetainedJourney, bool hasCraft, double waitedSeconds,
        bool ridesJourney = false) =>
        hasCraft || ridesJourney ? JoinLanding.Flight
            : awaitingRetainedJourney && waitedSeconds < RetainedJourneyWaitSeconds ? JoinLanding.Wait
            : JoinLanding.Builder;

    /// <inheritdoc cref="OnJoin(bool,bool,double,bool)"/>
    public static JoinLanding OnJoin(SessionClient client, double waitedSeconds) =>
        OnJoin(client.AwaitingRetainedJourney, client.Session.HasCraftToFlyOrRide(), waitedSeconds,
            client.IsRidingJourney);

    /// <summary>True when the server has refused the launch and there is nothing in hand to fly.</summary>
    public static bool FailedLaunchOpensBuilder(GameSession session)
    {
        // Offline sessions, the builder itself, or anything left to fly or ride never count as a
        // refused launch.
        if (!session.IsNetworked || session.InBuilder || session.HasCraftToFlyOrRide())
        {
            return false;
        }

        SessionClient? client = session.Client;
        // Held until the join frame has been decided: joining owns its answer.
        return client is null || (client.State == SessionClient.Phase.Joined && !WaitsForJourney(client));
    }

    /// <summary>True while the client rides, is, or still awaits a journey.</summary>
    private static bool WaitsForJourney(SessionClient client) =>
        client.IsRidingJourney || client.IsJourney || client.AwaitingRetainedJourney;

    /// <summary>
    /// True when a networked flight has nothing of this client in it and should become a launcher. It never
    /// does so while spectating, riding a journey or being one.
    /// </summary>
    public static bool FlightOpensBuilder(GameSession session, double noCraftSeconds)
    {
        SessionClient? client = session.Client;
        // Without the world reporting no craft there is nothing to replace with the builder.
        if (client is null || session.InBuilder || !session.World.ShowsNoCraft)
        {
            return false;
        }

        if (session.IsSpectating || client.IsRidingJourney || client.IsJourney)
        {
            return false;
        }

        // Before joining, or while a launch still awaits its craft, the empty flight is expected.
        if (client.State != SessionClient.Phase.Joined || client.LaunchAwaitingCraft)
        {
            return false;
        }

        // Awaiting a retained craft stretches the grace from 1.5 s to 20 s. At 5 s without craft
        // this is false while awaiting and true otherwise.
        double grace = client.AwaitingRetainedJourney ? RetainedJourneyWaitSeconds : FlightGraceSeconds;
        return noCraftSeconds >= grace;
    }
}
