/*
 * Builds the game's catalogs (parts, bodies, structures, asteroids, HUD windows, skins, appearance
 * styles, shaders and the galaxy overlay) from stock content plus a selected list of installed
 * mods. Every public entry point goes through Prepare, which first checks the selection itself and
 * then calls TryApplyAll repeatedly. Each pass either returns a report or names one mod to reject,
 * and the next pass runs without that mod. A pass stages each mod into local lists and skips mods
 * with errors. It merges the rest into shared dictionaries in load order, then validates the
 * combined result. Writing to the global Catalogs and AppliedSnapshot happens later, in a closure
 * that Publish runs at most once.
 */
namespace GarleZa.Mods;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Assets;
using GarleZa.Core.Asteroids;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Hud;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Mods.Codec;

/// <summary>
/// Merges several mods, in load order, into the game's catalogs.
/// A mod that fails is rejected and the remaining selection is composed again.
/// </summary>
public static class ModManager
{
    public const int MaxAsteroidsPerMod = 160;
    /// <summary>
    /// Cap on the merged asteroid count. It is checked after invalid asteroids and vessel-id
    /// clashes have been dropped. Extra asteroids are trimmed by AsteroidComposer.TrimToWorldCap,
    /// and their ids are reported as one parse error.
    /// </summary>
    public const int MaxAsteroidsPerWorld = 256;

    /// <summary>
    /// Holds the (id, version) pairs of the mods applied by the last publication. Only the
    /// publication closure and DisableAll assign it, so after a Prepare call it keeps its old value
    /// until Publish runs.
    /// </summary>
    public static IReadOnlyList<(string, string)> AppliedSnapshot { get; private set; } = Array.Empty<(string, string)>();

    /// <summary>
    /// Tolerant mode. An id with zero or several installed copies is not an error here, and a
    /// failing mod is only skipped. The catalogs are published at once, even when some mods
    /// reported errors.
    /// </summary>
    public static ApplyReport ApplyAll(IReadOnlyList<InstalledMod> installed, IReadOnlyList<string> enabledIds)
    {
        return Compose(installed, enabledIds, true, false);
    }

    /// <summary>
    /// Same composition as ApplyAll, but publish is false. No publication closure is built, so only
    /// the report comes back and global state is untouched.
    /// </summary>
    public static ApplyReport ValidateAll(IReadOnlyList<InstalledMod> installed, IReadOnlyList<string> enabledIds)
    {
        return Compose(installed, enabledIds, false, false);
    }

    /// <summary>
    /// Exact mode. Each id must match exactly one installed manifest, some dropped content becomes
    /// parse errors, and any parse error stops publication.
    /// </summary>
    public static ApplyReport ApplyExact(IReadOnlyList<InstalledMod> installed, IReadOnlyList<string> selectedIds)
    {
        return Compose(installed, selectedIds, true, true);
    }

    /// <summary>
    /// Dry run of ApplyExact. It produces the same errors and warnings but never publishes.
    /// </summary>
    public static ApplyReport ValidateExact(IReadOnlyList<InstalledMod> installed, IReadOnlyList<string> selectedIds)
    {
        return Compose(installed, selectedIds, false, true);
    }

    /// <summary>
    /// Builds the publication closure without running it. The caller must pass the result to
    /// Publish for the catalogs to change.
    /// </summary>
    public static PreparedApply PrepareExact(IReadOnlyList<InstalledMod> installed, IReadOnlyList<string> selectedIds)
    {
        return Prepare(installed, selectedIds, true, true);
    }

    /// <summary>
    /// Tolerant preparation that also calls PrepareUniverse on the report's galaxy overlay before
    /// handing the result back for a later Publish.
    /// </summary>
    public static PreparedApply PrepareAll(IReadOnlyList<InstalledMod> installed, IReadOnlyList<string> enabledIds)
    {
        PreparedApply prepared = Prepare(installed, enabledIds, true, false);
        prepared.Report.Galaxy.PrepareUniverse();
        return prepared;
    }

    /// <summary>
    /// Interlocked.Exchange takes the action and leaves null in its place in one atomic step.
    /// Repeated or concurrent calls therefore run the publication at most once. When the action is
    /// null (validation-only runs, selection errors, or exact runs with errors), this just returns
    /// the report.
    /// </summary>
    public static ApplyReport Publish(PreparedApply prepared)
    {
        Interlocked.Exchange(ref prepared.PublishAction, null)?.Invoke();
        return prepared.Report;
    }

    /// <summary>
    /// Prepare followed directly by Publish. This is how the four Apply/Validate wrappers get their
    /// reports.
    /// </summary>
    private static ApplyReport Compose(IReadOnlyList<InstalledMod> installed, IReadOnlyList<string> enabledIds, bool publish, bool exact = false)
    {
        return Publish(Prepare(installed, enabledIds, publish, exact));
    }

