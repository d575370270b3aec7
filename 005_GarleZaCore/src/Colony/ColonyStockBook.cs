/*
 * Keeps colony material stock as rows keyed by body and owner, held at once in a list sorted by
 * Compare and in a dictionary that points to the same Entry objects, so keyed lookups and ordered
 * scans always see one state. Deposits, spends, refunds, production and transfers change those
 * Entry objects in place and raise Version. TrySpend returns a ColonyStockDebit stamped with the
 * book and its _generation, and TryRefund honours it only while no restore has happened since.
 * Snapshot, AdoptFrom and MoveOwner build a separate book and copy it in through RestoreFrom,
 * which raises _generation. Whether a participant may reach another owner's row on a body is
 * decided by ColonySharing.Shares.
 */
using GarleZa.Core.Sim;

namespace GarleZa.Core.Colony;

// Local colony storage for one body and owner.
public readonly record struct ColonyStock(
	ColonyStockKey Key,
	MaterialBill Amount,
	MaterialBill Capacity)
{
	/// <summary>
	/// Clamped per resource, so an over-full row reports zero room rather than negative room:
	/// capacity 10 metal with amount 12 gives FreeCapacity 0 and Overflow 2.
	/// </summary>
	public MaterialBill FreeCapacity => ColonyStockBook.Positive(Capacity - Amount);
	public MaterialBill Overflow => ColonyStockBook.Positive(Amount - Capacity);
}

// Finite totals over the rows a participant may use on one body.
public readonly record struct ColonyStockSummary(
	MaterialBill Amount,
	MaterialBill Capacity,
	MaterialBill FreeCapacity,
	MaterialBill Overflow);

/// <summary>
/// Deterministic per-body storage. Rows are kept in ordinal order by body, then
/// owner key. Spending and production use the caller's own row first, then the
/// shared rows on the same body.
/// </summary>
public sealed class ColonyStockBook
{
	/// <summary>
	/// Enforced in FindOrAdd, which throws ArgumentException when a new row would exceed it.
	/// </summary>
	public const int MaxEntries = 16_384;
	/// <summary>
	/// Sorted by Compare at all times; it shares its Entry instances with _byKey, so a change made
	/// through either one is seen by the other.
	/// </summary>
	private readonly List<Entry> _entries = [];
	private readonly Dictionary<ColonyStockKey, Entry> _byKey = [];
	/// <summary>
	/// Raised only by RestoreFrom; debits carry the value they were issued under, so a restore
	/// makes older debits unrefundable.
	/// </summary>
	private long _generation;

	// Increments on every storage change, so callers can detect changes without
	// allocating snapshots every frame.
	public long Version { get; private set; }
	public int Count => _entries.Count;
	public ColonyStock At(int index) => _entries[index].Value;

	/// <summary>
	/// A missing key yields a zero amount and zero capacity row without adding it to the book.
	/// </summary>
	public ColonyStock Get(ColonyStockKey key)
	{
		ValidateKey(key);
		return _byKey.TryGetValue(key, out var entry)
			? entry.Value
			: new ColonyStock(key, default, default);
	}

	/// <summary>
	/// Throws on an existing key instead of overwriting it; the only Version change comes from
	/// FindOrAdd.
	/// </summary>
	public void RestoreEntry(ColonyStockKey key, MaterialBill amount, MaterialBill capacity)
	{
		ValidateKey(key);
		Validate(amount, nameof(amount));
		Validate(capacity, nameof(capacity));
		if (_byKey.ContainsKey(key)) throw new ArgumentException("Duplicate colony stock.", nameof(key));
		var entry = FindOrAdd(key);
		entry.Amount = amount;
		entry.Capacity = capacity;
	}

	/// <summary>
	/// Setting zero capacity on a missing key is a no-op, so no empty row is created. Lowering
	/// capacity below the amount keeps the amount, and the surplus then shows as Overflow.
	/// </summary>
	public void SetCapacity(ColonyStockKey key, MaterialBill capacity)
	{
		ValidateKey(key);
		Validate(capacity, nameof(capacity));
		if (capacity.IsZero && !_byKey.ContainsKey(key)) return;
		var entry = FindOrAdd(key);
		if (entry.Capacity == capacity) return;
		entry.Capacity = capacity;
		Version++;
	}

