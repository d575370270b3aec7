using System;
using System.Diagnostics.CodeAnalysis;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using static System.Math;

namespace GarleZa.Core.Sim;

/// <summary>
/// What the hull and fins, as assembled and rotated to the current flow, add to the body: a drag
/// area with its centre in the flow frame, and fin force and moment sums so the rotational solver can
/// turn the body into the flow.
/// </summary>
public static class AeroModel
{
    /// <summary>
    /// The share of the drag area's offset from the centre of mass that
    /// <see cref="HullTorqueCoefficient"/> counts as a restoring couple.
    /// </summary>
    public const double HullStaticMarginScale = 0.25;

    /// <summary>
    /// The scale applied to a fin's lifting area, its exposed fraction and its Cd, before the lift is
    /// resolved along and across the flow.
    /// </summary>
    public const double FinLiftSlopeMultiplier = 2.0;

    /// <param name="exposure">The silhouette exposed to the current flow.</param>
    /// <param name="cdForInstance">A part's effective Cd; parts at zero or below are skipped.</param>
    /// <param name="finAxisForInstance">A fin's axis; <see langword="null"/> for a hull.</param>
    public static Result Compute(
        WindwardExposure.Result exposure, Func<string, double> cdForInstance,
        Func<string, Vec2D?>? finAxisForInstance = null) =>
        Compute(exposure, (cdForInstance, finAxisForInstance),
            static (callbacks, id) => callbacks.cdForInstance(id),
            static (callbacks, id) => callbacks.finAxisForInstance?.Invoke(id));

    /// <summary>
    /// <see cref="Compute(WindwardExposure.Result, Func{string, double}, Func{string, Vec2D?}?)"/>
    /// specialised for a per-step context and static per-shape accessors: dynamic callers pass the
    /// propellant multipliers and per-shape lookups without allocating capturing lambdas each timestep.
    /// </summary>
    public static Result Compute<TContext>(
        WindwardExposure.Result exposure,
        TContext context,
        Func<TContext, string, double> cdForInstance,
        Func<TContext, string, Vec2D?>? finAxisForInstance = null)
    {
        double dragArea = 0.0, dragTorque = 0.0;
        double finForceArea = 0.0, finMomentAbout = 0.0, finStability = 0.0;
        double fx = 0.0, ax = 0.0, ay = 0.0;
        for (int p = 0; p < exposure.Parts.Count; p++)
        {
            WindwardExposure.ExposedPart part = exposure.Parts[p];
            double cd = cdForInstance(context, part.PartId);
            // A part with no positive Cd adds neither drag nor fin lift, even when it has a fin
            // axis.
            if (cd <= 0.0) continue;

            // The larger of exposed width and along length sets the lifting area, e.g. width 0.2,
            // length 0.5, Cd 1.2 and fraction 0.5 give 0.5 × 1.2 × 2 × 0.5 = 0.6.
            double area = part.ExposedFrontalWidth * cd;
            Vec2D? flow = part.ExposedSilhouetteCentroidFlow;
            // A part without a flow centroid adds no drag but can still add fin lift below.
            if (area > 0.0 && flow is { } c)
            {
                dragArea += area;
                // These are area-weighted sums, and dividing by the drag area at the end gives the
                // centre, e.g. areas 1 and 3 at along 0 and 4 put it at 3.
                dragTorque += area * c.X;
                fx += area * c.Y;
            }

            Vec2D? axisDraw = finAxisForInstance?.Invoke(context, part.PartId);
            // No axis marks a hull part, which ends here after its drag.
            if (axisDraw is not { } axis) continue;
            double axisLength = axis.Length;
            // A near-zero axis has no usable direction and adds no lift.
            if (axisLength <= 1e-9) continue;
            double invLen = 1.0 / axisLength;
            double tx = axis.X * invLen, ty = axis.Y * invLen;
            double axisAlongFlow = tx * exposure.VHatX + ty * exposure.VHatY;
            double axisAlongPerp = tx * exposure.PHatX + ty * exposure.PHatY;
            // The axis is taken as a line. Flipping both components together points it downstream,
            // so axisAlongFlow is never negative and forcePerp and the stability sum stay
            // non-negative.
            if (axisAlongFlow < 0.0) { axisAlongFlow = -axisAlongFlow; axisAlongPerp = -axisAlongPerp; }

            double extent = part.PerpMax - part.PerpMin;
            // The exposed share of the part's perpendicular extent is clamped to [0, 1]. A part
            // with no extent gets 0 and is dropped by the liftSpace check.
            double exposedFraction = extent > 1e-9
                ? Clamp(part.ExposedFrontalWidth / extent, 0.0, 1.0) : 0.0;
            double liftSpace = Max(part.ExposedFrontalWidth, part.AlongMax - part.AlongMin)
                             * cd * FinLiftSlopeMultiplier * exposedFraction;
            if (liftSpace <= 0.0) continue;

            var centroid = new Vec2D(
                (part.AlongMin + part.AlongMax) * 0.5,
                (part.PerpMin + part.PerpMax) * 0.5);
            double forcePerp = liftSpace * axisAlongFlow;
            // Its sign is opposite the axis's perpendicular component, so a fin lying along the
            // flow adds nothing here.
            double forceAlong = -forcePerp * axisAlongPerp;
            finForceArea += forceAlong;
            finMomentAbout += centroid.X * forceAlong;
            finStability += forcePerp;
            ax += forcePerp * centroid.X;
            ay += forcePerp * centroid.Y;
        }
        // Both centres fall back to zero rather than divide by an empty sum.
        return new Result(
            DragArea: dragArea,
            CentreOfDragFlow: dragArea > 0 ? new Vec2D(dragTorque / dragArea, fx / dragArea) : Vec2D.Zero,
            FinForcePerpArea: finForceArea,
            FinMomentAboutOrigin: finMomentAbout,
            FinStabilityArea: finStability,
            FinCentreOfPressureFlow: finStability > 0 ? new Vec2D(ax / finStability, ay / finStability) : Vec2D.Zero);
    }

