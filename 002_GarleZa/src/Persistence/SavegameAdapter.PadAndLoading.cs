/*
 * Decides which saved vessels to clear from the launch pad when Flight opens, loads and validates
 * worlds from savegames, and carries vessel contact exclusions and system fingerprints through a
 * save. LaunchPadOccupants projects each saved vessel into a frame at the spawn point, whose axes
 * are along the surface and straight outward. It sorts them into blocking occupants, debris
 * wreckage and survivors. It can then ask FreeLaunchSpot for a sideways pad offset that avoids the
 * vessels that stay. ContactExclusionsOf flattens each world's pair-keyed exclusions into sorted
 * records, and RestoreContactExclusions merges them back into a world, leaving out pairs where a
 * vessel moved.
 */
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

/// <summary>
/// Converts between live simulation objects and the serialisable savegame formats.
/// </summary>
public static partial class SavegameAdapter
{
    /// <summary>
    /// Returns the saved vessel ids occupying the pad launch band when opening Flight.
    /// </summary>
    private static HashSet<string> LaunchPadOccupants(
        Savegame previous,
        WorldState freshWorld,
        string spawnStructureId,
        IReadOnlySet<string>? protectedVesselIds,
        WorldState? liveWorld,
        out PadSuitClearance? padSuits,
        bool seekFreeSpot,
        string? retiringId,
        out double padOffset)
    {
        var occupants = new HashSet<string>();
        padSuits = null;
        padOffset = 0;

        // With no saved vessels and no live world there is nothing to clear, so the method returns
        // an empty set, no suit clearance and a zero offset.
        if (previous.Vessels.Count == 0
            && liveWorld is null)
        {
            return occupants;
        }

        var ship = freshWorld.ActiveVessel;
        var body = ship.PrimaryBody;
        var spawn = SpawnStructureFor(
            freshWorld.Structures,
            body,
            spawnStructureId);
        // Without a spawn structure, the ship's polar angle about the body centre is used instead;
        // a ship at (0, r) gives π/2.
        var surfaceAngle = spawn?.Angle ?? Math.Atan2(
            ship.State.Position.Y,
            ship.State.Position.X);
        // anchor is the unit outward radial at the spawn angle, and tangent is that vector turned
        // 90° anticlockwise; at angle 0 they are (1, 0) and (0, 1).
        var anchor = new Vec2D(Math.Cos(surfaceAngle), Math.Sin(surfaceAngle));
        var tangent = new Vec2D(-anchor.Y, anchor.X);
        var spawnAnchor = anchor * (
            body.SurfaceRadiusAt(surfaceAngle) + (spawn?.TerrainOffsetMetres ?? 0));
        var baselineOutward = 0D;
        // These defaults apply when no spawn structure is found: a corridor 30 m either side of
        // the anchor and a 300 m launch site centred on it.
        var minTangent = -30D;
        var maxTangent = 30D;
        var site = new PadLaunchSpot.Span(-150, 150);

        if (spawn is not null)
        {
            var geometry = StructureCollisionGeometry.Of(spawn);
            // The corridor's outward limits below are measured from the structure's top, not from
            // the terrain surface.
            baselineOutward = geometry.Top;
            // A positive width sets the starting half-width, and polygon X coordinates can only
            // widen the corridor further. For example, width 40 gives ±20, and a vertex at x = 25
            // raises the maximum to 25.
            if (spawn.Width > 0)
            {
                minTangent = -spawn.Width * 0.5;
                maxTangent = spawn.Width * 0.5;
            }

            foreach (var polygon in geometry.Polygons)
            {
                foreach (var point in polygon)
                {
                    minTangent = Math.Min(minTangent, point.X);
                    maxTangent = Math.Max(maxTangent, point.X);
                }
            }

            if (geometry.HasGeometry)
            {
                // The launch site becomes the deck's top span only when the structure has
                // collision geometry; otherwise the ±150 default stays.
                site = DeckSpan(geometry);
            }
        }

        // Vessels are looked up by id, from the live world when one is given and otherwise rebuilt
        // from the save itself. That rebuild throws InvalidDataException for a save that needs
        // authority recovery.
        var fresh = new Dictionary<string, Vessel>();
        if (liveWorld is not null)
        {
            foreach (var vessel in liveWorld.Vessels)
            {
                fresh[vessel.Id] = vessel;
            }
        }
        else
        {
            foreach (var vessel in FromSavegame(previous).Vessels)
            {
                fresh[vessel.Id] = vessel;
            }
        }

        var wreckageIds = new List<string>();
        var survivors = new List<Vessel>();
        // Only snapshots on the spawn body that also have a matching vessel in the lookup are
        // considered.
        foreach (var snapshot in previous.Vessels)
        {
            if (snapshot.PrimaryBodyId != body.Id
                || !fresh.TryGetValue(snapshot.Id, out var vessel))
            {
                continue;
            }

            // Protected vessels are never cleared, even inside the corridor, and they count as
            // obstacles for the free-spot search.
            if (protectedVesselIds is not null
                && protectedVesselIds.Contains(snapshot.Id))
            {
                survivors.Add(vessel);
                continue;
            }

            // The corridor reaches from 30 m below the structure top to
            // LaunchPadCleanupHeightAbove above it.
            if (HullIntersectsLaunchCorridor(
                vessel,
                spawnAnchor,
                tangent,
                anchor,
                minTangent,
                maxTangent,
                baselineOutward - 30,
                baselineOutward + LaunchPadCleanupHeightAbove))
            {
                // Debris in the corridor is reported through padSuits; every other kind of vessel
                // there is returned as an occupant.
                if (vessel.Kind == VesselKind.Debris)
                {
                    wreckageIds.Add(snapshot.Id);
                }
                else
                {
                    occupants.Add(snapshot.Id);
                }
            }
            else if (snapshot.Id != retiringId)
            {
                // A vessel outside the corridor is kept as a survivor unless it is the retiring
                // one, which ends up on no list.
                survivors.Add(vessel);
            }
        }

        // padSuits is only created when debris was found, and it records the body, angle and
        // corridor bounds used for the test.
        if (wreckageIds.Count > 0)
        {
            padSuits = new PadSuitClearance(
                wreckageIds,
                body.Id,
                surfaceAngle,
                minTangent,
                maxTangent);
        }

        List<Vessel>? leaseOwned = null;
        // Non-persistent, leased vessels on the spawn body are gathered from the live world only.
        // They are passed to FreeLaunchSpot as its removable second group.
        if (liveWorld is not null && protectedVesselIds is not null)
        {
            foreach (var vessel in liveWorld.Vessels)
            {
                if (!VesselKindPolicy.IsPersistent(vessel)
                    && vessel.LeaseOwnerId is not null
                    && vessel.PrimaryBody.Id == body.Id)
                {
                    (leaseOwned ??= []).Add(vessel);
                }
            }
        }

        // The search runs only when asked for, with a protected set and something to avoid. A null
        // result from FreeLaunchSpot leaves the offset at 0.
        if (seekFreeSpot
            && protectedVesselIds is not null
            && (survivors.Count > 0 || leaseOwned is not null))
        {
            padOffset = FreeLaunchSpot(
                freshWorld,
                survivors,
                leaseOwned,
                spawnAnchor,
                tangent,
                anchor,
                site) ?? 0;
        }

        return occupants;
    }

