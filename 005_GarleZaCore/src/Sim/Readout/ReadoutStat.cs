/*
 * Names each stat a readout can show, the groups stats fall under, and the font styles the readout
 * offers. The enums use implicit numbering, so Altitude is 0 and each later member is one higher,
 * and reordering changes every number that follows.
 */
namespace GarleZa.Core.Sim.Readout;

public enum ReadoutStat
{
    Altitude,
    Speed,
    VerticalSpeed,
    HorizontalSpeed,
    Throttle,
    ThrustToWeight,
    Acceleration,
    Thrust,
    Mass,
    Fuel,
    DeltaV,
    BurnTime,
    Apoapsis,
    TimeToApoapsis,
    Periapsis,
    TimeToPeriapsis,
    Period,
    Eccentricity,
    DynamicPressure,
    AirPressure,
    Gravity,
    Body,
    Power,
    Heat,
    Parts,
    Warp,
    Clock,
    Gamma,
    ShipClock,
    UniverseClock,
    StopWarning,
    Fps,
    FrameTime,
    Objects,
    Sail,
}

public enum ReadoutStatGroup
{
    Flight,
    Engines,
    Orbit,
    Surroundings,
    Craft,
    Target,
    Time,
    Interstellar,
    Performance,
}

public enum ReadoutFont
{
    Mono,
    Sans,
    Display,
}
