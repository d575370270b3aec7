using System.Text.Json;

namespace GarleZa.Persistence;

/// <summary>The persistence layer's single canonical serialisation option set.</summary>
internal static class JsonOptions
{
    /// <summary>Human-readable output — the on-disk format (diff-able, hand-editable).</summary>
    public static JsonSerializerOptions Indented() => RocketJsonContext.Default.Options;
}
