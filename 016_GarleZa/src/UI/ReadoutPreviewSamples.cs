/*
 * Builds a fixed cockpit readout sample for each flight situation, so the same situation always
 * gives the same values. A shared object initializer sets the baseline. A switch then overrides
 * only the fields that situation needs. The result feeds the ReadoutText catalogue. There, a NaN
 * field, a false Moving or InAtmosphere flag, or a missing engine decides which rows are hidden.
 */
using GarleZa.Core.Galaxy;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim.Readout;

namespace GarleZa.UI;

/// <summary>
/// The design panel's per-situation preview frames: a representative cockpit sample
/// for one situation band.
/// </summary>
/// <remarks>
/// No globals, time or app state: the same situation always yields the same sample.
/// </remarks>
public static class ReadoutPreviewSamples
{
    /// <summary>
    /// The shared baseline with the situation's values on top: landed, atmospheric
    /// ascent, sub-orbital climb, circular orbit, independent view, and an interstellar leg.
    /// </summary>
    public static ReadoutSample For(FlightSituation situation)
    {
        // Baseline fields set to NaN make ReadoutText.Key return Hidden through Quantize. Any
        // situation that does not override them therefore leaves those rows blank. Fields not
        // named here keep their default values.
        var s = new ReadoutSample
        {
            Situation = situation, BodyName = "Earth", EngineOn = true, HasEngines = true,
            Throttle = 1.0, MassKg = 86200, FuelFraction = 0.64, PowerFraction = 0.88,
            PartCount = 148, ObjectCount = 23, WarpRate = 1.0, Gravity = 9.72,
            FramesPerSecond = 60, FrameMilliseconds = 6.4, ClockMinuteOfDay = 1307,
            Moving = true, DeltaV = 2310, BurnSeconds = 108,
            ThrustToWeight = 1.42, MaxThrustToWeight = 1.42, ThrustNewtons = 1_240_000,
            Acceleration = 14.4, MaxAcceleration = 14.4,
            DynamicPressurePa = double.NaN, AirPressurePa = double.NaN, OxygenSeconds = double.NaN,
            SecondsToApoapsis = double.NaN, SecondsToPeriapsis = double.NaN, PeriodSeconds = double.NaN,
        };
        // The default arm handles Interstellar and any other enum value.
        switch (situation)
        {
            // AltitudeAboveGround makes the altitude row read AGL instead of ALT. Moving false
            // hides every orbital row, because Key checks !s.Moving.
            case FlightSituation.Ground:
                s.AltitudeAboveGround = true; s.Altitude = 0;
                s.Moving = false; s.EngineOn = false;
                s.ThrustToWeight = 0; s.Acceleration = 0;
                s.MaxAcceleration = 15.9; s.MaxThrustToWeight = 1.62;
                s.ThrustNewtons = 0; s.FuelFraction = 1.0; s.DeltaV = 3420; s.BurnSeconds = 148;
                s.PowerFraction = 1.0; s.Gravity = 9.81;
                s.InAtmosphere = true; s.DynamicPressurePa = 0; s.AirPressurePa = 101325;
                break;
            // InAtmosphere true lets the dynamic and air pressure rows show. The negative
            // periapsis is carried through as given.
            case FlightSituation.Atmosphere:
                s.Altitude = 12400; s.Speed = 842; s.VerticalSpeed = 126; s.HorizontalSpeed = 310;
                s.InAtmosphere = true; s.DynamicPressurePa = 24600; s.AirPressurePa = 18900;
                s.ApoapsisAltitude = 82400; s.PeriapsisAltitude = -6102000; s.SecondsToApoapsis = 151;
                s.Eccentricity = 0.94; s.HeatFraction = 0.34;
                break;
            case FlightSituation.Space:
                s.Altitude = 96000; s.Speed = 3140; s.VerticalSpeed = 412; s.HorizontalSpeed = 3113;
                s.ApoapsisAltitude = 182400; s.PeriapsisAltitude = -4870000; s.SecondsToApoapsis = 204;
                s.Eccentricity = 0.59; s.Gravity = 9.52;
                s.ThrustToWeight = 0.94; s.Acceleration = 8.9; s.MaxAcceleration = 8.9;
                s.MaxThrustToWeight = 0.94; s.ThrustNewtons = 310000; s.MassKg = 34600;
                break;
            // This is the only case that sets SecondsToPeriapsis and PeriodSeconds. The other
            // cases leave them NaN, so their T-PE and PERIOD rows stay hidden.
            case FlightSituation.Orbit:
                s.Altitude = 182400; s.Speed = 7790; s.VerticalSpeed = 0; s.HorizontalSpeed = 7790;
                s.ApoapsisAltitude = 184200; s.PeriapsisAltitude = 104900;
                s.SecondsToApoapsis = 151; s.SecondsToPeriapsis = 2467; s.PeriodSeconds = 5352;
                s.Eccentricity = 0.006; s.Gravity = 9.26;
                s.EngineOn = false; s.ThrustToWeight = 0; s.Acceleration = 0;
                s.MaxAcceleration = 6.6; s.MaxThrustToWeight = 0.71; s.ThrustNewtons = 0;
                s.MassKg = 12400; s.FuelFraction = 0.38; s.DeltaV = 1240; s.BurnSeconds = 62;
                break;
            // Key hides the throttle, heat and parts rows for this situation. HasEngines false
            // hides TWR, acceleration and thrust. MassKg 0 hides mass, because Key needs it above
            // zero. The NaN values hide the fuel, delta-v, burn and power rows.
            case FlightSituation.Astronaut:
                s.AltitudeAboveGround = true; s.Altitude = 3; s.Speed = 1.2; s.VerticalSpeed = 0; s.HorizontalSpeed = 1;
                s.BodyName = "Moon"; s.Gravity = 1.62;
                s.HasEngines = false; s.MassKg = 0; s.OxygenSeconds = 6130;
                s.FuelFraction = double.NaN; s.DeltaV = double.NaN; s.BurnSeconds = double.NaN;
                s.PowerFraction = double.NaN;
                s.Moving = false;
                break;
            default: // Interstellar
                // Interstellar true turns on the gamma and the two clock rows and hides the body
                // row. A non-null DepartedStarName switches the altitude row to its FROM form,
                // keyed on light-years.
                s.Interstellar = true;
                // A relativistic leg in progress, away from the Sun.
                s.Relativity = new InterstellarReadout(new Vec2D(6.1907142577e8, 0), 1.0098432e8, 2.3352624e8);
                s.DepartedStarName = "Sun"; s.DepartedLightYears = 2.184;
                // Copying Relativity.Speed keeps the plain speed field in step with the
                // relativistic value that the speed row's fraction-of-light test reads.
                s.Speed = s.Relativity.Speed;
                s.Gravity = double.NaN; s.VerticalSpeed = double.NaN; s.HorizontalSpeed = double.NaN;
                s.Moving = false;
                break;
        }
        return s;
    }
}
