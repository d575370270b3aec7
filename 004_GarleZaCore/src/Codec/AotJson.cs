/*
 * Wraps CLR values in System.Text.Json nodes with one overload per type, so each call binds to a
 * concrete JsonValue.Create rather than a generic path. Nullable overloads unwrap into the
 * matching scalar overload, and Add routes each value through V into an array.
 */
using System.Text.Json.Nodes;

namespace GarleZa.Core.Codec;

/// <summary>JSON value conversions with no reflection and no I/O.</summary>
public static class AotJson
{
    /// <summary>
    /// A null string gives a null node, which JsonArray and JsonObject store as JSON null.
    /// </summary>
    public static JsonNode? V(string? value) => value is null ? null : JsonValue.Create(value);
    public static JsonNode? V(bool value) => JsonValue.Create(value);
    public static JsonNode? V(byte value) => JsonValue.Create(value);
    public static JsonNode? V(sbyte value) => JsonValue.Create(value);
    public static JsonNode? V(short value) => JsonValue.Create(value);
    public static JsonNode? V(ushort value) => JsonValue.Create(value);
    public static JsonNode? V(int value) => JsonValue.Create(value);
    public static JsonNode? V(uint value) => JsonValue.Create(value);
    public static JsonNode? V(long value) => JsonValue.Create(value);
    public static JsonNode? V(ulong value) => JsonValue.Create(value);
    public static JsonNode? V(float value) => JsonValue.Create(value);
    /// <summary>
    /// This is the only overload declared non-nullable; the ! asserts that the created value is not
    /// null.
    /// </summary>
    public static JsonNode V(double value) => JsonValue.Create(value)!;
    public static JsonNode? V(decimal value) => JsonValue.Create(value);
    public static JsonNode? V(DateTime value) => JsonValue.Create(value);
    public static JsonNode? V(DateTimeOffset value) => JsonValue.Create(value);
    /// <summary>
    /// An empty nullable gives a null node; otherwise the matching scalar overload runs, so (int?)5
    /// goes through V(int).
    /// </summary>
    public static JsonNode? V(bool? value) => value.HasValue ? V(value.Value) : null;
    public static JsonNode? V(int? value) => value.HasValue ? V(value.Value) : null;
    public static JsonNode? V(uint? value) => value.HasValue ? V(value.Value) : null;
    public static JsonNode? V(long? value) => value.HasValue ? V(value.Value) : null;
    public static JsonNode? V(float? value) => value.HasValue ? V(value.Value) : null;
    public static JsonNode? V(double? value) => value.HasValue ? V(value.Value) : null;

    /// <summary>
    /// Takes a node that is already built, so nested arrays or objects can be added as they are;
    /// the typed overloads below convert through V first.
    /// </summary>
    public static void Add(JsonArray array, JsonNode? value) => array.Add(value);
    public static void Add(JsonArray array, string? value) => array.Add(V(value));
    public static void Add(JsonArray array, bool value) => array.Add(V(value));
    public static void Add(JsonArray array, int value) => array.Add(V(value));
    public static void Add(JsonArray array, long value) => array.Add(V(value));
    public static void Add(JsonArray array, float value) => array.Add(V(value));
    public static void Add(JsonArray array, double value) => array.Add(V(value));
}
