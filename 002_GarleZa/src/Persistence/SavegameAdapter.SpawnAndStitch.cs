using System;
using System.Collections.Generic;
using System.Linq;
using GarleZa.Core.Asteroids;
using GarleZa.Core.Bodies;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Missions;
using GarleZa.Core.Rocket;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Sim;

namespace GarleZa.Persistence;

/// <summary>Assembles, unpacks, and hydrates whole <see cref="Savegame"/> snapshots against the
/// live mod catalogs, world state, and compiler.</summary>
public static partial class SavegameAdapter
{
    private static LaunchPieces ComputeLaunchPieces(GridBlueprint blueprint)
    {
        var spanning = VesselPartitioner.Partition(blueprint, VesselPartitioner.MechanicalPair);
        var mechanical = RopePairResolver.WithoutRopeParts(blueprint);
        var spanningWithoutRopes = new List<HashSet<string>>();
        foreach (HashSet<string> component in spanning)
            if (!RopePairResolver.IsRopeOnlyComponent(blueprint, component))
                spanningWithoutRopes.Add(component);
        var parts = blueprint.Parts;
        // With zero or one non-rope group there is nothing to split, so the whole rope-free
        // blueprint launches as one.
        if (spanningWithoutRopes.Count <= 1)
            return new LaunchPieces(mechanical, null);

        var flyable = new List<(GridBlueprint, bool)>();
        var standing = new List<(GridBlueprint, bool)>();
        foreach (HashSet<string> component in spanningWithoutRopes)
        {
            // Document order within a group, with the dock bonds, decals and stages
            // filtered down to the group's own parts.
            var pieceParts = new List<GridPart>();
            bool hasPillar = false;
            foreach (GridPart part in parts)
            {
                if (!component.Contains(part.InstanceId)) continue;
                pieceParts.Add(part);
                PartDef? def = PartCatalog.Resolve(part);
                if (def is { Category: PartCategory.Generic }) hasPillar = true;
            }
            // A group whose ids match no blueprint part yields no piece.
            if (pieceParts.Count == 0) continue;
            HashSet<string> ids = BlueprintSurgery.IdSet(pieceParts);
            GridBlueprint piece = blueprint.With(
                parts: pieceParts,
                dockBonds: BlueprintSurgery.FilterDockBonds(blueprint.DockBonds, ids),
                decals: BlueprintSurgery.FilterDecals(blueprint, ids),
                stages: StageOps.FilterTo(blueprint.Stages, ids));
            // The flag records whether the piece holds a structure-category part. Those pieces are
            // listed ahead of the rest.
            if (hasPillar) flyable.Add((piece, true));
            else standing.Add((piece, false));
        }

        // Groups with a structure part first, then the rest.
        var all = new List<(GridBlueprint, bool)>(flyable.Count + standing.Count);
        all.AddRange(flyable);
        all.AddRange(standing);
        return new LaunchPieces(mechanical, all);
    }

    private static GridBlueprint ComputeEffectiveLaunchBlueprint(GridBlueprint blueprint)
    {
        // Variants are checked first, so a missing part throws before winch cables or dock seams
        // are touched.
        blueprint = RequireResolvedVariants(blueprint);
        // An empty blueprint launches the starter design instead.
        GridBlueprint mechanical = DockSeamDeriver.Normalize(blueprint.Parts.Count == 0
            ? DefaultBlueprints.Starter()
            : CompoundParts.RefreshWinchCables(blueprint));
        return EffectiveRuntimeBlueprint(mechanical);
    }

