using GarleZa.Core.Sim;
using GarleZa.Net.Diagnostics;

namespace GarleZa.Net;

/// <summary>What the flight screen reads of the session: the craft in view, riding, watching, locks and the frame trace.</summary>
public sealed partial class GameSession
{
    /// <summary>The recent frames the bug report and the lag snapshot read.</summary>
    public FlightTrace Trace { get; } = new();

    /// <summary>The warp rate the load governor holds the simulation to, or null while it does not limit.</summary>
    public double? LoadLimitedWarpRate => LoadGovernor is { Limiting: true } governor ? governor.HeldRate : null;

    /// <summary>This player sits aboard the craft in view while another player flies it.</summary>
    public bool IsPassenger => World.HasActiveVessel && RidesAboard(World.ActiveVessel);

    /// <summary>The craft in view is a crew member on EVA.</summary>
    public bool HasEvaPilot => World.HasActiveVessel && World.ActiveVessel.Kind == VesselKind.Astronaut;

    /// <summary>A client riding aboard another player's craft may ask them for the controls.</summary>
    public bool CanRequestControl => Client != null && IsPassenger;

    /// <summary>The craft this player is looking at: the watched one, else their own.</summary>
    public Vessel? ViewedCraft() =>
        SpectatingVesselId is { } watched && World.ById(watched) is { } craft ? craft
            : World.HasActiveVessel ? World.ActiveVessel : null;

    /// <summary>Ends a watch and returns to the craft this player left for it, when it is still there.</summary>
    public Vessel? EndSpectate()
    {
        string? back = SpectateReturnVesselId;
        ClearSpectate();
        if (back is null || World.ById(back) is not { } craft) return null;
        World.ActiveVesselId = craft.Id;
        FocusSignal.Mark(craft.Id);
        return craft;
    }

    /// <summary>The players an admin can aim a power at: everyone but this player and the host.</summary>
    public IReadOnlyList<PlayerRow> AdminTargets() => Players().Where(row => !row.IsSelf && !row.IsHost).ToList();

    /// <summary>Every player's place in the galaxy, and which of them is this player.</summary>
    public void CollectPlayerPositions(List<PlayerGalacticPosition> output, out string? selfPeerId)
    {
        output.Clear();
        selfPeerId = OwnPeerId;
        if (Host != null)
        {
            Host.CollectPlayerPositions(output);
            return;
        }
        if (Client == null) return;
        foreach (var (peerId, _) in Client.Peers)
            if (Client.PlayerPositionOf(peerId) is { } position) output.Add(position);
    }

    /// <summary>After the world was put back to a snapshot: scenes bound to the old state rebind.</summary>
    public void AfterWorldRestored()
    {
        _markers.Clear();
        _strikeCues.Clear();
        ReplicaSceneRevision++;
    }

    // ---- locks and the comm link, asked of the host ----
    public void SetCraftLocked(Vessel vessel, bool unlocked)
    {
        if (Host != null)
        {
            if (Host.SetCraftLock(NetProtocol.HostPeerId, vessel.Id, !unlocked) is { Length: > 0 } notice) Notify(notice);
        }
        else Client?.RequestCraftLock(vessel.Id, !unlocked);
    }

    public void SetCraftCommClosed(Vessel vessel, bool closed)
    {
        if (Host != null)
        {
            if (Host.SetCraftCommClosed(NetProtocol.HostPeerId, vessel.Id, closed) is { Length: > 0 } notice) Notify(notice);
        }
        else Client?.RequestCommClosed(vessel.Id, closed);
    }
}

/// <summary>The ownership locks and the comm link as this player sees them, and who may take over a craft.</summary>
public sealed partial class GameSession
{
    private string? MyKey => Host != null ? Host.LocalPlayerKey : Client?.OwnerKey;

    private IReadOnlyList<string> OwnersOf(Vessel vessel) =>
        Host != null ? Host.CraftOwnersOf(vessel) : Client?.CraftOwnersOf(vessel.Id) ?? Array.Empty<string>();

    /// <summary>The craft's lock as this player experiences it; default while it has no owner.</summary>
    public CraftLockView CraftLockOf(Vessel vessel)
    {
        var owners = OwnersOf(vessel);
        if (owners.Count == 0) return default;
        string? me = MyKey;
        bool mine = me != null && CraftLockPolicy.Contains(owners, me);
        string? lockedBy = CraftLockPolicy.LockingOwner(owners, vessel.UnlockedBy, me ?? "");
        return new CraftLockView(owners[0], PlayerNameOfKey(owners[0]) ?? "",
            CraftLockPolicy.AllUnlocked(owners, vessel.UnlockedBy), mine,
            lockedBy, lockedBy is null ? null : PlayerNameOfKey(lockedBy) ?? "",
            mine && CraftLockPolicy.Contains(vessel.UnlockedBy, me!), owners[0] == me);
    }

