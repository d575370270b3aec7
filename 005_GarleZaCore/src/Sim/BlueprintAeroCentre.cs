/*
 * Estimates a blueprint's aerodynamic centre as a weighted average, in rocket coordinates, of the
 * bluff-body centre of drag, the fin centre of pressure and each exposed wing. A flow axis is
 * chosen from the blueprint's weathervane orientation. Windward exposure is computed along that
 * axis, skipping enclosed or covered parts, and AeroModel turns it into drag and fin figures
 * through the per-part callbacks below. Drag is weighted by a quarter of its area, fins by their
 * stability area, and wings by lift area times the local lift-curve slope.
 */
using System;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

/// <summary>
/// Aero centre of pressure of one vehicle blueprint's windward drag.
/// </summary>
public static class BlueprintAeroCentre
{
    public static (double X, double Y)? CentreOfPressure(GridBlueprint blueprint)
    {
        if (blueprint.Parts.Count == 0)
        {
            return null;
        }

        GridBlueprintPhysics physics = GridBlueprintPhysics.Of(blueprint);
        bool weathervaneAlongX = VesselBlueprintRuntimeInfo.WeathervaneAlongX(blueprint, physics.Width, physics.Height);
        // The flow is a unit vector along a single body axis, so every term below sees flow
        // straight along X or straight along Y.
        double flowXUnit = weathervaneAlongX ? 1.0 : 0.0;
        double flowYUnit = weathervaneAlongX ? 0.0 : 1.0;

        // Parts inside a fairing or under a fairing cover are filtered out of the exposure, so
        // they neither shadow other parts nor take drag.
        WindwardExposure.Result windward = WindwardExposure.ComputeReusable(
            blueprint, flowXUnit, flowYUnit, new WindwardExposure.Workspace(), blueprint,
            static (bp, id) =>
                !FairingEnclosure.IsEnclosed(bp, id) && !FairingCover.IsCovered(bp, id), 0);

        AeroModel.Result result = AeroModel.Compute(
            windward, blueprint,
            static (bp, id) => CdForInstance(bp, id),
            static (bp, id) => FinAxisForInstance(bp, id));

        double totalWeight = 0.0;
        double cocX = 0.0;
        double cocY = 0.0;

        if (result.DragArea > 0)
        {
            // AeroModel gives its centres in the flow frame; FlowToRocket maps them back, and
            // adding the bbox centre puts them in the same frame as the wing rectangles.
            Vec2D cod = windward.FlowToRocket(result.CentreOfDragFlow.X, result.CentreOfDragFlow.Y);
            (double bboxCentreX, double bboxCentreY) = physics.BboxCentre;
            // Drag counts at a quarter of its area against the fin and wing weights.
            double dragWeight = result.DragArea * 0.25;
            totalWeight = dragWeight;
            cocX = dragWeight * (cod.X + bboxCentreX);
            cocY = dragWeight * (cod.Y + bboxCentreY);
        }

        if (result.FinStabilityArea > 0)
        {
            Vec2D fin = windward.FlowToRocket(result.FinCentreOfPressureFlow.X, result.FinCentreOfPressureFlow.Y);
            (double bboxCentreX, double bboxCentreY) = physics.BboxCentre;
            totalWeight += result.FinStabilityArea;
            cocX += result.FinStabilityArea * (fin.X + bboxCentreX);
            cocY += result.FinStabilityArea * (fin.Y + bboxCentreY);
        }

        foreach (VesselBlueprintRuntimeInfo.PartEntry entry in VesselBlueprintRuntimeInfo.Of(blueprint).WingParts)
        {
            GridPart part = entry.Part;
            PartDef def = entry.Def;
            // A wing with no spec, no lift area, a fairing around it, or a flat or falling lift
            // curve at this angle returns zero and adds no weight.
            double k = WingStiffness(blueprint, part, def, flowXUnit, flowYUnit);
            if (k <= 0)
            {
                continue;
            }

            (double ox, double oy, double w, double hh) = PartPlacement.RectMetres(def, part);
            totalWeight += k;
            // Each wing's weight sits at the centre of its placed rectangle.
            cocX += k * (ox + w * 0.5);
            cocY += k * (oy + hh * 0.5);
        }

        // If no term added weight there is no centre, as with an empty blueprint.
        return totalWeight <= 0 ? null : (cocX / totalWeight, cocY / totalWeight);
    }

