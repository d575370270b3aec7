namespace GarleZa.Core.Sim;

/// <summary>One lost vessel or crew death in the world's incident log.</summary>
public sealed class WorldIncident
{
}

/// <summary>The world's incident log.</summary>
public sealed class WorldIncidentLog
{
}
