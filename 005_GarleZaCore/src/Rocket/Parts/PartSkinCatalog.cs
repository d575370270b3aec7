using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>The skins a skinnable part may wear, keyed by <see cref="PartSkinDef.Id"/> - the shared base set plus any
/// mod-registered skins (SPC-010.63.2). A skin is an id plus a picture source, never code or scripts
/// (SEC-001.2.1). Per scenario: reset with <see cref="CaptureStock"/>/<see cref="ResetToStock"/>, merged with
/// <see cref="Merge"/>.</summary>
public static class PartSkinCatalog
{
    /// <summary>
    /// _byId and _ordered hold the same instances; every change here keeps the two in step.
    /// </summary>
    private static readonly Dictionary<string, PartSkinDef> _byId = [];
    private static readonly List<PartSkinDef> _ordered = [];
    /// <summary>
    /// This list is replaced, never changed in place, so a list already handed out by Stock keeps
    /// its contents.
    /// </summary>
    private static List<PartSkinDef> _stock = [];
    private static readonly Dictionary<string, string> _sourceModIds = [];

    /// <summary>Every skin, the stock set first in its own order (SPC-010.63.2); what an editor dropdown offers.</summary>
    public static IReadOnlyList<PartSkinDef> All => _ordered;

    /// <summary>Remembers the current set as the stock set.</summary>
    public static void CaptureStock() => _stock = [.. _ordered];

    /// <summary>The captured stock skin set (SKL-001.1).</summary>
    public static IReadOnlyList<PartSkinDef> Stock => _stock;

    /// <summary>True when no mod has merged skins and the set holds exactly the stock skins, the same instances in
    /// the same order (COR-001.14.1, COR-001.14.2).</summary>
    public static bool IsStock
    {
        get
        {
            // Any recorded source marks the set as modded, even when a mod merged the stock
            // instances back unchanged.
            if (_sourceModIds.Count != 0 || _ordered.Count != _stock.Count)
            {
                return false;
            }
            for (var i = 0; i < _ordered.Count; i++)
            {
                // Skins are compared by reference, so a replacement with the same id and equal
                // fields still counts as a change.
                if (!ReferenceEquals(_ordered[i], _stock[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>Restores the stock set, discarding every mod's overrides and new skins, so one scenario's catalogue
    /// can never leak into the next (COR-001.14.1).</summary>
    public static void ResetToStock()
    {
        _byId.Clear();
        _ordered.Clear();
        _sourceModIds.Clear();
        // The set is rebuilt in stock order, so stock skins come first again.
        foreach (var skin in _stock)
        {
            _byId[skin.Id] = skin;
            _ordered.Add(skin);
        }
    }

    /// <summary>The mod id that last merged a skin, or null where no mod did (SEC-002.4.1).</summary>
    public static string? SourceOf(string id) => _sourceModIds.TryGetValue(id, out var mod) ? mod : null;

    /// <summary>The skin with this id, or null where none is registered.</summary>
    public static PartSkinDef? TryById(string id) => _byId.TryGetValue(id, out var skin) ? skin : null;

    /// <summary>The registered skins that carry a tag, in catalogue order: what a part's editor menu offers for the
    /// part's own skin tag (TEXSTYLE-143).</summary>
    public static IReadOnlyList<PartSkinDef> ForTag(string tag)
        => [.. _ordered.Where(s => s.Tags.Contains(tag))];

    /// <summary>Merges skins over the set: a skin replaces the one with its id in place, and one with a new id is
    /// added; a skin without an id is skipped (SPC-010.63.2, COR-001.14.1).</summary>
    public static void Merge(IReadOnlyList<PartSkinDef> skins, string? sourceModId = null)
    {
        foreach (var skin in skins)
        {
            // A null or empty id is skipped before any source is recorded.
            if (string.IsNullOrEmpty(skin.Id))
            {
                continue;
            }
            if (sourceModId is not null)
            {
                // The last mod to merge an id wins. A merge with no mod id leaves an earlier
                // record in place.
                _sourceModIds[skin.Id] = sourceModId;
            }
            if (_byId.TryGetValue(skin.Id, out var existing))
            {
                // The replacement takes the old skin's slot, so its dropdown position does not
                // move.
                _ordered[_ordered.IndexOf(existing)] = skin;
            }
            else
            {
                // New ids are added after every existing skin, so stock skins stay first.
                _ordered.Add(skin);
            }
            _byId[skin.Id] = skin;
        }
    }

    /// <summary>Empties the catalogue, stock set included.</summary>
    public static void Clear()
    {
        _byId.Clear();
        _ordered.Clear();
        _sourceModIds.Clear();
        // Unlike ResetToStock, this drops the stock set too, so a later reset restores nothing.
        _stock = [];
    }
}

/// <summary>One skin in the catalogue (SKL-001): the id blueprints store, a player-friendly name, its tags, and how its
/// picture is sourced. Deliberately no code or scripts (SEC-001.2.1).</summary>
public sealed class PartSkinDef
{
    /// <summary>Stable identifier; only this is persisted in blueprints (SKL-001.0.2).</summary>
    public string Id { get; init; } = "";

    /// <summary>Player-friendly name shown in the editor (SKL-001.10).</summary>
    public string Name { get; init; } = "";

    /// <summary>Family tags the skin belongs to (TEXSTYLE-143), matched against a part's
    /// <see cref="PartDef.SkinTag"/>.</summary>
    public IReadOnlyList<string> Tags { get; init; } = [];

    /// <summary>The skin's picture, as a rocket art file reference (SPC-010.63.2).</summary>
    public string? TextureRef { get; init; }

    /// <summary>Multiply tint over the skin's picture; none keeps the picture's own colours.</summary>
    public int? TintRgb { get; init; }

    public override string ToString() => $"PartSkinDef({Id})";
}
