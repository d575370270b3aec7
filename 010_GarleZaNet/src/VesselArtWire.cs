using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.Net;

/// <summary>
/// Craft paintings on the wire by content: a hull names its paintings by hash in <c>art</c> (index i is the
/// hull's <c>pngRef</c> i), and the bodies a peer does not hold yet travel once in <c>artData</c> (hash to painting).
/// </summary>
internal static class VesselArtWire
{
    /// <summary>A hull snapshot whose paintings were lifted out; ArtHashes and Art are parallel.</summary>
    internal sealed record EncodedVessel(JsonObject Vessel, string[] ArtHashes, string[] Art);

    private const string HashesKey = "art";
    private const string DataKey = "artData";

    /// <summary>The painting's SHA-256, as uppercase hex.</summary>
    internal static string Hash(string painting) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(painting)));

    internal static bool IsHash(string? hash)
    {
        if (hash is not { Length: 64 }) return false;
        foreach (char c in hash)
            if (!char.IsAsciiHexDigitUpper(c) && !char.IsAsciiDigit(c)) return false;
        return true;
    }

    internal static EncodedVessel Encode(WorldState world, Vessel vessel)
    {
        var table = new DecalImageTable();
        JsonObject node = SavegameCodec.EncodeVessel(SavegameAdapter.SnapshotVessel(world, vessel), table);
        string[] art = table.Values.ToArray();
        var hashes = new string[art.Length];
        for (int i = 0; i < art.Length; i++) hashes[i] = Hash(art[i]);
        return new EncodedVessel(node, hashes, art);
    }

    /// <summary>Names the hull's paintings in the message and carries the bodies this peer was not offered yet.</summary>
    internal static void Attach(JsonObject message, EncodedVessel art, PeerArtLedger ledger)
    {
        var hashes = new JsonArray();
        JsonObject? data = null;
        for (int i = 0; i < art.ArtHashes.Length; i++)
        {
            hashes.Add(art.ArtHashes[i]);
            if (ledger.MarkSent(art.ArtHashes[i])) (data ??= new JsonObject())[art.ArtHashes[i]] = art.Art[i];
        }
        message[HashesKey] = hashes;
        if (data != null) message[DataKey] = data;
    }

    /// <summary>
    /// Per-hull hash lists (parallel to the message's <c>vessels</c>) and the bodies the peer lacks, up to
    /// <paramref name="budgetBytes"/>. Returns the hashes whose bodies were attached, to be marked once sent.
    /// </summary>
    internal static List<string> AttachEach(JsonObject message, IReadOnlyList<EncodedVessel> vessels,
        PeerArtLedger ledger, long budgetBytes)
    {
        var lists = new JsonArray();
        var data = new JsonObject();
        var attached = new List<string>();
        long spent = 0;
        foreach (var vessel in vessels)
        {
            var hashes = new JsonArray();
            for (int i = 0; i < vessel.ArtHashes.Length; i++)
            {
                string hash = vessel.ArtHashes[i];
                hashes.Add(hash);
                if (ledger.Sent.Contains(hash) || data.ContainsKey(hash)) continue;
                long cost = Encoding.UTF8.GetByteCount(vessel.Art[i]);
                if (spent + cost > budgetBytes) continue;
                spent += cost;
                data[hash] = vessel.Art[i];
                attached.Add(hash);
            }
            lists.Add(hashes);
        }
        message[HashesKey] = lists;
        if (data.Count > 0) message[DataKey] = data;
        return attached;
    }

    internal static void MarkCarried(PeerArtLedger ledger, IReadOnlyList<string> hashes)
    {
        foreach (string hash in hashes) ledger.MarkSent(hash);
    }

    /// <summary>Caches the carried bodies whose content matches their hash; returns how many were new.</summary>
    internal static int CacheCarried(JsonObject carried, ArtCache cache)
    {
        int added = 0;
        foreach (var (hash, node) in carried)
            if (IsHash(hash) && node is JsonValue value && value.TryGetValue(out string? painting)
                && Hash(painting) == hash && !cache.TryGet(hash, out _))
            {
                cache.Add(hash, painting);
                added++;
            }
        return added;
    }

    /// <summary>
    /// The hull's painting table from the message and the cache. A hull that names no art resolves to a null
    /// table; otherwise false lists the hashes still missing.
    /// </summary>
    internal static bool TryResolve(JsonObject message, ArtCache cache, out IReadOnlyList<string>? known,
        out List<string> missing)
    {
        missing = new List<string>();
        known = null;
        if (message[HashesKey] is not JsonArray hashes) return true;
        if (message[DataKey] is JsonObject carried) CacheCarried(carried, cache);
        var table = new string[hashes.Count];
        for (int i = 0; i < table.Length; i++)
        {
            string? hash = hashes[i] is JsonValue value && value.TryGetValue(out string? text) ? text : null;
            if (hash != null && cache.TryGet(hash, out string painting)) table[i] = painting;
            else missing.Add(hash ?? "");
        }
        if (missing.Count > 0) return false;
        known = table;
        return true;
    }

    /// <summary>A client's paintings by hash, bounded in bytes; the least recently used go first.</summary>
    internal sealed class ArtCache
    {
        internal const long MaximumBytes = 64L * 1024 * 1024;
        private readonly Dictionary<string, (string Painting, long UsedAt)> _entries = new(StringComparer.Ordinal);
        private long _bytes, _clock;

        /// <summary>What a held painting costs against the budget: its UTF-16 text and the entry.</summary>
        internal static long Cost(string painting) => painting.Length * 2L + 64;

        internal int Count => _entries.Count;

        internal void Add(string hash, string painting)
        {
            if (_entries.ContainsKey(hash)) return;
            long cost = Cost(painting);
            if (cost > MaximumBytes) return;
            while (_entries.Count > 0 && _bytes + cost > MaximumBytes)
            {
                var oldest = _entries.MinBy(e => e.Value.UsedAt);
                _entries.Remove(oldest.Key);
                _bytes -= Cost(oldest.Value.Painting);
            }
            _entries[hash] = (painting, ++_clock);
            _bytes += cost;
        }

        internal bool TryGet(string hash, out string painting)
        {
            if (!_entries.TryGetValue(hash, out var entry))
            {
                painting = "";
                return false;
            }
            _entries[hash] = (entry.Painting, ++_clock);
            painting = entry.Painting;
            return true;
        }

        internal void Clear()
        {
            _entries.Clear();
            _bytes = 0;
        }
    }
}
