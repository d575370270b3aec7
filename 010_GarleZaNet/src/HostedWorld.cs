using GarleZa.Core.Bodies;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.Net;

/// <summary>
/// A world kept open so the local player can host it: co-op, plus — crucially —
/// rejoining the world you just quit, and continuing it in the background if you
/// play on alone.
///
/// The client holds an ordinary <see cref="IPeerLink"/> whose other end is this.
/// </summary>
public sealed class HostedWorld
{
    /// <summary>The catch-up the host is given for authority signals, in milliseconds.</summary>
    public const double CatchUpMilliseconds = 4d;

    /// <summary>How long you may be disconnected from your own window and get back.</summary>
    public const double LocalRejoinWindowSeconds = 150d;

    private readonly GameSession session;
    private readonly ManualPeerListener _listener;

    /// <summary>The host's end of the local player's link.</summary>
    private IPeerLink _serverEnd;

    /// <summary>
    /// NaN means no rejoin is being timed. It is set on the first check that finds the loopback
    /// down while the client is rejoining, and cleared when both ends are open again or when
    /// RejoinLocal hands out a new pair.
    /// </summary>
    private double _localDownSince = double.NaN;

    public GameSession Session => session;
    public SessionHost Host { get; }
    public IPeerLink LocalLink { get; private set; }

    /// <summary>
    /// The local player's client. Its state tells a loopback that dropped for
    /// good apart from one that is being rejoined.
    /// </summary>
    public SessionClient LocalPlayer { get; set; }

    /// <summary>
    /// Whether the local player has left: the loopback is down and the client
    /// is not rejoining, or it has been rejoining for longer than
    /// <see cref="LocalRejoinWindowSeconds"/>.
    /// </summary>
    public bool LocalPlayerLeftAt(double now)
    {
        // Both ends must be open. Either end closing counts as the loopback being down.
        if (_serverEnd.IsOpen && LocalLink.IsOpen)
        {
            _localDownSince = double.NaN;
            return false;
        }
        if (LocalPlayer?.State != SessionClient.Phase.Reconnecting)
            return true;     // Not rejoining: the link genuinely dropped, for whatever reason.

        // Only the first down check starts the clock; later calls keep that start. Example: down
        // first seen at 100 s, so at 250 s the gap is exactly 150 and the player is still within
        // the window, while at 251 s they have left.
        _localDownSince = double.IsNaN(_localDownSince) ? now : _localDownSince;
        return now - _localDownSince > LocalRejoinWindowSeconds;
    }

    /// <summary>The relay room to keep listed; pumped on every tick.</summary>
    public RelayRoomReopener? ReopenRoom { get; set; }

    public bool Closed => _closed;

    private HostedWorld(GameSession session, SessionHost host, ManualPeerListener listener)
    {
        this.session = session;
        Host = host;
        _listener = listener;

        var (serverEnd, clientEnd) = OfferLocalLink();
        _serverEnd = serverEnd;
        LocalLink = clientEnd;
    }

    /// <summary>
    /// Why a save cannot be hosted, or null when it can: N-body gravity worlds
    /// and worlds with interstellar travel in progress are singleplayer.
    /// </summary>
    public static string? Refusal(Savegame save)
    {
        // Checked before the authority-restart exemption, so an N-body world is refused even when
        // it is resuming an authority program.
        if (save.GravityModel == GravityModel.NBody)
            return Loc.T("Worlds with N-body gravity are singleplayer.");

        // A world resuming an authority program is not refused.
        if (save.AuthorityRestart != null)
            return null;

        bool preFlight = save.IsPreFlight;
        // Being away from the home system only counts once flight has started; in a pre-flight
        // world the current system is not compared.
        if ((!preFlight && save.CurrentStarSystemId != save.HomeStarSystemId)
            || save.InterstellarVessels.Count > 0
            || save.DormantFormations.Count > 0)
            return GarleZa.Core.Galaxy.InterstellarPolicy.SingleplayerTravelRefusal;

        return null;
    }

