using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Career;
using GarleZa.Core.Colony;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;
using GarleZa.Persistence;

namespace GarleZa.Net;

public sealed partial class SessionHost
{
    // The known-peer ledger's account defence: a peer never promised an
    // identity names itself anonymously; a promised identity must prove a key that joined for it before, and an
    // unrecorded one whose identity the world still holds things for joins anonymously too, noticed why.

    /// <summary>
    /// Closes out a join that never finished, exactly once: says how far the join got, what the transfer measured,
    /// and how long ago the guest was last heard from, then logs the join's summary line.
    /// </summary>
    private void LogJoinFailure(Peer peer, string why, string refusedCode = null)
    {
        // A peer that got in is logged as joined, never as a failure.
        if (peer.Joined)
        {
            LogJoinSummary(peer, "joined", "joined");
            return;
        }
        // Only the first ending of a welcomed join gets the detailed line; later calls fall
        // through to the summary, which itself goes out at most once.
        if (!peer.WelcomeSent || peer.JoinFailureLogged)
        {
            LogJoinSummary(peer, JoinSummary.OutcomeOf(why, refusedCode), null);
            return;                          // a handshake that never got that far has no checkpoint story to tell
        }
        // Marked before the text is built, so a repeat call takes the short path above.
        peer.JoinFailureLogged = true;
        var packetSession = peer.PacketSession;
        var transfer = peer.CheckpointTransfer;
        // Checked in handshake order, like JoinStageOf. A zero TotalBytes means the size is not
        // known yet and still counts as sending.
        string where = packetSession == null ? "waiting for the guest to build the world and ask for its checkpoint"
            : peer.JoinCheckpoint != null ? "encoding the checkpoint"
            : transfer == null ? "synchronizing"
            : transfer.TotalBytes == 0 || transfer.TransferredBytes < transfer.TotalBytes ? "sending the checkpoint"
            : !transfer.Complete ? "waiting for the guest's last acknowledgement (it installs the world when the last byte arrives)"
            : "waiting for the guest to install the checkpoint";
        // TrimEnd avoids a doubled full stop before ". ". Sizes use integer division: 2047
        // characters read as 1 KB.
        string text = FormattableString.Invariant($"Join of {peer.Name} ({peer.Id}) ended while {where}: {why.TrimEnd('.')}. ")
            + FormattableString.Invariant($"Welcome {peer.WelcomeCharacters / 1024} KB sent {Now - peer.WelcomeSentAt:0.0} s ago");
        // NaN means the guest never asked for its checkpoint.
        if (!double.IsNaN(peer.CheckpointRequestedAt))
            text += FormattableString.Invariant($", checkpoint asked for {Now - peer.CheckpointRequestedAt:0.0} s ago");
        if (transfer != null)
            text += FormattableString.Invariant($", checkpoint {transfer.AcknowledgedBytes / 1024}/{transfer.TransferredBytes / 1024}/{transfer.TotalBytes / 1024} KB acknowledged/sent/total");
        if (packetSession != null)
            text += FormattableString.Invariant($", route open {packetSession.SecondsAttached:0.0} s, last heartbeat answer {packetSession.SecondsSinceReply:0.0} s ago,")
                + FormattableString.Invariant($" last packet from them {packetSession.SecondsSincePacket:0.0} s ago,")
                + FormattableString.Invariant($" last checkpoint progress {packetSession.SecondsSinceCheckpointProgress:0.0} s ago,")
                + FormattableString.Invariant($" round trip {packetSession.LastRoundTripSeconds * 1000:0} ms (now {packetSession.RouteDelaySeconds * 1000:0} ms)");
        text += FormattableString.Invariant($", link round trip {peer.RttSeconds * 1000:0} ms, link queue {peer.Link.QueuedSendCharacters} chars")
            + FormattableString.Invariant($" / {peer.Link.QueuedSendSeconds * 1000:0} ms");
        // IsFinite rules out both unset markers, NaN and infinity.
        if (double.IsFinite(peer.JoinProgressAt))
            text += FormattableString.Invariant($", their last progress report ({peer.JoinProgressStage} {peer.JoinProgressDone}/{peer.JoinProgressTotal})")
                + FormattableString.Invariant($" {Now - peer.JoinProgressAt:0.0} s ago");
        if (double.IsFinite(peer.DownstreamHeardAt))
            text += FormattableString.Invariant($", link ping answered {Now - peer.DownstreamHeardAt:0.0} s ago");
        Log?.Invoke(text + ".");
        LogJoinSummary(peer, JoinSummary.OutcomeOf(why, refusedCode), JoinStageOf(peer));
    }

