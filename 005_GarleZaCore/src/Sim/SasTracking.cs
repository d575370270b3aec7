using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>Applies SAS requests and tracking references to a vessel's state. Arithmetic only.</summary>
public static class SasTracking
{
    /// <summary>Stores a requested offset from the tracked direction while SAS is on in a mode other than Hold. Missing or non-finite requests are ignored.</summary>
    public static void ApplyOffsetRequest(VesselState state, double? request)
    {
        if (!state.SasEnabled || state.SasMode == SasHoldMode.Hold || request is not { } angle
            || !double.IsFinite(angle)) return;
        // The offset is stored normalised.
        state.SasAngleOffset = GuidanceAttitudeController.ShortestAngleError(angle, 0.0);
        // Cleared so the next command judges the deadband afresh against the new target.
        state.SasRcsDeadbandActive = false;
    }

    /// <summary>Stores a finite calibration angle, normalised.</summary>
    public static void ApplyCalibrationRequest(VesselState state, double? request)
    {
        if (request is not { } angle || !double.IsFinite(angle)) return;
        state.SasCalibration = SasCalibrationAngle.Normalize(angle);
        // Cleared so the next command judges the deadband afresh under the new calibration.
        state.SasRcsDeadbandActive = false;
    }

    /// <summary>An Aim direction request enables SAS in Aim mode if it is not already held, then replaces the reference with the requested heading wrapped into (-π, π] (<see cref="Angles.WrapPi"/>). Missing or non-finite requests are ignored.</summary>
    public static void ApplyAimRequest(Vessel vessel, double? request)
    {
        if (request is not { } angle || !double.IsFinite(angle)) return;
        var state = vessel.State;
        if (!state.SasEnabled || state.SasMode != SasHoldMode.Aim)
        {
            state.SasEnabled = true;
            state.SasMode = SasHoldMode.Aim;
            // The current attitude is latched as already valid, so Tick does not re-latch the
            // target on the next substep.
            state.SasTargetValid = true;
            state.SasTargetAngle = state.Angle;
            state.SasRcsDeadbandActive = false;
        }
        UpdateTarget(state, Angles.WrapPi(angle), VesselControlFrame.NoseOffset(vessel));
    }

    /// <summary>The reference hint for tracking: the recorded reference, else the target angle plus the nose offset.</summary>
    public static double ReferenceHint(VesselState state, double noseOffset)
        => state.SasReferenceAngle ?? state.SasTargetAngle + noseOffset;

    /// <summary>Folds a fresh reference into the hold and sets the target angle from the recorded reference, the stored offset and the nose offset. Hold keeps its target as it is.</summary>
    public static void UpdateTarget(VesselState state, double? reference, double noseOffset)
    {
        // Hold ignores references entirely, so its latched target is kept.
        if (state.SasMode == SasHoldMode.Hold) return;
        if (reference is { } direction && double.IsFinite(direction))
            state.SasReferenceAngle = direction;
        else if (state.SasMode is not (SasHoldMode.Prograde or SasHoldMode.Retrograde))
        {
            // Without a direction, Prograde and Retrograde keep their last reference; Ascent falls back to Prograde and every other mode to Hold.
            state.SasMode = state.SasMode == SasHoldMode.Ascent ? SasHoldMode.Prograde : SasHoldMode.Hold;
            state.SasReferenceAngle = null;
            // Targeting the current attitude on fallback avoids a swing toward a stale target.
            state.SasTargetAngle = state.Angle;
            return;
        }
        if (state.SasReferenceAngle is { } raw)
        {
            // The target is reference + offset − nose offset, wrapped. For example, reference 1.0,
            // offset 0.2 and nose offset 0.5 give 0.7. When these cancel to zero, the raw
            // reference is used unwrapped.
            var offset = state.SasAngleOffset - noseOffset;
            state.SasTargetAngle = offset == 0.0
                ? raw
                : GuidanceAttitudeController.ShortestAngleError(raw + offset, 0.0);
        }
    }
}