    private static double WingStiffness(GridBlueprint blueprint, GridPart part, PartDef def, double flowX, double flowY)
    {
        WingSpec? spec = def.Wing;
        if (spec is null || spec.LiftAreaM2 <= 0)
        {
            return 0;
        }

        if (FairingEnclosure.IsEnclosed(blueprint, part.InstanceId))
        {
            return 0;
        }

        (double axisX, double axisY) = ThrustGimbal.TransformLocalDir(0.0, 1.0, part.Rotation, part.Mirrored, part.FreeAngleDeg);
        // Signed angle from the flow to the wing's transformed local up axis, taken as atan2 of
        // their cross and dot products, in (-π, π].
        double alpha = System.Math.Atan2(flowX * axisY - flowY * axisX, flowX * axisX + flowY * axisY);
        // Folding into [-π/2, π/2] treats a wing met from the other side as a small angle; for
        // example 3π/4 becomes -π/4.
        if (alpha > System.Math.PI / 2)
        {
            alpha -= System.Math.PI;
        }
        else if (alpha < -System.Math.PI / 2)
        {
            alpha += System.Math.PI;
        }

        double eps = 1e-4;
        double cl = WingAeroCurve.Coefficients(alpha + eps, spec.LiftSlopePerRad, spec.StallAngleRad).Cl;
        double clm = WingAeroCurve.Coefficients(alpha - eps, spec.LiftSlopePerRad, spec.StallAngleRad).Cl;
        // A central difference of Cl about alpha gives the lift-curve slope at this angle, which
        // may be zero or negative past stall.
        double slope = (cl - clm) / (2 * eps);
        // Written as !(slope > 0) so that a NaN slope is rejected too.
        if (!(slope > 0))
        {
            return 0;
        }

        // The stiffness is the lift area times the slope, scaled by the taper resolver's lift
        // ratio for this part.
        return spec.LiftAreaM2 * slope * TankTaperResolver.OverrideLiftRatio(def, part);
    }

    private static double CdForInstance(GridBlueprint bp, string instanceId)
    {
        GridPart? part = bp.ByInstanceId(instanceId);
        if (part is null)
        {
            return 0.0;
        }

        if (FairingEnclosure.IsEnclosed(bp, instanceId))
        {
            return 0.0;
        }

        PartDef? def = Rocket.Parts.PartCatalog.Resolve(part);
        if (def is null)
        {
            return 0.0;
        }

        // Wings give no bluff drag here; they enter the centre only through WingStiffness.
        if (def.Wing is not null)
        {
            return 0.0;
        }

        return Rocket.Parts.BalloonGas.BluffDragCoefficient(def, part);
    }

    private static Vec2D? FinAxisForInstance(GridBlueprint bp, string instanceId)
    {
        GridPart? part = bp.ByInstanceId(instanceId);
        if (part is null)
        {
            return null;
        }

        // Only parts whose resolved definition has a fin spec report an axis.
        if (PartCatalog.Resolve(part)?.Fin is null)
        {
            return null;
        }

        if (FairingEnclosure.IsEnclosed(bp, instanceId))
        {
            return null;
        }

        (double vx, double vy) = ThrustGimbal.TransformLocalDir(0.0, 1.0, part.Rotation, part.Mirrored, part.FreeAngleDeg);
        var axis = new Vec2D(vx, vy);
        BlueprintRestPlacement? rest = BlueprintRestPlacement.Of(bp);
        if (rest is null)
        {
            // Without a rest placement, the transformed local up direction is used unchanged.
            return axis;
        }

        // Angles are translation invariant, so the span direction is the Apply difference of two
        // directions and no bbox shift is needed.
        return rest.Apply(instanceId, axis) - rest.Apply(instanceId, Vec2D.Zero);
    }
}
