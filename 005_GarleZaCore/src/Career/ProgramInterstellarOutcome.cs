namespace GarleZa.Core.Career;

/// <summary>A stage of an interstellar journey the program records.</summary>
public enum ProgramInterstellarOutcome
{
    /// <summary>
    /// Departure is zero, the value a default-initialised outcome carries.
    /// </summary>
    Departure = 0,
    Arrival = 1,
    Landing = 2,
    Homecoming = 3,
}