    /// <summary>Returns the launch-support interval of the deck's top support surface.</summary>
    private static PadLaunchSpot.Span DeckSpan(
        StructureCollisionGeometry.Geometry geometry)
    {
        // Points within 0.05 m below the top count as deck surface: with Top 10, a point at Y 9.97
        // is included and one at 9.9 is not. If no point qualifies, the span is (0, 0).
        var minimum = double.PositiveInfinity;
        var maximum = double.NegativeInfinity;
        foreach (var polygon in geometry.Polygons)
        {
            foreach (var point in polygon)
            {
                if (!(point.Y < geometry.Top - 0.05))
                {
                    minimum = Math.Min(minimum, point.X);
                    maximum = Math.Max(maximum, point.X);
                }
            }
        }

        return double.IsFinite(minimum)
            ? new PadLaunchSpot.Span(minimum, maximum)
            : new PadLaunchSpot.Span(0, 0);
    }

    /// <summary>
    /// Finds a launch-track tangent offset with no current or saved vessel inside.
    /// </summary>
    private static double? FreeLaunchSpot(
        WorldState freshWorld,
        List<Vessel> staying,
        List<Vessel>? wreckage,
        Vec2D anchor,
        Vec2D tangent,
        Vec2D outward,
        PadLaunchSpot.Span site)
    {
        // The footprint is the combined hull extent of every vessel in the fresh world, in the pad
        // frame. If it is invalid, no offset is applied.
        var footprint = new SurfaceHullSpan();
        foreach (var vessel in freshWorld.Vessels)
        {
            footprint.Include(vessel, anchor, tangent, outward);
        }

        if (!footprint.IsValid)
        {
            return 0;
        }

        var occupiedInterval = new List<PadLaunchSpot.Span>();
        // Both collection passes append to the same occupiedInterval list. currentCount marks
        // where the staying vessels' spans end and the second group's begin.
        var scope = new PadOccupancyScope
        {
            anchor = anchor, tangent = tangent, outward = outward, footprint = footprint, occupants = occupiedInterval,
        };
        CollectPadOccupants(staying, ref scope);
        var currentCount = occupiedInterval.Count;
        if (wreckage is not null)
        {
            CollectPadOccupants(wreckage, ref scope);
        }

        var offset = PadLaunchSpot.Choose(
            footprint.Along,
            site,
            occupiedInterval,
            3);
        if (offset.HasValue)
        {
            return offset.Value;
        }

        // If the second group added no spans, a retry would give the same answer, so no offset is
        // found.
        if (occupiedInterval.Count == currentCount)
        {
            return null;
        }

        // The first attempt failed, so the second group's spans are dropped and the choice is
        // repeated against the staying vessels only.
        occupiedInterval.RemoveRange(
            currentCount,
            occupiedInterval.Count - currentCount);
        return PadLaunchSpot.Choose(
            footprint.Along,
            site,
            occupiedInterval,
            3);
    }

