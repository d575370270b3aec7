using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Resolves structural consequences when one or more numbered parts become
/// unavailable: the source vessel keeps its connected survivor, free structure
/// becomes debris, and stages are remapped through the parent's topology.
/// </summary>
internal static class PartDestructionResolver
{
    /// <summary>
    /// One connected piece after the split. Its reference motion is that of its first part in the
    /// parent pose, captured before the source vessel changes.
    /// </summary>
    private sealed record Survivor(
        HashSet<string> Ids,
        GridBlueprint Blueprint,
        SeparatorResolver.LiveAnchor? Anchor,
        Vec2D ReferenceVelocity,
        double ReferenceOmega,
        Vec2D Position);

    /// <summary>
    /// Removes destroyedId from source. The survivor chosen by ChooseSourceGroup stays on source.
    /// Other pieces become new vessels or are crushed. New vessels are also appended to
    /// additionalOwners when it is given.
    /// </summary>
    internal static void Remove(
        WorldState world,
        Vessel source,
        string destroyedId,
        WorldIncidentKind incidentKind,
        string fragmentSuffix,
        double? incidentEvalTime = null,
        List<Vessel>? additionalOwners = null)
    {
        GridBlueprint bp = source.Blueprint;
        // Destroying the only part removes the vessel outright. Debris leaves no incident record.
        if (bp.Parts.Count == 1)
        {
            if (source.Kind != VesselKind.Debris)
            {
                world.Incidents.Add(
                    incidentEvalTime ?? world.EvalTime,
                    source.Name,
                    incidentKind,
                    source.PrimaryBody.Id,
                    source.PrimaryBody.DisplayName);
            }
            source.SetBlueprint(bp.With(parts: Array.Empty<GridPart>(), dockBonds: Array.Empty<DockBond>(), decals: Array.Empty<Decal>()), true);
            // If the player was flying it, control moves to the nearest fragment before the vessel
            // leaves the world.
            if (world.ActiveVesselId == source.Id) RetargetActiveToOwnWreckage(world, source);
            world.RemoveVessel(source);
            return;
        }

        // Angle and pose are read once, before any blueprint change, so every survivor is measured
        // against the same pre-break frame.
        double parentAngle = source.State.Angle;
        VesselPoseSnapshot pose = VesselPoseSnapshot.For(source);
        Assembly oldStructure = source.Structure;
        // Only the segment holding the destroyed part is repartitioned. Other segments keep their
        // chunks.
        int owningSegment = oldStructure.SegmentOf(destroyedId);
        GridBlueprint owningSegmentBp = oldStructure.Segments[owningSegment];

        var remainingParts = new List<GridPart>(owningSegmentBp.Parts.Count - 1);
        foreach (GridPart part in owningSegmentBp.Parts)
            if (part.InstanceId != destroyedId)
                remainingParts.Add(part);
        HashSet<string> remainingIds = BlueprintSurgery.IdSet(remainingParts);
        // The destroyed part disappears from every survivor, but TOPOLOGY must
        // not be recomputed from face adjacency: two parts can share a large
        // face without being physically connected. `Partition` is the
        // mechanical adjacency authority, including planar members, couplers/
        // docks, non-radial attachments, and coaxial belt/sort-conveyor runs. In
        // particular a decoupler is one segment role; only its two part IDs may
        // survive as separate vessels, and a stack planar connector no longer
        // creates a pretend radial side adjacency across the destroyed part.
        // Reading structural intent from PartDef.Category / BodyShape is
        // forbidden, and reading it from StructuralFace/AttachmentFrame inside
        // a categorical predicate is equally forbidden: those are geometric
        // adjacency, not semantic intent. `Partition` encodes structural intent
        // only through the direct role/coupler fields of BlueprintPartitionRules.
        List<IReadOnlySet<string>> mechanicalComponents = VesselPartitioner.Partition(
            owningSegmentBp.With(
                parts: remainingParts,
                dockBonds: BlueprintSurgery.FilterDockBonds(owningSegmentBp.DockBonds, remainingIds),
                decals: BlueprintSurgery.FilterDecals(owningSegmentBp, remainingIds)),
            VesselPartitioner.MechanicalPair)
            .Select(component => (IReadOnlySet<string>)component)
            .ToList();
        // An empty partition, such as when the segment held only the destroyed part, still passes
        // one component (possibly empty), so SplitChunk always receives at least one.
        if (mechanicalComponents.Count == 0) mechanicalComponents.Add(remainingIds);

        StructureSurgery.SplitResult split = StructureSurgery.SplitChunk(oldStructure, oldStructure.ChunkIds[owningSegment], mechanicalComponents, source.State.JointAngle);
        IReadOnlyList<StructureSurgery.Piece> structuralPieces = StructureSurgery.PartitionConnected(split.Structure, split.ChunkPosesInOldBody);
        var survivors = new List<Survivor>(structuralPieces.Count);
        foreach (StructureSurgery.Piece piece in structuralPieces)
        {
            GridBlueprint raw = StructureProjection.Flatten(piece.Structure, bp.Name);
            // Pieces that flatten to no parts are dropped, so there can be fewer survivors than
            // structural pieces.
            if (raw.Parts.Count == 0) continue;
            HashSet<string> ids = BlueprintSurgery.IdSet(raw.Parts);
            GridBlueprint cleaned = BlueprintSurgery.StripLoneWheelStrut(raw.With(
                parts: null,
                dockBonds: null,
                decals: StructureProjection.DecalsOnFrames(BlueprintSurgery.FilterDecals(bp, ids), bp.Parts, raw.Parts),
                stages: StageOps.FilterTo(source.Stages, ids),
                referenceImage: bp.ReferenceImage));
            // The splitter's persistent keyed structure is the authority for
            // every survivor: a live separation captures unknown effectors, and
            // the split helper's structure mirror can otherwise leave duplicate
            // ExtraPayload pieces in the vessel's assembly.
            Assembly structure = ReferenceEquals(cleaned.Parts, raw.Parts) ? piece.Structure : Assembly.Of(cleaned);
            AssemblyCompiler.Prime(cleaned, structure);

            // Position/velocity use that survivor's own structural anchor and
            // its current relaxed pose. This resets stress order/backlog without
            // teleporting the centre of mass or erasing the joint motion of a
            // lower chunk such as a fin held by resolved hinge reaction.
            GridPart anchor = bp.ByInstanceId(cleaned.Parts[0].InstanceId);
            PartDef anchorDef = PartCatalog.Resolve(anchor);
            Vec2D bodyCentre = pose.PartCentreBodyLocal(anchor, anchorDef);
            Vec2D localOffset = bodyCentre.Rotated(parentAngle);
            Vec2D jointVelocity = pose.JointVelocityAtBodyPoint(anchor.InstanceId, bodyCentre);
            // The anchor's world velocity is the parent velocity, plus parent spin at the rotated
            // offset, plus the anchor's joint velocity turned into world axes.
            Vec2D referenceVelocity = source.State.Velocity
                + Vec2D.SpinVelocity(source.State.AngularVelocity, localOffset)
                + jointVelocity.Rotated(parentAngle);
            // Spin is built the same way: the parent rate plus the joint rate at the anchor.
            double referenceOmega = source.State.AngularVelocity + JointOmega(pose, anchor.InstanceId, bodyCentre, jointVelocity);
            SeparatorResolver.LiveAnchor? liveAnchor = SeparatorResolver.CaptureLiveAnchor(pose, anchor, source.State.PrecisePosition, parentAngle);
            survivors.Add(new Survivor(ids, cleaned, liveAnchor, referenceVelocity, referenceOmega, source.State.Position + localOffset));
        }

        int sourceGroup = ChooseSourceGroup(source, survivors);
        Survivor keep = survivors[sourceGroup];
        // Read before anything changes, so crushed-part events report the pre-split active flag.
        bool sourceWasActive = world.ActiveVesselId == source.Id;
        // Captured before the source blueprint shrinks, so it still sees every original part.
        var topologyLens = RopeTopologySnapshot.Capture(world, source);

        // Keep the existing vessel object for the selected survivor. Anything
        // else promotes to ordinary FlightState debris with the same topology.
        source.SetBlueprint(keep.Blueprint);
        // reindex: false keeps the original stage numbers on each survivor.
        source.Stages = StageOps.FilterTo(source.Stages, keep.Ids);
        ApplyMotion(source, keep, parentAngle);

        var newOwners = new List<Vessel>(survivors.Count - 1);
        // Contact between all products of this split stays suppressed for 0.75 s of sim time.
        double blockContactUntil = world.SimTime + 0.75;
        for (int i = 0; i < survivors.Count; i++)
        {
            if (i == sourceGroup) continue;
            Survivor info = survivors[i];
            // Abandoned/spent booster shells are debris by mission law even when
            // the history-retention defaults are disabled. If an umbilical still
            // names a vanished crew module, treat that structural stub as debris;
            // never let the untracked riders teleport to the orbital waypoint.
            if (!HasCommandPod(info.Blueprint) && !CarriesCrew(source.State, info.Ids)
                && !DebrisRetention.Keeps(world, source, info.Blueprint.Parts[0].InstanceId))
            {
                GridBlueprintPhysics physics = GridBlueprintPhysics.Of(info.Blueprint);
                world.SimEvents.Add(new PartsCrushedEvent
                {
                    VesselId = source.Id,
                    BodyId = source.PrimaryBody.Id,
                    CrushedPartIds = new List<string>(info.Ids),
                    WorldPosition = info.Position,
                    OriginShift = Vec2D.Zero,
                    WasActive = sourceWasActive,
                    SpanMetres = Math.Max(physics.Width, physics.Height),
                });
                continue;
            }

            // Per-part state for this piece must leave source before Prune runs, or it would be
            // discarded.
            var debrisState = new VesselState();
            VesselRuntimeState.CopySharedScalars(source.State, debrisState);
            VesselRuntimeState.Move(source.State, debrisState, info.Ids);
            var debris = new Vessel(
                FreshDebrisId(world, source.Id, fragmentSuffix),
                source.PrimaryBody,
                debrisState)
            {
                HazardAlertsMuted = source.HazardAlertsMuted,
                Abandoned = source.Abandoned,
                Stages = StageOps.FilterTo(info.Blueprint.Stages, info.Ids),
            };
            debris.SetBlueprint(info.Blueprint);
            // Water state belongs to the piece, not the original vessel name.
            // Without this transfer a salvaged monitor can briefly fund itself
            // from the abandoned chamber's outstanding latent-heat debt.
            source.WaterImpactWork?.CopyWetPartsTo(debris);
            debris.Kind = HasCommandPod(info.Blueprint) || VesselKindPolicy.HasCrewAboard(debris)
                ? VesselKind.Player
                : VesselKind.Debris;
            ApplyMotion(debris, info, parentAngle);
            // Lineage lets RetargetActiveToOwnWreckage tell fragments apart from unrelated
            // vessels.
            debris.InheritLaunchLineage(source);
            world.AddVessel(debris);
            VesselSplit.Record(world, source, debris);
            newOwners.Add(debris);
            additionalOwners?.Add(debris);
            // Any separation that fractured or mechanically released the source
            // can leave the survivor overlapping its own wreckage during the
            // same frame. Treat the two hulls as one compound body until the
            // pieces have parted, preventing a fabricated rigid-body collision.
            OrbitalContactResolver.SuppressPair(world, source.Id, debris.Id, blockContactUntil);
        }

        // Sibling fragments from the same split can overlap each other as
        // well; suppress contact between every pair of new owners for the
        // same window.
        for (int i = 0; i < newOwners.Count; i++)
            for (int j = i + 1; j < newOwners.Count; j++)
                OrbitalContactResolver.SuppressPair(world, newOwners[i].Id, newOwners[j].Id, blockContactUntil);

        // Pruning waits until every new vessel has taken its parts' state.
        VesselRuntimeState.Prune(source.State, keep.Ids);
        // Every remap is keyed by the old source id. Apply runs once, after all owners are mapped.
        topologyLens?.RemapTo(source, source.Id);
        foreach (Vessel owner in newOwners) topologyLens?.RemapTo(owner, source.Id);
        topologyLens?.Apply(world);
    }

