namespace GarleZa.Mods;

using System.Text.Json.Nodes;
using GarleZa.Core.Asteroids;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;

/// <summary>Decodes and merges asteroid belt rules: a mod's placements join the combined catalogue in mod-list order, a placement keyed by an existing id moves it in place, and a later writer moves it again. A rock keeps the runtime id it already held when it is moved.</summary>
public static class AsteroidComposer
{
    /// <summary>The most asteroids one mod may declare.</summary>
    public const int MaxPerMod = 160;

    /// <summary>The most the world shows at once.</summary>
    public const int MaxPerWorld = 256;

    /// <summary>The runtime id every placement that names one currently holds, by placement id.</summary>
    public static Dictionary<string, string> InheritedVesselIds(IEnumerable<AsteroidPlacement> baseline)
    {
        var ids = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var placement in baseline)
            if (placement.VesselId != null)
                ids[placement.Id] = placement.VesselId;
        return ids;
    }

    /// <summary>Decodes a mod's asteroids in order, each against the catalogue it would join: an id may not repeat within the mod, a new id must be valid, a move may not change the id a rock keeps, a finished id must not land in the meteor namespace, and the list is held to <see cref="MaxPerMod"/>.</summary>
    public static List<AsteroidPlacement> Stage(
        ModManifest manifest,
        IReadOnlyDictionary<string, AsteroidPlacement> merged,
        IReadOnlyDictionary<string, string> inheritedVesselIds,
        CodecErrors errors
    )
    {
        var staged = new List<AsteroidPlacement>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var mod = manifest.Id;
        for (var index = 0; index < manifest.Asteroids.Count; index++)
        {
            if (manifest.Asteroids[index] is not JsonObject json)
            {
                errors.Add($"{mod}: asteroids[{index}] not an object");
                continue;
            }

            var before = errors.Count;
            var placement = AsteroidPlacementCodec.TryFromJson(json, $"{mod}/asteroids[{index}]", errors);
            // The codec may report errors and still return a placement, so a growing error count
            // also skips the row.
            if (placement is null || errors.Count > before)
                continue;
            // The id is claimed before the checks below, so a later row with the same id is
            // reported as a repeat even when the first row fails them.
            if (!ids.Add(placement.Id))
            {
                errors.Add($"{mod}: asteroids[{index}] repeats id '{placement.Id}'");
                continue;
            }

            // An id already in the catalogue or the pre-mod field is a move; only new ids must
            // pass ModIdentity validation, so existing ids are never re-judged.
            var replacing = merged.ContainsKey(placement.Id) || inheritedVesselIds.ContainsKey(placement.Id);
            if (placement.VesselId is not null)
            {
                // kept is null when the pre-mod field gave this id no runtime id; naming one is
                // then refused for new and moved rocks alike.
                inheritedVesselIds.TryGetValue(placement.Id, out var kept);
                if (kept is null)
                {
                    errors.Add($"{mod}: asteroids[{index}] may not set vesselId; runtime ids are derived from the placement id");
                    continue;
                }
                if (!string.Equals(placement.VesselId, kept, StringComparison.Ordinal))
                {
                    errors.Add($"{mod}: asteroids[{index}] vesselId '{placement.VesselId}' must stay '{kept}'; a rock keeps its runtime id");
                    continue;
                }
            }
            if (!replacing)
            {
                var idError = ModIdentity.ValidateId(placement.Id);
                if (idError is not null)
                {
                    errors.Add($"{mod}: asteroids[{index}] id '{placement.Id}': {idError}");
                    continue;
                }
            }
            // This is checked on the runtime id the rock ends with, so a row that passed the id
            // checks can still be refused.
            if (placement.EffectiveVesselId.StartsWith("meteor-", StringComparison.Ordinal))
            {
                errors.Add($"{mod}: asteroids[{index}] id '{placement.Id}' would land in the meteor namespace");
                continue;
            }
            staged.Add(placement);
        }

        // The list is not cut to the limit; it comes back whole with an error, which makes the
        // caller drop the mod.
        if (staged.Count > MaxPerMod)
            errors.Add($"{mod}: ships {staged.Count} asteroids; the limit is {MaxPerMod} per mod");
        return staged;
    }

    /// <summary>Folds staged asteroids into the combined catalogue, keeping the catalogue's order: the mod's removed ids go first, then a key already there moves its rock in place and a first declaration is appended.</summary>
    public static void Apply(
        ModManifest manifest,
        IReadOnlyList<AsteroidPlacement> staged,
        OrderedDictionary<string, AsteroidPlacement> merged,
        Dictionary<string, string>? sources,
        IReadOnlyDictionary<string, string> inheritedVesselIds,
        ICollection<string>? shadowedIds = null
    )
    {
        // Removals run first, so a mod may remove an id and declare it again; the new entry is
        // appended at the end instead of keeping the old slot.
        foreach (var id in manifest.RemovedAsteroidIds)
        {
            merged.Remove(id);
            sources?.Remove(id);
        }
        foreach (var placement in staged)
        {
            // The rebuilt placement below copies each property by hand, so a property added to
            // AsteroidPlacement must be added there too or inherited rocks lose it.
            if (merged.ContainsKey(placement.Id))
                shadowedIds?.Add(placement.Id);
            // A placement naming no runtime id takes the one its id already held, if any.
            merged[placement.Id] = placement.VesselId is null && inheritedVesselIds.TryGetValue(placement.Id, out var kept)
                ? new AsteroidPlacement
                {
                    Id = placement.Id,
                    Name = placement.Name,
                    PartId = placement.PartId,
                    BodyId = placement.BodyId,
                    Orbit = placement.Orbit,
                    InitialAngleRad = placement.InitialAngleRad,
                    SpinRadPerSec = placement.SpinRadPerSec,
                    MapColorArgb = placement.MapColorArgb,
                    VesselId = kept,
                }
                : placement;
            if (sources is not null)
                sources[placement.Id] = manifest.Id;
        }
    }

    /// <summary>Removes every rock that belongs to a body in <paramref name="removedBodyIds"/>.</summary>
    public static void RemoveOnBodies(IEnumerable<string> removedBodyIds, OrderedDictionary<string, AsteroidPlacement> merged, Dictionary<string, string>? sources)
    {
        // Materialised once so a lazy sequence is not enumerated again for every rock.
        var bodies = removedBodyIds as ICollection<string> ?? [.. removedBodyIds];
        if (bodies.Count == 0 || merged.Count == 0)
            return;
        // The walk runs backwards so RemoveAt does not shift unvisited entries.
        for (var i = merged.Count - 1; i >= 0; i--)
        {
            var (id, placement) = merged.GetAt(i);
            if (!bodies.Contains(placement.BodyId))
                continue;
            merged.RemoveAt(i);
            sources?.Remove(id);
        }
    }

    /// <summary>Drops the last additions until the field holds at most <see cref="MaxPerWorld"/>, returning what it dropped.</summary>
    /// <remarks>The cap is on the combined map, not on any one mod, and the mod added last pays for it; the dropped ids lose their source row too.</remarks>
    public static List<string> TrimToWorldCap(OrderedDictionary<string, AsteroidPlacement> merged, Dictionary<string, string>? sources)
    {
        var dropped = new List<string>();
        while (merged.Count > MaxPerWorld)
        {
            // The last entry is the most recently appended; a moved rock keeps its earlier slot
            // and is dropped only after every newer one.
            var (id, _) = merged.GetAt(merged.Count - 1);
            merged.RemoveAt(merged.Count - 1);
            sources?.Remove(id);
            dropped.Add(id);
        }
        return dropped;
    }
}
