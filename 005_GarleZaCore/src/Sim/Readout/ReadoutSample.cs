/*
 * Collects one snapshot of craft state for on-screen readouts. The values cover situation, motion,
 * engines, budget, orbit, surroundings, power, heat, oxygen, interstellar travel and frame timing.
 * A flags enum names groups of data a readout may need. The sample is a mutable struct, so each
 * copy is independent of the one it was taken from.
 */
using GarleZa.Core.Galaxy;

namespace GarleZa.Core.Sim.Readout;

/// <summary>
/// Each need is its own bit, from 1 to 32, so needs combine with |: Altitude | Orbit is 3 and all
/// six together are 63; None is 0.
/// </summary>
[System.Flags]
public enum ReadoutNeeds
{
    None = 0,
    Altitude = 1 << 0,
    Orbit = 1 << 1,
    Engines = 1 << 2,
    Budget = 1 << 3,
    Heat = 1 << 4,
    Sail = 1 << 5,
}

/// <summary>The craft state a readout is built from.</summary>
public struct ReadoutSample
{
    public FlightSituation Situation;
    public double Altitude;
    public bool AltitudeAboveGround;
    public double Speed;
    public double VerticalSpeed;
    public double HorizontalSpeed;
    public double Throttle;
    public bool EngineOn;
    public SolarSail.Condition SailCondition;
    public double SailForceNewtons;
    public bool TooFastForStarlight;
    public bool HasEngines;
    public double ThrustToWeight;
    public double MaxThrustToWeight;
    public double ThrustNewtons;
    public double Acceleration;
    public double MaxAcceleration;
    public double MassKg;
    public double FuelFraction;
    public double DeltaV;
    public double BurnSeconds;
    public bool Moving;
    public double ApoapsisAltitude;
    public double PeriapsisAltitude;
    public double SecondsToApoapsis;
    public double SecondsToPeriapsis;
    public double PeriodSeconds;
    public double Eccentricity;
    public bool InAtmosphere;
    public double DynamicPressurePa;
    public double AirPressurePa;
    public double Gravity;
    public double PowerFraction;
    public double HeatFraction;
    public double OxygenSeconds;
    public bool OxygenUnlimited;
    public int PartCount;
    public int ObjectCount;
    public double WarpRate;
    public string BodyName;
    public bool Interstellar;
    public InterstellarReadout Relativity;
    public string DepartedStarName;
    public double DepartedLightYears;
    public double FramesPerSecond;
    public double FrameMilliseconds;
    public int ClockMinuteOfDay;
}
