/*
 * Derives a world's storage key from its name and adapts the IJsonSink interface onto a
 * System.Text.Json Utf8JsonWriter.
 */
using System.Security.Cryptography;
using System.Text;

namespace GarleZa.Persistence;

internal static class WorldSaveStorage
{
    /// <summary>
    /// The name is trimmed, UTF-8 encoded and hashed with SHA-256, then returned as 64 lowercase
    /// hex characters. So " Alpha " and "Alpha" map to the same key.
    /// </summary>
    public static string Key(string worldName) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(worldName.Trim()))).ToLowerInvariant();
}

/// <summary>
/// Each member writes the property name first, then the value, straight into the wrapped writer.
/// The serializer options are used only when writing JSON nodes.
/// </summary>
internal readonly struct Utf8JsonSink : IJsonSink
{
    private readonly System.Text.Json.Utf8JsonWriter _writer;
    private readonly System.Text.Json.JsonSerializerOptions _options;
    public Utf8JsonSink(System.Text.Json.Utf8JsonWriter writer, System.Text.Json.JsonSerializerOptions options)
    {
        _writer = writer;
        _options = options;
    }

    public void StartObject(string key) { Key(key); _writer.WriteStartObject(); }
    public void EndObject() => _writer.WriteEndObject();
    public void StartArray(string key) { Key(key); _writer.WriteStartArray(); }
    public void EndArray() => _writer.WriteEndArray();
    /// <summary>
    /// A null string becomes JSON null rather than an exception.
    /// </summary>
    public void Value(string key, string value) { Key(key); if (value == null) _writer.WriteNullValue(); else _writer.WriteStringValue(value); }
    public void Value(string key, bool value) { Key(key); _writer.WriteBooleanValue(value); }
    public void Value(string key, int value) { Key(key); _writer.WriteNumberValue(value); }
    public void Value(string key, uint value) { Key(key); _writer.WriteNumberValue(value); }
    public void Value(string key, long value) { Key(key); _writer.WriteNumberValue(value); }
    public void Value(string key, double value) { Key(key); _writer.WriteNumberValue(value); }
    public void Value(string key, float value) { Key(key); _writer.WriteNumberValue(value); }
    public void Node(string key, System.Text.Json.Nodes.JsonNode node)
    {
        Key(key);
        if (node == null) _writer.WriteNullValue();
        else node.WriteTo(_writer, _options);
    }

    /// <summary>
    /// Writes the node exactly as Node does.
    /// </summary>
    public void NodeCopy(string key, System.Text.Json.Nodes.JsonNode node) => Node(key, node);
    /// <summary>
    /// A null key writes no property name, which is the form needed for array elements and root
    /// values.
    /// </summary>
    private void Key(string key) { if (key != null) _writer.WritePropertyName(key); }
}
