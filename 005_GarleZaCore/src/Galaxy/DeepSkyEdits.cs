using System.Text.Json.Nodes;

namespace GarleZa.Core.Galaxy;

/// <summary>One kind's edits in a deep-sky layer: patches by id, removed ids and whole added entries.</summary>
public sealed class DeepSkyEdits
{
    /// <summary>No edits at all.</summary>
    public static readonly DeepSkyEdits Empty = new();

    /// <summary>Each patch holds its entry's id and only the fields it changes.</summary>
    public IReadOnlyList<JsonObject> Patches { get; init; } = [];

    /// <summary>The ids of catalogue entries this layer removes.</summary>
    public IReadOnlyList<string> Removed { get; init; } = [];

    /// <summary>Full catalogue entries this layer adds.</summary>
    public IReadOnlyList<JsonObject> Added { get; init; } = [];

    /// <summary>True when the edits change, remove and add nothing.</summary>
    public bool IsEmpty => Patches.Count == 0 && Removed.Count == 0 && Added.Count == 0;
}
