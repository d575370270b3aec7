namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>Mass, thrust and extent of a grid blueprint, computed from its parts.</summary>
public sealed class GridBlueprintPhysics
{
}