    /// <summary>
    /// The setter only replaces the list and logs disagreements; it changes nothing in the world.
    /// </summary>
    public MultiplayerIdentityKeys IdentityKeys
    {
        get => _identityKeys;
        set
        {
            _identityKeys = value;
            // The world's list records hosts too; where it and the host's file disagree about a key, the file's
            // key is the right one: someone sent the operator a new build under the same identity.
            foreach (var (identityId, worldKey) in _session.PlayerIdentityKeys)
            {
                // Only a real disagreement is logged: an identity missing from the list is
                // skipped. The world's copy is left as is, and RecordedKeyOf reads the list first.
                string recorded = value.KeyOf(identityId);
                if (recorded != null && recorded != worldKey)
                    Log?.Invoke($"The world records another key for creator id {identityId} than this server's identity key list: the list's key applies");
            }
        }
    }

    /// <summary>
    /// The key a world fact under this identity is owned by: the host's list wins over the world's because a fact's
    /// identity and the key that owns it must never come apart; the world's copy is what keeps host and peers agreeing.
    /// </summary>
    private string RecordedKeyOf(string identity) =>
        _identityKeys.KeyOf(identity) ?? _session.PlayerIdentityKeys.GetValueOrDefault(identity);

    /// <summary>The key list the host saves with the world, precedence resolved once at the source: list over the
    /// world's stale copy, for every identity something here is listed under. No key identity and no anonymous key
    /// is ever included.</summary>
    private Dictionary<string, string> IdentityKeysForSave()
    {
        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        void Add(string identity)
        {
            // Skips repeats, key identities (their key is the identity itself), and anonymous
            // keys, which no later join can prove.
            if (keys.ContainsKey(identity) || JoinIdentity.IsKeyIdentity(identity)
                || identity.StartsWith(AnonymousKeyPrefix, StringComparison.Ordinal))
                return;
            string key = RecordedKeyOf(identity);
            // Identities with no key in the list or in the world are left out.
            if (key != null)
                keys[identity] = key;
        }
        foreach (string key in CrewOwners.Values) Add(key);
        foreach (string key in PartOwners.Values) Add(key);
        foreach (string key in BuilderKeys()) Add(key);
        foreach (string key in _session.PlayerLaunchSites.Keys) Add(key);
        foreach (string key in _lastFlownByKey.Keys) Add(key);
        foreach (string key in _heldJourneys.Keys) Add(key);
        // Co-hosts may not be set; entries without an identity contribute nothing.
        if (PersistentCoHosts is { } coHosts)
            foreach (var entry in coHosts.Entries)
                if (entry.IdentityId is { } identity)
                    Add(identity);
        return keys;
    }

    /// <summary>Shown to a player whose claimed identity this server could not confirm, so they joined as a new
    /// player.</summary>
    internal static string UnprovenIdentityNotice => Loc.Wire("This server could not confirm who you are, so you joined as a new player. Craft and crew from your earlier visits stay where they are.");
    /// <summary>Shown to a promised player who proved a key the world has nothing there under, while things this
    /// server holds are listed under the creator id they named: an arriving key must never be saved over things
    /// another key has there. They join anonymously.</summary>
    internal static string UnrecordedIdentityNotice => Loc.Wire("This server has not seen your game prove who you are yet, so you joined as a new player. Join once through the server's room code and your craft and crew are yours again.");

    /// <summary>
    /// Judges a joiner's asserted identity and says whether the handshake may continue. A local same-computer owner
    /// claim is trusted; an identity the link verified is taken as is, with a key it names challenged for the record;
    /// an identity with a key is challenged before the join continues; anything else joins anonymously.
    /// </summary>
    private bool BeginIdentity(Peer peer, System.Text.Json.Nodes.JsonObject hello)
    {
        string identity = NetProtocol.OptStr(hello, "identity");
        // A malformed identity is dropped, as if none was claimed.
        if (!JoinIdentity.IsWellFormedIdentity(identity))
            identity = null;
        string key = NetProtocol.OptStr(hello, "identityKey");
        // An empty key or one over 256 characters counts as no key, so it is neither challenged
        // nor recorded.
        if (key is not { Length: > 0 and <= 256 })
            key = null;
        if (IsLocalOwner(peer))
        {
            peer.IdentityId = identity;
            // A same-computer owner with no identity is keyed by its name.
            peer.OwnerKey = identity ?? peer.Name;
            AdoptHostingPlayerKey(peer.OwnerKey);
            // The local owner's key identity is taken without a challenge and also remembered as
            // the host's.
            if (key != null && JoinIdentity.KeyIdentity(key) is { } performerKeyIdentity)
                peer.ProvenKeyIdentity = _hostKeyIdentity = performerKeyIdentity;
            return true;
        }
        if (peer.Link.VerifiedIdentity is { Length: > 0 } relayIdentity)
        {
            // A verified identity naming a key that is not itself a key identity: the key is challenged so a valid
            // proof can be recorded under the identity.
            if (key != null && !JoinIdentity.IsKeyIdentity(relayIdentity))
            {
                peer.IdentityId = relayIdentity;
                peer.OwnerKey = relayIdentity;
                // Routes the coming proof to the record-only branch of HandleIdentityProof, which
                // never refuses the join.
                peer.IdentityProofForRecord = true;
                SendIdentityChallenge(peer, relayIdentity, key);
                // When things are held under the named key, or it is banned, the join waits on the proof.
                if (JoinIdentity.KeyIdentity(key) is { } claimedKeyIdentity
                    && (HoldsAnythingUnder(claimedKeyIdentity) || IsKeyBanned(claimedKeyIdentity)))
                {
                    peer.IdentityProofHoldsJoin = true;
                    // False pauses the handshake. HandleIdentityProof resumes it through
                    // ContinueHello once the proof arrives.
                    return false;
                }
                return true;
            }
            peer.IdentityId = relayIdentity;
            peer.OwnerKey = relayIdentity;
            return true;
        }
        // A challenge needs both an identity and a key. Either one alone joins anonymously below.
        if (identity != null && key != null)
        {
            SendIdentityChallenge(peer, identity, key);
            return false;
        }
        // The unproven notice is shown only when the joiner named an identity or a key.
        JoinAnonymously(peer, claimedSomething: identity != null || key != null);
        return true;
    }