    private static bool HullIntersectsLaunchCorridor(
        Vessel vessel,
        Vec2D anchor,
        Vec2D tangent,
        Vec2D outward,
        double corridorMinTangent,
        double corridorMaxTangent,
        double corridorMinOutward,
        double corridorMaxOutward)
    {
        // This is an inclusive overlap test on both pad axes, with every bound widened by
        // LaunchSupportEpsilonMetres. A hull that ends exactly at the corridor edge therefore
        // counts as inside.
        var hull = SurfaceHullSpan.Of(vessel, anchor, tangent, outward);
        return hull.MaxTangent + LaunchSupportEpsilonMetres >= corridorMinTangent
            && hull.MinTangent <= corridorMaxTangent + LaunchSupportEpsilonMetres
            && hull.MaxOutward + LaunchSupportEpsilonMetres >= corridorMinOutward
            && hull.MinOutward <= corridorMaxOutward + LaunchSupportEpsilonMetres;
    }

    /// <summary>
    /// Returns why the save's required world content can't be resolved on this client. Empty means the world can be opened.
    /// </summary>
    public static List<string> MissingRequiredMods(Savegame save)
    {
        // Content is resolved with no installed or retained set and downloads disabled. Success
        // means nothing is missing, and any exception's message becomes the single reason
        // returned.
        try
        {
            GarleZa.Mods.WorldContent.Resolve(
                save,
                installed: null,
                retained: null,
                allowDownloads: false);
            return [];
        }
        catch (Exception exception)
        {
            return [exception.Message];
        }
    }

    /// <summary>
    /// Builds a World from a loaded Savegame.
    /// </summary>
    public static WorldState FromSavegame(Savegame save)
    {
        // Saves flagged for authority restart are refused here rather than loaded as a plain
        // world.
        if (save.AuthorityRestartRequired)
        {
            throw new InvalidDataException(
                "This world requires its multiplayer journey recovery.");
        }

        // Loading from a file has no live system to reuse and always restores saved terrain.
        return FromSavegame(
            save,
            liveSystem: null,
            restoreTerrain: true);
    }

