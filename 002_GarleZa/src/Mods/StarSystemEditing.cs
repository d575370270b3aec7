using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;

namespace GarleZa.Mods;

/// <summary>Edits one star system's layer in a mod manifest: the star's own fields, its bodies, freezing and
/// the star's placement. All edits are kept as the layer's JSON.</summary>
public static class StarSystemEditing
{
    /// <summary>
    /// Provenance labels for fields that come from the base rather than from a mod layer.
    /// </summary>
    public const string ChartedSource = "charted";
    public const string GeneratedSource = "generated";

    /// <summary>The star's fields as editor text.</summary>
    public static (string Temperature, string Mass, string Radius, string Luminosity) StarText(StellarParameters star) =>
        (star.TemperatureK.ToString("G6", CultureInfo.InvariantCulture), star.MassSolar.ToString("G6", CultureInfo.InvariantCulture),
         star.RadiusSolar.ToString("G6", CultureInfo.InvariantCulture), star.LuminositySolar.ToString("G6", CultureInfo.InvariantCulture));

    /// <summary>The star's sphere-of-influence radius as editor text.</summary>
    public static string SoiText(StarSystemDef star) =>
        StellarSoiBoundary.RadiusLightYears(star).ToString("G4", CultureInfo.InvariantCulture);

    /// <summary>Writes the star's own fields into its layer. Every field is optional: a blank one stays
    /// absent.</summary>
    public static bool TryEditStar(ModManifest manifest, string systemId, string name, string spectralType,
                                   string temperature, string mass, string radius, string luminosity,
                                   out ModManifest updated, out string error)
    {
        // A blank sphere-of-influence text leaves that field absent.
        return TryEditStar(manifest, systemId, name, spectralType, temperature, mass, radius, luminosity, "",
                           out updated, out error);
    }

    /// <summary>As above, with the sphere-of-influence radius: a blank one stays absent rather than being
    /// written.</summary>
    public static bool TryEditStar(ModManifest manifest, string systemId, string name, string spectralType,
                                   string temperature, string mass, string radius, string luminosity,
                                   string soi, out ModManifest updated, out string error)
    {
        updated = manifest;
        error = "";
        // A name is required only when this layer carries a placement. Otherwise a blank name
        // removes the field, leaving the inherited one.
        if (name.Trim().Length == 0 && Layer(manifest, systemId)?["placement"] is not null)
        { error = Loc.T("Give the star a name."); return false; }
        // The checks short-circuit, so the first failing field's message is the error returned.
        if (!TryStarNumber(temperature, Loc.T("Temperature"), " K", StarSystemLayerCodec.TemperatureRangeK, out double? temperatureValue, out error)
         || !TryStarNumber(mass, Loc.T("Mass"), Loc.T(" Suns"), StarSystemLayerCodec.MassRangeSolar, out double? massValue, out error)
         || !TryStarNumber(radius, Loc.T("Radius"), Loc.T(" Suns"), StarSystemLayerCodec.RadiusRangeSolar, out double? radiusValue, out error)
         || !TryStarNumber(luminosity, Loc.T("Luminosity"), Loc.T(" Suns"), StarSystemLayerCodec.LuminosityRangeSolar, out double? luminosityValue, out error)
         || !TryStarNumber(soi, Loc.T("Sphere of influence"), Loc.T(" light-years"), StarSystemLayerCodec.SoiRangeLightYears, out double? soiValue, out error))
            return false;
        // The star object is rebuilt from scratch and replaces the stored one whole. A field left
        // blank here is dropped from the layer.
        var star = new JsonObject();
        if (spectralType.Trim().Length > 0) star["spectralType"] = spectralType.Trim();
        if (temperatureValue is { } t) star["temperatureK"] = t;
        if (massValue is { } m) star["massSolar"] = m;
        if (radiusValue is { } r) star["radiusSolar"] = r;
        if (luminosityValue is { } l) star["luminositySolar"] = l;
        if (soiValue is { } s) star["soiLightYears"] = s;
        updated = WithLayer(manifest, systemId, edit =>
        {
            if (name.Trim().Length > 0) edit["name"] = name.Trim();
            else edit.Remove("name");
            // An empty star object is removed rather than stored, so WithLayer can discard a layer
            // that ends up empty.
            if (star.Count > 0) edit["star"] = star;
            else edit.Remove("star");
        });
        return true;
    }

