using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// The pad-side framing that goes when a blueprint launches, with the stages it houses.
///
/// Pulling away every joint on the framing and flying what is left is the natural rule and the wrong one: parts sitting on the pad are a feature. A Lift off
/// bay is a clamp that holds the rocket up while it has no fuel, after which it falls away like the rest of the framing.
///
/// So support is what the part is for, not where it stands. A command pod is not framing: left on the pad with no engine to run it, it is a seat with
/// nothing to fly, and a turret is a command part with a gun on it. An empty frame, a gantry, a crane is the framing.
///
/// A section that holds a usable tank or engine is part of the thing that flies and is never support. The cradle gets a section by section rule, because
/// unlike the missile it houses no stages: the whole of it is scaffolding, so only the command pods it holds are given back.
/// </summary>
public static class LaunchSupport
{
    /// <summary>
    /// How far above the lowest point of the blueprint a part may sit and still be reckoned as resting on the ground.
    /// </summary>
    private const double GroundToleranceMetres = 0.1;

    /// <summary>
    /// A blueprint with everything that only ever frames it taken off the part list, or the same blueprint when there is nothing to take.
    ///
    /// A separator placed on the pad frames the vessel and carries nothing: it divides the stack so the stage above it can break free in flight, so the
    /// missile comes back whole while the cradle under it does not. Only within a section that is anchored to the ground, since a separator the player built
    /// into a column above the cradle is still theirs to leave in place. The command pods on the cradle go back.
    /// </summary>
    public static GridBlueprint WithoutStagedSupports(GridBlueprint vehicle)
    {
        // Separators are gathered by instance id because both partitions and the removal test
        // below look them up by id.
        HashSet<string> separators = new();
        List<string> housedHeads = new();
        bool anyLeg = false;
        double bottom = double.PositiveInfinity;

        foreach (GridPart part in vehicle.Parts)
        {
            // The lowest point is taken over every part before the catalogue lookup, so a part the
            // catalogue cannot resolve still sets the ground level.
            bottom = Math.Min(bottom, PartFrames.CraftY(vehicle, part));
            PartDef? def = PartCatalog.Resolve(part);
            if (def is null) continue;
            // With no command part anywhere, nothing is stripped: the check below hands the
            // blueprint back as it came.
            if (def.Category == PartCategory.Command) anyLeg = true;

            if (def.ActsAsSeparator)
            {
                separators.Add(part.InstanceId);
            }
            else if (def.Piston is not null && part.PistonDetach != PistonDetachMode.Off && !part.PistonHeadReleased
                     && JointTopology.PistonEndsOf(vehicle, part.InstanceId).HeadAttached)
            {
                // A detaching cylinder whose head is still attached is cut the way a separator is cut: the head comes off.
                housedHeads.Add(part.InstanceId);
            }
        }

        // Returns the same instance, not a copy, when there is no command part or nothing to cut.
        if (!anyLeg || (separators.Count == 0 && housedHeads.Count == 0)) return vehicle;

        // Sections are found on the blueprint with the cylinder heads released, but fuel and
        // support are judged on the blueprint as given.
        GridBlueprint flown = housedHeads.Count > 0 ? PistonLayout.WithReleasedHeads(vehicle, housedHeads) : vehicle;

        // Found with every separator cut: whether a section is anchored to the ground is judged section by section.
        List<HashSet<string>> grounded = VesselPartitioner.Partition(flown,
            (GridPart aPart, PartDef? a, FaceKind aFace, GridPart bPart, PartDef? b, FaceKind bFace, FacePair pair)
                => !separators.Contains(aPart.InstanceId) && !separators.Contains(bPart.InstanceId) && VesselPartitioner.MechanicalPair(aPart, a, aFace, bPart, b, bFace, pair));

        HashSet<string> burnable = new();
        // Only usable networks count, so a tank or engine on an unusable network can still sit in
        // a support section.
        foreach (FuelNetwork network in FuelNetworkResolver.Of(vehicle))
        {
            if (!network.IsUsable) continue;
            burnable.UnionWith(network.TankInstanceIds);
            burnable.UnionWith(network.EngineInstanceIds);
        }

        HashSet<string> support = new();
        foreach (HashSet<string> section in grounded)
        {
            if (IsSupport(vehicle, section, separators, burnable, bottom))
                support.UnionWith(section);
        }
        // With no support section, the original blueprint comes back, without the head releases
        // made above.
        if (support.Count == 0) return vehicle;

        // A separator joins a piece here only through a part that is support, so a separator between the cradle and the stage above it goes with the
        // cradle while the stage stays a piece of its own.
        List<HashSet<string>> welded = VesselPartitioner.Partition(flown,
            (GridPart aPart, PartDef? a, FaceKind aFace, GridPart bPart, PartDef? b, FaceKind bFace, FacePair pair) =>
            {
                bool aSeparator = separators.Contains(aPart.InstanceId);
                bool bSeparator = separators.Contains(bPart.InstanceId);
                // Two separators never join each other, and a separator joins only a support part,
                // so it cannot pull a flying stage into the cradle's piece.
                if (aSeparator && bSeparator) return false;
                if (aSeparator && !support.Contains(bPart.InstanceId)) return false;
                if (bSeparator && !support.Contains(aPart.InstanceId)) return false;
                return VesselPartitioner.MechanicalPair(aPart, a, aFace, bPart, b, bFace, pair);
            });

        HashSet<string> remove = new();
        foreach (HashSet<string> piece in welded)
        {
            // A piece goes only when it holds support and also a separator or a housed cylinder;
            // support with neither stays in the blueprint.
            if (!piece.Overlaps(support)) continue;
            if (!piece.Overlaps(separators) && !piece.Overlaps(housedHeads)) continue;
            remove.UnionWith(piece);
        }
        if (remove.Count == 0) return vehicle;

        // Sized for the parts that remain after removal.
        List<GridPart> parts = new(vehicle.Parts.Count - remove.Count);
        foreach (GridPart part in vehicle.Parts)
            if (!remove.Contains(part.InstanceId)) parts.Add(part);
        // Only the part list changes; everything else on the blueprint is carried over by With.
        return vehicle.With(parts: parts);
    }

    /// <summary>
    /// Whether a section stands on the pad rather than riding the rocket: no separator, nothing that burns, no command part, and at least one part of it
    /// within <see cref="GroundToleranceMetres"/> of the lowest point of the blueprint.
    /// </summary>
    private static bool IsSupport(GridBlueprint vehicle, HashSet<string> section, HashSet<string> separators,
                                  HashSet<string> burnable, double bottom)
    {
        // Sections come from a partition that cuts every separator link, so a section holding a
        // separator is that separator alone, and never support.
        if (section.Overlaps(separators)) return false;
        if (section.Overlaps(burnable)) return false;

        bool onGround = false;
        foreach (string instanceId in section)
        {
            GridPart? part = vehicle.ByInstanceId(instanceId);
            if (part is null) continue;
            // One command part rules out the whole section at once.
            if (PartCatalog.Resolve(part)?.Category == PartCategory.Command) return false;
            // With the lowest point at 0 m, a part at 0.08 m rests on the ground and one at 0.15 m
            // does not.
            if (PartFrames.CraftY(vehicle, part) <= bottom + GroundToleranceMetres) onGround = true;
        }
        return onGround;
    }
}