	/// <summary>
	/// Deposits only into an existing row, which SetCapacity or RestoreEntry must have created. An
	/// invalid amount returns false rather than throwing, and every one of the four resources must
	/// fit in the free capacity.
	/// </summary>
	public bool TryDeposit(ColonyStockKey key, MaterialBill amount)
	{
		ValidateKey(key);
		if (!Valid(amount)) return false;
		if (amount.IsZero) return true;
		if (!_byKey.TryGetValue(key, out var entry) ||
			!Covers(entry.Value.FreeCapacity, amount)) return false;
		entry.Amount += amount;
		Version++;
		return true;
	}

	/// <summary>
	/// Sums the amounts of every accessible row on the body, saturating at double.MaxValue instead
	/// of overflowing to infinity.
	/// </summary>
	public MaterialBill AvailableFor(string bodyId, string playerKey, ColonySharing sharing)
	{
		ValidateKey(new ColonyStockKey(bodyId, playerKey));
		MaterialBill total = MaterialBill.Zero;
		for (int i = 0; i < _entries.Count; i++)
			if (Accessible(_entries[i].Key, bodyId, playerKey, sharing))
				total = AddFinite(total, _entries[i].Amount);
		return total;
	}

	// Totals over the rows the participant may draw on this body.
	public ColonyStockSummary SummaryFor(
		string bodyId, string playerKey, ColonySharing sharing)
	{
		ValidateKey(new ColonyStockKey(bodyId, playerKey));
		MaterialBill amount = MaterialBill.Zero;
		MaterialBill capacity = MaterialBill.Zero;
		MaterialBill free = MaterialBill.Zero;
		MaterialBill overflow = MaterialBill.Zero;
		for (int i = 0; i < _entries.Count; i++)
		{
			var entry = _entries[i];
			if (!Accessible(entry.Key, bodyId, playerKey, sharing)) continue;
			amount = AddFinite(amount, entry.Amount);
			capacity = AddFinite(capacity, entry.Capacity);
			free = AddFinite(free, entry.Value.FreeCapacity);
			overflow = AddFinite(overflow, entry.Value.Overflow);
		}
		return new ColonyStockSummary(amount, capacity, free, overflow);
	}

	/// <summary>
	/// All or nothing: the total is checked against AvailableFor before any row changes, so a
	/// refused spend leaves the book untouched. A zero cost succeeds with a debit of no parts.
	/// </summary>
	public bool TrySpend(
		string bodyId,
		string playerKey,
		MaterialBill cost,
		ColonySharing sharing,
		out ColonyStockDebit? debit)
	{
		debit = null;
		ValidateKey(new ColonyStockKey(bodyId, playerKey));
		if (!Valid(cost) || !Covers(AvailableFor(bodyId, playerKey, sharing), cost))
			return false;
		var parts = new List<ColonyStockDebit.Part>();
		MaterialBill remaining = cost;
		var own = new ColonyStockKey(bodyId, playerKey);
		// The caller's own row is drained first; the loop below skips it and takes from the shared
		// rows in sorted order.
		if (_byKey.TryGetValue(own, out var first)) Take(first, ref remaining, parts);
		for (int i = 0; i < _entries.Count && !remaining.IsZero; i++)
		{
			var entry = _entries[i];
			if (entry.Key != own &&
				Accessible(entry.Key, bodyId, playerKey, sharing))
				Take(entry, ref remaining, parts);
		}
		debit = new ColonyStockDebit(this, _generation, parts.ToArray());
		return true;
	}