    /// <summary>
    /// Fin torque coefficient: (fin moment about the origin) − x_com·(fin force_perp).
    /// </summary>
    public static double FinTorqueCoefficient(Result aero, double comAlongFlow) =>
        aero.FinMomentAboutOrigin - comAlongFlow * aero.FinForcePerpArea;

    /// <summary>
    /// Hull torque coefficient: C_d_total × HullStaticMargin × (cod_x − x_com) × principalAxisPerpFlow.
    /// The signed distance and lateral coefficient carry the angle of attack.
    /// </summary>
    public static double HullTorqueCoefficient(Result aero, double comAlongFlow, double principalAxisPerpFlow) =>
        aero.DragArea * HullStaticMarginScale * (aero.CentreOfDragFlow.X - comAlongFlow) * principalAxisPerpFlow;

    /// <summary>
    /// The drag and fin sums for one flow direction, with the centres they sit at in the flow frame.
    /// </summary>
    public readonly record struct Result(
        /// <summary>Σ exposed width weighted by Cd; zero with no parts.</summary>
        double DragArea,
        /// <summary>Where <see cref="DragArea"/> sits, in flow; zero when there is no drag area.</summary>
        Vec2D CentreOfDragFlow,
        /// <summary>Σ fin force component resolved through each fin's axis across the flow.</summary>
        double FinForcePerpArea,
        /// <summary>Σ moment of that fin force about the origin.</summary>
        double FinMomentAboutOrigin,
        /// <summary>
        /// Σ fin lift — the denominator of <see cref="FinCentreOfPressureFlow"/> (centroid weighted by lift,
        /// never <see cref="FinForcePerpArea"/>).
        /// </summary>
        double FinStabilityArea,
        /// <summary>Where <see cref="FinStabilityArea"/> sits, in flow; the fins' couple arm.</summary>
        Vec2D FinCentreOfPressureFlow);
}
