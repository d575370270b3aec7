using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Assemblies;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Builds a shed half's own locally welded hull from a fairing decision's already liveness-split
/// child blueprint (audit P1 finding 2). The split records the halves in an orientation's
/// drop-free world order, so their segment-local x rises in decision-local order on both halves;
/// the per-part mirror that LiveShapeRestoration applied to a right-hand fairing part (the one
/// accepted restore asymmetry, already paid when the whole shell snapshot was captured) is
/// computed from the bridge's restored segment-local angles rather than re-derived, so the
/// pre-read through <see cref="VesselCollisionGeometry"/> lands each half's mount exactly where
/// the single hull sat — after which the shell's own locked bolts carry both halves through
/// restore as one structure.
/// </summary>
internal static class FairingHalfAssembly
{
    internal readonly record struct Result(GridBlueprint Blueprint, SeparatorResolver.LiveAnchor Anchor);

    internal static Result Create(Vessel source, GridBlueprint halves)
    {
        var pose = VesselPoseSnapshot.For(source);
        var tapers = FairingVisualTaperResolver.Resolve(source.Blueprint);
        var wrapped = new List<GridBlueprint>(halves.Parts.Count);
        var bonds = new List<StructureBond>(halves.Parts.Count - 1);
        Vec2D anchorBodyLocal = Vec2D.Zero;
        double anchorAngle = 0;
        for (int index = 0; index < halves.Parts.Count; index++)
        {
            var part = halves.Parts[index];
            // Each half's id is its source part's id plus a two-character suffix; this lookup
            // depends on that.
            var shipPart = source.Blueprint.ByInstanceId(part.InstanceId[..^2]);
            PartDef def = PartCatalog.Resolve(shipPart);
            // A half is right-hand when its mirror flag differs from the shell part's.
            bool rightHand = part.Mirrored != shipPart.Mirrored;
            FairingTaperInsets? shellTaper = null;
            if (tapers.TryGetValue(shipPart.InstanceId, out var hull))
            {
                // Half the right/left inset difference. Insets of 0.4 and 0.2 give 0.1, and the
                // right half takes the negated depth.
                double topDepth = (hull.TopRightInset - hull.TopLeftInset) * 0.5;
                double bottomDepth = (hull.BottomRightInset - hull.BottomLeftInset) * 0.5;
                shellTaper = rightHand
                    ? new FairingTaperInsets(hull.TopRightInset, -topDepth, hull.BottomRightInset, -bottomDepth)
                    : new FairingTaperInsets(hull.TopLeftInset, topDepth, hull.BottomLeftInset, bottomDepth);
            }

            // Each half gets its own single-part segment so the halves can be welded as separate
            // segments.
            var localizedPart = new GridPart(part) { DetachedFairingTaper = shellTaper };
            wrapped.Add(new GridBlueprint
            {
                Name = halves.Name,
                Parts = [localizedPart],
            });

            // Mount = the arrangement corner the split restored at its real x, outboard
            // edge nudged in one world quarter-width exactly as RedirectFairingCollar had it
            // (the collar's angular slack keeps that outboard drift while the hinge closes).
            var corners = pose.PartRectCornersBodyLocal(shipPart, def);
            // Shifts the mount a quarter of the corner0-to-corner1 edge, outward for the right
            // hand and inward for the left.
            var mount = pose.PartCentreBodyLocal(shipPart, def)
                + ((corners[1] - corners[0]) * ((rightHand ? 1.0 : -1.0) * 0.25));
            double chunkAngle = pose.ChunkToBodyLocal(shipPart.InstanceId).Angle;

            // The first half is the anchor; every other half is welded directly to it rather than
            // chained.
            if (index == 0)
            {
                anchorBodyLocal = mount;
                anchorAngle = chunkAngle;
            }
            else
            {
                bonds.Add(new StructureBond
                {
                    Kind = BondKind.Weld,
                    ParentPartId = halves.Parts[0].InstanceId,
                    ChildPartId = localizedPart.InstanceId,
                    PivotParent = new SegmentTransform(-anchorAngle, Vec2D.Zero).ApplyDirection(mount - anchorBodyLocal),
                    PivotChild = Vec2D.Zero,
                    RestAngle = chunkAngle - anchorAngle,
                });
            }
        }

        var assembly = new Assembly
        {
            Segments = wrapped,
            Bonds = bonds,
            Links = StructureSpanningTree.Derive(wrapped, bonds, 0).Links,
        };
        var flattened = StructureProjection.Flatten(assembly, halves.Name);
        // Primes after flattening, since it takes both the flattened blueprint and the assembly it
        // came from.
        AssemblyCompiler.Prime(flattened, assembly);
        // The anchor's world position is the source position plus the body-local mount rotated by
        // the source angle.
        return new Result(flattened, new SeparatorResolver.LiveAnchor(
            source.State.PrecisePosition + VesselCollisionGeometry.BodyLocalToWorld(anchorBodyLocal, source.State.Angle),
            anchorAngle));
    }
}