	/// <summary>
	/// Rejects debits from another book, from before a restore, or already refunded. The first loop
	/// checks every part before the second applies any, so a failing part leaves no partial refund.
	/// Capacity is not checked, so a refund after capacity shrank shows up as overflow.
	/// </summary>
	public bool TryRefund(ColonyStockDebit debit)
	{
		if (!ReferenceEquals(debit.Book, this) ||
			debit.Generation != _generation ||
			debit.Refunded) return false;
		for (int i = 0; i < debit.Count; i++)
		{
			var part = debit.At(i);
			if (!_byKey.TryGetValue(part.Key, out var entry) ||
				!Valid(entry.Amount + part.Amount)) return false;
		}
		for (int i = 0; i < debit.Count; i++)
		{
			var part = debit.At(i);
			_byKey[part.Key].Amount += part.Amount;
		}
		debit.Refunded = true;
		if (debit.Count > 0) Version++;
		return true;
	}

	/// <summary>
	/// Room for the whole request must exist in the row and the supply must cover it before
	/// anything is spent. A missing row has zero free capacity, so only a zero request can pass.
	/// </summary>
	public bool TryTransferFromTransported(
		ColonyStockKey key,
		TransportedSupply supply,
		MaterialBill requested,
		out MaterialBill transferred)
	{
		transferred = default;
		ValidateKey(key);
		if (!Valid(requested) || !Covers(Get(key).FreeCapacity, requested)) return false;
		var available = supply.Available;
		if (!Covers(available, requested) || !supply.Spend(requested)) return false;
		// Measured as the actual drop in supply, capped at the request: with 50 metal available
		// and 20 requested, supply falling to 30 transfers 20.
		transferred = Min(Positive(available - supply.Available), requested);
		if (!transferred.IsZero)
		{
			_byKey[key].Amount += transferred;
			Version++;
		}
		return true;
	}

	// Production is limited to the free capacity of the accessible rows on the body.
	// It fills the producer's own row first, then the other accessible rows in order.
	public void Produce(
		string bodyId,
		string producerKey,
		MaterialBill kilogramsPerSecond,
		double simSeconds,
		ColonySharing sharing)
	{
		ValidateKey(new ColonyStockKey(bodyId, producerKey));
		Validate(kilogramsPerSecond, nameof(kilogramsPerSecond));
		if (!double.IsFinite(simSeconds) || simSeconds < 0d)
			throw new ArgumentOutOfRangeException(nameof(simSeconds));
		if (simSeconds == 0d || kilogramsPerSecond.IsZero) return;
		// Total free room over every accessible row bounds the output, so anything produced beyond
		// it is discarded, not queued.
		MaterialBill room = MaterialBill.Zero;
		for (int i = 0; i < _entries.Count; i++)
			if (Accessible(_entries[i].Key, bodyId, producerKey, sharing))
				room = AddFinite(room, _entries[i].Value.FreeCapacity);
		MaterialBill output = MaterialBill.Zero;
		// Per resource, output is rate times seconds capped at room: 2 kg/s for 8 s against room
		// 10 gives 10, and for 3 s gives 6. A zero rate or zero room yields zero.
		for (int i = 0; i < 4; i++)
		{
			var resource = (ResourceKind)i;
			double rate = kilogramsPerSecond[resource];
			double cap = room[resource];
			output = output.With(resource,
				rate <= 0d || cap <= 0d
					? 0d
					: simSeconds >= cap / rate ? cap : rate * simSeconds);
		}
		var own = new ColonyStockKey(bodyId, producerKey);
		// Output is poured into the producer's own row first, then into the other accessible rows
		// in sorted order until nothing remains.
		if (_byKey.TryGetValue(own, out var first)) Fill(first, ref output);
		for (int i = 0; i < _entries.Count && !output.IsZero; i++)
		{
			var entry = _entries[i];
			if (entry.Key != own &&
				Accessible(entry.Key, bodyId, producerKey, sharing))
				Fill(entry, ref output);
		}
	}

	public ColonyStockBook Snapshot()
	{
		var snapshot = new ColonyStockBook();
		snapshot.RestoreFrom(this);
		return snapshot;
	}

	// Restores in place so existing references see the restored rows; debits taken
	// before the restore can no longer be refunded.
	public void RestoreFrom(ColonyStockBook snapshot)
	{
		// Restoring from itself is skipped because clearing first would wipe the source; in that
		// case _generation does not change.
		if (ReferenceEquals(this, snapshot)) return;
		_entries.Clear();
		_byKey.Clear();
		for (int i = 0; i < snapshot.Count; i++)
		{
			var stock = snapshot.At(i);
			var entry = FindOrAdd(stock.Key);
			entry.Amount = stock.Amount;
			entry.Capacity = stock.Capacity;
		}
		_generation++;
		Version++;
	}