    /// <summary>
    /// Loads a save and opens it for one player to play alone — the path the
    /// singleplayer "Load"/"Continue" buttons use. Fills in what a Load lacks:
    /// the default scene of an empty pre-flight world, the rocket library, the
    /// ban list, the co-host list and the identity keys.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The world will not open here — it is missing, or it is refused by
    /// <see cref="Refusal"/>. The caller's catch shows the message.
    /// </exception>
    public static HostedWorld Open(SavegameStore store, string saveName, string playerName,
                                   string dataRoot, SharedWorldRules rules, bool everyoneCoHost,
                                   Action<string> log, Action<string> warn,
                                   Savegame? loaded = null)
    {
        // A caller-supplied save decides only the refusal and the pre-flight seeding below; the
        // session itself is opened from the store by name.
        var save = loaded ?? store.Load(saveName);
        if (Refusal(save) is { } refusal)
            throw new InvalidOperationException(refusal);

        var session = DedicatedWorld.Open(store, saveName, DedicatedWorld.StartMode.Existing,
                                          playerName, log, warn)
            ?? throw new InvalidOperationException($"The world '{saveName}' could not be found.");
        // Keeps a name the session already carries.
        session.SaveName ??= saveName;

        // A pre-flight world that came back with no vessels gets the default scene.
        if (save.IsPreFlight && session.Host == null && session.World.Vessels.Count == 0)
        {
            // Only for a session that came back without its own host, so a session that already
            // has a host is never reseeded.
            SavegameAdapter.SeedDefaultWorldObjects(session.World);
        }

        session.Log = log;

        // A host the session already has is reused, and every setting below is overwritten on it
        // either way.
        var host = session.Host ?? new SessionHost(session, playerName);
        host.Log = log;
        host.Dedicated = true;
        host.AuthorityCatchUpMilliseconds = CatchUpMilliseconds;
        host.Rockets = new SessionRocketLibrary(
            SessionRocketLibrary.DirectoryFor(dataRoot, session.SaveName));
        host.Bans = MultiplayerBans.Load(dataRoot);
        host.BansChanged = () =>
        {
            // A failed save is reported as a warning and never escapes the callback;
            // OutOfMemoryException is left to propagate.
            try { host.Bans.Save(dataRoot); }
            catch (Exception e) when (e is not OutOfMemoryException)
                { warn($"Could not save the ban list: {e.Message}"); }
        };
        // Co-hosts are kept per world, in that world's rocket-library directory. Bans and identity
        // keys sit under dataRoot and are shared by every world.
        var worldRoot = SessionRocketLibrary.DirectoryFor(dataRoot, session.SaveName);
        host.PersistentCoHosts = MultiplayerCoHosts.Load(worldRoot);
        host.CoHostsChanged = () =>
        {
            try { host.PersistentCoHosts.Save(worldRoot); }
            catch (Exception e) when (e is not OutOfMemoryException)
                { warn($"Could not save the co-host list: {e.Message}"); }
        };
        host.IdentityKeys = MultiplayerIdentityKeys.Load(dataRoot);
        host.IdentityKeysChanged = () =>
        {
            try { host.IdentityKeys.Save(dataRoot); }
            catch (Exception e) when (e is not OutOfMemoryException)
                { warn($"Could not save the identity key list: {e.Message}"); }
        };
        ApplyRules(host, rules, everyoneCoHost);
        return Attach(session, host);
    }

    /// <summary>
    /// Applies the shared world rules to the host; without rules, only the
    /// everyone-co-host flag is applied when it is set.
    /// </summary>
    internal static void ApplyRules(SessionHost host, SharedWorldRules? rules, bool everyoneCoHost)
    {
        if (rules is null)
        {
            if (everyoneCoHost) host.SetEveryoneCoHost(true, null, true);
            return;
        }
        host.SetRules(rules.AllowDrills, rules.AllowBombs, rules.AllowTakeover,
                      rules.AllowTeleport, null, true);
        host.SetDebrisLifetime(rules.DebrisLifetimeSeconds);
        host.SetMaxHingeSpeed(rules.MaxHingeSpeedRadPerSec);
        // Either the rules or the flag can switch everyone-co-host on, and neither can switch it
        // off when the other sets it.
        host.SetEveryoneCoHost(rules.EveryoneCoHost || everyoneCoHost,
                               null, true);
        host.SetAllowedCheats(rules.AllowedCheats, null, true);
        host.SetCommNetwork(rules.CommNetwork, null, true);
    }