    // A command module owns continuity. If no module survives, the first
    // crewed fragment, or else the largest one, stays on the original record
    // because ownership must live somewhere.
    private static int ChooseSourceGroup(Vessel source, List<Survivor> survivors)
    {
        int firstWithCrew = -1;
        int largest = 0;
        for (int i = 0; i < survivors.Count; i++)
        {
            Survivor info = survivors[i];
            if (HasCommandPod(info.Blueprint)) return i;
            // Strict > keeps the earliest of equally sized pieces.
            if (info.Ids.Count > survivors[largest].Ids.Count) largest = i;
            foreach (string id in info.Ids)
            {
                if (firstWithCrew < 0 && source.State.CrewByPart.TryGetValue(id, out var crew) && crew.Count > 0)
                    firstWithCrew = i;
            }
        }
        return firstWithCrew >= 0 ? firstWithCrew : largest;
    }

    private static void ApplyMotion(Vessel vessel, Survivor info, double parentAngle)
    {
        // This must be the same anchor part used to build info's reference motion.
        GridPart anchor = info.Blueprint.Parts[0];
        if (info.Anchor is { } liveAnchor)
        {
            // Fresh structure has no transient contact/fatigue state. Put the
            // survivor center of mass on top of the previous independent point
            // so a significant jettisoned mass remains bounded and mutually
            // separated even before either body has an owner.
            SeparatorResolver.ApplyLiveAnchor(vessel, anchor, liveAnchor, parentAngle);
        }

        // Keep the precise single-axi offset. A grid-cell snap here can add a
        // sub-metre torque arm and slowly spin small debris.
        VesselPoseSnapshot pose = VesselPoseSnapshot.For(vessel);
        // The pose above is read after ApplyLiveAnchor, so it reflects any re-anchoring.
        Vec2D anchorCentre = pose.PartCentreBodyLocal(anchor, PartCatalog.Resolve(anchor));
        Vec2D anchorJointVelocity = pose.JointVelocityAtBodyPoint(anchor.InstanceId, anchorCentre);

        // Separation has already given the atomic Assembly its settled per-link
        // state. Reset absolute velocity so the anchor's own hinge/piston/
        // propeller drive cannot be inherited as pretend parent momentum.
        vessel.State.AngularVelocity = info.ReferenceOmega - JointOmega(pose, anchor.InstanceId, anchorCentre, anchorJointVelocity);
        vessel.State.Velocity = info.ReferenceVelocity
            - Vec2D.SpinVelocity(vessel.State.AngularVelocity, anchorCentre.Rotated(vessel.State.Angle))
            - anchorJointVelocity.Rotated(vessel.State.Angle);
        // Drop rails and wake the body so it integrates from this state at once.
        vessel.Rails = null;
        vessel.Sleeping = false;
        vessel.ContactPersistent = true;
    }