    private static GridBlueprint RequireResolvedVariants(GridBlueprint blueprint)
    {
        foreach (GridPart part in blueprint.Parts)
            if (PartCatalog.Resolve(part) is null)
                throw new SavegameCodecException(
                    $"Missing part or variant '{part.CatalogId}:{part.VariantId}'.");
        return blueprint;
    }
    private static void CapFuelAtCapacity(Vessel vessel)
    {
        GridBlueprint? blueprint = vessel.Blueprint;
        // With no blueprint or no recorded fuel, there is nothing to cap.
        if (blueprint is null || vessel.State.TankFuelKg.Count == 0) return;
        var tapers = TankTaperResolver.Resolve(blueprint);
        foreach (GridPart part in blueprint.Parts)
        {
            if (!vessel.State.TankFuelKg.TryGetValue(part.InstanceId, out double fill)) continue;
            PartDef? def = PartCatalog.Resolve(part);
            if (def?.Tank is null) continue;
            // A part without a taper entry uses the default TankTaper.
            tapers.TryGetValue(part.InstanceId, out TankTaper taper);
            double capacity = TankTaperResolver.EffectiveFuelCapacity(part, def, taper);
            // This only ever lowers fuel, never raises it. For example, 1,200 kg in a 1,000 kg
            // tank becomes 1,000 kg, while 800 kg stays as it is.
            if (fill > capacity) vessel.State.TankFuelKg[part.InstanceId] = capacity;
        }
    }

    private static void MoveOntoAssembledFrame(Vessel vessel)
    {
        if (vessel.Blueprint is null || vessel.Physics is null) return;
        var target = GridBlueprintPhysics.LegacyFrameCentre(vessel.Blueprint);
        if (target is null) return;

        // Shift the vessel so its bounding-box centre lands on the legacy frame centre.
        var ownPhys = vessel.Physics.BboxCentre; // body-local
        double dxLocal = target.Value.Item1 - ownPhys.Item1;
        // The Y difference is taken the opposite way round from X. Flipping it would move the
        // vessel the wrong way vertically.
        double dyLocal = ownPhys.Item2 - target.Value.Item2;
        Vec2D worldShift = VesselCollisionGeometry.BodyLocalToWorld(new Vec2D(dxLocal, dyLocal), vessel.State.Angle);
        // Angular velocity is read before the move and paired with the same worldShift, so the
        // spin correction matches the displacement that was applied.
        double angularVelocity = vessel.State.AngularVelocity;
        vessel.State.MoveBy(-worldShift);
        // The bbox centre is fixed in the body frame, so under spin the shift also changes
        // the velocity of the reference point; remove that spin-induced part.
        vessel.State.Velocity -= Vec2D.SpinVelocity(angularVelocity, worldShift);
    }
    private static GridBlueprint EffectiveRuntimeBlueprint(GridBlueprint blueprint)
        => EffectiveRuntimeCache.Get(blueprint);