	// Takes the rows of owned bodies from the authoritative book and keeps the
	// local rows of all other bodies.
	public void AdoptFrom(ColonyStockBook authoritative, Func<string, bool> ownsBody)
	{
		// Rows are gathered into a separate book and swapped in only at the end. Both loops test
		// the same ownsBody predicate on body ids, so the two sources never supply the same key.
		var merged = new ColonyStockBook();
		for (int i = 0; i < Count; i++)
		{
			var row = At(i);
			if (!ownsBody(row.Key.BodyId))
				merged.RestoreEntry(row.Key, row.Amount, row.Capacity);
		}
		for (int i = 0; i < authoritative.Count; i++)
		{
			var row = authoritative.At(i);
			if (ownsBody(row.Key.BodyId))
				merged.RestoreEntry(row.Key, row.Amount, row.Capacity);
		}
		RestoreFrom(merged);
	}

	// Moves every row of one owner key to another, merging rows that collide.
	// Returns false when nothing changed or a merged total is invalid.
	public bool MoveOwner(string from, string to)
	{
		// Built in a separate book, so a failed merge returns false before this book changes.
		if (from == to || !ColonySharing.ValidId(to)) return false;
		var moved = new ColonyStockBook();
		bool changed = false;
		for (int i = 0; i < Count; i++)
		{
			var row = At(i);
			var key = row.Key.OwnerKey == from
				? new ColonyStockKey(row.Key.BodyId, to)
				: row.Key;
			changed |= key != row.Key;
			// Colliding rows add amounts and capacities: a target row of 5 metal and a moved row
			// of 3 metal merge to 8. A sum that is no longer finite aborts the move.
			if (moved._byKey.TryGetValue(key, out var existing))
			{
				var amount = existing.Amount + row.Amount;
				var capacity = existing.Capacity + row.Capacity;
				if (!Valid(amount) || !Valid(capacity)) return false;
				existing.Amount = amount;
				existing.Capacity = capacity;
			}
			else moved.RestoreEntry(key, row.Amount, row.Capacity);
		}
		if (changed) RestoreFrom(moved);
		return changed;
	}

	/// <summary>
	/// A linear scan finds the insert position that keeps the list sorted, so each new row costs
	/// time proportional to the row count. Adding a row raises Version.
	/// </summary>
	private Entry FindOrAdd(ColonyStockKey key)
	{
		if (_byKey.TryGetValue(key, out var found)) return found;
		if (_entries.Count >= MaxEntries) throw new ArgumentException("Too many colony stock records.", nameof(key));
		var entry = new Entry(key);
		int index = 0;
		while (index < _entries.Count && Compare(_entries[index].Key, key) < 0) index++;
		_entries.Insert(index, entry);
		_byKey.Add(key, entry);
		Version++;
		return entry;
	}

	// Ordinal order by body, then owner key.
	private static int Compare(ColonyStockKey left, ColonyStockKey right)
	{
		int body = string.CompareOrdinal(left.BodyId, right.BodyId);
		return body == 0 ? string.CompareOrdinal(left.OwnerKey, right.OwnerKey) : body;
	}

	/// <summary>
	/// A null playerKey reaches every row on the body. A row with a null owner is reachable only by
	/// a null playerKey, since Shares is never asked about it.
	/// </summary>
	private static bool Accessible(
		ColonyStockKey key,
		string bodyId,
		string playerKey,
		ColonySharing sharing)
		=> key.BodyId == bodyId &&
			(playerKey is null || key.OwnerKey == playerKey ||
				(key.OwnerKey is not null && sharing.Shares(key.OwnerKey, bodyId)));