    /// <summary>An owner changes their own share of a lock; the host and co-hosts change anyone's.</summary>
    public bool CanChangeCraftLock(Vessel vessel, bool? admin = null) =>
        IsNetworked && OwnersOf(vessel) is { Count: > 0 } owners
        && ((admin ?? IsAdmin) || (MyKey is { } me && CraftLockPolicy.Contains(owners, me)));

    public bool CanChangeCommClosed(Vessel vessel, bool? admin = null) => CanChangeCraftLock(vessel, admin);

    /// <summary>Whether the link shows closed: this player's own share on their craft, anyone's on another.</summary>
    public bool CommClosedShown(Vessel vessel) =>
        MyKey is { } me && CraftLockPolicy.Contains(OwnersOf(vessel), me)
            ? CraftLockPolicy.Contains(vessel.CommClosedBy, me)
            : vessel.CommClosedBy.Length > 0;

    /// <summary>Another player's craft that nobody is flying.</summary>
    public bool OthersCraftHeldByNobody(Vessel vessel) =>
        IsNetworked && OwnersOf(vessel) is { Count: > 0 } owners
        && !(MyKey is { } me && CraftLockPolicy.Contains(owners, me)) && PilotPeerOf(vessel) == null;

    /// <summary>Why this player may not take the craft over, or null: a lock bars everyone without host powers.</summary>
    public string? TakeoverRefusal(Vessel vessel, bool? admin = null)
    {
        if (admin ?? IsAdmin) return null;
        var owners = OwnersOf(vessel);
        string? owner = CraftLockPolicy.LockingOwner(owners, vessel.UnlockedBy, MyKey ?? "");
        return owner is null ? null : CraftLockPolicy.TakeRefusal(PlayerNameOfKey(owner) ?? "");
    }

    /// <summary>A controllable craft nobody flies, takeover allowed (or host powers), and no lock in the way.</summary>
    public bool CouldTakeOver(Vessel vessel, bool? admin = null) =>
        IsNetworked && VesselKindPolicy.IsControllable(vessel) && PilotPeerOf(vessel) == null
        && ((admin ?? IsAdmin) || World.SharedRules.AllowTakeover) && TakeoverRefusal(vessel, admin) == null;

    /// <summary>The warp belongs to whoever flies the craft in view; watching or riding, it is theirs.</summary>
    public bool CanControlTime =>
        !IsNetworked || (!IsSpectating && World.HasActiveVessel && !IsRemotelyControlled(World.ActiveVessel));

    /// <summary>The player whose warp this one follows while watching or riding, or null.</summary>
    public string? WarpPilotName =>
        IsSpectating && SpectatingPeerId is { } watched ? PlayerName(watched)
            : World.HasActiveVessel ? PilotOf(World.ActiveVessel) : null;
}

/// <summary>Deleting, renaming and repainting craft in a shared world, and the warp step.</summary>
public sealed partial class GameSession
{
    /// <summary>Why this player may not delete the craft, or null: the host and co-hosts delete any, others only their own that nobody else flies.</summary>
    public string? VesselDeletionRefusal(Vessel vessel)
    {
        if (!IsNetworked || IsAdmin) return null;
        var owners = OwnersOf(vessel);
        bool mine = MyKey is { } me && CraftLockPolicy.Contains(owners, me);
        return (owners.Count > 0 && !mine) || PilotPeerOf(vessel) != null ? OnlyYourOwnCraft : null;
    }

    public string? BulkDeletionRefusal(Vessel vessel) => VesselDeletionRefusal(vessel);

    /// <summary>A craft the map may not put in a bulk selection: one this player could not delete.</summary>
    public string? BulkSelectionRefusal(Vessel vessel) => VesselDeletionRefusal(vessel);

    /// <summary>Whether this player may rename or repaint the craft: the host asks its own rule, others need to own it or be an admin.</summary>
    public bool CanEditAppearance(Vessel vessel, bool? admin = null)
    {
        if (!IsNetworked) return true;
        if (Host != null) return Host.VesselAppearanceRefusal(NetProtocol.HostPeerId, vessel.Id) == null;
        var owners = OwnersOf(vessel);
        return (admin ?? IsAdmin) || owners.Count == 0 || (MyKey is { } me && CraftLockPolicy.Contains(owners, me));
    }

    /// <summary>Publishes a craft's name, icon and color after this player changed them.</summary>
    public void ShareAppearance(Vessel vessel)
    {
        if (Host != null) Host.SetVesselAppearance(vessel.Id, vessel.Name, vessel.MapIconOverride, vessel.MapColorArgb);
        else Client?.RequestVesselAppearance(vessel);
    }

