using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;

namespace GarleZa.Net;

public sealed partial class GameSession
{
    /// <summary>One line of the players list.</summary>
    public readonly record struct PlayerRow(string Id, string Name, bool IsSelf, bool IsHost, bool IsCoHost,
        bool Away, bool OutOfSync, double SecondsAhead, bool HasPing, double PingSeconds);

    /// <summary>Another player's craft as the map tags it.</summary>
    public readonly record struct MapPlayer(string Id, string Name, Vessel Vessel);

    /// <summary>A marker a player dropped on the map, shown until ExpiresAtReal.</summary>
    public readonly record struct Marker(string Id, string Name, string BodyId, Vec2D Position, double ExpiresAtReal);

    /// <summary>A strike on a craft: aiming until FiredAt (NaN while aiming), then the beam at a body-relative point.</summary>
    public readonly record struct StrikeCue(string VesselId, double AimEndsAt, double FiredAt, string? BodyId, Vec2D Position);

    public const double MarkerSeconds = 30.0;
    public const double BeamSeconds = 2.0;

    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    private readonly List<Marker> _markers = new();
    private readonly List<StrikeCue> _strikeCues = new();

    /// <summary>Real seconds of this session, the clock markers and strike cues run on.</summary>
    public double RealTime() => _clock.Elapsed.TotalSeconds;

    public IReadOnlyList<Marker> Markers => _markers;
    public IReadOnlyList<StrikeCue> StrikeCues => _strikeCues;

    public void AddMarker(string peerId, string name, string bodyId, Vec2D position)
    {
        _markers.RemoveAll(m => m.Id == peerId);
        _markers.Add(new Marker(peerId, name, bodyId, position, RealTime() + MarkerSeconds));
    }

    public void AddStrikeAim(string vesselId, double seconds)
    {
        _strikeCues.RemoveAll(c => c.VesselId == vesselId);
        _strikeCues.Add(new StrikeCue(vesselId, RealTime() + seconds, double.NaN, null, default));
    }

    public void AddStrikeFire(string vesselId, string bodyId, Vec2D position)
    {
        _strikeCues.RemoveAll(c => c.VesselId == vesselId);
        _strikeCues.Add(new StrikeCue(vesselId, double.NaN, RealTime(), bodyId, position));
    }

    private void PruneCues()
    {
        double now = RealTime();
        _markers.RemoveAll(m => m.ExpiresAtReal <= now);
        _strikeCues.RemoveAll(c => !double.IsNaN(c.FiredAt) ? now - c.FiredAt > BeamSeconds : now > c.AimEndsAt + BeamSeconds);
    }

    /// <summary>Shows a notice to the local player: through the host's or client's notice queue, else the world's event stream.</summary>
    public void Notify(string text)
    {
        if (Host != null) Host.NotifyHost(text);
        else if (Client != null) Client.NotifyLocal(text);
        else World.SimEvents.Add(new SessionNoticeEvent { Text = text });
    }

    /// <summary>This player's own peer id: the host's, the client's, or none alone.</summary>
    private string? OwnPeerId => Host != null ? NetProtocol.HostPeerId : Client?.PeerId;

    public IReadOnlyList<PlayerRow> Players()
    {
        var rows = new List<PlayerRow>();
        if (Host != null)
        {
            rows.Add(new PlayerRow(NetProtocol.HostPeerId, Host.HostName, true, true, true, false, false, 0, false, 0));
            foreach (var peer in Host.Peers)
                if (peer.Joined)
                    rows.Add(new PlayerRow(peer.Id, peer.Name, false, false, peer.CoHost, peer.Away, false, 0,
                        peer.HasRtt, peer.RttSeconds));
        }
        else if (Client != null)
        {
            if (Client.PeerId is { } self && !Client.Peers.ContainsKey(self))
                rows.Add(new PlayerRow(self, Client.PlayerName ?? MyName, true, Client.IsHosting, Client.IsCoHost, false,
                    false, 0, false, 0));
            foreach (var (id, info) in Client.Peers)
                rows.Add(new PlayerRow(id, info.Name, id == Client.PeerId, info.Hosting, info.CoHost, info.Away,
                    false, 0, false, 0));
        }
        return rows;
    }

    public string? PlayerName(string peerId)
    {
        foreach (var row in Players())
            if (row.Id == peerId) return row.Name;
        return null;
    }

    /// <summary>The craft a player is flying, from the host's peers or the client's roster.</summary>
    public Vessel? ActiveVesselOf(string peerId)
    {
        string? id = peerId == OwnPeerId ? World.ActiveVesselId
            : Host != null ? Host.Peers.FirstOrDefault(p => p.Id == peerId)?.ActiveVesselId
            : Client?.PeerActiveVesselId(peerId);
        return id is null ? null : World.ById(id);
    }

    public void CollectMapPlayers(List<MapPlayer> into)
    {
        into.Clear();
        foreach (var row in Players())
            if (!row.IsSelf && ActiveVesselOf(row.Id) is { } craft)
                into.Add(new MapPlayer(row.Id, row.Name, craft));
    }