    /// <summary>The in-flight save never embeds the import screenshot: imagery runs to
    /// hundreds of kilobytes (base64) and would balloon every autosave tick.</summary>
    private static GridBlueprint StripReferenceImage(GridBlueprint blueprint)
        => blueprint.ReferenceImage is null
            ? blueprint
            : blueprint.With(referenceImage: null, clearReferenceImage: true);
    private static Vessel SpawnVessel(string id, CelestialBody spawnBody, GridBlueprint blueprint,
        Vec2D layoutOffset, double layoutCentreAboveBottom, StructureDef? spawnStructure,
        double? fallbackSpawnAngleRad, double? fallbackSurfaceClearanceMetres, double padOffsetMetres,
        double gridAngleRad = 0)
    {
        // The angle is taken from the structure first, then the fallback angle, then the body's
        // default.
        double angle = spawnStructure?.Angle ?? fallbackSpawnAngleRad ?? SurfaceSpawnSite.DefaultAngle(spawnBody);

        // With a structure, the pad offset is a sideways distance added along 'right'. Without one
        // it stays zero here and becomes an angle instead. For example, 50 m on a 600,000 m radius
        // turns the angle by about 8.3e-5 rad, and Max(1.0, …) keeps a zero or tiny radius from
        // blowing that angle up.
        double longitudinalOffset = spawnStructure is null ? 0 : padOffsetMetres;
        // Without a structure, the pad offset slides the spawn angle along the surface,
        // arc-length matched so the horizontal spacing holds at any body radius.
        if (spawnStructure is null && padOffsetMetres != 0)
            angle += padOffsetMetres / Math.Max(1.0, spawnBody.SurfaceRadiusAt(angle));
        double surfaceAltitude = spawnStructure is null ? (fallbackSurfaceClearanceMetres ?? 0) : 0;
        double deckTopAboveCentre = spawnStructure is null ? 0 : StructureDeckTop(spawnStructure);
        // This is the height of the layout centre above the surface. For example, a centre 4 m
        // above the bottom, offset 1 m, on a 2 m deck gives 7 m.
        double worldHeightAboveBottom = layoutCentreAboveBottom + layoutOffset.Y + deckTopAboveCentre + surfaceAltitude;
        // The radius is sampled at the final angle, after any pad-offset shift.
        double surfaceRadius = spawnBody.SurfaceRadiusAt(angle);
        if (spawnStructure is not null) surfaceRadius += spawnStructure.TerrainOffsetMetres;
        double centreDistance = surfaceRadius + worldHeightAboveBottom;
        var up = new Vec2D(Math.Cos(angle), Math.Sin(angle));
        // 'right' is 'up' rotated a quarter turn counter-clockwise.
        var right = new Vec2D(-up.Y, up.X);
        Vec2D position = up * centreDistance + right * (layoutOffset.X + longitudinalOffset);

        (double maxChargeKwh, double chargeKwh) = InitialBatteryCharge(blueprint);
        var state = new VesselState
        {
            Position = position,
            Velocity = Vec2D.Zero,
            Angle = angle + Math.PI / 2 + gridAngleRad, // nose outward
            EngineOn = false,
            Throttle = 1.0,
            MaxChargeKwh = maxChargeKwh,
            ChargeKwh = chargeKwh,
            RcsEnabled = RcsLaunchState.EnabledAtLaunch(blueprint),
            SasCalibration = SasCalibrationAngle.Normalize(blueprint.SasCalibration),
        };
        // Unpack the packed spares into the state before the vessel is built.
        blueprint = PackedSpares.Unpack(state, blueprint);
        return new Vessel(id, spawnBody, state, blueprint, name: blueprint.Name);
    }

    /// <summary>Battery capacity and starting charge for a freshly spawned vessel. A battery
    /// starts at its own fill fraction.</summary>
    private static (double MaxChargeKwh, double ChargeKwh) InitialBatteryCharge(GridBlueprint blueprint)
    {
        double maxChargeKwh = 0, chargeKwh = 0;
        foreach (GridPart part in blueprint.Parts)
        {
            PartDef? def = PartCatalog.Resolve(part);
            double capacity = def is null ? 0 : BatteryNetwork.EffectiveMaxChargeKwh(part, def); // null def -> 0, skipped
            if (capacity <= 0) continue; // not a battery
            maxChargeKwh += capacity;
            // The fill fraction is clamped to [0, 1]. For example, 10 kWh at 0.5 plus 5 kWh at 1.3
            // gives a maximum of 15 kWh and a charge of 10 kWh. With no batteries the result is
            // (0, 0).
            chargeKwh += capacity * Math.Clamp(part.BatteryFillFraction, 0, 1);
        }
        return (maxChargeKwh, chargeKwh);
    }

    /// <summary>Seed the default derelicts into an explicitly supplied world. The
    /// engine has NO global gameplay world any more: every entry point owns its own.</summary>
    public static void SeedDefaultWorldObjects(WorldState world)
        => AddDefaultWorldObjects(world);

