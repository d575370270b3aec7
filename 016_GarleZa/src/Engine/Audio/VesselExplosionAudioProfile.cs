using GarleZa.Core.Sim;

namespace GarleZa.Engine.Audio;

/// <summary>
/// Model-neutral delivery scaling for snapshot-owned explosion cues.
/// </summary>
public static class VesselExplosionAudioProfile
{
    public const double MinimumFueledVolumeScale = 0.35;
    public const double FullVolumeFuelMassKg = 20000;
    public const float MinimumFuelPitchScale = 1.06f;
    public const float FullFuelPitchScale = 0.94f;

    public readonly record struct Profile(double VolumeScale, float PitchScale);

    /// <summary>
    /// Keep empty ships audible (35 %), increase deliberately up to 20 t of
    /// fuel (100 %, biggest sound), and nudge larger fuel loads to 94 % pitch.
    /// </summary>
    public static Profile For(
        VesselExplosionSoundKind kind,
        double fuelMassKg)
    {
        // Only the fueled-tank kinds scale with fuel; other kinds keep full volume and unchanged pitch.
        if (kind != VesselExplosionSoundKind.FueledTankAtmosphere &&
            kind != VesselExplosionSoundKind.FueledTankVacuum)
        {
            return new Profile(1, 1);
        }

        // Non-finite fuel counts as 1 kg, the empty end.
        double fuel = double.IsFinite(fuelMassKg) ? fuelMassKg : 1;
        // 1 kg maps to 0 and 20000 kg to 1; 10000.5 kg gives volume 0.675 and pitch 1.0.
        double normalized = Math.Clamp(
            (fuel - 1) / (FullVolumeFuelMassKg - 1),
            0,
            1);
        double volume = MinimumFueledVolumeScale +
            (1 - MinimumFueledVolumeScale) * normalized;
        float pitch = MinimumFuelPitchScale +
            (FullFuelPitchScale - MinimumFuelPitchScale) * (float)normalized;
        return new Profile(volume, pitch);
    }
}
