namespace GarleZa.Core.Sim.Readout;

/// <summary>Which flight situation the craft is in.</summary>
public enum FlightSituation
{
    /// <summary>
    /// Ground is 0, the value of a default FlightSituation.
    /// </summary>
    Ground,
    Atmosphere,
    Space,
    Orbit,
    Astronaut,
    Interstellar,
}
