/*
 * Spends a cohort of fairing walls inside one chunk of a vessel's structure, turning each into
 * spent pieces and splitting the vessel wherever those pieces no longer hold it together. Spend
 * rebuilds the chunk with whole spent copies or left and right halves, and drops bonds to the
 * parts they replace. It regroups the flattened structure with SpendScope.StaysBonded and keeps
 * the group holding the chosen surviving parts as the source vessel. Every other group becomes a
 * new vessel, kicked sideways or outward. SpendScope holds the state shared by these steps, and
 * its inChunk set must be filled before partitioning, because StaysBonded reads it.
 */
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Spends a fairing in place: splits only the spent blueprint parts, keeps connected structure and
/// survivors together, and kicks the spent debris away.
/// </summary>
internal static class FairingSpendInPlace
{
    /// <summary>
    /// Faces are numbered clockwise, so (face + 2) &amp; 3 is the opposite face and an even index
    /// is a top or bottom.
    /// </summary>
    private const int Top = 0, Right = 1, Bottom = 2, Left = 3;

    /// <summary>The spend's bookkeeping: the cohort being spent, each spent piece's source wall and
    /// split side, and the ids in the edited chunk.</summary>
    private sealed class SpendScope
    {
        /// <summary>
        /// Ids of the original walls being spent.
        /// </summary>
        public HashSet<string> cohort = null!;
        /// <summary>
        /// Maps each spent piece's id to the id of the wall it came from; an id found here is
        /// spent, any other id survives.
        /// </summary>
        public Dictionary<string, string> sourceOf = null!;
        /// <summary>
        /// Filled only after the structure is flattened; StaysBonded relies on it.
        /// </summary>
        public HashSet<string> inChunk = null!;
        /// <summary>
        /// A spent piece's side: 0 for a piece that is not a half, otherwise a sign, with the two
        /// halves of one wall always opposite.
        /// </summary>
        public Dictionary<string, int> sideOf = null!;

        /// <summary>Whether the id is a cohort part that was replaced by its spent pieces, so bonds
        /// to it are dropped.</summary>
        internal bool IsReplaced(string id) => cohort.Contains(id) && !sourceOf.ContainsKey(id);

        /// <summary>Whether two touching parts stay bonded: untouched parts by the mechanical rule;
        /// spent pieces only inside the chunk, along a shared face — two pieces of different walls
        /// where neither face is a split half's torn side and they are not opposite halves' ends, a
        /// spent piece and any other part where the piece keeps that face.</summary>
        internal bool StaysBonded(GridPart a, PartDef aDef, FaceKind aFace, GridPart b, PartDef bDef, FaceKind bFace, FacePair pair)
        {
            // Spent status is looked up by id, so a whole spent copy counts as spent even where it
            // shares its wall's id.
            var aSpent = sourceOf.TryGetValue(a.InstanceId, out var aSource);
            var bSpent = sourceOf.TryGetValue(b.InstanceId, out var bSource);
            if (!aSpent && !bSpent)
                return VesselPartitioner.MechanicalPair(a, aDef, aFace, b, bDef, bFace, pair);
            // A spent piece never bonds across chunks, even to another spent piece.
            if (!inChunk.Contains(a.InstanceId) || !inChunk.Contains(b.InstanceId))
                return false;
            // When both are spent this picks a, so face below is always a's face.
            var (spent, spentDef, other, otherDef) =
                aSpent ? (a, aDef, b, bDef) : (b, bDef, a, aDef);
            // face is the spent part's side where the rectangles meet, in world-face terms; for
            // example, a's Right means b touches it on b's Left.
            var face = TouchingFace(spent, spentDef, other, otherDef);
            if (face < 0)
                return false;
            // Two halves of one wall never rejoin, and b's face is the opposite of a's; for
            // example, a's Right (1) meets b's Left, (1 + 2) & 3 = 3.
            if (aSpent && bSpent)
                return aSource != bSource
                       && !AcrossSplit(a, sideOf[a.InstanceId], face)
                       && !AcrossSplit(b, sideOf[b.InstanceId], (face + 2) & 3)
                       && !OppositeEnds(a, sideOf[a.InstanceId], sideOf[b.InstanceId], face);
            // Both tests must pass: the spent piece still has skin on that face, and the ordinary
            // mechanical rule bonds the pair.
            return Keeps(spent, sideOf[spent.InstanceId], LocalFace(spent, face))
                   && VesselPartitioner.MechanicalPair(a, aDef, aFace, b, bDef, bFace, pair);
        }
    }