    private static PreparedApply Prepare(IReadOnlyList<InstalledMod> installed, IReadOnlyList<string> enabledIds, bool publish, bool exact = false)
    {
        // Tracks ids already seen, so that repeats in the selection can be reported.
        var selected = new HashSet<string>();
        var errors = new List<string>();
        foreach (string id in enabledIds)
        {
            // HashSet.Add returns false on a repeat: ["a", "b", "a"] gives one error, for the
            // second "a". Matching still runs for that repeat, so identity errors of its copies
            // are added again.
            if (!selected.Add(id))
            {
                errors.Add(Loc.F("Mod '{0}' is selected more than once.", id));
            }
            List<InstalledMod> matches = installed.Where(mod => mod.Manifest.Id == id).ToList();
            // In exact mode, both a missing id (0 copies) and an ambiguous one (2 or more copies)
            // fail.
            if (exact && matches.Count != 1)
            {
                errors.Add(Loc.F("Mod '{0}' must resolve to one exact installed copy.", id));
            }
            foreach (InstalledMod match in matches)
            {
                // An identity problem is reported for every installed copy carrying the id, in
                // both modes.
                if (match.IdentityError != null)
                {
                    errors.Add(match.IdentityError);
                }
            }
        }
        // This counts installed copies rather than selected ids. Two installed copies of one
        // selected replacing mod therefore also trigger this error.
        if (installed.Count(mod => selected.Contains(mod.Manifest.Id) && mod.Manifest.ReplaceSolarSystem) > 1)
        {
            errors.Add(Loc.T("Choose only one replacement solar system for this world."));
        }
        // Any selection error stops before composing anything. The report has empty lists, its
        // other fields keep their defaults, and there is no publication action.
        if (errors.Count > 0)
        {
            return new PreparedApply(new ApplyReport
            {
                AppliedModIds = Array.Empty<string>(),
                ShadowedIds = Array.Empty<string>(),
                ParseErrors = errors,
                ModStatuses = Array.Empty<ModApplyStatus>(),
            }, null);
        }

        // Maps a rejected mod's id to the message that rejected it. It gains exactly one entry per
        // failed pass.
        var rejected = new Dictionary<string, string>();
        // Every failure site in TryApplyAll names a mod that is not already in rejected. So Add
        // never throws on a duplicate, and the loop ends after at most one extra pass per composed
        // mod.
        while (true)
        {
            ApplyReport report = TryApplyAll(installed, enabledIds, rejected, publish, exact, out (string, string)? failure, out Action publication);
            if (report != null)
            {
                return new PreparedApply(report, publication);
            }
            rejected.Add(failure.Value.Item1, failure.Value.Item2);
        }
    }

    /// <summary>
    /// Describes a manifest's galaxy for the ignored-empty-galaxy warning. For a universe with seed
    /// 42 it gives "its generated universe (seed 42)".
    /// </summary>
    private static string GalaxyKind(ModManifest manifest)
    {
        UniverseSpec universe = manifest.Universe;
        if (universe is null)
        {
            return "an empty galaxy";
        }
        return $"its generated universe (seed {universe.Seed})";
    }