    /// <summary>Hosts <paramref name="session"/> and leaves it open for the local player.</summary>
    internal static HostedWorld Attach(GameSession session, SessionHost host)
    {
        var listener = new ManualPeerListener();
        // Registered before the constructor offers the local link, so the host already holds the
        // listener the first offer lands on.
        host.AddListener(listener);
        return new HostedWorld(session, host, listener);
    }

    /// <summary>
    /// Offers the local player a link and connects it to the world, returning the
    /// client end. Splitting this out of construction lets a client ask for a
    /// fresh link when it rejoins, instead of reusing one whose handshake has
    /// already happened.
    /// </summary>
    private (IPeerLink ServerEnd, IPeerLink ClientEnd) OfferLocalLink()
    {
        var (serverEnd, clientEnd) = InMemoryLink.CreatePair("local");
        // Recorded before the offer, so the host knows the owner's link by the time it can accept
        // it.
        Host.LocalOwnerLink = serverEnd;
        _listener.Offer(serverEnd);
        return (serverEnd, clientEnd);
    }

    /// <summary>
    /// Gives the local player a way back into the world you are hosting.
    /// </summary>
    /// <remarks>
    /// Closing the world is not this: <see cref="Close"/> ends it, and ending it
    /// disconnects every player. Rejoining is for a local link that dropped while
    /// the world stayed open.
    /// </remarks>
    /// <exception cref="InvalidOperationException">The world has been closed.</exception>
    public IPeerLink RejoinLocal()
    {
        if (_closed) throw new InvalidOperationException("The world you hosted is closed.");

        // The old loopback is dead; close both of its ends before offering a new pair.
        _serverEnd.Close();
        LocalLink.Close();
        var (serverEnd, clientEnd) = OfferLocalLink();
        _serverEnd = serverEnd;
        LocalLink = clientEnd;
        // A fresh pair gets a full rejoin window.
        _localDownSince = double.NaN;
        return clientEnd;
    }

    /// <summary>
    /// <see cref="RejoinLocal"/>, reporting a refusal through the returned task
    /// instead of throwing at the caller.
    /// </summary>
    public Task<IPeerLink> RejoinLocalAsync()
    {
        // Only InvalidOperationException becomes a faulted task; any other exception still throws
        // synchronously.
        try { return Task.FromResult(RejoinLocal()); }
        catch (InvalidOperationException e) { return Task.FromException<IPeerLink>(e); }
    }

    public void Tick(double dt, double now)
    {
        if (_closed)
            return;

        // The world simulates and autosaves on its timer only while at least one peer is
        // connected. With none, it is only pumped idle.
        if (Host.ConnectedPeerCount > 0)
        {
            session.Tick(dt);
            if (session.ShouldAutosave(now))
                session.Autosave(false, now);
            // Remembers that players were present, so the leave autosave below runs once, on the
            // first empty tick.
            _hadPlayers = true;
        }
        else
        {
            // Going alone must write the world out — not trust the last timer
            // boundary to have passed by the time the last player left.
            if (_hadPlayers)
                session.Autosave(false, now);
            _hadPlayers = false;
            session.PumpIdle();
        }
        // The relay room is pumped on every tick of an open world, with or without players.
        ReopenRoom?.Pump(Host);
    }

    private bool _hadPlayers;

    /// <summary>Closing is idempotent.</summary>
    private bool _closed;

    public void Close(double now)
    {
        if (_closed) return;
        // Set before anything that can throw, so a failing autosave still leaves the world closed
        // and a second Close returns early.
        _closed = true;

        session.PumpIdle();
        // Disconnecting and closing both loopback ends happen even if the final save throws; that
        // exception still reaches the caller.
        try { session.Autosave(true, now); }
        finally
        {
            session.Disconnect();
            _serverEnd.Close();
            LocalLink.Close();
        }
    }
}