    /// <summary>
    /// Captures a loaded system's identity and mutated body state.
    /// </summary>
    private static LoadedSystem LoadedSystemOf(WorldState world)
    {
        return new LoadedSystem(world.Galaxy.CurrentSystemId, world.SolarSystem);
    }

    /// <summary>
    /// Prepares a WorldState replica from a host's Savegame.
    /// </summary>
    internal static WorldState PrepareReplica(
        Savegame save,
        WorldState current)
    {
        // The replica must match the running world's length scale, terrain generation and mod
        // count. The count is checked first, so the index loop below stays in range, and mods must
        // also match in order.
        if (save.SolarSystemScale != current.SolarSystem.LengthScale
            || save.TerrainGeneration != current.SolarSystem.TerrainGeneration
            || save.RequiredMods.Count != current.ContentMods.Count)
        {
            throw new SavegameCodecException(
                "The host's world content changed. Join the world again.");
        }

        for (var index = 0; index < save.RequiredMods.Count; index++)
        {
            if (save.RequiredMods[index] != current.ContentMods[index])
            {
                throw new SavegameCodecException(
                    "The host's world content changed. Join the world again.");
            }
        }

        // Every vessel needs a non-blank id that is unique within the save and a valid snapshot; a
        // single bad vessel rejects the whole host save.
        var ids = new HashSet<string>();
        foreach (var vessel in save.Vessels)
        {
            if (string.IsNullOrWhiteSpace(vessel.Id)
                || !ids.Add(vessel.Id)
                || !VesselValidity.IsSnapshotValid(
                    vessel.Blueprint,
                    vessel.Position,
                    vessel.Velocity,
                    vessel.Angle,
                    vessel.AngularVelocity,
                    vessel.PositionRemainder))
            {
                throw new SavegameCodecException(
                    "The host's world contains an invalid vessel.");
            }
        }

        // Start from the authored terrain of every body.
        var system = current.SolarSystem.CaptureTerrainState()
            .CreateSystem();
        // Each body is reset to authored terrain, so the host's saved terrain is applied to a
        // clean base.
        foreach (var body in system.Bodies)
        {
            body.RestoreAuthoredTerrain();
        }

        return FromSavegame(
            save,
            new LoadedSystem(current.Galaxy.CurrentSystemId, system),
            restoreTerrain: true);
    }

    /// <summary>
    /// Captures passive-contact exclusions between saved vessels from the live and active worlds.
    /// </summary>
    private static IReadOnlyList<ContactExclusionRecord> ContactExclusionsOf(
        WorldState world,
        IReadOnlyList<WorldState>? activeWorlds,
        HashSet<string> savedIds)
    {
        List<ContactExclusionRecord>? result = null;
        HashSet<string>? seen = null;

        void Consider(WorldState source)
        {
            foreach (var (key, partIds) in source.VesselContactPartExclusions)
            {
                // Pairs with no excluded parts are not saved.
                if (partIds.Count == 0 || seen is not null && !seen.Add(key))
                {
                    continue;
                }

                // A key with no separator, or one that starts with it, is skipped. The two ids are
                // put in ordinal order, so ids "beta" and "alpha" give A = "alpha" and B = "beta".
                var separator = key.IndexOf(
                    OrbitalContactResolver.PairSeparator,
                    StringComparison.Ordinal);
                if (separator <= 0)
                {
                    continue;
                }
                var first = key[..separator];
                var second = key[(separator + OrbitalContactResolver.PairSeparator.Length)..];
                if (string.CompareOrdinal(first, second) > 0)
                {
                    (first, second) = (second, first);
                }
                // A record is kept only when both vessels are part of this save.
                if (!savedIds.Contains(first) || !savedIds.Contains(second))
                {
                    continue;
                }

                (result ??= []).Add(new ContactExclusionRecord(
                    first,
                    second,
                    [.. partIds]));
            }
        }

        // The main world is read first and then each active world, so the same pair can produce
        // more than one record.
        Consider(world);
        if (activeWorlds is not null)
        {
            foreach (var activeWorld in activeWorlds)
            {
                Consider(activeWorld);
            }
        }

        if (result is null)
        {
            return Array.Empty<ContactExclusionRecord>();
        }

        // Records are sorted by first id and then second id, so the saved order does not depend on
        // dictionary enumeration.
        result.Sort((left, right) =>
        {
            var first = string.CompareOrdinal(left.VesselIdA, right.VesselIdA);
            return first != 0
                ? first
                : string.CompareOrdinal(left.VesselIdB, right.VesselIdB);
        });
        return result;
    }

