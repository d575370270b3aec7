using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>
/// Normalized heat staining for one numbered structural part. Intensity is not a
/// healthpoint and never reduces <see cref="FlightState.PartStress"/>. All three
/// fields are part-local visual evidence, so connecting a vessel to a different
/// body does not rotate existing scorch.
/// </summary>
public readonly record struct PartScorchState(double Intensity, byte DirectionSector, byte Pattern)
{
    public const int VisualIntensitySteps = 32;
    public const int DirectionSectors = 32;

    /// <summary>
    /// The epsilon stops exact multiples from flooring one step low. For example, 0.03 gives step 0
    /// (hidden) and 1/32 gives step 1.
    /// </summary>
    public int VisualIntensityStep =>
        Math.Clamp((int)Math.Floor(Intensity * VisualIntensitySteps + 1e-9), 0, VisualIntensitySteps);
    public bool IsVisible => VisualIntensityStep > 0;
    public Vec2D DirectionUnit
    {
        get
        {
            // Each sector is 11.25°, so sector 8 points at 90°.
            double angle = DirectionSector * (Math.PI * 2.0 / DirectionSectors);
            return new Vec2D(Math.Cos(angle), Math.Sin(angle));
        }
    }

    /// <summary>
    /// Integrates a saturating normalized view of TPS heat beyond the everyday
    /// aerobrake band. Very hot wakes gain intensity faster, but no value grows
    /// without bound. Patterns are chosen by the caller and remain stable for a
    /// part until its material is replaced.
    /// </summary>
    public static PartScorchState Accumulate(
        PartScorchState previous,
        double incidentFluxWPerM2,
        double dt,
        double directionX,
        double directionY,
        byte pattern)
    {
        // With no elapsed time, or flux at or below 75 kW/m², nothing changes.
        if (dt <= 0.0 || incidentFluxWPerM2 <= PartScorch.FluxStartWPerM2) return previous;
        // This is a visual/TPS-wear integral, not an abstract “0..1 per second”
        // flux ramp. Excess flux times elapsed time is converted to delivered
        // energy and saturates against the material's normal textured-TPS scale.
        double deliveredEnergy = (incidentFluxWPerM2 - PartScorch.FluxStartWPerM2) * dt;
        // For example, 175 kW/m² for 1 s delivers 1e5 J/m², so gained = 1 − e^(−1e5/3.6e7) ≈
        // 0.0028.
        double gained = 1.0 - Math.Exp(-deliveredEnergy / PartScorch.SaturationEnergyJPerM2);
        // Combines like independent coverage and never exceeds 1. For example, 0.5 followed by 0.2
        // gives 0.6.
        double intensity = 1.0 - (1.0 - Math.Clamp(previous.Intensity, 0.0, 1.0)) * (1.0 - gained);

        double mag = Math.Sqrt(directionX * directionX + directionY * directionY);
        byte sector = previous.DirectionSector;
        // A zero flow vector keeps the old sector.
        if (mag > 1e-9)
        {
            double unitX = directionX / mag;
            double unitY = directionY / mag;
            if (previous.Intensity <= 1e-9)
            {
                sector = QuantizeDirection(unitX, unitY);
            }
            else
            {
                // Sector changes lag the consumed heat budget, so a redirected
                // wake cannot clear the record of scarce prior heating.
                Vec2D old = previous.DirectionUnit;
                // The new direction weighs 2.5× the gain against the old intensity. At 0.4 with a
                // gain of 0.02, that is 0.05 against 0.4.
                double lag = Math.Max(gained * 2.5, Math.Max(0.0, intensity - previous.Intensity));
                double oldWeight = previous.Intensity;
                double newWeight = lag;
                double blendX = old.X * oldWeight + unitX * newWeight;
                double blendY = old.Y * oldWeight + unitY * newWeight;
                // Opposed directions that cancel out keep the old sector.
                if (blendX * blendX + blendY * blendY > 1e-12)
                    sector = QuantizeDirection(blendX, blendY);
            }
        }

        return new PartScorchState(
            Math.Clamp(intensity, 0.0, 1.0),
            sector,
            previous.Pattern != 0 ? previous.Pattern : pattern);
    }

    public static byte QuantizeDirection(double x, double y)
    {
        double angle = Math.Atan2(y, x);
        if (angle < 0.0) angle += Math.PI * 2.0;
        // Rounds to the nearest of 32 sectors. The % folds a round-up at 2π back to 0.
        return (byte)(Math.Round(angle * DirectionSectors / (Math.PI * 2.0)) % DirectionSectors);
    }
}

public static class PartScorch
{
    public const double FluxStartWPerM2 = 75_000;
    public const double SaturationEnergyJPerM2 = 3.6e7;

    public static byte PatternFor(string instanceId)
    {
        // A tiny local FNV-1a keeps the pattern stable across app launches.
        // The caller salts it with the material id, so a retextured panel does
        // not inherit the previous material's heating walks.
        uint hash = 2166136261u;
        for (int i = 0; i < instanceId.Length; i++)
        {
            hash ^= instanceId[i];
            hash *= 16777619u;
        }
        // The result is 1..255 and never 0, because Accumulate treats 0 as unset. It hashes UTF-16
        // chars, and the uint multiply wraps.
        return (byte)(1 + hash % 255);
    }

    public static Vec2D FlowInPartLocal(VesselPoseSnapshot pose, GridPart part, double bodyFlowX, double bodyFlowY)
    {
        // Mirror and quarter-turn transforms reverse a part-local tangent.
        double angle = (part.Rotation & 3) * Math.PI * 0.5;
        double mirror = part.Mirrored ? -1.0 : 1.0;
        double c = Math.Cos(angle);
        double s = Math.Sin(angle);
        var inverseX = new Vec2D(c * mirror, s * mirror);
        var inverseY = new Vec2D(-s, c);
        inverseX = pose.TransformBodyDirection(part.InstanceId, inverseX);
        inverseY = pose.TransformBodyDirection(part.InstanceId, inverseY);
        // Each component is the dot product of the body flow with one of the part's posed local
        // axes.
        return new Vec2D(
            bodyFlowX * inverseX.X + bodyFlowY * inverseX.Y,
            bodyFlowX * inverseY.X + bodyFlowY * inverseY.Y);
    }
}