    /// <summary>
    /// Returns only the new vessels; source is edited in place. Every early return of an empty
    /// array happens before source is changed.
    /// </summary>
    internal static IReadOnlyList<Vessel> Spend(
        WorldState world,
        Vessel source,
        GridPart clicked,
        PartDef clickedDef,
        int chunkIndex,
        HashSet<string> cohort)
    {
        var scope = new SpendScope { cohort = cohort };
        var blueprint = source.Blueprint;
        var structure = source.Structure;
        var chunk = structure.Segments[chunkIndex];
        // Tapers are read from the unedited blueprint, keyed by the original wall ids.
        var tapers = FairingVisualTaperResolver.Resolve(blueprint);
        scope.sourceOf = new Dictionary<string, string>();
        scope.sideOf = new Dictionary<string, int>();
        // Each cohort part adds at most two pieces, so this capacity is enough.
        var parts = new List<GridPart>(chunk.Parts.Count + scope.cohort.Count);
        foreach (var part in chunk.Parts)
        {
            if (!scope.cohort.Contains(part.InstanceId))
            {
                parts.Add(part);
                continue;
            }

            var hadTaper = tapers.TryGetValue(part.InstanceId, out var sourceTaper);
            var def = PartCatalog.Resolve(part);
            if (def is null)
                return Array.Empty<Vessel>();
            // Walls held together, and parts that are already halves, become a single spent copy
            // instead of being split again.
            if (part.FairingStaysTogether || FairingHalves.IsHalf(def))
            {
                // Side 0 keeps the whole taper; with no resolved taper, the copy keeps its
                // existing detached taper.
                var sent = hadTaper ? Retained(sourceTaper, 0) : null;
                var spent = new GridPart(part) { FairingSpent = true, DetachedFairingTaper = sent ?? part.DetachedFairingTaper };
                parts.Add(spent);
                scope.sourceOf[spent.InstanceId] = part.InstanceId;
                scope.sideOf[spent.InstanceId] = FairingHalves.IsHalf(def) ? FairingJettisonResolver.LeftHalfSide(part, clicked) : 0;
                continue;
            }

            // Any failed or partial split aborts the whole spend.
            if (!FairingJettisonResolver.TrySplit(part, exactHalves: true, out var leftHalf, out var rightHalf)
                || leftHalf is null || rightHalf is null)
                return Array.Empty<Vessel>();
            var sentLeft = hadTaper ? Retained(sourceTaper, -1) : null;
            leftHalf = new GridPart(leftHalf) { DetachedFairingTaper = sentLeft ?? leftHalf.DetachedFairingTaper };
            var sentRight = hadTaper ? Retained(sourceTaper, +1) : null;
            rightHalf = new GridPart(rightHalf) { DetachedFairingTaper = sentRight ?? rightHalf.DetachedFairingTaper };
            parts.Add(leftHalf);
            parts.Add(rightHalf);
            scope.sourceOf[leftHalf.InstanceId] = part.InstanceId;
            scope.sourceOf[rightHalf.InstanceId] = part.InstanceId;
            var leftSide = FairingJettisonResolver.LeftHalfSide(part, clicked);
            // The two halves of one wall get opposite signs, which Kick and OppositeEnds depend
            // on.
            scope.sideOf[leftHalf.InstanceId] = leftSide; scope.sideOf[rightHalf.InstanceId] = -leftSide;
        }

        var editedChunk = chunk.With(parts: parts);
        // The index initializer runs after the copy, replacing only the edited chunk.
        var segments = new List<GridBlueprint>(structure.Segments) { [chunkIndex] = editedChunk };
        var bonds = new List<StructureBond>(structure.Bonds.Count);
        // Bonds to a replaced wall are dropped; its halves keep no bond of their own.
        foreach (var bond in structure.Bonds)
            if (!scope.IsReplaced(bond.ParentPartId) && !scope.IsReplaced(bond.ChildPartId))
                bonds.Add(bond);

        var edited = new Assembly
        {
            Segments = segments,
            Bonds = bonds,
            Links = bonds.Count == structure.Bonds.Count
                ? structure.Links
                : StructureSpanningTree.Derive(segments, bonds).Links,
            ChunkIds = structure.ChunkIds,
        };
        var flat = StructureProjection.Flatten(edited, blueprint.Name);
        AssemblyCompiler.Prime(flat, edited);
        scope.inChunk = BlueprintSurgery.IdSet(editedChunk.Parts);
        var wholeGroups = StructurePartition.Partition(flat, scope.StaysBonded);
        var survivingGroups = new List<HashSet<string>>(wholeGroups.Count);
        var ownerGroups = new List<HashSet<string>>(wholeGroups.Count);
        // Groups made only of spent pieces cannot own the source vessel.
        foreach (var group in wholeGroups)
        {
            var survivors = new HashSet<string>();
            foreach (var id in group)
                if (!scope.sourceOf.ContainsKey(id))
                    survivors.Add(id);
            if (survivors.Count == 0)
                continue;
            survivingGroups.Add(survivors);
            ownerGroups.Add(group);
        }

        // If every group is spent, the first group stays as the source.
        var main = wholeGroups[0];
        if (survivingGroups.Count > 0)
        {
            var owner = FairingJettisonResolver.ChooseSourceGroup(
                source, clicked, clickedDef, scope.cohort, flat, survivingGroups);
            // IndexOf compares by reference, since HashSet does not override Equals, so owner must
            // be one of the sets passed in.
            main = ownerGroups[survivingGroups.IndexOf(owner)];
        }

        // The owner is placed first, so pieces[0] becomes the source vessel.
        var groups = new List<IReadOnlySet<string>>(wholeGroups.Count) { main };
        foreach (var group in wholeGroups)
            if (!ReferenceEquals(group, main))
                groups.Add(group);
        var pieces = StructureSurgery.PartitionIntoGroups(edited, groups, source.State.JointAngle);
        if (pieces[0] is null)
            return Array.Empty<Vessel>();

        // The source's motion is captured before SetBlueprint and Place change it; children are
        // placed and moved from these values.
        var sourcePosition = source.State.PrecisePosition;
        var sourceVelocity = source.State.Velocity;
        var sourceAngle = source.State.Angle;
        var sourceSpin = source.State.AngularVelocity;
        var sourceBurn = SeparatorResolver.ParentBurn.Of(source.State);
        var sourceStages = source.Stages;

        var sourcePose = VesselPoseSnapshot.For(source);
        // Adds the clicked part's quarter-turn rotation to its chunk's angle.
        var clickedWorldAngle = sourcePose.ChunkToBodyLocal(clicked.InstanceId).Angle
                                + clicked.Rotation * Math.PI / 2;
        var mirror = clicked.Mirrored ? -1.0 : 1.0;
        // The clicked part's local right axis in world space, flipped when the part is mirrored;
        // halves are pushed along it.
        var rightWorld = VesselFrame.WorldOffset(
            Math.Cos(clickedWorldAngle) * mirror,
            -Math.Sin(clickedWorldAngle) * mirror,
            sourceAngle);
        // These outward speeds apply when the clicked part has no jettison data.
        var topSpeed = clickedDef.FairingJettison?.TopOutwardSpeedMetresPerSec ?? 3.5;
        var bottomSpeed = clickedDef.FairingJettison?.BottomOutwardSpeedMetresPerSec ?? 1.3;
        var up = FairingJettisonResolver.UpAxis(clicked);
        var blueprints = new GridBlueprint[pieces.Count];
        for (var p = 0; p < pieces.Count; p++)
            if (pieces[p] is { } piece)
            {
                // A piece holding only spent parts is named as the fairing; any other piece is
                // named as a separated payload.
                var role = p == 0
                    ? blueprint.Name
                    : HasOnlySpent(piece.Structure, scope.sourceOf)
                        ? Loc.F("{0} fairing", blueprint.Name)
                        : Loc.F("{0} separated payload", blueprint.Name);
                blueprints[p] = SeparatorResolver.PieceBlueprint(blueprint, piece.Structure, role, sourceStages);
            }
        // Rope state is captured while the source still has its old parts.
        var ropeDismount = RopeTopologySnapshot.Capture(world, source);

        var sourceBlueprint = blueprints[0];
        var sourceIds = BlueprintSurgery.IdSet(sourceBlueprint.Parts);
        // Measured before the blueprint changes, so cap pieces are pushed away from the old centre
        // of mass.
        var sourceCom = WorldCom(source);
        source.SetBlueprint(sourceBlueprint);
        Place(source, pieces[0]!.RootInOldBody, sourcePosition, sourceAngle);
        source.Stages = StageOps.FilterTo(sourceStages, sourceIds);
        source.Rails = null;
        source.Sleeping = false;
        source.ContactPersistent = true;

        var debris = new List<Vessel>();
        var debrisIds = new List<string>();
        for (var p = 1; p < pieces.Count; p++)
        {
            if (pieces[p] is not { } piece || blueprints[p].Parts.Count == 0) continue;
            var blueprintPiece = blueprints[p];
            var ids = BlueprintSurgery.IdSet(blueprintPiece.Parts);
            // A child starts with throttle at zero and engines and RCS off.
            var shared = new VesselState
            {
                Throttle = 0, EngineOn = false, RcsEnabled = false,
                AtmosphericEntryHeatingActive = source.State.AtmosphericEntryHeatingActive,
            };
            VesselRuntimeState.CopySharedScalars(source.State, shared);
            // Runtime state for the child's parts moves out of source.state before source is
            // pruned.
            VesselRuntimeState.Move(source.State, shared, ids);
            var keepsSource = HasOnlySpent(piece.Structure, scope.sourceOf);
            var child = new Vessel(
                FairingJettisonResolver.FreshId(world, keepsSource ? "f" : DerivedVesselId.Stem(source.Id) + "-fairing-split"),
                source.PrimaryBody, shared, blueprintPiece)
            {
                // A child with command or crew becomes a player vessel; any other child is debris.
                Kind = FairingJettisonResolver.HasCommandOrCrew(blueprintPiece, shared) ? VesselKind.Player : VesselKind.Debris,
                ContactPersistent = true, Rails = null, Stages = StageOps.FilterTo(sourceStages, ids),
            };
            Place(child, piece.RootInOldBody, sourcePosition, sourceAngle);
            var (impulse, spin) = Kick(child, blueprintPiece, scope.sideOf, up, topSpeed, bottomSpeed, rightWorld, mirror, sourceCom);
            // Each child gets the source's velocity, plus the rotation velocity at its offset from
            // the old position, plus its kick.
            child.State.Velocity = sourceVelocity + Vec2D.SpinVelocity(sourceSpin, child.State.PrecisePosition - sourcePosition) + impulse;
            child.State.AngularVelocity = sourceSpin + spin;
            child.InheritLaunchLineage(source);
            SeparatorResolver.CarryBurn(child, sourceBurn);
            world.AddVessel(child);
            VesselSplit.Record(world, source, child, false, true, false);
            debris.Add(child);
            // Only children holding spent pieces are listed in the event.
            if (ContainsSpent(blueprintPiece, scope.sideOf)) debrisIds.Add(child.Id);
        }

        VesselRuntimeState.Prune(source.State, sourceIds);
        // Ropes are remapped to the source and to every child before the change is applied once.
        ropeDismount?.RemapTo(source, source.Id);
        foreach (var child in debris)
            ropeDismount?.RemapTo(child, source.Id);
        ropeDismount?.Apply(world);
        var spawned = new List<Vessel>(debris.Count + 1) { source };
        spawned.AddRange(debris);
        // Every pair is checked once; for example, three vessels give three pairs.
        for (var i = 0; i < spawned.Count; i++)
            for (var j = i + 1; j < spawned.Count; j++)
                OrbitalContactResolver.ExcludeSpawnOverlaps(world, spawned[i], spawned[j]);
        world.SimEvents.Add(new FairingJettisonedEvent
        {
            OriginVesselId = source.Id,
            FairingInstanceId = clicked.InstanceId,
            DebrisVesselIds = debrisIds,
            WorldPosition = sourcePosition.Value,
            OriginShift = source.State.PrecisePosition - sourcePosition,
            WasActive = source.Id == world.ActiveVesselId,
        });
        return debris;
    }

