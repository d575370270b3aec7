using System;
using System.Collections.Generic;
using System.Text;

namespace GarleZa.Core.Colony;

/// <summary>
/// Who shares their colony infrastructure with whom, and just as important
/// who does not, on the shared relaxed world.
///
/// Colonies are shared BY DEFAULT: two players working one ore deposit do
/// not have to declare it. A player whose record below names a body has
/// opted that body OUT, so its converted stockpile is theirs alone; a
/// body's owner may always use their own stock. Each record also carries
/// the player's chosen colony name.
///
///  - Players who never opted a body out keep no record, so an older save
///    reads (and re-saves) unchanged.
///  - WHY asymmetric rather than a general per-pair list: a colony has one
///    owner, and "mine" is the one relation the whole economy already has.
/// </summary>
public sealed class ColonySharing
{
	/// <summary>
	/// Bounds on the distinct players and on each record, because a record
	/// rides every save and every peer: the player key is client-supplied,
	/// so an unbounded count would let a scripted client grow saves and
	/// payloads forever. Beyond this the named degradation is sharing:
	/// unknown players share (the default), which costs nobody their own
	/// colony infrastructure.
	/// </summary>
	public const int MaxPlayers = 1024;
	/// <summary>
	/// From keeps only the first 32 distinct valid body ids read for each player.
	/// </summary>
	public const int MaxBodiesPerPlayer = 32;

	/// <summary>WHY bounded: see <see cref="StockReservations"/>.</summary>
	public const int MaxIdLength = 200;

	/// <summary>
	/// Bound on a player's chosen colony name (WHY bounded: a record rides
	/// every save and every snapshot). Generous for a personal colony, short
	/// enough that the body's log line stays tidy.
	/// </summary>
	public const int MaxNameLength = 48;

	private readonly Dictionary<string, Entry> _players;
	private readonly string[] _keys;

	/// <summary>
	/// The instance takes ownership of the dictionary, and every caller passes a fresh one. Keys
	/// are sorted ordinally so that Records, the signature and SameAs do not depend on insertion
	/// order.
	/// </summary>
	private ColonySharing(Dictionary<string, Entry> players)
	{
		_players = players;
		_keys = new string[players.Count];
		players.Keys.CopyTo(_keys, 0);
		Array.Sort(_keys, StringComparer.Ordinal);
		// It is computed once, because the instance never changes after construction.
		Signature = ComputeSignature();
	}

	public bool IsEmpty => _keys.Length == 0;

	/// <summary>Every player with a record, in key order.</summary>
	public IReadOnlyList<string> Players => _keys;

	public long Signature { get; }

	/// <summary>
	/// May this player use this body's converted stock? True unless they
	/// opted that body out. WHY true for the absent record: the default is
	/// "share everything", so only an OPT-OUT costs flags.
	/// </summary>
	public bool Shares(string playerKey, string bodyId)
	{
		if (_keys.Length == 0 || !_players.TryGetValue(playerKey, out var entry))
			return true;
		// Binary search relies on Bodies being sorted with the ordinal comparer. A negative result
		// means the body is not opted out.
		return Array.BinarySearch(entry.Bodies, bodyId, StringComparer.Ordinal) < 0;
	}

	/// <summary>The bodies this player has opted out, sorted.</summary>
	public IReadOnlyList<string> PrivateBodiesOf(string playerKey) =>
		_players.TryGetValue(playerKey, out var entry) ? entry.Bodies : [];

	/// <summary>The player's chosen colony name, or null when they never set
	/// one (the log then names bodies after their own ids).</summary>
	public string? NameOf(string playerKey) =>
		_players.TryGetValue(playerKey, out var entry) && entry.Name.Length > 0
			? entry.Name : null;

	/// <summary>
	/// Why a change would be refused (None = it applies), answerable before
	/// building the result.
	/// </summary>
	/// <param name="share">True makes the body shared (idempotent: removes
	/// any opt-out); false opts it out (idempotent: adds one).</param>
	public ColonySharingRefusal Refusal(string playerKey, string bodyId, bool share)
	{
		if (!ValidId(playerKey) || !ValidId(bodyId))
			return ColonySharingRefusal.InvalidId;
		// Sharing again is idempotent with the default and can never hit a
		// bound: wherever the record stands, sharing only improves it.
		if (share)
			return ColonySharingRefusal.None;
		if (_players.TryGetValue(playerKey, out var entry))
		{
			// A body that is already opted out passes even at the cap, which keeps a repeated
			// opt-out idempotent.
			if (entry.Bodies.Length >= MaxBodiesPerPlayer
				&& Array.BinarySearch(entry.Bodies, bodyId, StringComparer.Ordinal) < 0)
				return ColonySharingRefusal.TooManyBodies;
		}
		else if (_keys.Length >= MaxPlayers)
		{
			return ColonySharingRefusal.TooManyPlayers;
		}
		return ColonySharingRefusal.None;
	}

