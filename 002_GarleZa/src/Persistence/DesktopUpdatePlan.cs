/*
 * Turns an install plan into one flat JSON object and reads it back, rejecting anything
 * incomplete. ToJson writes the platform through DesktopInstall.KeyOf and every path and version
 * as a string. Parse only accepts the platform keys "windows", "linux" and "macos", and it needs
 * all four paths to be fully qualified. A missing version becomes "". PathIn and ResultPathIn put
 * plan.json and result.json under the same staging root.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using GarleZa.Core.Codec;

namespace GarleZa.Persistence;

/// <summary>
/// What to install, over what, from where, where the old install is kept and
/// what to relaunch afterwards. Stored as JSON in the staging folder.
/// </summary>
public sealed record DesktopUpdatePlan(
  DesktopPlatform Platform,
  string Target,
  string Payload,
  string Backup,
  string Relaunch,
  string FromVersion,
  string ToVersion
) {
    public const string FileName = "plan.json";
    public const string ResultFileName = "result.json";

    public static string PathIn(string stagingRoot) => Path.Combine(stagingRoot, FileName);
    public static string ResultPathIn(string stagingRoot) => Path.Combine(stagingRoot, ResultFileName);

    public string ToJson() => new JsonObject {
        ["platform"] = AotJson.V(DesktopInstall.KeyOf(Platform)),
        ["target"] = AotJson.V(Target),
        ["payload"] = AotJson.V(Payload),
        ["backup"] = AotJson.V(Backup),
        ["relaunch"] = AotJson.V(Relaunch),
        ["fromVersion"] = AotJson.V(FromVersion),
        ["toVersion"] = AotJson.V(ToVersion),
    }.ToJsonString();

    /// <summary>Null unless the text is a complete plan with a known platform and
    /// fully qualified paths.</summary>
    public static DesktopUpdatePlan? Parse(string json) {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try {
            if (JsonNode.Parse(json) is not JsonObject o) return null;
            // A platform key that is absent or unknown maps to null, so the check below returns
            // null instead of guessing a platform.
            var platform = Text(o, "platform") switch {
                "windows" => DesktopPlatform.Windows,
                "linux" => DesktopPlatform.Linux,
                "macos" => DesktopPlatform.MacOS,
                _ => (DesktopPlatform?)null,
            };
            var target = Text(o, "target");
            var payload = Text(o, "payload");
            var backup = Text(o, "backup");
            var relaunch = Text(o, "relaunch");
            // Versions are not checked here, but every path is. A relative value such as
            // "game/bin" fails Path.IsPathFullyQualified, so the whole plan is refused.
            if (platform is null || !Rooted(target) || !Rooted(payload) || !Rooted(backup) || !Rooted(relaunch)) return null;
            // The null-forgiving operators rely on Rooted having already rejected null and blank
            // paths.
            return new DesktopUpdatePlan(platform.Value, target!, payload!, backup!, relaunch!, Text(o, "fromVersion") ?? "", Text(o, "toVersion") ?? "");
        } catch (JsonException) {
            return null;
        } catch (InvalidOperationException) {
            return null;
        }
    }

    static bool Rooted(string? path) => !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path);

    /// <summary>
    /// This yields null when the key is absent or its value is not a JSON string. For example,
    /// "target": 5 gives null, and the plan is then refused.
    /// </summary>
    static string? Text(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
