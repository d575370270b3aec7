using System.Text.Json.Serialization;

namespace GarleZa.Persistence;

using System.Text.Json.Nodes;

/// <summary>
/// The codebase's JSON serializer context — source-generated, so every document is serialized through it
/// and never reflected.
///
/// <para><c>NewLine</c> is pinned to <c>\n</c> so saves are byte-identical on every platform. <c>WriteIndented</c>
/// is pinned too: saves stay human-readable and diffable.</para>
/// </summary>
[JsonSourceGenerationOptions(
    GenerationMode = JsonSourceGenerationMode.Metadata,
    WriteIndented = true,
    NewLine = "\n")]
[JsonSerializable(typeof(JsonNode))]
internal partial class RocketJsonContext : JsonSerializerContext
{
}
