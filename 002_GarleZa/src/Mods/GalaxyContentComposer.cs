using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;

namespace GarleZa.Mods;

/// <summary>
/// What mods did to the galaxy: the star systems they edited, where - if anywhere - a new world starts,
/// and the deep-sky layer, composed into one overlay the host then takes into possession.
/// </summary>
public static class GalaxyContentComposer
{
    /// <param name="earlier">
    /// Layers earlier load plans added, by the system they edited. A
    /// catalogue that no longer holds such a system is valid when one of them added it.
    /// </param>
    /// <param name="tolerant">
    /// A system that is legitimately not in this version's galaxy is dropped with a
    /// warning instead of failing the load. A standalone mod still fails on a miss, which is what an
    /// author testing their own file wants.
    /// </param>
    public static Staged Stage(ModManifest manifest, string modDirectory,
        IReadOnlyDictionary<string, List<StarSystemLayer>> earlier, CodecErrors errors, bool tolerant = false,
        DeepSkyComposer? deepSky = null)
    {
        var staged = new Staged();

        // ReadDeepSky yields null when any deep-sky section reported an error. Those errors are
        // already in errors and nothing is staged, so the missing-composer throw only fires for
        // sections that read cleanly.
        if (manifest.HasDeepSky && ReadDeepSky(manifest, errors) is { } deepSkyLayer)
        {
            // A data-only host has no DeepSkyComposer and no deep-sky section to stage - passing
            // one means the caller decided otherwise, which is a programming error, not a content error.
            if (deepSky is null) throw new InvalidOperationException("Pass a DeepSkyComposer to stage deep-sky edits.");
            staged.DeepSky = deepSky.Stage(deepSkyLayer, errors, tolerant);
            staged.Warnings.AddRange(staged.DeepSky.Warnings);
        }

        var seenSystems = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < manifest.StarSystems.Count; i++)
        {
            string where = $"{manifest.Id}/starSystems[{i}]";
            if (manifest.StarSystems[i] is not JsonObject json) { errors.Add(where + " not an object"); continue; }
            var layer = StarSystemLayerCodec.TryFromJson(json, manifest.Id, where, errors);
            if (layer is null) continue;

            // Bodies, moons and frozen records are leaves that may live in a sidecar of their own -
            // resolved here, where the mod's files are known, so everything downstream (validation,
            // surveys, the staged overlay) sees only inline JSON.
            for (int bodyIndex = 0; bodyIndex < layer.Bodies.Count; bodyIndex++)
                BodyDefCodec.ResolveSidecarRefs(layer.Bodies[bodyIndex],
                    file => ModManager.ReadTextAsset(modDirectory, file), $"{where}/bodies[{bodyIndex}]", errors);
            for (int frozenIndex = 0; frozenIndex < (layer.FrozenBodies?.Count ?? 0); frozenIndex++)
                BodyDefCodec.ResolveSidecarRefs(layer.FrozenBodies![frozenIndex],
                    file => ModManager.ReadTextAsset(modDirectory, file), $"{where}/frozenBodies[{frozenIndex}]", errors);

            // Only the first edit of a system is staged; a repeat is reported and skipped. The
            // check follows sidecar resolution, so a repeat's sidecar errors are reported too.
            if (!seenSystems.Add(layer.SystemId))
            {
                errors.Add(where + ": '" + layer.SystemId + "' is edited twice in this mod");
                continue;
            }
            // The id is recorded as seen before this check, so a second 'sol' entry reports as
            // edited twice.
            if (layer.SystemId == "sol")
            {
                // Home bodies keep their own codec, path and sparse source blame.
                errors.Add(where + ": the home system is edited through 'bodies', not 'starSystems'");
                continue;
            }

            // Deep-sky derived ids count as existing here because the embedded catalogue cannot
            // hold them; the composer judges them later.
            bool exists = GalacticCatalog.Embedded.TryById(layer.SystemId) is not null
                          || DependsOnDeepSky(layer.SystemId);
            // Only an earlier layer that adds the system makes it count; an earlier plain edit of
            // an absent system does not.
            bool addedEarlier = earlier.TryGetValue(layer.SystemId, out List<StarSystemLayer>? adds)
                                && adds.Exists(l => l.AddsSystem);
            if (layer.AddsSystem)
            {
                // These errors do not skip the layer: it is still staged, and the load is judged
                // by what errors holds.
                if (addedEarlier) errors.Add(where + ": another selected mod already adds '" + layer.SystemId + "'");
                else if (exists) errors.Add(where + ": '" + layer.SystemId + "' already exists; edit it without a placement");
                else if (ModIdentity.ValidateId(layer.SystemId) is { } reason)
                    errors.Add(where + ": a new system id must look like author.name (" + reason + ")");
            }
            else if (!exists && !addedEarlier)
            {
                // Tolerant mode leaves the layer out with a warning; strict mode reports it and
                // still stages it.
                if (tolerant) { staged.Warnings.Add(StarGone(manifest.Id, layer.SystemId)); continue; }
                errors.Add(where + ": no star system has the id '" + layer.SystemId + "'");
            }
            staged.Layers.Add(layer);
        }

