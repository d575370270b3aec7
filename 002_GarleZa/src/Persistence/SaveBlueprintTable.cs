using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Persistence;

/// <summary>
/// A save's blueprint table: every distinct blueprint exactly once, each carried as its encoded bytes, and
/// every craft naming one by its index. Two craft of identical construction share one entry instead of two.
///
/// <para><b>Compared by byte.</b> Entries keep the encoding that was compared, so two blueprints share an entry
/// only when they encode to the same bytes.</para>
///
/// <para><b>One encoding pass per reference.</b> The identity memo covers a blueprint shared <em>by reference</em>
/// and falls back to a byte comparison between distinct instances that happen to be equal.</para>
/// </summary>
internal sealed class SaveBlueprintTable : IDisposable
{
    private const int NoEntry = -1;

    /// <summary>
    /// A one-deep memo: only the last instance is remembered, so alternating between two shared
    /// instances encodes each one every time.
    /// </summary>
    private GridBlueprint? _lastBlueprint;
    private int _lastIndex;
    private readonly LineItemWriter _encoder;
    private readonly DecalImageTable _images;

    // Each entry keyed on the hash of its encoded bytes, chained through parallel lists so the key owns no
    // bytes; the bytes are compared only between entries whose hashes agree.
    private readonly Dictionary<int, int> _firstWithHash = new();
    /// <summary>
    /// Parallel to _entries: _nextWithHash[i] is the next entry sharing entry i's hash, or NoEntry
    /// at the chain's end.
    /// </summary>
    private readonly List<int> _nextWithHash = new();
    private readonly List<byte[]> _entries = new();

    internal SaveBlueprintTable(JsonSerializerOptions options, DecalImageTable images)
    {
        _encoder = new LineItemWriter(options);
        _images = images;
    }

    internal int Count => _entries.Count;
    internal ReadOnlySpan<byte> Entry(int index) => _entries[index];

    /// <summary>The table entry encoding to exactly these bytes, added if none does — so equal blueprints share
    /// one, which is the point. Equal means byte-equal as the table encodes it: two blueprints that encode
    /// differently are different entries.</summary>
    internal int IndexOf(GridBlueprint blueprint)
    {
        if (ReferenceEquals(blueprint, _lastBlueprint))
        {
            return _lastIndex;
        }

        // Write through a concrete sink so its methods dispatch statically.
        BlueprintCodec.WriteBlueprint(_encoder.Begin(0), null, blueprint, _images);
        // This span views the encoder's buffer, which the next Begin reuses, so it is copied
        // before being stored.
        ReadOnlySpan<byte> encoded = _encoder.Written();

        int hash = Hash(encoded);
        if (!_firstWithHash.TryGetValue(hash, out int candidate))
        {
            candidate = NoEntry;
        }

        int previous = NoEntry;
        // Entries whose hashes agree but whose bytes differ are skipped. The walk ends on a
        // byte-equal entry or past the chain's tail, with previous left on that tail.
        while (candidate != NoEntry && !encoded.SequenceEqual(_entries[candidate]))
        {
            previous = candidate;
            candidate = _nextWithHash[candidate];
        }

        // A new entry's index is the count before it is added, so the third distinct blueprint
        // gets 2. It joins its hash chain at the tail.
        if (candidate == NoEntry)
        {
            candidate = _entries.Count;
            _entries.Add(encoded.ToArray());
            _nextWithHash.Add(NoEntry);
            if (previous == NoEntry)
            {
                _firstWithHash.Add(hash, candidate);
            }
            else
            {
                _nextWithHash[previous] = candidate;
            }
        }

        _lastBlueprint = blueprint;
        return _lastIndex = candidate;
    }

    private static int Hash(ReadOnlySpan<byte> bytes)
    {
        // HashCode is seeded per process, so these hashes serve only as in-memory keys. Only bytes
        // and indices reach the save.
        HashCode hash = default;
        hash.AddBytes(bytes);
        return hash.ToHashCode();
    }

    public void Dispose() => _encoder.Dispose();

    /// <summary>One decoder per load, so craft naming the same entry arrive as the same object. Decoding is
    /// lazy: a table entry no craft names is never touched.</summary>
    internal sealed class Reader
    {
        private readonly JsonArray _entries;
        /// <summary>
        /// Parallel to _entries; null marks an entry not yet decoded.
        /// </summary>
        private readonly GridBlueprint?[] _decoded;

        // The save's own image table, for the decals that name one.
        private readonly IReadOnlyList<string> _images;

        private Reader(JsonArray entries, IReadOnlyList<string> images)
        {
            _entries = entries;
            _decoded = new GridBlueprint?[entries.Count];
            _images = images;
        }

        internal static Reader? Of(JsonObject root, IReadOnlyList<string> images)
        {
            // A save without a table yields null rather than an error. A table that is not an
            // array fails the load.
            if (!root.TryGetPropertyValue("blueprints", out JsonNode? node))
            {
                return null;
            }

            if (node is not JsonArray array)
            {
                throw new SavegameCodecException("The blueprint table must be an array of blueprints.");
            }

            return new Reader(array, images);
        }

        internal GridBlueprint Get(JsonNode? reference)
        {
            if (reference is not JsonValue value || !value.TryGetValue(out int index))
            {
                throw new SavegameCodecException("A craft's blueprintRef must be a whole number.");
            }

            // The unsigned compare rejects negatives in the same test, since -1 becomes
            // 4294967295.
            if ((uint)index >= (uint)_decoded.Length)
            {
                throw new SavegameCodecException($"A craft names blueprint table entry {index}, but the table has {_decoded.Length}.");
            }

            // Returning the cached instance is what makes craft naming one entry share the same
            // object.
            if (_decoded[index] is { } cached)
            {
                return cached;
            }

            if (_entries[index] is not JsonObject blueprint)
            {
                throw new SavegameCodecException($"Blueprint table entry {index} is not a blueprint.");
            }

            // Only named entries are ever decoded and checked, so a malformed entry that no craft
            // names never fails a load. A decode that throws caches nothing.
            return _decoded[index] = BlueprintCodec.DecodeNested(blueprint, true, _images);
        }
    }
}