    /// <summary>
    /// Returns the report on success. On a blocking problem it returns null and sets failure to
    /// (mod id, message), so that Prepare rejects that mod and retries. Publication stays null
    /// unless this run should publish.
    /// </summary>
    private static ApplyReport TryApplyAll(
        IReadOnlyList<InstalledMod> installed,
        IReadOnlyList<string> enabledIds,
        IReadOnlyDictionary<string, string> rejected,
        bool publish,
        bool exact,
        out (string, string)? failure,
        out Action publication)
    {
        failure = null;
        publication = null;
        // Gives the load order. Later mods overwrite earlier ones in every merge dictionary below,
        // so the last mod wins each id.
        IReadOnlyList<InstalledMod> ordered = BodyCatalogComposition.Ordered(installed, enabledIds);
        var bodyOwners = new Dictionary<string, string>();
        // Takes the first replacing mod not yet rejected. Once it is rejected, the next pass falls
        // back to the stock solar system.
        InstalledMod replacement = ordered.FirstOrDefault(mod => mod.Manifest.ReplaceSolarSystem && !rejected.ContainsKey(mod.Manifest.Id));
        // Without a replacement, "earth" is the home body used for protection checks and reported
        // in the result.
        string homeBodyId = replacement?.Manifest.HomeBodyId ?? "earth";
        // Only the first non-rejected empty-galaxy mod takes effect. Other empty-galaxy mods with
        // a different universe get a warning further down.
        InstalledMod emptyGalaxy = ordered.FirstOrDefault(mod => mod.Manifest.EmptyGalaxy && !rejected.ContainsKey(mod.Manifest.Id));

        // Stock parts are seeded first, so mod parts with the same id replace them and are counted
        // as shadowed.
        var parts = new Dictionary<string, PartDef>();
        foreach (PartDef stockPart in PartCatalog.StockAll)
        {
            parts[stockPart.Id] = stockPart;
        }

        var mergedBodies = new Dictionary<string, BodyDef>();
        // A replacing solar system starts bodies, structures and asteroids from nothing instead of
        // from stock.
        IReadOnlyList<BodyDef> baseBodies = replacement != null ? Array.Empty<BodyDef>() : SolarSystem.DefaultCatalog();
        foreach (BodyDef baseBody in baseBodies)
        {
            mergedBodies[baseBody.Id] = baseBody;
        }

        var mergedStructures = new Dictionary<string, StructureDef>();
        IEnumerable<StructureDef> baseStructures = replacement != null ? Array.Empty<StructureDef>() : Catalogs.StockStructures.All;
        foreach (StructureDef baseStructure in baseStructures)
        {
            mergedStructures[baseStructure.Id] = baseStructure;
        }

        // The asteroid map keeps insertion order and compares ids ordinally, unlike most of the
        // other maps here.
        var mergedAsteroids = new OrderedDictionary<string, AsteroidPlacement>(StringComparer.Ordinal);
        IReadOnlyList<AsteroidPlacement> baseAsteroids = replacement != null ? Array.Empty<AsteroidPlacement>() : Catalogs.StockAsteroids.All;
        foreach (AsteroidPlacement baseAsteroid in baseAsteroids)
        {
            mergedAsteroids[baseAsteroid.Id] = baseAsteroid;
        }

        var asteroidSources = new Dictionary<string, string>(StringComparer.Ordinal);
        var hudWindowsById = new OrderedDictionary<string, CustomInstrumentDef>(StringComparer.Ordinal);
        var hudWarnings = new List<string>();
        // Computed once from the base asteroid set, before any mod is applied, and then shared
        // with asteroid staging and applying.
        Dictionary<string, string> inheritedVesselIds = AsteroidComposer.InheritedVesselIds(mergedAsteroids.Values);
        var shadowed = new List<string>();
        var parseErrors = new List<string>();
        var appliedSkins = new List<(PartSkinDef, string)>();
        var appliedStyles = new List<(PartAppearanceStyleDef, string)>();
        var skinSources = new Dictionary<string, string>();
        var appearanceSources = new Dictionary<string, string>();
        var mergedShaders = new SortedDictionary<string, Catalogs.ShaderSource>(StringComparer.Ordinal);
        // Raw PNG bytes. They are filled only when publishing and are decoded only at publication
        // or at the exact-mode check.
        var bodySprites = new Dictionary<string, byte[]>();
        var structureSources = new Dictionary<string, string>();
        var structureSprites = new Dictionary<string, byte[]>();
        var partSources = new Dictionary<string, Catalogs.PartArtSource>();
        var bodySources = new Dictionary<string, Catalogs.BodyArtSource>();
        var removedBodyIds = new HashSet<string>();
        var statuses = new List<ModApplyStatus>();
        // Maps a star system id to the layers from applied mods, in load order. It is passed to
        // later mods' staging and used by the empty-galaxy checks.
        var layers = new Dictionary<string, List<StarSystemLayer>>(StringComparer.Ordinal);
        var galaxyDirectories = new Dictionary<string, string>(StringComparer.Ordinal);
        // Shared across mods: the single start location and a deep-sky composer that is created
        // lazily from stock.
        StartLocation start = null;
        DeepSkyComposer deepSky = null;
        var leftOut = new List<string>();

        foreach (InstalledMod mod in ordered)
        {
            // A mod rejected in an earlier pass gets a not-applied status carrying its stored
            // message and is not staged again.
            if (rejected.TryGetValue(mod.Manifest.Id, out string rejection))
            {
                statuses.Add(new ModApplyStatus
                {
                    Id = mod.Manifest.Id,
                    Version = mod.Manifest.Version,
                    Applied = false,
                    Errors = new[] { rejection },
                });
                parseErrors.Add(rejection);
                continue;
            }

            // Collects this mod's problems. Any entry keeps all of its content out of the merge.
            var errors = new CodecErrors();
            var modParts = new List<PartDef>();
            var modBodies = new List<(BodyDef, bool, JsonObject)>();
            var modStructures = new List<StructureDef>();
            var modAsteroids = new List<AsteroidPlacement>();
            var hudNotes = new List<string>();
            List<CustomInstrumentDef> modHudWindows = HudWindowComposer.Stage(mod.Manifest, hudNotes);
            var modSkins = new List<PartSkinDef>();
            var modStyles = new List<PartAppearanceStyleDef>();
            var modShaders = new SortedDictionary<string, string>(StringComparer.Ordinal);
            GalaxyContentComposer.Staged staged = null;

            // Checked against bodies as merged by earlier mods, so a body added by an earlier mod
            // can also count as protected.
            foreach (string removedId in mod.Manifest.RemovedBodyIds)
            {
                if (mergedBodies.TryGetValue(removedId, out BodyDef removedBody) && BodyCatalogRemoval.IsProtected(removedBody, homeBodyId))
                {
                    errors.Add(mod.Manifest.Id + ": body '" + removedId + "' is a required simulation anchor and cannot be removed");
                }
            }

            // In this block the shown code writes only this mod's local lists. The shared
            // dictionaries are written only after the error check below.
            try
            {
                for (int index = 0; index < mod.Manifest.Parts.Count; index++)
                {
                    // A non-object entry is recorded with its index, such as "mymod: parts[2] not
                    // an object", and skipped.
                    if (mod.Manifest.Parts[index] is not JsonObject partJson)
                    {
                        errors.Add($"{mod.Manifest.Id}: parts[{index}] not an object");
                        continue;
                    }
                    PartDef part = PartDefCodec.TryFromJson(partJson, $"{mod.Manifest.Id}/parts[{index}]", errors);
                    if (part is not null)
                    {
                        modParts.Add(part);
                    }
                }

                for (int index = 0; index < mod.Manifest.Bodies.Count; index++)
                {
                    if (mod.Manifest.Bodies[index] is not JsonObject bodyJson)
                    {
                        errors.Add($"{mod.Manifest.Id}: bodies[{index}] not an object");
                        continue;
                    }
                    // The raw id is read before decoding, so a patch can target a body that
                    // already exists.
                    string bodyId = (bodyJson["id"] as JsonValue)?.ToString();
                    // Computed from the mod's own patch, not from the merged JSON. The merged JSON
                    // would carry the existing body's picture.
                    bool setsPicture = BodyPatchSetsPicture(bodyJson);
                    // The clone keeps later resolution from mutating the manifest's JSON. For an
                    // existing id, it is replaced by the patch merged over the serialized existing
                    // body.
                    JsonObject resolved = bodyJson.DeepClone().AsObject();
                    if (bodyId != null && mergedBodies.TryGetValue(bodyId, out BodyDef existing))
                    {
                        resolved = BodyDefCodec.MergeBodyOverride(BodyDefCodec.ToJson(existing), bodyJson);
                        // Water-map derivation applies only to overrides of existing bodies. It
                        // uses the picture file the patch references and ignores the out value.
                        if (DerivedWaterMap.ShouldDerive(bodyJson, resolved))
                        {
                            DerivedWaterMap.Apply(resolved, ReadReferencedPicture(mod.Directory, bodyJson), out _);
                        }
                    }
                    // Sidecar files are read through ReadTextAsset, which refuses paths outside
                    // the mod directory.
                    BodyDefCodec.ResolveSidecarRefs(resolved, file => ReadTextAsset(mod.Directory, file), $"{mod.Manifest.Id}/bodies[{index}]", errors);
                    BodyDef body = BodyDefCodec.TryFromJson(resolved, $"{mod.Manifest.Id}/bodies[{index}]", errors);
                    // ':' is reserved. Structure body ids of the form "system:body" are resolved
                    // against star systems further down.
                    if (body != null && body.Id.Contains(':'))
                    {
                        errors.Add($"{mod.Manifest.Id}: body id '{body.Id}' " + "must not contain ':'.");
                    }
                    else if (body != null)
                    {
                        // The original patch is kept with the decoded body, so art-file changes
                        // can be detected when merging.
                        modBodies.Add((body, setsPicture, bodyJson));
                    }
                }

                // Presets are decoded once per mod and shared by all of its structures.
                IReadOnlyDictionary<string, StructurePresetDef> presets = StructurePresets.DecodeModPresets(mod.Manifest, errors);
                for (int index = 0; index < mod.Manifest.Structures.Count; index++)
                {
                    if (mod.Manifest.Structures[index] is not JsonObject structureJson)
                    {
                        errors.Add($"{mod.Manifest.Id}: structures[{index}] not an object");
                        continue;
                    }
                    StructureDef structure = StructureDefCodec.TryFromJson(structureJson, $"{mod.Manifest.Id}/structures[{index}]", errors, presets);
                    if (structure is not null)
                    {
                        modStructures.Add(structure);
                    }
                }

                // Staging sees asteroids merged by earlier mods and the inherited vessel ids. The
                // result replaces the empty list created above.
                modAsteroids = AsteroidComposer.Stage(mod.Manifest, mergedAsteroids, inheritedVesselIds, errors);

                for (int index = 0; index < mod.Manifest.Skins.Count; index++)
                {
                    if (mod.Manifest.Skins[index] is not JsonObject skinJson)
                    {
                        errors.Add($"{mod.Manifest.Id}: skins[{index}] not an object");
                        continue;
                    }
                    PartSkinDef skin = PartSkinDefCodec.TryFromJson(skinJson, $"{mod.Manifest.Id}/skins[{index}]", errors);
                    if (skin is not null)
                    {
                        modSkins.Add(skin);
                    }
                }

                for (int index = 0; index < mod.Manifest.AppearanceStyles.Count; index++)
                {
                    if (mod.Manifest.AppearanceStyles[index] is not JsonObject styleJson)
                    {
                        errors.Add($"{mod.Manifest.Id}: " + $"appearanceStyles[{index}] not an object");
                        continue;
                    }
                    PartAppearanceStyleDef style = PartAppearanceStyleDefCodec.TryFromJson(styleJson, $"{mod.Manifest.Id}/appearanceStyles[{index}]", errors);
                    if (style is not null)
                    {
                        modStyles.Add(style);
                    }
                }

                // Shader problems go into a separate list first, then are copied into this mod's
                // errors.
                var shaderErrors = new List<string>();
                modShaders = ModShaders.ReadFolder(mod.Directory, mod.Manifest.Id, shaderErrors);
                foreach (string shaderError in shaderErrors)
                {
                    errors.Add(shaderError);
                }

                // The first mod with deep-sky content creates the composer from stock, and later
                // mods reuse it.
                if (mod.Manifest.HasDeepSky && deepSky is null)
                {
                    deepSky = DeepSkyComposer.FromStock();
                }
                staged = GalaxyContentComposer.Stage(mod.Manifest, mod.Directory, layers, errors, exact, deepSky);
                // start is set only by mods that passed. So a failed mod's start never blocks
                // another mod, but two passing starts do.
                if (staged.Start != null && start != null)
                {
                    errors.Add(mod.Manifest.Id + ": '" + start.SourceId + "' already sets where worlds start; select only one start.");
                }

                // An emptied galaxy leaves no stock deep sky. Any deep-sky edit is an error,
                // worded differently when it comes from the emptying mod itself.
                if (emptyGalaxy != null)
                {
                    if (mod.Manifest.HasDeepSky)
                    {
                        errors.Add(ReferenceEquals(mod, emptyGalaxy)
                            ? mod.Manifest.Id + ": a mod with \"galaxy\": \"empty\" has no deep sky to edit; add star systems instead."
                            : mod.Manifest.Id + ": '" + emptyGalaxy.Manifest.Id + "' empties the galaxy, so this mod's nebula, cluster and galaxy changes cannot load.");
                    }
                    // A layer that edits a system, rather than adding one, is allowed only if an
                    // earlier applied mod added that system.
                    foreach (StarSystemLayer layer in staged.Layers)
                    {
                        if (layer.AddsSystem)
                        {
                            continue;
                        }
                        if (layers.TryGetValue(layer.SystemId, out List<StarSystemLayer> existingLayers) && existingLayers.Exists(l => l.AddsSystem))
                        {
                            continue;
                        }
                        errors.Add(string.Concat(
                            $"{mod.Manifest.Id}: '{emptyGalaxy.Manifest.Id}' empties the galaxy, so the stock star '{layer.SystemId}' ",
                            "does not exist; add new star systems with a placement instead."));
                    }
                }

                // Every body the removal would take along is checked, so removing the parent of a
                // protected body fails too.
                if (mod.Manifest.RemovedBodyIds.Count > 0)
                {
                    foreach (string closureId in BodyCatalogRemoval.Closure(mergedBodies.Values, mod.Manifest.RemovedBodyIds))
                    {
                        if (mergedBodies.TryGetValue(closureId, out BodyDef closureBody) && BodyCatalogRemoval.IsProtected(closureBody, homeBodyId))
                        {
                            errors.Add(mod.Manifest.Id + ": removing a parent would remove required body '" + closureId + "'.");
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException or ArgumentException or OverflowException or ModCodecException)
            {
                errors.Add(mod.Manifest.Id + ": malformed definition: " + ex.Message);
            }

            IReadOnlyList<string> modErrors = errors.ToList();
            statuses.Add(new ModApplyStatus
            {
                Id = mod.Manifest.Id,
                Version = mod.Manifest.Version,
                Applied = modErrors.Count == 0,
                Errors = modErrors,
            });
            foreach (string modError in modErrors)
            {
                parseErrors.Add(modError);
            }
            // A failing mod is normally just skipped. The empty-galaxy mod instead aborts the
            // whole pass, because it was chosen at the start of the pass and shaped the checks on
            // every other mod.
            if (modErrors.Count > 0)
            {
                if (!ReferenceEquals(mod, emptyGalaxy))
                {
                    continue;
                }
                failure = (mod.Manifest.Id, modErrors[0]);
                return null;
            }

            // Overwriting a stock part or an earlier mod's part records its id as shadowed. The
            // art source then points at this mod.
            foreach (PartDef part in modParts)
            {
                if (parts.ContainsKey(part.Id))
                {
                    shadowed.Add(part.Id);
                }
                parts[part.Id] = part;
                partSources[part.Id] = new Catalogs.PartArtSource(mod.Directory);
            }

            // Removals run after staging. The returned set holds only the ids actually removed,
            // together with their stale art and sprites.
            HashSet<string> removedNow = BodyCatalogRemoval.Remove(mergedBodies, mod.Manifest.RemovedBodyIds);
            foreach (string removedId in removedNow)
            {
                removedBodyIds.Add(removedId);
                // Owners are used to blame a mod when the combined body catalog fails validation.
                bodyOwners[removedId] = mod.Manifest.Id;
                bodySources.Remove(removedId);
                bodySprites.Remove(removedId);
            }
            // Asteroids placed on bodies removed just now are dropped along with their sources.
            AsteroidComposer.RemoveOnBodies(removedNow, mergedAsteroids, asteroidSources);

            foreach ((BodyDef body, bool setsPicture, JsonObject patch) in modBodies)
            {
                // Ownership moves only for a new body, a new parent, or a gained or lost orbit. A
                // patch that changes only appearance leaves the earlier owner in place.
                if (!mergedBodies.TryGetValue(body.Id, out BodyDef previous)
                    || previous.ParentId != body.ParentId
                    || previous.Orbit.HasValue != body.Orbit.HasValue)
                {
                    bodyOwners[body.Id] = mod.Manifest.Id;
                }
                if (mergedBodies.ContainsKey(body.Id))
                {
                    shadowed.Add(body.Id);
                }
                mergedBodies[body.Id] = body;
                // The art chain starts from the current override or the stock source for this id.
                // A null result from Patched removes the override. For new bodies previous is
                // null, so file references resolve to null.
                if (patch != null && BodyArtFiles.PatchTouchesAny(patch))
                {
                    Catalogs.BodyArtSource source = Catalogs.BodyArtSource.Patched(
                        bodySources.TryGetValue(body.Id, out Catalogs.BodyArtSource current) ? current : Catalogs.StockBodySourceFor(body.Id),
                        patch,
                        mod.Directory,
                        file => previous != null ? BodyArtFiles.Reference(previous, file) : null);
                    if (source is not null)
                    {
                        bodySources[body.Id] = source;
                    }
                    else
                    {
                        bodySources.Remove(body.Id);
                    }
                }
                // A picture.png sprite from the bodies folder is read only when publishing and
                // when the patch does not set its own picture.
                if (publish && !setsPicture)
                {
                    byte[] sprite = ReadSprite(mod.Directory, ModLayout.Bodies, body.Id);
                    if (sprite != null)
                    {
                        bodySprites[body.Id] = sprite;
                    }
                }
            }

            // Removals come before this mod's own structures, so a mod can remove and re-add the
            // same id.
            foreach (string removedStructureId in mod.Manifest.RemovedStructureIds)
            {
                mergedStructures.Remove(removedStructureId);
                structureSources.Remove(removedStructureId);
                structureSprites.Remove(removedStructureId);
            }

            foreach (StructureDef structure in modStructures)
            {
                if (mergedStructures.ContainsKey(structure.Id))
                {
                    shadowed.Add(structure.Id);
                }
                mergedStructures[structure.Id] = structure;
                structureSources[structure.Id] = mod.Directory;
                // A sprite left by an earlier mod is cleared even when this mod supplies none.
                structureSprites.Remove(structure.Id);
                if (publish)
                {
                    byte[] sprite = ReadSprite(mod.Directory, ModLayout.Structures, structure.Id);
                    if (sprite != null)
                    {
                        structureSprites[structure.Id] = sprite;
                    }
                }
            }

            AsteroidComposer.Apply(mod.Manifest, modAsteroids, mergedAsteroids, asteroidSources, inheritedVesselIds, shadowed);
            HudWindowComposer.Apply(modHudWindows, hudWindowsById);
            hudWarnings.AddRange(hudNotes);

            if (staged != null)
            {
                // Layers are appended in load order, so later staging passes and the overlay see
                // them in that order.
                foreach (StarSystemLayer layer in staged.Layers)
                {
                    if (!layers.TryGetValue(layer.SystemId, out List<StarSystemLayer> stagedLayers))
                    {
                        layers[layer.SystemId] = stagedLayers = new List<StarSystemLayer>();
                    }
                    stagedLayers.Add(layer);
                }
                galaxyDirectories[mod.Manifest.Id] = mod.Directory;
                // There is no overwrite conflict here, because a second start would already have
                // failed this mod.
                start = staged.Start ?? start;
                leftOut.AddRange(staged.Warnings);
                if (staged.DeepSky is not null)
                {
                    // This mod's deep-sky edits are committed to the shared composer only after it
                    // has passed.
                    deepSky.Commit(staged.DeepSky);
                }
            }

            // Skins are stored with their mod id. They reach the skin catalog only when the
            // publication closure runs.
            foreach (PartSkinDef skin in modSkins)
            {
                appliedSkins.Add((skin, mod.Manifest.Id));
                skinSources[skin.Id] = mod.Directory;
            }

            foreach (PartAppearanceStyleDef style in modStyles)
            {
                appliedStyles.Add((style, mod.Manifest.Id));
                appearanceSources[style.Id] = mod.Directory;
            }

            // Shaders are keyed by name, so a later mod replaces an earlier mod's shader of the
            // same name.
            foreach ((string shaderName, string shaderSource) in modShaders)
            {
                mergedShaders[shaderName] = new Catalogs.ShaderSource(mod.Manifest.Id, shaderSource);
            }
        }

        // The combined body catalog is validated once, after every mod has been merged.
        BodyCatalogIssue issue = BodyCatalogValidation.FindIssue(new List<BodyDef>(mergedBodies.Values));
        if (issue is not null)
        {
            // Suspects are the replacing mod plus the owners of the bodies involved in the issue.
            var suspects = new HashSet<string>();
            if (replacement != null)
            {
                suspects.Add(replacement.Manifest.Id);
            }
            foreach (string issueBodyId in issue.BodyIds)
            {
                if (bodyOwners.TryGetValue(issueBodyId, out string owner))
                {
                    suspects.Add(owner);
                }
            }
            // The latest-loaded suspect not yet rejected is blamed. For order [A, B, C] with
            // suspects {A, C}, C is rejected and the next pass runs without it.
            for (int index = ordered.Count - 1; index >= 0; index--)
            {
                string suspectId = ordered[index].Manifest.Id;
                if (suspects.Contains(suspectId) && !rejected.ContainsKey(suspectId))
                {
                    failure = (suspectId, suspectId + ": " + issue.Message);
                    return null;
                }
            }
            // When no rejectable suspect remains, for example because the issue involves only
            // bodies without owners, composition fails outright.
            throw new InvalidOperationException(issue.Message);
        }

        if (replacement != null)
        {
            // The home body must be named, exist, not be a gas body, and have a parent, which
            // rules out a root body such as the star.
            if (string.IsNullOrWhiteSpace(replacement.Manifest.HomeBodyId)
                || !mergedBodies.TryGetValue(homeBodyId, out BodyDef home)
                || home.Gas.HasValue
                || home.ParentId == null)
            {
                failure = (replacement.Manifest.Id, replacement.Manifest.Id + ": homeBodyId must name a solid planet or moon in this solar system.");
                return null;
            }
        }

        DeepSkyCatalog deepSkyCatalog = deepSky?.Build() ?? DeepSkyCatalog.Stock;
        // Deep-sky checks run only in tolerant mode. As with galaxy validation, a mod not yet
        // rejected is blamed, and otherwise this throws.
        if (!exact)
        {
            var deepSkyFailure = deepSky?.Check(deepSkyCatalog);
            if (deepSkyFailure.HasValue)
            {
                var found = deepSkyFailure.GetValueOrDefault();
                if (!rejected.ContainsKey(found.Item1))
                {
                    failure = found;
                    return null;
                }
                throw new InvalidOperationException(found.Item2);
            }
        }

        // The lists are copied into a map typed for the overlay's read-only constructor.
        var systemLayers = new Dictionary<string, IReadOnlyList<StarSystemLayer>>(StringComparer.Ordinal);
        foreach ((string systemId, List<StarSystemLayer> systemLayerList) in layers)
        {
            systemLayers[systemId] = systemLayerList;
        }

        // A home star is reported only for replacement systems. The sphere of influence comes from
        // the bodies, with the true-mass estimate as a fallback only for replacements.
        StellarParameters homeStar = replacement == null ? null : HomeStar.Of(mergedBodies.Values);
        double? soiLightYears = HomeStar.SoiLightYearsOf(mergedBodies.Values)
            ?? (replacement != null ? HomeStar.TrueMassSoiLightYearsOf(mergedBodies.Values) : null);

        // When nothing galaxy-related changed, the shared Empty overlay is used instead of a new
        // one.
        GalaxyOverlay galaxy = systemLayers.Count == 0 && start == null && deepSkyCatalog.IsStock && emptyGalaxy == null && homeStar == null && !soiLightYears.HasValue
            ? GalaxyOverlay.Empty
            : new GalaxyOverlay(systemLayers, start, deepSkyCatalog, emptyGalaxy != null, homeStar, soiLightYears, emptyGalaxy?.Manifest.Universe);

        // Galaxy validation can also hand back a changed overlay, which is used from here on.
        GalaxyContentComposer.Outcome outcome = GalaxyContentComposer.Validate(galaxy, mergedBodies, mergedStructures, exact);
        if (outcome.Failure.HasValue)
        {
            var galaxyFailure = outcome.Failure.GetValueOrDefault();
            if (!rejected.ContainsKey(galaxyFailure.Item1))
            {
                failure = galaxyFailure;
                return null;
            }
            throw new InvalidOperationException(galaxyFailure.Item2);
        }
        galaxy = outcome.Overlay;

        // Picture sources from galaxy mods override any body art source set earlier for the same
        // id.
        foreach ((string pictureBodyId, Catalogs.BodyArtSource pictureSource) in GalaxyContentComposer.PictureSources(galaxy, galaxyDirectories))
        {
            bodySources[pictureBodyId] = pictureSource;
        }
        leftOut.AddRange(outcome.Warnings);

        // Live body ids are the merged bodies plus the bodies of star systems that structures name
        // in "system:body" form.
        var liveBodyIds = new HashSet<string>(mergedBodies.Keys);
        foreach (StructureDef liveStructure in mergedStructures.Values)
        {
            if (liveStructure.BodyId.Contains(':') && !liveBodyIds.Contains(liveStructure.BodyId))
            {
                // The system id is everything before the last ':'. For "alpha:b" that is "alpha",
                // and for "x:y:z" it is "x:y".
                string starSystemId = liveStructure.BodyId.Substring(0, liveStructure.BodyId.LastIndexOf(':'));
                StarSystemDef starSystem = galaxy.Catalog.TryById(starSystemId);
                if (starSystem is not null)
                {
                    foreach (BodyDef systemBody in StarSystemContent.BuildCatalog(starSystem, galaxy))
                    {
                        liveBodyIds.Add(systemBody.Id);
                    }
                }
            }
        }

        // The ids are listed before the loop, so entries can be removed while iterating.
        foreach (string structureId in mergedStructures.Where(pair => !liveBodyIds.Contains(pair.Value.BodyId)).Select(pair => pair.Key).ToList())
        {
            string standsOn = mergedStructures[structureId].BodyId;
            // In exact mode, a mod structure on a missing star-system body becomes a warning, and
            // one on a body not removed by a mod becomes an error. Stock structures, and all
            // structures in tolerant mode, are dropped silently.
            if (exact && structureSources.ContainsKey(structureId) && standsOn.Contains(':'))
            {
                leftOut.Add(Loc.F("Structure '{0}' stands on '{1}', which is not in this version of the galaxy, so it was left out.", structureId, standsOn));
            }
            else if (exact && structureSources.ContainsKey(structureId) && !removedBodyIds.Contains(standsOn))
            {
                parseErrors.Add(Loc.F("Structure '{0}' needs body '{1}', which is absent from this selection.", structureId, standsOn));
            }
            mergedStructures.Remove(structureId);
            structureSources.Remove(structureId);
            structureSprites.Remove(structureId);
        }

        // Warnings collect in this order: left-out items, HUD notes, galaxy notes, ignored empty
        // galaxies, material-bin notes, then asteroid warnings.
        var warnings = new List<string>(leftOut);
        warnings.AddRange(hudWarnings);
        var hudWindows = new List<CustomInstrumentDef>(hudWindowsById.Values);
        warnings.AddRange(outcome.Notes);
        if (emptyGalaxy != null)
        {
            foreach (InstalledMod other in ordered)
            {
                // Other empty-galaxy mods are warned about unless their Universe equals the
                // winning one by ==.
                if (!ReferenceEquals(other, emptyGalaxy)
                    && other.Manifest.EmptyGalaxy
                    && !rejected.ContainsKey(other.Manifest.Id)
                    && !(other.Manifest.Universe == emptyGalaxy.Manifest.Universe))
                {
                    warnings.Add($"{other.Manifest.Id}: {GalaxyKind(other.Manifest)} is ignored: '{emptyGalaxy.Manifest.Id}' " + $"loads first and sets {GalaxyKind(emptyGalaxy.Manifest)}.");
                }
            }
        }

        List<PartDef> resolvedParts = PartCatalog.ResolveDefinitions(new List<PartDef>(parts.Values));
        MaterialBinWarnings.AddTo(resolvedParts, warnings);
        // Ids are added first and aliases second with TryAdd. An alias therefore never displaces a
        // real id or an earlier alias.
        var partsById = new Dictionary<string, PartDef>(StringComparer.Ordinal);
        foreach (PartDef resolvedPart in resolvedParts)
        {
            partsById[resolvedPart.Id] = resolvedPart;
        }
        foreach (PartDef resolvedPart in resolvedParts)
        {
            foreach (string alias in resolvedPart.Aliases)
            {
                partsById.TryAdd(alias, resolvedPart);
            }
        }

        if (mergedAsteroids.Count > 0)
        {
            // Placements look up part references by id or alias through partsById.
            var checks = AsteroidPlacementValidation.CheckAll(
                new List<AsteroidPlacement>(mergedAsteroids.Values),
                new List<BodyDef>(mergedBodies.Values),
                partId => partsById.TryGetValue(partId, out PartDef found) ? found : null);
            foreach ((string asteroidId, AsteroidPlacementValidation.Result result) in checks)
            {
                foreach (string asteroidWarning in result.Warnings)
                {
                    warnings.Add(asteroidWarning);
                }
                // Invalid asteroids are always dropped. Their errors surface only in exact mode,
                // while their warnings are always kept.
                if (!result.IsValid)
                {
                    if (exact)
                    {
                        foreach (string asteroidError in result.Errors)
                        {
                            parseErrors.Add(asteroidError);
                        }
                    }
                    mergedAsteroids.Remove(asteroidId);
                    asteroidSources.Remove(asteroidId);
                }
            }

            var vesselOwners = new Dictionary<string, string>(StringComparer.Ordinal);
            // This iterates over a copy, so removals are safe. The first asteroid keeps a vessel
            // id, and each later one sharing it is dropped with an error in both modes.
            foreach (AsteroidPlacement asteroid in new List<AsteroidPlacement>(mergedAsteroids.Values))
            {
                if (vesselOwners.TryGetValue(asteroid.EffectiveVesselId, out string vesselOwner))
                {
                    parseErrors.Add(Loc.F("Asteroids '{0}' and '{1}' would share the vessel id '{2}'.", vesselOwner, asteroid.Id, asteroid.EffectiveVesselId));
                    mergedAsteroids.Remove(asteroid.Id);
                    asteroidSources.Remove(asteroid.Id);
                }
                else
                {
                    vesselOwners[asteroid.EffectiveVesselId] = asteroid.Id;
                }
            }

            // With 300 asteroids, for example, the message reports 300 and the limit of 256,
            // followed by the trimmed ids.
            if (mergedAsteroids.Count > MaxAsteroidsPerWorld)
            {
                int asteroidCount = mergedAsteroids.Count;
                List<string> trimmed = AsteroidComposer.TrimToWorldCap(mergedAsteroids, asteroidSources);
                parseErrors.Add(Loc.F("The world would start with {0} asteroids; the limit is {1}. Left out: {2}.", asteroidCount, MaxAsteroidsPerWorld, string.Join(", ", trimmed)));
            }
        }

        // In exact mode, undecodable PNGs are caught before publishing, so they block publication.
        // In tolerant mode they are found only when the closure registers them.
        if (publish && exact && parseErrors.Count == 0)
        {
            foreach ((string spriteBodyId, byte[] png) in bodySprites)
            {
                if (!ModImageAssets.CanDecodePng(png))
                {
                    parseErrors.Add(Loc.F("Body picture '{0}' cannot be decoded.", spriteBodyId));
                }
            }
            foreach ((string spriteStructureId, byte[] png) in structureSprites)
            {
                if (!ModImageAssets.CanDecodePng(png))
                {
                    parseErrors.Add(Loc.F("Structure picture '{0}' cannot be decoded.", spriteStructureId));
                }
            }
        }

        // Tolerant runs publish regardless of errors. Exact runs publish only when no parse error
        // was recorded.
        bool publishes = publish && (!exact || parseErrors.Count == 0);
        // The snapshot and the applied ids include only mods whose status is Applied.
        var snapshot = new List<(string, string)>(statuses.Count);
        var appliedIds = new List<string>(statuses.Count);
        foreach (ModApplyStatus status in statuses)
        {
            if (status.Applied)
            {
                snapshot.Add((status.Id, status.Version));
                appliedIds.Add(status.Id);
            }
        }

        if (publishes)
        {
            // The closure captures this pass's collections. It runs only when Publish takes it,
            // and then sets AppliedSnapshot.
            publication = () =>
            {
                PublishCatalogs();
                AppliedSnapshot = snapshot;
            };
        }

        return new ApplyReport
        {
            AppliedModIds = appliedIds,
            ShadowedIds = shadowed,
            ParseErrors = parseErrors,
            ModStatuses = statuses,
            Parts = resolvedParts,
            Bodies = new List<BodyDef>(mergedBodies.Values),
            Structures = new StructureCatalog(mergedStructures.Values),
            Asteroids = new AsteroidPlacementCatalog(mergedAsteroids.Values),
            HudWindows = hudWindows,
            Shaders = mergedShaders,
            HomeBodyId = homeBodyId,
            GravityModel = replacement?.Manifest.GravityModel,
            Galaxy = galaxy,
            Warnings = warnings,
            LeftOut = leftOut,
        };

        // Sources are merged first. Skins and styles are reset to stock and re-merged one by one
        // with their mod ids. The remaining sources and shaders are then set and the catalogs
        // replaced, with sprites registered last. Decode failures are appended to the same
        // parseErrors list the report holds.
        void PublishCatalogs()
        {
            List<PartDef> publishedParts = resolvedParts;
            var publishedBodies = new List<BodyDef>(mergedBodies.Values);
            var publishedStructures = new StructureCatalog(mergedStructures.Values);
            Catalogs.MergePartSources(partSources);
            Catalogs.MergeBodySources(bodySources);
            PartSkinCatalog.ResetToStock();
            PartAppearanceStyleCatalog.ResetToStock();
            foreach ((PartSkinDef skin, string skinModId) in appliedSkins)
            {
                PartSkinCatalog.Merge(new[] { skin }, skinModId);
            }
            foreach ((PartAppearanceStyleDef style, string styleModId) in appliedStyles)
            {
                PartAppearanceStyleCatalog.Merge(new[] { style }, styleModId);
            }
            Catalogs.SetSkinSources(skinSources);
            Catalogs.SetAppearanceSources(appearanceSources);
            Catalogs.SetStructureSources(structureSources);
            Catalogs.SetAsteroidSources(asteroidSources);
            Catalogs.SetShaders(mergedShaders);
            Catalogs.ReplaceAll(publishedParts, publishedBodies, publishedStructures, null, new AsteroidPlacementCatalog(mergedAsteroids.Values), galaxy, hudWindows);
            foreach ((string publishedBodyId, byte[] bodyPng) in bodySprites)
            {
                if (!ModImageAssets.RegisterBodyPng(publishedBodyId, bodyPng))
                {
                    parseErrors.Add("body sprite " + publishedBodyId + ".png failed to decode");
                }
            }
            foreach ((string publishedStructureId, byte[] structurePng) in structureSprites)
            {
                if (!ModImageAssets.RegisterStructurePng(publishedStructureId, "main", structurePng))
                {
                    parseErrors.Add("structure sprite " + publishedStructureId + ".png failed to decode");
                }
            }
        }
    }

    /// <summary>
    /// Restores the default catalogs and clears the snapshot without composing anything.
    /// </summary>
    public static void DisableAll()
    {
        Catalogs.ResetToDefaults();
        AppliedSnapshot = Array.Empty<(string, string)>();
    }

    /// <summary>
    /// True when appearance.picture is explicitly null, or is an object with "texture" or
    /// "surfaceTexture". An object with neither key gives false.
    /// </summary>
    internal static bool BodyPatchSetsPicture(JsonObject raw)
    {
        if (raw["appearance"] is JsonObject appearance && appearance.ContainsKey("picture"))
        {
            if (appearance["picture"] == null)
            {
                return true;
            }
            return appearance["picture"] is JsonObject picture && (picture.ContainsKey("texture") || picture.ContainsKey("surfaceTexture"));
        }
        return false;
    }

    /// <summary>
    /// A null folder name means the id cannot map to a folder. Bodies read picture.png and
    /// structures read sprite.png, and null is returned when the file is absent.
    /// </summary>
    internal static byte[] ReadSprite(string modDirectory, ModLayout.ItemKind kind, string id)
    {
        string folder = kind.FolderName(id, out _);
        if (folder == null)
        {
            return null;
        }
        string fileName = ReferenceEquals(kind, ModLayout.Bodies) ? "picture.png" : "sprite.png";
        string path = Path.Combine(modDirectory, kind.Folder, folder, fileName);
        if (!File.Exists(path))
        {
            return null;
        }
        return File.ReadAllBytes(path);
    }

    /// <summary>
    /// The path is confined to the mod directory. Null is returned when it falls outside or when
    /// the file does not exist.
    /// </summary>
    internal static string ReadTextAsset(string modDirectory, string assetPath)
    {
        string path = ContainedPath(modDirectory, assetPath);
        if (path == null || !File.Exists(path))
        {
            return null;
        }
        return File.ReadAllText(path);
    }

    /// <summary>
    /// The texture reference must be a string, must pass the relative-reference policy, and must
    /// resolve inside the mod directory.
    /// </summary>
    internal static byte[] ReadReferencedPicture(string modDirectory, JsonObject patch)
    {
        if (patch["appearance"]?["picture"]?["texture"] is not JsonValue texture
            || !texture.TryGetValue(out string reference)
            || ModAssetPathPolicy.IsUnsafeRelativeRef(reference))
        {
            return null;
        }
        string path = ContainedPath(modDirectory, reference);
        if (path == null || !File.Exists(path))
        {
            return null;
        }
        return File.ReadAllBytes(path);
    }

    /// <summary>
    /// Both paths are normalized before comparing. Something like "../x" escapes the root and gives
    /// null, and "." resolves to the root itself, which is also refused.
    /// </summary>
    internal static string ContainedPath(string modDirectory, string relative)
    {
        string root = StoragePaths.Normalize(modDirectory);
        string candidate = StoragePaths.Normalize(Path.Combine(root, relative));
        if (!StoragePaths.IsInside(candidate, root) || StoragePaths.SameSpelling(candidate, root))
        {
            return null;
        }
        return candidate;
    }

    /// <summary>
    /// Pairs a report with its one-shot publication. A null action means publishing does nothing.
    /// </summary>
    public sealed class PreparedApply
    {
        /// <summary>
        /// This is a field rather than a property, so Interlocked.Exchange can take it by
        /// reference.
        /// </summary>
        internal Action PublishAction;

        internal PreparedApply(ApplyReport report, Action publish)
        {
            Report = report;
            PublishAction = publish;
        }

        public ApplyReport Report { get; }
    }
}
