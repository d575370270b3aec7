using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GarleZa.Core.Galaxy;

public sealed record StarSystemLayer
{
    public required string SystemId { get; init; }
    public required string SourceId { get; init; }
    public string? Name { get; init; }

    public StellarOverride Star { get; init; }

    public ulong? Seed { get; init; }
    public GalacticPlacement Placement { get; init; }

    /// <summary>True means the body set is what it says, not a delta applied on top of what
    /// is there.</summary>
    public bool ReplaceBodies { get; init; }

    public IReadOnlyList<JsonObject> FrozenBodies { get; init; }
    public IReadOnlyList<JsonObject> Bodies { get; init; } = System.Array.Empty<JsonObject>();
    public IReadOnlyList<string> RemovedBodyIds { get; init; } = System.Array.Empty<string>();

    public int? BaseGeneration { get; init; }

    /// <summary>
    /// Any non-null placement marks the layer as adding a new system.
    /// </summary>
    public bool AddsSystem => Placement is not null;
    /// <summary>
    /// Adding a system counts as writing the whole system, even when ReplaceBodies is false.
    /// </summary>
    public bool WritesWholeSystem => ReplaceBodies || AddsSystem;
}
