namespace GarleZa.Core.Sim;

/// <summary>Whether a world may make permanent edits (terrain, flags, surveys).</summary>
public static class WorldEditPolicy
{
}