    /// <summary>
    /// Moves every ownership fact on this world from the host's current key to the key it joins under.
    /// </summary>
    private void AdoptHostingPlayerKey(string key)
    {
        string oldKey = HostKey;
        // A host rejoining under its current key moves nothing.
        if (oldKey == key)
            return;
        // Set before the moves below, so anything they read through HostKey already sees the new
        // key.
        _hostKey = key;
        NoteOwnersChanged();
        MovePlayerCheats(oldKey, key);
        MoveColonySharing(oldKey, key);
        MoveColonyStockOwner(oldKey, key);
        Retag(_session.World.CrewOwners, oldKey, key);
        Retag(_session.World.PartOwners, oldKey, key);
        // An encounter running on the embedded world was already retagged just above, so only
        // separate states are walked.
        foreach (var domain in _authorityDomains)
            if (!ReferenceEquals(domain.Encounter.State, _session.World))
            {
                Retag(domain.Encounter.State.CrewOwners, oldKey, key);
                Retag(domain.Encounter.State.PartOwners, oldKey, key);
            }
        RekeyCraftLocksEverywhere(oldKey, key);
        // TryAdd keeps any launchpad the new key already has; in that case the old key's entry is
        // dropped.
        if (_lastFlownByKey.Remove(oldKey, out string formerLaunchpad))
            _lastFlownByKey.TryAdd(key, formerLaunchpad);
    }

    /// <summary>Tags every ownership fact under <paramref name="from"/> as the same fact under <paramref name="to"/>.</summary>
    private static void Retag(VersionedDictionary<string, string> owners, string from, string to)
    {
        // Matches are collected first, so the dictionary is not written while it is being
        // enumerated. The list is only allocated when something matches.
        List<string> tagged = null;
        foreach (var (creator, owner) in owners)
            if (owner == from)
                (tagged ??= new List<string>()).Add(creator);
        if (tagged == null)
            return;
        foreach (string creator in tagged)
            owners[creator] = to;
    }

    /// <summary>
    /// Sends the joiner a fresh nonce to sign for the key it names, holding its join until the answer arrives:
    /// the host must never learn or record a key a peer did not sign.
    /// </summary>
    private void SendIdentityChallenge(Peer peer, string identity, string key)
    {
        peer.PendingIdentity = identity;
        peer.PendingIdentityKey = key;
        peer.IdentityNonce = JoinIdentity.NewNonce();
        var challenge = NetProtocol.Message("identity_challenge");
        challenge["nonce"] = peer.IdentityNonce;
        challenge[IdentityRejectCode] = identity;
        peer.Link.Send(challenge.ToJsonString());
    }

    /// <summary>
    /// Continues a handshake as an anonymous new player: no identity this host can remember, and a made-up owner
    /// key no later claim can impersonate.
    /// </summary>
    private void JoinAnonymously(Peer peer, bool claimedSomething)
    {
        peer.IdentityId = null;
        // 12 random bytes give 24 lowercase hex characters after the prefix. The null identity and
        // the prefix also keep this key out of IdentityKeysForSave.
        peer.OwnerKey = AnonymousKeyPrefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        peer.IdentityUnproven = claimedSomething;
    }