    private static bool TryStarNumber(string text, string label, string unit, (double Minimum, double Maximum) range, out double? value, out string error)
    {
        value = null;
        error = "";
        if (string.IsNullOrWhiteSpace(text)) return true; // Blank: the field stays absent.
        if (!TryFormNumber(text, out double number))
        { error = Loc.F("{0} must be a number. Leave it blank to use the inherited value.", label); return false; }
        if (number < range.Minimum || number > range.Maximum)
        { error = Loc.F("{0} must be from {1} to {2}{3}.", label, RangeText(range.Minimum), RangeText(range.Maximum), unit); return false; }
        value = number;
        return true;
    }

    /// <summary>Invariant or current-culture form numbers; only finite values are accepted.</summary>
    private static bool TryFormNumber(string text, out double number) =>
        (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number)
         || double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out number))
        && double.IsFinite(number);

    /// <summary>Range restated in validation errors; huge/tiny bounds use exponent spelling.</summary>
    private static string RangeText(double value) =>
        value is >= 100000 or < 0.001 ? value.ToString("0.###E+0", CultureInfo.InvariantCulture)
                                      : value.ToString("#,0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The top-level id fields of a body edit. The binary object carries its own pair below.
    /// </summary>
    private static readonly string[] IdKeys = ["id", "parentId"];
    private static readonly string[] PairKeys = ["primaryId", "secondaryId"];

    /// <summary>The layer's body JSON with local ids made galaxy-global.</summary>
    public static JsonObject Globalize(JsonObject patch, string systemId)
    {
        // A clone is taken so the caller's node is unchanged and the result can be added to
        // another array; a JsonNode can have only one parent.
        var json = patch.DeepClone().AsObject();
        foreach (var key in IdKeys) Prefix(json, key, systemId);
        if (json["binary"] is JsonObject binary)
            foreach (var key in PairKeys) Prefix(binary, key, systemId);
        return json;
    }

    /// <summary>The inverse of Globalize: ids under this system lose their prefix.</summary>
    public static JsonObject Localize(JsonObject patch, string systemId)
    {
        var json = patch.DeepClone().AsObject();
        foreach (var key in IdKeys) Strip(json, key, systemId);
        if (json["binary"] is JsonObject binary)
            foreach (var key in PairKeys) Strip(binary, key, systemId);
        return json;
    }

    public static string GlobalId(string systemId, string localId) => StarSystemBodyIds.Body(systemId, localId);

    private static void Prefix(JsonObject json, string key, string systemId)
    {
        // Absent keys, JSON nulls and object or array values are left untouched. Empty ids stay
        // empty.
        if (json[key] is not JsonValue value) return;
        string id = value.ToString();
        // Already-global ids are left alone.
        if (id.Length > 0 && LocalIdIn(systemId, id) is null) json[key] = GlobalId(systemId, id);
    }

    private static void Strip(JsonObject json, string key, string systemId)
    {
        if (json[key] is not JsonValue value) return;
        string id = value.ToString();
        // Ids that do not belong to this system keep their full form.
        if (LocalIdIn(systemId, id) is { } local) json[key] = local;
    }

    /// <summary>The local part of a global id under this system, when it is one.</summary>
    public static string? LocalIdIn(string systemId, string? globalId) =>
        globalId != null
        && globalId.StartsWith(systemId + ":", StringComparison.Ordinal)
        && StarSystemOverlayComposer.IsValidLocalId(globalId[(systemId.Length + 1)..])
            ? globalId[(systemId.Length + 1)..]
            : null;

    /// <summary>This system's own layer in a manifest, when it has one.</summary>
    public static JsonObject? Layer(ModManifest manifest, string systemId) =>
        manifest.StarSystems.OfType<JsonObject>()
            .FirstOrDefault(layer => (layer["system"] as JsonValue)?.ToString() == systemId);

    /// <summary>This system's own body edits, made global.</summary>
    public static JsonArray GlobalBodies(ModManifest manifest, string systemId)
    {
        var bodies = new JsonArray();
        if (Layer(manifest, systemId)?["bodies"] is JsonArray layered)
            foreach (var node in layered) if (node is JsonObject entry) bodies.Add(Globalize(entry, systemId));
        return bodies;
    }

    public static List<string> GlobalRemoved(ModManifest manifest, string systemId)
    {
        var removed = new List<string>();
        if (Layer(manifest, systemId)?["removedBodyIds"] is JsonArray layered)
            foreach (var node in layered) if ((node as JsonValue)?.ToString() is { Length: > 0 } local) removed.Add(GlobalId(systemId, local));
        return removed;
    }

    /// <summary>
    /// Works on a deep clone of the layers, so the incoming manifest is never changed. A missing
    /// layer is appended with baseGeneration 9 before update runs.
    /// </summary>
    public static ModManifest WithLayer(ModManifest manifest, string systemId, Action<JsonObject> update)
    {
        var layers = (JsonArray)manifest.StarSystems.DeepClone();
        JsonObject? layer = null;
        int index = -1;
        for (int i = 0; i < layers.Count; i++)
        {
            if (layers[i] is not JsonObject candidate) continue;
            if ((candidate["system"] as JsonValue)?.ToString() != systemId) continue;
            layer = candidate;
            index = i;
            break;
        }
        if (layer is null)
        {
            layer = new JsonObject { ["system"] = systemId, ["baseGeneration"] = 9 };
            layers.Add(layer);
            index = layers.Count - 1;
        }
        update(layer);
        // Empty lists are removed first, so the check below counts them out.
        if (layer["bodies"] is JsonArray { Count: 0 }) layer.Remove("bodies");
        if (layer["removedBodyIds"] is JsonArray { Count: 0 }) layer.Remove("removedBodyIds");
        // A layer left holding only system and baseGeneration is deleted, even if it existed
        // before. No-op layers therefore never stay in the manifest.
        if (layer.All(pair => pair.Key is "system" or "baseGeneration"))
            layers.RemoveAt(index);
        return manifest.With(starSystems: layers);
    }

    public static ModManifest WithGlobalBodies(ModManifest manifest, string systemId, JsonArray globalBodies, IEnumerable<string> globalRemoved)
        => WithLayer(manifest, systemId, layer =>
        {
            // The layer's bodies list is replaced whole. Non-object entries are dropped.
            layer["bodies"] = globalBodies.Aggregate(new JsonArray(), (layered, node) =>
                {
                    if (node is JsonObject json) layered.Add(Localize(json, systemId));
                    return layered;
                });
            var localRemoved = new JsonArray();
            // Removals naming bodies outside this system are dropped silently.
            foreach (var id in globalRemoved)
                if (LocalIdIn(systemId, id) is { } local) localRemoved.Add(local);
            layer["removedBodyIds"] = localRemoved;
        });

    /// <summary>A manifest's enabled overlay with one mod left out; the empty overlay when no other mod
    /// is enabled.</summary>
    public static GalaxyOverlay OverlayWithout(
        IReadOnlyList<InstalledMod> installed, IReadOnlyList<string> enabledIds, string excludedModId)
    {
        var others = enabledIds.Where(id => id != excludedModId).ToArray();
        if (others.Length != 0) return ModManager.ValidateAll(installed, others).Galaxy;
        return GalaxyOverlay.Empty;
    }

    public static GalaxyOverlay BaseOverlay(
        IReadOnlyList<InstalledMod> installed, IReadOnlyList<string> enabledIds, ModManifest manifest, string systemId)
    {
        // The mod being edited is left out here, so only its generation fields are added back. The
        // base then excludes its own body edits.
        var layers = OverlayWithout(installed, enabledIds, manifest.Id).LayersFor(systemId).ToList();
        if (Layer(manifest, systemId) is { } own)
        {
            var generation = own.DeepClone().AsObject();
            generation.Remove("bodies");
            generation.Remove("removedBodyIds");
            generation.Remove("replaceBodies");
            var errors = new CodecErrors();
            // Codec errors are discarded. An own layer that fails to decode simply adds nothing to
            // the base.
            var layer = StarSystemLayerCodec.TryFromJson(generation, manifest.Id, "starSystems", errors);
            if (layer is not null) layers.Add(layer);
        }
        return GalaxyOverlay.Current.WithLayers(new Dictionary<string, IReadOnlyList<StarSystemLayer>>(StringComparer.Ordinal)
        {
            [systemId] = layers,
        }, GalaxyOverlay.Current.Start);
    }

    /// <summary>The system's catalogue built over the overlay, from the overlay's star or else the star this
    /// mod adds; empty when there is neither.</summary>
    public static IReadOnlyList<BodyDef> Bodies(GalaxyOverlay overlay, string systemId, StarSystemDef? addedByThisMod = null)
        => overlay.Catalog.TryById(systemId) is { } star ? StarSystemContent.BuildCatalog(star, overlay)
         : addedByThisMod is { } draft ? StarSystemContent.BuildCatalog(draft, overlay)
         : [];

    /// <summary>One base body as JSON with, per field, where it came from: the charted or generated base,
    /// or the source of each layer that edits it.</summary>
    public static BodyCatalogComposition.Result ResolveBody(
        GalaxyOverlay baseOverlay, IReadOnlyList<BodyDef> baseBodies, string systemId, string globalBodyId)
    {
        // When the body is not in the base, Effective stays null with empty provenance.
        var seed = baseBodies.FirstOrDefault(candidate => candidate.Id == globalBodyId);
        var provenance = new Dictionary<string, string>();
        JsonObject? effective = null;
        var applied = new List<string>();
        if (seed != null)
        {
            effective = BodyDefCodec.ToJson(seed);
            string baseSource = KnownStarSystemCatalog.TryGet(systemId) != null ? ChartedSource : GeneratedSource;
            foreach (var pair in effective)
                provenance[pair.Key] = baseSource;
            foreach (var layer in baseOverlay.LayersFor(systemId))
            {
                foreach (var edit in layer.Bodies)
                {
                    if (GlobalId(systemId, (edit["id"] as JsonValue)?.ToString() ?? "") != globalBodyId) continue;
                    // Layers are walked in order, so the last layer touching a field owns its
                    // provenance. applied lists each source once, in first-edit order.
                    foreach (var pair in edit)
                        provenance[pair.Key] = layer.SourceId;
                    if (!applied.Contains(layer.SourceId)) applied.Add(layer.SourceId);
                }
            }
        }
        return new BodyCatalogComposition.Result { Effective = effective, Provenance = provenance, AppliedModIds = applied };
    }

    private static StarSystemLayer? OwnLayer(IReadOnlyList<InstalledMod> installed, ModManifest manifest, string systemId)
    {
        if (Layer(manifest, systemId) is not { } own) return null;
        var errors = new CodecErrors();
        if (StarSystemLayerCodec.TryFromJson(own, manifest.Id, "starSystems", errors) is not { } layer) return null;
        // Sidecar references are only resolved when the mod is installed and has a directory.
        string? directory = installed.FirstOrDefault(mod => mod.Manifest.Id == manifest.Id)?.Directory;
        if (directory != null)
            foreach (var body in layer.Bodies.Concat(layer.FrozenBodies ?? []))
                BodyDefCodec.ResolveSidecarRefs(body, file => ModManager.ReadTextAsset(directory, file), "starSystems", errors);
        return layer;
    }

    /// <summary>The system's composed catalogue with the manifest's own layer added last when present, so
    /// its edits and the orphans they leave show up. Null when the system has no star.</summary>
    private static StarSystemComposition? ComposeWithOwnLayer(
        IReadOnlyList<InstalledMod> installed, IReadOnlyList<string>? enabledIds, ModManifest manifest, string systemId, out int ownIndex)
    {
        // A null enabledIds composes this manifest's layer with no other mods. Freeze relies on
        // this.
        var layers = enabledIds is null ? [] : OverlayWithout(installed, enabledIds, manifest.Id).LayersFor(systemId).ToList();
        ownIndex = -1;
        if (OwnLayer(installed, manifest, systemId) is { } own)
        {
            layers.Add(own);
            // ownIndex lets callers keep only the drops that belong to this manifest's layer.
            ownIndex = layers.Count - 1;
        }
        var star = GalaxyOverlay.UneditedStar(systemId, layers);
        return star == null ? null : GalaxyOverlay.ComposeSystem(star, layers, StarSystemContent.BaseCatalog, tolerant: true);
    }

    public static IReadOnlyList<BodyDef> ComposedBodies(
        IReadOnlyList<InstalledMod> installed, IReadOnlyList<string> enabledIds, ModManifest manifest, string systemId)
        => ComposeWithOwnLayer(installed, enabledIds, manifest, systemId, out _)?.Bodies ?? [];

    /// <summary>True when the layer holds a frozenBodies list.</summary>
    public static bool IsFrozen(JsonObject? layer) => layer?["frozenBodies"] is JsonArray;

    /// <summary>Whether Freeze may write this layer: frozen and whole-system layers cannot be frozen.</summary>
    public static bool CanFreeze(JsonObject? layer) => !IsFrozen(layer) && !WritesWholeSystem(layer);

    /// <summary>The frozen manifest and the own-layer edits the recompose dropped.</summary>
    public sealed record FreezeResult(ModManifest Manifest, IReadOnlyList<StarSystemEditDrop> Dropped);

    /// <summary>Writes the composed catalogue into frozenBodies and reports what the next recompose drops,
    /// removing those edits from the layer.</summary>
    public static FreezeResult Freeze(IReadOnlyList<InstalledMod> installed, ModManifest manifest, string systemId)
    {
        // Frozen layers and whole-system layers come back unchanged, with nothing reported as
        // dropped.
        if (!CanFreeze(Layer(manifest, systemId))) return new FreezeResult(manifest, []);
        // The layer being frozen, minus its own body edits.
        var layers = new List<StarSystemLayer>();
        if (Layer(manifest, systemId) is { } own)
        {
            // The catalogue to freeze comes from this layer's generation fields alone, without its
            // body edits and without any other mod's layers. replaceBodies can stay, because
            // CanFreeze has already refused layers where it is true.
            var generation = own.DeepClone().AsObject();
            generation.Remove("bodies");
            generation.Remove("removedBodyIds");
            var errors = new CodecErrors();
            if (StarSystemLayerCodec.TryFromJson(generation, manifest.Id, "starSystems", errors) is { } layer)
                layers.Add(layer);
        }
        var star = GalaxyOverlay.UneditedStar(systemId, layers);
        if (star == null) return null!;
        var bodies = GalaxyOverlay.ComposeSystem(star, layers, StarSystemContent.BaseCatalog, tolerant: true).Bodies;
        if (bodies == null) return null!;
        var frozen = new JsonArray();
        foreach (var body in bodies) frozen.Add(Localize(BodyDefCodec.ToJson(body), systemId));
        // The frozen list is written first, then the system is recomposed with the full own layer
        // and no other mods. The own edits that this composition drops are removed from the layer
        // and returned to the caller.
        var next = WithLayer(manifest, systemId, layer => layer["frozenBodies"] = frozen);
        var after = ComposeWithOwnLayer(installed, null, next, systemId, out int own2);
        if (after == null || own2 < 0) return new FreezeResult(next, []);
        var dropped = after.Dropped.Where(drop => drop.LayerIndex == own2).ToList();
        return new FreezeResult(WithoutEdits(next, systemId, dropped), dropped);
    }

    /// <summary>Discards the layer's freeze.</summary>
    public static ModManifest Unfreeze(ModManifest manifest, string systemId)
    {
        if (!IsFrozen(Layer(manifest, systemId))) return manifest;
        return WithLayer(manifest, systemId, layer => layer.Remove("frozenBodies"));
    }

    /// <summary>The own layer's edits that name nothing in this system.</summary>
    public static IReadOnlyList<StarSystemEditDrop> OrphanedEdits(
        IReadOnlyList<InstalledMod> installed, IReadOnlyList<string> enabledIds, ModManifest manifest, string systemId)
    {
        var composed = ComposeWithOwnLayer(installed, enabledIds, manifest, systemId, out int own);
        if (composed == null || own < 0) return [];
        return [.. composed.Dropped.Where(drop => drop.LayerIndex == own && drop.Orphaned)];
    }

    /// <summary>Distinct labels for edits: the edit's name, else the body's name, else its local id.</summary>
    public static IReadOnlyList<string> EditLabels(
        IReadOnlyList<StarSystemEditDrop> edits, IReadOnlyList<BodyDef> bodies, string systemId)
    {
        var labels = new List<string>();
        foreach (var edit in edits)
        {
            // The edit's own name wins, then the composed body's name, then the local id. Repeated
            // labels are collapsed.
            string name = edit.Name
                ?? bodies.FirstOrDefault(body => body.Id == GlobalId(systemId, edit.LocalId))?.Name ?? edit.LocalId;
            string label = edit.IsRemoval ? "removing " + name : name;
            if (!labels.Contains(label)) labels.Add(label);
        }
        return labels;
    }

    /// <summary>Discards named edits from the layer: body edits are indexed over the object entries of the
    /// bodies array, removals over the non-empty string entries of removedBodyIds.</summary>
    public static ModManifest WithoutEdits(ModManifest manifest, string systemId, IReadOnlyList<StarSystemEditDrop> edits)
    {
        if (edits.Count == 0) return manifest;
        return WithLayer(manifest, systemId, layer =>
        {
            if (layer["bodies"] is JsonArray bodies)
            {
                // Index counts only the object entries of bodies, because the increment sits
                // behind the `is JsonObject` test and never runs for other nodes. Non-object
                // entries are kept without being counted. So an edit at Index 2 is the third
                // object, whatever else lies between.
                var drop = edits.Where(edit => !edit.IsRemoval).Select(edit => edit.Index).ToHashSet();
                var kept = new JsonArray();
                int bodyIndex = 0;
                foreach (var node in bodies)
                {
                    if (node is JsonObject && drop.Contains(bodyIndex++)) continue;
                    kept.Add(node?.DeepClone());
                }
                layer["bodies"] = kept;
            }
            if (layer["removedBodyIds"] is JsonArray removed)
            {
                var drop = edits.Where(edit => edit.IsRemoval).Select(edit => edit.Index).ToHashSet();
                var kept = new JsonArray();
                int removedIndex = 0;
                foreach (var node in removed)
                {
                    // The counter only moves for non-empty strings, matching how removal indexes
                    // are assigned. Empty strings and non-string nodes are copied through and do
                    // not shift later indexes.
                    if (node is JsonValue value && value.TryGetValue(out string? text) && text.Length > 0
                        && drop.Contains(removedIndex++)) continue;
                    kept.Add(node?.DeepClone());
                }
                layer["removedBodyIds"] = kept;
            }
        });
    }

    /// <summary>Whether this layer's bodies list materialises the whole system: placement layers, and an
    /// explicit replaceBodies=true.</summary>
    public static bool WritesWholeSystem(JsonObject? layer) =>
        layer is null ? false : layer["placement"] is not null
            || (layer["replaceBodies"] is JsonValue { } flag && flag.TryGetValue(out bool replace) && replace);

    /// <summary>The bodies the composition's removal closure would take along with this body.</summary>
    public static IReadOnlyList<BodyDef> RemovedWith(IReadOnlyList<BodyDef> bodies, string globalId)
    {
        var closure = StarSystemOverlayComposer.RemovalClosure(bodies, [globalId]);
        // The body itself is excluded, leaving just the bodies taken along with it.
        return [.. bodies.Where(body => body.Id != globalId && closure.Contains(body.Id))];
    }

    /// <summary>Removes one composed body with its removal closure: an incremental layer drops its own edits
    /// of those bodies, and a removal is recorded for base bodies and for whole-system layers.</summary>
    public static ModManifest RemoveBody(ModManifest manifest, string systemId, string globalId,
                                         IReadOnlyList<BodyDef> composedBodies, IReadOnlyList<BodyDef> baseBodies)
    {
        string? local = LocalIdIn(systemId, globalId);
        if (local is null) return manifest;
        // The body is added explicitly, so its own edits go even if the closure omits it.
        var family = StarSystemOverlayComposer.RemovalClosure(composedBodies, [globalId]);
        family.Add(globalId);
        return WithLayer(manifest, systemId, layer =>
        {
            bool whole = WritesWholeSystem(layer);
            if (!whole && layer["bodies"] is JsonArray layered)
                for (int i = layered.Count - 1; i >= 0; i--)
                    if ((layered[i]?["id"] as JsonValue)?.ToString() is { } id && family.Contains(GlobalId(systemId, id)))
                        layered.RemoveAt(i);
            // An incremental layer only records removals of base bodies.
            if (!whole && !baseBodies.Any(body => body.Id == globalId)) return;
            var removed = layer["removedBodyIds"] is JsonArray existing ? existing
                        : new JsonArray();
            // Only the chosen body's local id is recorded, once. The rest of the closure is not
            // listed.
            if (!removed.Any(node => (node as JsonValue)?.ToString() == local)) removed.Add(local);
            layer["removedBodyIds"] = removed;
        });
    }

    /// <summary>Puts back an earlier removal by this mod: the record goes, and a whole-system list regains
    /// the base bodies of the removal closure that it does not list yet.</summary>
    public static ModManifest RestoreBody(ModManifest manifest, string systemId, string globalId,
                                          IReadOnlyList<BodyDef> baseBodies)
    {
        string? local = LocalIdIn(systemId, globalId);
        if (local is null) return manifest;
        return WithLayer(manifest, systemId, layer =>
        {
            if (layer["removedBodyIds"] is JsonArray removed)
                for (int i = removed.Count - 1; i >= 0; i--)
                    if ((removed[i] as JsonValue)?.ToString() == local) removed.RemoveAt(i);
            if (!WritesWholeSystem(layer)) return;
            var bodies = layer["bodies"] as JsonArray ?? [];
            var present = new HashSet<string>(StringComparer.Ordinal);
            foreach (var node in bodies)
                if ((node?["id"] as JsonValue)?.ToString() is { } value) present.Add(GlobalId(systemId, value));
            // If the body is already listed, nothing is added back, though its removal record has
            // still been cleared.
            if (present.Contains(globalId)) return;
            // The closure is taken over the base bodies, and missing members are appended at the
            // end of the list in base order.
            var closure = StarSystemOverlayComposer.RemovalClosure(baseBodies, [globalId]);
            foreach (var body in baseBodies)
                if (closure.Contains(body.Id) && !present.Contains(body.Id))
                    bodies.Add(Localize(BodyDefCodec.ToJson(body), systemId));
            layer["bodies"] = bodies;
        });
    }

    /// <summary>The editable star location as text: galactic longitude in degrees and light-years from the
    /// core.</summary>
    public static (string Longitude, string Distance) PlacementText(Vec2D position) =>
        (GalacticProjection.LongitudeOf(position).ToString("0.#######", CultureInfo.InvariantCulture),
         position.Length.ToString("0.######", CultureInfo.InvariantCulture));

    /// <summary>Converts the location fields into projected light-years. When neither field changed, the
    /// stored position is kept exactly.</summary>
    public static bool TryEditedPlacement(Vec2D current, string longitudeText, string distanceText,
                                          out JsonObject placement, out string error)
    {
        // Change is detected against the exact text PlacementText would show. An untouched field
        // therefore keeps its full-precision value, not the rounded text. For example, an
        // unchanged distance uses current.Length rather than the parsed six-decimal string.
        var (currentLongitude, currentDistance) = PlacementText(current);
        bool changedLongitude = longitudeText.Trim() != currentLongitude;
        bool changedDistance = distanceText.Trim() != currentDistance;
        double longitude = GalacticProjection.LongitudeOf(current), distance = current.Length;
        // Prefilled with the current position, so placement holds a usable value even when an
        // error is returned.
        placement = new() { ["xLightYears"] = current.X, ["yLightYears"] = current.Y };
        error = "";
        if (changedLongitude && !TryFormNumber(longitudeText, out longitude))
        { error = Loc.T("Galactic longitude must be a number of degrees."); return false; }
        if (changedDistance && !TryFormNumber(distanceText, out distance))
        { error = Loc.T("Distance must be a number of light-years."); return false; }
        // Only distance is range-checked: above 0 and at most 1e13 light-years. Longitude may be
        // any finite number.
        if (changedDistance && (distance <= 0 || distance > 1.0e13))
        { error = Loc.T("Distance must be more than 0 and inside the universe."); return false; }
        // With neither field changed, placement keeps the stored X and Y exactly, so reopening and
        // saving never moves the star through the projection.
        if (!changedLongitude && !changedDistance) return true;
        var projected = GalacticProjection.FromGalactic(longitude, 0, distance);
        placement = new() { ["xLightYears"] = projected.X, ["yLightYears"] = projected.Y };
        return true;
    }
}
