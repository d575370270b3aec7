namespace GarleZa.Core.Sim;

/// <summary>Fixed facts about astronauts: the generated name a crew member gets when its seat names none.</summary>
public static class AstronautConstants
{
    /// <summary>
    /// The name for the world's crew member of this ordinal (0-based, from
    /// <see cref="WorldState.NextCrewOrdinal"/>): "Astronaut 1", "Astronaut 2", … so names stay distinct.
    /// </summary>
    public static string NameFor(int ordinal)
        => "Astronaut " + ((long)Math.Max(0, ordinal) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
}