    /// <summary>The peer whose lease holds the craft, when it is not this player.</summary>
    public string? PilotPeerOf(Vessel vessel) =>
        vessel.LeaseOwnerId is { } owner && owner != OwnPeerId ? owner : null;

    public string? PlayerNameOf(Vessel vessel) => PilotPeerOf(vessel) is { } peer ? PlayerName(peer) : null;

    /// <summary>Flown by another player: a client's remote craft, or a host's craft leased to a peer.</summary>
    public bool IsRemotelyControlled(Vessel vessel) =>
        Client != null ? vessel.Remote : Host != null && PilotPeerOf(vessel) != null;

    public bool IsMyCrew(string crewMemberId) =>
        Client?.IsMyCrew(crewMemberId) ?? (!World.CrewOwners.TryGetValue(crewMemberId, out var owner)
            || Host == null || owner == NetProtocol.HostPeerId);

    public bool HasMyCrewAboard(Vessel vessel)
    {
        foreach (var (_, crew) in vessel.State.CrewByPart)
            foreach (var member in crew)
                if (IsMyCrew(member.Id)) return true;
        return false;
    }

    /// <summary>This player sits aboard a craft another player flies.</summary>
    public bool RidesAboard(Vessel vessel) => IsRemotelyControlled(vessel) && HasMyCrewAboard(vessel);

    public bool HasCraftToFlyOrRide()
    {
        foreach (var vessel in World.Vessels)
            if (VesselKindPolicy.IsControllable(vessel) && (!IsRemotelyControlled(vessel) || RidesAboard(vessel)))
                return true;
        return false;
    }

    // ---- spectating ----
    public string? SpectatingPeerId { get; set; }
    public string? SpectatingVesselId { get; set; }
    public string? SpectateReturnVesselId { get; set; }
    public bool SpectatingAcrossSystems { get; private set; }
    public bool IsSpectating => SpectatingPeerId != null || SpectatingVesselId != null;

    /// <summary>The host moved this client to a watched player's system; it now watches them there.</summary>
    public void ApplySpectateAcrossSystems(string peerId)
    {
        SpectatingPeerId = peerId;
        SpectatingAcrossSystems = true;
        SpectatingVesselId = ActiveVesselOf(peerId)?.Id;
    }

    public void ClearSpectate()
    {
        SpectatingPeerId = null;
        SpectatingVesselId = null;
        SpectateReturnVesselId = null;
        SpectatingAcrossSystems = false;
    }

    /// <summary>A launch of this player's own ends the watch without returning to the old craft.</summary>
    public void EndSpectateForOwnLaunch() => ClearSpectate();

    // ---- deleted flight ----
    public DeletedFlight? DeletedFlight { get; set; }
    public string? DeletedFlightBuilderNotice { get; private set; }

    public void ForgetDeletedFlight() { DeletedFlight = null; DeletedFlightBuilderNotice = null; }

    public string? TakeDeletedFlightBuilderNotice()
    {
        string? notice = DeletedFlightBuilderNotice;
        DeletedFlightBuilderNotice = null;
        return notice;
    }

    /// <summary>The craft this player flew was deleted: its design is kept for the builder and the player is told who did it.</summary>
    public void AfterActiveVesselDeleted(string name, string deletedBy, Vessel? gone, bool byThisPlayer)
    {
        if (gone?.Blueprint is { } design)
            DeletedFlight = new DeletedFlight(design) { DeletedVesselId = gone.Id, DeletedAtClock = World.SimTime };
        DeletedFlightBuilderNotice = byThisPlayer
            ? Loc.Wire("You deleted {0}.", name)
            : Loc.Wire("{0} deleted {1}.", deletedBy, name);
        Notify(DeletedFlightBuilderNotice);
    }

    /// <summary>This player's crate docked into a craft: the split source is no longer the deleted flight.</summary>
    public void AfterOwnBoarding(string intoVesselId, string? splitSourceId)
    {
        if (DeletedFlight?.DeletedVesselId is { } deleted && (deleted == intoVesselId || deleted == splitSourceId))
            ForgetDeletedFlight();
        FocusSignal.Mark(intoVesselId);
    }

    public void AfterDocking(string? remoteOwnerId, string? ownPeerId)
    {
        if (remoteOwnerId != null && remoteOwnerId != ownPeerId && PlayerName(remoteOwnerId) is { } name)
            Notify(Loc.Wire("Docked with {0}'s craft.", name));
        FocusSignal.Mark(World.ActiveVesselId);
    }

    /// <summary>
    /// Installs the world an authority admitted (a journey or a refreshed environment) into this one in place; the
    /// caller's bookkeeping runs before the loaded system changes. A new frame makes the scenes rebind.
    /// </summary>
    internal void InstallAdmittedEnvironment(WorldState world, bool privateTimeline, EncounterSpawnIds? spawnIds,
        Action installed, bool sameFrame = false)
    {
        World.InstallAdmittedEnvironment(world, privateTimeline, spawnIds, installed);
        Sim.ResetAfterRewind();
        if (!sameFrame) ReplicaSceneRevision++;
    }
}
