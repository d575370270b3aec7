using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Net.Presentation;

namespace GarleZa.Net;

/// <summary>What the screens ask of a shared world: the host answers itself, a client asks the host.</summary>
public sealed partial class GameSession
{
    public bool Hosting => Host != null;
    public string? RoomCode => Host != null ? Host.RoomCode : Client?.RoomCode;
    internal NetDiagnostics? Diagnostics { get; private set; }

    // ---- chat and server log ----
    private readonly ChatThrottle _chatThrottle = new();

    /// <summary>Sends a chat line: null when sent, else why it was refused (the rate limit the host also applies).</summary>
    public string? SendChat(string text)
    {
        if (!_chatThrottle.Allow(Environment.TickCount64 / 1000.0)) return Loc.Mark("You are sending messages too quickly.");
        if (Host != null) Host.SendChat(text);
        else Client?.SendChat(text);
        return null;
    }

    public List<string> ServerLogLines() => Client?.ServerLogLines() ?? new List<string>();
    public int ServerLogRevision => Client?.ServerLogRevision ?? 0;
    public void FollowServerLog(bool on) => Client?.FollowServerLog(on);

    // ---- players and bans ----
    public bool IsCoHost(string peerId) => Host != null
        ? Host.IsCoHost(peerId)
        : Client != null && (peerId == Client.PeerId ? Client.IsCoHost
            : Client.Peers.TryGetValue(peerId, out var peer) && peer.CoHost);

    public bool Kick(string peerId)
    {
        if (Host != null) return Host.Kick(peerId);
        Client?.RequestAdmin("kick", peerId);
        return Client != null;
    }

    public bool Ban(string peerId) => Host?.Ban(peerId) ?? false;

    public string? Unban(string key)
    {
        if (Host != null) return Host.Unban(key);
        Client?.RequestUnban(key);
        return null;
    }

    public IReadOnlyList<SessionHost.BanRow> BanRows() =>
        Host != null ? Host.BanRows() : Client?.Bans ?? Array.Empty<SessionHost.BanRow>();

    public int BanListRevision => Client?.BanListRevision ?? 0;
    public void RefreshBans() => Client?.RequestBanList();
    public bool SetCoHost(string peerId, bool on) => Host?.SetCoHost(peerId, on) ?? false;

    public void SetEveryoneCoHost(bool on)
    {
        if (Host != null) Host.SetEveryoneCoHost(on);
        else Client?.RequestAdmin(on ? "everyone_cohost" : "no_everyone_cohost", null);
    }

    // ---- powers on players ----
    public string? UsePower(string kind, string peerId, TeleportDestination? destination = null)
    {
        if (Host != null) return Host.UsePower(kind, peerId, NetProtocol.HostPeerId, Host.HostName, destination);
        Client?.RequestPower(kind, peerId, destination);
        return null;
    }

    /// <summary>Uses a power on every other player in turn; each refusal is told to this player.</summary>
    public void UsePowerOnEveryone(string kind, TeleportDestination? destination = null)
    {
        foreach (var row in AdminTargets())
            if (UsePower(kind, row.Id, destination) is { Length: > 0 } refusal) Notify(refusal);
    }

    private void AdminPower(string kind, string peerId)
    {
        if (Host != null)
        {
            if (Host.UsePower(kind, peerId, NetProtocol.HostPeerId, Host.HostName, null) is { } refusal) Notify(refusal);
        }
        else Client?.RequestAdmin(kind, peerId);
    }

    public void Summon(string peerId) => AdminPower("summon", peerId);
    public void BlowUp(string peerId) => AdminPower("blowup", peerId);
    public void DropMeteor(string peerId) => AdminPower("meteor", peerId);
    public void SetFrozen(string peerId, bool on) => AdminPower(on ? "freeze" : "unfreeze", peerId);

    public void SummonEveryone()
    {
        if (Host != null) Host.SummonEveryone(NetProtocol.HostPeerId, Host.HostName, new List<string>());
        else Client?.RequestAdmin("summon_all", null);
    }

    public void SyncEveryone()
    {
        if (Host != null) Host.SyncEveryone(Host.HostName);
        else Client?.RequestAdmin("sync", null);
    }

    public void ClearAllDebris()
    {
        if (Host != null) Host.ClearAllDebris();
        else Client?.RequestAdmin("clear_debris", null);
    }

    public void RestoreAllTerrain()
    {
        if (Host != null) Host.RestoreAllTerrain(NetProtocol.HostPeerId, Host.HostName);
        else Client?.RequestAdmin("restore_terrain", null);
    }

    // ---- world rules: the host sets them, an admin client asks the host ----
    public void SetRules(bool allowDrills, bool allowBombs, bool allowTakeover, bool allowTeleport)
    {
        if (Host != null) Host.SetRules(allowDrills, allowBombs, allowTakeover, allowTeleport);
        else Client?.RequestRules(allowDrills, allowBombs, allowTakeover, allowTeleport);
    }

