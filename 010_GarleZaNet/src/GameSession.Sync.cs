using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

/// <summary>What the flight screens ask of the session about sync, warp, teleports, programs and the comm link.</summary>
public sealed partial class GameSession
{
    private long _colonySharingChangedAtMs = long.MinValue / 2;

    // ---- sync and warp ----
    /// <summary>Why this player may not warp now, or null; only a client is refused.</summary>
    public string? WarpRefusal() => Client?.WarpRefusal();

    /// <summary>Leaves sync at the commanded warp; a refusal, or null.</summary>
    public string? LeaveSync() => Client?.LeaveSync();

    /// <summary>Why an action that needs this client in sync must wait, or null.</summary>
    public string? RequireSync() =>
        Client is { OutOfSync: true } ? Loc.Wire("Sync first, then switch to another player's craft.") : null;

    /// <summary>The warp rate of the clock this player follows while riding or watching another one, or null.</summary>
    public double? RiddenWarpRate => Client?.RiddenWarpRate;

    /// <summary>Said when a watch starts on a player who flies on their own clock.</summary>
    public string? OwnClockWatchHint(string peerId) =>
        (Host?.InBubble(peerId) ?? Client?.PeerOnOwnClock(peerId) ?? false) && PlayerName(peerId) is { } name
            ? Loc.Wire("{0} flies on their own clock: you see them at their warp until they sync.", name)
            : null;

    /// <summary>Any flight control is held this frame.</summary>
    public bool AnyControls => Sim.Input is var input && (input.Rotation != 0 || input.JointRotation != 0
        || input.WheelDrive != 0 || input.RcsTranslateX != 0 || input.RcsTranslateY != 0 || input.RcsYaw != 0);

    /// <summary>The craft is drawn see-through: it or the craft in view still has its launch protection.</summary>
    public bool DrawnSeeThrough(Vessel vessel, Vessel? active) =>
        IsNetworked && active is not null && vessel.Id != active.Id
        && (SafeZones.IsProtected(vessel.Id) || SafeZones.IsProtected(active.Id));

    // ---- colony sharing ----
    /// <summary>Why colony sharing may not change now (a journey between stars), or null.</summary>
    public string? ColonySharingLocked =>
        Client is { IsJourney: true } ? Loc.Show(SessionHost.JourneyColonySharingLockedNotice) : null;

    /// <summary>Seconds until the host takes another sharing change from this player (one per 2 s).</summary>
    public double ColonySharingWaitSeconds =>
        Math.Max(0, 2.0 - (Environment.TickCount64 - _colonySharingChangedAtMs) / 1000.0);

    /// <summary>Shares or unshares a colony body; true when the change was made or asked of the host.</summary>
    public bool SetColonySharing(string bodyId, bool share)
    {
        if (ColonySharingLocked is not null || ColonySharingWaitSeconds > 0) return false;
        _colonySharingChangedAtMs = Environment.TickCount64;
        if (Host != null)
        {
            string? rejection = Host.SetPlayerColonySharing(NetProtocol.HostPeerId, bodyId, share);
            if (rejection is not null) Host.NotifyHost(rejection);
            return rejection is null;
        }
        Client?.RequestColonySharing(bodyId, share);
        return Client != null;
    }

    // ---- teleports ----
    /// <summary>Other star systems are offered only alone; a shared world teleports within its system.</summary>
    public bool OffersStarSystemTeleport => !IsNetworked && InterstellarPolicy.Allows(World);

    /// <summary>Why the craft in view may not be moved to that star system, or null.</summary>
    public string? StarSystemTeleportRejection(string systemId)
    {
        Vessel? craft = World.HasActiveVessel ? World.ActiveVessel : null;
        if (IsNetworked && systemId != World.Galaxy.CurrentSystemId)
            return Loc.T("In a shared world, teleports stay in this star system.");
        return World.StarSystemTeleportRejection(craft!, systemId, IsNetworked);
    }

    /// <summary>Moves the craft in view (and what it carries) to a place in another star system, alone; a refusal, or null.</summary>
    public string? TeleportToStarSystem(string systemId, TeleportDestination destination, SolarSystem? prebuilt = null)
    {
        if (!World.HasActiveVessel) return Loc.T("Fly a craft of your own first.");
        return World.TeleportToStarSystem(World.ActiveVessel, systemId, destination, out string? refusal, prebuilt) ? null : refusal;
    }

    /// <summary>Puts this player's craft beside another craft, at its speed; a refusal, or null once done or asked.</summary>
    public string? TeleportBeside(Vessel target)
    {
        if (!World.HasActiveVessel) return Loc.Wire("You have no craft to move.");
        string own = World.ActiveVesselId;
        if (Client != null)
        {
            Client.RequestTeleport(own, target.Id);
            return null;
        }
        if (Host == null) return null;
        return Host.Teleport(own, target.Id, Host.HostName) ? null : Loc.Wire("The craft could not be moved there.");
    }

    // ---- program, rebuild and relaunch ----
    /// <summary>Runs a program action: the host on its own behalf, a client asks it; alone on this world.</summary>
    public ProgramActionSubmission SubmitProgramAction(ProgramActionKind action, string? target)
    {
        if (Client != null)
        {
            ulong request = Client.RequestProgramAction(action, target!);
            return request == 0
                ? new ProgramActionSubmission(false, false, Loc.Mark("The shared program action was refused."))
                : new ProgramActionSubmission(true, true, null!, request);
        }
        var outcome = Host != null ? Host.ExecuteProgramActionAsHost(action, target) : ProgramActions.Apply(World, action, target!);
        return new ProgramActionSubmission(outcome.Succeeded, false, outcome.Succeeded ? null! : outcome.Refusal);
    }

    /// <summary>This player may rebuild or relaunch the craft: they fly it themselves and could delete it.</summary>
    public bool MayRebuildOrRelaunch(Vessel craft) =>
        !IsRemotelyControlled(craft) && VesselDeletionRefusal(craft) is null;

    /// <summary>This player flies on after their craft was deleted: the pad and craft in view are not theirs to relaunch.</summary>
    public bool OnDeletionFallback => DeletedFlight is not null;

    public string FallbackRelaunchRefusal() =>
        Loc.T("Your craft was deleted. Open the builder to launch a new one.");

    // ---- comm link ----
    /// <summary>The craft's comm fail-safe as this player's session has it.</summary>
    public CommFailSafe CommFailSafeOf(Vessel vessel) =>
        Client?.PredictedCommFailSafe(vessel.Id) is { } predicted && predicted != CommFailSafe.None
            ? predicted : CommNetwork.LastLinkOf(vessel).FailSafe;

    /// <summary>Why another player's craft does not relay this player's network, or null.</summary>
    public string? CommClosedNotice(Vessel vessel) =>
        vessel.CommClosedBy.Length > 0
            ? Loc.F("{0} closed this craft to other players' networks.", PlayerNameOfKey(vessel.CommClosedBy[0]) ?? Loc.T("Its owner"))
            : null;
}
