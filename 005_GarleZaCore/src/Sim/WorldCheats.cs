namespace GarleZa.Core.Sim;

/// <summary>The set of cheats a world or player has on, by name.</summary>
public readonly record struct WorldCheats
{
}
