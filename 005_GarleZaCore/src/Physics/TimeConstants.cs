namespace GarleZa.Core.Physics;

/// <summary>Fixed time conversions.</summary>
public static class TimeConstants
{
    /// <summary>Seconds in one hour, e.g. to turn kWh over kW into seconds.</summary>
    public const double SecondsPerHour = 3600.0;
}
