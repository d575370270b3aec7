/*
 * Turns the installer's report into JSON and reads it back. Parse needs "installed" to be a real
 * JSON boolean. Any missing or non-string text field becomes "".
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using GarleZa.Core.Codec;

namespace GarleZa.Persistence;

/// <summary>The installer's report: whether the update went in, between which
/// versions, and why it did not.</summary>
public sealed record DesktopUpdateResult(bool Installed, string FromVersion, string ToVersion, string Error = "") {
    public string ToJson() => new JsonObject {
        ["installed"] = AotJson.V(Installed),
        ["fromVersion"] = AotJson.V(FromVersion),
        ["toVersion"] = AotJson.V(ToVersion),
        ["error"] = AotJson.V(Error),
    }.ToJsonString();

    public static DesktopUpdateResult? Parse(string json) {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try {
            if (JsonNode.Parse(json) is not JsonObject o) return null;
            // A quoted "true" is a string, not a boolean, so TryGetValue<bool> fails and the whole
            // result is rejected.
            if (o["installed"] is not JsonValue installedNode || !installedNode.TryGetValue<bool>(out var installed)) return null;
            return new DesktopUpdateResult(installed, Text(o, "fromVersion"), Text(o, "toVersion"), Text(o, "error"));
        } catch (JsonException) {
            return null;
        } catch (InvalidOperationException) {
            return null;
        }
    }

    /// <summary>
    /// Unlike the plan's Text, this returns "" rather than null, so a parsed result never holds
    /// null strings.
    /// </summary>
    static string Text(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
}