    private static void AddDefaultWorldObjects(WorldState world)
    {
        // The asteroid placements from the catalog (built-in plus mods), skipping any
        // whose vessel is already in the world.
        foreach (AsteroidPlacement placement in GarleZa.Mods.Catalogs.Asteroids.All)
        {
            // Skipping existing ids makes seeding repeatable on the same world. A placement for
            // which CreateVessel returns null is simply skipped.
            if (world.ById(placement.EffectiveVesselId) is not null) continue;
            Vessel? asteroid = AsteroidSpawn.CreateVessel(placement, world);
            if (asteroid is not null) world.AddVessel(asteroid);
        }
    }
    private static double StructureDeckTop(StructureDef pad)
        => StructureCollisionGeometry.Of(pad).Top;
    private static StructureDef? SpawnStructureFor(StructureCatalog structures, CelestialBody body, string structureId)
    {
        // Prefer the player's chosen structure id -- if it still exists and is on this
        // body. Otherwise fall through to the body's spawn pad.
        if (!string.IsNullOrWhiteSpace(structureId))
        {
            StructureDef? chosen = structures.TryById(structureId);
            // The match is an ordinal id comparison. A chosen structure on a different body is
            // ignored in favour of this body's spawn pad.
            if (chosen is not null && string.Equals(chosen.BodyId, body.Id, StringComparison.Ordinal))
                return chosen;
        }
        return structures.SpawnPadFor(body.Id);
    }
    private static Vec2D LayoutOffsetFor(GridBlueprint component, GridBlueprintPhysics layoutPhys)
    {
        var physics = GridBlueprintPhysics.Of(component);
        return new Vec2D(
            physics.BboxCentre.Item1 - layoutPhys.BboxCentre.Item1,
            physics.BboxCentre.Item2 - layoutPhys.BboxCentre.Item2);
    }
    private static Savegame MigrateBeforeLaunch(Savegame previous)
    {
        var mapping = new SavedGalaxyMap(previous, GalacticCatalog.Default, null);
        Savegame result = mapping.Normalize(previous);
        // When the map was not regenerated, the normalized save is used as is. Otherwise the
        // vessel and world-layout fields come from a save rebuilt from the previous one, and the
        // rest of the normalized result is kept.
        if (!mapping.Regenerated) return result;
        Savegame reset = ToSavegame(FromSavegame(previous), previous.Name, result.StartBodyId,
            previous.LaunchBlueprint, result.StartStructureId, true);
        return result with
        {
            Vessels = reset.Vessels,
            RopePairs = reset.RopePairs,
            SystemFingerprints = reset.SystemFingerprints,
            CurrentStarSystemId = reset.CurrentStarSystemId,
            BodyEphemeris = reset.BodyEphemeris,
            Relativity = reset.Relativity,
        };
    }
    private static Savegame StitchLaunchSave(
        Savegame previous, GridBlueprint launchBlueprint, Savegame freshSave,
        List<VesselSnapshot> vessels, string activeId, HashSet<string> allIds,
        HashSet<string> survivingPreviousIds,
        IReadOnlyDictionary<string, string> freshIdMap, int nextLaunchOrdinal)
    {
        // The nav target survives only if its vessel is still among the merged ids.
        bool keepNavTarget = previous.NavTargetVesselId is not null
                             && allIds.Contains(previous.NavTargetVesselId);

        // Surviving previous pairs first, then the fresh flight's own -- re-keyed through the
        // rename map.
        var ropePairs = new List<RopePair>();
        // A previous rope pair is kept only when both of its vessels survived.
        foreach (RopePair p in previous.RopePairs)
            if (survivingPreviousIds.Contains(p.VesselIdA) && survivingPreviousIds.Contains(p.VesselIdB))
                ropePairs.Add(new RopePair(p));
        foreach (RopePair p in freshSave.RopePairs)
            ropePairs.Add(new RopePair(p) { VesselIdA = freshIdMap[p.VesselIdA], VesselIdB = freshIdMap[p.VesselIdB] });

        // LaunchCount saturates at int.MaxValue instead of wrapping. StartOrbit and
        // LaunchAutomation are cleared for the new flight.
        return previous with
        {
            StartBodyId = freshSave.StartBodyId,
            StartStructureId = freshSave.StartStructureId,
            StartOrbit = null,
            ActiveVesselId = activeId,
            Vessels = vessels,
            LaunchBlueprint = launchBlueprint,
            LaunchAutomation = null,
            NavTargetVesselId = keepNavTarget ? previous.NavTargetVesselId : null,
            MissionStates = ScrubDeletedAnchors(previous.MissionStates, survivingPreviousIds),
            LaunchCount = previous.LaunchCount < int.MaxValue ? previous.LaunchCount + 1 : int.MaxValue,
            RequiredMods = freshSave.RequiredMods,
            RopePairs = ropePairs,
            NextCrewOrdinal = freshSave.NextCrewOrdinal,
            NextLaunchOrdinal = nextLaunchOrdinal,
            SystemFingerprints = MergedFingerprints(previous.SystemFingerprints, freshSave.SystemFingerprints),
        };
    }
    private static Dictionary<string, string> MergedFingerprints(
        IReadOnlyDictionary<string, string> previous, IReadOnlyDictionary<string, string> fresh)
    {
        var result = new Dictionary<string, string>(previous, StringComparer.Ordinal);
        // On a shared key, the fresh fingerprint replaces the previous one.
        foreach ((string key, string value) in fresh)
            result[key] = value;
        return result;
    }
    private static Dictionary<string, MissionState> ScrubDeletedAnchors(
        IReadOnlyDictionary<string, MissionState> states, HashSet<string> survivingPreviousIds)
    {
        var result = new Dictionary<string, MissionState>(states.Count);
        foreach ((string missionId, MissionState state) in states)
            // An in-progress mission anchored to a vessel that did not survive starts over,
            // keeping only its completion record.
            result[missionId] = state.IsInProgress
                                && state.AnchorVesselId is not null
                                && !survivingPreviousIds.Contains(state.AnchorVesselId)
                ? new MissionState
                {
                    MissionId = state.MissionId,
                    CompletionCount = state.CompletionCount,
                    CompletedAtSimTime = state.CompletedAtSimTime,
                    CompletedBonusIds = state.CompletedBonusIds,
                }
                : state;
        return result;
    }
    private static RenamedLaunchSnapshots RenameLaunchSnapshots(
        List<VesselSnapshot> snapshots, string activeId, HashSet<string> usedIds, ref int nextLaunchOrdinal)
    {
        var renamed = new List<VesselSnapshot>(snapshots.Count);
        var idMap = new Dictionary<string, string>(snapshots.Count);
        string? renamedActiveId = null;
        string? firstId = null;
        foreach (VesselSnapshot snap in snapshots)
        {
            string newId = NextLaunchId(ref nextLaunchOrdinal, usedIds);
            // The new id is reserved at once, so the next NextLaunchId call cannot return it
            // again.
            usedIds.Add(newId);
            // Add throws if two snapshots share an id.
            idMap.Add(snap.Id, newId);
            firstId ??= newId;
            renamed.Add(CopySnapshot(snap, newId, firstId));
            if (snap.Id == activeId) renamedActiveId = newId;
        }
        // If the active id is not among the snapshots, the first renamed vessel becomes active.
        // With no snapshots at all, the original id is kept.
        return new RenamedLaunchSnapshots(
            renamed,
            renamedActiveId ?? (renamed.Count > 0 ? renamed[0].Id : activeId),
            idMap);
    }