	/// <summary>
	/// The sharing with this body shared or opted out for the player (and
	/// optionally their colony renamed); a refused or unchanged request
	/// returns this instance.
	/// </summary>
	public ColonySharing With(string playerKey, string bodyId, bool share, string? name = null)
	{
		if (Refusal(playerKey, bodyId, share) is not ColonySharingRefusal.None)
			return this; // WHY no throw here: the same success-or-no-op shape as StockReservations.
		var has = _players.TryGetValue(playerKey, out var existing);
		var list = has ? new List<string>(existing!.Bodies) : new List<string>();
		// A negative result is the bitwise complement of the insertion index. For example, -3
		// inserts at 2.
		var at = list.BinarySearch(bodyId, StringComparer.Ordinal);
		// An absent record takes no name from a sharing request: naming a
		// shared body must not create a record for it.
		var chosen = CleanName(name) ?? existing?.Name ?? "";
		// This is true when the body is already in the requested state, so only the name could
		// change.
		if (share ? at < 0 : at >= 0)
		{
			// With no record, a request to share creates nothing, even with a name.
			if (!has || chosen == existing!.Name)
				return this; // the same truth (WHY a fresh instance would be a false NEW version)
			return Rebuilt(playerKey, new Entry(chosen, existing!.Bodies));
		}
		if (share)
			list.RemoveAt(at);
		else
			list.Insert(~at, bodyId);
		// Removing the last opted-out body drops the whole record, including its name.
		return Rebuilt(playerKey, list.Count != 0 ? new Entry(chosen, [.. list]) : null);
	}

	/// <summary>A colony with the player's name changed; returns this instance
	/// when the player has no record or the cleaned name is empty or unchanged,
	/// so callers can tell whether a mutation happened.</summary>
	public ColonySharing Renamed(string playerKey, string name) =>
		_players.TryGetValue(playerKey, out var entry) && CleanName(name) is { } clean && clean != entry.Name
			? Rebuilt(playerKey, entry with { Name = clean })
			: this;

	/// <summary>A colony with one player's record under another public key: the public key is a player's credential
	/// (bearer token), so a rotation would strand their colony under the old key.</summary>
	public ColonySharing Moved(string from, string to)
	{
		// If the target key already has a record, TryAdd keeps that one and the moved record is
		// discarded. The source key is removed either way.
		if (from == to || !_players.TryGetValue(from, out var entry) || !ValidId(to))
			return this;
		var players = new Dictionary<string, Entry>(_players, StringComparer.Ordinal);
		players.Remove(from);
		players.TryAdd(to, entry);
		return new ColonySharing(players);
	}

	/// <summary>
	/// The sole parse point for saved records: invalid ids are dropped, the
	/// first record for a player wins, and bodies are deduplicated and sorted.
	/// </summary>
	public static ColonySharing From(
		IEnumerable<(string Player, string? Name, IEnumerable<string> Bodies)> records)
	{
		var map = new Dictionary<string, Entry>(StringComparer.Ordinal);
		foreach (var (player, name, list) in records)
		{
			// Duplicate players after the first are skipped whole, name included.
			if (!ValidId(player) || map.ContainsKey(player))
				continue;
			var ids = new SortedSet<string>(StringComparer.Ordinal);
			foreach (var body in list)
			{
				if (ValidId(body) && ids.Count < MaxBodiesPerPlayer)
					ids.Add(body);
			}
			// A record with no valid bodies is dropped, even if it has a name, because only
			// opt-outs keep records.
			if (ids.Count == 0)
				continue;
			var sorted = new string[ids.Count];
			ids.CopyTo(sorted);
			map[player] = new Entry(CleanName(name) ?? "", sorted);
			// Reading stops once the player cap is reached.
			if (map.Count >= MaxPlayers)
				break;
		}
		// An empty result returns the shared None instance.
		return map.Count == 0 ? None : new ColonySharing(map);
	}

