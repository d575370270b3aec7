/*
 * Turns a mod that replaces the Solar System into one that adds its home worlds as a separate star
 * system entry. Move gives each body a local id, with the parentless root becoming "star". It
 * rewrites parent, binary-pair and picture references to those local ids and appends a system
 * entry, carrying an estimated star, to a copy of the manifest's star systems. Structures on moved
 * bodies are re-hosted under system-qualified ids. Asteroids on moved bodies are dropped and
 * reported by name, the same set StrandedAsteroids lists. The start location follows the moved
 * body when it pointed into Sol.
 */
using System.Text.Json.Nodes;
using GarleZa.Core.Assets;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;

namespace GarleZa.Mods;

public static class HomeSystemMove
{
    /// <summary>
    /// Binary fields that name member bodies by id, so Move must remap them along with the body
    /// ids.
    /// </summary>
    private static readonly string[] PairKeys = { "primaryId", "secondaryId" };

    /// <summary>
    /// The root is the body whose parentId is missing or empty, since Text returns null for both;
    /// zero roots or two or more roots throw.
    /// </summary>
    public static JsonObject Root(ModManifest manifest)
    {
        var roots = manifest.Bodies.OfType<JsonObject>().Where(body => Text(body, "parentId") == null).ToList();
        if (roots.Count != 1)
        {
            throw new InvalidOperationException(Loc.T("The home system needs exactly one star at its center to move."));
        }
        return roots[0];
    }

    /// <summary>
    /// Names fall back from name to id to a localized "An asteroid", the same order Move uses for
    /// the names it reports.
    /// </summary>
    public static IReadOnlyList<string> StrandedAsteroids(ModManifest manifest)
    {
        var moved = MovedIds(manifest);
        return manifest.Asteroids.OfType<JsonObject>()
            .Where(asteroid => Text(asteroid, "bodyId") is { } host && moved.Contains(host))
            .Select(asteroid => Text(asteroid, "name") ?? Text(asteroid, "id") ?? Loc.T("An asteroid"))
            .ToList();
    }

    /// <summary>
    /// For a binary root, the star is estimated from its primary body when that primary is found
    /// among the bodies. If the body cannot be decoded, the Sun's parameters are returned, and
    /// decode errors go to a throwaway CodecErrors.
    /// </summary>
    public static StellarParameters EstimateStar(ModManifest manifest)
    {
        var root = Root(manifest);
        if (root["binary"] is JsonObject binary && Text(binary, "primaryId") is { } primaryId)
        {
            var primary = manifest.Bodies.OfType<JsonObject>().FirstOrDefault(body => Text(body, "id") == primaryId);
            if (primary != null)
            {
                root = primary;
            }
        }

        var star = BodyDefCodec.TryFromJson(root, "", new CodecErrors());
        return star == null ? StellarParameters.Sun : HomeStar.Estimate(star);
    }