    // ---- Composite structures (boot chain) -------------------------------------------------
    //
    // The topology is persisted in a restart-stable shape: each chunk is the ordered list of
    // its parts' InstanceIds (instance-based, not document positions), each bond carries its
    // role, PART IDS, parent-local pivots and axis. On restore the instance ids resolve against
    // the runtime blueprint, so the rebuilt bonds point at exactly the parts that were saved.
    private static SavedStructure? SnapshotStructure(Vessel v)
    {
        Assembly s = v.Structure;
        // With one chunk or none, no structure is saved, and on restore a null Structure leaves
        // the runtime blueprint in place.
        if (s.Chunks.Count <= 1) return null;

        var chunkPartIds = new List<System.Collections.Generic.List<string>>(s.Chunks.Count);
        foreach (GridBlueprint chunk in s.Chunks)
        {
            var ids = new List<string>(chunk.Parts.Count);
            foreach (GridPart p in chunk.Parts) ids.Add(p.InstanceId);
            chunkPartIds.Add(ids);
        }

        var bonds = new List<SavedBond>(s.Bonds.Count);
        // These kind strings must stay in step with the set PrimeSavedStructure accepts, which
        // rejects any other string. A bond kind not named here is written as "capture".
        foreach (StructureBond b in s.Bonds)
            bonds.Add(new SavedBond
            {
                Kind = b.Kind switch
                {
                    BondKind.Revolute => "revolute",
                    BondKind.Prismatic => "prismatic",
                    BondKind.Dock => "dock",
                    BondKind.Weld => "weld",
                    _ => "capture",
                },
                ParentPartId = b.ParentPartId,
                ChildPartId = b.ChildPartId,
                RestAngle = b.RestAngle,
                PivotParentX = b.PivotParent.X,
                PivotParentY = b.PivotParent.Y,
                PivotChildX = b.PivotChild.X,
                PivotChildY = b.PivotChild.Y,
                AxisX = b.Axis.X,
                AxisY = b.Axis.Y,
                ParentFaceDir = b.ParentFaceDir,
                ChildFaceDir = b.ChildFaceDir,
                Clipped = b.Clipped,
            });

        return new SavedStructure { ChunkPartIds = chunkPartIds, Bonds = bonds };
    }

