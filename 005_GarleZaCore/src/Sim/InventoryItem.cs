using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Core.Sim;

/// <summary>One stack of parts in an inventory.</summary>
public sealed class InventoryItem
{
    /// <summary>Distinguishes two stacks of the same part; also the instance ID of the stored part.</summary>
    public string Id { get; init; } = "";

    public GridPart Part { get; init; } = new();

    /// <summary>
    /// Of always sets at least 1 here, but an item built directly with an initializer can still
    /// hold zero or less.
    /// </summary>
    public int Count { get; init; } = 1;

    /// <summary>An inventory entry holding a copy of the part tagged with the id, with at least one of it.</summary>
    public static InventoryItem Of(string id, GridPart part, int count) =>
        new()
        {
            Id = id,
            Part = new GridPart(part) { InstanceId = id },
            Count = Math.Max(count, 1),
        };
}