    /// <summary>The taper a spent piece keeps: the whole taper for an unsplit wall, otherwise one
    /// edge's insets with half the inset difference as depth, signed by side; null when the fairing
    /// carried no taper.</summary>
    private static FairingTaperInsets? Retained(TankTaper? taper, int side)
    {
        if (taper is null) return null;
        // An unsplit wall keeps all four insets.
        if (side == 0) return new FairingTaperInsets(taper.TopLeftInset, taper.TopRightInset, taper.BottomLeftInset, taper.BottomRightInset);
        // Example: top insets 0.2 on the left and 0.6 on the right give topDepth 0.2; the left
        // half keeps (0.2, 0.2), and the right half keeps (0.6, -0.2).
        var topDepth = (taper.TopRightInset - taper.TopLeftInset) * 0.5;
        var bottomDepth = (taper.BottomRightInset - taper.BottomLeftInset) * 0.5;
        return side < 0
            ? new FairingTaperInsets(taper.TopLeftInset, topDepth, taper.BottomLeftInset, bottomDepth)
            : new FairingTaperInsets(taper.TopRightInset, -topDepth, taper.BottomRightInset, -bottomDepth);
    }

    /// <summary>Whether a spent piece's face keeps its skin, by its kept-faces mask; its right side only while unsplit.</summary>
    private static bool Keeps(GridPart remain, int side, int localFace) => localFace switch
    {
        Top => (remain.FairingKeptFaces & FairingKeptFaces.Top) != 0,
        Bottom => (remain.FairingKeptFaces & FairingKeptFaces.Bottom) != 0,
        Left => (remain.FairingKeptFaces & FairingKeptFaces.Sides) != 0,
        Right => side == 0 && (remain.FairingKeptFaces & FairingKeptFaces.Sides) != 0,
        _ => false,
    };