    public void SetAllowedCheats(WorldCheats allowed)
    {
        if (Host != null) Host.SetAllowedCheats(allowed);
        else Client?.RequestAllowedCheats(allowed);
    }

    public void SetCheats(WorldCheats cheats)
    {
        if (Host != null) Host.SetCheats(cheats);
        else Client?.RequestCheats(cheats);
    }

    public void SetDebrisLifetime(double seconds)
    {
        if (Host != null) Host.SetDebrisLifetime(seconds);
        else Client?.RequestDebrisLifetime(seconds);
    }

    public void SetMaxHingeSpeed(double radPerSec)
    {
        if (Host != null) Host.SetMaxHingeSpeed(radPerSec);
        else Client?.RequestMaxHingeSpeed(radPerSec);
    }

    public void SetCommNetwork(bool on)
    {
        if (Host != null) Host.SetCommNetwork(on);
        else Client?.RequestCommNetwork(on);
    }

    public ulong CraftLocksRevision => Host?.CraftLocksRevision ?? 0;

    // ---- control requests ----
    public SessionHost.ControlPromptInfo? ControlPrompt => Client?.ControlPrompt;
    public bool ControlRequestPending => Client?.ControlRequestPending ?? false;
    public void RequestControl() => Client?.RequestControl(World.ActiveVesselId);
    public void CancelControlRequest() => Client?.CancelControlRequest();
    public void AnswerControlPrompt(bool grant) => Client?.AnswerControlPrompt(grant);

    // ---- shared rockets ----
    public IReadOnlyList<SessionHost.SharedRocket> SharedRockets =>
        Client != null ? Client.SharedRockets : Host?.RocketsFor(NetProtocol.HostPeerId) ?? new List<SessionHost.SharedRocket>();
    public bool SharedRocketsAvailable => Client?.SharedRocketsAvailable ?? Host != null;
    public int SharedRocketsRevision => Client?.SharedRocketsRevision ?? Host?.RocketsRevision ?? 0;
    public void RefreshSharedRockets() => Client?.RequestSharedRockets();

    /// <summary>Fetches one shared rocket's code; done gets the code or an error.</summary>
    public void LoadSharedRocket(string id, Action<string, string> done)
    {
        if (Client != null)
        {
            Client.RequestSharedRocket(id, done);
            return;
        }
        if (Host == null) return;
        string? code = Host.ReadRocketCode(id);
        done(code, code == null ? Loc.Wire("That rocket is no longer in this world.") : null);
    }

    /// <summary>Removes a rocket from the world's shared library; done gets an error, or none when removed.</summary>
    public void DeleteSharedRocket(string id, Action<string, string> done)
    {
        if (Client != null)
        {
            Client.DeleteSharedRocket(id, done);
            return;
        }
        if (Host != null) done(null, Host.DeleteRocket(NetProtocol.HostPeerId, id));
    }

    /// <summary>Stores a rocket in the world's shared library (a new one when <paramref name="id"/> is null); done gets the stored id or an error.</summary>
    public void ShareRocket(string? id, string name, string code, Action<string, string> done)
    {
        if (Client != null)
        {
            Client.UploadSharedRocket(id, name, code, done);
            return;
        }
        if (Host == null) return;
        string? error = Host.PutRocket(NetProtocol.HostPeerId, id, name, code, out string? storedId);
        done(storedId, error);
    }

    /// <summary>A client sends the picture of a flag it planted to the host once; a host's peers get it from the host's world.</summary>
    public void ShareFlagPicture(string hash)
    {
        if (Client != null && World.FlagPictures.TryGet(hash, out string png)) Client.UploadFlagPicture(hash, png);
    }

    // ---- client presentation ----
    internal MovingPartPresentation? MovingPartsFor(Vessel vessel) => Client?.MovingPartsFor(vessel);
    public StageEditRoute RouteStageEdit(Vessel vessel, ref StageEdit edit) =>
        Client?.RouteStageEdit(vessel, in edit) ?? StageEditRoute.Local;
    public bool SyncChangesTrajectory() => Client?.SyncChangesTrajectory() ?? false;
    public SyncPhase SyncState => Client?.SyncState ?? SyncPhase.InSync;
    public bool OutOfSync => Client?.OutOfSync ?? false;
    public double SecondsAheadOfServer => Client?.SecondsAheadOfServer ?? 0.0;
    public bool ClearingAfterSync(Vessel vessel) => Client?.ClearingAfterSync(vessel) ?? false;

    /// <summary>Asks the host to bring this client back in sync; a failure line, or null when asked.</summary>
    public string? Sync() => Client?.RequestSync();
    public bool InterstellarNavigationAvailable => Client?.InterstellarNavigationAvailable ?? true;
}
