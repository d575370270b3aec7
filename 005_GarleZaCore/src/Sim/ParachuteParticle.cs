using System;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.Core.Sim;

public static class ParachuteParticle
{
    /// <summary>Semi-implicit quadratic drag and gravity for one step. Returns the
    /// inverse of the effective inertia used to damp the velocity.</summary>
    public static double ApplyAirDrag(
        ref Vec2D velocity,
        Vec2D gravity,
        double mass,
        double density,
        double cdArea,
        double dt)
    {
        // Drag divides by an inertia that grows with speed instead of subtracting a force, so it
        // can slow the velocity but never reverse it. Mass 10, density 1.2, cdArea 2, speed 10 and
        // dt 0.1 give inertia 11.2 and a scale of 0.89.
        double inertia = mass + 0.5 * density * cdArea * velocity.Length * dt;
        double inverseInertia = 1.0 / Math.Max(inertia, 1e-3);
        velocity = (velocity + gravity * dt) * (mass * inverseInertia);
        return inverseInertia;
    }

    /// <summary>
    /// Sequential-impulse row for one rope. The impulse is applied equal and
    /// opposite: it pulls the canopy toward the mount and the carrier, through
    /// the mount arm, toward the canopy.
    /// </summary>
    public static double SolveRope(
        Vec2D canopy,
        Vec2D mount,
        double length,
        double dt,
        double canopyInverseMass,
        double carrierInverseMass,
        double carrierInverseInertia,
        ref Vec2D canopyVelocity,
        ref Vec2D carrierVelocity,
        ref double carrierAngularVelocity)
    {
        Vec2D delta = canopy - mount;
        double distance = delta.Length;
        // Coincident points have no rope direction, and a dt of zero or less would divide by zero
        // below.
        if (distance < 1e-9 || dt <= 0) return 0.0;

        Vec2D direction = delta / distance;
        double arm = mount.Cross(direction);
        // mount is measured from the carrier's centre; this adds the rotational velocity of that
        // point.
        Vec2D mountVelocity = carrierVelocity + new Vec2D(-mount.Y, mount.X) * carrierAngularVelocity;
        double speed = (canopyVelocity - mountVelocity).Dot(direction);
        double positionError = distance - length;
        // The whole stretch is corrected within one step.
        double constraintSpeed = speed + positionError / dt;
        if (constraintSpeed <= 0.0) return 0.0; // Unilateral: a slack rope never pushes.

        // The floor stops two immovable ends from dividing by zero.
        double effective = canopyInverseMass + carrierInverseMass
            + arm * arm * carrierInverseInertia;
        double impulse = constraintSpeed / Math.Max(effective, 1e-12);
        canopyVelocity = canopyVelocity - direction * (impulse * canopyInverseMass);
        carrierVelocity = carrierVelocity + direction * (impulse * carrierInverseMass);
        carrierAngularVelocity = carrierAngularVelocity + arm * impulse * carrierInverseInertia;
        return impulse;
    }
}