    /// <summary>Whether the face is a split half's local right side.</summary>
    private static bool AcrossSplit(GridPart remain, int side, int worldFace)
        => side != 0 && LocalFace(remain, worldFace) == Right;

    /// <summary>Whether a top or bottom face joins two opposite halves.</summary>
    private static bool OppositeEnds(GridPart remain, int side, int otherSide, int worldFace)
        => side * otherSide < 0 && (LocalFace(remain, worldFace) & 1) == 0;

    /// <summary>The four-way side of a where the two part rectangles meet edge to edge; -1 when they
    /// overlap or do not touch. Precise parts are compared with a small tolerance.</summary>
    private static int TouchingFace(GridPart a, PartDef aDef, GridPart b, PartDef bDef)
    {
        var (aLeft, aTop, aRight, aBottom) = PartPlacement.CellSpan(aDef, a);
        var (bLeft, bTop, bRight, bBottom) = PartPlacement.CellSpan(bDef, b);
        // Grid parts must meet exactly; precise parts may be off by up to 1e-4 cells.
        var epsilon = a.Precise || b.Precise ? 1e-4 : 0;
        var overlapX = aLeft < bRight - epsilon && bLeft < aRight - epsilon;
        var overlapY = aTop < bBottom - epsilon && bTop < aBottom - epsilon;
        // Rectangles that overlap on both axes are not touching face to face.
        if (overlapX && overlapY) return -1;
        // Example: a spans x 0..2 and b spans 2..3, with overlapping rows, so a's right edge meets
        // b's left edge.
        if (overlapY && Math.Abs(aRight - bLeft) <= epsilon) return Right;
        if (overlapY && Math.Abs(aLeft - bRight) <= epsilon) return Left;
        if (overlapX && Math.Abs(aBottom - bTop) <= epsilon) return Top;
        return overlapX && Math.Abs(aTop - bBottom) <= epsilon ? Bottom : -1;
    }