    /// <summary>
    /// Judges the signature the joiner sent for the nonce it was asked to sign, and continues its handshake: a proof
    /// for the record is recorded when valid, a failed signature is a refused join, a key identity must be the key
    /// itself, and a named identity must match its recorded key, is recorded when new, or joins anonymously when
    /// things are held under it without a key.
    /// </summary>
    private void HandleIdentityProof(Peer peer, System.Text.Json.Nodes.JsonObject message)
    {
        // Consumed before anything can return: a late or duplicate proof must never reach Fail a second time.
        if (peer.PendingIdentity is not { } identity || peer.PendingIdentityKey is not { } key ||
            peer.IdentityNonce is not { } nonce)
            return;
        // All three are cleared before verifying, so a second proof for the same nonce finds
        // nothing pending and returns. Each challenge accepts exactly one answer.
        peer.PendingIdentity = peer.PendingIdentityKey = peer.IdentityNonce = null;
        bool verified = JoinIdentity.Verify(key, identity, nonce, NetProtocol.OptStr(message, "sig"));
        if (peer.IdentityProofForRecord)
        {
            // A verified identity's named key: a valid proof's key is recorded under its identity. Nothing here
            // refuses the join; a join that waited on this proof continues if the peer is still waiting.
            peer.IdentityProofForRecord = false;
            bool holds = peer.IdentityProofHoldsJoin;
            peer.IdentityProofHoldsJoin = false;
            // The proof counts only while the peer still holds the identity it was challenged
            // under.
            if (verified && identity == peer.IdentityId)
            {
                // Once the peer has joined, its proven key identity stays as it was at join time;
                // only the recorded list changes.
                if (!peer.Joined)
                    peer.ProvenKeyIdentity = JoinIdentity.KeyIdentity(key);
                if (IdentityKeys.Record(identity, key, replace: true))
                {
                    Log?.Invoke($"Recorded the key {peer.Name} proved for their relay identity");
                    IdentityKeysChanged?.Invoke();
                }
            }
            // Resumes only a join that was held for this proof and whose peer is still connected
            // and not yet in.
            if (holds && !peer.Joined && _peers.Contains(peer))    // its own join waited on this proof
                ContinueHello(peer);
            return;
        }
        // A peer that already joined, or left while the proof was in flight, gets no decision.
        if (peer.Joined || !_peers.Contains(peer))
            return;
        if (!verified)
        {
            Log?.Invoke($"{peer.Link.Label} named an identity it could not sign for: refused");
            RejectPeer(peer, IdentityRejectCode,
                Loc.Wire("Your game could not prove its identity to this server. Restart the game and try again."));
            return;
        }
        // A key identity needs no recorded key: the signing keypair must itself produce it.
        if (JoinIdentity.IsKeyIdentity(identity))
        {
            // The identity must be the key identity of the keypair that just signed.
            if (JoinIdentity.KeyIdentity(key) != identity)
            {
                RejectPeer(peer, IdentityRejectCode,
                    Loc.Wire("Your game could not prove its identity to this server. Restart the game and try again."));
                return;
            }
            AcceptProvenIdentity(peer, identity);
            peer.ProvenKeyIdentity = identity;
            ContinueHello(peer);
            return;
        }
        // Set before the recorded-key check, so bans by key still reach a peer who ends up joining
        // anonymously: JoinAnonymously clears the identity but leaves this.
        peer.ProvenKeyIdentity = JoinIdentity.KeyIdentity(key);
        string known = RecordedKeyOf(identity);
        if (known != null)
        {
            // An exact match against the recorded key. A different key under a known identity is
            // refused, never recorded over the existing one.
            if (known == key)
                AcceptProvenIdentity(peer, identity);
            else
            {
                Log?.Invoke($"{peer.Link.Label} signed for a creator id that proved another key here: refused");
                RejectPeer(peer, IdentityRejectCode,
                    Loc.Wire("This server knows your community identity by another key, so it cannot let this game in under it. Join with the game you first played here, or ask the server's operator for help."));
                return;
            }
        }
        else if (OwnsAnything(identity) || !IdentityKeys.Record(identity, key, replace: false))
        {
            // Something here is listed under the named identity but no key is recorded for it, or the key could not
            // be recorded: joining anonymously keeps what is held under the identity where it is.
            Log?.Invoke($"{peer.Name} named a creator id this server holds things for without a recorded key: joined anonymously");
            JoinAnonymously(peer, claimedSomething: false);
            // Set after JoinAnonymously, which has just cleared IdentityUnproven.
            // NotifyIdentityOutcome checks this flag first, so the unrecorded notice wins.
            peer.IdentityUnrecorded = true;
        }
        else
        {
            IdentityKeysChanged?.Invoke();
            AcceptProvenIdentity(peer, identity);
        }
        ContinueHello(peer);
    }

    private static void AcceptProvenIdentity(Peer peer, string identity)
    {
        peer.IdentityId = identity;
        peer.OwnerKey = identity;
    }

    /// <summary>Whether anything here is listed under this key: a craft, crew, or launching (a link to a ground),
    /// a flier's last ground, a journey, a persisted co-host entry, or a ban.</summary>
    private bool OwnsAnything(string key)
    {
        foreach (string owner in CrewOwners.Values)
            if (owner == key) return true;
        foreach (string owner in PartOwners.Values)
            if (owner == key) return true;
        if (BuildsAnything(key))
            return true;
        if (_session.PlayerLaunchSites.ContainsKey(key) || _lastFlownByKey.ContainsKey(key) || JourneyOf(key) != null)
            return true;
        // A persisted co-host entry under the identity.
        if (PersistentCoHosts?.Find(key, "") is { IdentityId: not null })
            return true;
        // A ban under the identity: joining anonymously would put the player under a new anon key no earlier ban
        // can match.
        foreach (var ban in Bans.Entries)
            if (ban.IdentityId == key) return true;
        return false;
    }

