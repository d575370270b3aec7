
namespace GarleZa.Core.Sim;

/// <summary>Chooses the exploding vessel's sound: underwater when the vessel is fully
/// submerged, otherwise a fuelled-tank or a plain pop, each in a vacuum or an atmospheric
/// variant decided at the explosion's position.</summary>
public static class VesselExplosionSoundClassifier
{
    public static VesselExplosionSoundKind ForTankBlast(Vessel vessel, TankExplosionImpulse.Blast blast,
        GarleZa.Core.Maths.Vec2D explosionPosition, double simTime)
    {
        // Full submersion is checked first and wins over both the blast state and the vacuum
        // check.
        if (VesselSoundEnvironment.IsFullySubmerged(vessel, simTime))
        {
            return VesselExplosionSoundKind.Underwater;
        }

        // An inactive blast falls back to the plain pop, in its vacuum or atmospheric variant.
        if (!blast.IsActive)
        {
            return ThingForMedium(vessel, explosionPosition);
        }

        return VesselSoundEnvironment.IsVacuum(vessel, explosionPosition)
            ? VesselExplosionSoundKind.FueledTankVacuum
            : VesselExplosionSoundKind.FueledTankAtmosphere;
    }

    /// <summary>The plain pop, in its vacuum or atmospheric variant by the same vacuum check
    /// <see cref="ForTankBlast"/> uses.</summary>
    private static VesselExplosionSoundKind ThingForMedium(Vessel vessel, GarleZa.Core.Maths.Vec2D explosionPosition)
        => VesselSoundEnvironment.IsVacuum(vessel, explosionPosition)
            ? VesselExplosionSoundKind.ThingVacuum
            : VesselExplosionSoundKind.Thing;
}