	/// <summary>
	/// Takes per resource the lesser of the row's amount and what is still owed, and records it as
	/// a debit part. Positive removes tiny negatives left by subtraction.
	/// </summary>
	private void Take(
		Entry entry,
		ref MaterialBill remaining,
		List<ColonyStockDebit.Part> taken)
	{
		var take = Min(entry.Amount, remaining);
		if (take.IsZero) return;
		entry.Amount = Positive(entry.Amount - take);
		remaining = Positive(remaining - take);
		taken.Add(new ColonyStockDebit.Part(entry.Key, take));
		Version++;
	}

	/// <summary>
	/// Adds per resource the lesser of the row's free room and what is left to place; a row at or
	/// over capacity receives nothing.
	/// </summary>
	private void Fill(Entry entry, ref MaterialBill output)
	{
		var fill = Min(entry.Value.FreeCapacity, output);
		if (fill.IsZero) return;
		entry.Amount += fill;
		output = Positive(output - fill);
		Version++;
	}

	internal static bool Valid(MaterialBill bill)
		=> FiniteNonnegative(bill.Metal) && FiniteNonnegative(bill.Rare) &&
			FiniteNonnegative(bill.Exotic) && FiniteNonnegative(bill.Fuel);

	internal static void Validate(MaterialBill bill, string parameter)
	{
		if (!Valid(bill)) throw new ArgumentOutOfRangeException(parameter);
	}

	private static bool FiniteNonnegative(double value)
		=> double.IsFinite(value) && value >= 0d;

	private static void ValidateKey(ColonyStockKey key)
	{
		if (!ColonySharing.ValidId(key.BodyId) ||
			(key.OwnerKey is not null && !ColonySharing.ValidId(key.OwnerKey)))
			throw new ArgumentException("A colony stock needs a valid body and owner key.", nameof(key));
	}

	private static bool Covers(MaterialBill have, MaterialBill cost)
		=> have.Metal >= cost.Metal && have.Rare >= cost.Rare &&
			have.Exotic >= cost.Exotic && have.Fuel >= cost.Fuel;

	internal static MaterialBill Positive(MaterialBill bill)
		=> new(Math.Max(0d, bill.Metal), Math.Max(0d, bill.Rare),
			Math.Max(0d, bill.Exotic), Math.Max(0d, bill.Fuel));

	private static MaterialBill Min(MaterialBill a, MaterialBill b)
		=> new(Math.Min(a.Metal, b.Metal), Math.Min(a.Rare, b.Rare),
			Math.Min(a.Exotic, b.Exotic), Math.Min(a.Fuel, b.Fuel));

	internal static MaterialBill AddFinite(MaterialBill a, MaterialBill b)
		=> new(Sum(a.Metal, b.Metal), Sum(a.Rare, b.Rare),
			Sum(a.Exotic, b.Exotic), Sum(a.Fuel, b.Fuel));
	/// <summary>
	/// Saturates at double.MaxValue; with finite non-negative inputs it never yields infinity.
	/// </summary>
	private static double Sum(double a, double b)
		=> a >= double.MaxValue - b ? double.MaxValue : a + b;

	private sealed class Entry(ColonyStockKey key)
	{
		public readonly ColonyStockKey Key = key;
		public MaterialBill Amount;
		public MaterialBill Capacity;
		/// <summary>
		/// Builds a fresh struct on each read, so holding it does not track later changes to the
		/// row.
		/// </summary>
		public ColonyStock Value => new(Key, Amount, Capacity);
	}
}

/// <summary>The rows one stock spend withdrew, which the book may restore once.</summary>
public sealed class ColonyStockDebit
{
	public readonly record struct Part(ColonyStockKey Key, MaterialBill Amount);
	/// <summary>
	/// Compared by reference in TryRefund, so a debit applies only to the book that issued it.
	/// </summary>
	internal readonly ColonyStockBook Book;
	internal readonly long Generation;
	private readonly Part[] _parts;
	/// <summary>
	/// Set by TryRefund, which makes a second refund of the same debit fail.
	/// </summary>
	public bool Refunded { get; internal set; }
	public int Count => _parts.Length;
	public Part At(int index) => _parts[index];

	internal ColonyStockDebit(ColonyStockBook book, long generation, Part[] parts)
	{
		Book = book;
		Generation = generation;
		_parts = parts;
	}
}
