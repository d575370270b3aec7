using System.Collections.Generic;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Keeps a vessel's anchor in place when a structural event rebuilds the blueprint at a new pivot.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Capture"/> records an anchor part's centre in body-local space
/// before the event applies, and <see cref="After(Vessel, Anchor)"/> compares
/// it to the same part's centre after the event.
/// </para>
/// <para>
/// <see cref="TrySum"/> exposes the net origin shift of a slice of the
/// event log for one vessel.
/// </para>
/// </remarks>
public static class VesselOriginShift {

    /// <summary>
    /// What must survive a rebuild: which part to measure, where its centre was
    /// in body-local space, and the two pose scalars at capture time.
    /// </summary>
    public readonly record struct Anchor(string PartInstanceId, Vec2D BodyLocal, double PartRotation, double Angle);

    /// <summary>
    /// The capture, or <c>null</c> when the vessel has no blueprint or no part
    /// that the new blueprint still contains and the catalog resolves.
    /// </summary>
    /// <remarks>
    /// Only the FIRST such part in the new blueprint's iteration order is
    /// captured, and it is the SAME id the post-event side measures.
    /// </remarks>
    public static Anchor? Capture(Vessel vessel, GridBlueprint next) {
        GridBlueprint? blueprint = vessel.Blueprint;
        if (blueprint is null) {
            return null;
        }

        VesselPoseSnapshot? pose = null;
        foreach (GridPart part in next.Parts) {
            // Ids come from the new blueprint but are looked up in the old one, so parts the event
            // removes or adds are skipped and the anchor exists on both sides.
            GridPart? oldPart = blueprint.ByInstanceId(part.InstanceId);
            if (oldPart is null) {
                continue;
            }

            PartDef? def = PartCatalog.Resolve(oldPart);
            if (def is null) {
                continue;
            }

            // The snapshot is built only once a usable part turns up, and it reflects the vessel
            // before the event, so the centre is measured on the old part.
            pose ??= VesselPoseSnapshot.For(vessel);
            return new Anchor(
                part.InstanceId,
                pose.PartCentreBodyLocal(oldPart, def),
                ChunkRotation(pose, part.InstanceId),
                vessel.State.Angle);
        }

        return null;
    }

    /// <summary>
    /// Measures the captured anchor part again after the event. Returns an all-zero
    /// shift when the part is no longer in the blueprint or cannot be resolved.
    /// </summary>
    public static FrameShift After(Vessel vessel, Anchor anchor) {
        GridPart? part = vessel.Blueprint?.ByInstanceId(anchor.PartInstanceId);
        PartDef? def = part is null ? null : PartCatalog.Resolve(part);
        if (part is null || def is null) {
            // With both centres zero, OriginAt gives a zero offset at any angle, so the vessel is
            // left where it is.
            return new FrameShift(Vec2D.Zero, Vec2D.Zero, 0);
        }

        VesselPoseSnapshot pose = VesselPoseSnapshot.For(vessel);
        // Old minus new chunk rotation, wrapped: an old 3.0 and a new -3.0 give 6.0, which wraps
        // to about -0.283.
        return new FrameShift(
            anchor.BodyLocal,
            pose.PartCentreBodyLocal(part, def),
            Angles.WrapPi(anchor.PartRotation - ChunkRotation(pose, anchor.PartInstanceId)));
    }

    /// <summary>
    /// What one rebuild did to the anchor part: its body-local centre before and
    /// after, and the change of its chunk rotation.
    /// </summary>
    public readonly record struct FrameShift(Vec2D OldLocal, Vec2D NewLocal, double Angle) {

        /// <summary>
        /// Body-local centre of the anchor part before the event.
        /// </summary>
        public Vec2D OldLocal { get; init; } = OldLocal;

        /// <summary>
        /// Body-local centre of the same part after the event.
        /// </summary>
        public Vec2D NewLocal { get; init; } = NewLocal;

        /// <summary>
        /// Change of the anchor chunk's rotation, wrapped to (-π, π].
        /// </summary>
        public double Angle { get; init; } = Angle;

        /// <summary>
        /// The world offset that restores the anchor at the given body angle.
        /// </summary>
        public Vec2D OriginAt(double angle) =>
            OldLocal.Rotated(angle) - NewLocal.Rotated(angle + Angle);
    }

    /// <summary>
    /// The local rotation of the first applied joint in the part's chain, or zero
    /// when the chain is empty.
    /// </summary>
    static double ChunkRotation(VesselPoseSnapshot pose, string partId) {
        IReadOnlyList<VesselPoseSnapshot.AppliedJoint> chain = pose.AppliedChainForPart(partId);
        // Only the first joint of the chain counts; a part with no applied joints reads as
        // unrotated.
        return chain.Count > 0 ? chain[0].Angle : 0;
    }

    /// <summary>
    /// Net origin shift of the events from <paramref name="firstEvent"/> onwards
    /// for one vessel.
    /// </summary>
    /// <returns><c>true</c> when at least one matching event was found.</returns>
    public static bool TrySum(IReadOnlyList<SimEvent> events, string vesselId, int firstEvent,
        out Vec2D shift) {
        shift = Vec2D.Zero;
        bool any = false;
        // A firstEvent at or past the end yields false with a zero shift.
        for (int i = firstEvent; i < events.Count; i++) {
            // Events of other kinds or for other vessels leave the sum unchanged.
            if (events[i] is not IVesselOriginShiftEvent shifted || shifted.VesselId != vesselId) {
                continue;
            }

            // Shifts add as plain vectors, in log order, with no rotation between them.
            shift += shifted.OriginShift;
            any = true;
        }

        return any;
    }
}
