using System.Text.Json.Nodes;
using GarleZa.Core.Codec;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// Composes the deep-sky catalogue from the stock entries and the deep-sky layers of mods, in load
/// order. A layer is staged (checked against the set so far, fail-closed) and then committed;
/// <see cref="Build"/> turns the composed entries into a <see cref="DeepSkyCatalog"/>.
/// </summary>
public sealed class DeepSkyComposer
{
    private readonly Dictionary<DeepSkyKind, OrderedDictionary<string, Entry>> _entries = new();
    private readonly List<(string ModId, string Message)> _failures = [];
    private DeepSkyCatalog? _built;
    private bool _edited;

    /// <summary>One composed entry: its JSON source and the mod that last set it (null for stock).</summary>
    private sealed record Entry(JsonObject Source, string? Owner);

    private DeepSkyComposer()
    {
        foreach (var kind in DeepSkyLayerCodec.Kinds) _entries[kind] = new(StringComparer.Ordinal);
    }

    /// <summary>A composer holding exactly the bundled nebulae, clusters and galaxies.</summary>
    public static DeepSkyComposer FromStock()
    {
        var composer = new DeepSkyComposer();
        foreach (var kind in DeepSkyLayerCodec.Kinds)
            foreach (string id in StockIds(kind))
                if (StockSource(kind, id) is { } source) composer._entries[kind][id] = new Entry(source, null);
        return composer;
    }

    /// <summary>
    /// Checks <paramref name="layer"/> against the set so far and returns its changes, without
    /// applying them. Every problem goes to <paramref name="errors"/>; with <paramref name="tolerant"/>,
    /// an edit naming an entry this catalogue lacks becomes a warning and is dropped. With
    /// <paramref name="fromSource"/> the merged entries are kept as sources only and not parsed.
    /// </summary>
    public Staged Stage(DeepSkyLayer layer, CodecErrors errors, bool tolerant = false, bool fromSource = false)
    {
        var staged = new Staged(layer.SourceId);
        foreach (var kind in DeepSkyLayerCodec.Kinds)
        {
            DeepSkyEdits edits = layer.For(kind);
            var entries = _entries[kind];
            string where = layer.SourceId + "/" + DeepSkyLayerCodec.SectionKey(kind);
            void Missing(string id)
            {
                string message = Loc.F<string, string, string>("{0}: no {1} '{2}' to change", where, DeepSkyLayerCodec.Noun(kind), id);
                if (tolerant) staged.Warnings.Add(message); else errors.Add(message);
            }
            foreach (JsonObject patch in edits.Patches)
            {
                string id = DeepSkyLayerCodec.IdOf(patch);
                if (!entries.TryGetValue(id, out var entry)) { Missing(id); continue; }
                JsonObject merged = DeepSkyJson.Merge(entry.Source, patch, Alternatives(kind));
                if (fromSource || Parses(kind, merged, where, errors)) staged.Changes.Add((kind, id, merged));
            }
            foreach (string id in edits.Removed)
            {
                if (!entries.ContainsKey(id)) { Missing(id); continue; }
                staged.Changes.Add((kind, id, null));
            }
            foreach (JsonObject added in edits.Added)
            {
                string id = DeepSkyLayerCodec.IdOf(added);
                if (entries.ContainsKey(id) && !edits.Removed.Contains(id))
                {
                    errors.Add(Loc.F<string, string, string>("{0}: a {1} '{2}' already exists", where, DeepSkyLayerCodec.Noun(kind), id));
                    continue;
                }
                if (fromSource || Parses(kind, added, where, errors)) staged.Changes.Add((kind, id, (JsonObject)added.DeepClone()));
            }
        }
        return staged;
    }

    /// <summary>Applies a staged layer's changes, owned by its mod.</summary>
    public void Commit(Staged staged)
    {
        foreach (var (kind, id, source) in staged.Changes)
        {
            if (source is null) _entries[kind].Remove(id);
            else _entries[kind][id] = new Entry(source, staged.SourceId);
        }
        _edited |= staged.Changes.Count > 0;
        _built = null;
    }

