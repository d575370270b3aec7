using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>The pilot's reference frame: the designated control part's nose-up frame plus
/// the vessel's trim calibration.
///
/// <para>A vessel with no designated control part has the identity frame (offset zero) and
/// flies in the body frame.</para></summary>
public static class VesselControlFrame
{
    /// <summary>Accumulated angle from the body frame to the designated control part's
    /// nose-up frame.
    ///
    /// <para>The control part's angle is composed with its chunk's pose when the vessel has
    /// more than one segment.</para></summary>
    public static double ControlPartOffset(Vessel vessel)
    {
        GridBlueprint? blueprint = vessel.Blueprint;
        if (blueprint == null)
        {
            return 0;
        }

        // Flight reads the retained blueprint facts, never the part list or catalog.
        VesselBlueprintRuntimeInfo info = VesselBlueprintRuntimeInfo.Of(blueprint);
        string? id = info.ControlPartId;
        // Without a designated control part the frame is the identity and flight uses the body
        // frame.
        if (id == null)
        {
            return 0;
        }

        double offset = info.ControlPartAngle;
        // With a single segment there is no chunk pose to compose, so the part's own angle is the
        // whole offset.
        if (vessel.Structure.Segments.Count > 1)
        {
            offset += VesselPoseSnapshot.For(vessel).ChunkToBodyLocal(id).Angle;
        }

        // A part angle of 3π/4 plus a chunk angle of π/2 gives 5π/4, which wraps to -3π/4.
        return Angles.WrapPi(offset);
    }

    /// <summary>Accumulated angle from the body frame to the command frame: the control part's
    /// nose-up frame plus the vessel's trim calibration. <see cref="VesselState.Angle"/>
    /// stays raw body orientation.</summary>
    public static double NoseOffset(Vessel vessel) =>
        Angles.WrapPi(ControlPartOffset(vessel) + vessel.State.SasCalibration);

    /// <summary>The world angle of the vessel's nose: body angle plus <see cref="NoseOffset"/>.</summary>
    public static double NoseAngle(Vessel vessel) =>
        Angles.WrapPi(vessel.State.Angle + NoseOffset(vessel));

    /// <summary>The body-frame angle a <paramref name="noseAngle"/> (the designated control
    /// part's world angle) corresponds to.</summary>
    public static double BlueprintAngleFor(Vessel vessel, double noseAngle) =>
        Angles.WrapPi(noseAngle - NoseOffset(vessel));
}
