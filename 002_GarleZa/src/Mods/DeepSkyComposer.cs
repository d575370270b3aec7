using System.Text.Json.Nodes;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;

namespace GarleZa.Mods;

/// <summary>
/// Composes the deep-sky catalogue from stock plus mod layers. A layer is staged first (each
/// changed or added entry parsed, every problem reported) and committed only if its mod passes,
/// so a failing layer contributes nothing.
/// </summary>
public sealed class DeepSkyComposer
{
    static readonly DeepSkyKind[] Kinds = DeepSkyLayerCodec.Kinds;

    readonly Dictionary<DeepSkyKind, Dictionary<string, JsonObject>> _entries = new();
    readonly Dictionary<DeepSkyKind, List<string>> _order = new();
    readonly Dictionary<(DeepSkyKind, string), string> _owners = new();

    /// <summary>One layer's changes, ready to commit: per kind, the entries it sets (null removes).</summary>
    public sealed class Staged
    {
        internal string SourceId { get; init; } = "";
        internal List<(DeepSkyKind Kind, string Id, JsonObject? Entry)> Changes { get; } = new();
        /// <summary>Edits left out in tolerant staging: a change or removal of an entry that is gone.</summary>
        public List<string> Warnings { get; } = new();
    }

    /// <summary>A composer holding the bundled catalogue.</summary>
    public static DeepSkyComposer FromStock()
    {
        var composer = new DeepSkyComposer();
        foreach (var kind in Kinds)
        {
            composer._entries[kind] = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
            composer._order[kind] = new List<string>();
            foreach (var id in StockIds(kind))
                if (StockSource(kind, id) is { } source) composer.Set(kind, id, source);
        }
        return composer;
    }

    /// <summary>The entry as composed so far, as a copy, or null.</summary>
    public JsonObject? SourceOf(DeepSkyKind kind, string id) =>
        _entries[kind].TryGetValue(id, out var entry) ? entry.DeepClone().AsObject() : null;

    /// <summary>
    /// Stages one layer over the current set. Patches and removals must name an entry that
    /// exists (with <paramref name="fromSource"/> a missing one is left out with a warning);
    /// an added entry must have a new id; every resulting entry must parse.
    /// </summary>
    public Staged Stage(DeepSkyLayer layer, CodecErrors errors, bool fromSource = false)
    {
        var staged = new Staged { SourceId = layer.SourceId };
        foreach (var kind in Kinds)
        {
            var edits = layer.For(kind);
            var noun = DeepSkyLayerCodec.Noun(kind);
            var pending = new Dictionary<string, JsonObject?>(StringComparer.Ordinal);
            JsonObject? Current(string id) => pending.TryGetValue(id, out var p) ? p : _entries[kind].GetValueOrDefault(id);
            void Missing(string what, string id)
            {
                var message = $"{layer.SourceId}: no {noun} '{id}' to {what}";
                if (fromSource) staged.Warnings.Add(message); else errors.Add(message);
            }
            void Put(string id, JsonObject? entry)
            {
                if (entry is not null && !DeepSkyEditing.TryParse(kind, entry, out _, out var problem))
                {
                    errors.Add($"{layer.SourceId}: {noun} '{id}': {problem}");
                    return;
                }
                pending[id] = entry;
                staged.Changes.Add((kind, id, entry));
            }
            foreach (var patch in edits.Patches)
            {
                var id = DeepSkyLayerCodec.IdOf(patch);
                if (Current(id) is { } baseEntry) Put(id, DeepSkyJson.Merge(baseEntry, patch, DeepSkyEditing.Alternatives(kind)));
                else Missing("change", id);
            }
            foreach (var id in edits.Removed)
                if (Current(id) is null) Missing("remove", id); else Put(id, null);
            foreach (var added in edits.Added)
            {
                var id = DeepSkyLayerCodec.IdOf(added);
                if (Current(id) is not null) errors.Add($"{layer.SourceId}: a {noun} '{id}' already exists; change it with a patch");
                else Put(id, added.DeepClone().AsObject());
            }
        }
        return staged;
    }

    /// <summary>Applies a staged layer.</summary>
    public void Commit(Staged staged)
    {
        foreach (var (kind, id, entry) in staged.Changes)
        {
            if (entry is null)
            {
                _entries[kind].Remove(id);
                _order[kind].Remove(id);
                _owners.Remove((kind, id));
            }
            else
            {
                Set(kind, id, entry);
                _owners[(kind, id)] = staged.SourceId;
            }
        }
    }

    /// <summary>The composed catalogue, in stock order with added entries after.</summary>
    public DeepSkyCatalog Build() => new(
        Defs(DeepSkyKind.Nebula, NebulaCatalog.ParseEntry),
        Defs(DeepSkyKind.Cluster, StarClusterCatalog.ParseEntry),
        Defs(DeepSkyKind.Galaxy, GalaxyCatalog.ParseEntry));

    /// <summary>
    /// The first mod-set entry the built catalogue does not hold as composed (its id shadowed or
    /// its entry unreadable), with the mod to blame; null when every one is there.
    /// </summary>
    public (string ModId, string Message)? Check(DeepSkyCatalog catalog)
    {
        foreach (var ((kind, id), owner) in _owners)
        {
            bool present = kind switch
            {
                DeepSkyKind.Nebula => catalog.Nebula(id) is not null,
                DeepSkyKind.Cluster => catalog.Cluster(id) is not null,
                _ => catalog.Galaxy(id) is not null,
            };
            if (!present || !DeepSkyEditing.TryParse(kind, _entries[kind][id], out _, out _))
                return (owner, $"{owner}: {DeepSkyLayerCodec.Noun(kind)} '{id}' could not be placed in the catalogue");
        }
        return null;
    }

    void Set(DeepSkyKind kind, string id, JsonObject entry)
    {
        if (!_entries[kind].ContainsKey(id)) _order[kind].Add(id);
        _entries[kind][id] = entry;
    }

    List<T> Defs<T>(DeepSkyKind kind, Func<JsonObject, T> parse) =>
        _order[kind].Select(id => parse(_entries[kind][id].DeepClone().AsObject())).ToList();

    static IEnumerable<string> StockIds(DeepSkyKind kind) => kind switch
    {
        DeepSkyKind.Nebula => NebulaCatalog.StockIds,
        DeepSkyKind.Cluster => StarClusterCatalog.StockIds,
        _ => GalaxyCatalog.StockIds,
    };

    static JsonObject? StockSource(DeepSkyKind kind, string id) => kind switch
    {
        DeepSkyKind.Nebula => NebulaCatalog.StockSource(id),
        DeepSkyKind.Cluster => StarClusterCatalog.StockSource(id),
        _ => GalaxyCatalog.StockSource(id),
    };
}
