using System;
using System.Collections.Generic;
using System.Linq;

namespace GarleZa.Core.Rocket.Parts
{
    /// <summary>
    /// Process-wide catalogue of appearance options: the stock ones and any a mod has merged into the running game.
    /// </summary>
    public static class PartAppearanceStyleCatalog
    {
        /// <summary>
        /// _byId and _ordered must hold the same instances, because Merge finds an option's
        /// position by reference through IndexOf.
        /// </summary>
        private static readonly Dictionary<string, PartAppearanceStyleDef> _byId = new();
        private static readonly List<PartAppearanceStyleDef> _ordered = new();

        // Stock options kept aside for "Reset to stock"; a mod's options merge into _ordered and _byId.
        private static List<PartAppearanceStyleDef> _stock = new();

        /// <summary>
        /// Keyed by option id. A stock id replaced by a mod gets an entry here too.
        /// </summary>
        private static readonly Dictionary<string, string> _sourceModIds = new();

        public static IReadOnlyList<PartAppearanceStyleDef> All => _ordered;

        /// <summary>Keep the current options as the stock set, for "Reset to stock".</summary>
        public static void CaptureStock() => _stock = new List<PartAppearanceStyleDef>(_ordered);

        /// <summary>
        /// A list snapshot; the option objects themselves are shared with _ordered.
        /// </summary>
        public static IReadOnlyList<PartAppearanceStyleDef> Stock => _stock;

        public static bool IsStock
        {
            get
            {
                // Any mod-sourced entry makes the catalogue non-stock, even if the objects match.
                // Otherwise it compares position by position by reference.
                if (_sourceModIds.Count > 0 || _ordered.Count != _stock.Count) return false;
                for (int i = 0; i < _ordered.Count; i++)
                    if (!ReferenceEquals(_ordered[i], _stock[i])) return false;
                return true;
            }
        }

        /// <summary>Restore the stock options; every mod's are forgotten.</summary>
        public static void ResetToStock()
        {
            // _stock is kept, so the catalogue can be reset again. The restored order is the stock
            // order.
            _byId.Clear();
            _ordered.Clear();
            _sourceModIds.Clear();
            foreach (var s in _stock)
            {
                _byId[s.Id] = s;
                _ordered.Add(s);
            }
        }

        /// <summary>Which mod an option came from; null for a stock one.</summary>
        public static string? SourceOf(string id) => _sourceModIds.TryGetValue(id, out var m) ? m : null;

        /// <summary>The option with that id, or null if the catalogue has none.</summary>
        public static PartAppearanceStyleDef? TryById(string id)
            => _byId.TryGetValue(id, out var s) ? s : null;

        /// <summary>
        /// Options on the given channel that carry the given tag, ordered by sort order, then by name.
        /// </summary>
        public static IReadOnlyList<PartAppearanceStyleDef> ForTag(string tag, PartAppearanceChannel channel)
            => _ordered
                .Where(s => s.Channel == channel && s.Tags.Contains(tag))
                .OrderBy(s => s.SortOrder)
                .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

        /// <summary>
        /// Add new options or replace existing ones with the same id, noting the mod they came from. Options without
        /// an id are skipped.
        /// </summary>
        public static void Merge(IReadOnlyList<PartAppearanceStyleDef> styles, string? sourceModId = null)
        {
            foreach (var s in styles)
            {
                if (string.IsNullOrEmpty(s.Id)) continue;
                // A merge without a mod id leaves any earlier mod record for that id in place.
                if (sourceModId != null) _sourceModIds[s.Id] = sourceModId;
                if (_byId.TryGetValue(s.Id, out var existing))
                {
                    // Replaced in place, so the option keeps its position in All. Within one
                    // batch, the last duplicate id wins, at the position of the first.
                    _ordered[_ordered.IndexOf(existing)] = s;
                }
                else
                {
                    _ordered.Add(s);
                }

                _byId[s.Id] = s;
            }
        }

        /// <summary>
        /// This also drops the stock set, so a later ResetToStock empties the catalogue unless
        /// CaptureStock runs first.
        /// </summary>
        public static void Clear()
        {
            _byId.Clear();
            _ordered.Clear();
            _sourceModIds.Clear();
            _stock = new List<PartAppearanceStyleDef>();
        }
    }

    /// <summary>
    /// A single option for a part's appearance, supplied by the game or a mod.
    /// </summary>
    public sealed class PartAppearanceStyleDef
    {
        /// <summary>The option's unique id.</summary>
        public string Id { get; init; } = "";

        public string Name { get; init; } = "";

        /// <summary>Texture path; empty where there is none.</summary>
        public string TextureRef { get; init; } = "";

        public PartAppearanceChannel Channel { get; init; }

        public bool PreserveAspect { get; init; }

        public int TaperMeshColumns { get; init; } = 1;

        public int TaperMeshRows { get; init; } = 1;

        public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

        public int SortOrder { get; init; }

        public override string ToString() => $"PartAppearanceStyleDef({Channel}:{Id})";
    }
}