    /// <summary>The key identity of an identity: itself when it already is one, else that of its recorded key
    /// (see <see cref="RecordedKeyOf"/>). Null for no identity, or one with no recorded key.</summary>
    private string RecordedKeyIdentity(string identity)
    {
        if (identity == null)
            return null;
        if (JoinIdentity.IsKeyIdentity(identity))
            return identity;                       // already a key (a banned local key, say)
        return RecordedKeyOf(identity) is { } key ? JoinIdentity.KeyIdentity(key) : null;
    }

    /// <summary>
    /// The key identities a joiner's bans apply to: its proven key identity, and its identity's recorded key
    /// identity when that differs. Null when there is neither.
    /// </summary>
    private List<string> BanKeysOf(Peer peer)
    {
        List<string> keys = null;
        if (peer.ProvenKeyIdentity is { } proven)
            (keys ??= new List<string>()).Add(proven);
        // Added only when it differs from the proven one, so one key identity is never listed
        // twice. Callers get null, not an empty list, when there is nothing.
        if (RecordedKeyIdentity(peer.IdentityId) is { } identityKey && identityKey != peer.ProvenKeyIdentity)
            (keys ??= new List<string>()).Add(identityKey);
        return keys;
    }

    /// <summary>Whether a key identity is banned here, by its own ban or by an identity ban whose recorded key
    /// identity it is.</summary>
    private bool IsKeyBanned(string keyIdentity)
    {
        if (Bans.IsKeyBanned(keyIdentity))
            return true;
        // An identity ban reaches its recorded key identity, so proving that key under another
        // name is still banned.
        foreach (var ban in Bans.Entries)
            if (ban.IdentityId != null && RecordedKeyIdentity(ban.IdentityId) == keyIdentity)
                return true;
        return false;
    }

    /// <summary>A join from a banned identity, name, address, or key.</summary>
    private bool IsBannedJoin(Peer peer)
    {
        string key = peer.ProvenKeyIdentity;
        if (Bans.IsBanned(peer.IdentityId, peer.Name, peer.Link.RemoteAddress, key))
            return true;
        if (key != null && IsKeyBanned(key))
            return true;
        // Covers an identity whose recorded key is not the key this peer proved.
        if (RecordedKeyIdentity(peer.IdentityId) is { } identityKey && identityKey != key && IsKeyBanned(identityKey))
            return true;
        return false;
    }

    /// <summary>Tells a joiner who was let in anonymously why.</summary>
    private void NotifyIdentityOutcome(Peer peer)
    {
        // At most one notice, with the unrecorded case first.
        if (peer.IdentityUnrecorded)
            Notify(peer, UnrecordedIdentityNotice);
        else if (peer.IdentityUnproven)
            Notify(peer, UnprovenIdentityNotice);
    }

    /// <summary>
    /// Records when the hello arrived and what it says about the joiner's build, device, and protocol, for the
    /// join's summary line.
    /// </summary>
    private static void NoteHelloForSummary(Peer peer, System.Text.Json.Nodes.JsonObject hello, double now)
    {
        peer.HelloAt = now;
        peer.ClientBuild = NetProtocol.OptStr(hello, "build");
        peer.ClientDevice = NetProtocol.OptStr(hello, "device");
        // A missing or negative protocol is stored as null, not as -1.
        peer.ClientProtocol = NetProtocol.Int(hello, "protocol", -1) is var protocol and >= 0 ? protocol : null;
    }

    private static void SampleJoinRtt(Peer peer, double seconds)
    {
        // Sampling stops once the summary is out; NaN, infinite and negative times are never
        // stored.
        if (peer.JoinSummaryLogged || !double.IsFinite(seconds) || seconds < 0d)
            return;
        // A ring of 32 samples in milliseconds: the 33rd sample overwrites slot 0. The count keeps
        // growing, and readers cap it at 32.
        peer.JoinRtt[peer.JoinRttCount % 32] = seconds * 1000d;
        peer.JoinRttCount++;
    }

    /// <summary>At verbose log the join's progress is followed as it lands, at most once per peer per five
    /// seconds.</summary>
    private void NoteJoinProgressForLog(Peer peer)
    {
        // Only at verbose level, and at most once every five seconds per peer.
        if (OperatorLog != OperatorLogLevel.Verbose || Now - peer.JoinProgressLoggedAt < 5)
            return;
        peer.JoinProgressLoggedAt = Now;
        Log?.Invoke(FormattableString.Invariant($"{peer.Name} ({peer.Id}) join progress: {peer.JoinProgressStage} {peer.JoinProgressDone / 1024}/{peer.JoinProgressTotal / 1024}"));
    }