    /// <summary>
    /// Joint rate at point. A rigid turn at ω adds velocity (0, ω) one unit along +X, so the Y
    /// difference is ω, and any translation cancels.
    /// </summary>
    private static double JointOmega(VesselPoseSnapshot pose, string id, Vec2D point, Vec2D velocity) =>
        (pose.JointVelocityAtBodyPoint(id, point + new Vec2D(1, 0)) - velocity).Y;

    private static bool CarriesCrew(VesselState state, HashSet<string> ids)
    {
        foreach (string id in ids)
            if (state.CrewByPart.TryGetValue(id, out var crew) && crew.Count > 0) return true;
        return false;
    }

    internal static bool HasCommandPod(GridBlueprint bp)
    {
        // A null blueprint or an unresolved part counts as no command pod.
        if (bp is null) return false;
        for (int i = 0; i < bp.Parts.Count; i++)
            if (PartCatalog.Resolve(bp.Parts[i])?.Category == PartCategory.Command) return true;
        return false;
    }

    // Split fragments keep their parent's id stem and add the role suffix
    // with the first ordinal that is not yet in use.
    private static string FreshDebrisId(WorldState world, string sourceId, string suffix)
    {
        // With a spawn allocator, stem and suffix are ignored.
        if (world.SpawnIds is { } ids) return ids.Next(string.Empty);

        string stem = DerivedVesselId.Stem(sourceId);
        int ordinal = 0;
        string candidate;
        do
        {
            // With stem "A" and suffix "D" it tries A-D0, then A-D1, and so on while each is
            // taken.
            candidate = $"{stem}-{suffix}{ordinal++}"; // -D0, -P0, …
        } while (world.IsVesselIdInUse(candidate));
        return candidate;
    }