    /// <summary>A part's top/right/bottom/left face in body-local blueprint space.</summary>
    private static int LocalFace(GridPart part, int worldFace)
    {
        // Takes off the rotation modulo 4 and keeps the result non-negative; for example, world
        // Top (0) on a part with rotation 1 gives 3, Left.
        var turns = ((worldFace - part.Rotation) % 4 + 4) % 4;
        // A mirrored pose swaps local Left and Right.
        if (part.Mirrored && turns is Right or Left) turns = turns == Right ? Left : Right;
        return turns;
    }

    private static bool HasOnlySpent(Assembly structure, IReadOnlyDictionary<string, string> sourceOf)
    {
        foreach (var chunk in structure.Segments)
            foreach (var part in chunk.Parts)
                if (!sourceOf.ContainsKey(part.InstanceId))
                    return false;
        // Also true for a structure with no parts.
        return true;
    }

    private static bool ContainsSpent(GridBlueprint bp, Dictionary<string, int> sideOf)
    {
        foreach (var part in bp.Parts)
            if (sideOf.ContainsKey(part.InstanceId)) return true;
        return false;
    }

    private static void Place(Vessel vessel, SegmentTransform rootInOldBody, PreciseVec2 parentPos,
        double parentAngle)
    {
        // The root's offset and angle in the old body are rotated by the parent angle and added to
        // the parent's position.
        vessel.State.Angle = Angles.WrapPi(parentAngle + rootInOldBody.Angle);
        vessel.State.PrecisePosition = parentPos
            + VesselCollisionGeometry.BodyLocalToWorld(rootInOldBody.Translation, parentAngle);
    }