	/// <summary>One CLEANED chosen name, or null: the single door a player's
	/// colony name passes through, so a name cannot hide control characters
	/// or bloat a record.</summary>
	private static string? CleanName(string? name)
	{
		if (string.IsNullOrWhiteSpace(name))
			return null;
		var builder = new StringBuilder(Math.Min(name.Length, MaxNameLength));
		// Outer whitespace is trimmed, but inner whitespace is kept.
		var trimmed = name.Trim();
		foreach (var c in trimmed)
		{
			if (char.IsControl(c))
				continue; // WHY: dropped, not faulted: pasted control characters are routine
			// The cut is at 48 UTF-16 characters counted after controls are removed.
			if (builder.Length >= MaxNameLength)
				break;
			builder.Append(c);
		}
		// A name made only of control characters cleans to null.
		return builder.Length == 0 ? null : builder.ToString();
	}

	/// <summary>Every player record with its name and bodies, sorted by
	/// player key (the shape <see cref="From"/> reads back).</summary>
	public IEnumerable<(string Player, string Name, IReadOnlyList<string> Bodies)> Records()
	{
		foreach (var key in _keys)
		{
			var entry = _players[key];
			yield return (key, entry.Name, entry.Bodies);
		}
	}

	public bool SameAs(ColonySharing? other)
	{
		if (ReferenceEquals(this, other))
			return true;
		// Different signatures prove a difference. Equal ones could collide, so the fields are
		// compared one by one.
		if (other == null || other.Signature != Signature || other._keys.Length != _keys.Length)
			return false;
		for (var i = 0; i < _keys.Length; i++)
		{
			if (_keys[i] != other._keys[i])
				return false;
			var left = _players[_keys[i]];
			var right = other._players[_keys[i]];
			if (left.Name != right.Name || left.Bodies.Length != right.Bodies.Length)
				return false;
			for (var j = 0; j < left.Bodies.Length; j++)
			{
				if (left.Bodies[j] != right.Bodies[j])
					return false;
			}
		}
		return true;
	}

	/// <summary>ids that could ride the wire safely: bounded and without
	/// control characters (they are echoed into save files and log lines).</summary>
	public static bool ValidId(string? id)
	{
		// Null, empty and over-200-character ids are invalid.
		if (string.IsNullOrEmpty(id) || id.Length > MaxIdLength)
			return false;
		foreach (var c in id)
		{
			if (char.IsControl(c))
				return false;
		}
		return true;
	}

	/// <summary>
	/// One player's record: the opted-out bodies (sorted, unique) and the
	/// chosen display name ("" = none; cleaned before it lands).
	/// </summary>
	private sealed record Entry(string Name, string[] Bodies);

	/// <summary>The empty sharing: every body shared, no records.</summary>
	public static readonly ColonySharing None =
		new(new(StringComparer.Ordinal));

	/// <summary>The record set with one player's entry replaced (or removed
	/// when <paramref name="entry"/> is null), rebuilt through the constructor
	/// so keys are sorted and the signature recomputed.</summary>
	private ColonySharing Rebuilt(string playerKey, Entry? entry)
	{
		var map = new Dictionary<string, Entry>(_players, StringComparer.Ordinal);
		if (entry == null)
			map.Remove(playerKey);
		else
			map[playerKey] = entry;
		return map.Count != 0 ? new ColonySharing(map) : None;
	}

	private long ComputeSignature()
	{
		// This is the 64-bit FNV-1a offset basis; the multiplier below is its prime.
		var hash = 14695981039346656037UL;
		void Mix(string text)
		{
			foreach (var code in text)
			{
				// Each UTF-16 character is mixed as its low byte, then its high byte.
				hash ^= (byte)code;
				hash *= 1099511628211UL;
				hash ^= (byte)(code >> 8);
				hash *= 1099511628211UL;
			}
			// This ends each string, so "ab","c" and "a","bc" hash differently.
			hash ^= 31;
			hash *= 1099511628211UL;
		}

		foreach (var player in _keys)
		{
			var entry = _players[player];
			Mix(player);
			Mix(entry.Name);
			foreach (var body in entry.Bodies)
				Mix(body);
			// This ends one player's record, so body lists cannot run into the next player.
			hash ^= 30;
			hash *= 1099511628211UL;
		}
		return (long)hash;
	}
}