    public static Result Move(ModManifest manifest, string systemId, string systemName, Vec2D positionLightYears)
    {
        if (!manifest.ReplaceSolarSystem)
        {
            throw new InvalidOperationException(Loc.T("This mod edits the Solar System; it has no home system of its own to move."));
        }

        // The root is mapped to "star" before any other body, and "star" is marked used, so no
        // other body can compose the same local id.
        var rootId = Text(Root(manifest), "id");
        var locals = new Dictionary<string, string>(StringComparer.Ordinal) { [rootId] = "star" };
        var used = new HashSet<string>(StringComparer.Ordinal) { "star" };
        foreach (var body in manifest.Bodies.OfType<JsonObject>())
        {
            var id = Text(body, "id");
            // Bodies without an id are skipped, and a repeated id keeps its first mapping, so the
            // root always stays "star".
            if (id == null || locals.ContainsKey(id))
            {
                continue;
            }
            // The body's name, or else its id, is the source, with "world" as the fallback;
            // used.Contains keeps each new local id distinct from those already assigned.
            var local = StarSystemOverlayComposer.ComposeLocalId(Text(body, "name") ?? id, "world", used.Contains);
            used.Add(local);
            locals[id] = local;
        }

        var pictureFolders = new List<(string Source, string Target)>();
        var remapped = new JsonArray();
        foreach (var original in manifest.Bodies.OfType<JsonObject>())
        {
            var originalId = Text(original, "id");
            if (originalId == null)
            {
                continue;
            }
            // Each body is cloned, so the input manifest's bodies are left unchanged.
            var body = original.DeepClone().AsObject();
            body["id"] = locals[originalId];
            if (Text(body, "parentId") is { } originalParent)
            {
                // A parent that is not one of this mod's bodies, such as a Sol world, cannot be
                // expressed inside the new system, so the move fails.
                if (!locals.TryGetValue(originalParent, out var parent))
                {
                    throw new InvalidOperationException(Loc.F("{0} orbits a world outside this mod's home system.", Text(original, "name") ?? originalId));
                }

                body["parentId"] = parent;
            }
            if (body["binary"] is JsonObject binary)
            {
                foreach (var key in PairKeys)
                {
                    // Binary member ids that are not mapped are left as they are.
                    if (Text(binary, key) is { } member && locals.TryGetValue(member, out var remappedMember))
                    {
                        binary[key] = remappedMember;
                    }
                }
            }

            // Picture paths under the body's old asset folder are rewritten to the folder for its
            // system-scoped stem. The (original id, stem) pair is returned in Result so the files
            // can be relocated to match.
            var stem = ModIdentity.SystemBodyAssetStem(systemId, locals[originalId]);
            RepointPictures(body, PictureFolder(originalId), PictureFolder(stem));
            pictureFolders.Add((originalId, stem));
            AotJson.Add(remapped, body);
        }

        // The estimate reads the original manifest, not the remapped bodies.
        var estimate = EstimateStar(manifest);
        JsonNode soi = null;
        foreach (var node in remapped)
        {
            // The first body carrying stellarSoiLightYears supplies the star's soiLightYears, and
            // the field is removed from every body that has it.
            if (node is JsonObject packed && packed["stellarSoiLightYears"] is { } value)
            {
                soi ??= value.DeepClone();
                packed.Remove("stellarSoiLightYears");
            }
        }

        var entry = new JsonObject
        {
            ["system"] = systemId,
            ["name"] = systemName,
            ["placement"] = new JsonObject
            {
                ["xLightYears"] = positionLightYears.X,
                ["yLightYears"] = positionLightYears.Y,
            },
            ["star"] = new JsonObject
            {
                ["spectralType"] = estimate.SpectralType,
                ["temperatureK"] = estimate.TemperatureK,
                ["massSolar"] = estimate.MassSolar,
                ["radiusSolar"] = estimate.RadiusSolar,
                ["luminositySolar"] = estimate.LuminositySolar,
            },
            ["replaceBodies"] = true,
            ["bodies"] = remapped,
        };
        if (soi != null)
        {
            ((JsonObject)entry["star"])["soiLightYears"] = soi;
        }

        var removedIds = new JsonArray();
        foreach (var removed in manifest.RemovedBodyIds)
        {
            // Only removals of this mod's own bodies carry over, as local ids; removals of Sol
            // bodies are dropped along with replaceSolarSystem.
            if (locals.TryGetValue(removed, out var local))
            {
                AotJson.Add(removedIds, local);
            }
        }
        if (removedIds.Count > 0)
        {
            entry["removedBodyIds"] = removedIds;
        }

        var systems = manifest.StarSystems.DeepClone().AsArray();
        AotJson.Add(systems, entry);

        var structures = new JsonArray();
        foreach (var node in manifest.Structures)
        {
            // Structures are copied, including null entries. Only those hosted on a moved body get
            // a system-qualified bodyId.
            var copy = node?.DeepClone();
            if (copy is JsonObject item
                && Text(item, "bodyId") is { } host
                && locals.TryGetValue(host, out var local))
            {
                item["bodyId"] = StarSystemBodyIds.Body(systemId, local);
            }

            structures.Add(copy);
        }

        var asteroids = new JsonArray();
        var strandedNames = new List<string>();
        foreach (var node in manifest.Asteroids)
        {
            // Same test as StrandedAsteroids, with locals holding the same ids as MovedIds.
            if (node is JsonObject asteroid && Text(asteroid, "bodyId") is { } host && locals.ContainsKey(host))
            {
                strandedNames.Add(Text(asteroid, "name") ?? Text(asteroid, "id") ?? Loc.T("An asteroid"));
                continue;
            }

            asteroids.Add(node?.DeepClone());
        }

        // The Solar System overrides are cleared because the bodies now live in the system entry;
        // removed structure ids are cleared too.
        var updated = manifest.With(
            bodies: new JsonArray(),
            removedBodyIds: Array.Empty<string>(),
            structures: structures,
            removedStructureIds: Array.Empty<string>(),
            replaceSolarSystem: false,
            asteroids: asteroids,
            starSystems: systems);
        return new Result(WithStart(updated, manifest, locals, systemId), pictureFolders, strandedNames);
    }