    /// <summary>
    /// Rebuilds a vessel's saved structure on a copy of its runtime blueprint and primes the
    /// assembly compiler with it. Returns the runtime blueprint unchanged when the snapshot
    /// recorded no structure, a saved bond is of an unknown kind or malformed, or the chunk
    /// membership no longer matches the blueprint.
    /// </summary>
    private static GridBlueprint PrimeSavedStructure(VesselSnapshot snap, GridBlueprint runtimeBp)
    {
        if (snap.Structure is null) return runtimeBp;
        var bonds = new List<StructureBond>(snap.Structure.Bonds.Count);
        foreach (SavedBond sb in snap.Structure.Bonds)
        {
            // A single unreadable bond abandons the entire saved structure instead of rebuilding
            // part of it, so the vessel spawns on its runtime blueprint as is.
            if (sb.Kind is not ("revolute" or "prismatic" or "dock" or "weld" or "capture"))
                return runtimeBp; // a saved bond kind this build no longer carries
            // A prismatic bond needs a unit axis.
            if (sb.Kind == "prismatic"
                && Math.Abs(sb.AxisX * sb.AxisX + sb.AxisY * sb.AxisY - 1.0)
                    > LaunchSupportEpsilonMetres)
                return runtimeBp;
            bonds.Add(new StructureBond
            {
                Kind = sb.Kind switch
                {
                    "revolute" => BondKind.Revolute,
                    "prismatic" => BondKind.Prismatic,
                    "dock" => BondKind.Dock,
                    "weld" => BondKind.Weld,
                    _ => BondKind.Capture,
                },
                ParentPartId = sb.ParentPartId, ChildPartId = sb.ChildPartId,
                RestAngle = sb.RestAngle,
                PivotParent = new Vec2D(sb.PivotParentX, sb.PivotParentY),
                PivotChild = new Vec2D(sb.PivotChildX, sb.PivotChildY),
                Axis = new Vec2D(sb.AxisX, sb.AxisY),
                ParentFaceDir = sb.ParentFaceDir,
                ChildFaceDir = sb.ChildFaceDir,
                Clipped = sb.Clipped,
            });
        }
        GridBlueprint spawnBp = runtimeBp.With();
        Assembly? primed = GarleZa.Core.Rocket.Assemblies.StructureProjection.Rebuild(spawnBp, snap.Structure.ChunkPartIds, bonds);
        if (primed is null) return runtimeBp; // stale membership
        // The assembly is primed against spawnBp, so spawnBp is what must be returned. Handing
        // back runtimeBp here would give the caller an instance the compiler was not primed with.
        AssemblyCompiler.Prime(spawnBp, primed);
        return spawnBp;
    }
}
