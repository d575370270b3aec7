/*
 * FindIssue checks a body's radiation block and then its atmosphere profile in a fixed order, and
 * returns the message for the first rule that fails, or null when every rule passes. Both physical
 * settings exclude a legacy thermalEnvironment. The three helpers at the end reject NaN and
 * infinities as well as values out of range.
 */
namespace GarleZa.Core.Bodies;

public static class BodyEnvironmentValidation
{
    public static string? FindIssue(BodyDef body)
    {
        var radiation  = body.Radiation;
        if (radiation is not null)
        {
            if (!Unit(radiation.BondAlbedo)) 
                return "radiation.bondAlbedo must be between 0 and 1.";
            // Unit accepts 0, so zero is excluded separately: 0 fails and 1 passes.
            if (!Unit(radiation.InfraredEmissivity) || radiation.InfraredEmissivity == 0) 
                return "radiation.infraredEmissivity must be greater than 0 and at most 1.";
            if (radiation.SurfaceTemperatureK is { } t && !Positive(t)) 
                return "radiation.surfaceTemperatureK must be positive.";
            if (!Positive(radiation.NightTemperatureK)) 
                return "radiation.nightTemperatureK must be positive.";
            if (!NonNegative(radiation.InternalHeatFluxWPerM2)) 
                return "radiation.internalHeatFluxWPerM2 must be non-negative.";
            if (radiation.OutgoingInfraredWPerM2 is { } out_ && !NonNegative(out_)) 
                return "radiation.outgoingInfraredWPerM2 must be non-negative.";
            if (!NonNegative(radiation.EmissionAltitudeMetres)) 
                return "radiation.emissionAltitudeMetres must be non-negative.";
            // This conflict is tested only after every radiation field passes, so a bad field is
            // reported before the conflict.
            if (body.ThermalEnvironment is not null) 
                return "Choose physical radiation or a legacy thermalEnvironment, not both.";
        }
        if (body.Atmosphere is { } atmosphere) 
        {
            var profile = atmosphere.Profile;
            if (profile is not null)
            {
                if (body.ThermalEnvironment is not null) 
                    return "Choose a physical atmosphere profile or a legacy thermalEnvironment, not both.";
                if (profile.Layers[0].AltitudeMetres > 0) 
                    return "atmosphere.profile must cover reference altitude 0.";
                // With a radius of 6.4e6 m, a first layer at −6.4e6 m or lower is rejected.
                if (profile.Layers[0].AltitudeMetres <= -body.Radius) 
                    return "atmosphere.profile cannot reach the body's center.";
                if (profile.Layers[^1].AltitudeMetres < atmosphere.TopAltitude) 
                    return "atmosphere.profile must extend to the atmosphere top.";
                // The negated comparison also rejects NaN gravity, which a plain `<= 0` test would
                // let through.
                if (profile.Model == "hydrostatic" && !(body.SurfaceGravity > 0)) 
                    return "A hydrostatic atmosphere needs positive surface gravity.";
            }
        }
        return null;
    }

    static bool Positive(double x) => double.IsFinite(x) && x > 0;
    static bool NonNegative(double x) => double.IsFinite(x) && x >= 0;
    static bool Unit(double x) => double.IsFinite(x) && x >= 0 && x <= 1;
}
