using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using GarleZa.Core.Sim;
using GarleZa.Net.Authority;
using GarleZa.Net.Transport;


namespace GarleZa.Net;




public sealed partial class SessionHost
{
	/// <summary>Captures and measures every admitted system through the network's budget and
	/// reports the headroom. Several systems keep full stores at once, so their sum has to fit.</summary>
	internal string DescribeCheckpointHeadroom() {
		// Percent has one decimal place. For example, 3 MiB against a 4 MiB limit shows 75%.
		static string Share(long bytes, long limit) =>
			FormattableString.Invariant($"{CheckpointBudget.Size(bytes)} of {CheckpointBudget.Size(limit)} ({bytes * 100.0 / limit:0.#}%)");

		var text = new StringBuilder();
		foreach (var sibling in _authorityDomains) {
			// The stopwatch starts before the capture, so the reported time covers the capture
			// alone.
			var state = sibling.Encounter.State; var clock = System.Diagnostics.Stopwatch.StartNew();
			text.Append(FormattableString.Invariant($"checkpoint {state.Galaxy.CurrentSystemId}: "));
			try {
				var clear = EncounterStateCheckpointCodec.CaptureSections(
					sibling.Encounter);
				// The runtime section is held to 4L << 20, that is 4,194,304 bytes.
				text.Append(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"captured in {clock.Elapsed.TotalMilliseconds:0} ms; objects {Share(clear.Objects.Length, LaunchDesignMaxDecodedBytes)}, " +
					$"runtime {Share(clear.Runtime.Length, 4L << 20)}, encoded {Share(clear.EncodedLength, MaximumIndexedArtBytes)}, " +
					$"elements {clear.ElementCount:N0}/{CheckpointBinary.MaximumElements:N0}, references {clear.References:N0}"));
			}
			catch (Exception problem) when (problem is not OutOfMemoryException)
			{
				// One system's failed capture is reported inline and the remaining systems are
				// still measured. Out-of-memory is left to propagate.
				text.Append("FAILED: ").Append(problem.Message);
			}
			// Tables are described even after a failed capture.
			text.AppendLine().Append("  tables: ").AppendLine(DescribeWorldTables(state));
		}
		return text.ToString();
	}


	// CHEATS

	internal static string CareerCheatsNotice => Loc.Wire("Career has no cheats.");

	internal static string CheatsNotAllowedNotice(WorldCheats refused)
		=> Loc.Wire("The host has not allowed {0}.", refused.DescribeLabels());

	internal static string CheatsWithdrawnNotice(WorldCheats withdrawn)
		=> Loc.Wire("The host no longer allows {0}, so it was switched off for your craft.", withdrawn.DescribeLabels());

	internal static string AllowedCheatNotice(string byName, string cheat, bool on)
		=> on
			? Loc.Wire("{0} allowed every player to use {1}.", byName, cheat)
			: Loc.Wire("{0} stopped players from using {1}.", byName, cheat);



	// The cheats the HOST has on for their own craft.
	// This is the host configuring their own play, not the state of the server's world.
	public WorldCheats Cheats => _session.World.CheatsOfPlayer(HostKey);

	public void SetCheats(WorldCheats cheats)
	{
		var note = SetPlayerCheats(HostPeerId, cheats);
		if (note != null) NotifyHost(note);
	}

	public WorldCheats AllowedCheats => Rules.AllowedCheats;
	public WorldCheats CheatsOf(string peerId) => _session.World.CheatsOfPlayer(PlayerKey(peerId));

	/// <summary>Hosts and their co-hosts may always use every cheat.</summary>
	public bool MayUseEveryCheat(string peerId) => IsHostingPlayer(peerId) || IsCoHost(peerId);

	/// <summary>What the host is letting this player turn on for themselves.</summary>
	public WorldCheats CheatsAvailableTo(string peerId)
		=> _session.World.Progression.IsStory ? default
			: MayUseEveryCheat(peerId) ? WorldCheats.All : Rules.AllowedCheats;

	/// <summary>
	/// Returns a notice for the player, or null when there is nothing to tell them.
	/// </summary>
	public string? SetPlayerCheats(string peerId, WorldCheats requested)
	{
		var world = _session.World;
		// In story mode, turning everything off is silently accepted; any other request only earns
		// the career notice.
		if (world.Progression.IsStory)
			return requested.IsNone ? null : CareerCheatsNotice;

		var peer = peerId == HostPeerId ? null : PeerById(peerId);
		// Requests from unknown or not-yet-joined peers are dropped without a reply.
		if (peerId != HostPeerId && (peer is null || !peer.Joined)) return null;

		var key = PlayerKey(peerId);
		var current = world.CheatsOfPlayer(key);
		if (requested == current) return null;

		var available = CheatsAvailableTo(peerId);
		// A request is applied partly. Requesting A|B with only A available applies A and refuses
		// B.
		var applied = requested & available;
		var refused = requested.Except(available);
		// A fully refused request changes nothing and broadcasts nothing, but still returns the
		// notice.
		if (applied != current)
		{
			world.SetPlayerCheats(key, applied);
			// Tanks are marked before the rules go out, so bubbles whose owner just gained
			// infinite fuel are already flagged.
			NoteBubbleFuelCheats();
			BroadcastRules();
			// The co-host tag appears when the applied set goes beyond what every player is
			// allowed.
			Log?.Invoke("Cheats: " + NameOf(peerId) + " now has " + applied.DescribeOn()
				+ (applied.Except(Rules.AllowedCheats).IsNone ? "" : " (co-host)"));
		}
		return refused.IsNone ? null : CheatsNotAllowedNotice(refused);
	}

	/// <summary>What the host has let every player use.</summary>
	public void SetAllowedCheats(WorldCheats allowed, string? byName = null, bool quiet = false)
	{
		var before = Rules.AllowedCheats;
		// An unchanged allowance makes no announcement, enforces nothing and sends no rules.
		if (before == allowed) return;
		Rules.AllowedCheats = allowed;
		// World start and a connecting peer set the allowance as part of the session they are
		// joining, not as a decision anyone just made.
		if (!quiet)
		{
			var who = byName ?? HostName;
			foreach (var name in WorldCheats.Names)
			{
				var on = allowed.Get(name);
				if (on != before.Get(name))
					AnnounceText(AllowedCheatNotice(who, WorldCheats.Label(name), on));
			}
		}
		// Tightening the allowance turns off what it no longer covers; a player is told why, and
		// so is the host unless the server is dedicated. Co-hosts keep theirs.
		EnforceAllowedCheats(broadcast: false);
		// Rules go out exactly once here, whether or not enforcement took anything away and even
		// when quiet.
		BroadcastRules();
	}

	private void EnforceAllowedCheats(bool broadcast = true)
	{
		var world = _session.World;
		if (world.PlayerCheats.Count == 0) return;

		// Changes are gathered first and written after the loop, so the collection being
		// enumerated is not changed under it.
		List<(string Key, WorldCheats Now, WorldCheats Penalized)>? penalized = null;
		foreach (var (key, now) in world.PlayerCheats)
		{
			var keep = CheatsAvailableToKey(key, out _);
			var penalty = now.Except(keep);
			if (!penalty.IsNone) (penalized ??= []).Add((key, now & keep, penalty));
		}
		if (penalized is null) return;

		foreach (var (key, now, penalty) in penalized)
		{
			world.SetPlayerCheats(key, now);
			var peer = PeerByKey(key);
			Log?.Invoke($"Cheats: {(peer is not null ? peer.Name : key)} lost {penalty.DescribeOn()} (no longer allowed)");
			// A player who is neither joined nor the host only gets a log line.
			if (peer is not null) Notify(peer, CheatsWithdrawnNotice(penalty));
			else if (key == HostKey && !Dedicated) NotifyHost(CheatsWithdrawnNotice(penalty));
		}
		if (broadcast) BroadcastRules();
	}

	/// <summary>Rank decides the ceiling: story bars all, hosting or co-hosting is the full
	/// allowance, anyone else gets what the host lets players use.</summary>
	private WorldCheats CheatsAvailableToKey(string key, out Peer? peer)
	{
		peer = PeerByKey(key);
		if (_session.World.Progression.IsStory) return default;
		// A joined player's live rank decides, so a co-host who has since lost co-host status
		// falls to the allowance.
		if (peer is not null) return CheatsAvailableTo(peer.Id);
		// The host's key has no peer of its own but keeps the full set.
		if (key == HostKey) return WorldCheats.All;

		// A seat left open by a player whose co-host status was saved still knows their tier.
		if (PersistentCoHosts?.Find(key, "") is not null) return WorldCheats.All;
		return Rules.AllowedCheats;
	}

	private Peer? PeerByKey(string key)
	{
		for (var i = 0; i < _peers.Count; i++)
			if (_peers[i].Joined && PlayerKey(_peers[i].Id) == key) return _peers[i];
		return null;
	}

	/// <summary>The host's console names who holds what: joined players by name, anyone else
	/// by their key.</summary>
	public IEnumerable<string> PlayerCheatLines()
	{
		foreach (var (key, cheats) in _session.World.PlayerCheats)
			yield return (PeerByKey(key)?.Name ?? key) + ": " + cheats.DescribeOn();
	}

	// ---------- Journey cheats ----------

	private WorldCheats JourneyOwnerCheats(Peer owner) => _session.World.CheatsOfPlayer(JourneyOwnerKey(owner));

	/// <summary>Whether the bubble has free fuel, from its world or its journey owner's cheats.</summary>
	private bool BubbleFuelUnbounded(Bubble bubble)
		=> bubble.World.InfiniteFuel || JourneyOwnerCheats(bubble.Owner).InfiniteFuel;

	/// <summary>Marks the tanks of every bubble whose journey owner has infinite fuel as
	/// possibly full.</summary>
	private void NoteBubbleFuelCheats()
	{
		foreach (var bubble in _bubbles.Values)
			if (JourneyOwnerCheats(bubble.Owner).InfiniteFuel) bubble.Check.TanksMayBeFull = true;
	}

	// ---------- Messages ----------

	private void HandleCheatsRequest(Peer peer, JsonObject message)
	{
		if (NetProtocol.ReadCheats(message, "cheats") is not { } want) return;
		var note = SetPlayerCheats(peer.Id, want);
		if (note != null)
		{
			Notify(peer, note);
			// A refused request may have broadcast nothing, so this peer is sent the rules again
			// to bring its view back to what was actually applied.
			SendPeerMessage(peer, RulesMessage(), PacketLane.Control);
		}
	}

	private void AdoptWorldCheatsAsHosts()
	{
		var world = _session.World;
		// The world-wide flags are read before being cleared. In story mode they are dropped
		// instead of passing to the host.
		var captured = WorldCheats.Capture(world);
		default(WorldCheats).ApplyTo(world);
		if (world.Progression.IsStory) return;
		world.SetPlayerCheats(HostKey, captured);
	}

	private void ApplyCheatsTo(WorldState world)
	{
		// The legacy host-wide flags are cleared; the per-player record is copied whole.
		var captured = WorldCheats.Capture(world);
		// Both writes happen only on a difference, so an unchanged world is left untouched.
		if (!captured.IsNone) default(WorldCheats).ApplyTo(world);
		if (!world.SamePlayerCheats(_session.World.PlayerCheats))
			world.ReplacePlayerCheats(_session.World.PlayerCheats);
		world.ColonySharing = _session.World.ColonySharing;
	}

	private bool MovePlayerCheats(string from, string to)
	{
		var world = _session.World;
		// Moving to the same key, or from a key with no record, changes nothing and sends no
		// rules.
		if (from == to || !world.PlayerCheats.TryGetValue(from, out var moved)) return false;
		world.SetPlayerCheats(from, default);
		var kept = world.CheatsOfPlayer(to);
		// Cheats already held at the destination win; the moved ones only fill an empty record.
		// The source is cleared either way.
		if (kept.IsNone) world.SetPlayerCheats(to, moved);
		BroadcastRules();
		return true;
	}

	internal void NoteOwnersChanged() => _ownersGeneration++;

	internal int BuilderRecomputations { get; private set; }

	private void StampCheatOwners(WorldState world)
	{
		if (!world.HasPlayerCheats) return;
		// A ship under a player's control carries that player's cheats; any other ship carries
		// its builder's.
		_flownCheatKeys.Clear();
		// Only the first authority domain whose state is this world supplies pilots. Pilots
		// without control, autonomous pilots and pilots with no owner key leave the vessel to its
		// builder.
		for (var i = 0; i < _authorityDomains.Count; i++)
		{
			var encounter = _authorityDomains[i].Encounter;
			if (encounter.State != world) continue;
			var pilots = encounter.Pilots;
			for (var j = 0; j < pilots.Count; j++)
			{
				var pilot = pilots[j];
				if (!pilot.HasControl || pilot.IsAutonomous || pilot.OwnerKey?.Length is not > 0) continue;
				_flownCheatKeys[pilot.VesselId] = pilot.OwnerKey;
			}
			break;
		}
		var vessels = world.Vessels;
		for (var i = 0; i < vessels.Count; i++)
		{
			var vessel = vessels[i];
			// Remote vessels keep whatever cheat owner they already carry.
			if (vessel.Remote) continue;
			vessel.CheatOwnerKey = _flownCheatKeys.TryGetValue(vessel.Id, out var flown) ? flown : BuilderOf(vessel);
		}
		// A bounded memo per loaded vessel, swept only when it has grown well past every
		// vessel the authority domains hold.
		if (_builderStamps.Count > 4 * Math.Max(64, AuthorityVesselCount()))
			_builderStamps.Clear();
	}

	private int AuthorityVesselCount() {
        var count = 0;
        for (var i = 0; i < _authorityDomains.Count; i++) count += _authorityDomains[i].Encounter.State.Vessels.Count;
        return count;
    }

	private string? BuilderOf(Vessel vessel)
	{
		var world = _session.World;
		var owners = world.PartOwners;
		var crewOwners = world.CrewOwners;
		// The memo is reused only for the same blueprint instance with unchanged table counts and
		// generation. An owner edit that leaves both counts the same is seen only through the
		// generation, so such edits must call NoteOwnersChanged.
		if (_builderStamps.TryGetValue(vessel.Id, out var stamp) && ReferenceEquals(stamp.Blueprint, vessel.Blueprint) &&
			stamp.PartOwners == owners.Count && stamp.CrewOwners == crewOwners.Count && stamp.Generation == _ownersGeneration)
			return stamp.Key;
		BuilderRecomputations++;
		string? key = null;

		// EVA vessels are their astronaut.
		if (vessel.State.Astronaut is { } astronaut)
		{
			if (crewOwners.TryGetValue(astronaut.CrewMemberId, out var who) && who.Length > 0) key = who;
			// EVA results are stamped too, including a null key, so an unowned astronaut is not
			// re-resolved every pass.
			_builderStamps[vessel.Id] = new(vessel.Blueprint, owners.Count, crewOwners.Count, _ownersGeneration, key);
			return key;
		}

		// Whoever owns most parts: every part credits its lineage's owner, falling back to
		// who rides in it when no part is owned.
		var tally = _builderTally;
		tally.Clear();
		if (vessel.Blueprint is { } craft)
			foreach (var part in craft.Parts)
				foreach (var lineage in vessel.LaunchLineageIds)
					if (owners.TryGetValue(PartKey(lineage, part.InstanceId), out var builder)) {
						tally[builder] = tally.GetValueOrDefault(builder) + 1;
						break;
					}
		// Crew are counted only when no part credited anyone; one owned part outweighs any number
		// of riders.
		if (tally.Count == 0)
			foreach (var crew in vessel.State.CrewByPart.Values)
				foreach (var member in crew)
					if (crewOwners.TryGetValue(member.Id, out var builder) && builder.Length > 0)
						tally[builder] = tally.GetValueOrDefault(builder) + 1;
		var best = 0;
		foreach (var (builder, count) in tally)
			if (count > best || count == best && string.CompareOrdinal(builder, key) < 0) { key = builder; best = count; }
		_builderStamps[vessel.Id] = new(vessel.Blueprint, owners.Count, crewOwners.Count, _ownersGeneration, key);
		return key;
	}


	// ---------- Bug reports: the player's view of us, and what we know about them ----------

	/// <summary>Answers a bug_report: the terms of the flight as the server knows them for this
	/// player, and a sample of its own run. A client is answered at most once every ten seconds.</summary>
	private void HandleBugReportRequest(Peer peer, JsonObject message)
	{
		var reply = NetProtocol.Message("bug_report_reply");
		// The request number is echoed in every reply, including the refusal, so the client can
		// match answers.
		reply["rq"] = NetProtocol.Int(message, "rq", 0);
		var now = RealTime!();
		if (now - peer.LastBugReportAt < 10.0)
		{
			reply["error"] = Loc.Wire("The server answered a report from you a moment ago.");
			SendPeerMessage(peer, reply, PacketLane.Bulk);
			return;
		}
		// The time is recorded before the snapshot is built, so a snapshot that throws still uses
		// up the ten seconds.
		peer.LastBugReportAt = now;
		try { reply["text"] = BugReportSnapshot(peer.Id); }
		catch (Exception problem) when (problem is not OutOfMemoryException) { reply["error"] = Loc.Wire("The server could not describe itself: {0}: {1}", problem.GetType().Name, problem.Message); }
		SendPeerMessage(peer, reply, PacketLane.Bulk);
	}

	/// <summary>Builds a bug report from the player's own point of view.</summary>
	public string BugReportSnapshot(string peerId)
	{
		var text = new StringBuilder();
		var world = _session.World;
		var me = PeerById(peerId);

		// Invariant formatting keeps decimal points the same whatever the server's culture.
		text.Append(Invariant($"server: dedicated={(Dedicated ? 1 : 0)} protocol={83} uptime={ProcessUptime().TotalHours:0.00}h world_open={HostUptime().TotalHours:0.00}h"));
		text.Append(Invariant($" os=\"{RuntimeInformation.OSDescription}\" cores={Environment.ProcessorCount}"));
		// GetTotalMemory(false) reports without forcing a collection, so asking for a report does
		// not disturb the GC counts beside it.
		text.Append(Invariant($" managed={GC.GetTotalMemory(false) / 1048576.0:0}MB gc0={GC.CollectionCount(0)} gc1={GC.CollectionCount(1)} gc2={GC.CollectionCount(2)}"));
		text.AppendLine();
		var processFacts = BugReportProcessFacts?.Invoke();
		if (processFacts is { Length: > 0 }) text.Append("process: ").AppendLine(processFacts);
		text.AppendLine(Invariant($"world: t={world.SimTime:0.000} rate={_session.Sim.TimeWarp.EffectiveRate:0.##}x vessels={world.Vessels.Count} peers={_peers.Count} bubbles={_bubbles.Count} domains={_authorityDomains.Count}"));

		// A dedicated (headless) host's player has no peer at all.
		var mine = new StringBuilder();
		if (me is not null)
		{
			DescribePeer(me, mine, Diagnostics!);
			text.Append("you: ").Append(mine).AppendLine();
			text.AppendLine(Invariant($"your clock: offset={me.Clock.Offset:0.000}s measured={(me.Clock.Measured ? 1 : 0)} co_host={(me.CoHost ? 1 : 0)} away={(me.Away ? 1 : 0)}"));
		}
		else text.AppendLine("you: the host's own player");

		// The craft the player is flying, as the server sees it, and the vessel their
		// authority pilot drives.
		var craftIds = new List<string>();
		var localCraft = CraftOfPlayer(peerId);
		if (localCraft is not null) craftIds.Add(localCraft);
		if (me is not null && _authorityPilots.TryGetValue(me.Id, out var authorityPilot) &&
			authorityPilot.Pilot.VesselId is { } authorityVessel && !craftIds.Contains(authorityVessel))
			craftIds.Add(authorityVessel);
		foreach (var craftId in craftIds)
		{
			var ship = world.ById(craftId);
			text.Append(ship is null
				? $"your craft {craftId}: not in the server's world"
				: DescribeCraft(ship, world.SimTime, LeaseOwner(craftId)));
			text.AppendLine();
		}
		foreach (var other in _peers)
		{
			if (!other.Joined || ReferenceEquals(other, me)) continue;
			// "?" marks a peer whose round trip has not been measured yet.
			var rtt = other.HasRtt ? (other.RttSeconds * 1000.0).ToString("0", CultureInfo.InvariantCulture) : "?";
			text.AppendLine(Invariant($"other player: {other.Name} rtt={rtt}ms route={(other.PacketRouteNative ? "webrtc" : "relay")} late={other.InputArrival.Late}/{other.InputArrival.Samples} focus={other.ActiveVesselId ?? "-"}{(other.Away ? " away" : "")}"));
		}

		// The server's log and event rings. A co-host is trusted to read the full history —
		// everyone else gets the lines that mention them, plus anything failure-shaped, with
		// identity redacted, so one report cannot be used to read the room.
		var coHost = me is null ? peerId == HostPeerId : me.CoHost;
		var playerName = me?.Name;
		// A peer that has left is still matched by the id it asked with.
		var tag = me?.Id ?? peerId;
		const int serverEvents = BugReportEventLines;
		const int serverLog = BugReportLogLines;

		// The server's own recent samples of frames, the world, and the player.
		var diagnostics = Diagnostics;
		if (diagnostics is not null)
		{
			// Samples are kept from 90 seconds before the diagnostics clock's present, not the
			// world's sim time.
			var since = diagnostics.Elapsed - 90.0;
			text.AppendLine("--- server samples (last 90 s) ---");
			foreach (var kept in diagnostics.Recent(true))
			{
				if (ServerSampleWanted(kept, playerName, since)) text.AppendLine(kept);
			}
			text.AppendLine("--- server events ---");
			var events = diagnostics.Recent(false);
			// Only the newest serverEvents entries are considered; filtering happens after that
			// cut, so a player may see fewer.
			for (var i = Math.Max(0, events.Length - serverEvents); i < events.Length; i++)
			{
				if (coHost) text.AppendLine(events[i]);
				else if (AboutPlayerOrFailure(events[i], tag, playerName)) text.AppendLine(RedactForPlayer(events[i]));
			}
		}
		text.AppendLine(coHost ? "--- server log ---" : "--- server log (lines about you and server failures) ---");
		foreach (var line in ServerLogSince(0, serverLog))
		{
			if (coHost) text.AppendLine(line);
			else if (AboutPlayerOrFailure(line, tag, playerName)) text.AppendLine(RedactForPlayer(line));
		}
		return text.ToString();
	}

	private static string Invariant(System.FormattableString text)
		=> System.FormattableString.Invariant(text);

	internal static string DescribeCraft(Vessel vessel, double simTime, string? leaseOwner)
	{
		var state = vessel.State;
		var text = Invariant($"your craft {vessel.Id}: \"{vessel.Name}\" kind={vessel.Kind} body={vessel.PrimaryBody.Id} server_t={simTime:0.000}");
		text += Invariant($" pos=({state.Position.X:0.000},{state.Position.Y:0.000}) vel=({state.Velocity.X:0.0000},{state.Velocity.Y:0.0000}) angle={state.Angle:0.00000} angvel={state.AngularVelocity:0.00000}");
		return text + Invariant($" rails={(vessel.OnRails ? 1 : 0)} sleeping={(vessel.Sleeping ? 1 : 0)} ghost={(vessel.Ghost ? 1 : 0)} parts={vessel.Blueprint.Parts.Count} lease={leaseOwner ?? "-"}");
	}

	/// <summary>Keeps the samples since the given time that a reader can act on: frames, the
	/// world's simulation state, and the player's own peer lines.</summary>
	private static bool ServerSampleWanted(string line, string? peerName, double since) {
		// Lines without a readable elapsed stamp are dropped.
		if (!TryElapsed(line, out var elapsed) || elapsed < since) return false;
		if (line.Contains(" frame ", StringComparison.Ordinal) || line.Contains(" world ", StringComparison.Ordinal)) return true;

		return peerName is not null && line.Contains(" peer peer=" + peerName + " ", StringComparison.Ordinal);
	}

	/// <summary>Pulls the elapsed seconds out of a log line ("... +12.345 component ...").</summary>
	internal static bool TryElapsed(string line, out double elapsed) {
		elapsed = 0;
		var plus = line.IndexOf(" +", StringComparison.Ordinal);
		if (plus < 0) return false;

		// For "x +12.345 frame", the text between "+" and the next space parses as 12.345. A stamp
		// at the end of the line, with no space after it, is not read.
		var end = line.IndexOf(' ', plus + 2);
		return end > plus && double.TryParse(line.AsSpan(plus + 2, end - plus - 2), NumberStyles.Float, CultureInfo.InvariantCulture, out elapsed);
	}

	/// <summary>Is this server log line about the player, or about a failure worth reading with no
	/// player attached?</summary>
	internal static bool AboutPlayerOrFailure(string line, string peerId, string? name) {
		if (ContainsWord(line, peerId)) return true;
		// A name counts only in its "peer=name " form, so a name that is a common word does not
		// pull in unrelated lines.
		if (name is { Length: > 0 } && line.Contains("peer=" + name + " ", StringComparison.Ordinal)) return true;

		// Failure words match in any case and anywhere in the line, so these lines reach every
		// player, redacted.
		return line.Contains("fault", StringComparison.OrdinalIgnoreCase) || line.Contains("error", StringComparison.OrdinalIgnoreCase) ||
			line.Contains("exception", StringComparison.OrdinalIgnoreCase) || line.Contains("failed", StringComparison.OrdinalIgnoreCase) ||
			line.Contains("snapped", StringComparison.OrdinalIgnoreCase);
	}

	private static bool ContainsWord(string line, string word) {
		if (word.Length == 0) return false;
		// Matches only whole tokens, so "p12" is not found inside "p123". An empty id never
		// matches.
		for (var i = line.IndexOf(word, StringComparison.Ordinal); i >= 0; i = line.IndexOf(word, i + 1, StringComparison.Ordinal)) {
			var before = i == 0 || !char.IsLetterOrDigit(line[i - 1]);
			var after = i + word.Length == line.Length || !char.IsLetterOrDigit(line[i + word.Length]);
			if (before && after) return true;
		}
		return false;
	}

	/// <summary>Removes addresses and identity fingerprints from a line shown to someone other than
	/// its player, leaving the verdict that motivated the line in place.</summary>
	internal static string RedactForPlayer(string line)
		=> IdentityPrefix.Replace(Endpoint.Replace(line, "[address]"), "identity [hidden]");}