    /// <summary>
    /// The start is chosen from the explicit start when it is in "sol", or from HomeBodyId when
    /// there is no start, and is re-pointed to the body's local id in the new system. A start in
    /// another system is kept as is. An unmapped or missing body clears an existing start.
    /// </summary>
    private static ModManifest WithStart(ModManifest updated, ModManifest before, Dictionary<string, string> locals, string systemId)
    {
        var start = before.Start;
        string rootId;
        if (start == null)
        {
            rootId = before.HomeBodyId;
        }
        else if (Text(start, "system") == "sol")
        {
            rootId = Text(start, "body");
        }
        else
        {
            return updated;
        }

        if (rootId == null || !locals.TryGetValue(rootId, out var localRoot))
        {
            return updated.With(clearStart: start != null);
        }

        var composed = new JsonObject { ["system"] = systemId, ["body"] = localRoot };
        // The structure is copied unchanged from the old start.
        if (start != null && Text(start, "structure") is { } structure)
        {
            composed["structure"] = structure;
        }

        return updated.With(start: composed);
    }

    private static string PictureFolder(string stem)
    {
        // Assumes the path ends in "picture.png" and keeps everything before that file name.
        var path = ModLayout.BodyPicturePath(stem);
        return path[..^"picture.png".Length];
    }

    private static HashSet<string> MovedIds(ModManifest manifest)
    {
        return new HashSet<string>(manifest.Bodies.OfType<JsonObject>().Select(body => Text(body, "id")).OfType<string>(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Walks the JSON tree and replaces every string that lies below `from` with the canonical `to`
    /// plus "/" plus the rest of the path. Non-matching nodes are searched recursively.
    /// </summary>
    private static void RepointPictures(JsonNode node, string from, string to)
    {
        if (node is JsonObject json)
        {
            // Keys are copied to a list first because assigning json[key] changes the object being
            // enumerated.
            foreach (var key in json.Select(pair => pair.Key).ToList())
            {
                if (json[key] is JsonValue value
                    && value.TryGetValue(out string text)
                    && StoragePaths.RelativeBelow(text, from) is { } rest)
                {
                    json[key] = StoragePaths.CanonicalRelative(to) + "/" + rest;
                }
                else if (json[key] is { } child)
                {
                    RepointPictures(child, from, to);
                }
            }
            return;
        }

        if (node is JsonArray array)
        {
            for (var index = 0; index < array.Count; index++)
            {
                if (array[index] is JsonValue value
                    && value.TryGetValue(out string text)
                    && StoragePaths.RelativeBelow(text, from) is { } rest)
                {
                    array[index] = StoragePaths.CanonicalRelative(to) + "/" + rest;
                }
                else if (array[index] is { } child)
                {
                    RepointPictures(child, from, to);
                }
            }
        }
    }

    /// <summary>
    /// Returns only non-empty string values; missing keys, empty strings and non-string values give
    /// null.
    /// </summary>
    private static string Text(JsonObject json, string key)
        => json[key] is JsonValue value && value.TryGetValue(out string text) && text.Length > 0 ? text : null;

    public sealed record Result(ModManifest Manifest, IReadOnlyList<(string Source, string Target)> PictureFolders, IReadOnlyList<string> RemovedAsteroidNames);
}