    private static Vec2D WorldCom(Vessel vessel)
        => vessel.State.Position + VesselCollisionGeometry.BodyLocalToWorld(
            VesselCollisionGeometry.CentreOfMassBodyLocal(vessel), vessel.State.Angle);

    private static (Vec2D Impulse, double Spin) Kick(
        Vessel vessel,
        GridBlueprint bp,
        Dictionary<string, int> sideOf,
        Vec2D up,
        double topSpeed,
        double bottomSpeed,
        Vec2D rightWorld,
        double splitMirror,
        Vec2D sourceCom)
    {
        var mass = vessel.Mass;
        // A massless vessel gets no kick.
        if (mass <= 0) return (Vec2D.Zero, 0);
        var left = new List<GridPart>();
        var right = new List<GridPart>();
        var caps = new List<GridPart>();
        // Parts that are not spent are ignored; each spent part is sorted by the sign of its side.
        foreach (var part in bp.Parts)
            if (sideOf.TryGetValue(part.InstanceId, out var side))
                (side < 0 ? left : side > 0 ? right : caps).Add(part);

        var impulse = Vec2D.Zero;
        var spin = 0.0;
        // The vessel's extent along the up axis: its width when up is mostly horizontal, floored
        // at a small value to avoid dividing by zero.
        var extent = Math.Max(Extent(bp, up), 1e-6);
        foreach (var (parts, sideSign) in new[] { (left, -1d), (right, 1d) })
        {
            if (parts.Count == 0) continue;
            // Each side's kick is scaled by that side's share of the vessel's mass.
            var side = SpentMass(vessel, parts) / mass;
            var (speed, bodySpin) = FairingJettisonResolver.SideKick(
                FairingJettisonResolver.KickSamples(parts, up), topSpeed, bottomSpeed, extent);
            impulse += rightWorld * (sideSign * speed * side);
            // Mirroring the clicked part flips the direction of spin.
            spin += sideSign * bodySpin * splitMirror * side;
        }
        // Caps are pushed out along the line from the old centre of mass to this vessel's, at the
        // mean of the two speeds; for example, 3.5 and 1.3 give 2.4, scaled by the weighted mean
        // projection and the mass share.
        if (caps.Count > 0)
        {
            var part = SpentMass(vessel, caps) / mass;
            var along = 0.0;
            var totalWeight = 0.0;
            foreach (var (weight, _, projection) in
                     FairingJettisonResolver.KickSamples(caps, up))
            {
                along += weight * projection;
                totalWeight += weight;
            }
            var axis = WorldCom(vessel) - sourceCom;
            // The push is skipped when the two centres coincide or the samples have no weight.
            if (axis.LengthSquared > 1e-12 && totalWeight > 0)
                impulse += axis.Normalized() * ((topSpeed + bottomSpeed) * 0.5 * along / totalWeight * part);
        }
        return (impulse, spin);
    }

    private static double SpentMass(Vessel vessel, List<GridPart> parts)
    {
        var mass = 0.0;
        foreach (var part in parts)
        {
            var def = PartCatalog.Resolve(part);
            // Parts whose definition cannot be resolved add no mass.
            if (def is not null) mass += VesselPoseSnapshot.PartMass(vessel, part, def);
        }
        return mass;
    }

    private static double Extent(GridBlueprint bp, Vec2D up)
    {
        var physics = GridBlueprintPhysics.Of(bp);
        return Math.Abs(up.X) > .5 ? physics.Width : physics.Height;
    }
}