    private void NoteJoinTimingForSummary(Peer peer, JsonObject message)
    {
        if (message["timing"] is not JsonObject timing)
            return;
        // A missing figure is NaN and reported as unknown.
        peer.JoinInstallMs = NetProtocol.Num(timing, "installMs", double.NaN);
        peer.JoinInstallMainMs = NetProtocol.Num(timing, "installMainMs", double.NaN);
        // A peer that already joined gets its summary now, instead of at the fifteen-second
        // fallback.
        if (peer.Joined)
            LogJoinSummary(peer, "joined", "joined");
    }

    private void FinishPendingJoinSummary(Peer peer)
    {
        // Samples the packet session's latest round trip, at most once a second, while the summary is pending.
        if (!peer.JoinSummaryLogged && peer.PacketSession is { LastRoundTripSeconds: > 0 } packet
            && Now - peer.JoinRttSampledAt >= 1)
        {
            peer.JoinRttSampledAt = Now;
            SampleJoinRtt(peer, packet.LastRoundTripSeconds);
        }
        // The summary waits for the install timing the guest sends after installing; after fifteen seconds the
        // install either failed or the answer is lost, and the line goes out without it.
        if (peer.Joined && !peer.JoinSummaryLogged && double.IsFinite(peer.JoinedAt) && Now - peer.JoinedAt >= 15)
            LogJoinSummary(peer, "joined", "joined");
    }

    /// <summary>Which handshake stage a peer's join was in when it ended, for a failure's summary line: how far the
    /// host had gotten with it, independent of the transfer's own byte counts alongside it.</summary>
    private static string JoinStageOf(Peer peer)
    {
        if (peer.Joined) return "joined";
        if (!peer.WelcomeSent) return "hello";
        if (peer.PacketSession == null) return "welcome";
        if (peer.JoinCheckpoint != null) return "encoding";
        if (peer.CheckpointTransfer is not { } transfer) return "sync";
        // A zero total means the size is not known yet, which still counts as download.
        return transfer.TotalBytes == 0 || transfer.TransferredBytes < transfer.TotalBytes
            ? "download" : "install";
    }

    /// <summary>
    /// The single structured line a peer's join produces, logged once at its end. Every figure's unit appears in
    /// its name (<c>RttMedianMs</c>), and durations are in seconds.
    /// </summary>
    private void LogJoinSummary(Peer peer, string outcome, string stage = null)
    {
        // No summary before the hello: there is no build or start time to report.
        if (peer.JoinSummaryLogged || !peer.HelloReceived)
            return;
        // Marked first, so nothing called below can log a second line.
        peer.JoinSummaryLogged = true;
        var transfer = peer.CheckpointTransfer;
        var packetSession = peer.PacketSession;
        // The PacketSession's own running round trip is still live at this point, so fold its latest measurement in.
        if (packetSession is { LastRoundTripSeconds: > 0 })
            SampleJoinRtt(peer, packetSession.LastRoundTripSeconds);
        // The ring holds 32, so older samples beyond that are gone.
        int rttCount = Math.Min(peer.JoinRttCount, 32);
        double rttMax = double.NaN;
        for (int i = 0; i < rttCount; i++)
            rttMax = double.IsNaN(rttMax) ? peer.JoinRtt[i] : Math.Max(rttMax, peer.JoinRtt[i]);
        // The checkpoint's recorded size wins when known, else the transfer's total, else zero.
        int totalBytes = peer.CheckpointBytes > 0 ? peer.CheckpointBytes : transfer?.TotalBytes ?? 0;
        // A joined guest received the whole checkpoint; otherwise only acknowledged bytes count.
        int bytes = peer.Joined ? totalBytes : transfer?.AcknowledgedBytes ?? 0;
        // A download still running is measured up to now.
        double sentAllAt = double.IsNaN(peer.CheckpointAllSentAt) ? Now : peer.CheckpointAllSentAt;
        var summary = new JoinSummary
        {
            Name = peer.Name,
            PeerId = peer.Id,
            Identity = peer.IdentityId,
            Build = peer.ClientBuild,
            Protocol = peer.ClientProtocol,
            Device = peer.ClientDevice,
            Route = peer.PacketRouteNative ? "webrtc"
                : peer.Link.Label.StartsWith("relay:", StringComparison.Ordinal) ? "relay"
                : "direct",
            Outcome = outcome,
            Stage = stage ?? JoinStageOf(peer),
            TotalSeconds = double.IsFinite(peer.HelloAt)
                ? (peer.Joined && double.IsFinite(peer.JoinedAt) ? peer.JoinedAt : Now) - peer.HelloAt
                : double.NaN,
            DownloadBytes = bytes,
            DownloadTotalBytes = totalBytes,
            DownloadSeconds = double.IsNaN(peer.CheckpointStartedAt)
                ? double.NaN : sentAllAt - peer.CheckpointStartedAt,
            RttMedianMs = JoinSummary.Median((double[])peer.JoinRtt.Clone(), rttCount),
            RttMaxMs = rttMax,
            InstallMs = peer.JoinInstallMs,
            InstallMainMs = peer.JoinInstallMainMs,
            // From the moment the host sent the checkpoint's last byte to the moment the guest joined.
            ReadyAfterLastByteSeconds = peer.Joined && double.IsFinite(peer.JoinedAt) && !double.IsNaN(peer.CheckpointAllSentAt)
                ? peer.JoinedAt - peer.CheckpointAllSentAt : double.NaN,
            LastProgress = peer.JoinProgressStage == null ? null
                : peer.JoinProgressStage == "download" && peer.JoinProgressTotal > 0
                ? FormattableString.Invariant($"download:{peer.JoinProgressDone / 1024}/{peer.JoinProgressTotal / 1024}KB")
                : FormattableString.Invariant($"{peer.JoinProgressStage}:{peer.JoinProgressDone / 1000.0:0.0}s"),
            LastProgressAgoSeconds = Now - peer.JoinProgressAt,
            CraftLeased = peer.Leases.Count,
        };
        Log?.Invoke(summary.Format());
    }

