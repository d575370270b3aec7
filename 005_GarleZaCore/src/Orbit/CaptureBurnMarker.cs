/*
 * Holds one predicted capture burn for a vessel, body, final-body and final-vessel context, with
 * its position, time, gravity and a protection window. MatchesContext tests the four ids with
 * ordinal comparison. IsProtected reports whether a time falls inside the window around BurnTime,
 * or whether engines are firing while a burn hold is set. BeginBurnHold sets that hold by building
 * a copy, since the properties are get-only.
 */
using System;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

public sealed class CaptureBurnMarker
{
    public GravityParameters Gravity { get; }
    public string VesselId { get; }
    public string BodyId { get; }
    public string FinalBodyId { get; }
    public string FinalVesselId { get; }
    public Vec2D BurnPosition { get; }
    public double BurnTime { get; }
    public double VisibilityOrbitSize { get; }
    public bool ManeuverBurnHoldActive { get; }
    public double ProtectionSeconds { get; }

    public CaptureBurnMarker(string vesselId, string bodyId, string finalBodyId, string finalVesselId,
        Vec2D burnPosition, double burnTime, double visibilityOrbitSize, bool maneuverBurnHoldActive = false,
        GravityParameters gravity = default, double protectionSeconds = 300.0)
    {
        Gravity = gravity;
        VesselId = vesselId;
        BodyId = bodyId;
        FinalBodyId = finalBodyId;
        FinalVesselId = finalVesselId;
        BurnPosition = burnPosition;
        BurnTime = burnTime;
        VisibilityOrbitSize = visibilityOrbitSize;
        ManeuverBurnHoldActive = maneuverBurnHoldActive;
        // A protection length that ManeuverProtectionWindow.IsValidSeconds rejects is replaced by
        // the default of 300 seconds.
        ProtectionSeconds = ManeuverProtectionWindow.IsValidSeconds(protectionSeconds)
            ? protectionSeconds
            : 300.0;
    }

    public bool MatchesContext(string vesselId, string bodyId, string finalBodyId, string finalVesselId)
    {
        return string.Equals(VesselId, vesselId, StringComparison.Ordinal)
            && string.Equals(BodyId, bodyId, StringComparison.Ordinal)
            && string.Equals(FinalBodyId, finalBodyId, StringComparison.Ordinal)
            && string.Equals(FinalVesselId, finalVesselId, StringComparison.Ordinal);
    }

    public bool IsProtected(double evalTime, bool enginesActive = false)
    {
        // The window is closed at both ends: with BurnTime 1000 and ProtectionSeconds 300, any
        // evalTime from 700 to 1300 is protected. Outside it, only running engines with a set hold
        // protect the marker.
        return (evalTime >= BurnTime - ProtectionSeconds && evalTime <= BurnTime + ProtectionSeconds)
            || (enginesActive && ManeuverBurnHoldActive);
    }

    public CaptureBurnMarker BeginBurnHold()
    {
        // An already held marker is returned as is, with no new object.
        return ManeuverBurnHoldActive
            ? this
            : new CaptureBurnMarker(VesselId, BodyId, FinalBodyId, FinalVesselId, BurnPosition, BurnTime,
                VisibilityOrbitSize, true, Gravity, ProtectionSeconds);
    }
}
