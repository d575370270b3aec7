/*
 * Builds a JsonNode tree from a stream of start, end and value calls. Each start attaches a new
 * container to the innermost open one and pushes it onto a stack, and each end pops it. Values
 * attach to whatever container is innermost. The first node attached while nothing is open becomes
 * Root, so start and end calls must stay balanced.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Scripting;

namespace GarleZa.Persistence;

/// <summary>Builds an in-memory <see cref="JsonNode"/> tree from the shared snapshot sink.</summary>
internal sealed class JsonNodeSink : IJsonSink
{
    /// <summary>
    /// Stack of open containers; the last element receives every child that Attach adds.
    /// </summary>
    private readonly List<JsonNode> _open = new();

    public JsonNode? Root { get; private set; }

    public void StartObject(string? key)
    {
        var obj = new JsonObject();
        Attach(key, obj);
        _open.Add(obj);
    }

    /// <summary>
    /// Removes the innermost container whichever kind it is.
    /// </summary>
    public void EndObject() => _open.RemoveAt(_open.Count - 1);

    public void StartArray(string? key)
    {
        var arr = new JsonArray();
        Attach(key, arr);
        _open.Add(arr);
    }

    public void EndArray() => _open.RemoveAt(_open.Count - 1);

    public void Value(string? key, string value) => Attach(key, JsonValue.Create(value)!);

    public void Value(string? key, bool value) => Attach(key, JsonValue.Create(value)!);

    public void Value(string? key, int value) => Attach(key, JsonValue.Create(value)!);

    public void Value(string? key, uint value) => Attach(key, JsonValue.Create(value)!);

    public void Value(string? key, long value) => Attach(key, JsonValue.Create(value)!);

    public void Value(string? key, double value) => Attach(key, JsonValue.Create(value)!);

    public void Value(string? key, float value) => Attach(key, JsonValue.Create(value)!);

    public void Node(string? key, JsonNode node) => Attach(key, node);

    /// <summary>
    /// Deep-clones the node because a JsonNode can have only one parent, while Node attaches the
    /// caller's own instance.
    /// </summary>
    public void NodeCopy(string? key, JsonNode node) => Attach(key, node.DeepClone());

    private void Attach(string? key, JsonNode node)
    {
        if (_open.Count == 0)
        {
            Root = node;
            return;
        }

        // The key is used only inside an object, where a repeated key overwrites the earlier
        // value. Inside an array the key is ignored and the node is appended.
        if (_open[^1] is JsonObject obj) obj[key!] = node;
        else ((JsonArray)_open[^1]).Add(node);
    }
}