    /// <summary>Moves the commanded warp by <paramref name="delta"/> rungs, when this player holds the warp.</summary>
    public void StepWarp(int delta)
    {
        if (!CanControlTime) return;
        Sim.TimeWarp.SetCommandedIndex(Sim.TimeWarp.CommandedIndex + delta);
    }
}

public sealed partial class GameSession
{
    private double _lastSharedFrameAt = double.NaN;

    /// <summary>
    /// Wall-clock seconds since the previous shared frame (the frame's own delta on the first), so a shared world keeps
    /// real time whichever screen pumps it.
    /// </summary>
    public double SharedFrameSeconds(double nowSeconds, double frameDelta)
    {
        double elapsed = double.IsNaN(_lastSharedFrameAt) ? frameDelta : nowSeconds - _lastSharedFrameAt;
        _lastSharedFrameAt = nowSeconds;
        return Math.Max(0.0, elapsed);
    }
}

/// <summary>Launch protection in the spawn safe zones.</summary>
public sealed partial class GameSession
{
    /// <summary>The craft still has its launch protection: others pass through it.</summary>
    public bool IsProtected(Vessel vessel) => SafeZones.IsProtected(vessel.Id);

    /// <summary>The craft gave up its protection yet still reaches into a safe zone.</summary>
    public bool IsUnprotectedInZone(Vessel vessel) =>
        !SafeZones.IsProtected(vessel.Id) && SafeZones.InsideZone(World, vessel);

    /// <summary>Makes this player's craft solid: the host releases it and tells everyone, a client asks the host.</summary>
    public void DisableProtection(Vessel vessel)
    {
        if (Host != null) Host.MakeSolid(vessel.Id);
        else if (Client != null) Client.RequestSolid(vessel.Id);
        else SafeZones.Release(World, vessel.Id);
    }
}

/// <summary>Watching a craft or a player in this world, and when the watch is over.</summary>
public sealed partial class GameSession
{
    /// <summary>Another player's craft nobody flies is watched as a craft; one with a pilot is watched through them.</summary>
    public bool WatchesAsCraft(Vessel vessel) => OthersCraftHeldByNobody(vessel);

    /// <summary>Moves the view to the craft, remembering the craft to come back to.</summary>
    public bool StartCraftWatch(Vessel vessel)
    {
        if (World.ById(vessel.Id) is null) return false;
        if (!IsSpectating) SpectateReturnVesselId = World.Vessels.Count > 0 ? World.ActiveVesselId : null;
        SpectatingPeerId = null;
        SpectatingVesselId = vessel.Id;
        World.ActiveVesselId = vessel.Id;
        return true;
    }

    /// <summary>Why a craft watch is over: the craft is gone or a player took its controls; null while it goes on.</summary>
    public string? EndedCraftWatchNotice()
    {
        if (SpectatingVesselId is not { } id) return null;
        if (World.ById(id) is not { } craft) return Loc.Wire("The craft you were watching is gone.");
        return PilotOf(craft) is { } pilot ? Loc.Wire("{0} took the controls of the craft you were watching.", pilot) : null;
    }

    /// <summary>The craft the watched player moved to, when it is not the one in view.</summary>
    public Vessel? WatchedPlayerSwitchedCraft() =>
        SpectatingPeerId is { } peer && ActiveVesselOf(peer) is { } flown && flown.Id != World.ActiveVesselId ? flown : null;

    /// <summary>Why a player watch is over: they left, or have no craft here any more; null while it goes on.</summary>
    public string? EndedSpectateNotice()
    {
        if (SpectatingPeerId is not { } peer) return null;
        if (PlayerName(peer) is not { } name) return Loc.Wire("The player you were watching left.");
        return ActiveVesselOf(peer) == null && !FliesInAnotherSystem(peer)
            ? Loc.Wire("{0} has no craft to watch now.", name) : null;
    }
}

public sealed partial class GameSession
{
    /// <summary>Deletes a craft: the host removes it from the shared world, a client asks the host, alone it leaves the world.</summary>
    public bool DeleteVesselLocally(Vessel vessel)
    {
        if (VesselDeletionRefusal(vessel) is { } refusal)
        {
            Notify(refusal);
            return false;
        }
        if (Host != null) return Host.RemoveVesselAsHost(vessel);
        if (Client != null)
        {
            Client.RequestRemoveVessel(vessel.Id);
            return true;
        }
        return World.RemoveVessel(vessel);
    }

    /// <summary>What deleting the craft would also do to other players, to confirm first; null when it touches nobody else.</summary>
    public string? VesselDeletionConfirmation(Vessel vessel) =>
        IsNetworked && PlayerNameOf(vessel) is { } pilot ? Loc.Wire("{0} is flying it.", pilot) : null;
}