    internal static void RetargetActiveToOwnWreckage(WorldState world, Vessel source)
    {
        Vessel? ownedDebris = null;
        Vessel? nearestDebris = null;
        double bestOwned = double.PositiveInfinity;
        double bestAny = double.PositiveInfinity;
        // Id-stem matching applies only without a spawn allocator. A minted fragment wins over any
        // nearer unrelated vessel.
        bool nominalIds = world.SpawnIds is null;
        foreach (Vessel vessel in world.Vessels)
        {
            if (vessel.Id == source.Id || vessel.Kind == VesselKind.Asteroid) continue;
            Vec2D d = vessel.State.Position - source.State.Position;
            // Squared distance is enough, since only the ordering matters.
            double dist2 = d.X * d.X + d.Y * d.Y;
            if (nominalIds && DerivedVesselId.IsMintedFrom(vessel.Id, source.Id))
            {
                if (dist2 < bestOwned)
                {
                    bestOwned = dist2;
                    ownedDebris = vessel;
                }
            }
            else if (!source.HasDistinctLaunchLineage(vessel) && dist2 < bestAny)
            {
                // The name-id stem is only a convenient fallback for an
                // unminted snapshot. A distinct vessel that merely shares the
                // player's name is not a fragment of that source.
                bestAny = dist2;
                nearestDebris = vessel;
            }
        }
        Vessel? target = ownedDebris ?? nearestDebris;
        // With no candidate, the active id is left unchanged.
        if (target is not null) world.ActiveVesselId = target.Id;
    }
}