    /// <summary>Raises the embedded world's and a destination world's crew, flag, rock, and launch ordinals to at
    /// least a source world's, and merges the source's landed bodies by crew and its survey into both.</summary>
    private void MergeJourneyProgress(WorldState source, WorldState destination)
    {
        foreach (var world in new[] { _session.World, destination })
        {
            // Max keeps ordinals from going back, so one the source already issued is not issued
            // again. For example, 12 and a source's 15 become 15.
            world.NextCrewOrdinal = Math.Max(world.NextCrewOrdinal, source.NextCrewOrdinal);
            world.NextFlagOrdinal = Math.Max(world.NextFlagOrdinal, source.NextFlagOrdinal);
            world.NextRockOrdinal = Math.Max(world.NextRockOrdinal, source.NextRockOrdinal);
            world.NextLaunchOrdinal = Math.Max(world.NextLaunchOrdinal, source.NextLaunchOrdinal);
            foreach (var (creatorId, sources) in source.LandedBodyIdsByCrewId)
            {
                // Crew the target has never seen get a new ordinal-compared set.
                if (!world.LandedBodyIdsByCrewId.TryGetValue(creatorId, out var target))
                    world.LandedBodyIdsByCrewId[creatorId] = target = new HashSet<string>(StringComparer.Ordinal);
                target.UnionWith(sources);
            }
            MergeJourneySurvey(world.Survey, source);
        }
        // Shared once, after both worlds are raised.
        ShareLaunchOrdinals();
    }

    /// <summary>
    /// Merges into <paramref name="target"/> the source world's survey of only the systems it has entered: its
    /// current system and its dormant ones.
    /// </summary>
    internal static void MergeJourneySurvey(ResourceSurvey target, WorldState source)
    {
        // Only systems the source has actually been in; survey entries for other systems are left
        // out.
        var entered = new HashSet<string>(StringComparer.Ordinal) { source.Galaxy.CurrentSystemId };
        foreach (string systemId in source.Galaxy.DormantSystems.Keys)
            entered.Add(systemId);
        target.MergeFrom(source.Survey, bodyId => entered.Contains(SurveySystemOf(bodyId)));
    }

    /// <summary>A body's system by its id's own prefix; an id without one belongs to sol.</summary>
    internal static string SurveySystemOf(string bodyId)
    {
        // The last colon splits off the body: "a:b:c" belongs to "a:b". No colon, or one at
        // position 0 as in ":x", means sol.
        int separator = bodyId.LastIndexOf(':');
        return separator > 0 ? bodyId[..separator] : "sol";
    }

    /// <summary>A player is away at another star: a summon to them is refused with the reason rather than silently
    /// doing nothing.</summary>
    internal static string SummonDuringJourneyRefusal => Loc.Wire("Nobody can be summoned to you during a journey. SYNC first.");

    /// <summary>Leaving while the host is aboard is refused: the host steps out first.</summary>
    internal static string HostAboardRefusal => Loc.Wire("The host is aboard your craft. Ask them to step out before you leave for another star.");

    /// <summary>A journey neither the embedded session nor its saved record names any longer, awaiting a peer with the
    /// handle that held it.</summary>
    internal int HeldJourneyCount => _heldJourneys.Count;

    /// <summary>Whether a player is away at another star.</summary>
    internal bool InJourney(string peerId) => _bubbles.TryGetValue(peerId, out var bubble) && bubble.Journey != null;

    /// <summary>Worlds suspended at once: held journeys, undecoded ones, and every peer's journey in progress.</summary>
    private int JourneyCount => _heldJourneys.Count + _undecodedJourneys.Count
        + _bubbles.Values.Count(bubble => bubble.Journey != null);