        staged.Start = StarSystemLayerCodec.TryReadStart(manifest.Start, manifest.Id, errors);
        return staged;
    }

    /// <summary>
    /// Star-system pictures for the pack prepare's staged edits, by the id their source would
    /// have in the merged catalogue. The walk reads exactly the bodies the composition starts from - each
    /// edited system's last whole-system picture, then the layers written on top.
    /// </summary>
    public static Dictionary<string, Catalogs.BodyArtSource> PictureSources(
        GalaxyOverlay overlay, IReadOnlyDictionary<string, string> modDirectories)
    {
        var sources = new Dictionary<string, Catalogs.BodyArtSource>(StringComparer.Ordinal);

        // The file names each body's picture layers claim, accumulated like the fields: the source
        // a download carries is the whole body, not the one file its newest writer named.
        var named = new Dictionary<string, Dictionary<BodyArtFile, string>>(StringComparer.Ordinal);

        void Apply(StarSystemLayer layer, IReadOnlyList<JsonObject> bodies)
        {
            foreach (JsonObject patch in bodies)
            {
                if (patch["id"] is not JsonValue idValue || idValue.ToString() is not string localId
                    || !StarSystemOverlayComposer.IsValidLocalId(localId))
                    continue;
                if (!BodyArtFiles.PatchTouchesAny(patch))
                    continue;
                string global = StarSystemBodyIds.Body(layer.SystemId, localId);
                sources.TryGetValue(global, out Catalogs.BodyArtSource? ancestor);
                named.TryGetValue(global, out Dictionary<BodyArtFile, string>? before);
                var source = Catalogs.BodyArtSource.Patched(
                    ancestor, patch, modDirectories[layer.SourceId], file => before is not null && before.TryGetValue(file, out string? name) ? name : null);
                // When Patched returns null, any earlier source for the body is dropped rather
                // than kept.
                if (source is not null) sources[global] = source; else sources.Remove(global);

                // Now THIS patch's own file names - what a LATER patch's inherit-or-not is checked against.
                var record = before ?? (named[global] = new Dictionary<BodyArtFile, string>());
                foreach (BodyArtFile field in BodyArtFiles.All)
                    switch (BodyArtFiles.EffectOf(patch, field))
                    {
                        case BodyArtFiles.PatchEffect.Sets: if (BodyArtFiles.Reference(patch, field) is string placed) record[field] = placed; break;
                        case BodyArtFiles.PatchEffect.Clears: record.Remove(field); break;
                    }
            }
        }

        foreach (string systemId in overlay.EditedSystemIds)
        {
            IReadOnlyList<StarSystemLayer> layers = overlay.LayersFor(systemId);
            // Index of the last whole-system write, or 0 when there is none. For example, layers
            // [patch, whole, patch, whole, patch] give 3, and only layers 3 and 4 are walked.
            int lastWhole = 0;
            for (int i = 0; i < layers.Count; i++) if (layers[i].WritesWholeSystem) lastWhole = i;

            // With no layers, or with no whole write at lastWhole, the frozen record chosen by
            // FrozenLayer is the starting point; -1 means there is none.
            int frozenSource = layers.Count > 0 && layers[lastWhole].WritesWholeSystem
                ? -1 // a whole write froze no record the patched bodies are relative to
                : StarSystemOverlayComposer.FrozenLayer(layers);
            // Frozen bodies go first so their names are the ones the layers after them inherit or
            // replace.
            if (frozenSource >= 0) Apply(layers[frozenSource], layers[frozenSource].FrozenBodies!);
            for (int i = lastWhole; i < layers.Count; i++) Apply(layers[i], layers[i].Bodies);
        }
        return sources;
    }

    /// <summary>The deep-sky layer the manifest declares, or null when a section failed to read or
    /// adds an id that does not look like author.name.</summary>
    public static DeepSkyLayer? ReadDeepSky(ModManifest manifest, CodecErrors errors)
    {
        DeepSkyEdits Read(DeepSkyKind kind)
        {
            string key = DeepSkyLayerCodec.SectionKey(kind);
            var edits = DeepSkyLayerCodec.TryRead(manifest.DeepSkySection(kind), kind,
                manifest.Id + "/" + key, errors);
            // A failed section reads as empty so the other sections still run and report.
            if (edits is null) return DeepSkyEdits.Empty;
            foreach (JsonObject added in edits.Added)
            {
                string id = DeepSkyLayerCodec.IdOf(added);
                if (ModIdentity.ValidateId(id) is { } reason)
                    errors.Add($"{manifest.Id}/{key}: a new {DeepSkyLayerCodec.Noun(kind)} id must look like author.name ({reason})");
            }
            return edits;
        }

        // Counting errors instead of tracking each section lets all three sections read and report
        // before any failure nulls the whole layer. This includes an added id that fails
        // ValidateId.
        int issuesBefore = errors.Count;
        var layer = new DeepSkyLayer { SourceId = manifest.Id,
            Nebulae = Read(DeepSkyKind.Nebula), Clusters = Read(DeepSkyKind.Cluster), Galaxies = Read(DeepSkyKind.Galaxy) };
        return errors.Count > issuesBefore ? null : layer;
    }

    /// <summary>Deep-sky derived feature ids are <c>cl:</c>/<c>gx:</c>/<c>core-</c>; they exist only after composition,
    /// so their mere presence in a patch cannot be judged against the base catalogue. Allowed through: the
    /// composer checks presence once the cluster is known.</summary>
    public static bool DependsOnDeepSky(string systemId) =>
        systemId.StartsWith("cl:", StringComparison.Ordinal) || systemId.StartsWith("gx:", StringComparison.Ordinal)
        || systemId.StartsWith("core-", StringComparison.Ordinal);

    /// <summary>
    /// Judges a composed overlay in the form the CLI's badge reports: the first problem with the mod
    /// that owns it.
    /// </summary>
    public static Outcome Validate(GalaxyOverlay overlay, IReadOnlyDictionary<string, BodyDef> homeBodies,
        IReadOnlyDictionary<string, StructureDef> structures, bool tolerant = false)
    {
        // The derived feature set has to be live for every judgment below (placement size, moon presence):
        // an overlay built elsewhere never opened the seam, so its ids would not resolve here.
        using var derived = DeepSkyCatalog.Use(overlay.DeepSky);
        // Both paths run inside the using scope, so the derived deep-sky set stays live for every
        // check.
        return tolerant ? Tolerate(overlay, homeBodies, structures) : Strict(overlay, homeBodies, structures);
    }

    private static Outcome Strict(GalaxyOverlay overlay, IReadOnlyDictionary<string, BodyDef> homeBodies,
        IReadOnlyDictionary<string, StructureDef> structures)
    {
        Outcome Fail(string modId, string error) =>
            new() { Overlay = overlay, Failure = (modId, modId + ": " + error) };

        foreach (string systemId in overlay.EditedSystemIds)
        {
            IReadOnlyList<StarSystemLayer> layers = overlay.LayersFor(systemId);
            var system = overlay.Catalog.TryById(systemId);
            // Blame for a missing system falls on the first layer that edits it.
            if (system is null) return Fail(layers[0].SourceId, "star system '" + systemId + "' cannot be found");

            var composition = overlay.Build(system, StarSystemContent.BaseCatalog);
            if (composition.Bodies is null) return Fail(composition.BlameSourceId ?? layers[^1].SourceId, composition.Error!);

            // Crowding is checked once per adding layer; the first one that fails is blamed.
            foreach (StarSystemLayer layer in layers)
                if (layer.AddsSystem)
                {
                    string? crowded = GalaxyPlacementCheck.Crowding(system, overlay);
                    if (crowded is not null) return Fail(layer.SourceId, system.Name + " " + crowded);
                }
        }
        // The start is judged only after every edited system passed, so a system failure is
        // reported first.
        StartLocation? start = overlay.Start;
        if (start is not null && StartIssue(overlay, start, homeBodies, structures) is { } issue)
            return Fail(start.SourceId, issue);
        return new Outcome { Overlay = overlay, Notes = overlay.SphereNotes };
    }

    /// <summary>
    /// Offline: a mod keeps working as the galaxy grows, so one edit that no
    /// longer applies is set aside with a warning rather than sinking the whole plan. Edits go
    /// first, then layers that edit nothing at all, then the starting place.
    /// </summary>
    private static Outcome Tolerate(GalaxyOverlay overlay, IReadOnlyDictionary<string, BodyDef> homeBodies,
        IReadOnlyDictionary<string, StructureDef> structures)
    {
        var warnings = new List<string>();
        var pruned = new Dictionary<string, IReadOnlyList<StarSystemLayer>>(StringComparer.Ordinal);
        bool changed = false;
        foreach (string systemId in overlay.EditedSystemIds)
        {
            // A copy, so pruning never changes the overlay's own layer list.
            var layers = new List<StarSystemLayer>(overlay.LayersFor(systemId));
            // Every pass either breaks or removes the blamed layer, so the loop runs at most once
            // per layer.
            while (layers.Count > 0)
            {
                // No base star for this id, so every layer's edits are warned about and discarded.
                StarSystemDef? unedited = GalaxyOverlay.UneditedStar(systemId, layers, overlay.BaseCatalog);
                if (unedited is null) { foreach (StarSystemLayer gone in layers) warnings.Add(StarGone(gone.SourceId, systemId)); layers.Clear(); break; }
                var composition = GalaxyOverlay.ComposeSystem(unedited, layers, StarSystemContent.BaseCatalog, tolerant: true);
                string systemName = unedited.Name;
                // The last layer that sets a name wins; otherwise the base name is used in
                // warnings.
                foreach (StarSystemLayer named in layers) systemName = named.Name ?? systemName;
                foreach (StarSystemEditDrop drop in composition.Dropped)
                {
                    // A removal of a group gone from the galaxy is already gone: nothing to warn about.
                    if (drop.IsRemoval && drop.Orphaned) continue;
                    warnings.Add(Dropped(drop, systemName));
                }
                if (composition.Dropped.Count > 0)
                {
                    // Removed edits stay out of the pruned list even when this pass composes.
                    layers = StarSystemOverlayComposer.WithoutDropped(layers, composition.Dropped);
                    changed = true;
                }
                if (composition.Bodies is not null) break;
                warnings.Add(layers[composition.BlameLayer].SourceId + ": its changes to " + systemName
                             + " no longer fit this version of the galaxy and were left out.");
                layers.RemoveAt(composition.BlameLayer);
                changed = true;
            }
            if (layers.Count > 0) pruned[systemId] = layers;
            else changed = true; // a system whose edits all went lost its dependency - the plan changed
        }
        var surviving = changed ? overlay.WithLayers(pruned, overlay.Start) : overlay;
        StartLocation? start = surviving.Start;
        // The start is judged against the pruned overlay, so a start on a body whose edits were
        // just dropped is dropped as well.
        if (start is not null && StartIssue(surviving, start, homeBodies, structures) is { } issue)
        {
            warnings.Add(start.SourceId + ": its starting place is not available any more (" + issue
                         + "), so new worlds start at the usual launch site.");
            surviving = overlay.WithLayers(pruned, null);
        }
        return new Outcome { Overlay = surviving, Warnings = warnings, Notes = surviving.SphereNotes };
    }

    private static string StarGone(string modId, string systemId) =>
        modId + ": star system '" + systemId + "' is not in this version of the galaxy, so its changes to it were left out.";

    private static string Dropped(StarSystemEditDrop drop, string systemName)
    {
        string name = drop.Name ?? drop.LocalId;
        if (drop.IsRemoval) return $"{drop.SourceId}: the removal of '{name}' from {systemName} was left out.";
        return drop.Orphaned
            ? $"{drop.SourceId}: {systemName} has no '{name}' in this version of the galaxy, so its changes to it were left out."
            : $"{drop.SourceId}: its changes to '{name}' in {systemName} no longer fit and were left out.";
    }

    /// <summary>
    /// Where a chosen world may start, or null. Shared with the editor's
    /// preview so the one legality rule has one home.
    /// </summary>
    public static string? StartIssue(GalaxyOverlay overlay, StartLocation start,
        IReadOnlyDictionary<string, BodyDef> homeBodies, IReadOnlyDictionary<string, StructureDef> structures)
    {
        BodyDef? body;
        // Home bodies are looked up by the local BodyId; other systems are matched by
        // GlobalBodyId.
        if (start.SystemId == "sol")
            homeBodies.TryGetValue(start.BodyId, out body);
        else
        {
            var system = overlay.Catalog.TryById(start.SystemId);
            if (system is null) return "start system '" + start.SystemId + "' cannot be found";
            var bodies = StarSystemContent.BuildCatalog(system, overlay);
            // When the built catalogue lists an id more than once, the later entry is the one
            // judged.
            body = bodies.LastOrDefault(b => b.Id == start.GlobalBodyId);
        }
        if (body is null) return "start body '" + start.BodyId + "' is not in '" + start.SystemId + "'";
        if (!StartLocation.CanStartOn(body))
            return "start body '" + start.BodyId + "' must be a solid planet or moon";
        // A structure must exist and stand on the start body itself, compared by global id.
        if (start.StructureId is string structureId
            && (!structures.TryGetValue(structureId, out StructureDef? structure) || structure.BodyId != start.GlobalBodyId))
            return "start structure '" + structureId + "' must stand on '" + start.BodyId + "'";
        return null;
    }

    /// <summary>Star-scale edits read but not yet applied, the starting place and the deep-sky composition.</summary>
    public sealed class Staged
    {
        public List<StarSystemLayer> Layers { get; } = new();
        public StartLocation? Start { get; set; }

        /// <summary>The deep-sky composition, or null.</summary>
        public DeepSkyComposer.Staged? DeepSky { get; set; }

        /// <summary>Edits this version of the galaxy turns out not to fit - dropped with a warning instead of
        /// sinking the load.</summary>
        public List<string> Warnings { get; } = new();
    }

    public sealed class Outcome
    {
        public required GalaxyOverlay Overlay { get; init; }

        /// <summary>The (modId, error) pair of the first problem, or null.</summary>
        public (string ModId, string Error)? Failure { get; init; }

        /// <summary>Lines to log - left out changes and a dropped start.</summary>
        public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
    }
}