    /// <summary>
    /// Installs saved contact exclusions for vessel pairs that are present and were not moved.
    /// </summary>
    private static void RestoreContactExclusions(
        WorldState world,
        IReadOnlyList<ContactExclusionRecord> exclusions,
        List<Vessel> vessels,
        HashSet<string> movedIds)
    {
        if (exclusions.Count == 0)
        {
            return;
        }

        // Replay only records whose vessels are both in this WorldState.
        var available = new HashSet<string>(StringComparer.Ordinal);
        foreach (var vessel in vessels)
        {
            available.Add(vessel.Id);
        }

        foreach (var exclusion in exclusions)
        {
            // A record is skipped if its part list is empty, if either vessel is absent from this
            // world, or if either vessel was moved.
            if (exclusion.PartIds.Count == 0
                || !available.Contains(exclusion.VesselIdA)
                || !available.Contains(exclusion.VesselIdB)
                || movedIds.Contains(exclusion.VesselIdA)
                || movedIds.Contains(exclusion.VesselIdB))
            {
                continue;
            }

            // Records are merged into any existing set under the rebuilt pair key, so repeated
            // records for one pair add up their part ids.
            var key = OrbitalContactResolver.PairKey(
                exclusion.VesselIdA,
                exclusion.VesselIdB);
            if (!world.VesselContactPartExclusions.TryGetValue(key, out var partIds))
            {
                partIds = new HashSet<string>();
                world.VesselContactPartExclusions[key] = partIds;
            }

            partIds.UnionWith(exclusion.PartIds);
        }
    }

    /// <summary>
    /// Releases saved-session grabs whose target body is re-adopted.
    /// </summary>
    private static void ReleaseGrabsOn(
        Vessel vessel,
        HashSet<string> movedIds)
    {
        List<string>? released = null;
        // Part ids are collected first and removed afterwards, so GrabberAnchors is not changed
        // while it is being enumerated.
        foreach (var (partId, anchor) in vessel.State.GrabberAnchors)
        {
            // Only anchors on other vessels are checked; anchors of any other kind are kept.
            if (anchor.Kind != GrabberAnchorKind.Vessel)
            {
                continue;
            }

            var target = anchor.TargetVesselId;
            if (target is not null && movedIds.Contains(target))
            {
                (released ??= []).Add(partId);
            }
        }

        if (released is not null)
        {
            foreach (var partId in released)
            {
                vessel.State.GrabberAnchors.Remove(partId);
            }
        }
    }

    /// <summary>
    /// Returns a dormant system's fingerprint without building its celestial hierarchy.
    /// </summary>
    internal static string? FingerprintOf(DormantStellarSystem dormant)
    {
        // The stored fingerprint is used only while the system is unbuilt; once it is built, the
        // fingerprint is computed from the system itself.
        return !dormant.IsSystemBuilt && dormant.SavedFingerprint is not null
            ? dormant.SavedFingerprint
            : StarSystemFingerprint.Of(dormant.System);
    }

    /// <summary>Returns one canonical terrain fingerprint for each captured foreign system.</summary>
    private static Dictionary<string, string> FingerprintsOf(
        WorldState world)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // "sol" is never fingerprinted, either as the current system or as a dormant one. Dormant
        // systems with no fingerprint are left out of the result.
        if (world.Galaxy.CurrentSystemId != "sol")
        {
            result[world.Galaxy.CurrentSystemId] =
                StarSystemFingerprint.Of(world.SolarSystem);
        }

        foreach (var (systemId, dormant) in world.Galaxy.DormantSystems)
        {
            if (systemId == "sol")
            {
                continue;
            }

            var fingerprint = FingerprintOf(dormant);
            if (fingerprint is not null)
            {
                result[systemId] = fingerprint;
            }
        }

        return result;
    }
}