    /// <summary>The handle a player's journey is held under: their owner key, otherwise their identity, otherwise
    /// their name.</summary>
    internal static string JourneyOwnerKey(Peer peer) =>
        peer.OwnerKey.Length > 0 ? peer.OwnerKey : peer.IdentityId ?? peer.Name;

    private ServerJourney JourneyOf(string ownerKey)
    {
        // A held journey is found before any in progress under the same key.
        if (_heldJourneys.TryGetValue(ownerKey, out var held))
            return held;
        foreach (var bubble in _bubbles.Values)
            if (bubble.Journey is { } journey && journey.OwnerKey == ownerKey)
                return journey;
        return null;
    }

    /// <summary>The world a peer is away in, or null.</summary>
    internal WorldState JourneyWorldOf(string peerId) =>
        _bubbles.TryGetValue(peerId, out var bubble) ? bubble.Journey?.World : null;

    /// <summary>The simulator of a peer's suspended world, for tests that stand in for its periodic tick.</summary>
    internal Simulator JourneySimulatorOf(string peerId) =>
        _bubbles.TryGetValue(peerId, out var bubble) ? bubble.Journey?.Sim : null;

    /// <summary>A held journey's world, or null.</summary>
    internal WorldState HeldJourneyWorld(string ownerKey) => _heldJourneys.GetValueOrDefault(ownerKey)?.World;

    /// <summary>
    /// The standard reason a command is refused because the peer, or the vessel, is away on a journey, or null when no
    /// journey holds them.
    /// </summary>
    private string JourneyAwayReason(string peerId, string vesselId)
    {
        ServerJourney journey = null;
        if (_bubbles.TryGetValue(peerId, out var bubble))
            journey = bubble.Journey;
        // The vessel search runs only when the peer itself is not away. The bubble is switched so
        // the reason names the traveller who holds the vessel.
        if (journey == null && vesselId != null)
            foreach (var away in _bubbles.Values)
                if (away.Journey is { } held && held.Holds(vesselId))
                {
                    journey = held;
                    bubble = away;
                    // The first journey holding the vessel wins.
                    break;
                }
        if (journey == null)
            return null;
        string name = NameOf(bubble.Owner.Id);
        return journey.BetweenStars
            ? Loc.Wire("{0} is between stars. Try again once they arrive and SYNC.", name)
            : Loc.Wire("{0} is on their own journey clock. Try again after they SYNC.", name);
    }

    /// <summary>Whether a vessel is held by any journey, held or in progress.</summary>
    private bool JourneyVesselExists(string id)
    {
        foreach (var held in _heldJourneys.Values)
            if (held.Holds(id))
                return true;
        foreach (var bubble in _bubbles.Values)
            if (bubble.Journey is { } journey && journey.Holds(id))
                return true;
        return false;
    }

    /// <summary>Whether the host's own player is aboard one of the group's vessels; never on a dedicated host, in the
    /// builder, or with no vessels.</summary>
    private bool HostPlayerAboard(IReadOnlySet<string> group)
    {
        if (Dedicated || _session.InBuilder || _session.World.Vessels.Count == 0)
            return false;
        // The host's own active vessel counts before any authority pilot it flies.
        if (group.Contains(_session.World.ActiveVesselId))
            return true;
        return _authorityPilots.TryGetValue(HostPeerId, out var pilot) && group.Contains(pilot.Pilot.VesselId);
    }

    /// <summary>
    /// Why a peer's journey cannot begin right now, or null when it can.
    /// </summary>
    private string JourneyRefusal(Peer peer, WorldState world, IReadOnlySet<string> group)
    {
        if (!ProgramPolicy.Allows(world.Progression, ProgramCapability.InterstellarTravel) || world.GravityModel != GravityModel.PatchedConics)
            return JourneyUnavailableRefusal;
        if (HostPlayerAboard(group))
            return HostAboardRefusal;
        // A journey still held under this player's handle must be resolved before another can
        // start.
        if (_heldJourneys.ContainsKey(JourneyOwnerKey(peer)))
            return JourneyTravelText.ResolveSuspended;
        // The cap of 64 counts held, undecoded and in-progress journeys together.
        if (JourneyCount >= 64)
            return JourneyCapacityRefusal;
        return null;
    }

    /// <summary>Too many worlds are suspended at once.</summary>
    internal static string JourneyCapacityRefusal => Loc.Wire("Too many players are traveling between stars right now. Stay in this system and try again when one of them arrives.");

    /// <summary>Journeys are off on this world.</summary>
    internal static string JourneyUnavailableRefusal => Loc.Wire("Journeys between stars are not available in this world.");

    /// <summary>SYNC is waiting for the current star system to be prepared.</summary>
    internal static string JourneySyncPreparingNotice => Loc.Wire("Preparing the star system you are in. SYNC finishes on its own when it is ready.");
}
