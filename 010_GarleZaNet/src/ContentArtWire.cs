using System.Buffers;
using System.IO;
using GarleZa.Net.Authority;

namespace GarleZa.Net;

/// <summary>
/// Painting strings repeat across a checkpoint's many small content objects.
/// This moves the painting pool out of a content table into one
/// first-occurrence-order reference list, where a receiver that already holds
/// a painting is sent just its hash. `confirmed` names the hashes the receiver
/// has told us it applied, so a slot stays inline until then.
///
/// The pool is found by the checkpoint codec's own walk of the section and
/// object framing (CheckpointObjectTableCodec.TryLocatePool), never by scanning
/// table bytes for a count pattern.
/// </summary>
internal static class ContentArtWire
{
	private const int Magic = 0x57414652; // "RFAW"
	private const byte Inline = 0, Reference = 1;
	private const int HashBytes = 32;
	/// <summary>
	/// The reader enforces these caps. The writer in Externalize allows the table plus
	/// MaximumOverheadBytes of framing.
	/// </summary>
	private const int MaximumTableBytes = 16777216;
	private const int MaximumItems = 524288;
	private const int MaximumPaintingLength = 4194304;
	/// <summary>Magic, lengths, counts, tags: the fixed framing around blobs.</summary>
	internal const int MaximumOverheadBytes = 65536;

	/// <summary>Every painting string in the pool, first-occurrence order, plus
	/// the table minus the pool bytes. A table without a painting pool is refused.</summary>
	internal static byte[] Externalize(ReadOnlySpan<byte> table, IReadOnlySet<string> confirmed, out string[] hashes)
	{
		Pool pool = Pool.Locate(table);
		hashes = pool.Hashes;
		return Externalize(table, pool, confirmed);
	}

	internal static byte[] Externalize(ReadOnlySpan<byte> table, Pool pool, IReadOnlySet<string> confirmed)
	{
		CheckpointBinary.Writer w = new(MaximumTableBytes + MaximumOverheadBytes, "content art", MaximumItems);
		w.Int(Magic);
		// Layout: magic, the bytes before the pool as a blob, the painting count, one tagged entry
		// per painting, then the bytes after the pool as a blob.
		w.Blob(table[..pool.Start]);
		w.Int(pool.Paintings.Length);
		for (int i = 0; i < pool.Paintings.Length; i++)
		{
			// Only confirmed hashes become references. The reader takes exactly HashBytes, so each
			// hash must be 64 hex digits.
			if (confirmed.Contains(pool.Hashes[i]))
			{
				w.Byte(Reference);
				w.Bytes(Convert.FromHexString(pool.Hashes[i]));
			}
			else
			{
				w.Byte(Inline);
				w.String(pool.Paintings[i], MaximumPaintingLength);
			}
		}
		w.Blob(table[pool.End..]);
		return w.Finish();
	}

	/// <summary>True when every reference resolved. Inline paintings are
	/// registered even on a miss, so a retried table can resolve from them.</summary>
	internal static bool TryInternalize(ReadOnlySpan<byte> bytes, VesselArtWire.ArtCache cache, out byte[] table, out List<string> missing)
	{
		table = null!;
		missing = [];
		CheckpointBinary.Reader r = new(bytes, MaximumItems);
		if (r.Int() != Magic)
		{
			throw new InvalidDataException("Not an art-referenced content table.");
		}
		ReadOnlySpan<byte> before = r.Blob(MaximumTableBytes);
		int count = r.Int();
		// Five bytes are treated as the least an entry can take, so a forged count cannot allocate
		// a large array: 1000 remaining bytes allow at most 200 entries.
		if (count < 0 || count > MaximumItems || count > r.RemainingBytes / 5)
		{
			throw new InvalidDataException("Invalid painting count.");
		}
		string[] paintings = new string[count];
		for (int i = 0; i < count; i++)
		{
			switch (r.Byte())
			{
				case Inline:
				{
					string painting = r.String(MaximumPaintingLength) ?? throw new InvalidDataException("Missing painting.");
					// It is registered before any miss is known, so a retry can resolve references
					// to it.
					cache.Add(VesselArtWire.Hash(painting), painting);
					paintings[i] = painting;
					break;
				}
				case Reference:
					// The hex is uppercase, so a lookup finds only entries keyed in that form.
					string hash = Convert.ToHexString(r.Bytes(HashBytes));
					if (cache.TryGet(hash, out string? held))
					{
						paintings[i] = held!;
					}
					else
					{
						// Reading continues past a miss, so every missing hash is reported in one
						// pass.
						missing.Add(hash);
					}
					break;
				default:
					throw new InvalidDataException("Invalid painting entry.");
			}
		}
		ReadOnlySpan<byte> after = r.Blob(MaximumTableBytes);
		// The framing is checked before misses are reported, so malformed input throws instead of
		// returning false.
		if (!r.Finished)
		{
			throw new InvalidDataException("Trailing content bytes.");
		}
		if (missing.Count > 0)
		{
			return false;
		}
		// The halves go back in raw, with the pool rewritten between them as a count and strings.
		CheckpointBinary.Writer w = new(MaximumTableBytes, "objects", MaximumItems);
		w.Bytes(before);
		w.Int(count);
		for (int i = 0; i < count; i++)
		{
			w.String(paintings[i], MaximumPaintingLength);
		}
		w.Bytes(after);
		table = w.Finish();
		return true;
	}

	/// <summary>The pool's place and paintings, found by the codec's own
	/// section and object walk.</summary>
	internal sealed class Pool
	{
		/// <summary>
		/// This is the pool's byte range in the table. Externalize drops exactly [Start, End).
		/// </summary>
		internal readonly int Start, End;
		internal readonly string[] Paintings;
		internal readonly string[] Hashes;

		private Pool(int start, int end, string[] paintings)
		{
			Start = start;
			End = end;
			Paintings = paintings;
			// Hashes matches Paintings index for index.
			Hashes = new string[paintings.Length];
			for (int i = 0; i < paintings.Length; i++)
			{
				Hashes[i] = VesselArtWire.Hash(paintings[i]);
			}
		}

		internal static Pool Locate(ReadOnlySpan<byte> table)
		{
			if (!CheckpointObjectTableCodec.TryLocatePool(table, out int start, out string[] paintings, out int end))
			{
				throw new InvalidDataException("Content table has no painting pool.");
			}
			return new Pool(start, end, paintings);
		}
	}
}