    /// <summary>The composed catalogue; the stock one itself when no layer changed anything.</summary>
    public DeepSkyCatalog Build()
    {
        if (!_edited) return DeepSkyCatalog.Stock;
        if (_built != null) return _built;
        _failures.Clear();
        var nebulae = Parse(DeepSkyKind.Nebula, NebulaCatalog.ParseEntry);
        var clusters = Parse(DeepSkyKind.Cluster, StarClusterCatalog.ParseEntry);
        var galaxies = Parse(DeepSkyKind.Galaxy, GalaxyCatalog.ParseEntry);
        return _built = new DeepSkyCatalog(nebulae, clusters, galaxies);
    }

    /// <summary>The first entry of <paramref name="catalog"/> that failed to build, with the mod that set it; null when all built.</summary>
    public (string ModId, string Message)? Check(DeepSkyCatalog catalog) =>
        ReferenceEquals(catalog, _built) && _failures.Count > 0 ? _failures[0] : null;

    /// <summary>A copy of an entry's composed JSON source, or null when the set holds no such entry.</summary>
    public JsonObject? SourceOf(DeepSkyKind kind, string id) =>
        _entries[kind].TryGetValue(id, out var entry) ? (JsonObject)entry.Source.DeepClone() : null;

    private List<T> Parse<T>(DeepSkyKind kind, Func<JsonObject, T> parse)
    {
        var parsed = new List<T>(_entries[kind].Count);
        foreach (var (id, entry) in _entries[kind])
        {
            try { parsed.Add(parse(entry.Source)); }
            catch (InvalidDataException error) { _failures.Add((entry.Owner ?? "stock", id + ": " + error.Message)); }
        }
        return parsed;
    }

    private static bool Parses(DeepSkyKind kind, JsonObject entry, string where, CodecErrors errors)
    {
        try
        {
            _ = kind switch
            {
                DeepSkyKind.Nebula => (object)NebulaCatalog.ParseEntry(entry),
                DeepSkyKind.Cluster => StarClusterCatalog.ParseEntry(entry),
                _ => GalaxyCatalog.ParseEntry(entry),
            };
            return true;
        }
        catch (InvalidDataException error)
        {
            errors.Add(where + ": " + error.Message);
            return false;
        }
    }

    private static IEnumerable<string> StockIds(DeepSkyKind kind) => kind switch
    {
        DeepSkyKind.Nebula => NebulaCatalog.StockIds,
        DeepSkyKind.Cluster => StarClusterCatalog.StockIds,
        _ => GalaxyCatalog.StockIds,
    };

    private static JsonObject? StockSource(DeepSkyKind kind, string id) => kind switch
    {
        DeepSkyKind.Nebula => NebulaCatalog.StockSource(id),
        DeepSkyKind.Cluster => StarClusterCatalog.StockSource(id),
        _ => GalaxyCatalog.StockSource(id),
    };

    private static string[][][] Alternatives(DeepSkyKind kind) => kind switch
    {
        DeepSkyKind.Nebula => NebulaCatalog.Alternatives,
        DeepSkyKind.Cluster => StarClusterCatalog.Alternatives,
        _ => GalaxyCatalog.Alternatives,
    };

    /// <summary>A layer's checked changes, not yet applied, and the warnings it raised.</summary>
    public sealed class Staged
    {
        internal Staged(string sourceId) => SourceId = sourceId;

        /// <summary>The mod whose layer this is.</summary>
        public string SourceId { get; }

        /// <summary>Edits dropped because this version of the catalogue lacks what they name.</summary>
        public List<string> Warnings { get; } = [];

        /// <summary>Set (source) or removed (null) entries, in layer order.</summary>
        internal List<(DeepSkyKind Kind, string Id, JsonObject? Source)> Changes { get; } = [];
    }
}
